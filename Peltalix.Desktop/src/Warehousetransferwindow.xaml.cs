/*
 * Builds a warehouse transfer voucher that moves item quantities from one store account to
 * another, then saves it and can print a matching journal entry. RefreshScreen loads the eligible
 * items, the stores, the group and brand filters and new voucher and entry codes, and it resets
 * every input. Picking an item by search or the picker fills the unit combo box, and each unit
 * change refills factor, cost, barcode and available quantity. AddLine checks the quantity against
 * the available stock and against any tracking entries held in _pendingTracking, then appends one
 * or more rows to Lines. SaveRecord turns Lines into a transfer record, hands it to the service
 * and reloads the screen.
 */
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;

using Peltalix.Desktop.Models;
using Peltalix.Desktop.Services;

namespace Peltalix.Desktop;

public partial class WarehouseTransferWindow : Window
{
    /// <summary>
    /// Checks typed characters only, not the format: each keystroke must be digits, dots or commas,
    /// so text like "1..2" can still reach ParseDecimal, which turns it into 0.
    /// </summary>
    private static readonly Regex DecimalRegex = new(@"^[0-9.,]+$");
    private readonly WarehouseTransferService _service = new();
    private readonly ProductInventoryLookupService _lookupService = new();
    private readonly FieldVisibilitySettingsService _fieldVisibilitySettingsService = new();
    /// <summary>
    /// Eligible items from the service, reloaded on every refresh; both the search and the picker
    /// filter this list.
    /// </summary>
    private List<BeginningInventoryItemLookup> _items = [];
    /// <summary>
    /// Tracking entries (serials or batches) chosen for the item being entered; AddLine compares
    /// them with the quantity and copies them into the new rows.
    /// </summary>
    private List<BeginningInventoryTrackingRecord> _pendingTracking = [];
    /// <summary>
    /// Notes text kept between NoteEditorWindow sessions and written into the saved record.
    /// </summary>
    private string _notes = string.Empty;
    /// <summary>
    /// Item currently being entered; null after a reset or after a line is added.
    /// </summary>
    private BeginningInventoryItemLookup? _selectedItem;

    /// <summary>
    /// Rows of the transfer bound to LinesDataGrid; totals, the save buttons and the saved record
    /// are all built from this collection.
    /// </summary>
    public ObservableCollection<WarehouseTransferLineViewModel> Lines { get; } = [];

    public WarehouseTransferWindow()
    {
        InitializeComponent();
        // Screen data loads on Loaded rather than in the constructor, so the IsLoaded guards in
        // the change handlers skip events raised before loading.
        Loaded += WarehouseTransferWindow_Loaded;
        LinesDataGrid.ItemsSource = Lines;
    }

    private void WarehouseTransferWindow_Loaded(object sender, RoutedEventArgs e)
    {
        RefreshScreen();
    }

    private void RefreshScreen()
    {
        _items = _service.LoadEligibleItems();
        var stores = _service.LoadStoreAccounts();

        FromStoreComboBox.ItemsSource = stores;
        // The destination box gets its own copy of the list, so the two selectors do not share one
        // collection instance.
        ToStoreComboBox.ItemsSource = stores.ToList();

        var groups = _lookupService.LoadGroups();
        var brands = _lookupService.LoadBrands();

        FilterGroupComboBox.ItemsSource = groups
            .OrderBy(x => x.SortOrder)
            .ThenBy(x => x.Code)
            .ToList();

        FilterBrandComboBox.ItemsSource = brands
            .OrderBy(x => x.Code)
            .ToList();

        VoucherCodeTextBox.Text = _service.NextVoucherCode();
        EntryCodeTextBox.Text = _service.NextEntryCode();
        EntryDatePicker.SelectedDate = DateTime.Today;
        MovementDatePicker.SelectedDate = DateTime.Today;
        FromStoreComboBox.SelectedIndex = 0;
        // With two or more stores the destination defaults to the second one, so source and
        // destination differ. With a single store both point to it, and SaveRecord refuses that
        // pair.
        ToStoreComboBox.SelectedIndex = stores.Count > 1 ? 1 : 0;
        _notes = string.Empty;
        ItemSearchTextBox.Clear();
        FilterGroupComboBox.SelectedIndex = -1;
        FilterBrandComboBox.SelectedIndex = -1;
        // Rows are cleared before ResetSelectionInputs and UpdateTotals, so the footer shows zero
        // and the save buttons become collapsed.
        Lines.Clear();
        ResetSelectionInputs();
        UpdateTotals();
        // Runs last so that panel visibility and column compaction apply to the fully reset
        // layout.
        ApplyFieldVisibility();
    }

    private void ApplyFieldVisibility()
    {
        var settings = _fieldVisibilitySettingsService.Load().WarehouseTransfers;
        TransferVoucherCodePanel.Visibility = GetPanelVisibility(settings.VoucherCode);
        TransferEntryCodePanel.Visibility = GetPanelVisibility(settings.EntryCode);
        TransferEntryDatePanel.Visibility = GetPanelVisibility(settings.EntryDate);
        TransferMovementDatePanel.Visibility = GetPanelVisibility(settings.MovementDate);
        TransferNotesPanel.Visibility = GetPanelVisibility(settings.Notes);
        TransferCostPanel.Visibility = GetPanelVisibility(settings.Cost);

        if (LinesDataGrid.Columns.Count > 0)
        {
            // Only the last grid column is tied to the CostColumn setting, so changing the column
            // order in XAML changes which column this hides.
            LinesDataGrid.Columns[^1].Visibility = GetPanelVisibility(settings.CostColumn);
        }

        // Compaction runs after every panel's visibility is set, because it works from the final
        // visible state of the header and entry grids.
        CompactVisibleLayout();
    }

    private void CompactVisibleLayout()
    {
        LayoutCompactionHelper.CompactGridColumns(HeaderGrid);
        LayoutCompactionHelper.CompactGridColumns(EntryGrid);
    }

    private static Visibility GetPanelVisibility(string value)
    {
        return FieldVisibilitySettingsService.IsVisible(value) ? Visibility.Visible : Visibility.Collapsed;
    }

    private void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        RefreshScreen();
    }

    private void NotesButton_Click(object sender, RoutedEventArgs e)
    {
        var window = new NoteEditorWindow(_notes) { Owner = this };
        if (window.ShowDialog() != true)
        {
            return;
        }

        // Notes change only when the editor closes with OK; cancelling keeps the earlier text.
        _notes = window.Notes;
    }

    private void StoreComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selection changes raised before the window has loaded are ignored.
        if (!IsLoaded)
        {
            return;
        }

        UpdateAvailableQuantity();
    }

    private void ItemSearchTextBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Enter)
        {
            return;
        }

        ResolveItemFromSearch();
    }

    private void PickItemButton_Click(object sender, RoutedEventArgs e)
    {
        // The picker receives only items that match the current group and brand filters.
        var filtered = ApplyItemFilters(_items).ToList();
        var window = new ItemPickerWindow(filtered) { Owner = this };
        if (window.ShowDialog() != true || window.SelectedItem is null)
        {
            return;
        }

        SetSelectedItem(window.SelectedItem);
    }

    private void UnitComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Also fires when ItemsSource is set to null during a reset; the type check then returns
        // without touching the fields.
        if (UnitComboBox.SelectedItem is not ItemUnitLookupOption unit)
        {
            return;
        }

        FactorTextBox.Text = AccountingNumberFormatter.Format(unit.Factor);
        UnitCostTextBox.Text = AccountingNumberFormatter.Format(unit.Cost);
        // Barcode is the first barcode of the item's unit whose UnitId matches the selected
        // option, or empty when there is no match.
        BarcodeTextBox.Text = _selectedItem?.Units.FirstOrDefault(current => current.UnitId == unit.UnitId)?.GetBarcodes().FirstOrDefault() ?? string.Empty;
        UpdateAvailableQuantity();
        // Available quantity is refreshed before the totals because RecalculateLineTotals reads it
        // back from its text box to decide whether the line can be added.
        RecalculateLineTotals();
    }

    private void QuantityOrCostTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (!IsLoaded)
        {
            return;
        }

        RecalculateLineTotals();
    }

    private void TrackItemButton_Click(object sender, RoutedEventArgs e)
    {
        // The checks run in order: item and source store, then whether the item type needs
        // tracking, then a positive quantity, then available tracking stock. The first check that
        // fails shows its message and stops.
        if (_selectedItem is null || FromStoreComboBox.SelectedItem is not AccountingAccount sourceStore)
        {
            MessageBox.Show("اختر الصنف والمخزن المحول منه أولاً.", "تحويلات المخازن", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (!TrackingTypeHelper.RequiresTracking(_selectedItem.ItemType))
        {
            MessageBox.Show("هذا الصنف لا يحتاج إلى تتبع.", "تحويلات المخازن", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var quantity = ParseDecimal(TransferQuantityTextBox.Text);
        if (quantity <= 0)
        {
            MessageBox.Show("أدخل الكمية المحولة أولاً قبل اختيار التتبع.", "تحويلات المخازن", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Tracking options come only from the source store, so changing the source store after
        // picking entries can leave them out of step with that store.
        var options = _service.GetAvailableTrackingOptions(_selectedItem.ItemId, _selectedItem.ItemType, sourceStore.Id, sourceStore.AccountCode, sourceStore.ArabicName);
        if (options.Count == 0)
        {
            MessageBox.Show("لا يوجد رصيد تتبع متاح لهذا الصنف في المخزن المحدد.", "تحويلات المخازن", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Current pending entries are passed in, and the list is replaced only when the dialog
        // returns true.
        var window = new SalesTrackingWindow(_selectedItem.ItemType, quantity, options, _pendingTracking) { Owner = this };
        if (window.ShowDialog() == true)
        {
            _pendingTracking = window.TrackingEntries;
        }
    }

    private void AddLineButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedItem is null)
        {
            // If nothing has been selected yet, the search text is resolved first, so Add works
            // straight from a typed code or barcode.
            ResolveItemFromSearch();
        }

        if (_selectedItem is null || UnitComboBox.SelectedItem is not ItemUnitLookupOption unit)
        {
            MessageBox.Show("اختر الصنف ووحدة القياس أولاً.", "تحويلات المخازن", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Available quantity is parsed back from its formatted text box rather than asked of the
        // service again.
        var available = ParseDecimal(AvailableQuantityTextBox.Text);
        var quantity = ParseDecimal(TransferQuantityTextBox.Text);
        if (quantity <= 0 || quantity > available)
        {
            MessageBox.Show("الكمية المحولة يجب أن تكون أكبر من صفر وأقل من أو تساوي الكمية المتاحة.", "تحويلات المخازن", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var normalizedItemType = TrackingTypeHelper.Normalize(_selectedItem.ItemType);
        if (TrackingTypeHelper.RequiresTracking(normalizedItemType))
        {
            // Serial items count one entry per unit, while other tracked types sum entry
            // quantities. Example: a batch item with quantity 5 and entries of 2 and 3 matches; a
            // serial item with quantity 3 needs exactly three entries.
            var pendingQuantity = TrackingTypeHelper.IsSerial(normalizedItemType)
                ? _pendingTracking.Count
                : _pendingTracking.Sum(x => x.Quantity);

            // If the entries are missing or differ from the quantity by more than 0.0001, the
            // tracking dialog opens once. If they still do not match, the method returns without a
            // message of its own.
            if (_pendingTracking.Count == 0 || Math.Abs(pendingQuantity - quantity) > 0.0001m)
            {
                TrackItemButton_Click(sender, e);
                pendingQuantity = TrackingTypeHelper.IsSerial(normalizedItemType)
                    ? _pendingTracking.Count
                    : _pendingTracking.Sum(x => x.Quantity);

                if (_pendingTracking.Count == 0 || Math.Abs(pendingQuantity - quantity) > 0.0001m)
                {
                    return;
                }
            }
        }

        // The entries are copied with ToList because ResetSelectionInputs clears _pendingTracking
        // right after the rows are added.
        var trackingEntries = TrackingTypeHelper.RequiresTracking(normalizedItemType)
            ? _pendingTracking.ToList()
            : [];

        if (trackingEntries.Count == 0)
        {
            // An untracked item gives exactly one row with the full quantity.
            Lines.Add(CreateTransferLine(unit, available, quantity, tracking: null));
        }
        else
        {
            foreach (var tracking in trackingEntries)
            {
                // Each tracking entry becomes its own row: quantity 1 for serials, the entry's
                // quantity otherwise. So batches of 2 and 3 give two rows whose quantities add up
                // to 5.
                var lineQuantity = TrackingTypeHelper.IsSerial(normalizedItemType) ? 1m : tracking.Quantity;
                Lines.Add(CreateTransferLine(unit, available, lineQuantity, tracking));
            }
        }

        UpdateTotals();
        ResetSelectionInputs();
    }

    /// <summary>
    /// Callers must have a non-null _selectedItem, hence the null-forgiving operator. Every split
    /// row gets the same available quantity and the unit cost currently in the text box.
    /// </summary>
    private WarehouseTransferLineViewModel CreateTransferLine(
        ItemUnitLookupOption unit,
        decimal available,
        decimal quantity,
        BeginningInventoryTrackingRecord? tracking)
    {
        var line = new WarehouseTransferLineViewModel
        {
            ItemId = _selectedItem!.ItemId,
            ItemCode = _selectedItem.Code,
            ItemType = TrackingTypeHelper.Normalize(_selectedItem.ItemType),
            ArabicName = _selectedItem.ArabicName,
            GroupId = _selectedItem.GroupId,
            GroupName = _selectedItem.GroupName,
            BrandId = _selectedItem.BrandId,
            BrandName = _selectedItem.BrandName,
            Variant1Id = _selectedItem.Variant1Id,
            Variant1Name = _selectedItem.Variant1Name,
            Variant2Id = _selectedItem.Variant2Id,
            Variant2Name = _selectedItem.Variant2Name,
            UnitId = unit.UnitId,
            UnitCode = unit.UnitCode,
            UnitName = unit.ArabicName,
            Factor = unit.Factor,
            Barcode = string.IsNullOrWhiteSpace(tracking?.Barcode) ? BarcodeTextBox.Text.Trim() : tracking.Barcode,
            AvailableQuantityUnit = available,
            TransferQuantityUnit = quantity,
            CostUnit = ParseDecimal(UnitCostTextBox.Text),
            Variant1ValueId = tracking?.Variant1ValueId ?? string.Empty,
            Variant1ValueName = tracking?.Variant1ValueName ?? string.Empty,
            Variant2ValueId = tracking?.Variant2ValueId ?? string.Empty,
            Variant2ValueName = tracking?.Variant2ValueName ?? string.Empty
        };

        // Each row keeps its own tracking entry, and SaveRecord copies these entries into the line
        // record.
        if (tracking is not null)
        {
            line.TrackingEntries.Add(tracking);
        }

        return line;
    }

    private void CurrentCostDetailsButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedItem is null || UnitComboBox.SelectedItem is not ItemUnitLookupOption unit)
        {
            MessageBox.Show("اختر الصنف ووحدة القياس أولاً.", "تحويلات المخازن", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Same fallback of 1 for a zero or negative factor as elsewhere, so the preview never
        // divides or scales by zero.
        var factor = unit.Factor <= 0 ? 1m : unit.Factor;
        var quantity = ParseDecimal(TransferQuantityTextBox.Text);
        var cost = ParseDecimal(UnitCostTextBox.Text);
        // A preview row built from the current inputs; it is shown only and never added to Lines.
        var line = new WarehouseTransferLineViewModel
        {
            ArabicName = _selectedItem.ArabicName,
            UnitName = unit.ArabicName,
            Factor = factor,
            TransferQuantityUnit = quantity,
            CostUnit = cost,
            Barcode = BarcodeTextBox.Text.Trim()
        };

        var window = new WarehouseTransferCostDetailsWindow(_selectedItem.ArabicName, line) { Owner = this };
        window.ShowDialog();
    }

    private void CostDetailsButton_Click(object sender, RoutedEventArgs e)
    {
        // The button sits inside a grid row, so the row's line view model arrives as the button's
        // DataContext.
        if (sender is not FrameworkElement { DataContext: WarehouseTransferLineViewModel line })
        {
            return;
        }

        var window = new WarehouseTransferCostDetailsWindow(line.DisplayArabicName, line) { Owner = this };
        window.ShowDialog();
    }

    private void DeleteLineButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: WarehouseTransferLineViewModel line })
        {
            return;
        }

        // Totals and save-button visibility are recomputed after removal, so deleting the last row
        // hides the save buttons again.
        Lines.Remove(line);
        UpdateTotals();
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        SaveRecord();
    }

    private void SavePrintA4Button_Click(object sender, RoutedEventArgs e)
    {
        // The print mode string is passed through unchanged to VoucherPrintService.Print.
        SaveRecord("A4");
    }

    private void SavePrint80Button_Click(object sender, RoutedEventArgs e)
    {
        SaveRecord("80mm");
    }

    private void SaveRecord(string? printMode = null)
    {
        // Validation runs in order: both stores chosen, then stores differ by Id, then at least
        // one row.
        if (FromStoreComboBox.SelectedItem is not AccountingAccount fromStore || ToStoreComboBox.SelectedItem is not AccountingAccount toStore)
        {
            MessageBox.Show("اختر المخزن المحول منه والمخزن المحول إليه أولاً.", "تحويلات المخازن", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (fromStore.Id == toStore.Id)
        {
            MessageBox.Show("لا يمكن التحويل من نفس المخزن إلى نفس المخزن.", "تحويلات المخازن", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (Lines.Count == 0)
        {
            MessageBox.Show("أضف صنفاً واحداً على الأقل قبل الحفظ.", "تحويلات المخازن", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var record = new WarehouseTransferRecord
        {
            VoucherCode = VoucherCodeTextBox.Text,
            EntryCode = EntryCodeTextBox.Text,
            EntryDate = EntryDatePicker.SelectedDate ?? DateTime.Today,
            MovementDate = MovementDatePicker.SelectedDate ?? DateTime.Today,
            FromStoreAccountId = fromStore.Id,
            FromStoreAccountCode = fromStore.AccountCode,
            FromStoreAccountName = fromStore.ArabicName,
            ToStoreAccountId = toStore.Id,
            ToStoreAccountCode = toStore.AccountCode,
            ToStoreAccountName = toStore.ArabicName,
            Notes = _notes,
            AddedDate = DateTime.Today.ToString("yyyy-MM-dd"),
            AddedTime = DateTime.Now.ToString("HH:mm:ss"),
            AddedBy = UserSessionService.CurrentUserName,
            ItemsCount = Lines.Count,
            TotalTransferredQuantity = Lines.Sum(line => line.TransferQuantityUnit),
            TotalTransferredCost = Lines.Sum(line => line.TotalCostUnit),
            Lines = Lines.Select(line => new WarehouseTransferLineRecord
            {
                ItemId = line.ItemId,
                ItemCode = line.ItemCode,
                ItemType = line.ItemType,
                ArabicName = line.ArabicName,
                GroupId = line.GroupId,
                GroupName = line.GroupName,
                BrandId = line.BrandId,
                BrandName = line.BrandName,
                Variant1Id = line.Variant1Id,
                Variant1Name = line.Variant1Name,
                Variant1ValueId = line.Variant1ValueId,
                Variant1ValueName = line.Variant1ValueName,
                Variant2Id = line.Variant2Id,
                Variant2Name = line.Variant2Name,
                Variant2ValueId = line.Variant2ValueId,
                Variant2ValueName = line.Variant2ValueName,
                Barcode = line.Barcode,
                UnitId = line.UnitId,
                UnitCode = line.UnitCode,
                UnitName = line.UnitName,
                Factor = line.Factor,
                AvailableQuantityUnit = line.AvailableQuantityUnit,
                TransferQuantityUnit = line.TransferQuantityUnit,
                CostUnit = line.CostUnit,
                TrackingEntries = line.TrackingEntries.ToList()
            }).ToList()
        };

        // The record is saved before the journal object is built, so any exception thrown by Save
        // stops the method before printing or the success message.
        _service.Save(record);
        // The journal is balanced by construction: the destination store is debited and the source
        // store credited with the same total cost. Example: total cost 250 gives a debit of 250 to
        // the destination and a credit of 250 to the source.
        var journal = new DailyJournalRecord
        {
            VoucherCode = record.VoucherCode,
            EntryCode = record.EntryCode,
            VoucherType = "تحويل مخازن",
            EntryDate = record.EntryDate,
            MovementDate = record.MovementDate,
            Notes = record.Notes,
            TotalDebit = record.TotalTransferredCost,
            TotalCredit = record.TotalTransferredCost,
            Lines =
            [
                new DailyJournalLineRecord
                {
                    AccountCode = record.ToStoreAccountCode,
                    AccountName = record.ToStoreAccountName,
                    Debit = record.TotalTransferredCost,
                    Credit = 0m,
                    Statement = "طرف المخزن المحول إليه"
                },
                new DailyJournalLineRecord
                {
                    AccountCode = record.FromStoreAccountCode,
                    AccountName = record.FromStoreAccountName,
                    Debit = 0m,
                    Credit = record.TotalTransferredCost,
                    Statement = "طرف المخزن المحول منه"
                }
            ]
        };


        // The journal is used only for printing, and only when a print mode was given; a plain
        // save skips it.
        if (!string.IsNullOrWhiteSpace(printMode))
        {
            VoucherPrintService.Print(journal, printMode);
        }

        MessageBox.Show("تم حفظ تحويل المخازن بنجاح.", "تحويلات المخازن", MessageBoxButton.OK, MessageBoxImage.Information);
        // Reloading after a successful save fetches fresh voucher and entry codes and clears all
        // rows and inputs.
        RefreshScreen();
    }

    private void ResolveItemFromSearch()
    {
        var search = ItemSearchTextBox.Text.Trim();
        // A blank search does nothing, not even show a message, so AddLine then reports that no
        // item was chosen.
        if (string.IsNullOrWhiteSpace(search))
        {
            return;
        }

        // Filters are applied first. An item then matches by a case-insensitive substring of its
        // Arabic name, or by an exact case-insensitive code or barcode, so a short name fragment
        // can easily match several items.
        var filtered = ApplyItemFilters(_items)
            .Where(item =>
                item.ArabicName.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                item.Code.Equals(search, StringComparison.OrdinalIgnoreCase) ||
                item.AllBarcodes.Any(barcode => barcode.Equals(search, StringComparison.OrdinalIgnoreCase)))
            .ToList();

        // Only a unique match is selected; several matches or none show a message and leave the
        // selection unchanged.
        if (filtered.Count == 1)
        {
            SetSelectedItem(filtered[0]);
            return;
        }

        if (filtered.Count > 1)
        {
            MessageBox.Show("تم العثور على أكثر من صنف. استخدم نافذة الأصناف لتحديد الصنف المطلوب.", "تحويلات المخازن", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        MessageBox.Show("لم يتم العثور على الصنف المطلوب.", "تحويلات المخازن", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    private IEnumerable<BeginningInventoryItemLookup> ApplyItemFilters(IEnumerable<BeginningInventoryItemLookup> items)
    {
        // A missing selection becomes an empty string, which means no filter on that field.
        var selectedGroupId = FilterGroupComboBox.SelectedValue?.ToString() ?? string.Empty;
        var selectedBrandId = FilterBrandComboBox.SelectedValue?.ToString() ?? string.Empty;

        // Returned lazily; callers enumerate it right away, and the selected IDs were read when
        // this method was called.
        return items
            .Where(item => string.IsNullOrWhiteSpace(selectedGroupId) || item.GroupId == selectedGroupId)
            .Where(item => string.IsNullOrWhiteSpace(selectedBrandId) || item.BrandId == selectedBrandId);
    }

    private void SetSelectedItem(BeginningInventoryItemLookup item)
    {
        _selectedItem = item;
        var display = item.Code + " - " + item.ArabicName;
        SelectedItemTextBox.Text = display;
        SelectedItemSummaryTextBox.Text = display;
        // Units are sorted by ascending factor, so the smallest unit comes first in the list.
        var units = item.Units
            .Select(unit => new ItemUnitLookupOption
            {
                UnitId = unit.UnitId,
                UnitCode = unit.UnitCode,
                ArabicName = unit.UnitArabicName,
                Cost = unit.Cost,
                Factor = unit.Factor,
                Price1 = unit.Price1
            })
            .OrderBy(unit => unit.Factor)
            .ToList();

        UnitComboBox.ItemsSource = units;
        // Setting SelectedIndex raises UnitComboBox_SelectionChanged, which fills factor, cost,
        // barcode and available quantity. When the default unit is absent, FindIndex gives -1 and
        // the first unit is chosen instead.
        UnitComboBox.SelectedIndex = units.FindIndex(unit => unit.UnitId == item.DefaultUnit?.UnitId);
        if (UnitComboBox.SelectedIndex < 0 && units.Count > 0)
        {
            UnitComboBox.SelectedIndex = 0;
        }
    }

    private void ResetSelectionInputs()
    {
        _selectedItem = null;
        ItemSearchTextBox.Clear();
        SelectedItemTextBox.Clear();
        SelectedItemSummaryTextBox.Clear();
        // Clearing ItemsSource also clears the unit selection, so the unit-dependent fields are
        // cleared explicitly next.
        UnitComboBox.ItemsSource = null;
        FactorTextBox.Clear();
        BarcodeTextBox.Clear();
        AvailableQuantityTextBox.Clear();
        TransferQuantityTextBox.Clear();
        // Clears the list in place; rows that were already added keep their own copies.
        _pendingTracking.Clear();
        UnitCostTextBox.Clear();
        TotalCostUnitTextBox.Clear();
        TransferQuantityBaseTextBox.Clear();
        // Undoes the over-quantity warning state that RecalculateLineTotals may have set.
        TransferQuantityTextBox.Tag = string.Empty;
        TransferQuantityTextBox.ClearValue(Control.BorderBrushProperty);
        TransferQuantityTextBox.ClearValue(Control.BorderThicknessProperty);
        AddLineButton.Visibility = Visibility.Visible;
    }

    private void UpdateAvailableQuantity()
    {
        if (_selectedItem is null || FromStoreComboBox.SelectedItem is not AccountingAccount store || UnitComboBox.SelectedItem is not ItemUnitLookupOption unit)
        {
            AvailableQuantityTextBox.Text = string.Empty;
            return;
        }

        // Stock is held in base units for the source store and shown in the selected unit.
        // Example: 120 base units with a factor of 12 shows 10.
        var baseQuantity = _service.GetAvailableQuantityBase(_selectedItem.ItemId, store.Id);
        var factor = unit.Factor <= 0 ? 1m : unit.Factor;
        AvailableQuantityTextBox.Text = AccountingNumberFormatter.Format(baseQuantity / factor);
    }

    private void RecalculateLineTotals()
    {
        var quantity = ParseDecimal(TransferQuantityTextBox.Text);
        var available = ParseDecimal(AvailableQuantityTextBox.Text);
        var cost = ParseDecimal(UnitCostTextBox.Text);
        // Factor is read from its text box rather than from the unit object, with the same
        // fallback to 1 when it is zero or less.
        var factor = ParseDecimal(FactorTextBox.Text);
        factor = factor <= 0 ? 1m : factor;
        // Example: quantity 3 at a unit cost of 4.5 with factor 12 gives a total cost of 13.5 and
        // a base quantity of 36.
        var totalCosUnit = quantity * cost;
        var totalBase = quantity * factor;
        TotalCostUnitTextBox.Text = AccountingNumberFormatter.Format(totalCosUnit);
        TransferQuantityBaseTextBox.Text = AccountingNumberFormatter.Format(totalBase);

        // The Add button is shown only for a quantity above zero and no more than the available
        // quantity; an empty available box parses as 0, so nothing can be added.
        var canAdd = quantity > 0 && quantity <= available;
        AddLineButton.Visibility = canAdd ? Visibility.Visible : Visibility.Collapsed;
        // Zero, for example an empty box, is treated as neutral and gets no warning, while any
        // other invalid quantity shows the red border and the Tag text.
        if (canAdd || quantity == 0)
        {
            TransferQuantityTextBox.Tag = string.Empty;
            TransferQuantityTextBox.ClearValue(Control.BorderBrushProperty);
            TransferQuantityTextBox.BorderThickness = new Thickness(1);
        }
        else
        {
            TransferQuantityTextBox.Tag = "الكمية المحولة أكبر من الكمية المتاحة";
            TransferQuantityTextBox.BorderBrush = System.Windows.Media.Brushes.Red;
            TransferQuantityTextBox.BorderThickness = new Thickness(2);
        }
    }

    private void UpdateTotals()
    {
        ItemsCountFooterTextBox.Text = Lines.Count.ToString();
        TotalTransferredQuantityTextBox.Text = AccountingNumberFormatter.Format(Lines.Sum(line => line.TransferQuantityUnit));
        TotalTransferredCostTextBox.Text = AccountingNumberFormatter.Format(Lines.Sum(line => line.TotalCostUnit));
        // Save and save-and-print buttons are visible only while at least one row exists.
        var visibility = Lines.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        SaveButton.Visibility = visibility;
        SavePrintA4Button.Visibility = visibility;
        SavePrint80Button.Visibility = visibility;
    }

    private void DecimalTextBox_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
    {
        e.Handled = !DecimalRegex.IsMatch(e.Text);
    }

    /// <summary>
    /// Blank or unparsable text gives 0, which the callers treat as "not entered" in their quantity
    /// checks.
    /// </summary>
    private static decimal ParseDecimal(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return 0m;
        }

        // Commas become the current culture's decimal separator. Example: in a culture that uses
        // ".", the text "1,5" becomes "1.5" and parses to 1.5.
        value = value.Replace(",", System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);
        return decimal.TryParse(value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out var parsed) ? parsed : 0m;
    }
}

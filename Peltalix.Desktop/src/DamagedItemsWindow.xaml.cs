/*
 * Builds a damaged-goods voucher by picking items, units and quantities against one store and
 * recording the lines in the `Lines` collection shown in the grid. Saving writes the voucher
 * through the damaged-items service, optionally prints it, and then resets the screen for the next
 * voucher. `RefreshScreen` reloads every lookup, fresh voucher and entry codes, and default store
 * and account choices from settings. While one item is selected, its chosen unit, typed quantity
 * and any pending tracking entries live in fields. `AddLineButton_Click` turns that state into one
 * or more lines and then clears it, so lines never share selection state.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Peltalix.Desktop.Models;
using Peltalix.Desktop.Services;

namespace Peltalix.Desktop;

public partial class DamagedItemsWindow : Window
{
    private static readonly Brush DefaultBorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#17365F"));
    /// <summary>
    /// Matches text made only of digits, dots and commas; typed characters that fail it, including
    /// a minus sign, are blocked by `DecimalTextBox_PreviewTextInput`.
    /// </summary>
    private static readonly Regex DecimalRegex = new(@"^[0-9.,]+$");
    private readonly DamagedItemsService _service = new();
    private readonly ProductInventoryLookupService _lookupService = new();
    private readonly FieldVisibilitySettingsService _fieldVisibilitySettingsService = new();
    private readonly DefaultDataSettingsService _defaultDataSettingsService = new();
    private readonly LinkedAccountingSyncService _linkedAccountingSyncService = new();
    /// <summary>
    /// Full list of eligible items from the last refresh; group and brand filters are applied to it
    /// on demand rather than reloading it.
    /// </summary>
    private List<BeginningInventoryItemLookup> _items = [];
    private BeginningInventoryItemLookup? _selectedItem;
    /// <summary>
    /// Tracking entries (serials or tracked quantities) chosen for the current item but not yet
    /// turned into lines; replaced on item selection and cleared after a line is added.
    /// </summary>
    private List<BeginningInventoryTrackingRecord> _pendingTracking = [];
    /// <summary>
    /// Notes text kept outside the form and edited only through the note editor dialog, then copied
    /// into the saved record.
    /// </summary>
    private string _notes = string.Empty;

    /// <summary>
    /// Grid rows of the voucher being built; totals, save-button visibility and the saved record
    /// are all derived from this collection.
    /// </summary>
    public ObservableCollection<DamagedItemLineViewModel> Lines { get; } = [];

    public DamagedItemsWindow()
    {
        InitializeComponent();
        Loaded += DamagedItemsWindow_Loaded;
        // The grid is bound to this collection, so adding or removing lines updates the grid
        // without rebinding.
        LinesDataGrid.ItemsSource = Lines;
    }

    private void DamagedItemsWindow_Loaded(object sender, RoutedEventArgs e) => RefreshScreen();

    private void RefreshScreen()
    {
        // Items are loaded first because the search and item picker read `_items` from here on.
        _items = _service.LoadEligibleItems();
        var stores = _service.LoadStoreAccounts();
        var accounts = _service.LoadLeafAccounts();
        StoreComboBox.ItemsSource = stores;
        AccountComboBox.ItemsSource = accounts;
        // Groups are ordered by their sort order and then by code, so equal sort orders fall back
        // to code order.
        FilterGroupComboBox.ItemsSource = _lookupService.LoadGroups().OrderBy(x => x.SortOrder).ThenBy(x => x.Code).ToList();
        FilterBrandComboBox.ItemsSource = _lookupService.LoadBrands().OrderBy(x => x.Code).ToList();
        // New voucher and entry codes are fetched on every refresh, so a saved voucher is followed
        // by fresh codes.
        VoucherCodeTextBox.Text = _service.NextVoucherCode();
        EntryCodeTextBox.Text = _service.NextEntryCode();
        EntryDatePicker.SelectedDate = DateTime.Today;
        MovementDatePicker.SelectedDate = DateTime.Today;
        var retailSettings = _defaultDataSettingsService.Load();
        // If the configured default store or account cannot be matched, the first entry is used,
        // or nothing when the list is empty.
        SelectStoreByDefaultSetting(StoreComboBox, stores, retailSettings.Inventory.DamagedStoreId);
        if (StoreComboBox.SelectedItem is null) StoreComboBox.SelectedIndex = stores.Count > 0 ? 0 : -1;
        SelectAccountingAccountById(AccountComboBox, accounts, retailSettings.Inventory.DamagedAccountId);
        if (AccountComboBox.SelectedItem is null) AccountComboBox.SelectedIndex = accounts.Count > 0 ? 0 : -1;
        _notes = string.Empty;
        ItemSearchTextBox.Clear();
        FilterGroupComboBox.SelectedIndex = -1;
        FilterBrandComboBox.SelectedIndex = -1;
        Lines.Clear();
        // Resetting inputs and then recomputing totals with an empty `Lines` hides the three save
        // buttons until a line is added.
        ResetSelectionInputs();
        UpdateTotals();
        // Visibility is applied last so that column compaction sees the final set of visible
        // panels.
        ApplyFieldVisibility();
    }

    /// <summary>
    /// Looks the setting up first by account Id and then by account code, ignoring case. A blank or
    /// unmatched id clears the selection so the caller's fallback can choose the first entry.
    /// </summary>
    private static void SelectAccountingAccountById(ComboBox comboBox, IEnumerable<AccountingAccount> accounts, string? id)
    {
        var selected = accounts.FirstOrDefault(account => account.Id == id);
        if (selected is null && !string.IsNullOrWhiteSpace(id))
            selected = accounts.FirstOrDefault(account => string.Equals(account.AccountCode, id, StringComparison.OrdinalIgnoreCase));

        if (selected is not null)
            comboBox.SelectedItem = selected;
        else
            comboBox.SelectedIndex = -1;
    }

    /// <summary>
    /// Resolves the default store in three steps: an exact account Id match; then the store with
    /// that Id from the linked accounting sync, matched by its account code; and finally the
    /// setting value treated directly as an account code. The list is materialized once because it
    /// is searched up to three times.
    /// </summary>
    private void SelectStoreByDefaultSetting(ComboBox comboBox, IEnumerable<AccountingAccount> accounts, string? defaultStoreId)
    {
        var accountList = accounts.ToList();
        var selected = accountList.FirstOrDefault(account => account.Id == defaultStoreId);
        if (selected is null && !string.IsNullOrWhiteSpace(defaultStoreId))
        {
            // This calls the sync service on every refresh, but only when the Id did not match
            // directly and the setting is not blank.
            var syncedStore = _linkedAccountingSyncService.SyncStores().FirstOrDefault(store => store.Id == defaultStoreId);
            if (syncedStore is not null)
                selected = accountList.FirstOrDefault(account => string.Equals(account.AccountCode, syncedStore.AccountCode, StringComparison.OrdinalIgnoreCase));
        }

        if (selected is null && !string.IsNullOrWhiteSpace(defaultStoreId))
            selected = accountList.FirstOrDefault(account => string.Equals(account.AccountCode, defaultStoreId, StringComparison.OrdinalIgnoreCase));

        if (selected is not null)
            comboBox.SelectedItem = selected;
        else
            comboBox.SelectedIndex = -1;
    }

    /// <summary>
    /// Each configured field is shown or collapsed according to its setting in the damaged-items
    /// section of the field visibility settings.
    /// </summary>
    private void ApplyFieldVisibility()
    {
        var settings = _fieldVisibilitySettingsService.Load().DamagedItems;
        DamagedVoucherCodePanel.Visibility = GetPanelVisibility(settings.VoucherCode);
        DamagedEntryCodePanel.Visibility = GetPanelVisibility(settings.EntryCode);
        DamagedEntryDatePanel.Visibility = GetPanelVisibility(settings.EntryDate);
        DamagedMovementDatePanel.Visibility = GetPanelVisibility(settings.MovementDate);
        DamagedNotesPanel.Visibility = GetPanelVisibility(settings.Notes);
        DamagedCostPanel.Visibility = GetPanelVisibility(settings.Cost);
        CompactVisibleLayout();
    }

    /// <summary>
    /// Runs after visibility changes so that grid columns holding collapsed panels are compacted.
    /// </summary>
    private void CompactVisibleLayout()
    {
        LayoutCompactionHelper.CompactGridColumns(HeaderGrid);
        LayoutCompactionHelper.CompactGridColumns(EntryGrid);
    }

    private static Visibility GetPanelVisibility(string? value)
        => FieldVisibilitySettingsService.IsVisible(value) ? Visibility.Visible : Visibility.Collapsed;

    private void RefreshButton_Click(object sender, RoutedEventArgs e) => RefreshScreen();

    private void NotesButton_Click(object sender, RoutedEventArgs e)
    {
        var window = new NoteEditorWindow(_notes) { Owner = this };
        if (window.ShowDialog() == true)
            _notes = window.Notes;
    }

    private void StoreComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Skips selection changes that happen before the window has loaded, when no item or unit
        // can be selected yet.
        if (IsLoaded)
            UpdateAvailableQuantity();
    }

    private void ItemSearchTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
            ResolveItemFromSearch();
    }

    private void PickItemButton_Click(object sender, RoutedEventArgs e)
    {
        // The picker receives only items that pass the current group and brand filters, as a
        // snapshot list.
        var window = new ItemPickerWindow(ApplyItemFilters(_items).ToList()) { Owner = this };
        if (window.ShowDialog() == true && window.SelectedItem is not null)
            SetSelectedItem(window.SelectedItem);
    }

    private void UnitComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Also returns when the unit list is cleared, since the selection then becomes null.
        if (UnitComboBox.SelectedItem is not ItemUnitLookupOption unit)
            return;

        FactorTextBox.Text = AccountingNumberFormatter.Format(unit.Factor);
        // Shows the first barcode of the matching unit on the selected item, or empty text when
        // the item, unit or barcode is missing.
        BarcodeTextBox.Text = _selectedItem?.Units.FirstOrDefault(current => current.UnitId == unit.UnitId)?.GetBarcodes().FirstOrDefault() ?? string.Empty;
        UpdateAvailableQuantity();
    }

    private void QuantityOrCostTextBox_TextChanged(object sender, TextChangedEventArgs e)
        => ValidateDamagedQuantity();

    /// <summary>
    /// Requires a selected item and store, an item type that needs tracking, and a positive damaged
    /// quantity before it asks the service for tracking balances in that store. A confirmed dialog
    /// replaces `_pendingTracking`, and the current pending entries are passed in so earlier
    /// choices can be edited.
    /// </summary>
    private void TrackItemButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedItem is null || StoreComboBox.SelectedItem is not AccountingAccount store)
        {
            MessageBox.Show("اختر الصنف والمخزن أولاً.", "تالف", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (!TrackingTypeHelper.RequiresTracking(_selectedItem.ItemType))
        {
            MessageBox.Show("هذا الصنف لا يحتاج إلى تتبع.", "تالف", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var damagedQty = ParseDecimal(DamagedQuantityTextBox.Text);
        if (damagedQty <= 0)
        {
            MessageBox.Show("أدخل الكمية التالفة أولاً قبل اختيار التتبع.", "تالف", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var options = _service.GetAvailableTrackingOptions(_selectedItem.ItemId, _selectedItem.ItemType, store.Id, store.AccountCode, store.ArabicName);
        if (options.Count == 0)
        {
            MessageBox.Show("لا يوجد رصيد تتبع متاح لهذا الصنف في المخزن المحدد.", "تالف", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The damaged quantity is passed so the dialog can size the selection against it;
        // `AddLineButton_Click` checks the result again afterwards.
        var window = new SalesTrackingWindow(_selectedItem.ItemType, damagedQty, options, _pendingTracking) { Owner = this };
        if (window.ShowDialog() == true)
            _pendingTracking = window.TrackingEntries;
    }

    private void AddLineButton_Click(object sender, RoutedEventArgs e)
    {
        // Lets Enter-free use work: when nothing is selected yet, the search text is resolved
        // first.
        if (_selectedItem is null) ResolveItemFromSearch();
        if (_selectedItem is null || UnitComboBox.SelectedItem is not ItemUnitLookupOption unit)
        {
            MessageBox.Show("اختر الصنف ووحدة القياس أولاً.", "تالف", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Both values are parsed from the text boxes, so an empty available field counts as zero
        // and blocks any positive quantity.
        var available = ParseDecimal(AvailableQuantityTextBox.Text);
        var damagedQty = ParseDecimal(DamagedQuantityTextBox.Text);
        if (damagedQty <= 0 || damagedQty > available)
        {
            MessageBox.Show("الكمية التالفة يجب أن تكون أكبر من صفر وأقل من أو تساوي الكمية المتاحة.", "تالف", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var itemType = TrackingTypeHelper.Normalize(_selectedItem.ItemType);
        List<BeginningInventoryTrackingRecord> trackingEntries;
        if (TrackingTypeHelper.RequiresTracking(itemType))
        {
            // For serial items each entry is one unit, so the entries are counted; otherwise their
            // quantities are summed. For example, damaging 3 serial units needs 3 entries, while a
            // batch item with entries of 2 and 1 also totals 3.
            var currentTracked = TrackingTypeHelper.IsSerial(itemType) ? _pendingTracking.Count : _pendingTracking.Sum(x => x.Quantity);
            // If the tracking is missing or does not match the quantity within 0.0001, the
            // tracking dialog is opened once. The line is abandoned silently if the result still
            // does not match.
            if (_pendingTracking.Count == 0 || Math.Abs(currentTracked - damagedQty) > 0.0001m)
            {
                TrackItemButton_Click(sender, e);
                currentTracked = TrackingTypeHelper.IsSerial(itemType) ? _pendingTracking.Count : _pendingTracking.Sum(x => x.Quantity);
                if (_pendingTracking.Count == 0 || Math.Abs(currentTracked - damagedQty) > 0.0001m)
                    return;
            }
        }

        // The pending list is copied before `ResetSelectionInputs` clears it, so lines keep their
        // own entries.
        trackingEntries = TrackingTypeHelper.RequiresTracking(itemType) ? _pendingTracking.ToList() : [];
        if (trackingEntries.Count == 0)
        {
            Lines.Add(CreateDamagedLine(unit, available, damagedQty, null));
        }
        else
        {
            // Produces one line per tracking entry: quantity 1 for each serial, or the entry's own
            // quantity otherwise. Three serials therefore become three lines.
            foreach (var tracking in trackingEntries)
            {
                var qty = TrackingTypeHelper.IsSerial(itemType) ? 1m : tracking.Quantity;
                Lines.Add(CreateDamagedLine(unit, available, qty, tracking));
            }
        }

        UpdateTotals();
        ResetSelectionInputs();
    }

    /// <summary>
    /// Copies item and unit data into a new grid line, using the tracking entry's barcode and
    /// variant values when one is given. Otherwise it uses the barcode text box and empty variant
    /// values. Requires `_selectedItem` to be set.
    /// </summary>
    private DamagedItemLineViewModel CreateDamagedLine(ItemUnitLookupOption unit, decimal available, decimal qty, BeginningInventoryTrackingRecord? tracking)
    {
        var line = new DamagedItemLineViewModel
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
            DamagedQuantityUnit = qty,
            CostUnit = unit.Cost
        };

        line.Variant1ValueId = tracking?.Variant1ValueId ?? string.Empty;
        line.Variant1ValueName = tracking?.Variant1ValueName ?? string.Empty;
        line.Variant2ValueId = tracking?.Variant2ValueId ?? string.Empty;
        line.Variant2ValueName = tracking?.Variant2ValueName ?? string.Empty;

        // A tracked line carries exactly one tracking entry, which is copied into the saved line
        // record.
        if (tracking is not null)
            line.TrackingEntries.Add(tracking);

        return line;
    }

    /// <summary>
    /// Display-only row for the cost details window; every value is preformatted text, and property
    /// names serve as binding paths.
    /// </summary>
    private sealed class DamagedCostDetailRow
    {
        public string CostUnit { get; set; } = string.Empty;
        public string TotalCostUnit { get; set; } = string.Empty;
        public string QuantityBase { get; set; } = string.Empty;
        public string CostBase { get; set; } = string.Empty;
        public string TotalCostBase { get; set; } = string.Empty;
    }

    /// <summary>
    /// Previews costs for the current selection before a line exists, using a temporary line built
    /// from the typed quantity and the unit cost.
    /// </summary>
    private void CurrentCostDetailsButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedItem is null || UnitComboBox.SelectedItem is not ItemUnitLookupOption unit)
        {
            MessageBox.Show("اختر الصنف ووحدة القياس أولاً.", "تالف", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var line = new DamagedItemLineViewModel
        {
            ArabicName = _selectedItem.ArabicName,
            UnitName = unit.ArabicName,
            Factor = unit.Factor <= 0 ? 1 : unit.Factor,
            DamagedQuantityUnit = ParseDecimal(DamagedQuantityTextBox.Text),
            CostUnit = unit.Cost
        };
        ShowCostDetails(_selectedItem.ArabicName, line);
    }
    private void CostDetailsButton_Click(object sender, RoutedEventArgs e)
    {
        // The button sits inside a grid row, so its data context is the line it belongs to.
        if ((sender as FrameworkElement)?.DataContext is DamagedItemLineViewModel line)
            ShowCostDetails(line.DisplayArabicName, line);
    }

    private void DeleteLineButton_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is DamagedItemLineViewModel line)
        {
            Lines.Remove(line);
            UpdateTotals();
        }
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e) => SaveRecord(null);

    private void SavePrintA4Button_Click(object sender, RoutedEventArgs e) => SaveRecord("A4");

    private void SavePrint80Button_Click(object sender, RoutedEventArgs e) => SaveRecord("80mm");

    /// <summary>
    /// Saves a voucher from the selected store, offset account and current lines, after which it
    /// prints when a mode is given. A null mode saves without printing; "A4" and "80mm" are passed
    /// to the print service.
    /// </summary>
    private void SaveRecord(string? printMode)
    {
        if (StoreComboBox.SelectedItem is not AccountingAccount store || AccountComboBox.SelectedItem is not AccountingAccount account)
        {
            MessageBox.Show("اختر المخزن والحساب أولاً.", "تالف", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (Lines.Count == 0)
        {
            MessageBox.Show("أضف صنفاً واحداً على الأقل قبل الحفظ.", "تالف", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var record = new DamagedItemsRecord
        {
            VoucherCode = VoucherCodeTextBox.Text,
            EntryCode = EntryCodeTextBox.Text,
            EntryDate = EntryDatePicker.SelectedDate ?? DateTime.Today,
            MovementDate = MovementDatePicker.SelectedDate ?? DateTime.Today,
            StoreAccountId = store.Id,
            StoreAccountCode = store.AccountCode,
            StoreAccountName = store.ArabicName,
            OffsetAccountId = account.Id,
            OffsetAccountCode = account.AccountCode,
            OffsetAccountName = account.ArabicName,
            Notes = _notes,
            AddedDate = DateTime.Today.ToString("yyyy-MM-dd"),
            AddedTime = DateTime.Now.ToString("HH:mm:ss"),
            AddedBy = UserSessionService.CurrentUserName,
            ItemsCount = Lines.Count,
            TotalDamagedQuantity = Lines.Sum(line => line.DamagedQuantityUnit),
            TotalDamagedCost = Lines.Sum(line => line.TotalCostUnit),
            Lines = Lines.Select(line => new DamagedItemLineRecord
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
                DamagedQuantityUnit = line.DamagedQuantityUnit,
                CostUnit = line.CostUnit,
                TrackingEntries = line.TrackingEntries.ToList()
            }).ToList()
        };

        _service.Save(record);
        // Balanced two-line entry: the offset account is debited and the store account credited
        // with the same total damaged cost.
        var journal = new DailyJournalRecord
        {
            VoucherCode = record.VoucherCode,
            EntryCode = record.EntryCode,
            VoucherType = "تالف",
            EntryDate = record.EntryDate,
            MovementDate = record.MovementDate,
            Notes = record.Notes,
            TotalDebit = record.TotalDamagedCost,
            TotalCredit = record.TotalDamagedCost,
            Lines =
            [
                new DailyJournalLineRecord { AccountCode = record.OffsetAccountCode, AccountName = record.OffsetAccountName, Debit = record.TotalDamagedCost, Credit = 0, Statement = "طرف الحساب" },
                new DailyJournalLineRecord { AccountCode = record.StoreAccountCode, AccountName = record.StoreAccountName, Debit = 0, Credit = record.TotalDamagedCost, Statement = "طرف المخزن" }
            ]
        };
        if (!string.IsNullOrWhiteSpace(printMode))
            VoucherPrintService.Print(record, printMode);
        MessageBox.Show("تم حفظ التالف بنجاح.", "تالف", MessageBoxButton.OK, MessageBoxImage.Information);
        // Refreshing clears the lines and fetches new codes, so the same voucher cannot be saved
        // twice from this screen.
        RefreshScreen();
    }

    /// <summary>
    /// Matches the search text against item name by substring, or against item code or any barcode
    /// by exact match, all ignoring case and limited to the active filters. Only a single match is
    /// selected; several matches or none show a message instead.
    /// </summary>
    private void ResolveItemFromSearch()
    {
        var search = ItemSearchTextBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(search))
            return;

        var matches = ApplyItemFilters(_items)
            .Where(item =>
                item.ArabicName.Contains(search, StringComparison.OrdinalIgnoreCase)
                || item.Code.Equals(search, StringComparison.OrdinalIgnoreCase)
                || item.AllBarcodes.Any(barcode => barcode.Equals(search, StringComparison.OrdinalIgnoreCase)))
            .ToList();

        if (matches.Count == 1)
        {
            SetSelectedItem(matches[0]);
            return;
        }

        if (matches.Count > 1)
        {
            MessageBox.Show("تم العثور على أكثر من صنف. استخدم نافذة الأصناف لتحديد الصنف المطلوب.", "تالف", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        MessageBox.Show("لم يتم العثور على الصنف المطلوب.", "تالف", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    /// <summary>
    /// An empty group or brand selection means no filter on that field; both filters combine with
    /// AND.
    /// </summary>
    private IEnumerable<BeginningInventoryItemLookup> ApplyItemFilters(IEnumerable<BeginningInventoryItemLookup> items)
    {
        var groupId = FilterGroupComboBox.SelectedValue?.ToString() ?? string.Empty;
        var brandId = FilterBrandComboBox.SelectedValue?.ToString() ?? string.Empty;
        return items.Where(item => string.IsNullOrWhiteSpace(groupId) || item.GroupId == groupId)
                    .Where(item => string.IsNullOrWhiteSpace(brandId) || item.BrandId == brandId);
    }

    /// <summary>
    /// Selecting an item discards pending tracking from any previous item and rebuilds the unit
    /// list. Units are ordered by ascending factor, and the item's default unit is preselected,
    /// falling back to the first unit. Setting the unit selection raises
    /// `UnitComboBox_SelectionChanged`, which fills factor, barcode and availability.
    /// </summary>
    private void SetSelectedItem(BeginningInventoryItemLookup item)
    {
        _selectedItem = item;
        _pendingTracking = [];
        SelectedItemSummaryTextBox.Text = $"{item.Code} - {item.ArabicName}";
        var units = item.Units.OrderBy(unit => unit.Factor).Select(unit => new ItemUnitLookupOption
        {
            UnitId = unit.UnitId,
            UnitCode = unit.UnitCode,
            ArabicName = unit.UnitArabicName,
            Cost = unit.Cost,
            Factor = unit.Factor,
            Price1 = unit.Price1
        }).ToList();
        UnitComboBox.ItemsSource = units;
        // When the default unit is absent, the index found is -1, which leaves nothing selected
        // until the fallback below.
        UnitComboBox.SelectedIndex = units.FindIndex(unit => unit.UnitId == item.DefaultUnit?.UnitId);
        if (UnitComboBox.SelectedIndex < 0 && units.Count > 0)
            UnitComboBox.SelectedIndex = 0;
    }

    private void ResetSelectionInputs()
    {
        _selectedItem = null;
        ItemSearchTextBox.Clear();
        SelectedItemSummaryTextBox.Clear();
        UnitComboBox.ItemsSource = null;
        FactorTextBox.Clear();
        BarcodeTextBox.Clear();
        AvailableQuantityTextBox.Clear();
        DamagedQuantityTextBox.Clear();
        // Clears the list in place; lines built earlier hold copies, so they are not affected.
        _pendingTracking.Clear();
        DamagedQuantityTextBox.Tag = string.Empty;
        // Restores the add button that `ValidateDamagedQuantity` may have collapsed.
        AddLineButton.Visibility = Visibility.Visible;
    }

    private void UpdateAvailableQuantity()
    {
        if (_selectedItem is null || UnitComboBox.SelectedItem is not ItemUnitLookupOption unit || StoreComboBox.SelectedItem is not AccountingAccount store)
        {
            AvailableQuantityTextBox.Clear();
            return;
        }

        // The service returns stock in base units, which is divided by the unit factor. For
        // example, 24 base units with factor 12 shows 2; a factor of 0 or less is treated as 1 to
        // avoid dividing by zero.
        var availableBase = _service.GetAvailableQuantityBase(_selectedItem.ItemId, store.Id);
        var factor = unit.Factor <= 0 ? 1 : unit.Factor;
        var availableUnit = availableBase / factor;
        AvailableQuantityTextBox.Text = AccountingNumberFormatter.Format(availableUnit);
        // Revalidates because the same typed quantity may now exceed the new availability.
        ValidateDamagedQuantity();
    }

    /// <summary>
    /// Compares the typed quantity with the displayed availability on every change. An excess gets
    /// a red, thicker border and a message in `Tag`, and hides the add button. Unparseable text
    /// counts as zero.
    /// </summary>
    private void ValidateDamagedQuantity()
    {
        var available = ParseDecimal(AvailableQuantityTextBox.Text);
        var damaged = ParseDecimal(DamagedQuantityTextBox.Text);
        var tooHigh = damaged > available;
        DamagedQuantityTextBox.BorderBrush = tooHigh ? Brushes.Red : DefaultBorderBrush;
        DamagedQuantityTextBox.BorderThickness = tooHigh ? new Thickness(2) : new Thickness(1);
        DamagedQuantityTextBox.Tag = tooHigh ? "الكمية التالفة لا يمكن أن تكون أكبر من الكمية المتاحة." : string.Empty;
        AddLineButton.Visibility = tooHigh ? Visibility.Collapsed : Visibility.Visible;
    }

    private void ShowCostDetails(string itemName, DamagedItemLineViewModel line)
    {
        var columns = new[]
        {
            new InventoryQuantityDetailColumn { Header = "التكلفة للوحدة", BindingPath = nameof(DamagedCostDetailRow.CostUnit), Width = 150 },
            new InventoryQuantityDetailColumn { Header = "إجمالي التكلفة للوحدة", BindingPath = nameof(DamagedCostDetailRow.TotalCostUnit), Width = 170 },
            new InventoryQuantityDetailColumn { Header = "الكمية لأصغر وحدة", BindingPath = nameof(DamagedCostDetailRow.QuantityBase), Width = 170 },
            new InventoryQuantityDetailColumn { Header = "التكلفة لأصغر وحدة", BindingPath = nameof(DamagedCostDetailRow.CostBase), Width = 170 },
            new InventoryQuantityDetailColumn { Header = "إجمالي التكلفة لأصغر وحدة", BindingPath = nameof(DamagedCostDetailRow.TotalCostBase), Width = 190 }
        };
        var rows = new[]
        {
            new DamagedCostDetailRow
            {
                CostUnit = AccountingNumberFormatter.Format(line.CostUnit),
                TotalCostUnit = AccountingNumberFormatter.Format(line.TotalCostUnit),
                QuantityBase = AccountingNumberFormatter.Format(line.DamagedQuantityBase),
                CostBase = AccountingNumberFormatter.Format(line.CostBase),
                TotalCostBase = AccountingNumberFormatter.Format(line.TotalCostBase)
            }
        };
        // Shows one row of formatted unit and base-unit costs; the base figures are computed by
        // the line model.
        new InventoryQuantityDetailsWindow("تكلفة التالف - " + itemName, columns, rows, null) { Owner = this }.ShowDialog();
    }
    /// <summary>
    /// Footer totals sum the unit quantities and unit-based costs of all lines, so lines in
    /// different units are added as raw numbers. Save buttons are shown only when at least one line
    /// exists.
    /// </summary>
    private void UpdateTotals()
    {
        ItemsCountFooterTextBox.Text = Lines.Count.ToString();
        TotalDamagedQuantityTextBox.Text = AccountingNumberFormatter.Format(Lines.Sum(line => line.DamagedQuantityUnit));
        TotalDamagedCostTextBox.Text = AccountingNumberFormatter.Format(Lines.Sum(line => line.TotalCostUnit));
        var visible = Lines.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        SaveButton.Visibility = visible;
        SavePrintA4Button.Visibility = visible;
        SavePrint80Button.Visibility = visible;
    }

    /// <summary>
    /// Tries the invariant culture first, so "2.5" reads as 2.5 on any machine, then the current
    /// culture. Text that neither parses, including empty text, yields 0, which callers treat as no
    /// quantity.
    /// </summary>
    private static decimal ParseDecimal(string value)
        => decimal.TryParse(value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var invariant)
            ? invariant
            : decimal.TryParse(value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out var current)
                ? current
                : 0m;

    private void DecimalTextBox_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        => e.Handled = !DecimalRegex.IsMatch(e.Text);
}

/*
 * Builds one beginning-inventory voucher line by line and saves it. Loading the window runs
 * RefreshScreen, which fills the lookups, draws new codes and clears everything. The user then
 * picks an item, which fills the unit box; choosing a unit fills the factor, barcode and cost. The
 * user enters a quantity and, for tracked items, tracking entries, and AddLineButton_Click turns
 * these into one or more grid lines. _selectedItem, _pendingTracking and _notes carry state
 * between these handlers until ResetSelectionInputs or RefreshScreen clears them. SaveRecord
 * copies the grid lines into a record and then starts a fresh voucher.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Peltalix.Desktop.Models;
using Peltalix.Desktop.Services;

namespace Peltalix.Desktop;

/// <summary>
/// Enters a beginning-inventory voucher: the opening stock of items in one store, at their cost.
/// BeginningInventoryService.Save writes it with its journal and incoming item movements.
/// </summary>
public partial class BeginningInventoryWindow : Window
{
    private const string Caption = "أصناف بداية فترة";
    private readonly BeginningInventoryService _service = new();
    private readonly CostCentersService _costCentersService = new();
    private readonly FieldVisibilitySettingsService _fieldVisibilitySettingsService = new();
    /// <summary>
    /// Items are loaded at each refresh and handed to the picker, so items added elsewhere appear
    /// only after a refresh.
    /// </summary>
    private List<BeginningInventoryItemLookup> _items = [];
    /// <summary>
    /// The item being entered; null until one is picked, and again after each add or reset.
    /// </summary>
    private BeginningInventoryItemLookup? _selectedItem;
    /// <summary>
    /// Tracking entries for the item being entered, edited before the line is added.
    /// </summary>
    private List<BeginningInventoryTrackingRecord> _pendingTracking = [];
    /// <summary>
    /// Notes are kept outside the form and are edited only through the notes dialog; they are saved
    /// with the record.
    /// </summary>
    private string _notes = string.Empty;

    /// <summary>
    /// Bound to the grid; every add or remove is followed by UpdateTotals so the footer and the
    /// save buttons stay in step.
    /// </summary>
    public ObservableCollection<BeginningInventoryLineViewModel> Lines { get; } = [];

    public BeginningInventoryWindow()
    {
        InitializeComponent();
        // The data is loaded on Loaded, not in the constructor, so a failed lookup does not stop
        // the window from being built.
        Loaded += (_, _) => RefreshScreen();
        LinesDataGrid.ItemsSource = Lines;
    }

    /// <summary>
    /// Starts a new voucher; it runs on load, on the refresh button and after each save, and any
    /// unsaved lines are dropped.
    /// </summary>
    private void RefreshScreen()
    {
        _items = _service.LoadEligibleItems();
        var stores = _service.LoadStoreAccounts();
        StoreComboBox.ItemsSource = stores;
        // The store preselected is whatever FindOpeningBalanceStore picks from the loaded list.
        StoreComboBox.SelectedItem = _service.FindOpeningBalanceStore(stores);
        CostCenterComboBox.ItemsSource = _costCentersService.GetAll(_costCentersService.Load());
        // No cost center is chosen by default; saving without one stores empty cost-center fields.
        CostCenterComboBox.SelectedIndex = -1;
        // The codes are drawn at refresh, and the codes shown are the ones that get saved.
        VoucherCodeTextBox.Text = _service.NextVoucherCode();
        EntryCodeTextBox.Text = _service.NextEntryCode();
        EntryDatePicker.SelectedDate = DateTime.Today;
        MovementDatePicker.SelectedDate = DateTime.Today;
        _notes = string.Empty;
        Lines.Clear();
        // This also clears _pendingTracking, so no tracking is left over from the last voucher.
        ResetSelectionInputs();
        UpdateTotals();
        // Settings are read again at each refresh, so a changed setting takes effect on the next
        // refresh.
        ApplyFieldVisibility();
    }

    private void ApplyFieldVisibility()
    {
        var settings = _fieldVisibilitySettingsService.Load().BeginningInventory;
        BeginningVoucherCodePanel.Visibility = GetPanelVisibility(settings.VoucherCode);
        BeginningEntryCodePanel.Visibility = GetPanelVisibility(settings.EntryCode);
        BeginningEntryDatePanel.Visibility = GetPanelVisibility(settings.EntryDate);
        BeginningMovementDatePanel.Visibility = GetPanelVisibility(settings.MovementDate);
        BeginningNotesPanel.Visibility = GetPanelVisibility(settings.Notes);
        BeginningCostPanel.Visibility = GetPanelVisibility(settings.Cost);
        BeginningCostCenterPanel.Visibility = GetPanelVisibility(settings.CostCenter);
        // Compaction runs after the visibility of each panel is set, so it works on the panels'
        // new state.
        LayoutCompactionHelper.CompactGridColumns(HeaderGrid);
        LayoutCompactionHelper.CompactGridColumns(EntryGrid);
    }

    /// <summary>
    /// Collapsed rather than Hidden, so a hidden field takes up no space.
    /// </summary>
    private static Visibility GetPanelVisibility(string? value)
        => FieldVisibilitySettingsService.IsVisible(value) ? Visibility.Visible : Visibility.Collapsed;

    private void RefreshButton_Click(object sender, RoutedEventArgs e) => RefreshScreen();

    private void NotesButton_Click(object sender, RoutedEventArgs e)
    {
        // The dialog starts from the current notes; a cancel leaves _notes unchanged.
        var window = new NoteEditorWindow(_notes) { Owner = this };
        if (window.ShowDialog() == true)
            _notes = window.Notes;
    }

    private void PickItemButton_Click(object sender, RoutedEventArgs e)
    {
        var window = new ItemPickerWindow(_items) { Owner = this };
        // A cancel, or no selection, keeps the current item and inputs as they were.
        if (window.ShowDialog() != true || window.SelectedItem is not { } item)
            return;

        // The reset runs first because it nulls _selectedItem and clears the previous item's
        // tracking.
        ResetSelectionInputs();
        _selectedItem = item;
        SelectedItemSummaryTextBox.Text = item.ToString();
        // Units come from the smallest factor up; the item's default unit is selected.
        var units = item.Units.Select(unit => new ItemUnitLookupOption
        {
            UnitId = unit.UnitId,
            UnitCode = unit.UnitCode,
            ArabicName = unit.UnitArabicName,
            Cost = unit.Cost,
            Factor = unit.Factor,
            Price1 = unit.Price1
        }).ToList();
        UnitComboBox.ItemsSource = units;
        // FindIndex gives -1 when there is no default unit or it is not in the list, and Math.Max
        // turns that into 0, the first unit. A default unit at index 2 gives 2. Setting the index
        // raises UnitComboBox_SelectionChanged, which fills the factor, barcode and cost.
        UnitComboBox.SelectedIndex = Math.Max(0, units.FindIndex(unit => unit.UnitId == item.DefaultUnit?.UnitId));
    }

    private void UnitComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // This also fires when the reset sets ItemsSource to null; SelectedItem is then null, so
        // the cleared boxes stay empty.
        if (UnitComboBox.SelectedItem is not ItemUnitLookupOption unit)
            return;

        FactorTextBox.Text = AccountingNumberFormatter.Format(unit.Factor);
        // This is the first barcode of the matching unit, or empty when there is none.
        BarcodeTextBox.Text = _selectedItem?.Units.FirstOrDefault(current => current.UnitId == unit.UnitId)?.GetBarcodes().FirstOrDefault() ?? string.Empty;
        // The unit's cost is offered and may be changed.
        CostTextBox.Text = unit.Cost.ToString("0.####", EnglishDigitsService.Culture);
    }

    private void TrackItemButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedItem is null || !TrackingTypeHelper.RequiresTracking(_selectedItem.ItemType))
        {
            MessageBox.Show("اختر صنفاً يحتاج إلى تتبع أولاً.", Caption, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Only the parsed value is checked, not whether parsing succeeded, so text that does not
        // give a positive number stops here.
        EnglishDigitsService.TryParseDecimal(QuantityTextBox.Text, out var quantity);
        if (quantity <= 0)
        {
            MessageBox.Show("أدخل الكمية أولاً قبل فتح شاشة التتبع.", Caption, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The editor needs the quantity because the entries must add up to it.
        EditTracking(quantity);
    }

    /// <summary>
    /// The previous entries are passed in so the user edits them rather than starting over. A
    /// cancel keeps them and returns false.
    /// </summary>
    private bool EditTracking(decimal quantity)
    {
        // Both callers check _selectedItem before calling, so the null-forgiving operator holds.
        var entries = EditOpeningTracking(this, _selectedItem!, quantity, _pendingTracking);
        if (entries == null)
            return false;

        // The editor's result replaces the whole pending list.
        _pendingTracking = entries;
        return true;
    }

    /// <summary>
    /// The opening stock's tracking entries of a tracked item: variant items enter a quantity per
    /// variant value, as in the purchase invoice; the other tracked items use the tracking editor.
    /// Null when cancelled. The items screen calls it for a new item's opening stock.
    /// </summary>
    internal static List<BeginningInventoryTrackingRecord>? EditOpeningTracking(Window owner, BeginningInventoryItemLookup item, decimal quantity, List<BeginningInventoryTrackingRecord> existing)
    {
        // Variant items reuse the purchase invoice's variant-quantity dialog, starting from the
        // existing entries.
        if (TrackingTypeHelper.IsVariant(item.ItemType))
            return PurchaseInvoiceWindow.OpenVariantQuantityWindow(owner, item, quantity, existing);

        // An empty list is passed as null so the editor starts fresh. Saved entries are copied
        // into a new list.
        var window = new InventoryTrackingWindow(TrackingTypeHelper.Normalize(item.ItemType), quantity, existing.Count == 0 ? null : existing) { Owner = owner };
        return window.ShowDialog() == true ? window.SavedEntries.ToList() : null;
    }

    private void AddLineButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedItem is null || UnitComboBox.SelectedItem is not ItemUnitLookupOption unit)
        {
            MessageBox.Show("اختر الصنف ووحدة القياس أولاً.", Caption, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        EnglishDigitsService.TryParseDecimal(QuantityTextBox.Text, out var quantity);
        EnglishDigitsService.TryParseDecimal(CostTextBox.Text, out var cost);
        // A zero cost is accepted, but a zero quantity is not.
        if (quantity <= 0 || cost < 0)
        {
            MessageBox.Show("أدخل كمية وتكلفة صحيحتين قبل الإضافة.", Caption, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The tracking entries must add up to the quantity (one per serial); otherwise the editor
        // opens, and a cancel stops the add.
        var itemType = TrackingTypeHelper.Normalize(_selectedItem.ItemType);
        // EditTracking runs only when the sum differs. With a quantity of 3 and entries totalling
        // 3, the line is added at once; with entries totalling 2, the editor opens on those 2. The
        // sum is not checked again after the editor saves.
        if (TrackingTypeHelper.RequiresTracking(itemType) && _pendingTracking.Sum(entry => entry.Quantity) != quantity && !EditTracking(quantity))
            return;

        var line = new BeginningInventoryLineViewModel
        {
            ItemId = _selectedItem.ItemId,
            ItemCode = _selectedItem.Code,
            ItemType = itemType,
            ArabicName = _selectedItem.ArabicName,
            GroupId = _selectedItem.GroupId,
            GroupName = _selectedItem.GroupName,
            BrandId = _selectedItem.BrandId,
            BrandName = _selectedItem.BrandName,
            Variant1Id = _selectedItem.Variant1Id,
            Variant1Name = _selectedItem.Variant1Name,
            Variant2Id = _selectedItem.Variant2Id,
            Variant2Name = _selectedItem.Variant2Name,
            Barcode = BarcodeTextBox.Text.Trim(),
            UnitId = unit.UnitId,
            UnitCode = unit.UnitCode,
            UnitName = unit.ArabicName,
            Factor = unit.Factor,
            Quantity = quantity,
            Cost = cost
        };
        // Untracked lines never take pending entries.
        if (TrackingTypeHelper.RequiresTracking(itemType))
        {
            foreach (var tracking in _pendingTracking)
                line.TrackingEntries.Add(tracking);
        }

        // A tracked line becomes one grid line per tracking entry.
        foreach (var splitLine in TrackedLineSplitHelper.SplitBeginningViewModels([line]))
            Lines.Add(splitLine);

        UpdateTotals();
        // The reset clears the item, unit, quantity, cost and tracking, ready for the next line.
        ResetSelectionInputs();
    }

    private void DeleteLineButton_Click(object sender, RoutedEventArgs e)
    {
        // Only the view model of this row is removed, so one split line of a tracked item can go
        // while its siblings stay.
        if ((sender as FrameworkElement)?.DataContext is BeginningInventoryLineViewModel line)
        {
            Lines.Remove(line);
            UpdateTotals();
        }
    }

    /// <summary>
    /// A null print mode means save without printing; the other two buttons pass "A4" or "80mm" to
    /// VoucherPrintService.
    /// </summary>
    private void SaveButton_Click(object sender, RoutedEventArgs e) => SaveRecord(null);

    private void SavePrintA4Button_Click(object sender, RoutedEventArgs e) => SaveRecord("A4");

    private void SavePrint80Button_Click(object sender, RoutedEventArgs e) => SaveRecord("80mm");

    /// <summary>
    /// Validate, build the record, save, then print, then refresh. The refresh draws new codes and
    /// clears the lines, so it comes last.
    /// </summary>
    private void SaveRecord(string? printMode)
    {
        // A store is required, but a cost center is not; without one the cost-center fields are
        // saved as empty strings.
        if (StoreComboBox.SelectedItem is not AccountingAccount store)
        {
            MessageBox.Show("اختر المخزن أولاً.", Caption, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (Lines.Count == 0)
        {
            MessageBox.Show("أضف صنفاً واحداً على الأقل قبل الحفظ.", Caption, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var costCenter = CostCenterComboBox.SelectedItem as CostCenterRecord;
        var record = new BeginningInventoryRecord
        {
            VoucherCode = VoucherCodeTextBox.Text,
            EntryCode = EntryCodeTextBox.Text,
            EntryDate = EntryDatePicker.SelectedDate ?? DateTime.Today,
            MovementDate = MovementDatePicker.SelectedDate ?? DateTime.Today,
            StoreAccountId = store.Id,
            StoreAccountCode = store.AccountCode,
            StoreAccountName = store.ArabicName,
            CostCenterId = costCenter?.Id ?? string.Empty,
            CostCenterCode = costCenter?.Code ?? string.Empty,
            CostCenterName = costCenter?.ArabicName ?? string.Empty,
            Notes = _notes,
            AddedDate = DateTime.Today.ToString("yyyy-MM-dd"),
            AddedTime = DateTime.Now.ToString("HH:mm:ss"),
            AddedBy = UserSessionService.CurrentUserName,
            Lines = Lines.Select(line => new BeginningInventoryLineRecord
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
                Quantity = line.Quantity,
                Cost = line.Cost,
                TrackingEntries = line.TrackingEntries.ToList()
            }).ToList()
        };

        _service.Save(record);
        // Printing uses the same record object that was just saved.
        if (!string.IsNullOrWhiteSpace(printMode))
            VoucherPrintService.Print(record, printMode);
        MessageBox.Show("تم حفظ أصناف بداية الفترة بنجاح.", Caption, MessageBoxButton.OK, MessageBoxImage.Information);
        RefreshScreen();
    }

    private void ResetSelectionInputs()
    {
        _selectedItem = null;
        SelectedItemSummaryTextBox.Clear();
        UnitComboBox.ItemsSource = null;
        FactorTextBox.Clear();
        BarcodeTextBox.Clear();
        QuantityTextBox.Clear();
        CostTextBox.Clear();
        // Tracking belongs to the item being entered and must not carry over to the next one.
        _pendingTracking = [];
    }

    /// <summary>
    /// The quantity total adds line quantities as entered, whatever their units, so 2 boxes plus 5
    /// pieces shows 7.
    /// </summary>
    private void UpdateTotals()
    {
        ItemsCountFooterTextBox.Text = Lines.Count.ToString();
        TotalQuantityTextBox.Text = AccountingNumberFormatter.Format(Lines.Sum(line => line.Quantity));
        TotalCostTextBox.Text = AccountingNumberFormatter.Format(Lines.Sum(line => line.Total));
        // The save and print buttons are shown only while at least one line exists.
        var visible = Lines.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        SaveButton.Visibility = visible;
        SavePrintA4Button.Visibility = visible;
        SavePrint80Button.Visibility = visible;
    }
}

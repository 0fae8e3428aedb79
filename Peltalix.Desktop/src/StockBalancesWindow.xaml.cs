/*
 * Builds a stock-balance or stock-cost report from cached item movement records, in one of four
 * modes: "stock", "item-cost", "warehouse-stock" or "warehouse-cost". RefreshScreen reloads
 * movements, items and lookups and resets the filters, and the grid stays empty until ApplyFilters
 * runs on the filter button. ApplyFilters nets incoming minus outgoing base quantities per item
 * for ordinary items and derives bundle items (type "تجميعي") from their components' balances. It
 * then adds a totals row, and in warehouse modes it rebuilds per-store columns. Clicking a balance
 * cell opens a breakdown dialog chosen by the row's item type, scoped by the column's Tag.
 */
using System.Linq;
using Peltalix.Desktop.Models;
using Peltalix.Desktop.Services;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Peltalix.Desktop;

public partial class StockBalancesWindow : Window
{
    /// <summary>
    /// Set once by the constructor and applied to the window caption and the report heading on
    /// load.
    /// </summary>
    private readonly string _reportTitle;
    /// <summary>
    /// Compared against the four mode strings listed above. It decides which columns show, whether
    /// stores are picked singly or from a multi-select list, how totals are summed and how a
    /// clicked balance cell is scoped.
    /// </summary>
    private readonly string _reportMode;
    private readonly BeginningInventoryService _beginningService = new();
    private readonly ProductInventoryLookupService _lookupService = new();
    /// <summary>
    /// Filled only by RefreshScreen. Every balance, cost and breakdown is computed from this cached
    /// list, so data changed elsewhere appears only after the next refresh.
    /// </summary>
    private List<ItemMovementRecord> _movements = [];
    /// <summary>
    /// Eligible item lookups, also from RefreshScreen. They supply the picker list, unit options,
    /// default units and the source list for bundle rows.
    /// </summary>
    private List<BeginningInventoryItemLookup> _items = [];
    /// <summary>
    /// Null means no item filter. It is set by the picker or by a search text that matches exactly
    /// one item.
    /// </summary>
    private BeginningInventoryItemLookup? _selectedItem;
    /// <summary>
    /// True while rows are being bound to the grid. UnitComboBox_SelectionChanged ignores events
    /// raised during that window.
    /// </summary>
    private bool _isApplyingRows;

    /// <summary>
    /// The parameterless form opens the plain per-store stock report.
    /// </summary>
    public StockBalancesWindow() : this("رصيد الأصناف", "stock")
    {
    }

    public StockBalancesWindow(string reportTitle, string reportMode)
    {
        _reportTitle = reportTitle;
        _reportMode = reportMode;
        InitializeComponent();
        // Column, panel and data setup is deferred to the Loaded handler rather than done here.
        Loaded += StockBalancesWindow_Loaded;
    }

    private void StockBalancesWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // Cost and total-cost columns appear only in the two cost modes. The single store picker
        // and the multi-store list swap places between warehouse and non-warehouse modes.
        Title = _reportTitle;
        ReportTitleTextBlock.Text = _reportTitle;
        CostColumn.Visibility = _reportMode == "item-cost" || _reportMode == "warehouse-cost"
            ? Visibility.Visible
            : Visibility.Collapsed;
        TotalCostColumn.Visibility = _reportMode == "item-cost" || _reportMode == "warehouse-cost"
            ? Visibility.Visible
            : Visibility.Collapsed;
        // The fixed per-store columns are always hidden. Per-store figures appear instead through
        // the columns that UpdateWarehouseColumns inserts.
        StoreBalancesColumn.Visibility = Visibility.Collapsed;
        StoreCostsColumn.Visibility = Visibility.Collapsed;
        StorePanel.Visibility = _reportMode == "warehouse-stock" || _reportMode == "warehouse-cost"
            ? Visibility.Collapsed
            : Visibility.Visible;
        StoreMultiPanel.Visibility = _reportMode == "warehouse-stock" || _reportMode == "warehouse-cost"
            ? Visibility.Visible
            : Visibility.Collapsed;
        // With no names, this clears any dynamic columns. In warehouse modes it still inserts the
        // "selected" and "all" total columns before any data is loaded.
        UpdateWarehouseColumns([]);
        RefreshScreen();
    }

    private void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        RefreshScreen();
    }

    private void FilterButton_Click(object sender, RoutedEventArgs e)
    {
        ApplyFilters();
    }

    private void RefreshScreen()
    {
        // Everything is reloaded from the services. Filtering later works only on these cached
        // lists.
        _movements = _beginningService.LoadItemMovements();
        _items = _beginningService.LoadEligibleItems();

        GroupComboBox.ItemsSource = _lookupService.LoadGroups()
            .OrderBy(x => x.SortOrder)
            .ThenBy(x => x.Code)
            .ToList();
        BrandComboBox.ItemsSource = _lookupService.LoadBrands()
            .OrderBy(x => x.Code)
            .ToList();
        // The same store list feeds both pickers. Only the one that suits the report mode is
        // visible.
        var storeAccounts = _beginningService.LoadStoreAccounts();
        StoreComboBox.ItemsSource = storeAccounts;
        StoreMultiListBox.ItemsSource = storeAccounts;
        // Filters go back to their defaults, and the grid and totals are cleared. Results appear
        // only after the user applies filters.
        ZeroBalanceComboBox.SelectedIndex = 1;
        ItemTypeComboBox.SelectedIndex = 0;
        GroupComboBox.SelectedIndex = -1;
        BrandComboBox.SelectedIndex = -1;
        StoreComboBox.SelectedIndex = -1;
        StoreMultiListBox.SelectedItems.Clear();
        ItemSearchTextBox.Clear();
        _selectedItem = null;
        StockBalancesDataGrid.ItemsSource = new List<StockBalanceRow>();
        UpdateTotalsSummary([]);
    }

    private void PickItemButton_Click(object sender, RoutedEventArgs e)
    {
        // The picker is offered only items that already pass the current group, brand and
        // item-type filters.
        var items = ApplyItemFilters(_items).ToList();

        var window = new ItemPickerWindow(items)
        {
            Owner = this
        };

        // Cancelling, or closing without a choice, keeps the previous selection untouched.
        if (window.ShowDialog() != true || window.SelectedItem == null)
        {
            return;
        }

        _selectedItem = window.SelectedItem;
        // The text is set to the exact name so that ApplyFilters sees it unchanged and keeps this
        // selection instead of searching again.
        ItemSearchTextBox.Text = _selectedItem.ArabicName;
    }

    private void ItemSearchTextBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Enter)
        {
            return;
        }

        ResolveItemSearch();
    }

    private void ResolveItemSearch()
    {
        // Blank text clears the item filter.
        var search = ItemSearchTextBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(search))
        {
            _selectedItem = null;
            return;
        }

        // Matching is by name substring, exact code or exact barcode, all case-insensitive, and
        // only among items that pass the other filters.
        var matches = ApplyItemFilters(_items)
            .Where(item => item.ArabicName.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                           item.Code.Equals(search, StringComparison.OrdinalIgnoreCase) ||
                           item.AllBarcodes.Any(barcode => barcode.Equals(search, StringComparison.OrdinalIgnoreCase)))
            .ToList();

        // Only a unique match selects an item. Zero or several matches leave no item filter, so
        // the report then covers every item.
        _selectedItem = matches.Count == 1 ? matches[0] : null;
    }

    /// <summary>
    /// Applies the group, brand and item-type filters to lookup items. An empty group or brand
    /// value means that filter is off.
    /// </summary>
    private IEnumerable<BeginningInventoryItemLookup> ApplyItemFilters(IEnumerable<BeginningInventoryItemLookup> items)
    {
        var groupId = GroupComboBox.SelectedValue?.ToString() ?? string.Empty;
        var brandId = BrandComboBox.SelectedValue?.ToString() ?? string.Empty;
        // "الكل" is the fallback when no type item is selected. IsItemTypeMatch treats it as
        // matching every type.
        var itemType = (ItemTypeComboBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "الكل";

        return items
            .Where(item => string.IsNullOrWhiteSpace(groupId) || item.GroupId == groupId)
            .Where(item => string.IsNullOrWhiteSpace(brandId) || item.BrandId == brandId)
            .Where(item => IsItemTypeMatch(item.ItemType, itemType));
    }

    /// <summary>
    /// "الكل" matches anything, and a selected "تام" also accepts items typed "عادي". Any other
    /// selection needs an exact match with the trimmed actual type, and a null type counts as
    /// empty.
    /// </summary>
    private static bool IsItemTypeMatch(string? actual, string selected)
    {
        if (selected == "الكل") return true;

        actual = (actual ?? string.Empty).Trim();

        if (selected == "تام")
            return actual == "تام" || actual == "عادي";

        return actual == selected;
    }

    /// <summary>
    /// Rebuilds all grid rows from the cached movements and items, using the current filter
    /// controls.
    /// </summary>
    private void ApplyFilters()
    {
        // The selection is re-resolved from the current text. An item that is already selected
        // stays selected while the text still shows its name.
        if (_selectedItem == null || ItemSearchTextBox.Text != _selectedItem.ArabicName)
        {
            ResolveItemSearch();
        }

        var groupId = GroupComboBox.SelectedValue?.ToString() ?? string.Empty;
        var brandId = BrandComboBox.SelectedValue?.ToString() ?? string.Empty;
        // The multi-store selection counts only in warehouse modes. In other modes the list is
        // ignored even if it still holds selections.
        var selectedStores = (_reportMode == "warehouse-stock" || _reportMode == "warehouse-cost")
            ? StoreMultiListBox.SelectedItems.Cast<AccountingAccount>().ToList()
            : new List<AccountingAccount>();
        var selectedStoreIds = selectedStores.Select(x => x.Id).ToHashSet();
        var storeId = StoreComboBox.SelectedValue?.ToString() ?? string.Empty;
        var itemType = (ItemTypeComboBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "الكل";
        // "أرصدة فقط" is the fallback zero-balance mode when nothing is selected.
        // ShouldIncludeZeroBalance handles it through its default branch, which drops zero rows.
        var zeroBalanceMode = (ZeroBalanceComboBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "أرصدة فقط";
        var isWarehouseReport = _reportMode == "warehouse-stock" || _reportMode == "warehouse-cost";

        // The "stock" mode needs a single store before it reports anything. The grid and totals
        // are cleared so stale rows don't remain.
        if (_reportMode == "stock" && string.IsNullOrWhiteSpace(storeId))
        {
            MessageBox.Show("اختر المخزن أولاً.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            StockBalancesDataGrid.ItemsSource = new List<StockBalanceRow>();
            UpdateTotalsSummary([]);
            return;
        }

        // These movements carry every filter except the store filter. They feed the all-warehouses
        // quantity of each row.
        var baseMovements = _movements
           .Where(row => string.IsNullOrWhiteSpace(groupId) || row.GroupId == groupId)
           .Where(row => string.IsNullOrWhiteSpace(brandId) || row.BrandId == brandId)
           .Where(row => IsItemTypeMatch(row.ItemType, itemType))
           .Where(row => _selectedItem == null || row.ItemId == _selectedItem.ItemId)
           .ToList();

        // In warehouse modes, an empty multi-selection means all stores. Otherwise an empty single
        // store id means all stores, which can happen only in the cost modes since "stock"
        // returned above.
        var filteredMovements = baseMovements
            .Where(row => isWarehouseReport
                ? selectedStoreIds.Count == 0 || selectedStoreIds.Contains(row.StoreAccountId)
                : string.IsNullOrWhiteSpace(storeId) || row.StoreAccountId == storeId)
            .ToList();

        // With stores selected, columns come from the selected store names even when a store has
        // no movements. Otherwise they come from stores seen in the movements, and a blank name
        // becomes "بدون مخزن" in both cases.
        var warehouseNames = isWarehouseReport && selectedStores.Count > 0
            ? selectedStores
                .Select(x => string.IsNullOrWhiteSpace(x.ArabicName) ? "بدون مخزن" : x.ArabicName)
                .Distinct()
                .OrderBy(name => name)
                .ToList()
            : filteredMovements
                .Select(row => string.IsNullOrWhiteSpace(row.StoreAccountName) ? "بدون مخزن" : row.StoreAccountName)
                .Distinct()
                .OrderBy(name => name)
                .ToList();
        UpdateWarehouseColumns(warehouseNames);

        // Bundle-type movements are skipped here. Bundle rows are built separately below from
        // their components' balances.
        var rows = filteredMovements
            .Where(row => string.Equals(row.ItemType, "تجميعي", StringComparison.OrdinalIgnoreCase) == false)
            .GroupBy(row => row.ItemId)
            .Select(group =>
            {
                // The lookup item can be missing, for example when the item isn't in the eligible
                // list. The unit then falls back to the movement's own unit id and name.
                var sample = _items.FirstOrDefault(current => current.ItemId == group.Key);

                // The row starts in the item's default unit, or else in the unit with the smallest
                // factor, where factors of zero or below rank as 1.
                var unit = sample?.DefaultUnit
                           ?? sample?.Units.OrderBy(current => current.Factor <= 0 ? 1 : current.Factor).FirstOrDefault();

                // A missing or non-positive factor becomes 1, so later divisions by the factor
                // can't fail.
                var factor = (unit?.Factor ?? 1) <= 0 ? 1 : (unit?.Factor ?? 1);
                var unitCostBase = CalculateBaseCost(group);
                // Net base quantity per store name. The keys use the same blank-name substitute as
                // the dynamic column names, so the indexer bindings find them.
                var storeQuantityBaseByName = group
                    .GroupBy(row => string.IsNullOrWhiteSpace(row.StoreAccountName) ? "بدون مخزن" : row.StoreAccountName)
                    .ToDictionary(
                        g => g.Key,
                        g => g.Sum(row => row.IncomingQuantityBase - row.OutgoingQuantityBase));
                // The item's net quantity across every store, ignoring the store filter.
                var allWarehousesQuantityBase = baseMovements
                    .Where(row => row.ItemId == group.Key)
                    .Sum(row => row.IncomingQuantityBase - row.OutgoingQuantityBase);
                // Net quantity within the chosen stores. It equals the group sum used for
                // QuantityBase, because each group already comes from filteredMovements.
                var selectedWarehousesQuantityBase = filteredMovements
                    .Where(row => row.ItemId == group.Key)
                    .Sum(row => row.IncomingQuantityBase - row.OutgoingQuantityBase);

                // Example: movements of +30, -6 and -4 base units with factor 12 give a
                // QuantityBase of 20. Cost is then the base cost times 12, the price of one
                // selected unit.
                var row = new StockBalanceRow
                {
                    ItemId = group.Key,
                    ItemType = group.First().ItemType,
                    Barcode = group.First().Barcode,
                    ArabicName = group.First().ArabicName,
                    GroupName = group.First().GroupName,
                    BrandName = group.First().BrandName,
                    UnitOptions = sample?.Units.OrderBy(unit => unit.Factor <= 0 ? 1 : unit.Factor).ToList() ?? [],
                    SelectedUnitId = unit?.UnitId ?? group.First().UnitId,
                    UnitName = unit?.UnitArabicName ?? group.First().UnitName,
                    Factor = factor,
                    QuantityBase = group.Sum(row => row.IncomingQuantityBase - row.OutgoingQuantityBase),
                    SelectedWarehousesQuantityBase = selectedWarehousesQuantityBase,
                    AllWarehousesQuantityBase = allWarehousesQuantityBase,
                    CostBase = unitCostBase,
                    Cost = unitCostBase * factor,
                    StoreQuantityBaseByName = storeQuantityBaseByName
                };

                // Fills the formatted per-store balance and cost texts that the dynamic columns
                // bind to.
                RefreshWarehouseValues(row);
                return row;
            })
            .ToList();

        // Component balances for bundles ignore the group, brand and type filters. They use only
        // the single store picker's value, even in warehouse modes, so there the components are
        // counted over all stores unless that hidden picker still holds a value.
        var compositeMovementBalancesByItem = _movements
            .Where(row => string.IsNullOrWhiteSpace(storeId) || row.StoreAccountId == storeId)
            .GroupBy(row => row.ItemId)
            .ToDictionary(
                group => group.Key,
                group => group.Sum(row => row.IncomingQuantityBase - row.OutgoingQuantityBase));

        // Bundle rows start from the item lookups, not from movements, so a bundle with no
        // movements of its own is still listed.
        var compositeRows = ApplyItemFilters(_items)
            .Where(item => string.Equals(item.ItemType, "تجميعي", StringComparison.OrdinalIgnoreCase))
            .Where(item => IsItemTypeMatch(item.ItemType, itemType))
            .Where(item => _selectedItem == null || item.ItemId == _selectedItem.ItemId)
            .Select(item =>
            {
                var sample = item.DefaultUnit
                             ?? item.Units.OrderBy(unit => unit.Factor).First();

                // How many whole bundles the component stock can make, measured in the bundle's
                // own unit.
                var availableBundles = CalculateCompositeAvailability(item, compositeMovementBalancesByItem);
                // The cost of one bundle unit, rolled up from its components through
                // CalculateCompositeUnitCost.
                var bundleCost = CalculateCompositeUnitCost(item.ItemId);
                var barcode = sample.GetBarcodes().FirstOrDefault() ?? string.Empty;
                var factor = sample.Factor <= 0 ? 1 : sample.Factor;

                var row = new StockBalanceRow
                {
                    ItemId = item.ItemId,
                    ItemType = item.ItemType,
                    Barcode = barcode,
                    ArabicName = item.ArabicName,
                    GroupName = item.GroupName,
                    BrandName = item.BrandName,

                    UnitOptions = item.Units
                        .OrderBy(unit => unit.Factor <= 0 ? 1 : unit.Factor)
                        .ToList(),

                    SelectedUnitId = sample.UnitId,
                    UnitName = sample.UnitArabicName,
                    Factor = factor,

                    QuantityBase = availableBundles * factor,
                    SelectedWarehousesQuantityBase = availableBundles * factor,
                    AllWarehousesQuantityBase = availableBundles * factor,

                    CostBase = factor <= 0 ? bundleCost : bundleCost / factor,
                    Cost = bundleCost,

                    StoreQuantityBaseByName = new Dictionary<string, decimal>()
                };

                RefreshWarehouseValues(row);
                return row;
            })
            .ToList();

        rows.AddRange(compositeRows);
        // The zero-balance filter looks at the base quantity. In the default mode only an exact
        // zero is dropped, so negative balances still show.
        rows = rows.Where(row => ShouldIncludeZeroBalance(row.QuantityBase, zeroBalanceMode))
           .OrderBy(row => row.ArabicName)
           .ThenBy(row => row.UnitName)
           .ToList();
        // The totals row is added after sorting so it stays last. It is left out when no rows
        // remain.
        if (rows.Count > 0)
        {
            rows.Add(BuildTotalsRow(rows, warehouseNames));
        }
        _isApplyingRows = true;

        try
        {
            StockBalancesDataGrid.ItemsSource = rows;
            UpdateTotalsSummary(rows);
        }
        finally
        {
            // The flag is cleared at ContextIdle priority, after binding and layout have run, so
            // SelectionChanged events raised while unit combo boxes are generated are ignored.
            Dispatcher.BeginInvoke(new Action(() => _isApplyingRows = false),
                System.Windows.Threading.DispatcherPriority.ContextIdle);
        }
    }

    /// <summary>
    /// Switches a row to the unit picked in its combo box and recomputes its displayed values.
    /// </summary>
    private void UnitComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isApplyingRows ||
            sender is not ComboBox comboBox ||
            comboBox.DataContext is not StockBalanceRow row)
        {
            return;
        }

        // Only a change the user is making counts, with the drop-down open or keyboard focus
        // inside. Changes made by binding alone are ignored.
        if (!comboBox.IsDropDownOpen && !comboBox.IsKeyboardFocusWithin)
        {
            return;
        }

        RefreshRowUnit(row);
        // Redraws every row so the new unit name, barcode, cost and per-store texts appear.
        StockBalancesDataGrid.Items.Refresh();
    }

    private void RefreshRowUnit(StockBalanceRow row)
    {
        // An unknown unit id falls back to the first option. A row with no unit options is left
        // unchanged.
        var unit = row.UnitOptions.FirstOrDefault(unit => unit.UnitId == row.SelectedUnitId)
                   ?? row.UnitOptions.FirstOrDefault();

        if (unit == null)
        {
            return;
        }

        row.SelectedUnitId = unit.UnitId;
        row.UnitName = unit.UnitArabicName;
        row.Factor = unit.Factor <= 0 ? 1 : unit.Factor;
        // The row keeps its previous barcode when the chosen unit has none.
        row.Barcode = unit.GetBarcodes().FirstOrDefault() ?? row.Barcode;

        // Example: a base cost of 0.5 in a unit of factor 12 gives a unit cost of 6.
        row.Cost = row.CostBase * row.Factor;
        RefreshWarehouseValues(row);
    }

    /// <summary>
    /// Rebuilds the per-store texts from the base quantities in the current unit. Example: 24 base
    /// units at factor 12 show as 2, and the cost text is 2 times the row's unit Cost.
    /// </summary>
    private void RefreshWarehouseValues(StockBalanceRow row)
    {
        row.WarehouseBalances = [];
        row.WarehouseCosts = [];

        var factor = row.Factor <= 0 ? 1 : row.Factor;
        foreach (var kv in row.StoreQuantityBaseByName)
        {
            var qty = kv.Value / factor;
            row.WarehouseBalances[kv.Key] = AccountingNumberFormatter.Format(qty);
            row.WarehouseCosts[kv.Key] = AccountingNumberFormatter.Format(qty * row.Cost);
        }
    }

    /// <summary>
    /// Builds a grid column of buttons. The sentinel SortMemberPath marks the column as dynamic so
    /// UpdateWarehouseColumns can find and remove it. The Tag tells QuantityButton_Click which
    /// store scope to use.
    /// </summary>
    private DataGridTemplateColumn CreateBalanceButtonColumn(
        string header,
        Binding contentBinding,
        object tag,
        double width)
    {
        var buttonFactory = new FrameworkElementFactory(typeof(Button));
        buttonFactory.SetValue(FrameworkElement.StyleProperty, FindResource("SecondaryActionButtonStyle"));
        buttonFactory.SetValue(FrameworkElement.MinWidthProperty, 78d);
        buttonFactory.SetValue(Control.PaddingProperty, new Thickness(6, 2, 6, 2));
        buttonFactory.SetBinding(ContentControl.ContentProperty, contentBinding);
        buttonFactory.SetValue(FrameworkElement.TagProperty, tag);
        buttonFactory.AddHandler(Button.ClickEvent, new RoutedEventHandler(QuantityButton_Click));

        return new DataGridTemplateColumn
        {
            Header = header,
            SortMemberPath = "__warehouse_dynamic__",
            Width = width,
            CellTemplate = new DataTemplate { VisualTree = buttonFactory }
        };
    }

    /// <summary>
    /// Replaces the dynamic per-store columns to match the given store names. In non-warehouse
    /// modes it only restores the fixed quantity column.
    /// </summary>
    private void UpdateWarehouseColumns(List<string> warehouseNames)
    {
        // The grid can be missing when this runs before the named elements exist.
        if (StockBalancesDataGrid == null)
        {
            return;
        }

        warehouseNames ??= new List<string>();

        // Walking backwards keeps the remaining indices valid while columns are removed.
        for (var i = StockBalancesDataGrid.Columns.Count - 1; i >= 0; i--)
        {
            if (StockBalancesDataGrid.Columns[i].SortMemberPath == "__warehouse_dynamic__")
            {
                StockBalancesDataGrid.Columns.RemoveAt(i);
            }
        }

        // The fixed quantity column is the anchor for the new columns. Dynamic columns were
        // removed first, so a "رصيد كل المخازن" header here can only belong to that fixed column.
        var qtyColumn = StockBalancesDataGrid.Columns.FirstOrDefault(column =>
            column.Header?.ToString() == "الكمية" ||
            column.Header?.ToString() == "رصيد كل المخازن");

        // New columns go just before the anchor. The increment after each insert keeps them in the
        // order of the names.
        var insertIndex = qtyColumn == null
            ? StockBalancesDataGrid.Columns.Count
            : StockBalancesDataGrid.Columns.IndexOf(qtyColumn);

        if (_reportMode == "warehouse-stock" || _reportMode == "warehouse-cost")
        {
            if (qtyColumn != null)
            {
                qtyColumn.Visibility = Visibility.Collapsed;
            }

            foreach (var warehouseName in warehouseNames)
            {
                // Each column binds to the row's dictionary through an indexer keyed by the store
                // name. A row without that key shows an empty cell.
                var binding = _reportMode == "warehouse-cost"
                    ? $"WarehouseCosts[{warehouseName}]"
                    : $"WarehouseBalances[{warehouseName}]";
                var header = _reportMode == "warehouse-cost" ? $"تكلفة {warehouseName}" : $"رصيد {warehouseName}";
                StockBalancesDataGrid.Columns.Insert(
                    insertIndex++,
                    CreateBalanceButtonColumn(header, new Binding(binding), $"warehouse:{warehouseName}", 150));
            }

            if (_reportMode == "warehouse-stock")
            {
                StockBalancesDataGrid.Columns.Insert(
                    insertIndex++,
                    CreateBalanceButtonColumn(
                        "رصيد المخازن المختارة",
                        new Binding("SelectedWarehousesQuantityDisplay") { StringFormat = "N2" },
                        "selected",
                        185));
                StockBalancesDataGrid.Columns.Insert(
                    insertIndex++,
                    CreateBalanceButtonColumn(
                        "رصيد كل المخازن",
                        new Binding("AllWarehousesQuantityDisplay") { StringFormat = "N2" },
                        "all",
                        170));
            }
            else
            {
                StockBalancesDataGrid.Columns.Insert(
                    insertIndex++,
                    CreateBalanceButtonColumn(
                        "تكلفة المخازن المختارة",
                        new Binding("SelectedWarehousesTotalCost") { StringFormat = "N2" },
                        "selected",
                        190));
                StockBalancesDataGrid.Columns.Insert(
                    insertIndex++,
                    CreateBalanceButtonColumn(
                        "تكلفة كل المخازن",
                        new Binding("AllWarehousesTotalCost") { StringFormat = "N2" },
                        "all",
                        175));
            }
        }
        else
        {
            // Outside warehouse modes the anchor column is shown again, under the header "الكمية".
            if (qtyColumn != null)
            {
                qtyColumn.Visibility = Visibility.Visible;
                qtyColumn.Header = "الكمية";
            }
        }
    }

    /// <summary>
    /// Weighted average cost per base unit over incoming rows that have both a positive quantity
    /// and a positive total. Example: 10 units costing 50 in total plus 5 costing 40 give 90 / 15 =
    /// 6.
    /// </summary>
    private static decimal CalculateBaseCost(IEnumerable<ItemMovementRecord> rows)
    {
        var incomingRows = rows
            .Where(row => row.IncomingQuantityBase > 0 && row.IncomingTotalBase > 0)
            .ToList();

        var incomingQuantity = incomingRows.Sum(row => row.IncomingQuantityBase);
        if (incomingQuantity > 0)
        {
            return incomingRows.Sum(row => row.IncomingTotalBase) / incomingQuantity;
        }

        // With no such incoming rows, the first positive unit cost is used, incoming first and
        // then outgoing per row. With no positive cost at all, the result is 0.
        return rows
            .Select(row => row.IncomingCostBase > 0 ? row.IncomingCostBase : row.OutgoingCostBase)
            .FirstOrDefault(cost => cost > 0);
    }

    /// <summary>
    /// Formats one item-and-unit's per-store balances, or their costs, as "store: value" parts
    /// sorted by store name and joined with " | ". A zero or negative factor is treated as 1.
    /// </summary>
    private static string BuildStoreBreakdown(
        IEnumerable<ItemMovementRecord> rows,
        string itemId,
        string unitId,
        decimal factor,
        bool costs)
    {
        factor = factor <= 0 ? 1 : factor;
        var lines = rows
            .Where(row => row.ItemId == itemId && row.UnitId == unitId)
            .GroupBy(row => string.IsNullOrWhiteSpace(row.StoreAccountName) ? "بدون مخزن" : row.StoreAccountName)
            .OrderBy(group => group.Key)
            .Select(group =>
            {
                var qty = group.Sum(row => row.IncomingQuantityBase - row.OutgoingQuantityBase) / factor;
                if (costs)
                {
                    // The store's own average cost is scaled to the unit, then multiplied by the
                    // quantity in that unit.
                    var cost = CalculateBaseCost(group) * factor;
                    return $"{group.Key}: {AccountingNumberFormatter.Format(qty * cost)}";
                }

                return $"{group.Key}: {AccountingNumberFormatter.Format(qty)}";
            })
            .Where(text => !string.IsNullOrWhiteSpace(text))
            .ToList();

        return string.Join(" | ", lines);
    }
    /// <summary>
    /// Pairs a tracking entry with a quantity whose sign comes from its movement's direction.
    /// </summary>
    private sealed class SignedTrackingEntry
    {
        public BeginningInventoryTrackingRecord Entry { get; set; } = new();
        public decimal Quantity { get; set; }
    }
    /// <summary>
    /// Lazily yields a tracking entry for each movement that has a nonzero direction and passes the
    /// predicate. Incoming wins when a movement has both incoming and outgoing quantities, and a
    /// movement with neither is skipped.
    /// </summary>
    private static IEnumerable<SignedTrackingEntry> GetSignedTrackingEntries(
    IEnumerable<ItemMovementRecord> lines,
    Func<BeginningInventoryTrackingRecord, bool> predicate)
    {
        foreach (var movement in lines)
        {
            var sign = movement.IncomingQuantityBase > 0
                ? 1m
                : movement.OutgoingQuantityBase > 0
                    ? -1m
                    : 0m;

            if (sign == 0)
                continue;

            foreach (var entry in movement.TrackingEntries ?? new List<BeginningInventoryTrackingRecord>())
            {
                if (!predicate(entry))
                    continue;

                // An entry without a positive quantity counts as one unit. Example: two serial
                // entries on a receipt and one on an issue net to +1 and -1 for that serial.
                var quantity = entry.Quantity <= 0 ? 1m : entry.Quantity;

                yield return new SignedTrackingEntry
                {
                    Entry = entry,
                    Quantity = sign * quantity
                };
            }
        }
    }

    /// <summary>
    /// Opens a breakdown dialog for the clicked balance cell. The totals row and buttons without a
    /// row are ignored.
    /// </summary>
    private void QuantityButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: StockBalanceRow row } || row.IsTotalRow)
        {
            return;
        }

        // The Tag holds "warehouse:<name>", "selected" or "all". A button with no Tag is treated
        // as "current".
        var buttonColumn = (sender as Button)?.Tag?.ToString() ?? "current";
        var isWarehouseColumn = _reportMode == "warehouse-stock" || _reportMode == "warehouse-cost";

        var selectedStoreIds = StoreMultiListBox.SelectedItems
    .Cast<AccountingAccount>()
    .Select(x => x.Id)
    .ToHashSet();

        var scopedMovements = _movements
            .Where(m => m.ItemId == row.ItemId);

        if (isWarehouseColumn)
        {
            // A per-store column limits the breakdown to movements whose store name, with blank
            // names as "بدون مخزن", matches case-insensitively.
            if (buttonColumn.StartsWith("warehouse:", StringComparison.OrdinalIgnoreCase))
            {
                var warehouseName = buttonColumn["warehouse:".Length..];

                scopedMovements = scopedMovements.Where(m =>
                    string.Equals(
                        string.IsNullOrWhiteSpace(m.StoreAccountName)
                            ? "بدون مخزن"
                            : m.StoreAccountName,
                        warehouseName,
                        StringComparison.OrdinalIgnoreCase));
            }
            else if (buttonColumn == "selected" && selectedStoreIds.Count > 0)
            {
                scopedMovements = scopedMovements.Where(m =>
                    selectedStoreIds.Contains(m.StoreAccountId));
            }
            else if (buttonColumn != "all" && selectedStoreIds.Count > 0)
            {
                scopedMovements = scopedMovements.Where(m =>
                    selectedStoreIds.Contains(m.StoreAccountId));
            }
        }
        else
        {
            // Outside warehouse modes the single store picker scopes the breakdown, and an empty
            // value means all stores.
            var storeId = StoreComboBox.SelectedValue?.ToString() ?? string.Empty;

            scopedMovements = scopedMovements.Where(m =>
                string.IsNullOrWhiteSpace(storeId) || m.StoreAccountId == storeId);
        }

        var movements = scopedMovements.ToList();
        // Variant, expiry and operation quantities are divided by this factor so they show in the
        // row's selected unit.
        var detailsFactor = row.Factor <= 0 ? 1m : row.Factor;
        // Variant items are grouped by variant name, or by the two value names joined with a
        // space. Only positive net groups are listed, each with its first non-blank barcode or
        // "-".
        if (row.ItemType is "متغير واحد" or "متغيرين")
        {
            var variantRows = GetSignedTrackingEntries(
                movements,
                entry => TrackingTypeHelper.IsVariant(entry.TrackingType) &&
                         !string.IsNullOrWhiteSpace(entry.Variant1ValueName))
                .Select(x => new
                {
                    Name = string.IsNullOrWhiteSpace(x.Entry.Variant2ValueName)
                        ? x.Entry.Variant1ValueName
                        : $"{x.Entry.Variant1ValueName} {x.Entry.Variant2ValueName}",
                    Barcode = x.Entry.Barcode,
                    Quantity = x.Quantity
                })
                .GroupBy(x => x.Name)
                .OrderBy(group => group.Key)
                .Select(group => new
                {
                    Name = group.Key,
                    QuantityValue = group.Sum(x => x.Quantity) / detailsFactor,
                    Barcode = group
                        .Select(x => x.Barcode)
                        .FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)) ?? "-"
                })
                .Where(x => x.QuantityValue > 0)
                .Select(x => new VariantQuantityDetailRow
                {
                    VariantName = x.Name,
                    Quantity = AccountingNumberFormatter.Format(x.QuantityValue),
                    Barcode = x.Barcode
                })
                .Cast<object>()
                .ToList();

            var variantWindow = new InventoryQuantityDetailsWindow(
                "تفاصيل كميات المتغيرات",
                [
                    new InventoryQuantityDetailColumn { Header = "المتغير", BindingPath = "VariantName", Width = 280 },
                    new InventoryQuantityDetailColumn { Header = "الكمية", BindingPath = "Quantity", Width = 180 },
                    new InventoryQuantityDetailColumn { Header = "الباركود", BindingPath = "Barcode", Width = 220 }
                ],
                variantRows,
                $"الإجمالي: {AccountingNumberFormatter.Format(row.QuantityDisplay)}")
            {
                Owner = this
            };
            variantWindow.ShowDialog();
            return;
        }

        if (row.ItemType == "صلاحية")
        {
            // Expiry quantities are netted per expiry date, dates are formatted as year-month-day,
            // and only positive dates are listed.
            var expiryRows = GetSignedTrackingEntries(
                movements,
                entry => entry.TrackingType == "صلاحية")
                .GroupBy(x => x.Entry.ExpiryDate)
                .OrderBy(group => group.Key)
                .Select(group => new
                {
                    ExpiryDate = group.Key,
                    QuantityValue = group.Sum(x => x.Quantity) / detailsFactor
                })
                .Where(x => x.QuantityValue > 0)
                .Select(x => new ExpiryQuantityDetailRow
                {
                    ExpiryDate = x.ExpiryDate?.ToString("yyyy-MM-dd") ?? string.Empty,
                    Quantity = AccountingNumberFormatter.Format(x.QuantityValue)
                })
                .Cast<object>()
                .ToList();

            var expiryWindow = new InventoryQuantityDetailsWindow(
                "تفاصيل الصلاحية",
                [
                    new InventoryQuantityDetailColumn { Header = "تاريخ الصلاحية", BindingPath = "ExpiryDate", Width = 220 },
                    new InventoryQuantityDetailColumn { Header = "الكمية", BindingPath = "Quantity", Width = 180 }
                ],
                expiryRows,
                $"الإجمالي: {AccountingNumberFormatter.Format(row.QuantityDisplay)}")
            {
                Owner = this
            };
            expiryWindow.ShowDialog();
            return;
        }

        if (row.ItemType == "سيريال")
        {
            // Serials are netted without dividing by the unit factor. Each serial with a positive
            // net count is listed once, with no quantity column.
            var serialRows = GetSignedTrackingEntries(
                movements,
                entry => entry.TrackingType == "سيريال" &&
                         !string.IsNullOrWhiteSpace(entry.SerialNumber))
                .GroupBy(x => x.Entry.SerialNumber)
                .OrderBy(group => group.Key)
                .Select(group => new
                {
                    SerialNumber = group.Key,
                    QuantityValue = group.Sum(x => x.Quantity)
                })
                .Where(x => x.QuantityValue > 0)
                .Select(x => new SerialQuantityDetailRow
                {
                    SerialNumber = x.SerialNumber
                })
                .Cast<object>()
                .ToList();

            var serialWindow = new InventoryQuantityDetailsWindow(
                "تفاصيل السيريال",
                [
                    new InventoryQuantityDetailColumn { Header = "السيريال", BindingPath = "SerialNumber", Width = 520 }
                ],
                serialRows,
                $"الإجمالي: {AccountingNumberFormatter.Format(row.QuantityDisplay)}")
            {
                Owner = this
            };
            serialWindow.ShowDialog();
            return;
        }

        if (row.ItemType == "تشغيلي")
        {
            // Operation numbers are netted per number, converted to the row's unit, and only
            // positive ones are listed.
            var operationRows = GetSignedTrackingEntries(
                movements,
                entry => entry.TrackingType == "تشغيلي" &&
                         !string.IsNullOrWhiteSpace(entry.OperationNumber))
                .GroupBy(x => x.Entry.OperationNumber)
                .OrderBy(group => group.Key)
                .Select(group => new
                {
                    OperationNumber = group.Key,
                    QuantityValue = group.Sum(x => x.Quantity) / detailsFactor
                })
                .Where(x => x.QuantityValue > 0)
                .Select(x => new OperationQuantityDetailRow
                {
                    OperationNumber = x.OperationNumber,
                    Quantity = AccountingNumberFormatter.Format(x.QuantityValue)
                })
                .Cast<object>()
                .ToList();

            var operationWindow = new InventoryQuantityDetailsWindow(
                "تفاصيل التشغيل",
                [
                    new InventoryQuantityDetailColumn { Header = "رقم التشغيل", BindingPath = "OperationNumber", Width = 260 },
                    new InventoryQuantityDetailColumn { Header = "الكمية", BindingPath = "Quantity", Width = 180 }
                ],
                operationRows,
                $"الإجمالي: {AccountingNumberFormatter.Format(row.QuantityDisplay)}")
            {
                Owner = this
            };
            operationWindow.ShowDialog();
            return;
        }

        // Bundle details rebuild the component balances from the single store picker, using the
        // same rule as the bundle rows in ApplyFilters.
        if (row.ItemType == "تجميعي")
        {
            var item = _items.FirstOrDefault(current => current.ItemId == row.ItemId);
            if (item == null)
            {
                return;
            }

            var storeFilterId = StoreComboBox.SelectedValue?.ToString() ?? string.Empty;

            var movementBalancesByItem = _movements
                .Where(current => string.IsNullOrWhiteSpace(storeFilterId) || current.StoreAccountId == storeFilterId)
                .GroupBy(current => current.ItemId)
                .ToDictionary(
                    group => group.Key,
                    group => group.Sum(current => current.IncomingQuantityBase - current.OutgoingQuantityBase));

            var componentRows = BuildCompositeDetails(item, movementBalancesByItem);
            var available = CalculateCompositeAvailability(item, movementBalancesByItem);

            var compositeWindow = new InventoryQuantityDetailsWindow(
                "تفاصيل الصنف التجميعي",
                [
                    new InventoryQuantityDetailColumn { Header = "الصنف", BindingPath = "ItemName", Width = 220 },
                    new InventoryQuantityDetailColumn { Header = "الكمية المطلوبة", BindingPath = "RequiredQuantity", Width = 140 },
                    new InventoryQuantityDetailColumn { Header = "الوحدة", BindingPath = "UnitName", Width = 140 },
                    new InventoryQuantityDetailColumn { Header = "المتاح بنفس الوحدة", BindingPath = "AvailableQuantity", Width = 150 },
                    new InventoryQuantityDetailColumn { Header = "المتاح بالوحدة الصغرى", BindingPath = "AvailableBaseQuantity", Width = 170 },
                    new InventoryQuantityDetailColumn { Header = "العبوات الممكنة", BindingPath = "PossibleBundles", Width = 140 },
                ],
                componentRows.Cast<object>().ToList(),
                $"المتاح {AccountingNumberFormatter.Format(available)} فقط")
            {
                Owner = this
            };
            compositeWindow.ShowDialog();
            return;
        }

        // Other item types show only the row's current quantity, with at most two decimals.
        TextPreviewWindow detail = new(
            "كمية الصنف",
            $"الكمية الحالية: {row.QuantityDisplay:0.##}")
        {
            Owner = this
        };
        detail.ShowDialog();
    }

    /// <summary>
    /// Loads every item once and starts the recursive cost roll-up with an empty visited set.
    /// </summary>
    private decimal CalculateCompositeUnitCost(string itemId)
    {
        var allItems = _lookupService.LoadItems();
        return CalculateCompositeUnitCost(itemId, allItems, []);
    }

    private decimal CalculateCompositeUnitCost(string itemId, List<ItemRecord> allItems, HashSet<string> visited)
    {
        // An item already on the current path costs 0, which stops cycles between bundles.
        if (!visited.Add(itemId))
        {
            return 0;
        }

        var item = allItems.FirstOrDefault(current => current.Id == itemId);
        if (item == null)
        {
            return 0;
        }

        // A non-bundle item, or a bundle with no components, costs its default unit's price, or
        // else the price of its smallest unit. When that price isn't positive, the base unit cost
        // is used.
        if (!string.Equals(item.ItemType, "تجميعي", StringComparison.OrdinalIgnoreCase) ||
            item.BundleComponents.Count == 0)
        {
            var bundleUnit = item.Units.FirstOrDefault(current => current.IsDefault) ??
                             item.Units.OrderBy(current => current.Factor <= 0 ? 1 : current.Factor).FirstOrDefault();
            return bundleUnit?.Cost > 0 ? bundleUnit.Cost : item.BaseUnitCost;
        }

        decimal total = 0;
        foreach (var component in item.BundleComponents)
        {
            var componentItem = allItems.FirstOrDefault(current => current.Id == component.ItemId);
            if (componentItem == null)
            {
                continue;
            }

            // The component's own unit is tried first, then the default unit, then the
            // smallest-factor unit.
            var componentUnit = componentItem.Units.FirstOrDefault(unit => unit.UnitId == component.UnitId)
                                ?? componentItem.Units.FirstOrDefault(unit => unit.IsDefault)
                                ?? componentItem.Units.OrderBy(unit => unit.Factor <= 0 ? 1 : unit.Factor).FirstOrDefault();
            var factor = componentUnit?.Factor <= 0 ? 1 : componentUnit?.Factor ?? 1;
            // Nested bundles recurse with a copy of the visited set. A component used in two
            // sibling branches is costed in each, while a cycle on one path still stops.
            var componentCostPerBase = string.Equals(componentItem.ItemType, "تجميعي", StringComparison.OrdinalIgnoreCase)
                ? CalculateCompositeUnitCost(component.ItemId, allItems, new HashSet<string>(visited))
                : componentUnit?.Cost > 0
                    ? componentUnit.Cost
                    : componentItem.BaseUnitCost * factor;

            // Example: 2 × a unit cost of 3, plus 1 × a base cost of 0.5 at factor 4, gives 6 + 2
            // = 8 per bundle.
            total += component.Quantity * componentCostPerBase;
        }

        return total;
    }

    /// <summary>
    /// Writes the summary line. The totals row is excluded, and the balance uses selected-store
    /// quantities in warehouse modes and row quantities otherwise.
    /// </summary>
    private void UpdateTotalsSummary(List<StockBalanceRow> rows)
    {
        if (TotalsTextBlock == null) return;

        var actualRows = rows.Where(row => !row.IsTotalRow).ToList();

        if (actualRows.Count == 0)
        {
            TotalsTextBlock.Text = "الإجماليات: -";
            return;
        }

        var itemsCount = actualRows.Count;
        var totalBalance = _reportMode == "warehouse-stock" || _reportMode == "warehouse-cost"
            ? actualRows.Sum(row => row.SelectedWarehousesQuantityDisplay)
            : actualRows.Sum(row => row.QuantityDisplay);

        // Cost modes add a total cost: the selected-store cost in "warehouse-cost" and each row's
        // total cost in "item-cost".
        if (_reportMode == "item-cost" || _reportMode == "warehouse-cost")
        {
            var totalCost = _reportMode == "warehouse-cost"
                ? actualRows.Sum(row => row.SelectedWarehousesTotalCost)
                : actualRows.Sum(row => row.TotalCost);
            TotalsTextBlock.Text =
                $"الإجماليات: عدد الأصناف: {itemsCount:N0} | إجمالي الرصيد: {totalBalance:N2} | إجمالي التكلفة: {totalCost:N2}";
            return;
        }

        TotalsTextBlock.Text = $"الإجماليات: عدد الأصناف: {itemsCount:N0} | إجمالي الرصيد: {totalBalance:N2}";
    }

    /// <summary>
    /// Builds the last grid row. Summed display quantities go into the base fields with Factor set
    /// to 1, and cost totals go into the override properties.
    /// </summary>
    private StockBalanceRow BuildTotalsRow(List<StockBalanceRow> rows, List<string> warehouseNames)
    {
        var totals = new StockBalanceRow
        {
            IsTotalRow = true,
            ArabicName = "الإجمالي",
            UnitName = "-",
            Factor = 1,
            QuantityBase = rows.Sum(row => row.QuantityDisplay),
            SelectedWarehousesQuantityBase = rows.Sum(row => row.SelectedWarehousesQuantityDisplay),
            AllWarehousesQuantityBase = rows.Sum(row => row.AllWarehousesQuantityDisplay),
            Cost = 0,
            CostBase = 0,
            TotalCostOverride = rows.Sum(row => row.TotalCost),
            SelectedWarehousesTotalCostOverride = rows.Sum(row => row.SelectedWarehousesTotalCost),
            AllWarehousesTotalCostOverride = rows.Sum(row => row.AllWarehousesTotalCost),
            StoreQuantityBaseByName = [],
            WarehouseBalances = [],
            WarehouseCosts = []
        };

        foreach (var warehouseName in warehouseNames)
        {
            // Per-store totals come from parsing each row's formatted text back into a number. A
            // missing key, or text that fails to parse, adds 0.
            totals.WarehouseBalances[warehouseName] = AccountingNumberFormatter.Format(rows.Sum(row =>
            {
                return row.WarehouseBalances.TryGetValue(warehouseName, out var text) &&
                       decimal.TryParse(text, out var value)
                    ? value
                    : 0m;
            }));
            totals.WarehouseCosts[warehouseName] = AccountingNumberFormatter.Format(rows.Sum(row =>
            {
                return row.WarehouseCosts.TryGetValue(warehouseName, out var text) &&
                       decimal.TryParse(text, out var value)
                    ? value
                    : 0m;
            }));
        }

        return totals;
    }

    /// <summary>
    /// Counts whole bundles possible from the component balances. Each component allows
    /// floor(balance / required base quantity) bundles, and the smallest count wins.
    /// </summary>
    private decimal CalculateCompositeAvailability(BeginningInventoryItemLookup bundleItem,
        Dictionary<string, decimal> movementBalancesByItem)
    {
        var item = _lookupService.LoadItems().FirstOrDefault(current => current.Id == bundleItem.ItemId);
        if (item == null || item.BundleComponents.Count == 0)
        {
            return 0;
        }

        decimal? bundles = null;

        foreach (var component in item.BundleComponents)
        {
            // The component's own unit is used when found, otherwise the unit with the smallest
            // factor. A missing item or unit means a factor of 1.
            var componentItem = _lookupService.LoadItems().FirstOrDefault(current => current.Id == component.ItemId);
            var componentUnit =
                componentItem?.Units.FirstOrDefault(unit => unit.UnitId == component.UnitId) ??
                componentItem?.Units.OrderBy(unit => unit.Factor).FirstOrDefault();
            var requiredBaseQuantity = component.Quantity * (componentUnit?.Factor ?? 1);
            // Components needing zero or less are skipped. If every component is skipped, the
            // result is 0.
            if (requiredBaseQuantity <= 0)
            {
                continue;
            }

            movementBalancesByItem.TryGetValue(component.ItemId, out var componentBaseQuantity);
            var possible = Math.Floor(componentBaseQuantity / requiredBaseQuantity);
            // Example: one component needs 2 × 6 = 12 base units and holds 30, giving floor(2.5) =
            // 2. Another allows 5, so the answer is 2. A negative result is clamped to 0 on
            // return.
            bundles = bundles.HasValue ? Math.Min(bundles.Value, possible) : possible;
        }

        return Math.Max(bundles ?? 0, 0);
    }

    /// <summary>
    /// Builds one detail row per component that is found. It shows the required quantity, the
    /// balance in both the component unit and base units, and the bundles that component alone
    /// allows.
    /// </summary>
    private List<CompositeQuantityDetailRow> BuildCompositeDetails(
        BeginningInventoryItemLookup bundleItem,
        Dictionary<string, decimal> movementBalancesByItem)
    {
        var allItems = _lookupService.LoadItems();
        var bundleDefinition = allItems.FirstOrDefault(item => item.Id == bundleItem.ItemId);
        if (bundleDefinition == null || bundleDefinition.BundleComponents.Count == 0)
        {
            return [];
        }

        var rows = new List<CompositeQuantityDetailRow>();

        foreach (var component in bundleDefinition.BundleComponents)
        {
            var componentItem = allItems.FirstOrDefault(item => item.Id == component.ItemId);
            if (componentItem == null)
            {
                continue;
            }

            var componentUnit = componentItem.Units.FirstOrDefault(unit => unit.UnitId == component.UnitId) ??
                                componentItem.Units.OrderBy(unit => unit.Factor <= 0 ? 1 : unit.Factor).FirstOrDefault();

            var unitFactor = componentUnit?.Factor <= 0 ? 1 : componentUnit?.Factor ?? 1;
            var requiredBaseQuantity = component.Quantity * unitFactor;
            movementBalancesByItem.TryGetValue(component.ItemId, out var componentBaseQuantity);
            // Example: a balance of 30 base units in a unit of factor 6 shows as 5 available.
            var availableQuantity = unitFactor <= 0 ? componentBaseQuantity : componentBaseQuantity / unitFactor;
            var possibleBundles = requiredBaseQuantity <= 0
                ? 0
                : Math.Floor(componentBaseQuantity / requiredBaseQuantity);

            rows.Add(new CompositeQuantityDetailRow
            {
                ItemName = componentItem.ArabicName,
                RequiredQuantity = AccountingNumberFormatter.Format(component.Quantity),
                UnitName = componentUnit?.UnitArabicName ?? component.UnitName,
                AvailableQuantity = AccountingNumberFormatter.Format(availableQuantity),
                AvailableBaseQuantity = AccountingNumberFormatter.Format(componentBaseQuantity),
                PossibleBundles = AccountingNumberFormatter.Format(Math.Max(possibleBundles, 0))
            });
        }

        return rows;
    }

    /// <summary>
    /// "أرصدة صفرية فقط" keeps only zero balances and "كلاهما" keeps every row. Any other mode,
    /// including the default, keeps only nonzero balances.
    /// </summary>
    private static bool ShouldIncludeZeroBalance(decimal quantityBase, string zeroBalanceMode)
    {
        var isZeroBalance = quantityBase == 0;

        return zeroBalanceMode switch
        {
            "أرصدة صفرية فقط" => isZeroBalance,
            "كلاهما" => true,
            _ => !isZeroBalance
        };
    }
}

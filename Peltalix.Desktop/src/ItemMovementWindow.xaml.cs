/*
 * Shows an item movement ledger with a running quantity and cost balance for each item. On load
 * and on refresh, RefreshScreen reloads movements, eligible items and filter lists from the
 * services, resets every filter and calls ApplyFilters. ApplyFilters filters the cached movements,
 * passes each row's amounts through NormalizeMovementAmounts, and adds them into per-item balances
 * before it binds the grid and the totals. Item selection is shared state: the picker, or Enter in
 * the search box, sets _selectedItem, and ApplyFilters then matches rows by that item's ID. The
 * two print handlers turn one grid row into a single-line journal for VoucherPrintService.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Peltalix.Desktop.Models;
using Peltalix.Desktop.Services;

namespace Peltalix.Desktop;

public partial class ItemMovementWindow : Window
{
    /// <summary>
    /// Each window creates its own service instances, and they are used only from RefreshScreen.
    /// </summary>
    private readonly BeginningInventoryService _beginningService = new();
    private readonly ProductInventoryLookupService _lookupService = new();
    private readonly CostCentersService _costCentersService = new();

    /// <summary>
    /// The movement cache is sorted by movement date, then added date, then added time.
    /// ApplyFilters reads only this cache, so changing a filter never reloads data.
    /// </summary>
    private List<ItemMovementRecord> _movements = [];
    /// <summary>
    /// These items feed the picker and the typed-item search. They also supply the fallback names
    /// and barcodes for movement rows.
    /// </summary>
    private List<BeginningInventoryItemLookup> _items = [];
    private List<CostCenterRecord> _costCenters = [];
    /// <summary>
    /// When this is set, the item filter matches movements by ItemId alone and ignores the typed
    /// text. When it is null, the typed text is matched against the row fields instead.
    /// </summary>
    private BeginningInventoryItemLookup? _selectedItem;

    public ItemMovementWindow()
    {
        InitializeComponent();

        // Both dates default to today only when the XAML left them empty. RefreshScreen, run on
        // Loaded, sets them to today again anyway.
        if (!FromDatePicker.SelectedDate.HasValue)
            FromDatePicker.SelectedDate = DateTime.Today;

        if (!ToDatePicker.SelectedDate.HasValue)
            ToDatePicker.SelectedDate = DateTime.Today;

        Loaded += ItemMovementWindow_Loaded;
    }

    private void ItemMovementWindow_Loaded(object sender, RoutedEventArgs e)
    {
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
        // Movements are loaded before the user list is built, because that list is derived from
        // them.
        _movements = _beginningService.LoadItemMovements()
            .OrderBy(x => x.MovementDate)
            .ThenBy(x => x.AddedDate)
            .ThenBy(x => x.AddedTime)
            .ToList();

        _items = _beginningService.LoadEligibleItems();

        GroupComboBox.ItemsSource = _lookupService.LoadGroups()
            .OrderBy(x => x.SortOrder)
            .ThenBy(x => x.Code)
            .ToList();

        BrandComboBox.ItemsSource = _lookupService.LoadBrands()
            .OrderBy(x => x.Code)
            .ToList();

        StoreComboBox.ItemsSource = _beginningService.LoadStoreAccounts();

        _costCenters = _costCentersService.Load();
        CostCenterComboBox.ItemsSource = _costCentersService.GetAll(_costCenters);

        // The user list comes from the distinct, non-blank AddedBy values of the loaded movements,
        // so only users who recorded a movement appear.
        UserComboBox.ItemsSource = _movements
            .Select(x => x.AddedBy)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct()
            .OrderBy(x => x)
            .ToList();

        // This is a fixed list. ApplyFilters compares the combo box text with each row's type
        // ignoring case, so a type typed by hand also filters.
        MovementTypeComboBox.ItemsSource = new[]
        {
            "بداية فترة",
            "تالف",
            "تسوية جرد بالزيادة",
            "تسوية جرد بالعجز",
            "مشتريات",
            "مرتجع مشتريات",
            "مبيعات",
            "مرتجع مبيعات",
            "تحويل وارد",
            "تحويل مخازن صادر"
        };

        // Every filter is reset, including both dates, so a refresh shows only today's rows with
        // no item chosen.
        FromDatePicker.SelectedDate = DateTime.Today;
        ToDatePicker.SelectedDate = DateTime.Today;
        GroupComboBox.SelectedIndex = -1;
        BrandComboBox.SelectedIndex = -1;
        StoreComboBox.SelectedIndex = -1;
        UserComboBox.SelectedIndex = -1;
        MovementTypeComboBox.SelectedIndex = -1;
        ItemTypeComboBox.SelectedIndex = 0;
        CostCenterComboBox.SelectedIndex = -1;
        // The text must be cleared as well as the index. When nothing is selected, ApplyFilters
        // matches the text against cost center name or code.
        CostCenterComboBox.Text = string.Empty;
        ItemSearchTextBox.Clear();
        _selectedItem = null;

        ApplyFilters();
    }

    private void PickItemButton_Click(object sender, RoutedEventArgs e)
    {
        // The picker is offered only the items that pass the current group, brand and item type
        // filters.
        var picker = new ItemPickerWindow(ApplyItemFilters(_items).ToList())
        {
            Owner = this
        };

        var result = picker.ShowDialog();

        // A cancelled dialog, or one closed with no selection, leaves the previous selection and
        // the grid unchanged.
        if (result != true || picker.SelectedItem == null)
            return;

        _selectedItem = picker.SelectedItem;
        // The box now shows the item's name, so ApplyFilters sees that the text still matches and
        // keeps this selection instead of resolving the text again.
        ItemSearchTextBox.Text = _selectedItem.ArabicName;
        ApplyFilters();
    }

    private void ItemSearchTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Only Enter resolves the text and filters. Other keys leave the grid as it is until Enter
        // or the filter button is pressed.
        if (e.Key != Key.Enter)
            return;

        ResolveItemSearch();
        ApplyFilters();
    }

    private void ResolveItemSearch()
    {
        // The search runs over items that pass the current group, brand and type filters. Names
        // match by substring, while codes and barcodes must match exactly; all comparisons ignore
        // case.
        var search = ItemSearchTextBox.Text.Trim();

        if (string.IsNullOrWhiteSpace(search))
        {
            _selectedItem = null;
            return;
        }

        var matches = ApplyItemFilters(_items)
            .Where(item =>
                item.ArabicName.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                item.Code.Equals(search, StringComparison.OrdinalIgnoreCase) ||
                item.AllBarcodes.Any(barcode => barcode.Equals(search, StringComparison.OrdinalIgnoreCase)))
            .ToList();

        // Only a single match becomes the selection. For example, if the text matches three names,
        // _selectedItem stays null and MatchesSelectedOrTypedItem filters the rows by the same
        // text.
        _selectedItem = matches.Count == 1 ? matches[0] : null;
    }

    private IEnumerable<BeginningInventoryItemLookup> ApplyItemFilters(IEnumerable<BeginningInventoryItemLookup> items)
    {
        // For group and brand, a selected ID filters by ID. Typed text filters by name substring
        // only when no ID is selected, so the two conditions never apply together.
        var groupId = GroupComboBox.SelectedValue?.ToString() ?? string.Empty;
        var groupText = GroupComboBox.Text.Trim();
        var brandId = BrandComboBox.SelectedValue?.ToString() ?? string.Empty;
        var brandText = BrandComboBox.Text.Trim();
        // If no ComboBoxItem is selected, the value falls back to "الكل", which turns the item
        // type filter off.
        var itemType = (ItemTypeComboBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "الكل";

        // The control values are read once, when this method is called, but the query itself runs
        // only when the result is enumerated.
        return items
            .Where(item => string.IsNullOrWhiteSpace(groupId) || item.GroupId == groupId)
            .Where(item => string.IsNullOrWhiteSpace(groupId) && !string.IsNullOrWhiteSpace(groupText)
                ? item.GroupName.Contains(groupText, StringComparison.OrdinalIgnoreCase)
                : true)
            .Where(item => string.IsNullOrWhiteSpace(brandId) || item.BrandId == brandId)
            .Where(item => string.IsNullOrWhiteSpace(brandId) && !string.IsNullOrWhiteSpace(brandText)
                ? item.BrandName.Contains(brandText, StringComparison.OrdinalIgnoreCase)
                : true)
            .Where(item => itemType == "الكل" || item.ItemType == itemType);
    }

    private bool MatchesSelectedOrTypedItem(ItemMovementRecord row)
    {
        // A resolved item overrides the text completely, even if the text was edited after the
        // selection.
        if (_selectedItem != null)
        {
            return row.ItemId == _selectedItem.ItemId;
        }

        var search = ItemSearchTextBox.Text.Trim();

        if (string.IsNullOrWhiteSpace(search))
            return true;

        // Without a resolved item, a row matches the text by substring in either name field, or by
        // exact item code or barcode, ignoring case.
        return row.ArabicName.Contains(search, StringComparison.OrdinalIgnoreCase) ||
               row.DisplayArabicName.Contains(search, StringComparison.OrdinalIgnoreCase) ||
               row.ItemCode.Equals(search, StringComparison.OrdinalIgnoreCase) ||
               row.Barcode.Equals(search, StringComparison.OrdinalIgnoreCase);
    }

    private void ApplyFilters()
    {
        // All filter values are read from the controls once, before the query runs.
        var fromDate = FromDatePicker.SelectedDate;
        var toDate = ToDatePicker.SelectedDate;
        var groupId = GroupComboBox.SelectedValue?.ToString() ?? string.Empty;
        var groupText = GroupComboBox.Text.Trim();
        var brandId = BrandComboBox.SelectedValue?.ToString() ?? string.Empty;
        var brandText = BrandComboBox.Text.Trim();
        var storeId = StoreComboBox.SelectedValue?.ToString() ?? string.Empty;
        var storeText = StoreComboBox.Text.Trim();
        var user = UserComboBox.Text.Trim();
        var movementType = MovementTypeComboBox.Text.Trim();
        var itemType = (ItemTypeComboBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "الكل";
        var costCenterId = CostCenterComboBox.SelectedValue?.ToString() ?? string.Empty;
        var costCenterText = CostCenterComboBox.Text.Trim();

        // Re-resolves the typed text unless it still shows the selected item's name, so an item
        // chosen in the picker is kept until the text is changed.
        if (_selectedItem == null || !string.Equals(ItemSearchTextBox.Text.Trim(), _selectedItem.ArabicName.Trim(), StringComparison.Ordinal))
            ResolveItemSearch();

        // Only the To date is applied here. Rows before the From date must still reach the loop so
        // that their quantities build the opening balance. Every other filter also runs before the
        // balance loop, so balances count only matching rows. For example, choosing a movement
        // type gives the balance of that type alone.
        var filtered = _movements
            .Where(row => !toDate.HasValue || row.MovementDate.Date <= toDate.Value.Date)
            .Where(row => string.IsNullOrWhiteSpace(groupId) || row.GroupId == groupId)
            .Where(row => string.IsNullOrWhiteSpace(groupId) && !string.IsNullOrWhiteSpace(groupText)
                ? row.GroupName.Contains(groupText, StringComparison.OrdinalIgnoreCase)
                : true)
            .Where(row => string.IsNullOrWhiteSpace(brandId) || row.BrandId == brandId)
            .Where(row => string.IsNullOrWhiteSpace(brandId) && !string.IsNullOrWhiteSpace(brandText)
                ? row.BrandName.Contains(brandText, StringComparison.OrdinalIgnoreCase)
                : true)
            .Where(row => string.IsNullOrWhiteSpace(storeId) || row.StoreAccountId == storeId)
            .Where(row => string.IsNullOrWhiteSpace(storeId) && !string.IsNullOrWhiteSpace(storeText)
                ? row.StoreAccountName.Contains(storeText, StringComparison.OrdinalIgnoreCase)
                : true)
            .Where(row => string.IsNullOrWhiteSpace(user) || string.Equals(row.AddedBy, user, StringComparison.OrdinalIgnoreCase))
            .Where(row => string.IsNullOrWhiteSpace(movementType) || string.Equals(row.MovementType, movementType, StringComparison.OrdinalIgnoreCase))
            .Where(row => itemType == "الكل" || row.ItemType == itemType)
            .Where(row => string.IsNullOrWhiteSpace(costCenterId) || row.CostCenterId == costCenterId)
            .Where(row => string.IsNullOrWhiteSpace(costCenterId) && !string.IsNullOrWhiteSpace(costCenterText)
                ? row.CostCenterName.Contains(costCenterText, StringComparison.OrdinalIgnoreCase) || row.CostCenterCode.Contains(costCenterText, StringComparison.OrdinalIgnoreCase)
                : true)
            .Where(row => MatchesSelectedOrTypedItem(row))
            .OrderBy(row => row.MovementDate)
            .ThenBy(row => row.AddedDate)
            .ThenBy(row => row.AddedTime)
            .ToList();

        // Compute movement rows + balances
        var balances = new Dictionary<string, (decimal QtyUnit, decimal QtyBase, decimal CostUnit, decimal CostBase)>();
        // These rows are what the grid binds to. Rows before the From date are never added.
        var rows = new List<ItemMovementReportRow>();

        // Build lookup: itemId -> item record for name and barcode fallback
        var itemsLookup = _items.GroupBy(x => x.ItemId).ToDictionary(x => x.Key, x => x.First());

        // The rows arrive in movement date, added date, added time order, so each item's balance
        // builds up in time order. In the lookup above, an ItemId that appears more than once
        // keeps its first item, so ToDictionary does not throw.
        foreach (var row in filtered)
        {
            // A movement whose item is not in the eligible list gets null here, and the name and
            // barcode fallbacks below then become empty strings.
            var itemInfo = itemsLookup.TryGetValue(row.ItemId, out var it) ? it : null;
            // A blank added date is replaced by the movement date in yyyy-MM-dd form.
            var added = string.IsNullOrWhiteSpace(row.AddedDate) ? row.MovementDate.ToString("yyyy-MM-dd") : row.AddedDate;
            var arabicName = string.IsNullOrWhiteSpace(row.ArabicName) ? (itemInfo?.ArabicName ?? string.Empty) : row.ArabicName;
            var barcode = string.IsNullOrWhiteSpace(row.Barcode) ? (itemInfo?.AllBarcodes.FirstOrDefault() ?? string.Empty) : row.Barcode;
            // A blank AddedBy is shown as "النظام".
            var addedBy = string.IsNullOrWhiteSpace(row.AddedBy) ? "النظام" : row.AddedBy;
            // A row whose type is stored as the literal "????" is displayed and classified under
            // "تالف".
            var movementTypeName = row.MovementType == "????" ? "تالف" : row.MovementType;
            // All amounts, including the balance arithmetic below, use the normalized values, so
            // incoming and outgoing always take the side that matches the type name.
            var displayMovement = NormalizeMovementAmounts(row, movementTypeName);
            // Running balance per item. Movements before the From date are carried into the
            // balance but are not shown as rows.
            var lastBalance = balances.TryGetValue(row.ItemId, out var bal) ? bal : (QtyUnit: 0m, QtyBase: 0m, CostUnit: 0m, CostBase: 0m);
            // Example: a balance of 10 at cost 5, then an incoming 4 at cost 6, gives 14 at cost 6
            // and a total of 84. A later outgoing 3 gives 11, still at cost 6.
            var balanceQtyUnit = lastBalance.QtyUnit + displayMovement.IncomingQuantityUnit - displayMovement.OutgoingQuantityUnit;
            var balanceQtyBase = lastBalance.QtyBase + displayMovement.IncomingQuantityBase - displayMovement.OutgoingQuantityBase;
            // The balance cost is the latest non-zero incoming cost, otherwise the previous
            // balance cost. It resets to 0 whenever the balance quantity reaches 0, so an item
            // that was emptied starts again from its next incoming cost.
            var balanceCostUnit = balanceQtyUnit == 0 ? 0 : (displayMovement.IncomingCostUnit > 0 ? displayMovement.IncomingCostUnit : lastBalance.CostUnit);
            var balanceCostBase = balanceQtyBase == 0 ? 0 : (displayMovement.IncomingCostBase > 0 ? displayMovement.IncomingCostBase : lastBalance.CostBase);

            // A movement before the From date updates the balance and is then skipped. The first
            // displayed row therefore starts from the carried balance.
            if (fromDate.HasValue && row.MovementDate.Date < fromDate.Value.Date)
            {
                balances[row.ItemId] = (balanceQtyUnit, balanceQtyBase, balanceCostUnit, balanceCostBase);
                continue;
            }

            rows.Add(new ItemMovementReportRow
            {
                AddedDate = added,
                MovementDate = row.MovementDate,
                AddedTime = row.AddedTime,
                Barcode = barcode,
                ArabicName = arabicName,
                UnitName = row.UnitName,
                MovementType = movementTypeName,
                EntryCode = row.EntryCode,
                VoucherCode = row.VoucherCode,
                IncomingQuantityUnit = displayMovement.IncomingQuantityUnit,
                IncomingCostUnit = displayMovement.IncomingCostUnit,
                IncomingTotalUnit = displayMovement.IncomingTotalUnit,
                IncomingQuantityBase = displayMovement.IncomingQuantityBase,
                IncomingCostBase = displayMovement.IncomingCostBase,
                IncomingTotalBase = displayMovement.IncomingTotalBase,
                OutgoingQuantityUnit = displayMovement.OutgoingQuantityUnit,
                OutgoingCostUnit = displayMovement.OutgoingCostUnit,
                OutgoingTotalUnit = displayMovement.OutgoingTotalUnit,
                OutgoingQuantityBase = displayMovement.OutgoingQuantityBase,
                OutgoingCostBase = displayMovement.OutgoingCostBase,
                OutgoingTotalBase = displayMovement.OutgoingTotalBase,
                BalanceQuantityUnit = balanceQtyUnit,
                BalanceCostUnit = balanceCostUnit,
                BalanceTotalUnit = balanceQtyUnit * balanceCostUnit,
                BalanceQuantityBase = balanceQtyBase,
                BalanceCostBase = balanceCostBase,
                BalanceTotalBase = balanceQtyBase * balanceCostBase,
                GroupName = row.GroupName,
                BrandName = row.BrandName,
                StoreAccountName = row.StoreAccountName,
                AddedBy = addedBy,
                CostCenterName = row.CostCenterName,
                TrackingEntries = row.TrackingEntries
            });

            // The balance is stored after the row is added, so the next movement of the same item
            // continues from it.
            balances[row.ItemId] = (balanceQtyUnit, balanceQtyBase, balanceCostUnit, balanceCostBase);
        }

        // The row list is sorted by date and then added date and time across all items, so one
        // item's rows can interleave with another's.
        MovementDataGrid.ItemsSource = rows;
        // The incoming and outgoing totals add up base quantities over every displayed row,
        // whatever the item.
        IncomingBaseTotalTextBox.Text = AccountingNumberFormatter.Format(rows.Sum(x => x.IncomingQuantityBase));
        OutgoingBaseTotalTextBox.Text = AccountingNumberFormatter.Format(rows.Sum(x => x.OutgoingQuantityBase));
        // The balance total is taken from the last displayed row, which is that row's item
        // balance. It is 0 when there are no rows.
        BalanceBaseTotalTextBox.Text = AccountingNumberFormatter.Format(rows.LastOrDefault()?.BalanceQuantityBase ?? 0);
    }

    /// <summary>
    /// Classifies a movement as incoming or outgoing by substring match on its trimmed type name
    /// and moves its amounts onto that side. Each amount is taken from its own side when non-zero,
    /// otherwise from the opposite column, so a type stored with figures in the wrong column still
    /// lands on the correct side. Types that match neither list, and the reversals that cancel an
    /// invoice (already stored with incoming and outgoing swapped), are returned unchanged, with
    /// both sides as stored.
    /// </summary>
    private static (decimal IncomingQuantityUnit, decimal IncomingCostUnit, decimal IncomingTotalUnit, decimal IncomingQuantityBase, decimal IncomingCostBase, decimal IncomingTotalBase, decimal OutgoingQuantityUnit, decimal OutgoingCostUnit, decimal OutgoingTotalUnit, decimal OutgoingQuantityBase, decimal OutgoingCostBase, decimal OutgoingTotalBase) NormalizeMovementAmounts(ItemMovementRecord row, string movementTypeName)
    {
        // The type name is trimmed so that surrounding spaces do not stop the prefix check below.
        var typeName = movementTypeName.Trim();
        // The return flags are worked out first because each return type name contains the plain
        // word. For example, "مرتجع مبيعات" contains "مبيعات", but isSalesReturn excludes it from
        // outgoing and makes it incoming.
        var isSalesReturn = typeName.Contains("مرتجع مبيعات", StringComparison.OrdinalIgnoreCase);
        var isPurchaseReturn = typeName.Contains("مرتجع مشتريات", StringComparison.OrdinalIgnoreCase);
        // A name starting with "إلغاء" sets both flags below to false, so the row falls through to
        // the unchanged return.
        var isCancellation = typeName.StartsWith("إلغاء", StringComparison.OrdinalIgnoreCase);

        // Incoming is tested before outgoing, so a name that matches both lists is treated as
        // incoming.
        var isIncomingMovement = !isCancellation && (isSalesReturn
                                 || typeName.Contains("بداية", StringComparison.OrdinalIgnoreCase)
                                 || (typeName.Contains("مشتريات", StringComparison.OrdinalIgnoreCase) && !isPurchaseReturn)
                                 || typeName.Contains("تحويل وارد", StringComparison.OrdinalIgnoreCase));

        var isOutgoingMovement = !isCancellation && (isPurchaseReturn
                                 || typeName.Contains("تالف", StringComparison.OrdinalIgnoreCase)
                                 || (typeName.Contains("مبيعات", StringComparison.OrdinalIgnoreCase) && !isSalesReturn)
                                 || typeName.Contains("نقطة البيع", StringComparison.OrdinalIgnoreCase)
                                 || typeName.Contains("مطاعم", StringComparison.OrdinalIgnoreCase)
                                 || typeName.Contains("تحويل مخازن صادر", StringComparison.OrdinalIgnoreCase)
                                 || typeName.Contains("تحويل صادر", StringComparison.OrdinalIgnoreCase)
                                 || typeName.Contains("تحويلات مخازن من", StringComparison.OrdinalIgnoreCase));

        if (isIncomingMovement)
        {
            // Each field falls back on its own. For example, incoming quantity 0 with outgoing
            // quantity 5 gives incoming 5, while a non-zero incoming cost is kept as it is.
            var incomingQuantityUnit = row.IncomingQuantityUnit != 0 ? row.IncomingQuantityUnit : row.OutgoingQuantityUnit;
            var incomingCostUnit = row.IncomingCostUnit != 0 ? row.IncomingCostUnit : row.OutgoingCostUnit;
            var incomingTotalUnit = row.IncomingTotalUnit != 0 ? row.IncomingTotalUnit : row.OutgoingTotalUnit;
            var incomingQuantityBase = row.IncomingQuantityBase != 0 ? row.IncomingQuantityBase : row.OutgoingQuantityBase;
            var incomingCostBase = row.IncomingCostBase != 0 ? row.IncomingCostBase : row.OutgoingCostBase;
            var incomingTotalBase = row.IncomingTotalBase != 0 ? row.IncomingTotalBase : row.OutgoingTotalBase;

            // The outgoing side is zeroed, so the balance only goes up for this row.
            return (
                incomingQuantityUnit,
                incomingCostUnit,
                incomingTotalUnit,
                incomingQuantityBase,
                incomingCostBase,
                incomingTotalBase,
                0,
                0,
                0,
                0,
                0,
                0);
        }

        if (isOutgoingMovement)
        {
            // This mirrors the incoming branch. For example, a sale stored as incoming quantity 2
            // becomes outgoing 2.
            var outgoingQuantityUnit = row.OutgoingQuantityUnit != 0 ? row.OutgoingQuantityUnit : row.IncomingQuantityUnit;
            var outgoingCostUnit = row.OutgoingCostUnit != 0 ? row.OutgoingCostUnit : row.IncomingCostUnit;
            var outgoingTotalUnit = row.OutgoingTotalUnit != 0 ? row.OutgoingTotalUnit : row.IncomingTotalUnit;
            var outgoingQuantityBase = row.OutgoingQuantityBase != 0 ? row.OutgoingQuantityBase : row.IncomingQuantityBase;
            var outgoingCostBase = row.OutgoingCostBase != 0 ? row.OutgoingCostBase : row.IncomingCostBase;
            var outgoingTotalBase = row.OutgoingTotalBase != 0 ? row.OutgoingTotalBase : row.IncomingTotalBase;

            // The incoming side is zeroed, so the balance only goes down for this row.
            return (0,
                0,
                0,
                0,
                0,
                0,
                outgoingQuantityUnit,
                outgoingCostUnit,
                outgoingTotalUnit,
                outgoingQuantityBase,
                outgoingCostBase,
                outgoingTotalBase);
        }

        // Here both sides stay as stored, and the balance uses their difference.
        return (row.IncomingQuantityUnit,
            row.IncomingCostUnit,
            row.IncomingTotalUnit,
            row.IncomingQuantityBase,
            row.IncomingCostBase,
            row.IncomingTotalBase,
            row.OutgoingQuantityUnit,
            row.OutgoingCostUnit,
            row.OutgoingTotalUnit,
            row.OutgoingQuantityBase,
            row.OutgoingCostBase,
            row.OutgoingTotalBase);
    }

    private void PrintA4Button_Click(object sender, RoutedEventArgs e)
    {
        // The button sits inside a grid row, so its DataContext is that row. Any other sender
        // returns without printing.
        var row = (sender as FrameworkElement)?.DataContext as ItemMovementReportRow;
        if (row == null) return;

        // The journal has one line: incoming base total as debit and outgoing base total as
        // credit. For classified types, one of the two is zero after normalization.
        var journal = new DailyJournalRecord
        {
            VoucherCode = row.VoucherCode,
            EntryCode = row.EntryCode,
            VoucherType = row.MovementType,
            MovementDate = row.MovementDate,
            EntryDate = row.MovementDate,
            AddedDate = row.AddedDate,
            AddedTime = row.AddedTime,
            AddedBy = row.AddedBy,
            Lines = new List<DailyJournalLineRecord>
            {
                new DailyJournalLineRecord
                {
                    // The account name is taken from the row's DisplayArabicName.
                    AccountName = row.DisplayArabicName,
                    Statement = $"حركة صنف - {row.UnitName}",
                    Debit = row.IncomingTotalBase,
                    Credit = row.OutgoingTotalBase
                }
            }
        };

        // Only the row's values and the "A4" format are passed on; printing itself happens in
        // VoucherPrintService.
        VoucherPrintService.Print(journal, "A4");
    }

    private void Print8CmButton_Click(object sender, RoutedEventArgs e)
    {
        var row = (sender as FrameworkElement)?.DataContext as ItemMovementReportRow;
        if (row == null) return;

        // This builds the same journal as the A4 handler; only the format passed to Print differs.
        var journal = new DailyJournalRecord
        {
            VoucherCode = row.VoucherCode,
            EntryCode = row.EntryCode,
            VoucherType = row.MovementType,
            MovementDate = row.MovementDate,
            EntryDate = row.MovementDate,
            AddedDate = row.AddedDate,
            AddedTime = row.AddedTime,
            AddedBy = row.AddedBy,
            Lines = new List<DailyJournalLineRecord>
            {
                new DailyJournalLineRecord
                {
                    // The account name and statement match the A4 version, so both formats print
                    // the same content.
                    AccountName = row.DisplayArabicName,
                    Statement = $"حركة صنف - {row.UnitName}",
                    Debit = row.IncomingTotalBase,
                    Credit = row.OutgoingTotalBase
                }
            }
        };

        // The "80mm" format string is passed for this button.
        VoucherPrintService.Print(journal, "80mm");
    }
}

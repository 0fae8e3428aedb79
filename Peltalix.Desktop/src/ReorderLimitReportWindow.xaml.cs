/*
 * Lists item and store pairs whose stock balance is at or below the item's minimum quantity, and
 * lets the user filter the list, pick an item and export the result. RefreshScreen loads the
 * qualifying items and store accounts, resets the filter controls, then calls RebuildRows and
 * ApplyFilters in that order. RebuildRows nets incoming against outgoing movement quantities per
 * item and store into the shared _rows list. ApplyFilters narrows _rows into the grid and its
 * totals, and the export reads whatever the grid currently shows.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Runtime.CompilerServices;
using System;
using Peltalix.Desktop;
using Peltalix.Desktop.Models;
using Peltalix.Desktop.Services;

namespace Peltalix.Desktop
{
    public partial class ReorderLimitReportWindow : Window
    {
        private readonly BeginningInventoryService _inventoryService = new();
        private readonly ProductInventoryLookupService _lookupService = new();
        /// <summary>
        /// Full unfiltered report built by RebuildRows; ApplyFilters filters it, and the export
        /// falls back to it.
        /// </summary>
        private List<ReorderLimitReportRow> _rows = [];
        /// <summary>
        /// Items eligible for the report; also limits which items the picker offers.
        /// </summary>
        private List<ItemRecord> _items = [];
        /// <summary>
        /// Store accounts; when this is empty, RebuildRows uses the stores found in the movements
        /// instead.
        /// </summary>
        private List<AccountingAccount> _stores = [];

        public ReorderLimitReportWindow()
        {
            InitializeComponent();
            Loaded += ReorderLimitReportWindow_Loaded;
        }

        private void ReorderLimitReportWindow_Loaded(object sender, RoutedEventArgs e) => RefreshScreen();

        private void RefreshButton_Click(object sender, RoutedEventArgs e) => RefreshScreen();

        private void FilterButton_Click(object sender, RoutedEventArgs e) => ApplyFilters();

        private void RefreshScreen()
        {
            // Drops inactive items, items with a zero or negative minimum, and items whose
            // ItemType equals the literal, ignoring case.
            _items = _lookupService.LoadItems()
                .Where(item => item.IsActive)
                .Where(item => item.MinimumQty > 0)
                .Where(item => !string.Equals(item.ItemType, "خدمة", StringComparison.OrdinalIgnoreCase))
                .ToList();
            _stores = _inventoryService.LoadStoreAccounts();

            StoreComboBox.ItemsSource = _stores;
            GroupComboBox.ItemsSource = _lookupService.LoadGroups();
            BrandComboBox.ItemsSource = _lookupService.LoadBrands();
            // Clearing the selections makes every filter read as an empty string, so ApplyFilters
            // shows all rows after a refresh.
            StoreComboBox.SelectedIndex = -1;
            GroupComboBox.SelectedIndex = -1;
            BrandComboBox.SelectedIndex = -1;
            ItemSearchTextBox.Clear();

            // RebuildRows must run first because ApplyFilters reads _rows.
            RebuildRows();
            ApplyFilters();
        }

        private void RebuildRows()
        {
            var movements = _inventoryService.LoadItemMovements();
            var rows = new List<ReorderLimitReportRow>();
            // Balance per item and store is total incoming minus total outgoing; for example,
            // incoming 10 and 4 with outgoing 7 gives 7.
            var movementBalances = movements
                .GroupBy(m => new { m.ItemId, m.StoreAccountId })
                .ToDictionary(
                    g => (g.Key.ItemId, g.Key.StoreAccountId),
                    g => g.Sum(x => x.IncomingQuantityBase) - g.Sum(x => x.OutgoingQuantityBase));

            // Distinct non-blank store ids from the movements, each keeping the name from its
            // first movement.
            var storeLookup = movements
                .Where(m => !string.IsNullOrWhiteSpace(m.StoreAccountId))
                .Select(m => new
                {
                    Id = m.StoreAccountId,
                    Name = m.StoreAccountName
                })
                .GroupBy(x => x.Id)
                .Select(g => g.First())
                .ToList();
            // Both projections have only Id and Name, so the conditional yields one list type
            // whichever branch is taken.
            var stores = _stores.Count > 0
                ? _stores.Select(s => new
                {
                    s.Id,
                    Name = s.ArabicName
                }).ToList()
                : storeLookup;

            foreach (var item in _items)
            {
                // Units with a zero or negative factor sort first under the key -1; otherwise the
                // smallest factor wins, so factors 12 and 1 pick the unit with factor 1. This is
                // null when the item has no units.
                var baseUnit = item.Units.OrderBy(unit => unit.Factor <= 0 ? -1 : unit.Factor).FirstOrDefault();
                // Uses the base unit's first barcode, or GlobalCode when there is no unit or no
                // barcode.
                var barcode = baseUnit?.GetBarcodes().FirstOrDefault() ?? item.GlobalCode;

                foreach (var store in stores)
                {
                    // A missing item and store pair leaves balance at zero, so an item with no
                    // movements in a store is reported with a shortage equal to its minimum.
                    movementBalances.TryGetValue((item.Id, store.Id), out var balance);
                    // A balance equal to the minimum is still reported: with a minimum of 5, a
                    // balance of 5 gives a row with shortage 0, while a balance of 6 is skipped.
                    if (balance > item.MinimumQty)
                    {
                        continue;
                    }

                    rows.Add(new ReorderLimitReportRow
                    {
                        StoreId = store.Id,
                        StoreName = store.Name,
                        ItemId = item.Id,
                        ItemCode = item.Code,
                        ItemName = item.ArabicName,
                        Barcode = barcode,
                        GroupId = item.GroupId,
                        GroupName = item.GroupName,
                        BrandId = item.BrandId,
                        BrandName = item.BrandName,
                        BaseUnitName = baseUnit?.UnitArabicName ?? string.Empty,
                        MinimumQuantity = item.MinimumQty,
                        BalanceQuantity = balance,
                        ShortageQuantity = item.MinimumQty - balance
                    });
                }
            }

            // Sorted by store name, then group name, then item code.
            _rows = rows.OrderBy(x => x.StoreName).ThenBy(x => x.GroupName).ThenBy(x => x.ItemCode).ToList();
        }

        private void OpenItemsButton_Click(object sender, RoutedEventArgs e)
        {
            // Restricts the picker to items whose ItemId is among the report's items.
            var lookups = _inventoryService.LoadEligibleItems()
                .Where(item => _items.Any(current => current.Id == item.ItemId))
                .ToList();
            var picker = new ItemPickerWindow(lookups) { Owner = this };

            if (picker.ShowDialog() == true && picker.SelectedItem is not null)
            {
                // Puts the name, or the code when the name is blank, into the search box. Matching
                // is by substring, so other rows containing that text also stay visible.
                ItemSearchTextBox.Text = string.IsNullOrWhiteSpace(picker.SelectedItem.ArabicName)
                    ? picker.SelectedItem.Code
                    : picker.SelectedItem.ArabicName;
                ApplyFilters();
            }
        }

        private void ApplyFilters()
        {
            // No selection gives an empty string, which ApplyFilters treats as no filter on that
            // field.
            var storeId = StoreComboBox.SelectedValue?.ToString() ?? string.Empty;
            var groupId = GroupComboBox.SelectedValue?.ToString() ?? string.Empty;
            var brandId = BrandComboBox.SelectedValue?.ToString() ?? string.Empty;
            var itemSearch = ItemSearchTextBox.Text.Trim();
            var filtered = _rows
                .Where(row => string.IsNullOrWhiteSpace(storeId) || row.StoreId == storeId)
                .Where(row => string.IsNullOrWhiteSpace(groupId) || row.GroupId == groupId)
                .Where(row => string.IsNullOrWhiteSpace(brandId) || row.BrandId == brandId)
                .Where(row => ItemMatches(row, itemSearch))
                .ToList();

            RecordsDataGrid.ItemsSource = filtered;
            // The row count and total shortage reflect only the filtered rows.
            RowsCountTextBox.Text = filtered.Count.ToString("N0");
            TotalShortageTextBox.Text = filtered.Sum(x => x.ShortageQuantity).ToString("N2");
        }

        /// <summary>
        /// An empty or blank search matches every row; otherwise the row matches when its name,
        /// barcode, code, group or brand contains the text, ignoring case.
        /// </summary>
        private static bool ItemMatches(ReorderLimitReportRow row, string search)
        {
            if (string.IsNullOrWhiteSpace(search))
            {
                return true;
            }

            return row.ItemName.Contains(search, StringComparison.OrdinalIgnoreCase)
                   || row.Barcode.Contains(search, StringComparison.OrdinalIgnoreCase)
                   || row.ItemCode.Contains(search, StringComparison.OrdinalIgnoreCase)
                   || row.GroupName.Contains(search, StringComparison.OrdinalIgnoreCase)
                   || row.BrandName.Contains(search, StringComparison.OrdinalIgnoreCase);
        }

        private void ExportExcelButton_Click(object sender, RoutedEventArgs e)
        {
            // Exports exactly what the grid shows, falling back to all rows when ItemsSource is
            // null or not a sequence of report rows.
            var rows = RecordsDataGrid.ItemsSource as IEnumerable<ReorderLimitReportRow>;
            var exportRows = (rows ?? _rows).ToList();
            ExcelExportService.Export(
                ["المخزن", "الصنف", "الكود", "الباركود", "المجموعة", "الماركة", "الوحدة الصغرى", "الحد الأدنى للوحدة الصغرى", "الرصيد بالوحدة الصغرى", "العجز عن الحد"],
                exportRows.Select(r => new[]
                {
                    r.StoreName,
                    r.ItemName,
                    r.ItemCode,
                    r.Barcode,
                    r.GroupName,
                    r.BrandName,
                    r.BaseUnitName,
                    r.MinimumQuantity.ToString("N2"),
                    r.BalanceQuantity.ToString("N2"),
                    r.ShortageQuantity.ToString("N2")
                }),
                "تقرير حد الطلب",
                "reorder-limit-report");
        }

        /// <summary>
        /// A report row, always holding ShortageQuantity = MinimumQuantity − BalanceQuantity. A
        /// negative balance gives a shortage larger than the minimum; for example, a minimum of 5
        /// with a balance of −2 gives 7.
        /// </summary>
        private sealed class ReorderLimitReportRow
        {
            public string StoreId { get; set; } = string.Empty;
            public string StoreName { get; set; } = string.Empty;
            public string ItemId { get; set; } = string.Empty;
            public string ItemCode { get; set; } = string.Empty;
            public string ItemName { get; set; } = string.Empty;
            public string Barcode { get; set; } = string.Empty;
            public string GroupId { get; set; } = string.Empty;
            public string GroupName { get; set; } = string.Empty;
            public string BrandId { get; set; } = string.Empty;
            public string BrandName { get; set; } = string.Empty;
            public string BaseUnitName { get; set; } = string.Empty;
            public decimal MinimumQuantity { get; set; }
            public decimal BalanceQuantity { get; set; }
            public decimal ShortageQuantity { get; set; }
        }
    }
}

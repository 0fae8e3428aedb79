/*
 * Builds a stagnant-items report: active items, minus one excluded item type, whose count of sales
 * movements in a date range is at or below a threshold, each shown with its current stock balance.
 * RefreshScreen loads items, movements and the store, group and brand lists into fields, resets
 * the filters and calls ApplyFilters. ApplyFilters rebuilds the rows only from those cached lists,
 * so the filter and picker buttons never reload data. BuildRow turns one item and its sales into a
 * grid row, and the Excel export writes the rows the grid currently shows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Peltalix.Desktop.Models;
using Peltalix.Desktop.Services;

namespace Peltalix.Desktop
{
    public partial class StagnantItemsReportWindow : Window
    {
        private readonly BeginningInventoryService _inventoryService = new();
        private readonly ProductInventoryLookupService _lookupService = new();
        private List<ItemRecord> _items = new();
        private List<ItemMovementRecord> _movements = new();
        private List<StagnantItemReportRow> _rows = new();

        public StagnantItemsReportWindow()
        {
            InitializeComponent();

            // These defaults only cover the time before Loaded fires, because RefreshScreen sets
            // both dates to today again.
            if (!FromDatePicker.SelectedDate.HasValue) FromDatePicker.SelectedDate = DateTime.Today;
            if (!ToDatePicker.SelectedDate.HasValue) ToDatePicker.SelectedDate = DateTime.Today;

            Loaded += (_, _) => RefreshScreen();
        }

        private void RefreshButton_Click(object sender, RoutedEventArgs e) => RefreshScreen();
        private void FilterButton_Click(object sender, RoutedEventArgs e) => ApplyFilters();

        private void RefreshScreen()
        {
            // Keeps active items whose ItemType is not the one fixed text compared here. This list
            // also limits which items the picker offers.
            _items = _lookupService.LoadItems()
                .Where(x => x.IsActive)
                .Where(x => !string.Equals(x.ItemType, "خدمة", StringComparison.OrdinalIgnoreCase))
                .ToList();

            // All movements are cached once per refresh; both the sales list and the balances in
            // ApplyFilters are derived from this list.
            _movements = _inventoryService.LoadItemMovements();
            StoreComboBox.ItemsSource = _inventoryService.LoadStoreAccounts();
            GroupComboBox.ItemsSource = _lookupService.LoadGroups();
            BrandComboBox.ItemsSource = _lookupService.LoadBrands();

            FromDatePicker.SelectedDate = DateTime.Today;
            ToDatePicker.SelectedDate = DateTime.Today;
            StoreComboBox.SelectedIndex = -1;
            GroupComboBox.SelectedIndex = -1;
            BrandComboBox.SelectedIndex = -1;
            ItemSearchTextBox.Clear();
            // The threshold is set to 3 only when the box is blank, so a value the user typed
            // survives a refresh.
            if (string.IsNullOrWhiteSpace(MaxSalesTextBox.Text)) MaxSalesTextBox.Text = "3";
            ApplyFilters();
        }

        private void OpenItemsButton_Click(object sender, RoutedEventArgs e)
        {
            var eligible = _inventoryService.LoadEligibleItems()
                .Where(x => _items.Any(i => i.Id == x.ItemId))
                .ToList();

            var picker = new ItemPickerWindow(eligible) { Owner = this };
            if (picker.ShowDialog() == true && picker.SelectedItem != null)
            {
                ItemSearchTextBox.Text = string.IsNullOrWhiteSpace(picker.SelectedItem.ArabicName)
                    ? picker.SelectedItem.Code
                    : picker.SelectedItem.ArabicName;
                ApplyFilters();
            }
        }

        private void ApplyFilters()
        {
            var fromDate = FromDatePicker.SelectedDate;
            var toDate = ToDatePicker.SelectedDate;
            var storeId = StoreComboBox.SelectedValue?.ToString() ?? string.Empty;
            var groupId = GroupComboBox.SelectedValue?.ToString() ?? string.Empty;
            var brandId = BrandComboBox.SelectedValue?.ToString() ?? string.Empty;
            var itemSearch = ItemSearchTextBox.Text.Trim();
            // A non-numeric or negative entry falls back to 3, for example "abc" or "-2" gives 3.
            // An entry of "0" keeps only items with no sales in the range.
            var maxSales = ParseInt(MaxSalesTextBox.Text, 3);

            // Both date bounds are inclusive and compare date parts only, so a sale late on the To
            // date still counts.
            var salesMovements = _movements
                .Where(m => IsSalesMovement(m))
                .Where(m => !fromDate.HasValue || m.MovementDate.Date >= fromDate.Value.Date)
                .Where(m => !toDate.HasValue || m.MovementDate.Date <= toDate.Value.Date)
                .Where(m => string.IsNullOrWhiteSpace(storeId) || m.StoreAccountId == storeId)
                .ToList();

            // Balances ignore the date range and add up every movement for the selected store, or
            // all stores. For example, incoming 10 with outgoing 4 and 3 gives 3.
            var balances = _movements
                .Where(m => string.IsNullOrWhiteSpace(storeId) || m.StoreAccountId == storeId)
                .GroupBy(m => m.ItemId)
                .ToDictionary(g => g.Key, g => g.Sum(x => x.IncomingQuantityBase - x.OutgoingQuantityBase));

            // The threshold applies to the number of sales movement records, not to quantity. With
            // maxSales 3, an item with three sales of 50 units each stays and one with four
            // single-unit sales is dropped. Items with no movements get a balance of 0. Rows are
            // ordered with the fewest sales first.
            _rows = _items
                .Where(item => string.IsNullOrWhiteSpace(groupId) || item.GroupId == groupId)
                .Where(item => string.IsNullOrWhiteSpace(brandId) || item.BrandId == brandId)
                .Select(item => BuildRow(item,
                    salesMovements.Where(m => m.ItemId == item.Id).ToList(),
                    balances.TryGetValue(item.Id, out var balance) ? balance : 0m))
                .Where(row => row.SalesCount <= maxSales)
                .Where(row => ItemMatches(row, itemSearch))
                .OrderBy(row => row.SalesCount)
                .ThenBy(row => row.GroupName)
                .ThenBy(row => row.ItemCode)
                .ToList();

            RecordsDataGrid.ItemsSource = _rows;
            RowsCountTextBox.Text = _rows.Count.ToString("N0");
            // The total adds sales quantity over the visible rows only.
            TotalSalesQuantityTextBox.Text = _rows.Sum(x => x.SalesQuantity).ToString("N2");
        }

        private static StagnantItemReportRow BuildRow(ItemRecord item, List<ItemMovementRecord> sales, decimal balance)
        {
            // Picks the unit with the smallest factor and moves factors of zero or below to the
            // end. For factors 12, 1 and 0 it picks 1. An item with no units gives null.
            var smallestUnit = item.Units
                .OrderBy(unit => unit.Factor <= 0 ? decimal.MaxValue : unit.Factor)
                .FirstOrDefault();

            var barcode = smallestUnit?.GetBarcodes().FirstOrDefault();
            // Falls back to the item's GlobalCode when there is no unit or the smallest unit has
            // no barcode.
            if (barcode == null)
            {
                barcode = item.GlobalCode;
            }

            return new StagnantItemReportRow
            {
                ItemId = item.Id,
                ItemCode = item.Code,
                ItemName = item.ArabicName,
                Barcode = barcode,
                GroupId = item.GroupId,
                GroupName = item.GroupName,
                BrandId = item.BrandId,
                BrandName = item.BrandName,
                BaseUnitName = smallestUnit?.UnitArabicName ?? string.Empty,
                SalesCount = sales.Count,
                SalesQuantity = sales.Sum(x => x.OutgoingQuantityBase),
                LastSaleDate = sales.Count == 0 ? "-" : sales.Max(x => x.MovementDate).ToString("yyyy-MM-dd"),
                BalanceQuantity = balance
            };
        }

        private static bool IsSalesMovement(ItemMovementRecord m)
        {
            // Only movements that take stock out can count as sales, whatever their type.
            if (m.OutgoingQuantityBase <= 0) return false;
            var type = m.MovementType ?? string.Empty;
            // Matches substrings, so any movement type that contains one of these texts counts as
            // a sale. A null type is treated as empty and is never a sale.
            return type.Contains("مبيعات", StringComparison.OrdinalIgnoreCase)
                   || type.Contains("بيع", StringComparison.OrdinalIgnoreCase)
                   || type.Contains("نقطة البيع", StringComparison.OrdinalIgnoreCase)
                   || type.Contains("مطعم", StringComparison.OrdinalIgnoreCase);
        }

        private static int ParseInt(string text, int fallback)
            => int.TryParse(text, out var value) && value >= 0 ? value : fallback;

        /// <summary>
        /// A blank search matches every row. Otherwise it does a case-insensitive substring match
        /// on name, barcode, code, group or brand, so the name or code set by the picker can also
        /// match other items.
        /// </summary>
        private static bool ItemMatches(StagnantItemReportRow row, string search)
            => string.IsNullOrWhiteSpace(search)
               || row.ItemName.Contains(search, StringComparison.OrdinalIgnoreCase)
               || row.Barcode.Contains(search, StringComparison.OrdinalIgnoreCase)
               || row.ItemCode.Contains(search, StringComparison.OrdinalIgnoreCase)
               || row.GroupName.Contains(search, StringComparison.OrdinalIgnoreCase)
               || row.BrandName.Contains(search, StringComparison.OrdinalIgnoreCase);

        private void ExportExcelButton_Click(object sender, RoutedEventArgs e)
        {
            // Exports what the grid is bound to and uses _rows when the grid source is not this
            // row type.
            var rows = (RecordsDataGrid.ItemsSource as IEnumerable<StagnantItemReportRow>)?.ToList() ?? _rows;
            // The header order must match the order of the values in each exported row. Numbers
            // use the same N0 and N2 formats as the on-screen totals.
            ExcelExportService.Export(
                new[] { "الصنف", "الكود", "الباركود", "المجموعة", "الماركة", "الوحدة الصغرى", "مرات البيع", "كمية البيع", "آخر تاريخ بيع", "الرصيد الحالي" },
                rows.Select(r => new[]
                {
                    r.ItemName,
                    r.ItemCode,
                    r.Barcode,
                    r.GroupName,
                    r.BrandName,
                    r.BaseUnitName,
                    r.SalesCount.ToString("N0"),
                    r.SalesQuantity.ToString("N2"),
                    r.LastSaleDate,
                    r.BalanceQuantity.ToString("N2")
                }),
                "تقرير أصناف راكدة", "stagnant-items-report");
        }

        /// <summary>
        /// One grid and export row per item. The string properties start as empty text rather than
        /// null.
        /// </summary>
        private sealed class StagnantItemReportRow
        {
            public string ItemId { get; set; } = string.Empty;
            public string ItemCode { get; set; } = string.Empty;
            public string ItemName { get; set; } = string.Empty;
            public string Barcode { get; set; } = string.Empty;
            public string GroupId { get; set; } = string.Empty;
            public string GroupName { get; set; } = string.Empty;
            public string BrandId { get; set; } = string.Empty;
            public string BrandName { get; set; } = string.Empty;
            public string BaseUnitName { get; set; } = string.Empty;
            public int SalesCount { get; set; }
            public decimal SalesQuantity { get; set; }
            public decimal BalanceQuantity { get; set; }
            public string LastSaleDate { get; set; } = string.Empty;
        }
    }
}

/*
 * Shows damaged-items records as one grid row per item line, with in-memory filtering, totals and
 * Excel export. `RefreshScreen` loads every record from `DamagedItemsService`, flattens them
 * through `BuildRows` into `_rows`, and refills the store, account and user lists. It then resets
 * every filter to its default and calls `ApplyFilters`. `ApplyFilters` works only on `_rows`: it
 * binds the matching subset to the grid and writes the row count and two totals. The filter button
 * and the item picker call it without reloading data. Export writes whatever the grid currently
 * shows.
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
    public partial class InventoryAdjustmentReportWindow : Window
    {
        /// <summary>
        /// Supplies the records, the store and leaf account lists, and the items offered by the
        /// item picker.
        /// </summary>
        private readonly DamagedItemsService _service = new();
        /// <summary>
        /// Every flattened line from the last refresh, unfiltered; `ApplyFilters` always starts
        /// from this list.
        /// </summary>
        private List<InventoryAdjustmentReportRow> _rows = new();

        public InventoryAdjustmentReportWindow()
        {
            InitializeComponent();
            // Only fills dates the XAML left empty; `RefreshScreen` on `Loaded` sets both to today
            // anyway.
            if (!FromDatePicker.SelectedDate.HasValue) FromDatePicker.SelectedDate = DateTime.Today;
            if (!ToDatePicker.SelectedDate.HasValue) ToDatePicker.SelectedDate = DateTime.Today;
            // Data loading waits for `Loaded`, so it happens once the window is shown, not in the
            // constructor.
            Loaded += InventoryAdjustmentReportWindow_Loaded;
        }

        private void InventoryAdjustmentReportWindow_Loaded(object sender, RoutedEventArgs e) => RefreshScreen();
        private void RefreshButton_Click(object sender, RoutedEventArgs e) => RefreshScreen();
        private void FilterButton_Click(object sender, RoutedEventArgs e) => ApplyFilters();

        private void OpenItemsButton_Click(object sender, RoutedEventArgs e)
        {
            var picker = new ItemPickerWindow(_service.LoadEligibleItems()) { Owner = this };
            if (picker.ShowDialog() == true && picker.SelectedItem is not null)
            {
                // Puts the Arabic name, or the code when the name is blank, into the search box.
                // `ItemMatches` then treats it as a substring of display name, barcode or code.
                ItemSearchTextBox.Text = string.IsNullOrWhiteSpace(picker.SelectedItem.ArabicName)
                    ? picker.SelectedItem.Code
                    : picker.SelectedItem.ArabicName;
                ApplyFilters();
            }
        }

        private void RefreshScreen()
        {
            // Newest movement date first; records on the same date are ordered by `AddedTime`
            // descending, compared as strings.
            var records = _service.LoadRecords().OrderByDescending(x => x.MovementDate).ThenByDescending(x => x.AddedTime).ToList();
            // Each record yields one row per line, so a record with no lines adds nothing to
            // `_rows`.
            _rows = records.SelectMany(BuildRows).ToList();
            StoreComboBox.ItemsSource = _service.LoadStoreAccounts();
            AccountComboBox.ItemsSource = _service.LoadLeafAccounts();
            // The user list is built from the loaded rows: distinct non-blank `AddedBy` values,
            // sorted.
            UserComboBox.ItemsSource = _rows.Select(x => x.AddedBy).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct().OrderBy(x => x).ToList();
            // Every refresh discards the user's filters and returns to today's date with no store,
            // account, user or item filter.
            FromDatePicker.SelectedDate = DateTime.Today;
            ToDatePicker.SelectedDate = DateTime.Today;
            // Both the selection and the typed text are cleared, because `ApplyFilters` reads
            // `SelectedValue` and `Text` separately.
            StoreComboBox.SelectedIndex = -1;
            StoreComboBox.Text = string.Empty;
            AccountComboBox.SelectedIndex = -1;
            AccountComboBox.Text = string.Empty;
            UserComboBox.SelectedIndex = -1;
            UserComboBox.Text = string.Empty;
            ItemSearchTextBox.Clear();
            ApplyFilters();
        }

        private static IEnumerable<InventoryAdjustmentReportRow> BuildRows(DamagedItemsRecord record)
        {
            // A record whose `Lines` is null is treated as having no lines.
            foreach (var line in record.Lines ?? new List<DamagedItemLineRecord>())
            {
                // Header fields of the record are copied onto every line row, so a record with
                // three lines repeats them three times.
                yield return new InventoryAdjustmentReportRow
                {
                    AddedDate = record.AddedDate,
                    MovementDate = record.MovementDate,
                    AddedTime = record.AddedTime,
                    EntryCode = record.EntryCode,
                    VoucherCode = record.VoucherCode,
                    StoreAccountId = record.StoreAccountId,
                    StoreAccountName = record.StoreAccountName,
                    OffsetAccountId = record.OffsetAccountId,
                    OffsetAccountName = record.OffsetAccountName,
                    CostCenterId = record.CostCenterId,
                    CostCenterName = record.CostCenterName,
                    ItemId = line.ItemId,
                    ItemCode = line.ItemCode,
                    ItemDisplayName = line.DisplayArabicName,
                    Barcode = line.Barcode,
                    GroupName = line.GroupName,
                    BrandName = line.BrandName,
                    UnitName = line.UnitName,
                    Factor = line.Factor,
                    AvailableQuantityUnit = line.AvailableQuantityUnit,
                    DamagedQuantityUnit = line.DamagedQuantityUnit,
                    CostUnit = line.CostUnit,
                    TotalCostUnit = line.TotalCostUnit,
                    AddedBy = record.AddedBy,
                    Notes = record.Notes
                };
            }
        }

        /// <summary>
        /// Every condition must hold for a row to stay; a filter left blank imposes nothing.
        /// </summary>
        private void ApplyFilters()
        {
            var fromDate = FromDatePicker.SelectedDate;
            var toDate = ToDatePicker.SelectedDate;
            var storeId = StoreComboBox.SelectedValue?.ToString() ?? string.Empty;
            var storeText = StoreComboBox.Text.Trim();
            var accountId = AccountComboBox.SelectedValue?.ToString() ?? string.Empty;
            var accountText = AccountComboBox.Text.Trim();
            var user = UserComboBox.Text.Trim();
            var itemSearch = ItemSearchTextBox.Text.Trim();

            // Only the date parts are compared, both ends inclusive; a cleared picker removes that
            // bound.
            var filtered = _rows
                .Where(row => !fromDate.HasValue || row.MovementDate.Date >= fromDate.Value.Date)
                .Where(row => !toDate.HasValue || row.MovementDate.Date <= toDate.Value.Date)
                .Where(row => string.IsNullOrWhiteSpace(storeId) || row.StoreAccountId == storeId)
                .Where(row => !(string.IsNullOrWhiteSpace(storeId) && !string.IsNullOrWhiteSpace(storeText)) || row.StoreAccountName.Contains(storeText, StringComparison.OrdinalIgnoreCase))
                .Where(row => string.IsNullOrWhiteSpace(accountId) || row.OffsetAccountId == accountId)
                .Where(row => !(string.IsNullOrWhiteSpace(accountId) && !string.IsNullOrWhiteSpace(accountText)) || row.OffsetAccountName.Contains(accountText, StringComparison.OrdinalIgnoreCase))
                .Where(row => string.IsNullOrWhiteSpace(user) || row.AddedBy.Contains(user, StringComparison.OrdinalIgnoreCase))
                .Where(row => ItemMatches(row, itemSearch))
                .ToList();

            RecordsDataGrid.ItemsSource = filtered;
            RowsCountTextBox.Text = filtered.Count.ToString("N0");
            // Totals cover only the filtered rows: damaged quantity and total cost, both shown to
            // two decimals.
            TotalQuantityTextBox.Text = filtered.Sum(x => x.DamagedQuantityUnit).ToString("N2");
            TotalCostTextBox.Text = filtered.Sum(x => x.TotalCostUnit).ToString("N2");
        }

        private static bool ItemMatches(InventoryAdjustmentReportRow row, string search)
        {
            // A blank search matches every row.
            if (string.IsNullOrWhiteSpace(search)) return true;
            return row.ItemDisplayName.Contains(search, StringComparison.OrdinalIgnoreCase)
                   || row.Barcode.Contains(search, StringComparison.OrdinalIgnoreCase)
                   || row.ItemCode.Contains(search, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// One grid row: the record's header fields plus one line's item, quantity and cost fields.
        /// </summary>
        private sealed class InventoryAdjustmentReportRow
        {
            public DateTime MovementDate { get; set; }
            public string AddedDate { get; set; } = string.Empty;
            public string AddedTime { get; set; } = string.Empty;
            public string EntryCode { get; set; } = string.Empty;
            public string VoucherCode { get; set; } = string.Empty;
            public string StoreAccountId { get; set; } = string.Empty;
            public string StoreAccountName { get; set; } = string.Empty;
            public string OffsetAccountId { get; set; } = string.Empty;
            public string OffsetAccountName { get; set; } = string.Empty;
            public string CostCenterId { get; set; } = string.Empty;
            public string CostCenterName { get; set; } = string.Empty;
            public string ItemId { get; set; } = string.Empty;
            public string ItemCode { get; set; } = string.Empty;
            public string ItemDisplayName { get; set; } = string.Empty;
            public string Barcode { get; set; } = string.Empty;
            public string GroupName { get; set; } = string.Empty;
            public string BrandName { get; set; } = string.Empty;
            public string UnitName { get; set; } = string.Empty;
            public decimal Factor { get; set; }
            public decimal AvailableQuantityUnit { get; set; }
            public decimal DamagedQuantityUnit { get; set; }
            public decimal CostUnit { get; set; }
            public decimal TotalCostUnit { get; set; }
            public string AddedBy { get; set; } = string.Empty;
            public string Notes { get; set; } = string.Empty;
        }

        private void ExportExcelButton_Click(object sender, RoutedEventArgs e)
        {
            // Exports the filtered grid contents, falling back to all of `_rows` when
            // `ItemsSource` is not this row type.
            var rows = (RecordsDataGrid.ItemsSource as IEnumerable<InventoryAdjustmentReportRow>)?.ToList() ?? _rows;
            // Headers and values are matched by position, 20 entries each, so adding or moving a
            // column must change both arrays alike. Numbers are written as N2 text, and blank
            // notes become "-".
            ExcelExportService.Export(
                new[] { "تاريخ الإضافة", "تاريخ الحركة", "الوقت", "كود القيد", "كود السند", "المخزن", "الحساب", "مركز التكلفة", "الصنف", "الباركود", "المجموعة", "الماركة", "الوحدة", "المعدل", "الكمية التالفة", "الكمية المتاحة", "التكلفة للوحدة", "إجمالي التكلفة", "المستخدم", "ملاحظات" },
                rows.Select(r => new[] { r.AddedDate, r.MovementDate.ToString("yyyy-MM-dd"), r.AddedTime, r.EntryCode, r.VoucherCode, r.StoreAccountName, r.OffsetAccountName, r.CostCenterName, r.ItemDisplayName, r.Barcode, r.GroupName, r.BrandName, r.UnitName, r.Factor.ToString("N2"), r.DamagedQuantityUnit.ToString("N2"), r.AvailableQuantityUnit.ToString("N2"), r.CostUnit.ToString("N2"), r.TotalCostUnit.ToString("N2"), r.AddedBy, string.IsNullOrWhiteSpace(r.Notes) ? "-" : r.Notes }),
                "تقرير التوالف", "damaged-items-report");
        }
    }
}

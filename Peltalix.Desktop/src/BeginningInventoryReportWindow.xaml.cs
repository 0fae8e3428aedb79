/*
 * Shows beginning-inventory entries as a filterable report with totals, and can export it to a
 * spreadsheet. Records from BeginningInventoryService are flattened into one row per line and
 * cached in _rows. ApplyFilters narrows the cache by date range, store, user, voucher code and
 * item text, then fills the grid and the summary boxes. RefreshScreen reloads the data and resets
 * every filter input before filtering, while the filter button and the item picker only refilter
 * the cached rows. Export writes whatever the grid currently holds.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Peltalix.Desktop.Models;
using Peltalix.Desktop.Services;

namespace Peltalix.Desktop;

public partial class BeginningInventoryReportWindow
{
    private readonly BeginningInventoryService _service = new();
    /// <summary>
    /// One grid row per record line: header fields such as dates, codes, store, user and notes
    /// repeat on every row of the same record, and item fields come from the line.
    /// </summary>
    private sealed class BeginningInventoryReportRow
    {
        public string AddedDate { get; set; } = string.Empty;
        public DateTime MovementDate { get; set; }
        public string AddedTime { get; set; } = string.Empty;
        public string EntryCode { get; set; } = string.Empty;
        public string VoucherCode { get; set; } = string.Empty;
        public string StoreAccountId { get; set; } = string.Empty;
        public string StoreAccountName { get; set; } = string.Empty;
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
        public decimal Quantity { get; set; }
        public decimal Cost { get; set; }
        public decimal Total { get; set; }
        public string AddedBy { get; set; } = string.Empty;
        public string Notes { get; set; } = string.Empty;
    }

    /// <summary>
    /// Holds all flattened rows from the last refresh, so filtering never goes back to the service.
    /// </summary>
    private List<BeginningInventoryReportRow> _rows = [];

    public BeginningInventoryReportWindow()
    {
        InitializeComponent();
        // These defaults only last until Loaded, because RefreshScreen sets both dates to today
        // again.
        if (FromDatePicker.SelectedDate == null)
        {
            FromDatePicker.SelectedDate = DateTime.Today;
        }

        if (ToDatePicker.SelectedDate == null)
        {
            ToDatePicker.SelectedDate = DateTime.Today;
        }

        Loaded += BeginningInventoryReportWindow_Loaded;
    }

    private void BeginningInventoryReportWindow_Loaded(object sender, RoutedEventArgs e)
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

    private void OpenItemsButton_Click(object sender, RoutedEventArgs e)
    {
        // The picker is filled with the eligible items. The chosen item's Arabic name, or its code
        // when the name is blank, becomes search text, which ItemMatches treats as a substring of
        // display name, barcode or code.
        var picker = new ItemPickerWindow(_service.LoadEligibleItems())
        {
            Owner = this
        };

        if (picker.ShowDialog() == true && picker.SelectedItem is { } item)
        {
            ItemSearchTextBox.Text = string.IsNullOrWhiteSpace(item.ArabicName) ? item.Code : item.ArabicName;
            ApplyFilters();
        }
    }
    private void RefreshScreen()
    {
        // Newest movement date comes first, and ties are broken by AddedTime compared as text.
        // SelectMany keeps this order, so lines of one record stay together.
        var records = _service.LoadBeginningInventory()
            .OrderByDescending(x => x.MovementDate)
            .ThenByDescending(x => x.AddedTime)
            .ToList();

        _rows = records.SelectMany(BuildRows).ToList();
        StoreComboBox.ItemsSource = _service.LoadStoreAccounts();
        // The user list comes only from loaded rows, with blanks dropped, duplicates removed and
        // names sorted.
        UserComboBox.ItemsSource = _rows.Select(x => x.AddedBy).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct().OrderBy(x => x).ToList();
        // Both dates are reset to today, so after each refresh only today's movements show until
        // the range is widened.
        FromDatePicker.SelectedDate = DateTime.Today;
        ToDatePicker.SelectedDate = DateTime.Today;
        StoreComboBox.SelectedIndex = -1;
        UserComboBox.SelectedIndex = -1;
        VoucherCodeTextBox.Clear();
        ItemSearchTextBox.Clear();
        ApplyFilters();
    }

    private static IEnumerable<BeginningInventoryReportRow> BuildRows(BeginningInventoryRecord record)
    {
        // A record with null or empty Lines yields no rows and so never appears in the report.
        var lines = record.Lines ?? [];
        foreach (var line in lines)
        {
            // Cost center id and name come from the line unless blank; then the record's header
            // value is used.
            yield return new BeginningInventoryReportRow
            {
                AddedDate = record.AddedDate,
                MovementDate = record.MovementDate,
                AddedTime = record.AddedTime,
                EntryCode = record.EntryCode,
                VoucherCode = record.VoucherCode,
                StoreAccountId = record.StoreAccountId,
                StoreAccountName = record.StoreAccountName,
                CostCenterId = string.IsNullOrWhiteSpace(line.CostCenterId) ? record.CostCenterId : line.CostCenterId,
                CostCenterName = string.IsNullOrWhiteSpace(line.CostCenterName) ? record.CostCenterName : line.CostCenterName,
                ItemId = line.ItemId,
                ItemCode = line.ItemCode,
                ItemDisplayName = line.DisplayArabicName,
                Barcode = line.Barcode,
                GroupName = line.GroupName,
                BrandName = line.BrandName,
                UnitName = line.UnitName,
                Factor = line.Factor,
                Quantity = line.Quantity,
                Cost = line.Cost,
                Total = line.Total,
                AddedBy = record.AddedBy,
                Notes = record.Notes
            };
        }
    }

    private void ApplyFilters()
    {
        var fromDate = FromDatePicker.SelectedDate;
        var toDate = ToDatePicker.SelectedDate;
        // With nothing selected (index -1) this is empty and the store filter is skipped.
        // Otherwise the value's text must equal StoreAccountId exactly.
        var storeId = StoreComboBox.SelectedValue?.ToString() ?? string.Empty;
        // Reading Text instead of the selection lets typed names filter too. Users must match
        // whole names ignoring case, while voucher codes match as substrings.
        var user = UserComboBox.Text.Trim();
        var voucherCode = VoucherCodeTextBox.Text.Trim();
        var itemSearch = ItemSearchTextBox.Text.Trim();

        // Both bounds compare date parts only, so the range is inclusive. For example, a row at
        // 15:30 on the To day still passes. A cleared picker removes that bound.
        var filtered = _rows
            .Where(row => !fromDate.HasValue || row.MovementDate.Date >= fromDate.Value.Date)
            .Where(row => !toDate.HasValue || row.MovementDate.Date <= toDate.Value.Date)
            .Where(row => string.IsNullOrWhiteSpace(storeId) || row.StoreAccountId == storeId)
            .Where(row => string.IsNullOrWhiteSpace(user) || string.Equals(row.AddedBy, user, StringComparison.OrdinalIgnoreCase))
            .Where(row => string.IsNullOrWhiteSpace(voucherCode) || row.VoucherCode.Contains(voucherCode, StringComparison.OrdinalIgnoreCase))
            .Where(row => ItemMatches(row, itemSearch))
            .ToList();

        RecordsDataGrid.ItemsSource = filtered;
        // The count and both totals describe only the filtered rows and are formatted with the
        // current culture.
        RowsCountTextBox.Text = filtered.Count.ToString("N0");
        TotalQuantityTextBox.Text = filtered.Sum(x => x.Quantity).ToString("N2");
        TotalCostTextBox.Text = filtered.Sum(x => x.Total).ToString("N2");
    }

    /// <summary>
    /// Empty or whitespace search matches every row. Otherwise any one of display name, barcode or
    /// code containing the text, ignoring case, is enough.
    /// </summary>
    private static bool ItemMatches(BeginningInventoryReportRow row, string search)
    {
        if (string.IsNullOrWhiteSpace(search))
        {
            return true;
        }

        return row.ItemDisplayName.Contains(search, StringComparison.OrdinalIgnoreCase)
            || row.Barcode.Contains(search, StringComparison.OrdinalIgnoreCase)
            || row.ItemCode.Contains(search, StringComparison.OrdinalIgnoreCase);
    }

    private void ExportExcelButton_Click(object sender, RoutedEventArgs e)
    {
        // Exports the rows the grid shows after filtering, and falls back to the whole cache when
        // ItemsSource is not a list of report rows.
        var rows = (RecordsDataGrid.ItemsSource as IEnumerable<BeginningInventoryReportRow>)?.ToList() ?? _rows;

        // The 18 headers line up in order with the 18 values built per row. Store and cost center
        // go out by name, not id, the movement date as yyyy-MM-dd, numbers with two decimals, and
        // blank notes as "-".
        ExcelExportService.Export(
            ["تاريخ الإضافة", "تاريخ الحركة", "الوقت", "كود القيد", "كود السند", "المخزن", "مركز التكلفة", "الصنف", "الباركود", "المجموعة", "الماركة", "الوحدة", "المعدل", "الكمية", "التكلفة للوحدة", "إجمالي التكلفة", "المستخدم", "ملاحظات"],
            rows.Select(r => new[]
            {
                r.AddedDate,
                r.MovementDate.ToString("yyyy-MM-dd"),
                r.AddedTime,
                r.EntryCode,
                r.VoucherCode,
                r.StoreAccountName,
                r.CostCenterName,
                r.ItemDisplayName,
                r.Barcode,
                r.GroupName,
                r.BrandName,
                r.UnitName,
                r.Factor.ToString("N2"),
                r.Quantity.ToString("N2"),
                r.Cost.ToString("N2"),
                r.Total.ToString("N2"),
                r.AddedBy,
                string.IsNullOrWhiteSpace(r.Notes) ? "-" : r.Notes
            }),
            "تقرير بداية فترة",
            "beginning-inventory-report");
    }
}

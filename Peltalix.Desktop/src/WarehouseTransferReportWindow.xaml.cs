/*
 * Loads warehouse transfers from the service and turns each transfer into one report row per line
 * item. It filters those rows by movement date range, source store, destination store, user and
 * item text, shows the row count and totals, and can export the rows on screen to Excel.
 * RefreshScreen reloads the data, rebuilds the dropdowns and resets every filter before calling
 * ApplyFilters. ApplyFilters works only on the cached _rows list and the current control values,
 * so filtering never calls the service again.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Peltalix.Desktop.Models;
using Peltalix.Desktop.Services;

namespace Peltalix.Desktop;

public partial class WarehouseTransferReportWindow : Window
{
    private readonly WarehouseTransferService _service = new();
    /// <summary>
    /// Holds the full flattened set from the last refresh, with no filters applied. It starts
    /// empty, so ApplyFilters shows nothing until RefreshScreen has filled it.
    /// </summary>
    private List<WarehouseTransferReportRow> _rows = [];

    public WarehouseTransferReportWindow()
    {
        InitializeComponent();
        // The ??= only fills a date the XAML left blank. The refresh on Loaded sets both dates to
        // today anyway.
        FromDatePicker.SelectedDate ??= DateTime.Today;
        ToDatePicker.SelectedDate ??= DateTime.Today;
        // Data is loaded when the window is shown, not in the constructor.
        Loaded += (_, _) => RefreshScreen();
    }

    private void RefreshButton_Click(object sender, RoutedEventArgs e) => RefreshScreen();
    private void FilterButton_Click(object sender, RoutedEventArgs e) => ApplyFilters();

    private void RefreshScreen()
    {
        // Sorts newest movement first, with ties broken by added time. SelectMany keeps this
        // order, so a transfer's lines stay together in their original sequence.
        var records = _service.LoadTransfers().OrderByDescending(x => x.MovementDate).ThenByDescending(x => x.AddedTime).ToList();
        _rows = records.SelectMany(BuildRows).ToList();
        // Each dropdown lists the distinct non-blank names in alphabetical order and is rebuilt on
        // every refresh.
        FromStoreComboBox.ItemsSource = _rows.Select(x => x.FromStoreName).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct().OrderBy(x => x).ToList();
        ToStoreComboBox.ItemsSource = _rows.Select(x => x.ToStoreName).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct().OrderBy(x => x).ToList();
        UserComboBox.ItemsSource = _rows.Select(x => x.AddedBy).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct().OrderBy(x => x).ToList();
        // After a refresh the grid shows only today's movements, and every text filter is cleared.
        FromDatePicker.SelectedDate = DateTime.Today;
        ToDatePicker.SelectedDate = DateTime.Today;
        FromStoreComboBox.Text = string.Empty;
        ToStoreComboBox.Text = string.Empty;
        UserComboBox.Text = string.Empty;
        ItemSearchTextBox.Clear();
        ApplyFilters();
    }

    private static IEnumerable<WarehouseTransferReportRow> BuildRows(WarehouseTransferRecord record)
    {
        // A record whose Lines is null or empty produces no rows, so it never appears in the
        // report.
        foreach (var line in record.Lines ?? [])
        {
            yield return new WarehouseTransferReportRow
            {
                AddedDate = record.AddedDate,
                MovementDate = record.MovementDate,
                AddedTime = record.AddedTime,
                EntryCode = record.EntryCode,
                VoucherCode = record.VoucherCode,
                FromStoreName = record.FromStoreAccountName,
                ToStoreName = record.ToStoreAccountName,
                CostCenterName = record.CostCenterName,
                ItemCode = line.ItemCode,
                ItemName = line.DisplayArabicName,
                Barcode = line.Barcode,
                GroupName = line.GroupName,
                BrandName = line.BrandName,
                UnitName = line.UnitName,
                Quantity = line.TransferQuantityUnit,
                Cost = line.CostUnit,
                Total = line.TotalCostUnit,
                AddedBy = record.AddedBy,
                Notes = record.Notes
            };
        }
    }

    private void OpenItemsButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new ItemPickerWindow(_service.LoadEligibleItems()) { Owner = this };
        if (dialog.ShowDialog() == true && dialog.SelectedItem is not null)
        {
            // Uses the item's Arabic name, or its code when the name is blank. ItemMatches does a
            // substring match, so other items that contain this text are also kept.
            ItemSearchTextBox.Text = string.IsNullOrWhiteSpace(dialog.SelectedItem.ArabicName) ? dialog.SelectedItem.Code : dialog.SelectedItem.ArabicName;
            ApplyFilters();
        }
    }

    private void ApplyFilters()
    {
        // A null date leaves that side of the range open. Only the date part is compared, so if
        // From and To are both today, a movement at 23:59 today still matches.
        var fromDate = FromDatePicker.SelectedDate;
        var toDate = ToDatePicker.SelectedDate;
        // Reads the combo text, not SelectedItem, so typed partial text works as a
        // case-insensitive substring filter. Text that is blank after Trim turns that filter off.
        var fromStore = FromStoreComboBox.Text.Trim();
        var toStore = ToStoreComboBox.Text.Trim();
        var user = UserComboBox.Text.Trim();
        var itemSearch = ItemSearchTextBox.Text.Trim();

        var rows = _rows
            .Where(x => !fromDate.HasValue || x.MovementDate.Date >= fromDate.Value.Date)
            .Where(x => !toDate.HasValue || x.MovementDate.Date <= toDate.Value.Date)
            .Where(x => string.IsNullOrWhiteSpace(fromStore) || x.FromStoreName.Contains(fromStore, StringComparison.OrdinalIgnoreCase))
            .Where(x => string.IsNullOrWhiteSpace(toStore) || x.ToStoreName.Contains(toStore, StringComparison.OrdinalIgnoreCase))
            .Where(x => string.IsNullOrWhiteSpace(user) || x.AddedBy.Contains(user, StringComparison.OrdinalIgnoreCase))
            .Where(x => ItemMatches(x, itemSearch))
            .ToList();

        RecordsDataGrid.ItemsSource = rows;
        RowsCountTextBox.Text = rows.Count.ToString("N0");
        // Totals use the current culture's formatting. For example, quantities 1.5 and 2 show as
        // "3.50".
        TotalQuantityTextBox.Text = rows.Sum(x => x.Quantity).ToString("N2");
        TotalCostTextBox.Text = rows.Sum(x => x.Total).ToString("N2");
    }

    /// <summary>
    /// A blank search matches every row. Otherwise the row matches when its name, barcode or item
    /// code contains the search text, ignoring case.
    /// </summary>
    private static bool ItemMatches(WarehouseTransferReportRow row, string search)
    {
        return string.IsNullOrWhiteSpace(search)
            || row.ItemName.Contains(search, StringComparison.OrdinalIgnoreCase)
            || row.Barcode.Contains(search, StringComparison.OrdinalIgnoreCase)
            || row.ItemCode.Contains(search, StringComparison.OrdinalIgnoreCase);
    }

    private void ExportExcelButton_Click(object sender, RoutedEventArgs e)
    {
        // ApplyFilters sets ItemsSource to the filtered list, so the export writes exactly the
        // rows on screen. If the cast gives null, the export falls back to all cached rows.
        var rows = RecordsDataGrid.ItemsSource as IEnumerable<WarehouseTransferReportRow>
            ?? _rows;
        var exportRows = rows.ToList();
        // The header array and each row array must stay in the same column order. Dates and
        // numbers are written as preformatted strings, with MovementDate as yyyy-MM-dd and amounts
        // in N2.
        ExcelExportService.Export(
            new[]
            {
                "تاريخ الإضافة",
                "تاريخ الحركة",
                "الوقت",
                "كود القيد",
                "كود السند",
                "من مخزن",
                "إلى مخزن",
                "الصنف",
                "الباركود",
                "المجموعة",
                "الماركة",
                "الوحدة",
                "الكمية",
                "التكلفة",
                "الإجمالي",
                "مركز التكلفة",
                "المستخدم",
                "ملاحظات"
            },
            exportRows.Select(r => new[]
            {
                r.AddedDate,
                r.MovementDate.ToString("yyyy-MM-dd"),
                r.AddedTime,
                r.EntryCode,
                r.VoucherCode,
                r.FromStoreName,
                r.ToStoreName,
                r.ItemName,
                r.Barcode,
                r.GroupName,
                r.BrandName,
                r.UnitName,
                r.Quantity.ToString("N2"),
                r.Cost.ToString("N2"),
                r.Total.ToString("N2"),
                r.CostCenterName,
                r.AddedBy,
                r.Notes
            }),
            "تقرير تحويلات المخازن", "warehouse-transfer-report");
    }

    /// <summary>
    /// One instance is built for each transfer line, with the header fields copied from the parent
    /// record. The empty-string defaults apply only to properties that BuildRows does not set.
    /// </summary>
    private sealed class WarehouseTransferReportRow
    {
        public string AddedDate { get; set; } = string.Empty;
        public DateTime MovementDate { get; set; }
        public string AddedTime { get; set; } = string.Empty;
        public string EntryCode { get; set; } = string.Empty;
        public string VoucherCode { get; set; } = string.Empty;
        public string FromStoreName { get; set; } = string.Empty;
        public string ToStoreName { get; set; } = string.Empty;
        public string CostCenterName { get; set; } = string.Empty;
        public string ItemCode { get; set; } = string.Empty;
        public string ItemName { get; set; } = string.Empty;
        public string Barcode { get; set; } = string.Empty;
        public string GroupName { get; set; } = string.Empty;
        public string BrandName { get; set; } = string.Empty;
        public string UnitName { get; set; } = string.Empty;
        public decimal Quantity { get; set; }
        public decimal Cost { get; set; }
        public decimal Total { get; set; }
        public string AddedBy { get; set; } = string.Empty;
        public string Notes { get; set; } = string.Empty;
    }
}

/*
 * Shows beginning-inventory records in a grid and filters them in memory by date range, store,
 * user and voucher code. Each row offers details, printing and export. RefreshScreen reloads the
 * records from the service into _records with the newest first, refills the store and user lists,
 * resets every filter and then calls ApplyFilters. ApplyFilters rebuilds the grid's item source
 * from that cached list. Row buttons take their record from the clicked element's DataContext.
 * Printing turns the record into a balanced two-line journal voucher, and export writes whatever
 * the grid currently shows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Peltalix.Desktop.Services;
using Peltalix.Desktop.Models;

namespace Peltalix.Desktop
{
    public partial class BeginningInventoryTableWindow : Window
    {
        /// <summary>
        /// The window owns this service instance and calls it on every refresh to load records and
        /// store accounts.
        /// </summary>
        private readonly BeginningInventoryService _service = new();
        /// <summary>
        /// Holds the sorted result of the last refresh, and only RefreshScreen replaces it;
        /// filtering always runs against this cache and never reloads data.
        /// </summary>
        private List<BeginningInventoryRecord> _records = new();

        public BeginningInventoryTableWindow()
        {
            InitializeComponent();

            // This only fills pickers that the markup left empty; RefreshScreen sets both pickers
            // to today again once the window has loaded.
            if (!FromDatePicker.SelectedDate.HasValue)
                FromDatePicker.SelectedDate = DateTime.Today;

            if (!ToDatePicker.SelectedDate.HasValue)
                ToDatePicker.SelectedDate = DateTime.Today;

            // The first load waits for Loaded, so it runs after the window's controls are built
            // and shown.
            Loaded += BeginningInventoryTableWindow_Loaded;
        }

        private void BeginningInventoryTableWindow_Loaded(object sender, RoutedEventArgs e)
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
            // Records are sorted by movement date, newest first, with ties broken by added time,
            // newest first; the grid keeps this order because the filters use Where, which
            // preserves sequence.
            _records = _service
                .LoadBeginningInventory()
                .OrderByDescending(x => x.MovementDate)
                .ThenByDescending(x => x.AddedTime)
                .ToList();

            // Stores come from the service and not from the records, so a store with no records
            // can still be chosen.
            StoreComboBox.ItemsSource = _service.LoadStoreAccounts();
            UserComboBox.ItemsSource = _records
                .Select(x => x.AddedBy)
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Distinct()
                .OrderBy(x => x)
                .ToList();

            // Every refresh clears the user's filters, so afterwards the grid shows only records
            // whose movement date is today.
            FromDatePicker.SelectedDate = DateTime.Today;
            ToDatePicker.SelectedDate = DateTime.Today;
            StoreComboBox.SelectedIndex = -1;
            UserComboBox.SelectedIndex = -1;
            VoucherCodeTextBox.Clear();

            ApplyFilters();
        }

        private void ApplyFilters()
        {
            DateTime? fromDate = FromDatePicker.SelectedDate;
            DateTime? toDate = ToDatePicker.SelectedDate;
            // With no store selected this is an empty string, which switches the store filter off.
            string storeId = StoreComboBox.SelectedValue?.ToString() ?? string.Empty;
            // This reads Text rather than the selected item, so a typed name also filters. The
            // match is on the whole name and ignores case: "admin" matches "Admin" but not
            // "Admin2".
            string user = UserComboBox.Text.Trim();
            // The voucher code matches as a substring that ignores case, so "12" matches "A-120".
            string voucherCode = VoucherCodeTextBox.Text.Trim();

            // Only the date parts are compared, so a range of today to today includes a record
            // from any hour of today. An empty picker leaves that end of the range open.
            var filtered = _records
                .Where(record => !fromDate.HasValue || record.MovementDate.Date >= fromDate.Value.Date)
                .Where(record => !toDate.HasValue || record.MovementDate.Date <= toDate.Value.Date)
                .Where(record => string.IsNullOrWhiteSpace(storeId) || record.StoreAccountId == storeId)
                .Where(record => string.IsNullOrWhiteSpace(user) || string.Equals(record.AddedBy, user, StringComparison.OrdinalIgnoreCase))
                .Where(record => string.IsNullOrWhiteSpace(voucherCode) || record.VoucherCode.Contains(voucherCode, StringComparison.OrdinalIgnoreCase))
                .ToList();

            RecordsDataGrid.ItemsSource = filtered;
        }

        private void DetailsButton_Click(object sender, RoutedEventArgs e)
        {
            // A button inside a grid row inherits that row's record as its DataContext; any other
            // sender makes the handler return without doing anything.
            if ((sender as FrameworkElement)?.DataContext is not BeginningInventoryRecord record)
                return;

            var wnd = new BeginningInventoryDetailsWindow(record)
            {
                Owner = this
            };

            wnd.ShowDialog();
        }

        private void PrintA4Button_Click(object sender, RoutedEventArgs e)
        {
            PrintRecord(sender, "A4");
        }

        private void Print80Button_Click(object sender, RoutedEventArgs e)
        {
            PrintRecord(sender, "80mm");
        }

        /// <summary>
        /// Builds a voucher whose debit and credit totals both equal TotalCost. For a TotalCost of
        /// 500, the store line is debit 500 and credit 0, and the line for account "301" is debit 0
        /// and credit 500. The mode string goes to the print service unchanged.
        /// </summary>
        private void PrintRecord(object sender, string mode)
        {
            if ((sender as FrameworkElement)?.DataContext is not BeginningInventoryRecord record)
                return;

            var journalRecord = new DailyJournalRecord
            {
                VoucherCode = record.VoucherCode,
                EntryCode = record.EntryCode,
                VoucherType = "أصناف بداية فترة",
                EntryDate = record.EntryDate,
                MovementDate = record.MovementDate,
                Notes = record.Notes,
                TotalDebit = record.TotalCost,
                TotalCredit = record.TotalCost,
                Lines =
                [
                    new DailyJournalLineRecord
                    {
                        AccountCode = record.StoreAccountCode,
                        AccountName = record.StoreAccountName,
                        Debit = record.TotalCost,
                        Credit = 0,
                        Statement = "طرف المخزن"
                    },
                    new DailyJournalLineRecord
                    {
                        AccountCode = "301",
                        AccountName = "رأس المال",
                        Debit = 0,
                        Credit = record.TotalCost,
                        Statement = "طرف رأس المال"
                    }
                ]
            };

            VoucherPrintService.Print(journalRecord, mode);
        }

        private void ExportExcelButton_Click(object sender, RoutedEventArgs e)
        {
            // Exports the filtered rows the grid shows. It falls back to the full _records list
            // when the item source is null or not a sequence of these records.
            var records = (RecordsDataGrid.ItemsSource as IEnumerable<BeginningInventoryRecord>)?.ToList()
                          ?? _records;

            // The 13 headers match the 13 values built for each row, so a new column needs an
            // entry in both arrays at the same position. Quantity and cost use the N2 format,
            // which gives two decimals.
            ExcelExportService.Export(
                new[]
                {
                    "تاريخ الإضافة",
                    "تاريخ الحركة",
                    "الوقت",
                    "كود القيد",
                    "كود السند",
                    "المخزن",
                    "مركز التكلفة",
                    "إجمالي الكميات",
                    "إجمالي التكلفة",
                    "عدد الأصناف",
                    "المستخدم",
                    "الملاحظات",
                    "تفاصيل"
                },
                records.Select(r => new[]
                {
                    r.AddedDate,
                    r.MovementDate.ToString("yyyy-MM-dd"),
                    r.AddedTime,
                    r.EntryCode,
                    r.VoucherCode,
                    r.StoreAccountName,
                    r.CostCenterName,
                    r.TotalQuantity.ToString("N2"),
                    r.TotalCost.ToString("N2"),
                    r.ItemsCount.ToString(),
                    r.AddedBy,
                    string.IsNullOrWhiteSpace(r.Notes) ? "-" : r.Notes,
                    BuildDetailsForExport(r)
                }),
                "أصناف بداية فترة",
                "beginning-inventory");
        }

        /// <summary>
        /// A null Lines list counts as empty, which puts "-" in the items part. Otherwise each line
        /// becomes name, unit, quantity and cost, and the lines are joined with " || ".
        /// </summary>
        private static string BuildDetailsForExport(BeginningInventoryRecord record)
        {
            var lineSummaries = (record.Lines ?? new List<BeginningInventoryLineRecord>())
                .Select(line => $"{line.DisplayArabicName} | {line.UnitName} | ك={line.Quantity:N2} | ت={line.Cost:N2}")
                .ToList();

            string linesText = lineSummaries.Count == 0
                ? "-"
                : string.Join(" || ", lineSummaries);

            return $"الملاحظات: {record.Notes} | عدد الأصناف: {record.ItemsCount} | إجمالي الكميات: {record.TotalQuantity:N2} | إجمالي التكلفة: {record.TotalCost:N2} | الأصناف: {linesText}";
        }
    }
}

/*
 * Shows damaged-item vouchers in a WPF grid, newest movement first, and lets the user filter them
 * by date range, store, offset account and user. LoadData fills the in-memory record list, the
 * daily journal list and the three filter combo boxes, and shows every record unfiltered. Row
 * buttons find their record through the clicked element's Tag. They then open the linked journal,
 * the item lines, a summary, the notes or a print. Filtering and Excel export work only on the
 * cached lists, so they show data as of the last LoadData call.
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
    public partial class DamagedItemsTableWindow : Window
    {
        /// <summary>
        /// Daily journals are read from the local store under this file name, and
        /// JournalButton_Click searches them by entry code.
        /// </summary>
        private const string DailyFileName = "daily-journals.json";
        private readonly DamagedItemsService _service = new();
        private readonly LocalDataStoreService _storeService = new();
        /// <summary>
        /// Sorted cache that ResolveRecord and the export look records up in by Id; it changes only
        /// when LoadData runs.
        /// </summary>
        private List<DamagedItemsRecord> _records = [];
        private List<DailyJournalRecord> _dailyRecords = [];

        public DamagedItemsTableWindow()
        {
            InitializeComponent();
            // Defaults to today only if the XAML left the picker empty. The first grid still shows
            // all records, because the dates take effect only when the filter is applied.
            if (FromDatePicker.SelectedDate is null) FromDatePicker.SelectedDate = DateTime.Today;
            if (ToDatePicker.SelectedDate is null) ToDatePicker.SelectedDate = DateTime.Today;
            // Loading waits for Loaded, so the combo boxes and grid already exist when their
            // sources are set.
            Loaded += DamagedItemsTableWindow_Loaded;
        }

        private void DamagedItemsTableWindow_Loaded(object sender, RoutedEventArgs e) => LoadData();

        private void LoadData()
        {
            // Latest movement date first; records on the same movement date are ordered by
            // AddedTime, descending.
            _records = _service.LoadRecords().OrderByDescending(record => record.MovementDate).ThenByDescending(record => record.AddedTime).ToList();
            _dailyRecords = _storeService.LoadList<DailyJournalRecord>(DailyFileName);
            // Distinct, non-blank, sorted names. Picking one of them gives an exact-match filter
            // in ApplyFilterButton_Click.
            StoreComboBox.ItemsSource = _records.Select(x => x.StoreAccountName).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct().OrderBy(x => x).ToList();
            AccountComboBox.ItemsSource = _records.Select(x => x.OffsetAccountName).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct().OrderBy(x => x).ToList();
            UserComboBox.ItemsSource = _records.Select(x => x.AddedBy).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct().OrderBy(x => x).ToList();
            RecordsDataGrid.ItemsSource = _records.Select(ToViewModel).ToList();
        }

        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            // Resets the filters to their first-open state and reloads from the services, so the
            // grid again lists every record, not just today's.
            FromDatePicker.SelectedDate = DateTime.Today;
            ToDatePicker.SelectedDate = DateTime.Today;
            StoreComboBox.SelectedItem = null;
            // Clearing Text as well as SelectedItem matters, because the filter falls back to
            // typed text when nothing is selected.
            StoreComboBox.Text = string.Empty;
            AccountComboBox.SelectedItem = null;
            AccountComboBox.Text = string.Empty;
            UserComboBox.SelectedItem = null;
            UserComboBox.Text = string.Empty;
            LoadData();
        }

        private void ApplyFilterButton_Click(object sender, RoutedEventArgs e)
        {
            // Each active condition adds another lazy Where over the cache. The date bounds are
            // inclusive and compare dates only, so a movement late in the evening on the To day is
            // still kept.
            IEnumerable<DamagedItemsRecord> filtered = _records;
            if (FromDatePicker.SelectedDate.HasValue) filtered = filtered.Where(record => record.MovementDate.Date >= FromDatePicker.SelectedDate.Value.Date);
            if (ToDatePicker.SelectedDate.HasValue) filtered = filtered.Where(record => record.MovementDate.Date <= ToDatePicker.SelectedDate.Value.Date);
            // A selected item must match exactly. Otherwise trimmed typed text matches as a
            // case-insensitive substring, so typing " main " keeps a store named "Main Store".
            if (StoreComboBox.SelectedItem is string storeName) filtered = filtered.Where(record => record.StoreAccountName == storeName);
            else if (!string.IsNullOrWhiteSpace(StoreComboBox.Text)) { var text = StoreComboBox.Text.Trim(); filtered = filtered.Where(record => record.StoreAccountName.Contains(text, StringComparison.OrdinalIgnoreCase)); }
            if (AccountComboBox.SelectedItem is string accountName) filtered = filtered.Where(record => record.OffsetAccountName == accountName);
            else if (!string.IsNullOrWhiteSpace(AccountComboBox.Text)) { var text = AccountComboBox.Text.Trim(); filtered = filtered.Where(record => record.OffsetAccountName.Contains(text, StringComparison.OrdinalIgnoreCase)); }
            if (UserComboBox.SelectedItem is string userName) filtered = filtered.Where(record => record.AddedBy == userName);
            else if (!string.IsNullOrWhiteSpace(UserComboBox.Text)) { var text = UserComboBox.Text.Trim(); filtered = filtered.Where(record => record.AddedBy.Contains(text, StringComparison.OrdinalIgnoreCase)); }
            // ToList fixes the result, so the export can read the grid's current rows back as view
            // models.
            RecordsDataGrid.ItemsSource = filtered.Select(ToViewModel).ToList();
        }

        private void JournalButton_Click(object sender, RoutedEventArgs e)
        {
            // A null result means the Tag was missing or no cached record has that Id, and the
            // click does nothing.
            var record = ResolveRecord(sender); if (record is null) return;
            // Takes the first daily journal with the same entry code whose VoucherType equals the
            // fixed literal; when several match, the earlier one in the loaded list wins.
            var journal = _dailyRecords.FirstOrDefault(item => item.EntryCode == record.EntryCode && item.VoucherType == "تالف");
            if (journal is null) { MessageBox.Show("لم يتم العثور على القيد المرتبط بهذا المستند.", "جدول التوالف", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            var window = new JournalEntryDetailsWindow(journal) { Owner = this }; window.ShowDialog();
        }

        private void ItemsButton_Click(object sender, RoutedEventArgs e)
        {
            var record = ResolveRecord(sender); if (record is null) return;
            // Binding paths come from nameof, so renaming a DamagedItemDetailRow property keeps
            // these columns in step.
            var columns = new[]
            {
                new InventoryQuantityDetailColumn { Header = "الاسم", BindingPath = nameof(DamagedItemDetailRow.ArabicName), Width = 220 },
                new InventoryQuantityDetailColumn { Header = "وحدة القياس", BindingPath = nameof(DamagedItemDetailRow.UnitName), Width = 150 },
                new InventoryQuantityDetailColumn { Header = "الكمية التالفة", BindingPath = nameof(DamagedItemDetailRow.DamagedQuantity), Width = 130 },
                new InventoryQuantityDetailColumn { Header = "الكمية المتاحة", BindingPath = nameof(DamagedItemDetailRow.AvailableQuantity), Width = 130 },
                new InventoryQuantityDetailColumn { Header = "الباركود", BindingPath = nameof(DamagedItemDetailRow.Barcode), Width = 180 }
            };
            // Quantities are turned into text here with AccountingNumberFormatter, and a blank
            // barcode shows as "-".
            var rows = record.Lines.Select(line => new DamagedItemDetailRow { ArabicName = line.DisplayArabicName, UnitName = line.UnitName, DamagedQuantity = AccountingNumberFormatter.Format(line.DamagedQuantityUnit), AvailableQuantity = AccountingNumberFormatter.Format(line.AvailableQuantityUnit), Barcode = string.IsNullOrWhiteSpace(line.Barcode) ? "-" : line.Barcode }).ToList();
            // The footer count is the record's stored ItemsCount, not the number of rows built
            // above.
            var window = new InventoryQuantityDetailsWindow($"أصناف التالف - {record.VoucherCode}", columns, rows, $"عدد الأصناف: {record.ItemsCount}") { Owner = this }; window.ShowDialog();
        }

        private void DetailsButton_Click(object sender, RoutedEventArgs e)
        {
            var record = ResolveRecord(sender); if (record is null) return;
            // Label and value pairs for the summary window; both totals go through the same
            // accounting formatter.
            var items = new List<(string Property, string Value)> { ("الوقت", record.AddedTime), ("المستخدم", record.AddedBy), ("عدد الأصناف", record.ItemsCount.ToString()), ("إجمالي الكميات التالفة", AccountingNumberFormatter.Format(record.TotalDamagedQuantity)), ("إجمالي تكلفة الكميات التالفة", AccountingNumberFormatter.Format(record.TotalDamagedCost)) };
            var window = new ItemDetailsWindow("تفاصيل التالف - " + record.VoucherCode, items) { Owner = this }; window.ShowDialog();
        }

        private void NotesButton_Click(object sender, RoutedEventArgs e)
        {
            var record = ResolveRecord(sender); if (record is null) return;
            var window = new TextPreviewWindow("ملاحظات التالف", record.Notes) { Owner = this }; window.ShowDialog();
        }

        private void PrintA4Button_Click(object sender, RoutedEventArgs e) => PrintRecord(sender, "A4");
        private void Print80Button_Click(object sender, RoutedEventArgs e) => PrintRecord(sender, "80mm");
        /// <summary>
        /// The mode string is passed to VoucherPrintService unchanged. Nothing prints when the
        /// record can't be resolved.
        /// </summary>
        private void PrintRecord(object sender, string mode) { var record = ResolveRecord(sender); if (record is not null) VoucherPrintService.Print(record, mode); }

        private DamagedItemsRecord? ResolveRecord(object sender)
        {
            // The clicked element's Tag must hold the record Id as a string; any other Tag type
            // resolves to null.
            if (sender is not FrameworkElement element || element.Tag is not string id) return null;
            return _records.FirstOrDefault(record => record.Id == id);
        }

        private void ExportExcelButton_Click(object sender, RoutedEventArgs e)
        {
            // Exports what the grid currently shows, filtered or not. If ItemsSource is not a
            // sequence of this view model, every cached record is exported.
            var rowsSource = RecordsDataGrid.ItemsSource as IEnumerable<DamagedItemsViewModel>;
            var rows = rowsSource?.ToList() ?? _records.Select(ToViewModel).ToList();
            ExcelExportService.Export(["تاريخ الحركة", "تاريخ الإضافة", "كود القيد", "كود السند", "المخزن", "الحساب", "الملاحظات", "تفاصيل"], rows.Select(r =>
            {
                // The view model has no notes or lines, so the full record is looked up again by
                // Id. A missing record gives "-" in both last columns.
                var record = _records.FirstOrDefault(x => x.Id == r.Id);
                // The movement date is written as yyyy-MM-dd, while AddedDate is already text and
                // goes out unchanged.
                return new[] { r.MovementDate.ToString("yyyy-MM-dd"), r.AddedDate, r.EntryCode, r.VoucherCode, r.StoreName, r.AccountName, string.IsNullOrWhiteSpace(record?.Notes) ? "-" : record.Notes, BuildDetailsForExport(record) };
            }), "التوالف", "damaged-items");
        }

        /// <summary>
        /// Packs the summary and all lines into one cell. Each line becomes "name | unit | damaged
        /// | available" with two decimals, and lines are joined by " || ", so two lines give "A | …
        /// || B | …". Null Lines or no lines give "-".
        /// </summary>
        private static string BuildDetailsForExport(DamagedItemsRecord? record) { if (record is null) return "-"; var lines = (record.Lines ?? []).Select(line => $"{line.DisplayArabicName} | {line.UnitName} | تالف={line.DamagedQuantityUnit:N2} | متاح={line.AvailableQuantityUnit:N2}").ToList(); var linesText = lines.Count == 0 ? "-" : string.Join(" || ", lines); return $"الملاحظات: {record.Notes} | الوقت: {record.AddedTime} | المستخدم: {record.AddedBy} | عدد الأصناف: {record.ItemsCount} | إجمالي الكميات التالفة: {record.TotalDamagedQuantity:N2} | إجمالي التكلفة: {record.TotalDamagedCost:N2} | الأصناف: {linesText}"; }

        /// <summary>
        /// Copies only the fields the grid shows, plus Id for the row buttons and the export
        /// lookup.
        /// </summary>
        private static DamagedItemsViewModel ToViewModel(DamagedItemsRecord record) => new()
        {
            Id = record.Id,
            MovementDate = record.MovementDate,
            AddedDate = record.AddedDate,
            EntryCode = record.EntryCode,
            VoucherCode = record.VoucherCode,
            StoreName = record.StoreAccountName,
            AccountName = record.OffsetAccountName
        };

        /// <summary>
        /// Grid row shape; StoreName and AccountName hold the record's store and offset account
        /// names.
        /// </summary>
        private sealed class DamagedItemsViewModel
        {
            public string Id { get; set; } = string.Empty;
            public DateTime MovementDate { get; set; }
            public string AddedDate { get; set; } = string.Empty;
            public string EntryCode { get; set; } = string.Empty;
            public string VoucherCode { get; set; } = string.Empty;
            public string StoreName { get; set; } = string.Empty;
            public string AccountName { get; set; } = string.Empty;
        }

        /// <summary>
        /// Row shape for the item details window. Every value is already formatted text, so the
        /// columns bind without converters.
        /// </summary>
        private sealed class DamagedItemDetailRow
        {
            public string ArabicName { get; set; } = string.Empty;
            public string UnitName { get; set; } = string.Empty;
            public string DamagedQuantity { get; set; } = string.Empty;
            public string AvailableQuantity { get; set; } = string.Empty;
            public string Barcode { get; set; } = string.Empty;
        }
    }
}

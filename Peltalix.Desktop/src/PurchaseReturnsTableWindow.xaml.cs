/*
 * Shows stored purchase return records in a grid that the user can filter, and offers per-row
 * actions to view returned items, open the linked journal entry, print the voucher, and export to
 * Excel. RefreshData reloads every record into the shared _records list, repopulates the supplier
 * and store lists, and then calls ApplyFilters. ApplyFilters is the only place that sets the
 * grid's rows, wrapping each matching record in a PurchaseReturnTableRow. The row buttons find
 * their record through the clicked element's DataContext, so they only act on rows built by
 * ApplyFilters. Export reuses whatever rows the grid currently shows.
 */
using System.Windows;
using System.Windows.Controls;
using Peltalix.Desktop.Models;
using Peltalix.Desktop.Services;
namespace Peltalix.Desktop
{
    public partial class PurchaseReturnsTableWindow : Window
    {
        private readonly PurchaseReturnService _service = new();
        private readonly PurchaseInvoiceService _purchaseInvoiceService = new();
        private readonly LocalDataStoreService _storeService = new();
        /// <summary>
        /// Unfiltered cache of all loaded records, sorted newest first; filters read from it
        /// without going back to the service.
        /// </summary>
        private readonly List<PurchaseReturnRecord> _records = [];
        public PurchaseReturnsTableWindow()
        {
            InitializeComponent();
            if (!FromDatePicker.SelectedDate.HasValue) FromDatePicker.SelectedDate = DateTime.Today;
            if (!ToDatePicker.SelectedDate.HasValue) ToDatePicker.SelectedDate = DateTime.Today;
            // Data loading is deferred to Loaded so the named controls exist and the date range is
            // set before the first filter pass.
            Loaded += PurchaseReturnsTableWindow_Loaded;
        }
        private void PurchaseReturnsTableWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Dates are reset to today on every load, so the first view only shows returns whose
            // movement date is today.
            FromDatePicker.SelectedDate = DateTime.Today;
            ToDatePicker.SelectedDate = DateTime.Today;
            RefreshData();
        }
        private void RefreshData()
        {
            _records.Clear();
            // Newest movement date first, with ties broken by the later added time.
            _records.AddRange(_service.LoadRecords().OrderByDescending(x => x.MovementDate).ThenByDescending(x => x.AddedTime));
            // The combo box sources are replaced on each refresh, which can clear any current
            // selection.
            SupplierComboBox.ItemsSource = _purchaseInvoiceService.LoadSuppliers();
            StoreComboBox.ItemsSource = _purchaseInvoiceService.LoadStoreAccounts();
            ApplyFilters();
        }
        private void ApplyFilters()
        {
            IEnumerable<PurchaseReturnRecord> query = _records;
            // Both date bounds compare calendar dates only and are inclusive: with From and To
            // both set to today, a return dated today at 23:59 is kept and one dated yesterday is
            // dropped.
            if (FromDatePicker.SelectedDate is DateTime from) query = query.Where(x => x.MovementDate.Date >= from.Date);
            if (ToDatePicker.SelectedDate is DateTime to) query = query.Where(x => x.MovementDate.Date <= to.Date);
            // Text filters are trimmed, skipped when blank, and match any case-insensitive
            // substring.
            string entryCode = EntryCodeTextBox.Text.Trim(); if (!string.IsNullOrWhiteSpace(entryCode)) query = query.Where(x => x.EntryCode.Contains(entryCode, StringComparison.OrdinalIgnoreCase));
            string voucherCode = VoucherCodeTextBox.Text.Trim(); if (!string.IsNullOrWhiteSpace(voucherCode)) query = query.Where(x => x.VoucherCode.Contains(voucherCode, StringComparison.OrdinalIgnoreCase));
            string originalVoucherCode = OriginalVoucherCodeTextBox.Text.Trim(); if (!string.IsNullOrWhiteSpace(originalVoucherCode)) query = query.Where(x => x.OriginalVoucherCode.Contains(originalVoucherCode, StringComparison.OrdinalIgnoreCase));
            if (SupplierComboBox.SelectedItem is SupplierRecord supplier) query = query.Where(x => x.SupplierId == supplier.Id);
            // A store matches by account id or by account code, so records that carry only one of
            // the two still match.
            if (StoreComboBox.SelectedItem is AccountingAccount store) query = query.Where(x => x.StoreAccountId == store.Id || x.StoreAccountCode == store.AccountCode);
            // With no item selected, or an item with no content, the status falls back to "الكل",
            // and that value applies no payment filter.
            string paymentStatus = (PaymentStatusComboBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "الكل";
            if (!string.Equals(paymentStatus, "الكل", StringComparison.OrdinalIgnoreCase)) query = query.Where(x => string.Equals(x.ReturnPaymentStatus, paymentStatus, StringComparison.OrdinalIgnoreCase));
            // ToList gives the grid a fixed list, so later edits to _records don't show until
            // ApplyFilters runs again.
            ReturnsDataGrid.ItemsSource = query.Select(x => new PurchaseReturnTableRow(x)).ToList();
        }
        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            // Clears every filter and puts the date range back to today before reloading from
            // storage.
            EntryCodeTextBox.Clear(); VoucherCodeTextBox.Clear(); OriginalVoucherCodeTextBox.Clear(); SupplierComboBox.SelectedItem = null; StoreComboBox.SelectedItem = null; PaymentStatusComboBox.SelectedIndex = 0;
            FromDatePicker.SelectedDate = DateTime.Today; ToDatePicker.SelectedDate = DateTime.Today; RefreshData();
        }
        private void FilterButton_Click(object sender, RoutedEventArgs e) => ApplyFilters();
        private void ItemsButton_Click(object sender, RoutedEventArgs e)
        {
            // The button's DataContext is the grid row it sits in; any other sender is ignored.
            if ((sender as FrameworkElement)?.DataContext is not PurchaseReturnTableRow row) return;
            List<InventoryQuantityDetailColumn> columns = new()
            {
                new() { Header = "الاسم", BindingPath = "ArabicName", Width = 220 },
                new() { Header = "الباركود", BindingPath = "Barcode", Width = 140 },
                new() { Header = "الوحدة", BindingPath = "UnitName", Width = 120 },
                new() { Header = "الكمية المرتجعة", BindingPath = "ReturnedQuantity", Width = 130 },
                new() { Header = "التكلفة", BindingPath = "Cost", Width = 110 },
                new() { Header = "إجمالي التكلفة", BindingPath = "ReturnLineTotal", Width = 140 }
            };
            // Numbers are turned into text here with two decimals, so the details window shows
            // them as fixed strings.
            List<PurchaseReturnItemDetailRow> rows = row.Record.Lines.Select(line => new PurchaseReturnItemDetailRow
            {
                ArabicName = line.DisplayArabicName,
                Barcode = line.Barcode,
                UnitName = line.UnitName,
                ReturnedQuantity = line.ReturnedQuantity.ToString("N2"),
                Cost = line.Cost.ToString("N2"),
                ReturnLineTotal = line.ReturnLineTotal.ToString("N2")
            }).ToList();
            new InventoryQuantityDetailsWindow("أصناف مرتجع المشتريات - " + row.VoucherCode, columns, rows, $"عدد الأصناف: {row.Record.Lines.Count}") { Owner = this }.ShowDialog();
        }
        private void JournalButton_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is not PurchaseReturnTableRow row) return;
            // The journal file is read again on each click, and the first entry matching both the
            // entry code and the voucher code, ignoring case, is used.
            var journal = _storeService.LoadList<DailyJournalRecord>("daily-journals.json").FirstOrDefault(x => string.Equals(x.EntryCode, row.EntryCode, StringComparison.OrdinalIgnoreCase) && string.Equals(x.VoucherCode, row.VoucherCode, StringComparison.OrdinalIgnoreCase));
            if (journal is null) { MessageBox.Show("لا يوجد قيد مرتبط بهذا المرتجع حتى الآن.", Title, MessageBoxButton.OK, MessageBoxImage.Information); return; }
            new JournalEntryDetailsWindow(journal) { Owner = this }.ShowDialog();
        }

        private void PrintA4Button_Click(object sender, RoutedEventArgs e) => PrintPreview(sender, "A4");
        private void Print80Button_Click(object sender, RoutedEventArgs e) => PrintPreview(sender, "8 سم");
        private void PrintPreview(object sender, string mode)
        {
            if ((sender as FrameworkElement)?.DataContext is not PurchaseReturnTableRow row) return;

            // Only the "8 سم" label is changed, to "80mm"; any other mode, such as "A4", is passed
            // through unchanged.
            VoucherPrintService.Print(row.Record, mode == "8 سم" ? "80mm" : mode);
        }

        private void ExportExcelButton_Click(object sender, RoutedEventArgs e)
        {
            // The grid's ItemsSource is the list set by ApplyFilters, so the export holds just the
            // filtered rows; it falls back to all cached records only when no such list is
            // present.
            List<PurchaseReturnTableRow> rows = ReturnsDataGrid.ItemsSource as IEnumerable<PurchaseReturnTableRow> is { } visibleRows
                ? visibleRows.ToList()
                : _records.Select(x => new PurchaseReturnTableRow(x)).ToList();

            ExcelExportService.Export(
                ["تاريخ الإضافة", "تاريخ الحركة", "كود القيد", "كود السند", "كود فاتورة المشتريات", "حالة الدفع", "المخزن", "الخزينة", "المورد", "المستخدم", "الملاحظات", "تفاصيل"],
                rows.Select(r => new[] {
                    r.AddedDate, r.MovementDateText, r.EntryCode, r.VoucherCode, r.OriginalVoucherCode, r.ReturnPaymentStatus,
                    r.StoreAccountName, r.CashAccountName, r.SupplierName, r.AddedBy, string.IsNullOrWhiteSpace(r.Record.Notes) ? "-" : r.Record.Notes,
                    BuildDetailsForExport(r)
                }),
                "مرتجعات المشتريات",
                "purchase-returns");
        }

        private static string BuildDetailsForExport(PurchaseReturnTableRow row)
        {
            // A null line list counts as empty, giving an item count of 0 and the "-" placeholder.
            var lines = (row.Record.Lines ?? []).Select(line =>
                $"{line.DisplayArabicName} | {line.UnitName} | باركود={line.Barcode} | ك مرتجعة={line.ReturnedQuantity:N2} | تكلفة={line.Cost:N2} | إجمالي={line.ReturnLineTotal:N2}")
                .ToList();

            // For example, two lines produce "first || second" and a count of 2 in the summary
            // below.
            string itemDetails = lines.Count == 0 ? "-" : string.Join(" || ", lines);
            return $"نوع الدفع: {row.ReturnPaymentStatus} | عدد الأصناف: {lines.Count} | إجمالي المرتجع: {row.Record.TotalReturnAmount:N2} | ملاحظات: {row.Record.Notes} | الأصناف: {itemDetails}";
        }
    }
    /// <summary>
    /// Read-only grid wrapper that keeps the source record for the row buttons and exposes display
    /// strings for binding.
    /// </summary>
    public sealed class PurchaseReturnTableRow
    {
        public PurchaseReturnTableRow(PurchaseReturnRecord record) => Record = record;
        public PurchaseReturnRecord Record { get; }
        public string AddedDate => Record.AddedDate;
        /// <summary>
        /// Movement date is shown as year-month-day, with no time part.
        /// </summary>
        public string MovementDateText => Record.MovementDate.ToString("yyyy-MM-dd");
        public string EntryCode => Record.EntryCode;
        public string VoucherCode => Record.VoucherCode;
        public string OriginalVoucherCode => Record.OriginalVoucherCode;
        public string ReturnPaymentStatus => Record.ReturnPaymentStatus;
        public string StoreAccountName => Record.StoreAccountName;
        /// <summary>
        /// A blank cash account shows as "-".
        /// </summary>
        public string CashAccountName => string.IsNullOrWhiteSpace(Record.CashAccountName) ? "-" : Record.CashAccountName;
        public string SupplierName => Record.SupplierName;
        public string AddedBy => Record.AddedBy;
    }
    /// <summary>
    /// Text-only row for the item details window; each property name matches a BindingPath in the
    /// column list built in ItemsButton_Click.
    /// </summary>
    public sealed class PurchaseReturnItemDetailRow
    {
        public string ArabicName { get; set; } = string.Empty;
        public string Barcode { get; set; } = string.Empty;
        public string UnitName { get; set; } = string.Empty;
        public string ReturnedQuantity { get; set; } = string.Empty;
        public string Cost { get; set; } = string.Empty;
        public string ReturnLineTotal { get; set; } = string.Empty;
    }
}

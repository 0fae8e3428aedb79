/*
 * Shows purchase invoices in a WPF grid, filters them, and runs actions on each row. RefreshData
 * reloads every record from PurchaseInvoiceService, newest first, fills the filter combo boxes and
 * then calls ApplyFilters. ApplyFilters rebuilds the grid only from the cached _records list. Each
 * row handler reads the PurchaseInvoiceTableRow from the clicked element's DataContext and then
 * opens a dialog, prints, edits, returns or cancels. Handlers that can change data call
 * RefreshData afterwards so the cache and grid are reloaded. Journal view and printing find the
 * journal entry whose entry code and voucher code both match the row.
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
    public partial class PurchaseInvoicesTableWindow : Window
    {
        private readonly PurchaseInvoiceService _service = new PurchaseInvoiceService();
        private readonly InvoiceAuditService _auditService = new InvoiceAuditService();
        private readonly PurchaseReturnService _returnService = new PurchaseReturnService();
        private readonly LocalDataStoreService _storeService = new LocalDataStoreService();
        private readonly CostCentersService _costCentersService = new CostCentersService();
        /// <summary>
        /// Unfiltered cache of every loaded invoice. RefreshData clears and refills this same list,
        /// and ApplyFilters only reads it, so filtering never calls the services again.
        /// </summary>
        private readonly List<PurchaseInvoiceRecord> _records = new List<PurchaseInvoiceRecord>();
        /// <summary>
        /// Replaced with a new list on each refresh, then passed to GetAll to build the cost center
        /// combo source.
        /// </summary>
        private List<CostCenterRecord> _costCenters = new List<CostCenterRecord>();

        public PurchaseInvoicesTableWindow()
        {
            InitializeComponent();

            // Fills empty pickers with today. The Loaded handler sets both to today again in any
            // case.
            if (!FromDatePicker.SelectedDate.HasValue) FromDatePicker.SelectedDate = DateTime.Today;
            if (!ToDatePicker.SelectedDate.HasValue) ToDatePicker.SelectedDate = DateTime.Today;

            // Loading is deferred to the Loaded event rather than done in the constructor.
            Loaded += PurchaseInvoicesTableWindow_Loaded;
        }

        private void PurchaseInvoicesTableWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Forces the range to today on every Loaded, so the first view shows only today's
            // invoices whatever the markup set.
            FromDatePicker.SelectedDate = DateTime.Today;
            ToDatePicker.SelectedDate = DateTime.Today;
            RefreshData();
        }

        private void RefreshData()
        {
            _records.Clear();
            // Sorts by movement date descending, breaking ties by added time descending.
            // ApplyFilters keeps this order because Where preserves sequence.
            _records.AddRange(_service.LoadRecords().OrderByDescending(x => x.MovementDate).ThenByDescending(x => x.AddedTime));
            _costCenters = _costCentersService.Load();

            SupplierComboBox.ItemsSource = _service.LoadSuppliers();
            StoreComboBox.ItemsSource = _service.LoadStoreAccounts();
            CostCenterComboBox.ItemsSource = _costCentersService.GetAll(_costCenters);
            // Builds the user list from the loaded records, dropping blank names, removing
            // duplicates and sorting. Distinct uses the default string comparer, so "a" and "A"
            // both appear, even though the user filter matches case-insensitively.
            UserComboBox.ItemsSource = _records.Select(x => x.AddedBy).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct().OrderBy(x => x).ToList();

            ApplyFilters();
        }

        private void ApplyFilters()
        {
            // Filters are composed lazily: each active condition narrows q, and nothing runs until
            // the ToList in the last step.
            IEnumerable<PurchaseInvoiceRecord> q = _records;

            if (FromDatePicker.SelectedDate.HasValue)
            {
                // Compares date parts only, so the range includes both end days whatever their
                // time of day. An invoice at 23:59 on the To date still passes. A From date later
                // than To yields an empty grid.
                var from = FromDatePicker.SelectedDate.Value.Date;
                q = q.Where(x => x.MovementDate.Date >= from);
            }

            if (ToDatePicker.SelectedDate.HasValue)
            {
                var to = ToDatePicker.SelectedDate.Value.Date;
                q = q.Where(x => x.MovementDate.Date <= to);
            }

            // An empty or whitespace box applies no filter. Otherwise the code matches as a
            // case-insensitive substring, so "12" matches "V-0012".
            var voucherCode = VoucherCodeTextBox.Text.Trim();
            if (!string.IsNullOrWhiteSpace(voucherCode))
                q = q.Where(x => x.VoucherCode.Contains(voucherCode, StringComparison.OrdinalIgnoreCase));

            var entryCode = EntryCodeTextBox.Text.Trim();
            if (!string.IsNullOrWhiteSpace(entryCode))
                q = q.Where(x => x.EntryCode.Contains(entryCode, StringComparison.OrdinalIgnoreCase));

            if (SupplierComboBox.SelectedItem is SupplierRecord supplier)
                q = q.Where(x => x.SupplierId == supplier.Id);

            // A store matches by account id or by account code, so either one agreeing is enough.
            if (StoreComboBox.SelectedItem is AccountingAccount store)
                q = q.Where(x => x.StoreAccountId == store.Id || x.StoreAccountCode == store.AccountCode);

            // A selected cost center filters by Id. Without a selection, typed text matches the
            // record's name or code as a case-insensitive substring, and records with a blank name
            // or code fail that side of the test.
            if (CostCenterComboBox.SelectedItem is CostCenterRecord costCenter)
                q = q.Where(x => x.CostCenterId == costCenter.Id);
            else if (!string.IsNullOrWhiteSpace(CostCenterComboBox.Text))
            {
                var costCenterText = CostCenterComboBox.Text.Trim();
                q = q.Where(x =>
                    (!string.IsNullOrWhiteSpace(x.CostCenterName) && x.CostCenterName.Contains(costCenterText, StringComparison.OrdinalIgnoreCase)) ||
                    (!string.IsNullOrWhiteSpace(x.CostCenterCode) && x.CostCenterCode.Contains(costCenterText, StringComparison.OrdinalIgnoreCase)));
            }

            // Unlike the code boxes, the user filter needs an exact case-insensitive match with
            // the combo text, not a substring.
            var user = UserComboBox.Text.Trim();
            if (!string.IsNullOrWhiteSpace(user))
                q = q.Where(x => string.Equals(x.AddedBy, user, StringComparison.OrdinalIgnoreCase));

            // Each row asks the return service, at filter time, whether the invoice is fully
            // returned.
            InvoicesDataGrid.ItemsSource = q.Select(x => new PurchaseInvoiceTableRow(x, _returnService.IsFullyReturned(x))).ToList();
        }

        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            // Clears both SelectedItem and Text on the combo boxes, because editable combos keep
            // typed text after the selection is cleared.
            VoucherCodeTextBox.Clear();
            EntryCodeTextBox.Clear();
            SupplierComboBox.SelectedItem = null;
            StoreComboBox.SelectedItem = null;
            CostCenterComboBox.SelectedItem = null;
            CostCenterComboBox.Text = string.Empty;
            UserComboBox.SelectedItem = null;
            UserComboBox.Text = string.Empty;
            FromDatePicker.SelectedDate = DateTime.Today;
            ToDatePicker.SelectedDate = DateTime.Today;
            // Unlike the Filter button, this reloads from the services after resetting every
            // filter and both dates to today.
            RefreshData();
        }

        /// <summary>
        /// Re-filters the cached records without reloading them.
        /// </summary>
        private void FilterButton_Click(object sender, RoutedEventArgs e) => ApplyFilters();

        private void ItemsButton_Click(object sender, RoutedEventArgs e)
        {
            // The button must sit inside a grid row whose DataContext is a
            // PurchaseInvoiceTableRow. Any other sender exits silently.
            if ((sender as FrameworkElement)?.DataContext is not PurchaseInvoiceTableRow row) return;

            // Each BindingPath must match a property name on PurchaseInvoiceItemDetailRow, or that
            // column shows nothing.
            var columns = new List<InventoryQuantityDetailColumn>
            {
                new InventoryQuantityDetailColumn { Header = "الاسم", BindingPath = "ArabicName", Width = 220 },
                new InventoryQuantityDetailColumn { Header = "الكمية", BindingPath = "Quantity", Width = 110 },
                new InventoryQuantityDetailColumn { Header = "التكلفة", BindingPath = "Cost", Width = 110 },
                new InventoryQuantityDetailColumn { Header = "إجمالي التكلفة", BindingPath = "Gross", Width = 140 }
            };

            // Values are formatted to two-decimal N2 strings here, so the detail window only
            // displays text.
            var rows = row.Record.Lines.Select(line => new PurchaseInvoiceItemDetailRow
            {
                ArabicName = line.DisplayArabicName,
                Quantity = line.Quantity.ToString("N2"),
                Cost = line.Cost.ToString("N2"),
                Gross = line.Gross.ToString("N2")
            }).ToList();

            new InventoryQuantityDetailsWindow(
                $"أصناف فاتورة المشتريات - {row.VoucherCode}",
                columns,
                rows,
                $"عدد الأصناف: {row.Record.Lines.Count}") { Owner = this }.ShowDialog();
        }

        private void ReturnButton_Click(object sender, RoutedEventArgs e)
        {
            // Fully returned rows are ignored, so a return cannot be started twice from the grid.
            if ((sender as FrameworkElement)?.DataContext is not PurchaseInvoiceTableRow row || row.IsFullyReturned) return;

            try
            {
                var window = new PurchaseReturnWindow(row.Record) { Owner = this };
                // Reloads only when the return dialog reports true. Any exception from building or
                // showing the dialog is shown with its full text.
                if (window.ShowDialog() == true) RefreshData();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"تعذر فتح شاشة مرتجع المشتريات.\n{ex}", Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void JournalButton_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is not PurchaseInvoiceTableRow row) return;

            // Reads the journal file on every click. The first entry whose entry code and voucher
            // code both match, ignoring case, is used.
            var journals = _storeService.LoadList<DailyJournalRecord>("daily-journals.json");
            var entry = journals.FirstOrDefault(x => string.Equals(x.EntryCode, row.EntryCode, StringComparison.OrdinalIgnoreCase) && string.Equals(x.VoucherCode, row.VoucherCode, StringComparison.OrdinalIgnoreCase));

            if (entry == null)
            {
                MessageBox.Show("لا يوجد قيد مرتبط بهذه الفاتورة حتى الآن.", Title, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            new JournalEntryDetailsWindow(entry) { Owner = this }.ShowDialog();
        }

        private void DetailsButton_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is not PurchaseInvoiceTableRow row) return;

            var items = new List<(string Label, string Value)>
            {
                ("تاريخ الإضافة", row.AddedDate), ("تاريخ الحركة", row.MovementDateText), ("كود القيد", row.EntryCode), ("كود السند", row.VoucherCode),
                ("الوقت", row.Time), ("المستخدم", row.AddedBy), ("المورد", row.SupplierName), ("المخزن", row.StoreAccountName),
                ("الخزينة", row.CashAccountName), ("مركز التكلفة", row.CostCenterDisplay), ("حالة الدفع", row.PaymentStatus), ("تاريخ الاستحقاق", row.DueDateText),
                ("رقم المرجع", string.IsNullOrWhiteSpace(row.Record.ReferenceNumber) ? "-" : row.Record.ReferenceNumber), ("عدد الأصناف", row.Record.Lines.Count.ToString()),
                ("إجمالي التكلفة", row.Record.TotalCost.ToString("N2")), ("إجمالي الضريبة", row.Record.TotalTax.ToString("N2")), ("إجمالي الخصم", row.Record.TotalDiscount.ToString("N2")),
                ("صافي الفاتورة", row.Record.NetInvoice.ToString("N2")), ("المدفوع", row.Record.PaidAmount.ToString("N2")), ("المتبقي", row.Record.RemainingAmount.ToString("N2")),
                ("الملاحظات", string.IsNullOrWhiteSpace(row.Record.Notes) ? "-" : row.Record.Notes)
            };

            new ItemDetailsWindow($"تفاصيل فاتورة المشتريات - {row.VoucherCode}", items) { Owner = this }.ShowDialog();
        }

        private void NotesButton_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is not PurchaseInvoiceTableRow row) return;
            new TextPreviewWindow("ملاحظات فاتورة المشتريات", row.Record.Notes) { Owner = this }.ShowDialog();
        }

        private void PrintA4Button_Click(object sender, RoutedEventArgs e) => PrintRecord(sender, "A4");
        private void Print80Button_Click(object sender, RoutedEventArgs e) => PrintRecord(sender, "80mm");

        /// <summary>
        /// The mode string goes straight to VoucherPrintService. The two buttons pass "A4" and
        /// "80mm".
        /// </summary>
        private void PrintRecord(object sender, string mode)
        {
            if ((sender as FrameworkElement)?.DataContext is not PurchaseInvoiceTableRow row) return;

            var journals = _storeService.LoadList<DailyJournalRecord>("daily-journals.json");
            var entry = journals.FirstOrDefault(x => string.Equals(x.EntryCode, row.EntryCode, StringComparison.OrdinalIgnoreCase) && string.Equals(x.VoucherCode, row.VoucherCode, StringComparison.OrdinalIgnoreCase));

            if (entry == null)
            {
                MessageBox.Show("لا يوجد قيد مرتبط بهذه الفاتورة حتى الآن.", Title, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            VoucherPrintService.Print(entry, mode);
        }

        private void EditInvoiceButton_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is not PurchaseInvoiceTableRow row) return;
            // Cancelled invoices cannot be opened for editing.
            if (row.Record.IsCancelled) { MessageBox.Show("لا يمكن تعديل فاتورة ملغاة.", Title, MessageBoxButton.OK, MessageBoxImage.Information); return; }

            var window = new PurchaseInvoiceWindow(row.Record) { Owner = this };
            window.ShowDialog();
            // Refreshes whatever the dialog returns, since edits may or may not have been saved.
            RefreshData();
        }

        private void CancelInvoiceButton_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is not PurchaseInvoiceTableRow row) return;
            if (row.Record.IsCancelled) { MessageBox.Show("الفاتورة ملغاة بالفعل.", Title, MessageBoxButton.OK, MessageBoxImage.Information); return; }

            // Only an explicit Yes continues. No or closing the box leaves the invoice untouched.
            var result = MessageBox.Show("سيتم إلغاء الفاتورة بقيد عكسي وحركة مخزون عكسية، ولن يتم حذفها نهائياً. هل تريد المتابعة؟", Title, MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result != MessageBoxResult.Yes) return;

            try
            {
                // The audit service performs the cancellation. If it throws, only the exception
                // message is shown as a warning and the grid is not refreshed.
                _auditService.CancelPurchaseInvoice(row.Record, "إلغاء من جدول فواتير المشتريات");
                MessageBox.Show("تم إلغاء الفاتورة وإنشاء القيد العكسي وحفظها في سجل المراجعة.", Title, MessageBoxButton.OK, MessageBoxImage.Information);
                RefreshData();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void ExportExcelButton_Click(object sender, RoutedEventArgs e)
        {
            var rows = InvoicesDataGrid.ItemsSource as IEnumerable<PurchaseInvoiceTableRow>;
            // Exports what the grid currently shows, with filters applied. If ItemsSource is not a
            // sequence of table rows, all cached records are exported instead, with the
            // fully-returned flag set to false.
            var dataSource = rows?.ToList() ?? _records.Select(x => new PurchaseInvoiceTableRow(x, false)).ToList();

            ExcelExportService.Export(
                new[] { "تاريخ الحركة", "كود القيد", "كود السند", "المورد", "المخزن", "الخزينة", "حالة الدفع", "صافي الفاتورة", "المدفوع", "المتبقي", "الملاحظات", "تفاصيل" },
                dataSource.Select(r => new[]
                {
                    r.MovementDateText,
                    r.EntryCode,
                    r.VoucherCode,
                    r.SupplierName,
                    r.StoreAccountName,
                    r.CashAccountName,
                    r.PaymentStatus,
                    r.Record.NetInvoice.ToString("N2"),
                    r.Record.PaidAmount.ToString("N2"),
                    r.Record.RemainingAmount.ToString("N2"),
                    string.IsNullOrWhiteSpace(r.Record.Notes) ? "-" : r.Record.Notes,
                    BuildDetailsForExport(r)
                }),
                "فواتير المشتريات",
                "purchase-invoices");
        }

        /// <summary>
        /// Packs every detail into one export cell. Fields are separated by " | " and item lines by
        /// " || ", and an invoice with no lines gives "-". For two lines, the items part reads "A |
        /// ك=2.00 | ت=5.00 | إجمالي=10.00 || B | …". Notes appear as stored here, without the "-"
        /// placeholder used in the Notes column.
        /// </summary>
        private static string BuildDetailsForExport(PurchaseInvoiceTableRow row)
        {
            // A null Lines collection is treated as empty when building the item text.
            var lines = (row.Record.Lines ?? new List<PurchaseInvoiceLineRecord>()).Select(line => $"{line.DisplayArabicName} | ك={line.Quantity:N2} | ت={line.Cost:N2} | إجمالي={line.Gross:N2}").ToList();
            var itemsDetails = lines.Count == 0 ? "-" : string.Join(" || ", lines);
            return $"تاريخ الإضافة: {row.AddedDate} | الوقت: {row.Time} | المستخدم: {row.AddedBy} | المورد: {row.SupplierName} | المخزن: {row.StoreAccountName} | الخزينة: {row.CashAccountName} | مركز التكلفة: {row.CostCenterDisplay} | حالة الدفع: {row.PaymentStatus} | تاريخ الاستحقاق: {row.DueDateText} | رقم المرجع: {(string.IsNullOrWhiteSpace(row.Record.ReferenceNumber) ? "-" : row.Record.ReferenceNumber)} | عدد الأصناف: {row.Record.Lines.Count} | إجمالي التكلفة: {row.Record.TotalCost:N2} | إجمالي الضريبة: {row.Record.TotalTax:N2} | إجمالي الخصم: {row.Record.TotalDiscount:N2} | الصافي: {row.Record.NetInvoice:N2} | المدفوع: {row.Record.PaidAmount:N2} | المتبقي: {row.Record.RemainingAmount:N2} | ملاحظات: {row.Record.Notes} | الأصناف: {itemsDetails}";
        }
    }
}

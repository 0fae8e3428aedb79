/*
 * Shows stored sales quotes in a grid that the user narrows by date, type, voucher code, customer,
 * store, cost center and user, and gives each row actions. RefreshData reloads every record and
 * every combo-box source from the services, then calls ApplyFilters. ApplyFilters rebuilds the
 * grid from the cached _records list without going back to storage. Row buttons find their record
 * through the button's DataContext and then open dialogs, print, edit or delete. Edit and delete
 * end with RefreshData so the grid matches storage, and export writes the rows the grid currently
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
    public partial class SalesQuotesTableWindow : Window
    {
        private readonly SalesQuoteService _service = new();
        private readonly LocalDataStoreService _storeService = new();
        private readonly CostCentersService _costCentersService = new();
        /// <summary>
        /// Cache of all loaded records, newest first. Filtering always starts from this full list,
        /// so loosening a filter needs no reload. It is readonly and refilled in place by
        /// RefreshData.
        /// </summary>
        private readonly List<SalesInvoiceRecord> _records = new();
        /// <summary>
        /// Replaced on each RefreshData and passed to GetAll to build the cost-center choices.
        /// </summary>
        private List<CostCenterRecord> _costCenters = new();

        public SalesQuotesTableWindow()
        {
            InitializeComponent();

            // Both dates fall back to today when the XAML leaves them empty, so the first view
            // covers only today's quotes.
            if (!FromDatePicker.SelectedDate.HasValue)
                FromDatePicker.SelectedDate = DateTime.Today;
            if (!ToDatePicker.SelectedDate.HasValue)
                ToDatePicker.SelectedDate = DateTime.Today;

            Loaded += SalesQuotesTableWindow_Loaded;
        }

        private void SalesQuotesTableWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // The dates are reset to today again here whatever they held, and the first data load
            // happens on Loaded rather than in the constructor.
            FromDatePicker.SelectedDate = DateTime.Today;
            ToDatePicker.SelectedDate = DateTime.Today;
            RefreshData();
        }

        private void RefreshData()
        {
            _records.Clear();
            // Ordered by movement date, then by added time, both descending: of two quotes on the
            // same day, the one added later comes first. ApplyFilters only applies Where, so this
            // order carries through to the grid.
            _records.AddRange(_service.LoadRecords().OrderByDescending(x => x.MovementDate).ThenByDescending(x => x.AddedTime));
            _costCenters = _costCentersService.Load();

            CustomerComboBox.ItemsSource = _service.LoadCustomers();
            StoreComboBox.ItemsSource = _service.LoadStoreAccounts();
            CostCenterComboBox.ItemsSource = _costCentersService.GetAll(_costCenters);
            // The user choices come from the records themselves. Blank names are dropped,
            // duplicates removed and the rest sorted, so a user with no quotes is not offered.
            UserComboBox.ItemsSource = _records.Select(x => x.AddedBy).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct().OrderBy(x => x).ToList();

            ApplyFilters();
        }

        private void ApplyFilters()
        {
            // Each filter wraps the sequence in a deferred Where, and nothing is evaluated until
            // the ToList when the grid is bound.
            IEnumerable<SalesInvoiceRecord> filtered = _records;

            // With no selected item, or an item without content, the type falls back to the
            // all-types literal, which applies no type filter.
            string invoiceType = (InvoiceTypeComboBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString() ?? "الكل";
            if (!string.Equals(invoiceType, "الكل", StringComparison.OrdinalIgnoreCase))
            {
                // A record with a blank InvoiceType is treated as the default sales-invoice label,
                // so it matches only when that label is chosen.
                filtered = filtered.Where(x => string.Equals(string.IsNullOrWhiteSpace(x.InvoiceType) ? "فاتورة مبيعات" : x.InvoiceType, invoiceType, StringComparison.OrdinalIgnoreCase));
            }

            if (FromDatePicker.SelectedDate.HasValue)
            {
                var from = FromDatePicker.SelectedDate.Value.Date;
                // Both sides are compared by .Date, so the bounds cover whole days: a record at
                // 23:59 on the 5th passes a From and To of the 5th. A From later than To leaves
                // nothing.
                filtered = filtered.Where(x => x.MovementDate.Date >= from);
            }

            if (ToDatePicker.SelectedDate.HasValue)
            {
                var to = ToDatePicker.SelectedDate.Value.Date;
                filtered = filtered.Where(x => x.MovementDate.Date <= to);
            }

            string voucherCode = VoucherCodeTextBox.Text.Trim();
            if (!string.IsNullOrWhiteSpace(voucherCode))
            {
                // Case-insensitive substring match, so typing part of a code is enough.
                filtered = filtered.Where(x => x.VoucherCode.Contains(voucherCode, StringComparison.OrdinalIgnoreCase));
            }

            if (CustomerComboBox.SelectedItem is CustomerRecord customer)
            {
                filtered = filtered.Where(x => x.CustomerId == customer.Id);
            }

            if (StoreComboBox.SelectedItem is AccountingAccount store)
            {
                // A store matches by account id or by account code, so a record whose stored id
                // differs but whose code is the same still matches.
                filtered = filtered.Where(x => x.StoreAccountId == store.Id || x.StoreAccountCode == store.AccountCode);
            }

            // A selected cost center matches by id. Otherwise, text typed into the editable box is
            // matched as a substring of the record's name or code, and blank names or codes are
            // skipped.
            if (CostCenterComboBox.SelectedItem is CostCenterRecord costCenter)
            {
                filtered = filtered.Where(x => x.CostCenterId == costCenter.Id);
            }
            else if (!string.IsNullOrWhiteSpace(CostCenterComboBox.Text))
            {
                var costCenterText = CostCenterComboBox.Text.Trim();
                filtered = filtered.Where(x =>
                    (!string.IsNullOrWhiteSpace(x.CostCenterName) && x.CostCenterName.Contains(costCenterText, StringComparison.OrdinalIgnoreCase)) ||
                    (!string.IsNullOrWhiteSpace(x.CostCenterCode) && x.CostCenterCode.Contains(costCenterText, StringComparison.OrdinalIgnoreCase)));
            }

            // The user filter reads the typed text and needs the whole name, ignoring case; a
            // partial name matches nothing.
            string user = UserComboBox.Text.Trim();
            if (!string.IsNullOrWhiteSpace(user))
            {
                filtered = filtered.Where(x => string.Equals(x.AddedBy, user, StringComparison.OrdinalIgnoreCase));
            }

            // Every row is built with 0m as its second argument. The grid gets a materialized
            // list, which the export handler reads back.
            InvoicesDataGrid.ItemsSource = filtered.Select(x => new SalesInvoiceTableRow(x, 0m)).ToList();
        }

        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            // Text is cleared along with selection because ApplyFilters reads the typed Text of
            // the user and cost-center boxes.
            InvoiceTypeComboBox.SelectedIndex = 0;
            VoucherCodeTextBox.Clear();
            CustomerComboBox.SelectedItem = null;
            StoreComboBox.SelectedItem = null;
            CostCenterComboBox.SelectedItem = null;
            CostCenterComboBox.Text = string.Empty;
            UserComboBox.SelectedItem = null;
            UserComboBox.Text = string.Empty;
            FromDatePicker.SelectedDate = DateTime.Today;
            ToDatePicker.SelectedDate = DateTime.Today;
            RefreshData();
        }

        private void FilterButton_Click(object sender, RoutedEventArgs e)
        {
            ApplyFilters();
        }

        private void ItemsButton_Click(object sender, RoutedEventArgs e)
        {
            // These buttons sit inside grid rows, whose DataContext is the row object. A click
            // from any other context is ignored.
            if ((sender as FrameworkElement)?.DataContext is not SalesInvoiceTableRow row) return;
            var columns = new List<InventoryQuantityDetailColumn>
            {
                new() { Header = "الاسم", BindingPath = "ArabicName", Width = 220 },
                new() { Header = "الوحدة", BindingPath = "UnitName", Width = 120 },
                new() { Header = "الباركود", BindingPath = "Barcode", Width = 170 },
                new() { Header = "الكمية", BindingPath = "Quantity", Width = 110 },
                new() { Header = "سعر البيع", BindingPath = "Price", Width = 120 },
                new() { Header = "إجمالي القيمة", BindingPath = "Gross", Width = 140 }
            };
            // A blank unit or barcode shows as "-". Numbers use N2 with the current culture, and
            // the price column shows the line's Cost.
            var data = row.Record.Lines.Select(line => new SalesInvoiceItemDetailRow
            {
                ArabicName = line.DisplayArabicName,
                UnitName = string.IsNullOrWhiteSpace(line.UnitName) ? "-" : line.UnitName,
                Barcode = string.IsNullOrWhiteSpace(line.Barcode) ? "-" : line.Barcode,
                Quantity = line.Quantity.ToString("N2"),
                Price = line.Cost.ToString("N2"),
                Gross = line.Gross.ToString("N2")
            }).ToList();
            // Modal and owned by this window, so it stays above it until closed.
            new InventoryQuantityDetailsWindow($"أصناف عرض السعر - {row.VoucherCode}", columns, data, $"عدد الأصناف: {row.Record.Lines.Count}") { Owner = this }.ShowDialog();
        }

        private void DetailsButton_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is not SalesInvoiceTableRow row) return;
            // The details are label/value pairs, and blank optional fields show as "-". The cost
            // center shows as "code - name" only when the name is not blank.
            var items = new List<(string, string)>
            {
                ("كود السند", row.VoucherCode),
                ("نوع الفاتورة", row.InvoiceType),
                ("العميل", string.IsNullOrWhiteSpace(row.Record.CustomerName) ? "-" : row.Record.CustomerName),
                ("المخزن", string.IsNullOrWhiteSpace(row.Record.StoreAccountName) ? "-" : row.Record.StoreAccountName),
                ("الخزينة", string.IsNullOrWhiteSpace(row.Record.CashAccountName) ? "-" : row.Record.CashAccountName),
                ("الوقت", row.Time),
                ("المستخدم", row.AddedBy),
                ("رقم المرجع", string.IsNullOrWhiteSpace(row.Record.ReferenceNumber) ? "-" : row.Record.ReferenceNumber),
                ("مركز التكلفة", string.IsNullOrWhiteSpace(row.Record.CostCenterName) ? "-" : $"{row.Record.CostCenterCode} - {row.Record.CostCenterName}"),
                ("حالة الدفع", row.PaymentStatus),
                ("تاريخ الاستحقاق", row.DueDateText),
                ("عدد الأصناف", row.Record.Lines.Count.ToString()),
                ("إجمالي المبيعات", row.Record.TotalCost.ToString("N2")),
                ("إجمالي الضريبة", row.Record.TotalTax.ToString("N2")),
                ("إجمالي الخصم", row.Record.TotalDiscount.ToString("N2")),
                ("صافي الفاتورة", row.Record.NetInvoice.ToString("N2")),
                ("المدفوع", row.Record.PaidAmount.ToString("N2")),
                ("المتبقي", row.Record.RemainingAmount.ToString("N2")),
            };
            new ItemDetailsWindow($"تفاصيل عرض السعر - {row.VoucherCode}", items) { Owner = this }.ShowDialog();
        }

        private void NotesButton_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is not SalesInvoiceTableRow row) return;
            new TextPreviewWindow("ملاحظات عرض السعر", row.Record.Notes) { Owner = this }.ShowDialog();
        }

        private void PrintA4Button_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is not SalesInvoiceTableRow row) return;
            // Sends the record to the print service with the A4 layout name; the 80mm handler
            // below differs only in that name.
            VoucherPrintService.Print(row.Record, "A4");
        }

        private void Print80Button_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is not SalesInvoiceTableRow row) return;
            VoucherPrintService.Print(row.Record, "80mm");
        }

        private void EditButton_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is not SalesInvoiceTableRow row) return;
            var window = new SalesQuoteWindow(row.Record.Id)
            {
                Owner = this
            };

            // Subscribed before ShowDialog, which blocks until the editor closes. The reload runs
            // however the editor was closed, including a cancel.
            window.Closed += (_, _) => RefreshData();

            window.ShowDialog();
        }

        private void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is not SalesInvoiceTableRow row) return;

            var result = MessageBox.Show(
                $"هل تريد حذف عرض السعر رقم {row.VoucherCode}؟",
                Title,
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            // Any answer other than Yes leaves the quote untouched.
            if (result != MessageBoxResult.Yes) return;

            // Delete returns false when no quote has this id. In that case a warning is shown and
            // the grid is not reloaded.
            var deleted = _service.Delete(row.Record.Id);

            if (!deleted)
            {
                MessageBox.Show("لم يتم العثور على عرض السعر المطلوب حذفه.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            MessageBox.Show("تم حذف عرض السعر بنجاح.", Title, MessageBoxButton.OK, MessageBoxImage.Information);
            // After a successful delete, a full reload drops the row and rebuilds the user list
            // from the remaining records.
            RefreshData();
        }

        private void ExportExcelButton_Click(object sender, RoutedEventArgs e)
        {
            // Exports the grid's current, filtered rows. If ItemsSource is not a sequence of rows,
            // every cached record is exported unfiltered.
            var currentRows = (InvoicesDataGrid.ItemsSource as IEnumerable<SalesInvoiceTableRow>)?.ToList()
                              ?? _records.Select(x => new SalesInvoiceTableRow(x, 0m)).ToList();

            // Each cell array lines up by position with the header list. The last two columns hold
            // fixed labels rather than record data.
            ExcelExportService.Export(
                new[]
                {
                    "تاريخ الحركة",
                    "كود السند",
                    "العميل",
                    "المخزن",
                    "الخزينة",
                    "حالة الدفع",
                    "الملاحظات",
                    "التفاصيل",
                    "A4",
                    "8 سم"
                },
                currentRows.Select(r => new[]
                {
                    r.MovementDateText,
                    r.VoucherCode,
                    r.CustomerName,
                    r.StoreAccountName,
                    r.CashAccountName,
                    r.PaymentStatus,
                    string.IsNullOrWhiteSpace(r.Record.Notes) ? "-" : r.Record.Notes,
                    BuildDetailsForExport(r),
                    "A4",
                    "8 سم"
                }),
                "عروض الأسعار",
                "sales-invoices");
        }

        private static string BuildDetailsForExport(SalesInvoiceTableRow row)
        {
            // Each line's fields are joined with " | " and the lines with " || ". A record without
            // lines yields "-".
            var lines = (row.Record.Lines ?? new List<SalesInvoiceLineRecord>())
                .Select(line => $"{line.DisplayArabicName} | {line.UnitName} | باركود={line.Barcode} | ك={line.Quantity:N2} | سعر={line.Cost:N2} | إجمالي={line.Gross:N2}")
                .ToList();
            var linesText = lines.Count == 0 ? "-" : string.Join(" || ", lines);

            // Unlike the details dialog, the reference and the notes go in as they are, without a
            // "-" for blank values.
            return $"نوع الفاتورة: {row.InvoiceType} | العميل: {row.CustomerName} | المخزن: {row.StoreAccountName} | الخزينة: {row.Record.CashAccountName} | الوقت: {row.Time} | المستخدم: {row.AddedBy} | مرجع: {row.Record.ReferenceNumber} | مركز التكلفة: {row.CostCenterDisplay} | حالة الدفع: {row.PaymentStatus} | تاريخ الاستحقاق: {row.DueDateText} | عدد الأصناف: {row.Record.Lines.Count} | إجمالي المبيعات: {row.Record.TotalCost:N2} | إجمالي الضريبة: {row.Record.TotalTax:N2} | إجمالي الخصم: {row.Record.TotalDiscount:N2} | الصافي: {row.Record.NetInvoice:N2} | المدفوع: {row.Record.PaidAmount:N2} | المتبقي: {row.Record.RemainingAmount:N2} | ملاحظات: {row.Record.Notes} | الأصناف: {linesText}";
        }

    }
}

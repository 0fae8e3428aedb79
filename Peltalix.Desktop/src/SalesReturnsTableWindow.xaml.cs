/*
 * Shows sales return records in a WPF window where the user can filter them, view their items,
 * print them and export them to Excel. RefreshData loads every record from the return service into
 * the cached _records list and reloads the customer list, then ApplyFilters builds the grid rows
 * from that cache. The filter button runs only ApplyFilters, so it narrows the cached list without
 * reloading. Row-level buttons find their record through the clicked element's DataContext, and
 * export uses whatever the grid currently shows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Peltalix.Desktop.Models;
using Peltalix.Desktop.Services;

namespace Peltalix.Desktop
{
    public partial class SalesReturnsTableWindow : Window
    {
        private readonly SalesReturnService _service = new();
        private readonly SalesInvoiceService _salesInvoiceService = new();
        /// <summary>
        /// Cache of all loaded returns. Only RefreshData refills it, sorted by newest movement date
        /// and then newest added time. ApplyFilters only reads it.
        /// </summary>
        private readonly List<SalesReturnRecord> _records = new();

        public SalesReturnsTableWindow()
        {
            InitializeComponent();

            // Gives the pickers a value if XAML left them empty. The Loaded handler below sets
            // both to today again anyway, so the window always opens showing only today's
            // movements.
            if (!FromDatePicker.SelectedDate.HasValue)
                FromDatePicker.SelectedDate = DateTime.Today;

            if (!ToDatePicker.SelectedDate.HasValue)
                ToDatePicker.SelectedDate = DateTime.Today;

            // Loading is deferred to Loaded so the first refresh runs after the controls are
            // ready.
            Loaded += (_, _) =>
            {
                FromDatePicker.SelectedDate = DateTime.Today;
                ToDatePicker.SelectedDate = DateTime.Today;
                RefreshData();
            };
        }

        private void RefreshData()
        {
            _records.Clear();
            _records.AddRange(_service.LoadRecords().OrderByDescending(x => x.MovementDate).ThenByDescending(x => x.AddedTime));

            // The customer list is fetched again on every refresh, not only once.
            CustomerComboBox.ItemsSource = _salesInvoiceService.LoadCustomers();
            ApplyFilters();
        }

        /// <summary>
        /// Each active filter adds a deferred Where to the chain, and nothing runs until ToList at
        /// the end. With From and To both set to today, only records whose MovementDate falls on
        /// today pass, because both comparisons drop the time part.
        /// </summary>
        private void ApplyFilters()
        {
            IEnumerable<SalesReturnRecord> filtered = _records;

            if (FromDatePicker.SelectedDate is DateTime from)
                filtered = filtered.Where(x => x.MovementDate.Date >= from.Date);

            if (ToDatePicker.SelectedDate is DateTime to)
                filtered = filtered.Where(x => x.MovementDate.Date <= to.Date);

            // Text filters are trimmed and match case-insensitive substrings. A blank box applies
            // no filter.
            string entryCode = EntryCodeTextBox.Text.Trim();
            if (!string.IsNullOrWhiteSpace(entryCode))
                filtered = filtered.Where(x => x.EntryCode.Contains(entryCode, StringComparison.OrdinalIgnoreCase));

            string voucherCode = VoucherCodeTextBox.Text.Trim();
            if (!string.IsNullOrWhiteSpace(voucherCode))
                filtered = filtered.Where(x => x.VoucherCode.Contains(voucherCode, StringComparison.OrdinalIgnoreCase));

            string originalVoucherCode = OriginalVoucherCodeTextBox.Text.Trim();
            if (!string.IsNullOrWhiteSpace(originalVoucherCode))
                filtered = filtered.Where(x => x.OriginalVoucherCode.Contains(originalVoucherCode, StringComparison.OrdinalIgnoreCase));

            // The customer filter compares by Id. No selection means no customer filter.
            if (CustomerComboBox.SelectedItem is CustomerRecord customer)
                filtered = filtered.Where(x => x.CustomerId == customer.Id);

            // The status comes from the text of the selected ComboBoxItem. With no selection or no
            // content it falls back to the "all" label, which turns the filter off. Any other text
            // must match ReturnPaymentStatus exactly, ignoring case.
            string paymentStatus = (PaymentStatusComboBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString() ?? "الكل";
            if (!string.Equals(paymentStatus, "الكل", StringComparison.OrdinalIgnoreCase))
                filtered = filtered.Where(x => string.Equals(x.ReturnPaymentStatus, paymentStatus, StringComparison.OrdinalIgnoreCase));

            // Rows are materialized into a list so the export handler can read ItemsSource back as
            // SalesReturnTableRow items.
            ReturnsDataGrid.ItemsSource = filtered.Select(x => new SalesReturnTableRow(x)).ToList();
        }

        /// <summary>
        /// Clears all filters back to their defaults, including today's date range, then reloads
        /// from the service.
        /// </summary>
        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            EntryCodeTextBox.Clear();
            VoucherCodeTextBox.Clear();
            OriginalVoucherCodeTextBox.Clear();
            CustomerComboBox.SelectedItem = null;
            PaymentStatusComboBox.SelectedIndex = 0;
            FromDatePicker.SelectedDate = DateTime.Today;
            ToDatePicker.SelectedDate = DateTime.Today;
            RefreshData();
        }

        private void FilterButton_Click(object sender, RoutedEventArgs e) => ApplyFilters();

        private void ItemsButton_Click(object sender, RoutedEventArgs e)
        {
            // Runs from a button inside a grid row, so the clicked row is the button's
            // DataContext. A click from anything else is ignored.
            if ((sender as FrameworkElement)?.DataContext is not SalesReturnTableRow row)
                return;

            // Each BindingPath is a property name on SalesReturnItemDetailRow. The values it binds
            // to are strings already formatted with N2.
            var columns = new List<InventoryQuantityDetailColumn>
            {
                new() { Header = "الاسم", BindingPath = nameof(SalesReturnItemDetailRow.ArabicName), Width = 220 },
                new() { Header = "الباركود", BindingPath = nameof(SalesReturnItemDetailRow.Barcode), Width = 150 },
                new() { Header = "الوحدة", BindingPath = nameof(SalesReturnItemDetailRow.UnitName), Width = 120 },
                new() { Header = "الكمية المرتجعة", BindingPath = nameof(SalesReturnItemDetailRow.ReturnedQuantity), Width = 130 },
                new() { Header = "سعر البيع", BindingPath = nameof(SalesReturnItemDetailRow.Price), Width = 110 },
                new() { Header = "إجمالي المرتجع", BindingPath = nameof(SalesReturnItemDetailRow.ReturnLineTotal), Width = 140 }
            };

            var rows = row.Record.Lines.Select(line => new SalesReturnItemDetailRow
            {
                ArabicName = line.DisplayArabicName,
                Barcode = line.Barcode,
                UnitName = line.UnitName,
                ReturnedQuantity = line.ReturnedQuantity.ToString("N2"),
                Price = line.Price.ToString("N2"),
                ReturnLineTotal = line.ReturnLineTotal.ToString("N2")
            }).ToList();

            // The dialog title includes the voucher code and the footer shows the line count.
            // Owner keeps the modal dialog tied to this window.
            var window = new InventoryQuantityDetailsWindow($"أصناف مرتجع المبيعات - {row.VoucherCode}", columns, rows, $"عدد الأصناف: {row.Record.Lines.Count}")
            {
                Owner = this
            };
            window.ShowDialog();
        }

        private void PrintA4Button_Click(object sender, RoutedEventArgs e) => PrintPreview(sender, "A4");

        private void Print80Button_Click(object sender, RoutedEventArgs e) => PrintPreview(sender, "8 سم");

        private void PrintPreview(object sender, string mode)
        {
            if ((sender as FrameworkElement)?.DataContext is not SalesReturnTableRow row) return;

            // The "8 سم" label is mapped to "80mm". Any other mode, such as "A4", is passed
            // through unchanged.
            VoucherPrintService.Print(
                row.Record,
                mode == "8 سم" ? "80mm" : mode);
        }

        private void ExportExcelButton_Click(object sender, RoutedEventArgs e)
        {
            // Exports the rows currently shown after filtering. If ItemsSource is not that row
            // type, for example null before the first load, it falls back to every cached record.
            var rows = (ReturnsDataGrid.ItemsSource as IEnumerable<SalesReturnTableRow>)?.ToList()
                       ?? _records.Select(x => new SalesReturnTableRow(x)).ToList();

            // Header order must match the order of values in each row array below.
            ExcelExportService.Export(
                new[] { "كود القيد", "كود السند", "نوع الفاتورة الأصلية", "كود الفاتورة الأصلية", "تاريخ الإضافة", "تاريخ الحركة", "العميل", "المخزن", "الخزينة", "حالة الدفع", "المستخدم", "الملاحظات", "تفاصيل" },
                rows.Select(r => new[]
                {
                    r.EntryCode, r.VoucherCode, r.OriginalInvoiceType, r.OriginalVoucherCode, r.AddedDate, r.MovementDateText, r.CustomerName,
                    r.StoreAccountName, r.CashAccountName, r.ReturnPaymentStatus, r.AddedBy, string.IsNullOrWhiteSpace(r.Record.Notes) ? "-" : r.Record.Notes,
                    BuildDetailsForExport(r)
                }),
                "مرتجعات المبيعات",
                "sales-returns");
        }

        /// <summary>
        /// Puts each line's fields into one text cell, separated by " | ", and joins the lines with
        /// " || ". A null or empty Lines gives a count of 0 and "-" for the items. For example, two
        /// lines produce "first… || second…".
        /// </summary>
        private static string BuildDetailsForExport(SalesReturnTableRow row)
        {
            var lines = (row.Record.Lines ?? new List<SalesReturnLineRecord>()).Select(line =>
                $"{line.DisplayArabicName} | {line.UnitName} | باركود={line.Barcode} | ك مرتجعة={line.ReturnedQuantity:N2} | سعر={line.Price:N2} | إجمالي={line.ReturnLineTotal:N2}")
                .ToList();

            string itemsText = lines.Count == 0 ? "-" : string.Join(" || ", lines);
            return $"نوع الفاتورة الأصلية: {row.OriginalInvoiceType} | حالة الدفع: {row.ReturnPaymentStatus} | عدد الأصناف: {lines.Count} | إجمالي المرتجع: {row.Record.TotalReturnAmount:N2} | ملاحظات: {row.Record.Notes} | الأصناف: {itemsText}";
        }
    }

    /// <summary>
    /// Read-only view over one record that gives the grid and the export their text columns. It
    /// keeps Record for the item details and printing.
    /// </summary>
    public sealed class SalesReturnTableRow
    {
        public SalesReturnTableRow(SalesReturnRecord record)
        {
            Record = record;
        }

        public SalesReturnRecord Record { get; }
        public string AddedDate => Record.AddedDate;
        /// <summary>
        /// Shows only the date part, in yyyy-MM-dd form.
        /// </summary>
        public string MovementDateText => Record.MovementDate.ToString("yyyy-MM-dd");
        public string EntryCode => Record.EntryCode;
        public string VoucherCode => Record.VoucherCode;
        public string OriginalVoucherCode => Record.OriginalVoucherCode;
        public string OriginalInvoiceType => Record.OriginalInvoiceType;
        public string ReturnPaymentStatus => Record.ReturnPaymentStatus;
        public string StoreAccountName => Record.StoreAccountName;
        /// <summary>
        /// A blank cash account is shown as "-".
        /// </summary>
        public string CashAccountName => string.IsNullOrWhiteSpace(Record.CashAccountName) ? "-" : Record.CashAccountName;
        public string CustomerName => Record.CustomerName;
        public string AddedBy => Record.AddedBy;
    }

    /// <summary>
    /// String-only row for the item details window. Every field starts empty, so a missing value
    /// binds as blank text.
    /// </summary>
    public sealed class SalesReturnItemDetailRow
    {
        public string ArabicName { get; set; } = string.Empty;
        public string Barcode { get; set; } = string.Empty;
        public string UnitName { get; set; } = string.Empty;
        public string ReturnedQuantity { get; set; } = string.Empty;
        public string Price { get; set; } = string.Empty;
        public string ReturnLineTotal { get; set; } = string.Empty;
    }
}

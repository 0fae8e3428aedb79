/*
 * Shows a filterable table of sales invoices and runs per-invoice actions from buttons in each
 * row. RefreshData reloads every record into the cached _records list, newest first, and refills
 * the filter combo boxes. ApplyFilters then narrows that cache in memory and wraps each match in a
 * SalesInvoiceTableRow for the grid. Row buttons read the clicked row from the button's
 * DataContext to open detail dialogs, print, edit, cancel or start a return. Edit, return and
 * cancel call RefreshData afterwards so the cache reflects the saved changes. Export writes
 * whatever the grid currently shows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Peltalix.Desktop.Models;
using Peltalix.Desktop.Services;

namespace Peltalix.Desktop;

public partial class SalesInvoicesTableWindow
{
    private readonly SalesInvoiceService _service = new();
    private readonly SalesReturnService _salesReturnService = new();
    private readonly LocalDataStoreService _storeService = new();
    private readonly InvoiceAuditService _auditService = new();
    private readonly CostCentersService _costCentersService = new();
    /// <summary>
    /// Cache of every loaded invoice; ApplyFilters only narrows this list, so data changed
    /// elsewhere appears only after RefreshData reloads it.
    /// </summary>
    private readonly List<SalesInvoiceRecord> _records = [];
    private List<CostCenterRecord> _costCenters = [];
    /// <summary>
    /// When set, this replaces the invoice-type combo choice in ApplyFilters and is used in the
    /// window title.
    /// </summary>
    private readonly string? _fixedInvoiceType;

    public SalesInvoicesTableWindow(string? fixedInvoiceType = null)
    {
        // Blank or whitespace input becomes null so the ?? in ApplyFilters falls through to the
        // combo box selection.
        _fixedInvoiceType = string.IsNullOrWhiteSpace(fixedInvoiceType) ? null : fixedInvoiceType;
        InitializeComponent();
        // Gives the pickers a value right away; the Loaded handler sets both to today again before
        // the first load.
        if (!FromDatePicker.SelectedDate.HasValue) FromDatePicker.SelectedDate = DateTime.Today;
        if (!ToDatePicker.SelectedDate.HasValue) ToDatePicker.SelectedDate = DateTime.Today;
        Loaded += SalesInvoicesTableWindow_Loaded;
    }

    private void SalesInvoicesTableWindow_Loaded(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrWhiteSpace(_fixedInvoiceType))
        {
            Title = "جدول " + _fixedInvoiceType;
        }
        FromDatePicker.SelectedDate = DateTime.Today;
        ToDatePicker.SelectedDate = DateTime.Today;
        RefreshData();
    }

    private void RefreshData()
    {
        _records.Clear();
        // Sorted by movement date, then by added time, both descending, so invoices on the same
        // day show the latest entry first.
        _records.AddRange(_service.LoadRecords().OrderByDescending(x => x.MovementDate).ThenByDescending(x => x.AddedTime));
        _costCenters = _costCentersService.Load();

        CustomerComboBox.ItemsSource = _service.LoadCustomers();
        StoreComboBox.ItemsSource = _service.LoadStoreAccounts();
        CostCenterComboBox.ItemsSource = _costCentersService.GetAll(_costCenters);
        // The user filter list comes from the loaded records themselves: blank names dropped,
        // duplicates removed, sorted.
        UserComboBox.ItemsSource = _records.Select(x => x.AddedBy).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct().OrderBy(x => x).ToList();

        // Filters run after the combo sources are replaced, so the grid matches the freshly loaded
        // cache.
        ApplyFilters();
    }

    private void ApplyFilters()
    {
        IEnumerable<SalesInvoiceRecord> filtered = _records;

        // Precedence is the fixed type, then the selected combo item's text, then the all-types
        // option, which turns type filtering off.
        var invoiceType = _fixedInvoiceType ?? (InvoiceTypeComboBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString() ?? "الكل";
        if (!string.Equals(invoiceType, "الكل", StringComparison.OrdinalIgnoreCase))
        {
            // A record with a blank InvoiceType is compared as the default sales-invoice type, so
            // it still matches when that type is chosen.
            filtered = filtered.Where(x => string.Equals(string.IsNullOrWhiteSpace(x.InvoiceType) ? "فاتورة مبيعات" : x.InvoiceType, invoiceType, StringComparison.OrdinalIgnoreCase));
        }
        if (FromDatePicker.SelectedDate.HasValue)
        {
            // Both bounds compare dates only and are inclusive: with from and to both today, an
            // invoice at 23:59 today is kept and one from yesterday is dropped.
            var from = FromDatePicker.SelectedDate.Value.Date;
            filtered = filtered.Where(x => x.MovementDate.Date >= from);
        }
        if (ToDatePicker.SelectedDate.HasValue)
        {
            var to = ToDatePicker.SelectedDate.Value.Date;
            filtered = filtered.Where(x => x.MovementDate.Date <= to);
        }
        var voucherCode = VoucherCodeTextBox.Text.Trim();
        if (!string.IsNullOrWhiteSpace(voucherCode))
            filtered = filtered.Where(x => x.VoucherCode.Contains(voucherCode, StringComparison.OrdinalIgnoreCase));

        var entryCode = EntryCodeTextBox.Text.Trim();
        if (!string.IsNullOrWhiteSpace(entryCode))
            filtered = filtered.Where(x => x.EntryCode.Contains(entryCode, StringComparison.OrdinalIgnoreCase));

        if (CustomerComboBox.SelectedItem is CustomerRecord customer)
            filtered = filtered.Where(x => x.CustomerId == customer.Id);
        if (StoreComboBox.SelectedItem is AccountingAccount store)
            filtered = filtered.Where(x => x.StoreAccountId == store.Id || x.StoreAccountCode == store.AccountCode);
        // A picked cost center filters by Id; otherwise any typed text is matched as a substring
        // against the record's cost center name or code.
        if (CostCenterComboBox.SelectedItem is CostCenterRecord costCenter)
            filtered = filtered.Where(x => x.CostCenterId == costCenter.Id);
        else if (!string.IsNullOrWhiteSpace(CostCenterComboBox.Text))
        {
            var costCenterText = CostCenterComboBox.Text.Trim();
            filtered = filtered.Where(x =>
                (!string.IsNullOrWhiteSpace(x.CostCenterName) && x.CostCenterName.Contains(costCenterText, StringComparison.OrdinalIgnoreCase)) ||
                (!string.IsNullOrWhiteSpace(x.CostCenterCode) && x.CostCenterCode.Contains(costCenterText, StringComparison.OrdinalIgnoreCase)));
        }

        // Unlike the codes, the user filter needs a full case-insensitive match of the typed or
        // selected name.
        var user = UserComboBox.Text.Trim();
        if (!string.IsNullOrWhiteSpace(user))
            filtered = filtered.Where(x => string.Equals(x.AddedBy, user, StringComparison.OrdinalIgnoreCase));

        // Materializing here runs the deferred Where chain once against the current control
        // values.
        var sales = filtered.ToList();
        // The grid gets a List<SalesInvoiceTableRow>, which the export handler later casts back to
        // read the visible rows.
        InvoicesDataGrid.ItemsSource = sales.Select(x => new SalesInvoiceTableRow(x, 0m)).ToList();
    }

    private void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        // Clears every filter and sets both dates back to today before reloading, so the reload
        // shows only today's invoices.
        InvoiceTypeComboBox.SelectedIndex = 0;
        VoucherCodeTextBox.Clear();
        EntryCodeTextBox.Clear();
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
        // Row buttons sit inside the grid's row template, so their DataContext is the
        // SalesInvoiceTableRow of that row; any other sender is ignored.
        if ((sender as FrameworkElement)?.DataContext is not SalesInvoiceTableRow row)
        {
            return;
        }

        var columns = new List<InventoryQuantityDetailColumn>
        {
            new() { Header = "الاسم", BindingPath = nameof(SalesInvoiceItemDetailRow.ArabicName), Width = 220 },
            new() { Header = "الوحدة", BindingPath = nameof(SalesInvoiceItemDetailRow.UnitName), Width = 120 },
            new() { Header = "الباركود", BindingPath = nameof(SalesInvoiceItemDetailRow.Barcode), Width = 170 },
            new() { Header = "الكمية", BindingPath = nameof(SalesInvoiceItemDetailRow.Quantity), Width = 110 },
            new() { Header = "سعر البيع", BindingPath = nameof(SalesInvoiceItemDetailRow.Price), Width = 120 },
            new() { Header = "إجمالي القيمة", BindingPath = nameof(SalesInvoiceItemDetailRow.Gross), Width = 140 },
        };
        // Builds one detail row per invoice line; numbers are text in N2 format, and a blank unit
        // or barcode shows as "-".
        var items = row.Record.Lines.Select(line => new SalesInvoiceItemDetailRow
        {
            ArabicName = line.DisplayArabicName,
            UnitName = string.IsNullOrWhiteSpace(line.UnitName) ? "-" : line.UnitName,
            Barcode = string.IsNullOrWhiteSpace(line.Barcode) ? "-" : line.Barcode,
            Quantity = line.Quantity.ToString("N2"),
            Price = line.Cost.ToString("N2"),
            Gross = line.Gross.ToString("N2")
        }).ToList();

        // Modal with this window as owner; the footer shows the line count.
        new InventoryQuantityDetailsWindow($"أصناف فاتورة المبيعات - {row.VoucherCode}", columns, items, $"عدد الأصناف: {row.Record.Lines.Count}")
        {
            Owner = this
        }.ShowDialog();
    }

    private void DetailsButton_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not SalesInvoiceTableRow row)
        {
            return;
        }

        // Key/value pairs for the details dialog; optional text fields show "-" when blank, and
        // amounts use N2 format.
        var rows = new List<(string Key, string Value)>
        {
            ("كود القيد", row.EntryCode),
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
            ("المتبقي", row.Record.RemainingAmount.ToString("N2"))
        };
        new ItemDetailsWindow($"تفاصيل فاتورة المبيعات - {row.VoucherCode}", rows) { Owner = this }.ShowDialog();
    }

    private void NotesButton_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not SalesInvoiceTableRow row) return;
        new TextPreviewWindow("ملاحظات فاتورة المبيعات", row.Record.Notes) { Owner = this }.ShowDialog();
    }

    private void JournalButton_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not SalesInvoiceTableRow row) return;
        // Reads the journal file on each click and takes the first entry whose entry code and
        // voucher code both match, ignoring case.
        var record = _storeService.LoadList<DailyJournalRecord>("daily-journals.json")
            .FirstOrDefault(x => string.Equals(x.EntryCode, row.EntryCode, StringComparison.OrdinalIgnoreCase)
                                 && string.Equals(x.VoucherCode, row.VoucherCode, StringComparison.OrdinalIgnoreCase));
        if (record is null)
        {
            MessageBox.Show("لا يوجد قيد مرتبط بهذه الفاتورة حتى الآن.", Title, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        new JournalEntryDetailsWindow(record) { Owner = this }.ShowDialog();
    }

    private void ReturnButton_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not SalesInvoiceTableRow row) return;

        // Stops before opening the return dialog when the return service reports the invoice as
        // fully returned.
        if (_salesReturnService.IsFullyReturned(row.Record))
        {
            MessageBox.Show("تم تنفيذ مرتجع كامل لهذه الفاتورة من قبل.", Title, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var salesReturnWindow = new SalesReturnWindow(row.Record) { Owner = this };
        // Reloads only when the return dialog closes with a true result.
        if (salesReturnWindow.ShowDialog() == true)
        {
            RefreshData();
        }
    }

    private void ViewInvoiceButton_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not SalesInvoiceTableRow row) return;
        // Prints the record with the same "A4" layout argument as the A4 print button.
        VoucherPrintService.Print(row.Record, "A4");
    }

    private void PrintA4Button_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not SalesInvoiceTableRow row) return;
        VoucherPrintService.Print(row.Record, "A4");
    }

    private void Print80Button_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not SalesInvoiceTableRow row) return;
        VoucherPrintService.Print(row.Record, "80mm");
    }

    private void EditInvoiceButton_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not SalesInvoiceTableRow row) return;

        // Cancelled invoices are blocked here before the editor opens.
        if (row.Record.IsCancelled)
        {
            MessageBox.Show("لا يمكن تعديل فاتورة ملغاة.", Title, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var salesInvoiceWindow = new SalesInvoiceWindow(row.Record) { Owner = this };
        salesInvoiceWindow.ShowDialog();
        // Reloads after the editor closes whatever its result, since the dialog result is not
        // checked.
        RefreshData();
    }

    private void CancelInvoiceButton_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not SalesInvoiceTableRow row) return;

        if (row.Record.IsCancelled)
        {
            MessageBox.Show("الفاتورة ملغاة بالفعل.", Title, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Needs an explicit Yes; any other answer leaves the invoice untouched.
        var result = MessageBox.Show("سيتم إلغاء الفاتورة بقيد عكسي وحركة مخزون عكسية، ولن يتم حذفها نهائياً. هل تريد المتابعة؟", Title, MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (result != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            // The confirmation message and RefreshData run only if this call does not throw.
            _auditService.CancelSalesInvoice(row.Record, "إلغاء من جدول فواتير المبيعات");
            MessageBox.Show("تم إلغاء الفاتورة وإنشاء القيد العكسي وحفظها في سجل المراجعة.", Title, MessageBoxButton.OK, MessageBoxImage.Information);
            RefreshData();
        }
        catch (Exception ex)
        {
            // Any exception's message is shown as a warning and the grid is not reloaded.
            MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void ExportExcelButton_Click(object sender, RoutedEventArgs e)
    {
        // Null when ItemsSource is unset or not a sequence of table rows; the fallback then
        // exports every cached record, unfiltered.
        var rows = InvoicesDataGrid.ItemsSource as IEnumerable<SalesInvoiceTableRow>;
        var data = rows?.ToList() ?? _records.Select(x => new SalesInvoiceTableRow(x, 0m)).ToList();
        // The header list has eleven entries and each data array fills the same eleven positions
        // in the same order; the last two columns always hold the fixed labels.
        ExcelExportService.Export(["تاريخ الحركة", "كود السند", "العميل", "المخزن", "الخزينة", "حالة الدفع", "الملاحظات", "التفاصيل", "القيد", "A4", "8 سم"],
            data.Select(r => new[] { r.MovementDateText, r.VoucherCode, r.CustomerName, r.StoreAccountName, r.CashAccountName, r.PaymentStatus, string.IsNullOrWhiteSpace(r.Record.Notes) ? "-" : r.Record.Notes, BuildDetailsForExport(r), r.EntryCode, "A4", "8 سم" }),
            "فواتير المبيعات",
            "sales-invoices");
    }

    /// <summary>
    /// Flattens one invoice into a single export cell: header fields joined by " | ", followed by
    /// the items.
    /// </summary>
    private static string BuildDetailsForExport(SalesInvoiceTableRow row)
    {
        // Each line becomes "name | unit | barcode=… | qty | price | gross" with N2 numbers; a
        // null Lines collection is treated as empty for this step.
        var lines = (row.Record.Lines ?? []).Select(line =>
            $"{line.DisplayArabicName} | {line.UnitName} | باركود={line.Barcode} | ك={line.Quantity:N2} | سعر={line.Cost:N2} | إجمالي={line.Gross:N2}").ToList();
        // Lines are joined with " || ", so two lines give "A | … || B | …"; no lines gives "-".
        var itemsDetails = lines.Count == 0 ? "-" : string.Join(" || ", lines);
        return $"نوع الفاتورة: {row.InvoiceType} | العميل: {row.CustomerName} | المخزن: {row.StoreAccountName} | الخزينة: {row.Record.CashAccountName} | الوقت: {row.Time} | المستخدم: {row.AddedBy} | مرجع: {row.Record.ReferenceNumber} | مركز التكلفة: {row.CostCenterDisplay} | حالة الدفع: {row.PaymentStatus} | تاريخ الاستحقاق: {row.DueDateText} | عدد الأصناف: {row.Record.Lines.Count} | إجمالي المبيعات: {row.Record.TotalCost:N2} | إجمالي الضريبة: {row.Record.TotalTax:N2} | إجمالي الخصم: {row.Record.TotalDiscount:N2} | الصافي: {row.Record.NetInvoice:N2} | المدفوع: {row.Record.PaidAmount:N2} | المتبقي: {row.Record.RemainingAmount:N2} | ملاحظات: {row.Record.Notes} | الأصناف: {itemsDetails}";
    }
}

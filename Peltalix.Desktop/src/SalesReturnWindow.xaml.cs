/*
 * Builds a sales return against one existing sales invoice. When the window loads, it pre-fills
 * the header from that invoice and creates one editable row for each original line, capped by the
 * quantity still available to return. Edits to a row's properties, the payment-status combo box or
 * the paid-amount box all go through RecalculateSummary, which rewrites the total text boxes.
 * Saving reads those text boxes back through ParseDecimal. The record goes to SalesReturnService,
 * is optionally printed, and closes the window with DialogResult true.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Peltalix.Desktop.Models;
using Peltalix.Desktop.Services;

namespace Peltalix.Desktop;

public partial class SalesReturnWindow : Window
{
    /// <summary>
    /// Source of all header copies and line defaults; it is only read after construction.
    /// </summary>
    private readonly SalesInvoiceRecord _originalInvoice;
    private readonly SalesReturnService _service = new();
    /// <summary>
    /// Stays false until SalesReturnService.Save has returned without throwing, so callers can tell
    /// whether a return was recorded.
    /// </summary>
    public bool SavedSuccessfully { get; private set; }

    /// <summary>
    /// Rows bound to LinesDataGrid; each row is subscribed to so that any property change
    /// recomputes the totals.
    /// </summary>
    private readonly ObservableCollection<SalesReturnLineViewModel> _lines = new();

    /// <summary>
    /// If InitializeComponent throws, the window content is replaced by a plain message and Loaded
    /// is never hooked, so no invoice data is loaded.
    /// </summary>
    public SalesReturnWindow(SalesInvoiceRecord originalInvoice)
    {
        _originalInvoice = originalInvoice;

        try
        {
            InitializeComponent();
            Loaded += SalesReturnWindow_Loaded;
        }
        catch (Exception ex)
        {
            MessageBox.Show($"تعذر فتح شاشة مرتجع المبيعات.\n{ex}", "مرتجع المبيعات", MessageBoxButton.OK, MessageBoxImage.Error);
            Content = new Grid
            {
                Children =
                {
                    new TextBlock
                    {
                        Text = "تعذر فتح شاشة مرتجع المبيعات.",
                        FontSize = 24,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    }
                }
            };
        }
    }

    /// <summary>
    /// Binding happens here rather than in the constructor, so it only runs once the XAML has
    /// loaded; any failure while filling the screen shows the error and closes the window.
    /// </summary>
    private void SalesReturnWindow_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            if (LinesDataGrid != null)
                LinesDataGrid.ItemsSource = _lines;

            InitializeScreen();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"تعذر تحميل بيانات مرتجع المبيعات.\n{ex}", "مرتجع المبيعات", MessageBoxButton.OK, MessageBoxImage.Error);
            Close();
        }
    }

    /// <summary>
    /// Header values come from the service (new voucher and entry codes) or are copied from the
    /// original invoice, with "-" shown for an empty cash account or cost center.
    /// </summary>
    private void InitializeScreen()
    {
        VoucherCodeTextBox.Text = _service.NextVoucherCode();
        EntryCodeTextBox.Text = _service.NextEntryCode();
        OriginalVoucherCodeTextBox.Text = _originalInvoice.VoucherCode;
        EntryDatePicker.SelectedDate = DateTime.Today;
        MovementDatePicker.SelectedDate = DateTime.Today;
        TimeTextBox.Text = DateTime.Now.ToString("HH:mm:ss");
        StoreTextBox.Text = _originalInvoice.StoreAccountName;
        CashAccountTextBox.Text = string.IsNullOrWhiteSpace(_originalInvoice.CashAccountName)
            ? "-"
            : _originalInvoice.CashAccountName;
        OriginalPaymentStatusTextBox.Text = _originalInvoice.PaymentStatus;
        CostCenterTextBox.Text = string.IsNullOrWhiteSpace(_originalInvoice.CostCenterName)
            ? "-"
            : $"{_originalInvoice.CostCenterCode} - {_originalInvoice.CostCenterName}";
        OriginalAddedDateTextBox.Text = _originalInvoice.AddedDate;
        OriginalMovementDateTextBox.Text = _originalInvoice.MovementDate.ToString("yyyy-MM-dd");
        CustomerTextBox.Text = _originalInvoice.CustomerName;

        // Index 0 is chosen only when the original status equals "كاش" with a case-insensitive
        // compare; every other status, including null, selects index 1.
        ReturnPaymentStatusComboBox.SelectedIndex =
            string.Equals(_originalInvoice.PaymentStatus, "كاش", StringComparison.OrdinalIgnoreCase) ? 0 : 1;

        NotesTextBox.Text = string.Empty;

        // Quantities already returned by earlier returns, keyed by original line id; this caps
        // each new row.
        var alreadyReturned = _service.GetReturnedQuantitiesByOriginalLine(_originalInvoice.Id);

        _lines.Clear();

        foreach (var line in _originalInvoice.Lines)
        {
            // A line with no earlier returns is missing from the dictionary, so TryGetValue leaves
            // returnedQuantity at 0.
            alreadyReturned.TryGetValue(line.Id, out var returnedQuantity);
            // For example, 10 sold and 4 returned leaves 6; if 12 were already returned, the
            // result is clamped to 0 instead of going negative.
            var remaining = Math.Max(0m, line.Quantity - returnedQuantity);

            var lineViewModel = new SalesReturnLineViewModel
            {
                OriginalLineId = line.Id,
                ItemId = line.ItemId,
                ItemCode = line.ItemCode,
                ArabicName = line.ArabicName,
                Barcode = line.Barcode,
                UnitId = line.UnitId,
                UnitName = line.UnitName,
                Factor = line.Factor,
                OriginalQuantity = line.Quantity,
                RemainingQuantity = remaining,
                Price = line.Cost,
                InventoryCostPerUnit = _service.GetInventoryCostPerUnit(line.ItemId, line.Factor),
                DiscountPerUnit = line.UnitDiscount,
                TaxId = line.TaxId,
                TaxName = line.TaxName,
                TaxType = line.TaxType,
                TaxRate = line.TaxRate,
                TrackingEntries = line.TrackingEntries.ToList()
            };

            // Subscribing before the row is added means a later edit to the row, such as its
            // returned quantity, refreshes the summary.
            lineViewModel.PropertyChanged += Line_PropertyChanged;

            _lines.Add(lineViewModel);
        }

        // Runs once after all rows exist, so the totals and paid amount start consistent with zero
        // or default quantities.
        RecalculateSummary();
    }

    private void ReturnPaymentStatusComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged can fire while XAML is still initialising and before PaidAmountTextBox
        // is assigned; returning early avoids a null reference.
        if (PaidAmountTextBox == null)
            return;

        RecalculateSummary();
    }

    private void PaidAmountTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        RecalculateSummary();
    }

    private void Line_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        RecalculateSummary();
    }

    /// <summary>
    /// Totals are summed from the rows, and the paid amount is then derived from the selected
    /// return payment status. The paid box is locked for the two fixed statuses and editable
    /// otherwise.
    /// </summary>
    private void RecalculateSummary()
    {
        // The event handlers may call this before every named control exists, so it does nothing
        // until all of them are available.
        if (PaidAmountTextBox == null ||
            ReturnPaymentStatusComboBox == null ||
            TotalDiscountTextBox == null ||
            TotalBeforeTaxTextBox == null ||
            TotalTaxTextBox == null ||
            TotalAfterTaxTextBox == null ||
            TotalReturnAmountTextBox == null)
            return;

        // For example, 3 units returned with a discount of 2 per unit adds 6 to the discount
        // total.
        var totalDiscount = _lines.Sum(x => x.ReturnedQuantity * x.DiscountPerUnit);
        var beforeTax = _lines.Sum(x => x.BeforeTaxTotal);
        var tax = _lines.Sum(x => x.TaxAmount);
        var afterTax = beforeTax + tax;
        // The return total is summed from each row's own line total rather than taken from
        // afterTax.
        var total = _lines.Sum(x => x.ReturnLineTotal);

        // Falls back to "كاش" when nothing is selected or the selected item is not a ComboBoxItem.
        var selectedOriginalPaymentStatus =
            (ReturnPaymentStatusComboBox.SelectedItem as ComboBoxItem)?.Content?.ToString()
            ?? "كاش";

        decimal paid;

        if (string.Equals(selectedOriginalPaymentStatus, "كاش", StringComparison.OrdinalIgnoreCase))
        {
            PaidAmountTextBox.IsReadOnly = true;
            paid = total;
        }
        else if (string.Equals(selectedOriginalPaymentStatus, "آجل كلي", StringComparison.OrdinalIgnoreCase))
        {
            PaidAmountTextBox.IsReadOnly = true;
            paid = 0m;
        }
        else
        {
            PaidAmountTextBox.IsReadOnly = false;
            // The typed amount is clamped to the range 0 to total. For example, with a total of
            // 1500, typing 2000 gives 1500, while -5 or unparseable text gives 0.
            paid = Math.Max(0m, Math.Min(ParseDecimal(PaidAmountTextBox.Text), total));
        }

        // تحديث مربع المبلغ المسدد دون استخدام MessageBox أثناء TextChanged
        if (PaidAmountTextBox.IsReadOnly
                ? PaidAmountTextBox.Text != paid.ToString("N2")
                : ParseDecimal(PaidAmountTextBox.Text) != paid)
        {
            // Assigning Text raises TextChanged again, which re-enters this method. The second
            // pass computes the same "N2" string (or, for a typed partial amount, reads back the
            // same value), so this inequality check is what stops the
            // recursion. For example, if paid is 1500, the text becomes "1,500.00". ParseDecimal
            // reads that back as 1500 because NumberStyles.Any allows thousands separators.
            PaidAmountTextBox.Text = paid.ToString("N2");
        }

        TotalDiscountTextBox.Text = totalDiscount.ToString("N2");
        TotalBeforeTaxTextBox.Text = beforeTax.ToString("N2");
        TotalTaxTextBox.Text = tax.ToString("N2");
        TotalAfterTaxTextBox.Text = afterTax.ToString("N2");
        TotalReturnAmountTextBox.Text = total.ToString("N2");
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        SaveReturn(false);
    }

    private void SaveAndPrintButton_Click(object sender, RoutedEventArgs e)
    {
        SaveReturn(true);
    }

    private void SaveReturn(bool printAfterSave)
    {
        // Only rows with a positive returned quantity become return lines; if there are none,
        // nothing is saved.
        var lines = _lines
            .Where(x => x.ReturnedQuantity > 0)
            .ToList();

        if (lines.Count == 0)
        {
            MessageBox.Show("أدخل كمية مرتجعة في سطر واحد على الأقل.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Totals are read back from the summary text boxes, so they carry the two-decimal values
        // shown on screen. Account, customer and cost-center fields are copied unchanged from the
        // original invoice.
        var record = new SalesReturnRecord
        {
            VoucherCode = VoucherCodeTextBox.Text,
            EntryCode = EntryCodeTextBox.Text,
            OriginalInvoiceId = _originalInvoice.Id,
            OriginalInvoiceType = string.IsNullOrWhiteSpace(_originalInvoice.InvoiceType)
                ? "فاتورة مبيعات"
                : _originalInvoice.InvoiceType,
            OriginalVoucherCode = _originalInvoice.VoucherCode,
            OriginalEntryCode = _originalInvoice.EntryCode,
            CustomerId = _originalInvoice.CustomerId,
            CustomerName = _originalInvoice.CustomerName,
            CustomerAccountCode = _originalInvoice.CustomerAccountCode,
            StoreAccountId = _originalInvoice.StoreAccountId,
            StoreAccountCode = _originalInvoice.StoreAccountCode,
            StoreAccountName = _originalInvoice.StoreAccountName,
            CashAccountId = _originalInvoice.CashAccountId,
            CashAccountCode = _originalInvoice.CashAccountCode,
            CashAccountName = _originalInvoice.CashAccountName,
            CostCenterId = _originalInvoice.CostCenterId,
            CostCenterCode = _originalInvoice.CostCenterCode,
            CostCenterName = _originalInvoice.CostCenterName,
            OriginalPaymentStatus = _originalInvoice.PaymentStatus,
            ReturnPaymentStatus =
                (ReturnPaymentStatusComboBox.SelectedItem as ComboBoxItem)?.Content?.ToString()
                ?? "كاش",
            OriginalEntryDate = _originalInvoice.EntryDate,
            OriginalMovementDate = _originalInvoice.MovementDate,
            EntryDate = EntryDatePicker.SelectedDate ?? DateTime.Today,
            MovementDate = MovementDatePicker.SelectedDate ?? DateTime.Today,
            Time = TimeTextBox.Text,
            Notes = NotesTextBox.Text.Trim(),
            TotalDiscount = ParseDecimal(TotalDiscountTextBox.Text),
            TotalBeforeTax = ParseDecimal(TotalBeforeTaxTextBox.Text),
            TotalTax = ParseDecimal(TotalTaxTextBox.Text),
            TotalAfterTax = ParseDecimal(TotalAfterTaxTextBox.Text),
            TotalReturnAmount = ParseDecimal(TotalReturnAmountTextBox.Text),
            PaidAmount = ParseDecimal(PaidAmountTextBox.Text),
            AddedDate = DateTime.Now.ToString("yyyy-MM-dd"),
            AddedTime = DateTime.Now.ToString("HH:mm:ss"),
            AddedBy = UserSessionService.CurrentUserName,
            Lines = lines.Select(x => x.ToRecord()).ToList()
        };

        var savedRecord = record;

        _service.Save(savedRecord);
        // Set only after Save returns, so an exception from Save leaves the flag false and skips
        // printing and closing.
        SavedSuccessfully = true;

        if (printAfterSave)
            VoucherPrintService.Print(savedRecord, "A4");

        MessageBox.Show(
            printAfterSave
                ? "تم حفظ وطباعة مرتجع المبيعات بنجاح."
                : "تم حفظ مرتجع المبيعات بنجاح.",
            Title,
            MessageBoxButton.OK,
            MessageBoxImage.Information);

        // DialogResult true lets a ShowDialog caller detect a completed save.
        DialogResult = true;
        Close();
    }

    /// <summary>
    /// Parsing tries the invariant culture first and then the current culture; text neither
    /// accepts, such as an empty string, yields 0. NumberStyles.Any also accepts thousands
    /// separators and currency symbols.
    /// </summary>
    private static decimal ParseDecimal(string value)
    {
        if (decimal.TryParse(value, System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture, out var invariant))
        {
            return invariant;
        }

        if (decimal.TryParse(value, System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.CurrentCulture, out var current))
        {
            return current;
        }

        return 0m;
    }
}

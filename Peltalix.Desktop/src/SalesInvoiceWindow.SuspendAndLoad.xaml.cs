/*
 * Moves a sales invoice between the window's controls and a SalesInvoiceRecord so it can be held
 * and later resumed. BuildCurrentInvoiceRecordForSuspend reads the header controls and copies each
 * row of _lines into a record, and SuspendInvoiceButton_Click passes that record to
 * _shiftService.Suspend. Going the other way, LoadSuspendedInvoice clears _lines and rebuilds it
 * from a chosen record, attaching the shared _taxes list and the change handler to every row, then
 * recalculates totals. LoadInvoiceForEdit first fills the codes, dates and people fields and then
 * hands off to LoadSuspendedInvoice. ParseDecimal and ResolveBarcode are small helpers for numeric
 * text boxes and item barcodes.
 */
using Microsoft.Win32;
using MessageBox = System.Windows.MessageBox;
using Peltalix.Desktop.Models;
using Peltalix.Desktop.Services;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TextBox = System.Windows.Controls.TextBox;

namespace Peltalix.Desktop;

public partial class SalesInvoiceWindow : Window
{
    /// <summary>
    /// Returns null, after warning the user, unless a customer and a store are selected and at
    /// least one line exists; otherwise it returns a complete snapshot of the screen.
    /// </summary>
    private SalesInvoiceRecord? BuildCurrentInvoiceRecordForSuspend()
    {
        if (CustomerComboBox.SelectedItem is not CustomerRecord customer || StoreComboBox.SelectedItem is not AccountingAccount store || _lines.Count == 0)
        {
            MessageBox.Show("اختر العميل والمخزن وأضف أصناف قبل تعليق الفاتورة.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return null;
        }

        // Cash account and cost center are optional, so a missing selection becomes empty id, code
        // and name strings instead of blocking the suspend.
        var cashAccount = CashAccountComboBox.SelectedItem as AccountingAccount;
        var costCenter = CostCenterComboBox.SelectedItem as CostCenterRecord;
        // Falls back to a fixed status text when no payment status item is selected; the same text
        // later decides whether DueDate is kept.
        var paymentStatus = ((PaymentStatusComboBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "كاش");

        // Voucher and entry codes are left empty, so a held invoice does not keep a number; the
        // totals are read back from the summary text boxes through ParseDecimal, so text that
        // cannot be parsed is stored as 0.
        var invoice = new SalesInvoiceRecord
        {
            InvoiceType = "فاتورة مبيعات",
            VoucherCode = string.Empty,
            EntryCode = string.Empty,
            EntryDate = EntryDatePicker.SelectedDate ?? DateTime.Today,
            MovementDate = MovementDatePicker.SelectedDate ?? DateTime.Today,
            Time = TimeTextBox.Text,
            CustomerId = customer.Id,
            CustomerName = customer.ArabicName,
            CustomerAccountCode = customer.AccountCode,
            CustomerBalance = ParseDecimal(CustomerBalanceTextBox.Text),
            ReferenceNumber = ReferenceNumberTextBox.Text.Trim(),
            StoreAccountId = store.Id,
            StoreAccountCode = store.AccountCode,
            StoreAccountName = store.ArabicName,
            CostCenterId = costCenter?.Id ?? string.Empty,
            CostCenterCode = costCenter?.Code ?? string.Empty,
            CostCenterName = costCenter?.ArabicName ?? string.Empty,
            CashAccountId = cashAccount?.Id ?? string.Empty,
            CashAccountCode = cashAccount?.AccountCode ?? string.Empty,
            CashAccountName = cashAccount?.ArabicName ?? string.Empty,
            Notes = NotesTextBox.Text.Trim(),
            PaymentStatus = paymentStatus,
            IsDelivery = DeliveryCheckBox.IsChecked == true,
            DeliveryEmployeeId = (DeliveryEmployeeComboBox.SelectedItem as EmployeeRecord)?.Id ?? string.Empty,
            DeliveryEmployeeName = (DeliveryEmployeeComboBox.SelectedItem as EmployeeRecord)?.ArabicName ?? string.Empty,
            DeliveryValue = GetSelectedCustomerDeliveryValue(),
            DueDate = paymentStatus == "آجل" ? DueDatePicker.SelectedDate : null,
            InvoiceDiscount = ParseDecimal(InvoiceDiscountTextBox.Text),
            TotalCost = ParseDecimal(TotalCostTextBox.Text),
            TotalTax = ParseDecimal(TotalTaxTextBox.Text),
            TotalDiscount = ParseDecimal(TotalDiscountTextBox.Text),
            NetInvoice = ParseDecimal(NetInvoiceTextBox.Text),
            PaidAmount = ParseDecimal(PaidAmountTextBox.Text),
            RemainingAmount = ParseDecimal(RemainingAmountTextBox.Text),
            AddedDate = DateTime.Now.ToString("yyyy-MM-dd"),
            AddedTime = DateTime.Now.ToString("HH:mm:ss"),
            AddedBy = UserSessionService.CurrentUserName,
            Lines = _lines.Select(line => new SalesInvoiceLineRecord
            {
                ItemId = line.ItemId,
                ItemCode = line.ItemCode,
                ItemType = line.ItemType,
                ArabicName = line.ArabicName,
                GroupId = line.GroupId,
                GroupName = line.GroupName,
                BrandId = line.BrandId,
                BrandName = line.BrandName,
                Quantity = line.Quantity,
                Cost = line.Cost,
                DiscountAmount = line.DiscountAmount,
                DiscountPercent = line.DiscountPercent,
                Barcode = line.Barcode,
                UnitId = line.UnitId,
                UnitCode = line.UnitCode,
                UnitName = line.UnitName,
                Factor = line.Factor,
                AvailableQuantityUnit = line.AvailableQuantityUnit,
                TaxId = line.TaxId,
                TaxName = line.TaxName,
                TaxType = line.TaxType,
                TaxRate = line.TaxRate,
                TaxAmount = line.TaxAmount,
                Variant1Id = line.Variant1Id,
                Variant1Name = line.Variant1Name,
                Variant1ValueId = line.Variant1ValueId,
                Variant1ValueName = line.Variant1ValueName,
                Variant2Id = line.Variant2Id,
                Variant2Name = line.Variant2Name,
                Variant2ValueId = line.Variant2ValueId,
                Variant2ValueName = line.Variant2ValueName,
                TrackingEntries = line.TrackingEntries.ToList()
            }).ToList()
        };

        // Each line is a new SalesInvoiceLineRecord, and TrackingEntries.ToList gives the record
        // its own list, so later changes to the rows on screen do not change the list held by the
        // record.
        return invoice;
    }

    /// <summary>
    /// Suspends only when the record builds; the screen is refreshed only after Suspend returns,
    /// and the number it assigns is shown to the user.
    /// </summary>
    private void SuspendInvoiceButton_Click(object sender, RoutedEventArgs e)
    {
        var invoice = BuildCurrentInvoiceRecordForSuspend();
        if (invoice is null)
        {
            return;
        }

        var suspended = _shiftService.Suspend(invoice);
        MessageBox.Show($"تم تعليق الفاتورة برقم {suspended.SuspendedNumber}.", Title, MessageBoxButton.OK, MessageBoxImage.Information);
        RefreshScreen();
    }

    private void SuspendedInvoicesButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SuspendedInvoicesWindow("فاتورة مبيعات")
        {
            Owner = this
        };

        // Loads only when the dialog was confirmed and an invoice was picked; cancelling leaves
        // the current screen unchanged.
        if (dialog.ShowDialog() == true && dialog.SelectedInvoice is not null)
        {
            LoadSuspendedInvoice(dialog.SelectedInvoice);
        }
    }

    private void AllInvoicesButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SalesInvoicesTableWindow("فاتورة مبيعات")
        {
            Owner = this
        };
        // Opens modally, and its result is not used.
        dialog.ShowDialog();
    }

    private void CloseShiftButton_Click(object sender, RoutedEventArgs e)
    {
        // With no open shift the user gets a message and no dialog is shown.
        var openShift = _shiftService.GetOpenShift(null);
        if (openShift is null)
        {
            MessageBox.Show("لا توجد وردية مفتوحة.", Title, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var dialog = new CloseShiftWindow(openShift)
        {
            Owner = this
        };

        // The sales window closes only when the close-shift dialog returns true.
        if (dialog.ShowDialog() == true)
        {
            Close();
        }
    }

    private void LoadInvoiceForEdit(SalesInvoiceRecord invoice)
    {
        // Codes are generated only when the boxes are blank, so a code already on screen is kept.
        if (string.IsNullOrWhiteSpace(VoucherCodeTextBox.Text))
        {
            VoucherCodeTextBox.Text = _service.NextVoucherCode();
        }

        if (string.IsNullOrWhiteSpace(EntryCodeTextBox.Text))
        {
            EntryCodeTextBox.Text = _service.NextEntryCode();
        }

        // The edited invoice gets today's dates and the current time rather than the stored ones.
        EntryDatePicker.SelectedDate = DateTime.Today;
        MovementDatePicker.SelectedDate = DateTime.Today;
        TimeTextBox.Text = DateTime.Now.ToString("HH:mm:ss");
        SalesRepresentativeComboBox.SelectedValue = invoice.SalesRepresentativeId;
        DriverComboBox.SelectedValue = invoice.DriverId;
        // Called last so the customer, store, payment and line fields come from the invoice after
        // the fields set above.
        LoadSuspendedInvoice(invoice);
    }

    /// <summary>
    /// Restores a held invoice onto the current screen; LoadInvoiceForEdit uses it as well. It
    /// leaves the voucher code, entry code, dates, time, sales representative and driver as they
    /// are.
    /// </summary>
    private void LoadSuspendedInvoice(SalesInvoiceRecord invoice)
    {
        CustomerComboBox.SelectedValue = invoice.CustomerId;
        StoreComboBox.SelectedValue = invoice.StoreAccountId;
        CashAccountComboBox.SelectedValue = invoice.CashAccountId;
        CostCenterComboBox.SelectedValue = invoice.CostCenterId;
        NotesTextBox.Text = invoice.Notes;
        ReferenceNumberTextBox.Text = invoice.ReferenceNumber;
        // Written with the invariant culture so that ParseDecimal, which tries the invariant
        // culture first, reads the same value back, for example 12.5 becomes "12.5" and parses to
        // 12.5.
        InvoiceDiscountTextBox.Text = invoice.InvoiceDiscount.ToString(CultureInfo.InvariantCulture);
        PaidAmountTextBox.Text = invoice.PaidAmount.ToString(CultureInfo.InvariantCulture);
        DueDatePicker.SelectedDate = invoice.DueDate;
        DeliveryCheckBox.IsChecked = invoice.IsDelivery;
        DeliveryEmployeeComboBox.SelectedValue = invoice.DeliveryEmployeeId;

        // Matches the stored status against each item's text, ignoring case; when no item matches,
        // the current selection is left as it was.
        var paymentStatus = PaymentStatusComboBox.Items
            .OfType<ComboBoxItem>()
            .FirstOrDefault(item => string.Equals(item.Content?.ToString(), invoice.PaymentStatus, StringComparison.OrdinalIgnoreCase));

        if (paymentStatus is not null)
        {
            PaymentStatusComboBox.SelectedItem = paymentStatus;
        }

        // Existing rows are removed first so the loaded invoice replaces the lines on screen
        // instead of being added to them.
        _lines.Clear();
        foreach (var line in invoice.Lines)
        {
            var row = new SalesInvoiceLineViewModel
            {
                ItemId = line.ItemId,
                ItemCode = line.ItemCode,
                ItemType = line.ItemType,
                ArabicName = line.ArabicName,
                GroupId = line.GroupId,
                GroupName = line.GroupName,
                BrandId = line.BrandId,
                BrandName = line.BrandName,
                Quantity = line.Quantity,
                Cost = line.Cost,
                DiscountAmount = line.DiscountAmount,
                DiscountPercent = line.DiscountPercent,
                Barcode = line.Barcode,
                UnitId = line.UnitId,
                UnitCode = line.UnitCode,
                UnitName = line.UnitName,
                Factor = line.Factor,
                AvailableQuantityUnit = line.AvailableQuantityUnit,
                TaxId = line.TaxId,
                TaxName = line.TaxName,
                TaxType = line.TaxType,
                TaxRate = line.TaxRate,
                TaxAmount = line.TaxAmount,
                Variant1Id = line.Variant1Id,
                Variant1Name = line.Variant1Name,
                Variant1ValueId = line.Variant1ValueId,
                Variant1ValueName = line.Variant1ValueName,
                Variant2Id = line.Variant2Id,
                Variant2Name = line.Variant2Name,
                Variant2ValueId = line.Variant2ValueId,
                Variant2ValueName = line.Variant2ValueName
            };

            // Every restored row gets the full tax list from _taxes to choose from.
            foreach (var tax in _taxes)
            {
                row.AvailableTaxes.Add(tax);
            }

            foreach (var tracking in line.TrackingEntries)
            {
                row.TrackingEntries.Add(tracking);
            }

            // Subscribing before the row is added makes later edits to the row run
            // Line_PropertyChanged like rows added any other way.
            row.PropertyChanged += Line_PropertyChanged;
            _lines.Add(row);
        }

        // Totals such as net and remaining are recalculated from the rebuilt rows; only the
        // invoice discount and paid amount are taken from the record.
        RecalculateSummary();
        UpdateSaveButtonsVisibility();
    }

    /// <summary>
    /// Tries the invariant culture first and then the current culture, with NumberStyles.Any
    /// allowing separators, signs and currency symbols; for example "1,234.50" gives 1234.50, and
    /// empty or unparseable text gives 0.
    /// </summary>
    private static decimal ParseDecimal(string value)
    {
        if (decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var invariant))
        {
            return invariant;
        }

        return decimal.TryParse(value, NumberStyles.Any, CultureInfo.CurrentCulture, out var current)
            ? current
            : 0;
    }

    private static string ResolveBarcode(BeginningInventoryItemLookup item, string unitId)
    {
        // Uses the unit whose id matches and falls back to the item's default unit; with neither,
        // the result is an empty string.
        var unit = item.Units.FirstOrDefault(x => x.UnitId == unitId) ?? item.DefaultUnit;
        if (unit is null)
        {
            return string.Empty;
        }

        // Takes the first non-blank of the ten barcode slots in order; for example, if Barcode1 is
        // blank and Barcode2 is " 123 ", Barcode2 is used.
        var rawBarcode = new[]
        {
            unit.Barcode1, unit.Barcode2, unit.Barcode3, unit.Barcode4, unit.Barcode5,
            unit.Barcode6, unit.Barcode7, unit.Barcode8, unit.Barcode9, unit.Barcode10
        }.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)) ?? string.Empty;

        // The chosen barcode goes through EnglishDigitsService.NormalizeDigits and is then
        // trimmed, so " 123 " from the example above is returned without the spaces.
        return EnglishDigitsService.NormalizeDigits(rawBarcode).Trim();
    }
}

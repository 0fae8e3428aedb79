/*
 * Controls which parts of the sales invoice window are shown, keeps a delivery charge line in step
 * with the delivery checkbox, and turns the window's controls into a saved invoice record. Field
 * visibility is read from the sales settings each time it is needed; layout changes are followed
 * by a compaction pass over the header, search and entry areas. The delivery handlers all go
 * through EnsureDeliveryLine, which edits the shared _lines collection and recalculates the
 * summary. All three save buttons funnel into SaveInvoice, which validates, builds the record from
 * the current control values, cancels an edited original before saving, then prints and resets the
 * screen.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Peltalix.Desktop.Models;
using Peltalix.Desktop.Services;

namespace Peltalix.Desktop;

public partial class SalesInvoiceWindow : Window
{
    /// <summary>
    /// Shows the due-date panel only when the due-date setting is visible and the payment status is
    /// "آجل". For example, with the setting visible and status "كاش" the panel is collapsed.
    /// </summary>
    private void UpdateDueDateVisibility()
    {
        // Returns early while either named control is still null, so a call that arrives before
        // these elements exist does nothing.
        if (DueDatePanel is null || PaymentStatusComboBox is null) return;
        var settings = _fieldVisibilitySettingsService.Load().Sales;
        var visible = FieldVisibilitySettingsService.IsVisible(settings.DueDate);
        // With no selected item the status falls back to "كاش", which hides the due date and
        // disables the paid amount box.
        var status = (PaymentStatusComboBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "كاش";
        DueDatePanel.Visibility = visible && status == "آجل" ? Visibility.Visible : Visibility.Collapsed;
        CompactVisibleLayout();
        // The paid amount box follows only the status, not the due-date setting.
        if (PaidAmountTextBox is not null) PaidAmountTextBox.IsEnabled = status == "آجل";
    }

    /// <summary>
    /// Rebuilds the grid's column list in a fixed order from the settings. The delete, item name,
    /// unit, quantity, sale price and net value columns are always present, and the optional ones
    /// are slotted between them.
    /// </summary>
    private void RebuildLineColumns(SalesFieldsVisibilitySettings settings)
    {
        if (LinesDataGrid is null) return;
        // The same column instances are reused, so column widths and bindings defined on them
        // carry over between rebuilds.
        var columns = new System.Collections.Generic.List<DataGridColumn> { DeleteLineColumn, ItemNameColumn, UnitColumn };
        if (FieldVisibilitySettingsService.IsVisible(settings.Rate)) columns.Add(RateColumn);
        if (FieldVisibilitySettingsService.IsVisible(settings.Barcode)) columns.Add(PurchaseBarcodeColumn);
        if (FieldVisibilitySettingsService.IsVisible(settings.AvailableQuantity)) columns.Add(PurchaseAvailableQuantityColumn);
        columns.Add(QuantityColumn);
        columns.Add(SalePriceColumn);
        if (FieldVisibilitySettingsService.IsVisible(settings.CostColumn)) columns.Add(CostDetailsColumn);
        if (FieldVisibilitySettingsService.IsVisible(settings.GrossTotal)) columns.Add(GrossTotalColumn);
        if (FieldVisibilitySettingsService.IsVisible(settings.DiscountAmount)) columns.Add(PurchaseDiscountAmountColumn);
        if (FieldVisibilitySettingsService.IsVisible(settings.DiscountPercent)) columns.Add(PurchaseDiscountPercentColumn);
        if (FieldVisibilitySettingsService.IsVisible(settings.NetAfterDiscount)) columns.Add(NetAfterDiscountColumn);
        if (FieldVisibilitySettingsService.IsVisible(settings.Tax)) columns.Add(PurchaseTaxColumn);
        if (FieldVisibilitySettingsService.IsVisible(settings.TaxValue)) columns.Add(PurchaseTaxValueColumn);
        if (FieldVisibilitySettingsService.IsVisible(settings.WithholdingTax)) columns.Add(WithholdingTaxColumn);
        if (FieldVisibilitySettingsService.IsVisible(settings.WithholdingTaxAmount)) columns.Add(WithholdingTaxAmountColumn);
        columns.Add(NetValueColumn);
        if (FieldVisibilitySettingsService.IsVisible(settings.Tracking)) columns.Add(TrackingColumn);
        // Clearing first keeps a column hidden in the new settings from staying in the grid.
        LinesDataGrid.Columns.Clear();
        foreach (var c in columns) LinesDataGrid.Columns.Add(c);
    }

    /// <summary>
    /// Re-packs the header wrap panel and both item grids after elements have been collapsed or
    /// shown.
    /// </summary>
    private void CompactVisibleLayout()
    {
        LayoutCompactionHelper.CompactWrapPanel(HeaderFieldsWrapPanel);
        LayoutCompactionHelper.CompactGridColumns(ItemSearchGrid);
        LayoutCompactionHelper.CompactGridColumns(ItemEntryGrid);
    }
    /// <summary>
    /// Both helpers map a stored visibility setting string to Visible or Collapsed in the same way.
    /// </summary>
    private static Visibility GetPanelVisibility(string value) =>
        FieldVisibilitySettingsService.IsVisible(value) ? Visibility.Visible : Visibility.Collapsed;

    private static Visibility GetColumnVisibility(string value) =>
        FieldVisibilitySettingsService.IsVisible(value) ? Visibility.Visible : Visibility.Collapsed;
    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        SaveInvoice(false, false);
    }

    private void SaveAndPrintA4Button_Click(object sender, RoutedEventArgs e)
    {
        SaveInvoice(true, false);
    }

    /// <summary>
    /// The second flag selects the 80mm paper size instead of A4.
    /// </summary>
    private void SaveAndPrintSmallButton_Click(object sender, RoutedEventArgs e)
    {
        SaveInvoice(true, true);
    }
    /// <summary>
    /// Toggles the delivery employee and delivery value panels together, and pre-fills the delivery
    /// value when delivery is switched on.
    /// </summary>
    private void DeliveryCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        var visibility = DeliveryCheckBox.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        DeliveryEmployeePanel.Visibility = visibility;
        // The value panel is looked up by name, so this step is skipped when no element with that
        // name exists.
        if (FindName("DeliveryValuePanel") is FrameworkElement deliveryValuePanel) deliveryValuePanel.Visibility = visibility;
        if (DeliveryCheckBox.IsChecked == true &&
            FindName("DeliveryValueTextBox") is TextBox deliveryValueBox &&
            string.IsNullOrWhiteSpace(deliveryValueBox.Text))
        {
            // Only a blank box is pre-filled, so a value the user typed is kept. The "0.##" format
            // writes 30 as "30" and 25.5 as "25.5".
            deliveryValueBox.Text = GetCustomerRegionDeliveryValue().ToString("0.##", CultureInfo.InvariantCulture);
        }
        EnsureDeliveryLine();
    }

    private void DeliveryValueTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Skipped before the window has loaded and while delivery is off, so typing a value then
        // does not add a delivery line.
        if (IsLoaded && DeliveryCheckBox.IsChecked == true) EnsureDeliveryLine();
    }
    /// <summary>
    /// Returns 0 when no customer is selected, the customer has no region id, or no region in
    /// regions.json has that id.
    /// </summary>
    private decimal GetCustomerRegionDeliveryValue()
    {
        if (CustomerComboBox.SelectedItem is not CustomerRecord customer || string.IsNullOrWhiteSpace(customer.RegionId)) return 0;
        // The regions file is read again on every call.
        var region = new LocalDataStoreService().LoadList<LookupRecord>("regions.json").FirstOrDefault(x => x.Id == customer.RegionId);
        return region?.DeliveryValue ?? 0m;
    }
    private decimal GetSelectedCustomerDeliveryValue()
    {
        // A non-blank value typed in the delivery box takes precedence over the region's value.
        if (FindName("DeliveryValueTextBox") is TextBox deliveryValueBox && !string.IsNullOrWhiteSpace(deliveryValueBox.Text))
        {
            return ParseDecimal(deliveryValueBox.Text);
        }
        return GetCustomerRegionDeliveryValue();
    }

    /// <summary>
    /// Adds, updates or removes the delivery line so that _lines has at most one, matching the
    /// checkbox state.
    /// </summary>
    private void EnsureDeliveryLine()
    {
        // A line counts as the delivery line if either its item type or its Arabic name matches,
        // ignoring case. Only the first match is handled.
        var delivery = _lines.FirstOrDefault(x => string.Equals(x.ItemType, "توصيل", StringComparison.OrdinalIgnoreCase) || string.Equals(x.ArabicName, "توصيل", StringComparison.OrdinalIgnoreCase));
        if (DeliveryCheckBox.IsChecked == true)
        {
            var deliveryValue = GetSelectedCustomerDeliveryValue();
            if (delivery is null)
            {
                // The delivery charge is stored in the line's Cost, with a quantity of 1.
                delivery = new SalesInvoiceLineViewModel { ItemType = "توصيل", ArabicName = "توصيل", Quantity = 1, Cost = deliveryValue, UnitName = "خدمة", Factor = 1 };
                // Subscribing lets later edits to the line trigger the same handler as other
                // lines. The handler is removed before the line is dropped, so a removed line
                // raises no more updates.
                delivery.PropertyChanged += Line_PropertyChanged;
                _lines.Add(delivery);
            }
            else
            {
                delivery.Quantity = 1;
                delivery.Cost = deliveryValue;
            }
        }
        else if (delivery is not null)
        {
            delivery.PropertyChanged -= Line_PropertyChanged;
            _lines.Remove(delivery);
        }
        // Runs in every branch, so totals and save buttons reflect the delivery line even when
        // nothing changed.
        RecalculateSummary();
        UpdateSaveButtonsVisibility();
    }

    /// <summary>
    /// Requires a customer, a store and at least one line, in that order. It also needs an open
    /// shift from the shift service, or it stops without saving.
    /// </summary>
    private void SaveInvoice(bool printAfterSave, bool smallPaper)
    {
        if (CustomerComboBox.SelectedItem is not CustomerRecord customer)
        {
            MessageBox.Show("من فضلك اختر العميل أولاً.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (StoreComboBox.SelectedItem is not AccountingAccount store)
        {
            MessageBox.Show("اختر المخزن أولاً.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (_lines.Count == 0)
        {
            MessageBox.Show("أضف صنفًا واحدًا على الأقل إلى الفاتورة.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var shift = _shiftService.EnsureOpenShift(this);
        if (shift is null) return;
        var costCenter = CostCenterComboBox.SelectedItem as CostCenterRecord;
        var cashAccount = CashAccountComboBox.SelectedItem as AccountingAccount;
        var paymentStatus = (PaymentStatusComboBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "كاش";
        // For the "كاش" status the whole net invoice counts as paid. For example, a net of 500
        // gives a paid amount of 500, so a cash account must be chosen. A deferred invoice with a
        // paid amount of 0 needs none.
        var paidAmount = string.Equals(paymentStatus, "كاش", StringComparison.OrdinalIgnoreCase) ? ParseDecimal(NetInvoiceTextBox.Text) : ParseDecimal(PaidAmountTextBox.Text);
        if (paidAmount > 0 && cashAccount is null)
        {
            MessageBox.Show("من فضلك اختر الخزينة أولاً.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            CashAccountComboBox.Focus();
            return;
        }

        // An edit keeps the edited invoice's type, restaurant order mode and hall service, so a
        // point-of-sale or restaurant invoice stays one.
        var invoice = new SalesInvoiceRecord
        {
            InvoiceType = _editingOriginalRecord?.InvoiceType ?? "فاتورة مبيعات",
            RestaurantOrderMode = _editingOriginalRecord?.RestaurantOrderMode ?? string.Empty,
            HallServicePercent = _editingOriginalRecord?.HallServicePercent ?? 0m,
            ShiftId = shift.Id,
            VoucherCode = VoucherCodeTextBox.Text,
            EntryCode = EntryCodeTextBox.Text,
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
            SalesRepresentativeId = (SalesRepresentativeComboBox.SelectedItem as EmployeeRecord)?.Id ?? string.Empty,
            SalesRepresentativeName = (SalesRepresentativeComboBox.SelectedItem as EmployeeRecord)?.ArabicName ?? string.Empty,
            DriverId = (DriverComboBox.SelectedItem as EmployeeRecord)?.Id ?? string.Empty,
            DriverName = (DriverComboBox.SelectedItem as EmployeeRecord)?.ArabicName ?? string.Empty,
            DueDate = paymentStatus == "آجل" ? DueDatePicker.SelectedDate : null,
            InvoiceDiscount = ParseDecimal(InvoiceDiscountTextBox.Text),
            TotalCost = ParseDecimal(TotalCostTextBox.Text),
            TotalTax = ParseDecimal(TotalTaxTextBox.Text),
            TotalWithholdingTax = ParseDecimal(TotalWithholdingTaxTextBox.Text),
            TotalDiscount = ParseDecimal(TotalDiscountTextBox.Text),
            NetInvoice = ParseDecimal(NetInvoiceTextBox.Text),
            PaidAmount = string.Equals(paymentStatus, "كاش", StringComparison.OrdinalIgnoreCase) ? ParseDecimal(NetInvoiceTextBox.Text) : ParseDecimal(PaidAmountTextBox.Text),
            RemainingAmount = ParseDecimal(RemainingAmountTextBox.Text),
            AddedDate = DateTime.Now.ToString("yyyy-MM-dd"),
            AddedTime = DateTime.Now.ToString("HH:mm:ss"),
            AddedBy = UserSessionService.CurrentUserName,
            Lines = TrackedLineSplitHelper.SplitSalesLines(_lines.Select(x => x.ToRecord()))
        };

        // An edit is signalled by _editingOriginalRecord being set.
        var isEditing = _editingOriginalRecord is not null;
        if (isEditing)
        {
            var originalInvoiceId = _editingOriginalRecord!.Id;
            var originalVoucherCode = _editingOriginalRecord.VoucherCode;
            // The original is cancelled through the audit service before the replacement is saved.
            // The replacement then gets a fresh id and keeps links to the original's id and
            // voucher code.
            new InvoiceAuditService().CancelSalesInvoice(_editingOriginalRecord!, "تعديل فاتورة مبيعات");
            invoice.Id = Guid.NewGuid().ToString("N");
            invoice.OriginalInvoiceId = originalInvoiceId;
            invoice.OriginalVoucherCode = originalVoucherCode;
        }
        _service.Save(invoice);
        if (isEditing)
        {
            // The edit log stores JSON snapshots of the original and the new invoice. This happens
            // after the save, so both ids exist.
            new InvoiceAuditService().LogEdit("فاتورة مبيعات", _editingOriginalRecord!.Id, _editingOriginalRecord.VoucherCode, _editingOriginalRecord.EntryCode, invoice.CustomerName, invoice.NetInvoice, System.Text.Json.JsonSerializer.Serialize(_editingOriginalRecord), System.Text.Json.JsonSerializer.Serialize(invoice));
        }
        // Clearing the original here makes the next save create a new invoice rather than another
        // edit.
        _editingOriginalRecord = null;
        // Records the store and cash account used on the current shift. When no cash account is
        // selected, empty strings are passed.
        _shiftService.AttachShiftStoreAndSafe(shift.Id, store.Id, store.ArabicName, cashAccount?.Id ?? string.Empty, cashAccount?.ArabicName ?? string.Empty);
        if (printAfterSave)
        {
            // Printing happens only after the record is saved.
            VoucherPrintService.Print(invoice, smallPaper ? "80mm" : "A4");
        }

        // When editing, the message ignores the print flag and always reports the edit.
        var successMessage = !isEditing
            ? printAfterSave ? "تم حفظ وطباعة فاتورة المبيعات بنجاح." : "تم حفظ فاتورة المبيعات بنجاح."
            : "تم تعديل فاتورة المبيعات بأمان، وتم عكس تأثير النسخة القديمة وحفظ النسخة الجديدة.";
        MessageBox.Show(successMessage, Title, MessageBoxButton.OK, MessageBoxImage.Information);
        // Resets the window for the next invoice after the message is closed.
        RefreshScreen();
    }
}

/*
 * Suspends and restores point-of-sale invoices and drives the restaurant order-type controls and
 * the touch number pad. Suspending reads the current header controls and `_lines` into a
 * `SalesInvoiceRecord` and hands it to `_shiftService`. Restoring writes a chosen record back into
 * the same controls and rebuilds `_lines`. Each restaurant mode button records the mode in
 * `_restaurantOrderMode`, rewrites the tagged lines at the top of the notes box, toggles the
 * delivery and hall panels, and refreshes button styles and totals. The touch pad handlers share
 * two fields so that one click or focus opens only one number pad.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Peltalix.Desktop.Models;
using Peltalix.Desktop.Services;

namespace Peltalix.Desktop;

public partial class PointOfSaleWindow : Window
{
    /// <summary>
    /// Builds a record from what is on screen, or returns null after a warning when no customer, no
    /// store or no lines are present. Totals are parsed from their text boxes as shown, not
    /// recomputed. The voucher and entry codes are left empty.
    /// </summary>
    private SalesInvoiceRecord? BuildCurrentInvoiceRecordForSuspend()
    {
        if (CustomerComboBox.SelectedItem is not CustomerRecord customer || StoreComboBox.SelectedItem is not AccountingAccount store || _lines.Count == 0)
        {
            MessageBox.Show("اختر العميل والمخزن وأضف أصناف قبل تعليق الفاتورة.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return null;
        }

        // With nothing selected, the payment status falls back to the cash label used elsewhere in
        // this class.
        var paymentStatus = (PaymentStatusComboBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "كاش";
        var cashAccount = CashAccountComboBox.SelectedItem as AccountingAccount;
        var costCenter = CostCenterComboBox.SelectedItem as CostCenterRecord;
        // Optional cash account, cost center and employees become empty strings when nothing is
        // selected. The rep and driver combos are read with `?.` so that a null combo also yields
        // empty values.
        return new SalesInvoiceRecord
        {
            InvoiceType = _invoiceType,
            VoucherCode = string.Empty,
            EntryCode = string.Empty,
            EntryDate = EntryDatePicker.SelectedDate ?? DateTime.Today,
            MovementDate = MovementDatePicker.SelectedDate ?? DateTime.Today,
            Time = TimeTextBox.Text.Trim(),
            CustomerId = customer.Id,
            CustomerName = customer.ArabicName,
            CustomerAccountCode = customer.AccountCode,
            CustomerBalance = ParseDecimal(CustomerBalanceTextBox.Text),
            ReferenceNumber = ReferenceNumberTextBox.Text.Trim(),
            StoreAccountId = store.Id,
            StoreAccountCode = store.AccountCode,
            StoreAccountName = store.ArabicName,
            CashAccountId = cashAccount?.Id ?? string.Empty,
            CashAccountCode = cashAccount?.AccountCode ?? string.Empty,
            CashAccountName = cashAccount?.ArabicName ?? string.Empty,
            CostCenterId = costCenter?.Id ?? string.Empty,
            CostCenterCode = costCenter?.Code ?? string.Empty,
            CostCenterName = costCenter?.ArabicName ?? string.Empty,
            Notes = NotesTextBox.Text.Trim(),
            PaymentStatus = paymentStatus,
            IsDelivery = IsDeliveryInvoice(),
            DeliveryEmployeeId = (DeliveryEmployeeComboBox.SelectedItem as EmployeeRecord)?.Id ?? string.Empty,
            DeliveryEmployeeName = (DeliveryEmployeeComboBox.SelectedItem as EmployeeRecord)?.ArabicName ?? string.Empty,
            DeliveryValue = GetSelectedCustomerDeliveryValue(),
            SalesRepresentativeId = (SalesRepresentativeComboBox?.SelectedItem as EmployeeRecord)?.Id ?? string.Empty,
            SalesRepresentativeName = (SalesRepresentativeComboBox?.SelectedItem as EmployeeRecord)?.ArabicName ?? string.Empty,
            DriverId = (DriverComboBox?.SelectedItem as EmployeeRecord)?.Id ?? string.Empty,
            DriverName = (DriverComboBox?.SelectedItem as EmployeeRecord)?.ArabicName ?? string.Empty,
            InvoiceDiscount = ParseDecimal(InvoiceDiscountTextBox.Text),
            TotalCost = ParseDecimal(TotalCostTextBox.Text),
            TotalTax = ParseDecimal(TotalTaxTextBox.Text),
            TotalWithholdingTax = ParseDecimal(TotalWithholdingTaxTextBox.Text),
            TotalDiscount = ParseDecimal(TotalDiscountTextBox.Text),
            NetInvoice = ParseDecimal(NetInvoiceTextBox.Text),
            PaidAmount = ParseDecimal(PaidAmountTextBox.Text),
            RemainingAmount = ParseDecimal(RemainingAmountTextBox.Text),
            AddedBy = UserSessionService.CurrentUserName,
            AddedDate = DateTime.Today.ToString("yyyy-MM-dd"),
            AddedTime = DateTime.Now.ToString("HH:mm:ss"),
            Lines = _lines.Select(line => line.ToRecord()).ToList()
        };
    }

    private void SuspendInvoiceButton_Click(object sender, RoutedEventArgs e)
    {
        // A null result means the warning has already been shown, so the handler just stops.
        var invoice = BuildCurrentInvoiceRecordForSuspend();
        if (invoice is null)
        {
            return;
        }

        // The number the service assigns is shown to the cashier so the invoice can be found again
        // later in the suspended invoices list.
        var suspended = _shiftService.Suspend(invoice);
        MessageBox.Show($"تم تعليق الفاتورة برقم {suspended.SuspendedNumber}.", Title, MessageBoxButton.OK, MessageBoxImage.Information);
        RefreshScreen();
    }

    private void SuspendedInvoicesButton_Click(object sender, RoutedEventArgs e)
    {
        // Only a dialog that returns true with a selected invoice changes the screen. Cancelling
        // leaves the current invoice untouched.
        var window = new SuspendedInvoicesWindow(_invoiceType) { Owner = this };
        if (window.ShowDialog() == true && window.SelectedInvoice is not null)
        {
            LoadSuspendedInvoice(window.SelectedInvoice);
        }
    }

    private void CloseShiftButton_Click(object sender, RoutedEventArgs e)
    {
        // With no open shift there is nothing to close, so the handler reports it and stops.
        var shift = _shiftService.GetOpenShift(null);
        if (shift is null)
        {
            MessageBox.Show("لا توجد وردية مفتوحة.", Title, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var window = new CloseShiftWindow(shift) { Owner = this };
        if (window.ShowDialog() == true)
        {
            // Once the shift is confirmed closed, the sales window closes too.
            Close();
        }
    }

    /// <summary>
    /// Restores only part of the saved header: customer, store, cash account, cost center, notes,
    /// reference, invoice discount and paid amount. The remaining totals are rebuilt from the
    /// restored lines.
    /// </summary>
    private void LoadSuspendedInvoice(SalesInvoiceRecord invoice)
    {
        // Combos are matched through `SelectedValue`, so an id that is not in a combo's current
        // items leaves that combo with no selection.
        CustomerComboBox.SelectedValue = invoice.CustomerId;
        StoreComboBox.SelectedValue = invoice.StoreAccountId;
        CashAccountComboBox.SelectedValue = invoice.CashAccountId;
        CostCenterComboBox.SelectedValue = invoice.CostCenterId;
        NotesTextBox.Text = invoice.Notes;
        ReferenceNumberTextBox.Text = invoice.ReferenceNumber;
        // Invariant culture keeps the decimal point as `.` regardless of the machine's locale.
        InvoiceDiscountTextBox.Text = invoice.InvoiceDiscount.ToString(CultureInfo.InvariantCulture);
        PaidAmountTextBox.Text = invoice.PaidAmount.ToString(CultureInfo.InvariantCulture);
        // Replaces the lines outright. Nothing already on screen is merged with the restored
        // invoice.
        _lines.Clear();
        foreach (var line in invoice.Lines)
        {
            var viewModel = new SalesInvoiceLineViewModel
            {
                ItemId = line.ItemId, ItemCode = line.ItemCode, ItemType = line.ItemType, ArabicName = line.ArabicName, ItemNote = line.ItemNote, GroupId = line.GroupId, GroupName = line.GroupName, BrandId = line.BrandId, BrandName = line.BrandName, Quantity = line.Quantity, Cost = line.Cost, DiscountAmount = line.DiscountAmount, DiscountPercent = line.DiscountPercent, Barcode = line.Barcode, UnitId = line.UnitId, UnitCode = line.UnitCode, UnitName = line.UnitName, Factor = line.Factor, AvailableQuantityUnit = line.AvailableQuantityUnit,
                TaxId = line.TaxId, TaxName = line.TaxName, TaxType = line.TaxType, TaxRate = line.TaxRate, TaxAmount = line.TaxAmount
            };
            // Each rebuilt line gets the window's current tax list as its choices, while keeping
            // the tax values saved on the line.
            foreach (var tax in _taxes)
            {
                viewModel.AvailableTaxes.Add(tax);
            }

            foreach (var tracking in line.TrackingEntries)
            {
                viewModel.TrackingEntries.Add(tracking);
            }

            // Subscribing the handler keeps edits to restored lines flowing into the same change
            // handling that other lines use.
            viewModel.PropertyChanged += Line_PropertyChanged;
            _lines.Add(viewModel);
        }

        // Runs after all lines are added so the summary reflects the full restored invoice.
        RecalculateSummary();
        UpdateSaveButtonsVisibility();
    }

    private void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        RefreshScreen();
    }

    /// <summary>
    /// Marking the click handled and remembering the box lets the GotFocus raised by `Focus()` skip
    /// its own dialog. Without this, one tap would open the pad twice.
    /// </summary>
    private void TouchNumberTextBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not TextBox textBox)
        {
            return;
        }

        e.Handled = true;
        _touchNumberJustOpenedFor = textBox;
        textBox.Focus();
        ShowTouchNumberDialog(textBox);
    }

    private void TouchNumberTextBox_GotFocus(object sender, RoutedEventArgs e)
    {
        // `_touchNumberDialogOpen` stops focus changes that happen while a pad is showing from
        // opening another one.
        if (sender is not TextBox textBox || _touchNumberDialogOpen)
        {
            return;
        }

        // This focus came from the click handler above, which opens the pad itself, so the marker
        // is cleared once and nothing else happens.
        if (ReferenceEquals(_touchNumberJustOpenedFor, textBox))
        {
            _touchNumberJustOpenedFor = null;
            return;
        }

        ShowTouchNumberDialog(textBox);
    }

    private void ShowTouchNumberDialog(TextBox textBox)
    {
        // Read-only or disabled boxes never get the pad.
        if (_touchNumberDialogOpen || textBox.IsReadOnly || !textBox.IsEnabled)
        {
            return;
        }

        _touchNumberDialogOpen = true;

        try
        {
            var dialog = new TouchNumberPadWindow(textBox.Text)
            {
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            // Cancelling the pad leaves the text unchanged.
            if (dialog.ShowDialog() == true)
            {
                textBox.Text = dialog.Value;
                // Pushes the new text to any binding right away. A TextBox binding normally
                // updates only on lost focus, and the recalculation below needs the new value.
                textBox.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
                RecalculateSummary();
            }
        }
        finally
        {
            // Reset in `finally` so an exception from the dialog cannot leave the pad blocked for
            // good.
            _touchNumberDialogOpen = false;
        }
    }

    /// <summary>
    /// Take-away orders need no delivery employee, so the panel is hidden and its selection cleared
    /// before the header is laid out again.
    /// </summary>
    private void RestaurantTakeAwayButton_Click(object sender, RoutedEventArgs e)
    {
        SetRestaurantOrderMode("خارجي");
        _isRestaurantDeliverySelected = false;
        DeliveryEmployeePanel.Visibility = Visibility.Collapsed;
        DeliveryEmployeeComboBox.SelectedItem = null;
        ReflowHeaderFields();
        // Every mode handler calls `EnsureDeliveryLine` after setting the delivery flag, so the
        // delivery line follows the flag just set.
        EnsureDeliveryLine();
    }

    private void RestaurantDeliveryButton_Click(object sender, RoutedEventArgs e)
    {
        SetRestaurantOrderMode("توصيل");
        _isRestaurantDeliverySelected = true;
        DeliveryEmployeePanel.Visibility = Visibility.Visible;
        ReflowHeaderFields();
        EnsureDeliveryLine();
    }

    private void RestaurantAppButton_Click(object sender, RoutedEventArgs e)
    {
        SetRestaurantOrderMode("تطبيق");
        _isRestaurantDeliverySelected = false;
        DeliveryEmployeePanel.Visibility = Visibility.Collapsed;
        DeliveryEmployeeComboBox.SelectedItem = null;
        ReflowHeaderFields();
        EnsureDeliveryLine();
        LoadRestaurantLinkedLookups();

        // Entries that format to blank are dropped before the list is offered for selection.
        var apps = _deliveryApps
            .Select(app => FormatCodeName(app.Code, app.ArabicName))
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .ToList();

        var selectedApp = ShowSimpleSelectionDialog(
            "اختيار تطبيق التوصيل",
            apps,
            "لا توجد تطبيقات توصيل مسجلة. أضف التطبيقات من شاشة تطبيقات التوصيل أولاً.");

        // Closing the selection without a choice still leaves the app mode set. Only the app note
        // line is skipped.
        if (!string.IsNullOrWhiteSpace(selectedApp))
        {
            SetRestaurantNoteLine("تطبيق التوصيل:", selectedApp);
        }
    }

    private void RestaurantHallButton_Click(object sender, RoutedEventArgs e)
    {
        SetRestaurantOrderMode("صالة");
        _isRestaurantDeliverySelected = false;
        DeliveryEmployeePanel.Visibility = Visibility.Collapsed;
        DeliveryEmployeeComboBox.SelectedItem = null;
        RestaurantHallActionsPanel.Visibility = Visibility.Visible;
        ReflowHeaderFields();
        EnsureDeliveryLine();
        LoadRestaurantLinkedLookups();
    }

    /// <summary>
    /// Keeps exactly one order-type line first in the notes. It also drops any app, waiter or table
    /// lines and every blank line, while other text keeps its order. For example, notes of "order
    /// type: hall", "table: 5", "", "no onions" switched to delivery become "order type: delivery",
    /// "no onions".
    /// </summary>
    private void SetRestaurantOrderMode(string mode)
    {
        _restaurantOrderMode = mode;
        var current = NotesTextBox.Text ?? string.Empty;
        var lines = current
            .Split(new[] { "\r\n", "\n" }, StringSplitOptions.None)
            .Where(line => !line.TrimStart().StartsWith("نوع الطلب:", StringComparison.OrdinalIgnoreCase))
            .Where(line => !line.TrimStart().StartsWith("تطبيق التوصيل:", StringComparison.OrdinalIgnoreCase))
            .Where(line => !line.TrimStart().StartsWith("النادل:", StringComparison.OrdinalIgnoreCase))
            .Where(line => !line.TrimStart().StartsWith("الطاولة:", StringComparison.OrdinalIgnoreCase))
            .Where(line => !string.IsNullOrWhiteSpace(line))
            .ToList();

        lines.Insert(0, $"نوع الطلب: {mode}");
        NotesTextBox.Text = string.Join(Environment.NewLine, lines);

        // Only hall mode keeps a table. Leaving hall mode forgets the selected table and the
        // active order it belonged to.
        var hallMode = string.Equals(mode, "صالة", StringComparison.OrdinalIgnoreCase);
        RestaurantHallActionsPanel.Visibility = hallMode ? Visibility.Visible : Visibility.Collapsed;
        if (!hallMode)
        {
            _selectedRestaurantTable = null;
            _activeRestaurantOrder = null;
        }

        UpdateSelectedTableBadge();
        UpdateRestaurantModeButtons();
        ReflowHeaderFields();
        RecalculateSummary();
    }

    /// <summary>
    /// Exactly one of the four buttons is highlighted when the mode matches one of them; any other
    /// value leaves all four unhighlighted.
    /// </summary>
    private void UpdateRestaurantModeButtons()
    {
        SetRestaurantModeButtonActive(TakeAwayButton, string.Equals(_restaurantOrderMode, "خارجي", StringComparison.OrdinalIgnoreCase));
        SetRestaurantModeButtonActive(DeliveryButton, string.Equals(_restaurantOrderMode, "توصيل", StringComparison.OrdinalIgnoreCase));
        SetRestaurantModeButtonActive(AppDeliveryButton, string.Equals(_restaurantOrderMode, "تطبيق", StringComparison.OrdinalIgnoreCase));
        SetRestaurantModeButtonActive(HallButton, string.Equals(_restaurantOrderMode, "صالة", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A null button is skipped, so a layout that lacks one of the buttons still works.
    /// </summary>
    private void SetRestaurantModeButtonActive(Button? button, bool isActive)
    {
        if (button is null)
        {
            return;
        }

        button.Style = (Style)FindResource(isActive ? "PrimaryActionButtonStyle" : "SecondaryActionButtonStyle");
        button.Background = isActive ? (Brush)FindResource("PrimaryBlueBrush") : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EDF3FB"));
        button.Foreground = isActive ? Brushes.White : (Brush)FindResource("PrimaryBlueDarkBrush");
    }

    private void UpdatePaymentStatusVisual()
    {
        if (PaymentStatusComboBox is null)
        {
            return;
        }

        // With no item selected, the combo is styled as cash. Only the credit label gets the
        // second color pair.
        var selectedText = (PaymentStatusComboBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "كاش";
        if (string.Equals(selectedText, "آجل", StringComparison.OrdinalIgnoreCase))
        {
            PaymentStatusComboBox.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFF4E5"));
            PaymentStatusComboBox.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#9A5200"));
        }
        else
        {
            PaymentStatusComboBox.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E8F6EE"));
            PaymentStatusComboBox.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#146C43"));
        }
    }

    private void RestaurantWaiterButton_Click(object sender, RoutedEventArgs e)
    {
        LoadRestaurantLinkedLookups();

        // Reloads employees from the sync service on each click and keeps those whose type is
        // waiter, sorted by Arabic name, so newly added waiters appear without reopening the
        // window.
        _waiters = _linkedAccountingSyncService
            .SyncEmployees()
            .Where(c => IsEmployeeType(c, "نادل"))
            .OrderBy(d => d.ArabicName)
            .ToList();

        var waiters = _waiters
            .Select(waiter => FormatCodeName(waiter.Code, waiter.ArabicName))
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .ToList();

        var selectedWaiter = ShowSimpleSelectionDialog(
            "اختيار النادل",
            waiters,
            "لا يوجد موظفون من نوع نادل. أضف الموظفين من شاشة الموظفين وحدد نوع الموظف: نادل."
        );

        if (!string.IsNullOrWhiteSpace(selectedWaiter))
        {
            SetRestaurantNoteLine("النادل:", selectedWaiter);
        }
    }

    private void RestaurantTableButton_Click(object sender, RoutedEventArgs e)
    {
        LoadRestaurantLinkedLookups();
        var selectedTable = ShowRestaurantTableSelectionDialog();
        // A cancelled selection changes nothing.
        if (selectedTable is null)
        {
            return;
        }

        // Picking a table clears `_activeRestaurantOrder`, so a previous table's order is not
        // carried over to the new table.
        _selectedRestaurantTable = selectedTable;
        _activeRestaurantOrder = null;
        // The note records only the table's name, in the same tagged-line form that
        // `SetRestaurantOrderMode` strips when the mode changes.
        SetRestaurantNoteLine("الطاولة:", GetTableNameOnly(selectedTable));
        UpdateSelectedTableBadge();
    }
}

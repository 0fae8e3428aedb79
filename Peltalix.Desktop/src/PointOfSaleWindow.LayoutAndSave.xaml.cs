/*
 * Shows or hides the window's header panels, grid columns and buttons according to saved
 * field-visibility settings, and turns the window's current selections and totals into a stored
 * sales invoice. ApplyFieldVisibility loads the settings, picks the restaurant or point-of-sale
 * value for each field through GetEffectiveValue, and applies it. It then calls
 * ReflowHeaderFields, which rebuilds the header wrap panel from only the panels left visible.
 * Delivery handling keeps a single delivery service line in the shared _lines collection in step
 * with the delivery checkbox or the restaurant order mode. All three save buttons go through
 * SaveInvoice, which validates the selections, requires an open shift, stores the invoice,
 * optionally prints it and refreshes the screen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using ClosedXML.Excel;
using Microsoft.Win32;
using Peltalix.Desktop.Models;
using Peltalix.Desktop.Services;

namespace Peltalix.Desktop
{
    public partial class PointOfSaleWindow : Window
    {
        private void ApplyFieldVisibility()
        {
            // Load is called on every run rather than cached in the window, so each call applies
            // whatever the service returns at that moment.
            FieldVisibilitySettings settings = _fieldVisibilitySettingsService.Load();
            PosFieldsVisibilitySettings pos = settings.Pos;
            RestaurantFieldsVisibilitySettings restaurant = settings.Restaurant;
            string costCenterFieldType = GetEffectiveValue(pos.CostCenter, restaurant.CostCenter);

            // If any of these four controls is still null, the method returns before touching
            // anything, including the reflow. Controls that are not null-checked here or below are
            // assumed to exist whenever these four do.
            if (SaveAndPrintA4Button == null || SaveAndPrint80Button == null || PaidAmountTextBox == null || PaymentStatusComboBox == null)
            {
                return;
            }

            EntryDatePanel.Visibility = GetPanelVisibility(GetEffectiveValue(pos.EntryDate, restaurant.EntryDate));
            MovementDatePanel.Visibility = GetPanelVisibility(GetEffectiveValue(pos.MovementDate, restaurant.MovementDate));
            EntryCodePanel.Visibility = GetPanelVisibility(GetEffectiveValue(pos.EntryCode, restaurant.EntryCode));
            VoucherCodePanel.Visibility = GetPanelVisibility(GetEffectiveValue(pos.VoucherCode, restaurant.VoucherCode));
            // These three panels are set only on the restaurant screen; on the point-of-sale
            // screen they keep their current visibility. The later PaymentStatusPanel assignment
            // resolves to the same restaurant value on this screen.
            if (IsRestaurantScreen)
            {
                StorePanel.Visibility = GetPanelVisibility(restaurant.Store);
                CashAccountPanel.Visibility = GetPanelVisibility(restaurant.CashAccount);
                PaymentStatusPanel.Visibility = GetPanelVisibility(restaurant.PaymentStatus);
            }
            TimePanel.Visibility = GetPanelVisibility(GetEffectiveValue(pos.Time, restaurant.Time));
            ReferenceNumberPanel.Visibility = GetPanelVisibility(GetEffectiveValue(pos.ReferenceNumber, restaurant.ReferenceNumber));
            AddCustomerIconPanel.Visibility = GetPanelVisibility(GetEffectiveValue(pos.AddCustomerIcon, restaurant.AddCustomerIcon));
            CustomerBalancePanel.Visibility = GetPanelVisibility(GetEffectiveValue(pos.CustomerBalance, restaurant.CustomerBalance));
            CostCenterPanel.Visibility = GetPanelVisibility(costCenterFieldType);
            // Only the controls checked for null here are optional; assigning to an unchecked
            // control that is missing would throw.
            if (SalesRepresentativePanel != null)
                SalesRepresentativePanel.Visibility = GetPanelVisibility(GetEffectiveValue(pos.SalesRepresentative, restaurant.SalesRepresentative));
            if (DriverPanel != null)
                DriverPanel.Visibility = GetPanelVisibility(GetEffectiveValue(pos.Driver, restaurant.Driver));
            PaymentStatusPanel.Visibility = GetPanelVisibility(GetEffectiveValue(pos.PaymentStatus, restaurant.PaymentStatus));
            DueDatePanel.Visibility = GetPanelVisibility(GetEffectiveValue(pos.DueDate, restaurant.DueDate));
            NotesPanel.Visibility = GetPanelVisibility(GetEffectiveValue(pos.Notes, restaurant.Notes));
            UnitColumn.Visibility = GetColumnVisibility(GetEffectiveValue(pos.Unit, restaurant.Unit));
            RateColumn.Visibility = GetColumnVisibility(GetEffectiveValue(pos.Rate, restaurant.Rate));
            // Unlike its neighbours, the item-notes column follows the restaurant setting on both
            // screens.
            if (ItemNotesColumn != null)
                ItemNotesColumn.Visibility = GetColumnVisibility(restaurant.ItemNotes);
            BarcodeColumn.Visibility = GetColumnVisibility(GetEffectiveValue(pos.Barcode, restaurant.Barcode));
            AvailableQuantityColumn.Visibility = GetColumnVisibility(GetEffectiveValue(pos.AvailableQuantity, restaurant.AvailableQuantity));
            SalePriceColumn.Visibility = GetColumnVisibility(GetEffectiveValue(pos.Price, restaurant.Price));
            GrossTotalColumn.Visibility = GetColumnVisibility(GetEffectiveValue(pos.GrossTotal, restaurant.GrossTotal));
            DiscountAmountColumn.Visibility = GetColumnVisibility(GetEffectiveValue(pos.DiscountAmount, restaurant.DiscountAmount));
            DiscountPercentColumn.Visibility = GetColumnVisibility(GetEffectiveValue(pos.DiscountPercent, restaurant.DiscountPercent));
            NetAfterDiscountColumn.Visibility = GetColumnVisibility(GetEffectiveValue(pos.NetAfterDiscount, restaurant.NetAfterDiscount));
            TaxColumn.Visibility = GetColumnVisibility(GetEffectiveValue(pos.Tax, restaurant.Tax));
            TaxAmountColumn.Visibility = GetColumnVisibility(GetEffectiveValue(pos.TaxAmount, restaurant.TaxAmount));
            if (WithholdingTaxColumn != null)
                WithholdingTaxColumn.Visibility = GetColumnVisibility(GetEffectiveValue(pos.WithholdingTax, restaurant.WithholdingTax));
            if (WithholdingTaxAmountColumn != null)
                WithholdingTaxAmountColumn.Visibility = GetColumnVisibility(GetEffectiveValue(pos.WithholdingTaxAmount, restaurant.WithholdingTaxAmount));
            NetAfterTaxColumn.Visibility = GetColumnVisibility(GetEffectiveValue(pos.NetAfterTax, restaurant.NetAfterTax));
            CostColumn.Visibility = GetColumnVisibility(GetEffectiveValue(pos.CostColumn, restaurant.CostColumn));
            NetValueColumn.Visibility = GetColumnVisibility(GetEffectiveValue(pos.NetValue, restaurant.NetValue));
            InvoiceDiscountPanel.Visibility = GetPanelVisibility(GetEffectiveValue(pos.InvoiceDiscount, restaurant.InvoiceDiscount));
            InvoiceTotalPanel.Visibility = GetPanelVisibility(GetEffectiveValue(pos.InvoiceTotal, restaurant.InvoiceTotal));
            TotalTaxPanel.Visibility = GetPanelVisibility(GetEffectiveValue(pos.InvoiceTax, restaurant.InvoiceTax));
            if (TotalWithholdingTaxPanel != null)
                TotalWithholdingTaxPanel.Visibility = GetPanelVisibility(GetEffectiveValue(pos.InvoiceWithholdingTax, restaurant.InvoiceWithholdingTax));
            InvoiceDiscountTotalPanel.Visibility = GetPanelVisibility(GetEffectiveValue(pos.InvoiceDiscountTotal, restaurant.InvoiceDiscountTotal));
            InvoiceNetPanel.Visibility = GetPanelVisibility(GetEffectiveValue(pos.InvoiceNet, restaurant.InvoiceNet));
            PaidAmountPanel.Visibility = GetPanelVisibility(GetEffectiveValue(pos.PaidAmount, restaurant.PaidAmount));
            RemainingAmountPanel.Visibility = GetPanelVisibility(GetEffectiveValue(pos.RemainingAmount, restaurant.RemainingAmount));
            SaveAndPrintA4Button.Visibility = GetPanelVisibility(GetEffectiveValue(pos.SaveAndPrintA4, restaurant.SaveAndPrintA4));
            SaveAndPrint80Button.Visibility = GetPanelVisibility(GetEffectiveValue(pos.SaveAndPrint80, restaurant.SaveAndPrint80));

            // The restaurant action buttons are changed only on the restaurant screen; elsewhere
            // they keep their current visibility.
            if (IsRestaurantScreen)
            {
                if (TakeAwayButton != null) TakeAwayButton.Visibility = GetPanelVisibility(restaurant.TakeAway);
                if (DeliveryButton != null) DeliveryButton.Visibility = GetPanelVisibility(restaurant.Delivery);
                if (AppDeliveryButton != null) AppDeliveryButton.Visibility = GetPanelVisibility(restaurant.DeliveryApp);
                if (HallButton != null) HallButton.Visibility = GetPanelVisibility(restaurant.Hall);
                if (WaiterButton != null) WaiterButton.Visibility = GetPanelVisibility(restaurant.Waiter);
                if (TableButton != null) TableButton.Visibility = GetPanelVisibility(restaurant.Table);
                if (ReservedTablesButton != null) ReservedTablesButton.Visibility = GetPanelVisibility(restaurant.ReservedTables);
                if (MergeTablesButton != null) MergeTablesButton.Visibility = GetPanelVisibility(restaurant.MergeTables);
                if (SplitTablesButton != null) SplitTablesButton.Visibility = GetPanelVisibility(restaurant.SplitTables);
                if (MoveTablesButton != null) MoveTablesButton.Visibility = GetPanelVisibility(restaurant.MoveTables);
                if (SuspendInvoiceButton != null) SuspendInvoiceButton.Visibility = GetPanelVisibility(restaurant.HoldInvoice);
                if (SuspendedInvoicesButton != null) SuspendedInvoicesButton.Visibility = GetPanelVisibility(restaurant.HeldInvoices);
            }

            // With no selected item or no content, the payment method counts as the cash option.
            // The credit check is an ordinal, case-insensitive comparison with the credit literal.
            string selectedMethod = (PaymentStatusComboBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "كاش";
            bool isCredit = string.Equals(selectedMethod, "آجل", StringComparison.OrdinalIgnoreCase);
            // A credit sale always lets the user type a paid amount, and its due date follows the
            // setting. Any other method enables the paid amount only when its field is visible,
            // and hides the due date regardless of the setting, overriding the DueDatePanel
            // assignment above.
            if (isCredit)
            {
                PaidAmountTextBox.IsEnabled = true;
                DueDatePanel.Visibility = GetPanelVisibility(GetEffectiveValue(pos.DueDate, restaurant.DueDate));
            }
            else
            {
                PaidAmountTextBox.IsEnabled = FieldVisibilitySettingsService.IsVisible(GetEffectiveValue(pos.PaidAmount, restaurant.PaidAmount));
                DueDatePanel.Visibility = Visibility.Collapsed;
            }

            // Reflow runs last because it reads the Visibility that the assignments above have
            // just set.
            ReflowHeaderFields();
        }

        /// <summary>
        /// Rebuilds the header in the fixed order of the array. Because the panel flows right to
        /// left, CustomerPanel lands at the right edge and later panels follow leftward.
        /// </summary>
        private void ReflowHeaderFields()
        {
            if (HeaderFieldsWrapPanel == null) return;
            UIElement[] all = new UIElement[]
            {
                CustomerPanel, AddCustomerIconPanel, StorePanel, CashAccountPanel, PaymentStatusPanel, DueDatePanel,
                CostCenterPanel, DeliveryEmployeePanel, RestaurantModePanel, RestaurantHallActionsPanel,
                CustomerBalancePanel, SalesRepresentativePanel, DriverPanel, ReferenceNumberPanel, NotesPanel,
                TimePanel, VoucherCodePanel, EntryCodePanel, MovementDatePanel, EntryDatePanel, DeliveryCheckBoxPanel
            };
            // Clearing first means no panel is added while it is still a child of this wrap panel,
            // which WPF rejects.
            HeaderFieldsWrapPanel.Children.Clear();
            HeaderFieldsWrapPanel.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            HeaderFieldsWrapPanel.FlowDirection = FlowDirection.RightToLeft;
            foreach (UIElement el in all)
            {
                // Null panels and any panel that is not exactly Visible, including Hidden ones,
                // are left out, so they take no space in the wrap.
                if (el == null || el.Visibility != Visibility.Visible)
                {
                    continue;
                }

                if (el is FrameworkElement fe)
                {
                    fe.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
                }

                HeaderFieldsWrapPanel.Children.Add(el);
            }
        }

        private static Visibility GetPanelVisibility(string value)
        {
            // Any value the service does not treat as visible gives Collapsed, not Hidden, so the
            // element frees its space.
            return FieldVisibilitySettingsService.IsVisible(value) ? Visibility.Visible : Visibility.Collapsed;
        }

        private static Visibility GetColumnVisibility(string value)
        {
            // Same mapping as for panels: visible gives Visible and anything else gives Collapsed.
            return FieldVisibilitySettingsService.IsVisible(value) ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// The restaurant screen follows the restaurant setting of a field, every other screen the
        /// point-of-sale one.
        /// </summary>
        private string GetEffectiveValue(string posValue, string restaurantValue)
        {
            return IsRestaurantScreen ? restaurantValue : posValue;
        }

        /// <summary>
        /// Works on both screens, but only the point-of-sale screen lets the checkbox drive the
        /// delivery-employee panel. Unchecking it also clears the employee, so a later save stores
        /// empty employee fields instead of a stale choice.
        /// </summary>
        private void DeliveryCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            if (!IsRestaurantScreen)
            {
                DeliveryEmployeePanel.Visibility = DeliveryCheckBox.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
                ReflowHeaderFields();
                if (DeliveryCheckBox.IsChecked != true) DeliveryEmployeeComboBox.SelectedItem = null;
            }
            // Runs on both screens so the delivery line follows the new state.
            EnsureDeliveryLine();
        }

        /// <summary>
        /// An invoice counts as delivery if any one test holds. The notes test is an ordinal,
        /// case-sensitive substring search for the delivery order-type marker, so it applies on
        /// both screens.
        /// </summary>
        private bool IsDeliveryInvoice()
        {
            if (IsRestaurantScreen)
            {
                return _isRestaurantDeliverySelected || string.Equals(_restaurantOrderMode, "توصيل", StringComparison.OrdinalIgnoreCase) || NotesTextBox.Text.Contains("نوع الطلب: توصيل");
            }

            return DeliveryCheckBox.IsChecked == true || NotesTextBox.Text.Contains("نوع الطلب: توصيل");
        }

        /// <summary>
        /// Returns 0 when no customer is selected, when the customer has a blank region, or when no
        /// region matches.
        /// </summary>
        private decimal GetSelectedCustomerDeliveryValue()
        {
            if (CustomerComboBox.SelectedItem is not CustomerRecord customer || string.IsNullOrWhiteSpace(customer.RegionId))
                return 0;

            // The region list is read from regions.json through a new store instance on each call,
            // and the first region with a matching Id wins.
            LookupRecord? region = new LocalDataStoreService()
                .LoadList<LookupRecord>("regions.json")
                .FirstOrDefault(x => x.Id == customer.RegionId);
            return region?.DeliveryValue ?? 0;
        }

        /// <summary>
        /// Keeps at most one delivery line managed. The first line whose item type or Arabic name
        /// equals the delivery literal, ignoring case, is the one updated or removed; any further
        /// match is left alone.
        /// </summary>
        private void EnsureDeliveryLine()
        {
            SalesInvoiceLineViewModel? existing = _lines.FirstOrDefault(x =>
                string.Equals(x.ItemType, "توصيل", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(x.ArabicName, "توصيل", StringComparison.OrdinalIgnoreCase));

            if (IsDeliveryInvoice())
            {
                // For example, if the customer's region has a delivery value of 15, the line ends
                // up with Quantity 1 and Cost 15.
                decimal customerDelivery = GetSelectedCustomerDeliveryValue();
                if (existing == null)
                {
                    var line = new SalesInvoiceLineViewModel
                    {
                        ItemType = "توصيل",
                        ArabicName = "توصيل",
                        Quantity = 1,
                        Cost = customerDelivery,
                        UnitName = "خدمة",
                        Factor = 1
                    };
                    // Subscribing links the new line to the same change handler the other lines
                    // use; it is unsubscribed before removal below so a discarded line no longer
                    // reaches this window.
                    line.PropertyChanged += Line_PropertyChanged;
                    _lines.Add(line);
                }
                else
                {
                    // A reused line is reset to Quantity 1 and to the current customer's delivery
                    // value, overwriting any manual edit.
                    existing.Quantity = 1;
                    existing.Cost = customerDelivery;
                }
            }
            else if (existing != null)
            {
                existing.PropertyChanged -= Line_PropertyChanged;
                _lines.Remove(existing);
            }

            // Totals and save buttons are refreshed on every path, including when nothing changed.
            RecalculateSummary();
            UpdateSaveButtonsVisibility();
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // Saves without printing; the small-paper flag is then ignored.
            SaveInvoice(false, false);
        }

        private void SaveAndPrintA4Button_Click(object sender, RoutedEventArgs e)
        {
            SaveInvoice(true, false);
        }

        private void SaveAndPrintSmallButton_Click(object sender, RoutedEventArgs e)
        {
            // The small button prints on the 80mm format.
            SaveInvoice(true, true);
        }

        /// <summary>
        /// Checks run in this order: customer, store, at least one line, the restaurant hall
        /// branch, an open shift, then the cash account. Each failure stops the save with nothing
        /// stored.
        /// </summary>
        private void SaveInvoice(bool printAfterSave, bool smallPaper)
        {
            if (CustomerComboBox.SelectedItem is not CustomerRecord customer)
            {
                MessageBox.Show("اختر العميل أولاً.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (StoreComboBox.SelectedItem is not AccountingAccount store)
            {
                MessageBox.Show("اختر المخزن أولاً.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (_lines.Count == 0)
            {
                MessageBox.Show("أضف صنفًا واحدًا على الأقل قبل الحفظ.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // An open hall order that is not being finalized is stored as an open order and sent
            // to the kitchen instead. This return comes before the shift check, so such orders
            // need no open shift.
            if (IsRestaurantScreen && string.Equals(_restaurantOrderMode, "صالة", StringComparison.OrdinalIgnoreCase) && !_finalizingHallOrder)
            {
                SaveRestaurantOpenOrderAndPrintKitchen();
                return;
            }

            // A null shift ends the save quietly; this method shows no message for it.
            ShiftRecord? shift = _shiftService.EnsureOpenShift(this);
            if (shift == null)
            {
                return;
            }

            var paymentStatus = (PaymentStatusComboBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "كاش";
            var cashAccount = CashAccountComboBox.SelectedItem as AccountingAccount;
            // The cash account is required only for the cash option. Credit sales can be saved
            // without one and then store empty cash-account fields.
            if (string.Equals(paymentStatus, "كاش", StringComparison.OrdinalIgnoreCase) && cashAccount == null)
            {
                MessageBox.Show("اختر الخزينة أولاً.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var costCenter = CostCenterComboBox.SelectedItem as CostCenterRecord;
            // Totals are parsed back from the summary text boxes rather than recomputed, so they
            // match whatever RecalculateSummary last displayed. The hall fields can be non-zero
            // only when a hall order is being finalized, since other hall orders returned earlier.
            // A negative hall service percent is clamped to 0, so -5 is stored as 0. Empty date
            // pickers fall back to today.
            var invoice = new SalesInvoiceRecord
            {
                InvoiceType = _invoiceType,
                ShiftId = shift.Id,
                VoucherCode = VoucherCodeTextBox.Text.Trim(),
                EntryCode = EntryCodeTextBox.Text.Trim(),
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
                RestaurantOrderMode = IsRestaurantScreen ? _restaurantOrderMode : string.Empty,
                HallServicePercent = IsRestaurantScreen && string.Equals(_restaurantOrderMode, "صالة", StringComparison.OrdinalIgnoreCase)
                    ? Math.Max(0, _defaultDataSettingsService.Load().Restaurant.HallServicePercent)
                    : 0,
                HallServiceAmount = IsRestaurantScreen && string.Equals(_restaurantOrderMode, "صالة", StringComparison.OrdinalIgnoreCase)
                    ? ParseDecimal(HallServiceTextBox?.Text)
                    : 0,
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
                Lines = _lines.Select(x => x.ToRecord()).ToList()
            };

            // The invoice is saved before the open order is deleted, so an exception from Save
            // leaves the open order in place.
            _service.Save(invoice);

            if (_finalizingHallOrder && _activeRestaurantOrder != null)
            {
                // Once a finalized hall order is stored as an invoice, its open-order record is
                // removed.
                _restaurantOpenOrdersService.Delete(_activeRestaurantOrder.Id);
            }

            // Every completed save records the store and cash account on the shift, passing empty
            // strings when no cash account is chosen.
            _shiftService.AttachShiftStoreAndSafe(
                shift.Id,
                store.Id,
                store.ArabicName,
                cashAccount?.Id ?? string.Empty,
                cashAccount?.ArabicName ?? string.Empty);

            if (printAfterSave)
            {
                // The small-paper flag selects the 80mm layout; otherwise the invoice prints on
                // A4.
                VoucherPrintService.Print(invoice, smallPaper ? "80mm" : "A4");
            }

            // The suffix names the paper size only when printing was requested; otherwise it is
            // empty.
            string printMessage = printAfterSave
                ? (smallPaper ? " وتم تجهيز طباعة 8 سم." : " وتم تجهيز طباعة A4.")
                : string.Empty;
            MessageBox.Show($"تم حفظ فاتورة {_screenTitle} بنجاح.{printMessage}",
                Title,
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            // MessageBox.Show is modal, so the screen is refreshed only after the user dismisses
            // the confirmation.
            RefreshScreen();
        }
    }
}

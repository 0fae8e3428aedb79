/*
 * Builds a purchase-return voucher from an existing purchase invoice: on load it fills header
 * fields from the invoice and creates one editable grid row per original line, capped at the
 * quantity not yet returned. Every row edit, payment-status change or paid-amount edit recomputes
 * the displayed totals through RecalculateSummary. Saving keeps only rows with a positive returned
 * quantity, copies the header and the totals (parsed back from their text boxes) into a
 * PurchaseReturnRecord, hands it to PurchaseReturnService, optionally prints it, then closes with
 * DialogResult true. SavedSuccessfully tells the caller whether a save happened.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Peltalix.Desktop.Models;
using Peltalix.Desktop.Services;

namespace Peltalix.Desktop
{
    public partial class PurchaseReturnWindow : Window
    {
        private readonly PurchaseInvoiceRecord _originalInvoice;
        private readonly PurchaseReturnService _service = new PurchaseReturnService();
        /// <summary>
        /// Grid rows; the same collection is bound as ItemsSource on load, so clearing or adding
        /// here updates the grid directly.
        /// </summary>
        private readonly System.Collections.ObjectModel.ObservableCollection<PurchaseReturnLineViewModel> _lines =
            new System.Collections.ObjectModel.ObservableCollection<PurchaseReturnLineViewModel>();

        /// <summary>
        /// Set only after the service save call returns, so an exception from it leaves this false.
        /// </summary>
        public bool SavedSuccessfully { get; private set; }

        public PurchaseReturnWindow(PurchaseInvoiceRecord originalInvoice)
        {
            _originalInvoice = originalInvoice;
            try
            {
                InitializeComponent();
                // InitializeScreen is deferred to Loaded; if InitializeComponent throws, this
                // handler is never attached and the fallback content below is shown instead.
                Loaded += PurchaseReturnWindow_Loaded;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"تعذر فتح شاشة مرتجع المشتريات.\n{ex}", "مرتجع المشتريات", MessageBoxButton.OK, MessageBoxImage.Error);
                Content = new Grid
                {
                    Children =
                    {
                        new TextBlock { Text = "تعذر فتح شاشة مرتجع المشتريات.", FontSize = 24, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
                    }
                };
            }
        }

        private void PurchaseReturnWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // The grid is bound before InitializeScreen fills _lines, so rows appear as they
                // are added.
                if (LinesDataGrid != null)
                {
                    LinesDataGrid.ItemsSource = _lines;
                }

                InitializeScreen();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"تعذر تحميل بيانات مرتجع المشتريات.\n{ex}", "مرتجع المشتريات", MessageBoxButton.OK, MessageBoxImage.Error);
                // Any failure while loading closes the window rather than leaving a half-filled
                // voucher.
                Close();
            }
        }

        private void InitializeScreen()
        {
            VoucherCodeTextBox.Text = _service.NextVoucherCode();
            EntryCodeTextBox.Text = _service.NextEntryCode();
            OriginalVoucherCodeTextBox.Text = _originalInvoice.VoucherCode;
            EntryDatePicker.SelectedDate = DateTime.Today;
            MovementDatePicker.SelectedDate = DateTime.Today;
            TimeTextBox.Text = DateTime.Now.ToString("HH:mm:ss");
            StoreTextBox.Text = _originalInvoice.StoreAccountName;
            CashAccountTextBox.Text = string.IsNullOrWhiteSpace(_originalInvoice.CashAccountName) ? "-" : _originalInvoice.CashAccountName;
            OriginalPaymentStatusTextBox.Text = _originalInvoice.PaymentStatus;
            // Shows "code - name", or "-" when the invoice has no cost center name.
            CostCenterTextBox.Text = string.IsNullOrWhiteSpace(_originalInvoice.CostCenterName) ? "-" : _originalInvoice.CostCenterCode + " - " + _originalInvoice.CostCenterName;
            OriginalAddedDateTextBox.Text = _originalInvoice.AddedDate;
            OriginalMovementDateTextBox.Text = _originalInvoice.MovementDate.ToString("yyyy-MM-dd");
            SupplierTextBox.Text = _originalInvoice.SupplierName;
            // Changing the selection raises SelectionChanged, which already runs
            // RecalculateSummary before any rows exist.
            ReturnPaymentStatusComboBox.SelectedIndex = 0;
            NotesTextBox.Text = string.Empty;

            // Keyed by original line Id; lines that have never been returned have no entry.
            var returnedQuantities = _service.GetReturnedQuantitiesByOriginalLine(_originalInvoice.Id);
            _lines.Clear();

            foreach (var line in _originalInvoice.Lines)
            {
                decimal alreadyReturned;
                // When the key is missing, TryGetValue sets alreadyReturned to 0, so the whole
                // original quantity is available.
                returnedQuantities.TryGetValue(line.Id, out alreadyReturned);
                // Example: quantity 10 with 4 already returned gives 6; with 12 already returned
                // the difference is negative and is clamped to 0.
                decimal remaining = Math.Max(0m, line.Quantity - alreadyReturned);

                var returnLine = new PurchaseReturnLineViewModel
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
                    Cost = line.Cost,
                    DiscountPerUnit = line.UnitDiscount,
                    TaxId = line.TaxId,
                    TaxName = line.TaxName,
                    TaxType = line.TaxType,
                    TaxRate = line.TaxRate,
                    TrackingEntries = line.TrackingEntries.ToList()
                };

                // Any property change on a row, such as a new returned quantity, refreshes the
                // totals.
                returnLine.PropertyChanged += Line_PropertyChanged;
                _lines.Add(returnLine);
            }

            RecalculateSummary();
        }

        private void ReturnPaymentStatusComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged can fire while the named controls are still null; recalculating
            // then would have nothing to write to.
            if (PaidAmountTextBox == null)
            {
                return;
            }

            RecalculateSummary();
        }

        private void PaidAmountTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            RecalculateSummary();
        }

        private void Line_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            RecalculateSummary();
        }

        private void RecalculateSummary()
        {
            // Returns early until every target text box exists, so early events are ignored.
            if (PaidAmountTextBox == null || ReturnPaymentStatusComboBox == null || TotalDiscountTextBox == null ||
                TotalBeforeTaxTextBox == null || TotalTaxTextBox == null || TotalAfterTaxTextBox == null ||
                TotalReturnAmountTextBox == null)
            {
                return;
            }

            // Discount counts only the quantity being returned, for example 2 units at 1.5
            // discount each give 3.00.
            decimal totalDiscount = _lines.Sum(x => x.ReturnedQuantity * x.DiscountPerUnit);
            decimal totalBeforeTax = _lines.Sum(x => x.BeforeTaxTotal);
            decimal totalTax = _lines.Sum(x => x.TaxAmount);
            // After-tax total is before-tax plus tax, while the return amount is summed separately
            // from each row's ReturnLineTotal.
            decimal totalAfterTax = totalBeforeTax + totalTax;
            decimal totalReturnAmount = _lines.Sum(x => x.ReturnLineTotal);
            // With no item selected, the status falls back to the same literal it is compared with
            // below, so the cash branch is taken.
            string status = (ReturnPaymentStatusComboBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "كاش";

            // In cash mode the paid amount is forced to the full return amount and locked; in any
            // other mode the box becomes editable and keeps whatever text it has.
            if (string.Equals(status, "كاش", StringComparison.OrdinalIgnoreCase))
            {
                PaidAmountTextBox.IsReadOnly = true;
                // Writing the text raises TextChanged, which runs this method again.
                PaidAmountTextBox.Text = totalReturnAmount.ToString("N2");
            }
            else
            {
                PaidAmountTextBox.IsReadOnly = false;
            }

            TotalDiscountTextBox.Text = totalDiscount.ToString("N2");
            TotalBeforeTaxTextBox.Text = totalBeforeTax.ToString("N2");
            TotalTaxTextBox.Text = totalTax.ToString("N2");
            TotalAfterTaxTextBox.Text = totalAfterTax.ToString("N2");
            TotalReturnAmountTextBox.Text = totalReturnAmount.ToString("N2");
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            SaveReturn(printAfterSave: false);
        }

        private void SaveAndPrintButton_Click(object sender, RoutedEventArgs e)
        {
            SaveReturn(printAfterSave: true);
        }

        private void SaveReturn(bool printAfterSave)
        {
            // Rows left at zero are dropped; at least one row must have a positive returned
            // quantity before anything is saved.
            var lines = _lines.Where(x => x.ReturnedQuantity > 0m).ToList();
            if (lines.Count == 0)
            {
                MessageBox.Show("أدخل كمية مرتجعة في سطر واحد على الأقل.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var record = new PurchaseReturnRecord
            {
                VoucherCode = VoucherCodeTextBox.Text,
                EntryCode = EntryCodeTextBox.Text,
                OriginalInvoiceId = _originalInvoice.Id,
                OriginalVoucherCode = _originalInvoice.VoucherCode,
                OriginalEntryCode = _originalInvoice.EntryCode,
                SupplierId = _originalInvoice.SupplierId,
                SupplierName = _originalInvoice.SupplierName,
                SupplierAccountCode = _originalInvoice.SupplierAccountCode,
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
                ReturnPaymentStatus = (ReturnPaymentStatusComboBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "كاش",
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
            SavedSuccessfully = true;
            // Printing happens only after the save call has returned.
            if (printAfterSave)
            {
                VoucherPrintService.Print(savedRecord, "A4");
            }
            MessageBox.Show(printAfterSave ? "تم حفظ وطباعة مرتجع المشتريات بنجاح." : "تم حفظ مرتجع المشتريات بنجاح.", Title, MessageBoxButton.OK, MessageBoxImage.Information);
            // Setting DialogResult requires the window to have been opened with ShowDialog.
            DialogResult = true;
            Close();
        }

        private static decimal ParseDecimal(string value)
        {
            decimal result;
            // Invariant culture is tried first: "1,234.50" parses to 1234.50 because
            // NumberStyles.Any allows group separators.
            if (decimal.TryParse(value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out result))
            {
                return result;
            }
            // Falls back to the current culture, which N2 formatting also uses.
            if (decimal.TryParse(value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out result))
            {
                return result;
            }
            // Empty or unparsable text becomes 0 rather than throwing.
            return 0m;
        }
    }
}

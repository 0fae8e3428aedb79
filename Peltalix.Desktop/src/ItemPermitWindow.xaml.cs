/*
 * Runs one dialog for entering a goods permit. The constructor binds the lines grid to an
 * in-memory collection, fills the lookup combos from ItemPermitService, loads either fresh
 * defaults or the passed record, then computes totals and hides fields. AddLineButton_Click builds
 * each line from the item, unit, quantity, price and tax pickers, and every change to the lines or
 * to the paid amount reruns RecalculateTotals. SaveButton_Click checks the partner, store, lines
 * and cash account, copies the form onto the existing record or a new one, and hands it to the
 * service. When the save succeeds, the window closes with a true dialog result.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Peltalix.Desktop.Models;
using Peltalix.Desktop.Services;

namespace Peltalix.Desktop
{
    /// <summary>
    /// Adds or edits one goods permit: "استلام" (received from a supplier) or any other type, the
    /// issue side (given to a customer). The permit and its lines are saved through
    /// ItemPermitService; the record passed in is changed only when the permit is saved.
    /// </summary>
    public partial class ItemPermitWindow : Window
    {
        /// <summary>
        /// Name shown for the empty-id tax entry, and written onto lines added without a tax.
        /// </summary>
        private const string NoTaxName = "بدون ضريبة";
        /// <summary>
        /// Tax type whose rate is a percentage of the line amount; a line whose tax has no type is
        /// treated as this type.
        /// </summary>
        private const string PercentTaxType = "نسبة";

        private readonly string _permitType;
        /// <summary>
        /// Null means a new permit; otherwise it is the permit being edited, whose fields and lines
        /// fill the form and are overwritten on save.
        /// </summary>
        private readonly ItemPermitRecord? _record;
        private readonly ItemPermitService _service = new();
        private readonly FieldVisibilitySettingsService _fieldVisibilitySettingsService = new();
        /// <summary>
        /// The grid's source: lines are added and removed here, and a new list of them is put on
        /// the record at save.
        /// </summary>
        private readonly ObservableCollection<ItemPermitLineRecord> _lines = new();

        /// <summary>
        /// Every type other than the receipt string counts as an issue, which picks customers over
        /// suppliers, the sale price over cost, and the issue visibility section.
        /// </summary>
        private bool IsReceipt => _permitType == "استلام";

        public ItemPermitWindow(string permitType, ItemPermitRecord? record)
        {
            _permitType = permitType;
            _record = record;
            InitializeComponent();

            Title = IsReceipt ? "إذن استلام بضاعة" : "إذن صرف بضاعة";
            TitleTextBlock.Text = record is null ? Title : $"{Title} - {record.VoucherCode}";
            PartnerLabel.Text = IsReceipt ? "المورد" : "العميل";
            LinesDataGrid.ItemsSource = _lines;
            // Lookups must be filled before LoadRecord, which selects the saved partner, store and
            // cash account by searching each combo box's ItemsSource.
            LoadLookups();
            LoadRecord();
            // Totals come after LoadRecord so an edited permit opens with the sum of its saved
            // lines.
            RecalculateTotals();
            ApplyFieldVisibility();
        }

        /// <summary>
        /// A receipt follows the goods-receipt section of the field-visibility settings and an
        /// issue the goods-issue section, for the fields this window has.
        /// </summary>
        private void ApplyFieldVisibility()
        {
            var settings = _fieldVisibilitySettingsService.Load();
            var receipt = settings.GoodsReceipt;
            var issue = settings.GoodsIssue;
            // The goods-receipt section has no voucher code or gross total to hide.
            VoucherCodePanel.Visibility = GetPanelVisibility(IsReceipt ? null : issue.VoucherCode);
            MovementDatePanel.Visibility = GetPanelVisibility(IsReceipt ? receipt.MovementDate : issue.MovementDate);
            PaymentStatusPanel.Visibility = GetPanelVisibility(IsReceipt ? receipt.PaymentStatus : issue.PaymentStatus);
            TaxPanel.Visibility = GetPanelVisibility(IsReceipt ? receipt.Tax : issue.Tax);
            NotesPanel.Visibility = GetPanelVisibility(IsReceipt ? receipt.Notes : issue.Notes);
            GrossTotalColumn.Visibility = GetPanelVisibility(IsReceipt ? null : issue.GrossTotal);
            // The line tax column follows the tax picker, so hiding the picker also hides the tax
            // names on the lines.
            TaxColumn.Visibility = TaxPanel.Visibility;
            TaxValueColumn.Visibility = GetPanelVisibility(IsReceipt ? receipt.TaxValue : issue.TaxValue);
            LayoutCompactionHelper.CompactGridColumns(HeaderGrid);
            LayoutCompactionHelper.CompactGridColumns(EntryGrid);
            LayoutCompactionHelper.CompactGridColumns(FooterGrid);
        }

        private static Visibility GetPanelVisibility(string? value)
            => FieldVisibilitySettingsService.IsVisible(value) ? Visibility.Visible : Visibility.Collapsed;

        private void LoadLookups()
        {
            // Suppliers and customers are reduced to the same PartnerOption shape, so the save
            // code reads one type whichever side this is.
            PartnerComboBox.ItemsSource = IsReceipt
                ? _service.LoadSuppliers().Select(x => new PartnerOption(x.Id, x.ArabicName, x.AccountCode)).ToList()
                : _service.LoadCustomers().Select(x => new PartnerOption(x.Id, x.ArabicName, x.AccountCode)).ToList();
            StoreComboBox.ItemsSource = _service.LoadStores();
            CashAccountComboBox.ItemsSource = _service.LoadCashAccounts();
            ItemComboBox.ItemsSource = _service.LoadItems();
            // The first entry stands for no tax, so a line can always be added without one.
            TaxComboBox.ItemsSource = new[] { new TaxRecord { Id = string.Empty, ArabicName = NoTaxName, Rate = 0m } }
                .Concat(_service.LoadTaxes())
                .ToList();
            TaxComboBox.SelectedIndex = 0;
            // LoadRecord and SaveButton_Click compare the selection against these exact strings,
            // so they must stay identical there.
            PaymentStatusComboBox.ItemsSource = new[] { "كاش", "آجل" };
        }

        private void LoadRecord()
        {
            if (_record is null)
            {
                // The code shown for a new permit is a preview; SaveButton_Click calls
                // NextVoucherCode again when it builds the new record.
                VoucherCodeTextBox.Text = _service.NextVoucherCode(_permitType);
                MovementDatePicker.SelectedDate = DateTime.Today;
                PaymentStatusComboBox.SelectedItem = "كاش";
                PaidAmountTextBox.Text = "0";
                return;
            }

            VoucherCodeTextBox.Text = _record.VoucherCode;
            MovementDatePicker.SelectedDate = _record.MovementDate;
            // A saved partner, store or cash account that is no longer in the lookup lists leaves
            // its combo box empty, so saving asks for the partner or store again.
            PartnerComboBox.SelectedItem = (PartnerComboBox.ItemsSource as IEnumerable<PartnerOption>)?.FirstOrDefault(x => x.Id == _record.PartnerId);
            StoreComboBox.SelectedItem = (StoreComboBox.ItemsSource as IEnumerable<AccountingAccount>)?.FirstOrDefault(x => x.Id == _record.StoreAccountId);
            CashAccountComboBox.SelectedItem = (CashAccountComboBox.ItemsSource as IEnumerable<AccountingAccount>)?.FirstOrDefault(x => x.Id == _record.CashAccountId);
            // An empty saved status falls back to the cash option so the status combo never starts
            // blank.
            PaymentStatusComboBox.SelectedItem = string.IsNullOrWhiteSpace(_record.PaymentStatus) ? "كاش" : _record.PaymentStatus;
            // Written in the invariant culture, which ParseDecimal tries first when reading it
            // back.
            PaidAmountTextBox.Text = _record.PaidAmount.ToString(CultureInfo.InvariantCulture);
            NotesTextBox.Text = _record.Notes;
            // The record's own line objects go into the grid; deleting one removes it only from
            // _lines until save replaces the record's Lines.
            foreach (var line in _record.Lines)
                _lines.Add(line);
        }

        private void ItemComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var item = ItemComboBox.SelectedItem as BeginningInventoryItemLookup;
            // Clearing the item, as AddLineButton_Click does, sets both to null and empties the
            // unit list.
            UnitComboBox.ItemsSource = item?.Units;
            UnitComboBox.SelectedItem = item?.DefaultUnit;
        }

        /// <summary>
        /// Also runs when ItemComboBox_SelectionChanged selects the default unit, so picking an
        /// item fills the price at once.
        /// </summary>
        private void UnitComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A receipt is priced at the unit's cost and an issue at its first sale price; either
            // can be changed before the line is added.
            if (UnitComboBox.SelectedItem is ItemUnitRecord unit)
                PriceTextBox.Text = (IsReceipt ? unit.Cost : unit.Price1).ToString(CultureInfo.InvariantCulture);
        }

        private void AddLineButton_Click(object sender, RoutedEventArgs e)
        {
            if (ItemComboBox.SelectedItem is not BeginningInventoryItemLookup item || UnitComboBox.SelectedItem is not ItemUnitRecord unit)
            {
                MessageBox.Show("اختر الصنف ووحدة القياس أولاً.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Unreadable or empty text parses as 0, so a missing quantity fails the check below.
            var quantity = ParseDecimal(QuantityTextBox.Text);
            var price = ParseDecimal(PriceTextBox.Text);
            if (quantity <= 0 || price < 0)
            {
                MessageBox.Show("الكمية يجب أن تكون أكبر من صفر والسعر لا يقل عن صفر.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var tax = TaxComboBox.SelectedItem as TaxRecord;
            var taxType = string.IsNullOrWhiteSpace(tax?.TaxType) ? PercentTaxType : tax.TaxType;
            // Example: a percent tax of 14 on 3 units at 10 gives 3 × 10 × 0.14 = 4.2; a tax of
            // another type with rate 5 gives 5 whatever the quantity.
            var taxRate = tax?.Rate ?? 0m;
            // As on invoice lines: no tax without a tax id or rate; a percent tax is taken of the
            // line amount, any other type adds its rate once per line.
            var taxAmount = string.IsNullOrWhiteSpace(tax?.Id) || taxRate <= 0m
                ? 0m
                : taxType == PercentTaxType ? quantity * price * (taxRate / 100m) : taxRate;

            // Barcode takes the unit's first barcode or empty, and Factor falls back to 1 when the
            // unit's factor is zero or negative.
            _lines.Add(new ItemPermitLineRecord
            {
                ItemId = item.ItemId,
                ItemCode = item.Code,
                ItemType = item.ItemType,
                ArabicName = item.ArabicName,
                Barcode = unit.GetBarcodes().FirstOrDefault() ?? string.Empty,
                UnitId = unit.UnitId,
                UnitCode = unit.UnitCode,
                UnitName = unit.UnitArabicName,
                Factor = unit.Factor <= 0 ? 1m : unit.Factor,
                Quantity = quantity,
                Price = price,
                TaxId = tax?.Id ?? string.Empty,
                TaxName = string.IsNullOrWhiteSpace(tax?.ArabicName) ? NoTaxName : tax.ArabicName,
                TaxType = taxType,
                TaxRate = taxRate,
                TaxAmount = taxAmount
            });

            // Clearing the item also empties the unit list, and the tax returns to the no-tax
            // entry for the next line.
            ItemComboBox.SelectedItem = null;
            QuantityTextBox.Clear();
            PriceTextBox.Clear();
            TaxComboBox.SelectedIndex = 0;
            RecalculateTotals();
        }

        private void DeleteLineButton_Click(object sender, RoutedEventArgs e)
        {
            // The delete button sits in each grid row, so its DataContext is that row's line.
            if ((sender as FrameworkElement)?.DataContext is not ItemPermitLineRecord line)
                return;

            _lines.Remove(line);
            RecalculateTotals();
        }

        private void PaidAmountTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            RecalculateTotals();
        }

        private void RecalculateTotals()
        {
            // TextChanged can fire while InitializeComponent is still creating later elements.
            if (TotalTextBox is null || RemainingTextBox is null)
                return;

            // Example: lines totalling 150 with 40 paid show 150.00 and 110.00; with 200 paid the
            // remaining shows 0.00 because Math.Max stops it at zero.
            var total = _lines.Sum(x => x.Total);
            TotalTextBox.Text = total.ToString("N2");
            RemainingTextBox.Text = Math.Max(0m, total - ParseDecimal(PaidAmountTextBox.Text)).ToString("N2");
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // Checks run in order (partner, store, at least one line, then the cash account for
            // cash), and each stops at its own warning.
            if (PartnerComboBox.SelectedItem is not PartnerOption partner)
            {
                MessageBox.Show(IsReceipt ? "اختر المورد أولاً." : "اختر العميل أولاً.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (StoreComboBox.SelectedItem is not AccountingAccount store)
            {
                MessageBox.Show("اختر المخزن أولاً.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (_lines.Count == 0)
            {
                MessageBox.Show("أضف صنفاً واحداً على الأقل.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // An empty status selection counts as cash; the paid amount is read the same way
            // whatever the status.
            var paymentStatus = PaymentStatusComboBox.SelectedItem as string ?? "كاش";
            var cash = CashAccountComboBox.SelectedItem as AccountingAccount;
            var paid = ParseDecimal(PaidAmountTextBox.Text);
            // A cash permit turns into a cash invoice, which both invoice services refuse without
            // the cash account it is paid from or into, even when nothing is paid yet.
            if (paymentStatus == "كاش" && cash is null)
            {
                MessageBox.Show("اختر حساب النقدية أولاً.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Editing reuses the passed record, so its identity and added stamp stay; a new record
            // gets a fresh code and the current user, date and time.
            var record = _record ?? new ItemPermitRecord
            {
                VoucherCode = _service.NextVoucherCode(_permitType),
                AddedDate = DateTime.Now.ToString("yyyy-MM-dd"),
                AddedTime = DateTime.Now.ToString("HH:mm:ss"),
                AddedBy = UserSessionService.CurrentUserName,
                Time = DateTime.Now.ToString("HH:mm:ss")
            };
            record.PermitType = _permitType;
            record.MovementDate = MovementDatePicker.SelectedDate ?? DateTime.Today;
            record.PartnerId = partner.Id;
            record.PartnerName = partner.Name;
            record.PartnerAccountCode = partner.AccountCode;
            record.StoreAccountId = store.Id;
            record.StoreAccountCode = store.AccountCode;
            record.StoreAccountName = store.ArabicName;
            // Without a cash account, which is allowed when the status is not cash, the three
            // fields are stored as empty strings.
            record.CashAccountId = cash?.Id ?? string.Empty;
            record.CashAccountCode = cash?.AccountCode ?? string.Empty;
            record.CashAccountName = cash?.ArabicName ?? string.Empty;
            record.PaymentStatus = paymentStatus;
            record.PaidAmount = paid;
            record.Notes = NotesTextBox.Text.Trim();
            // ToList makes a new list, so later changes to _lines do not reach the record.
            record.Lines = _lines.ToList();

            try
            {
                _service.Save(record);
            }
            catch (Exception ex)
            {
                // The exception message is shown and the window stays open with its entries, so
                // the user can correct them and save again.
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            MessageBox.Show($"تم حفظ الإذن رقم {record.VoucherCode}.", Title, MessageBoxButton.OK, MessageBoxImage.Information);
            // True tells the caller the permit was saved; Cancel closes without setting it, which
            // ShowDialog reports as false.
            DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private static decimal ParseDecimal(string? value)
        {
            // Tries the invariant culture first, then the current culture, and gives 0 for text
            // neither can read, including null or empty.
            if (decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var invariant))
                return invariant;
            return decimal.TryParse(value, NumberStyles.Any, CultureInfo.CurrentCulture, out var current) ? current : 0m;
        }

        /// <summary>
        /// A supplier or customer as the permit stores it.
        /// </summary>
        private sealed record PartnerOption(string Id, string Name, string AccountCode)
        {
            /// <summary>
            /// ToString gives the name the partner combo box displays.
            /// </summary>
            public override string ToString() => Name;
        }
    }
}

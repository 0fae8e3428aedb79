/*
 * Runs a WPF purchase-invoice entry screen. It loads suppliers, taxes, store and cash accounts,
 * cost centers and eligible items, lets the user pick an item and unit, gathers tracking or
 * variant quantities through dialogs, and appends lines to an observable collection bound to the
 * grid. Every line change and every summary input goes through RecalculateSummary, which writes
 * totals, net and remaining amounts into text boxes. Saving reads those displayed totals back into
 * a PurchaseInvoiceRecord. In edit mode it first cancels the original invoice through the audit
 * service, then saves a copy under a new id. After each save RefreshScreen reloads the lookups and
 * clears every input for the next invoice.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using Peltalix.Desktop.Models;
using Peltalix.Desktop.Services;

namespace Peltalix.Desktop;

public partial class PurchaseInvoiceWindow : Window
{
    /// <summary>
    /// Each window creates its own service instances and reuses them for every load, lookup and
    /// save made from it.
    /// </summary>
    private readonly PurchaseInvoiceService _service = new();
    private readonly ProductInventoryLookupService _lookupService = new();
    private readonly CostCentersService _costCentersService = new();
    private readonly DefaultDataSettingsService _defaultDataSettingsService = new();
    private readonly FieldVisibilitySettingsService _fieldVisibilitySettingsService = new();
    private readonly LinkedAccountingSyncService _linkedAccountingSyncService = new();
    /// <summary>
    /// _lines is the grid's ItemsSource. Lines added by AddLineButton_Click or LoadInvoiceForEdit
    /// are subscribed to Line_PropertyChanged, and DeleteLineButton_Click unsubscribes before
    /// removing one, so edits inside a line recalculate the summary.
    /// </summary>
    private readonly ObservableCollection<PurchaseInvoiceLineViewModel> _lines = [];
    /// <summary>
    /// Cached eligible items loaded by RefreshScreen. Search, the picker filter and the grid's unit
    /// handler all read this list rather than querying again, so items added elsewhere appear only
    /// after a refresh.
    /// </summary>
    private List<BeginningInventoryItemLookup> _items = [];
    private List<SupplierRecord> _suppliers = [];
    private List<TaxRecord> _taxes = [];
    private List<AccountingAccount> _stores = [];
    private List<AccountingAccount> _cashAccounts = [];
    private List<CostCenterRecord> _costCenters = [];
    /// <summary>
    /// _selectedItem and _pendingTracking describe the item in the entry row. ApplySelectedItem and
    /// ResetItemEntry both reset the pending tracking, so tracking rows never carry over from one
    /// item to another.
    /// </summary>
    private BeginningInventoryItemLookup? _selectedItem;
    private List<BeginningInventoryTrackingRecord> _pendingTracking = [];
    /// <summary>
    /// Set only by the edit constructor. While it is non-null, saving cancels this record and
    /// stores a replacement. SaveInvoice clears it afterwards, so later saves from the same window
    /// create new invoices.
    /// </summary>
    private PurchaseInvoiceRecord? _editingOriginalRecord;
    /// <summary>
    /// Keeps the edit record from being loaded again if Loaded is raised more than once, which
    /// would otherwise wipe lines the user has changed.
    /// </summary>
    private bool _editRecordLoaded;

    public PurchaseInvoiceWindow()
    {
        // If building the XAML throws, the error is shown and the window content is replaced with
        // a centered message instead of failing construction. Loaded is then never hooked, so none
        // of the data loading runs.
        try
        {
            InitializeComponent();
            Loaded += PurchaseInvoiceWindow_Loaded;
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                $"تعذر إنشاء شاشة فاتورة المشتريات.\n{ex}",
                "فاتورة المشتريات",
                MessageBoxButton.OK,
                MessageBoxImage.Error);

            Content = new Grid
            {
                Children =
                {
                    new TextBlock
                    {
                        Text = "تعذر فتح شاشة فاتورة المشتريات.",
                        FontSize = 24,
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                        VerticalAlignment = System.Windows.VerticalAlignment.Center
                    }
                }
            };
        }
    }

    /// <summary>
    /// Chains to the default constructor so the XAML exists first, then keeps the invoice to edit.
    /// The actual loading waits for the Loaded handler, after RefreshScreen has filled the combo
    /// boxes whose values LoadInvoiceForEdit selects.
    /// </summary>
    public PurchaseInvoiceWindow(PurchaseInvoiceRecord invoice)
        : this()
    {
        _editingOriginalRecord = invoice;
        Title = "تعديل فاتورة المشتريات";
    }

    private void PurchaseInvoiceWindow_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            // The grid is bound before RefreshScreen so the clear and every later add are shown as
            // they happen.
            LinesDataGrid.ItemsSource = _lines;
            RefreshScreen();

            // Edit data is applied after RefreshScreen so it overwrites the defaults and reset
            // values that RefreshScreen just set.
            if (_editingOriginalRecord != null && !_editRecordLoaded)
            {
                LoadInvoiceForEdit(_editingOriginalRecord);
                _editRecordLoaded = true;
            }

            FocusItemSearchInput();
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "تعذر فتح فاتورة المشتريات.\n" + ex.Message,
                "فاتورة المشتريات",
                MessageBoxButton.OK,
                MessageBoxImage.Error);

            // Any load failure shows only the exception message and closes the window, rather than
            // leaving a half-filled screen open.
            Close();
        }
    }

    private void FocusItemSearchInput()
    {
        // Focus is queued at ApplicationIdle, so it runs after the dispatcher has finished the
        // window's pending layout and input work instead of inside Loaded.
        Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.ApplicationIdle,
            new Action(() =>
            {
                // Sets logical focus, then keyboard focus. SelectAll lets the next typed or
                // scanned text replace any leftover search text.
                ItemSearchTextBox.Focus();
                Keyboard.Focus(ItemSearchTextBox);
                ItemSearchTextBox.SelectAll();
            }));
    }

    private void RefreshScreen()
    {
        // Every lookup list is reloaded from the services on each refresh, so suppliers, accounts,
        // taxes and items changed in other screens appear after Refresh or after a save.
        _suppliers = _service.LoadSuppliers();
        _taxes = _service.LoadTaxes();
        _stores = _service.LoadStoreAccounts();
        _cashAccounts = _service.LoadCashAccounts();
        _costCenters = _costCentersService.Load();
        _items = _service.LoadEligibleItems();

        SupplierComboBox.ItemsSource = _suppliers;
        StoreComboBox.ItemsSource = _stores;
        CashAccountComboBox.ItemsSource = _cashAccounts;
        CostCenterComboBox.ItemsSource = _costCentersService.GetAll(_costCenters);
        // Groups are ordered by SortOrder and then Code. Brands are ordered by Code only.
        ItemGroupComboBox.ItemsSource = _lookupService.LoadGroups()
            .OrderBy(x => x.SortOrder)
            .ThenBy(x => x.Code)
            .ToList();
        ItemBrandComboBox.ItemsSource = _lookupService.LoadBrands()
            .OrderBy(x => x.Code)
            .ToList();
        TaxComboBox.ItemsSource = _taxes;

        // Fresh voucher and entry codes are fetched on every refresh, including the one after each
        // save, so the next invoice gets new numbers.
        VoucherCodeTextBox.Text = _service.NextVoucherCode();
        EntryCodeTextBox.Text = _service.NextEntryCode();
        EntryDatePicker.SelectedDate = DateTime.Today;
        MovementDatePicker.SelectedDate = DateTime.Today;
        TimeTextBox.Text = DateTime.Now.ToString("HH:mm:ss");
        // Index 0 is the starting payment status. The due-date panel starts collapsed, and
        // UpdateDueDateVisibility reopens it only for the deferred status.
        PaymentStatusComboBox.SelectedIndex = 0;
        DueDatePanel.Visibility = Visibility.Collapsed;
        SupplierBalanceTextBox.Text = "0.00";
        InvoiceDiscountTextBox.Text = "0";
        PaidAmountTextBox.Text = "0";
        CashAccountComboBox.SelectedItem = null;
        CashAccountComboBox.Text = string.Empty;
        CostCenterComboBox.SelectedItem = null;
        CostCenterComboBox.Text = string.Empty;
        // The order matters. ResetItemEntry picks the no-tax entry, then ApplyDefaultSettings may
        // override supplier, store, payment status, tax and cash account. ApplyFieldVisibility
        // runs last, so the due-date panel reflects the payment status just chosen.
        ResetItemEntry();
        ApplyDefaultSettings();
        ApplyFieldVisibility();
        // Clearing the lines and recalculating zeroes every total and hides the save buttons,
        // because the grid is now empty.
        _lines.Clear();
        RecalculateSummary();
        UpdateSaveButtonsVisibility();
    }

    private void ApplyDefaultSettings()
    {
        // Only non-blank saved defaults are considered. Store, tax, cash account and payment
        // status are selected only when a match is found, so an unknown id leaves that box as
        // RefreshScreen set it.
        var defaults = _defaultDataSettingsService.Load();
        var purchases = defaults.Purchases;

        if (!string.IsNullOrWhiteSpace(purchases.SupplierId))
        {
            SupplierComboBox.SelectedValue = purchases.SupplierId;
        }

        if (!string.IsNullOrWhiteSpace(purchases.StoreId))
        {
            var savedStore = ResolveDefaultStore(purchases.StoreId);
            if (savedStore != null)
            {
                StoreComboBox.SelectedItem = savedStore;
            }
        }

        if (!string.IsNullOrWhiteSpace(purchases.PaymentStatus))
        {
            // Payment status is matched against the displayed content of the combo box items,
            // ignoring case.
            var paymentItem = PaymentStatusComboBox.Items
                .OfType<ComboBoxItem>()
                .FirstOrDefault(item => string.Equals(item.Content?.ToString(), purchases.PaymentStatus, StringComparison.OrdinalIgnoreCase));

            if (paymentItem != null)
            {
                PaymentStatusComboBox.SelectedItem = paymentItem;
            }
        }

        if (!string.IsNullOrWhiteSpace(purchases.TaxId))
        {
            var savedTax = _taxes.FirstOrDefault(x => x.Id == purchases.TaxId);
            if (savedTax != null)
            {
                TaxComboBox.SelectedItem = savedTax;
            }
        }

        if (!string.IsNullOrWhiteSpace(purchases.CashAccountId))
        {
            var savedCashAccount = ResolveDefaultCashAccount(purchases.CashAccountId);
            if (savedCashAccount != null)
            {
                CashAccountComboBox.SelectedItem = savedCashAccount;
            }
        }

        // The default discount is written with the invariant culture, so ParseDecimal's first,
        // invariant attempt reads it back unchanged. The paid amount always restarts at zero.
        InvoiceDiscountTextBox.Text = purchases.DiscountAmount.ToString(CultureInfo.InvariantCulture);
        PaidAmountTextBox.Text = "0";
    }

    /// <summary>
    /// Resolves a saved store id in two steps. First it looks for the id among the loaded stores.
    /// If that fails, it finds the id among the stores returned by the linked accounting sync and
    /// maps that store back to a loaded one by account code or Arabic name, ignoring case. The sync
    /// is called only when the direct lookup fails. It returns null when neither step matches.
    /// </summary>
    private AccountingAccount? ResolveDefaultStore(string savedStoreId)
    {
        var storeAccount = _stores.FirstOrDefault(x => string.Equals(x.Id, savedStoreId, StringComparison.OrdinalIgnoreCase));
        if (storeAccount != null)
        {
            return storeAccount;
        }

        // Example: a saved id that exists only in the sync result, with account code 1201, selects
        // the loaded store whose account code is 1201, or one with the same Arabic name.
        var linkedStore = _linkedAccountingSyncService.SyncStores()
            .FirstOrDefault(x => string.Equals(x.Id, savedStoreId, StringComparison.OrdinalIgnoreCase));

        if (linkedStore == null)
        {
            return null;
        }

        return _stores.FirstOrDefault(x =>
            string.Equals(x.AccountCode, linkedStore.AccountCode, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(x.ArabicName, linkedStore.ArabicName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Uses the same two-step resolution as ResolveDefaultStore, against the loaded cash accounts
    /// and the linked cash and bank sync.
    /// </summary>
    private AccountingAccount? ResolveDefaultCashAccount(string savedCashAccountId)
    {
        var cashAccount = _cashAccounts.FirstOrDefault(x => string.Equals(x.Id, savedCashAccountId, StringComparison.OrdinalIgnoreCase));
        if (cashAccount != null)
        {
            return cashAccount;
        }

        var linkedCashAccount = _linkedAccountingSyncService.SyncCashBanks()
            .FirstOrDefault(x => string.Equals(x.Id, savedCashAccountId, StringComparison.OrdinalIgnoreCase));

        if (linkedCashAccount == null)
        {
            return null;
        }

        return _cashAccounts.FirstOrDefault(x =>
            string.Equals(x.AccountCode, linkedCashAccount.AccountCode, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(x.ArabicName, linkedCashAccount.ArabicName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Returns the entry row to a blank state: no item, no pending tracking, no unit list, quantity
    /// 1, and cost and discounts 0.
    /// </summary>
    private void ResetItemEntry()
    {
        _selectedItem = null;
        _pendingTracking = [];
        ItemSearchTextBox.Clear();
        SelectedItemTextBox.Clear();
        UnitComboBox.ItemsSource = null;
        FactorTextBox.Clear();
        BarcodeTextBox.Clear();
        AvailableQtyTextBox.Clear();
        QuantityTextBox.Text = "1";
        CostTextBox.Text = "0";
        DiscountAmountTextBox.Text = "0";
        DiscountPercentTextBox.Text = "0";
        LineTotalTextBox.Text = "0.00";
        LineTaxAmountTextBox.Text = "0.00";
        TrackingSummaryTextBox.Text = "-";
        // Picks the tax named 'بدون ضريبة' (no tax), otherwise the first tax, or null when there
        // are no taxes.
        TaxComboBox.SelectedItem = _taxes.FirstOrDefault(x => x.ArabicName == "بدون ضريبة") ?? _taxes.FirstOrDefault();
    }

    /// <summary>
    /// Shows the selected supplier's balance, looked up by account code and formatted N2. When no
    /// supplier is selected it shows 0.00.
    /// </summary>
    private void SupplierComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (SupplierComboBox.SelectedItem is not SupplierRecord supplier)
        {
            SupplierBalanceTextBox.Text = "0.00";
            return;
        }

        SupplierBalanceTextBox.Text = _service.GetSupplierBalance(supplier.AccountCode).ToString("N2");
    }

    /// <summary>
    /// Reapplies the current item when the store changes, so available quantity is recomputed for
    /// the new store. This also resets the item's unit, its tax and its pending tracking.
    /// </summary>
    private void StoreComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_selectedItem != null)
        {
            ApplySelectedItem(_selectedItem);
        }
    }

    private void PaymentStatusComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateDueDateVisibility();
    }

    /// <summary>
    /// Changing the movement date restamps the time with the current clock time.
    /// </summary>
    private void MovementDatePicker_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
    {
        TimeTextBox.Text = DateTime.Now.ToString("HH:mm:ss");
    }

    /// <summary>
    /// Opens the supplier editor without blocking this window. The supplier list is reloaded only
    /// when that editor closes.
    /// </summary>
    private void AddSupplierButton_Click(object sender, RoutedEventArgs e)
    {
        var window = new LinkedEntityWindow(LinkedEntityMode.Suppliers)
        {
            Owner = this
        };

        window.Closed += (_, _) =>
        {
            _suppliers = _service.LoadSuppliers();
            SupplierComboBox.ItemsSource = _suppliers;
        };

        window.Show();
    }

    /// <summary>
    /// The picker gets the items already narrowed by the search text, group and brand. Cancelling,
    /// or confirming without a selection, leaves the entry row unchanged.
    /// </summary>
    private void PickItemButton_Click(object sender, RoutedEventArgs e)
    {
        var window = new ItemPickerWindow(FilterItemsForPicker())
        {
            Owner = this
        };

        if (window.ShowDialog() != true || window.SelectedItem == null)
        {
            return;
        }

        ApplySelectedItem(window.SelectedItem);
    }

    /// <summary>
    /// Filters the cached items by group and brand id when those boxes have a value. It then keeps
    /// items whose Arabic name, code or any barcode contains the search text, ignoring case. The
    /// search and each barcode both pass through NormalizeDigits, so they are compared in the same
    /// digit form. A blank search keeps every item in the chosen group and brand.
    /// </summary>
    private List<BeginningInventoryItemLookup> FilterItemsForPicker()
    {
        var search = EnglishDigitsService.NormalizeDigits(ItemSearchTextBox.Text).Trim();
        var groupId = ItemGroupComboBox.SelectedValue?.ToString() ?? string.Empty;
        var brandId = ItemBrandComboBox.SelectedValue?.ToString() ?? string.Empty;

        return _items
            .Where(x => string.IsNullOrWhiteSpace(groupId) || x.GroupId == groupId)
            .Where(x => string.IsNullOrWhiteSpace(brandId) || x.BrandId == brandId)
            .Where(x => string.IsNullOrWhiteSpace(search)
                || x.ArabicName.Contains(search, StringComparison.OrdinalIgnoreCase)
                || x.Code.Contains(search, StringComparison.OrdinalIgnoreCase)
                || x.AllBarcodes.Any(b => EnglishDigitsService.NormalizeDigits(b).Contains(search, StringComparison.OrdinalIgnoreCase)))
            .ToList();
    }

    /// <summary>
    /// Only Enter acts here. Every other key falls through to normal text editing.
    /// </summary>
    private void ItemSearchTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }

        var search = EnglishDigitsService.NormalizeDigits(ItemSearchTextBox.Text).Trim();
        var filteredItems = FilterItemsForPicker();
        // Prefers an item whose name, code or barcode equals the search exactly, otherwise the
        // first filtered item. Example: searching '12' with items coded '120' and '12' picks '12',
        // even if '120' comes first.
        var exactMatch = filteredItems.FirstOrDefault(x =>
            x.ArabicName.Equals(search, StringComparison.OrdinalIgnoreCase) ||
            x.Code.Equals(search, StringComparison.OrdinalIgnoreCase) ||
            x.AllBarcodes.Any(b => EnglishDigitsService.NormalizeDigits(b).Equals(search, StringComparison.OrdinalIgnoreCase)))
            ?? filteredItems.FirstOrDefault();

        // An empty filter result only warns, and leaves the previous entry row untouched.
        if (exactMatch == null)
        {
            MessageBox.Show("لم يتم العثور على صنف مطابق.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        ApplySelectedItem(exactMatch);

        // The variant-barcode check runs first, so a scanned variant barcode fills the tracking
        // before the automatic add. Because of short-circuiting, the app settings are read only
        // when no variant matched.
        if (TrySelectVariantTrackingByBarcode(search) || new AppSettingsService().Load().QuickAddPurchases)
        {
            AddLineButton_Click(sender, e);
        }
    }

    /// <summary>
    /// For a variant-tracked selected item, looks up the combination whose barcode matches. If one
    /// is found, it sets quantity 1 and a single pending tracking row for that combination. It
    /// returns false for a blank barcode, a non-variant item or no match, and leaves the pending
    /// tracking untouched in those cases.
    /// </summary>
    private bool TrySelectVariantTrackingByBarcode(string barcode)
    {
        barcode = EnglishDigitsService.NormalizeDigits(barcode).Trim();

        if (_selectedItem == null || string.IsNullOrWhiteSpace(barcode) || !TrackingTypeHelper.IsVariant(_selectedItem.ItemType))
        {
            return false;
        }

        var tracking = _service.FindVariantTrackingByBarcode(_selectedItem.ItemId, _selectedItem.ItemType, barcode);

        if (tracking == null)
        {
            return false;
        }

        var normalizedBarcode = EnglishDigitsService.NormalizeDigits(tracking.Barcode).Trim();
        QuantityTextBox.Text = "1";
        // One row of quantity 1 against a line quantity of 1 makes the tracked total equal the
        // line quantity. AddLineButton_Click needs that to accept the tracking without reopening
        // the variant dialog.
        _pendingTracking =
        [
            new BeginningInventoryTrackingRecord
            {
                TrackingType = TrackingTypeHelper.Normalize(_selectedItem.ItemType),
                Variant1Id = tracking.Variant1Id,
                Variant1Name = tracking.Variant1Name,
                Variant1ValueId = tracking.Variant1ValueId,
                Variant1ValueName = tracking.Variant1ValueName,
                Variant2Id = tracking.Variant2Id,
                Variant2Name = tracking.Variant2Name,
                Variant2ValueId = tracking.Variant2ValueId,
                Variant2ValueName = tracking.Variant2ValueName,
                Barcode = normalizedBarcode,
                Quantity = 1
            }
        ];
        // The summary shows the row count followed by the word for rows, here one row.
        TrackingSummaryTextBox.Text = "1 سطر";
        BarcodeTextBox.Text = normalizedBarcode;
        return true;
    }

    /// <summary>
    /// Makes the given item the entry row's item. It clears pending tracking, builds the unit list,
    /// selects a unit, and picks the tax from the full item record. Selecting the unit also fills
    /// cost, stock and barcode.
    /// </summary>
    private void ApplySelectedItem(BeginningInventoryItemLookup item)
    {
        _selectedItem = item;
        _pendingTracking = [];
        SelectedItemTextBox.Text = item.ToString();
        TrackingSummaryTextBox.Text = "-";

        // A factor of zero or below becomes 1, so later divisions by the factor cannot fail. Units
        // are ordered by factor, so the first entry is the smallest unit.
        var units = item.Units
            .Select(unit => new ItemUnitLookupOption
            {
                UnitId = unit.UnitId,
                UnitCode = unit.UnitCode,
                ArabicName = unit.UnitArabicName,
                Factor = unit.Factor <= 0 ? 1 : unit.Factor,
                Cost = unit.Cost,
                Price1 = unit.Price1
            })
            .OrderBy(x => x.Factor)
            .ToList();

        UnitComboBox.ItemsSource = units;
        // Falls back to the smallest-factor unit when the item has no default unit or its default
        // is not in the list.
        var defaultUnit = units.FirstOrDefault(x => item.DefaultUnit != null && x.UnitId == item.DefaultUnit.UnitId) ?? units.FirstOrDefault();
        UnitComboBox.SelectedValue = defaultUnit?.UnitId;

        // The full item list is loaded on every selection only to read the item's default tax. The
        // tax is matched by id, then by name, then the no-tax entry, then the first tax.
        var fullItem = _lookupService.LoadItems().FirstOrDefault(x => x.Id == item.ItemId);
        var itemTax = _taxes.FirstOrDefault(x => x.Id == fullItem?.DefaultTaxId)
            ?? _taxes.FirstOrDefault(x => x.ArabicName == fullItem?.DefaultTaxName)
            ?? _taxes.FirstOrDefault(x => x.ArabicName == "بدون ضريبة")
            ?? _taxes.FirstOrDefault();
        TaxComboBox.SelectedItem = itemTax;

        UpdateSelectedUnitValues();
    }

    private void UnitComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateSelectedUnitValues();
    }

    private void TaxComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateEntryPreview();
    }

    private void EntryFields_TextChanged(object sender, TextChangedEventArgs e)
    {
        UpdateEntryPreview();
    }

    /// <summary>
    /// Fills factor, barcode, available quantity and cost for the chosen unit, then refreshes the
    /// preview. Without an item or unit, those fields are blanked, including cost.
    /// </summary>
    private void UpdateSelectedUnitValues()
    {
        if (_selectedItem == null || UnitComboBox.SelectedItem is not ItemUnitLookupOption selectedUnit)
        {
            FactorTextBox.Text = string.Empty;
            BarcodeTextBox.Text = string.Empty;
            AvailableQtyTextBox.Text = string.Empty;
            CostTextBox.Text = string.Empty;
            UpdateEntryPreview();
            return;
        }

        var store = StoreComboBox.SelectedItem as AccountingAccount;
        // The store is passed by id, account code and name. With no store selected, all three are
        // empty strings.
        var stockBase = _service.GetAvailableQuantityBase(
            _selectedItem.ItemId,
            store?.Id ?? string.Empty,
            store?.AccountCode ?? string.Empty,
            store?.ArabicName ?? string.Empty);

        var factor = selectedUnit.Factor <= 0 ? 1 : selectedUnit.Factor;
        FactorTextBox.Text = factor.ToString("N2");
        BarcodeTextBox.Text = ResolveBarcode(_selectedItem, selectedUnit.UnitId);
        // Stock comes back in base units and is divided by the unit's factor. For example, 24 base
        // units with a factor of 12 shows 2.00.
        AvailableQtyTextBox.Text = (stockBase / factor).ToString("N2");

        // The unit's stored cost is filled in only when the box is blank, unparsable or not
        // positive, so a cost the user typed survives a change of unit.
        var currentCost = ParseDecimal(CostTextBox.Text);
        if (currentCost <= 0)
        {
            CostTextBox.Text = selectedUnit.Cost.ToString("N2");
        }

        UpdateEntryPreview();
    }

    /// <summary>
    /// Computes the entry row preview. Gross is quantity times cost. The discount is the fixed
    /// amount plus the percent of gross, and net is floored at zero. The total box shows gross, not
    /// net.
    /// </summary>
    private void UpdateEntryPreview()
    {
        var quantity = ParseDecimal(QuantityTextBox.Text);
        var cost = ParseDecimal(CostTextBox.Text);
        var discountAmount = ParseDecimal(DiscountAmountTextBox.Text);
        var discountPercent = ParseDecimal(DiscountPercentTextBox.Text);
        var gross = quantity * cost;
        var lineDiscount = discountAmount + (gross * (discountPercent / 100m));
        var net = Math.Max(0, gross - lineDiscount);
        var tax = TaxComboBox.SelectedItem as TaxRecord;
        decimal taxAmount = 0;

        // Tax is zero for no tax, a non-positive rate, or the 'بدون ضريبة' entry. When the type is
        // 'نسبة' (percentage) the tax is that percent of net; otherwise the rate itself is a fixed
        // amount. Example: 2 × 50 = 100 gross, less 10 and 5% (5), gives 85 net, and a 14% tax
        // gives 11.90.
        if (tax != null && tax.Rate > 0 && !string.Equals(tax.ArabicName, "بدون ضريبة", StringComparison.OrdinalIgnoreCase))
        {
            taxAmount = string.Equals(tax.TaxType, "نسبة", StringComparison.OrdinalIgnoreCase)
                ? net * (tax.Rate / 100m)
                : tax.Rate;
        }

        LineTotalTextBox.Text = gross.ToString("N2");
        LineTaxAmountTextBox.Text = taxAmount.ToString("N2");
    }

    /// <summary>
    /// Lets the user enter tracking for the entry row before adding it. Variant items use the
    /// variant quantity dialog and other tracked types use PurchaseTrackingWindow. Each gets the
    /// current quantity and any pending entries to edit. Cancelling keeps the previous pending
    /// tracking.
    /// </summary>
    private void TrackItemButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedItem == null)
        {
            MessageBox.Show("اختر الصنف أولاً.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (!TrackingTypeHelper.RequiresTracking(_selectedItem.ItemType))
        {
            MessageBox.Show("هذا الصنف لا يحتاج إلى تتبع خاص داخل فاتورة المشتريات.", Title, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // A quantity is required first, because both dialogs check their entries against it.
        var quantity = ParseDecimal(QuantityTextBox.Text);
        if (quantity <= 0)
        {
            MessageBox.Show("أدخل الكمية أولاً قبل فتح شاشة التتبع.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (TrackingTypeHelper.IsVariant(_selectedItem.ItemType))
        {
            var variantResult = OpenVariantQuantityWindow(this, _selectedItem, quantity, _pendingTracking);

            if (variantResult == null)
            {
                return;
            }

            _pendingTracking = variantResult;
            TrackingSummaryTextBox.Text = _pendingTracking.Count == 0 ? "-" : $"{_pendingTracking.Count} سطر";
            return;
        }

        var window = new PurchaseTrackingWindow(_selectedItem.ItemType, quantity, _pendingTracking)
        {
            Owner = this
        };

        if (window.ShowDialog() != true)
        {
            return;
        }

        _pendingTracking = window.TrackingEntries;
        TrackingSummaryTextBox.Text = _pendingTracking.Count == 0 ? "-" : $"{_pendingTracking.Count} سطر";
    }

    /// <summary>
    /// Validates the entry row, makes sure its tracking is complete, builds a line view model, and
    /// then merges or appends it.
    /// </summary>
    private void AddLineButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedItem == null || UnitComboBox.SelectedItem is not ItemUnitLookupOption selectedUnit)
        {
            MessageBox.Show("اختر الصنف ووحدة القياس أولاً.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var quantity = ParseDecimal(QuantityTextBox.Text);
        var cost = ParseDecimal(CostTextBox.Text);
        var discountAmount = ParseDecimal(DiscountAmountTextBox.Text);
        var discountPercent = ParseDecimal(DiscountPercentTextBox.Text);

        // Quantity must be positive and cost must not be negative, so a zero cost is accepted.
        // Unparsable text counts as 0.
        if (quantity <= 0 || cost < 0)
        {
            MessageBox.Show("أدخل كمية وتكلفة صحيحتين قبل الإضافة.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var normalizedPendingTrackingType = TrackingTypeHelper.Normalize(_selectedItem.ItemType);

        // Variant items reuse pending tracking only if every row has the item's normalized
        // tracking type and the row quantities sum to the line quantity within 0.0001. Example:
        // quantity 5 with rows of 2 and 3 is accepted; rows of 2 and 2 reopen the dialog.
        if (TrackingTypeHelper.IsVariant(_selectedItem.ItemType))
        {
            var trackedQuantity = _pendingTracking.Sum(entry => entry.Quantity);
            var hasManuallyTrackedRows = _pendingTracking.Count > 0 &&
                _pendingTracking.All(entry => TrackingTypeHelper.Normalize(entry.TrackingType) == normalizedPendingTrackingType) &&
                Math.Abs(trackedQuantity - quantity) <= 0.0001m;

            if (!hasManuallyTrackedRows)
            {
                var variantResult = OpenVariantQuantityWindow(this, _selectedItem, quantity, _pendingTracking);
                if (variantResult == null)
                {
                    return;
                }

                _pendingTracking = variantResult;
                TrackingSummaryTextBox.Text = _pendingTracking.Count == 0 ? "-" : $"{_pendingTracking.Count} سطر";
            }
        }
        else if (TrackingTypeHelper.RequiresTracking(_selectedItem.ItemType))
        {
            // Other tracked types only need pending rows of the matching type. Their count and
            // total are not compared with the quantity here, although PurchaseTrackingWindow is
            // given the quantity.
            var hasMatchingTracking = _pendingTracking.Count > 0 &&
                _pendingTracking.All(entry => TrackingTypeHelper.Normalize(entry.TrackingType) == normalizedPendingTrackingType);

            if (!hasMatchingTracking)
            {
                var trackingWindow = new PurchaseTrackingWindow(_selectedItem.ItemType, quantity, _pendingTracking)
                {
                    Owner = this
                };

                if (trackingWindow.ShowDialog() != true)
                {
                    return;
                }

                _pendingTracking = trackingWindow.TrackingEntries;
                TrackingSummaryTextBox.Text = _pendingTracking.Count == 0 ? "-" : $"{_pendingTracking.Count} سطر";
            }
        }

        // Identity and entry values are copied from the selected item and the entry boxes. Units,
        // taxes and tracking are added next.
        var line = new PurchaseInvoiceLineViewModel
        {
            ItemId = _selectedItem.ItemId,
            ItemCode = _selectedItem.Code,
            ItemType = _selectedItem.ItemType,
            ArabicName = _selectedItem.ArabicName,
            GroupId = _selectedItem.GroupId,
            GroupName = _selectedItem.GroupName,
            BrandId = _selectedItem.BrandId,
            BrandName = _selectedItem.BrandName,
            Variant1Id = _selectedItem.Variant1Id,
            Variant1Name = _selectedItem.Variant1Name,
            Variant2Id = _selectedItem.Variant2Id,
            Variant2Name = _selectedItem.Variant2Name,
            Quantity = quantity,
            Cost = cost,
            DiscountAmount = discountAmount,
            DiscountPercent = discountPercent
        };

        // The line gets its own unit options, built the same way as in ApplySelectedItem, with
        // non-positive factors set to 1 and ordered by factor.
        foreach (var unit in _selectedItem.Units
                     .Select(x => new ItemUnitLookupOption
                     {
                         UnitId = x.UnitId,
                         UnitCode = x.UnitCode,
                         ArabicName = x.UnitArabicName,
                         Factor = x.Factor <= 0 ? 1 : x.Factor,
                         Cost = x.Cost,
                         Price1 = x.Price1
                     })
                     .OrderBy(x => x.Factor))
        {
            line.AvailableUnits.Add(unit);
        }

        foreach (var availableTax in _taxes)
        {
            line.AvailableTaxes.Add(availableTax);
        }

        var store = StoreComboBox.SelectedValue?.ToString() ?? string.Empty;
        // Here the stock lookup gets the store combo box's SelectedValue with null code and name.
        // UpdateSelectedUnitValues passes the store's id, code and name instead.
        line.ApplyUnit(selectedUnit, _service.GetAvailableQuantityBase(_selectedItem.ItemId, store, null, null));
        line.Barcode = ResolveBarcode(_selectedItem, selectedUnit.UnitId);
        // A variant line with exactly one tracking row takes that row's barcode, so a scanned
        // variant barcode stays on the line.
        if (TrackingTypeHelper.IsVariant(_selectedItem.ItemType) &&
            _pendingTracking.Count == 1 &&
            !string.IsNullOrWhiteSpace(_pendingTracking[0].Barcode))
        {
            line.Barcode = _pendingTracking[0].Barcode;
        }

        // Quantity, cost and discounts are set again after ApplyUnit, so the line ends with the
        // entry row's values.
        line.Quantity = quantity;
        line.Cost = cost;
        line.DiscountAmount = discountAmount;
        line.DiscountPercent = discountPercent;

        // Tracking rows are copied into new records, so the line does not share record objects
        // with _pendingTracking.
        foreach (var tracking in _pendingTracking)
        {
            line.TrackingEntries.Add(new BeginningInventoryTrackingRecord
            {
                TrackingType = tracking.TrackingType,
                ExpiryDate = tracking.ExpiryDate,
                SerialNumber = tracking.SerialNumber,
                OperationNumber = tracking.OperationNumber,
                Variant1Id = tracking.Variant1Id,
                Variant1Name = tracking.Variant1Name,
                Variant1ValueId = tracking.Variant1ValueId,
                Variant1ValueName = tracking.Variant1ValueName,
                Variant2Id = tracking.Variant2Id,
                Variant2Name = tracking.Variant2Name,
                Variant2ValueId = tracking.Variant2ValueId,
                Variant2ValueName = tracking.Variant2ValueName,
                Barcode = tracking.Barcode,
                Quantity = tracking.Quantity
            });
        }

        if (TaxComboBox.SelectedItem is TaxRecord tax)
        {
            line.ApplyTax(tax);
        }

        // Each line returned by the split helper is merged or appended. A line is merged only when
        // duplicates are not allowed, the item needs no tracking, and an existing line has the
        // same item, unit and barcode. A merge adds quantity only and keeps the existing line's
        // cost, discounts and tax.
        foreach (var splitLine in TrackedLineSplitHelper.SplitPurchaseViewModels([line]))
        {
            // The duplicate setting is reloaded from the settings service for every split line.
            var allowDuplicate = new AppSettingsService().Load().AllowDuplicatePurchaseItems;
            var forceSeparateLine = TrackingTypeHelper.RequiresTracking(splitLine.ItemType);
            var existing = _lines.FirstOrDefault(x => !allowDuplicate && !forceSeparateLine && x.ItemId == splitLine.ItemId && x.UnitId == splitLine.UnitId && x.Barcode == splitLine.Barcode);

            if (existing != null)
            {
                existing.Quantity += splitLine.Quantity;
                continue;
            }

            // Only appended lines are subscribed, because a merged line's quantity lands on a line
            // that is already subscribed.
            splitLine.PropertyChanged += Line_PropertyChanged;
            _lines.Add(splitLine);
        }

        RecalculateSummary();
        UpdateSaveButtonsVisibility();
        // The entry row is reset last, after the line has copied everything it needs from it.
        ResetItemEntry();
    }

    /// <summary>
    /// Opens the variant quantity dialog for the item. It returns null when the variant values
    /// cannot be found, when the dialog is cancelled, or when the result is empty or its quantities
    /// do not sum to requiredQuantity within 0.0001. The result records are stamped with the item's
    /// normalized tracking type. The beginning-inventory entry and the items screen call it too.
    /// </summary>
    internal static List<BeginningInventoryTrackingRecord>? OpenVariantQuantityWindow(Window owner, BeginningInventoryItemLookup item, decimal requiredQuantity, IEnumerable<BeginningInventoryTrackingRecord>? existingEntries = null)
    {
        // Variant values are reloaded on every call. The second list is resolved only for
        // two-variant item types and is empty otherwise.
        var allValues = new ProductInventoryLookupService().LoadVariantValues();
        var firstValues = ResolveVariantValues(allValues, item.Variant1Id, item.Variant1Name);
        var secondValues = TrackingTypeHelper.IsVariantTwo(item.ItemType)
            ? ResolveVariantValues(allValues, item.Variant2Id, item.Variant2Name)
            : [];

        // Anything the item's own variant ids and names did not find may still be inferred from
        // the groups that exist.
        AutoResolveVariantValuesFromAvailableGroups(item, allValues, ref firstValues, ref secondValues);

        if (firstValues.Count == 0 || (TrackingTypeHelper.IsVariantTwo(item.ItemType) && secondValues.Count == 0))
        {
            MessageBox.Show(BuildVariantMissingMessage(item, allValues), owner.Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return null;
        }

        // The item given to the dialog takes its variant ids and names from the resolved values
        // when they have them. This way an inferred group replaces the item's own variant fields.
        var itemForWindow = new ItemRecord
        {
            Id = item.ItemId,
            Code = item.Code,
            ArabicName = item.ArabicName,
            ItemType = item.ItemType,
            Variant1Id = !string.IsNullOrWhiteSpace(firstValues.FirstOrDefault()?.VariantId) ? firstValues.First().VariantId : item.Variant1Id,
            Variant1Name = !string.IsNullOrWhiteSpace(firstValues.FirstOrDefault()?.VariantName) ? firstValues.First().VariantName : item.Variant1Name,
            Variant2Id = !string.IsNullOrWhiteSpace(secondValues.FirstOrDefault()?.VariantId) ? secondValues.First().VariantId : item.Variant2Id,
            Variant2Name = !string.IsNullOrWhiteSpace(secondValues.FirstOrDefault()?.VariantName) ? secondValues.First().VariantName : item.Variant2Name
        };

        var window = new ItemVariantQuantityWindow(itemForWindow, firstValues, secondValues, existingEntries)
        {
            Owner = owner
        };

        if (window.ShowDialog() != true)
        {
            return null;
        }

        var result = window.Result;

        // An empty result fails even when the required quantity is zero. The 0.0001 tolerance
        // absorbs decimal rounding from entered fractions.
        if (result.Count == 0 || Math.Abs(result.Sum(x => x.Quantity) - requiredQuantity) > 0.0001m)
        {
            MessageBox.Show("إجمالي كميات المتغيرات يجب أن يساوي كمية السطر.", owner.Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return null;
        }

        return result.Select(x => new BeginningInventoryTrackingRecord
        {
            TrackingType = TrackingTypeHelper.Normalize(item.ItemType),
            Variant1Id = x.Variant1Id,
            Variant1Name = x.Variant1Name,
            Variant1ValueId = x.Variant1ValueId,
            Variant1ValueName = x.Variant1ValueName,
            Variant2Id = x.Variant2Id,
            Variant2Name = x.Variant2Name,
            Variant2ValueId = x.Variant2ValueId,
            Variant2ValueName = x.Variant2ValueName,
            Barcode = x.Barcode,
            Quantity = x.Quantity
        }).ToList();
    }

    /// <summary>
    /// Finds the values for one variant in three tiers and returns the first non-empty one: an
    /// exact id match (trimmed, ignoring case), an exact name match after NormalizeVariantText,
    /// then names where either text contains the other. Each tier is sorted by Code and then
    /// ArabicName. A blank id skips the first tier, and a blank name returns empty after it.
    /// </summary>
    private static List<ItemVariantValueRecord> ResolveVariantValues(IEnumerable<ItemVariantValueRecord> values, string variantId, string variantName)
    {
        var allValues = values.ToList();
        var normalizedId = (variantId ?? string.Empty).Trim();
        var normalizedName = NormalizeVariantText(variantName);

        var byId = allValues
            .Where(x => !string.IsNullOrWhiteSpace(normalizedId) && string.Equals((x.VariantId ?? string.Empty).Trim(), normalizedId, StringComparison.OrdinalIgnoreCase))
            .OrderBy(x => x.Code)
            .ThenBy(x => x.ArabicName)
            .ToList();

        if (byId.Count > 0)
        {
            return byId;
        }

        if (string.IsNullOrWhiteSpace(normalizedName))
        {
            return [];
        }

        var byExactName = allValues
            .Where(x => string.Equals(NormalizeVariantText(x.VariantName), normalizedName, StringComparison.OrdinalIgnoreCase))
            .OrderBy(x => x.Code)
            .ThenBy(x => x.ArabicName)
            .ToList();

        if (byExactName.Count > 0)
        {
            return byExactName;
        }

        // Example: an item variant named 'Size' whose values are listed under 'Sizes' is found
        // only in this containment tier.
        return allValues
            .Where(x =>
            {
                var variName = NormalizeVariantText(x.VariantName);
                return !string.IsNullOrWhiteSpace(variName) &&
                    (variName.Contains(normalizedName, StringComparison.OrdinalIgnoreCase) ||
                     normalizedName.Contains(variName, StringComparison.OrdinalIgnoreCase));
            })
            .OrderBy(x => x.Code)
            .ThenBy(x => x.ArabicName)
            .ToList();
    }

    /// <summary>
    /// Fills missing variant value lists from the groups that exist. For a two-variant item with
    /// nothing resolved and exactly two groups, the groups are assigned in order of name and then
    /// id. Otherwise a missing list is filled only when exactly one group remains after excluding
    /// the group the other list already uses. Example: three groups with the second list already
    /// set leave two candidates, so the first list stays empty.
    /// </summary>
    private static void AutoResolveVariantValuesFromAvailableGroups(
        BeginningInventoryItemLookup item,
        List<ItemVariantValueRecord> values,
        ref List<ItemVariantValueRecord> firstValues,
        ref List<ItemVariantValueRecord> secondValues)
    {
        // Values with neither id nor name belong to no group and are skipped. Grouping ignores
        // case, and each group is sorted like the ResolveVariantValues tiers.
        var groups = values
            .Where(x => !string.IsNullOrWhiteSpace(x.VariantId) || !string.IsNullOrWhiteSpace(x.VariantName))
            .GroupBy(GetVariantGroupKey, StringComparer.OrdinalIgnoreCase)
            .Select(group => group
                .OrderBy(x => x.Code)
                .ThenBy(x => x.ArabicName)
                .ToList())
            .Where(group => group.Count > 0)
            .OrderBy(group => group[0].VariantName)
            .ThenBy(group => group[0].VariantId)
            .ToList();

        var needsTwo = TrackingTypeHelper.IsVariantTwo(item.ItemType);

        if (needsTwo
            && firstValues.Count == 0
            && secondValues.Count == 0
            && groups.Count == 2)
        {
            firstValues = groups[0];
            secondValues = groups[1];
            return;
        }

        if (firstValues.Count == 0)
        {
            // The ref parameter is copied to a local because C# lambdas cannot capture ref
            // parameters.
            var currentSecondValues = secondValues;
            var candidates = groups.Where(group => !SameVariantGroup(group, currentSecondValues)).ToList();

            if (candidates.Count == 1)
            {
                firstValues = candidates[0];
            }
        }

        // This runs after the first list may just have been filled, so that group is excluded from
        // the second list's candidates.
        if (needsTwo && secondValues.Count == 0)
        {
            var currentFirstValues = firstValues;
            var candidates = groups.Where(group => !SameVariantGroup(group, currentFirstValues)).ToList();

            if (candidates.Count == 1)
            {
                secondValues = candidates[0];
            }
        }
    }

    /// <summary>
    /// Compares two value lists by the group key of their first values. An empty list never
    /// matches, so when the other list is empty every group is a candidate.
    /// </summary>
    private static bool SameVariantGroup(List<ItemVariantValueRecord> first, List<ItemVariantValueRecord> second)
    {
        if (first.Count == 0 || second.Count == 0)
        {
            return false;
        }

        return string.Equals(GetVariantGroupKey(first[0]), GetVariantGroupKey(second[0]), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Keys carry an 'id:' or 'name:' prefix, so an id and a name with the same text never fall
    /// into one group. A blank id falls back to the normalized name.
    /// </summary>
    private static string GetVariantGroupKey(ItemVariantValueRecord value)
    {
        var id = (value.VariantId ?? string.Empty).Trim();
        return string.IsNullOrWhiteSpace(id)
            ? "name:" + NormalizeVariantText(value.VariantName)
            : "id:" + id;
    }

    /// <summary>
    /// Trims the text and removes the Arabic tatweel (elongation) character, so names that differ
    /// only in stretched letters compare equal.
    /// </summary>
    private static string NormalizeVariantText(string? value)
    {
        return (value ?? string.Empty).Trim().Replace("ـ", string.Empty);
    }

    /// <summary>
    /// Builds the warning shown when variant values cannot be resolved. It lists the item's name,
    /// type and both variant fields, then at most eight available variant groups with their value
    /// counts (or a notice that none exist), and ends with a hint to fix the item card or add
    /// variant values.
    /// </summary>
    private static string BuildVariantMissingMessage(BeginningInventoryItemLookup item, IEnumerable<ItemVariantValueRecord> values)
    {
        var availableVariants = values
            .Where(x => !string.IsNullOrWhiteSpace(x.VariantId) || !string.IsNullOrWhiteSpace(x.VariantName))
            .GroupBy(GetVariantGroupKey, StringComparer.OrdinalIgnoreCase)
            .Take(8)
            .Select(group =>
            {
                var first = group.First();
                // A group without a name is listed by its variant id instead.
                var variantName = string.IsNullOrWhiteSpace(first.VariantName) ? first.VariantId : first.VariantName;
                return $"- {variantName}: {group.Count()} قيمة";
            })
            .ToList();

        var availableText = availableVariants.Count == 0
            ? "لا توجد أي قيم متغيرات مسجلة في شاشة قيم المتغيرات."
            : string.Join(Environment.NewLine, availableVariants);

        return
            $"سبب الرسالة: الصنف '{item.ArabicName}' نوعه '{item.ItemType}'، لكن كارت الصنف لا يشير إلى متغير له قيم فرعية مسجلة." +
            Environment.NewLine +
            $"المتغير الأول على الصنف: {(string.IsNullOrWhiteSpace(item.Variant1Name) ? "غير محدد" : item.Variant1Name)} / {item.Variant1Id}" +
            Environment.NewLine +
            $"المتغير الثاني على الصنف: {(string.IsNullOrWhiteSpace(item.Variant2Name) ? "غير محدد" : item.Variant2Name)} / {item.Variant2Id}" +
            Environment.NewLine +
            "المتغيرات التي لها قيم حالياً:" +
            Environment.NewLine +
            availableText +
            Environment.NewLine +
            "افتح كارت الصنف واختر المتغير الصحيح، أو أضف قيم فرعية للمتغير من شاشة قيم المتغيرات.";
    }

    /// <summary>
    /// Row buttons find their line through the button's DataContext. A click whose DataContext is
    /// not a line does nothing.
    /// </summary>
    private void ShowCostDetailsButton_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not PurchaseInvoiceLineViewModel line)
        {
            return;
        }

        var window = new PurchaseInvoiceCostDetailsWindow(line.DisplayArabicName, line)
        {
            Owner = this
        };

        window.ShowDialog();
    }

    private void DeleteLineButton_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not PurchaseInvoiceLineViewModel line)
        {
            return;
        }

        // Unsubscribes before removing, so the removed line no longer triggers recalculation.
        line.PropertyChanged -= Line_PropertyChanged;
        _lines.Remove(line);
        RecalculateSummary();
        UpdateSaveButtonsVisibility();
    }

    /// <summary>
    /// Handles a unit change inside a grid row. Reselecting the line's current unit returns early,
    /// so stock and barcode are not recomputed.
    /// </summary>
    private void LineUnitComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if ((sender as ComboBox)?.DataContext is not PurchaseInvoiceLineViewModel line || (sender as ComboBox)?.SelectedItem is not ItemUnitLookupOption option)
        {
            return;
        }

        if (string.Equals(line.UnitId, option.UnitId, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        var store = StoreComboBox.SelectedItem as AccountingAccount;
        line.ApplyUnit(option, _service.GetAvailableQuantityBase(line.ItemId, store?.Id ?? string.Empty, store?.AccountCode ?? string.Empty, store?.ArabicName ?? string.Empty));
        // The barcode is refreshed only if the item is still in the cached list. Otherwise the
        // line keeps its previous barcode.
        var item = _items.FirstOrDefault(x => x.ItemId == line.ItemId);
        if (item != null)
        {
            line.Barcode = ResolveBarcode(item, option.UnitId);
        }
        RecalculateSummary();
    }

    private void LineTaxComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores the event unless both the row and the newly selected tax can be read, then
        // applies that tax to the row only.
        if ((sender as ComboBox)?.DataContext is not PurchaseInvoiceLineViewModel line || (sender as ComboBox)?.SelectedItem is not TaxRecord tax)
        {
            return;
        }

        line.ApplyTax(tax);
        RecalculateSummary();
    }

    /// <summary>
    /// Edits an existing line's tracking in PurchaseTrackingWindow, given the line's current
    /// quantity and entries. The entries are replaced only when the dialog is confirmed.
    /// </summary>
    private void EditTrackingButton_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not PurchaseInvoiceLineViewModel line)
        {
            return;
        }

        if (!TrackingTypeHelper.RequiresTracking(line.ItemType))
        {
            MessageBox.Show("هذا الصنف لا يحتاج إلى تتبع خاص.", Title, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var window = new PurchaseTrackingWindow(line.ItemType, line.Quantity, line.TrackingEntries)
        {
            Owner = this
        };

        if (window.ShowDialog() != true)
        {
            return;
        }

        line.TrackingEntries.Clear();
        foreach (var tracking in window.TrackingEntries)
        {
            line.TrackingEntries.Add(tracking);
        }

        line.DiscountAmount = line.DiscountAmount;
        RecalculateSummary();
    }

    private void LineValue_TextChanged(object sender, TextChangedEventArgs e)
    {
        RecalculateSummary();
    }

    private void Line_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        RecalculateSummary();
    }

    private void SummaryInput_TextChanged(object sender, TextChangedEventArgs e)
    {
        RecalculateSummary();
    }

    /// <summary>
    /// Totals gross cost, tax, withholding tax and line discounts across all lines. The total
    /// discount adds the invoice discount. Net is the sum of each line's after-tax net minus the
    /// invoice discount, floored at zero, and remaining is net minus paid, which goes negative on
    /// overpayment.
    /// </summary>
    private void RecalculateSummary()
    {
        var totalCost = _lines.Sum(x => x.Gross);
        var totalTax = _lines.Sum(x => x.TaxAmount);
        var totalWithholdingTax = _lines.Sum(x => x.WithholdingTaxAmount);
        var totalLineDiscount = _lines.Sum(x => x.LineDiscount);
        var invoiceDiscount = ParseDecimal(InvoiceDiscountTextBox.Text);
        var totalDiscount = totalLineDiscount + invoiceDiscount;
        // Example: lines netting 1,140 with a 40 invoice discount and 500 paid give net 1,100 and
        // remaining 600.
        var net = _lines.Sum(x => x.NetAfterTax) - invoiceDiscount;
        if (net < 0)
        {
            net = 0;
        }

        var paid = ParseDecimal(PaidAmountTextBox.Text);
        var remaining = net - paid;

        TotalCostTextBox.Text = totalCost.ToString("N2");
        TotalTaxTextBox.Text = totalTax.ToString("N2");
        // This null check, and the one in UpdateSaveButtonsVisibility, let these methods run when
        // the named element is not yet assigned.
        if (TotalWithholdingTaxTextBox != null)
        {
            TotalWithholdingTaxTextBox.Text = totalWithholdingTax.ToString("N2");
        }

        TotalDiscountTextBox.Text = totalDiscount.ToString("N2");
        NetInvoiceTextBox.Text = net.ToString("N2");
        RemainingAmountTextBox.Text = remaining.ToString("N2");
        UpdateSaveButtonsVisibility();
    }

    private void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        RefreshScreen();
    }

    /// <summary>
    /// The save buttons appear only while the invoice has at least one line.
    /// </summary>
    private void UpdateSaveButtonsVisibility()
    {
        if (SaveButtonsPanel == null)
        {
            return;
        }

        SaveButtonsPanel.Visibility = _lines.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Applies the purchase field-visibility settings to header panels, grid columns, the
    /// withholding total and the print buttons. It then rebuilds the column order, compacts the
    /// layout, and re-evaluates the due-date panel.
    /// </summary>
    private void ApplyFieldVisibility()
    {
        var settings = _fieldVisibilitySettingsService.Load().Purchases;

        PurchaseEntryDatePanel.Visibility = GetPanelVisibility(settings.EntryDate);
        PurchaseMovementDatePanel.Visibility = GetPanelVisibility(settings.MovementDate);
        PurchaseTimePanel.Visibility = GetPanelVisibility(settings.Time);
        SupplierBalancePanel.Visibility = GetPanelVisibility(settings.SupplierBalance);
        CostCenterPanel.Visibility = GetPanelVisibility(settings.CostCenter);
        PurchaseReferenceNumberPanel.Visibility = GetPanelVisibility(settings.ReferenceNumber);
        PurchaseNotesPanel.Visibility = GetPanelVisibility(settings.Notes);
        PaymentStatusPanel.Visibility = GetPanelVisibility(settings.PaymentStatus);
        AvailableQuantityPanel.Visibility = GetPanelVisibility(settings.AvailableQuantity);

        PurchaseBarcodeColumn.Visibility = GetColumnVisibility(settings.Barcode);
        PurchaseAvailableQuantityColumn.Visibility = GetColumnVisibility(settings.AvailableQuantity);
        PurchaseDiscountAmountColumn.Visibility = GetColumnVisibility(settings.DiscountAmount);
        PurchaseDiscountPercentColumn.Visibility = GetColumnVisibility(settings.DiscountPercent);
        PurchaseTaxColumn.Visibility = GetColumnVisibility(settings.Tax);
        PurchaseTaxValueColumn.Visibility = GetColumnVisibility(settings.TaxValue);
        WithholdingTaxColumn.Visibility = GetColumnVisibility(settings.WithholdingTax);
        WithholdingTaxAmountColumn.Visibility = GetColumnVisibility(settings.WithholdingTaxAmount);

        if (TotalWithholdingTaxPanel != null)
        {
            TotalWithholdingTaxPanel.Visibility = GetPanelVisibility(settings.InvoiceWithholdingTax);
        }

        SaveAndPrintA4Button.Visibility = GetPanelVisibility(settings.SaveAndPrintA4);
        SaveAndPrint80Button.Visibility = GetPanelVisibility(settings.SaveAndPrint80);

        RebuildLineColumns(settings);
        CompactVisibleLayout();
        UpdateDueDateVisibility();
    }

    /// <summary>
    /// Shows the due-date panel only when its setting allows it and the status is 'آجل' (deferred).
    /// With no status selected, 'كاش' (cash) is assumed. The settings are reloaded on every call.
    /// </summary>
    private void UpdateDueDateVisibility()
    {
        if (DueDatePanel == null || PaymentStatusComboBox == null)
        {
            return;
        }

        var settings = _fieldVisibilitySettingsService.Load().Purchases;
        var show = FieldVisibilitySettingsService.IsVisible(settings.DueDate);
        var paymentStatus = (PaymentStatusComboBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "كاش";

        DueDatePanel.Visibility = show && paymentStatus == "آجل" ? Visibility.Visible : Visibility.Collapsed;
        CompactVisibleLayout();
    }

    /// <summary>
    /// Rebuilds the grid's columns in a fixed order and leaves out the optional ones whose setting
    /// is hidden. Delete, name, unit, quantity, cost, cost details, gross, net-after-discount, net
    /// value and tracking columns are added every time. The same column objects are cleared and
    /// re-added.
    /// </summary>
    private void RebuildLineColumns(PurchaseFieldsVisibilitySettings settings)
    {
        if (LinesDataGrid == null)
        {
            return;
        }

        var columns = new List<DataGridColumn>
        {
            DeleteLineColumn,
            ItemNameColumn,
            UnitColumn
        };

        if (FieldVisibilitySettingsService.IsVisible(settings.Barcode))
        {
            columns.Add(PurchaseBarcodeColumn);
        }

        if (FieldVisibilitySettingsService.IsVisible(settings.AvailableQuantity))
        {
            columns.Add(PurchaseAvailableQuantityColumn);
        }

        columns.Add(QuantityColumn);
        columns.Add(UnitCostColumn);
        columns.Add(CostDetailsColumn);
        columns.Add(GrossTotalColumn);

        if (FieldVisibilitySettingsService.IsVisible(settings.DiscountAmount))
        {
            columns.Add(PurchaseDiscountAmountColumn);
        }

        if (FieldVisibilitySettingsService.IsVisible(settings.DiscountPercent))
        {
            columns.Add(PurchaseDiscountPercentColumn);
        }

        columns.Add(NetAfterDiscountColumn);

        if (FieldVisibilitySettingsService.IsVisible(settings.Tax))
        {
            columns.Add(PurchaseTaxColumn);
        }

        if (FieldVisibilitySettingsService.IsVisible(settings.TaxValue))
        {
            columns.Add(PurchaseTaxValueColumn);
        }

        if (FieldVisibilitySettingsService.IsVisible(settings.WithholdingTax))
        {
            columns.Add(WithholdingTaxColumn);
        }

        if (FieldVisibilitySettingsService.IsVisible(settings.WithholdingTaxAmount))
        {
            columns.Add(WithholdingTaxAmountColumn);
        }

        columns.Add(NetValueColumn);
        columns.Add(TrackingColumn);

        LinesDataGrid.Columns.Clear();
        foreach (var column in columns)
        {
            LinesDataGrid.Columns.Add(column);
        }
    }

    /// <summary>
    /// Runs after visibility changes so the header and entry grids are compacted around the panels
    /// just shown or collapsed.
    /// </summary>
    private void CompactVisibleLayout()
    {
        LayoutCompactionHelper.CompactWrapPanel(HeaderFieldsWrapPanel);
        LayoutCompactionHelper.CompactGridColumns(ItemSearchGrid);
        LayoutCompactionHelper.CompactGridColumns(ItemEntryGrid);
    }

    /// <summary>
    /// Hidden fields are collapsed rather than hidden, so they take no layout space.
    /// </summary>
    private static Visibility GetPanelVisibility(string value)
    {
        return FieldVisibilitySettingsService.IsVisible(value) ? Visibility.Visible : Visibility.Collapsed;
    }

    private static Visibility GetColumnVisibility(string value)
    {
        return FieldVisibilitySettingsService.IsVisible(value) ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Fills the screen from an existing invoice. The codes from RefreshScreen are kept unless
    /// blank, and dates and time are reset to now, so the replacement is saved with new codes and
    /// today's date. Lines are rebuilt from the saved records, including their unit, tax and stock
    /// values, and get the current tax list.
    /// </summary>
    private void LoadInvoiceForEdit(PurchaseInvoiceRecord invoice)
    {
        if (string.IsNullOrWhiteSpace(VoucherCodeTextBox.Text))
        {
            VoucherCodeTextBox.Text = _service.NextVoucherCode();
        }

        if (string.IsNullOrWhiteSpace(EntryCodeTextBox.Text))
        {
            EntryCodeTextBox.Text = _service.NextEntryCode();
        }

        EntryDatePicker.SelectedDate = DateTime.Today;
        MovementDatePicker.SelectedDate = DateTime.Today;
        TimeTextBox.Text = DateTime.Now.ToString("HH:mm:ss");
        // Combo boxes are set by stored id, so the ids must exist in the lists RefreshScreen just
        // loaded.
        SupplierComboBox.SelectedValue = invoice.SupplierId;
        StoreComboBox.SelectedValue = invoice.StoreAccountId;
        CashAccountComboBox.SelectedValue = invoice.CashAccountId;
        CostCenterComboBox.SelectedValue = invoice.CostCenterId;
        NotesTextBox.Text = invoice.Notes;
        ReferenceNumberTextBox.Text = invoice.ReferenceNumber;
        // Amounts are written with the invariant culture to match ParseDecimal's first attempt.
        InvoiceDiscountTextBox.Text = invoice.InvoiceDiscount.ToString(CultureInfo.InvariantCulture);
        PaidAmountTextBox.Text = invoice.PaidAmount.ToString(CultureInfo.InvariantCulture);
        DueDatePicker.SelectedDate = invoice.DueDate;

        var paymentStatusItem = PaymentStatusComboBox.Items
            .OfType<ComboBoxItem>()
            .FirstOrDefault(item => string.Equals(item.Content?.ToString(), invoice.PaymentStatus, StringComparison.OrdinalIgnoreCase));

        if (paymentStatusItem != null)
        {
            PaymentStatusComboBox.SelectedItem = paymentStatusItem;
        }

        _lines.Clear();

        foreach (var record in invoice.Lines)
        {
            var line = new PurchaseInvoiceLineViewModel
            {
                ItemId = record.ItemId,
                ItemCode = record.ItemCode,
                ItemType = record.ItemType,
                ArabicName = record.ArabicName,
                GroupId = record.GroupId,
                GroupName = record.GroupName,
                BrandId = record.BrandId,
                BrandName = record.BrandName,
                Quantity = record.Quantity,
                Cost = record.Cost,
                DiscountAmount = record.DiscountAmount,
                DiscountPercent = record.DiscountPercent,
                Barcode = record.Barcode,
                UnitId = record.UnitId,
                UnitCode = record.UnitCode,
                UnitName = record.UnitName,
                Factor = record.Factor,
                TaxId = record.TaxId,
                TaxName = record.TaxName,
                TaxType = record.TaxType,
                TaxRate = record.TaxRate,
                TaxAmount = record.TaxAmount,
                WithholdingTaxRate = record.WithholdingTaxRate,
                AvailableQuantityUnit = record.AvailableQuantityUnit,
                Variant1Id = record.Variant1Id,
                Variant1Name = record.Variant1Name,
                Variant1ValueId = record.Variant1ValueId,
                Variant1ValueName = record.Variant1ValueName,
                Variant2Id = record.Variant2Id,
                Variant2Name = record.Variant2Name,
                Variant2ValueId = record.Variant2ValueId,
                Variant2ValueName = record.Variant2ValueName,
            };

            foreach (var tax in _taxes)
            {
                line.AvailableTaxes.Add(tax);
            }

            foreach (var tracking in record.TrackingEntries)
            {
                line.TrackingEntries.Add(tracking);
            }

            // Each rebuilt line is subscribed, like lines added by hand, so editing it updates the
            // totals.
            line.PropertyChanged += Line_PropertyChanged;
            _lines.Add(line);
        }

        RecalculateSummary();
        UpdateSaveButtonsVisibility();
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        SaveInvoice(false, false);
    }

    private void SaveAndPrintA4Button_Click(object sender, RoutedEventArgs e)
    {
        SaveInvoice(true, false);
    }

    private void SaveAndPrintSmallButton_Click(object sender, RoutedEventArgs e)
    {
        SaveInvoice(true, true);
    }

    /// <summary>
    /// Requires a supplier, a store and at least one line, and stops with a warning at the first
    /// one missing.
    /// </summary>
    private void SaveInvoice(bool printAfterSave, bool smallPaper)
    {
        var supplier = SupplierComboBox.SelectedItem as SupplierRecord;
        if (supplier == null)
        {
            MessageBox.Show("اختر المورد أولاً.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var store = StoreComboBox.SelectedItem as AccountingAccount;
        if (store == null)
        {
            MessageBox.Show("اختر المخزن أولاً.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (_lines.Count == 0)
        {
            MessageBox.Show("أضف صنفًا واحدًا على الأقل إلى الفاتورة.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var costCenter = CostCenterComboBox.SelectedItem as CostCenterRecord;
        var cashAccount = CashAccountComboBox.SelectedItem as AccountingAccount;
        // A missing payment status is saved as cash. The due date is kept only for the deferred
        // status.
        var paymentStatus = (PaymentStatusComboBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "كاش";

        // The totals are read back from the summary boxes, so they are the N2-rounded values on
        // screen. For example, '1,234.57' parses to 1234.57 because NumberStyles.Any accepts group
        // separators. Lines come from ToRecord and pass through the split helper again, and the
        // added date, time and user come from the clock and the session.
        var record = new PurchaseInvoiceRecord
        {
            VoucherCode = VoucherCodeTextBox.Text,
            EntryCode = EntryCodeTextBox.Text,
            EntryDate = EntryDatePicker.SelectedDate ?? DateTime.Today,
            MovementDate = MovementDatePicker.SelectedDate ?? DateTime.Today,
            Time = TimeTextBox.Text,
            SupplierId = supplier.Id,
            SupplierName = supplier.ArabicName,
            SupplierAccountCode = supplier.AccountCode,
            SupplierBalance = ParseDecimal(SupplierBalanceTextBox.Text),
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
            DueDate = paymentStatus == "آجل" ? DueDatePicker.SelectedDate : null,
            InvoiceDiscount = ParseDecimal(InvoiceDiscountTextBox.Text),
            TotalCost = ParseDecimal(TotalCostTextBox.Text),
            TotalTax = ParseDecimal(TotalTaxTextBox.Text),
            TotalWithholdingTax = ParseDecimal(TotalWithholdingTaxTextBox.Text),
            TotalDiscount = ParseDecimal(TotalDiscountTextBox.Text),
            NetInvoice = ParseDecimal(NetInvoiceTextBox.Text),
            PaidAmount = ParseDecimal(PaidAmountTextBox.Text),
            RemainingAmount = ParseDecimal(RemainingAmountTextBox.Text),
            AddedDate = DateTime.Now.ToString("yyyy-MM-dd"),
            AddedTime = DateTime.Now.ToString("HH:mm:ss"),
            AddedBy = UserSessionService.CurrentUserName,
            Lines = TrackedLineSplitHelper.SplitPurchaseLines(_lines
                .Select(x => x.ToRecord()))
        };

        var toSave = record;
        var isEdit = _editingOriginalRecord != null;

        // Edit flow: the original is cancelled through the audit service first. The new record is
        // then saved under a fresh 32-hex-digit GUID that points back to the original id and
        // voucher code. The original record is not updated in place here.
        if (_editingOriginalRecord != null)
        {
            var originalId = _editingOriginalRecord.Id;
            var originalVoucherCode = _editingOriginalRecord.VoucherCode;

            new InvoiceAuditService().CancelPurchaseInvoice(_editingOriginalRecord, "تعديل فاتورة مشتريات");

            toSave.Id = Guid.NewGuid().ToString("N");
            toSave.OriginalInvoiceId = originalId;
            toSave.OriginalVoucherCode = originalVoucherCode;
        }

        _service.Save(toSave);
        if (_editingOriginalRecord != null)
        {
            // The edit log keeps both versions as JSON, original first, next to the new supplier
            // name and net total.
            new InvoiceAuditService().LogEdit("فاتورة مشتريات", _editingOriginalRecord.Id, _editingOriginalRecord.VoucherCode, _editingOriginalRecord.EntryCode, toSave.SupplierName, toSave.NetInvoice, System.Text.Json.JsonSerializer.Serialize(_editingOriginalRecord), System.Text.Json.JsonSerializer.Serialize(toSave));
        }
        // Clearing the edit reference makes any further save from this window a new invoice.
        _editingOriginalRecord = null;

        if (printAfterSave)
        {
            // The small-paper button prints as '80mm' and the other print button as 'A4'.
            VoucherPrintService.Print(toSave, smallPaper ? "80mm" : "A4");
        }

        MessageBox.Show(!isEdit
                ? (printAfterSave ? "تم حفظ وطباعة فاتورة المشتريات بنجاح." : "تم حفظ فاتورة المشتريات بنجاح.")
                : "تم تعديل فاتورة المشتريات بأمان، وتم عكس تأثير النسخة القديمة وحفظ النسخة الجديدة.",
            Title,
            MessageBoxButton.OK,
            MessageBoxImage.Information);

        RefreshScreen();
    }

    /// <summary>
    /// Tries the invariant culture first, then the current culture, and returns 0 when both fail,
    /// so blank or unparsable input counts as zero. NumberStyles.Any also reads parentheses as
    /// negative, so '(5)' gives -5.
    /// </summary>
    private static decimal ParseDecimal(string? value)
    {
        if (decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var invariant))
        {
            return invariant;
        }

        if (decimal.TryParse(value, NumberStyles.Any, CultureInfo.CurrentCulture, out var current))
        {
            return current;
        }

        return 0;
    }

    /// <summary>
    /// Returns the first non-blank of the unit's ten barcodes, digit-normalized and trimmed. An
    /// unknown unit id falls back to the item's default unit, and the result is empty when there is
    /// neither.
    /// </summary>
    private static string ResolveBarcode(BeginningInventoryItemLookup item, string unitId)
    {
        var unit = item.Units.FirstOrDefault(x => x.UnitId == unitId) ?? item.DefaultUnit;
        if (unit == null)
        {
            return string.Empty;
        }

        var barcode = new[]
        {
            unit.Barcode1,
            unit.Barcode2,
            unit.Barcode3,
            unit.Barcode4,
            unit.Barcode5,
            unit.Barcode6,
            unit.Barcode7,
            unit.Barcode8,
            unit.Barcode9,
            unit.Barcode10
        }.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)) ?? string.Empty;

        return EnglishDigitsService.NormalizeDigits(barcode).Trim();
    }
}

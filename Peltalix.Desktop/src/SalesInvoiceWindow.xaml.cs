/*
 * Runs the sales invoice window. Construction hooks the barcode timer and the Loaded handler. On
 * load the window requires an open shift, then RefreshScreen fills every lookup list, binds the
 * combo boxes, resets the header and item-entry fields and applies the saved sales defaults. When
 * opened with an existing invoice, that record is loaded once after the reset, and keyboard focus
 * then goes to the item search box. Saved store and cash account ids that no longer match the
 * local lists are looked up through the linked accounting sync and matched again by account code
 * or Arabic name.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Peltalix.Desktop.Models;
using Peltalix.Desktop.Services;

namespace Peltalix.Desktop;

public partial class SalesInvoiceWindow : Window
{
    private readonly SalesInvoiceService _service = new();
    private readonly ProductInventoryLookupService _lookupService = new();
    private readonly CostCentersService _costCentersService = new();
    private readonly DefaultDataSettingsService _defaultDataSettingsService = new();
    private readonly FieldVisibilitySettingsService _fieldVisibilitySettingsService = new();
    private readonly LinkedAccountingSyncService _linkedAccountingSyncService = new();
    private readonly ShiftService _shiftService = new();
    /// <summary>
    /// Backs the lines grid; the grid is bound to this same instance on load, so lines are added
    /// and removed here rather than by replacing the collection.
    /// </summary>
    private readonly ObservableCollection<SalesInvoiceLineViewModel> _lines = new();
    /// <summary>
    /// Sellable items after the item-type filter in RefreshScreen; each refresh replaces the list
    /// with a new one.
    /// </summary>
    private List<BeginningInventoryItemLookup> _items = new();
    private List<ItemRecord> _itemRecords = new();
    private List<CustomerRecord> _customers = new();
    private List<EmployeeRecord> _deliveryEmployees = new();
    private List<EmployeeRecord> _salesRepresentatives = new();
    private List<EmployeeRecord> _drivers = new();
    private List<TaxRecord> _taxes = new();
    private List<AccountingAccount> _stores = new();
    private List<AccountingAccount> _cashAccounts = new();
    private List<CostCenterRecord> _costCenters = new();
    private List<ProductGroupRecord> _itemGroups = new();
    private List<BrandRecord> _itemBrands = new();
    private List<CustomerRecord> _filteredCustomers = new();
    private List<BeginningInventoryItemLookup> _filteredItemSearch = new();
    private bool _suppressLineQuantityValidation;
    private bool _suppressFastComboSearch;
    private bool _suppressCustomerTextSearch;
    private bool _suppressItemSearch;
    private BeginningInventoryItemLookup? _selectedItem;
    private List<BeginningInventoryTrackingRecord> _pendingTracking = new();
    /// <summary>
    /// Fires every 150 ms once started; each tick goes to QuickBarcodeTimer_Tick, which is hooked
    /// in the constructor.
    /// </summary>
    private readonly DispatcherTimer _quickBarcodeTimer = new() { Interval = TimeSpan.FromMilliseconds(150) };
    private string _pendingQuickBarcode = string.Empty;
    /// <summary>
    /// Set only by the edit constructor; null means a new invoice.
    /// </summary>
    private SalesInvoiceRecord? _editingOriginalRecord;
    /// <summary>
    /// Keeps the edit record from being loaded a second time if Loaded runs again, which would
    /// overwrite the user's changes with the stored invoice.
    /// </summary>
    private bool _editRecordLoaded;
    private bool _quickAddSalesEnabled;
    private bool _isQuickBarcodeAdding;

    public SalesInvoiceWindow()
    {
        InitializeComponent();
        _quickBarcodeTimer.Tick += QuickBarcodeTimer_Tick;
        Loaded += SalesInvoiceWindow_Loaded;
    }

    /// <summary>
    /// Chains to the default constructor first, so the timer and Loaded handlers are hooked for
    /// edits as well.
    /// </summary>
    public SalesInvoiceWindow(SalesInvoiceRecord invoice) : this()
    {
        _editingOriginalRecord = invoice;
        Title = "تعديل فاتورة المبيعات";
    }

    private void SalesInvoiceWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // Read on each load, so a settings change takes effect the next time the window opens.
        _quickAddSalesEnabled = new AppSettingsService().Load().QuickAddSales;
        LinesDataGrid.ItemsSource = _lines;
        // Without an open shift the window closes, and the early return skips RefreshScreen and
        // the edit load.
        if (_shiftService.EnsureOpenShift(this) == null)
        {
            Close();
            return;
        }
        RefreshScreen();
        // The edit load runs after RefreshScreen so the invoice's values replace the fresh
        // defaults rather than being reset by them.
        if (_editingOriginalRecord != null && !_editRecordLoaded)
        {
            LoadInvoiceForEdit(_editingOriginalRecord);
            _editRecordLoaded = true;
        }
        FocusItemSearchInput();
    }
    private void FocusItemSearchInput()
    {
        // Queued at ApplicationIdle so it runs after layout and pending work, when the combo box
        // template has been applied and its parts can be found.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // التركيز على مربع البحث قبل بدء طباعة الباركود.
            ItemSearchComboBox.Focus();
            Keyboard.Focus(ItemSearchComboBox);

            // PART_EditableTextBox is the text box inside an editable ComboBox template. Selecting
            // all of its text lets the next barcode scan replace any earlier search text instead
            // of appending to it.
            if (ItemSearchComboBox.Template.FindName("PART_EditableTextBox", ItemSearchComboBox) is TextBox innerTextBox)
            {
                innerTextBox.Focus();
                Keyboard.Focus(innerTextBox);
                innerTextBox.SelectAll();
            }
        }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }



    /// <summary>
    /// Reloads all lookup data from the services and puts the form back to a blank new invoice: new
    /// voucher and entry codes, today's dates, no customer, zero discount and payment, no lines.
    /// </summary>
    private void RefreshScreen()
    {
        _customers = _service.LoadCustomers();
        var linkedEmployees = _linkedAccountingSyncService.SyncEmployees();
        // Linked employees are split into the three role lists by exact, case-insensitive type
        // text; an employee whose type matches none of them appears in no list.
        _deliveryEmployees = linkedEmployees.Where(e => string.Equals(e.EmployeeType, "توصيل", StringComparison.OrdinalIgnoreCase)).OrderBy(e => e.ArabicName).ToList();
        _salesRepresentatives = linkedEmployees.Where(e => string.Equals(e.EmployeeType, "مندوب مبيعات", StringComparison.OrdinalIgnoreCase)).OrderBy(e => e.ArabicName).ToList();
        _drivers = linkedEmployees.Where(e => string.Equals(e.EmployeeType, "سائق", StringComparison.OrdinalIgnoreCase)).OrderBy(e => e.ArabicName).ToList();
        // Starts as a full copy of the customers, so later filtering can narrow it without
        // touching _customers.
        _filteredCustomers = _customers.ToList();
        _taxes = _service.LoadTaxes();
        _stores = _service.LoadStoreAccounts();
        _cashAccounts = _service.LoadCashAccounts();
        _costCenters = _costCentersService.Load();
        // Drops items whose trimmed type equals the excluded type text. A null type gives a null,
        // which never equals it, so those items are kept.
        _items = _service.LoadEligibleItems()
            .Where(item => !string.Equals(item.ItemType?.Trim(), "خام", StringComparison.OrdinalIgnoreCase))
            .ToList();
        _itemRecords = _lookupService.LoadItems();

        CustomerComboBox.ItemsSource = _filteredCustomers;
        DeliveryEmployeeComboBox.ItemsSource = _deliveryEmployees;
        SalesRepresentativeComboBox.ItemsSource = _salesRepresentatives;
        DriverComboBox.ItemsSource = _drivers;
        StoreComboBox.ItemsSource = _stores;
        CashAccountComboBox.ItemsSource = _cashAccounts;
        CostCenterComboBox.ItemsSource = _costCentersService.GetAll(_costCenters);
        // Groups are ordered by SortOrder, with Code breaking ties. Brands are ordered by Code
        // only.
        _itemGroups = _lookupService.LoadGroups().OrderBy(x => x.SortOrder).ThenBy(x => x.Code).ToList();
        _itemBrands = _lookupService.LoadBrands().OrderBy(x => x.Code).ToList();
        ItemGroupComboBox.ItemsSource = _itemGroups;
        ItemBrandComboBox.ItemsSource = _itemBrands;

        RefreshItemSearchList(string.Empty);
        TaxComboBox.ItemsSource = _taxes;

        VoucherCodeTextBox.Text = _service.NextVoucherCode();
        EntryCodeTextBox.Text = _service.NextEntryCode();
        EntryDatePicker.SelectedDate = DateTime.Today;
        MovementDatePicker.SelectedDate = DateTime.Today;
        TimeTextBox.Text = DateTime.Now.ToString("HH:mm:ss");
        PaymentStatusComboBox.SelectedIndex = 0;
        DueDatePanel.Visibility = Visibility.Collapsed;
        CustomerComboBox.SelectedItem = null;
        CustomerComboBox.SelectedValue = null;
        CustomerComboBox.Text = string.Empty;
        CustomerBalanceTextBox.Text = "0.00";
        InvoiceDiscountTextBox.Text = "0";
        PaidAmountTextBox.Text = "0";
        CashAccountComboBox.SelectedItem = null;
        CashAccountComboBox.Text = string.Empty;
        CostCenterComboBox.SelectedItem = null;
        CostCenterComboBox.Text = string.Empty;
        DeliveryCheckBox.IsChecked = false;
        DeliveryEmployeePanel.Visibility = Visibility.Collapsed;
        // Looked up by name so the reset still works when the delivery value controls are absent
        // from the layout.
        if (FindName("DeliveryValuePanel") is FrameworkElement deliveryValuePanel) deliveryValuePanel.Visibility = Visibility.Collapsed;
        DeliveryEmployeeComboBox.SelectedItem = null;
        if (FindName("DeliveryValueTextBox") is TextBox deliveryValueTextBox) deliveryValueTextBox.Text = string.Empty;
        // ResetItemEntry sets the tax box to no tax, so it runs before the defaults and the tax
        // chosen in the sales defaults stays selected.
        ResetItemEntry();
        ApplyDefaultSettings();
        ApplyFieldVisibility();
        // Lines are cleared before RecalculateSummary so the totals are recomputed from an empty
        // invoice.
        _lines.Clear();
        RecalculateSummary();
        UpdateSaveButtonsVisibility();
    }

    private void ApplyDefaultSettings()
    {
        var settings = _defaultDataSettingsService.Load();
        var sales = settings.Sales;

        // The customer is selected by value, then the visible text is refreshed to match that
        // selection.
        if (!string.IsNullOrWhiteSpace(sales.CustomerId))
        {
            CustomerComboBox.SelectedValue = sales.CustomerId;
            RefreshCustomerComboSelectionText();
        }

        if (!string.IsNullOrWhiteSpace(sales.StoreId))
        {
            var store = ResolveDefaultStore(sales.StoreId);
            if (store != null)
            {
                StoreComboBox.SelectedItem = store;
            }
        }

        // Matched on the item's displayed text, ignoring case. If nothing matches, the status
        // stays at index 0, which RefreshScreen set.
        if (!string.IsNullOrWhiteSpace(sales.PaymentStatus))
        {
            var statusItem = PaymentStatusComboBox.Items.OfType<ComboBoxItem>()
                .FirstOrDefault(item => string.Equals(item.Content?.ToString(), sales.PaymentStatus, StringComparison.OrdinalIgnoreCase));
            if (statusItem != null)
            {
                PaymentStatusComboBox.SelectedItem = statusItem;
            }
        }

        if (!string.IsNullOrWhiteSpace(sales.TaxId))
        {
            // Tax ids are compared exactly and case-sensitively, unlike the store and cash account
            // ids. An unknown id leaves the tax chosen by ResetItemEntry.
            var tax = _taxes.FirstOrDefault(x => x.Id == sales.TaxId);
            if (tax != null)
            {
                TaxComboBox.SelectedItem = tax;
            }
        }

        if (!string.IsNullOrWhiteSpace(sales.CashAccountId))
        {
            var cashAccount = ResolveDefaultCashAccount(sales.CashAccountId);
            if (cashAccount != null)
            {
                CashAccountComboBox.SelectedItem = cashAccount;
            }
        }

        // Written in invariant culture so the decimal separator is a dot whatever the user's
        // locale. For example, a saved discount of 2.5 shows as "2.5".
        InvoiceDiscountTextBox.Text = sales.DiscountAmount.ToString(System.Globalization.CultureInfo.InvariantCulture);
        PaidAmountTextBox.Text = "0";
    }

    /// <summary>
    /// Resolves a saved store id in three steps: a direct id match in _stores, then the same id
    /// among the synced linked stores, then the _stores entry matching that linked store. Returns
    /// null when the id is not found in either list.
    /// </summary>
    private AccountingAccount? ResolveDefaultStore(string savedStoreId)
    {
        var directMatch = _stores.FirstOrDefault(x => string.Equals(x.Id, savedStoreId, StringComparison.OrdinalIgnoreCase));
        if (directMatch != null)
        {
            return directMatch;
        }

        var linkedStore = _linkedAccountingSyncService.SyncStores()
            .FirstOrDefault(x => string.Equals(x.Id, savedStoreId, StringComparison.OrdinalIgnoreCase));
        if (linkedStore == null)
        {
            return null;
        }

        // The first store whose account code or Arabic name matches wins, so two stores sharing a
        // name resolve to whichever comes first in _stores.
        return _stores.FirstOrDefault(x =>
            string.Equals(x.AccountCode, linkedStore.AccountCode, StringComparison.OrdinalIgnoreCase)
            || string.Equals(x.ArabicName, linkedStore.ArabicName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Same three-step resolution as ResolveDefaultStore, but it searches the cash accounts and the
    /// synced cash and bank accounts instead.
    /// </summary>
    private AccountingAccount? ResolveDefaultCashAccount(string savedCashAccountId)
    {
        var directMatch = _cashAccounts.FirstOrDefault(x => string.Equals(x.Id, savedCashAccountId, StringComparison.OrdinalIgnoreCase));
        if (directMatch != null)
        {
            return directMatch;
        }

        var linkedCashAccount = _linkedAccountingSyncService.SyncCashBanks()
            .FirstOrDefault(x => string.Equals(x.Id, savedCashAccountId, StringComparison.OrdinalIgnoreCase));
        if (linkedCashAccount == null)
        {
            return null;
        }

        return _cashAccounts.FirstOrDefault(x =>
            string.Equals(x.AccountCode, linkedCashAccount.AccountCode, StringComparison.OrdinalIgnoreCase)
            || string.Equals(x.ArabicName, linkedCashAccount.ArabicName, StringComparison.OrdinalIgnoreCase));
    }


    /// <summary>
    /// Clears the item entry area for the next line: no selected item, no pending tracking, a
    /// quantity of 1 and zero cost and discounts.
    /// </summary>
    private void ResetItemEntry()
    {
        _selectedItem = null;
        // A new list is assigned instead of clearing the old one, so the tracking records
        // collected for the previous item are not emptied in place.
        _pendingTracking = new List<BeginningInventoryTrackingRecord>();
        ItemSearchComboBox.SelectedItem = null;
        ItemSearchComboBox.Text = string.Empty;
        RefreshItemSearchList(string.Empty);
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
        // Falls back to the first tax when no tax has the no-tax name. If the tax list is empty,
        // the selection becomes null.
        TaxComboBox.SelectedItem = _taxes.FirstOrDefault(x => x.ArabicName == "بدون ضريبة")
                                   ?? _taxes.FirstOrDefault();
    }
}

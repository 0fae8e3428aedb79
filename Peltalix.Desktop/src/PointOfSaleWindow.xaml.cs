/*
 * Runs a touch-screen cashier window whose invoice type, title and subtitle come from the
 * constructor, with blank values replaced by defaults. On load it binds the line grid, requires an
 * open shift (closing the window if none is returned), sets the restaurant or delivery panels,
 * then calls RefreshScreen. RefreshScreen fills the lookup lists from the sales, sync, cost-center
 * and lookup services and binds them to the combo boxes. It then resets every header, payment and
 * line field for a new invoice. Employee lists are split by an Arabic-normalized employee-type
 * comparison, so spelling variants of a type still match.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Peltalix.Desktop.Models;
using Peltalix.Desktop.Services;

namespace Peltalix.Desktop;

public partial class PointOfSaleWindow : Window
{
    private readonly SalesInvoiceService _service = new();
    private readonly ProductInventoryLookupService _lookupService = new();
    private readonly CostCentersService _costCentersService = new();
    private readonly DefaultDataSettingsService _defaultDataSettingsService = new();
    private readonly LinkedAccountingSyncService _linkedAccountingSyncService = new();
    private readonly FieldVisibilitySettingsService _fieldVisibilitySettingsService = new();
    private readonly ShiftService _shiftService = new();
    /// <summary>
    /// These observable collections are bound as ItemsSource in the Loaded handler, so later Clear
    /// or Add calls show up in the grid and button panels without rebinding.
    /// </summary>
    private readonly ObservableCollection<SalesInvoiceLineViewModel> _lines = [];
    private readonly ObservableCollection<PosGroupButtonModel> _groups = [];
    private readonly ObservableCollection<PosItemTileModel> _itemTiles = [];
    /// <summary>
    /// The plain lookup lists are replaced wholesale on each RefreshScreen rather than mutated, so
    /// any control bound to an older list keeps the old instance until it is rebound.
    /// </summary>
    private List<BeginningInventoryItemLookup> _items = [];
    private List<ItemRecord> _itemRecords = [];
    private List<CustomerRecord> _customers = [];
    private List<EmployeeRecord> _deliveryEmployees = [];
    private List<EmployeeRecord> _waiters = [];
    private List<DeliveryAppRecord> _deliveryApps = [];
    private List<RestaurantTableRecord> _restaurantTables = [];
    private readonly LocalDataStoreService _restaurantDataStore = new();
    private readonly RestaurantTablesService _restaurantTablesService = new();
    private readonly RestaurantOpenOrdersService _restaurantOpenOrdersService = new();
    private List<EmployeeRecord> _salesRepresentatives = [];
    private List<EmployeeRecord> _drivers = [];
    private List<CustomerRecord> _filteredCustomers = [];
    private List<TaxRecord> _taxes = [];
    private List<AccountingAccount> _stores = [];
    private List<AccountingAccount> _cashAccounts = [];
    private List<CostCenterRecord> _costCenters = [];
    private List<BeginningInventoryTrackingRecord> _pendingTracking = [];
    private BeginningInventoryItemLookup? _selectedItem;
    private bool _suppressLineQuantityValidation;
    private bool _handlingBarcodeSearch;
    private bool _suppressCustomerTextSearch;
    private readonly string _invoiceType;
    private readonly string _screenTitle;
    private readonly string _screenSubtitle;
    private string _selectedGroupId = string.Empty;
    private double _defaultButtonWidth = 120;
    private double _defaultButtonHeight = 100;
    private bool _isRestaurantDeliverySelected;
    private RestaurantTableRecord? _selectedRestaurantTable;
    private RestaurantOpenOrderRecord? _activeRestaurantOrder;
    private bool _finalizingHallOrder;
    private bool _touchNumberDialogOpen;
    private TextBox? _touchNumberJustOpenedFor;
    private string _quickQuantityText = "";
    /// <summary>
    /// Starts on the default order-mode string, and ConfigureRestaurantModeUi and RefreshScreen
    /// both reset it to that same value.
    /// </summary>
    private string _restaurantOrderMode = "خارجي";

    /// <summary>
    /// A null or whitespace invoice type falls back to the default type string, and a blank title
    /// falls back to the resolved invoice type. The invoice type also decides restaurant mode
    /// through IsRestaurantScreen.
    /// </summary>
    public PointOfSaleWindow(string invoiceType = "نقطة بيع", string? screenTitle = null, string? screenSubtitle = null)
    {
        _invoiceType = string.IsNullOrWhiteSpace(invoiceType) ? "نقطة بيع" : invoiceType;
        _screenTitle = string.IsNullOrWhiteSpace(screenTitle) ? _invoiceType : screenTitle;
        _screenSubtitle = string.IsNullOrWhiteSpace(screenSubtitle) ? "واجهة كاشير سريعة للشاشات التاتش" : screenSubtitle;
        InitializeComponent();
        Loaded += PointOfSaleWindow_Loaded;
    }

    private void PointOfSaleWindow_Loaded(object sender, RoutedEventArgs e)
    {
        Title = _screenTitle;
        if (ScreenTitleTextBlock != null) ScreenTitleTextBlock.Text = _screenTitle;
        if (ScreenSubtitleTextBlock != null) ScreenSubtitleTextBlock.Text = _screenSubtitle;
        LinesDataGrid.ItemsSource = _lines;

        // If EnsureOpenShift returns null, the window closes before the item panels are bound or
        // any data is loaded; only the line grid has been bound by then.
        if (_shiftService.EnsureOpenShift(this) == null) { Close(); return; }
        GroupButtonsItemsControl.ItemsSource = _groups;
        ItemButtonsItemsControl.ItemsSource = _itemTiles;
        ConfigureRestaurantModeUi();
        RefreshScreen();
    }

    /// <summary>
    /// Restaurant mode needs the invoice type to match the restaurant string exactly, ignoring case
    /// only; no Arabic normalization is applied here.
    /// </summary>
    private bool IsRestaurantScreen => string.Equals(_invoiceType, "مبيعات مطعم", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Both sides pass through the same normalization, so a record typed with the definite article
    /// and diacritics still matches a plain type name.
    /// </summary>
    private static bool IsEmployeeType(EmployeeRecord employee, string employeeType)
    {
        var actual = NormalizeEmployeeType(employee.EmployeeType);
        var expected = NormalizeEmployeeType(employeeType);
        return string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Drops a leading "ال" (the Arabic definite article) only when more text follows, so a value
    /// that is exactly those two characters is returned unchanged instead of becoming empty.
    /// </summary>
    private static string NormalizeEmployeeType(string? value)
    {
        var normalized = NormalizeArabicText(value);
        return normalized.StartsWith("ال", StringComparison.OrdinalIgnoreCase) && normalized.Length > 2
            ? normalized[2..]
            : normalized;
    }

    /// <summary>
    /// Null or whitespace gives an empty string. Otherwise it skips combining marks and the tatweel
    /// character (U+0640), maps the three hamza or madda alef forms to bare alef, alef maqsura to
    /// ya, and ta marbuta to ha. Example: "أحمد" with a diacritic becomes "احمد".
    /// </summary>
    private static string NormalizeArabicText(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        var chars = new System.Text.StringBuilder();
        foreach (var ch in value.Trim())
        {
            var category = CharUnicodeInfo.GetUnicodeCategory(ch);
            if (category == UnicodeCategory.NonSpacingMark || ch == '\u0640') continue;
            chars.Append(ch switch
            {
                'آ' or 'أ' or 'إ' => 'ا',
                'ى' => 'ي',
                'ة' => 'ه',
                _ => ch
            });
        }
        return chars.ToString().Trim();
    }

    /// <summary>
    /// The hall-actions and delivery-employee panels always start collapsed. On a restaurant screen
    /// the delivery checkbox is hidden in favour of the mode panel, and the mode is reset before
    /// the mode buttons are repainted.
    /// </summary>
    private void ConfigureRestaurantModeUi()
    {
        var isRestaurant = IsRestaurantScreen;
        if (RestaurantModePanel != null) RestaurantModePanel.Visibility = isRestaurant ? Visibility.Visible : Visibility.Collapsed;
        if (RestaurantHallActionsPanel != null) RestaurantHallActionsPanel.Visibility = Visibility.Collapsed;
        if (DeliveryCheckBoxPanel != null) DeliveryCheckBoxPanel.Visibility = isRestaurant ? Visibility.Collapsed : Visibility.Visible;
        if (DeliveryEmployeePanel != null) DeliveryEmployeePanel.Visibility = Visibility.Collapsed;
        ReflowHeaderFields();
        if (isRestaurant)
        {
            _restaurantOrderMode = "خارجي";
            _isRestaurantDeliverySelected = false;
            UpdateRestaurantModeButtons();
        }
    }


    /// <summary>
    /// Each lookup has its own try/catch, so one failing source becomes an empty list without
    /// stopping the other two. Errors are swallowed with no message.
    /// </summary>
    private void LoadRestaurantLinkedLookups()
    {
        try
        {
            // This reassigns the waiter list already built in RefreshScreen, using a second
            // SyncEmployees call; if that call throws, the waiters become empty.
            _waiters = _linkedAccountingSyncService.SyncEmployees()
                .Where(e => IsEmployeeType(e, "نادل"))
                .OrderBy(e => e.ArabicName)
                .ToList();
        }
        catch
        {
            _waiters = [];
        }

        try
        {
            // The sync brings in apps whose sub-accounts were added in the chart.
            _deliveryApps = _linkedAccountingSyncService.SyncDeliveryApps()
                .OrderBy(app => app.ArabicName)
                .ThenBy(app => app.Code)
                .ToList();
        }
        catch
        {
            _deliveryApps = [];
        }

        try
        {
            _restaurantTables = _restaurantTablesService.Load();
        }
        catch
        {
            _restaurantTables = [];
        }
    }

    /// <summary>
    /// All lookups load before any ItemsSource is set, and all field resets come before
    /// ApplyDefaultSettings, so whatever that call sets is not overwritten by the clearing above
    /// it. The first SyncEmployees call here is not wrapped in a try, so its exceptions reach the
    /// caller.
    /// </summary>
    private void RefreshScreen()
    {
        _customers = _service.LoadCustomers();
        var accountingEmployees = _linkedAccountingSyncService.SyncEmployees();
        _salesRepresentatives = accountingEmployees
            .Where(e => IsEmployeeType(e, "مندوب مبيعات"))
            .OrderBy(e => e.ArabicName)
            .ToList();
        _drivers = accountingEmployees
            .Where(e => IsEmployeeType(e, "سائق"))
            .OrderBy(e => e.ArabicName)
            .ToList();
        _deliveryEmployees = accountingEmployees
            .Where(e => IsEmployeeType(e, "توصيل"))
            .OrderBy(e => e.ArabicName)
            .ToList();
        _waiters = accountingEmployees
            .Where(e => IsEmployeeType(e, "نادل"))
            .OrderBy(e => e.ArabicName)
            .ToList();
        LoadRestaurantLinkedLookups();
        // ToList makes a separate copy, so later narrowing of the customer combo can change this
        // list without touching _customers.
        _filteredCustomers = _customers.ToList();
        // Items are kept unless their trimmed ItemType equals the excluded type string, ignoring
        // case. An item with a null type is kept, because string.Equals(null, text) is false.
        _taxes = _service.LoadTaxes(); _stores = _service.LoadStoreAccounts(); _cashAccounts = _service.LoadCashAccounts(); _costCenters = _costCentersService.Load(); _items = _service.LoadEligibleItems().Where(item => !string.Equals(item.ItemType?.Trim(), "خام", StringComparison.OrdinalIgnoreCase)).ToList(); _itemRecords = _lookupService.LoadItems();
        CustomerComboBox.ItemsSource = _filteredCustomers; DeliveryEmployeeComboBox.ItemsSource = _deliveryEmployees; if (SalesRepresentativeComboBox != null) SalesRepresentativeComboBox.ItemsSource = _salesRepresentatives; if (DriverComboBox != null) DriverComboBox.ItemsSource = _drivers; StoreComboBox.ItemsSource = _stores; CashAccountComboBox.ItemsSource = _cashAccounts; CostCenterComboBox.ItemsSource = _costCentersService.GetAll(_costCenters);
        TaxComboBox.ItemsSource = _taxes; VoucherCodeTextBox.Text = _service.NextVoucherCode(); EntryCodeTextBox.Text = _service.NextEntryCode();
        EntryDatePicker.SelectedDate = DateTime.Today; MovementDatePicker.SelectedDate = DateTime.Today; TimeTextBox.Text = DateTime.Now.ToString("HH:mm:ss"); PaymentStatusComboBox.SelectedIndex = 0; CustomerBalanceTextBox.Text = "0.00"; InvoiceDiscountTextBox.Text = "0"; PaidAmountTextBox.Text = "0"; ReferenceNumberTextBox.Clear(); NotesTextBox.Clear();
        // Clears the restaurant table and active order and returns to the default mode, so no
        // table or open order carries over into the new invoice.
        DeliveryCheckBox.IsChecked = false; _isRestaurantDeliverySelected = false; _restaurantOrderMode = "خارجي"; _selectedRestaurantTable = null; _activeRestaurantOrder = null; UpdateSelectedTableBadge(); DeliveryEmployeePanel.Visibility = Visibility.Collapsed; DeliveryEmployeeComboBox.SelectedItem = null; UpdateRestaurantModeButtons();
        UpdatePaymentStatusVisual();
        // Lines are cleared before the summary is recalculated, so the totals are computed over an
        // empty invoice.
        _lines.Clear(); ResetItemEntry(); ApplyDefaultSettings(); BuildGroupButtons(); RecalculateSummary();
        ApplyFieldVisibility();
        UpdateSaveButtonsVisibility();
    }
}

/*
 * Fills the point-of-sale screen with its saved defaults and builds the group and item tile lists.
 * ApplyDefaultSettings loads the settings, takes the restaurant or regular section through
 * ResolveScreenDefaults, and matches each saved id to a loaded record, first by id and then
 * through the linked sync service. BuildGroupButtons resets _selectedGroupId and calls
 * RebuildItemTiles, which filters _items by that group and by the search box and sizes and colours
 * each tile. The customer handlers rebuild _filteredCustomers from _customers and reassign the
 * combo box sources, and the add-customer window's Closed handler reloads customers and employee
 * lists.
 */
using System;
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
    /// Sets the tile size first, then each combo box only when its saved id is present and resolves
    /// to a record, so a missing or stale default keeps the current selection.
    /// UpdatePaymentStatusVisual runs last so it sees the payment status chosen here.
    /// </summary>
    private void ApplyDefaultSettings()
    {
        var settings = _defaultDataSettingsService.Load();
        var defaults = ResolveScreenDefaults(settings);
        // A non-positive setting falls back, e.g. SalesButtonWidth 0 or -5 gives 120, while 150
        // stays 150; height falls back to 100 in the same way.
        _defaultButtonWidth = settings.Inventory.SalesButtonWidth <= 0 ? 120 : settings.Inventory.SalesButtonWidth;
        _defaultButtonHeight = settings.Inventory.SalesButtonHeight <= 0 ? 100 : settings.Inventory.SalesButtonHeight;

        if (!string.IsNullOrWhiteSpace(defaults.CustomerId))
        {
            var defaultCustomer = ResolveDefaultCustomer(defaults.CustomerId);
            if (defaultCustomer is not null) CustomerComboBox.SelectedItem = defaultCustomer;
        }

        if (!string.IsNullOrWhiteSpace(defaults.StoreId))
        {
            var defaultStore = ResolveDefaultStore(defaults.StoreId);
            if (defaultStore is not null) StoreComboBox.SelectedItem = defaultStore;
        }

        if (!string.IsNullOrWhiteSpace(defaults.CashAccountId))
        {
            var defaultCash = ResolveDefaultCashAccount(defaults.CashAccountId);
            if (defaultCash is not null) CashAccountComboBox.SelectedItem = defaultCash;
        }

        if (!string.IsNullOrWhiteSpace(defaults.TaxId))
        {
            var defaultTax = ResolveDefaultTax(defaults.TaxId);
            if (defaultTax is not null) TaxComboBox.SelectedItem = defaultTax;
        }

        if (!string.IsNullOrWhiteSpace(defaults.PaymentStatus))
        {
            // Payment status is matched against each ComboBoxItem's text, ignoring case, not
            // against an id; a value with no matching item leaves the selection alone.
            var paymentStatusComboBoxItem = PaymentStatusComboBox.Items.OfType<ComboBoxItem>().FirstOrDefault(item => string.Equals(item.Content?.ToString(), defaults.PaymentStatus, StringComparison.OrdinalIgnoreCase));
            if (paymentStatusComboBoxItem is not null) PaymentStatusComboBox.SelectedItem = paymentStatusComboBoxItem;
        }
        // Invariant culture keeps the decimal point fixed, e.g. 2.5 is written "2.5" under any
        // system locale.
        InvoiceDiscountTextBox.Text = defaults.DiscountAmount.ToString(System.Globalization.CultureInfo.InvariantCulture);

        PaidAmountTextBox.Text = "0";
        if (IsRestaurantScreen)
        {
            var mode = NormalizeRestaurantDefaultMode(settings.Restaurant.OrderType);
            SetRestaurantOrderMode(mode);
        }

        UpdatePaymentStatusVisual();
    }

    
    /// <summary>
    /// Maps free text to one of four mode literals. The checks run in order and the first match
    /// wins, so a value containing the first literal returns it even if it also contains the
    /// others. Null, empty or unmatched text returns the last literal.
    /// </summary>
    private static string NormalizeRestaurantDefaultMode(string? value)
    {
        var raw = (value ?? string.Empty).Trim();

        if (raw.Contains("صالة", StringComparison.OrdinalIgnoreCase))
            return "صالة";

        if (raw.Contains("توصيل", StringComparison.OrdinalIgnoreCase) &&
            raw.Contains("تطبيق", StringComparison.OrdinalIgnoreCase))
            return "تطبيق";

        if (raw.Contains("تطبيق", StringComparison.OrdinalIgnoreCase))
            return "تطبيق";

        if (raw.Contains("توصيل", StringComparison.OrdinalIgnoreCase))
            return "توصيل";

        return "خارجي";
    }

    /// <summary>
    /// The restaurant section is used only when _invoiceType equals that literal, ignoring case;
    /// any other invoice type, including null, takes the Pos section.
    /// </summary>
    private SalesDefaults ResolveScreenDefaults(DefaultDataSettings settings)
        => string.Equals(_invoiceType, "مبيعات مطعم", StringComparison.OrdinalIgnoreCase)
            ? new SalesDefaults
            {
                CustomerId = settings.Restaurant.CustomerId,
                StoreId = settings.Restaurant.StoreId,
                PaymentStatus = settings.Restaurant.PaymentStatus,
                CashAccountId = settings.Restaurant.CashAccountId,
                BankAccountId = settings.Restaurant.BankAccountId,
                TaxId = settings.Restaurant.TaxId,
                DiscountAmount = settings.Restaurant.DiscountAmount,
                DiscountPercent = settings.Restaurant.DiscountPercent
            }
            : new SalesDefaults
            {
                CustomerId = settings.Pos.CustomerId,
                StoreId = settings.Pos.StoreId,
                PaymentStatus = settings.Pos.PaymentStatus,
                CashAccountId = settings.Pos.CashAccountId,
                BankAccountId = settings.Pos.BankAccountId,
                TaxId = settings.Pos.TaxId,
                DiscountAmount = settings.Pos.DiscountAmount,
                DiscountPercent = settings.Pos.DiscountPercent
            };

    /// <summary>
    /// The lookup has two steps. Step one is an id match in _customers. Step two finds the saved id
    /// in the synced customer list and returns the local customer with the same AccountCode or,
    /// failing that test, the same ArabicName. For example, if the id is absent locally but the
    /// synced record has account code X, the local customer with code X is returned. The result is
    /// null when neither step matches.
    /// </summary>
    private CustomerRecord? ResolveDefaultCustomer(string savedCustomerId)
    {
        var direct = _customers.FirstOrDefault(x => string.Equals(x.Id, savedCustomerId, StringComparison.OrdinalIgnoreCase));
        if (direct is not null)
        {
            return direct;
        }

        // SyncCustomers is called only when the local id lookup fails, so a direct hit avoids the
        // sync call.
        var linkedCustomer = _linkedAccountingSyncService.SyncCustomers().FirstOrDefault(x => string.Equals(x.Id, savedCustomerId, StringComparison.OrdinalIgnoreCase));
        if (linkedCustomer is null)
        {
            return null;
        }

        return _customers.FirstOrDefault(x =>
            string.Equals(x.AccountCode, linkedCustomer.AccountCode, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(x.ArabicName, linkedCustomer.ArabicName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Follows the same two-step lookup as ResolveDefaultCustomer, over _stores and the synced
    /// store list.
    /// </summary>
    private AccountingAccount? ResolveDefaultStore(string savedStoreId)
    {
        var direct = _stores.FirstOrDefault(x => string.Equals(x.Id, savedStoreId, StringComparison.OrdinalIgnoreCase));
        if (direct is not null)
        {
            return direct;
        }

        var linkedStore = _linkedAccountingSyncService.SyncStores().FirstOrDefault(x => string.Equals(x.Id, savedStoreId, StringComparison.OrdinalIgnoreCase));
        if (linkedStore is null)
        {
            return null;
        }

        return _stores.FirstOrDefault(x =>
            string.Equals(x.AccountCode, linkedStore.AccountCode, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(x.ArabicName, linkedStore.ArabicName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Follows the same two-step lookup, over _cashAccounts and the synced cash and bank list.
    /// </summary>
    private AccountingAccount? ResolveDefaultCashAccount(string savedCashAccountId)
    {
        var direct = _cashAccounts.FirstOrDefault(x => string.Equals(x.Id, savedCashAccountId, StringComparison.OrdinalIgnoreCase));
        if (direct is not null)
        {
            return direct;
        }

        var linkedCashAccount = _linkedAccountingSyncService.SyncCashBanks().FirstOrDefault(x => string.Equals(x.Id, savedCashAccountId, StringComparison.OrdinalIgnoreCase));
        if (linkedCashAccount is null)
        {
            return null;
        }

        return _cashAccounts.FirstOrDefault(x =>
            string.Equals(x.AccountCode, linkedCashAccount.AccountCode, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(x.ArabicName, linkedCashAccount.ArabicName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Follows the same two-step lookup, over _taxes and the synced tax list.
    /// </summary>
    private TaxRecord? ResolveDefaultTax(string savedTaxId)
    {
        var direct = _taxes.FirstOrDefault(x => string.Equals(x.Id, savedTaxId, StringComparison.OrdinalIgnoreCase));
        if (direct is not null)
        {
            return direct;
        }

        var linkedTax = _linkedAccountingSyncService.SyncTaxes().FirstOrDefault(x => string.Equals(x.Id, savedTaxId, StringComparison.OrdinalIgnoreCase));
        if (linkedTax is null)
        {
            return null;
        }

        return _taxes.FirstOrDefault(x =>
            string.Equals(x.AccountCode, linkedTax.AccountCode, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(x.ArabicName, linkedTax.ArabicName, StringComparison.OrdinalIgnoreCase));
    }

    private void BuildGroupButtons()
    {
        // Groups whose ShowInSales equals that literal, ignoring case, are left out. The rest are
        // ordered by SortOrder, and ties are broken by Code.
        var groups = _lookupService.LoadGroups()
            .Where(x => !string.Equals(x.ShowInSales, "لا", StringComparison.OrdinalIgnoreCase))
            .OrderBy(x => x.SortOrder)
            .ThenBy(x => x.Code)
            .ToList();

        _groups.Clear();
        // The leading entry has an empty Id. RebuildItemTiles treats an empty _selectedGroupId as
        // no group filter, so this entry shows every item and starts selected.
        _groups.Add(new PosGroupButtonModel { Id = string.Empty, ArabicName = "كل الأصناف", IsSelected = true });
        foreach (var item in groups)
        {
            // A group with a blank ArabicName is labelled with its Code.
            _groups.Add(new PosGroupButtonModel { Id = item.Id, ArabicName = string.IsNullOrWhiteSpace(item.ArabicName) ? item.Code : item.ArabicName });
        }

        // The selection is reset to match the preselected leading entry before the tiles are
        // rebuilt.
        _selectedGroupId = string.Empty;
        RebuildItemTiles();
    }

    private void RebuildItemTiles()
    {
        // An item passes when the group filter is empty or its GroupId matches, and when the
        // search is blank or appears in its name, its code or any of its barcodes, ignoring case.
        var search = ItemSearchTextBox.Text.Trim();
        var filtered = _items
            .Where(item => string.IsNullOrWhiteSpace(_selectedGroupId) || string.Equals(item.GroupId, _selectedGroupId, StringComparison.OrdinalIgnoreCase))
            .Where(item => string.IsNullOrWhiteSpace(search)
                || item.ArabicName.Contains(search, StringComparison.OrdinalIgnoreCase)
                || item.Code.Contains(search, StringComparison.OrdinalIgnoreCase)
                || item.AllBarcodes.Any(barcode => barcode.Contains(search, StringComparison.OrdinalIgnoreCase)))
            .ToList();

        _itemTiles.Clear();
        foreach (var item in filtered)
        {
            var itemRecord = _itemRecords.FirstOrDefault(x => x.Id == item.ItemId);
            // Units are ordered by Factor, with a non-positive factor counted as 1, so the unit
            // with the smallest factor comes first.
            var firstUnit = item.Units.OrderBy(x => x.Factor <= 0 ? 1 : x.Factor).FirstOrDefault();
            var price = firstUnit is null ? 0 : ResolveUnitSalePrice(new ItemUnitLookupOption { UnitId = firstUnit.UnitId, UnitCode = firstUnit.UnitCode, ArabicName = firstUnit.UnitArabicName, Factor = firstUnit.Factor <= 0 ? 1 : firstUnit.Factor, Price1 = firstUnit.Price1, Price2 = firstUnit.Price2, Price3 = firstUnit.Price3 });
            // Sizes come from the item record only when they are positive. A missing record makes
            // the lifted comparison false, so the screen default from ApplyDefaultSettings is
            // used.
            _itemTiles.Add(new PosItemTileModel
            {
                ItemId = item.ItemId,
                ArabicName = item.ArabicName,
                SecondaryText = string.Empty,
                ButtonWidth = itemRecord?.ButtonWidth > 0 ? itemRecord.ButtonWidth : _defaultButtonWidth,
                ButtonHeight = itemRecord?.ButtonHeight > 0 ? itemRecord.ButtonHeight : _defaultButtonHeight,
                BackgroundBrush = CreateBrush(itemRecord?.ButtonColor)
            });
        }
    }





    /// <summary>
    /// Returns the fallback colour when the string is null, blank or cannot be parsed; a conversion
    /// failure is caught rather than thrown to the tile builder.
    /// </summary>
    private static Brush CreateBrush(string? color)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(color))
                return (Brush)new BrushConverter().ConvertFromString(color)!;
        }
        catch
        {
        }

        return (Brush)new BrushConverter().ConvertFromString("#274C88")!;
    }

    /// <summary>
    /// Clears the line-entry fields and puts back their starting values. The quantity box gets
    /// ResolveQuickQuantity instead of a fixed 1.
    /// </summary>
    private void ResetItemEntry()
    {
        _selectedItem = null;
        _pendingTracking = [];
        SelectedItemTextBox.Clear();
        UnitComboBox.ItemsSource = null;
        AvailableQtyTextBox.Clear();
        QuantityTextBox.Text = ResolveQuickQuantity().ToString(System.Globalization.CultureInfo.InvariantCulture);
        CostTextBox.Text = "0";
        DiscountAmountTextBox.Text = "0";
        LineTotalTextBox.Text = "0.00";
        LineTaxAmountTextBox.Text = "0.00";
        FactorTextBox.Text = "1";
        BarcodeTextBox.Clear();
        DiscountPercentTextBox.Text = "0";
        TrackingSummaryTextBox.Text = "-";
        // Selects the tax named by that literal and otherwise the first tax. When _taxes is empty
        // the selection becomes null.
        TaxComboBox.SelectedItem = _taxes.FirstOrDefault(x => x.ArabicName == "بدون ضريبة") ?? _taxes.FirstOrDefault();
    }

    /// <summary>
    /// The window is opened with Show, so this method returns at once. The reload runs in the
    /// Closed handler, after the user finishes with the window.
    /// </summary>
    private void AddCustomerButton_Click(object sender, RoutedEventArgs e)
    {
        var window = new CustomersWindow { Owner = this };
        window.Closed += (_, _) =>
        {
            _customers = _service.LoadCustomers();

            // The employee list is synced once and split into four lists through IsEmployeeType,
            // each sorted by ArabicName.
            var allEmployees = _linkedAccountingSyncService.SyncEmployees();
            _salesRepresentatives = allEmployees
                .Where(x => IsEmployeeType(x, "مندوب مبيعات"))
                .OrderBy(x => x.ArabicName)
                .ToList();

            _drivers = allEmployees
                .Where(x => IsEmployeeType(x, "سائق"))
                .OrderBy(x => x.ArabicName)
                .ToList();

            _deliveryEmployees = allEmployees
                .Where(x => IsEmployeeType(x, "توصيل"))
                .OrderBy(x => x.ArabicName)
                .ToList();

            _waiters = allEmployees
                .Where(x => IsEmployeeType(x, "نادل"))
                .OrderBy(x => x.ArabicName)
                .ToList();

            LoadRestaurantLinkedLookups();

            _filteredCustomers = _customers.ToList();
            CustomerComboBox.ItemsSource = _filteredCustomers;
            DeliveryEmployeeComboBox.ItemsSource = _deliveryEmployees;

            // These combo boxes are null-checked before use, while DeliveryEmployeeComboBox is
            // assigned without a check.
            if (SalesRepresentativeComboBox is not null)
                SalesRepresentativeComboBox.ItemsSource = _salesRepresentatives;

            if (DriverComboBox is not null)
                DriverComboBox.ItemsSource = _drivers;
        };
        window.Show();
    }

    /// <summary>
    /// Does nothing while _suppressCustomerTextSearch is set. Otherwise it filters customers on
    /// five fields, with null fields treated as empty, and a blank search restores the full list.
    /// </summary>
    private void CustomerComboBox_KeyUp(object sender, KeyEventArgs e)
    {
        if (_suppressCustomerTextSearch) return;
        var searchText = CustomerComboBox.Text.Trim();
        var filtered = string.IsNullOrWhiteSpace(searchText)
            ? _customers
            : _customers.Where(customer =>
                (customer.ArabicName ?? string.Empty).Contains(searchText, StringComparison.OrdinalIgnoreCase) ||
                (customer.EnglishName ?? string.Empty).Contains(searchText, StringComparison.OrdinalIgnoreCase) ||
                (customer.Phone ?? string.Empty).Contains(searchText, StringComparison.OrdinalIgnoreCase) ||
                (customer.SearchCode ?? string.Empty).Contains(searchText, StringComparison.OrdinalIgnoreCase) ||
                (customer.AccountCode ?? string.Empty).Contains(searchText, StringComparison.OrdinalIgnoreCase)).ToList();

        _filteredCustomers = filtered.ToList();
        CustomerComboBox.ItemsSource = _filteredCustomers;
        DeliveryEmployeeComboBox.ItemsSource = _deliveryEmployees;

        if (SalesRepresentativeComboBox is not null)
            SalesRepresentativeComboBox.ItemsSource = _salesRepresentatives;

        if (DriverComboBox is not null)
            DriverComboBox.ItemsSource = _drivers;

        // The drop-down opens only when something matches. The typed text is written back so it
        // stays in the box after ItemsSource is replaced.
        CustomerComboBox.IsDropDownOpen = _filteredCustomers.Count > 0;
        CustomerComboBox.Text = searchText;
    }

    /// <summary>
    /// Clicking the box drops any earlier text filter, shows every customer and opens the list.
    /// </summary>
    private void CustomerComboBox_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        _filteredCustomers = _customers.ToList();
        CustomerComboBox.ItemsSource = _filteredCustomers;
        CustomerComboBox.IsDropDownOpen = true;
    }

    
}

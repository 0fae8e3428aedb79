/*
 * Runs the sales quote entry window. It loads customers, stores, cash accounts, cost centers,
 * taxes and items from the services, lets the user search for and pick an item, prices it by unit
 * and customer price level, and adds it as a line to the bound grid. Changes to lines, discount or
 * payment status all lead to RecalculateSummary, which derives the totals, paid and remaining
 * amounts and whether the save buttons show. Editable combo boxes filter their own lists on key-up
 * and settle the typed text on lost focus, using suppression flags so that text written by code
 * does not start a new filter. With an edit id, the window fills itself from the saved record
 * after the normal reset. SaveInvoice builds a quote record from the screen, saves it, can print
 * it, then closes in edit mode or resets for the next quote.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Peltalix.Desktop.Models;
using Peltalix.Desktop.Services;

namespace Peltalix.Desktop;

public partial class SalesQuoteWindow : Window
{
    /// <summary>
    /// Set only while RefreshCustomerComboSelectionText writes the customer's name into the box.
    /// ApplyCustomerSearchFilter checks it, so that programmatic write is not treated as a typed
    /// search.
    /// </summary>
    private bool _suppressCustomerTextSearch;
    /// <summary>
    /// Set while the shared fast-combo handlers replace a combo's ItemsSource and text, so key-up
    /// filtering is skipped for the changes they make.
    /// </summary>
    private bool _suppressFastComboSearch;
    /// <summary>
    /// Guards the item search combo's key, text and selection handlers while code rewrites its
    /// list, text, caret or selected index. Without it, those writes would refilter the list or
    /// apply the item a second time.
    /// </summary>
    private bool _suppressItemSearch;
    /// <summary>
    /// The item currently in the entry row. It is null after ResetItemEntry, and the unit, price
    /// and tracking handlers do nothing useful until an item is applied.
    /// </summary>
    private BeginningInventoryItemLookup? _selectedItem;
    private readonly SalesQuoteService _service = new();
    private readonly ProductInventoryLookupService _lookupService = new();
    private readonly CostCentersService _costCentersService = new();
    private readonly DefaultDataSettingsService _defaultDataSettingsService = new();
    private readonly FieldVisibilitySettingsService _fieldVisibilitySettingsService = new();
    private readonly LinkedAccountingSyncService _linkedAccountingSyncService = new();
    /// <summary>
    /// Grid rows for the quote. Each row added here is subscribed to Line_PropertyChanged so that
    /// edits in the grid refresh the summary, and that subscription is removed before the row is
    /// deleted.
    /// </summary>
    private readonly ObservableCollection<SalesInvoiceLineViewModel> _lines = new();
    /// <summary>
    /// Sale-eligible items with their units, prices and barcodes. It feeds the search list, the
    /// picker, and rebuilding units for saved lines.
    /// </summary>
    private List<BeginningInventoryItemLookup> _items = new();
    /// <summary>
    /// Item master records, looked up by ItemId for the item type, which decides how availability
    /// is queried, and for the default tax.
    /// </summary>
    private List<ItemRecord> _itemRecords = new();
    private List<CustomerRecord> _customers = new();
    private List<TaxRecord> _taxes = new();
    private List<AccountingAccount> _stores = new();
    private List<AccountingAccount> _cashAccounts = new();
    private List<CostCenterRecord> _costCenters = new();
    private List<ProductGroupRecord> _itemGroups = new();
    private List<BrandRecord> _itemBrands = new();
    /// <summary>
    /// The subset of customers the combo box currently shows. It is rebuilt from _customers on
    /// every filter pass and restored to the full list on lost focus.
    /// </summary>
    private List<CustomerRecord> _filteredCustomers = new();
    /// <summary>
    /// Contents of the item search dropdown, capped at 80 entries. MoveItemSearchSelection indexes
    /// into this same list, so it must stay the combo's ItemsSource.
    /// </summary>
    private List<BeginningInventoryItemLookup> _filteredItemSearch = new();
    /// <summary>
    /// Tracking rows chosen for the entry-row item before the line is added. They are cleared
    /// whenever another item is applied and copied into the new line on add.
    /// </summary>
    private List<BeginningInventoryTrackingRecord> _pendingTracking = new();
    /// <summary>
    /// When set to a non-blank id, it switches the window into edit mode. It is assigned only
    /// through the one-argument constructor.
    /// </summary>
    private readonly string? _editRecordId;
    /// <summary>
    /// The loaded record in edit mode. Its Id and its Added date, time and user values are carried
    /// into the saved record so an edit keeps them.
    /// </summary>
    private SalesInvoiceRecord? _editingRecord;

    public SalesQuoteWindow()
    {
        InitializeComponent();
        Loaded += SalesQuoteWindow_Loaded;
    }

    /// <summary>
    /// Chains to the parameterless constructor, so InitializeComponent and the Loaded subscription
    /// run before the edit id is stored. The id is therefore in place when Loaded fires.
    /// </summary>
    public SalesQuoteWindow(string? editRecordId)
        : this()
    {
        _editRecordId = editRecordId;
    }

    private bool IsEditMode => !string.IsNullOrWhiteSpace(_editRecordId);

    /// <summary>
    /// The grid is bound to _lines first. RefreshScreen resets everything to a new-quote state, and
    /// in edit mode LoadRecordForEdit then overwrites those defaults using the lookup lists
    /// RefreshScreen has just filled. The order matters: reversing it would wipe the loaded record.
    /// </summary>
    private void SalesQuoteWindow_Loaded(object sender, RoutedEventArgs e)
    {
        LinesDataGrid.ItemsSource = _lines;
        RefreshScreen();
        if (IsEditMode)
        {
            LoadRecordForEdit();
        }

        FocusItemSearchInput();
    }

    private void FocusItemSearchInput()
    {
        // Queued at ApplicationIdle so it runs after loading and layout, when the combo's template
        // has been applied. Only then can the inner editable TextBox be found, focused and have
        // its text selected for overtyping.
        Dispatcher.BeginInvoke(new System.Action(() =>
        {
            ItemSearchComboBox.Focus();
            Keyboard.Focus(ItemSearchComboBox);
            if (ItemSearchComboBox.Template.FindName("PART_EditableTextBox", ItemSearchComboBox) is TextBox textBox)
            {
                textBox.Focus();
                Keyboard.Focus(textBox);
                textBox.SelectAll();
            }
        }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    /// <summary>
    /// Every lookup list is loaded before any control that depends on it is touched. ResetItemEntry
    /// needs _taxes for its default tax, ApplyDefaultSettings matches against _stores, _taxes and
    /// _cashAccounts, and RefreshItemSearchList reads _items. After the fields are cleared, the
    /// saved defaults and field visibility are applied, the lines are emptied and the summary is
    /// recomputed from zero.
    /// </summary>
    private void RefreshScreen()
    {
        _customers = _service.LoadCustomers();
        _filteredCustomers = _customers.ToList();
        _taxes = _service.LoadTaxes();
        _stores = _service.LoadStoreAccounts();
        _cashAccounts = _service.LoadCashAccounts();
        _costCenters = _costCentersService.Load();
        _items = _service.LoadEligibleItems();
        _itemRecords = _lookupService.LoadItems();
        CustomerComboBox.ItemsSource = _filteredCustomers;
        StoreComboBox.ItemsSource = _stores;
        CashAccountComboBox.ItemsSource = _cashAccounts;
        CostCenterComboBox.ItemsSource = _costCentersService.GetAll(_costCenters);
        // Groups are ordered by SortOrder and then Code, and brands by Code. The same ordered
        // lists serve as the fast-combo sources, so filtered results keep this order.
        _itemGroups = _lookupService.LoadGroups().OrderBy(x => x.SortOrder).ThenBy(x => x.Code).ToList();
        _itemBrands = _lookupService.LoadBrands().OrderBy(x => x.Code).ToList();
        ItemGroupComboBox.ItemsSource = _itemGroups;
        ItemBrandComboBox.ItemsSource = _itemBrands;
        // Fills the item dropdown with the first 80 items allowed by the current group and brand
        // filters, with no search text.
        RefreshItemSearchList(string.Empty);
        TaxComboBox.ItemsSource = _taxes;

        // Each reset asks the service for a fresh voucher code. After a new quote is saved,
        // RefreshScreen runs again and the next code appears.
        VoucherCodeTextBox.Text = _service.NextVoucherCode();
        EntryCodeTextBox.Text = string.Empty;
        EntryDatePicker.SelectedDate = DateTime.Today;
        MovementDatePicker.SelectedDate = DateTime.Today;
        TimeTextBox.Text = DateTime.Now.ToString("HH:mm:ss");
        // Index 0 is the first payment status item declared in the XAML. ApplyDefaultSettings may
        // replace it with the saved default right after this.
        PaymentStatusComboBox.SelectedIndex = 0;
        DueDatePanel.Visibility = Visibility.Collapsed;
        CustomerBalanceTextBox.Text = "0.00";
        InvoiceDiscountTextBox.Text = "0";
        PaidAmountTextBox.Text = "0";
        CashAccountComboBox.SelectedItem = null;
        CashAccountComboBox.Text = string.Empty;
        CostCenterComboBox.SelectedItem = null;
        CostCenterComboBox.Text = string.Empty;
        ResetItemEntry();
        ApplyDefaultSettings();
        ApplyFieldVisibility();
        _lines.Clear();
        RecalculateSummary();
        UpdateSaveButtonsVisibility();
    }

    /// <summary>
    /// Each default is applied only when it is non-blank and resolves to an existing option, so a
    /// stale saved id leaves the control as RefreshScreen set it. The discount default is written
    /// in invariant format, for example 5.5 becomes "5.5". Paid amount is reset to "0" at the end
    /// regardless of what was selected before.
    /// </summary>
    private void ApplyDefaultSettings()
    {
        var defaults = _defaultDataSettingsService.Load().Sales;

        if (!string.IsNullOrWhiteSpace(defaults.CustomerId))
        {
            CustomerComboBox.SelectedValue = defaults.CustomerId;
            RefreshCustomerComboSelectionText();
        }

        if (!string.IsNullOrWhiteSpace(defaults.StoreId))
        {
            var store = ResolveDefaultStore(defaults.StoreId);
            if (store is not null)
            {
                StoreComboBox.SelectedItem = store;
            }
        }

        if (!string.IsNullOrWhiteSpace(defaults.PaymentStatus))
        {
            // Payment status options are matched by their displayed content text, ignoring case,
            // against the saved default string.
            var item = PaymentStatusComboBox.Items.OfType<ComboBoxItem>()
                .FirstOrDefault(item => string.Equals(item.Content?.ToString(), defaults.PaymentStatus, StringComparison.OrdinalIgnoreCase));
            if (item is not null)
            {
                PaymentStatusComboBox.SelectedItem = item;
            }
        }

        if (!string.IsNullOrWhiteSpace(defaults.TaxId))
        {
            var tax = _taxes.FirstOrDefault(x => x.Id == defaults.TaxId);
            if (tax is not null)
            {
                TaxComboBox.SelectedItem = tax;
            }
        }

        if (!string.IsNullOrWhiteSpace(defaults.CashAccountId))
        {
            var cashAccount = ResolveDefaultCashAccount(defaults.CashAccountId);
            if (cashAccount is not null)
            {
                CashAccountComboBox.SelectedItem = cashAccount;
            }
        }

        InvoiceDiscountTextBox.Text = defaults.DiscountAmount.ToString(System.Globalization.CultureInfo.InvariantCulture);
        PaidAmountTextBox.Text = "0";
    }

    /// <summary>
    /// The first attempt is a case-insensitive match on Id. If that fails, the saved id is looked
    /// up among the linked accounting stores, and a local store is then accepted when its account
    /// code or its Arabic name matches that linked store. For example, a saved id that exists only
    /// in the linked list, with code 1201, resolves to the local store that has AccountCode 1201.
    /// The method returns null when neither path finds a store.
    /// </summary>
    private AccountingAccount? ResolveDefaultStore(string savedStoreId)
    {
        var directMatch = _stores.FirstOrDefault(x => string.Equals(x.Id, savedStoreId, StringComparison.OrdinalIgnoreCase));
        if (directMatch is not null)
        {
            return directMatch;
        }

        var linkedStore = _linkedAccountingSyncService.SyncStores()
            .FirstOrDefault(x => string.Equals(x.Id, savedStoreId, StringComparison.OrdinalIgnoreCase));
        if (linkedStore is null)
        {
            return null;
        }

        return _stores.FirstOrDefault(x =>
            string.Equals(x.AccountCode, linkedStore.AccountCode, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(x.ArabicName, linkedStore.ArabicName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Uses the same two-step resolution as ResolveDefaultStore, but with cash accounts and the
    /// linked cash and bank list.
    /// </summary>
    private AccountingAccount? ResolveDefaultCashAccount(string savedCashAccountId)
    {
        var directMatch = _cashAccounts.FirstOrDefault(x => string.Equals(x.Id, savedCashAccountId, StringComparison.OrdinalIgnoreCase));
        if (directMatch is not null)
        {
            return directMatch;
        }

        var linkedCashAccount = _linkedAccountingSyncService.SyncCashBanks()
            .FirstOrDefault(x => string.Equals(x.Id, savedCashAccountId, StringComparison.OrdinalIgnoreCase));
        if (linkedCashAccount is null)
        {
            return null;
        }

        return _cashAccounts.FirstOrDefault(x =>
            string.Equals(x.AccountCode, linkedCashAccount.AccountCode, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(x.ArabicName, linkedCashAccount.ArabicName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A missing record shows a warning and closes the window, and the return stops any further
    /// filling. Otherwise each field is copied from the record. Default (unset) dates fall back to
    /// today and a blank time falls back to now. Numbers are written with FormatNumberForEntry, so
    /// 150.00 appears as "150".
    /// </summary>
    private void LoadRecordForEdit()
    {
        var record = _service.FindById(_editRecordId ?? string.Empty);
        if (record is null)
        {
            MessageBox.Show("لم يتم العثور على عرض السعر المطلوب تعديله.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            Close();
            return;
        }

        _editingRecord = record;
        Title = "تعديل عرض السعر";
        VoucherCodeTextBox.Text = record.VoucherCode;
        EntryCodeTextBox.Text = string.Empty;
        EntryDatePicker.SelectedDate = record.EntryDate == default ? DateTime.Today : record.EntryDate;
        MovementDatePicker.SelectedDate = record.MovementDate == default ? DateTime.Today : record.MovementDate;
        TimeTextBox.Text = string.IsNullOrWhiteSpace(record.Time) ? DateTime.Now.ToString("HH:mm:ss") : record.Time;
        ReferenceNumberTextBox.Text = record.ReferenceNumber;
        NotesTextBox.Text = record.Notes;
        CustomerBalanceTextBox.Text = FormatNumberForEntry(record.CustomerBalance);
        InvoiceDiscountTextBox.Text = FormatNumberForEntry(record.InvoiceDiscount);
        PaidAmountTextBox.Text = FormatNumberForEntry(record.PaidAmount);

        // A customer is matched by id, account code or name, whichever hits first in list order.
        // This lets a record still find its customer when only one of these values matches the
        // current data.
        CustomerComboBox.SelectedItem = _customers.FirstOrDefault(x =>
            x.Id == record.CustomerId ||
            x.AccountCode == record.CustomerAccountCode ||
            x.ArabicName == record.CustomerName);
        if (CustomerComboBox.SelectedItem is CustomerRecord)
        {
            RefreshCustomerComboSelectionText();
        }

        StoreComboBox.SelectedItem = _stores.FirstOrDefault(x =>
            x.Id == record.StoreAccountId ||
            x.AccountCode == record.StoreAccountCode ||
            x.ArabicName == record.StoreAccountName);
        CashAccountComboBox.SelectedItem = _cashAccounts.FirstOrDefault(x =>
            x.Id == record.CashAccountId ||
            x.AccountCode == record.CashAccountCode ||
            x.ArabicName == record.CashAccountName);
        // The cost center is matched against the same list the combo displays (GetAll over the
        // loaded centers), so the selected object is one the combo actually contains.
        CostCenterComboBox.SelectedItem = _costCentersService.GetAll(_costCenters).FirstOrDefault(x =>
            x.Id == record.CostCenterId ||
            x.Code == record.CostCenterCode ||
            x.ArabicName == record.CostCenterName);
        var statusItem = PaymentStatusComboBox.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(item => string.Equals(item.Content?.ToString(), record.PaymentStatus, StringComparison.OrdinalIgnoreCase));
        if (statusItem is not null)
        {
            PaymentStatusComboBox.SelectedItem = statusItem;
        }
        // The due date is restored even when it stays hidden. UpdateDueDateVisibility at the end
        // decides whether it is shown, based on the restored status.
        DueDatePicker.SelectedDate = record.DueDate;

        // Each restored line is subscribed to Line_PropertyChanged just as newly added lines are.
        // Otherwise later grid edits on loaded lines would not refresh the totals.
        _lines.Clear();
        foreach (var line in record.Lines)
        {
            var vm = CreateLineViewModelFromRecord(line);
            vm.PropertyChanged += Line_PropertyChanged;
            _lines.Add(vm);
        }

        RecalculateSummary();
        UpdateSaveButtonsVisibility();
        UpdateDueDateVisibility();
    }

    /// <summary>
    /// Rebuilds a grid row from a saved line. Unit and tax option lists are filled first and the
    /// line's own values are assigned afterwards, so the assigned unit and tax ids have a matching
    /// option in the row's lists.
    /// </summary>
    private SalesInvoiceLineViewModel CreateLineViewModelFromRecord(SalesInvoiceLineRecord savedLine)
    {
        var viewModel = new SalesInvoiceLineViewModel
        {
            Id = savedLine.Id,
            ItemId = savedLine.ItemId,
            ItemCode = savedLine.ItemCode,
            ItemType = savedLine.ItemType,
            ArabicName = savedLine.ArabicName,
            GroupId = savedLine.GroupId,
            GroupName = savedLine.GroupName,
            BrandId = savedLine.BrandId,
            BrandName = savedLine.BrandName,
            Variant1Id = savedLine.Variant1Id,
            Variant1Name = savedLine.Variant1Name,
            Variant1ValueId = savedLine.Variant1ValueId,
            Variant1ValueName = savedLine.Variant1ValueName,
            Variant2Id = savedLine.Variant2Id,
            Variant2Name = savedLine.Variant2Name,
            Variant2ValueId = savedLine.Variant2ValueId,
            Variant2ValueName = savedLine.Variant2ValueName
        };

        // Units come from the item's current lookup data, with factors of zero or less treated as
        // 1 and sorted ascending. If the item is no longer among the eligible items, the list
        // starts empty.
        var matchedItem = _items.FirstOrDefault(x => x.ItemId == savedLine.ItemId);
        if (matchedItem is not null)
        {
            foreach (var unit in matchedItem.Units
                .Select(x => new ItemUnitLookupOption
                {
                    UnitId = x.UnitId,
                    UnitCode = x.UnitCode,
                    ArabicName = x.UnitArabicName,
                    Factor = x.Factor <= 0 ? 1 : x.Factor,
                    Cost = x.Cost,
                    Price1 = x.Price1,
                    Price2 = x.Price2,
                    Price3 = x.Price3
                })
                .OrderBy(x => x.Factor))
            {
                viewModel.AvailableUnits.Add(unit);
            }
        }

        // If the saved unit is no longer among the item's units, a stand-alone option is built
        // from the saved line so the row can still display and keep it. Its Price1 is the saved
        // line price.
        if (!viewModel.AvailableUnits.Any(x => string.Equals(x.UnitId, savedLine.UnitId, StringComparison.OrdinalIgnoreCase)))
        {
            viewModel.AvailableUnits.Add(new ItemUnitLookupOption
            {
                UnitId = savedLine.UnitId,
                UnitCode = savedLine.UnitCode,
                ArabicName = savedLine.UnitName,
                Factor = savedLine.Factor <= 0 ? 1 : savedLine.Factor,
                Price1 = savedLine.Cost
            });
        }

        foreach (var tax in _taxes)
        {
            viewModel.AvailableTaxes.Add(tax);
        }

        // Likewise, a tax that no longer exists is re-created from the saved line. A blank name
        // falls back to the no-tax label and a blank type falls back to the percentage label.
        if (!viewModel.AvailableTaxes.Any(x => string.Equals(x.Id, savedLine.TaxId, StringComparison.OrdinalIgnoreCase)))
        {
            viewModel.AvailableTaxes.Add(new TaxRecord
            {
                Id = savedLine.TaxId,
                ArabicName = string.IsNullOrWhiteSpace(savedLine.TaxName) ? "بدون ضريبة" : savedLine.TaxName,
                TaxType = string.IsNullOrWhiteSpace(savedLine.TaxType) ? "نسبة" : savedLine.TaxType,
                Rate = savedLine.TaxRate
            });
        }

        viewModel.UnitId = savedLine.UnitId;
        viewModel.UnitCode = savedLine.UnitCode;
        viewModel.UnitName = savedLine.UnitName;
        // A saved factor of zero or less becomes 1, the same rule used wherever units are built.
        viewModel.Factor = savedLine.Factor <= 0 ? 1 : savedLine.Factor;
        viewModel.Barcode = savedLine.Barcode;
        viewModel.AvailableQuantityUnit = savedLine.AvailableQuantityUnit;
        viewModel.Quantity = savedLine.Quantity;
        viewModel.Cost = savedLine.Cost;
        viewModel.DiscountAmount = savedLine.DiscountAmount;
        viewModel.DiscountPercent = savedLine.DiscountPercent;
        viewModel.TaxId = savedLine.TaxId;
        viewModel.TaxName = string.IsNullOrWhiteSpace(savedLine.TaxName) ? "بدون ضريبة" : savedLine.TaxName;
        viewModel.TaxType = string.IsNullOrWhiteSpace(savedLine.TaxType) ? "نسبة" : savedLine.TaxType;
        viewModel.TaxRate = savedLine.TaxRate;
        viewModel.TaxAmount = savedLine.TaxAmount;
        viewModel.WithholdingTaxRate = savedLine.WithholdingTaxRate;
        viewModel.WithholdingTaxAmount = savedLine.WithholdingTaxAmount;
        // Tracking entries are copied into new objects, so changes made in the grid do not touch
        // the entries of the loaded record.
        foreach (var tracking in savedLine.TrackingEntries)
        {
            viewModel.TrackingEntries.Add(new BeginningInventoryTrackingRecord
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

        return viewModel;
    }

    /// <summary>
    /// Clears the entry row back to the state for entering a new item. Quantity starts at 1 and
    /// price at 0. The tax falls back to the option named as no tax, or to the first tax if that
    /// option is missing.
    /// </summary>
    private void ResetItemEntry()
    {
        _selectedItem = null;
        _pendingTracking = new List<BeginningInventoryTrackingRecord>();
        ItemSearchComboBox.SelectedItem = null;
        ItemSearchComboBox.Text = string.Empty;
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
        TaxComboBox.SelectedItem = _taxes.FirstOrDefault(x => x.ArabicName == "بدون ضريبة") ?? _taxes.FirstOrDefault();
    }

    /// <summary>
    /// The customer's price level changes the unit price, so an item already in the entry row is
    /// repriced whenever the customer changes, including when the customer is cleared. Clearing the
    /// customer resets the balance to 0.00. Otherwise the balance comes from the service using the
    /// customer's account code.
    /// </summary>
    private void CustomerComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var customer = CustomerComboBox.SelectedItem as CustomerRecord;
        if (customer is null)
        {
            CustomerBalanceTextBox.Text = "0.00";
            if (_selectedItem is not null)
            {
                UpdateSelectedUnitValues();
            }

            return;
        }

        RefreshCustomerComboSelectionText();
        CustomerBalanceTextBox.Text = _service.GetCustomerBalance(customer.AccountCode).ToString("N2");
        if (_selectedItem is not null)
        {
            UpdateSelectedUnitValues();
        }
    }

    private void CustomerComboBox_Loaded(object sender, RoutedEventArgs e)
    {
        RefreshCustomerComboSelectionText();
    }

    /// <summary>
    /// Tab, arrow, Shift and Ctrl key-ups are ignored, so moving through the list or between fields
    /// does not refilter it.
    /// </summary>
    private void CustomerComboBox_KeyUp(object sender, KeyEventArgs e)
    {
        if (e.Key is Key.Tab or Key.Up or Key.Down or Key.LeftShift or Key.RightShift or Key.LeftCtrl or Key.RightCtrl)
        {
            return;
        }

        ApplyCustomerSearchFilter(CustomerComboBox.Text);
    }

    /// <summary>
    /// A selected customer only has its display name refreshed. Otherwise the typed text is matched
    /// against the full list and the first hit is selected. If nothing matches, the full list is
    /// restored and the text is cleared, so the box never keeps text that no customer has.
    /// </summary>
    private void CustomerComboBox_LostFocus(object sender, RoutedEventArgs e)
    {
        if (CustomerComboBox.SelectedItem is CustomerRecord)
        {
            RefreshCustomerComboSelectionText();
            return;
        }

        var searchText = CustomerComboBox.Text.Trim();
        var matched = FindCustomerBySearchText(searchText);
        if (matched is not null)
        {
            CustomerComboBox.SelectedItem = matched;
            RefreshCustomerItemsSource();
            return;
        }

        RefreshCustomerItemsSource();
        CustomerComboBox.Text = string.Empty;
    }

    /// <summary>
    /// When the filter leaves exactly one customer for a non-blank term, that customer is selected
    /// and the dropdown closes. In other cases the dropdown opens only when there are matches and a
    /// term. The typed text is put back after the items source is replaced, and the caret is moved
    /// to its end so typing continues where it was.
    /// </summary>
    private void ApplyCustomerSearchFilter(string searchText)
    {
        if (_suppressCustomerTextSearch)
        {
            return;
        }

        var term = searchText.Trim();
        _filteredCustomers = string.IsNullOrWhiteSpace(term)
            ? _customers.ToList()
            : _customers
                .Where(customer => MatchesCustomerSearch(customer, term))
                .ToList();

        CustomerComboBox.ItemsSource = _filteredCustomers;
        if (_filteredCustomers.Count == 1 && !string.IsNullOrWhiteSpace(term))
        {
            CustomerComboBox.SelectedItem = _filteredCustomers[0];
            CustomerComboBox.IsDropDownOpen = false;
        }
        else
        {
            CustomerComboBox.IsDropDownOpen = _filteredCustomers.Count > 0 && !string.IsNullOrWhiteSpace(term);
            CustomerComboBox.Text = searchText;
            MoveCustomerCaretToEnd();
        }
    }

    private void RefreshCustomerItemsSource()
    {
        _filteredCustomers = _customers.ToList();
        CustomerComboBox.ItemsSource = _filteredCustomers;
    }

    /// <summary>
    /// Returns the first customer in load order that contains the text, not the closest match. For
    /// example, typing "Al" selects whichever customer with "Al" in its name, code or phone comes
    /// first.
    /// </summary>
    private CustomerRecord? FindCustomerBySearchText(string searchText)
    {
        if (string.IsNullOrWhiteSpace(searchText))
        {
            return null;
        }

        return _customers.FirstOrDefault(customer => MatchesCustomerSearch(customer, searchText));
    }

    /// <summary>
    /// A substring match, ignoring case, on the Arabic name, English name, search code or phone
    /// number.
    /// </summary>
    private static bool MatchesCustomerSearch(CustomerRecord customer, string searchText)
    {
        return customer.ArabicName.Contains(searchText, StringComparison.OrdinalIgnoreCase) ||
               customer.EnglishName.Contains(searchText, StringComparison.OrdinalIgnoreCase) ||
               customer.SearchCode.Contains(searchText, StringComparison.OrdinalIgnoreCase) ||
               customer.Phone.Contains(searchText, StringComparison.OrdinalIgnoreCase);
    }

    private void RefreshCustomerComboSelectionText()
    {
        if (CustomerComboBox?.SelectedItem is not CustomerRecord customer)
        {
            return;
        }

        // The flag is set around the write so that filtering started during it does nothing.
        // Filtering on the customer's own name would otherwise narrow the list to that name.
        _suppressCustomerTextSearch = true;
        CustomerComboBox.Text = customer.ArabicName;
        MoveCustomerCaretToEnd();
        _suppressCustomerTextSearch = false;
    }

    private void MoveCustomerCaretToEnd()
    {
        if (CustomerComboBox.Template.FindName("PART_EditableTextBox", CustomerComboBox) is TextBox editableTextBox)
        {
            editableTextBox.CaretIndex = editableTextBox.Text.Length;
        }
    }

    /// <summary>
    /// One handler shared by the store, cash account, cost center, group and brand combos. It looks
    /// up the full source for the sender, filters it and shows at most 80 matches, and caps the
    /// list for non-blank terms only; a blank term restores the whole list. Navigation and modifier
    /// keys are ignored, as are combos with no known source.
    /// </summary>
    private void FastComboBox_KeyUp(object sender, KeyEventArgs e)
    {
        if (_suppressFastComboSearch || sender is not ComboBox comboBox)
        {
            return;
        }

        if (e.Key is Key.Enter or Key.Tab or Key.Escape or Key.Left or Key.Up or Key.Right or Key.Down or Key.LeftShift or Key.RightShift or Key.LeftCtrl or Key.RightCtrl)
        {
            return;
        }

        var searchText = comboBox.Text;
        var source = GetFastComboSource(comboBox);
        if (source is null)
        {
            return;
        }

        var term = searchText.Trim();
        var filtered = string.IsNullOrWhiteSpace(term)
            ? source.ToList()
            : source.Where(item => MatchesFastComboSearch(item, term)).Take(80).ToList();

        _suppressFastComboSearch = true;
        comboBox.ItemsSource = filtered;
        comboBox.IsDropDownOpen = filtered.Count > 0 && !string.IsNullOrWhiteSpace(term);
        comboBox.Text = searchText;
        MoveComboCaretToEnd(comboBox);
        _suppressFastComboSearch = false;
    }

    /// <summary>
    /// On leaving a fast combo, its full source list is restored. An existing selection is left
    /// alone. With no selection, the first item matching the typed text is selected, or the text is
    /// cleared when nothing matches. The suppression flag keeps the key-up handler from filtering
    /// during these writes.
    /// </summary>
    private void FastComboBox_LostFocus(object sender, RoutedEventArgs e)
    {
        if (sender is not ComboBox comboBox)
        {
            return;
        }

        var source = GetFastComboSource(comboBox);
        if (source is null)
        {
            return;
        }

        var typedText = comboBox.Text.Trim();
        var matched = string.IsNullOrWhiteSpace(typedText)
            ? null
            : source.FirstOrDefault(item => MatchesFastComboSearch(item, typedText));

        _suppressFastComboSearch = true;
        comboBox.ItemsSource = source.ToList();
        if (comboBox.SelectedItem is null && matched is not null)
        {
            comboBox.SelectedItem = matched;
        }
        else if (comboBox.SelectedItem is null && matched is null)
        {
            comboBox.Text = string.Empty;
        }
        _suppressFastComboSearch = false;
    }

    /// <summary>
    /// The source for each combo is found by reference comparison against the named controls. Any
    /// other combo gets null, and both fast-combo handlers then return without acting.
    /// </summary>
    private IEnumerable<object>? GetFastComboSource(ComboBox comboBox)
    {
        if (ReferenceEquals(comboBox, StoreComboBox))
        {
            return _stores.Cast<object>();
        }

        if (ReferenceEquals(comboBox, CashAccountComboBox))
        {
            return _cashAccounts.Cast<object>();
        }

        if (ReferenceEquals(comboBox, CostCenterComboBox))
        {
            return _costCentersService.GetAll(_costCenters).Cast<object>();
        }

        if (ReferenceEquals(comboBox, ItemGroupComboBox))
        {
            return _itemGroups.Cast<object>();
        }

        if (ReferenceEquals(comboBox, ItemBrandComboBox))
        {
            return _itemBrands.Cast<object>();
        }

        return null;
    }

    /// <summary>
    /// Because the source types differ, properties are read by name through reflection. A property
    /// the item's type lacks is skipped. For example, the term "12" matches an account whose
    /// AccountCode is "1201". If no listed property matches, the item's ToString text is tried.
    /// </summary>
    private static bool MatchesFastComboSearch(object item, string term)
    {
        foreach (var name in new[] { "ArabicName", "EnglishName", "Code", "AccountCode", "SearchCode", "Phone", "Id" })
        {
            var value = item.GetType().GetProperty(name)?.GetValue(item)?.ToString();
            if (!string.IsNullOrWhiteSpace(value) && value.Contains(term, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return item.ToString()?.Contains(term, StringComparison.OrdinalIgnoreCase) ?? false;
    }

    /// <summary>
    /// Puts the caret at the end with no selection, so text written back by code is not selected
    /// and replaced by the next keystroke.
    /// </summary>
    private static void MoveComboCaretToEnd(ComboBox comboBox)
    {
        if (comboBox.Template.FindName("PART_EditableTextBox", comboBox) is TextBox editableTextBox)
        {
            editableTextBox.CaretIndex = editableTextBox.Text.Length;
            editableTextBox.SelectionLength = 0;
        }
    }

    private void FocusAndClearTextBox(TextBox textBox)
    {
        textBox.Focus();
        textBox.Clear();
    }

    /// <summary>
    /// The first click on a numeric box that is not focused is swallowed. The box then takes focus
    /// and is cleared, so the user types a fresh value instead of placing the caret inside the old
    /// one.
    /// </summary>
    private void NumericEntryTextBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not TextBox textBox)
        {
            return;
        }

        if (!textBox.IsKeyboardFocusWithin)
        {
            e.Handled = true;
            textBox.Focus();
            textBox.Clear();
        }
    }

    /// <summary>
    /// Clears the box whenever it gains keyboard focus, which includes tabbing into it. The
    /// previous value has to be typed again if it is still wanted.
    /// </summary>
    private void NumericEntryTextBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (sender is TextBox textBox)
        {
            textBox.Clear();
        }
    }

    /// <summary>
    /// Enter selects the whole value and is marked handled, so the next key typed replaces the
    /// number.
    /// </summary>
    private void NumericEntryTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || sender is not TextBox textBox)
        {
            return;
        }

        textBox.SelectAll();
        e.Handled = true;
    }

    /// <summary>
    /// Available quantity depends on the store. Re-applying the current item re-queries it, but
    /// this also resets the unit to the default, the price and tax to the item defaults, and clears
    /// the pending tracking.
    /// </summary>
    private void StoreComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_selectedItem is not null)
        {
            ApplySelectedItem(_selectedItem);
        }
    }

    private void PaymentStatusComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateDueDateVisibility();
        RecalculateSummary();
    }

    /// <summary>
    /// Changing the movement date also updates the time field to the current clock time.
    /// </summary>
    private void MovementDatePicker_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
    {
        TimeTextBox.Text = DateTime.Now.ToString("HH:mm:ss");
    }

    /// <summary>
    /// The customers window is opened without blocking. When it closes, the customer list is
    /// reloaded and the combo's items are replaced so newly added customers become selectable.
    /// </summary>
    private void AddCustomerButton_Click(object sender, RoutedEventArgs e)
    {
        var window = new CustomersWindow
        {
            Owner = this
        };
        window.Closed += (_, _) =>
        {
            _customers = _service.LoadCustomers();
            _filteredCustomers = _customers.ToList();
            CustomerComboBox.ItemsSource = _filteredCustomers;
        };
        window.Show();
    }

    /// <summary>
    /// The picker receives the items already narrowed by the current search text and the group and
    /// brand filters. The item comes back only when the dialog returns true with a selection.
    /// </summary>
    private void PickItemButton_Click(object sender, RoutedEventArgs e)
    {
        var picker = new ItemPickerWindow(FilterItemsForPicker())
        {
            Owner = this
        };

        if (picker.ShowDialog() != true || picker.SelectedItem is null)
        {
            return;
        }

        ApplySelectedItem(picker.SelectedItem);
    }

    /// <summary>
    /// Applies the group and brand filters, each skipped when blank, and then matches the search
    /// text as a substring of the name, code or any barcode. Unlike the dropdown list it returns
    /// every match, with no 80-item cap.
    /// </summary>
    private List<BeginningInventoryItemLookup> FilterItemsForPicker()
    {
        var search = ItemSearchComboBox.Text.Trim();
        var groupId = ItemGroupComboBox.SelectedValue?.ToString() ?? string.Empty;
        var brandId = ItemBrandComboBox.SelectedValue?.ToString() ?? string.Empty;

        return _items.Where(x =>
            (string.IsNullOrWhiteSpace(groupId) || x.GroupId == groupId) &&
            (string.IsNullOrWhiteSpace(brandId) || x.BrandId == brandId) &&
            (string.IsNullOrWhiteSpace(search) ||
             x.ArabicName.Contains(search, StringComparison.OrdinalIgnoreCase) ||
             x.Code.Contains(search, StringComparison.OrdinalIgnoreCase) ||
             x.AllBarcodes.Any(barcode => barcode.Contains(search, StringComparison.OrdinalIgnoreCase))))
            .ToList();
    }

    /// <summary>
    /// The null guard covers calls that arrive during XAML loading, before the combo exists. Group
    /// and brand narrow the list first; the search term then matches name, code, barcode or display
    /// text. The result is capped at 80 items and written back under suppression along with the
    /// unchanged text.
    /// </summary>
    private void RefreshItemSearchList(string searchText)
    {
        if (ItemSearchComboBox is null)
        {
            return;
        }

        var term = searchText.Trim();
        var groupId = ItemGroupComboBox?.SelectedValue?.ToString() ?? string.Empty;
        var brandId = ItemBrandComboBox?.SelectedValue?.ToString() ?? string.Empty;

        var filtered = _items
            .Where(x => string.IsNullOrWhiteSpace(groupId) || x.GroupId == groupId)
            .Where(x => string.IsNullOrWhiteSpace(brandId) || x.BrandId == brandId);

        _filteredItemSearch = (string.IsNullOrWhiteSpace(term) ? filtered.Take(80) : filtered.Where(x => MatchesItemSearch(x, term)).Take(80)).ToList();

        _suppressItemSearch = true;
        ItemSearchComboBox.ItemsSource = _filteredItemSearch;
        ItemSearchComboBox.Text = searchText;
        MoveComboCaretToEnd(ItemSearchComboBox);
        _suppressItemSearch = false;
    }

    private static bool MatchesItemSearch(BeginningInventoryItemLookup item, string searchText)
    {
        return item.ArabicName.Contains(searchText, StringComparison.OrdinalIgnoreCase) ||
               item.Code.Contains(searchText, StringComparison.OrdinalIgnoreCase) ||
               item.AllBarcodes.Any(barcode => barcode.Contains(searchText, StringComparison.OrdinalIgnoreCase)) ||
               item.ToString().Contains(searchText, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Exact matches on name, code, display text or a barcode win over partial ones. For example,
    /// with "A10" listed before "A1", typing "A1" picks "A1" because its code matches exactly. Only
    /// when nothing matches exactly does the first substring match win, and blank text returns
    /// null.
    /// </summary>
    private BeginningInventoryItemLookup? FindItemBySearchText(string searchText)
    {
        if (string.IsNullOrWhiteSpace(searchText))
        {
            return null;
        }

        return FilterItemsForPicker().FirstOrDefault(x =>
                   x.ArabicName.Equals(searchText, StringComparison.OrdinalIgnoreCase) ||
                   x.Code.Equals(searchText, StringComparison.OrdinalIgnoreCase) ||
                   x.ToString().Equals(searchText, StringComparison.OrdinalIgnoreCase) ||
                   x.AllBarcodes.Any(barcode => barcode.Equals(searchText, StringComparison.OrdinalIgnoreCase)))
               ?? FilterItemsForPicker().FirstOrDefault(x => MatchesItemSearch(x, searchText));
    }

    private void ItemFilterComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // During XAML load, ItemsControl initialize these events before all child controls are assigned.
        if (ItemSearchComboBox is null)
        {
            return;
        }

        RefreshItemSearchList(ItemSearchComboBox.Text);
    }

    /// <summary>
    /// The list is refiltered first and the text is then written directly into the editable
    /// TextBox. The caret is clamped to the new length, so a caret position past the end of
    /// shortened text is pulled back to the last valid position.
    /// </summary>
    private void UpdateItemSearchTextAndFilter(string text, int caretIndex)
    {
        _suppressItemSearch = true;
        RefreshItemSearchList(text);

        var shouldOpen = !string.IsNullOrWhiteSpace(text) && _filteredItemSearch.Count > 0;
        ItemSearchComboBox.IsDropDownOpen = shouldOpen;

        if (ItemSearchComboBox.Template.FindName("PART_EditableTextBox", ItemSearchComboBox) is TextBox editableTextBox)
        {
            editableTextBox.Text = text;
            editableTextBox.CaretIndex = Math.Clamp(caretIndex, 0, editableTextBox.Text.Length);
            editableTextBox.SelectionLength = 0;
        }
        else
        {
            ItemSearchComboBox.Text = text;
        }

        _suppressItemSearch = false;
    }

    /// <summary>
    /// The typed text replaces the current selection, and the new string is built by hand. For
    /// example, with "abc", selection start 1 and length 1, typing "x" gives "axc" with the caret
    /// at 2. Handled is set so the default insertion does not add the character a second time.
    /// </summary>
    private void ItemSearchComboBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        if (_suppressItemSearch)
        {
            return;
        }

        if (ItemSearchComboBox.Template.FindName("PART_EditableTextBox", ItemSearchComboBox) is not TextBox editableTextBox)
        {
            return;
        }

        var start = editableTextBox.SelectionStart;
        var length = editableTextBox.SelectionLength;
        var text = editableTextBox.Text.Remove(start, length).Insert(start, e.Text);
        UpdateItemSearchTextAndFilter(text, start + e.Text.Length);
        e.Handled = true;
    }

    /// <summary>
    /// If the list is empty it is refilled once from the current text, and the method returns when
    /// it is still empty. With nothing selected, the first row is chosen. Otherwise the index moves
    /// by delta and is clamped. For example, with 5 rows and row 4 selected, Down stays on 4.
    /// </summary>
    private void MoveItemSearchSelection(int delta)
    {
        if (_filteredItemSearch.Count == 0)
        {
            RefreshItemSearchList(ItemSearchComboBox.Text ?? string.Empty);
        }

        if (_filteredItemSearch.Count == 0)
        {
            return;
        }

        ItemSearchComboBox.IsDropDownOpen = true;
        var currentIndex = ItemSearchComboBox.SelectedIndex;
        // SelectedIndex can be -1 while SelectedItem still holds an item. In that case the
        // position is recovered from the filtered list.
        if (currentIndex < 0 && ItemSearchComboBox.SelectedItem is BeginningInventoryItemLookup selected)
        {
            currentIndex = _filteredItemSearch.IndexOf(selected);
        }

        var nextIndex = currentIndex < 0
            ? 0
            : Math.Clamp(currentIndex + delta, 0, _filteredItemSearch.Count - 1);

        _suppressItemSearch = true;
        ItemSearchComboBox.SelectedIndex = nextIndex;
        // A row container exists only once the dropdown has generated it. When it is missing, the
        // scroll into view is skipped.
        if (ItemSearchComboBox.ItemContainerGenerator.ContainerFromIndex(nextIndex) is ComboBoxItem container)
        {
            container.BringIntoView();
        }
        _suppressItemSearch = false;
    }

    /// <summary>
    /// Up and Down move through the dropdown instead of the caret. Backspace and Delete are rebuilt
    /// by hand so the list refilters with the edited text. For example, "abc" with the caret at 2
    /// and Backspace gives "ac" with the caret at 1. Backspace at position 0 or Delete at the end
    /// with no selection does nothing. Every other key falls through to normal handling.
    /// </summary>
    private void ItemSearchComboBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (_suppressItemSearch)
        {
            return;
        }

        if (ItemSearchComboBox.Template.FindName("PART_EditableTextBox", ItemSearchComboBox) is not TextBox editableTextBox)
        {
            return;
        }

        if (e.Key == Key.Down)
        {
            MoveItemSearchSelection(1);
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Up)
        {
            MoveItemSearchSelection(-1);
            e.Handled = true;
            return;
        }

        var start = editableTextBox.SelectionStart;
        var length = editableTextBox.SelectionLength;
        var text = editableTextBox.Text;

        if (e.Key == Key.Back)
        {
            if (length > 0)
            {
                text = text.Remove(start, length);
            }
            else if (start > 0)
            {
                text = text.Remove(start - 1, 1);
                start--;
            }
            else
            {
                return;
            }

            UpdateItemSearchTextAndFilter(text, start);
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Delete)
        {
            if (length > 0)
            {
                text = text.Remove(start, length);
            }
            else if (start < text.Length)
            {
                text = text.Remove(start, 1);
            }
            else
            {
                return;
            }

            UpdateItemSearchTextAndFilter(text, start);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Keys already handled in PreviewKeyDown or used for navigation are skipped. This prevents a
    /// second refilter after Backspace or Delete. Any other key refilters from the combo's current
    /// text, and the dropdown opens only for non-blank text with matches.
    /// </summary>
    private void ItemSearchComboBox_KeyUp(object sender, KeyEventArgs e)
    {
        if (_suppressItemSearch)
        {
            return;
        }

        if (e.Key is Key.Back or Key.Tab or Key.Enter or Key.Escape or Key.Left or Key.Up or Key.Right or Key.Down or Key.Delete or Key.LeftShift or Key.RightShift or Key.LeftCtrl or Key.RightCtrl)
        {
            return;
        }

        var text = ItemSearchComboBox.Text;
        RefreshItemSearchList(text);
        ItemSearchComboBox.IsDropDownOpen = !string.IsNullOrWhiteSpace(text) && _filteredItemSearch.Count > 0;
    }

    /// <summary>
    /// The chosen item's display text is written under suppression so the text write does not
    /// refilter the list. The item is then applied to the entry row.
    /// </summary>
    private void ItemSearchComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressItemSearch)
        {
            return;
        }

        if (ItemSearchComboBox.SelectedItem is not BeginningInventoryItemLookup item)
        {
            return;
        }

        _suppressItemSearch = true;
        ItemSearchComboBox.Text = item.ToString();
        MoveComboCaretToEnd(ItemSearchComboBox);
        _suppressItemSearch = false;
        ApplySelectedItem(item);
    }

    /// <summary>
    /// Settles the typed text on leaving the box: an exact or partial match is selected, shown and
    /// applied. Blank text clears the selection. Non-blank text that matches nothing is left as
    /// typed, with no item applied.
    /// </summary>
    private void ItemSearchComboBox_LostFocus(object sender, RoutedEventArgs e)
    {
        if (_suppressItemSearch)
        {
            return;
        }

        var typedText = ItemSearchComboBox.Text.Trim();
        var matched = FindItemBySearchText(typedText);
        if (matched is not null)
        {
            _suppressItemSearch = true;
            ItemSearchComboBox.SelectedItem = matched;
            ItemSearchComboBox.Text = matched.ToString();
            _suppressItemSearch = false;
            ApplySelectedItem(matched);
            return;
        }

        if (string.IsNullOrWhiteSpace(typedText))
        {
            ItemSearchComboBox.SelectedItem = null;
        }
    }

    /// <summary>
    /// Enter takes the selected item first, then a match for the typed text, and then the first
    /// item passing the current filters, so Enter on blank text picks the first item in the chosen
    /// group and brand. Focus then moves to the quantity box, which is cleared for entry.
    /// </summary>
    private void ItemSearchComboBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }

        var typedText = ItemSearchComboBox.Text.Trim();
        var item = ItemSearchComboBox.SelectedItem as BeginningInventoryItemLookup
                   ?? FindItemBySearchText(typedText)
                   ?? FilterItemsForPicker().FirstOrDefault();

        if (item is null)
        {
            MessageBox.Show("لم يتم العثور على صنف مطابق.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        ApplySelectedItem(item);
        FocusAndClearTextBox(QuantityTextBox);
        e.Handled = true;
    }

    /// <summary>
    /// Resets the pending tracking and fills the units, sorted by factor with factors of zero or
    /// less treated as 1. The item's default unit is selected, or the smallest-factor unit if there
    /// is no default. The tax tries the item record's default tax id, then its default tax name,
    /// then the no-tax entry, then the first tax. UpdateSelectedUnitValues then sets the factor,
    /// barcode, availability and price.
    /// </summary>
    private void ApplySelectedItem(BeginningInventoryItemLookup item)
    {
        _selectedItem = item;
        _pendingTracking = new List<BeginningInventoryTrackingRecord>();
        SelectedItemTextBox.Text = item.ToString();
        TrackingSummaryTextBox.Text = "-";
        var units = item.Units
            .Select(unit => new ItemUnitLookupOption
            {
                UnitId = unit.UnitId,
                UnitCode = unit.UnitCode,
                ArabicName = unit.UnitArabicName,
                Factor = unit.Factor <= 0 ? 1 : unit.Factor,
                Cost = unit.Cost,
                Price1 = unit.Price1,
                Price2 = unit.Price2,
                Price3 = unit.Price3
            })
            .OrderBy(x => x.Factor)
            .ToList();
        UnitComboBox.ItemsSource = units;
        var matchedUnit = units.FirstOrDefault(x => item.DefaultUnit is not null && x.UnitId == item.DefaultUnit.UnitId)
                          ?? units.FirstOrDefault();
        UnitComboBox.SelectedValue = matchedUnit?.UnitId;
        var itemRecord = _itemRecords.FirstOrDefault(x => x.Id == item.ItemId);
        var selectedDefaultTax = _taxes.FirstOrDefault(x => x.Id == itemRecord?.DefaultTaxId)
                                 ?? _taxes.FirstOrDefault(x => x.ArabicName == itemRecord?.DefaultTaxName)
                                 ?? _taxes.FirstOrDefault(x => x.ArabicName == "بدون ضريبة")
                                 ?? _taxes.FirstOrDefault();
        TaxComboBox.SelectedItem = selectedDefaultTax;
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
    /// With no item or no unit selected, the derived fields are blanked and only the preview is
    /// refreshed.
    /// </summary>
    private void UpdateSelectedUnitValues()
    {
        if (_selectedItem is null || UnitComboBox.SelectedItem is not ItemUnitLookupOption unit)
        {
            FactorTextBox.Text = string.Empty;
            BarcodeTextBox.Text = string.Empty;
            AvailableQtyTextBox.Text = string.Empty;
            CostTextBox.Text = string.Empty;
            UpdateEntryPreview();
            return;
        }

        var selectedStore = StoreComboBox.SelectedItem as AccountingAccount;
        var itemRecord = _itemRecords.FirstOrDefault(x => x.Id == _selectedItem.ItemId);
        // Service and add-on item types carry no stock, so they show "-" for availability.
        // Composite items use their own availability query and other stocked types use the plain
        // one. An item with no master record gets 0. Availability arrives in base units and is
        // divided by the unit factor. For example, 24 in base units with a factor of 12 shows
        // 2.00.
        var isServiceOrAddon = itemRecord is not null &&
                               (string.Equals(itemRecord.ItemType, "خدمة", StringComparison.OrdinalIgnoreCase) ||
                                string.Equals(itemRecord.ItemType, "إضافات", StringComparison.OrdinalIgnoreCase));
        var availableBase = 0m;
        if (itemRecord is not null && string.Equals(itemRecord.ItemType, "تجميعي", StringComparison.OrdinalIgnoreCase))
        {
            availableBase = _service.GetCompositeAvailableQuantityBase(
                _selectedItem.ItemId,
                selectedStore?.Id ?? string.Empty,
                selectedStore?.AccountCode ?? string.Empty,
                selectedStore?.ArabicName ?? string.Empty);
        }
        else if (itemRecord is not null && !isServiceOrAddon)
        {
            availableBase = _service.GetAvailableQuantityBase(
                _selectedItem.ItemId,
                selectedStore?.Id ?? string.Empty,
                selectedStore?.AccountCode ?? string.Empty,
                selectedStore?.ArabicName ?? string.Empty);
        }

        var factor = unit.Factor <= 0 ? 1 : unit.Factor;
        FactorTextBox.Text = factor.ToString("N2");
        BarcodeTextBox.Text = ResolveBarcode(_selectedItem, unit.UnitId);
        AvailableQtyTextBox.Text = isServiceOrAddon ? "-" : (availableBase / factor).ToString("N2");
        CostTextBox.Text = FormatNumberForEntry(ResolveUnitSalePrice(unit));
        UpdateEntryPreview();
    }

    /// <summary>
    /// The customer's price level chooses Price2 or Price3 only when that price is above zero.
    /// Everything else, including having no customer, uses Price1. For example, a second-level
    /// customer buying a unit whose Price2 is 0 is charged Price1.
    /// </summary>
    private decimal ResolveUnitSalePrice(ItemUnitLookupOption unit)
    {
        var selectedCustomer = CustomerComboBox.SelectedItem as CustomerRecord;
        var priceLevel = selectedCustomer?.PriceLevel?.Trim();

        return priceLevel switch
        {
            "المستوى الثاني" when unit.Price2 > 0 => unit.Price2,
            "المستوى الثالث" when unit.Price3 > 0 => unit.Price3,
            _ => unit.Price1
        };
    }

    /// <summary>
    /// Shows quantity times price and the tax on that amount, before any discount. A percentage tax
    /// is applied to the gross amount, while any other type adds its rate as a fixed amount. For
    /// example, 3 × 10 at 15% shows 30.00 and 4.50, and a fixed 5 shows 5.00 for any quantity.
    /// Taxes with a zero rate and the no-tax entry show 0.00.
    /// </summary>
    private void UpdateEntryPreview()
    {
        var quantity = ParseDecimal(QuantityTextBox.Text);
        var cost = ParseDecimal(CostTextBox.Text);
        var gross = quantity * cost;
        var tax = TaxComboBox.SelectedItem as TaxRecord;
        var taxAmount = 0m;
        if (tax is not null && tax.Rate > 0 && !string.Equals(tax.ArabicName, "بدون ضريبة", StringComparison.OrdinalIgnoreCase))
        {
            taxAmount = string.Equals(tax.TaxType, "نسبة", StringComparison.OrdinalIgnoreCase)
                ? gross * (tax.Rate / 100m)
                : tax.Rate;
        }

        LineTotalTextBox.Text = gross.ToString("N2");
        LineTaxAmountTextBox.Text = taxAmount.ToString("N2");
    }

    /// <summary>
    /// Checks in order: an item exists, its type needs tracking, quantity is positive, a store is
    /// chosen and tracking stock exists in that store. Each failure stops with a message. The
    /// current pending rows are passed in so the window can show them, and on OK its entries
    /// replace them and the summary shows their count.
    /// </summary>
    private void TrackItemButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedItem is null)
        {
            MessageBox.Show("اختر الصنف أولاً.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (!TrackingTypeHelper.RequiresTracking(_selectedItem.ItemType))
        {
            MessageBox.Show("هذا الصنف لا يحتاج إلى تتبع.", Title, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var quantity = ParseDecimal(QuantityTextBox.Text);
        if (quantity <= 0)
        {
            MessageBox.Show("أدخل الكمية أولاً قبل تتبع الصنف.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var store = StoreComboBox.SelectedItem as AccountingAccount;
        if (store is null)
        {
            MessageBox.Show("اختر المخزن أولاً.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var available = _service.GetAvailableTrackingOptions(_selectedItem.ItemId, _selectedItem.ItemType, store.Id, store.AccountCode, store.ArabicName);
        if (available.Count == 0)
        {
            MessageBox.Show("لا يوجد رصيد تتبع متاح لهذا الصنف في المخزن المحدد.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var window = new SalesTrackingWindow(_selectedItem.ItemType, quantity, available, _pendingTracking)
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
    /// A quantity above zero is required and a price of zero is allowed. The availability shown per
    /// unit is parsed back and multiplied by the factor to return to base units. For example, 2.00
    /// shown with a factor of 12 passes 24 to ApplyUnit. A "-" shown for services parses to 0.
    /// </summary>
    private void AddLineButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedItem is null || UnitComboBox.SelectedItem is not ItemUnitLookupOption unit)
        {
            MessageBox.Show("اختر الصنف ووحدة القياس أولاً.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var quantity = ParseDecimal(QuantityTextBox.Text);
        var cost = ParseDecimal(CostTextBox.Text);
        var discountAmount = ParseDecimal(DiscountAmountTextBox.Text);
        var discountPercent = ParseDecimal(DiscountPercentTextBox.Text);
        if (quantity <= 0 || cost < 0)
        {
            MessageBox.Show("أدخل كمية وسعرًا صحيحين قبل الإضافة.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var itemRecord = _itemRecords.FirstOrDefault(x => x.Id == _selectedItem.ItemId);
        // The item master's type is preferred over the lookup's type. The lookup's type is used
        // only when the item has no master record.
        var itemType = itemRecord?.ItemType ?? _selectedItem.ItemType;
        var availableBase = ParseDecimal(AvailableQtyTextBox.Text);

        var line = new SalesInvoiceLineViewModel
        {
            ItemId = _selectedItem.ItemId,
            ItemCode = _selectedItem.Code,
            ItemType = itemType,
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

        foreach (var availableUnit in _selectedItem.Units
                     .Select(x => new ItemUnitLookupOption
                     {
                         UnitId = x.UnitId,
                         UnitCode = x.UnitCode,
                         ArabicName = x.UnitArabicName,
                         Factor = x.Factor <= 0 ? 1 : x.Factor,
                         Cost = x.Cost,
                         Price1 = x.Price1,
                         Price2 = x.Price2,
                         Price3 = x.Price3
                     })
                     .OrderBy(x => x.Factor))
        {
            line.AvailableUnits.Add(availableUnit);
        }

        foreach (var availableTax in _taxes)
        {
            line.AvailableTaxes.Add(availableTax);
        }

        line.ApplyUnit(unit, ParseDecimal(FactorTextBox.Text) * availableBase);
        line.Barcode = ResolveBarcode(_selectedItem, unit.UnitId);
        // Quantity, price and discounts are assigned again after ApplyUnit, so the line ends up
        // with the values entered here whatever ApplyUnit set.
        line.Quantity = quantity;
        line.Cost = cost;
        line.DiscountAmount = discountAmount;
        line.DiscountPercent = discountPercent;
        // The pending tracking rows are copied into new objects for the line. ResetItemEntry then
        // replaces the pending list for the next item.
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

        if (TaxComboBox.SelectedItem is TaxRecord selectedTax)
        {
            line.ApplyTax(selectedTax);
        }
        // Recalculating and updating the buttons before the reset makes the new line count in the
        // totals. The reset then clears the entry row for the next item.
        line.PropertyChanged += Line_PropertyChanged;
        _lines.Add(line);
        RecalculateSummary();
        UpdateSaveButtonsVisibility();
        ResetItemEntry();
    }

    /// <summary>
    /// The row is found through the clicked element's DataContext. Quantity, price, gross,
    /// discount, tax and net are shown, each formatted with two decimals.
    /// </summary>
    private void ShowCostDetailsButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.FrameworkElement element || element.DataContext is not SalesInvoiceLineViewModel line)
        {
            return;
        }

        var details = new List<(string Title, string Value)>
        {
            ("الصنف", line.DisplayArabicName),
            ("الكمية", line.Quantity.ToString("N2")),
            ("السعر", line.Cost.ToString("N2")),
            ("الإجمالي", line.Gross.ToString("N2")),
            ("الخصم", line.LineDiscount.ToString("N2")),
            ("الضريبة", line.TaxAmount.ToString("N2")),
            ("الصافي", line.NetAfterTax.ToString("N2"))
        };

        var window = new ItemDetailsWindow($"تفاصيل الصنف - {line.DisplayArabicName}", details)
        {
            Owner = this
        };
        window.ShowDialog();
    }

    private void DeleteLineButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.FrameworkElement element || element.DataContext is not SalesInvoiceLineViewModel line)
        {
            return;
        }

        // The handler is removed before the row is dropped so a deleted line no longer triggers
        // recalculation.
        line.PropertyChanged -= Line_PropertyChanged;
        _lines.Remove(line);
        RecalculateSummary();
        UpdateSaveButtonsVisibility();
    }

    private void LineUnitComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (sender is not ComboBox comboBox ||
            comboBox.DataContext is not SalesInvoiceLineViewModel line ||
            comboBox.SelectedItem is not ItemUnitLookupOption selectedUnit)
        {
            return;
        }

        // DataGrid can re-apply the bound SelectedItem while keeping focus inside the ComboBox.
        // Only react to real user interaction in the current cell.
        if (string.Equals(line.UnitId, selectedUnit.UnitId, StringComparison.OrdinalIgnoreCase) &&
            !comboBox.IsKeyboardFocusWithin &&
            !comboBox.IsDropDownOpen)
        {
            return;
        }

        // Availability is recomputed for the row's item under the currently selected store, using
        // the same item-type rules as the entry row, and passed to ApplyUnit in base units. The
        // price is then reset to the new unit's price for the customer's level, which overwrites
        // any price typed into that row.
        var selectedStore = StoreComboBox.SelectedItem as AccountingAccount;
        var itemRecord = _itemRecords.FirstOrDefault(x => x.Id == line.ItemId);
        var availableBase = 0m;
        if (itemRecord is not null && string.Equals(itemRecord.ItemType, "تجميعي", StringComparison.OrdinalIgnoreCase))
        {
            availableBase = _service.GetCompositeAvailableQuantityBase(
                line.ItemId,
                selectedStore?.Id ?? string.Empty,
                selectedStore?.AccountCode ?? string.Empty,
                selectedStore?.ArabicName ?? string.Empty);
        }
        else if (itemRecord is not null &&
                 !string.Equals(itemRecord.ItemType, "خدمة", StringComparison.OrdinalIgnoreCase) &&
                 !string.Equals(itemRecord.ItemType, "إضافات", StringComparison.OrdinalIgnoreCase))
        {
            availableBase = _service.GetAvailableQuantityBase(
                line.ItemId,
                selectedStore?.Id ?? string.Empty,
                selectedStore?.AccountCode ?? string.Empty,
                selectedStore?.ArabicName ?? string.Empty);
        }

        line.ApplyUnit(selectedUnit, availableBase);
        line.Cost = ResolveUnitSalePrice(selectedUnit);

        // The barcode is refreshed only when the item is still among the eligible items. Otherwise
        // the row keeps its previous barcode.
        var selectedItem = _items.FirstOrDefault(x => x.ItemId == line.ItemId);
        if (selectedItem is not null)
        {
            line.Barcode = ResolveBarcode(selectedItem, selectedUnit.UnitId);
        }

        RecalculateSummary();
    }

    /// <summary>
    /// Applies the chosen tax to that row only; the summary then picks up the row's new tax amount.
    /// </summary>
    private void LineTaxComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (sender is not ComboBox comboBox ||
            comboBox.DataContext is not SalesInvoiceLineViewModel line ||
            comboBox.SelectedItem is not TaxRecord tax)
        {
            return;
        }

        line.ApplyTax(tax);
        RecalculateSummary();
    }

    /// <summary>
    /// Requires a store, because tracking options are read per store. The row's current entries go
    /// in as the window's starting state. On OK they are cleared and refilled in place rather than
    /// replaced, so anything bound to the row's collection sees the change.
    /// </summary>
    private void EditTrackingButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.FrameworkElement element || element.DataContext is not SalesInvoiceLineViewModel line)
        {
            return;
        }

        if (!TrackingTypeHelper.RequiresTracking(line.ItemType))
        {
            MessageBox.Show("هذا الصنف لا يحتاج إلى تتبع.", Title, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var store = StoreComboBox.SelectedItem as AccountingAccount;
        if (store is null)
        {
            MessageBox.Show("اختر المخزن أولاً.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var available = _service.GetAvailableTrackingOptions(line.ItemId, line.ItemType, store.Id, store.AccountCode, store.ArabicName);
        var window = new SalesTrackingWindow(line.ItemType, line.Quantity, available, line.TrackingEntries)
        {
            Owner = this
        };

        if (window.ShowDialog() != true)
        {
            return;
        }

        line.TrackingEntries.Clear();
        foreach (var entry in window.TrackingEntries)
        {
            line.TrackingEntries.Add(entry);
        }

        // Force recalculation and visual tracking refresh in grid.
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
    /// The null guards cover TextChanged events raised while the XAML is still loading. The net
    /// total is the sum of line nets minus the invoice discount, floored at 0. Cash pays the full
    /// net. Otherwise the paid amount is clamped between 0 and net. For example, a net of 115 with
    /// a discount of 20 gives 95: cash pays 95 and leaves 0, while a deferred payment of 40 leaves
    /// 55 and one of 200 is clamped to 95.
    /// </summary>
    private void RecalculateSummary()
    {
        if (TotalCostTextBox is null || TotalTaxTextBox is null || TotalDiscountTextBox is null || NetInvoiceTextBox is null || PaidAmountTextBox is null || RemainingAmountTextBox is null ||
            PaymentStatusComboBox is null)
        {
            return;
        }

        var totalCost = _lines.Sum(x => x.Gross);
        var totalTax = _lines.Sum(x => x.TaxAmount);
        var totalLineDiscounts = _lines.Sum(x => x.LineDiscount);
        var invoiceDiscount = ParseDecimal(InvoiceDiscountTextBox.Text);
        var totalDiscount = totalLineDiscounts + invoiceDiscount;
        var netInvoice = _lines.Sum(x => x.NetAfterTax) - invoiceDiscount;
        if (netInvoice < 0)
        {
            netInvoice = 0;
        }
        // A missing selection counts as cash, so the paid amount follows the net total.
        var payStatus = (PaymentStatusComboBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "كاش";
        var isCash = string.Equals(payStatus, "كاش", StringComparison.OrdinalIgnoreCase);
        var paid = isCash ? netInvoice : Math.Min(netInvoice, Math.Max(0, ParseDecimal(PaidAmountTextBox.Text)));
        var remaining = Math.Max(0, netInvoice - paid);
        // The paid box is rewritten only when its text differs from the computed value, so
        // repeated runs do not keep writing the same text.
        if (isCash && PaidAmountTextBox.Text != paid.ToString("N2"))
        {
            PaidAmountTextBox.Text = paid.ToString("N2");
        }

        TotalCostTextBox.Text = totalCost.ToString("N2");
        TotalTaxTextBox.Text = totalTax.ToString("N2");
        TotalDiscountTextBox.Text = totalDiscount.ToString("N2");
        NetInvoiceTextBox.Text = netInvoice.ToString("N2");
        RemainingAmountTextBox.Text = remaining.ToString("N2");
        UpdateSaveButtonsVisibility();
    }

    private void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        RefreshScreen();
    }

    /// <summary>
    /// The save buttons appear only while the quote has at least one line.
    /// </summary>
    private void UpdateSaveButtonsVisibility()
    {
        if (SaveButtonsPanel is null)
        {
            return;
        }

        SaveButtonsPanel.Visibility = _lines.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Visibility comes from the sales-quote section of the field settings. The entry code panel is
    /// hidden regardless of settings. The grid columns are rebuilt in a fixed order, the visible
    /// panels are compacted, and the due date rule is reapplied because compaction and settings
    /// both affect it.
    /// </summary>
    private void ApplyFieldVisibility()
    {
        var settings = _fieldVisibilitySettingsService.Load().SalesQuote;

        PurchaseEntryDatePanel.Visibility = GetPanelVisibility(settings.EntryDate);
        PurchaseMovementDatePanel.Visibility = GetPanelVisibility(settings.MovementDate);
        PurchaseTimePanel.Visibility = GetPanelVisibility(settings.Time);
        EntryCodePanel.Visibility = Visibility.Collapsed;
        VoucherCodePanel.Visibility = GetPanelVisibility(settings.VoucherCode);
        CustomerBalancePanel.Visibility = GetPanelVisibility(settings.CustomerBalance);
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
        RateColumn.Visibility = GetColumnVisibility(settings.Rate);
        CostDetailsColumn.Visibility = GetColumnVisibility(settings.CostColumn);
        GrossTotalColumn.Visibility = GetColumnVisibility(settings.GrossTotal);
        NetAfterDiscountColumn.Visibility = GetColumnVisibility(settings.NetAfterDiscount);
        TrackingColumn.Visibility = GetColumnVisibility(settings.Tracking);
        SaveAndPrintA4Button.Visibility = GetPanelVisibility(settings.SaveAndPrintA4);
        SaveAndPrint80Button.Visibility = GetPanelVisibility(settings.SaveAndPrint80);
        RebuildLineColumns(settings);
        CompactVisibleLayout();
        UpdateDueDateVisibility();
    }

    /// <summary>
    /// The due date is shown only when the settings allow it and the status is the deferred label.
    /// The paid amount is editable only for that status. For other statuses RecalculateSummary sets
    /// it to the net total. Settings are reloaded on every call.
    /// </summary>
    private void UpdateDueDateVisibility()
    {
        if (DueDatePanel is null || PaymentStatusComboBox is null)
        {
            return;
        }

        var settings = _fieldVisibilitySettingsService.Load().SalesQuote;
        var showDueDate = FieldVisibilitySettingsService.IsVisible(settings.DueDate);
        var paymentStatus = (PaymentStatusComboBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "كاش";
        DueDatePanel.Visibility = showDueDate && paymentStatus == "آجل" ? Visibility.Visible : Visibility.Collapsed;
        CompactVisibleLayout();
        if (PaidAmountTextBox is not null)
        {
            PaidAmountTextBox.IsEnabled = paymentStatus == "آجل";
        }
    }

    /// <summary>
    /// Delete, item name, unit, quantity, sale price and net value are always present. Each
    /// optional column is inserted at a fixed position only when its setting is visible. The grid's
    /// columns are then replaced with the same column objects in this order, so hidden columns are
    /// removed instead of left collapsed.
    /// </summary>
    private void RebuildLineColumns(SalesFieldsVisibilitySettings settings)
    {
        if (LinesDataGrid is null)
        {
            return;
        }

        var columns = new List<DataGridColumn>
        {
            DeleteLineColumn,
            ItemNameColumn,
            UnitColumn
        };

        if (FieldVisibilitySettingsService.IsVisible(settings.Rate))
        {
            columns.Add(RateColumn);
        }

        if (FieldVisibilitySettingsService.IsVisible(settings.Barcode))
        {
            columns.Add(PurchaseBarcodeColumn);
        }

        if (FieldVisibilitySettingsService.IsVisible(settings.AvailableQuantity))
        {
            columns.Add(PurchaseAvailableQuantityColumn);
        }

        columns.Add(QuantityColumn);
        columns.Add(SalePriceColumn);

        if (FieldVisibilitySettingsService.IsVisible(settings.CostColumn))
        {
            columns.Add(CostDetailsColumn);
        }

        if (FieldVisibilitySettingsService.IsVisible(settings.GrossTotal))
        {
            columns.Add(GrossTotalColumn);
        }

        if (FieldVisibilitySettingsService.IsVisible(settings.DiscountAmount))
        {
            columns.Add(PurchaseDiscountAmountColumn);
        }

        if (FieldVisibilitySettingsService.IsVisible(settings.DiscountPercent))
        {
            columns.Add(PurchaseDiscountPercentColumn);
        }

        if (FieldVisibilitySettingsService.IsVisible(settings.NetAfterDiscount))
        {
            columns.Add(NetAfterDiscountColumn);
        }

        if (FieldVisibilitySettingsService.IsVisible(settings.Tax))
        {
            columns.Add(PurchaseTaxColumn);
        }

        if (FieldVisibilitySettingsService.IsVisible(settings.TaxValue))
        {
            columns.Add(PurchaseTaxValueColumn);
        }

        columns.Add(NetValueColumn);

        if (FieldVisibilitySettingsService.IsVisible(settings.Tracking))
        {
            columns.Add(TrackingColumn);
        }

        LinesDataGrid.Columns.Clear();
        foreach (var column in columns)
        {
            LinesDataGrid.Columns.Add(column);
        }
    }

    /// <summary>
    /// Runs after visibility changes so collapsed fields do not leave gaps in the header wrap panel
    /// or the two entry grids.
    /// </summary>
    private void CompactVisibleLayout()
    {
        LayoutCompactionHelper.CompactWrapPanel(HeaderFieldsWrapPanel);
        LayoutCompactionHelper.CompactGridColumns(ItemSearchGrid);
        LayoutCompactionHelper.CompactGridColumns(ItemEntryGrid);
    }

    /// <summary>
    /// Panels and columns use the same mapping: a visible setting gives Visible and anything else
    /// gives Collapsed.
    /// </summary>
    private static Visibility GetPanelVisibility(string value)
    {
        return FieldVisibilitySettingsService.IsVisible(value) ? Visibility.Visible : Visibility.Collapsed;
    }

    private static Visibility GetColumnVisibility(string value)
    {
        return FieldVisibilitySettingsService.IsVisible(value) ? Visibility.Visible : Visibility.Collapsed;
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        SaveInvoice(printAfterSave: false, smallPaper: false);
    }

    private void SaveAndPrintA4Button_Click(object sender, RoutedEventArgs e)
    {
        SaveInvoice(printAfterSave: true, smallPaper: false);
    }

    /// <summary>
    /// The small-paper option prints on the 80mm format.
    /// </summary>
    private void SaveAndPrintSmallButton_Click(object sender, RoutedEventArgs e)
    {
        SaveInvoice(printAfterSave: true, smallPaper: true);
    }

    /// <summary>
    /// Checks in order that a customer is selected, then a store, then at least one line, stopping
    /// with a warning at the first failure. The record keeps the loaded Id in edit mode and gets a
    /// new GUID otherwise. Totals are parsed back from the summary boxes, so they carry their
    /// two-decimal formatting. The paid amount follows the same rule as RecalculateSummary. The
    /// added date, time and user come from the loaded record when present, so an edit does not
    /// restamp them.
    /// </summary>
    private void SaveInvoice(bool printAfterSave, bool smallPaper)
    {
        if (CustomerComboBox.SelectedItem is not CustomerRecord customer)
        {
            MessageBox.Show("Ø§Ø®ØªØ± Ø§Ù„Ø¹Ù…ÙŠÙ„ Ø£ÙˆÙ„Ø§Ù‹.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (StoreComboBox.SelectedItem is not AccountingAccount store)
        {
            MessageBox.Show("اختر المخزن أولاً.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (_lines.Count == 0)
        {
            MessageBox.Show("Ø£Ø¶Ù\u0081 ØµÙ†Ù\u0081Ù‹Ø§ ÙˆØ§Ø\u00ADØ¯Ù‹Ø§ Ø¹Ù„Ù‰ Ø§Ù„Ø£Ù‚Ù„ Ø¥Ù„Ù‰ Ø§Ù„Ù\u0081Ø§ØªÙˆØ±Ø©.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var selectedCostCenter = CostCenterComboBox.SelectedItem as CostCenterRecord;
        var cashAccount = CashAccountComboBox.SelectedItem as AccountingAccount;
        var paymentStatus = (PaymentStatusComboBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "كاش";
        var record = new SalesInvoiceRecord
        {
            Id = _editingRecord?.Id ?? Guid.NewGuid().ToString("N"),
            InvoiceType = "عرض سعر",
            VoucherCode = VoucherCodeTextBox.Text,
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
            CostCenterId = selectedCostCenter?.Id ?? string.Empty,
            CostCenterCode = selectedCostCenter?.Code ?? string.Empty,
            CostCenterName = selectedCostCenter?.ArabicName ?? string.Empty,
            CashAccountId = cashAccount?.Id ?? string.Empty,
            CashAccountCode = cashAccount?.AccountCode ?? string.Empty,
            CashAccountName = cashAccount?.ArabicName ?? string.Empty,
            Notes = NotesTextBox.Text.Trim(),
            PaymentStatus = paymentStatus,
            DueDate = paymentStatus == "آجل" ? DueDatePicker.SelectedDate : null,
            InvoiceDiscount = ParseDecimal(InvoiceDiscountTextBox.Text),
            TotalCost = ParseDecimal(TotalCostTextBox.Text),
            TotalTax = ParseDecimal(TotalTaxTextBox.Text),
            TotalDiscount = ParseDecimal(TotalDiscountTextBox.Text),
            NetInvoice = ParseDecimal(NetInvoiceTextBox.Text),
            PaidAmount = string.Equals(paymentStatus, "كاش", StringComparison.OrdinalIgnoreCase)
                ? ParseDecimal(NetInvoiceTextBox.Text)
                : Math.Min(ParseDecimal(NetInvoiceTextBox.Text), Math.Max(0, ParseDecimal(PaidAmountTextBox.Text))),
            RemainingAmount = ParseDecimal(RemainingAmountTextBox.Text),
            AddedDate = IsEditMode && _editingRecord is not null && !string.IsNullOrWhiteSpace(_editingRecord.AddedDate)
                ? _editingRecord.AddedDate
                : DateTime.Now.ToString("yyyy-MM-dd"),
            AddedTime = IsEditMode && _editingRecord is not null && !string.IsNullOrWhiteSpace(_editingRecord.AddedTime)
                ? _editingRecord.AddedTime
                : DateTime.Now.ToString("HH:mm:ss"),
            AddedBy = IsEditMode && _editingRecord is not null && !string.IsNullOrWhiteSpace(_editingRecord.AddedBy)
                ? _editingRecord.AddedBy
                : UserSessionService.CurrentUserName,
            Lines = _lines.Select(x => x.ToRecord()).ToList()
        };

        // Printing happens only after the save, using the same record. Edit mode then closes the
        // window, while a new quote goes through RefreshScreen, which loads the next voucher code
        // and clears the lines.
        _service.Save(record);
        if (printAfterSave)
        {
            VoucherPrintService.Print(record, smallPaper ? "80mm" : "A4");
        }
        var message = printAfterSave
            ? (smallPaper ? "تم حفظ عرض السعر وطباعة 8 سم بنجاح." : "تم حفظ عرض السعر وطباعة A4 بنجاح.")
            : (IsEditMode ? "تم تعديل عرض السعر بنجاح." : "تم حفظ عرض السعر بنجاح.");
        MessageBox.Show(message, Title, MessageBoxButton.OK, MessageBoxImage.Information);
        if (IsEditMode)
        {
            Close();
            return;
        }

        RefreshScreen();
    }

    /// <summary>
    /// Writes at most two decimals without trailing zeros, in invariant format. For example, 12.50
    /// gives "12.5" and 3 gives "3".
    /// </summary>
    private static string FormatNumberForEntry(decimal value)
    {
        return value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Invariant culture is tried first, then the current culture, and 0 is returned when neither
    /// parses. NumberStyles.Any accepts grouping and signs, so the "N2" totals read back correctly.
    /// For example, "1,234.50" gives 1234.50, while blank text or "-" gives 0.
    /// </summary>
    private static decimal ParseDecimal(string value)
    {
        if (decimal.TryParse(value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var invariantValue))
        {
            return invariantValue;
        }

        return decimal.TryParse(value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out var currentValue)
            ? currentValue
            : 0;
    }

    /// <summary>
    /// The unit is looked up by id and falls back to the item's default unit. The first non-blank
    /// of its ten barcode slots is returned, or an empty string when there is no unit or no
    /// barcode.
    /// </summary>
    private static string ResolveBarcode(BeginningInventoryItemLookup item, string unitId)
    {
        var unit = item.Units.FirstOrDefault(x => x.UnitId == unitId) ?? item.DefaultUnit;
        if (unit is null)
        {
            return string.Empty;
        }

        return new[]
                   {
                       unit.Barcode1, unit.Barcode2, unit.Barcode3, unit.Barcode4, unit.Barcode5,
                       unit.Barcode6, unit.Barcode7, unit.Barcode8, unit.Barcode9, unit.Barcode10
                   }
                   .FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)) ?? string.Empty;
    }
}

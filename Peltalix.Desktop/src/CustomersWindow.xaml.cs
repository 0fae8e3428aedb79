/*
 * Maintains the customer list in customers.json and the region list in regions.json, and keeps
 * each customer's linked chart sub-account in step. On load it fills the regions, clears the form
 * and rebuilds the grid from LinkedAccountingSyncService.SyncCustomers, flagging customers that
 * have movements so they cannot be deleted. _editingId says whether the form creates a new
 * customer or edits an existing one. The row buttons find their customer in _rows, so _rows is
 * rebuilt after every change. Each save or delete reloads the whole list file, changes it and
 * writes it back.
 */
using Peltalix.Desktop.Models;
using Peltalix.Desktop.Services;

namespace Peltalix.Desktop
{
    /// <summary>
    /// Lists, adds, edits and deletes customers. Each customer keeps a linked sub-account under the
    /// "customers" chart node: adding creates it, renaming renames it, and deleting removes it,
    /// because the next sync would otherwise bring the customer back from the chart.
    /// </summary>
    public partial class CustomersWindow : Window
    {
        private const string CustomersFileName = "customers.json";
        private const string RegionsFileName = "regions.json";
        /// <summary>
        /// The chart node Id that customer sub-accounts hang under; FindLinkedAccount matches
        /// ParentId against it.
        /// </summary>
        private const string CustomersParentAccountId = "customers";
        /// <summary>
        /// Used when no level is chosen, and shown in place of a stored level that is not in the
        /// list.
        /// </summary>
        private const string DefaultPriceLevel = "المستوى الأول";

        /// <summary>
        /// Each pair holds the shown text and the code stored in BusinessType;
        /// GetBusinessTypeDisplay maps the code back to the text.
        /// </summary>
        private static readonly List<EtaOption> BusinessTypeOptions =
        [
            new("شخص (P)", "P"),
            new("شركة محلية (B)", "B"),
            new("شركة أجنبية (F)", "F")
        ];

        private static readonly List<string> PriceLevelOptions = [DefaultPriceLevel, "المستوى الثاني", "المستوى الثالث"];

        private readonly LocalDataStoreService _storeService = new();
        private readonly ChartOfAccountsService _chartService = new();
        private readonly LinkedAccountingSyncService _linkedAccountingSyncService = new();
        /// <summary>
        /// The rows of the last grid refresh; FindRow and the region delete check read this list.
        /// </summary>
        private List<CustomerViewModel> _rows = new();
        /// <summary>
        /// Null or blank means the form creates a new customer.
        /// </summary>
        private string? _editingId;

        public CustomersWindow()
        {
            InitializeComponent();
            PriceLevelComboBox.ItemsSource = PriceLevelOptions;
            BusinessTypeComboBox.ItemsSource = BusinessTypeOptions;
            Loaded += CustomersWindow_Loaded;
        }

        /// <summary>
        /// The text shown for a customer's electronic-invoice taxpayer type (P, B or F). A blank
        /// type shows blank, and an unknown one shows as stored.
        /// </summary>
        public static string GetBusinessTypeDisplay(string? businessType)
        {
            var value = (businessType ?? string.Empty).Trim();
            if (value.Length == 0)
            {
                return string.Empty;
            }

            // The match is case-insensitive after trimming, so " b " shows as the local-company
            // text, while "X" shows as "X".
            return BusinessTypeOptions.FirstOrDefault(x => string.Equals(x.Value, value, StringComparison.OrdinalIgnoreCase))?.DisplayName ?? value;
        }

        private void CustomersWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Regions are loaded before ClearForm because ClearForm selects index 0, the blank
            // entry.
            LoadRegions();
            ClearForm();
            RefreshGrid();
        }

        private void LoadRegions(string selectedRegionId = "")
        {
            // The blank first entry lets a customer be saved without a region.
            var regions = new List<LookupRecord> { new() { Id = string.Empty, ArabicName = string.Empty } };
            regions.AddRange(_storeService.LoadList<LookupRecord>(RegionsFileName).OrderBy(x => x.ArabicName));
            RegionComboBox.ItemsSource = regions;
            // The default empty Id matches the blank entry, so a call with no argument selects no
            // region.
            RegionComboBox.SelectedItem = regions.FirstOrDefault(x => x.Id == selectedRegionId);
        }

        private void AddRegionButton_Click(object sender, RoutedEventArgs e)
        {
            SaveRegion(new LookupRecord(), "إضافة منطقة");
        }

        private void EditRegionButton_Click(object sender, RoutedEventArgs e)
        {
            // The blank entry has an empty Id, so it can be neither edited nor deleted.
            if (RegionComboBox.SelectedItem is LookupRecord region && !string.IsNullOrEmpty(region.Id))
            {
                SaveRegion(region, "تعديل منطقة");
            }
        }

        /// <summary>
        /// Saves the region with its delivery value, which prices the delivery of its customers'
        /// sales, and selects it in the region box. A new region, or one deleted meanwhile, is
        /// added under its Id.
        /// </summary>
        private void SaveRegion(LookupRecord shown, string title)
        {
            var dialog = new LookupQuickAddWindow(title, string.Empty, region: shown) { Owner = this };
            if (dialog.ShowDialog() != true) return;

            // The file is reloaded rather than reusing the combo's items, so the change is applied
            // to the stored list.
            var regions = _storeService.LoadList<LookupRecord>(RegionsFileName);
            var region = regions.FirstOrDefault(x => x.Id == shown.Id);
            if (region is null)
            {
                // A new code is taken from NextCode over the existing region codes.
                region = new LookupRecord { Id = shown.Id, Code = LocalDataStoreService.NextCode(regions.Select(x => x.Code), 4) };
                regions.Add(region);
            }

            region.ArabicName = dialog.ArabicName;
            // A blank English name falls back to the Arabic name.
            region.EnglishName = string.IsNullOrWhiteSpace(dialog.EnglishName) ? dialog.ArabicName : dialog.EnglishName;
            region.DeliveryValue = dialog.DeliveryValue;
            _storeService.SaveList(RegionsFileName, regions);
            // The list is reloaded and the saved region reselected, so edits show at once.
            LoadRegions(region.Id);
        }

        /// <summary>
        /// A region that a customer is in stays, because that customer's delivery is priced by it.
        /// </summary>
        private void DeleteRegionButton_Click(object sender, RoutedEventArgs e)
        {
            if (RegionComboBox.SelectedItem is not LookupRecord region || string.IsNullOrEmpty(region.Id)) return;
            // This checks _rows as of the last refresh.
            if (_rows.Any(x => x.Record.RegionId == region.Id))
            {
                MessageBox.Show("لا يمكن حذف المنطقة لأنها مرتبطة بعملاء.", "العملاء", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var result = MessageBox.Show($"هل أنت متأكد من حذف المنطقة \"{region.ArabicName}\"؟", "تأكيد الحذف", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (result != MessageBoxResult.Yes) return;

            var regions = _storeService.LoadList<LookupRecord>(RegionsFileName);
            regions.RemoveAll(x => x.Id == region.Id);
            _storeService.SaveList(RegionsFileName, regions);
            // With no argument, the blank entry is selected after the delete.
            LoadRegions();
        }

        private void RefreshGrid()
        {
            // Syncing first brings in customers whose sub-accounts were added in the chart.
            var customers = _linkedAccountingSyncService.SyncCustomers();
            // Movements are found for the synced list, so customers that came in through the sync
            // are flagged too.
            var movingCustomerIds = FindCustomersWithMovements(customers);
            _rows = customers
                .Select(x => new CustomerViewModel(x, movingCustomerIds.Contains(x.Id)))
                .ToList();
            // _rows is replaced, not changed in place, and the grid is rebound to the new list.
            RecordsDataGrid.ItemsSource = _rows;
        }

        /// <summary>
        /// A customer has movements when its linked account has journal rows or is marked as used,
        /// or when a sales invoice or sales return names it.
        /// </summary>
        private HashSet<string> FindCustomersWithMovements(List<CustomerRecord> customers)
        {
            var accounts = _chartService.Load();
            // Only journal rows for these customers' account codes are loaded; codes are trimmed
            // and compared ignoring case.
            var journalCodes = _storeService
                .LoadListWhereIn<GeneralJournalRowRecord>("general-journal.json", nameof(GeneralJournalRowRecord.AccountCode), customers.Select(x => x.AccountCode))
                .Select(x => x.AccountCode.Trim())
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            var customerIds = customers.Select(x => x.Id).ToList();
            // Sales invoices and sales returns feed one set of customer Ids.
            var documentCustomerIds = _storeService
                .LoadListWhereIn<SalesInvoiceRecord>("sales-invoices.json", nameof(SalesInvoiceRecord.CustomerId), customerIds)
                .Select(x => x.CustomerId)
                .Concat(_storeService
                    .LoadListWhereIn<SalesReturnRecord>("sales-returns.json", nameof(SalesReturnRecord.CustomerId), customerIds)
                    .Select(x => x.CustomerId))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var customer in customers)
            {
                var account = FindLinkedAccount(accounts, customer);
                // Any one test is enough. A customer with no documents and no journal rows still
                // counts when its account cannot be deleted. A customer without an account code
                // can count only through documents.
                if (documentCustomerIds.Contains(customer.Id)
                    || (!string.IsNullOrWhiteSpace(customer.AccountCode) && journalCodes.Contains(customer.AccountCode.Trim()))
                    || (account is not null && !_chartService.CanDeleteAccount(accounts, account.Id)))
                {
                    result.Add(customer.Id);
                }
            }

            return result;
        }

        /// <summary>
        /// Only sub-accounts directly under the customers node count, so a matching code elsewhere in
        /// the chart is never renamed or deleted from here.
        /// </summary>
        private static AccountingAccount? FindLinkedAccount(List<AccountingAccount> accounts, CustomerRecord customer)
        {
            // A blank account code means no linked account, so renames and deletes leave the chart
            // alone.
            if (string.IsNullOrWhiteSpace(customer.AccountCode))
            {
                return null;
            }

            return accounts.FirstOrDefault(x =>
                string.Equals(x.ParentId, CustomersParentAccountId, StringComparison.OrdinalIgnoreCase)
                && string.Equals(x.AccountCode, customer.AccountCode.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            var arabicName = ArabicNameTextBox.Text.Trim();
            // A blank English name takes the Arabic name.
            var englishName = string.IsNullOrWhiteSpace(EnglishNameTextBox.Text) ? arabicName : EnglishNameTextBox.Text.Trim();
            // The Arabic name is already trimmed, so a name of only spaces is rejected here.
            if (string.IsNullOrWhiteSpace(arabicName))
            {
                MessageBox.Show("الاسم العربي مطلوب.", "العملاء", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var customers = _storeService.LoadList<CustomerRecord>(CustomersFileName);
            // Customers are unique by Arabic name, compared the way the shared lists compare it.
            var normalizedName = LocalDataStoreService.NormalizeArabicIdentity(arabicName);
            // The customer being edited is left out, so it can be saved again under its own name.
            // For a new customer _editingId is null, and every existing customer is compared.
            if (customers.Any(x => x.Id != _editingId && LocalDataStoreService.NormalizeArabicIdentity(x.ArabicName) == normalizedName))
            {
                MessageBox.Show("يوجد عميل آخر بنفس الاسم.", "العملاء", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                // An InvalidOperationException here, from creating the account or from a missing
                // customer, shows its message and leaves the form filled.
                var accounts = _chartService.Load();
                CustomerRecord target;
                if (string.IsNullOrWhiteSpace(_editingId))
                {
                    // For a new customer the sub-account is created first, and its code is stored
                    // on the record.
                    var account = _chartService.CreateLinkedSubAccount(accounts, CustomersParentAccountId, arabicName, englishName);
                    target = new CustomerRecord
                    {
                        AccountCode = account.AccountCode,
                        AddedDate = DateTime.Now.ToString("yyyy-MM-dd"),
                        AddedTime = DateTime.Now.ToString("HH:mm:ss"),
                        AddedBy = UserSessionService.CurrentUserName
                    };
                    customers.Add(target);
                }
                else
                {
                    // A customer deleted since the grid was built ends up in the catch below.
                    target = customers.FirstOrDefault(x => x.Id == _editingId)
                        ?? throw new InvalidOperationException("لم يتم العثور على العميل.");
                    // The linked account is renamed too, so the chart and the customer list keep
                    // the same names.
                    var account = FindLinkedAccount(accounts, target);
                    if (account is not null)
                    {
                        _chartService.UpdateAccountNames(accounts, account.Id, arabicName, englishName);
                    }
                }

                var region = RegionComboBox.SelectedItem as LookupRecord;
                target.ArabicName = arabicName;
                target.EnglishName = englishName;
                target.SearchCode = SearchCodeTextBox.Text.Trim();
                // With no level selected, the default level is stored.
                target.PriceLevel = PriceLevelComboBox.SelectedItem as string ?? DefaultPriceLevel;
                target.Phone = PhoneTextBox.Text.Trim();
                target.CustomerGroupName = CustomerGroupTextBox.Text.Trim();
                target.RegionId = region?.Id ?? string.Empty;
                target.RegionName = region?.ArabicName ?? string.Empty;
                target.Address = AddressTextBox.Text.Trim();
                target.TradeName = TradeNameTextBox.Text.Trim();
                target.TaxNumber = TaxNumberTextBox.Text.Trim();
                target.TaxCard = TaxCardTextBox.Text.Trim();
                // With no type selected, SelectedValue is null and an empty type is stored.
                target.BusinessType = BusinessTypeComboBox.SelectedValue as string ?? string.Empty;
                target.Governate = GovernateTextBox.Text.Trim();
                target.RegionCity = RegionCityTextBox.Text.Trim();
                target.Street = StreetTextBox.Text.Trim();
                target.BuildingNumber = BuildingNumberTextBox.Text.Trim();

                // The whole list is written back, including the new or changed customer.
                _storeService.SaveList(CustomersFileName, customers);
            }
            catch (InvalidOperationException ex)
            {
                MessageBox.Show(ex.Message, "العملاء", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The form is cleared and the grid refreshed only after a successful save.
            ClearForm();
            RefreshGrid();
            MessageBox.Show("تم حفظ العميل بنجاح.", "العملاء", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void NewButton_Click(object sender, RoutedEventArgs e)
        {
            ClearForm();
        }

        private void EditButton_Click(object sender, RoutedEventArgs e)
        {
            var row = FindRow(sender);
            if (row is null) return;
            var record = row.Record;
            _editingId = record.Id;
            ArabicNameTextBox.Text = record.ArabicName;
            EnglishNameTextBox.Text = record.EnglishName;
            SearchCodeTextBox.Text = record.SearchCode;
            // A stored level not in the list shows as the default, and is saved as the default on
            // the next save.
            PriceLevelComboBox.SelectedItem = PriceLevelOptions.Contains(record.PriceLevel) ? record.PriceLevel : DefaultPriceLevel;
            PhoneTextBox.Text = record.Phone;
            CustomerGroupTextBox.Text = record.CustomerGroupName;
            // A region deleted since then has no match, so nothing is selected and the next save
            // clears the customer's region.
            RegionComboBox.SelectedItem = (RegionComboBox.ItemsSource as List<LookupRecord>)?.FirstOrDefault(x => x.Id == record.RegionId);
            AddressTextBox.Text = record.Address;
            TradeNameTextBox.Text = record.TradeName;
            TaxNumberTextBox.Text = record.TaxNumber;
            TaxCardTextBox.Text = record.TaxCard;
            BusinessTypeComboBox.SelectedValue = record.BusinessType;
            GovernateTextBox.Text = record.Governate;
            RegionCityTextBox.Text = record.RegionCity;
            StreetTextBox.Text = record.Street;
            BuildingNumberTextBox.Text = record.BuildingNumber;
            // Switches to the form tab so the loaded customer can be edited.
            MainTabControl.SelectedIndex = 0;
        }

        private void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            var row = FindRow(sender);
            if (row is null) return;
            // CanDelete comes from the movement flag set for this row in RefreshGrid.
            if (!row.CanDelete)
            {
                MessageBox.Show("لا يمكن حذف العميل لأن عليه حركات.", "العملاء", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var result = MessageBox.Show("هل أنت متأكد من حذف العميل؟", "تأكيد الحذف", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (result != MessageBoxResult.Yes) return;

            var accounts = _chartService.Load();
            var account = FindLinkedAccount(accounts, row.Record);
            if (account is not null)
            {
                // The linked account and its children are removed from the chart before the
                // customer itself is removed.
                _chartService.DeleteAccountAndChildren(accounts, account.Id);
            }

            var customers = _storeService.LoadList<CustomerRecord>(CustomersFileName);
            customers.RemoveAll(x => x.Id == row.Record.Id);
            _storeService.SaveList(CustomersFileName, customers);
            // A form still editing the deleted customer is cleared, so the next save does not look
            // for a customer that is gone.
            if (_editingId == row.Record.Id)
            {
                ClearForm();
            }

            RefreshGrid();
        }

        private void DetailsButton_Click(object sender, RoutedEventArgs e)
        {
            var row = FindRow(sender);
            if (row is null) return;
            var record = row.Record;
            var details = new List<(string, string)>
            {
                ("كود الحساب", record.AccountCode),
                ("البطاقة الضريبية", record.TaxCard),
                ("تاريخ الإضافة", record.AddedDate),
                ("الوقت", record.AddedTime),
                ("المستخدم", record.AddedBy)
            };
            var window = new ItemDetailsWindow($"العميل - {record.ArabicName}", details);
            window.Owner = this;
            window.ShowDialog();
        }

        private CustomerViewModel? FindRow(object sender)
        {
            // The row buttons carry the customer Id in Tag.
            var id = (sender as FrameworkElement)?.Tag?.ToString();
            // With no Tag, the Id is null and no row matches, so the caller does nothing.
            return _rows.FirstOrDefault(x => x.Record.Id == id);
        }

        private void ClearForm()
        {
            // Clearing _editingId makes the next save create a new customer.
            _editingId = null;
            ArabicNameTextBox.Clear();
            EnglishNameTextBox.Clear();
            SearchCodeTextBox.Clear();
            PriceLevelComboBox.SelectedItem = DefaultPriceLevel;
            PhoneTextBox.Clear();
            CustomerGroupTextBox.Clear();
            // Index 0 is the blank region entry.
            RegionComboBox.SelectedIndex = 0;
            AddressTextBox.Clear();
            TradeNameTextBox.Clear();
            TaxNumberTextBox.Clear();
            TaxCardTextBox.Clear();
            // -1 leaves no business type selected.
            BusinessTypeComboBox.SelectedIndex = -1;
            GovernateTextBox.Clear();
            RegionCityTextBox.Clear();
            StreetTextBox.Clear();
            BuildingNumberTextBox.Clear();
        }
    }
}

/*
 * A single window manages one of several master lists, chosen by the mode passed to the
 * constructor. ApplyModeLayout shows that list's input panels and grid columns. RefreshGrid fills
 * the grid: for taxes it loads the list from TaxesService, and for every other list it syncs the
 * list against the chart of accounts and marks each row as deletable or not from the chart's
 * rules. The add, edit and delete handlers reload the stored list by file name, refuse duplicate
 * Arabic names, change the linked account through ChartOfAccountsService, save the list and
 * refresh the grid. Failures travel as InvalidOperationException up to the click handlers, which
 * show the message in a box.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Peltalix.Desktop.Models;
using Peltalix.Desktop.Services;

namespace Peltalix.Desktop
{
    /// <summary>
    /// One screen for the master lists that are tied to sub-accounts of the chart of accounts:
    /// stores, suppliers, cash boxes and banks, expense types, taxes, employees and delivery apps.
    /// Adding a record creates its sub-account under the list's node, renaming renames the account,
    /// and deleting removes both; a record left without its account would come back from the chart
    /// on the next sync.
    /// </summary>
    public partial class LinkedEntityWindow : Window
    {
        /// <summary>
        /// These are the file names passed to LocalDataStoreService.LoadList and SaveList for each
        /// list. Taxes have no entry here because they are read and written only through
        /// TaxesService.
        /// </summary>
        private const string StoresFileName = "stores.json";
        private const string SuppliersFileName = "suppliers.json";
        private const string CashBanksFileName = "cashbanks.json";
        private const string ExpenseTypesFileName = "expense-types.json";
        private const string EmployeesFileName = "employees.json";
        private const string DeliveryAppsFileName = "delivery-apps.json";

        /// <summary>
        /// The mode is fixed for the life of the window and picks the title, layout, parent node,
        /// sync call and the branch taken by every handler. Each switch on it sends unlisted values
        /// to its default arm, which is the tax branch (the expense-type arm in RefreshGrid's row
        /// mapping), so a new mode needs a case added everywhere.
        /// </summary>
        private readonly LinkedEntityMode _mode;
        /// <summary>
        /// The chart is not held in a field. Each method that needs it calls _chartService.Load
        /// again, so each step works from the chart as the previous step left it.
        /// </summary>
        private readonly LinkedAccountingSyncService _syncService = new();
        private readonly ChartOfAccountsService _chartService = new();
        private readonly LocalDataStoreService _storeService = new();
        private readonly TaxesService _taxesService = new();

        /// <summary>
        /// These hold what the grid last showed, and RefreshGrid fills only the field matching
        /// _mode; the others stay empty. Edit and delete use them only to find the clicked row, its
        /// name and the record handed to a dialog. The writes themselves reload the list from its
        /// file, so they change the stored copy and not these snapshots.
        /// </summary>
        private List<StoreRecord> _stores = new();
        private List<SupplierRecord> _suppliers = new();
        private List<CashBankRecord> _cashBanks = new();
        private List<ExpenseTypeRecord> _expenseTypes = new();
        private List<TaxRecord> _taxes = new();
        private List<EmployeeRecord> _employees = new();
        private List<DeliveryAppRecord> _deliveryApps = new();

        /// <summary>
        /// ApplyModeLayout runs here, before Loaded, so the grid columns exist before the first
        /// RefreshGrid assigns any items.
        /// </summary>
        public LinkedEntityWindow(LinkedEntityMode mode)
        {
            InitializeComponent();
            _mode = mode;
            // Title is also reused as the caption of every message box this window shows.
            Title = mode switch
            {
                LinkedEntityMode.Stores => "المخازن",
                LinkedEntityMode.Suppliers => "الموردين",
                LinkedEntityMode.CashBanks => "النقدية",
                LinkedEntityMode.ExpenseTypes => "أنواع المصاريف",
                LinkedEntityMode.Employees => "الموظفين",
                LinkedEntityMode.DeliveryApps => "تطبيقات التوصيل",
                _ => "الضرائب"
            };

            ApplyModeLayout();
            // The first fill waits for Loaded. There, an InvalidOperationException from the sync
            // is caught and shown instead of escaping the constructor to whoever opened the
            // window.
            Loaded += LinkedEntityWindow_Loaded;
        }

        /// <summary>
        /// The chart node whose sub-accounts this list mirrors, as LinkedAccountingSyncService
        /// syncs it.
        /// </summary>
        private string ParentAccountId => _mode switch
        {
            LinkedEntityMode.Stores => "stores",
            LinkedEntityMode.Suppliers => "suppliers",
            LinkedEntityMode.CashBanks => "cash-equivalent",
            LinkedEntityMode.ExpenseTypes => "operating-expenses",
            LinkedEntityMode.Employees => "salaries",
            LinkedEntityMode.DeliveryApps => "delivery-apps",
            _ => "taxes"
        };

        private void LinkedEntityWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Only InvalidOperationException is handled, and any other exception propagates. After
            // a caught failure the grid keeps no items, because ItemsSource is assigned only after
            // the data has loaded.
            try
            {
                RefreshGrid();
            }
            catch (InvalidOperationException ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Sets which input panels are visible, gives each combo box its starting selection and
        /// inserts the text columns for the current list. It must run only once, because every call
        /// inserts another full set of columns.
        /// </summary>
        private void ApplyModeLayout()
        {
            SupplierFieldsPanel.Visibility = _mode == LinkedEntityMode.Suppliers ? Visibility.Visible : Visibility.Collapsed;
            // Stores and suppliers share the contact panel, and both AddStore and AddSupplier read
            // PhoneTextBox and AddressTextBox from it.
            ContactFieldsPanel.Visibility = _mode is LinkedEntityMode.Stores or LinkedEntityMode.Suppliers ? Visibility.Visible : Visibility.Collapsed;
            NotesFieldsPanel.Visibility = _mode == LinkedEntityMode.CashBanks ? Visibility.Visible : Visibility.Collapsed;
            TaxFieldsPanel.Visibility = _mode == LinkedEntityMode.Taxes ? Visibility.Visible : Visibility.Collapsed;
            EmployeeFieldsPanel.Visibility = _mode == LinkedEntityMode.Employees ? Visibility.Visible : Visibility.Collapsed;
            // Only stores have a details window.
            DetailsColumn.Visibility = _mode == LinkedEntityMode.Stores ? Visibility.Visible : Visibility.Collapsed;
            // Selecting index 0 means SelectedComboText normally reads the first entry. Its
            // fallback text is used only when nothing is selected or the item is not a
            // ComboBoxItem.
            PriceLevelComboBox.SelectedIndex = 0;
            TaxTypeComboBox.SelectedIndex = 0;
            // The employee types come from EmployeeEditDialog's list, so adding and editing offer
            // the same values. This combo holds plain strings, which is why AddEmployee reads
            // SelectedItem as a string instead of going through SelectedComboText.
            EmployeeTypeComboBox.ItemsSource = EmployeeEditDialog.EmployeeTypes;
            EmployeeTypeComboBox.SelectedIndex = 0;

            // Each tuple is a column header and a property path on that mode's row type. The path
            // has to match a property name exactly, because a WPF binding to a missing property
            // shows an empty cell without raising an error.
            var columns = _mode switch
            {
                LinkedEntityMode.Stores => new[]
                {
                    ("الكود", "Code"), ("الاسم العربي", "ArabicName"), ("الاسم الإنجليزي", "EnglishName"), ("كود الحساب", "AccountCode")
                },
                LinkedEntityMode.Suppliers => new[]
                {
                    ("الاسم العربي", "ArabicName"), ("الاسم الإنجليزي", "EnglishName"), ("كود البحث", "SearchCode"),
                    ("مستوى الأسعار", "PriceLevel"), ("رقم الهاتف", "Phone"), ("العنوان", "Address"),
                    ("رقم السجل التجاري", "CommercialRegister"), ("رقم البطاقة الضريبية", "TaxCard"), ("كود الحساب", "AccountCode"),
                    ("تاريخ الإضافة", "AddedDate"), ("وقت الإضافة", "AddedTime"), ("أضيف بواسطة", "AddedBy")
                },
                LinkedEntityMode.CashBanks => new[]
                {
                    ("الكود", "Code"), ("الاسم العربي", "ArabicName"), ("الاسم الإنجليزي", "EnglishName"), ("كود الحساب", "AccountCode"),
                    ("ملاحظات", "Notes"), ("تاريخ الإضافة", "AddedDate"), ("وقت الإضافة", "AddedTime"), ("أضيف بواسطة", "AddedBy")
                },
                LinkedEntityMode.ExpenseTypes or LinkedEntityMode.DeliveryApps => new[]
                {
                    ("الكود", "Code"), ("الاسم العربي", "ArabicName"), ("الاسم الإنجليزي", "EnglishName"), ("كود الحساب", "AccountCode"),
                    ("تاريخ الإضافة", "AddedDate"), ("وقت الإضافة", "AddedTime"), ("أضيف بواسطة", "AddedBy")
                },
                LinkedEntityMode.Employees => new[]
                {
                    ("الكود", "Code"), ("الاسم العربي", "ArabicName"), ("الاسم الإنجليزي", "EnglishName"), ("نوع الموظف", "EmployeeType"),
                    ("الراتب", "Salary"), ("كود الحساب", "AccountCode"), ("تاريخ الإضافة", "AddedDate"), ("وقت الإضافة", "AddedTime"), ("أضيف بواسطة", "AddedBy")
                },
                _ => new[]
                {
                    ("الاسم العربي", "ArabicName"), ("الاسم الإنجليزي", "EnglishName"), ("النوع", "TaxType"), ("المعدل", "Rate"),
                    ("كود الحساب", "AccountCode"), ("تاريخ الإضافة", "AddedDate"), ("وقت الإضافة", "AddedTime"), ("أضيف بواسطة", "AddedBy")
                }
            };

            // The text columns go before the two button columns declared in the XAML.
            for (var i = 0; i < columns.Length; i++)
            {
                var (header, path) = columns[i];
                var binding = new Binding(path);
                // Rate and Salary are formatted with up to two decimals and no trailing zeros. For
                // example, 15.5 shows as "15.5", 1200 as "1200" and 14.999 as "15".
                if (path is "Rate" or "Salary")
                {
                    binding.StringFormat = "0.##";
                }

                // Inserting at index i in increasing order keeps the array's order. The button
                // columns already in the grid are pushed along after each insert.
                RecordsDataGrid.Columns.Insert(i, new DataGridTextColumn { Header = header, Binding = binding });
            }
        }

        /// <summary>
        /// Every call replaces ItemsSource with newly built row objects taken from freshly loaded
        /// data. CanDelete on each row is what lets the delete button for that row be offered.
        /// </summary>
        private void RefreshGrid()
        {
            if (_mode == LinkedEntityMode.Taxes)
            {
                // Taxes skip the sync and the chart entirely, and their deletability comes from
                // TaxesService.CanDeleteTax instead of from the chart's account rules.
                _taxes = _taxesService.LoadTaxes();
                RecordsDataGrid.ItemsSource = _taxes.Select(r => new TaxGridRow
                {
                    Id = r.Id,
                    ArabicName = r.ArabicName,
                    EnglishName = r.EnglishName,
                    Rate = r.Rate,
                    TaxType = r.TaxType,
                    AccountCode = r.AccountCode,
                    AddedDate = r.AddedDate,
                    AddedTime = r.AddedTime,
                    AddedBy = r.AddedBy,
                    CanDelete = _taxesService.CanDeleteTax(r)
                }).ToList();
                // Without this return, tax mode would fall into the chart load below, and the
                // default arm of the row switch would replace the tax rows with the empty
                // expense-type list.
                return;
            }

            // The sync runs before the chart is read, because syncing expense types or employees may
            // add sub-accounts to it.
            switch (_mode)
            {
                // Each sync call returns the list that becomes this mode's field. No case exists
                // for taxes because that mode has already returned above.
                case LinkedEntityMode.Stores:
                    _stores = _syncService.SyncStores();
                    break;
                case LinkedEntityMode.Suppliers:
                    _suppliers = _syncService.SyncSuppliers();
                    break;
                case LinkedEntityMode.CashBanks:
                    _cashBanks = _syncService.SyncCashBanks();
                    break;
                case LinkedEntityMode.ExpenseTypes:
                    _expenseTypes = _syncService.SyncExpenseTypes();
                    break;
                case LinkedEntityMode.Employees:
                    _employees = _syncService.SyncEmployees();
                    break;
                case LinkedEntityMode.DeliveryApps:
                    _deliveryApps = _syncService.SyncDeliveryApps();
                    break;
            }

            // The chart is loaded once, and every row's CanDelete is judged against this one
            // snapshot.
            var accounts = _chartService.Load();
            // The cast on the last arm gives all the arms a common type, IEnumerable, even though
            // each builds a list of a different row class. That arm serves expense types, since
            // taxes never reach this switch.
            RecordsDataGrid.ItemsSource = _mode switch
            {
                LinkedEntityMode.Stores => _stores.Select(r => new StoreGridRowViewModel
                {
                    Id = r.Id,
                    Code = r.Code,
                    ArabicName = r.ArabicName,
                    EnglishName = r.EnglishName,
                    AccountCode = r.AccountCode,
                    Record = r,
                    CanDelete = CanDeleteLinked(accounts, r.AccountCode, r.ArabicName)
                }).ToList(),
                LinkedEntityMode.Suppliers => _suppliers.Select(r => new SupplierGridRow
                {
                    Id = r.Id,
                    ArabicName = r.ArabicName,
                    EnglishName = r.EnglishName,
                    SearchCode = r.SearchCode,
                    PriceLevel = r.PriceLevel,
                    Phone = r.Phone,
                    Address = r.Address,
                    CommercialRegister = r.CommercialRegister,
                    TaxCard = r.TaxCard,
                    AccountCode = r.AccountCode,
                    AddedDate = r.AddedDate,
                    AddedTime = r.AddedTime,
                    AddedBy = r.AddedBy,
                    CanDelete = CanDeleteLinked(accounts, r.AccountCode, r.ArabicName)
                }).ToList(),
                LinkedEntityMode.CashBanks => _cashBanks.Select(r => new CashBankGridRow
                {
                    Id = r.Id,
                    Code = r.Code,
                    ArabicName = r.ArabicName,
                    EnglishName = r.EnglishName,
                    AccountCode = r.AccountCode,
                    Notes = r.Notes,
                    AddedDate = r.AddedDate,
                    AddedTime = r.AddedTime,
                    AddedBy = r.AddedBy,
                    CanDelete = CanDeleteLinked(accounts, r.AccountCode, r.ArabicName)
                }).ToList(),
                LinkedEntityMode.Employees => _employees.Select(r => new EmployeeGridRow
                {
                    Id = r.Id,
                    Code = r.Code,
                    ArabicName = r.ArabicName,
                    EnglishName = r.EnglishName,
                    EmployeeType = r.EmployeeType,
                    Salary = r.Salary,
                    AccountCode = r.AccountCode,
                    AddedDate = r.AddedDate,
                    AddedTime = r.AddedTime,
                    AddedBy = r.AddedBy,
                    CanDelete = CanDeleteLinked(accounts, r.AccountCode, r.ArabicName)
                }).ToList(),
                // Delivery apps have the same columns as expense types, so they share its row.
                LinkedEntityMode.DeliveryApps => _deliveryApps.Select(r => new ExpenseTypeGridRow
                {
                    Id = r.Id,
                    Code = r.Code,
                    ArabicName = r.ArabicName,
                    EnglishName = r.EnglishName,
                    AccountCode = r.AccountCode,
                    AddedDate = r.AddedDate,
                    AddedTime = r.AddedTime,
                    AddedBy = r.AddedBy,
                    CanDelete = CanDeleteLinked(accounts, r.AccountCode, r.ArabicName)
                }).ToList(),
                _ => (System.Collections.IEnumerable)_expenseTypes.Select(r => new ExpenseTypeGridRow
                {
                    Id = r.Id,
                    Code = r.Code,
                    ArabicName = r.ArabicName,
                    EnglishName = r.EnglishName,
                    AccountCode = r.AccountCode,
                    AddedDate = r.AddedDate,
                    AddedTime = r.AddedTime,
                    AddedBy = r.AddedBy,
                    CanDelete = CanDeleteLinked(accounts, r.AccountCode, r.ArabicName)
                }).ToList()
            };
        }

        /// <summary>
        /// When the add succeeds, the form is cleared, the grid refreshed, the tab switched and a
        /// confirmation shown. When the add throws, the method returns before ClearForm, so the
        /// typed values stay in place for correction.
        /// </summary>
        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // The name is trimmed before the blank check, so a name made only of spaces is
            // refused.
            var arabic = ArabicNameTextBox.Text.Trim();
            // A blank English name takes the Arabic one, so the linked account gets both names.
            var english = string.IsNullOrWhiteSpace(EnglishNameTextBox.Text) ? arabic : EnglishNameTextBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(arabic))
            {
                MessageBox.Show("الاسم العربي مطلوب.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The add methods raise InvalidOperationException for a duplicate name or a bad
            // salary. Any exception of that type from the services called inside them lands here
            // too.
            try
            {
                switch (_mode)
                {
                    case LinkedEntityMode.Stores:
                        AddStore(arabic, english);
                        break;
                    case LinkedEntityMode.Suppliers:
                        AddSupplier(arabic, english);
                        break;
                    case LinkedEntityMode.CashBanks:
                        AddCashBank(arabic, english);
                        break;
                    case LinkedEntityMode.ExpenseTypes:
                        AddExpenseType(arabic, english);
                        break;
                    case LinkedEntityMode.Employees:
                        AddEmployee(arabic, english);
                        break;
                    case LinkedEntityMode.DeliveryApps:
                        AddDeliveryApp(arabic, english);
                        break;
                    default:
                        // The tax service parses the rate text and refuses a bad or negative rate.
                        _taxesService.AddTax(arabic, english, SelectedComboText(TaxTypeComboBox, "نسبة"), RateTextBox.Text, MainCodeTextBox.Text, SubCodeTextBox.Text);
                        break;
                }
            }
            catch (InvalidOperationException ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            ClearForm();
            RefreshGrid();
            MainTabControl.SelectedIndex = 1;
            MessageBox.Show("تم الحفظ بنجاح.", Title, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Loads the stored list, refuses a duplicate name, builds and stamps the new record and
        /// saves the list. The name check runs before the record is built, so a duplicate throws
        /// before CreateLinkedAccount adds anything to the chart.
        /// </summary>
        private void AddStore(string arabic, string english)
        {
            var stores = _storeService.LoadList<StoreRecord>(StoresFileName);
            EnsureUniqueName(stores.Select(x => (x.Id, x.ArabicName)), arabic, null);
            // Object initializers run in the order written, so the linked account is created last,
            // after the code and the text fields are read. Stamp then fills in the audit fields
            // before the record joins the list.
            stores.Add(Stamp(new StoreRecord
            {
                Code = LocalDataStoreService.NextCode(stores.Select(x => x.Code), 4),
                ArabicName = arabic,
                EnglishName = english,
                Phone = PhoneTextBox.Text.Trim(),
                Address = AddressTextBox.Text.Trim(),
                AccountCode = CreateLinkedAccount(arabic, english)
            }));
            _storeService.SaveList(StoresFileName, stores);
        }

        /// <summary>
        /// Suppliers get no generated code. Their only code is SearchCode, which is typed by the
        /// user and saved as given apart from trimming.
        /// </summary>
        private void AddSupplier(string arabic, string english)
        {
            var suppliers = _storeService.LoadList<SupplierRecord>(SuppliersFileName);
            EnsureUniqueName(suppliers.Select(x => (x.Id, x.ArabicName)), arabic, null);
            suppliers.Add(Stamp(new SupplierRecord
            {
                ArabicName = arabic,
                EnglishName = english,
                SearchCode = SearchCodeTextBox.Text.Trim(),
                PriceLevel = SelectedComboText(PriceLevelComboBox, "المستوى الأول"),
                Phone = PhoneTextBox.Text.Trim(),
                Address = AddressTextBox.Text.Trim(),
                CommercialRegister = CommercialRegisterTextBox.Text.Trim(),
                TaxCard = TaxCardTextBox.Text.Trim(),
                AccountCode = CreateLinkedAccount(arabic, english)
            }));
            _storeService.SaveList(SuppliersFileName, suppliers);
        }

        /// <summary>
        /// Follows the same order as AddStore, with the notes box in place of the contact fields.
        /// </summary>
        private void AddCashBank(string arabic, string english)
        {
            var cashBanks = _storeService.LoadList<CashBankRecord>(CashBanksFileName);
            EnsureUniqueName(cashBanks.Select(x => (x.Id, x.ArabicName)), arabic, null);
            cashBanks.Add(Stamp(new CashBankRecord
            {
                Code = LocalDataStoreService.NextCode(cashBanks.Select(x => x.Code), 4),
                ArabicName = arabic,
                EnglishName = english,
                Notes = NotesTextBox.Text.Trim(),
                AccountCode = CreateLinkedAccount(arabic, english)
            }));
            _storeService.SaveList(CashBanksFileName, cashBanks);
        }

        /// <summary>
        /// Follows the same order as AddStore, keeping only the two names, the generated code and
        /// the linked account.
        /// </summary>
        private void AddExpenseType(string arabic, string english)
        {
            var expenseTypes = _storeService.LoadList<ExpenseTypeRecord>(ExpenseTypesFileName);
            EnsureUniqueName(expenseTypes.Select(x => (x.Id, x.ArabicName)), arabic, null);
            expenseTypes.Add(Stamp(new ExpenseTypeRecord
            {
                Code = LocalDataStoreService.NextCode(expenseTypes.Select(x => x.Code), 4),
                ArabicName = arabic,
                EnglishName = english,
                AccountCode = CreateLinkedAccount(arabic, english)
            }));
            _storeService.SaveList(ExpenseTypesFileName, expenseTypes);
        }

        /// <summary>
        /// The initializer runs ParseSalary before CreateLinkedAccount. A salary that fails to
        /// parse therefore throws before any account is created and before the list is saved.
        /// </summary>
        private void AddEmployee(string arabic, string english)
        {
            var employees = _storeService.LoadList<EmployeeRecord>(EmployeesFileName);
            EnsureUniqueName(employees.Select(x => (x.Id, x.ArabicName)), arabic, null);
            employees.Add(Stamp(new EmployeeRecord
            {
                Code = LocalDataStoreService.NextCode(employees.Select(x => x.Code), 4),
                ArabicName = arabic,
                EnglishName = english,
                EmployeeType = EmployeeTypeComboBox.SelectedItem as string ?? string.Empty,
                Salary = ParseSalary(SalaryTextBox.Text),
                AccountCode = CreateLinkedAccount(arabic, english)
            }));
            _storeService.SaveList(EmployeesFileName, employees);
        }

        /// <summary>
        /// Follows the same order as AddExpenseType, but uses the delivery-apps file and the
        /// delivery-apps node.
        /// </summary>
        private void AddDeliveryApp(string arabic, string english)
        {
            var deliveryApps = _storeService.LoadList<DeliveryAppRecord>(DeliveryAppsFileName);
            EnsureUniqueName(deliveryApps.Select(x => (x.Id, x.ArabicName)), arabic, null);
            deliveryApps.Add(Stamp(new DeliveryAppRecord
            {
                Code = LocalDataStoreService.NextCode(deliveryApps.Select(x => x.Code), 4),
                ArabicName = arabic,
                EnglishName = english,
                AccountCode = CreateLinkedAccount(arabic, english)
            }));
            _storeService.SaveList(DeliveryAppsFileName, deliveryApps);
        }

        /// <summary>
        /// The button column exists only in store mode, and the lookup searches only _stores. In
        /// any other mode, or when the row Id is missing, nothing is found and the method returns.
        /// </summary>
        private void DetailsButton_Click(object sender, RoutedEventArgs e)
        {
            var store = _stores.FirstOrDefault(x => x.Id == RowId(sender));
            if (store is null)
                return;

            // The details window receives the record from the last refresh, not a copy reread from
            // the file.
            new StoreDetailsWindow(store) { Owner = this }.ShowDialog();
        }

        /// <summary>
        /// Each Edit method returns false when the row is not in the snapshot or the dialog is
        /// cancelled, and that skips both the refresh and the message.
        /// </summary>
        private void EditButton_Click(object sender, RoutedEventArgs e)
        {
            var id = RowId(sender);
            if (string.IsNullOrWhiteSpace(id))
                return;

            try
            {
                var edited = _mode switch
                {
                    LinkedEntityMode.Stores => EditStore(id),
                    LinkedEntityMode.Suppliers => EditSupplier(id),
                    LinkedEntityMode.CashBanks => EditCashBank(id),
                    LinkedEntityMode.ExpenseTypes => EditExpenseType(id),
                    LinkedEntityMode.Employees => EditEmployee(id),
                    LinkedEntityMode.DeliveryApps => EditDeliveryApp(id),
                    _ => EditTax(id)
                };

                if (!edited)
                    return;
            }
            catch (InvalidOperationException ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                // The grid is refreshed after a failure too, so a record that FindById reports as
                // deleted elsewhere disappears from the list.
                RefreshGrid();
                return;
            }

            RefreshGrid();
            MessageBox.Show("تم التعديل بنجاح.", Title, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// The shown record only feeds the dialog. The change is applied to the copy reloaded from
        /// the file, and FindById throws if that copy is gone. The account is renamed while
        /// store.ArabicName still holds the old name, because FindLinkedAccount falls back to that
        /// name. For example, for a store renamed from A to B whose code no longer matches, the
        /// account is found under A; after the assignment below, a lookup by A would fail.
        /// </summary>
        private bool EditStore(string id)
        {
            var shown = _stores.FirstOrDefault(x => x.Id == id);
            if (shown is null)
                return false;

            var dialog = new StoreEditorWindow(shown) { Owner = this };
            if (dialog.ShowDialog() != true)
                return false;

            var edited = dialog.EditedRecord;
            // A blank English name takes the Arabic one here as well, as it does on add.
            var english = string.IsNullOrWhiteSpace(edited.EnglishName) ? edited.ArabicName : edited.EnglishName;
            var stores = _storeService.LoadList<StoreRecord>(StoresFileName);
            var store = FindById(stores, x => x.Id, id);
            EnsureUniqueName(stores.Select(x => (x.Id, x.ArabicName)), edited.ArabicName, id);
            // This returns the account's current code, or keeps the stored code when no linked
            // account is found.
            store.AccountCode = RenameLinkedAccount(store.AccountCode, store.ArabicName, edited.ArabicName, english);
            store.Code = edited.Code;
            store.ArabicName = edited.ArabicName;
            store.EnglishName = english;
            store.Phone = edited.Phone;
            store.Address = edited.Address;
            _storeService.SaveList(StoresFileName, stores);
            return true;
        }

        /// <summary>
        /// RequireArabicName throws before the file is read, so a blank name leaves both the list
        /// and the chart unchanged. The remaining steps follow EditStore's order.
        /// </summary>
        private bool EditSupplier(string id)
        {
            var shown = _suppliers.FirstOrDefault(x => x.Id == id);
            if (shown is null)
                return false;

            var dialog = new SupplierEditDialog(shown) { Owner = this };
            if (dialog.ShowDialog() != true)
                return false;

            var arabic = RequireArabicName(dialog.ArabicName);
            var english = string.IsNullOrWhiteSpace(dialog.EnglishName) ? arabic : dialog.EnglishName;
            var suppliers = _storeService.LoadList<SupplierRecord>(SuppliersFileName);
            var supplier = FindById(suppliers, x => x.Id, id);
            EnsureUniqueName(suppliers.Select(x => (x.Id, x.ArabicName)), arabic, id);
            supplier.AccountCode = RenameLinkedAccount(supplier.AccountCode, supplier.ArabicName, arabic, english);
            supplier.ArabicName = arabic;
            supplier.EnglishName = english;
            supplier.SearchCode = dialog.SearchCode;
            supplier.PriceLevel = dialog.PriceLevel;
            supplier.Phone = dialog.Phone;
            supplier.Address = dialog.Address;
            supplier.CommercialRegister = dialog.CommercialRegister;
            supplier.TaxCard = dialog.TaxCard;
            _storeService.SaveList(SuppliersFileName, suppliers);
            return true;
        }

        private bool EditCashBank(string id)
        {
            var shown = _cashBanks.FirstOrDefault(x => x.Id == id);
            if (shown is null)
                return false;

            // This dialog edits only the two names, so the notes, code and audit fields keep their
            // stored values.
            var dialog = new InlineEditDialog(shown.ArabicName, shown.EnglishName) { Owner = this };
            if (dialog.ShowDialog() != true)
                return false;

            var arabic = RequireArabicName(dialog.ArabicName);
            var english = string.IsNullOrWhiteSpace(dialog.EnglishName) ? arabic : dialog.EnglishName;
            var cashBanks = _storeService.LoadList<CashBankRecord>(CashBanksFileName);
            var cashBank = FindById(cashBanks, x => x.Id, id);
            EnsureUniqueName(cashBanks.Select(x => (x.Id, x.ArabicName)), arabic, id);
            cashBank.AccountCode = RenameLinkedAccount(cashBank.AccountCode, cashBank.ArabicName, arabic, english);
            cashBank.ArabicName = arabic;
            cashBank.EnglishName = english;
            _storeService.SaveList(CashBanksFileName, cashBanks);
            return true;
        }

        /// <summary>
        /// The account must be renamed too: the expense-type sync copies the chart's names over the
        /// local ones.
        /// </summary>
        private bool EditExpenseType(string id)
        {
            var shown = _expenseTypes.FirstOrDefault(x => x.Id == id);
            if (shown is null)
                return false;

            var dialog = new InlineEditDialog(shown.ArabicName, shown.EnglishName) { Owner = this };
            if (dialog.ShowDialog() != true)
                return false;

            var arabic = RequireArabicName(dialog.ArabicName);
            var english = string.IsNullOrWhiteSpace(dialog.EnglishName) ? arabic : dialog.EnglishName;
            var expenseTypes = _storeService.LoadList<ExpenseTypeRecord>(ExpenseTypesFileName);
            var expenseType = FindById(expenseTypes, x => x.Id, id);
            EnsureUniqueName(expenseTypes.Select(x => (x.Id, x.ArabicName)), arabic, id);
            expenseType.AccountCode = RenameLinkedAccount(expenseType.AccountCode, expenseType.ArabicName, arabic, english);
            expenseType.ArabicName = arabic;
            expenseType.EnglishName = english;
            _storeService.SaveList(ExpenseTypesFileName, expenseTypes);
            return true;
        }

        /// <summary>
        /// The account is renamed too: the employee sync copies the chart's names over the local
        /// ones.
        /// </summary>
        private bool EditEmployee(string id)
        {
            var shown = _employees.FirstOrDefault(x => x.Id == id);
            if (shown is null)
                return false;

            var dialog = new EmployeeEditDialog(shown) { Owner = this };
            if (dialog.ShowDialog() != true)
                return false;

            var arabic = RequireArabicName(dialog.ArabicName);
            var english = string.IsNullOrWhiteSpace(dialog.EnglishName) ? arabic : dialog.EnglishName;
            // The salary is parsed before anything is loaded or renamed, so a bad value leaves the
            // file and the chart untouched.
            var salary = ParseSalary(dialog.SalaryText);
            var employees = _storeService.LoadList<EmployeeRecord>(EmployeesFileName);
            var employee = FindById(employees, x => x.Id, id);
            EnsureUniqueName(employees.Select(x => (x.Id, x.ArabicName)), arabic, id);
            employee.AccountCode = RenameLinkedAccount(employee.AccountCode, employee.ArabicName, arabic, english);
            employee.ArabicName = arabic;
            employee.EnglishName = english;
            employee.EmployeeType = dialog.EmployeeType;
            employee.Salary = salary;
            _storeService.SaveList(EmployeesFileName, employees);
            return true;
        }

        /// <summary>
        /// Works like EditCashBank, using the delivery-apps file and node.
        /// </summary>
        private bool EditDeliveryApp(string id)
        {
            var shown = _deliveryApps.FirstOrDefault(x => x.Id == id);
            if (shown is null)
                return false;

            var dialog = new InlineEditDialog(shown.ArabicName, shown.EnglishName) { Owner = this };
            if (dialog.ShowDialog() != true)
                return false;

            var arabic = RequireArabicName(dialog.ArabicName);
            var english = string.IsNullOrWhiteSpace(dialog.EnglishName) ? arabic : dialog.EnglishName;
            var deliveryApps = _storeService.LoadList<DeliveryAppRecord>(DeliveryAppsFileName);
            var deliveryApp = FindById(deliveryApps, x => x.Id, id);
            EnsureUniqueName(deliveryApps.Select(x => (x.Id, x.ArabicName)), arabic, id);
            deliveryApp.AccountCode = RenameLinkedAccount(deliveryApp.AccountCode, deliveryApp.ArabicName, arabic, english);
            deliveryApp.ArabicName = arabic;
            deliveryApp.EnglishName = english;
            _storeService.SaveList(DeliveryAppsFileName, deliveryApps);
            return true;
        }

        /// <summary>
        /// The name change, rate and invoice codes all go to TaxesService.UpdateTax. Only the
        /// Arabic name is checked here, and the English name is passed on exactly as the dialog
        /// returns it.
        /// </summary>
        private bool EditTax(string id)
        {
            var tax = _taxes.FirstOrDefault(x => x.Id == id);
            if (tax is null)
                return false;

            var dialog = new TaxEditDialog(tax) { Owner = this };
            if (dialog.ShowDialog() != true)
                return false;

            _taxesService.UpdateTax(tax.Id, RequireArabicName(dialog.ArabicName), dialog.EnglishName, dialog.TaxType, dialog.Rate, dialog.MainInvoiceCode, dialog.SubInvoiceCode);
            return true;
        }

        private void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            var id = RowId(sender);
            // The name is taken from the shown list only to word the question. A null Id simply
            // matches no row, which the check below catches.
            var name = _mode switch
            {
                LinkedEntityMode.Stores => _stores.FirstOrDefault(x => x.Id == id)?.ArabicName,
                LinkedEntityMode.Suppliers => _suppliers.FirstOrDefault(x => x.Id == id)?.ArabicName,
                LinkedEntityMode.CashBanks => _cashBanks.FirstOrDefault(x => x.Id == id)?.ArabicName,
                LinkedEntityMode.ExpenseTypes => _expenseTypes.FirstOrDefault(x => x.Id == id)?.ArabicName,
                LinkedEntityMode.Employees => _employees.FirstOrDefault(x => x.Id == id)?.ArabicName,
                LinkedEntityMode.DeliveryApps => _deliveryApps.FirstOrDefault(x => x.Id == id)?.ArabicName,
                _ => _taxes.FirstOrDefault(x => x.Id == id)?.ArabicName
            };
            if (id is null || name is null)
                return;

            // No is the default button, so pressing Enter on the question does not delete
            // anything.
            var answer = MessageBox.Show($"هل تريد حذف \"{name}\"؟", Title, MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
            if (answer != MessageBoxResult.Yes)
                return;

            try
            {
                switch (_mode)
                {
                    case LinkedEntityMode.Stores:
                        // The lambdas let the one generic helper read each record type's Id,
                        // Arabic name and account code, and write the account code back.
                        DeleteLinkedRecord<StoreRecord>(StoresFileName, id, x => x.Id, x => x.ArabicName, x => x.AccountCode, (x, code) => x.AccountCode = code);
                        break;
                    case LinkedEntityMode.Suppliers:
                        DeleteLinkedRecord<SupplierRecord>(SuppliersFileName, id, x => x.Id, x => x.ArabicName, x => x.AccountCode, (x, code) => x.AccountCode = code);
                        break;
                    case LinkedEntityMode.CashBanks:
                        DeleteLinkedRecord<CashBankRecord>(CashBanksFileName, id, x => x.Id, x => x.ArabicName, x => x.AccountCode, (x, code) => x.AccountCode = code);
                        break;
                    case LinkedEntityMode.ExpenseTypes:
                        DeleteLinkedRecord<ExpenseTypeRecord>(ExpenseTypesFileName, id, x => x.Id, x => x.ArabicName, x => x.AccountCode, (x, code) => x.AccountCode = code);
                        break;
                    case LinkedEntityMode.Employees:
                        DeleteLinkedRecord<EmployeeRecord>(EmployeesFileName, id, x => x.Id, x => x.ArabicName, x => x.AccountCode, (x, code) => x.AccountCode = code);
                        break;
                    case LinkedEntityMode.DeliveryApps:
                        DeleteLinkedRecord<DeliveryAppRecord>(DeliveryAppsFileName, id, x => x.Id, x => x.ArabicName, x => x.AccountCode, (x, code) => x.AccountCode = code);
                        break;
                    default:
                        // Taxes are deleted through their own service, which applies its own rules
                        // and raises its own messages.
                        _taxesService.DeleteTax(id);
                        break;
                }
            }
            catch (InvalidOperationException ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                // The grid is refreshed after a refusal too, which also brings CanDelete up to
                // date if the chart changed since the last refresh.
                RefreshGrid();
                return;
            }

            RefreshGrid();
            MessageBox.Show("تم الحذف بنجاح.", Title, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Removes the record and its linked account. Deleting an account renumbers the later
        /// sibling accounts, so the remaining records are pointed again at their own accounts'
        /// new codes.
        /// </summary>
        private void DeleteLinkedRecord<T>(string fileName, string id, Func<T, string> getId, Func<T, string> getArabicName, Func<T, string> getAccountCode, Action<T, string> setAccountCode)
            where T : class
        {
            // The linked account is found and checked before anything is removed. A refusal
            // therefore throws with both the list and the chart unchanged.
            var records = _storeService.LoadList<T>(fileName);
            var record = FindById(records, getId, id);
            var accounts = _chartService.Load();
            // If no linked account is found, the record is only removed from the file and the
            // chart is left alone.
            var account = FindLinkedAccount(accounts, getAccountCode(record), getArabicName(record));
            if (account is not null && !_chartService.CanDeleteAccount(accounts, account.Id))
            {
                throw new InvalidOperationException("لا يمكن الحذف لأن الحساب المرتبط أساسي أو عليه حركات.");
            }

            records.Remove(record);
            if (account is not null)
            {
                // Each remaining record is matched to its account Id before the deletion, while
                // the codes still match. Records that resolve to the deleted account itself are
                // left out and keep their codes. For example, when the record on the second of
                // three sibling accounts is deleted, the third record is found again by its saved
                // Id, not by its old code.
                var remainingLinks = records
                    .Select(x => (Record: x, AccountId: FindLinkedAccount(accounts, getAccountCode(x), getArabicName(x))?.Id))
                    .Where(x => x.AccountId is not null && x.AccountId != account.Id)
                    .ToList();

                // The new codes are read back from the same accounts list passed to this call.
                _chartService.DeleteAccountAndChildren(accounts, account.Id);
                foreach (var (remaining, accountId) in remainingLinks)
                {
                    var linked = accounts.FirstOrDefault(a => a.Id == accountId);
                    // An account Id no longer present in that list, such as a child removed along
                    // with the deleted account, leaves that record's stored code as it was.
                    if (linked is not null)
                    {
                        setAccountCode(remaining, linked.AccountCode);
                    }
                }
            }

            // The file is written last, after the chart has changed, together with any codes
            // updated above.
            _storeService.SaveList(fileName, records);
        }

        /// <summary>
        /// A record whose account is missing can be deleted; otherwise the chart's rule decides: a
        /// fixed default account, one with transactions or one with a protected child blocks it.
        /// </summary>
        private bool CanDeleteLinked(List<AccountingAccount> accounts, string accountCode, string arabicName)
        {
            var account = FindLinkedAccount(accounts, accountCode, arabicName);
            return account is null || _chartService.CanDeleteAccount(accounts, account.Id);
        }

        /// <summary>
        /// Loads the chart fresh, adds a sub-account under this mode's node and returns only its
        /// code, which the caller stores on the new record.
        /// </summary>
        private string CreateLinkedAccount(string arabic, string english)
        {
            var accounts = _chartService.Load();
            return _chartService.CreateLinkedSubAccount(accounts, ParentAccountId, arabic, english).AccountCode;
        }

        /// <summary>
        /// Renames the linked account, if there is one, and returns the record's account code as
        /// it stands after the chart was saved.
        /// </summary>
        private string RenameLinkedAccount(string accountCode, string oldArabicName, string arabic, string english)
        {
            // The chart is reloaded here, so a rename made earlier in the same call chain is
            // already reflected.
            var accounts = _chartService.Load();
            var account = FindLinkedAccount(accounts, accountCode, oldArabicName);
            if (account is null)
                return accountCode;

            _chartService.UpdateAccountNames(accounts, account.Id, arabic, english);
            return account.AccountCode;
        }

        /// <summary>
        /// Looks among the sub-accounts of this list's node only, so a matching code elsewhere in
        /// the chart is never renamed or deleted from here. The code is tried first, then the
        /// normalized Arabic name.
        /// </summary>
        private AccountingAccount? FindLinkedAccount(List<AccountingAccount> accounts, string accountCode, string arabicName)
        {
            var linkedAccounts = GetLinkedAccounts(accounts);
            if (!string.IsNullOrWhiteSpace(accountCode))
            {
                // The stored code is trimmed and compared without regard to case. If it is blank
                // or matches nothing, the lookup goes on to the name.
                var byCode = linkedAccounts.FirstOrDefault(x => string.Equals(x.AccountCode, accountCode.Trim(), StringComparison.OrdinalIgnoreCase));
                if (byCode is not null)
                    return byCode;
            }

            var name = LocalDataStoreService.NormalizeArabicIdentity(arabicName);
            // A name that is blank after normalizing returns null. It never matches an account
            // whose own name also normalizes to blank.
            return string.IsNullOrWhiteSpace(name)
                ? null
                : linkedAccounts.FirstOrDefault(x => LocalDataStoreService.NormalizeArabicIdentity(x.ArabicName) == name);
        }

        /// <summary>
        /// Expense types are taken at any depth under their node, as their sync does; the other
        /// lists use the node's direct sub-accounts.
        /// </summary>
        private List<AccountingAccount> GetLinkedAccounts(List<AccountingAccount> accounts)
        {
            // The set of parent Ids only grows, and the loop stops after a pass that adds nothing
            // new. For example, with the accounts listed in the order sub-account S, then group G
            // under the node: pass one adds G, pass two adds S and pass three adds nothing. Add
            // returns false for an Id already present, so a cycle of parent links cannot keep the
            // loop running.
            var parentIds = new HashSet<string> { ParentAccountId };
            if (_mode == LinkedEntityMode.ExpenseTypes)
            {
                var added = true;
                while (added)
                {
                    added = false;
                    foreach (var account in accounts.Where(a => a.ParentId is not null && parentIds.Contains(a.ParentId)))
                    {
                        added |= parentIds.Add(account.Id);
                    }
                }
            }

            // Only accounts whose AccountType is "فرعي" are returned. Intermediate accounts
            // gathered above serve only as parents unless they carry that type themselves.
            return accounts
                .Where(a => a.AccountType == "فرعي" && a.ParentId is not null && parentIds.Contains(a.ParentId))
                .ToList();
        }

        /// <summary>
        /// Names are compared in the normalized form the store merges duplicates by, so a name that
        /// a save would fold into another record is refused.
        /// </summary>
        private static void EnsureUniqueName(IEnumerable<(string Id, string ArabicName)> records, string arabicName, string? exceptId)
        {
            // When nothing matches, FirstOrDefault on a tuple returns the default tuple with a
            // null Id, which is what the check below looks for. On add, exceptId is null, so every
            // record with an Id is compared. The Id comparison ignores case, matching FindById.
            var name = LocalDataStoreService.NormalizeArabicIdentity(arabicName);
            var duplicate = records.FirstOrDefault(x =>
                !string.Equals(x.Id, exceptId, StringComparison.OrdinalIgnoreCase)
                && LocalDataStoreService.NormalizeArabicIdentity(x.ArabicName) == name);

            if (duplicate.Id is not null)
            {
                throw new InvalidOperationException($"يوجد سجل بنفس الاسم: {duplicate.ArabicName}");
            }
        }

        /// <summary>
        /// Returns the trimmed name or throws. It serves the edit paths, where the dialog's text
        /// has not been checked yet.
        /// </summary>
        private static string RequireArabicName(string arabicName)
        {
            if (string.IsNullOrWhiteSpace(arabicName))
            {
                throw new InvalidOperationException("الاسم العربي مطلوب.");
            }

            return arabicName.Trim();
        }

        /// <summary>
        /// A blank salary is 0; text that is not a number, or a negative amount, is refused.
        /// </summary>
        private static decimal ParseSalary(string salaryText)
        {
            // For example, "" gives 0, "1500.5" gives 1500.5, and "-3" or any text TryParseDecimal
            // rejects throws.
            if (string.IsNullOrWhiteSpace(salaryText))
                return 0m;

            if (!EnglishDigitsService.TryParseDecimal(salaryText, out var salary) || salary < 0m)
            {
                throw new InvalidOperationException("الراتب غير صحيح.");
            }

            return salary;
        }

        /// <summary>
        /// Ids are matched without regard to case. A missing record throws with a message that
        /// suggests another screen deleted it, and the click handlers show that message.
        /// </summary>
        private static T FindById<T>(List<T> records, Func<T, string> getId, string id)
            where T : class
        {
            return records.FirstOrDefault(x => string.Equals(getId(x), id, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException("لم يتم العثور على السجل، ربما حذف من شاشة أخرى.");
        }

        /// <summary>
        /// The AuditedRecord constraint supplies the three audit properties. The date is written as
        /// year-month-day with dashes and the time as 24-hour hours, minutes and seconds, each from
        /// its own read of DateTime.Now. AddedBy records the name of the user in the current
        /// session.
        /// </summary>
        private static T Stamp<T>(T record) where T : AuditedRecord
        {
            record.AddedDate = DateTime.Now.ToString("yyyy-MM-dd");
            record.AddedTime = DateTime.Now.ToString("HH:mm:ss");
            record.AddedBy = UserSessionService.CurrentUserName;
            return record;
        }

        /// <summary>
        /// The fallback is used when nothing is selected, when the item is not a ComboBoxItem, or
        /// when its Content is null.
        /// </summary>
        private static string SelectedComboText(ComboBox comboBox, string fallback) =>
            (comboBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? fallback;

        /// <summary>
        /// The row buttons carry the row's Id in Tag. The result is null when the sender is not a
        /// FrameworkElement or has no Tag.
        /// </summary>
        private static string? RowId(object sender) => (sender as FrameworkElement)?.Tag?.ToString();

        /// <summary>
        /// Clears every input, including those in hidden panels, and returns the combo boxes to
        /// index 0, the same selection ApplyModeLayout sets.
        /// </summary>
        private void ClearForm()
        {
            ArabicNameTextBox.Clear();
            EnglishNameTextBox.Clear();
            SearchCodeTextBox.Clear();
            PriceLevelComboBox.SelectedIndex = 0;
            CommercialRegisterTextBox.Clear();
            TaxCardTextBox.Clear();
            PhoneTextBox.Clear();
            AddressTextBox.Clear();
            NotesTextBox.Clear();
            TaxTypeComboBox.SelectedIndex = 0;
            EmployeeTypeComboBox.SelectedIndex = 0;
            SalaryTextBox.Clear();
            RateTextBox.Clear();
            MainCodeTextBox.Clear();
            SubCodeTextBox.Clear();
        }
    }
}

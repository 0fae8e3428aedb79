/*
 * Loads the saved default-data settings into a window whose controls bind to the window itself,
 * fills the combo-box lists from the chart of accounts, sync and lookup services, then fills in
 * any blank or stale values before the user edits them. On Loaded the steps run in a fixed order:
 * license-based tab visibility, settings load, lookup load, default repair, then a DataContext
 * reset so every binding reads the new objects. Default repair needs the lookup lists already
 * filled, because saved ids are checked against them. Saving writes the settings back through the
 * same service and applies the chosen font family and size to the running application.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using Peltalix.Desktop.Models;
using Peltalix.Desktop.Services;

namespace Peltalix.Desktop
{
    public partial class DefaultDataSettingsWindow : Window
    {
        /// <summary>
        /// Loads the settings object on Loaded and saves it on Save; each window creates its own
        /// instances of these services.
        /// </summary>
        private readonly DefaultDataSettingsService _service = new();
        private readonly ChartOfAccountsService _chartService = new();
        private readonly ProductInventoryLookupService _lookupService = new();
        private readonly LinkedAccountingSyncService _syncService = new();

        /// <summary>
        /// Replaced wholesale in the Loaded handler, and the auto-property raises no change
        /// notification, so bindings only see the new object after the DataContext is reset.
        /// </summary>
        public DefaultDataSettings Settings { get; private set; } = new();

        /// <summary>
        /// Computed once per window from the installed font families, with duplicate source names
        /// removed and the rest sorted by name.
        /// </summary>
        public List<string> FontOptions { get; } = System.Windows.Media.Fonts.SystemFontFamilies.Select(font => font.Source)
            .Distinct()
            .OrderBy(name => name)
            .ToList();

        /// <summary>
        /// Fixed size choices; ApplyTypography falls back to 14 when the saved size is zero or
        /// negative.
        /// </summary>
        public List<double> FontSizeOptions { get; } = new()
        {
            10,
            11,
            12,
            13,
            14,
            15,
            16,
            18,
            20,
            22,
            24,
            26,
            28,
            30,
            32
        };

        /// <summary>
        /// The literal fallbacks in EnsureRecommendedDefaults are entries of these lists, so an
        /// entry renamed here must also change there or the combo box will show no selection.
        /// </summary>
        public List<string> YesNoOptions { get; } = new() { "نعم", "لا" };
        public List<string> AccountingAccountTypeOptions { get; } = new() { "رئيسي", "فرعي" };
        public List<string> ItemTypeOptions { get; } = new() { "تام", "خدمة", "خام", "تجميعي", "سيريال", "صلاحية", "إضافات", "تشغيلي" };
        public List<string> CodingTypeOptions { get; } = new() { "EGS", "GS1" };
        public List<string> PurchasePaymentOptions { get; } = new() { "كاش", "آجل" };
        public List<string> SalesPaymentOptions { get; } = new() { "كاش", "آجل", "شبكة" };
        public List<string> RestaurantOrderTypes { get; } = new() { "تيك أوي", "صالة", "توصيل", "تطبيقات توصيل" };
        public List<string> DeliveryPriceModes { get; } = new() { "مفتوح", "مقفل" };
        public List<string> ItemLayoutOptions { get; } = new() { "شكل 1", "شكل 2", "شكل 3", "شكل 4", "شكل 5" };
        /// <summary>
        /// Builds ten numbered labels, 1 through 10, with the same label pattern as the five-entry
        /// ItemLayoutOptions.
        /// </summary>
        public List<string> TemplateShapeOptions { get; } = Enumerable.Range(1, 10).Select(index => $"شكل {index}").ToList();
        public List<string> ElectronicInvoiceCountryOptions { get; } = new() { "مصر", "السعودية" };

        /// <summary>
        /// Empty until LoadLookups replaces them, and replacing them raises no notification either,
        /// which is another reason the DataContext is reset after loading.
        /// </summary>
        public List<OptionItem> CashOptions { get; private set; } = new();
        public List<OptionItem> StoreOptions { get; private set; } = new();
        public List<OptionItem> SupplierOptions { get; private set; } = new();
        public List<OptionItem> CustomerOptions { get; private set; } = new();
        public List<OptionItem> TaxOptions { get; private set; } = new();
        public List<OptionItem> EmployeeOptions { get; private set; } = new();
        public List<OptionItem> GroupOptions { get; private set; } = new();
        public List<OptionItem> BrandOptions { get; private set; } = new();
        public List<OptionItem> UnitOptions { get; private set; } = new();
        public List<OptionItem> SubAccountOptions { get; private set; } = new();
        /// <summary>
        /// Plain printer names rather than OptionItem, so printer selections bind to the name
        /// string itself.
        /// </summary>
        public List<string> PrinterOptions { get; private set; } = new();

        public DefaultDataSettingsWindow()
        {
            InitializeComponent();
            // At this point Settings is a fresh empty object and every lookup list is empty; real
            // data arrives in the Loaded handler.
            DataContext = this;
            Loaded += DefaultDataSettingsWindow_Loaded;
        }

        private void DefaultDataSettingsWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Runs before any data loads, so the electronic-invoice tab is hidden or shown before
            // the user sees the window.
            ApplyLicenseVisibility();
            Title = "البيانات الافتراضية";
            WindowTitleText.Text = "البيانات الافتراضية";
            Settings = _service.Load();
            // Must come before EnsureRecommendedDefaults: with empty lists every saved id would
            // fail the existence check and be replaced with an empty string.
            LoadLookups();
            EnsureRecommendedDefaults();
            // Setting null and then this again makes every binding re-read its source, which
            // assigning the same object alone would not do.
            DataContext = null;
            DataContext = this;
        }

        /// <summary>
        /// With no module list, or an empty one, the tab keeps its XAML visibility; otherwise it is
        /// visible only if either electronic-invoice module name is present, compared
        /// case-insensitively. Any exception leaves visibility unchanged.
        /// </summary>
        private void ApplyLicenseVisibility()
        {
            try
            {
                var settings = new AppSettingsService().Load();
                var activatedModules = settings.ActivatedModules ?? new List<string>();
                if (activatedModules.Count == 0)
                {
                    return;
                }

                var hasElectronicInvoice = activatedModules.Contains("egypt_einvoice", StringComparer.OrdinalIgnoreCase)
                                           || activatedModules.Contains("ksa_einvoice", StringComparer.OrdinalIgnoreCase);
                if (ElectronicInvoiceTab is not null)
                {
                    ElectronicInvoiceTab.Visibility = hasElectronicInvoice ? Visibility.Visible : Visibility.Collapsed;
                }
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Each OptionItem gets a code and, where available, an account code as Extra. Supplier and
        /// customer codes come from SearchCode, and tax uses TaxType in the code slot.
        /// </summary>
        private void LoadLookups()
        {
            var chart = _chartService.Load();
            var cashBanks = _syncService.SyncCashBanks();
            var stores = _syncService.SyncStores();
            var suppliers = _syncService.SyncSuppliers();
            var customers = _syncService.SyncCustomers();
            var taxes = _syncService.SyncTaxes();
            var employees = _syncService.SyncEmployees();
            var groups = _lookupService.LoadGroups();
            var brands = _lookupService.LoadBrands();
            var units = _lookupService.LoadUnits();

            // Cash and store lists are sorted by code, most others by display name; that order
            // decides which item counts as first when ChooseId or ChooseFirstId falls back.
            CashOptions = cashBanks.Select(item => new OptionItem(item.Id, item.ArabicName, item.Code, item.AccountCode)).OrderBy(item => item.Code).ToList();
            StoreOptions = stores.Select(item => new OptionItem(item.Id, item.ArabicName, item.Code, item.AccountCode)).OrderBy(item => item.Code).ToList();
            SupplierOptions = suppliers.Select(item => new OptionItem(item.Id, item.ArabicName, item.SearchCode, item.AccountCode)).OrderBy(item => item.DisplayName).ToList();
            CustomerOptions = customers.Select(item => new OptionItem(item.Id, item.ArabicName, item.SearchCode, item.AccountCode)).OrderBy(item => item.DisplayName).ToList();
            TaxOptions = taxes.Select(item => new OptionItem(item.Id, item.ArabicName, item.TaxType, item.AccountCode)).OrderBy(item => item.DisplayName).ToList();
            EmployeeOptions = employees.Select(item => new OptionItem(item.Id, item.ArabicName, item.Code, item.AccountCode)).OrderBy(item => item.DisplayName).ToList();
            GroupOptions = groups.Select(item => new OptionItem(item.Id, item.ArabicName, item.Code)).OrderBy(item => item.DisplayName).ToList();
            BrandOptions = brands.Select(item => new OptionItem(item.Id, item.ArabicName, item.Code)).OrderBy(item => item.DisplayName).ToList();
            UnitOptions = units.Select(item => new OptionItem(item.Id, item.ArabicName, item.Code)).OrderBy(item => item.DisplayName).ToList();
            // Only accounts whose type equals the sub-account label become choices; main accounts
            // are excluded.
            SubAccountOptions = chart.Where(account => account.AccountType == "فرعي").Select(account => new OptionItem(account.Id, account.ArabicName, account.AccountCode)).OrderBy(item => item.Code).ToList();
            PrinterOptions = _lookupService.LoadPrinterNames();
        }

        /// <summary>
        /// Works in two passes: first it replaces blank text and non-positive numbers with fixed
        /// values, then it re-validates every stored id against the freshly loaded option lists.
        /// </summary>
        private void EnsureRecommendedDefaults()
        {
            // Templates are created only when missing entirely; an existing template collection is
            // kept as saved.
            Settings.Printing.Templates ??= DefaultDataSettingsService.CreatePrintTemplateDefaults();
            Settings.Accounting.GuideAccountType = string.IsNullOrWhiteSpace(Settings.Accounting.GuideAccountType) ? "رئيسي" : Settings.Accounting.GuideAccountType;
            Settings.Inventory.ItemType = string.IsNullOrWhiteSpace(Settings.Inventory.ItemType) ? "تام" : Settings.Inventory.ItemType;
            Settings.Inventory.FavoriteItem = string.IsNullOrWhiteSpace(Settings.Inventory.FavoriteItem) ? "لا" : Settings.Inventory.FavoriteItem;
            Settings.Inventory.CodingType = string.IsNullOrWhiteSpace(Settings.Inventory.CodingType) ? "EGS" : Settings.Inventory.CodingType;
            Settings.Inventory.ShowInSales = string.IsNullOrWhiteSpace(Settings.Inventory.ShowInSales) ? "نعم" : Settings.Inventory.ShowInSales;
            // A cost of 0 becomes 1 and a button width of -5 becomes 100; any positive value is
            // kept.
            Settings.Inventory.SmallestUnitCost = Settings.Inventory.SmallestUnitCost <= 0 ? 1m : Settings.Inventory.SmallestUnitCost;
            Settings.Inventory.SalesButtonWidth = Settings.Inventory.SalesButtonWidth <= 0 ? 100 : Settings.Inventory.SalesButtonWidth;
            Settings.Inventory.SalesButtonHeight = Settings.Inventory.SalesButtonHeight <= 0 ? 100 : Settings.Inventory.SalesButtonHeight;
            Settings.Purchases.PaymentStatus = string.IsNullOrWhiteSpace(Settings.Purchases.PaymentStatus) ? "كاش" : Settings.Purchases.PaymentStatus;
            Settings.Sales.PaymentStatus = string.IsNullOrWhiteSpace(Settings.Sales.PaymentStatus) ? "كاش" : Settings.Sales.PaymentStatus;
            Settings.Pos.PaymentStatus = string.IsNullOrWhiteSpace(Settings.Pos.PaymentStatus) ? "كاش" : Settings.Pos.PaymentStatus;
            Settings.Restaurant.PaymentStatus = string.IsNullOrWhiteSpace(Settings.Restaurant.PaymentStatus) ? "كاش" : Settings.Restaurant.PaymentStatus;
            Settings.Restaurant.OrderType = string.IsNullOrWhiteSpace(Settings.Restaurant.OrderType) ? "تيك أوي" : Settings.Restaurant.OrderType;
            Settings.Restaurant.DeliveryPriceMode = string.IsNullOrWhiteSpace(Settings.Restaurant.DeliveryPriceMode) ? "مفتوح" : Settings.Restaurant.DeliveryPriceMode;
            Settings.Restaurant.ItemLayout = string.IsNullOrWhiteSpace(Settings.Restaurant.ItemLayout) ? "شكل 1" : Settings.Restaurant.ItemLayout;

            // Id fields go through ChooseId, which prefers an option whose name contains the given
            // text when the saved id is blank or no longer exists.
            Settings.Accounting.ReceiptCashId = ChooseId(Settings.Accounting.ReceiptCashId, CashOptions, "الخزينة الرئيسية");
            Settings.Accounting.PaymentCashId = ChooseId(Settings.Accounting.PaymentCashId, CashOptions, "الخزينة الرئيسية");
            Settings.Accounting.CashTransferFromCashId = ChooseId(Settings.Accounting.CashTransferFromCashId, CashOptions, "الخزينة الرئيسية");
            // Groups, brands, units and drivers have no preferred name, so an invalid id falls
            // straight to the first option.
            Settings.Inventory.GroupId = ChooseFirstId(Settings.Inventory.GroupId, GroupOptions);
            Settings.Inventory.BrandId = ChooseFirstId(Settings.Inventory.BrandId, BrandOptions);
            Settings.Inventory.UnitId = ChooseFirstId(Settings.Inventory.UnitId, UnitOptions);
            Settings.Inventory.DamagedAccountId = ChooseId(Settings.Inventory.DamagedAccountId, SubAccountOptions, "تالف");
            Settings.Inventory.DamagedStoreId = ChooseId(Settings.Inventory.DamagedStoreId, StoreOptions, "المخزن الرئيسي");
            Settings.Inventory.OpeningBalanceStoreId = ChooseId(Settings.Inventory.OpeningBalanceStoreId, StoreOptions, "المخزن الرئيسي");
            Settings.Purchases.SupplierId = ChooseId(Settings.Purchases.SupplierId, SupplierOptions, "مورد نقدي");
            Settings.Purchases.StoreId = ChooseId(Settings.Purchases.StoreId, StoreOptions, "المخزن الرئيسي");
            Settings.Purchases.CashAccountId = ChooseId(Settings.Purchases.CashAccountId, CashOptions, "الخزينة الرئيسية");
            Settings.Purchases.BankAccountId = ChooseId(Settings.Purchases.BankAccountId, CashOptions, "الخزينة الرئيسية");
            Settings.Purchases.TaxId = ChooseId(Settings.Purchases.TaxId, TaxOptions, "بدون ضريبة");
            Settings.Sales.CustomerId = ChooseId(Settings.Sales.CustomerId, CustomerOptions, "عميل نقدي");
            Settings.Sales.StoreId = ChooseId(Settings.Sales.StoreId, StoreOptions, "المخزن الرئيسي");
            Settings.Sales.CashAccountId = ChooseId(Settings.Sales.CashAccountId, CashOptions, "الخزينة الرئيسية");
            Settings.Sales.BankAccountId = ChooseId(Settings.Sales.BankAccountId, CashOptions, "الخزينة الرئيسية");
            Settings.Sales.TaxId = ChooseId(Settings.Sales.TaxId, TaxOptions, "بدون ضريبة");
            Settings.Pos.CustomerId = ChooseId(Settings.Pos.CustomerId, CustomerOptions, "عميل نقدي");
            Settings.Pos.StoreId = ChooseId(Settings.Pos.StoreId, StoreOptions, "المخزن الرئيسي");
            Settings.Pos.CashAccountId = ChooseId(Settings.Pos.CashAccountId, CashOptions, "الخزينة الرئيسية");
            Settings.Pos.BankAccountId = ChooseId(Settings.Pos.BankAccountId, CashOptions, "الخزينة الرئيسية");
            Settings.Pos.TaxId = ChooseId(Settings.Pos.TaxId, TaxOptions, "بدون ضريبة");
            Settings.Restaurant.CustomerId = ChooseId(Settings.Restaurant.CustomerId, CustomerOptions, "عميل نقدي");
            Settings.Restaurant.StoreId = ChooseId(Settings.Restaurant.StoreId, StoreOptions, "المخزن الرئيسي");
            Settings.Restaurant.CashAccountId = ChooseId(Settings.Restaurant.CashAccountId, CashOptions, "الخزينة الرئيسية");
            Settings.Restaurant.BankAccountId = ChooseId(Settings.Restaurant.BankAccountId, CashOptions, "الخزينة الرئيسية");
            Settings.Restaurant.TaxId = ChooseId(Settings.Restaurant.TaxId, TaxOptions, "بدون ضريبة");
            Settings.Restaurant.DriverEmployeeId = ChooseFirstId(Settings.Restaurant.DriverEmployeeId, EmployeeOptions);
        }

        /// <summary>
        /// Keeps currentId only if it is non-blank and matches an option Id exactly; otherwise
        /// returns the first option's Id, or an empty string for an empty list. For example, saved
        /// "9" with options ["3","5"] returns "3".
        /// </summary>
        private static string ChooseFirstId(string currentId, List<OptionItem> items)
            => !string.IsNullOrWhiteSpace(currentId) && items.Any(item => item.Id == currentId) ? currentId : items.FirstOrDefault()?.Id ?? string.Empty;

        /// <summary>
        /// Fallback chain: keep a valid current id, else the first option whose DisplayName
        /// contains preferredText ignoring case, else the first option, else an empty string. Saved
        /// "7" with options "A Store" and "Main Store" and preferred text "main" returns the second
        /// option's Id.
        /// </summary>
        private static string ChooseId(string currentId, List<OptionItem> items, string preferredText)
        {
            // Id comparison is exact and case-sensitive, unlike the name match below.
            if (!string.IsNullOrWhiteSpace(currentId) && items.Any(item => item.Id == currentId))
            {
                return currentId;
            }

            return items.FirstOrDefault(item => item.DisplayName.Contains(preferredText, StringComparison.OrdinalIgnoreCase))?.Id
                ?? items.FirstOrDefault()?.Id
                ?? string.Empty;
        }

        /// <summary>
        /// Copies the chosen image through AppPathsService under the name "company-logo" and stores
        /// the returned path, not the original file location.
        /// </summary>
        private void BrowseLogoButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Filter = "Image Files|*.png;*.jpg;*.jpeg;*.bmp;*.ico;*.webp|All Files|*.*"
            };

            // ShowDialog returns a nullable bool, so both cancel and null end the handler without
            // touching the settings.
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            Settings.Company.LogoPath = AppPathsService.CopyImageToImagesFolder(dialog.FileName, "company-logo");
            // LogoPath is set on the model directly, so only the text box's binding is refreshed;
            // clearing the DataContext would write the emptied combo selections back into Settings.
            CompanyLogoPathTextBox.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
        }

        /// <summary>
        /// Saving comes first, so if Save throws, neither typography nor the confirmation message
        /// runs.
        /// </summary>
        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            _service.Save(Settings);
            // Applies the saved font right away to open windows and to controls created later,
            // without a restart.
            ApplyTypography();
            MessageBox.Show("تم حفظ البيانات الافتراضية بنجاح.", "البيانات الافتراضية", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void ApplyTypography()
        {
            // A blank family falls back to Segoe UI and a non-positive size to 14, so a partly
            // filled settings object still produces a usable font.
            var fontFamily = new FontFamily(string.IsNullOrWhiteSpace(Settings.Company.FontFamily) ? "Segoe UI" : Settings.Company.FontFamily);
            var fontSize = Settings.Company.FontSize <= 0 ? 14d : Settings.Company.FontSize;

            // Writing to this type key replaces any earlier application-level style stored under
            // it, so repeated saves overwrite rather than stack styles.
            Application.Current.Resources[typeof(Control)] = new Style(typeof(Control))
            {
                Setters =
                {
                    new Setter(Control.FontFamilyProperty, fontFamily),
                    new Setter(Control.FontSizeProperty, fontSize)
                }
            };

            // TextBlock does not derive from Control, so it needs its own style entry to pick up
            // the same font.
            Application.Current.Resources[typeof(System.Windows.Controls.TextBlock)] = new Style(typeof(System.Windows.Controls.TextBlock))
            {
                Setters =
                {
                    new Setter(System.Windows.Controls.TextBlock.FontFamilyProperty, fontFamily),
                    new Setter(System.Windows.Controls.TextBlock.FontSizeProperty, fontSize)
                }
            };

            // Setting the values on each open window lets child elements that do not set their own
            // font inherit the new values at once.
            foreach (Window window in Application.Current.Windows)
            {
                window.FontFamily = fontFamily;
                window.FontSize = fontSize;
            }
        }

        /// <summary>
        /// Immutable display wrapper; Id is the value stored in settings, and Extra holds the
        /// account code when the source provides one.
        /// </summary>
        public sealed class OptionItem
        {
            public OptionItem(string id, string displayName, string code = "", string extra = "")
            {
                Id = id;
                DisplayName = displayName;
                Code = code;
                Extra = extra;
            }

            public string Id { get; }
            public string DisplayName { get; }
            public string Code { get; }
            public string Extra { get; }
            /// <summary>
            /// Code "101" with name "Main" gives "101 - Main"; a blank code gives just the name.
            /// </summary>
            public string FullDisplay => string.IsNullOrWhiteSpace(Code) ? DisplayName : $"{Code} - {DisplayName}";
        }
    }
}

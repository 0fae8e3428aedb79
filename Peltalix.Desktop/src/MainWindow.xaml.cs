/*
 * Builds the main window's module menus when the window is constructed and opens each screen from
 * them. Each AddEntry call appends a MenuItem to one of the module menus. Clicking it first checks
 * the current user's permission, using the menu's header and a screen name, and only then runs the
 * open action. Screens open as windows owned by this one: most are non-modal through ShowOwned,
 * and a few are modal through ShowOwnedDialog. After the window has loaded, a one-time update
 * check runs asynchronously. Signing out hands the application over to a new login window and
 * closes this one.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Peltalix.Desktop.Models;
using Peltalix.Desktop.Pages.Manufacturing;
using Peltalix.Desktop.Services;

namespace Peltalix.Desktop;

/// <summary>
/// The window that opens after sign-in: one menu for each module of
/// UserPermissionService.CreateAllPermissions' tree, each entry opening its screen when the
/// signed-in user may view it.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// The six transaction files read by the two daily-closing reports; the same array instance is
    /// passed to both report windows.
    /// </summary>
    private static readonly string[] DailyClosingFiles =
        ["sales-invoices.json", "sales-returns.json", "purchase-invoices.json", "purchase-returns.json", "daily-journals.json", "cash-transfers.json"];

    /// <summary>
    /// One permission service serves every menu click for the lifetime of this window, and each
    /// click handler calls it at click time rather than when the menu is built.
    /// </summary>
    private readonly UserPermissionService _permissionService = new();

    public MainWindow()
    {
        InitializeComponent();
        // The user name and permission group are read from the session once, at construction;
        // nothing shown here refreshes this text afterwards.
        CurrentUserText.Text = $"المستخدم: {UserSessionService.CurrentUserName}    |    {UserSessionService.CurrentPermissionGroup}";
        // The menus are filled during construction, so every entry exists before the window can
        // receive a click.
        BuildMenu();
        // The check waits for Loaded because a dialog's Owner can only be set to a window that has
        // already been shown. OfferUpdateAsync catches its own exceptions, so this async handler
        // does not surface a failed check.
        Loaded += async (_, _) => await OfferUpdateAsync();
    }

    /// <summary>
    /// Asks the update server once, when the main window opens, and offers a newer version. An
    /// unreachable server leaves the program as it is.
    /// </summary>
    private async Task OfferUpdateAsync()
    {
        try
        {
            var updateService = new UpdateService();
            // A null result means there is no newer version, so only a non-null result opens the
            // modal offer.
            var update = await updateService.CheckForUpdateAsync();
            if (update != null)
                ShowOwnedDialog(new UpdateAvailableWindow(update, updateService));
        }
        catch (Exception)
        {
            // No update is offered while the server cannot be reached.
        }
    }

    private void BuildMenu()
    {
        // Entries appear in each menu in the order of these calls. Calls for one menu are spread
        // over several blocks below, so each later block appends after that menu's earlier items.
        AddEntry(AccountsMenu, "الدليل المحاسبي", () => ShowOwned(new AccountingGuideWindow()));
        AddEntry(AccountsMenu, "القيود اليومية", () => ShowOwned(new DailyJournalWindow(JournalEntryMode.DailyJournal)));
        // permissionScreen checks the table against the journal entry screen, so a user allowed to
        // view that screen may also open its table.
        AddEntry(AccountsMenu, "جدول القيود اليومية", () => ShowOwned(new DailyJournalTableWindow()), permissionScreen: "القيود اليومية");
        AddEntry(AccountsMenu, "سند قبض", () => ShowOwned(new DailyJournalWindow(JournalEntryMode.ReceiptVoucher)));
        AddEntry(AccountsMenu, "سند صرف", () => ShowOwned(new DailyJournalWindow(JournalEntryMode.PaymentVoucher)));
        AddEntry(AccountsMenu, "اليومية العامة", () => ShowOwned(new GeneralJournalWindow()));
        AddEntry(AccountsMenu, "تحويل نقدية", () => ShowOwned(new CashTransferWindow()));
        AddEntry(AccountsMenu, "تحويلات النقدية", () => ShowOwned(new CashTransferTableWindow()));
        AddEntry(AccountsMenu, "النقدية", () => ShowOwned(new LinkedEntityWindow(LinkedEntityMode.CashBanks)));
        AddEntry(AccountsMenu, "أنواع المصاريف", () => ShowOwned(new LinkedEntityWindow(LinkedEntityMode.ExpenseTypes)));
        AddEntry(AccountsMenu, "الضرائب", () => ShowOwned(new TaxesWindow()));
        // The linked-taxes list is judged by the taxes screen's permission rather than by its own
        // label.
        AddEntry(AccountsMenu, "الضرائب المرتبطة بالحسابات", () => ShowOwned(new LinkedEntityWindow(LinkedEntityMode.Taxes)), permissionScreen: "الضرائب");
        // With inPermissionTree false this entry skips the view check, and OpenTaxDelete applies a
        // delete-permission check of its own.
        AddEntry(AccountsMenu, "حذف ضريبة", OpenTaxDelete, inPermissionTree: false);
        AddEntry(AccountsMenu, "مراكز التكلفة", () => ShowOwned(new CostCentersWindow()));
        // The three commercial-paper entries share one window, told apart by the paper kind passed
        // in, and open for every user.
        AddEntry(AccountsMenu, "الشيكات الصادرة", () => ShowOwned(new CommercialPaperWindow("شيك صادر")), inPermissionTree: false);
        AddEntry(AccountsMenu, "الشيكات الواردة", () => ShowOwned(new CommercialPaperWindow("شيك وارد")), inPermissionTree: false);
        AddEntry(AccountsMenu, "وصلات الأمانة", () => ShowOwned(new CommercialPaperWindow("وصل أمانة")), inPermissionTree: false);
        AddEntry(SupplyMenu, "الموردين", () => ShowOwned(new LinkedEntityWindow(LinkedEntityMode.Suppliers)));
        AddEntry(SupplyMenu, "المخازن", () => ShowOwned(new LinkedEntityWindow(LinkedEntityMode.Stores)));
        // The same screen can sit in two menus. Each copy is checked against the header of the
        // menu that holds it, so access can differ between the two copies.
        AddEntry(StoresMenu, "المخازن", () => ShowOwned(new LinkedEntityWindow(LinkedEntityMode.Stores)));

        AddEntry(SupplyMenu, "فاتورة المشتريات", () => ShowOwned(new PurchaseInvoiceWindow()));
        AddEntry(SupplyMenu, "جدول فواتير المشتريات", () => ShowOwned(new PurchaseInvoicesTableWindow()));
        AddEntry(SupplyMenu, "مرتجع المشتريات", () => ShowOwned(new PurchaseReturnsTableWindow()));
        AddEntry(SupplyMenu, "إضافة الأصناف", () => ShowOwned(new ItemsWindow()));
        AddEntry(SupplyMenu, "جدول الأصناف", () => ShowOwned(new ItemsTableWindow()));
        AddEntry(SupplyMenu, "دليل الأصناف", () => ShowOwned(new ItemGuideWindow()));
        AddEntry(SupplyMenu, "استعلام العميل عن صنف", () => ShowOwned(new CustomerBarcodeLookupWindow()));
        // Entries marked inPermissionTree false, like this one, open for every signed-in user.
        AddEntry(SupplyMenu, "استعلام عن صنف", () => ShowOwned(new ItemInquiryWindow()), inPermissionTree: false);
        AddEntry(SupplyMenu, "وحدات القياس", () => ShowOwned(new MeasurementUnitsWindow()));
        AddEntry(SupplyMenu, "المجموعات", () => ShowOwned(new ProductGroupsWindow()));
        AddEntry(SupplyMenu, "الماركات", () => ShowOwned(new BrandsWindow()));
        AddEntry(SupplyMenu, "المتغيرات", () => ShowOwned(new ItemVariantsWindow()));
        AddEntry(SupplyMenu, "إعدادات طباعة الباركود", () => ShowOwned(new BarcodePrintSettingsWindow()));
        AddEntry(SupplyMenu, "طباعة الباركود", () => ShowOwned(new BarcodePrintingWindow()));
        AddEntry(SupplyMenu, "ميزان الباركود", () => ShowOwned(new BarcodeScaleSettingsWindow()));
        AddEntry(StoresMenu, "إضافة الأصناف", () => ShowOwned(new ItemsWindow()));
        AddEntry(StoresMenu, "جدول الأصناف", () => ShowOwned(new ItemsTableWindow()));
        AddEntry(StoresMenu, "دليل الأصناف", () => ShowOwned(new ItemGuideWindow()));
        AddEntry(StoresMenu, "المجموعات", () => ShowOwned(new ProductGroupsWindow()));
        AddEntry(StoresMenu, "الماركات", () => ShowOwned(new BrandsWindow()));
        AddEntry(StoresMenu, "وحدات القياس", () => ShowOwned(new MeasurementUnitsWindow()));
        AddEntry(StoresMenu, "طباعة الباركود", () => ShowOwned(new BarcodePrintingWindow()));

        // The permit entry and its table entry open the same window with the same argument. They
        // differ only in label, and therefore in the screen name each one is checked against.
        AddEntry(SupplyMenu, "إذن استلام بضاعة", () => ShowOwned(new ItemPermitTableWindow("استلام")));
        AddEntry(SupplyMenu, "جدول إذن استلام بضاعة", () => ShowOwned(new ItemPermitTableWindow("استلام")));
        AddEntry(SupplyMenu, "تحويلات المخازن", () => ShowOwned(new WarehouseTransferWindow()));
        AddEntry(SupplyMenu, "جدول تحويلات المخازن", () => ShowOwned(new WarehouseTransferTableWindow()));
        AddEntry(SupplyMenu, "تالف", () => ShowOwned(new DamagedItemsWindow()));
        AddEntry(SupplyMenu, "جدول التوالف", () => ShowOwned(new DamagedItemsTableWindow()));
        AddEntry(SupplyMenu, "أصناف بداية الفترة", () => ShowOwned(new BeginningInventoryWindow()));
        AddEntry(SupplyMenu, "جدول بداية الفترة", () => ShowOwned(new BeginningInventoryTableWindow()));
        AddEntry(SalesMenu, "العملاء", () => ShowOwned(new CustomersWindow()));
        AddEntry(SalesMenu, "فاتورة المبيعات", () => ShowOwned(new SalesInvoiceWindow()));
        AddEntry(SalesMenu, "جدول فواتير المبيعات", () => ShowOwned(new SalesInvoicesTableWindow("فاتورة مبيعات")));
        AddEntry(SalesMenu, "مرتجع المبيعات", () => ShowOwned(new SalesReturnsTableWindow()));
        AddEntry(SalesMenu, "عرض السعر", () => ShowOwned(new SalesQuoteWindow()));
        AddEntry(SalesMenu, "جدول عروض الأسعار", () => ShowOwned(new SalesQuotesTableWindow()));
        AddEntry(SalesMenu, "نقطة البيع", () => ShowOwned(new PointOfSaleWindow()));
        AddEntry(SalesMenu, "مبيعات المطاعم", () => ShowOwned(new PointOfSaleWindow("مبيعات مطعم", "مبيعات المطاعم")));
        AddEntry(SalesMenu, "جدول المبيعات", () => ShowOwned(new SalesInvoicesTableWindow("نقطة بيع")));
        AddEntry(SalesMenu, "جدول مبيعات المطاعم", () => ShowOwned(new SalesInvoicesTableWindow("مبيعات مطعم")));
        AddEntry(SalesMenu, "مبيعات التوصيل", () => ShowOwned(new DeliverySalesWindow()));
        AddEntry(SalesMenu, "تطبيقات التوصيل", () => ShowOwned(new LinkedEntityWindow(LinkedEntityMode.DeliveryApps)), inPermissionTree: false);
        AddEntry(SalesMenu, "الطاولات", () => ShowOwned(new RestaurantTablesWindow()));
        AddEntry(SalesMenu, "الملاحظات", () => ShowOwned(new SalesNotesWindow()));
        AddEntry(SalesMenu, "مبيعات الصالة", () => ShowOwned(new RestaurantHallSalesReportWindow()), inPermissionTree: false);
        AddEntry(SalesMenu, "إذن صرف بضاعة", () => ShowOwned(new ItemPermitTableWindow("صرف")));
        AddEntry(SalesMenu, "جدول إذن صرف بضاعة", () => ShowOwned(new ItemPermitTableWindow("صرف")));
        AddEntry(StoresMenu, "تحويلات المخازن", () => ShowOwned(new WarehouseTransferWindow()));
        AddEntry(StoresMenu, "تالف", () => ShowOwned(new DamagedItemsWindow()));
        AddEntry(StoresMenu, "بداية الفترة", () => ShowOwned(new BeginningInventoryWindow()));
        AddEntry(StoresMenu, "تقرير تحويلات المخازن", () => ShowOwned(new WarehouseTransferReportWindow()), inPermissionTree: false);
        AddEntry(StoresMenu, "تقرير بداية فترة", () => ShowOwned(new BeginningInventoryReportWindow()), inPermissionTree: false);

        AddEntry(AccountsMenu, "ميزان المراجعة", () => ShowOwned(new TrialBalanceWindow()));
        AddEntry(AccountsMenu, "دفتر الأستاذ", () => ShowOwned(new LedgerWindow()));
        AddEntry(AccountsMenu, "قائمة الدخل", () => ShowOwned(new IncomeStatementWindow()));
        AddEntry(AccountsMenu, "قائمة المركز المالي", () => ShowOwned(new BalanceSheetWindow()));
        AddEntry(AccountsMenu, "أرصدة الحسابات", () => ShowOwned(new AccountBalancesWindow()), inPermissionTree: false);
        AddEntry(AccountsMenu, "قائمة المصاريف", () => ShowOwned(new CashExpensesReportWindow()));
        AddEntry(AccountsMenu, "مصاريف النقدية", () => ShowOwned(new CashExpensesReportWindow()));
        AddEntry(AccountsMenu, "قائمة المقبوضات", () => ShowOwned(new CashReceiptsReportWindow()));
        AddEntry(AccountsMenu, "كشف حساب عميل مفصل", () => ShowOwned(new CustomerDetailedStatementWindow()));
        AddEntry(AccountsMenu, "كشف حساب مورد مفصل", () => ShowOwned(new SupplierDetailedStatementWindow()));
        AddEntry(AccountsMenu, "كشف حساب نقدية", () => ShowOwned(new CashStatementWindow()));
        AddEntry(AccountsMenu, "أرصدة الخزائن والبنوك", () => ShowOwned(new CashBalancesReportWindow()));
        AddEntry(AccountsMenu, "كشف حساب موظف", () => ShowOwned(new EmployeeStatementWindow()));

        // GenericReportWindow is reused for these reports: the first argument is the title, and
        // the rest are the data files it is given.
        AddEntry(SupplyMenu, "مشتريات الموردين", () => ShowOwned(new GenericReportWindow("مشتريات الموردين", "purchase-invoices.json", "suppliers.json")));
        AddEntry(SupplyMenu, "صافي المشتريات", () => ShowOwned(new GenericReportWindow("صافي المشتريات", "purchase-invoices.json", "purchase-returns.json")));
        AddEntry(SalesMenu, "مبيعات العملاء", () => ShowOwned(new GenericReportWindow("مبيعات العملاء", "sales-invoices.json", "customers.json")));
        AddEntry(SalesMenu, "مبيعات المناديب", () => ShowOwned(new GenericReportWindow("مبيعات المناديب", "sales-invoices.json", "employees.json")));
        AddEntry(SalesMenu, "صافي المبيعات", () => ShowOwned(new GenericReportWindow("صافي المبيعات", "sales-invoices.json", "sales-returns.json")));
        // The four stock reports share one window and differ only in their title and in the mode
        // string passed second.
        AddEntry(ReportsMenu, "رصيد الأصناف", () => ShowOwned(new StockBalancesWindow("رصيد الأصناف", "stock")));
        AddEntry(ReportsMenu, "رصيد المخازن", () => ShowOwned(new StockBalancesWindow("رصيد المخازن", "warehouse-stock")));
        AddEntry(ReportsMenu, "تكلفة الأصناف", () => ShowOwned(new StockBalancesWindow("تكلفة الأصناف", "item-cost")));
        AddEntry(ReportsMenu, "تكلفة المخازن", () => ShowOwned(new StockBalancesWindow("تكلفة المخازن", "warehouse-cost")));
        AddEntry(ReportsMenu, "الأصناف الأكثر مبيعاً", () => ShowOwned(new GenericReportWindow("الأصناف الأكثر مبيعاً", "sales-invoices.json", "sales-returns.json")));
        AddEntry(ReportsMenu, "الأصناف الأكثر ربحية", () => ShowOwned(new GenericReportWindow("الأصناف الأكثر ربحية", "sales-invoices.json", "sales-returns.json")));
        AddEntry(ReportsMenu, "مبيعات المجموعات", () => ShowOwned(new GenericReportWindow("مبيعات المجموعات", "sales-invoices.json")));
        AddEntry(ReportsMenu, "مبيعات الماركات", () => ShowOwned(new GenericReportWindow("مبيعات الماركات", "sales-invoices.json")));
        AddEntry(ReportsMenu, "أرباح الأصناف", () => ShowOwned(new GenericReportWindow("أرباح الأصناف", "sales-invoices.json", "sales-returns.json")));
        // Both closing reports take the shared DailyClosingFiles array instead of listing the
        // files again.
        AddEntry(ReportsMenu, "تقفيل اليومية", () => ShowOwned(new GenericReportWindow("تقفيل اليومية", DailyClosingFiles)));
        AddEntry(ReportsMenu, "تقفيل اليومية بالتفصيل", () => ShowOwned(new GenericReportWindow("تقفيل اليومية بالتفصيل", DailyClosingFiles)));
        AddEntry(ReportsMenu, "حركة صنف", () => ShowOwned(new ItemMovementWindow()), inPermissionTree: false);
        AddEntry(ReportsMenu, "تقرير مفصل عن الأصناف", () => ShowOwned(new DetailedItemReportWindow()), inPermissionTree: false);
        AddEntry(ReportsMenu, "تقرير التوالف", () => ShowOwned(new InventoryAdjustmentReportWindow()), inPermissionTree: false);
        AddEntry(ReportsMenu, "تقرير حد الطلب", () => ShowOwned(new ReorderLimitReportWindow()), inPermissionTree: false);
        AddEntry(ReportsMenu, "تقرير أصناف راكدة", () => ShowOwned(new StagnantItemsReportWindow()), inPermissionTree: false);
        AddEntry(ReportsMenu, "تقرير أسعار البيع", () => ShowOwned(new SalesPricesReportWindow()), inPermissionTree: false);
        AddEntry(ReportsMenu, "الرسومات البيانية للحسابات", () => ShowOwned(new ChartsDashboardWindow(ChartsDashboardKind.Accounts)), inPermissionTree: false);
        AddEntry(ReportsMenu, "الرسومات البيانية للمخازن", () => ShowOwned(new ChartsDashboardWindow(ChartsDashboardKind.Inventory)), inPermissionTree: false);
        AddEntry(ReportsMenu, "الرسومات البيانية للمشتريات", () => ShowOwned(new ChartsDashboardWindow(ChartsDashboardKind.Purchases)), inPermissionTree: false);
        AddEntry(ReportsMenu, "الرسومات البيانية للمبيعات", () => ShowOwned(new ChartsDashboardWindow(ChartsDashboardKind.Sales)), inPermissionTree: false);

        AddEntry(HumanResourcesMenu, "الموظفين", () => ShowOwned(new LinkedEntityWindow(LinkedEntityMode.Employees)));
        AddEntry(HumanResourcesMenu, "سلف الموظفين", () => ShowOwned(new EmployeeLoanWindow()));
        AddEntry(HumanResourcesMenu, "رواتب الموظفين", () => ShowOwned(new EmployeeSalaryWindow()));
        // Loan and salary reports sit in the accounts menu, so they are checked against the
        // accounts module even though their data screens are in human resources.
        AddEntry(AccountsMenu, "تقرير سلف الموظفين", () => ShowOwned(new EmployeeLoanReportWindow()));
        AddEntry(AccountsMenu, "تقرير رواتب الموظفين", () => ShowOwned(new EmployeeSalaryReportWindow()));

        AddEntry(ManufacturingMenu, "لوحة التصنيع", () => ShowOwned(new ManufacturingDashboardWindow()));
        AddEntry(ManufacturingMenu, "تركيبات التصنيع", () => ShowOwned(new ManufacturingRecipesWindow()));
        AddEntry(ManufacturingMenu, "أوامر التصنيع", () => ShowOwned(new ManufacturingOrdersWindow()));
        AddEntry(ManufacturingMenu, "تنفيذ أوامر التصنيع", () => ShowOwned(new ManufacturingExecutionWindow()));
        AddEntry(ManufacturingMenu, "تقارير التصنيع", () => ShowOwned(new ManufacturingReportsWindow()));

        // The license screen is modal, so the main window is blocked until it closes.
        AddEntry(SettingsMenu, "رخصة البرنامج", () => ShowOwnedDialog(new ProgramLicenseWindow()));
        AddEntry(SettingsMenu, "سجل التحديثات", () => ShowOwned(new UpdateLogWindow()));
        AddEntry(SettingsMenu, "المستخدمين", () => ShowOwned(new AppUsersWindow()));
        AddEntry(SettingsMenu, "صلاحيات المستخدمين", () => ShowOwned(new UserPermissionsWindow()));
        AddEntry(SettingsMenu, "بيانات المستخدم", () => ShowOwnedDialog(new UserProfileWindow()), inPermissionTree: false);
        AddEntry(SettingsMenu, "النسخ الاحتياطي", () => ShowOwned(new BackupWindow()));
        AddEntry(SettingsMenu, "استرجاع النسخ الاحتياطي", () => ShowOwned(new RestoreBackupWindow()));
        // Besides the view check, this screen also needs the activation password, which
        // OpenDatabaseConnection asks for.
        AddEntry(SettingsMenu, "الاتصال بقاعدة البيانات", OpenDatabaseConnection);
        AddEntry(SettingsMenu, "تقرير تتبع المستخدم", () => ShowOwned(new UserActivityReportWindow()));
        AddEntry(SettingsMenu, "تقرير سجل العمليات", () => ShowOwned(new AuditTrailReportWindow()), inPermissionTree: false);
        AddEntry(SettingsMenu, "اللغة", () => ShowOwned(new LanguageWindow()));
        AddEntry(SettingsMenu, "تصميم البرنامج", () => ShowOwned(new ThemeDesignWindow()));
        AddEntry(SettingsMenu, "البيانات الافتراضية", () => ShowOwned(new DefaultDataSettingsWindow()));
        AddEntry(SettingsMenu, "إخفاء وإظهار الحقول", () => ShowOwned(new FieldVisibilitySettingsWindow()));
        AddEntry(SettingsMenu, "إعدادات الفاتورة الإلكترونية", () => ShowOwned(new ElectronicInvoiceSettingsWindow()));
        AddEntry(SettingsMenu, "الإشعارات", () => ShowOwned(new NotificationsWindow()), inPermissionTree: false);
        AddEntry(SettingsMenu, "مواقيت الصلاة", () => ShowOwned(new PrayerTimesWindow()), inPermissionTree: false);
        // The separator sets sign-out apart from the settings entries above it.
        SettingsMenu.Items.Add(new Separator());
        // Sign-out has no permission check, so every user can always leave the session.
        AddEntry(SettingsMenu, "تسجيل الخروج", SignOut, inPermissionTree: false);
    }

    /// <summary>
    /// An entry that the permission tree does not name (inPermissionTree false) opens for every
    /// user; the others open only when the user may view the screen, or the screen named by
    /// permissionScreen that the entry stands for.
    /// </summary>
    private void AddEntry(MenuItem module, string screen, Action open, bool inPermissionTree = true, string? permissionScreen = null)
    {
        // The header is both the visible label and, unless permissionScreen is given, the screen
        // name passed to the permission check.
        var item = new MenuItem { Header = screen };
        item.Click += (_, _) =>
        {
            // The module name comes from casting the menu's Header to string. Each module MenuItem
            // therefore needs a plain string header that names a module in the permission tree; a
            // non-string header throws at this cast when the entry is clicked.
            if (inPermissionTree && !_permissionService.CanAccessCurrentUser((string)module.Header, permissionScreen ?? screen))
            {
                // A refusal shows a warning naming the label and never runs the open action.
                MessageBox.Show($"غير مسموح لك بفتح شاشة {screen}.", "الصلاحيات", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            open();
        };
        module.Items.Add(item);
    }

    /// <summary>
    /// Returns at once without waiting for the screen. Setting Owner keeps the screen above this
    /// window, and WPF closes owned windows when their owner closes, so signing out also closes
    /// open screens.
    /// </summary>
    private void ShowOwned(Window window)
    {
        window.Owner = this;
        window.Show();
    }

    /// <summary>
    /// Blocks until the dialog closes; the dialog's result is not read here.
    /// </summary>
    private void ShowOwnedDialog(Window window)
    {
        window.Owner = this;
        window.ShowDialog();
    }

    /// <summary>
    /// TaxDeleteWindow offers the taxes that may be deleted and returns the one chosen; the delete
    /// itself needs the taxes screen's delete permission.
    /// </summary>
    private void OpenTaxDelete()
    {
        // The three-argument check asks for the delete action on the taxes screen of the accounts
        // module, not just view access.
        if (!_permissionService.CanAccessCurrentUser("الحسابات", "الضرائب", "حذف"))
        {
            MessageBox.Show("غير مسموح لك بحذف الضرائب.", "الصلاحيات", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var taxes = new TaxesService();
        // Only taxes for which CanDeleteTax returns true are offered, so the dialog cannot return
        // one that the service refuses to delete.
        var dialog = new TaxDeleteWindow(taxes.LoadTaxes().Where(taxes.CanDeleteTax).ToList()) { Owner = this };
        // Nothing is deleted unless the dialog returns true and carries a chosen tax id;
        // cancelling, or confirming with no selection, leaves the taxes unchanged.
        if (dialog.ShowDialog() == true && dialog.SelectedTaxId is { } id)
        {
            taxes.DeleteTax(id);
            MessageBox.Show("تم الحذف بنجاح.", "الضرائب", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void OpenDatabaseConnection()
    {
        // The password is checked against freshly loaded settings, and a false result returns
        // without opening the screen.
        if (!PasswordPromptService.VerifyActivationPassword(new AppSettingsService().Load(), "إعدادات قاعدة البيانات"))
            return;

        ShowOwnedDialog(new DatabaseConnectionWindow(false));
    }

    private void SignOut()
    {
        // Any failure to log the logout is swallowed so that it cannot block signing out.
        try { UserActivityService.LogLogout(); } catch { }

        var loginWindow = new LoginWindow();
        // The login window becomes the application's main window and is shown before this window
        // closes, so an open main window still exists when Close runs.
        Application.Current.MainWindow = loginWindow;
        loginWindow.Show();
        Close();
    }
}

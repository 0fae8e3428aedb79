/*
 * Builds and shows one of several sales, purchase, item and cash-closing reports in one window,
 * choosing the report kind by searching the title passed to the constructor for fixed text. When
 * the window loads, LoadReport fills the filter lists from the local JSON store. It then shows
 * only the filter panels and grid columns that the chosen kind uses and calls ApplyFilter.
 * ApplyFilter clears the shared _rows list and hands off to one Build method, which rereads the
 * JSON files, applies the current filter selections and appends rows. Buttons on each row open
 * detail windows or print the source document found by its entry or voucher code.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using Peltalix.Desktop.Models;
using Peltalix.Desktop.Services;

namespace Peltalix.Desktop;

[SuppressMessage("Style", "IDE0028:تبسيط تهيئة المجموعات", Justification = "تم الإبقاء على النمط المنظم والموحد داخل المشروع.")]
public partial class GenericReportWindow : Window
{
    /// <summary>
    /// Every Build method reads its data through this store on each run, so the report always shows
    /// what is on disk at the time of the call and keeps no cached copy.
    /// </summary>
    private readonly LocalDataStoreService _store = new();
    /// <summary>
    /// One list instance is reused for every run: ApplyFilter clears it, a Build method fills it,
    /// and it is then bound to the main grid and to the one-row summary.
    /// </summary>
    private readonly List<ReportRow> _rows = [];
    /// <summary>
    /// Supplies the item master data used by ResolveBaseCost to price sold lines at their base-unit
    /// cost in the best-item reports.
    /// </summary>
    private readonly ProductInventoryLookupService _lookupService = new();
    /// <summary>
    /// Used only to list the items offered by the item picker.
    /// </summary>
    private readonly BeginningInventoryService _inventoryService = new();
    /// <summary>
    /// Fixed in the constructor, and read by every Is… property, so the report kind never changes
    /// for the life of the window.
    /// </summary>
    private readonly string _reportTitle;
    /// <summary>
    /// Set only by the item picker and cleared only by the refresh button. While it is non-blank,
    /// MatchItem filters by this exact item id and ignores whatever is typed in the search box.
    /// </summary>
    private string _selectedItemId = string.Empty;

    public GenericReportWindow(string reportTitle, params string[] fileNames)
    {
        // The picker defaults must come after InitializeComponent, because the named controls do
        // not exist before it runs.
        InitializeComponent();

        // A null SelectedDate would leave that side of the range open (see InDate), so both ends
        // start at today and the first load shows only today's documents.
        FromDatePicker.SelectedDate ??= DateTime.Today;
        ToDatePicker.SelectedDate ??= DateTime.Today;

        _reportTitle = reportTitle;
        Title = reportTitle;
        TitleTextBlock.Text = reportTitle;

        // Loading waits for the Loaded event, so the filter lists and columns are set up only once
        // the window and its controls are live.
        Loaded += (_, _) => LoadReport();
    }

    /// <summary>
    /// Each flag is a substring test on the title, so one title can raise several flags;
    /// ApplyFilter tests them in a fixed order, and the first match decides which rows are built.
    /// </summary>
    private bool IsNetPurchase => _reportTitle.Contains("صافي المشتريات");
    private bool IsNetSales => _reportTitle.Contains("صافي المبيعات");
    private bool IsSupplierPurchases => _reportTitle.Contains("مشتريات الموردين");
    private bool IsCustomerSales => _reportTitle.Contains("مبيعات العملاء");
    private bool IsDelegateSales => _reportTitle.Contains("مبيعات المناديب");
    /// <summary>
    /// A detailed-closing title also contains this text, so it raises IsDailyClosing as well; both
    /// flags lead to the same builder.
    /// </summary>
    private bool IsDailyClosing => _reportTitle.Contains("تقفيل اليومية");
    /// <summary>
    /// Only changes how the sales entries under the closing's sales button are built, through the
    /// flag passed to DetailInvoiceRow.FromSales.
    /// </summary>
    private bool IsDailyClosingDetailed => _reportTitle.Contains("تقفيل اليومية بالتفصيل");
    private bool IsBestSelling => _reportTitle.Contains("الأصناف الأكثر مبيع");
    /// <summary>
    /// The item profits report ("أرباح الأصناف") lists the same per-item net sale and profit rows.
    /// </summary>
    private bool IsMostProfitable => _reportTitle.Contains("الأصناف الأكثر ربح") || _reportTitle == "أرباح الأصناف";
    private bool IsGroupSales => _reportTitle.Contains("مبيعات المجموعات");
    private bool IsBrandSales => _reportTitle.Contains("مبيعات الماركات");
    /// <summary>
    /// The best-selling and most-profitable reports share one builder and differ only in sort order
    /// and in whether the profit column is shown.
    /// </summary>
    private bool IsBestItemReport => IsBestSelling || IsMostProfitable;
    private bool IsGroupOrBrandSales => IsGroupSales || IsBrandSales;
    private bool IsInvoiceSummary => IsSupplierPurchases || IsCustomerSales || IsDelegateSales;

    /// <summary>
    /// Fills the filter sources, then sets each panel and column's visibility from the report
    /// flags, then builds the first set of rows. Later assignments deliberately overwrite earlier
    /// ones for the same control, so the order of these statements matters.
    /// </summary>
    private void LoadReport()
    {
        // Kept here as well as in the constructor so that the date range is never open-ended on
        // load.
        FromDatePicker.SelectedDate ??= DateTime.Today;
        ToDatePicker.SelectedDate ??= DateTime.Today;

        SupplierListBox.ItemsSource = _store.LoadList<SupplierRecord>("suppliers.json");
        CustomerListBox.ItemsSource = _store.LoadList<CustomerRecord>("customers.json");
        StoreListBox.ItemsSource = _store.LoadList<StoreRecord>("stores.json");
        CashListBox.ItemsSource = _store.LoadList<CashBankRecord>("cashbanks.json");
        CostCenterComboBox.ItemsSource = _store.LoadList<CostCenterRecord>("cost-centers.json");
        GroupComboBox.ItemsSource = _store.LoadList<LookupRecord>("product-groups.json");
        BrandComboBox.ItemsSource = _store.LoadList<LookupRecord>("brands.json");
        // Only employees whose EmployeeType equals the fixed delegate type text, compared
        // case-insensitively, can be picked as delegates.
        DelegateListBox.ItemsSource = _store.LoadList<EmployeeRecord>("employees.json").Where(e => string.Equals(e.EmployeeType, "مندوب مبيعات", StringComparison.OrdinalIgnoreCase)).ToList();
        // The user filter offers each distinct non-blank AddedBy from purchase and sales invoices,
        // sorted. A user who added no invoice cannot be chosen.
        var users = _store.LoadList<PurchaseInvoiceRecord>("purchase-invoices.json").Select(x => x.AddedBy)
            .Concat(_store.LoadList<SalesInvoiceRecord>("sales-invoices.json").Select(x => x.AddedBy))
            .Where(x => !string.IsNullOrWhiteSpace(x)).Distinct().OrderBy(x => x).ToList();
        UserListBox.ItemsSource = users;

        SupplierFilterPanel.Visibility = IsNetPurchase || IsSupplierPurchases ? Visibility.Visible : Visibility.Collapsed;
        CustomerFilterPanel.Visibility = IsNetSales || IsCustomerSales ? Visibility.Visible : Visibility.Collapsed;
        DelegateFilterPanel.Visibility = IsDelegateSales ? Visibility.Visible : Visibility.Collapsed;
        StoreFilterPanel.Visibility = (IsNetPurchase || IsNetSales || IsBestItemReport) ? Visibility.Visible : Visibility.Collapsed;
        CashFilterPanel.Visibility = (IsBestItemReport || IsDailyClosing || IsDailyClosingDetailed) ? Visibility.Visible : Visibility.Collapsed;
        UserFilterPanel.Visibility = (IsNetPurchase || IsNetSales) ? Visibility.Visible : Visibility.Collapsed;
        CostCenterFilterPanel.Visibility = (IsNetPurchase || IsNetSales) ? Visibility.Visible : Visibility.Collapsed;
        GroupFilterPanel.Visibility = (IsNetPurchase || IsNetSales || IsBestItemReport || IsGroupSales) ? Visibility.Visible : Visibility.Collapsed;
        BrandFilterPanel.Visibility = (IsNetPurchase || IsNetSales || IsBestItemReport || IsBrandSales) ? Visibility.Visible : Visibility.Collapsed;
        ItemFilterPanel.Visibility = (IsNetPurchase || IsNetSales || IsBestItemReport) ? Visibility.Visible : Visibility.Collapsed;
        // Item-level columns appear only for reports that produce one row per invoice line or per
        // item.
        var showLineNames = IsNetPurchase || IsNetSales || IsBestItemReport || IsGroupOrBrandSales;
        ItemNameColumn.Visibility = showLineNames ? Visibility.Visible : Visibility.Collapsed;
        BarcodeColumn.Visibility = showLineNames ? Visibility.Visible : Visibility.Collapsed;
        FactorColumn.Visibility = showLineNames ? Visibility.Visible : Visibility.Collapsed;
        // Group and brand columns stay hidden in the group or brand report, even though it lists
        // items.
        GroupColumn.Visibility = showLineNames && !IsGroupOrBrandSales ? Visibility.Visible : Visibility.Collapsed;
        BrandColumn.Visibility = showLineNames && !IsGroupOrBrandSales ? Visibility.Visible : Visibility.Collapsed;
        QuantityColumn.Visibility = showLineNames ? Visibility.Visible : Visibility.Collapsed;
        // In the group and brand report the cost columns carry average sale price and sale total,
        // so only their headers change; the bound properties stay the same.
        CostColumn.Header = IsGroupOrBrandSales ? "سعر البيع" : "التكلفة";
        TotalCostColumn.Header = IsGroupOrBrandSales ? "اجمالي البيع" : "اجمالي التكلفة";
        CostColumn.Visibility = showLineNames ? Visibility.Visible : Visibility.Collapsed;
        TotalCostColumn.Visibility = showLineNames ? Visibility.Visible : Visibility.Collapsed;
        ReturnColumn.Visibility = IsNetPurchase || IsNetSales ? Visibility.Visible : Visibility.Collapsed;
        NetAfterReturnColumn.Visibility = IsNetPurchase || IsNetSales ? Visibility.Visible : Visibility.Collapsed;
        InvoiceTotalColumn.Visibility = IsInvoiceSummary ? Visibility.Visible : Visibility.Collapsed;
        InvoiceItemsColumn.Visibility = IsInvoiceSummary ? Visibility.Visible : Visibility.Collapsed;
        ProfitColumn.Visibility = IsMostProfitable ? Visibility.Visible : Visibility.Collapsed;
        AddedDateColumn.Visibility = IsGroupOrBrandSales ? Visibility.Collapsed : Visibility.Visible;
        MovementDateColumn.Visibility = IsGroupOrBrandSales ? Visibility.Collapsed : Visibility.Visible;
        EntryCodeColumn.Visibility = IsGroupOrBrandSales ? Visibility.Collapsed : Visibility.Visible;
        VoucherCodeColumn.Visibility = IsGroupOrBrandSales ? Visibility.Collapsed : Visibility.Visible;
        ReferenceNumberColumn.Visibility = IsGroupOrBrandSales ? Visibility.Collapsed : Visibility.Visible;
        // Overrides the factor visibility set a few statements earlier, hiding it for group and
        // brand reports, which show the unit column instead.
        FactorColumn.Visibility = IsGroupOrBrandSales ? Visibility.Collapsed : FactorColumn.Visibility;
        UnitColumn.Visibility = IsGroupOrBrandSales ? Visibility.Visible : Visibility.Collapsed;
        // The summary grid is shown only for the group and brand report, although ApplyFilter
        // fills it on every run.
        SummaryDataGrid.Visibility = IsGroupOrBrandSales ? Visibility.Visible : Visibility.Collapsed;
        UserColumn.Visibility = IsGroupOrBrandSales ? Visibility.Collapsed : Visibility.Visible;
        StoreColumn2.Visibility = IsGroupOrBrandSales ? Visibility.Collapsed : Visibility.Visible;
        CashColumn2.Visibility = IsGroupOrBrandSales ? Visibility.Collapsed : Visibility.Visible;
        PaymentStatusColumn.Visibility = IsGroupOrBrandSales ? Visibility.Collapsed : Visibility.Visible;
        CostCenterColumn2.Visibility = IsGroupOrBrandSales ? Visibility.Collapsed : Visibility.Visible;
        ActionColumn.Visibility = IsGroupOrBrandSales ? Visibility.Collapsed : Visibility.Visible;
        DelegateColumn.Visibility = IsDelegateSales ? Visibility.Visible : Visibility.Collapsed;
        MovementTypeColumn.Visibility = IsDailyClosing || IsDailyClosingDetailed ? Visibility.Visible : Visibility.Collapsed;
        MovementValueColumn.Visibility = IsDailyClosing || IsDailyClosingDetailed ? Visibility.Visible : Visibility.Collapsed;
        DetailsColumn.Visibility = IsDailyClosing || IsDailyClosingDetailed ? Visibility.Visible : Visibility.Collapsed;
        // The closing report shows only the movement type, value and details columns, so every
        // column enabled above is collapsed again here, after the general rules have run.
        if (IsDailyClosing || IsDailyClosingDetailed)
        {
            AddedDateColumn.Visibility = MovementDateColumn.Visibility = EntryCodeColumn.Visibility = VoucherCodeColumn.Visibility = ReferenceNumberColumn.Visibility = Visibility.Collapsed;
            ItemNameColumn.Visibility = UnitColumn.Visibility = BarcodeColumn.Visibility = FactorColumn.Visibility = GroupColumn.Visibility = BrandColumn.Visibility = Visibility.Collapsed;
            QuantityColumn.Visibility = CostColumn.Visibility = TotalCostColumn.Visibility = ReturnColumn.Visibility = NetAfterReturnColumn.Visibility = ProfitColumn.Visibility = Visibility.Collapsed;
            UserColumn.Visibility = StoreColumn2.Visibility = CashColumn2.Visibility = PaymentStatusColumn.Visibility = CostCenterColumn2.Visibility = Visibility.Collapsed;
            InvoiceTotalColumn.Visibility = InvoiceItemsColumn.Visibility = ActionColumn.Visibility = DelegateColumn.Visibility = Visibility.Collapsed;
        }

        // Builds rows with the default filters. Without this call the grid would stay empty until
        // the user applies a filter.
        ApplyFilter();
    }

    /// <summary>
    /// Resets every filter to its initial state, including the picked item id, which clearing the
    /// text box alone would not reset, and then rebuilds the rows.
    /// </summary>
    private void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        FromDatePicker.SelectedDate = DateTime.Today;
        ToDatePicker.SelectedDate = DateTime.Today;
        SupplierListBox.SelectedItems.Clear();
        CustomerListBox.SelectedItems.Clear();
        DelegateListBox.SelectedItems.Clear();
        StoreListBox.SelectedItems.Clear();
        CashListBox.SelectedItems.Clear();
        UserListBox.SelectedItems.Clear();
        CostCenterComboBox.SelectedItem = null;
        GroupComboBox.SelectedItem = null;
        BrandComboBox.SelectedItem = null;
        ItemSearchTextBox.Clear();
        _selectedItemId = string.Empty;
        ApplyFilter();
    }

    private void ApplyFilterButton_Click(object sender, RoutedEventArgs e) => ApplyFilter();

    /// <summary>
    /// Chooses exactly one builder in the order written. A title that matches no flag leaves the
    /// grid empty, with a count of zero.
    /// </summary>
    private void ApplyFilter()
    {
        _rows.Clear();
        if (IsNetPurchase) BuildNetPurchaseRows();
        else if (IsNetSales) BuildNetSalesRows();
        else if (IsSupplierPurchases) BuildSupplierPurchasesRows();
        else if (IsCustomerSales) BuildCustomerSalesRows();
        else if (IsDelegateSales) BuildDelegateSalesRows();
        else if (IsDailyClosing || IsDailyClosingDetailed) BuildDailyClosingRows();
        else if (IsBestItemReport) BuildBestItemRows();
        else if (IsGroupOrBrandSales) BuildGroupBrandSalesRows();
        // Setting ItemsSource to null first makes the grid rebind. Because the same _rows instance
        // is assigned again, skipping this step could leave the old rows on screen.
        ReportDataGrid.ItemsSource = null;
        ReportDataGrid.ItemsSource = _rows;
        CountTextBlock.Text = $"عدد السجلات: {_rows.Count}";
        // The summary's TotalSales sums TotalCostValue, which the group and brand builder fills
        // with the sale total. For example, two rows with totals 50 and 70 give "120.00".
        SummaryDataGrid.ItemsSource = new List<SummaryRow> { new SummaryRow { ItemsCount = _rows.Count, TotalQuantity = _rows.Sum(x => x.QuantityValue).ToString("N2"), TotalSales = _rows.Sum(x => x.TotalCostValue).ToString("N2") } };
    }

    /// <summary>
    /// Compares dates only. A null picker leaves that end of the range open, so with both pickers
    /// empty every date passes.
    /// </summary>
    private bool InDate(DateTime d) { return !(FromDatePicker.SelectedDate is { } f && d.Date < f.Date) && !(ToDatePicker.SelectedDate is { } t && d.Date > t.Date); }
    /// <summary>
    /// Blank ids are dropped, so choosing only records without an id gives an empty set, and Match
    /// then treats that filter as unset.
    /// </summary>
    private HashSet<string> SelectedIds<T>(ListBox list, Func<T, string> id) => list.SelectedItems.Cast<T>().Select(id).Where(x => !string.IsNullOrWhiteSpace(x)).ToHashSet();
    /// <summary>
    /// A cash box is linked to its chart account by AccountCode, while documents and journal lines
    /// hold the account's Id. A box whose code is not in the chart keeps the code, which matches
    /// nothing.
    /// </summary>
    private HashSet<string> SelectedCashAccountIds()
    {
        // The chart of accounts is read again on each call; when several accounts share a code,
        // the first one is used.
        var accounts = new ChartOfAccountsService().Load();
        return SelectedIds<CashBankRecord>(CashListBox, x => x.AccountCode).Select(code => accounts.FirstOrDefault(a => a.AccountCode == code)?.Id ?? code).ToHashSet();
    }
    /// <summary>
    /// For plain strings, such as the AddedBy values bound to the user list, the item's text is its
    /// key.
    /// </summary>
    private HashSet<string> SelectedStrings(ListBox list) => list.SelectedItems.Cast<object>().Select(x => x.ToString() ?? string.Empty).Where(x => !string.IsNullOrWhiteSpace(x)).ToHashSet();
    /// <summary>
    /// A store can be named on a document by id, code, account code or either name, so all of them
    /// become keys. Matching ignores case.
    /// </summary>
    private HashSet<string> SelectedStoreKeys() => StoreListBox.SelectedItems.Cast<StoreRecord>()
        .SelectMany(x => new[] { x.Id, x.Code, x.AccountCode, x.ArabicName, x.EnglishName })
        .Where(x => !string.IsNullOrWhiteSpace(x))
        .ToHashSet(StringComparer.OrdinalIgnoreCase);
    private static string Money(decimal v) => v.ToString("N2", System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>
    /// Shows "-" when the cost center has no name, even if a code is present.
    /// </summary>
    private static string CcText(string code, string name) => string.IsNullOrWhiteSpace(name) ? "-" : code + " - " + name;
    /// <summary>
    /// An empty selection means the filter is off and every value matches. Matching is exact and
    /// case-sensitive.
    /// </summary>
    private static bool Match(string value, HashSet<string> set) => set.Count == 0 || set.Contains(value);
    /// <summary>
    /// The store passes if its id, code or name appears in the keys from SelectedStoreKeys. Null
    /// ids and codes become empty strings, which are never keys because blanks were filtered out.
    /// </summary>
    private static bool MatchStore(string? storeId, string? storeCode, string storeName, HashSet<string> selectedStoreKeys) => selectedStoreKeys.Count == 0 || selectedStoreKeys.Contains(storeId ?? string.Empty) || selectedStoreKeys.Contains(storeCode ?? string.Empty) || selectedStoreKeys.Contains(storeName ?? string.Empty);
    /// <summary>
    /// A picked item takes priority over typed text; otherwise the search text is matched against
    /// the name or barcode as a case-insensitive substring, and blank text matches every line.
    /// </summary>
    private bool MatchItem(string itemId, string itemName, string barcode, string itemSearch)
    {
        if (!string.IsNullOrWhiteSpace(_selectedItemId))
            return itemId == _selectedItemId;

        return string.IsNullOrWhiteSpace(itemSearch)
            || itemName.Contains(itemSearch, StringComparison.OrdinalIgnoreCase)
            || barcode.Contains(itemSearch, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Makes one row per purchase line from invoices that are not cancelled and pass the date,
    /// supplier, store and user filters. The cost center is checked once per invoice, and group,
    /// brand and item once per line.
    /// </summary>
    private void BuildNetPurchaseRows()
    {
        var suppliers = SelectedIds<SupplierRecord>(SupplierListBox, x => x.Id); var stores = SelectedStoreKeys(); var users = SelectedStrings(UserListBox); var cc = CostCenterComboBox.SelectedValue?.ToString() ?? string.Empty; var group = GroupComboBox.SelectedValue?.ToString() ?? string.Empty; var brand = BrandComboBox.SelectedValue?.ToString() ?? string.Empty; var itemSearch = ItemSearchTextBox.Text.Trim();
        var returns = _store.LoadList<PurchaseReturnRecord>("purchase-returns.json");
        foreach (var inv in _store.LoadList<PurchaseInvoiceRecord>("purchase-invoices.json").Where(x => !x.IsCancelled && InDate(x.MovementDate) && Match(x.SupplierId, suppliers) && MatchStore(x.StoreAccountId, x.StoreAccountCode, x.StoreAccountName, stores) && Match(x.AddedBy, users)))
        {
            // A blank cost center selection means no cost center filter.
            if (!string.IsNullOrWhiteSpace(cc) && inv.CostCenterId != cc) continue;
            foreach (var line in inv.Lines)
            {
                if (!string.IsNullOrWhiteSpace(group) && line.GroupId != group) continue;
                if (!string.IsNullOrWhiteSpace(brand) && line.BrandId != brand) continue;
                if (!MatchItem(line.ItemId, line.DisplayArabicName, line.Barcode, itemSearch)) continue;
                // A return counts toward this invoice when it points at the invoice id or its
                // voucher code. Within those returns, each return line is counted when it names
                // this line's id or has the same item id. The quantity and total are summed
                // separately over the same set.
                var retQty = returns.Where(r => r.OriginalInvoiceId == inv.Id || r.OriginalVoucherCode == inv.VoucherCode).SelectMany(r => r.Lines).Where(r => r.OriginalLineId == line.Id || r.ItemId == line.ItemId).Sum(r => r.ReturnedQuantity);
                var retTotal = returns.Where(r => r.OriginalInvoiceId == inv.Id || r.OriginalVoucherCode == inv.VoucherCode).SelectMany(r => r.Lines).Where(r => r.OriginalLineId == line.Id || r.ItemId == line.ItemId).Sum(r => r.ReturnLineTotal);
                _rows.Add(ReportRow.FromPurchaseLine(inv, line, retQty, retTotal));
            }
        }
    }

    /// <summary>
    /// Mirrors BuildNetPurchaseRows for sales: customers take the place of suppliers, and sales
    /// returns reduce each line.
    /// </summary>
    private void BuildNetSalesRows()
    {
        var customers = SelectedIds<CustomerRecord>(CustomerListBox, x => x.Id); var stores = SelectedStoreKeys(); var users = SelectedStrings(UserListBox); var cc = CostCenterComboBox.SelectedValue?.ToString() ?? string.Empty; var group = GroupComboBox.SelectedValue?.ToString() ?? string.Empty; var brand = BrandComboBox.SelectedValue?.ToString() ?? string.Empty; var itemSearch = ItemSearchTextBox.Text.Trim();
        var returns = _store.LoadList<SalesReturnRecord>("sales-returns.json");
        foreach (var inv in _store.LoadList<SalesInvoiceRecord>("sales-invoices.json").Where(x => !x.IsCancelled && InDate(x.MovementDate) && Match(x.CustomerId, customers) && MatchStore(x.StoreAccountId, x.StoreAccountCode, x.StoreAccountName, stores) && Match(x.AddedBy, users)))
        {
            if (!string.IsNullOrWhiteSpace(cc) && inv.CostCenterId != cc) continue;
            foreach (var line in inv.Lines)
            {
                if (!string.IsNullOrWhiteSpace(group) && line.GroupId != group) continue;
                if (!string.IsNullOrWhiteSpace(brand) && line.BrandId != brand) continue;
                if (!MatchItem(line.ItemId, line.DisplayArabicName, line.Barcode, itemSearch)) continue;
                var retQty = returns.Where(r => r.OriginalInvoiceId == inv.Id || r.OriginalVoucherCode == inv.VoucherCode).SelectMany(r => r.Lines).Where(r => r.OriginalLineId == line.Id || r.ItemId == line.ItemId).Sum(r => r.ReturnedQuantity);
                var retTotal = returns.Where(r => r.OriginalInvoiceId == inv.Id || r.OriginalVoucherCode == inv.VoucherCode).SelectMany(r => r.Lines).Where(r => r.OriginalLineId == line.Id || r.ItemId == line.ItemId).Sum(r => r.ReturnLineTotal);
                _rows.Add(ReportRow.FromSalesLine(inv, line, retQty, retTotal));
            }
        }
    }

    /// <summary>
    /// Produces one row per invoice, not per line, filtered only by date, supplier and
    /// cancellation. The store, user and item filters are hidden for this report and are not
    /// applied.
    /// </summary>
    private void BuildSupplierPurchasesRows()
    {
        var supplierIds = SelectedIds<SupplierRecord>(SupplierListBox, x => x.Id);
        foreach (var x in _store.LoadList<PurchaseInvoiceRecord>("purchase-invoices.json").Where(x => !x.IsCancelled && InDate(x.MovementDate) && Match(x.SupplierId, supplierIds))) _rows.Add(ReportRow.FromPurchaseInvoice(x));
    }

    private void BuildCustomerSalesRows()
    {
        var customerIds = SelectedIds<CustomerRecord>(CustomerListBox, x => x.Id);
        foreach (var x in _store.LoadList<SalesInvoiceRecord>("sales-invoices.json").Where(x => !x.IsCancelled && InDate(x.MovementDate) && Match(x.CustomerId, customerIds))) _rows.Add(ReportRow.FromSalesInvoice(x));
    }

    /// <summary>
    /// Delegates are matched against SalesRepresentativeId. With no delegate selected, every sales
    /// invoice in range is listed.
    /// </summary>
    private void BuildDelegateSalesRows()
    {
        var delegateIds = SelectedIds<EmployeeRecord>(DelegateListBox, x => x.Id);
        foreach (var x in _store.LoadList<SalesInvoiceRecord>("sales-invoices.json").Where(x => !x.IsCancelled && InDate(x.MovementDate) && Match(x.SalesRepresentativeId, delegateIds))) _rows.Add(ReportRow.FromSalesInvoice(x));
    }

    /// <summary>
    /// Builds the cash closing as label-and-value rows, with some labels followed by a details
    /// button. Invoices, returns and transfers are filtered by the selected cash accounts. Journals
    /// are filtered by account only when the totals are computed.
    /// </summary>
    private void BuildDailyClosingRows()
    {
        var cashIds = SelectedCashAccountIds();
        var sales = _store.LoadList<SalesInvoiceRecord>("sales-invoices.json").Where(x => !x.IsCancelled && InDate(x.MovementDate) && Match(x.CashAccountId, cashIds)).ToList();
        // Returns have no cancelled flag here, so only date and cash account filter them.
        var returns = _store.LoadList<SalesReturnRecord>("sales-returns.json").Where(x => InDate(x.MovementDate) && Match(x.CashAccountId, cashIds)).ToList();
        var purchases = _store.LoadList<PurchaseInvoiceRecord>("purchase-invoices.json").Where(x => !x.IsCancelled && InDate(x.MovementDate) && Match(x.CashAccountId, cashIds)).ToList();
        var purchaseReturns = _store.LoadList<PurchaseReturnRecord>("purchase-returns.json").Where(x => InDate(x.MovementDate) && Match(x.CashAccountId, cashIds)).ToList();
        var journals = _store.LoadList<DailyJournalRecord>("daily-journals.json").Where(x => InDate(x.MovementDate)).ToList();
        var transfers = _store.LoadList<CashTransferRecord>("cash-transfers.json").Where(x => InDate(x.MovementDate)).ToList();

        var salesTotal = sales.Sum(x => x.NetInvoice);
        var salesReturns = returns.Sum(x => x.TotalReturnAmount);
        var salesDiscount = sales.Sum(x => x.TotalDiscount + x.InvoiceDiscount);
        // Net sales is invoice net minus returns minus both discount fields. For example, 1000
        // net, 100 returned, and discounts of 20 and 30 give 850.
        var salesNet = salesTotal - salesReturns - salesDiscount;
        // Receipt journals are found by their voucher type text. With cash accounts selected, a
        // journal counts if any of its lines uses one of them, and its whole TotalDebit is added.
        var receipts = journals.Where(j => j.VoucherType.Contains("قبض") && (cashIds.Count == 0 || j.Lines.Any(l => cashIds.Contains(l.AccountId)))).Sum(j => j.TotalDebit);
        // With no cash account selected, every transfer in range counts as both incoming and
        // outgoing.
        var transferIn = transfers.Where(t => Match(t.ToCashAccountId, cashIds)).Sum(t => t.Amount);
        var income = salesNet + receipts + transferIn;

        var purchaseTotal = purchases.Sum(x => x.NetInvoice);
        var purchaseReturnsTotal = purchaseReturns.Sum(x => x.TotalReturnAmount);
        var purchaseDiscount = purchases.Sum(x => x.TotalDiscount + x.InvoiceDiscount);
        var purchaseNet = purchaseTotal - purchaseReturnsTotal - purchaseDiscount;
        var payments = journals.Where(j => j.VoucherType.Contains("صرف") && (cashIds.Count == 0 || j.Lines.Any(l => cashIds.Contains(l.AccountId)))).Sum(j => j.TotalCredit);
        var transferOut = transfers.Where(t => Match(t.FromCashAccountId, cashIds)).Sum(t => t.Amount);
        var outgoing = purchaseNet + payments + transferOut;

        // Sums debit minus credit over the journal lines of the selected cash accounts, or over
        // all journal lines when none is selected, within the date range.
        var actual = journals.SelectMany(j => j.Lines).Where(l => cashIds.Count == 0 || cashIds.Contains(l.AccountId)).Sum(l => l.Debit - l.Credit);

        // Each button row carries its document list for ItemsButton_Click, and the value row after
        // it holds the matching total.
        AddClosingButton("المبيعات", sales.Select(i => DetailInvoiceRow.FromSales(i, IsDailyClosingDetailed)).ToList()); AddClosingValue("اجمالي المبيعات", salesTotal);
        AddClosingButton("مرتجع المبيعات", returns.Select(r => new DetailInvoiceRow { VoucherCode = r.VoucherCode, Partner = r.CustomerName, Total = r.TotalReturnAmount.ToString("N2") }).ToList()); AddClosingValue("اجمالي مرتجع المبيعات", salesReturns);
        AddClosingValue("خصم مسموح به", salesDiscount);
        AddClosingValue("صافي المبيعات", salesNet);
        AddClosingButton("اجمالي سندات القبض", journals.Where(j => j.VoucherType.Contains("قبض")).Select(j => new DetailInvoiceRow { VoucherCode = j.VoucherCode, Partner = j.Notes, Total = j.TotalDebit.ToString("N2") }).ToList()); AddClosingValue("اجمالي سندات القبض", receipts);
        AddClosingButton("اجمالي تحويلات الخزائن (إلى)", transfers.Where(t => Match(t.ToCashAccountId, cashIds)).Select(t => new DetailInvoiceRow { VoucherCode = t.VoucherCode, Partner = t.FromCashAccountName + " ← " + t.ToCashAccountName, Total = t.Amount.ToString("N2") }).ToList()); AddClosingValue("اجمالي تحويلات الخزائن (إلى)", transferIn);
        AddClosingValue("اجمالي الوارد", income);

        AddClosingButton("المشتريات", purchases.Select(i => DetailInvoiceRow.FromPurchase(i)).ToList()); AddClosingValue("اجمالي المشتريات", purchaseTotal);
        AddClosingButton("مرتجع المشتريات", purchaseReturns.Select(r => new DetailInvoiceRow { VoucherCode = r.VoucherCode, Partner = r.SupplierName, Total = r.TotalReturnAmount.ToString("N2") }).ToList()); AddClosingValue("اجمالي مرتجع المشتريات", purchaseReturnsTotal);
        AddClosingValue("خصم مكتسب", purchaseDiscount);
        AddClosingValue("صافي المشتريات", purchaseNet);
        AddClosingButton("اجمالي سندات الصرف", journals.Where(j => j.VoucherType.Contains("صرف")).Select(j => new DetailInvoiceRow { VoucherCode = j.VoucherCode, Partner = j.Notes, Total = j.TotalCredit.ToString("N2") }).ToList()); AddClosingValue("اجمالي سندات الصرف", payments);
        AddClosingButton("اجمالي تحويلات الخزائن (من)", transfers.Where(t => Match(t.FromCashAccountId, cashIds)).Select(t => new DetailInvoiceRow { VoucherCode = t.VoucherCode, Partner = t.FromCashAccountName + " ← " + t.ToCashAccountName, Total = t.Amount.ToString("N2") }).ToList()); AddClosingValue("اجمالي تحويلات الخزائن (من)", transferOut);
        AddClosingValue("اجمالي الصادر", outgoing);
        // Shown as outgoing minus income. For example, outgoing 600 and income 850 display
        // "-250.00".
        AddClosingValue("اجمالي الحركات اليومية", outgoing - income);
        AddClosingValue("الرصيد الفعلي", actual);
    }

    /// <summary>
    /// Plain value rows have no details, so their row button opens the items view instead.
    /// </summary>
    private void AddClosingValue(string type, decimal value) => _rows.Add(new ReportRow { MovementType = type, MovementValue = value.ToString("N2"), HasDetails = false });
    /// <summary>
    /// The value column shows a fixed label instead of an amount; the document list is kept on the
    /// row itself.
    /// </summary>
    private void AddClosingButton(string type, List<DetailInvoiceRow> details) => _rows.Add(new ReportRow { MovementType = type, MovementValue = "التفاصيل", HasDetails = true, DetailRows = details });

    /// <summary>
    /// Nets each sold line against its returns, then totals the results per item. Sale value,
    /// quantity and profit are worked out in base units, so lines sold in different units of the
    /// same item add up correctly.
    /// </summary>
    private void BuildBestItemRows()
    {
        var stores = SelectedStoreKeys();
        var cashIds = SelectedCashAccountIds();
        var group = GroupComboBox.SelectedValue?.ToString() ?? string.Empty;
        var brand = BrandComboBox.SelectedValue?.ToString() ?? string.Empty;
        var itemSearch = ItemSearchTextBox.Text.Trim();
        var items = _lookupService.LoadItems();
        // Return lines are keyed by OriginalLineId, ignoring case. Quantities are in base units,
        // so 2 boxes with factor 12 give 24. Lines with no original line id are dropped, and only
        // returns dated within the range are counted.
        var returnedByOriginalLine = _store.LoadList<SalesReturnRecord>("sales-returns.json")
            .Where(r => InDate(r.MovementDate))
            .SelectMany(r => r.Lines.Select(line => new
            {
                line.OriginalLineId,
                Quantity = line.ReturnedQuantity * (line.Factor <= 0 ? 1m : line.Factor),
                SaleValue = Math.Max(0m, line.GrossTotal - (line.ReturnedQuantity * line.DiscountPerUnit)),
                CostValue = line.InventoryReturnTotal
            }))
            .Where(x => !string.IsNullOrWhiteSpace(x.OriginalLineId))
            .GroupBy(x => x.OriginalLineId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => new { Quantity = g.Sum(x => x.Quantity), SaleValue = g.Sum(x => x.SaleValue), CostValue = g.Sum(x => x.CostValue) }, StringComparer.OrdinalIgnoreCase);
        var output = new List<ReportRow>();
        foreach (var inv in _store.LoadList<SalesInvoiceRecord>("sales-invoices.json"))
        {
            // The cash filter applies to the invoice's cash account; the store filter accepts any
            // of the store's keys.
            if (inv.IsCancelled || !InDate(inv.MovementDate) || !MatchStore(inv.StoreAccountId, inv.StoreAccountCode, inv.StoreAccountName, stores) || !Match(inv.CashAccountId, cashIds)) continue;
            foreach (var line in inv.Lines)
            {
                if (!string.IsNullOrWhiteSpace(group) && line.GroupId != group) continue;
                if (!string.IsNullOrWhiteSpace(brand) && line.BrandId != brand) continue;
                if (!MatchItem(line.ItemId, line.DisplayArabicName, line.Barcode, itemSearch)) continue;
                var factor = line.Factor <= 0 ? 1m : line.Factor;
                var baseQty = line.Quantity * factor;
                var item = items.FirstOrDefault(x => x.Id == line.ItemId);
                // Cost comes from the item master at the time the report runs, not from the
                // invoice.
                var baseUnitCost = ResolveBaseCost(item, line.UnitId, factor);
                returnedByOriginalLine.TryGetValue(line.Id, out var returned);
                // For example, 3 sold at factor 1 with 1 returned gives 2. Each net figure is
                // clamped at zero, so over-returns do not go negative.
                var netQty = Math.Max(0m, baseQty - (returned?.Quantity ?? 0m));
                // For example, gross 300, discount 30 and returned sale value 90 give 180, and
                // saleUnit below is then 180 / 2 = 90.
                var netSale = Math.Max(0m, line.Gross - line.LineDiscount - (returned?.SaleValue ?? 0m));
                var netCost = Math.Max(0m, (baseQty * baseUnitCost) - (returned?.CostValue ?? 0m));
                var saleUnit = netQty == 0 ? 0 : netSale / netQty;
                // Lines that are fully returned, with nothing left in quantity, sale or cost, add
                // no row.
                if (netQty <= 0 && netSale <= 0 && netCost <= 0) continue;
                // CostValue holds the net unit sale price and TotalCostValue the net sale here, so
                // the summary sums and the grouping below read sale figures from those fields.
                output.Add(new ReportRow { ItemId = line.ItemId, AddedDate = inv.AddedDate, MovementDate = inv.MovementDate.ToString("yyyy-MM-dd"), EntryCode = inv.EntryCode, VoucherCode = inv.VoucherCode, ReferenceNumber = inv.ReferenceNumber, ItemName = line.DisplayArabicName, Barcode = line.Barcode, Factor = factor.ToString("N2"), GroupName = line.GroupName, BrandName = line.BrandName, QuantityValue = netQty, CostValue = saleUnit, TotalCostValue = netSale, ProfitValue = netSale - netCost, Quantity = netQty.ToString("N2"), Cost = saleUnit.ToString("N2"), TotalCost = netSale.ToString("N2"), Profit = (netSale - netCost).ToString("N2"), User = inv.AddedBy, Store = inv.StoreAccountName, Cash = inv.CashAccountName, PaymentStatus = inv.PaymentStatus, CostCenter = CcText(inv.CostCenterCode, inv.CostCenterName) });
            }
        }
        // Rows are grouped by item id, or by item name when the id is blank. The first row
        // supplies the descriptive fields, and stores and cash boxes are joined as distinct lists.
        var netRows = output.GroupBy(r => string.IsNullOrWhiteSpace(r.ItemId) ? r.ItemName : r.ItemId).Select(g =>
        {
            var first = g.First(); var qty = g.Sum(x => x.QuantityValue); var sale = g.Sum(x => x.TotalCostValue); var profit = g.Sum(x => x.ProfitValue);
            // The unit price is recomputed from the totals; for example, 5 units for 450 give
            // "90.00". A quantity of zero shows "0.00" instead of dividing.
            return new ReportRow { ItemId = first.ItemId, ItemName = first.ItemName, Barcode = first.Barcode, GroupName = first.GroupName, BrandName = first.BrandName, QuantityValue = qty, TotalCostValue = sale, ProfitValue = profit, Quantity = qty.ToString("N2"), Cost = qty == 0 ? "0.00" : (sale / qty).ToString("N2"), TotalCost = sale.ToString("N2"), Profit = profit.ToString("N2"), Store = string.Join("، ", g.Select(x => x.Store).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct()), Cash = string.Join("، ", g.Select(x => x.Cash).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct()) };
        });
        // Best-selling sorts by net quantity and the other item reports by profit, both
        // descending, with ties broken by item name.
        _rows.AddRange(IsBestSelling ? netRows.OrderByDescending(r => r.QuantityValue).ThenBy(r => r.ItemName) : netRows.OrderByDescending(r => r.ProfitValue).ThenBy(r => r.ItemName));
    }

    /// <summary>
    /// Totals sales per item for the group or brand report. The group filter applies only to the
    /// group report and the brand filter only to the brand report, and the store, cash and item
    /// filters are not applied.
    /// </summary>
    private void BuildGroupBrandSalesRows()
    {
        var group = GroupComboBox.SelectedValue?.ToString() ?? string.Empty; var brand = BrandComboBox.SelectedValue?.ToString() ?? string.Empty;
        var output = new List<ReportRow>();
        foreach (var inv in _store.LoadList<SalesInvoiceRecord>("sales-invoices.json"))
        {
            if (inv.IsCancelled || !InDate(inv.MovementDate)) continue;
            foreach (var line in inv.Lines)
            {
                if (IsGroupSales && !string.IsNullOrWhiteSpace(group) && line.GroupId != group) continue;
                if (IsBrandSales && !string.IsNullOrWhiteSpace(brand) && line.BrandId != brand) continue;
                var factor = line.Factor <= 0 ? 1m : line.Factor;
                // Quantity is counted in base units, but the total is the line's gross before
                // discount, so the average is the gross per base unit.
                var qty = line.Quantity * factor;
                var total = line.Gross;
                output.Add(new ReportRow { ItemId = line.ItemId, ItemName = line.DisplayArabicName, UnitName = line.UnitName, Barcode = line.Barcode, GroupName = line.GroupName, BrandName = line.BrandName, QuantityValue = qty, TotalCostValue = total, CostValue = qty == 0 ? 0 : total / qty, Quantity = qty.ToString("N2"), Cost = (qty == 0 ? 0 : total / qty).ToString("N2"), TotalCost = total.ToString("N2") });
            }
        }
        // Items are grouped by item key together with unit name and barcode, so one item sold
        // under different units or barcodes gets separate rows. The rows are sorted by item name.
        _rows.AddRange(output.GroupBy(r => new { ItemId = string.IsNullOrWhiteSpace(r.ItemId) ? r.ItemName : r.ItemId, r.UnitName, r.Barcode }).Select(g =>
        {
            var first = g.First(); var qty = g.Sum(x => x.QuantityValue); var total = g.Sum(x => x.TotalCostValue);
            return new ReportRow { ItemId = first.ItemId, ItemName = first.ItemName, UnitName = first.UnitName, Barcode = first.Barcode, GroupName = first.GroupName, BrandName = first.BrandName, QuantityValue = qty, TotalCostValue = total, CostValue = qty == 0 ? 0 : total / qty, Quantity = qty.ToString("N2"), Cost = (qty == 0 ? 0 : total / qty).ToString("N2"), TotalCost = total.ToString("N2") };
        }).OrderBy(x => x.ItemName));
    }

    /// <summary>
    /// Returns the cost of one base unit. The unit is chosen as the line's unit, else the default
    /// unit, else the unit with the smallest factor. For example, a box costing 120 with factor 12
    /// gives 10. With no item it returns 0; when the chosen unit has no positive cost, it returns
    /// the item's BaseUnitCost.
    /// </summary>
    private static decimal ResolveBaseCost(ItemRecord? item, string unitId, decimal factor)
    {
        if (item == null) return 0m;
        factor = factor <= 0 ? 1m : factor;
        var selectedUnit = item.Units.FirstOrDefault(u => u.UnitId == unitId) ?? item.Units.FirstOrDefault(u => u.IsDefault) ?? item.Units.OrderBy(u => u.Factor <= 0 ? 1m : u.Factor).FirstOrDefault();
        if (selectedUnit is { Cost: > 0 })
        {
            // A unit without a positive factor falls back to the line's factor.
            var unitFactor = selectedUnit.Factor <= 0 ? factor : selectedUnit.Factor;
            return selectedUnit.Cost / (unitFactor <= 0 ? 1m : unitFactor);
        }
        return item.BaseUnitCost;
    }

    /// <summary>
    /// Closing rows that carry documents open the document list. Every other row opens its own item
    /// list, even when that list is empty.
    /// </summary>
    private void ItemsButton_Click(object sender, RoutedEventArgs e)
    {
        // Runs only for buttons whose data context is a report row.
        if (sender is not FrameworkElement { DataContext: ReportRow row }) return;
        if (row.DetailRows.Count > 0)
        {
            var columns = new List<InventoryQuantityDetailColumn>
            {
                new() { Header = "كود السند", BindingPath = nameof(DetailInvoiceRow.VoucherCode), Width = 140 },
                new() { Header = "العميل / المورد / البيان", BindingPath = nameof(DetailInvoiceRow.Partner), Width = 260 },
                new() { Header = "اجمالي الفاتورة / القيمة", BindingPath = nameof(DetailInvoiceRow.Total), Width = 150 },
                new() { Header = "الأصناف", BindingPath = nameof(DetailInvoiceRow.ItemsText), Width = 320 }
            };
            new InventoryQuantityDetailsWindow("تفاصيل " + row.MovementType, columns, row.DetailRows, $"عدد السجلات: {row.DetailRows.Count}") { Owner = this }.ShowDialog();
            return;
        }

        var itemColumns = new List<InventoryQuantityDetailColumn>
        {
            new() { Header = "الصنف", BindingPath = nameof(ReportItemRow.Name), Width = 240 },
            new() { Header = "الكمية", BindingPath = nameof(ReportItemRow.Quantity), Width = 100 },
            new() { Header = "القيمة", BindingPath = nameof(ReportItemRow.Total), Width = 120 }
        };
        new InventoryQuantityDetailsWindow("أصناف " + row.VoucherCode, itemColumns, row.Items, $"عدد الأصناف: {row.Items.Count}") { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// The picker offers only items that match the group and brand chosen at that moment.
    /// </summary>
    private void PickItemButton_Click(object sender, RoutedEventArgs e)
    {
        var groupId = GroupComboBox.SelectedValue?.ToString() ?? string.Empty;
        var brandId = BrandComboBox.SelectedValue?.ToString() ?? string.Empty;
        var items = _inventoryService.LoadEligibleItems()
            .Where(i => string.IsNullOrWhiteSpace(groupId) || i.GroupId == groupId)
            .Where(i => string.IsNullOrWhiteSpace(brandId) || i.BrandId == brandId)
            .ToList();
        var window = new ItemPickerWindow(items) { Owner = this };
        if (window.ShowDialog() == true && window.SelectedItem is not null)
        {
            // The picked id takes over item filtering in MatchItem. The name is copied into the
            // search box only for display, and it is used as search text only after the refresh
            // button clears the id.
            _selectedItemId = window.SelectedItem.ItemId;
            ItemSearchTextBox.Text = window.SelectedItem.ArabicName;
        }
    }

    private void PrintA4Button_Click(object sender, RoutedEventArgs e) => Print(sender, "A4");
    private void Print80Button_Click(object sender, RoutedEventArgs e) => Print(sender, "80mm");

    /// <summary>
    /// Prints the source document when one shares the row's entry or voucher code. Otherwise it
    /// prints the daily journal whose entry code and voucher code both match, ignoring case, and
    /// shows a message when there is none.
    /// </summary>
    private void Print(object sender, string mode)
    {
        if (sender is not FrameworkElement { DataContext: ReportRow row }) return;
        if (TryPrintOriginalVoucher(row, mode)) return;
        var voucher = _store.LoadList<DailyJournalRecord>("daily-journals.json").FirstOrDefault(x => string.Equals(x.EntryCode, row.EntryCode, StringComparison.OrdinalIgnoreCase) && string.Equals(x.VoucherCode, row.VoucherCode, StringComparison.OrdinalIgnoreCase));
        if (voucher is null) { MessageBox.Show("لا يوجد مستند أو قيد مرتبط بهذا السند.", Title, MessageBoxButton.OK, MessageBoxImage.Information); return; }
        VoucherPrintService.Print(voucher, mode);
    }

    /// <summary>
    /// Searches in a fixed order, sales invoices, sales returns, purchase invoices, then purchase
    /// returns, and prints the first match. A code shared across those files therefore resolves to
    /// the earliest kind.
    /// </summary>
    private bool TryPrintOriginalVoucher(ReportRow row, string mode)
    {
        var sales = _store.LoadList<SalesInvoiceRecord>("sales-invoices.json").FirstOrDefault(x => SameVoucher(x.EntryCode, x.VoucherCode, row));
        if (sales is not null) { VoucherPrintService.Print(sales, mode); return true; }
        var salesReturn = _store.LoadList<SalesReturnRecord>("sales-returns.json").FirstOrDefault(x => SameVoucher(x.EntryCode, x.VoucherCode, row));
        if (salesReturn is not null) { VoucherPrintService.Print(salesReturn, mode); return true; }
        var purchase = _store.LoadList<PurchaseInvoiceRecord>("purchase-invoices.json").FirstOrDefault(x => SameVoucher(x.EntryCode, x.VoucherCode, row));
        if (purchase is not null) { VoucherPrintService.Print(purchase, mode); return true; }
        var purchaseReturn = _store.LoadList<PurchaseReturnRecord>("purchase-returns.json").FirstOrDefault(x => SameVoucher(x.EntryCode, x.VoucherCode, row));
        if (purchaseReturn is not null) { VoucherPrintService.Print(purchaseReturn, mode); return true; }
        return false;
    }

    /// <summary>
    /// Either code alone is enough to match, ignoring case. A blank code on the document never
    /// matches, so rows without codes cannot pick up documents that also lack them.
    /// </summary>
    private static bool SameVoucher(string? entryCode, string? voucherCode, ReportRow row)
    {
        return (!string.IsNullOrWhiteSpace(entryCode) && string.Equals(entryCode, row.EntryCode, StringComparison.OrdinalIgnoreCase))
            || (!string.IsNullOrWhiteSpace(voucherCode) && string.Equals(voucherCode, row.VoucherCode, StringComparison.OrdinalIgnoreCase));
    }
}

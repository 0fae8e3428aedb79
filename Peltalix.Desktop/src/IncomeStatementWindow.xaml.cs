/*
 * Builds an income statement from the stored general-journal rows and the chart of accounts.
 * LoadData reads both from disk, and ApplyFilter reads the date range and the two combo filters.
 * For revenue, cost of sales and expenses it collects the period totals per account and derives
 * gross and net profit. It shows five summary rows in the grid, each with a signed amount placed
 * in either the Debit or the Credit column. The per-section detail lists are kept in _detailsMap
 * so DetailsButton_Click can open them for the last filter run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Peltalix.Desktop.Models;
using Peltalix.Desktop.Services;

namespace Peltalix.Desktop;

public partial class IncomeStatementWindow : Window
{
    private const string GeneralFileName = "general-journal.json";

    private readonly LocalDataStoreService _storeService = new();
    private readonly ChartOfAccountsService _chartService = new();
    /// <summary>
    /// Keyed by section id ("revenue", "cogs", "expenses"), rebuilt on every ApplyFilter and read
    /// only by DetailsButton_Click.
    /// </summary>
    private readonly Dictionary<string, List<FinancialStatementDetailRow>> _detailsMap = new();
    private List<GeneralJournalRowRecord> _rows = new();
    private List<AccountingAccount> _accounts = new();

    public IncomeStatementWindow()
    {
        InitializeComponent();

        // Only fills a date the markup left empty, so the first statement covers today alone.
        if (!FromDatePicker.SelectedDate.HasValue) FromDatePicker.SelectedDate = DateTime.Today;
        if (!ToDatePicker.SelectedDate.HasValue) ToDatePicker.SelectedDate = DateTime.Today;

        Loaded += IncomeStatementWindow_Loaded;
    }

    private void IncomeStatementWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // Set before LoadData so ApplyFilter reads these selections rather than its fallbacks.
        AccountTypeComboBox.SelectedIndex = 0;
        ZeroBalancesComboBox.SelectedIndex = 1;
        LoadData();
    }

    private void LoadData()
    {
        // Re-reads the files each time, so rows added elsewhere appear only after a load.
        _rows = _storeService.LoadList<GeneralJournalRowRecord>(GeneralFileName);
        _accounts = _chartService.Load();
        ApplyFilter();
    }

    private void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        // Unlike the filter button, this also resets every filter to its default before reloading
        // from disk.
        FromDatePicker.SelectedDate = DateTime.Today;
        ToDatePicker.SelectedDate = DateTime.Today;
        AccountTypeComboBox.SelectedIndex = 0;
        ZeroBalancesComboBox.SelectedIndex = 1;
        LoadData();
    }

    private void ApplyFilterButton_Click(object sender, RoutedEventArgs e)
    {
        // Works on the rows already in memory without re-reading the files.
        ApplyFilter();
    }

    // ────────────────────────────────────────────────────────────────────────
    // منطق الفلترة الرئيسي
    // ────────────────────────────────────────────────────────────────────────
    private void ApplyFilter()
    {
        // Any choice other than "رئيسي" switches to sub-account mode, and an empty combo falls
        // back to main mode.
        bool showMainAccounts    = GetSelectedComboValue(AccountTypeComboBox, "رئيسي") == "رئيسي";
        // An unrecognised text ends up in the default branch of ShouldIncludeBalanceRow, which
        // shows non-zero rows only.
        string zeroBalanceMode   = GetSelectedComboValue(ZeroBalancesComboBox, "أرصدة فقط");
        DateTime? fromDate       = FromDatePicker.SelectedDate;
        DateTime? toDate         = ToDatePicker.SelectedDate;

        _detailsMap.Clear();

        // The section names are account Ids whose children carry them as ParentId.
        var revenueDetails  = BuildSectionDetails("revenue", showMainAccounts, fromDate, toDate, zeroBalanceMode);
        var cogsDetails     = BuildSectionDetails("cogs",    showMainAccounts, fromDate, toDate, zeroBalanceMode);
        var expensesDetails = BuildSectionDetails("expenses",showMainAccounts, fromDate, toDate, zeroBalanceMode);

        _detailsMap["revenue"]  = revenueDetails;
        _detailsMap["cogs"]     = cogsDetails;
        _detailsMap["expenses"] = expensesDetails;

        // Example: revenue credit 1000 and debit 0 give net 1000, shown as Credit 1000.
        var revenueRow  = BuildNormalBalanceRow("الإيرادات",      revenueDetails,  normalCredit: true,  detailKey: "revenue");
        // Example: cost debit 500 and credit 100 give normal net 400, which is negated to -400 and
        // shown as Debit 400.
        var cogsRow     = BuildNormalBalanceRow("تكلفة المبيعات", cogsDetails,     normalCredit: false, detailKey: "cogs");

        // Example: revenue net 1000 minus cost net 400 gives 600, shown as Credit; a loss would
        // come out negative and land in Debit.
        decimal grossNet       = GetNormalNet(revenueDetails, true) - GetNormalNet(cogsDetails, false);
        var grossProfitRow     = BuildSignedRow("مجمل الربح / الخسارة", grossNet);

        var expensesRow        = BuildNormalBalanceRow("المصروفات", expensesDetails, normalCredit: false, detailKey: "expenses");

        // Example: gross 600 minus expenses net 250 gives 350.
        decimal netIncome      = grossNet - GetNormalNet(expensesDetails, false);
        var netIncomeRow       = BuildSignedRow("صافي الربح / الخسارة", netIncome);

        var rows = new List<FinancialStatementRow>
        {
            revenueRow,
            cogsRow,
            grossProfitRow,
            expensesRow,
            netIncomeRow
        };

        // The gross and net rows have an empty DetailKey and HasDetails false, so they have no
        // entry in _detailsMap.
        RecordsDataGrid.ItemsSource = rows;
    }

    // ─────────────────────────────────────────────────────────────────────────
    // بناء تفاصيل قسم واحد مع الفلترة حسب تاريخ الفترة والأرصدة الصفرية
    // ─────────────────────────────────────────────────────────────────────────
    private List<FinancialStatementDetailRow> BuildSectionDetails(
        string rootId,
        bool showMainAccounts,
        DateTime? fromDate,
        DateTime? toDate,
        string zeroBalanceMode)
    {
        // Main mode lists the accounts directly under the section: a main account's balance rolls
        // up all leaf accounts beneath it, so main accounts nested deeper are counted through
        // their parent, and a sub-account there is listed as itself.
        var accounts = showMainAccounts
            ? GetImmediateMainAccounts(rootId)
            : GetDescendantSubAccounts(rootId);

        // The zero filter runs after the period totals are summed, so zero means zero within the
        // chosen dates.
        return accounts
            .Select(account => BuildDetailRow(account, fromDate, toDate))
            .Where(detail => ShouldIncludeBalanceRow(detail.Debit, detail.Credit, zeroBalanceMode))
            .ToList();
    }

    private static bool ShouldIncludeBalanceRow(decimal debit, decimal credit, string zeroBalanceMode)
    {
        // An account whose debit and credit are equal but non-zero is not zero here and still
        // shows in the default mode.
        bool isZero = debit == 0m && credit == 0m;

        return zeroBalanceMode switch
        {
            "أرصدة صفرية فقط" => isZero,
            "كلاهما"          => true,
            _                 => !isZero
        };
    }

    // ─────────────────────────────────────────────────────────────────────────
    // البناء من تفاصيل الحسابات بعد تطبيق فلتر الفترة
    // ─────────────────────────────────────────────────────────────────────────
    private FinancialStatementDetailRow BuildDetailRow(
        AccountingAccount account,
        DateTime? fromDate,
        DateTime? toDate)
    {
        // الحسابات الفرعية لا يوجد لها حسابات فرعية -> نطابق بحساب واحد فقط
        HashSet<string> targetIds = account.AccountType == "رئيسي"
            ? GetDescendantSubAccounts(account.Id).Select(child => child.Id).ToHashSet()
            : new HashSet<string> { account.Id };

        // Both bounds compare dates only and are inclusive, and a missing bound leaves that side
        // open.
        var lines = _rows
            .Where(row => targetIds.Contains(row.AccountId)
                          && (!fromDate.HasValue || row.MovementDate.Date >= fromDate.Value.Date)
                          && (!toDate.HasValue   || row.MovementDate.Date <= toDate.Value.Date))
            .ToList();

        return new FinancialStatementDetailRow
        {
            AccountCode = account.AccountCode,
            AccountName = account.ArabicName,
            Debit       = lines.Sum(row => row.Debit),
            Credit      = lines.Sum(row => row.Credit)
        };
    }

    // ─────────────────────────────────────────────────────────────────────────
    // الحسابات الرئيسية المباشرة تحت قسم (مستوى 1)
    // ─────────────────────────────────────────────────────────────────────────
    private List<AccountingAccount> GetImmediateMainAccounts(string rootId)
    {
        // Direct children of either type are kept, ordered by code; children of any other type are
        // dropped.
        return _accounts
            .Where(account => account.ParentId == rootId && account.AccountType is "رئيسي" or "فرعي")
            .OrderBy(account => account.AccountCode)
            .ToList();
    }

    // ─────────────────────────────────────────────────────────────────────────
    // جميع الحسابات الفرعية المنبثقة من قسم
    // ─────────────────────────────────────────────────────────────────────────
    private List<AccountingAccount> GetDescendantSubAccounts(string rootId)
    {
        // Depth-first: each sub account comes before its own descendants, and siblings follow code
        // order.
        var results = new List<AccountingAccount>();

        foreach (var account in _accounts.Where(account => account.ParentId == rootId).OrderBy(account => account.AccountCode))
        {
            if (account.AccountType == "فرعي")
            {
                results.Add(account);
            }

            // Recurses under every child whatever its type, so sub accounts nested under sub
            // accounts are also collected.
            results.AddRange(GetDescendantSubAccounts(account.Id));
        }

        return results;
    }

    // ─────────────────────────────────────────────────────────────────────────
    // الرصيد الطبيعي = الدائن - المدين (للإيرادات) أو المدين - الدائن (للمصروفات)
    // ─────────────────────────────────────────────────────────────────────────
    private static decimal GetNormalNet(
        IEnumerable<FinancialStatementDetailRow> details,
        bool normalCredit)
    {
        // Sums only the rows that passed the zero-balance filter.
        decimal debit  = details.Sum(detail => detail.Debit);
        decimal credit = details.Sum(detail => detail.Credit);
        return normalCredit ? credit - debit : debit - credit;
    }

    // ─────────────────────────────────────────────────────────────────────────
    // بناء صف ملخصي لقسم معين
    // ─────────────────────────────────────────────────────────────────────────
    private static FinancialStatementRow BuildNormalBalanceRow(
        string accountName,
        List<FinancialStatementDetailRow> details,
        bool normalCredit,
        string detailKey)
    {
        decimal net = GetNormalNet(details, normalCredit);
        // Negating debit-normal sections makes a normal balance land in the Debit column, while
        // revenue's normal balance lands in Credit.
        return BuildSignedRow(accountName, normalCredit ? net : -net, detailKey: detailKey, hasDetails: true);
    }

    private static FinancialStatementRow BuildSignedRow(
        string accountName,
        decimal net,
        string detailKey = "",
        bool hasDetails  = false)
    {
        // A net of 0 leaves both columns 0.
        return new FinancialStatementRow
        {
            AccountName = accountName,
            Debit       = net < 0 ? Math.Abs(net) : 0m,
            Credit      = net > 0 ? net           : 0m,
            DetailKey   = detailKey,
            HasDetails  = hasDetails
        };
    }

    // ─────────────────────────────────────────────────────────────────────────
    // زر العرض في صف الملخص → عرض نافذة التفاصيل
    // ─────────────────────────────────────────────────────────────────────────
    private void DetailsButton_Click(object sender, RoutedEventArgs e)
    {
        // The sender's Tag must hold a key stored by the last ApplyFilter; anything else does
        // nothing.
        if (sender is not FrameworkElement element
            || element.Tag is not string detailKey
            || !_detailsMap.TryGetValue(detailKey, out var details))
        {
            return;
        }

        string title = detailKey switch
        {
            "revenue"  => "تفاصيل الإيرادات",
            "cogs"     => "تفاصيل تكلفة المبيعات",
            "expenses" => "تفاصيل المصروفات",
            _          => "تفاصيل القائمة"
        };

        // The dialog gets the same list held in _detailsMap, and ShowDialog blocks until it is
        // closed.
        var window = new FinancialStatementDetailsWindow(title, details)
        {
            Owner = this
        };

        window.ShowDialog();
    }

    // ─────────────────────────────────────────────────────────────────────────
    // مساعد: استخراج القيمة المحددة من ComboBox
    // ─────────────────────────────────────────────────────────────────────────
    private static string GetSelectedComboValue(ComboBox comboBox, string fallback)
    {
        // Items must be ComboBoxItems with string content; otherwise the trimmed Text is used,
        // then the fallback.
        if (comboBox.SelectedItem is ComboBoxItem item
            && item.Content is string value)
        {
            return value;
        }

        return string.IsNullOrWhiteSpace(comboBox.Text)
            ? fallback
            : comboBox.Text.Trim();
    }
}

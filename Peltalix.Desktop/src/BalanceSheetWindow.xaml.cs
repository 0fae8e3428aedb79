/*
 * Builds a balance sheet from general journal rows and the chart of accounts, both loaded into the
 * `_rows` and `_accounts` fields. `ApplyFilter` reads the filter controls and computes the asset,
 * liability and equity balances cumulatively up to one end date. It also computes net income for
 * the from–to period out of the revenue, cogs and expenses trees. It then shows six summary rows.
 * The per-section detail lists are kept in `_detailsMap` so the details button can open them
 * later. `LoadData` must have filled `_rows` and `_accounts` before `ApplyFilter` can give
 * non-empty results.
 */
using Peltalix.Desktop.Models;
using Peltalix.Desktop.Services;
using System.Windows;
using System.Windows.Controls;

namespace Peltalix.Desktop;

public partial class BalanceSheetWindow : Window
{
    /// <summary>
    /// Name of the file that `LoadData` reads the journal rows from through the store service.
    /// </summary>
    private const string GeneralFileName = "general-journal.json";

    private readonly LocalDataStoreService _storeService = new();
    private readonly ChartOfAccountsService _chartService = new();
    /// <summary>
    /// Detail rows per section, keyed by the same strings the summary rows carry as `DetailKey`.
    /// Rebuilt on every filter run.
    /// </summary>
    private readonly Dictionary<string, List<FinancialStatementDetailRow>> _detailsMap = new();

    private List<GeneralJournalRowRecord> _rows = [];
    private List<AccountingAccount> _accounts = [];

    public BalanceSheetWindow()
    {
        InitializeComponent();

        // Both pickers default to today when the markup leaves them empty, so a first run covers
        // only today's movements for net income.
        if (!FromDatePicker.SelectedDate.HasValue)
            FromDatePicker.SelectedDate = DateTime.Today;

        if (!ToDatePicker.SelectedDate.HasValue)
            ToDatePicker.SelectedDate = DateTime.Today;

        Loaded += BalanceSheetWindow_Loaded;
    }

    private void BalanceSheetWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // The combo selections are set before `LoadData`, because `ApplyFilter` reads them to
        // choose the account level and the zero-balance mode.
        AccountTypeComboBox.SelectedIndex = 0;
        ZeroBalancesComboBox.SelectedIndex = 1;
        LoadData();
    }

    private void LoadData()
    {
        _rows = _storeService.LoadList<GeneralJournalRowRecord>(GeneralFileName);
        _accounts = _chartService.Load();
        ApplyFilter();
    }

    /// <summary>
    /// Resets every filter to its startup value and reloads both sources, so edits saved elsewhere
    /// show up.
    /// </summary>
    private void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        FromDatePicker.SelectedDate = DateTime.Today;
        ToDatePicker.SelectedDate = DateTime.Today;
        AccountTypeComboBox.SelectedIndex = 0;
        ZeroBalancesComboBox.SelectedIndex = 1;
        LoadData();
    }

    private void ApplyFilterButton_Click(object sender, RoutedEventArgs e) => ApplyFilter();

    private void ApplyFilter()
    {
        var showMainAccounts = GetSelectedComboValue(AccountTypeComboBox, "رئيسي") == "رئيسي";
        var zeroBalanceMode = GetSelectedComboValue(ZeroBalancesComboBox, "أرصدة فقط");
        var fromDate = FromDatePicker.SelectedDate;
        var toDate = ToDatePicker.SelectedDate;
        // When the to-date is cleared, the cutoff falls back to the latest movement date. With no
        // rows at all, `Max` over the nullable dates yields null, and then no cutoff is applied.
        var effectiveEndDate = toDate ?? _rows.Select(row => (DateTime?)row.MovementDate.Date).Max();

        // Cleared first so a details button never opens lists left over from an earlier filter.
        _detailsMap.Clear();

        var assetDetails = BuildBalanceDetails("assets", showMainAccounts, effectiveEndDate, zeroBalanceMode);
        var liabilityDetails = BuildBalanceDetails("liabilities", showMainAccounts, effectiveEndDate, zeroBalanceMode);
        var equityDetails = BuildBalanceDetails("equity", showMainAccounts, effectiveEndDate, zeroBalanceMode);

        _detailsMap["assets"] = assetDetails;
        _detailsMap["liabilities"] = liabilityDetails;
        _detailsMap["equity"] = equityDetails;

        // Assets are debit-normal, while liabilities and equity are credit-normal, so each total
        // comes out positive for its usual balance.
        var assets = GetNormalNet(assetDetails, false);
        var liabilities = GetNormalNet(liabilityDetails, normalCredit: true);
        var equity = GetNormalNet(equityDetails, normalCredit: true);
        var netIncome = ComputeNetIncome(fromDate, toDate);
        var liabilitiesAndEquity = liabilities + equity + netIncome;

        // Assets are passed negated so that `BuildSignedRow` puts them in the debit column. For
        // example, assets of 500 give a net of -500, which shows as a debit of 500. The last row
        // is zero when both sides balance.
        var rows = new List<FinancialStatementRow>
        {
            BuildSignedRow("الأصول", -assets, "assets", hasDetails: true),
            BuildSignedRow("الخصوم", liabilities, "liabilities", hasDetails: true),
            BuildSignedRow("حقوق الملكية", equity, "equity", hasDetails: true),
            BuildSignedRow("صافي الربح / الخسارة", netIncome),
            BuildSignedRow("إجمالي الخصوم وحقوق الملكية", liabilitiesAndEquity),
            BuildSignedRow("الفرق", liabilitiesAndEquity - assets)
        };

        RecordsDataGrid.ItemsSource = rows;
    }

    private List<FinancialStatementDetailRow> BuildBalanceDetails(
        string rootId,
        bool showMainAccounts,
        DateTime? effectiveEndDate,
        string zeroBalanceMode)
    {
        // Main mode lists only the direct main-type children of the root. The other mode lists
        // every sub-type account anywhere under it.
        var accounts = showMainAccounts
            ? GetImmediateMainAccounts(rootId)
            : GetDescendantSubAccounts(rootId);

        return accounts
            .Select(account => BuildBalanceDetailRow(account, effectiveEndDate))
            .Where(detail => ShouldIncludeBalanceRow(detail.Debit, detail.Credit, zeroBalanceMode))
            .ToList();
    }

    /// <summary>
    /// A row counts as zero only when both sums are zero. Debit 100 with credit 100 is kept in the
    /// default mode. Any mode text other than the two named ones, including the fallback, hides
    /// zero rows.
    /// </summary>
    private static bool ShouldIncludeBalanceRow(decimal debit, decimal credit, string zeroBalanceMode)
    {
        var isZeroRow = debit == 0 && credit == 0;

        return zeroBalanceMode switch
        {
            "أرصدة صفرية فقط" => isZeroRow,
            "كلاهما" => true,
            _ => !isZeroRow
        };
    }

    private FinancialStatementDetailRow BuildBalanceDetailRow(AccountingAccount account, DateTime? effectiveEndDate)
    {
        // A main account totals the rows of all its descendant sub accounts. Rows posted straight
        // to the main account's own id are not counted.
        var targetIds = account.AccountType == "رئيسي"
            ? GetDescendantSubAccounts(account.Id).Select(child => child.Id).ToHashSet()
            : [account.Id];

        var scopedRows = _rows
            .Where(row => targetIds.Contains(row.AccountId)
                          && (!effectiveEndDate.HasValue || row.MovementDate.Date <= effectiveEndDate.Value.Date))
            .ToList();

        return new FinancialStatementDetailRow
        {
            AccountCode = account.AccountCode,
            AccountName = account.ArabicName,
            Debit = scopedRows.Sum(row => row.Debit),
            Credit = scopedRows.Sum(row => row.Credit)
        };
    }

    /// <summary>
    /// Net income covers only the from–to period. For example, revenue credits of 1000, cogs of 400
    /// and expenses of 250 give 350.
    /// </summary>
    private decimal ComputeNetIncome(DateTime? fromDate, DateTime? toDate)
    {
        var revenues = GetNormalNet(BuildPeriodDetails("revenue", fromDate, toDate), normalCredit: true);
        var cogs = GetNormalNet(BuildPeriodDetails("cogs", fromDate, toDate), normalCredit: false);
        var expenses = GetNormalNet(BuildPeriodDetails("expenses", fromDate, toDate), normalCredit: false);
        return revenues - cogs - expenses;
    }

    /// <summary>
    /// Period details are never passed through the zero-balance filter.
    /// </summary>
    private List<FinancialStatementDetailRow> BuildPeriodDetails(string rootId, DateTime? fromDate, DateTime? toDate)
    {
        return GetDescendantSubAccounts(rootId)
            .Select(account => BuildPeriodDetailRow(account, fromDate, toDate))
            .ToList();
    }

    private FinancialStatementDetailRow BuildPeriodDetailRow(AccountingAccount account, DateTime? fromDate, DateTime? toDate)
    {
        var scopedRows = _rows
            .Where(row => row.AccountId == account.Id
                          && (!fromDate.HasValue || row.MovementDate.Date >= fromDate.Value.Date)
                          && (!toDate.HasValue || row.MovementDate.Date <= toDate.Value.Date))
            .ToList();

        return new FinancialStatementDetailRow
        {
            AccountCode = account.AccountCode,
            AccountName = account.ArabicName,
            Debit = scopedRows.Sum(row => row.Debit),
            Credit = scopedRows.Sum(row => row.Credit)
        };
    }

    /// <summary>
    /// Sorted by account code so the details list follows the chart order.
    /// </summary>
    private List<AccountingAccount> GetImmediateMainAccounts(string rootId)
    {
        return _accounts
            .Where(account => account.ParentId == rootId && account.AccountType == "رئيسي")
            .OrderBy(account => account.AccountCode)
            .ToList();
    }

    /// <summary>
    /// Depth-first walk that sorts the children at each level by code. It recurses into every
    /// child, sub-type or not, and collects only the sub-type accounts.
    /// </summary>
    private List<AccountingAccount> GetDescendantSubAccounts(string rootId)
    {
        var result = new List<AccountingAccount>();

        foreach (var child in _accounts.Where(account => account.ParentId == rootId).OrderBy(account => account.AccountCode))
        {
            if (child.AccountType == "فرعي")
            {
                result.Add(child);
            }

            result.AddRange(GetDescendantSubAccounts(child.Id));
        }

        return result;
    }

    /// <summary>
    /// For example, debits of 700 and credits of 200 give 500 when debit-normal and -500 when
    /// credit-normal.
    /// </summary>
    private static decimal GetNormalNet(IEnumerable<FinancialStatementDetailRow> details, bool normalCredit)
    {
        var debit = details.Sum(detail => detail.Debit);
        var credit = details.Sum(detail => detail.Credit);
        return normalCredit ? credit - debit : debit - credit;
    }
    /// <summary>
    /// A negative net goes to the debit column and a positive one to the credit column. A zero net
    /// leaves both at 0.
    /// </summary>
    private static FinancialStatementRow BuildSignedRow(
    string accountName,
    decimal net,
    string detailKey = "",
    bool hasDetails = false)
    {
        return new FinancialStatementRow
        {
            AccountName = accountName,
            Debit = net < 0 ? Math.Abs(net) : 0,
            Credit = net > 0 ? net : 0,
            DetailKey = detailKey,
            HasDetails = hasDetails
        };
    }
    /// <summary>
    /// The button's `Tag` must hold a section key present in `_detailsMap`. Otherwise the click
    /// does nothing.
    /// </summary>
    private void DetailsButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement element ||
            element.Tag is not string detailKey ||
            !_detailsMap.TryGetValue(detailKey, out var details))
        {
            return;
        }

        var title = detailKey switch
        {
            "assets" => "تفاصيل الأصول",
            "liabilities" => "تفاصيل الخصوم",
            "equity" => "تفاصيل حقوق الملكية",
            _ => "تفاصيل القائمة"
        };

        // Owned by this window and shown modally, so the map is not rebuilt while the details are
        // open.
        var window = new FinancialStatementDetailsWindow(title, details)
        {
            Owner = this
        };

        window.ShowDialog();
    }

    /// <summary>
    /// Prefers the selected item's string content, then the trimmed typed text, and last of all the
    /// fallback.
    /// </summary>
    private static string GetSelectedComboValue(ComboBox comboBox, string fallback)
    {
        if (comboBox.SelectedItem is ComboBoxItem item && item.Content is string content)
        {
            return content;
        }

        return string.IsNullOrWhiteSpace(comboBox.Text) ? fallback : comboBox.Text.Trim();
    }
}

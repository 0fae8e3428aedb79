/*
 * Builds a trial balance for a date range from journal rows stored on disk and from the chart of
 * accounts, both loaded once when the window opens. Every filter action goes through ApplyFilter,
 * which builds rows either per sub account or per main account, depending on the account-type
 * combo box. It then binds those rows to the grid and writes the column totals to the text boxes.
 * Each row splits an account's entries into those before the start date (opening amounts) and
 * those inside the range, and derives a debit or credit closing balance from both. Main-account
 * rows gather the entries of every sub account found below them in the ParentId tree.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Peltalix.Desktop.Models;
using Peltalix.Desktop.Services;

namespace Peltalix.Desktop;

public partial class TrialBalanceWindow : Window
{
    private const string GeneralFileName = "general-journal.json";
    private readonly LocalDataStoreService _storeService = new();
    private readonly ChartOfAccountsService _chartService = new();
    /// <summary>
    /// Filled only in the Loaded handler, so any filtering before then works on empty lists and
    /// yields an empty grid.
    /// </summary>
    private List<GeneralJournalRowRecord> _rows = new();
    private List<AccountingAccount> _accounts = new();

    public TrialBalanceWindow()
    {
        InitializeComponent();

        // Both ends of the range default to today only when the XAML left them unset.
        if (!FromDatePicker.SelectedDate.HasValue)
        {
            FromDatePicker.SelectedDate = System.DateTime.Today;
        }

        if (!ToDatePicker.SelectedDate.HasValue)
        {
            ToDatePicker.SelectedDate = System.DateTime.Today;
        }

        Loaded += TrialBalanceWindow_Loaded;
    }

    private void TrialBalanceWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // Both lists must be loaded before ApplyFilter runs, because every row is built from them.
        _rows = _storeService.LoadList<GeneralJournalRowRecord>(GeneralFileName);
        _accounts = _chartService.Load();
        AccountTypeComboBox.SelectedIndex = 1;
        ApplyFilter();
    }

    private void AccountTypeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Skips selection changes raised before the window has loaded, such as an initial
        // selection set while the XAML is applied, when no data is in memory yet.
        if (!IsLoaded) return;
        ApplyFilter();
    }

    private void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        // Resets the dates and the account type to their defaults and rebuilds from the lists
        // already in memory; nothing is reread from disk.
        FromDatePicker.SelectedDate = System.DateTime.Today;
        ToDatePicker.SelectedDate = System.DateTime.Today;
        AccountTypeComboBox.SelectedIndex = 1;
        ApplyFilter();
    }

    private void ApplyFilterButton_Click(object sender, RoutedEventArgs e)
        => ApplyFilter();

    private void ApplyFilter()
    {
        // Uses the selected item's content, then any typed text, and falls back to the sub-account
        // type label when both are empty.
        var accountType = (AccountTypeComboBox.SelectedItem as ComboBoxItem)?.Content?.ToString()
                          ?? (string.IsNullOrWhiteSpace(AccountTypeComboBox.Text) ? "فرعي" : AccountTypeComboBox.Text.Trim());

        var fromDate = FromDatePicker.SelectedDate;
        var toDate = ToDatePicker.SelectedDate;

        // Only the exact main-account label selects main rows; any other text, including unknown
        // typed values, gives sub-account rows.
        var rows = accountType == "رئيسي"
            ? BuildMainAccountRows(fromDate, toDate)
            : BuildSubAccountRows(fromDate, toDate);

        RecordsDataGrid.ItemsSource = rows;
        UpdateTotals(rows);
    }

    private List<TrialBalanceRow> BuildSubAccountRows(System.DateTime? fromDate, System.DateTime? toDate)
    {
        // Limiting the list to sub accounts with journal rows also ensures that BuildRowForRows
        // always receives a non-empty list.
        var accountIdsWithEntries = _rows.Select(row => row.AccountId).Distinct().ToHashSet();

        var subAccounts = _accounts
            .Where(account => account.AccountType == "فرعي" && accountIdsWithEntries.Contains(account.Id))
            .OrderBy(account => account.AccountCode)
            .ToList();

        return subAccounts
            .Select(account => BuildRowForAccount(account.AccountCode, account.ArabicName, account.Id, fromDate, toDate))
            .Where(row => HasValues(row))
            .ToList();
    }

    private List<TrialBalanceRow> BuildMainAccountRows(System.DateTime? fromDate, System.DateTime? toDate)
    {
        var mainAccounts = _accounts
            .Where(account => account.AccountType == "رئيسي")
            .OrderBy(account => account.AccountCode)
            .ToList();

        var rows = new List<TrialBalanceRow>();

        foreach (var mainAccount in mainAccounts)
        {
            // A main account with no sub accounts anywhere below it, or whose sub accounts have no
            // entries, gets no row.
            var subAccountIds = GetDescendantSubAccountIds(mainAccount.Id);
            if (subAccountIds.Count == 0)
            {
                continue;
            }

            var accountRows = _rows.Where(row => subAccountIds.Contains(row.AccountId)).ToList();
            if (accountRows.Count == 0)
            {
                continue;
            }

            rows.Add(BuildRowForRows(mainAccount.AccountCode, mainAccount.ArabicName, accountRows, fromDate, toDate));
        }

        return rows.Where(HasValues).ToList();
    }

    /// <summary>
    /// Drops rows whose six amounts are all zero, for example an account whose only entries fall
    /// after the end date.
    /// </summary>
    private static bool HasValues(TrialBalanceRow row)
        => row.PreviousDebit != 0m
           || row.PreviousCredit != 0m
           || row.TotalDebit != 0m
           || row.TotalCredit != 0m
           || row.BalanceDebit != 0m
           || row.BalanceCredit != 0m;

    private TrialBalanceRow BuildRowForAccount(string accountCode, string accountName, string accountId, System.DateTime? fromDate, System.DateTime? toDate)
    {
        var accountRows = _rows.Where(row => row.AccountId == accountId).ToList();
        return BuildRowForRows(accountCode, accountName, accountRows, fromDate, toDate);
    }

    private TrialBalanceRow BuildRowForRows(string accountCode, string accountName, List<GeneralJournalRowRecord> accountRows, System.DateTime? fromDate, System.DateTime? toDate)
    {
        // Example: with a range of 1 to 31 March, a February debit of 100 counts as previous, a
        // March credit of 30 counts as current, and an April debit of 50 counts as neither. The
        // balance is then 70, shown as BalanceDebit. With no start date, nothing counts as
        // previous.
        var previousRows = fromDate.HasValue ? accountRows.Where(row => row.MovementDate.Date < fromDate.Value.Date).ToList() : new List<GeneralJournalRowRecord>();
        var currentRows = accountRows.Where(row =>
            (!fromDate.HasValue || row.MovementDate.Date >= fromDate.Value.Date) &&
            (!toDate.HasValue || row.MovementDate.Date <= toDate.Value.Date)).ToList();

        var allRows = accountRows;

        var previousDebit = previousRows.Sum(row => row.Debit);
        var previousCredit = previousRows.Sum(row => row.Credit);
        var totalDebit = currentRows.Sum(row => row.Debit);
        var totalCredit = currentRows.Sum(row => row.Credit);
        // The closing balance is the opening amounts plus the period amounts, so rows after toDate
        // are not included.
        var balance = (previousDebit + totalDebit) - (previousCredit + totalCredit);
        // The row date is the latest entry inside the range; failing that, the start date; failing
        // that, the latest entry overall. The callers pass only non-empty lists, so that last Max
        // has entries to work on.
        return new TrialBalanceRow
        {
            MovementDate = currentRows.Count > 0 ? currentRows.Max(row => row.MovementDate) : (fromDate ?? allRows.Max(row => row.MovementDate)),
            AccountCode = accountCode,
            AccountName = accountName,
            PreviousDebit = previousDebit,
            PreviousCredit = previousCredit,
            TotalDebit = totalDebit,
            TotalCredit = totalCredit,
            BalanceDebit = balance > 0 ? balance : 0m,
            BalanceCredit = balance < 0 ? System.Math.Abs(balance) : 0m
        };
    }

    private void UpdateTotals(List<TrialBalanceRow> rows)
    {
        var totalPreviousDebit = rows.Sum(row => row.PreviousDebit);
        var totalPreviousCredit = rows.Sum(row => row.PreviousCredit);
        var totalDebit = rows.Sum(row => row.TotalDebit);
        var totalCredit = rows.Sum(row => row.TotalCredit);
        var totalBalanceDebit = rows.Sum(row => row.BalanceDebit);
        var totalBalanceCredit = rows.Sum(row => row.BalanceCredit);
        // The period and account balances are credit minus debit, the reverse sign of each row's
        // balance. For example, debits of 500 and credits of 300 show as -200.
        var periodBalance = totalCredit - totalDebit;
        var accountBalance = totalBalanceCredit - totalBalanceDebit;

        TotalPreviousDebitTextBox.Text = AccountingNumberFormatter.Format(totalPreviousDebit);
        TotalPreviousCreditTextBox.Text = AccountingNumberFormatter.Format(totalPreviousCredit);
        TotalDebitTextBox.Text = AccountingNumberFormatter.Format(totalDebit);
        TotalCreditTextBox.Text = AccountingNumberFormatter.Format(totalCredit);
        TotalBalanceDebitTextBox.Text = AccountingNumberFormatter.Format(totalBalanceDebit);
        TotalBalanceCreditTextBox.Text = AccountingNumberFormatter.Format(totalBalanceCredit);
        PeriodBalanceTextBox.Text = AccountingNumberFormatter.Format(periodBalance);
        AccountBalanceTextBox.Text = AccountingNumberFormatter.Format(accountBalance);
    }

    /// <summary>
    /// Walks the ParentId tree depth first and collects sub-account ids at any depth. It also
    /// descends through children that are not sub accounts, so sub accounts under nested main
    /// accounts count toward every main account above them.
    /// </summary>
    private HashSet<string> GetDescendantSubAccountIds(string parentId)
    {
        var descendantIds = new HashSet<string>();
        var directChildren = _accounts.Where(account => account.ParentId == parentId).ToList();

        foreach (var child in directChildren)
        {
            if (child.AccountType == "فرعي")
            {
                descendantIds.Add(child.Id);
            }

            descendantIds.UnionWith(GetDescendantSubAccountIds(child.Id));
        }

        return descendantIds;
    }
}

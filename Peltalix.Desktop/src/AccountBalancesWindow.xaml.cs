/*
 * Shows a summary of journal movements for each main account over a date range, split into
 * opening, period and closing debit and credit. The Loaded handler reads the journal rows and the
 * chart of accounts once into fields, and every later filter works on those cached lists.
 * ApplyFilter resolves the chosen main account, BuildRows picks that account and its main-type
 * descendants, and BuildRowForRows sums each one's sub-account rows. UpdateTotals then adds up the
 * rows on display for the footer boxes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Peltalix.Desktop.Models;
using Peltalix.Desktop.Services;

namespace Peltalix.Desktop
{
    public partial class AccountBalancesWindow : Window
    {
        private const string GeneralFileName = "general-journal.json";
        private readonly LocalDataStoreService _storeService = new();
        private readonly ChartOfAccountsService _chartService = new();
        /// <summary>
        /// Filled only by the Loaded handler; the refresh and filter buttons reuse these lists and
        /// never read the store again.
        /// </summary>
        private List<GeneralJournalRowRecord> _rows = [];
        private List<AccountingAccount> _accounts = [];

        public AccountBalancesWindow()
        {
            InitializeComponent();

            // Dates default to today only when the markup left them unset, so the first view
            // covers just today's movements.
            if (!FromDatePicker.SelectedDate.HasValue)
                FromDatePicker.SelectedDate = DateTime.Today;
            if (!ToDatePicker.SelectedDate.HasValue)
                ToDatePicker.SelectedDate = DateTime.Today;

            Loaded += AccountBalancesWindow_Loaded;
        }

        private void AccountBalancesWindow_Loaded(object sender, RoutedEventArgs e)
        {
            _rows = _storeService.LoadList<GeneralJournalRowRecord>(GeneralFileName);
            _accounts = _chartService.Load();

            // Only accounts with the main type literal are offered, and the same literal limits
            // BuildRows and the typed search.
            MainAccountComboBox.ItemsSource = _accounts
                .Where(account => account.AccountType == "رئيسي")
                .OrderBy(account => account.AccountCode)
                .ToList();

            ApplyFilter();
        }

        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            // Resetting to no account makes ApplyFilter cover every main account again, still
            // using the cached journal rows.
            FromDatePicker.SelectedDate = DateTime.Today;
            ToDatePicker.SelectedDate = DateTime.Today;
            MainAccountComboBox.SelectedItem = null;
            // Text must be cleared as well, because ApplyFilter falls back to a text search
            // whenever nothing is selected.
            MainAccountComboBox.Text = string.Empty;
            ApplyFilter();
        }

        private void ApplyFilterButton_Click(object sender, RoutedEventArgs e)
        {
            ApplyFilter();
        }

        private void ApplyFilter()
        {
            var fromDate = FromDatePicker.SelectedDate;
            var toDate = ToDatePicker.SelectedDate;
            var selectedAccount = MainAccountComboBox.SelectedItem as AccountingAccount;

            // Typed text picks the first main account, in chart order rather than code order,
            // whose code or either name contains it ignoring case; typing "cash" with no match
            // leaves selectedAccount null, which shows all main accounts.
            if (selectedAccount == null && !string.IsNullOrWhiteSpace(MainAccountComboBox.Text))
            {
                var searchText = MainAccountComboBox.Text.Trim();
                selectedAccount = _accounts.FirstOrDefault(account =>
                    account.AccountType == "رئيسي" &&
                    (account.AccountCode.Contains(searchText, StringComparison.OrdinalIgnoreCase) ||
                     account.ArabicName.Contains(searchText, StringComparison.OrdinalIgnoreCase) ||
                     account.EnglishName.Contains(searchText, StringComparison.OrdinalIgnoreCase)));
            }

            // A null id means no account filter, so every main account with movements is built.
            var rows = BuildRows(selectedAccount?.Id, fromDate, toDate);
            RecordsDataGrid.ItemsSource = rows;
            UpdateTotals(rows);
        }

        private List<TrialBalanceRow> BuildRows(string? mainAccountId, DateTime? fromDate, DateTime? toDate)
        {
            // The selected account itself passes, since IsDescendantOf returns true when the start
            // id already equals the ancestor, and so do main accounts nested anywhere beneath it.
            var accountsToBuild = _accounts
                .Where(account => account.AccountType == "رئيسي")
                .Where(account => string.IsNullOrWhiteSpace(mainAccountId) || account.Id == mainAccountId || IsDescendantOf(account.Id, mainAccountId))
                .OrderBy(account => account.AccountCode)
                .ToList();

            var result = new List<TrialBalanceRow>();

            foreach (var account in accountsToBuild)
            {
                // Sub accounts are gathered at any depth, including below nested main accounts, so
                // such a movement counts in the row of every main ancestor.
                var subAccountIds = GetDescendantSubAccountIds(account.Id);
                if (subAccountIds.Count == 0)
                    continue;

                // Main accounts with no journal rows at all are skipped here, which lets
                // BuildRowForRows rely on accountRows being non-empty.
                var accountRows = _rows.Where(row => subAccountIds.Contains(row.AccountId)).ToList();
                if (accountRows.Count == 0)
                    continue;

                result.Add(BuildRowForRows(account.AccountCode, account.ArabicName, accountRows, fromDate, toDate));
            }

            // Rows whose six figures are all zero are dropped even though the account had journal
            // rows.
            return result.Where(HasValues).ToList();
        }

        private TrialBalanceRow BuildRowForRows(string accountCode, string accountName, List<GeneralJournalRowRecord> accountRows, DateTime? fromDate, DateTime? toDate)
        {
            // Example: from 1 March to 31 March with rows of debit 100 on 10 February, credit 40
            // on 5 March and debit 70 on 2 April gives previous debit 100, period credit 40, and
            // the April row is in neither set.
            var previousRows = fromDate.HasValue
                ? accountRows.Where(row => row.MovementDate.Date < fromDate.Value.Date).ToList()
                : [];

            var currentRows = accountRows.Where(row =>
                (!fromDate.HasValue || row.MovementDate.Date >= fromDate.Value.Date) &&
                (!toDate.HasValue || row.MovementDate.Date <= toDate.Value.Date)).ToList();

            var previousDebit = previousRows.Sum(row => row.Debit);
            var previousCredit = previousRows.Sum(row => row.Credit);
            var totalDebit = currentRows.Sum(row => row.Debit);
            var totalCredit = currentRows.Sum(row => row.Credit);
            // The closing balance is taken over the rows of the account up to toDate, so movements
            // dated after the range do not count. Example: debits 500 and credits 200 in total
            // give BalanceDebit 300 and BalanceCredit 0.
            var closingBalance = (previousDebit + totalDebit) - (previousCredit + totalCredit);

            return new TrialBalanceRow
            {
                MovementDate = currentRows.Count > 0
                    ? currentRows.Max(row => row.MovementDate)
                    : fromDate ?? accountRows.Max(row => row.MovementDate),
                AccountCode = accountCode,
                AccountName = accountName,
                PreviousDebit = previousDebit,
                PreviousCredit = previousCredit,
                TotalDebit = totalDebit,
                TotalCredit = totalCredit,
                BalanceDebit = closingBalance > 0 ? closingBalance : 0,
                BalanceCredit = closingBalance < 0 ? Math.Abs(closingBalance) : 0
            };
        }

        /// <summary>
        /// Walks ParentId links downward recursively, keeping only sub-type ids but descending
        /// through children of every type; the set removes duplicates.
        /// </summary>
        private HashSet<string> GetDescendantSubAccountIds(string parentId)
        {
            var result = new HashSet<string>();
            var children = _accounts.Where(account => account.ParentId == parentId).ToList();

            foreach (var child in children)
            {
                if (child.AccountType == "فرعي")
                    result.Add(child.Id);
                result.UnionWith(GetDescendantSubAccountIds(child.Id));
            }

            return result;
        }

        private void UpdateTotals(List<TrialBalanceRow> rows)
        {
            var totalPreviousDebit = rows.Sum(row => row.PreviousDebit);
            var totalPreviousCredit = rows.Sum(row => row.PreviousCredit);
            var totalDebit = rows.Sum(row => row.TotalDebit);
            var totalCredit = rows.Sum(row => row.TotalCredit);
            var totalBalanceDebit = rows.Sum(row => row.BalanceDebit);
            var totalBalanceCredit = rows.Sum(row => row.BalanceCredit);

            // Both results are credit minus debit, so a positive value means credits exceed
            // debits: period debit 300 and credit 500 give 200.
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
        /// Climbs ParentId links from accountId; it returns false when a parent id is blank or
        /// names no account in the chart.
        /// </summary>
        private bool IsDescendantOf(string accountId, string ancestorId)
        {
            var current = _accounts.FirstOrDefault(account => account.Id == accountId);
            while (current != null)
            {
                if (current.Id == ancestorId)
                    return true;
                if (string.IsNullOrWhiteSpace(current.ParentId))
                    return false;
                current = _accounts.FirstOrDefault(account => account.Id == current.ParentId);
            }

            return false;
        }

        /// <summary>
        /// A row is kept if any figure is non-zero, so debits and credits that cancel to a zero
        /// balance still show.
        /// </summary>
        private static bool HasValues(TrialBalanceRow row)
        {
            return row.PreviousDebit != 0 ||
                   row.PreviousCredit != 0 ||
                   row.TotalDebit != 0 ||
                   row.TotalCredit != 0 ||
                   row.BalanceDebit != 0 ||
                   row.BalanceCredit != 0;
        }
    }
}

/*
 * Builds a report of cash account balances. It loads the chart of accounts and the general
 * journal, and keeps only accounts under the cash-equivalent root and their journal rows. On each
 * filter change it sums debit minus credit per selected account within the chosen dates, then adds
 * a total row. `LoadData` fills the shared lists once when the window loads. The picker and the
 * refresh button only change `_selectedAccountIds` and the dates before re-running
 * `ApplyCurrentView`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Peltalix.Desktop.Models;
using Peltalix.Desktop.Services;

namespace Peltalix.Desktop;

public partial class CashBalancesReportWindow : Window
{
    private const string GeneralFileName = "general-journal.json";
    /// <summary>
    /// Chart node whose descendant sub-accounts are treated as cash; journal rows for any other
    /// account are dropped at load.
    /// </summary>
    private const string RootAccountId = "cash-equivalent";

    private readonly LocalDataStoreService _storeService = new();
    private readonly ChartOfAccountsService _chartService = new();
    /// <summary>
    /// Journal rows already limited to cash accounts and sorted by code, movement date and added
    /// time; they are loaded once and re-filtered for each view.
    /// </summary>
    private List<GeneralJournalRowRecord> _rows = [];
    private List<AccountingAccount> _accounts = [];
    private List<StatementAccountFilterItem> _accountItems = [];
    /// <summary>
    /// An empty set is read by `ApplyCurrentView` as every account, not as none.
    /// </summary>
    private HashSet<string> _selectedAccountIds = [];

    public CashBalancesReportWindow()
    {
        InitializeComponent();
        // Both dates default to today, so the first view shows only today's movements; a date
        // already set in markup is kept.
        if (!FromDatePicker.SelectedDate.HasValue) FromDatePicker.SelectedDate = DateTime.Today;
        if (!ToDatePicker.SelectedDate.HasValue) ToDatePicker.SelectedDate = DateTime.Today;
        Loaded += CashBalancesReportWindow_Loaded;
    }

    private void CashBalancesReportWindow_Loaded(object sender, RoutedEventArgs e)
    {
        LoadData();
    }

    private void LoadData()
    {
        _accounts = _chartService.Load();
        var accountIds = StatementReportDataService.GetDescendantSubAccountIds(_accounts, RootAccountId);
        // The same id set filters both the journal rows and the accounts offered in the picker.
        _rows = [.. _storeService.LoadList<GeneralJournalRowRecord>(GeneralFileName)
            .Where(row => accountIds.Contains(row.AccountId))
            .OrderBy(row => row.AccountCode)
            .ThenBy(row => row.MovementDate)
            .ThenBy(row => row.AddedTime)];
        // Picker items are only those descendant accounts whose `AccountType` equals the given
        // marker string, ordered by account code.
        _accountItems = [.. _accounts
            .Where(account => accountIds.Contains(account.Id) && account.AccountType == "فرعي")
            .OrderBy(account => account.AccountCode)
            .Select(account => new StatementAccountFilterItem
            {
                AccountId = account.Id,
                AccountCode = account.AccountCode,
                AccountName = account.ArabicName
            })];
        _selectedAccountIds = [.. _accountItems.Select(item => item.AccountId)];
        UpdateAccountsSelectorButton();
        ApplyCurrentView();
    }

    private void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        // Resets dates and selection only; it does not call `LoadData`, so the stored data is not
        // re-read.
        FromDatePicker.SelectedDate = DateTime.Today;
        ToDatePicker.SelectedDate = DateTime.Today;
        _selectedAccountIds = [.. _accountItems.Select(item => item.AccountId)];
        UpdateAccountsSelectorButton();
        ApplyCurrentView();
    }

    private void ApplyFilterButton_Click(object sender, RoutedEventArgs e) => ApplyCurrentView();

    private void OpenAccountsPickerButton_Click(object sender, RoutedEventArgs e)
    {
        var window = new AccountMultiSelectWindow(
            "اختيار الخزائن والبنوك",
            _accountItems,
            _selectedAccountIds,
            null,
            null,
            "المجموعة")
        {
            Owner = this
        };

        // Only a confirmed dialog replaces the selection; cancelling keeps the previous one.
        if (window.ShowDialog() == true)
        {
            _selectedAccountIds = [.. window.SelectedAccountIds];
            UpdateAccountsSelectorButton();
            ApplyCurrentView();
        }
    }

    private void UpdateAccountsSelectorButton()
    {
        var totalCount = _accountItems.Count;
        var selectedCount = _selectedAccountIds.Count;

        // Zero or all selected shows the generic label. One selected shows that item's
        // `DisplayName`, or the generic label if it is not found. Otherwise the count is shown,
        // e.g. 3 of 5 gives the count text with 3.
        AccountsSelectorButton.Content = selectedCount switch
        {
            0 => "عرض الخزائن والبنوك",
            _ when selectedCount >= totalCount => "عرض الخزائن والبنوك",
            1 => _accountItems.FirstOrDefault(item => item.AccountId == _selectedAccountIds.First())?.DisplayName ?? "عرض الخزائن والبنوك",
            _ => $"تم اختيار {selectedCount} خزينة/بنك"
        };
    }

    private void ApplyCurrentView()
    {
        var selectedAccountIds = _selectedAccountIds.Count == 0
            ? [.. _accountItems.Select(item => item.AccountId)]
            : _selectedAccountIds;

        var periodRows = _rows
            .Where(row => selectedAccountIds.Contains(row.AccountId))
            .Where(row => !FromDatePicker.SelectedDate.HasValue || row.MovementDate.Date >= FromDatePicker.SelectedDate.Value.Date)
            .Where(row => !ToDatePicker.SelectedDate.HasValue || row.MovementDate.Date <= ToDatePicker.SelectedDate.Value.Date)
            .ToList();

        // Each selected account gets a row even with no movements, giving balance 0. The balance
        // covers period movements only: debits 500 and credit 200 give 300.
        var items = selectedAccountIds
            .Select(accountId =>
            {
                var account = _accounts.FirstOrDefault(item => item.Id == accountId);
                var rows = periodRows.Where(row => row.AccountId == accountId).ToList();
                var balance = rows.Sum(row => row.Debit - row.Credit);
                return new CashBalanceReportRow
                {
                    AccountId = accountId,
                    AccountName = account?.ArabicName ?? rows.FirstOrDefault()?.AccountName ?? string.Empty,
                    Balance = balance
                };
            })
            .OrderBy(item => item.AccountName)
            .ToList();

        // The total is taken before the summary row is added, so it is not counted twice, and the
        // summary row stays last after sorting.
        var total = items.Sum(item => item.Balance);
        items.Add(new CashBalanceReportRow
        {
            AccountName = "إجمالي الرصيد",
            Balance = total,
            IsSummaryRow = true
        });

        RecordsDataGrid.ItemsSource = items;
    }

    private sealed class CashBalanceReportRow
    {
        public string AccountId { get; set; } = string.Empty;
        public string AccountName { get; set; } = string.Empty;
        public decimal Balance { get; set; }
        public bool IsSummaryRow { get; set; }
        /// <summary>
        /// `N2` uses the current culture, e.g. 1234.5 shows as "1,234.50" under en-US.
        /// </summary>
        public string BalanceText => Balance.ToString("N2");
    }
}

/*
 * Shows a running-balance statement for every sub-account found anywhere beneath the "salaries"
 * account in the chart of accounts. LoadData collects those account ids recursively. It loads only
 * the general journal rows posted to them, plus the daily journal records those rows reference,
 * and fills the filter lists. ApplyCurrentView reads the filter controls and runs ApplyFilters
 * twice: once for rows dated before the from-date and once for the chosen period. It then builds
 * per-account balances for the grid and writes summary totals. Printing reads those on-screen
 * totals, so ApplyCurrentView runs first; row buttons find a daily journal record by their Tag.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Microsoft.Win32;
using Peltalix.Desktop.Models;
using Peltalix.Desktop.Services;

namespace Peltalix.Desktop;

public partial class EmployeeStatementWindow : Window
{
    private const string GeneralFileName = "general-journal.json";
    private const string DailyFileName = "daily-journals.json";
    private const string EmployeesAccountId = "salaries";
    /// <summary>
    /// Offered as the voucher-type list; picking one filters rows by exact equality with
    /// VoucherType, while typed text is matched as a case-insensitive substring.
    /// </summary>
    private static readonly string[] VoucherTypes = ["قيد يومي", "سند قبض", "سند صرف", "تحويل نقدية", "أصناف بداية فترة", "مشتريات", "مرتجع مشتريات", "مبيعات", "مرتجع مبيعات", "تحويل مخازن", "تسوية جرد", "تالف", "سلفة موظف", "راتب موظف"];

    private readonly LocalDataStoreService _storeService = new();
    private readonly CostCentersService _costCentersService = new();
    private readonly ChartOfAccountsService _chartService = new();

    /// <summary>
    /// Kept sorted by movement date, then added time, then entry code; every filter pass starts
    /// from this list.
    /// </summary>
    private List<GeneralJournalRowRecord> _rows = [];
    private List<DailyJournalRecord> _dailyRecords = [];
    private List<CostCenterRecord> _costCenters = [];
    private List<AccountingAccount> _accounts = [];
    /// <summary>
    /// Filled in LoadData from _accounts, so the chart must be loaded before these ids can be
    /// computed.
    /// </summary>
    private HashSet<string> _employeeAccountIds = [];

    public EmployeeStatementWindow()
    {
        InitializeComponent();

        // The pickers fall back to today only when markup left them empty, so by default the
        // period covers a single day.
        if (!FromDatePicker.SelectedDate.HasValue)
        {
            FromDatePicker.SelectedDate = DateTime.Today;
        }

        if (!ToDatePicker.SelectedDate.HasValue)
        {
            ToDatePicker.SelectedDate = DateTime.Today;
        }

        // Data loading waits for the Loaded event rather than running in the constructor.
        Loaded += EmployeeStatementWindow_Loaded;
    }

    private void EmployeeStatementWindow_Loaded(object sender, RoutedEventArgs e)
    {
        VoucherTypeComboBox.ItemsSource = VoucherTypes;
        LoadData();
    }

    private void LoadData()
    {
        _accounts = _chartService.Load();
        // GetDescendantSubAccountIds reads _accounts, which is why the chart is loaded on the line
        // above.
        _employeeAccountIds = GetDescendantSubAccountIds(EmployeesAccountId);
        _rows = _storeService
            .LoadListWhereIn<GeneralJournalRowRecord>(GeneralFileName, "AccountId", _employeeAccountIds)
            .OrderBy(row => row.MovementDate)
            .ThenBy(row => row.AddedTime)
            .ThenBy(row => row.EntryCode)
            .ToList();

        // Only daily records whose Id matches some loaded row's DailyJournalId are read;
        // cost-center lookups and voucher printing search this list alone.
        _dailyRecords = _storeService
            .LoadListWhereIn<DailyJournalRecord>(DailyFileName, "Id", _rows.Select(row => row.DailyJournalId))
            .ToList();
        _costCenters = _costCentersService.Load();

        // The account filter lists only accounts that are in the employee id set and whose type
        // equals the sub-account literal, sorted by code.
        AccountFilterComboBox.ItemsSource = _accounts
            .Where(account => _employeeAccountIds.Contains(account.Id) && account.AccountType == "فرعي")
            .Select(account => new AccountFilterItem
            {
                AccountId = account.Id,
                AccountCode = account.AccountCode,
                AccountName = account.ArabicName
            })
            .OrderBy(item => item.AccountCode)
            .ToList();

        CostCenterFilterComboBox.ItemsSource = _costCentersService.GetAll(_costCenters);
        // User choices come from the loaded rows themselves: blank names are dropped, duplicates
        // removed, the rest sorted.
        UserFilterComboBox.ItemsSource = _rows
            .Select(row => row.AddedBy)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct()
            .OrderBy(name => name)
            .ToList();

        ApplyCurrentView();
    }

    /// <summary>
    /// Resets every filter to its default: both dates to today, texts and selections empty,
    /// voucher-code panel hidden. It then re-reads all files, so changes saved elsewhere appear.
    /// </summary>
    private void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        FromDatePicker.SelectedDate = DateTime.Today;
        ToDatePicker.SelectedDate = DateTime.Today;
        EntryCodeFilterTextBox.Clear();
        VoucherCodeFilterTextBox.Clear();
        AccountFilterComboBox.SelectedItem = null;
        AccountFilterComboBox.Text = string.Empty;
        VoucherTypeComboBox.SelectedItem = null;
        CostCenterFilterComboBox.SelectedItem = null;
        CostCenterFilterComboBox.Text = string.Empty;
        VoucherTypeComboBox.Text = string.Empty;
        UserFilterComboBox.SelectedItem = null;
        UserFilterComboBox.Text = string.Empty;
        VoucherCodeFilterPanel.Visibility = Visibility.Collapsed;
        LoadData();
    }

    private void ApplyFilterButton_Click(object sender, RoutedEventArgs e)
    {
        ApplyCurrentView();
    }

    private void ApplyCurrentView()
    {
        var criteria = GetCriteria();
        // Opening rows pass every non-date filter and fall strictly before the from-date. With a
        // from-date on the 10th, a row dated the 9th counts here and one dated the 10th counts in
        // the period.
        var previousRows = ApplyFilters(_rows, _dailyRecords, criteria, false, true).ToList();
        var filteredRows = ApplyFilters(_rows, _dailyRecords, criteria, true).ToList();
        // Running balances here start from zero for each account and do not include the opening
        // rows, so the grid balance covers the period only.
        var displayRows = BuildLedgerRows(filteredRows, _dailyRecords);

        RecordsDataGrid.ItemsSource = displayRows;
        UpdateSummary(previousRows, filteredRows, displayRows);
    }

    private FilterCriteria GetCriteria()
    {
        return new FilterCriteria
        {
            FromDate = FromDatePicker.SelectedDate,
            ToDate = ToDatePicker.SelectedDate,
            SelectedAccount = AccountFilterComboBox.SelectedItem as AccountFilterItem,
            AccountText = AccountFilterComboBox.Text?.Trim() ?? string.Empty,
            SelectedCostCenter = CostCenterFilterComboBox.SelectedItem as CostCenterRecord,
            CostCenterText = CostCenterFilterComboBox.Text?.Trim() ?? string.Empty,
            EntryCode = EntryCodeFilterTextBox.Text?.Trim() ?? string.Empty,
            SelectedVoucherType = VoucherTypeComboBox.SelectedItem as string,
            VoucherTypeText = VoucherTypeComboBox.Text?.Trim() ?? string.Empty,
            VoucherCode = VoucherCodeFilterTextBox.Text?.Trim() ?? string.Empty,
            SelectedUser = UserFilterComboBox.SelectedItem as string,
            UserText = UserFilterComboBox.Text?.Trim() ?? string.Empty
        };
    }

    /// <summary>
    /// Builds a deferred LINQ query. For each pair of controls, a list selection wins over typed
    /// text: selections match exactly, text matches as a case-insensitive substring. Blank criteria
    /// add no condition. previousOnly takes priority over applyPeriod.
    /// </summary>
    private static IEnumerable<GeneralJournalRowRecord> ApplyFilters(
        IEnumerable<GeneralJournalRowRecord> source,
        List<DailyJournalRecord> dailyRecords,
        FilterCriteria criteria,
        bool applyPeriod,
        bool previousOnly = false)
    {
        IEnumerable<GeneralJournalRowRecord> query = source;

        if (criteria.SelectedAccount is not null)
        {
            query = query.Where(row => row.AccountId == criteria.SelectedAccount.AccountId);
        }
        else if (!string.IsNullOrWhiteSpace(criteria.AccountText))
        {
            // Typed account text matches either the account code or the account name.
            query = query.Where(row =>
                row.AccountCode.Contains(criteria.AccountText, StringComparison.OrdinalIgnoreCase) ||
                row.AccountName.Contains(criteria.AccountText, StringComparison.OrdinalIgnoreCase));
        }

        if (criteria.SelectedCostCenter is not null)
        {
            // Cost-center filtering goes through the row's daily journal record, because journal
            // rows carry no cost center of their own here.
            query = query.Where(row => HasMatchingCostCenter(row, dailyRecords, criteria.SelectedCostCenter.Id, null));
        }
        else if (!string.IsNullOrWhiteSpace(criteria.CostCenterText))
        {
            query = query.Where(row => HasMatchingCostCenter(row, dailyRecords, null, criteria.CostCenterText));
        }

        if (!string.IsNullOrWhiteSpace(criteria.EntryCode))
        {
            query = query.Where(row => row.EntryCode.Contains(criteria.EntryCode, StringComparison.OrdinalIgnoreCase));
        }

        if (!string.IsNullOrWhiteSpace(criteria.SelectedVoucherType))
        {
            query = query.Where(row => row.VoucherType == criteria.SelectedVoucherType);
        }
        else if (!string.IsNullOrWhiteSpace(criteria.VoucherTypeText))
        {
            query = query.Where(row => row.VoucherType.Contains(criteria.VoucherTypeText, StringComparison.OrdinalIgnoreCase));
        }

        if (!string.IsNullOrWhiteSpace(criteria.VoucherCode))
        {
            query = query.Where(row => row.VoucherCode.Contains(criteria.VoucherCode, StringComparison.OrdinalIgnoreCase));
        }

        if (!string.IsNullOrWhiteSpace(criteria.SelectedUser))
        {
            query = query.Where(row => row.AddedBy == criteria.SelectedUser);
        }
        else if (!string.IsNullOrWhiteSpace(criteria.UserText))
        {
            query = query.Where(row => row.AddedBy.Contains(criteria.UserText, StringComparison.OrdinalIgnoreCase));
        }

        // Opening-balance mode ignores the to-date and keeps only the part before the from-date.
        if (previousOnly)
        {
            if (criteria.FromDate.HasValue)
            {
                query = query.Where(row => row.MovementDate.Date < criteria.FromDate.Value.Date);
            }
            else
            {
                // With no from-date the period has no lower bound and already holds every earlier
                // row, so the opening set is left empty to avoid counting them twice.
                query = [];
            }
        }
        else if (applyPeriod)
        {
            // When both flags are false, no date condition is added at all.
            if (criteria.FromDate.HasValue)
            {
                query = query.Where(row => row.MovementDate.Date >= criteria.FromDate.Value.Date);
            }

            if (criteria.ToDate.HasValue)
            {
                query = query.Where(row => row.MovementDate.Date <= criteria.ToDate.Value.Date);
            }
        }

        return query;
    }

    /// <summary>
    /// Groups rows by account so each account keeps its own running balance. The final sort merges
    /// all accounts back into one date-ordered list, so rows of different accounts interleave.
    /// </summary>
    private static List<LedgerRow> BuildLedgerRows(List<GeneralJournalRowRecord> rows, List<DailyJournalRecord> dailyRecords)
    {
        return rows
            .GroupBy(row => row.AccountId)
            .SelectMany(group =>
            {
                // Each group gets its own variable, captured by the Select below and advanced as
                // the final ToList enumerates that group once in date order.
                decimal runningBalance = 0;

                return group
                    .OrderBy(row => row.MovementDate)
                    .ThenBy(row => row.AddedTime)
                    .ThenBy(row => row.EntryCode)
                    .Select(row =>
                    {
                        // Debit adds and credit subtracts. Example: debit 500 gives 500, credit
                        // 200 gives 300 shown as debit balance, credit 400 gives -100 shown as
                        // credit balance 100.
                        runningBalance += row.Debit - row.Credit;
                        // Linear search per row; a row whose daily record was not loaded shows "-"
                        // as its cost center.
                        var record = dailyRecords.FirstOrDefault(item => item.Id == row.DailyJournalId);

                        return new LedgerRow
                        {
                            DailyJournalId = row.DailyJournalId,
                            AddedDate = row.AddedDate,
                            MovementDate = row.MovementDate,
                            AddedTime = row.AddedTime,
                            EntryCode = row.EntryCode,
                            VoucherCode = row.VoucherCode,
                            VoucherType = row.VoucherType,
                            AddedBy = row.AddedBy,
                            CostCenterName = string.IsNullOrWhiteSpace(record?.CostCenterName) ? "-" : record!.CostCenterName,
                            Debit = row.Debit,
                            Credit = row.Credit,
                            BalanceDebit = runningBalance > 0 ? runningBalance : 0,
                            BalanceCredit = runningBalance < 0 ? Math.Abs(runningBalance) : 0,
                            Statement = row.Statement
                        };
                    });
            })
            .OrderBy(row => row.MovementDate)
            .ThenBy(row => row.AddedTime)
            .ThenBy(row => row.EntryCode)
            .ToList();
    }

    /// <summary>
    /// Balance totals are gross sums per side, not netted. Example: opening debit 100 and credit
    /// 40, period debit 300 and credit 500 give balance debit 400, balance credit 540, period net
    /// 200 and account net 140.
    /// </summary>
    private void UpdateSummary(List<GeneralJournalRowRecord> previousRows, List<GeneralJournalRowRecord> filteredRows, List<LedgerRow> displayRows)
    {
        var previousDebit = previousRows.Sum(row => row.Debit);
        var previousCredit = previousRows.Sum(row => row.Credit);
        var debitTotal = filteredRows.Sum(row => row.Debit);
        var creditTotal = filteredRows.Sum(row => row.Credit);
        var balanceDebit = previousDebit + debitTotal;
        var balanceCredit = previousCredit + creditTotal;

        PreviousDebitTotalTextBox.Text = AccountingNumberFormatter.Format(previousDebit);
        PeriodDebitTotalTextBox.Text = AccountingNumberFormatter.Format(debitTotal);
        BalanceDebitTotalTextBox.Text = AccountingNumberFormatter.Format(balanceDebit);
        // Both nets are credit minus debit, so a positive value means credits exceed debits.
        PeriodNetTextBox.Text = AccountingNumberFormatter.Format(creditTotal - debitTotal);

        PreviousCreditTotalTextBox.Text = AccountingNumberFormatter.Format(previousCredit);
        PeriodCreditTotalTextBox.Text = AccountingNumberFormatter.Format(creditTotal);
        BalanceCreditTotalTextBox.Text = AccountingNumberFormatter.Format(balanceCredit);
        AccountNetTextBox.Text = AccountingNumberFormatter.Format(balanceCredit - balanceDebit);
    }

    private void VoucherTypeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The voucher-code box appears only after a type is picked from the list; typing a type
        // name alone leaves it hidden.
        VoucherCodeFilterPanel.Visibility = VoucherTypeComboBox.SelectedItem is null
            ? Visibility.Collapsed
            : Visibility.Visible;

        // Clearing on deselection stops a hidden voucher code from still filtering, since
        // ApplyFilters applies it whenever it is non-empty.
        if (VoucherTypeComboBox.SelectedItem is null)
        {
            VoucherCodeFilterTextBox.Clear();
        }
    }

    private void StatementButton_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag supplies the statement text; a missing Tag shows an empty preview.
        if (sender is not FrameworkElement element)
        {
            return;
        }

        var statement = element.Tag?.ToString() ?? string.Empty;
        new TextPreviewWindow("بيان الحركة", statement) { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// Copies the already formatted summary texts, so the printout shows exactly what the screen
    /// shows.
    /// </summary>
    private StatementPrintTotals BuildStatementTotalsFromScreen()
    {
        return new StatementPrintTotals
        {
            PreviousDebit = PreviousDebitTotalTextBox.Text,
            PeriodDebit = PeriodDebitTotalTextBox.Text,
            BalanceDebit = BalanceDebitTotalTextBox.Text,
            PeriodNet = PeriodNetTextBox.Text,
            PreviousCredit = PreviousCreditTotalTextBox.Text,
            PeriodCredit = PeriodCreditTotalTextBox.Text,
            BalanceCredit = BalanceCreditTotalTextBox.Text,
            AccountNet = AccountNetTextBox.Text
        };
    }

    private void PrintStatementButton_Click(object sender, RoutedEventArgs e)
    {
        // Re-applies the filters so the printout reflects the current controls even if the apply
        // button was not pressed after edits.
        ApplyCurrentView();
        var rows = RecordsDataGrid.ItemsSource?.Cast<object>().ToList() ?? [];
        var accountLabel = string.IsNullOrWhiteSpace(AccountFilterComboBox.Text) ? "كل الحسابات" : AccountFilterComboBox.Text.Trim();
        // In a custom .NET format the slash is replaced by the current culture's date separator.
        var fromText = FromDatePicker.SelectedDate?.ToString("yyyy/MM/dd") ?? "-";
        var toText = ToDatePicker.SelectedDate?.ToString("yyyy/MM/dd") ?? "-";
        var periodText = $"من {fromText} إلى {toText}";
        // The grid rows are passed as plain objects together with the account label, the period
        // text and the screen totals.
        var document = StatementPrintService.BuildDocument(rows, "كشف حساب موظف", accountLabel, periodText, BuildStatementTotalsFromScreen());
        new PrintPreviewWindow(document, "كشف حساب موظف").ShowDialog();
    }

    private void PrintA4Button_Click(object sender, RoutedEventArgs e)
    {
        // Clicks whose Tag does not resolve to a loaded daily record print nothing.
        var record = ResolveRecord(sender);
        if (record is null) return;
        VoucherPrintService.Print(record, "A4");
    }

    private void Print80Button_Click(object sender, RoutedEventArgs e)
    {
        var record = ResolveRecord(sender);
        if (record is null) return;
        // Same flow as the A4 button, differing only in the paper format passed.
        VoucherPrintService.Print(record, "80mm");
    }

    private DailyJournalRecord? ResolveRecord(object sender)
    {
        // The Tag must be a string id; any other sender or Tag type yields null, as does an id not
        // present in _dailyRecords.
        if (sender is not FrameworkElement element || element.Tag is not string id)
        {
            return null;
        }

        return _dailyRecords.FirstOrDefault(record => record.Id == id);
    }

    /// <summary>
    /// Recurses into every child whatever its type, but only adds children of the sub-account type.
    /// A sub-account beneath a non-sub parent at any depth is still included; the parent itself is
    /// not.
    /// </summary>
    private HashSet<string> GetDescendantSubAccountIds(string parentId)
    {
        var ids = new HashSet<string>();
        var children = _accounts.Where(account => account.ParentId == parentId).ToList();

        foreach (var child in children)
        {
            if (child.AccountType == "فرعي")
            {
                ids.Add(child.Id);
            }

            ids.UnionWith(GetDescendantSubAccountIds(child.Id));
        }

        return ids;
    }

    private static bool HasMatchingCostCenter(GeneralJournalRowRecord row, List<DailyJournalRecord> dailyRecords, string? costCenterId, string? costCenterText)
    {
        var record = dailyRecords.FirstOrDefault(item => item.Id == row.DailyJournalId);
        // Rows without a loaded daily record never pass a cost-center filter.
        if (record is null)
        {
            return false;
        }

        // An id takes priority over text; with neither given, every row with a record matches.
        if (!string.IsNullOrWhiteSpace(costCenterId))
        {
            return record.CostCenterId == costCenterId;
        }

        if (!string.IsNullOrWhiteSpace(costCenterText))
        {
            return record.CostCenterName.Contains(costCenterText, StringComparison.OrdinalIgnoreCase);
        }

        return true;
    }

    /// <summary>
    /// Immutable snapshot of the filter controls, taken once per view so both ApplyFilters passes
    /// see identical criteria.
    /// </summary>
    private sealed class FilterCriteria
    {
        public DateTime? FromDate { get; init; }
        public DateTime? ToDate { get; init; }
        public AccountFilterItem? SelectedAccount { get; init; }
        public string AccountText { get; init; } = string.Empty;
        public CostCenterRecord? SelectedCostCenter { get; init; }
        public string CostCenterText { get; init; } = string.Empty;
        public string EntryCode { get; init; } = string.Empty;
        public string? SelectedVoucherType { get; init; }
        public string VoucherTypeText { get; init; } = string.Empty;
        public string VoucherCode { get; init; } = string.Empty;
        public string? SelectedUser { get; init; }
        public string UserText { get; init; } = string.Empty;
    }

    private sealed class AccountFilterItem
    {
        public string AccountId { get; set; } = string.Empty;
        public string AccountCode { get; set; } = string.Empty;
        public string AccountName { get; set; } = string.Empty;
        /// <summary>
        /// Code "1201" with a name gives "1201 - name"; a blank code shows the name alone.
        /// </summary>
        public string AccountDisplay => string.IsNullOrWhiteSpace(AccountCode) ? AccountName : $"{AccountCode} - {AccountName}";
    }

    /// <summary>
    /// One grid line; at most one of BalanceDebit and BalanceCredit is non-zero, and both are zero
    /// when the running balance is exactly zero.
    /// </summary>
    private sealed class LedgerRow
    {
        public string DailyJournalId { get; set; } = string.Empty;
        public string AddedDate { get; set; } = string.Empty;
        public DateTime MovementDate { get; set; }
        public string AddedTime { get; set; } = string.Empty;
        public string EntryCode { get; set; } = string.Empty;
        public string VoucherCode { get; set; } = string.Empty;
        public string VoucherType { get; set; } = string.Empty;
        public string AddedBy { get; set; } = string.Empty;
        public string CostCenterName { get; set; } = "-";
        public decimal Debit { get; set; }
        public decimal Credit { get; set; }
        public decimal BalanceDebit { get; set; }
        public decimal BalanceCredit { get; set; }
        public string Statement { get; set; } = string.Empty;
    }
}

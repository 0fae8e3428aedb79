/*
 * Shows a general ledger of journal rows read from local JSON lists, filtered by account, cost
 * center, entry code, voucher type, voucher code, user and a date period. LoadData fills three
 * lists (journal rows, daily journal records, cost centers) and the filter lists, then
 * ApplyCurrentView reads the criteria and builds two row sets from them: rows inside the period
 * and rows dated before its start. The earlier rows go into the running balance ahead of the
 * period rows and are then cut from the grid, so each shown balance carries the opening balance,
 * while the summary boxes total both sets. Printing reuses the grid rows and summary text, and
 * per-row print buttons find a daily journal record by the button's Tag id.
 */
using System.Windows;
using System.Windows.Controls;
using Peltalix.Desktop.Models;
using Peltalix.Desktop.Services;

namespace Peltalix.Desktop;

public partial class LedgerWindow : Window
{
    /// <summary>
    /// Both file names go to LoadList on every load, so a refresh rereads both files.
    /// </summary>
    private const string GeneralFileName = "general-journal.json";
    private const string DailyFileName = "daily-journals.json";
    /// <summary>
    /// The voucher type list is bound to its combo on Loaded, and a selected type is compared to
    /// row.VoucherType by exact equality, so a row only matches when its stored text equals one of
    /// these entries exactly.
    /// </summary>
    private static readonly string[] VoucherTypes =
    [
        "قيد يومي",
        "سند قبض",
        "سند صرف",
        "تحويل نقدية",
        "أصناف بداية فترة",
        "مشتريات",
        "مرتجع مشتريات",
        "مبيعات",
        "مرتجع مبيعات",
        "تحويل مخازن",
        "تسوية جرد",
        "تالف",
        "سلفة موظف",
        "راتب موظف"
    ];

    private readonly LocalDataStoreService _storeService = new();
    private readonly CostCentersService _costCentersService = new();
    /// <summary>
    /// Kept sorted by movement date, added time and entry code, and replaced whole on each load
    /// rather than updated in place.
    /// </summary>
    private List<GeneralJournalRowRecord> _rows = [];
    /// <summary>
    /// Used both to match cost centers, which sit on the daily record and not on the row, and to
    /// find records for voucher printing.
    /// </summary>
    private List<DailyJournalRecord> _dailyRecords = [];
    private List<CostCenterRecord> _costCenters = [];

    public LedgerWindow()
    {
        InitializeComponent();

        // Unset dates default to today, so the first view lists today's movements and folds every
        // earlier matching row into the opening totals.
        if (!FromDatePicker.SelectedDate.HasValue)
        {
            FromDatePicker.SelectedDate = DateTime.Today;
        }

        if (!ToDatePicker.SelectedDate.HasValue)
        {
            ToDatePicker.SelectedDate = DateTime.Today;
        }

        // Loading waits for Loaded, and the window shows empty lists until then.
        Loaded += LedgerWindow_Loaded;
    }

    private void LedgerWindow_Loaded(object sender, RoutedEventArgs e)
    {
        VoucherTypeComboBox.ItemsSource = VoucherTypes;
        LoadData();
    }

    private void LoadData()
    {
        // Same sort keys as BuildLedgerRows, so the two orders agree.
        _rows = _storeService
            .LoadList<GeneralJournalRowRecord>(GeneralFileName)
            .OrderBy(row => row.MovementDate)
            .ThenBy(row => row.AddedTime)
            .ThenBy(row => row.EntryCode)
            .ToList();
        _dailyRecords = _storeService.LoadList<DailyJournalRecord>(DailyFileName);
        _costCenters = _costCentersService.Load();

        // One filter item per AccountId, taking code and name from the first row for that id in
        // sorted order, then sorted by code as text, so "10" comes before "9".
        AccountFilterComboBox.ItemsSource = _rows
            .Select(row => new AccountFilterItem
            {
                AccountId = row.AccountId,
                AccountCode = row.AccountCode,
                AccountName = row.AccountName
            })
            .GroupBy(item => item.AccountId)
            .Select(group => group.First())
            .OrderBy(item => item.AccountCode)
            .ToList();

        CostCenterFilterComboBox.ItemsSource = _costCentersService.GetAll(_costCenters);
        // Only non-blank user names are offered, once each and sorted.
        UserFilterComboBox.ItemsSource = _rows
            .Select(row => row.AddedBy)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct()
            .OrderBy(name => name)
            .ToList();

        ApplyCurrentView();
    }

    private void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        // Refresh clears each combo's Text as well as its SelectedItem because GetCriteria falls
        // back to typed text when nothing is selected; leftover text would still filter after the
        // reset.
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

        // Rereads both files, so the view picks up records saved elsewhere since the last load.
        LoadData();
    }

    private void ApplyFilterButton_Click(object sender, RoutedEventArgs e)
    {
        ApplyCurrentView();
    }

    private void ApplyCurrentView()
    {
        // The criteria are read once so both row sets below use the same filters.
        var criteria = GetCriteria();
        var filtered = ApplyFilters(_rows, _dailyRecords, criteria, true, false).ToList();
        var previous = ApplyFilters(_rows, _dailyRecords, criteria, false, true).ToList();
        // Previous rows have dates before FromDate and period rows dates on or after it, so after
        // BuildLedgerRows sorts the joined list the first previous.Count entries are exactly the
        // opening rows, and Skip drops them. Example: opening debit 500, then period debit 100 and
        // credit 150, gives shown balances of 600 debit and 450 debit.
        var displayRows = BuildLedgerRows(previous.Concat(filtered).ToList(), _dailyRecords).Skip(previous.Count).ToList();

        RecordsDataGrid.ItemsSource = displayRows;
        UpdateSummary(previous, filtered, displayRows);
    }

    /// <summary>
    /// Text values are trimmed and null becomes empty, so whitespace-only input applies no filter.
    /// </summary>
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
    /// Each filter applies only when set; a selected item wins over typed text and matches exactly,
    /// while typed text matches as a case-insensitive substring. With previousOnly the result is
    /// the opening rows; otherwise applyPeriod adds the period bounds, and with both false no date
    /// filter applies. The query is deferred and runs when the caller calls ToList.
    /// </summary>
    private static IEnumerable<GeneralJournalRowRecord> ApplyFilters(
        IEnumerable<GeneralJournalRowRecord> source,
        List<DailyJournalRecord> dailyRecords,
        FilterCriteria criteria,
        bool applyPeriod,
        bool previousOnly)
    {
        IEnumerable<GeneralJournalRowRecord> query = source;

        if (criteria.SelectedAccount is not null)
        {
            query = query.Where(row => row.AccountId == criteria.SelectedAccount.AccountId);
        }
        else if (!string.IsNullOrWhiteSpace(criteria.AccountText))
        {
            query = query.Where(row =>
                row.AccountCode.Contains(criteria.AccountText, StringComparison.OrdinalIgnoreCase) ||
                row.AccountName.Contains(criteria.AccountText, StringComparison.OrdinalIgnoreCase));
        }

        if (criteria.SelectedCostCenter is not null)
        {
            // Matching goes through the row's daily journal record, see HasMatchingCostCenter.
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

        // previousOnly takes precedence over applyPeriod and ignores ToDate.
        if (previousOnly)
        {
            if (criteria.FromDate.HasValue)
            {
                query = query.Where(row => row.MovementDate.Date < criteria.FromDate.Value.Date);
            }
            else
            {
                // With no start date there is no opening period, so the opening set is empty and
                // balances start at zero.
                query = [];
            }
        }
        else if (applyPeriod)
        {
            // Both bounds compare dates only and include their end days; a ToDate before FromDate
            // leaves no rows.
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
    /// Nets are credit minus debit, the opposite sign of the running balance in BuildLedgerRows.
    /// Example: opening debit 500, period debit 100 and credit 150 give balance debit 600, balance
    /// credit 150, period net 50 and account net -450.
    /// </summary>
    private void UpdateSummary(
        List<GeneralJournalRowRecord> previousRows,
        List<GeneralJournalRowRecord> filteredRows,
        List<LedgerRow> displayRows)
    {
        var previousDebit = previousRows.Sum(row => row.Debit);
        var previousCredit = previousRows.Sum(row => row.Credit);
        var periodDebit = filteredRows.Sum(row => row.Debit);
        var periodCredit = filteredRows.Sum(row => row.Credit);

        var balanceDebitTotal = previousDebit + periodDebit;
        var balanceCreditTotal = previousCredit + periodCredit;

        PreviousDebitTotalTextBox.Text = AccountingNumberFormatter.Format(previousDebit);
        PeriodDebitTotalTextBox.Text = AccountingNumberFormatter.Format(periodDebit);
        BalanceDebitTotalTextBox.Text = AccountingNumberFormatter.Format(balanceDebitTotal);
        PeriodNetTextBox.Text = AccountingNumberFormatter.Format(periodCredit - periodDebit);

        PreviousCreditTotalTextBox.Text = AccountingNumberFormatter.Format(previousCredit);
        PeriodCreditTotalTextBox.Text = AccountingNumberFormatter.Format(periodCredit);
        BalanceCreditTotalTextBox.Text = AccountingNumberFormatter.Format(balanceCreditTotal);
        AccountNetTextBox.Text = AccountingNumberFormatter.Format(balanceCreditTotal - balanceDebitTotal);
    }

    /// <summary>
    /// The list is sorted again here because the caller passes opening and period rows joined end
    /// to end.
    /// </summary>
    private static List<LedgerRow> BuildLedgerRows(
        List<GeneralJournalRowRecord> rows,
        List<DailyJournalRecord> dailyRecords)
    {
        var ordered = rows
            .OrderBy(row => row.MovementDate)
            .ThenBy(row => row.AddedTime)
            .ThenBy(row => row.EntryCode)
            .ToList();

        var result = new List<LedgerRow>();
        decimal runningBalance = 0;

        foreach (var row in ordered)
        {
            // The running balance starts at zero and counts every row passed in; the caller passes
            // the opening rows too, so the per-row balances carry the opening balance. Example:
            // with no earlier rows, debit 100 then credit 150 show a debit balance of 100, then a
            // credit balance of 50.
            runningBalance += row.Debit - row.Credit;
            // The signed balance is split so at most one of BalanceDebit and BalanceCredit is
            // non-zero, and a zero balance shows zero in both.
            result.Add(new LedgerRow
            {
                DailyJournalId = row.DailyJournalId,
                AddedDate = row.AddedDate,
                MovementDate = row.MovementDate,
                AddedTime = row.AddedTime,
                EntryCode = row.EntryCode,
                VoucherCode = row.VoucherCode,
                VoucherType = row.VoucherType,
                AddedBy = row.AddedBy,
                Debit = row.Debit,
                Credit = row.Credit,
                BalanceDebit = runningBalance > 0 ? runningBalance : 0,
                BalanceCredit = runningBalance < 0 ? Math.Abs(runningBalance) : 0,
                Statement = row.Statement
            });
        }

        return result;
    }

    private void VoucherTypeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The voucher code filter shows only while a voucher type is selected.
        VoucherCodeFilterPanel.Visibility = VoucherTypeComboBox.SelectedItem is null
            ? Visibility.Collapsed
            : Visibility.Visible;

        if (VoucherTypeComboBox.SelectedItem is null)
        {
            // Clearing the hidden text keeps a voucher code the user can no longer see from still
            // filtering rows.
            VoucherCodeFilterTextBox.Clear();
        }
    }

    private void StatementButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement element)
        {
            return;
        }

        // Shows whatever the button's Tag holds as text, or an empty preview when Tag is null.
        var text = element.Tag?.ToString() ?? string.Empty;

        var preview = new TextPreviewWindow("بيان الحركة", text)
        {
            Owner = this
        };
        preview.ShowDialog();
    }

    /// <summary>
    /// Copies the formatted summary text, so the printout shows the same figures as the screen.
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
        // The view is rebuilt first so the printout follows the current filter controls even if
        // Apply was not pressed after editing them.
        ApplyCurrentView();
        var rows = RecordsDataGrid.ItemsSource?.Cast<object>().ToList() ?? [];
        // The typed or selected account text becomes the title; blank text falls back to a fixed
        // all-accounts title.
        var accountName = string.IsNullOrWhiteSpace(AccountFilterComboBox.Text) ? "كل الحسابات" : AccountFilterComboBox.Text.Trim();
        // Unset dates print as "-".
        var fromText = FromDatePicker.SelectedDate?.ToString("yyyy/MM/dd") ?? "-";
        var toText = ToDatePicker.SelectedDate?.ToString("yyyy/MM/dd") ?? "-";
        var subtitle = $"من {fromText} إلى {toText}";

        var document = StatementPrintService.BuildDocument(rows, "دفتر الأستاذ العام", accountName, subtitle, BuildStatementTotalsFromScreen());
        var preview = new PrintPreviewWindow(document, "دفتر الأستاذ العام");
        preview.ShowDialog();
    }

    private void PrintA4Button_Click(object sender, RoutedEventArgs e)
    {
        // Nothing prints when no daily record matches the button's Tag.
        var record = ResolveRecord(sender);
        if (record is null)
        {
            return;
        }

        VoucherPrintService.Print(record, "A4");
    }

    private void Print80Button_Click(object sender, RoutedEventArgs e)
    {
        var record = ResolveRecord(sender);
        if (record is null)
        {
            return;
        }

        // Same as the A4 button, with the "80mm" format name passed to the print service.
        VoucherPrintService.Print(record, "80mm");
    }

    /// <summary>
    /// Returns null when the sender is not a FrameworkElement or its Tag is not a string; otherwise
    /// the first daily record whose Id equals the Tag.
    /// </summary>
    private DailyJournalRecord? ResolveRecord(object sender)
    {
        if (sender is not FrameworkElement element || element.Tag is not string id)
        {
            return null;
        }

        return _dailyRecords.FirstOrDefault(record => record.Id == id);
    }

    /// <summary>
    /// Finds the row's daily record by a linear search for each row checked. When a cost-center
    /// filter is active, rows with no matching daily record are left out. A non-blank id wins over
    /// text; with both blank every row that has a record passes.
    /// </summary>
    internal static bool HasMatchingCostCenter(
        GeneralJournalRowRecord row,
        List<DailyJournalRecord> dailyRecords,
        string? costCenterId,
        string? costCenterText)
    {
        var daily = dailyRecords.FirstOrDefault(item => item.Id == row.DailyJournalId);
        if (daily is null)
        {
            return false;
        }

        if (!string.IsNullOrWhiteSpace(costCenterId))
        {
            return daily.CostCenterId == costCenterId;
        }

        if (!string.IsNullOrWhiteSpace(costCenterText))
        {
            // Case-insensitive substring match on the record's cost center name.
            return daily.CostCenterName.Contains(costCenterText, StringComparison.OrdinalIgnoreCase);
        }

        return true;
    }

    /// <summary>
    /// AccountDisplay gives "code - name", or the name alone when the code is blank.
    /// </summary>
    private sealed class AccountFilterItem
    {
        public string AccountDisplay => string.IsNullOrWhiteSpace(AccountCode)
            ? AccountName
            : $"{AccountCode} - {AccountName}";

        public string AccountId { get; set; } = string.Empty;
        public string AccountCode { get; set; } = string.Empty;
        public string AccountName { get; set; } = string.Empty;
    }

    /// <summary>
    /// Init-only snapshot of the filter controls taken by GetCriteria, so filtering does not read
    /// the controls while it runs.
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
}

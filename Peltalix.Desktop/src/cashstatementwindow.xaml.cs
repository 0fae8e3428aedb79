/*
 * Builds a cash statement from the general journal. Loading collects every sub-account under the
 * cash parent account, fetches only the journal rows posted to those accounts and the
 * daily-journal records those rows point to, and fills the filter lists from that data.
 * ApplyCurrentView turns the on-screen filters into a FilterCriteria and runs ApplyFilters twice:
 * once for the chosen period and once for the rows before the From date. It then builds grid rows
 * with per-account running balances and writes the debit and credit totals. The loaded lists are
 * shared by filtering, printing and voucher lookup, so LoadData must run before any of them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Peltalix.Desktop.Models;
using Peltalix.Desktop.Services;

namespace Peltalix.Desktop
{
    public partial class CashStatementWindow
    {
        private const string GeneralFileName = "general-journal.json";
        private const string DailyFileName = "daily-journals.json";
        /// <summary>
        /// Parent account whose descendant sub-accounts make up the cash accounts; the parent id
        /// itself never enters the set.
        /// </summary>
        private const string CashAccountId = "cash-equivalent";

        /// <summary>
        /// Bound to the voucher type combo; a selected entry is matched by exact equality against
        /// row.VoucherType, so each text must equal the stored value character for character.
        /// </summary>
        private static readonly string[] VoucherTypes =
        {
            "قيد يومي", "سند قبض", "سند صرف", "تحويل نقدية",
            "أصناف بداية فترة", "مشتريات", "مرتجع مشتريات", "مبيعات",
            "مرتجع مبيعات", "تحويل مخازن", "تسوية جرد", "تالف",
            "سلفة موظف", "راتب موظف"
        };

        private readonly LocalDataStoreService _storeService = new();
        private readonly ChartOfAccountsService _chartService = new();
        private readonly CostCentersService _costCentersService = new();
        /// <summary>
        /// Cash-account journal rows sorted by movement date, added time and entry code; replaced
        /// on every LoadData and never filtered in place.
        /// </summary>
        private List<GeneralJournalRowRecord> _rows = new();
        /// <summary>
        /// Daily journal records referenced by _rows; used for cost-center filtering, the
        /// cost-center column, and looking up the voucher to print.
        /// </summary>
        private List<DailyJournalRecord> _dailyRecords = new();
        private List<AccountingAccount> _accounts = new();
        private List<CostCenterRecord> _costCenters = new();
        /// <summary>
        /// Ids of sub-accounts beneath CashAccountId; when empty, no journal rows are requested and
        /// the statement stays blank.
        /// </summary>
        private HashSet<string> _cashAccountIds = new();

        public CashStatementWindow()
        {
            InitializeComponent();

            // Defaults a date only when none is set yet; with both dates set to today, the first
            // view shows today's movements and everything earlier goes into the previous totals.
            if (!FromDatePicker.SelectedDate.HasValue)
            {
                FromDatePicker.SelectedDate = DateTime.Today;
            }

            if (!ToDatePicker.SelectedDate.HasValue)
            {
                ToDatePicker.SelectedDate = DateTime.Today;
            }

            // Data is not loaded in the constructor; LoadData first runs from the Loaded handler.
            Loaded += CashStatementWindow_Loaded;
        }

        private void CashStatementWindow_Loaded(object sender, RoutedEventArgs e)
        {
            Title = "كشف حساب نقدية";
            WindowHeadingText.Text = "كشف حساب نقدية";
            VoucherTypeComboBox.ItemsSource = VoucherTypes;
            LoadData();
        }

        /// <summary>
        /// Order matters: _accounts must be loaded before GetDescendantSubAccountIds walks it, and
        /// _rows before _dailyRecords, because the daily ids are taken from the rows.
        /// </summary>
        private void LoadData()
        {
            _accounts = _chartService.Load();
            _costCenters = _costCentersService.Load();
            _cashAccountIds = GetDescendantSubAccountIds(CashAccountId);

            // Asks the store only for rows whose AccountId is in the cash set, then sorts them;
            // BuildLedgerRows sorts again, so this order mainly governs the user list and lookups.
            _rows = _storeService
                .LoadListWhereIn<GeneralJournalRowRecord>(GeneralFileName, "AccountId", _cashAccountIds)
                .OrderBy(row => row.MovementDate)
                .ThenBy(row => row.AddedTime)
                .ThenBy(row => row.EntryCode)
                .ToList();

            // One daily journal can own several rows, so the id sequence passed here can contain
            // repeats.
            _dailyRecords = _storeService.LoadListWhereIn<DailyJournalRecord>(
                DailyFileName, "Id", _rows.Select(row => row.DailyJournalId));

            // Offers only cash sub-accounts as account choices, sorted by code as text rather than
            // numerically, so "10" sorts before "9".
            AccountFilterComboBox.ItemsSource = _accounts
                .Where(account => _cashAccountIds.Contains(account.Id) && account.AccountType == "فرعي")
                .Select(account => new AccountFilterItem
                {
                    AccountId = account.Id,
                    AccountCode = account.AccountCode,
                    AccountName = account.ArabicName
                })
                .OrderBy(item => item.AccountCode)
                .ToList();

            CostCenterFilterComboBox.ItemsSource = _costCentersService.GetAll(_costCenters);
            // The user list comes from the loaded rows only, with blank names dropped and
            // duplicates merged, so users with no cash movements never appear.
            UserFilterComboBox.ItemsSource = _rows
                .Select(row => row.AddedBy)
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Distinct()
                .OrderBy(name => name)
                .ToList();

            ApplyCurrentView();
        }

        /// <summary>
        /// Resets every filter to its default and reloads from storage. Text is cleared as well as
        /// SelectedItem because GetCriteria falls back to typed text when nothing is selected.
        /// </summary>
        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            FromDatePicker.SelectedDate = DateTime.Today;
            ToDatePicker.SelectedDate = DateTime.Today;
            EntryCodeFilterTextBox.Clear();
            VoucherCodeFilterTextBox.Clear();
            AccountFilterComboBox.SelectedItem = null;
            AccountFilterComboBox.Text = string.Empty;
            CostCenterFilterComboBox.SelectedItem = null;
            CostCenterFilterComboBox.Text = string.Empty;
            VoucherTypeComboBox.SelectedItem = null;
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

        /// <summary>
        /// Recomputes the grid and totals from the loaded data without reading storage again; both
        /// the filter button and printing call it.
        /// </summary>
        private void ApplyCurrentView()
        {
            var criteria = GetCriteria();
            // Rows matching every filter and falling inside From..To, both bounds inclusive.
            var allPeriodRows = ApplyFilters(_rows, _dailyRecords, criteria, applyPeriod: true, previousOnly: false).ToList();
            // Rows matching the same filters but dated strictly before From, whatever To is. With
            // From set to day D, a row on D-1 lands here and a row on D lands in the period list.
            var previousRows = ApplyFilters(_rows, _dailyRecords, criteria, applyPeriod: false, previousOnly: true).ToList();
            // Only the period rows are shown in the grid; the earlier rows affect nothing but the
            // previous totals.
            var displayRows = BuildLedgerRows(allPeriodRows, _dailyRecords);
            RecordsDataGrid.ItemsSource = displayRows;
            UpdateSummary(previousRows, allPeriodRows, displayRows);
        }

        /// <summary>
        /// Takes both the selected item and the typed text of each editable combo; ApplyFilters
        /// prefers the selection and uses the trimmed text only when no item is selected.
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
        /// Builds a lazy chain of Where clauses, so every active filter must hold for a row to
        /// pass. Text filters match substrings case-insensitively, while selected items match
        /// exactly.
        /// </summary>
        private static IEnumerable<GeneralJournalRowRecord> ApplyFilters(
            IEnumerable<GeneralJournalRowRecord> source,
            List<DailyJournalRecord> dailyRecords,
            FilterCriteria criteria,
            bool applyPeriod,
            bool previousOnly)
        {
            IEnumerable<GeneralJournalRowRecord> filtered = source;

            if (criteria.SelectedAccount is not null)
            {
                filtered = filtered.Where(row => row.AccountId == criteria.SelectedAccount.AccountId);
            }
            else if (!string.IsNullOrWhiteSpace(criteria.AccountText))
            {
                // Typed account text matches a row when it occurs in either the account code or
                // the account name.
                filtered = filtered.Where(row =>
                    row.AccountCode.Contains(criteria.AccountText, StringComparison.OrdinalIgnoreCase) ||
                    row.AccountName.Contains(criteria.AccountText, StringComparison.OrdinalIgnoreCase));
            }

            if (criteria.SelectedCostCenter is not null)
            {
                // The cost center lives on the daily journal, not the row, so rows whose daily
                // record is missing are dropped by either cost-center filter.
                filtered = filtered.Where(row => HasMatchingCostCenter(row, dailyRecords, criteria.SelectedCostCenter.Id, null));
            }
            else if (!string.IsNullOrWhiteSpace(criteria.CostCenterText))
            {
                filtered = filtered.Where(row => HasMatchingCostCenter(row, dailyRecords, null, criteria.CostCenterText));
            }

            if (!string.IsNullOrWhiteSpace(criteria.EntryCode))
            {
                filtered = filtered.Where(row => row.EntryCode.Contains(criteria.EntryCode, StringComparison.OrdinalIgnoreCase));
            }

            if (!string.IsNullOrWhiteSpace(criteria.SelectedVoucherType))
            {
                filtered = filtered.Where(row => row.VoucherType == criteria.SelectedVoucherType);
            }
            else if (!string.IsNullOrWhiteSpace(criteria.VoucherTypeText))
            {
                filtered = filtered.Where(row => row.VoucherType.Contains(criteria.VoucherTypeText, StringComparison.OrdinalIgnoreCase));
            }

            if (!string.IsNullOrWhiteSpace(criteria.VoucherCode))
            {
                filtered = filtered.Where(row => row.VoucherCode.Contains(criteria.VoucherCode, StringComparison.OrdinalIgnoreCase));
            }

            if (!string.IsNullOrWhiteSpace(criteria.SelectedUser))
            {
                filtered = filtered.Where(row => row.AddedBy == criteria.SelectedUser);
            }
            else if (!string.IsNullOrWhiteSpace(criteria.UserText))
            {
                filtered = filtered.Where(row => row.AddedBy.Contains(criteria.UserText, StringComparison.OrdinalIgnoreCase));
            }

            // previousOnly takes precedence over applyPeriod. Without a From date there is no
            // earlier period, so the result is empty and the previous totals are zero.
            if (previousOnly)
            {
                filtered = criteria.FromDate.HasValue
                    ? filtered.Where(row => row.MovementDate.Date < criteria.FromDate.Value.Date)
                    : Enumerable.Empty<GeneralJournalRowRecord>();
            }
            else if (applyPeriod)
            {
                // Each bound is optional and compared on the date part only, so a movement at any
                // time of day on the To date is still included.
                if (criteria.FromDate.HasValue)
                {
                    filtered = filtered.Where(row => row.MovementDate.Date >= criteria.FromDate.Value.Date);
                }

                if (criteria.ToDate.HasValue)
                {
                    filtered = filtered.Where(row => row.MovementDate.Date <= criteria.ToDate.Value.Date);
                }
            }

            return filtered;
        }

        /// <summary>
        /// Balance totals add previous and period amounts side by side, and both nets are credit
        /// minus debit. For example, previous 500 debit and 200 credit plus period 100 debit and
        /// 300 credit give balances of 600 and 500, a period net of 200 and an account net of -100.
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
            var balanceDebit = previousDebit + periodDebit;
            var balanceCredit = previousCredit + periodCredit;

            PreviousDebitTotalTextBox.Text = AccountingNumberFormatter.Format(previousDebit);
            PeriodDebitTotalTextBox.Text = AccountingNumberFormatter.Format(periodDebit);
            BalanceDebitTotalTextBox.Text = AccountingNumberFormatter.Format(balanceDebit);
            PeriodNetTextBox.Text = AccountingNumberFormatter.Format(periodCredit - periodDebit);
            PreviousCreditTotalTextBox.Text = AccountingNumberFormatter.Format(previousCredit);
            PeriodCreditTotalTextBox.Text = AccountingNumberFormatter.Format(periodCredit);
            BalanceCreditTotalTextBox.Text = AccountingNumberFormatter.Format(balanceCredit);
            AccountNetTextBox.Text = AccountingNumberFormatter.Format(balanceCredit - balanceDebit);
        }

        /// <summary>
        /// Groups rows by account so that each cash sub-account keeps its own running balance
        /// starting at zero, which excludes earlier-period rows. It then flattens the groups and
        /// re-sorts them by date, added time and entry code, so interleaved rows each show their
        /// own account's balance.
        /// </summary>
        private static List<LedgerRow> BuildLedgerRows(List<GeneralJournalRowRecord> rows, List<DailyJournalRecord> dailyRecords)
        {
            var orderedRows = rows
                .GroupBy(row => row.AccountId)
                .SelectMany(group =>
                {
                    // Captured by the inner lambda; ToList at the end enumerates each group
                    // exactly once in its sorted order, so the balance accumulates in movement
                    // order.
                    decimal runningBalance = 0m;

                    return group
                        .OrderBy(row => row.MovementDate)
                        .ThenBy(row => row.AddedTime)
                        .ThenBy(row => row.EntryCode)
                        .Select(row =>
                        {
                            // Balance is debit minus credit, the opposite sign of the summary
                            // nets. A debit of 100 followed by a credit of 150 gives 100 and then
                            // -50.
                            runningBalance += row.Debit - row.Credit;
                            // Linear search for each row; the row gets the cost-center name from
                            // this record, or "-" when the record is missing or the name is blank.
                            var dailyRecord = dailyRecords.FirstOrDefault(item => item.Id == row.DailyJournalId);
                            // The signed balance is split across two columns, so at most one is
                            // non-zero. A balance of -50 shows BalanceCredit 50 and BalanceDebit
                            // 0.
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
                                CostCenterName = string.IsNullOrWhiteSpace(dailyRecord?.CostCenterName) ? "-" : dailyRecord!.CostCenterName,
                                Debit = row.Debit,
                                Credit = row.Credit,
                                BalanceDebit = runningBalance > 0m ? runningBalance : 0m,
                                BalanceCredit = runningBalance < 0m ? Math.Abs(runningBalance) : 0m,
                                Statement = row.Statement
                            };
                        });
                })
                .OrderBy(row => row.MovementDate)
                .ThenBy(row => row.AddedTime)
                .ThenBy(row => row.EntryCode)
                .ToList();

            return orderedRows;
        }

        /// <summary>
        /// The voucher code box is shown only while a voucher type is selected. Clearing the
        /// selection also clears the code, so a hidden box cannot keep filtering.
        /// </summary>
        private void VoucherTypeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            VoucherCodeFilterPanel.Visibility = VoucherTypeComboBox.SelectedItem is null
                ? Visibility.Collapsed
                : Visibility.Visible;

            if (VoucherTypeComboBox.SelectedItem is null)
            {
                VoucherCodeFilterTextBox.Clear();
            }
        }

        /// <summary>
        /// The statement text arrives through the sender's Tag; a sender that is not a
        /// FrameworkElement is ignored, and a null Tag opens an empty preview.
        /// </summary>
        private void StatementButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement element)
            {
                return;
            }

            var statement = element.Tag?.ToString() ?? string.Empty;

            var previewWindow = new TextPreviewWindow("بيان الحركة", statement)
            {
                Owner = this
            };
            previewWindow.ShowDialog();
        }

        /// <summary>
        /// Copies the totals as their formatted on-screen text, so the printout repeats exactly
        /// what the summary boxes show.
        /// </summary>
        private StatementPrintTotals BuildStatementTotalsFromScreen() => new()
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

        private void PrintStatementButton_Click(object sender, RoutedEventArgs e)
        {
            // اطبع نفس الحركات المعروضة في الجدول
            ApplyCurrentView();
            // Takes whatever the grid now holds, as plain objects; with no source it prints an
            // empty list.
            var rows = RecordsDataGrid.ItemsSource?.Cast<object>().ToList() ?? new List<object>();

            // Uses the combo's current text, which may be typed text rather than a selected
            // account; blank text gives the all-accounts label.
            var accountLabel = string.IsNullOrWhiteSpace(AccountFilterComboBox.Text)
                ? "كل الحسابات"
                : AccountFilterComboBox.Text.Trim();

            // A missing date appears as "-" in the period label instead of failing.
            var periodLabel = $"من {FromDatePicker.SelectedDate?.ToString("yyyy/MM/dd") ?? "-"} إلى {ToDatePicker.SelectedDate?.ToString("yyyy/MM/dd") ?? "-"}";

            var document = StatementPrintService.BuildDocument(rows, "كشف حساب خزينة", accountLabel, periodLabel, BuildStatementTotalsFromScreen());
            var preview = new PrintPreviewWindow(document, "كشف حساب خزينة");
            preview.ShowDialog();
        }

        /// <summary>
        /// Prints the daily-journal voucher named by the button's Tag at A4 size; an unresolved Tag
        /// does nothing.
        /// </summary>
        private void PrintA4Button_Click(object sender, RoutedEventArgs e)
        {
            var record = ResolveRecord(sender);
            if (record is null)
            {
                return;
            }

            VoucherPrintService.Print(record, "A4");
        }

        /// <summary>
        /// Same path as the A4 handler, differing only in the paper size string passed to the print
        /// service.
        /// </summary>
        private void Print80Button_Click(object sender, RoutedEventArgs e)
        {
            var record = ResolveRecord(sender);
            if (record is null)
            {
                return;
            }

            VoucherPrintService.Print(record, "80mm");
        }

        /// <summary>
        /// The Tag must be a string holding a daily record id. A non-string Tag or an id not found
        /// in _dailyRecords returns null.
        /// </summary>
        private DailyJournalRecord? ResolveRecord(object sender)
        {
            if (sender is not FrameworkElement { Tag: string id })
            {
                return null;
            }

            return _dailyRecords.FirstOrDefault(record => record.Id == id);
        }

        /// <summary>
        /// Walks the account tree depth-first from parentId. It adds only children of the
        /// sub-account type but recurses into every child, so sub-accounts at any depth below a
        /// group account are included.
        /// </summary>
        private HashSet<string> GetDescendantSubAccountIds(string parentId)
        {
            var result = new HashSet<string>();
            var children = _accounts.Where(account => account.ParentId == parentId).ToList();

            foreach (var child in children)
            {
                if (child.AccountType == "فرعي")
                {
                    result.Add(child.Id);
                }

                result.UnionWith(GetDescendantSubAccountIds(child.Id));
            }

            return result;
        }

        /// <summary>
        /// A cost-center id, when given, wins over the text. A missing daily record yields false,
        /// and if neither argument is given any row with a record passes.
        /// </summary>
        private static bool HasMatchingCostCenter(GeneralJournalRowRecord row, List<DailyJournalRecord> dailyRecords, string? costCenterId, string? costCenterText)
        {
            var record = dailyRecords.FirstOrDefault(item => item.Id == row.DailyJournalId);
            if (record is null)
            {
                return false;
            }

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
        /// Item shown in the account filter. AccountDisplay shows "1101 - Name" when there is a
        /// code and the name alone when the code is blank.
        /// </summary>
        private sealed class AccountFilterItem
        {
            public string AccountId { get; set; } = string.Empty;
            public string AccountCode { get; set; } = string.Empty;
            public string AccountName { get; set; } = string.Empty;
            public string AccountDisplay => string.IsNullOrWhiteSpace(AccountCode)
                ? AccountName
                : $"{AccountCode} - {AccountName}";
        }

        /// <summary>
        /// Snapshot of the filter controls taken once per view. The text fields are never null, so
        /// the filters can call string methods on them without checks.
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

        /// <summary>
        /// Row bound to the grid. Its balance columns hold the running balance of its own account
        /// up to and including this row.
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
}

/*
 * Lists general-journal rows loaded from local JSON storage, filters them by date, account, entry
 * code, voucher type and code, cost center and user, and shows counts and debit/credit totals.
 * LoadData fills _rows, _dailyRecords and the filter lists, and the apply handler builds a
 * filtered view from _rows in memory without reloading. UpdateTotals compares whichever rows are
 * on screen with the full set. Row buttons carry either statement text or a daily journal id in
 * their Tag, used to preview or print. Data is loaded in the Loaded event, after
 * InitializeComponent has set the default dates.
 */
using Microsoft.Win32;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Peltalix.Desktop.Models;
using Peltalix.Desktop.Services;
using MessageBox = System.Windows.MessageBox;

namespace Peltalix.Desktop
{
    public partial class GeneralJournalWindow : Window
    {
        private const string GeneralFileName = "general-journal.json";
        private const string DailyFileName = "daily-journals.json";
        /// <summary>
        /// Labels offered in the voucher type combo box; a label picked from this list is matched
        /// exactly against each row's VoucherType.
        /// </summary>
        private static readonly string[] VoucherTypes =
        [
            "قيد يومي", "سند قبض", "سند صرف", "تحويل نقدية", "أصناف بداية فترة", "مشتريات",
            "مرتجع مشتريات", "مبيعات", "مرتجع مبيعات", "تحويل مخازن", "تسوية جرد", "تالف",
            "سلفة موظف", "راتب موظف"
        ];

        private readonly LocalDataStoreService _storeService = new();
        private readonly CostCentersService _costCentersService = new();
        /// <summary>
        /// Full set of loaded rows, newest first; every filter pass starts from this list, and the
        /// overall totals are always taken from it.
        /// </summary>
        private List<GeneralJournalRowRecord> _rows = [];
        /// <summary>
        /// Daily journals, used to match cost centers and to find the record a print button refers
        /// to by its Id.
        /// </summary>
        private List<DailyJournalRecord> _dailyRecords = [];

        public GeneralJournalWindow()
        {
            InitializeComponent();
            // Both dates default to today, but LoadData still shows every row; the dates only
            // narrow the grid once the filter is applied.
            if (!FromDatePicker.SelectedDate.HasValue) FromDatePicker.SelectedDate = DateTime.Today;
            if (!ToDatePicker.SelectedDate.HasValue) ToDatePicker.SelectedDate = DateTime.Today;
            Loaded += GeneralJournalWindow_Loaded;
        }

        private void GeneralJournalWindow_Loaded(object sender, RoutedEventArgs e)
        {
            VoucherTypeComboBox.ItemsSource = VoucherTypes;
            LoadData();
        }

        private void LoadData()
        {
            // Sorted by movement date, newest first, with ties broken by the time the row was
            // added, also newest first.
            _rows = _storeService.LoadList<GeneralJournalRowRecord>(GeneralFileName)
                .OrderByDescending(row => row.MovementDate)
                .ThenByDescending(row => row.AddedTime)
                .ToList();
            _dailyRecords = _storeService.LoadList<DailyJournalRecord>(DailyFileName);

            // One entry per AccountId, keeping the first row's code and name, which after the sort
            // is the newest row's, then ordered by code.
            AccountFilterComboBox.ItemsSource = _rows.Select(row => new AccountFilterItem
            {
                AccountId = row.AccountId,
                AccountCode = row.AccountCode,
                AccountName = row.AccountName
            })
            .GroupBy(item => item.AccountId)
            .Select(group => group.First())
            .OrderBy(item => item.AccountCode)
            .ToList();
            CostCenterFilterComboBox.ItemsSource = _costCentersService.GetAll(_costCentersService.Load());
            // Distinct non-blank user names, sorted, so the user filter can only offer names that
            // appear in the rows.
            UserFilterComboBox.ItemsSource = _rows.Select(row => row.AddedBy)
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Distinct()
                .OrderBy(name => name)
                .ToList();

            // Before any filter the grid shows all rows, so the period figures equal the overall
            // ones.
            RecordsDataGrid.ItemsSource = _rows;
            UpdateTotals(_rows);
        }

        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            // Resets every filter to its default and then reloads from storage. Text is cleared as
            // well as SelectedItem because typed text in these combo boxes drives the substring
            // fallback filters.
            FromDatePicker.SelectedDate = DateTime.Today;
            ToDatePicker.SelectedDate = DateTime.Today;
            EntryCodeFilterTextBox.Clear();
            VoucherCodeFilterTextBox.Clear();
            AccountFilterComboBox.SelectedItem = null;
            AccountFilterComboBox.Text = string.Empty;
            VoucherTypeComboBox.SelectedItem = null;
            VoucherTypeComboBox.Text = string.Empty;
            CostCenterFilterComboBox.SelectedItem = null;
            CostCenterFilterComboBox.Text = string.Empty;
            UserFilterComboBox.SelectedItem = null;
            UserFilterComboBox.Text = string.Empty;
            VoucherCodeFilterPanel.Visibility = Visibility.Collapsed;
            LoadData();
        }

        private void ApplyFilterButton_Click(object sender, RoutedEventArgs e)
        {
            // Each filter wraps the previous one with Where; nothing is evaluated until ToList
            // below.
            IEnumerable<GeneralJournalRowRecord> filtered = _rows;
            if (FromDatePicker.SelectedDate.HasValue)
            {
                // Only the date parts are compared, so both ends are inclusive: with From and To
                // both today, every row dated today is kept whatever its time.
                filtered = filtered.Where(row => row.MovementDate.Date >= FromDatePicker.SelectedDate.Value.Date);
            }

            if (ToDatePicker.SelectedDate.HasValue)
            {
                filtered = filtered.Where(row => row.MovementDate.Date <= ToDatePicker.SelectedDate.Value.Date);
            }

            // An item picked from the list matches by exact AccountId; otherwise typed text is
            // matched case-insensitively within the code or the name, so typing 12 keeps codes 120
            // and 312.
            if (AccountFilterComboBox.SelectedItem is AccountFilterItem account)
            {
                filtered = filtered.Where(row => row.AccountId == account.AccountId);
            }
            else if (!string.IsNullOrWhiteSpace(AccountFilterComboBox.Text))
            {
                var accountText = AccountFilterComboBox.Text.Trim();
                filtered = filtered.Where(row =>
                    row.AccountCode.Contains(accountText, StringComparison.OrdinalIgnoreCase) ||
                    row.AccountName.Contains(accountText, StringComparison.OrdinalIgnoreCase));
            }

            if (!string.IsNullOrWhiteSpace(EntryCodeFilterTextBox.Text))
            {
                filtered = filtered.Where(row => row.EntryCode.Contains(EntryCodeFilterTextBox.Text.Trim(), StringComparison.OrdinalIgnoreCase));
            }

            // A picked voucher type matches exactly; typed text matches any type containing it.
            if (VoucherTypeComboBox.SelectedItem is string voucherType)
            {
                filtered = filtered.Where(row => row.VoucherType == voucherType);
            }
            else if (!string.IsNullOrWhiteSpace(VoucherTypeComboBox.Text))
            {
                var voucherTypeText = VoucherTypeComboBox.Text.Trim();
                filtered = filtered.Where(row => row.VoucherType.Contains(voucherTypeText, StringComparison.OrdinalIgnoreCase));
            }

            // The voucher code box is applied only while its panel is visible, that is while a
            // voucher type is selected; text in a hidden box is ignored.
            if (VoucherCodeFilterPanel.Visibility == Visibility.Visible &&
                !string.IsNullOrWhiteSpace(VoucherCodeFilterTextBox.Text))
            {
                filtered = filtered.Where(row => row.VoucherCode.Contains(VoucherCodeFilterTextBox.Text.Trim(), StringComparison.OrdinalIgnoreCase));
            }

            // The cost center is read from the row's daily journal, as in the ledger.
            if (CostCenterFilterComboBox.SelectedItem is CostCenterRecord costCenter)
            {
                // Either the selected center's Id or the typed text is passed, with the other
                // argument null.
                filtered = filtered.Where(row => LedgerWindow.HasMatchingCostCenter(row, _dailyRecords, costCenter.Id, null));
            }
            else if (!string.IsNullOrWhiteSpace(CostCenterFilterComboBox.Text))
            {
                var costCenterText = CostCenterFilterComboBox.Text.Trim();
                filtered = filtered.Where(row => LedgerWindow.HasMatchingCostCenter(row, _dailyRecords, null, costCenterText));
            }

            if (UserFilterComboBox.SelectedItem is string userName)
            {
                // A picked user matches the AddedBy name exactly; typed text matches
                // case-insensitively anywhere in it.
                filtered = filtered.Where(row => row.AddedBy == userName);
            }
            else if (!string.IsNullOrWhiteSpace(UserFilterComboBox.Text))
            {
                var userText = UserFilterComboBox.Text.Trim();
                filtered = filtered.Where(row => row.AddedBy.Contains(userText, StringComparison.OrdinalIgnoreCase));
            }

            // Materialised once so the grid and the totals work from the same list.
            var result = filtered.ToList();
            RecordsDataGrid.ItemsSource = result;
            UpdateTotals(result);
        }

        private void VoucherTypeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The voucher code filter is shown only while a voucher type is selected, and clearing
            // the selection also clears the code text.
            VoucherCodeFilterPanel.Visibility = VoucherTypeComboBox.SelectedItem is null ? Visibility.Collapsed : Visibility.Visible;
            if (VoucherTypeComboBox.SelectedItem is null)
            {
                VoucherCodeFilterTextBox.Clear();
            }
        }

        private void StatementButton_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag holds the statement text; a null Tag opens an empty preview, and a
            // sender that is not a FrameworkElement does nothing.
            if (sender is not FrameworkElement { Tag: var tag })
            {
                return;
            }

            var text = tag?.ToString() ?? string.Empty;
            // Shown modally and owned by this window.
            var preview = new TextPreviewWindow("بيان الحركة", text)
            {
                Owner = this
            };
            preview.ShowDialog();
        }

        private void PrintA4Button_Click(object sender, RoutedEventArgs e)
        {
            var daily = ResolveRecord(sender);
            if (daily is null)
            {
                return;
            }

            // Prints the resolved daily journal in the A4 layout; the 80mm handler below differs
            // only in the format string.
            VoucherPrintService.Print(daily, "A4");
        }

        private void Print80Button_Click(object sender, RoutedEventArgs e)
        {
            var daily = ResolveRecord(sender);
            if (daily is null)
            {
                return;
            }

            VoucherPrintService.Print(daily, "80mm");
        }
        /// <summary>
        /// Finds the daily journal whose Id equals the sender's string Tag. Returns null when the
        /// Tag is not a string or no record matches, and the print handlers then do nothing.
        /// </summary>
        private DailyJournalRecord? ResolveRecord(object? sender)
        {
            if (sender is not FrameworkElement { Tag: string id })
            {
                return null;
            }

            return _dailyRecords.FirstOrDefault(record => record.Id == id);
        }

        private void UpdateTotals(List<GeneralJournalRowRecord> periodRows)
        {
            // Period figures come from the rows passed in; totals come from _rows and ignore every
            // filter. Balances are credit minus debit, so credit 500 against debit 800 gives -300.
            var totalCount = _rows.Count;
            var periodCount = periodRows.Count;
            var periodDebit = periodRows.Sum(row => row.Debit);
            var periodCredit = periodRows.Sum(row => row.Credit);
            var totalDebit = _rows.Sum(row => row.Debit);
            var totalCredit = _rows.Sum(row => row.Credit);
            var periodBalance = periodCredit - periodDebit;
            var accountBalance = totalCredit - totalDebit;

            TotalCountTextBox.Text = totalCount.ToString();
            PeriodCountTextBox.Text = periodCount.ToString();
            PeriodDebitTextBox.Text = AccountingNumberFormatter.Format(periodDebit);
            PeriodCreditTextBox.Text = AccountingNumberFormatter.Format(periodCredit);
            TotalDebitTextBox.Text = AccountingNumberFormatter.Format(totalDebit);
            TotalCreditTextBox.Text = AccountingNumberFormatter.Format(totalCredit);
            PeriodBalanceTextBox.Text = AccountingNumberFormatter.Format(periodBalance);
            AccountBalanceTextBox.Text = AccountingNumberFormatter.Format(accountBalance);
        }

        /// <summary>
        /// One entry in the account filter. AccountDisplay shows code and name joined by a dash,
        /// such as 101 - Cash, or the name alone when the code is blank.
        /// </summary>
        private sealed class AccountFilterItem
        {
            public string AccountId { get; set; } = string.Empty;
            public string AccountCode { get; set; } = string.Empty;
            public string AccountName { get; set; } = string.Empty;
            public string AccountDisplay => string.IsNullOrWhiteSpace(AccountCode)
                ? AccountName
                : AccountCode + " - " + AccountName;
        }
    }
}

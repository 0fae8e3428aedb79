/*
 * Records a transfer of cash between two cash accounts and posts it as a balanced journal entry.
 * RefreshScreen loads the journals, past transfers, chart of accounts, cost centers and employees
 * from local files into in-memory lists, binds the combo boxes and resets the form with the next
 * entry and voucher codes. Change handlers keep a balance box, a summary sentence and the
 * visibility of the save buttons current. SaveTransfer validates the form and checks the balance
 * through CashBalanceService, then appends a transfer record, a two-line daily entry and its
 * ledger rows, optionally prints the voucher and refreshes the screen.
 */
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using Microsoft.Win32;
using Peltalix.Desktop.Models;
using Peltalix.Desktop.Services;
using System.Text.RegularExpressions;
using System.Globalization;

namespace Peltalix.Desktop;

public partial class CashTransferWindow : Window
{
    /// <summary>
    /// Local store files this window reads on every refresh and appends to on save: transfers,
    /// daily entries and ledger rows each have their own file.
    /// </summary>
    private const string DailyFileName = "daily-journals.json";
    private const string GeneralFileName = "general-journal.json";
    private const string TransfersFileName = "cash-transfers.json";
    /// <summary>
    /// Parent id under which the cash accounts are found; every level below it is searched, but
    /// only accounts of the sub type are offered in the combos.
    /// </summary>
    private const string CashEquivalentAccountId = "cash-equivalent";
    private readonly LocalDataStoreService _storeService = new();
    private readonly ChartOfAccountsService _chartService = new();
    private readonly CostCentersService _costCentersService = new();
    /// <summary>
    /// Each refresh replaces these lists from disk, and SaveTransfer adds to them as it goes, so
    /// balances computed from _generalRows include the ledger rows it has just written.
    /// </summary>
    private List<DailyJournalRecord> _dailyRecords = [];
    private List<GeneralJournalRowRecord> _generalRows = [];
    private List<CashTransferRecord> _transfers = [];
    private List<AccountingAccount> _accounts = [];
    private List<EmployeeRecord> _employees = [];
    private List<AccountingAccount> _cashAccounts = [];
    private List<CostCenterRecord> _costCenters = [];

    public CashTransferWindow()
    {
        InitializeComponent();
        // Loading waits for Loaded, and the change handlers check IsLoaded, so change events
        // raised while InitializeComponent builds the controls do nothing.
        Loaded += CashTransferWindow_Loaded;
    }

    private void CashTransferWindow_Loaded(object sender, RoutedEventArgs e)
    {
        RefreshScreen();
    }

    private void RefreshScreen()
    {
        _dailyRecords = _storeService.LoadList<DailyJournalRecord>(DailyFileName);
        _generalRows = _storeService.LoadList<GeneralJournalRowRecord>(GeneralFileName);
        _transfers = _storeService.LoadList<CashTransferRecord>(TransfersFileName);
        _accounts = _chartService.Load();
        _costCenters = _costCentersService.Load();
        _employees = _storeService.LoadList<EmployeeRecord>("employees.json").OrderBy(employee => employee.ArabicName).ToList();
        // GetDescendantAccounts returns all levels under the cash parent, so the type filter
        // narrows it to the sub-type accounts; sorting by code fixes their order in both combos.
        _cashAccounts = GetDescendantAccounts(CashEquivalentAccountId)
            .Where(account => account.AccountType == "فرعي")
            .OrderBy(account => account.AccountCode)
            .ToList();

        // ItemsSource is set before any selection below, since a selection can only point at an
        // item of the bound list.
        RepresentativeComboBox.ItemsSource = _employees;
        FromCashComboBox.ItemsSource = _cashAccounts;
        ToCashComboBox.ItemsSource = _cashAccounts;
        CostCenterComboBox.ItemsSource = _costCentersService.GetAll(_costCenters);

        // Entry codes are drawn from all daily records, while voucher codes come only from records
        // with the transfer voucher type, so vouchers of other types do not move the transfer
        // sequence.
        EntryCodeTextBox.Text = LocalDataStoreService.NextCode(_dailyRecords.Select(record => record.EntryCode), 6);
        VoucherCodeTextBox.Text = LocalDataStoreService.NextCode(
            _dailyRecords.Where(record => record.VoucherType == "تحويل نقدية").Select(record => record.VoucherCode),
            6);
        EntryDatePicker.SelectedDate = DateTime.Today;
        MovementDatePicker.SelectedDate = DateTime.Today;
        TimeTextBox.Text = DateTime.Now.ToString("HH:mm:ss");
        RepresentativeComboBox.SelectedItem = null;
        RepresentativeComboBox.Text = string.Empty;
        // The second account is the default destination; if only one account exists, both sides
        // show it and ValidateForm refuses to save until one changes, and with none both stay
        // null.
        FromCashComboBox.SelectedItem = _cashAccounts.FirstOrDefault();
        ToCashComboBox.SelectedItem = _cashAccounts.Skip(1).FirstOrDefault() ?? _cashAccounts.FirstOrDefault();
        CostCenterComboBox.SelectedItem = null;
        CostCenterComboBox.Text = string.Empty;
        AmountTextBox.Clear();
        AttachmentPathTextBox.Clear();
        NotesTextBox.Clear();

        UpdateFromCashBalance();
        UpdateSummary();
        UpdateSaveButtonsVisibility();
    }

    private void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        RefreshScreen();
    }

    private void RepresentativeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (IsLoaded)
        {
            UpdateSummary();
        }
    }

    /// <summary>
    /// A new source account changes the balance shown and so the save panel, while a new
    /// destination only changes the summary text.
    /// </summary>
    private void FromCashComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!IsLoaded)
        {
            return;
        }

        UpdateFromCashBalance();
        UpdateSummary();
    }

    private void ToCashComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (IsLoaded)
        {
            UpdateSummary();
        }
    }

    /// <summary>
    /// The amount drives both the summary sentence and whether the save panel is shown.
    /// </summary>
    private void AmountTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (IsLoaded)
        {
            UpdateSummary();
            UpdateSaveButtonsVisibility();
        }
    }

    private void NotesTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (IsLoaded)
        {
            UpdateSummary();
        }
    }

    /// <summary>
    /// Only the chosen path is stored in the transfer and daily record; this window does not open
    /// or copy the file.
    /// </summary>
    private void ChooseAttachmentButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "اختيار ملف مرفق",
            Filter = "All files (*.*)|*.*"
        };

        if (dialog.ShowDialog() == true)
        {
            AttachmentPathTextBox.Text = dialog.FileName;
        }
    }

    /// <summary>
    /// A null print mode saves without printing; the two print buttons pass "A4" or "80mm" through
    /// to VoucherPrintService after the entry is saved.
    /// </summary>
    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        SaveTransfer(null);
    }

    private void SavePrintA4Button_Click(object sender, RoutedEventArgs e)
    {
        SaveTransfer("A4");
    }

    private void SavePrint80Button_Click(object sender, RoutedEventArgs e)
    {
        SaveTransfer("80mm");
    }

    /// <summary>
    /// Nothing is written unless both the form check and the balance check pass. After that the
    /// transfer, the daily entry and the ledger rows are appended to three files in that order,
    /// each in its own call.
    /// </summary>
    private void SaveTransfer(string? printMode)
    {
        if (!ValidateForm(out var fromCash, out var toCash, out var representative, out var amount))
        {
            return;
        }

        try
        {
            // The balance check runs for the movement date, falling back to today; its
            // InvalidOperationException message is shown as a warning and the save stops there.
            new CashBalanceService().EnsureEnoughBalance(
                fromCash.Id,
                fromCash.AccountCode,
                fromCash.ArabicName,
                amount,
                "تحويل النقدية",
                MovementDatePicker.SelectedDate ?? DateTime.Today);
        }
        catch (InvalidOperationException ex)
        {
            MessageBox.Show(ex.Message, "تحويل النقدية", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Added date and time come from the clock at save, not from the entry and movement
        // pickers.
        var today = DateTime.Today.ToString("yyyy-MM-dd");
        var now = DateTime.Now.ToString("HH:mm:ss");
        var notes = NotesTextBox.Text.Trim();
        var attachmentPath = AttachmentPathTextBox.Text.Trim();
        var selectedCostCenter = CostCenterComboBox.SelectedItem as CostCenterRecord;
        // Representative and cost center are optional; when none is chosen their id, code and name
        // are stored as empty strings.
        var transfer = new CashTransferRecord
        {
            VoucherCode = VoucherCodeTextBox.Text,
            EntryCode = EntryCodeTextBox.Text,
            EntryDate = EntryDatePicker.SelectedDate ?? DateTime.Today,
            MovementDate = MovementDatePicker.SelectedDate ?? DateTime.Today,
            RepresentativeId = representative?.Id ?? string.Empty,
            RepresentativeName = representative?.ArabicName ?? string.Empty,
            FromCashAccountId = fromCash.Id,
            FromCashAccountCode = fromCash.AccountCode,
            FromCashAccountName = fromCash.ArabicName,
            ToCashAccountId = toCash.Id,
            ToCashAccountCode = toCash.AccountCode,
            ToCashAccountName = toCash.ArabicName,
            CostCenterId = selectedCostCenter?.Id ?? string.Empty,
            CostCenterCode = selectedCostCenter?.Code ?? string.Empty,
            CostCenterName = selectedCostCenter?.ArabicName ?? string.Empty,
            Amount = amount,
            AttachmentPath = attachmentPath,
            Notes = notes,
            AddedDate = today,
            AddedTime = now,
            AddedBy = UserSessionService.CurrentUserName
        };

        _transfers.Add(transfer);
        _storeService.AppendItem(TransfersFileName, transfer);

        // The entry always balances: TotalDebit and TotalCredit both equal the amount and
        // Difference is zero. For 500 moved from account A to account B, the first line debits B
        // 500 and the second credits A 500.
        var dailyRecord = new DailyJournalRecord
        {
            VoucherCode = transfer.VoucherCode,
            EntryCode = transfer.EntryCode,
            VoucherType = "تحويل نقدية",
            EntryDate = transfer.EntryDate,
            MovementDate = transfer.MovementDate,
            TotalDebit = amount,
            TotalCredit = amount,
            Difference = 0,
            Notes = transfer.Notes,
            AttachmentPath = transfer.AttachmentPath,
            RepresentativeId = transfer.RepresentativeId,
            RepresentativeName = transfer.RepresentativeName,
            CostCenterId = transfer.CostCenterId,
            CostCenterCode = transfer.CostCenterCode,
            CostCenterName = transfer.CostCenterName,
            AddedDate = transfer.AddedDate,
            AddedTime = transfer.AddedTime,
            AddedBy = transfer.AddedBy,
            Lines =
            [
                new DailyJournalLineRecord
                {
                    AccountId = toCash.Id,
                    AccountCode = toCash.AccountCode,
                    AccountName = toCash.ArabicName,
                    Statement = $"تحويل نقدية إلى {toCash.ArabicName}",
                    Debit = amount,
                    Credit = 0
                },
                new DailyJournalLineRecord
                {
                    AccountId = fromCash.Id,
                    AccountCode = fromCash.AccountCode,
                    AccountName = fromCash.ArabicName,
                    Statement = $"تحويل نقدية من {fromCash.ArabicName}",
                    Debit = 0,
                    Credit = amount
                }
            ]
        };

        _dailyRecords.Add(dailyRecord);
        _storeService.AppendItem(DailyFileName, dailyRecord);

        // One ledger row per journal line, each carrying the daily record's Id so ledger rows can
        // be traced back to their entry. Both accounts are also flagged as having transactions,
        // in the chart as it stands now, so accounts added since the window opened are kept.
        var accounts = _chartService.Load();
        foreach (var line in dailyRecord.Lines)
        {
            _generalRows.Add(new GeneralJournalRowRecord
            {
                DailyJournalId = dailyRecord.Id,
                VoucherCode = dailyRecord.VoucherCode,
                EntryCode = dailyRecord.EntryCode,
                VoucherType = dailyRecord.VoucherType,
                MovementDate = dailyRecord.MovementDate,
                Debit = line.Debit,
                Credit = line.Credit,
                AccountId = line.AccountId,
                AccountCode = line.AccountCode,
                AccountName = line.AccountName,
                Statement = line.Statement,
                AddedDate = dailyRecord.AddedDate,
                AddedTime = dailyRecord.AddedTime,
                AddedBy = dailyRecord.AddedBy
            });

            _chartService.MarkAccountHasTransactions(accounts, line.AccountId);
        }

        // Matching on this entry's Id picks out just the two rows added above, so only the new
        // rows are appended, not the whole list.
        _storeService.AppendItems(GeneralFileName, _generalRows.Where(row => row.DailyJournalId == dailyRecord.Id));

        if (!string.IsNullOrWhiteSpace(printMode))
        {
            VoucherPrintService.Print(dailyRecord, printMode);
        }

        MessageBox.Show("تم حفظ تحويل النقدية بنجاح", "تحويل النقدية", MessageBoxButton.OK, MessageBoxImage.Information);
        // Reloading from disk resets the form and moves the codes on to the next free numbers.
        RefreshScreen();
    }

    /// <summary>
    /// An unselected combo yields an empty AccountingAccount, so the out values are never null and
    /// the blank-Id checks catch the missing choice; the representative may stay null. The checks
    /// run in order: source, destination, same account, amount, and the first failure shows its
    /// message.
    /// </summary>
    private bool ValidateForm(out AccountingAccount fromCash, out AccountingAccount toCash, out EmployeeRecord? representative, out decimal amount)
    {
        fromCash = FromCashComboBox.SelectedItem as AccountingAccount ?? new AccountingAccount();
        toCash = ToCashComboBox.SelectedItem as AccountingAccount ?? new AccountingAccount();
        representative = RepresentativeComboBox.SelectedItem as EmployeeRecord;
        amount = ParseAmount(AmountTextBox.Text);

        if (string.IsNullOrWhiteSpace(fromCash.Id))
        {
            MessageBox.Show("اختر الخزنة المحول منها.", "تحويل النقدية", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        if (string.IsNullOrWhiteSpace(toCash.Id))
        {
            MessageBox.Show("اختر الخزنة المحول إليها.", "تحويل النقدية", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        if (fromCash.Id == toCash.Id)
        {
            MessageBox.Show("يجب أن تكون الخزنة المحول منها مختلفة عن الخزنة المحول إليها.", "تحويل النقدية", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        // Blank or unparseable text reaches here as zero, since ParseAmount returns 0 for both.
        if (amount <= 0)
        {
            MessageBox.Show("أدخل مبلغ التحويل أولاً.", "تحويل النقدية", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        return true;
    }

    /// <summary>
    /// The balance is debits minus credits over every ledger row of the account, whatever its date:
    /// rows debiting 1000 and crediting 300 give 700.
    /// </summary>
    private void UpdateFromCashBalance()
    {
        if (FromCashComboBox.SelectedItem is not AccountingAccount account)
        {
            FromCashBalanceTextBox.Clear();
            UpdateSaveButtonsVisibility();
            return;
        }

        var balance = _generalRows
            .Where(row => row.AccountId == account.Id)
            .Sum(row => row.Debit - row.Credit);

        FromCashBalanceTextBox.Text = AccountingNumberFormatter.Format(balance);
        UpdateSaveButtonsVisibility();
    }

    /// <summary>
    /// The panel is shown only when 0 &lt; amount &lt;= balance. With a balance of 700, an amount
    /// of 700 shows it and 700.01 hides it; with no source chosen the balance is 0, so it stays
    /// hidden.
    /// </summary>
    private void UpdateSaveButtonsVisibility()
    {
        var balance = GetSelectedCashBalance();
        var amount = ParseAmount(AmountTextBox.Text);
        var canShow = amount > 0 && amount <= balance;
        SaveButtonsPanel.Visibility = canShow ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// The same debit-minus-credit sum as UpdateFromCashBalance, returned as a number rather than
    /// formatted text.
    /// </summary>
    private decimal GetSelectedCashBalance()
    {
        if (FromCashComboBox.SelectedItem is not AccountingAccount account)
        {
            return 0;
        }

        return _generalRows.Where(row => row.AccountId == account.Id).Sum(row => row.Debit - row.Credit);
    }

    /// <summary>
    /// Placeholder names stand in for accounts not yet chosen, and a missing representative becomes
    /// an empty name, so the sentence is always built.
    /// </summary>
    private void UpdateSummary()
    {
        var fromCashName = (FromCashComboBox.SelectedItem as AccountingAccount)?.ArabicName ?? "الخزنة الأولى";
        var toCashName = (ToCashComboBox.SelectedItem as AccountingAccount)?.ArabicName ?? "الخزنة الثانية";
        var representativeName = (RepresentativeComboBox.SelectedItem as EmployeeRecord)?.ArabicName ?? string.Empty;
        var amount = ParseAmount(AmountTextBox.Text);
        var notes = NotesTextBox.Text.Trim();
        var noteText = string.IsNullOrWhiteSpace(notes) ? string.Empty : $" الملاحظة: {notes}.";

        EntrySummaryTextBlock.Text =
            $"سيتم إنشاء قيد يومي تلقائي بتحويل {AccountingNumberFormatter.Format(amount)} من {fromCashName} إلى {toCashName} بواسطة {representativeName}. " +
            $"وسيكون الطرف المدين هو {toCashName} والطرف الدائن هو {fromCashName}.{noteText}";
    }

    /// <summary>
    /// Depth-first: each child is followed at once by its own descendants, and siblings keep their
    /// order in _accounts.
    /// </summary>
    private List<AccountingAccount> GetDescendantAccounts(string parentId)
    {
        var result = new List<AccountingAccount>();
        var children = _accounts.Where(account => account.ParentId == parentId).ToList();

        foreach (var child in children)
        {
            result.Add(child);
            result.AddRange(GetDescendantAccounts(child.Id));
        }

        return result;
    }

    /// <summary>
    /// The invariant culture is tried first, then the current culture, and 0 is returned if both
    /// fail; "1,234.50" parses under the invariant culture as 1234.50.
    /// </summary>
    private static decimal ParseAmount(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return 0m;
        }

        return decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var parsedInvariant)
            ? parsedInvariant
            : decimal.TryParse(value, NumberStyles.Number, CultureInfo.CurrentCulture, out var parsedCurrent)
                ? parsedCurrent
                : 0m;
    }

    /// <summary>
    /// Typed text that is not made only of digits, dots and commas is marked handled, so it never
    /// reaches the text box.
    /// </summary>
    private void NumericTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        e.Handled = !NumericRegex.IsMatch(e.Text);
    }

    private static readonly Regex NumericRegex = new(@"^[0-9.,]+$");
}

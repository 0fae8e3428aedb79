/*
 * Runs one WPF screen for entering and saving a single journal entry in one of three modes: daily
 * journal, receipt voucher or payment voucher. When the window loads, ApplyScreenMode fits the
 * columns to the mode. RefreshScreenAsync then loads the chart of accounts and the cost centers on
 * a worker thread, gets the next entry and voucher codes, fills the combo boxes and resets the
 * form. Added lines go into the Lines collection, and every change runs UpdateTotals, which uses
 * CanSave to show or hide the save buttons. SaveRecordAsync copies the lines, adds a balancing
 * cash line for vouchers, writes the record and one general row per line, marks the posted
 * accounts in the chart, prints if asked, and refreshes the screen.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Peltalix.Desktop.Services;

namespace Peltalix.Desktop;

public partial class DailyJournalWindow : Window
{
    /// <summary>
    /// Entry and voucher codes are numbered from the daily file, and the cash balance is read from
    /// the general file's per-line rows.
    /// </summary>
    private const string DailyFileName = "daily-journals.json";
    private const string GeneralFileName = "general-journal.json";
    /// <summary>
    /// Parent id whose descendants at any depth supply the cash account list.
    /// </summary>
    private const string CashEquivalentAccountId = "cash-equivalent";

    /// <summary>
    /// Matches only digits, dots and commas, and checks just the newly typed text, so a value such
    /// as "1,2.3.4" can still be built up; ParseAmount then turns anything unparseable into 0.
    /// </summary>
    private static readonly Regex NumericRegex = new("^[0-9.,]+$");

    /// <summary>
    /// Fixed at construction; it selects the captions, the visible columns, the validation rules in
    /// AddLine and CanSave, and whether a cash line is added on save.
    /// </summary>
    private readonly Peltalix.Desktop.Models.JournalEntryMode _mode;

    private readonly LocalDataStoreService _storeService = new();
    private readonly ChartOfAccountsService _chartService = new();
    private readonly CostCentersService _costCentersService = new();
    private List<Peltalix.Desktop.Models.DailyJournalRecord> _savedRecords = new();
    private List<Peltalix.Desktop.Models.GeneralJournalRowRecord> _generalRows = new();
    /// <summary>
    /// Full chart from the last refresh; GetDescendantAccounts walks this list, so it must be
    /// assigned before the cash accounts are derived.
    /// </summary>
    private List<Peltalix.Desktop.Models.AccountingAccount> _accounts = new();
    private List<Peltalix.Desktop.Models.AccountingAccount> _cashAccounts = new();
    private List<Peltalix.Desktop.Models.CostCenterRecord> _costCenters = new();

    /// <summary>
    /// Lines the user has entered but not yet saved; the grid shows this collection, and
    /// RefreshScreenAsync clears it after each successful save.
    /// </summary>
    public ObservableCollection<Peltalix.Desktop.Models.DailyJournalLineRecord> Lines { get; } = new();

    public DailyJournalWindow()
        : this(Peltalix.Desktop.Models.JournalEntryMode.DailyJournal)
    {
    }

    /// <summary>
    /// Data is not loaded here but in the Loaded handler, after the named controls exist.
    /// </summary>
    public DailyJournalWindow(Peltalix.Desktop.Models.JournalEntryMode mode)
    {
        _mode = mode;
        InitializeComponent();
        LinesDataGrid.ItemsSource = Lines;
        Loaded += DailyJournalWindow_Loaded;
    }

    private bool IsReceiptVoucher => _mode == Peltalix.Desktop.Models.JournalEntryMode.ReceiptVoucher;

    private bool IsPaymentVoucher => _mode == Peltalix.Desktop.Models.JournalEntryMode.PaymentVoucher;

    private bool IsDailyJournal => _mode == Peltalix.Desktop.Models.JournalEntryMode.DailyJournal;

    /// <summary>
    /// The mode layout is applied before the data loads, so the columns already match the mode when
    /// the lists appear.
    /// </summary>
    private async void DailyJournalWindow_Loaded(object sender, RoutedEventArgs e)
    {
        ApplyScreenMode();
        await RefreshScreenAsync();
    }

    private async Task RefreshScreenAsync()
    {
        // The whole window is disabled during loading, and the finally block re-enables it even if
        // loading throws; errors are shown in a message box only.
        IsEnabled = false;
        try
        {
            var mode = _mode;

            var data = await Task.Run(() =>
            {
                var accounts = this._chartService.Load();
                var costCenters = this._costCentersService.Load();
                var nextEntryCode = _storeService.GetNextNumericCode<Peltalix.Desktop.Models.DailyJournalRecord>(DailyFileName, "EntryCode", 6, null, null);
                // In daily journal mode the voucher code is the same as the entry code. For
                // vouchers, the call also passes the VoucherType field and this mode's type text,
                // which the entry-code call leaves null.
                var nextVoucherCode = mode == Peltalix.Desktop.Models.JournalEntryMode.DailyJournal
                    ? nextEntryCode
                    : _storeService.GetNextNumericCode<Peltalix.Desktop.Models.DailyJournalRecord>(DailyFileName, "VoucherCode", 6, "VoucherType", GetVoucherTypeText());
                return (Accounts: accounts, CostCenters: costCenters, EntryCode: nextEntryCode, VoucherCode: nextVoucherCode);
            });

            _accounts = data.Accounts;
            _costCenters = data.CostCenters;

            // Keeps only descendants whose AccountType equals the sub-account text, sorted by
            // code. Example: if a child of the cash parent is a grouping account with its own
            // sub-accounts, the grouping account is dropped and its sub-accounts are kept.
            _cashAccounts = GetDescendantAccounts(CashEquivalentAccountId)
                .Where(account => account.AccountType == "فرعي")
                .OrderBy(account => account.AccountCode)
                .ToList();

            var cashIds = _cashAccounts.Select(a => a.Id).ToHashSet();
            // In voucher modes the cash accounts are removed from the line account list, so the
            // cash side can come only from the cash account box and the generated line. Daily
            // journal mode lists every sub-account.
            AccountComboBox.ItemsSource = _accounts
                .Where(a => a.AccountType == "فرعي")
                .Where(a => IsDailyJournal || !cashIds.Contains(a.Id))
                .OrderBy(a => a.AccountCode)
                .ToList();

            CashAccountComboBox.ItemsSource = _cashAccounts;
            // Selects the first cash account; if there is none, the selection is null and CanSave
            // blocks voucher saves.
            CashAccountComboBox.SelectedItem = _cashAccounts.FirstOrDefault();
            CostCenterComboBox.ItemsSource = _costCentersService.GetAll(_costCenters);
            // Cost center is optional and starts empty; saving with none stores empty id, code and
            // name.
            CostCenterComboBox.SelectedItem = null;
            CostCenterComboBox.Text = string.Empty;
            VoucherCodeTextBox.Text = data.VoucherCode;
            EntryCodeTextBox.Text = data.EntryCode;
            EntryDatePicker.SelectedDate = DateTime.Today;
            MovementDatePicker.SelectedDate = DateTime.Today;
            NotesTextBox.Clear();
            ClearEntryRow();
            Lines.Clear();
            UpdateTotals();
            await UpdateCashAccountBalanceAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, GetWindowCaption(), MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            IsEnabled = true;
        }
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        await RefreshScreenAsync();
    }

    private void AddLineButton_Click(object sender, RoutedEventArgs e)
    {
        // Checks run in order: account chosen, then the mode-specific side, then not both sides
        // empty, then not both sides filled. Example: in daily journal mode, debit 100 and credit
        // 0 is accepted, while 100 and 50 is rejected.
        if (AccountComboBox.SelectedItem is not Peltalix.Desktop.Models.AccountingAccount account)
        {
            MessageBox.Show("اختر الحساب أولاً.", GetWindowCaption(), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var debit = ParseAmount(DebitTextBox.Text);
        var credit = ParseAmount(CreditTextBox.Text);

        if (IsReceiptVoucher)
        {
            // A receipt voucher line is credit-only, so any debit text is ignored rather than
            // rejected.
            debit = 0;
            if (credit <= 0)
            {
                MessageBox.Show("أدخل قيمة دائنة أولاً.", GetWindowCaption(), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }
        else if (IsPaymentVoucher)
        {
            credit = 0;
            if (debit <= 0)
            {
                MessageBox.Show("أدخل قيمة مدينة أولاً.", GetWindowCaption(), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }

        if (debit <= 0 && credit <= 0)
        {
            MessageBox.Show("أدخل قيمة مدينة أو دائنة أولاً.", GetWindowCaption(), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (debit > 0 && credit > 0)
        {
            MessageBox.Show("لا يمكن إدخال مبلغ في المدين والدائن معًا في نفس السطر.", GetWindowCaption(), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // DeleteLineButton_Click finds lines by their Id, so it depends on each line carrying a
        // distinct Id.
        Lines.Add(new Peltalix.Desktop.Models.DailyJournalLineRecord
        {
            AccountId = account.Id,
            AccountCode = account.AccountCode,
            AccountName = account.ArabicName,
            Statement = StatementTextBox.Text.Trim(),
            Debit = debit,
            Credit = credit
        });

        ClearEntryRow();
        UpdateTotals();
    }

    private void DeleteLineButton_Click(object sender, RoutedEventArgs e)
    {
        // The delete button's Tag carries the line Id; a missing Tag or an unmatched Id is ignored
        // silently, and with duplicate Ids the first match is removed.
        if (sender is not FrameworkElement element || element.Tag is not string id)
        {
            return;
        }

        var line = Lines.FirstOrDefault(item => item.Id == id);
        if (line is null)
        {
            return;
        }

        _ = Lines.Remove(line);
        UpdateTotals();
    }

    private async void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        await SaveRecordAsync(null);
    }

    private async void SavePrintA4Button_Click(object sender, RoutedEventArgs e)
    {
        await SaveRecordAsync("A4");
    }

    private async void SavePrint80Button_Click(object sender, RoutedEventArgs e)
    {
        await SaveRecordAsync("80mm");
    }

    /// <summary>
    /// A null printMode saves without printing; "A4" or "80mm" is passed to the print service after
    /// a successful save.
    /// </summary>
    private async Task SaveRecordAsync(string? printMode)
    {
        if (!CanSave())
        {
            MessageBox.Show("لا يمكن الحفظ إلا بعد اكتمال بيانات السند وتساوي الطرفين.", GetWindowCaption(), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (!IsDailyJournal && CashAccountComboBox.SelectedItem is not Peltalix.Desktop.Models.AccountingAccount)
        {
            MessageBox.Show("اختر حساب النقدية أولاً.", GetWindowCaption(), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Fresh line objects are built so the saved record holds its own list, separate from the
        // grid collection that the later refresh clears.
        var linesToSave = Lines
            .Select(line => new Peltalix.Desktop.Models.DailyJournalLineRecord
            {
                AccountId = line.AccountId,
                AccountCode = line.AccountCode,
                AccountName = line.AccountName,
                Statement = line.Statement,
                Debit = line.Debit,
                Credit = line.Credit
            })
            .ToList();

        if (!IsDailyJournal && CashAccountComboBox.SelectedItem is Peltalix.Desktop.Models.AccountingAccount cashAccount)
        {
            // The cash line balances the voucher. Example: a receipt with credits 300 and 200 adds
            // a cash debit of 500, so the totals are 500 and 500 and Difference is 0; a payment
            // mirrors this with a cash credit.
            var lineTotal = IsReceiptVoucher ? linesToSave.Sum(line => line.Credit) : linesToSave.Sum(line => line.Debit);
            linesToSave.Add(new Peltalix.Desktop.Models.DailyJournalLineRecord
            {
                AccountId = cashAccount.Id,
                AccountCode = cashAccount.AccountCode,
                AccountName = cashAccount.ArabicName,
                Statement = IsReceiptVoucher ? "طرف النقدية - سند قبض" : "طرف النقدية - سند صرف",
                Debit = IsReceiptVoucher ? lineTotal : 0,
                Credit = IsPaymentVoucher ? lineTotal : 0
            });
        }

        // Totals are taken after the cash line is added. In daily journal mode CanSave has already
        // required equal sums, so Difference (credit minus debit) is 0 there too.
        var totalDebit = linesToSave.Sum(line => line.Debit);
        var totalCredit = linesToSave.Sum(line => line.Credit);

        var record = new Peltalix.Desktop.Models.DailyJournalRecord
        {
            VoucherCode = VoucherCodeTextBox.Text,
            EntryCode = EntryCodeTextBox.Text,
            VoucherType = GetVoucherTypeText(),
            EntryDate = EntryDatePicker.SelectedDate ?? DateTime.Today,
            MovementDate = MovementDatePicker.SelectedDate ?? DateTime.Today,
            CostCenterId = (CostCenterComboBox.SelectedItem as Peltalix.Desktop.Models.CostCenterRecord)?.Id ?? string.Empty,
            CostCenterCode = (CostCenterComboBox.SelectedItem as Peltalix.Desktop.Models.CostCenterRecord)?.Code ?? string.Empty,
            CostCenterName = (CostCenterComboBox.SelectedItem as Peltalix.Desktop.Models.CostCenterRecord)?.ArabicName ?? string.Empty,
            Notes = NotesTextBox.Text.Trim(),
            AttachmentPath = string.Empty,
            TotalDebit = totalDebit,
            TotalCredit = totalCredit,
            Difference = totalCredit - totalDebit,
            AddedDate = DateTime.Today.ToString("yyyy-MM-dd"),
            AddedTime = DateTime.Now.ToString("HH:mm:ss"),
            AddedBy = UserSessionService.CurrentUserName,
            Lines = linesToSave
        };

        // Build general journal rows for this records
        var newGeneralRows = new List<Peltalix.Desktop.Models.GeneralJournalRowRecord>();
        // One general row is made for every saved line, including the generated cash line, and
        // each row carries the record's Id and codes.
        foreach (var line in record.Lines)
        {
            newGeneralRows.Add(new Peltalix.Desktop.Models.GeneralJournalRowRecord
            {
                DailyJournalId = record.Id,
                VoucherCode = record.VoucherCode,
                EntryCode = record.EntryCode,
                VoucherType = record.VoucherType,
                MovementDate = record.MovementDate,
                Debit = line.Debit,
                Credit = line.Credit,
                AccountId = line.AccountId,
                AccountCode = line.AccountCode,
                AccountName = line.AccountName,
                Statement = line.Statement,
                AddedBy = record.AddedBy,
                AddedDate = record.AddedDate,
                AddedTime = record.AddedTime
            });
        }

        try
        {
            // Disabling happens inside the try block so the finally block re-enables the window.
            // On failure the method returns before printing and refreshing, so the entered lines
            // stay on screen for another attempt.
            IsEnabled = false;
            await Task.Run(() =>
            {
                // حفظ في الملفات المنفصلة
                _storeService.AppendItem(DailyFileName, record);
                _storeService.AppendItems(GeneralFileName, newGeneralRows);
                // Every account posted to gets DeleteState 2 in the chart loaded now, so accounts
                // added since the screen was filled are kept. Ids not in the chart are skipped.
                var accounts = _chartService.Load();
                foreach (var account in accounts.Where(a => record.Lines.Any(line => line.AccountId == a.Id)))
                    account.DeleteState = 2;
                _chartService.Save(accounts);
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show("تعذر حفظ السند: " + ex.Message, GetWindowCaption(), MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        finally
        {
            IsEnabled = true;
        }

        // Printing happens only after the write succeeded, and uses the saved record with its cash
        // line.
        if (!string.IsNullOrWhiteSpace(printMode))
        {
            VoucherPrintService.Print(record, printMode!);
        }

        MessageBox.Show(GetSaveSuccessMessage(), GetWindowCaption(), MessageBoxButton.OK, MessageBoxImage.Information);
        // The refresh clears the form and fetches the next codes for the following entry.
        await RefreshScreenAsync();
    }

    /// <summary>
    /// Recomputes the displayed totals from the grid lines and sets whether the save buttons are
    /// shown.
    /// </summary>
    private void UpdateTotals()
    {
        var totalDebit = Lines.Sum(line => line.Debit);
        var totalCredit = Lines.Sum(line => line.Credit);

        // For vouchers, the side with no entries shows the cash line that saving will add.
        // Example: a payment with debits 250 shows a debit of 250, a credit of 250 and a
        // difference of 0.
        if (!IsDailyJournal)
        {
            var amount = IsReceiptVoucher ? totalCredit : totalDebit;
            totalDebit = IsReceiptVoucher ? amount : totalDebit;
            totalCredit = IsPaymentVoucher ? amount : totalCredit;
        }

        var difference = totalCredit - totalDebit;

        TotalDebitTextBox.Text = Peltalix.Desktop.Services.AccountingNumberFormatter.Format(totalDebit);
        TotalCreditTextBox.Text = Peltalix.Desktop.Services.AccountingNumberFormatter.Format(totalCredit);
        DifferenceTextBox.Text = Peltalix.Desktop.Services.AccountingNumberFormatter.Format(difference);

        var canSave = CanSave();
        // The save buttons are hidden, not just disabled, whenever CanSave fails, so every path
        // that changes the lines or the cash selection must call this method.
        SaveButton.Visibility = canSave ? Visibility.Visible : Visibility.Collapsed;
        SavePrintA4Button.Visibility = canSave ? Visibility.Visible : Visibility.Collapsed;
        SavePrint80Button.Visibility = canSave ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Daily journals need equal debit and credit sums. Example: debit 100 against credits 60 and
    /// 40 passes, but against 90 it fails. Vouchers only need a positive sum on their own side and
    /// a selected cash account.
    /// </summary>
    private bool CanSave()
    {
        if (Lines.Count == 0)
        {
            return false;
        }

        if (!IsDailyJournal && CashAccountComboBox.SelectedItem is null)
        {
            return false;
        }

        if (IsReceiptVoucher)
        {
            return Lines.Sum(l => l.Credit) > 0;
        }

        if (IsPaymentVoucher)
        {
            return Lines.Sum(l => l.Debit) > 0;
        }

        return Lines.Sum(l => l.Debit) == Lines.Sum(l => l.Credit);
    }

    private void ClearEntryRow()
    {
        // Writing "0" raises the TextChanged handlers; since 0 is not positive, neither handler
        // writes back.
        DebitTextBox.Text = "0";
        CreditTextBox.Text = "0";
        AccountComboBox.SelectedItem = null;
        AccountComboBox.Text = string.Empty;
        StatementTextBox.Clear();
    }

    /// <summary>
    /// Tries the invariant culture first, then the current culture, and returns 0 for blank or
    /// unparseable text. A value that parses under the invariant culture never reaches the
    /// current-culture attempt. Example: "1,250.5" gives 1250.5.
    /// </summary>
    private static decimal ParseAmount(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return 0;
        }

        return decimal.TryParse(value, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var invariant)
            ? invariant
            : decimal.TryParse(value, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.CurrentCulture, out var current)
                ? current
                : 0;
    }

    private void NumericTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Marking the event handled drops any typed text that is not made only of digits, dots and
        // commas.
        e.Handled = !NumericRegex.IsMatch(e.Text);
    }

    private void DebitTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Skips changes made before the window has loaded, such as initial values set during
        // InitializeComponent.
        if (!IsLoaded)
        {
            return;
        }

        // Receipt vouchers keep debit at zero. Otherwise, a positive debit zeroes the credit; the
        // credit handler then finds 0 and does not write back, which ends the exchange.
        if (IsReceiptVoucher)
        {
            DebitTextBox.Text = "0";
        }
        else if (ParseAmount(DebitTextBox.Text) > 0)
        {
            CreditTextBox.Text = "0";
        }
    }

    private void CreditTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (!IsLoaded)
        {
            return;
        }

        // Mirror of the debit handler: payment vouchers keep credit at zero, and a positive credit
        // zeroes the debit.
        if (IsPaymentVoucher)
        {
            CreditTextBox.Text = "0";
        }
        else if (ParseAmount(CreditTextBox.Text) > 0)
        {
            DebitTextBox.Text = "0";
        }
    }

    private void CashAccountComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!IsLoaded) return;
        // The balance is refreshed without awaiting. UpdateTotals runs because CanSave depends on
        // the cash selection.
        _ = UpdateCashAccountBalanceAsync();
        UpdateTotals();
    }

    private void ApplyScreenMode()
    {
        Title = GetWindowCaption();
        WindowHeadingText.Text = GetWindowCaption();

        // Cash account and balance panels are shown only for vouchers.
        var isVoucher = !IsDailyJournal;
        CashAccountPanel.Visibility = isVoucher ? Visibility.Visible : Visibility.Collapsed;
        CashBalancePanel.Visibility = isVoucher ? Visibility.Visible : Visibility.Collapsed;

        if (IsReceiptVoucher)
        {
            // The unused amount side is hidden in the entry row, its header and the grid, and its
            // column width is set to 0 so the used side takes the space.
            DebitColumnDefinition.Width = new GridLength(0);
            DebitHeaderTextBlock.Visibility = Visibility.Collapsed;
            DebitTextBox.Visibility = Visibility.Collapsed;
            DebitLineColumn.Visibility = Visibility.Collapsed;
            CreditColumnDefinition.Width = new GridLength(130);
            CreditHeaderTextBlock.Visibility = Visibility.Visible;
            CreditTextBox.Visibility = Visibility.Visible;
            CreditLineColumn.Visibility = Visibility.Visible;
        }
        else if (IsPaymentVoucher)
        {
            CreditColumnDefinition.Width = new GridLength(0);
            CreditHeaderTextBlock.Visibility = Visibility.Collapsed;
            CreditTextBox.Visibility = Visibility.Collapsed;
            CreditLineColumn.Visibility = Visibility.Collapsed;
            DebitColumnDefinition.Width = new GridLength(130);
            DebitHeaderTextBlock.Visibility = Visibility.Visible;
            DebitTextBox.Visibility = Visibility.Visible;
            DebitLineColumn.Visibility = Visibility.Visible;
        }
        else
        {
            DebitColumnDefinition.Width = new GridLength(130);
            CreditColumnDefinition.Width = new GridLength(130);
            DebitHeaderTextBlock.Visibility = Visibility.Visible;
            CreditHeaderTextBlock.Visibility = Visibility.Visible;
            DebitTextBox.Visibility = Visibility.Visible;
            CreditTextBox.Visibility = Visibility.Visible;
            DebitLineColumn.Visibility = Visibility.Visible;
            CreditLineColumn.Visibility = Visibility.Visible;
        }
    }

    private string GetWindowCaption()
    {
        return _mode switch
        {
            Peltalix.Desktop.Models.JournalEntryMode.ReceiptVoucher => "سند قبض",
            Peltalix.Desktop.Models.JournalEntryMode.PaymentVoucher => "سند صرف",
            _ => "القيود اليومية"
        };
    }

    /// <summary>
    /// Differs from the caption only in daily journal mode. This text is stored as VoucherType and
    /// is passed to the code numbering in RefreshScreenAsync.
    /// </summary>
    private string GetVoucherTypeText()
    {
        return _mode switch
        {
            Peltalix.Desktop.Models.JournalEntryMode.ReceiptVoucher => "سند قبض",
            Peltalix.Desktop.Models.JournalEntryMode.PaymentVoucher => "سند صرف",
            _ => "قيد يومي"
        };
    }

    private string GetSaveSuccessMessage()
    {
        return _mode switch
        {
            Peltalix.Desktop.Models.JournalEntryMode.ReceiptVoucher => "تم حفظ سند القبض بنجاح",
            Peltalix.Desktop.Models.JournalEntryMode.PaymentVoucher => "تم حفظ سند الصرف بنجاح",
            _ => "تم حفظ القيد بنجاح"
        };
    }

    /// <summary>
    /// Depth-first walk over _accounts: each child is added before its own descendants, and the
    /// starting parent itself is not included.
    /// </summary>
    private List<Peltalix.Desktop.Models.AccountingAccount> GetDescendantAccounts(string parentId)
    {
        var result = new List<Peltalix.Desktop.Models.AccountingAccount>();
        var children = _accounts.Where(a => a.ParentId == parentId).ToList();
        foreach (var child in children)
        {
            result.Add(child);
            result.AddRange(GetDescendantAccounts(child.Id));
        }
        return result;
    }

    /// <summary>
    /// Shows the selected cash account's balance, computed from the general file on a worker
    /// thread. With no selection the box is cleared, and any error shows a dash instead of a
    /// number.
    /// </summary>
    private async Task UpdateCashAccountBalanceAsync()
    {
        var cashAccount = CashAccountComboBox.SelectedItem as Peltalix.Desktop.Models.AccountingAccount;
        if (cashAccount is null)
        {
            CashAccountBalanceTextBox.Clear();
            return;
        }

        try
        {
            var balance = await Task.Run(() => _storeService.GetAccountBalance(GeneralFileName, cashAccount.Id));
            CashAccountBalanceTextBox.Text = Peltalix.Desktop.Services.AccountingNumberFormatter.Format(balance);
        }
        catch
        {
            CashAccountBalanceTextBox.Text = "—";
        }
    }
}

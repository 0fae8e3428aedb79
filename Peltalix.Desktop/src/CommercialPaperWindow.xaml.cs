/*
 * Records a commercial paper as a JSON-stored paper record plus a balanced two-line daily journal
 * entry and its general-journal rows. The paper type may be a cheque or the 'وصل أمانة' kind.
 * RefreshScreen rereads every store and the chart of accounts, fills the pickers with leaf
 * accounts, proposes the next entry and voucher codes, and clears the form. SavePaper validates
 * the form and appends the paper, the daily entry and its general rows, in that order. It then
 * marks the entry's accounts as used, prints if asked, and calls RefreshScreen so the lists and
 * next codes come from the updated files. The paper type given to the constructor drives the
 * labels, the visible panels and which side of the entry the party account takes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using Peltalix.Desktop.Models;
using Peltalix.Desktop.Services;

namespace Peltalix.Desktop;

public partial class CommercialPaperWindow : Window
{
    /// <summary>
    /// File names handed to LocalDataStoreService, which decides where they are stored.
    /// </summary>
    private const string DailyFileName = "daily-journals.json";
    private const string GeneralFileName = "general-journal.json";
    private const string PapersFileName = "commercial-papers.json";
    private const string CashEquivalentAccountId = "cash-equivalent";
    /// <summary>
    /// Matches only whole strings of digits, dots and commas. It checks each typed chunk, so
    /// ParseAmount must still cope with text such as '1,2.3'.
    /// </summary>
    private static readonly Regex NumericRegex = new("^[0-9.,]+$");

    private readonly LocalDataStoreService _storeService = new();
    private readonly ChartOfAccountsService _chartService = new();
    private readonly CostCentersService _costCentersService = new();
    /// <summary>
    /// Fixed for the window's life and compared with literal type strings. Any value other than
    /// 'وصل أمانة' gets the cheque layout, and any value other than 'شيك صادر' gets the receivable
    /// notes account and debit side.
    /// </summary>
    private readonly string _paperType;

    /// <summary>
    /// In-memory copies replaced on every RefreshScreen; SavePaper adds to them and to the files
    /// before the refresh reloads them.
    /// </summary>
    private List<DailyJournalRecord> _dailyRecords = [];
    private List<GeneralJournalRowRecord> _generalRows = [];
    private List<CommercialPaperRecord> _papers = [];
    private List<AccountingAccount> _accounts = [];
    private List<AccountingAccount> _partyAccounts = [];
    private List<AccountingAccount> _cashAccounts = [];
    private List<CostCenterRecord> _costCenters = [];

    public CommercialPaperWindow(string paperType)
    {
        _paperType = paperType;
        InitializeComponent();
        // Data is first loaded on Loaded; the text-changed handlers skip work until IsLoaded is
        // true, because they can fire while the XAML is still being built.
        Loaded += CommercialPaperWindow_Loaded;
    }

    private void CommercialPaperWindow_Loaded(object sender, RoutedEventArgs e)
    {
        RefreshScreen();
    }

    private void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        RefreshScreen();
    }

    /// <summary>
    /// Resets the window to a blank new entry; also called after each successful save.
    /// </summary>
    private void RefreshScreen()
    {
        Title = _paperType;
        WindowHeadingText.Text = _paperType;
        ReferenceLabel.Text = _paperType == "وصل أمانة" ? "رقم المرجع" : "رقم الشيك";
        AttachmentLabel.Text = _paperType == "وصل أمانة" ? "صورة وصل الأمانة" : "صورة الشيك";
        FromPanel.Visibility = _paperType == "وصل أمانة" ? Visibility.Visible : Visibility.Collapsed;
        ToPanel.Visibility = _paperType == "وصل أمانة" ? Visibility.Visible : Visibility.Collapsed;
        SignerPanel.Visibility = _paperType == "وصل أمانة" ? Visibility.Collapsed : Visibility.Visible;
        BankPanel.Visibility = _paperType == "وصل أمانة" ? Visibility.Collapsed : Visibility.Visible;

        // Every store is reread so codes and pickers reflect what is on disk, not just this
        // window's additions.
        _dailyRecords = _storeService.LoadList<DailyJournalRecord>(DailyFileName);
        _generalRows = _storeService.LoadList<GeneralJournalRowRecord>(GeneralFileName);
        _papers = _storeService.LoadList<CommercialPaperRecord>(PapersFileName);
        _accounts = _chartService.Load();
        _costCenters = _costCentersService.Load();
        // Party accounts are all descendants of the 'customers' and 'suppliers' nodes with
        // AccountType 'فرعي', sorted by code. An id absent from the chart simply contributes no
        // accounts.
        _partyAccounts = GetDescendantAccounts("customers")
            .Concat(GetDescendantAccounts("suppliers"))
            .Where(a => a.AccountType == "فرعي")
            .OrderBy(a => a.AccountCode)
            .ToList();
        _cashAccounts = GetDescendantAccounts(CashEquivalentAccountId)
            .Where(a => a.AccountType == "فرعي")
            .OrderBy(a => a.AccountCode)
            .ToList();
        AccountComboBox.ItemsSource = _partyAccounts;
        CashAccountComboBox.ItemsSource = _cashAccounts;
        CostCenterComboBox.ItemsSource = _costCentersService.GetAll(_costCenters);

        // Entry codes are numbered across all daily records, while voucher codes are numbered only
        // among records of this voucher type, so each paper type keeps its own sequence.
        EntryCodeTextBox.Text = LocalDataStoreService.NextCode(_dailyRecords.Select(r => r.EntryCode), 6);
        VoucherCodeTextBox.Text = LocalDataStoreService.NextCode(_dailyRecords.Where(r => r.VoucherType == _paperType).Select(r => r.VoucherCode), 6);
        EntryDatePicker.SelectedDate = DateTime.Today;
        MovementDatePicker.SelectedDate = DateTime.Today;
        DueDatePicker.SelectedDate = DateTime.Today;
        // FirstOrDefault yields null on an empty list, which SavePaper then rejects with a
        // warning.
        AccountComboBox.SelectedItem = _partyAccounts.FirstOrDefault();
        CashAccountComboBox.SelectedItem = _cashAccounts.FirstOrDefault();
        CostCenterComboBox.SelectedItem = null;
        CostCenterComboBox.Text = string.Empty;
        ReferenceTextBox.Clear();
        AmountTextBox.Clear();
        SignerTextBox.Clear();
        BankBranchTextBox.Clear();
        NotesTextBox.Clear();
        AttachmentPathTextBox.Clear();
        FromTextBox.Clear();
        ToTextBox.Clear();
        // Called directly so the summary and save buttons match the cleared form.
        UpdateSummary();
        UpdateSaveButtonsVisibility();
    }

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
            UpdateSummary();
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        SavePaper();
    }

    /// <summary>
    /// The print mode strings 'A4' and '80mm' are passed unchanged to VoucherPrintService.Print
    /// once the save has been written.
    /// </summary>
    private void SavePrintA4Button_Click(object sender, RoutedEventArgs e)
    {
        SavePaper("A4");
    }

    private void SavePrint80Button_Click(object sender, RoutedEventArgs e)
    {
        SavePaper("80mm");
    }

    private void ChooseAttachmentButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = AttachmentLabel.Text,
            Filter = "Images and files (*.*)|*.*"
        };

        if (dialog.ShowDialog() == true)
            AttachmentPathTextBox.Text = dialog.FileName;
    }

    /// <summary>
    /// Checks run in order: party account, cash account, a positive amount, then the notes account
    /// in the chart. Any failure shows a warning and returns before anything is written.
    /// </summary>
    private void SavePaper(string? printMode = null)
    {
        if (AccountComboBox.SelectedItem is not AccountingAccount account || string.IsNullOrWhiteSpace(account.Id))
        {
            MessageBox.Show("اختر الحساب.", _paperType, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (CashAccountComboBox.SelectedItem is not AccountingAccount cashAccount || string.IsNullOrWhiteSpace(cashAccount.Id))
        {
            MessageBox.Show("اختر حساب النقدية.", _paperType, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Unparsable text becomes 0, so it fails this check, as does a negative amount.
        var amount = ParseAmount(AmountTextBox.Text);
        if (amount <= 0)
        {
            MessageBox.Show("أدخل المبلغ أولاً.", _paperType, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var paperAccount = GetPaperAccount();
        if (paperAccount == null)
        {
            MessageBox.Show("لم يتم العثور على حساب أوراق القبض/الدفع في الدليل المحاسبي.", _paperType, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var selectedCostCenter = CostCenterComboBox.SelectedItem as CostCenterRecord;
        // The paper stores the copy inside the Images folder when the source file exists;
        // otherwise the typed path text is kept as entered.
        var attachmentPath = CopyAttachmentToImages(AttachmentPathTextBox.Text.Trim());
        // Unset date pickers fall back to today; a cost center that is not selected leaves its
        // three fields empty.
        var paper = new CommercialPaperRecord
        {
            PaperType = _paperType,
            VoucherCode = VoucherCodeTextBox.Text,
            EntryCode = EntryCodeTextBox.Text,
            EntryDate = EntryDatePicker.SelectedDate ?? DateTime.Today,
            MovementDate = MovementDatePicker.SelectedDate ?? DateTime.Today,
            FromName = FromTextBox.Text.Trim(),
            ToName = ToTextBox.Text.Trim(),
            AccountId = account.Id,
            AccountCode = account.AccountCode,
            AccountName = account.ArabicName,
            CashAccountId = cashAccount.Id,
            CashAccountCode = cashAccount.AccountCode,
            CashAccountName = cashAccount.ArabicName,
            ReferenceNumber = ReferenceTextBox.Text.Trim(),
            DueDate = DueDatePicker.SelectedDate ?? DateTime.Today,
            Amount = amount,
            CostCenterId = selectedCostCenter?.Id ?? string.Empty,
            CostCenterCode = selectedCostCenter?.Code ?? string.Empty,
            CostCenterName = selectedCostCenter?.ArabicName ?? string.Empty,
            SignerName = SignerTextBox.Text.Trim(),
            BankBranch = BankBranchTextBox.Text.Trim(),
            Notes = NotesTextBox.Text.Trim(),
            AttachmentPath = attachmentPath,
            AddedDate = DateTime.Today.ToString("yyyy-MM-dd"),
            AddedTime = DateTime.Now.ToString("HH:mm:ss"),
            AddedBy = UserSessionService.CurrentUserName
        };

        // The daily entry below copies its codes, dates, notes, attachment and audit fields from
        // this paper.
        _papers.Add(paper);
        _storeService.AppendItem(PapersFileName, paper);

        // For 'شيك صادر' the party account is debited and the notes account credited; every other
        // type reverses the sides. Example: 500 on such a cheque gives party Debit 500 and
        // notes-payable Credit 500, so TotalDebit = TotalCredit = 500 and Difference is 0.
        var debitAccount = _paperType == "شيك صادر" ? account : paperAccount;
        var creditAccount = _paperType == "شيك صادر" ? paperAccount : account;
        var dailyRecord = new DailyJournalRecord
        {
            VoucherCode = paper.VoucherCode,
            EntryCode = paper.EntryCode,
            VoucherType = _paperType,
            EntryDate = paper.EntryDate,
            MovementDate = paper.MovementDate,
            TotalDebit = amount,
            TotalCredit = amount,
            Difference = 0,
            Notes = paper.Notes,
            AttachmentPath = paper.AttachmentPath,
            CostCenterId = paper.CostCenterId,
            CostCenterCode = paper.CostCenterCode,
            CostCenterName = paper.CostCenterName,
            AddedDate = paper.AddedDate,
            AddedTime = paper.AddedTime,
            AddedBy = paper.AddedBy,
            Lines =
            [
                new DailyJournalLineRecord { AccountId = debitAccount.Id, AccountCode = debitAccount.AccountCode, AccountName = debitAccount.ArabicName, Statement = _paperType, Debit = amount, Credit = 0 },
                new DailyJournalLineRecord { AccountId = creditAccount.Id, AccountCode = creditAccount.AccountCode, AccountName = creditAccount.ArabicName, Statement = _paperType, Debit = 0, Credit = amount }
            ]
        };

        _dailyRecords.Add(dailyRecord);
        _storeService.AppendItem(DailyFileName, dailyRecord);

        var accounts = _chartService.Load();
        foreach (var line in dailyRecord.Lines)
        {
            // One general-journal row per daily line, so two rows per save, each linked back
            // through DailyJournalId.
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
            // Both accounts are marked as having transactions in the chart loaded at this save;
            // each call saves the chart.
            _chartService.MarkAccountHasTransactions(accounts, line.AccountId);
        }

        // Only rows tied to this entry's Id are appended, since _generalRows also holds every row
        // loaded from disk.
        _storeService.AppendItems(GeneralFileName, _generalRows.Where(row => row.DailyJournalId == dailyRecord.Id));
        if (!string.IsNullOrWhiteSpace(printMode))
            VoucherPrintService.Print(dailyRecord, printMode);
        MessageBox.Show("تم الحفظ بنجاح", _paperType, MessageBoxButton.OK, MessageBoxImage.Information);
        // Reloading here recomputes the next entry and voucher codes from the files that now
        // include this save.
        RefreshScreen();
    }

    /// <summary>
    /// Looks up the notes account by fixed id, 'notes-payable-sub' for 'شيك صادر' and
    /// 'notes-receivable-sub' otherwise, in the chart loaded by the last refresh; returns null when
    /// it is absent.
    /// </summary>
    private AccountingAccount? GetPaperAccount()
        => _accounts.FirstOrDefault(a => a.Id == (_paperType == "شيك صادر" ? "notes-payable-sub" : "notes-receivable-sub"));

    /// <summary>
    /// The buttons appear only for a positive parsed amount, the same condition SavePaper enforces.
    /// </summary>
    private void UpdateSaveButtonsVisibility()
    {
        SaveButtonsPanel.Visibility = ParseAmount(AmountTextBox.Text) > 0
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    /// <summary>
    /// Previews the entry SavePaper will create, using the same side rule; with no account selected
    /// a placeholder name is shown.
    /// </summary>
    private void UpdateSummary()
    {
        var accountName = (AccountComboBox.SelectedItem as AccountingAccount)?.ArabicName ?? "الحساب المختار";
        var paperAccountName = _paperType == "شيك صادر" ? "أوراق الدفع" : "أوراق القبض";
        var amount = AccountingNumberFormatter.Format(ParseAmount(AmountTextBox.Text));
        EntrySummaryTextBlock.Text = _paperType == "شيك صادر"
            ? $"سيتم إنشاء قيد: {accountName} مدين بمبلغ {amount}، و{paperAccountName} دائن بنفس المبلغ."
            : $"سيتم إنشاء قيد: {paperAccountName} مدين بمبلغ {amount}، و{accountName} دائن بنفس المبلغ.";
    }

    /// <summary>
    /// Blank or nonexistent paths are returned unchanged. Otherwise the file is copied into an
    /// Images folder under the application base directory with a fresh GUID name that keeps the
    /// extension. Example: 'C:\scan\cheque.jpg' becomes '...\Images\' plus 32 hex digits plus
    /// '.jpg'.
    /// </summary>
    private string CopyAttachmentToImages(string source)
    {
        if (string.IsNullOrWhiteSpace(source) || !File.Exists(source))
            return source;

        var imagesFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Images");
        Directory.CreateDirectory(imagesFolder);
        var fileName = $"{Guid.NewGuid():N}{Path.GetExtension(source)}";
        var destination = Path.Combine(imagesFolder, fileName);
        File.Copy(source, destination, true);
        return destination;
    }

    /// <summary>
    /// Depth-first walk over ParentId links: each child is followed at once by its own descendants,
    /// and the starting parent itself is not included.
    /// </summary>
    private List<AccountingAccount> GetDescendantAccounts(string parentId)
    {
        var result = new List<AccountingAccount>();
        foreach (var child in _accounts.Where(a => a.ParentId == parentId).ToList())
        {
            result.Add(child);
            result.AddRange(GetDescendantAccounts(child.Id));
        }

        return result;
    }

    /// <summary>
    /// Tries the invariant culture first, then the current culture, and returns 0 when both fail.
    /// Example: '1,234.5' gives 1234.5; '12,5' is read invariantly with the comma as a group
    /// separator, giving 125 before the current culture is tried.
    /// </summary>
    private static decimal ParseAmount(string value)
    {
        if (decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var invariant))
            return invariant;
        if (decimal.TryParse(value, NumberStyles.Number, CultureInfo.CurrentCulture, out var current))
            return current;
        return 0;
    }

    /// <summary>
    /// Setting Handled to true stops a chunk that is not entirely digits, dots or commas from
    /// reaching the text box.
    /// </summary>
    private void NumericTextBox_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
    {
        e.Handled = !NumericRegex.IsMatch(e.Text);
    }
}

/*
 * Records employee salary advances and shows the ones already saved. On load and after each save,
 * RefreshAll reloads loans, daily journal entries, employees, cost centers and cash accounts from
 * their services, then fills the filter lists, the grid and the entry form. TrySave checks that
 * the amount fits within the employee's salary less the advances already taken for the chosen
 * month. It then writes three records: a balanced two-line daily journal entry, matching general
 * journal rows, and the loan record. The per-row grid buttons find their loan through
 * ResolveRecord, and then the linked daily entry by entry code and voucher type, to show details
 * or print.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Peltalix.Desktop.Models;
using Peltalix.Desktop.Services;

namespace Peltalix.Desktop;

public partial class EmployeeLoanWindow : Window
{
    /// <summary>
    /// Store file names passed to LocalDataStoreService, one JSON list per record kind.
    /// </summary>
    private const string LoansFileName      = "employee-loans.json";
    private const string DailyFileName      = "daily-journals.json";
    private const string GeneralFileName    = "general-journal.json";
    /// <summary>
    /// Id of the chart-of-accounts node whose sub-tree supplies the selectable cash accounts.
    /// </summary>
    private const string CashEquivalentAccountId = "cash-equivalent";

    private readonly LocalDataStoreService   _storeService    = new();
    private readonly ChartOfAccountsService  _chartService    = new();
    private readonly CostCentersService      _costCentersService = new();
    private readonly LinkedAccountingSyncService _syncService  = new();

    /// <summary>
    /// Held newest first by movement date, then by added time. It is used for the grid, the filters
    /// and the per-month advance totals.
    /// </summary>
    private List<EmployeeLoanRecord>  _loans         = [];
    private List<DailyJournalRecord>  _dailyRecords  = [];
    private List<EmployeeRecord>      _employees     = [];
    private List<AccountingAccount>   _cashAccounts  = [];
    private List<CostCenterRecord>    _costCenters   = [];

    /// <summary>
    /// Indexed by DateTime.Month - 1. Loan months are stored as "name year" strings built from this
    /// array, and totals match those strings exactly.
    /// </summary>
    private static readonly string[] MonthNames =
        ["يناير","فبراير","مارس","إبريل","مايو","يونيو",
         "يوليو","أغسطس","سبتمبر","أكتوبر","نوفمبر","ديسمبر"];

    public EmployeeLoanWindow()
    {
        InitializeComponent();
        Loaded += EmployeeLoanWindow_Loaded;
    }

    /// <summary>
    /// Months must exist before RefreshAll, because its closing UpdateSalaryInfo reads the selected
    /// month.
    /// </summary>
    private void EmployeeLoanWindow_Loaded(object sender, RoutedEventArgs e)
    {
        PopulateLoanMonths();
        ResetTableFilters();
        RefreshAll();
    }

    /// <summary>
    /// Lists ten months, from three before the current month to six after, and selects the current
    /// one. For example, if the current month is the first of the year, the list starts at the
    /// tenth month of the previous year. AddMonths carries the year across the boundary.
    /// </summary>
    private void PopulateLoanMonths()
    {
        var months = new List<string>();
        var now    = DateTime.Now;
        for (var i = -3; i <= 6; i++)
        {
            var d = now.AddMonths(i);
            months.Add($"{MonthNames[d.Month - 1]} {d.Year}");
        }
        LoanMonthComboBox.ItemsSource = months;
        LoanMonthComboBox.SelectedItem = $"{MonthNames[now.Month - 1]} {now.Year}";
    }

    /// <summary>
    /// Rebuilds every list and clears the form. It runs at load, on refresh and after each save, so
    /// the in-memory lists only reflect the files as of the last call.
    /// </summary>
    private void RefreshAll()
    {
        _dailyRecords = _storeService.LoadList<DailyJournalRecord>(DailyFileName);
        _loans        = _storeService.LoadList<EmployeeLoanRecord>(LoansFileName)
                               .OrderByDescending(r => r.MovementDate)
                               .ThenByDescending(r => r.AddedTime)
                               .ToList();
        _employees    = _syncService.SyncEmployees();
        _costCenters  = _costCentersService.Load();

        var accounts   = _chartService.Load();
        // Only leaf accounts of the cash sub-tree whose type is the sub-account value can be
        // chosen as the cash account, ordered by account code.
        _cashAccounts  = GetDescendantAccounts(accounts, CashEquivalentAccountId)
                             .Where(a => a.AccountType == "فرعي")
                             .OrderBy(a => a.AccountCode)
                             .ToList();

        // Populate table filter ComboBoxes from existing loans
        TableEntryCodeComboBox.ItemsSource = _loans
            .Select(r => r.EntryCode).Where(c => !string.IsNullOrWhiteSpace(c))
            .Distinct().OrderBy(c => c).ToList();
        // Each filter list holds the distinct non-blank values found in the saved loans, sorted.
        TableVoucherCodeComboBox.ItemsSource = _loans
            .Select(r => r.VoucherCode).Where(c => !string.IsNullOrWhiteSpace(c))
            .Distinct().OrderBy(c => c).ToList();
        TableCashComboBox.ItemsSource = _loans
            .Select(r => r.CashAccountName).Where(n => !string.IsNullOrWhiteSpace(n))
            .Distinct().OrderBy(n => n).ToList();
        TableCostCenterComboBox.ItemsSource = _costCentersService.GetAll(_costCenters);
        TableEmployeeComboBox.ItemsSource = _loans
            .Select(r => r.EmployeeName).Where(n => !string.IsNullOrWhiteSpace(n))
            .Distinct().OrderBy(n => n).ToList();
        TableUserComboBox.ItemsSource = _loans
            .Select(r => r.AddedBy).Where(n => !string.IsNullOrWhiteSpace(n))
            .Distinct().OrderBy(n => n).ToList();

        // Bind loans grid
        LoansDataGrid.ItemsSource = _loans.Select(ToViewModel).ToList();

        // Populate dropdowns
        EmployeeComboBox.ItemsSource    = _employees;
        // The employee and cash combo boxes bind to the model objects themselves, so TrySave reads
        // them back by type.
        CashComboBox.ItemsSource        = _cashAccounts;
        CostCenterComboBox.ItemsSource  = _costCentersService.GetAll(_costCenters);

        // Reset form
        EntryCodeTextBox.Text   = LocalDataStoreService.NextCode(_dailyRecords.Select(r => r.EntryCode), 6);
        // The entry code is taken over all daily entries, but the voucher code only over entries
        // of the loan voucher type. The two codes therefore advance independently.
        VoucherCodeTextBox.Text = LocalDataStoreService.NextCode(
            _dailyRecords.Where(r => r.VoucherType == "سلفة موظف").Select(r => r.VoucherCode), 6);
        EntryDatePicker.SelectedDate    = DateTime.Today;
        MovementDatePicker.SelectedDate = DateTime.Today;
        UserTextBox.Text                = UserSessionService.CurrentUserName;

        // Defaults the cash account to the first by code. This is null when the cash sub-tree has
        // no leaf accounts.
        CashComboBox.SelectedItem       = _cashAccounts.FirstOrDefault();
        EmployeeComboBox.SelectedItem   = null;
        LoanAmountTextBox.Clear();
        NotesTextBox.Clear();
        CostCenterComboBox.SelectedItem = null;
        CostCenterComboBox.Text         = string.Empty;

        // Clears the salary, total and available boxes, since the employee selection was just
        // reset to null.
        UpdateSalaryInfo();
    }

    /// <summary>
    /// Clears the filters before reloading, so that the grid, which RefreshAll rebinds unfiltered,
    /// matches empty filter controls.
    /// </summary>
    private void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        ResetTableFilters();
        RefreshAll();
    }

    /// <summary>
    /// Both dates reset to today, but they only take effect when the filter button is pressed.
    /// Until then the grid lists every loan.
    /// </summary>
    private void ResetTableFilters()
    {
        TableFromDatePicker.SelectedDate   = DateTime.Today;
        TableToDatePicker.SelectedDate     = DateTime.Today;
        TableEntryCodeComboBox.SelectedItem = null;
        TableEntryCodeComboBox.Text        = string.Empty;
        TableVoucherCodeComboBox.SelectedItem = null;
        TableVoucherCodeComboBox.Text      = string.Empty;
        TableCashComboBox.SelectedItem     = null;
        TableCashComboBox.Text             = string.Empty;
        TableCostCenterComboBox.SelectedItem = null;
        TableCostCenterComboBox.Text       = string.Empty;
        TableEmployeeComboBox.SelectedItem = null;
        TableEmployeeComboBox.Text         = string.Empty;
        TableUserComboBox.SelectedItem     = null;
        TableUserComboBox.Text             = string.Empty;
    }

    /// <summary>
    /// Each criterion narrows the sequence in turn, so all set criteria must hold. A combo box with
    /// a selected item matches exactly. Otherwise any typed text matches as a trimmed,
    /// case-insensitive substring. Filters run over _loans as loaded at the last refresh.
    /// </summary>
    private void ApplyTableFilterButton_Click(object sender, RoutedEventArgs e)
    {
        IEnumerable<EmployeeLoanRecord> filtered = _loans;

        // Compares date parts only, so both bounds are inclusive of the whole day.
        if (TableFromDatePicker.SelectedDate is DateTime from)
            filtered = filtered.Where(r => r.MovementDate.Date >= from.Date);

        if (TableToDatePicker.SelectedDate is DateTime to)
            filtered = filtered.Where(r => r.MovementDate.Date <= to.Date);

        if (TableEntryCodeComboBox.SelectedItem is string ec)
            filtered = filtered.Where(r => r.EntryCode == ec);
        else if (!string.IsNullOrWhiteSpace(TableEntryCodeComboBox.Text))
            filtered = filtered.Where(r => r.EntryCode.Contains(
                TableEntryCodeComboBox.Text.Trim(), StringComparison.OrdinalIgnoreCase));

        if (TableVoucherCodeComboBox.SelectedItem is string vc)
            filtered = filtered.Where(r => r.VoucherCode == vc);
        else if (!string.IsNullOrWhiteSpace(TableVoucherCodeComboBox.Text))
            filtered = filtered.Where(r => r.VoucherCode.Contains(
                TableVoucherCodeComboBox.Text.Trim(), StringComparison.OrdinalIgnoreCase));

        if (TableCashComboBox.SelectedItem is string sc)
            filtered = filtered.Where(r => r.CashAccountName == sc);
        else if (!string.IsNullOrWhiteSpace(TableCashComboBox.Text))
            filtered = filtered.Where(r => r.CashAccountName.Contains(
                TableCashComboBox.Text.Trim(), StringComparison.OrdinalIgnoreCase));

        // Cost centers are matched by Id when one is picked, but by name when text is typed.
        if (TableCostCenterComboBox.SelectedItem is CostCenterRecord cc)
            filtered = filtered.Where(r => r.CostCenterId == cc.Id);
        else if (!string.IsNullOrWhiteSpace(TableCostCenterComboBox.Text))
            filtered = filtered.Where(r => r.CostCenterName.Contains(
                TableCostCenterComboBox.Text.Trim(), StringComparison.OrdinalIgnoreCase));

        if (TableUserComboBox.SelectedItem is string uc)
            filtered = filtered.Where(r => r.AddedBy == uc);
        else if (!string.IsNullOrWhiteSpace(TableUserComboBox.Text))
            filtered = filtered.Where(r => r.AddedBy.Contains(
                TableUserComboBox.Text.Trim(), StringComparison.OrdinalIgnoreCase));

        if (TableEmployeeComboBox.SelectedItem is string empName)
            filtered = filtered.Where(r => r.EmployeeName == empName);
        else if (!string.IsNullOrWhiteSpace(TableEmployeeComboBox.Text))
            filtered = filtered.Where(r => r.EmployeeName.Contains(
                TableEmployeeComboBox.Text.Trim(), StringComparison.OrdinalIgnoreCase));

        // Rebinding keeps the newest-first order of _loans.
        LoansDataGrid.ItemsSource = filtered.Select(ToViewModel).ToList();
    }

    /// <summary>
    /// Shows the record's added date, time, cost center and loan month in an overlay, with "-" in
    /// place of blank values.
    /// </summary>
    private void DataButton_Click(object sender, RoutedEventArgs e)
    {
        var loan = ResolveRecord(sender);
        if (loan is null) return;

        PopupAddedDateTextBlock.Text    = string.IsNullOrWhiteSpace(loan.AddedDate)    ? "-" : loan.AddedDate;
        PopupTimeTextBlock.Text         = string.IsNullOrWhiteSpace(loan.AddedTime)    ? "-" : loan.AddedTime;
        PopupCostCenterTextBlock.Text   = string.IsNullOrWhiteSpace(loan.CostCenterName) ? "-" : loan.CostCenterName;
        PopupLoanMonthTextBlock.Text    = string.IsNullOrWhiteSpace(loan.LoanMonth)    ? "-" : loan.LoanMonth;

        DataPopupOverlay.Visibility = Visibility.Visible;
    }

    private void CloseDataPopupButton_Click(object sender, RoutedEventArgs e)
        => DataPopupOverlay.Visibility = Visibility.Collapsed;

    /// <summary>
    /// Finds the daily entry by entry code plus the loan voucher type, taking the first match, then
    /// lists its lines with formatted debit and credit amounts.
    /// </summary>
    private void EntryPopupButton_Click(object sender, RoutedEventArgs e)
    {
        var loan = ResolveRecord(sender);
        if (loan is null) return;

        var daily = _dailyRecords.FirstOrDefault(r =>
            r.EntryCode == loan.EntryCode && r.VoucherType == "سلفة موظف");
        if (daily is null)
        {
            MessageBox.Show("لم يتم العثور على القيد المرتبط بهذه السلفة.", "سلف الموظفين",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        EntryPopupTitleTextBlock.Text = $"تفاصيل القيد — {daily.EntryCode}";
        EntryPopupCodeTextBlock.Text  = daily.EntryCode;
        EntryPopupDateTextBlock.Text  = daily.MovementDate.ToString("yyyy-MM-dd");
        EntryPopupTotalTextBlock.Text = AccountingNumberFormatter.Format(daily.TotalDebit);
        EntryLinesDataGrid.ItemsSource = daily.Lines
            .Select(l => new
            {
                AccountName = l.AccountName,
                AccountCode = l.AccountCode,
                Debit       = AccountingNumberFormatter.Format(l.Debit),
                Credit      = AccountingNumberFormatter.Format(l.Credit),
                Statement   = l.Statement
            })
            .ToList();

        EntryPopupOverlay.Visibility = Visibility.Visible;
    }

    private void CloseEntryPopupButton_Click(object sender, RoutedEventArgs e)
        => EntryPopupOverlay.Visibility = Visibility.Collapsed;

    /// <summary>
    /// Opens the loan notes in a modal preview owned by this window.
    /// </summary>
    private void NotesButton_Click(object sender, RoutedEventArgs e)
    {
        var loan = ResolveRecord(sender);
        if (loan is null) return;
        var win = new TextPreviewWindow("ملاحظات السلفة", loan.Notes) { Owner = this };
        win.ShowDialog();
    }

    private void PrintA4Button_Click(object sender, RoutedEventArgs e)
        => PrintRecord(sender, "A4");

    private void Print80Button_Click(object sender, RoutedEventArgs e)
        => PrintRecord(sender, "80mm");

    /// <summary>
    /// Prints the linked daily journal entry, not the loan record. It fails with a warning when no
    /// entry with that code and voucher type is in the list loaded at the last refresh.
    /// </summary>
    private void PrintRecord(object sender, string mode)
    {
        var loan = ResolveRecord(sender);
        if (loan is null) return;
        var daily = _dailyRecords.FirstOrDefault(r =>
            r.EntryCode == loan.EntryCode && r.VoucherType == "سلفة موظف");
        if (daily is null)
        {
            MessageBox.Show("لم يتم العثور على القيد المرتبط بهذه السلفة.", "سلف الموظفين",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        JournalPrintService.Print(daily, mode);
    }

    /// <summary>
    /// Row buttons carry the loan Id as a string Tag. It returns null when the sender is not a
    /// FrameworkElement, the Tag is not a string, or no loaded loan has that Id, and callers then
    /// do nothing.
    /// </summary>
    private EmployeeLoanRecord? ResolveRecord(object sender)
    {
        if (sender is not FrameworkElement el || el.Tag is not string id) return null;
        return _loans.FirstOrDefault(r => r.Id == id);
    }

    /// <summary>
    /// IsLoaded skips selection events raised before the window has loaded. RefreshAll calls
    /// UpdateSalaryInfo itself once loading is done.
    /// </summary>
    private void EmployeeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (IsLoaded) UpdateSalaryInfo();
    }

    private void LoanMonthComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (IsLoaded) UpdateSalaryInfo();
    }

    /// <summary>
    /// Available is salary minus the sum of this employee's advances whose LoanMonth string equals
    /// the selected month. For example, salary 5000 with advances of 1200 and 800 in that month
    /// shows 2000 available.
    /// </summary>
    private void UpdateSalaryInfo()
    {
        if (EmployeeComboBox.SelectedItem is not EmployeeRecord employee)
        {
            SalaryTextBox.Text = string.Empty;
            TotalLoansTextBox.Text = string.Empty;
            AvailableTextBox.Text = string.Empty;
            return;
        }

        var month        = LoanMonthComboBox.SelectedItem as string ?? string.Empty;
        var salary       = employee.Salary;
        var totalLoans   = _loans.Where(r => r.EmployeeId == employee.Id && r.LoanMonth == month)
                                 .Sum(r => r.Amount);
        var available    = salary - totalLoans;

        SalaryTextBox.Text     = AccountingNumberFormatter.Format(salary);
        TotalLoansTextBox.Text = AccountingNumberFormatter.Format(totalLoans);
        AvailableTextBox.Text  = AccountingNumberFormatter.Format(available);
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e) => TrySave(null);
    private void SavePrintA4Button_Click(object sender, RoutedEventArgs e) => TrySave("A4");
    private void SavePrint80Button_Click(object sender, RoutedEventArgs e) => TrySave("80mm");

    /// <summary>
    /// printMode is null for save only, or "A4" / "80mm" to print the new entry after saving.
    /// Checks run in order, and the first failure shows a warning and stops without writing
    /// anything.
    /// </summary>
    private void TrySave(string? printMode)
    {
        if (EmployeeComboBox.SelectedItem is not EmployeeRecord employee)
        {
            MessageBox.Show("الرجاء اختيار الموظف.", "سلف الموظفين", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (CashComboBox.SelectedItem is not AccountingAccount cashAccount)
        {
            MessageBox.Show("الرجاء اختيار الخزينة.", "سلف الموظفين", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // This guard must come before the budget check, because totals are keyed by the loan month
        // string.
        if (LoanMonthComboBox.SelectedItem is not string loanMonth || string.IsNullOrWhiteSpace(loanMonth))
        {
            MessageBox.Show("الرجاء اختيار شهر السلفة.", "سلف الموظفين", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Thousands separators are removed before parsing, so "1,500" gives 1500. Zero, negative
        // and unparsable amounts are rejected.
        if (!decimal.TryParse(LoanAmountTextBox.Text?.Replace(",", ""), out var amount) || amount <= 0)
        {
            MessageBox.Show("الرجاء إدخال مبلغ صحيح.", "سلف الموظفين", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Validate against available budget for this employee + month
        var totalLoans = _loans
            .Where(r => r.EmployeeId == employee.Id && r.LoanMonth == loanMonth)
            .Sum(r => r.Amount);
        // Uses the advances in _loans as of the last refresh. With salary 5000 and 3000 already
        // advanced, 2000 is allowed, but 2500 is rejected with a message showing salary and total.
        var available  = employee.Salary - totalLoans;

        if (amount > available)
        {
            MessageBox.Show(
                $"المبلغ المدخل ({AccountingNumberFormatter.Format(amount)}) يتجاوز المتاح ({AccountingNumberFormatter.Format(available)}).\n" +
                $"الراتب: {AccountingNumberFormatter.Format(employee.Salary)} | إجمالي السلف: {AccountingNumberFormatter.Format(totalLoans)}",
                "سلف الموظفين", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Build daily journal entry: Debit employee account, Credit cash
        var entryCode       = EntryCodeTextBox.Text;
        // The codes are taken as shown in the text boxes, which RefreshAll filled. The refresh
        // after saving moves them on to the next values.
        var voucherCode     = VoucherCodeTextBox.Text;
        // Movement date falls back to today if the picker is cleared. Entry and added dates are
        // always today.
        var movementDate    = MovementDatePicker.SelectedDate ?? DateTime.Today;
        var addedDate       = DateTime.Today;
        var addedTime       = DateTime.Now;

        var costCenter = CostCenterComboBox.SelectedItem as CostCenterRecord;
        var notes = NotesTextBox.Text.Trim();

        // Resolve employee's account from chart
        var accounts        = _chartService.Load();
        // The employee's ledger account is looked up by account code in a fresh chart load. If
        // none matches, the debit line keeps the code and name but an empty AccountId.
        var employeeAccount = accounts.FirstOrDefault(a => a.AccountCode == employee.AccountCode);

        // Debit and credit totals both equal the amount, so the entry balances. The employee line
        // is debited and the cash line credited. Both lines carry the month in their statement.
        var daily = new DailyJournalRecord
        {
            EntryCode    = entryCode,
            VoucherCode  = voucherCode,
            VoucherType  = "سلفة موظف",
            EntryDate    = addedDate,
            MovementDate = movementDate,
            TotalDebit   = amount,
            TotalCredit  = amount,
            Notes        = notes,
            CostCenterId   = costCenter?.Id ?? string.Empty,
            CostCenterCode = costCenter?.Code ?? string.Empty,
            CostCenterName = costCenter?.ArabicName ?? string.Empty,
            AddedDate    = addedDate.ToString("yyyy-MM-dd"),
            AddedTime    = addedTime.ToString("HH:mm:ss"),
            AddedBy      = UserSessionService.CurrentUserName,
            Lines =
            [
                new DailyJournalLineRecord
                {
                    // The debit line's name is the employee's name, not the chart account's name.
                    AccountId   = employeeAccount?.Id ?? string.Empty,
                    AccountCode = employee.AccountCode,
                    AccountName = employee.ArabicName,
                    Statement   = $"سلفة {loanMonth}",
                    Debit       = amount,
                    Credit      = 0
                },
                new DailyJournalLineRecord
                {
                    AccountId   = cashAccount.Id,
                    AccountCode = cashAccount.AccountCode,
                    AccountName = cashAccount.ArabicName,
                    Statement   = $"سلفة {loanMonth}",
                    Debit       = 0,
                    Credit      = amount
                }
            ]
        };

        // Convert journal lines to general journal rows
        var generalRows = daily.Lines.Select(line => new GeneralJournalRowRecord
        {
            DailyJournalId = daily.Id,
            EntryCode      = entryCode,
            VoucherCode    = voucherCode,
            VoucherType    = "سلفة موظف",
            MovementDate   = movementDate,
            AccountId      = line.AccountId,
            AccountCode    = line.AccountCode,
            AccountName    = line.AccountName,
            Statement      = line.Statement,
            Debit          = line.Debit,
            Credit         = line.Credit,
            AddedDate      = daily.AddedDate,
            AddedTime      = daily.AddedTime,
            AddedBy        = daily.AddedBy
        }).ToList();

        // Build loan record
        var loanRecord = new EmployeeLoanRecord
        {
            EntryCode          = entryCode,
            VoucherCode        = voucherCode,
            EntryDate          = addedDate,
            MovementDate       = movementDate,
            EmployeeId         = employee.Id,
            EmployeeName       = employee.ArabicName,
            EmployeeAccountCode = employee.AccountCode,
            CashAccountId      = cashAccount.Id,
            CashAccountCode    = cashAccount.AccountCode,
            CashAccountName    = cashAccount.ArabicName,
            CostCenterId       = costCenter?.Id ?? string.Empty,
            CostCenterCode     = costCenter?.Code ?? string.Empty,
            CostCenterName     = costCenter?.ArabicName ?? string.Empty,
            LoanMonth          = loanMonth,
            Amount             = amount,
            Notes              = notes,
            AddedDate          = addedDate.ToString("yyyy-MM-dd"),
            AddedTime          = addedTime.ToString("HH:mm:ss"),
            AddedBy            = UserSessionService.CurrentUserName
        };

        // Each file is reloaded before appending, so records written since this window's last
        // refresh are kept. The three files are written one after another, daily entries first,
        // then general rows, then loans. A failure part-way leaves the earlier files already
        // updated.
        var dailyRecords = _storeService.LoadList<DailyJournalRecord>(DailyFileName);
        dailyRecords.Add(daily);
        _storeService.SaveList(DailyFileName, dailyRecords);

        var generalRecords = _storeService.LoadList<GeneralJournalRowRecord>(GeneralFileName);
        generalRecords.AddRange(generalRows);
        _storeService.SaveList(GeneralFileName, generalRecords);

        var loanRecords = _storeService.LoadList<EmployeeLoanRecord>(LoansFileName);
        loanRecords.Add(loanRecord);
        _storeService.SaveList(LoansFileName, loanRecords);

        // The confirmation is shown before any printing, and printing uses the in-memory entry
        // just saved.
        MessageBox.Show("تم حفظ السلفة بنجاح.", "سلف الموظفين", MessageBoxButton.OK, MessageBoxImage.Information);

        if (printMode is not null)
        {
            JournalPrintService.Print(daily, printMode);
        }

        // Reloads everything, so the new advance counts in the next available-amount figure and
        // the codes advance.
        RefreshAll();
    }

    /// <summary>
    /// Breadth-first walk over ParentId links that collects every descendant of rootId at any
    /// depth, but not the root itself. For example, root → A → A1, A2 yields A, A1, A2. Each level
    /// scans the whole list.
    /// </summary>
    private List<AccountingAccount> GetDescendantAccounts(List<AccountingAccount> all, string rootId)
    {
        var result = new List<AccountingAccount>();
        var queue  = new Queue<string>();
        queue.Enqueue(rootId);
        while (queue.Count > 0)
        {
            var current = queue.Dequeue();
            foreach (var child in all.Where(a => a.ParentId == current))
            {
                result.Add(child);
                queue.Enqueue(child.Id);
            }
        }
        return result;
    }

    /// <summary>
    /// Flattens a loan for the grid, formatting the amount and showing a blank cost center as "-".
    /// </summary>
    private static LoanViewModel ToViewModel(EmployeeLoanRecord r) => new()
    {
        Id          = r.Id,
        MovementDate = r.MovementDate,
        EntryCode   = r.EntryCode,
        VoucherCode = r.VoucherCode,
        EmployeeName = r.EmployeeName,
        AmountText  = AccountingNumberFormatter.Format(r.Amount),
        CashAccountName = r.CashAccountName,
        AddedDate   = r.AddedDate,
        AddedTime   = r.AddedTime,
        CostCenterName = string.IsNullOrWhiteSpace(r.CostCenterName) ? "-" : r.CostCenterName,
        LoanMonth   = r.LoanMonth
    };

    /// <summary>
    /// Row shape for LoansDataGrid. Id keeps the loan's Id, which ResolveRecord matches against a
    /// button's Tag.
    /// </summary>
    private sealed class LoanViewModel
    {
        public string    Id              { get; set; } = string.Empty;
        public DateTime  MovementDate    { get; set; }
        public string    EntryCode       { get; set; } = string.Empty;
        public string    VoucherCode     { get; set; } = string.Empty;
        public string    EmployeeName    { get; set; } = string.Empty;
        public string    AmountText      { get; set; } = string.Empty;
        public string    CashAccountName { get; set; } = string.Empty;
        public string    AddedDate       { get; set; } = string.Empty;
        public string    AddedTime       { get; set; } = string.Empty;
        public string    CostCenterName  { get; set; } = "-";
        public string    LoanMonth       { get; set; } = string.Empty;
    }
}

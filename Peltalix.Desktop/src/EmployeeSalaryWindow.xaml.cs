/*
 * Runs a payroll window that pays one employee for one month and records the payment in the
 * accounts. RefreshAll reloads salaries, loans and daily journals from JSON files, and rebuilds
 * the entry form, the table filters and the history grid. Picking an employee and a month computes
 * the net pay in UpdateSalaryInfo and UpdateNetSalary. DispenseSalaryButton_Click then locks the
 * form and sets _dispensed, which TrySave requires before writing a balanced two-line daily
 * journal, matching general-journal rows and a salary record. Saving ends with RefreshAll, which
 * unlocks the form and issues fresh codes for the next payment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Peltalix.Desktop.Models;
using Peltalix.Desktop.Services;

namespace Peltalix.Desktop;

public partial class EmployeeSalaryWindow : Window
{
    /// <summary>
    /// Indexed by DateTime.Month - 1; each month label is a name from this array, a space and the
    /// year, and loans are matched to salaries by that same label text.
    /// </summary>
    private static readonly string[] MonthNames =
    [
        "يناير", "فبراير", "مارس", "إبريل", "مايو", "يونيو",
        "يوليو", "أغسطس", "سبتمبر", "أكتوبر", "نوفمبر", "ديسمبر"
    ];

    /// <summary>
    /// File names passed to LocalDataStoreService; TrySave writes the daily journal, the general
    /// journal and the salaries file, while this window only reads the loans file.
    /// </summary>
    private const string SalariesFileName = "employee-salaries.json";
    private const string LoansFileName = "employee-loans.json";
    private const string DailyFileName = "daily-journals.json";
    private const string GeneralFileName = "general-journal.json";
    /// <summary>
    /// Id of the chart-of-accounts root whose descendants make up the cash account choices.
    /// </summary>
    private const string CashEquivalentAccountId = "cash-equivalent";

    private readonly LocalDataStoreService _storeService = new();
    private readonly ChartOfAccountsService _chartService = new();
    private readonly CostCentersService _costCentersService = new();
    private readonly LinkedAccountingSyncService _syncService = new();

    /// <summary>
    /// Cached copies filled by RefreshAll; the filter, popup and print handlers read these, so they
    /// reflect the files as of the last refresh.
    /// </summary>
    private List<EmployeeSalaryRecord> _salaries = new();
    private List<EmployeeLoanRecord> _loans = new();
    private List<DailyJournalRecord> _dailyRecords = new();
    private List<EmployeeRecord> _employees = new();
    private List<AccountingAccount> _cashAccounts = new();
    private List<CostCenterRecord> _costCenters = new();

    /// <summary>
    /// Set only by a successful "dispense" click and cleared by RefreshAll; TrySave refuses to
    /// write while it is false.
    /// </summary>
    private bool _dispensed = false;

    public EmployeeSalaryWindow()
    {
        InitializeComponent();
        // Setup runs on Loaded rather than here so that the IsLoaded guards in the selection
        // handlers stay inactive while the lists are first filled.
        Loaded += EmployeeSalaryWindow_Loaded;
    }

    private void EmployeeSalaryWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // Months come first so that UpdateSalaryInfo, at the end of RefreshAll, sees a selected
        // month.
        PopulateSalaryMonths();
        ResetTableFilters();
        RefreshAll();
    }

    /// <summary>
    /// Builds ten month labels, from three months before the current one through six months after
    /// it.
    /// </summary>
    private void PopulateSalaryMonths()
    {
        var months = new List<string>();
        var now = DateTime.Now;
        
        for (var i = -3; i <= 6; i++)
        {
            var date = now.AddMonths(i);
            months.Add($"{MonthNames[date.Month - 1]} {date.Year}");
        }
        
        SalaryMonthComboBox.ItemsSource = months;
        // Selection works by string equality: this label is the same text produced at i = 0 in the
        // loop.
        SalaryMonthComboBox.SelectedItem = $"{MonthNames[now.Month - 1]} {now.Year}";
    }

    /// <summary>
    /// Reloads every data source and resets the whole window to a fresh, unlocked entry form; the
    /// table filter inputs are reset separately by ResetTableFilters.
    /// </summary>
    private void RefreshAll()
    {
        _dailyRecords = _storeService.LoadList<DailyJournalRecord>(DailyFileName);
        // Newest movement date first, and for the same date the later AddedTime first; AddedTime
        // is an "HH:mm:ss" string, so it sorts correctly as text.
        _salaries = _storeService.LoadList<EmployeeSalaryRecord>(SalariesFileName)
            .OrderByDescending(r => r.MovementDate).ThenByDescending(r => r.AddedTime).ToList();
        _loans = _storeService.LoadList<EmployeeLoanRecord>(LoansFileName);
        
        _employees = _syncService.SyncEmployees();
        _costCenters = _costCentersService.Load();

        var allAccounts = _chartService.Load();
        // Collects every account below the cash root at any depth, then keeps only those whose
        // AccountType equals the single type string shown here, sorted by code.
        _cashAccounts = GetDescendantAccounts(allAccounts, CashEquivalentAccountId)
            .Where(a => a.AccountType == "فرعي")
            .OrderBy(a => a.AccountCode)
            .ToList();

        // Each filter list holds the distinct, non-blank values found in the loaded salaries, so a
        // value only shows up after at least one saved salary uses it.
        TableEntryCodeComboBox.ItemsSource = _salaries.Select(r => r.EntryCode).Where(c => !string.IsNullOrWhiteSpace(c)).Distinct().OrderBy(c => c).ToList();
        TableVoucherCodeComboBox.ItemsSource = _salaries.Select(r => r.VoucherCode).Where(c => !string.IsNullOrWhiteSpace(c)).Distinct().OrderBy(c => c).ToList();
        TableCashComboBox.ItemsSource = _salaries.Select(r => r.CashAccountName).Where(n => !string.IsNullOrWhiteSpace(n)).Distinct().OrderBy(n => n).ToList();
        TableCostCenterComboBox.ItemsSource = _costCentersService.GetAll(_costCenters);
        TableEmployeeComboBox.ItemsSource = _salaries.Select(r => r.EmployeeName).Where(n => !string.IsNullOrWhiteSpace(n)).Distinct().OrderBy(n => n).ToList();
        TableUserComboBox.ItemsSource = _salaries.Select(r => r.AddedBy).Where(n => !string.IsNullOrWhiteSpace(n)).Distinct().OrderBy(n => n).ToList();

        // The grid starts out unfiltered, even though ResetTableFilters set both date pickers to
        // today; the filters only apply when the filter button is pressed.
        SalariesDataGrid.ItemsSource = _salaries.Select(ToViewModel).ToList();

        EmployeeComboBox.ItemsSource = _employees;
        CashComboBox.ItemsSource = _cashAccounts;
        CostCenterComboBox.ItemsSource = _costCentersService.GetAll(_costCenters);

        // Entry codes are computed from every daily journal record, while voucher codes use only
        // records with the salary voucher type, so voucher numbering is counted within that type.
        EntryCodeTextBox.Text = LocalDataStoreService.NextCode(_dailyRecords.Select(r => r.EntryCode), 6);
        VoucherCodeTextBox.Text = LocalDataStoreService.NextCode(_dailyRecords.Where(r => r.VoucherType == "راتب موظف").Select(r => r.VoucherCode), 6);
        EntryDatePicker.SelectedDate = DateTime.Today;
        MovementDatePicker.SelectedDate = DateTime.Today;
        UserTextBox.Text = UserSessionService.CurrentUserName;

        // Defaults to the first cash account by code, or null when none exist, which TrySave then
        // rejects.
        CashComboBox.SelectedItem = _cashAccounts.FirstOrDefault();
        EmployeeComboBox.SelectedItem = null;
        DeductionAmountTextBox.Clear();
        DeductionReasonTextBox.Clear();
        NotesTextBox.Clear();
        CostCenterComboBox.SelectedItem = null;
        CostCenterComboBox.Text = string.Empty;

        // Unlocks the form after a save or a refresh: nothing is dispensed yet, so the save
        // buttons stay off until the dispense button is clicked again.
        _dispensed = false;
        SetFormEnabled(true);
        DispenseSalaryButton.IsEnabled = true;
        SetSaveButtonsEnabled(false);

        UpdateSalaryInfo();
    }

    private void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        ResetTableFilters();
        RefreshAll();
    }

    /// <summary>
    /// Resets each filter input: dates go to today and each combo box loses both its selection and
    /// any typed text, because both are read by ApplyTableFilterButton_Click.
    /// </summary>
    private void ResetTableFilters()
    {
        TableFromDatePicker.SelectedDate = DateTime.Today;
        TableToDatePicker.SelectedDate = DateTime.Today;
        TableEntryCodeComboBox.SelectedItem = null;
        TableEntryCodeComboBox.Text = string.Empty;
        TableVoucherCodeComboBox.SelectedItem = null;
        TableVoucherCodeComboBox.Text = string.Empty;
        TableCashComboBox.SelectedItem = null;
        TableCashComboBox.Text = string.Empty;
        TableCostCenterComboBox.SelectedItem = null;
        TableCostCenterComboBox.Text = string.Empty;
        TableEmployeeComboBox.SelectedItem = null;
        TableEmployeeComboBox.Text = string.Empty;
        TableUserComboBox.SelectedItem = null;
        TableUserComboBox.Text = string.Empty;
    }

    /// <summary>
    /// Filters combine with AND. For each combo box, a selected item means an exact match and typed
    /// text alone means a case-insensitive substring match; an empty box adds no condition.
    /// </summary>
    private void ApplyTableFilterButton_Click(object sender, RoutedEventArgs e)
    {
        IEnumerable<EmployeeSalaryRecord> filtered = _salaries;
        
        // Compares calendar dates only, so both bounds are inclusive: with both pickers on the
        // same day, every salary moved on that day is shown.
        if (TableFromDatePicker.SelectedDate.HasValue) filtered = filtered.Where(r => r.MovementDate.Date >= TableFromDatePicker.SelectedDate.Value.Date);
        if (TableToDatePicker.SelectedDate.HasValue) filtered = filtered.Where(r => r.MovementDate.Date <= TableToDatePicker.SelectedDate.Value.Date);
        
        if (TableEntryCodeComboBox.SelectedItem is string entryCode) filtered = filtered.Where(r => r.EntryCode == entryCode);
        else if (!string.IsNullOrWhiteSpace(TableEntryCodeComboBox.Text)) filtered = filtered.Where(r => r.EntryCode.Contains(TableEntryCodeComboBox.Text.Trim(), StringComparison.OrdinalIgnoreCase));
        
        if (TableVoucherCodeComboBox.SelectedItem is string voucherCode) filtered = filtered.Where(r => r.VoucherCode == voucherCode);
        else if (!string.IsNullOrWhiteSpace(TableVoucherCodeComboBox.Text)) filtered = filtered.Where(r => r.VoucherCode.Contains(TableVoucherCodeComboBox.Text.Trim(), StringComparison.OrdinalIgnoreCase));
        
        if (TableCashComboBox.SelectedItem is string cash) filtered = filtered.Where(r => r.CashAccountName == cash);
        else if (!string.IsNullOrWhiteSpace(TableCashComboBox.Text)) filtered = filtered.Where(r => r.CashAccountName.Contains(TableCashComboBox.Text.Trim(), StringComparison.OrdinalIgnoreCase));
        
        // A selected cost center is matched by Id, but typed text is matched against the stored
        // cost center name.
        if (TableCostCenterComboBox.SelectedItem is CostCenterRecord cc) filtered = filtered.Where(r => r.CostCenterId == cc.Id);
        else if (!string.IsNullOrWhiteSpace(TableCostCenterComboBox.Text)) filtered = filtered.Where(r => r.CostCenterName.Contains(TableCostCenterComboBox.Text.Trim(), StringComparison.OrdinalIgnoreCase));
        
        if (TableUserComboBox.SelectedItem is string user) filtered = filtered.Where(r => r.AddedBy == user);
        else if (!string.IsNullOrWhiteSpace(TableUserComboBox.Text)) filtered = filtered.Where(r => r.AddedBy.Contains(TableUserComboBox.Text.Trim(), StringComparison.OrdinalIgnoreCase));
        
        if (TableEmployeeComboBox.SelectedItem is string empName) filtered = filtered.Where(r => r.EmployeeName == empName);
        else if (!string.IsNullOrWhiteSpace(TableEmployeeComboBox.Text)) filtered = filtered.Where(r => r.EmployeeName.Contains(TableEmployeeComboBox.Text.Trim(), StringComparison.OrdinalIgnoreCase));
        
        // ToList runs the deferred Where clauses now, so the values in the controls at click time
        // are the ones used.
        SalariesDataGrid.ItemsSource = filtered.Select(ToViewModel).ToList();
    }

    /// <summary>
    /// Shows the extra fields of one salary that are left out of the grid columns; blank text
    /// fields are shown as "-".
    /// </summary>
    private void DataButton_Click(object sender, RoutedEventArgs e)
    {
        var record = ResolveRecord(sender);
        if (record is null) return;
        
        PopupAddedDateTextBlock.Text = string.IsNullOrWhiteSpace(record.AddedDate) ? "-" : record.AddedDate;
        PopupTimeTextBlock.Text = string.IsNullOrWhiteSpace(record.AddedTime) ? "-" : record.AddedTime;
        PopupCostCenterTextBlock.Text = string.IsNullOrWhiteSpace(record.CostCenterName) ? "-" : record.CostCenterName;
        PopupDeductionTextBlock.Text = AccountingNumberFormatter.Format(record.Deduction);
        PopupDeductionReasonTextBlock.Text = string.IsNullOrWhiteSpace(record.DeductionReason) ? "-" : record.DeductionReason;
        PopupSalaryMonthTextBlock.Text = string.IsNullOrWhiteSpace(record.SalaryMonth) ? "-" : record.SalaryMonth;
        
        DataPopupOverlay.Visibility = Visibility.Visible;
    }

    private void CloseDataPopupButton_Click(object sender, RoutedEventArgs e)
    {
        DataPopupOverlay.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Finds the daily journal posted by this salary by its entry code plus the salary voucher
    /// type, and shows its header and lines in the popup.
    /// </summary>
    private void EntryPopupButton_Click(object sender, RoutedEventArgs e)
    {
        var salary = ResolveRecord(sender);
        if (salary is null) return;
        
        var journal = _dailyRecords.FirstOrDefault(r => r.EntryCode == salary.EntryCode && r.VoucherType == "راتب موظف");
        if (journal is null)
        {
            MessageBox.Show("لم يتم العثور على القيد المرتبط بهذا الراتب.", "رواتب الموظفين", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        
        EntryPopupTitleTextBlock.Text = "تفاصيل القيد — " + journal.EntryCode;
        EntryPopupCodeTextBlock.Text = journal.EntryCode;
        EntryPopupDateTextBlock.Text = journal.MovementDate.ToString("yyyy-MM-dd");
        EntryPopupTotalTextBlock.Text = AccountingNumberFormatter.Format(journal.TotalDebit);
        // An anonymous projection so that the debit and credit columns show formatted text instead
        // of raw decimals.
        EntryLinesDataGrid.ItemsSource = journal.Lines.Select(l => new
        {
            l.AccountName,
            l.AccountCode,
            Debit = AccountingNumberFormatter.Format(l.Debit),
            Credit = AccountingNumberFormatter.Format(l.Credit),
            l.Statement
        }).ToList();
        
        EntryPopupOverlay.Visibility = Visibility.Visible;
    }

    private void CloseEntryPopupButton_Click(object sender, RoutedEventArgs e)
    {
        EntryPopupOverlay.Visibility = Visibility.Collapsed;
    }

    private void NotesButton_Click(object sender, RoutedEventArgs e)
    {
        var record = ResolveRecord(sender);
        if (record is null) return;
        
        var dialog = new TextPreviewWindow("ملاحظات الراتب", record.Notes) { Owner = this };
        dialog.ShowDialog();
    }

    private void PrintA4Button_Click(object sender, RoutedEventArgs e) => PrintRecord(sender, "A4");
    private void Print80Button_Click(object sender, RoutedEventArgs e) => PrintRecord(sender, "80mm");

    /// <summary>
    /// Prints the journal linked to the salary instead of the salary record itself; a salary whose
    /// journal cannot be found gets a warning and nothing is printed.
    /// </summary>
    private void PrintRecord(object sender, string mode)
    {
        var salary = ResolveRecord(sender);
        if (salary is null) return;
        
        var journal = _dailyRecords.FirstOrDefault(r => r.EntryCode == salary.EntryCode && r.VoucherType == "راتب موظف");
        if (journal is null)
        {
            MessageBox.Show("لم يتم العثور على القيد المرتبط بهذا الراتب.", "رواتب الموظفين", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        
        JournalPrintService.Print(journal, mode);
    }

    /// <summary>
    /// Row buttons carry the salary Id in their Tag; returns null when the sender is not a
    /// FrameworkElement, when the Tag is not a string, or when no loaded salary has that Id.
    /// </summary>
    private EmployeeSalaryRecord? ResolveRecord(object sender)
    {
        if (sender is not FrameworkElement fe || fe.Tag is not string id) return null;
        return _salaries.FirstOrDefault(r => r.Id == id);
    }

    private void EmployeeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (IsLoaded) UpdateSalaryInfo();
    }

    private void SalaryMonthComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (IsLoaded) UpdateSalaryInfo();
    }

    private void DeductionAmountTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (IsLoaded) UpdateNetSalary();
    }

    /// <summary>
    /// Fills the base salary, the month's loans and their difference. Example: salary 5,000 and two
    /// loans of 700 and 500 in that month give loans 1,200 and remaining 3,800.
    /// </summary>
    private void UpdateSalaryInfo()
    {
        var employee = EmployeeComboBox.SelectedItem as EmployeeRecord;
        // A missing month becomes an empty string, which matches only loans stored with an empty
        // LoanMonth.
        var month = SalaryMonthComboBox.SelectedItem as string ?? string.Empty;
        
        if (employee is null)
        {
            BaseSalaryTextBox.Text = string.Empty;
            TotalLoansTextBox.Text = string.Empty;
            RemainingTextBox.Text = string.Empty;
            NetSalaryTextBox.Text = string.Empty;
            return;
        }
        
        var baseSalary = employee.Salary;
        // Only loans for this employee whose LoanMonth label equals the selected month text are
        // summed; no matching loans gives 0.
        var totalLoans = _loans.Where(r => r.EmployeeId == employee.Id && r.LoanMonth == month).Sum(r => r.Amount);
        var remaining = baseSalary - totalLoans;
        
        BaseSalaryTextBox.Text = AccountingNumberFormatter.Format(baseSalary);
        TotalLoansTextBox.Text = AccountingNumberFormatter.Format(totalLoans);
        RemainingTextBox.Text = AccountingNumberFormatter.Format(remaining);
        
        UpdateNetSalary();
    }

    /// <summary>
    /// Net = remaining minus deduction, read back from the displayed text. Example: remaining 3,800
    /// and deduction 300 give 3,500.
    /// </summary>
    private void UpdateNetSalary()
    {
        // Undoes the formatting before parsing: commas are removed, "(" becomes "-" and ")" is
        // dropped, so "(1,250.00)" parses as -1250.00. An empty remaining box clears the net
        // salary.
        if (!decimal.TryParse(RemainingTextBox.Text?.Replace(",", "").Replace("(", "-").Replace(")", ""), out var remaining))
        {
            NetSalaryTextBox.Text = string.Empty;
            return;
        }
        
        // The result is ignored on purpose here: blank or unparseable deduction text leaves
        // deduction at 0, so the net equals the remaining amount.
        decimal.TryParse(DeductionAmountTextBox.Text?.Replace(",", ""), out var deduction);
        
        var net = remaining - deduction;
        NetSalaryTextBox.Text = AccountingNumberFormatter.Format(net);
    }

    /// <summary>
    /// Checks the employee, the month and the computed net, then locks the inputs so that the
    /// values TrySave reads cannot change between this click and the save.
    /// </summary>
    private void DispenseSalaryButton_Click(object sender, RoutedEventArgs e)
    {
        if (EmployeeComboBox.SelectedItem is not EmployeeRecord)
        {
            MessageBox.Show("الرجاء اختيار الموظف أولاً.", "رواتب الموظفين", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        
        if (SalaryMonthComboBox.SelectedItem is not string month || string.IsNullOrWhiteSpace(month))
        {
            MessageBox.Show("الرجاء اختيار شهر الراتب أولاً.", "رواتب الموظفين", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        
        // Only checks that the net text is present; TrySave is where a net of zero or less is
        // rejected.
        if (string.IsNullOrWhiteSpace(NetSalaryTextBox.Text))
        {
            MessageBox.Show("لا يوجد صافي راتب محسوب.", "رواتب الموظفين", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        
        _dispensed = true;
        SetFormEnabled(false);
        SetSaveButtonsEnabled(true);
        DispenseSalaryButton.IsEnabled = false;
    }

    private void SetFormEnabled(bool enabled)
    {
        MovementDatePicker.IsEnabled = enabled;
        CashComboBox.IsEnabled = enabled;
        EmployeeComboBox.IsEnabled = enabled;
        CostCenterComboBox.IsEnabled = enabled;
        SalaryMonthComboBox.IsEnabled = enabled;
        NotesTextBox.IsEnabled = enabled;
        DeductionAmountTextBox.IsEnabled = enabled;
        DeductionReasonTextBox.IsEnabled = enabled;
    }

    private void SetSaveButtonsEnabled(bool enabled)
    {
        SaveButton.IsEnabled = enabled;
        SavePrintA4Button.IsEnabled = enabled;
        SavePrint80Button.IsEnabled = enabled;
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e) => TrySave(null);
    private void SavePrintA4Button_Click(object sender, RoutedEventArgs e) => TrySave("A4");
    private void SavePrint80Button_Click(object sender, RoutedEventArgs e) => TrySave("80mm");

    /// <summary>
    /// printMode is null for a plain save, or "A4" / "80mm" to print the new journal once it has
    /// been written.
    /// </summary>
    private void TrySave(string? printMode)
    {
        if (!_dispensed)
        {
            MessageBox.Show("الرجاء الضغط على \"صرف الراتب\" أولاً.", "رواتب الموظفين", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        
        if (EmployeeComboBox.SelectedItem is not EmployeeRecord employee)
        {
            MessageBox.Show("الرجاء اختيار الموظف.", "رواتب الموظفين", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        
        if (CashComboBox.SelectedItem is not AccountingAccount cash)
        {
            MessageBox.Show("الرجاء اختيار الخزينة.", "رواتب الموظفين", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        
        if (SalaryMonthComboBox.SelectedItem is not string salaryMonth || string.IsNullOrWhiteSpace(salaryMonth))
        {
            MessageBox.Show("الرجاء اختيار شهر الراتب.", "رواتب الموظفين", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        
        // The stored salary must parse to more than zero after the same unformatting as
        // UpdateNetSalary; a deduction larger than the remaining amount gives a parenthesised
        // negative and stops the save here.
        if (!decimal.TryParse(NetSalaryTextBox.Text?.Replace(",", "").Replace("(", "-").Replace(")", ""), out var netSalary) || netSalary <= 0)
        {
            MessageBox.Show("صافي الراتب يجب أن يكون أكبر من صفر.", "رواتب الموظفين", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        
        // These parses fall back to 0 on failure; the base salary and loan texts get no
        // parenthesis handling.
        decimal.TryParse(BaseSalaryTextBox.Text?.Replace(",", ""), out var baseSalary);
        decimal.TryParse(TotalLoansTextBox.Text?.Replace(",", ""), out var totalLoans);
        decimal.TryParse(RemainingTextBox.Text?.Replace(",", "").Replace("(", "-").Replace(")", ""), out var remaining);
        decimal.TryParse(DeductionAmountTextBox.Text?.Replace(",", ""), out var deduction);
        var deductionReason = DeductionReasonTextBox.Text.Trim();
        
        var entryCode = EntryCodeTextBox.Text;
        var voucherCode = VoucherCodeTextBox.Text;
        var movementDate = MovementDatePicker.SelectedDate ?? DateTime.Today;
        // The entry date is always today, while the movement date comes from the picker and falls
        // back to today when none is picked.
        var entryDate = DateTime.Today;
        var now = DateTime.Now;
        var costCenter = CostCenterComboBox.SelectedItem as CostCenterRecord;
        var notes = NotesTextBox.Text.Trim();
        
        var chartForEmployee = _chartService.Load();
        // Looks up the chart account with the employee's account code to get its Id; with no
        // match, the journal line keeps the code and name but has an empty AccountId.
        var employeeAccount = chartForEmployee.FirstOrDefault(a => a.AccountCode == employee.AccountCode);
        var employeeAccountId = employeeAccount?.Id ?? string.Empty;
        
        // A two-line entry that balances: it debits the employee account and credits the cash
        // account with the same net. Example: a net of 3,500 gives debit 3,500 and credit 3,500,
        // and both totals are 3,500.
        var daily = new DailyJournalRecord
        {
            EntryCode = entryCode,
            VoucherCode = voucherCode,
            VoucherType = "راتب موظف",
            EntryDate = entryDate,
            MovementDate = movementDate,
            TotalDebit = netSalary,
            TotalCredit = netSalary,
            Notes = notes,
            CostCenterId = costCenter?.Id ?? string.Empty,
            CostCenterCode = costCenter?.Code ?? string.Empty,
            CostCenterName = costCenter?.ArabicName ?? string.Empty,
            AddedDate = entryDate.ToString("yyyy-MM-dd"),
            AddedTime = now.ToString("HH:mm:ss"),
            AddedBy = UserSessionService.CurrentUserName,
            Lines = new List<DailyJournalLineRecord>
            {
                new()
                {
                    AccountId = employeeAccountId,
                    AccountCode = employee.AccountCode,
                    AccountName = employee.ArabicName,
                    Statement = "راتب " + salaryMonth,
                    Debit = netSalary,
                    Credit = 0,
                },
                new()
                {
                    AccountId = cash.Id,
                    AccountCode = cash.AccountCode,
                    AccountName = cash.ArabicName,
                    Statement = "راتب " + salaryMonth,
                    Debit = 0,
                    Credit = netSalary,
                },
            },
        };
        
        // Copies each journal line into a general-journal row carrying the header fields;
        // DailyJournalId is read from daily.Id so each row links back to its daily record.
        var generalRows = daily.Lines.Select(line => new GeneralJournalRowRecord
        {
            DailyJournalId = daily.Id,
            EntryCode = entryCode,
            VoucherCode = voucherCode,
            VoucherType = "راتب موظف",
            MovementDate = movementDate,
            AccountId = line.AccountId,
            AccountCode = line.AccountCode,
            AccountName = line.AccountName,
            Statement = line.Statement,
            Debit = line.Debit,
            Credit = line.Credit,
            AddedDate = daily.AddedDate,
            AddedTime = daily.AddedTime,
            AddedBy = daily.AddedBy,
        }).ToList();
        
        // The salary record keeps the figures behind the net (base, loans, remaining, deduction)
        // next to the codes it shares with the journal, which is how the popup and print handlers
        // find the journal again.
        var record = new EmployeeSalaryRecord
        {
            EntryCode = entryCode,
            VoucherCode = voucherCode,
            EntryDate = entryDate,
            MovementDate = movementDate,
            EmployeeId = employee.Id,
            EmployeeName = employee.ArabicName,
            EmployeeAccountCode = employee.AccountCode,
            CashAccountId = cash.Id,
            CashAccountCode = cash.AccountCode,
            CashAccountName = cash.ArabicName,
            CostCenterId = costCenter?.Id ?? string.Empty,
            CostCenterCode = costCenter?.Code ?? string.Empty,
            CostCenterName = costCenter?.ArabicName ?? string.Empty,
            SalaryMonth = salaryMonth,
            BaseSalary = baseSalary,
            TotalLoans = totalLoans,
            Remaining = remaining,
            Deduction = deduction,
            DeductionReason = deductionReason,
            NetSalary = netSalary,
            Notes = notes,
            AddedDate = entryDate.ToString("yyyy-MM-dd"),
            AddedTime = now.ToString("HH:mm:ss"),
            AddedBy = UserSessionService.CurrentUserName,
        };
        
        // Each file is loaded fresh, appended to and rewritten, instead of reusing the cached
        // lists, so records written to the file after this window last loaded it are kept. The
        // writes run in order: daily journal, general journal, then salaries.
        var dailyList = _storeService.LoadList<DailyJournalRecord>(DailyFileName);
        dailyList.Add(daily);
        _storeService.SaveList(DailyFileName, dailyList);
        
        var general = _storeService.LoadList<GeneralJournalRowRecord>(GeneralFileName);
        general.AddRange(generalRows);
        _storeService.SaveList(GeneralFileName, general);
        
        var salaries = _storeService.LoadList<EmployeeSalaryRecord>(SalariesFileName);
        salaries.Add(record);
        _storeService.SaveList(SalariesFileName, salaries);
        
        MessageBox.Show("تم حفظ الراتب بنجاح.", "رواتب الموظفين", MessageBoxButton.OK, MessageBoxImage.Information);
        
        if (printMode is not null)
        {
            // Prints the in-memory journal just built, which has the same content as the one
            // saved.
            JournalPrintService.Print(daily, printMode);
        }
        
        // Reloads everything, which clears _dispensed, unlocks the form and computes the next
        // entry and voucher codes.
        RefreshAll();
    }

    /// <summary>
    /// Breadth-first walk from rootId through ParentId links; the results hold every descendant at
    /// any depth but not the root, listed level by level, which is why the caller sorts them
    /// afterwards.
    /// </summary>
    private List<AccountingAccount> GetDescendantAccounts(List<AccountingAccount> all, string rootId)
    {
        var results = new List<AccountingAccount>();
        var queue = new Queue<string>();
        queue.Enqueue(rootId);
        while (queue.Count > 0)
        {
            var current = queue.Dequeue();
            foreach (var child in all.Where(a => a.ParentId == current))
            {
                results.Add(child);
                queue.Enqueue(child.Id);
            }
        }
        return results;
    }

    /// <summary>
    /// Turns a stored salary into a grid row: amounts become formatted text and a blank cost center
    /// becomes "-".
    /// </summary>
    private static SalaryViewModel ToViewModel(EmployeeSalaryRecord r) => new()
    {
        Id = r.Id,
        MovementDate = r.MovementDate,
        EntryCode = r.EntryCode,
        VoucherCode = r.VoucherCode,
        EmployeeName = r.EmployeeName,
        NetSalaryText = AccountingNumberFormatter.Format(r.NetSalary),
        CashAccountName = r.CashAccountName,
        AddedDate = r.AddedDate,
        AddedTime = r.AddedTime,
        CostCenterName = string.IsNullOrWhiteSpace(r.CostCenterName) ? "-" : r.CostCenterName,
        SalaryMonth = r.SalaryMonth,
        DeductionText = AccountingNumberFormatter.Format(r.Deduction),
        DeductionReason = r.DeductionReason,
    };

    /// <summary>
    /// Display-only row for SalariesDataGrid; Id is kept so that the row buttons can put it in
    /// their Tag for ResolveRecord.
    /// </summary>
    private sealed class SalaryViewModel
    {
        public string Id { get; set; } = string.Empty;
        public string EntryCode { get; set; } = string.Empty;
        public DateTime MovementDate { get; set; }
        public string VoucherCode { get; set; } = string.Empty;
        public string EmployeeName { get; set; } = string.Empty;
        public string NetSalaryText { get; set; } = string.Empty;
        public string CashAccountName { get; set; } = string.Empty;
        public string AddedDate { get; set; } = string.Empty;
        public string AddedTime { get; set; } = string.Empty;
        public string CostCenterName { get; set; } = "-";
        public string SalaryMonth { get; set; } = string.Empty;
        public string DeductionText { get; set; } = string.Empty;
        public string DeductionReason { get; set; } = string.Empty;
    }
}

/*
 * Builds a customer statement: it loads ledger rows for the accounts under the customers root,
 * drops rows whose voucher belongs to a cancelled invoice or appears in the invoice audit trail,
 * and lets the user filter the rest. LoadData reads every source once into the fields below.
 * ApplyCurrentView then filters those cached lists, collapses each voucher to one row, enriches
 * the rows from daily journal and invoice records, and fills the grid and the summary boxes. Grid
 * columns come from user-chosen options kept by a design settings service, and each row offers
 * buttons that print its voucher on A4 or roll paper. Column options are loaded before the data,
 * because applying the view rebuilds the columns from them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Peltalix.Desktop.Models;
using Peltalix.Desktop.Services;

namespace Peltalix.Desktop;

public partial class CustomerDetailedStatementWindow : Window
{
    /// <summary>
    /// Id of the account whose descendants make up the customer accounts; every row and filter
    /// entry in this window is limited to that set.
    /// </summary>
    private const string RootAccountId = "customers";

    private readonly StatementReportDataService _dataService = new();
    /// <summary>
    /// The key passed here keeps this window's saved column choices separate from those of other
    /// statements that use the same settings service.
    /// </summary>
    private readonly StatementDesignSettingsService _designSettingsService = new("customer-detailed-statement");

    private List<AccountingAccount> _accounts = new();
    private List<StatementAccountFilterItem> _accountItems = new();
    /// <summary>
    /// Ids of the customer accounts under the root; it gates the ledger rows and the account filter
    /// list.
    /// </summary>
    private HashSet<string> _accountIds = new();
    /// <summary>
    /// Customer ledger rows with excluded vouchers removed, sorted by movement date and time; every
    /// view and running balance is computed from this cached list.
    /// </summary>
    private List<GeneralJournalRowRecord> _generalRows = new();
    /// <summary>
    /// All daily journal records, not only customer ones; they are looked up by id to get the cost
    /// center, notes, user and voucher type of a row.
    /// </summary>
    private List<DailyJournalRecord> _dailyRows = new();
    /// <summary>
    /// Rows currently shown in the grid, rebuilt on each ApplyCurrentView.
    /// </summary>
    private List<StatementDetailedRow> _displayRows = new();
    private List<StatementColumnOption> _columnOptions = new();

    private List<SalesInvoiceRecord> _salesInvoices = new();
    private List<SalesReturnRecord> _salesReturns = new();
    private List<PurchaseInvoiceRecord> _purchaseInvoices = new();
    private List<PurchaseReturnRecord> _purchaseReturns = new();
    private List<CashTransferRecord> _cashTransfers = new();

    /// <summary>
    /// Used only to read the cancelled invoices and the audit trail that decide which vouchers are
    /// excluded.
    /// </summary>
    private readonly LocalDataStoreService _storeService = new();

    /// <summary>
    /// Each key is used directly as a binding path in CreateColumn, so it must match a property
    /// name of StatementDetailedRow; the order here is the order of the checkboxes and grid
    /// columns.
    /// </summary>
    private static readonly (string Key, string Header)[] AvailableColumns =
    [
        ("AddedDate", "تاريخ الإضافة"),
        ("MovementDate", "تاريخ الحركة"),
        ("AddedTime", "الوقت"),
        ("ReferenceNumber", "رقم المرجع"),
        ("EntryCode", "كود القيد"),
        ("VoucherCode", "كود السند"),
        ("VoucherDetails", "تفاصيل السند"),
        ("AccountName", "العميل"),
        ("AccountBalance", "رصيد العميل"),
        ("StoreName", "المخزن"),
        ("CashName", "الخزينة"),
        ("PaymentStatus", "حالة الدفع"),
        ("DueDate", "تاريخ الإستحقاق"),
        ("CostCenterName", "مركز التكلفة"),
        ("Notes", "ملاحظات"),
        ("AddedBy", "المستخدم"),
        ("InvoiceTotal", "اجمالي الفاتورة"),
        ("TaxTotal", "اجمالي الضريبة"),
        ("DiscountTotal", "اجمالي الخصم"),
        ("NetInvoice", "صافي الفاتورة"),
        ("ReturnTotal", "اجمالي المرتجع"),
        ("NetAfterReturn", "صافي الفاتورة بعد المرتجع"),
        ("PaidAmount", "المدفوع"),
        ("RemainingAmount", "المتبقي")
    ];

    /// <summary>
    /// Every column key, passed as the fallback list whenever saved column settings are loaded.
    /// </summary>
    private static readonly string[] DefaultColumnKeys = AvailableColumns.Select(x => x.Key).ToArray();

    public CustomerDetailedStatementWindow()
    {
        InitializeComponent();

        // Today is used only when the XAML has not already set a date.
        if (!FromDatePicker.SelectedDate.HasValue)
            FromDatePicker.SelectedDate = DateTime.Today;

        if (!ToDatePicker.SelectedDate.HasValue)
            ToDatePicker.SelectedDate = DateTime.Today;

        // Loading waits for Loaded, so the controls it fills are fully built before any data is
        // bound.
        Loaded += CustomerDetailedStatementWindow_Loaded;
    }

    private void CustomerDetailedStatementWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // Must run before LoadData, because LoadData ends in ApplyCurrentView, which builds the
        // grid columns from _columnOptions; with an empty list only the action column would
        // appear.
        LoadDesignOptions();
        LoadData();
    }

    private void LoadDesignOptions()
    {
        // Every available column is passed as the default; a column is shown only if its key is in
        // the returned selection.
        var defaults = _designSettingsService.Load(DefaultColumnKeys.ToList());
        _columnOptions = AvailableColumns.Select(column => new StatementColumnOption
        {
            Key = column.Item1,
            Header = column.Item2,
            IsSelected = defaults.SelectedColumns.Contains(column.Item1)
        }).ToList();
        RenderColumnSelectors();
    }

    /// <summary>
    /// Rebuilds the checkboxes from _columnOptions, so the bulk column buttons call it to make the
    /// boxes match the new IsSelected values.
    /// </summary>
    private void RenderColumnSelectors()
    {
        ColumnsWrapPanel.Children.Clear();
        foreach (var item in _columnOptions)
        {
            // IsChecked is set in the initializer before the handlers below are attached, so
            // building the boxes does not fire ColumnCheckBoxChanged.
            var checkBox = new CheckBox
            {
                Content = item.Header,
                IsChecked = item.IsSelected,
                Margin = new Thickness(10),
                MinWidth = 180,
                FontSize = 16,
                Tag = item.Key
            };
            checkBox.Checked += ColumnCheckBoxChanged;
            checkBox.Unchecked += ColumnCheckBoxChanged;
            ColumnsWrapPanel.Children.Add(checkBox);
        }
    }

    /// <summary>
    /// Each checkbox carries its column key in Tag; a change updates the matching option and
    /// rebuilds the grid columns without touching the rows.
    /// </summary>
    private void ColumnCheckBoxChanged(object sender, RoutedEventArgs e)
    {
        if (sender is not CheckBox checkBox || checkBox.Tag is not string key)
            return;

        var option = _columnOptions.FirstOrDefault(item => item.Key == key);
        if (option is null)
            return;

        option.IsSelected = checkBox.IsChecked == true;
        BuildGridColumns();
    }

    /// <summary>
    /// Reads all sources once; later filtering works only on these cached lists, so new data
    /// appears only after the window reloads.
    /// </summary>
    private void LoadData()
    {
        _accounts = _dataService.LoadAccounts();
        _accountIds = StatementReportDataService.GetDescendantSubAccountIds(_accounts, RootAccountId);

        // Only rows posted to a customer account are kept, sorted by movement date and then time.
        _generalRows = _dataService.LoadGeneralRows()
            .Where(r => _accountIds.Contains(r.AccountId))
            .OrderBy(r => r.MovementDate)
            .ThenBy(r => r.AddedTime)
            .ToList();

        _dailyRows = _dataService.LoadDailyRows();
        _salesInvoices = _dataService.LoadSalesInvoices();
        _salesReturns = _dataService.LoadSalesReturns();
        _purchaseInvoices = _dataService.LoadPurchaseInvoices();
        _purchaseReturns = _dataService.LoadPurchaseReturns();
        _cashTransfers = _dataService.LoadCashTransfers();

        // The voucher and entry keys of cancelled invoices and audited vouchers are removed before
        // anything else uses _generalRows, including the voucher type list and running balances.
        var excludedVoucherEntryKeys = BuildExcludedVoucherEntryKeys();
        _generalRows = _generalRows
            .Where(row => !excludedVoucherEntryKeys.Contains(MakeVoucherEntryKey(row.VoucherCode, row.EntryCode)))
            .ToList();

        // Only accounts of this one type string are offered for filtering, sorted by account code.
        _accountItems = _accounts
            .Where(account => _accountIds.Contains(account.Id) && account.AccountType == "فرعي")
            .OrderBy(account => account.AccountCode)
            .Select(account => new StatementAccountFilterItem
            {
                AccountId = account.Id,
                AccountCode = account.AccountCode,
                AccountName = account.ArabicName
            })
            .ToList();

        // The first item has an empty AccountId, which ApplyCurrentView treats as no account
        // filter.
        AccountFilterComboBox.ItemsSource = new[] { new StatementAccountFilterItem { AccountId = string.Empty, AccountName = "الكل" } }
            .Concat(_accountItems)
            .ToList();
        AccountFilterComboBox.SelectedIndex = 0;

        // Voucher types are taken from the remaining customer rows, blanks dropped, distinct and
        // sorted, after the label that means no filter.
        VoucherTypeFilterComboBox.ItemsSource = new[] { "الكل" }
            .Concat(_generalRows.Select(x => x.VoucherType).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct().OrderBy(x => x))
            .ToList();
        VoucherTypeFilterComboBox.SelectedIndex = 0;

        CostCenterFilterComboBox.ItemsSource = new[] { new StatementLookupItem { Id = string.Empty, Name = "الكل" } }
            .Concat(_dataService.LoadCostCenters().Select(x => new StatementLookupItem { Id = x.Id, Code = x.Code, Name = x.ArabicName }))
            .ToList();
        CostCenterFilterComboBox.SelectedIndex = 0;

        // Users come from all daily journal records, so a name may be listed that matches no
        // customer row.
        UserFilterComboBox.ItemsSource = new[] { "الكل" }
            .Concat(_dailyRows.Select(x => x.AddedBy).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct().OrderBy(x => x))
            .ToList();
        UserFilterComboBox.SelectedIndex = 0;

        ApplyCurrentView();
    }

    /// <summary>
    /// Resets every filter to its default and reapplies the view from the cached lists; it does not
    /// reload data from disk.
    /// </summary>
    private void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        FromDatePicker.SelectedDate = DateTime.Today;
        ToDatePicker.SelectedDate = DateTime.Today;
        AccountFilterComboBox.SelectedIndex = 0;
        VoucherTypeFilterComboBox.SelectedIndex = 0;
        VoucherCodeFilterTextBox.Clear();
        EntryCodeFilterTextBox.Clear();
        CostCenterFilterComboBox.SelectedIndex = 0;
        UserFilterComboBox.SelectedIndex = 0;
        ApplyCurrentView();
    }

    /// <summary>
    /// Collects the voucher and entry keys to hide: those of cancelled sales and cancelled purchase
    /// invoices, plus both the voucher and the reversal pair of each audit trail record when either
    /// part of that pair is non-blank. Matching ignores case.
    /// </summary>
    private HashSet<string> BuildExcludedVoucherEntryKeys()
    {
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var invoice in _storeService.LoadList<SalesInvoiceRecord>("sales-invoices.json").Where(x => x.IsCancelled))
        {
            result.Add(MakeVoucherEntryKey(invoice.VoucherCode, invoice.EntryCode));
        }

        foreach (var invoice in _storeService.LoadList<PurchaseInvoiceRecord>("purchase-invoices.json").Where(x => x.IsCancelled))
        {
            result.Add(MakeVoucherEntryKey(invoice.VoucherCode, invoice.EntryCode));
        }

        foreach (var trail in _storeService.LoadList<AuditTrailRecord>("invoice-audit-trail.json"))
        {
            if (!string.IsNullOrWhiteSpace(trail.VoucherCode) || !string.IsNullOrWhiteSpace(trail.EntryCode))
            {
                result.Add(MakeVoucherEntryKey(trail.VoucherCode, trail.EntryCode));
            }

            if (!string.IsNullOrWhiteSpace(trail.ReversalVoucherCode) || !string.IsNullOrWhiteSpace(trail.ReversalEntryCode))
            {
                result.Add(MakeVoucherEntryKey(trail.ReversalVoucherCode, trail.ReversalEntryCode));
            }
        }

        return result;
    }

    /// <summary>
    /// Builds the trimmed "voucher|entry" key used for exclusion and grouping; null parts become
    /// empty, so a voucher code of " S-1 " with a null entry code gives "S-1|".
    /// </summary>
    private static string MakeVoucherEntryKey(string? voucherCode, string? entryCode) =>
        $"{(voucherCode ?? string.Empty).Trim()}|{(entryCode ?? string.Empty).Trim()}";

    /// <summary>
    /// Collapses rows that belong to one voucher so each voucher appears once. Rows are grouped by
    /// DailyJournalId, or by the trimmed "voucher|entry" key when that id is blank, ignoring case.
    /// Each group gives one copy of its row with the largest absolute debit plus credit (earlier
    /// movement date and time breaking ties), carrying the sums of the group's debits and credits,
    /// so the rows and totals agree with the ledger. For example, rows of 1000/0 and 0/300 in one
    /// group give one row of 1000/300. The result is re-sorted by date, time and entry code,
    /// because grouping loses the input order.
    /// </summary>
    private static List<GeneralJournalRowRecord> RemoveRepeatedVoucherRows(IEnumerable<GeneralJournalRowRecord> rows) =>
        rows.GroupBy(row => string.IsNullOrWhiteSpace(row.DailyJournalId)
                ? MakeVoucherEntryKey(row.VoucherCode, row.EntryCode)
                : row.DailyJournalId, StringComparer.OrdinalIgnoreCase)
            .Select(group =>
            {
                var kept = group
                    .OrderByDescending(row => Math.Abs(row.Debit) + Math.Abs(row.Credit))
                    .ThenBy(row => row.MovementDate)
                    .ThenBy(row => row.AddedTime)
                    .First();
                // A new record is built rather than changing the kept one, so the cached
                // _generalRows keep their own debit and credit values.
                return new GeneralJournalRowRecord
                {
                    Id = kept.Id,
                    DailyJournalId = kept.DailyJournalId,
                    VoucherCode = kept.VoucherCode,
                    EntryCode = kept.EntryCode,
                    VoucherType = kept.VoucherType,
                    MovementDate = kept.MovementDate,
                    AccountId = kept.AccountId,
                    AccountCode = kept.AccountCode,
                    AccountName = kept.AccountName,
                    Debit = group.Sum(row => row.Debit),
                    Credit = group.Sum(row => row.Credit),
                    Statement = kept.Statement,
                    AddedDate = kept.AddedDate,
                    AddedTime = kept.AddedTime,
                    AddedBy = kept.AddedBy
                };
            })
            .OrderBy(row => row.MovementDate)
            .ThenBy(row => row.AddedTime)
            .ThenBy(row => row.EntryCode)
            .ToList();

    private void ApplyFilterButton_Click(object sender, RoutedEventArgs e)
    {
        ApplyCurrentView();
    }

    /// <summary>
    /// Reads every filter control, builds the period rows and the rows before the period, and then
    /// refreshes the grid, its columns and the summary.
    /// </summary>
    private void ApplyCurrentView()
    {
        // Returns an empty string when no account is chosen, which disables the account test
        // below.
        var accountId = ResolveAccountFilterId();
        var entryCode = EntryCodeFilterTextBox.Text.Trim();
        var voucherType = VoucherTypeFilterComboBox.SelectedItem?.ToString() ?? "الكل";
        var voucherCode = VoucherCodeFilterTextBox.Text.Trim();
        var costCenterId = CostCenterFilterComboBox.SelectedValue?.ToString() ?? string.Empty;
        var addedBy = UserFilterComboBox.SelectedItem?.ToString() ?? "الكل";

        // The period rows and the previous-balance rows pass the same non-date filters and the
        // same one-row-per-voucher reduction, as in the ledger; only the date test differs.
        // Cost center and user are filtered only after duplicates are removed, since both are read
        // from the daily journal record. The user test falls back to the row's own AddedBy when no
        // daily record matches. With a cost center chosen, a row with no daily record never
        // matches.
        List<GeneralJournalRowRecord> FilterRows(Func<DateTime, bool> inDates) =>
            RemoveRepeatedVoucherRows(_generalRows.Where(row =>
                (string.IsNullOrWhiteSpace(accountId) || row.AccountId == accountId) &&
                inDates(row.MovementDate.Date) &&
                (string.IsNullOrWhiteSpace(entryCode) || row.EntryCode.Contains(entryCode, StringComparison.OrdinalIgnoreCase)) &&
                (string.Equals(voucherType, "الكل", StringComparison.OrdinalIgnoreCase) || string.Equals(row.VoucherType, voucherType, StringComparison.OrdinalIgnoreCase)) &&
                (string.IsNullOrWhiteSpace(voucherCode) || row.VoucherCode.Contains(voucherCode, StringComparison.OrdinalIgnoreCase))
            )).Where(row =>
                (string.IsNullOrWhiteSpace(costCenterId) || GetDaily(row.DailyJournalId)?.CostCenterId == costCenterId) &&
                (string.Equals(addedBy, "الكل", StringComparison.OrdinalIgnoreCase) || string.Equals(GetDaily(row.DailyJournalId)?.AddedBy ?? row.AddedBy, addedBy, StringComparison.OrdinalIgnoreCase))
            ).ToList();

        // Both date bounds are optional and inclusive, compared by date only; with no From date
        // every earlier row falls into the period.
        var rows = FilterRows(date =>
            (!FromDatePicker.SelectedDate.HasValue || date >= FromDatePicker.SelectedDate.Value.Date) &&
            (!ToDatePicker.SelectedDate.HasValue || date <= ToDatePicker.SelectedDate.Value.Date));
        // Without a From date no row is earlier than the period, so the previous totals are zero.
        var previousRows = FilterRows(date => FromDatePicker.SelectedDate.HasValue && date < FromDatePicker.SelectedDate.Value.Date);

        // Each remaining row is turned into a display row and enriched from its daily journal and
        // invoice records.
        _displayRows = rows.Select(BuildRow).ToList();
        RecordsDataGrid.ItemsSource = _displayRows;

        // Columns are rebuilt on each apply, since they are replaced wholesale from the selected
        // options.
        BuildGridColumns();
        UpdateSummary(previousRows, rows);
    }

    /// <summary>
    /// Prefers the combo box's selected value; otherwise it matches the typed text against the
    /// account display name, name or code, ignoring case, and uses the first hit. Blank text, the
    /// no-filter label or text matching no account all give an empty id, which means all accounts.
    /// </summary>
    private string ResolveAccountFilterId()
    {
        var rawValue = AccountFilterComboBox.SelectedValue?.ToString() ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(rawValue))
            return rawValue;

        var typed = AccountFilterComboBox.Text?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(typed) || string.Equals(typed, "الكل", StringComparison.OrdinalIgnoreCase))
            return string.Empty;

        return _accountItems.FirstOrDefault(item =>
                item.DisplayName.Contains(typed, StringComparison.OrdinalIgnoreCase) ||
                item.AccountName.Contains(typed, StringComparison.OrdinalIgnoreCase) ||
                item.AccountCode.Contains(typed, StringComparison.OrdinalIgnoreCase))
            ?.AccountId ?? string.Empty;
    }

    /// <summary>
    /// Copies the ledger fields, computes the account balance and takes cost center, notes and user
    /// from the daily record when one exists; voucher-specific fields are added only when that
    /// record is found.
    /// </summary>
    private StatementDetailedRow BuildRow(GeneralJournalRowRecord row)
    {
        var daily = GetDaily(row.DailyJournalId);
        var result = new StatementDetailedRow
        {
            DailyJournalId = row.DailyJournalId,
            AddedDate = row.AddedDate,
            MovementDate = row.MovementDate,
            AddedTime = row.AddedTime,
            EntryCode = row.EntryCode,
            VoucherCode = row.VoucherCode,
            VoucherType = row.VoucherType,
            VoucherDetails = StatementReportDataService.BuildVoucherDetails(daily, row),
            AccountCode = row.AccountCode,
            AccountName = row.AccountName,
            AccountBalance = CalculateAccountBalance(row.AccountId, row.MovementDate),
            CostCenterName = daily?.CostCenterName ?? string.Empty,
            Notes = daily?.Notes ?? string.Empty,
            AddedBy = daily?.AddedBy ?? row.AddedBy
        };

        // Without a daily journal record the voucher type is unknown, so the invoice and transfer
        // fields stay unset.
        if (daily is not null)
            FillFromVoucher(result, daily);

        return result;
    }

    /// <summary>
    /// Picks the detail list by the daily record's trimmed voucher type, compared exactly against
    /// the five type strings; any other type leaves the row as BuildRow made it. In each branch the
    /// first record whose voucher code or entry code matches the daily record is used, and its
    /// notes replace the voucher details only when they are not blank.
    /// </summary>
    private void FillFromVoucher(StatementDetailedRow result, DailyJournalRecord daily)
    {
        var voucherType = daily.VoucherType?.Trim() ?? string.Empty;

        if (voucherType == "مبيعات")
        {
            // Sales invoice branch: fields come from the stored invoice, with no return applied.
            var detail = _salesInvoices.FirstOrDefault(x => x.VoucherCode == daily.VoucherCode || x.EntryCode == daily.EntryCode);
            if (detail is not null)
            {
                result.ReferenceNumber = detail.ReferenceNumber;
                result.StoreName = detail.StoreAccountName;
                result.CashName = detail.CashAccountName;
                result.PaymentStatus = detail.PaymentStatus;
                result.DueDate = detail.DueDate;
                result.InvoiceTotal = detail.TotalCost;
                result.TaxTotal = detail.TotalTax;
                result.DiscountTotal = detail.TotalDiscount;
                result.NetInvoice = detail.NetInvoice;
                // An invoice carries no return of its own, so the net after return equals the net
                // invoice.
                result.NetAfterReturn = detail.NetInvoice;
                result.PaidAmount = detail.PaidAmount;
                result.RemainingAmount = detail.RemainingAmount;
                result.AccountName = detail.CustomerName;
                result.AccountCode = detail.CustomerAccountCode;
                // The ledger balance computed in BuildRow is replaced by the customer balance
                // stored on the invoice.
                result.AccountBalance = detail.CustomerBalance;
                if (!string.IsNullOrWhiteSpace(detail.Notes)) result.VoucherDetails = detail.Notes;
            }
        }
        else if (voucherType == "مرتجع مبيعات")
        {
            // Sales return branch: the reference column holds the code of the original voucher.
            var detail = _salesReturns.FirstOrDefault(x => x.VoucherCode == daily.VoucherCode || x.EntryCode == daily.EntryCode);
            if (detail is not null)
            {
                result.ReferenceNumber = detail.OriginalVoucherCode;
                result.StoreName = detail.StoreAccountName;
                result.CashName = detail.CashAccountName;
                result.PaymentStatus = detail.ReturnPaymentStatus;
                result.TaxTotal = detail.TotalTax;
                result.DiscountTotal = detail.TotalDiscount;
                result.InvoiceTotal = detail.TotalBeforeTax;
                result.NetInvoice = detail.TotalAfterTax;
                result.ReturnTotal = detail.TotalReturnAmount;
                // For example, a total after tax of 1150 and a returned amount of 400 give 750.
                result.NetAfterReturn = detail.TotalAfterTax - detail.TotalReturnAmount;
                result.PaidAmount = detail.PaidAmount;
                result.RemainingAmount = detail.RemainingAmount;
                result.AccountName = detail.CustomerName;
                result.AccountCode = detail.CustomerAccountCode;
                if (!string.IsNullOrWhiteSpace(detail.Notes)) result.VoucherDetails = detail.Notes;
            }
        }
        else if (voucherType == "مشتريات")
        {
            // Purchase invoice branch: the account name, code and balance stay those of the ledger
            // row.
            var detail = _purchaseInvoices.FirstOrDefault(x => x.VoucherCode == daily.VoucherCode || x.EntryCode == daily.EntryCode);
            if (detail is not null)
            {
                result.ReferenceNumber = detail.ReferenceNumber;
                result.StoreName = detail.StoreAccountName;
                result.CashName = detail.CashAccountName;
                result.PaymentStatus = detail.PaymentStatus;
                result.DueDate = detail.DueDate;
                result.InvoiceTotal = detail.TotalCost;
                result.TaxTotal = detail.TotalTax;
                result.DiscountTotal = detail.TotalDiscount;
                result.NetInvoice = detail.NetInvoice;
                result.NetAfterReturn = detail.NetInvoice;
                result.PaidAmount = detail.PaidAmount;
                result.RemainingAmount = detail.RemainingAmount;
                if (!string.IsNullOrWhiteSpace(detail.Notes)) result.VoucherDetails = detail.Notes;
            }
        }
        else if (voucherType == "مرتجع مشتريات")
        {
            // Purchase return branch: like the sales return branch, without the remaining amount
            // or any account fields.
            var detail = _purchaseReturns.FirstOrDefault(x => x.VoucherCode == daily.VoucherCode || x.EntryCode == daily.EntryCode);
            if (detail is not null)
            {
                result.ReferenceNumber = detail.OriginalVoucherCode;
                result.StoreName = detail.StoreAccountName;
                result.CashName = detail.CashAccountName;
                result.PaymentStatus = detail.ReturnPaymentStatus;
                result.TaxTotal = detail.TotalTax;
                result.DiscountTotal = detail.TotalDiscount;
                result.InvoiceTotal = detail.TotalBeforeTax;
                result.NetInvoice = detail.TotalAfterTax;
                result.ReturnTotal = detail.TotalReturnAmount;
                result.NetAfterReturn = detail.TotalAfterTax - detail.TotalReturnAmount;
                result.PaidAmount = detail.PaidAmount;
                if (!string.IsNullOrWhiteSpace(detail.Notes)) result.VoucherDetails = detail.Notes;
            }
        }
        else if (voucherType == "تحويل نقدية")
        {
            // Cash transfer branch: the cash column joins the source and destination cash account
            // names, and every amount column shows the transfer amount.
            var detail = _cashTransfers.FirstOrDefault(x => x.VoucherCode == daily.VoucherCode || x.EntryCode == daily.EntryCode);
            if (detail is not null)
            {
                result.CashName = "من " + detail.FromCashAccountName + " إلى " + detail.ToCashAccountName;
                result.NetInvoice = detail.Amount;
                result.InvoiceTotal = detail.Amount;
                result.NetAfterReturn = detail.Amount;
                if (!string.IsNullOrWhiteSpace(detail.Notes)) result.VoucherDetails = detail.Notes;
            }
        }
    }

    /// <summary>
    /// Linear search of all daily records by id; returns null when none match, which callers treat
    /// as no daily record.
    /// </summary>
    private DailyJournalRecord? GetDaily(string dailyJournalId) =>
        _dailyRows.FirstOrDefault(x => x.Id == dailyJournalId);

    /// <summary>
    /// Running balance as debit minus credit over all cached rows of the account dated on or before
    /// the movement date, ignoring the current filters and duplicate removal. For example, debits
    /// of 1000 and credits of 300 up to that day give 700.
    /// </summary>
    private decimal CalculateAccountBalance(string accountId, DateTime movementDate)
    {
        var source = _generalRows.Where(x => x.AccountId == accountId && x.MovementDate.Date <= movementDate.Date);
        return source.Sum(x => x.Debit) - source.Sum(x => x.Credit);
    }

    /// <summary>
    /// Adds one column per selected option in AvailableColumns order, then always adds the print
    /// action column last.
    /// </summary>
    private void BuildGridColumns()
    {
        RecordsDataGrid.Columns.Clear();

        foreach (var item in _columnOptions.Where(item => item.IsSelected))
            RecordsDataGrid.Columns.Add(CreateColumn(item));

        RecordsDataGrid.Columns.Add(CreateActionColumn());
    }

    private DataGridColumn CreateColumn(StatementColumnOption option)
    {
        // Date columns show only the date part in year-month-day form.
        if (option.Key is "MovementDate" or "DueDate")
        {
            return new DataGridTextColumn
            {
                Header = option.Header,
                Binding = new Binding(option.Key) { StringFormat = "yyyy-MM-dd" },
                Width = 120
            };
        }

        // Money columns use a three-part format: positive as 1,234.50, negative in parentheses
        // such as (1,234.50), and zero as 0.00.
        if (option.Key is "AccountBalance" or "InvoiceTotal" or "TaxTotal" or "DiscountTotal" or "NetInvoice" or "ReturnTotal" or "NetAfterReturn" or "PaidAmount" or "RemainingAmount")
        {
            return new DataGridTextColumn
            {
                Header = option.Header,
                Binding = new Binding(option.Key) { StringFormat = "{0:#,##0.00;(#,##0.00);0.00}" },
                Width = 120
            };
        }

        return new DataGridTextColumn
        {
            Header = option.Header,
            Binding = new Binding(option.Key),
            Width = option.Key == "VoucherDetails" ? new DataGridLength(1, DataGridLengthUnitType.Star) : 140
        };
    }

    /// <summary>
    /// Builds the template in code; each button's Tag is bound to the row's DailyJournalId so the
    /// click handler can find the voucher to print.
    /// </summary>
    private DataGridTemplateColumn CreateActionColumn()
    {
        var panelFactory = new FrameworkElementFactory(typeof(StackPanel));
        panelFactory.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        panelFactory.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);

        var a4Factory = new FrameworkElementFactory(typeof(Button));
        a4Factory.SetValue(ContentControl.ContentProperty, "A4");
        a4Factory.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 6, 0));
        a4Factory.SetValue(Control.PaddingProperty, new Thickness(10, 4, 10, 4));
        a4Factory.SetBinding(FrameworkElement.TagProperty, new Binding("DailyJournalId"));
        a4Factory.AddHandler(Button.ClickEvent, new RoutedEventHandler(PrintVoucherA4Button_Click));
        panelFactory.AppendChild(a4Factory);

        var rollFactory = new FrameworkElementFactory(typeof(Button));
        rollFactory.SetValue(ContentControl.ContentProperty, "8 سم");
        rollFactory.SetValue(Control.PaddingProperty, new Thickness(10, 4, 10, 4));
        rollFactory.SetBinding(FrameworkElement.TagProperty, new Binding("DailyJournalId"));
        rollFactory.AddHandler(Button.ClickEvent, new RoutedEventHandler(PrintVoucherRollButton_Click));
        panelFactory.AppendChild(rollFactory);

        return new DataGridTemplateColumn
        {
            Header = "الإجراء",
            CellTemplate = new DataTemplate
            {
                VisualTree = panelFactory
            },
            Width = 170
        };
    }

    private void PrintVoucherA4Button_Click(object sender, RoutedEventArgs e) => PrintVoucherBySize(sender, "A4");

    private void PrintVoucherRollButton_Click(object sender, RoutedEventArgs e) => PrintVoucherBySize(sender, "80mm");

    /// <summary>
    /// Prints the daily journal record whose id is in the button's Tag; it does nothing when the
    /// sender or tag is not as expected or no record has that id.
    /// </summary>
    private void PrintVoucherBySize(object sender, string paperSize)
    {
        if (sender is not Button button || button.Tag is not string id)
            return;

        var daily = _dailyRows.FirstOrDefault(x => x.Id == id);
        if (daily is null)
            return;

        VoucherPrintService.Print(daily, paperSize);
    }

    /// <summary>
    /// Period totals are summed over the rows already filtered; the previous totals over the rows
    /// before the From date that pass the same filters. The debit and credit balance boxes split the net
    /// debit-minus-credit of both by sign. For example, a net of -250 shows 0 as debit and 250 as
    /// credit.
    /// </summary>
    private void UpdateSummary(List<GeneralJournalRowRecord> previousRows, List<GeneralJournalRowRecord> rows)
    {
        var previousDebit = previousRows.Sum(x => x.Debit);
        var previousCredit = previousRows.Sum(x => x.Credit);
        var periodDebit = rows.Sum(x => x.Debit);
        var periodCredit = rows.Sum(x => x.Credit);

        // Combined net over the previous and period rows; it is split by sign into the debit and
        // credit balance boxes.
        var balance = previousDebit + periodDebit - previousCredit - periodCredit;
        PreviousDebitTotalTextBox.Text = AccountingNumberFormatter.Format(previousDebit);
        PreviousCreditTotalTextBox.Text = AccountingNumberFormatter.Format(previousCredit);
        PeriodDebitTotalTextBox.Text = AccountingNumberFormatter.Format(periodDebit);
        PeriodCreditTotalTextBox.Text = AccountingNumberFormatter.Format(periodCredit);
        BalanceDebitTotalTextBox.Text = AccountingNumberFormatter.Format(balance > 0 ? balance : 0);
        BalanceCreditTotalTextBox.Text = AccountingNumberFormatter.Format(balance < 0 ? Math.Abs(balance) : 0);
        // The period net ignores the previous rows, while the account net below includes them;
        // previous debit 500 with period debit 200 and credit 950 give a period net of -750 and an
        // account net of -250.
        PeriodNetTextBox.Text = AccountingNumberFormatter.Format(periodDebit - periodCredit);
        AccountNetTextBox.Text = AccountingNumberFormatter.Format(balance);
    }

    /// <summary>
    /// The bulk column buttons change the options directly, so the checkboxes are rendered again to
    /// show the new state before the grid columns are rebuilt.
    /// </summary>
    private void SelectAllColumnsButton_Click(object sender, RoutedEventArgs e)
    {
        foreach (var item in _columnOptions)
            item.IsSelected = true;
        RenderColumnSelectors();
        BuildGridColumns();
    }

    private void ClearAllColumnsButton_Click(object sender, RoutedEventArgs e)
    {
        foreach (var item in _columnOptions)
            item.IsSelected = false;
        RenderColumnSelectors();
        BuildGridColumns();
    }

    private void InvertColumnsButton_Click(object sender, RoutedEventArgs e)
    {
        foreach (var item in _columnOptions)
            item.IsSelected = !item.IsSelected;
        RenderColumnSelectors();
        BuildGridColumns();
    }

    /// <summary>
    /// Saves the keys of the selected columns as this window's default column set.
    /// </summary>
    private void SaveDefaultColumnsButton_Click(object sender, RoutedEventArgs e)
    {
        _designSettingsService.Save(new StatementDesignSettings
        {
            SelectedColumns = _columnOptions.Where(item => item.IsSelected).Select(item => item.Key).ToList()
        });

        MessageBox.Show("تم حفظ الأعمدة الافتراضية بنجاح.", "حفظ", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Reloads the saved selection and applies it, unselecting every column whose key is not in it.
    /// </summary>
    private void LoadDefaultColumnsButton_Click(object sender, RoutedEventArgs e)
    {
        var saved = _designSettingsService.Load(DefaultColumnKeys.ToList());
        foreach (var item in _columnOptions)
            item.IsSelected = saved.SelectedColumns.Contains(item.Key);

        RenderColumnSelectors();
        BuildGridColumns();
    }
}

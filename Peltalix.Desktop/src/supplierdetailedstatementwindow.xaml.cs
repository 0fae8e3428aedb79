/*
 * Shows a detailed statement for supplier accounts. Journal rows posted to accounts under the
 * suppliers root are loaded once, filtered by date and several lookups, and shown in a grid whose
 * columns the user picks. LoadData fills all cached lists and filter combo boxes, then
 * ApplyCurrentView filters the cached rows, turns each into a display row through BuildRow and
 * FillFromVoucher, rebuilds the grid columns and refreshes the totals. Column choices live in
 * _columnOptions, which both the check boxes and BuildGridColumns read, and can be saved as
 * defaults. Each grid row carries buttons that print its daily journal voucher.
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

public partial class SupplierDetailedStatementWindow : Window
{
    /// <summary>
    /// Id of the account whose descendant sub-accounts make up the statement; LoadData expands it
    /// into _accountIds before any row is filtered.
    /// </summary>
    private const string RootAccountId = "suppliers";

    private readonly StatementReportDataService _dataService = new();
    /// <summary>
    /// The settings key passed here separates this window's saved column choice from other
    /// statements that use the same service.
    /// </summary>
    private readonly StatementDesignSettingsService _designSettingsService = new("supplier-detailed-statement");

    private List<AccountingAccount> _accounts = [];
    private List<StatementAccountFilterItem> _accountItems = [];
    /// <summary>
    /// Ids of the sub-accounts under the root; both the cached journal rows and the account filter
    /// list are limited to these ids.
    /// </summary>
    private HashSet<string> _accountIds = [];
    /// <summary>
    /// Only rows on supplier accounts, sorted by movement date and then added time; the grid, the
    /// totals and CalculateAccountBalance all read this one list.
    /// </summary>
    private List<GeneralJournalRowRecord> _generalRows = [];
    /// <summary>
    /// All daily journal records, unfiltered; GetDaily and the print buttons search it by id.
    /// </summary>
    private List<DailyJournalRecord> _dailyRows = [];
    private List<StatementDetailedRow> _displayRows = [];
    /// <summary>
    /// One entry per column in AvailableColumns with its selected state; the check boxes write it
    /// and BuildGridColumns reads it.
    /// </summary>
    private List<StatementColumnOption> _columnOptions = [];

    /// <summary>
    /// The voucher lists are kept whole so FillFromVoucher can look up the source document of any
    /// displayed row.
    /// </summary>
    private List<SalesInvoiceRecord> _salesInvoices = [];
    private List<SalesReturnRecord> _salesReturns = [];
    private List<PurchaseInvoiceRecord> _purchaseInvoices = [];
    private List<PurchaseReturnRecord> _purchaseReturns = [];
    private List<CashTransferRecord> _cashTransfers = [];

    public SupplierDetailedStatementWindow()
    {
        InitializeComponent();

        // Both dates default to today, so the first view lists only today's movements until the
        // user widens the range.
        if (!FromDatePicker.SelectedDate.HasValue)
            FromDatePicker.SelectedDate = DateTime.Today;

        if (!ToDatePicker.SelectedDate.HasValue)
            ToDatePicker.SelectedDate = DateTime.Today;

        // Loading waits for Loaded so the named controls from InitializeComponent exist when the
        // combo boxes and grid are filled.
        Loaded += SupplierDetailedStatementWindow_Loaded;
    }

    private void SupplierDetailedStatementWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // Column options must exist before LoadData, because LoadData ends in ApplyCurrentView,
        // which builds grid columns from _columnOptions.
        LoadDesignOptions();
        LoadData();
    }

    private void LoadDesignOptions()
    {
        // Passes the full key list as the default argument; a column is selected when its key is
        // in the returned SelectedColumns.
        var defaults = _designSettingsService.Load(DefaultColumnKeys.ToList());

        _columnOptions = AvailableColumns.Select(column => new StatementColumnOption
        {
            Key = column.Key,
            Header = column.Header,
            IsSelected = defaults.SelectedColumns.Contains(column.Key)
        }).ToList();

        RenderColumnSelectors();
    }

    private void RenderColumnSelectors()
    {
        // Old check boxes are removed first, so calling this after any bulk change leaves exactly
        // one box per option.
        ColumnsWrapPanel.Children.Clear();

        foreach (var option in _columnOptions)
        {
            var checkBox = new CheckBox
            {
                Content = option.Header,
                IsChecked = option.IsSelected,
                Margin = new Thickness(10),
                MinWidth = 180,
                FontSize = 16,
                Tag = option.Key
            };

            // Handlers are attached after IsChecked is set in the initializer, so building a box
            // never fires ColumnCheckBoxChanged.
            checkBox.Checked += ColumnCheckBoxChanged;
            checkBox.Unchecked += ColumnCheckBoxChanged;

            ColumnsWrapPanel.Children.Add(checkBox);
        }
    }

    private void ColumnCheckBoxChanged(object sender, RoutedEventArgs e)
    {
        // The column key travels in the check box Tag; a sender without a string Tag is ignored.
        if (sender is not CheckBox checkBox || checkBox.Tag is not string key)
            return;

        var item = _columnOptions.FirstOrDefault(option => option.Key == key);

        if (item is null)
            return;

        // Only the in-memory option changes; nothing is saved until SaveDefaultColumnsButton_Click
        // runs.
        item.IsSelected = checkBox.IsChecked == true;

        BuildGridColumns();
    }
    private void LoadData()
    {
        _accounts = _dataService.LoadAccounts();
        // The descendant ids must be known before the next step, which drops every journal row
        // whose account is not one of them.
        _accountIds = StatementReportDataService.GetDescendantSubAccountIds(_accounts, RootAccountId);
        _generalRows = _dataService.LoadGeneralRows()
            .Where(r => _accountIds.Contains(r.AccountId))
            .OrderBy(r => r.MovementDate)
            .ThenBy(r => r.AddedTime)
            .ToList();
        // Daily rows are not limited to suppliers; they are only looked up by id from supplier
        // rows.
        _dailyRows = _dataService.LoadDailyRows();

        _salesInvoices = _dataService.LoadSalesInvoices();
        _salesReturns = _dataService.LoadSalesReturns();
        _purchaseInvoices = _dataService.LoadPurchaseInvoices();
        _purchaseReturns = _dataService.LoadPurchaseReturns();
        _cashTransfers = _dataService.LoadCashTransfers();

        // Only accounts under the root whose AccountType is "فرعي" are offered in the account
        // filter, ordered by account code.
        _accountItems = _accounts
            .Where(account =>
                _accountIds.Contains(account.Id) &&
                account.AccountType == "فرعي")
            .OrderBy(account => account.AccountCode)
            .Select(account => new StatementAccountFilterItem
            {
                AccountId = account.Id,
                AccountCode = account.AccountCode,
                AccountName = account.ArabicName
            })
            .ToList();

        // The leading "الكل" (all) item has an empty AccountId, and an empty account id in
        // ApplyCurrentView lets every supplier account pass.
        AccountFilterComboBox.ItemsSource = new[]
        {
            new StatementAccountFilterItem
            {
                AccountId = string.Empty,
                AccountName = "الكل"
            }
        }.Concat(_accountItems).ToList();
        AccountFilterComboBox.SelectedIndex = 0;

        // Voucher types come from the supplier rows only, blank ones dropped, with "الكل" first
        // meaning no voucher type filter.
        VoucherTypeFilterComboBox.ItemsSource = new[] { "الكل" }
            .Concat(_generalRows.Select(x => x.VoucherType)
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Distinct()
                .OrderBy(x => x))
            .ToList();
        VoucherTypeFilterComboBox.SelectedIndex = 0;

        CostCenterFilterComboBox.ItemsSource = new[]
        {
            new StatementLookupItem { Id = string.Empty, Name = "الكل" }
        }.Concat(_dataService.LoadCostCenters().Select(x => new StatementLookupItem
        {
            Id = x.Id,
            Code = x.Code,
            Name = x.ArabicName
        })).ToList();
        CostCenterFilterComboBox.SelectedIndex = 0;

        // User names are taken from all daily records, not only those behind supplier rows, so a
        // chosen user may match no rows.
        UserFilterComboBox.ItemsSource = new[] { "الكل" }
            .Concat(_dailyRows.Select(x => x.AddedBy)
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Distinct()
                .OrderBy(x => x))
            .ToList();
        UserFilterComboBox.SelectedIndex = 0;

        // Builds the first view with today's dates and every "all" filter selected.
        ApplyCurrentView();
    }

    /// <summary>
    /// Resets every filter to its starting state and redraws from the cached lists; nothing is
    /// reloaded from the data service.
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

    private void ApplyFilterButton_Click(object sender, RoutedEventArgs e) => ApplyCurrentView();

    private void ApplyCurrentView()
    {
        // Blank text and the "الكل" choices switch the matching filter off, which the Where
        // clauses below test before comparing.
        var accountId = AccountFilterComboBox.SelectedValue?.ToString() ?? string.Empty;
        var entryCode = EntryCodeFilterTextBox.Text.Trim();
        var voucherType = VoucherTypeFilterComboBox.SelectedItem?.ToString() ?? "الكل";
        var voucherCode = VoucherCodeFilterTextBox.Text.Trim();
        var costCenterId = CostCenterFilterComboBox.SelectedValue?.ToString() ?? string.Empty;
        var addedBy = UserFilterComboBox.SelectedItem?.ToString() ?? "الكل";

        // The grid, the period totals and the previous balance pass the same non-date filters, as
        // in the ledger; only the date test differs. Cost center and user come from the daily
        // journal record, the user falling back to the row's own AddedBy as BuildRow does.
        List<GeneralJournalRowRecord> FilterRows(Func<DateTime, bool> inDates) => _generalRows
            .Where(row =>
                string.IsNullOrWhiteSpace(accountId) ||
                row.AccountId == accountId)
            .Where(row => inDates(row.MovementDate.Date))
            .Where(row => string.IsNullOrWhiteSpace(entryCode) || row.EntryCode.Contains(entryCode, StringComparison.OrdinalIgnoreCase))
            .Where(row => string.Equals(voucherType, "الكل", StringComparison.OrdinalIgnoreCase) || string.Equals(row.VoucherType, voucherType, StringComparison.OrdinalIgnoreCase))
            .Where(row => string.IsNullOrWhiteSpace(voucherCode) || row.VoucherCode.Contains(voucherCode, StringComparison.OrdinalIgnoreCase))
            .Where(row => string.IsNullOrWhiteSpace(costCenterId) || GetDaily(row.DailyJournalId)?.CostCenterId == costCenterId)
            .Where(row => string.Equals(addedBy, "الكل", StringComparison.OrdinalIgnoreCase) || string.Equals(GetDaily(row.DailyJournalId)?.AddedBy ?? row.AddedBy, addedBy, StringComparison.OrdinalIgnoreCase))
            .ToList();

        // Both ends are inclusive and compared by date only; with From and To both set to 5 March,
        // a row moved on 5 March at 23:00 is kept.
        var filteredRows = FilterRows(date =>
            (!FromDatePicker.SelectedDate.HasValue || date >= FromDatePicker.SelectedDate.Value.Date) &&
            (!ToDatePicker.SelectedDate.HasValue || date <= ToDatePicker.SelectedDate.Value.Date));
        // Without a From date no row counts as previous, so the previous totals show zero.
        var previousRows = FilterRows(date => FromDatePicker.SelectedDate.HasValue && date < FromDatePicker.SelectedDate.Value.Date);

        // Display rows keep the cached order by movement date and added time.
        _displayRows = filteredRows.Select(BuildRow).ToList();

        RecordsDataGrid.ItemsSource = _displayRows;
        // Columns are rebuilt with each new item source so the grid always shows the current
        // column selection.
        BuildGridColumns();
        UpdateSummary(previousRows, filteredRows);
    }

    /// <summary>
    /// Combines the journal row with its daily record; without a daily record the row keeps only
    /// journal fields and an empty cost center and notes.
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

        if (daily is null)
            return result;

        FillFromVoucher(result, daily);
        return result;
    }

    /// <summary>
    /// Chooses the source list by the trimmed voucher type of the daily record; an unknown type, or
    /// a type whose record is not found, leaves the row unchanged.
    /// </summary>
    private void FillFromVoucher(StatementDetailedRow result, DailyJournalRecord daily)
    {
        var voucherType = daily.VoucherType?.Trim() ?? string.Empty;

        if (voucherType == "مبيعات")
        {
            // A voucher matches when either its voucher code or its entry code equals the daily
            // record's; the first match in load order wins.
            var invoice = _salesInvoices.FirstOrDefault(x =>
                x.VoucherCode == daily.VoucherCode ||
                x.EntryCode == daily.EntryCode);

            if (invoice is not null)
            {
                result.ReferenceNumber = invoice.ReferenceNumber;
                result.StoreName = invoice.StoreAccountName;
                result.CashName = invoice.CashAccountName;
                result.PaymentStatus = invoice.PaymentStatus;
                result.DueDate = invoice.DueDate;
                result.InvoiceTotal = invoice.TotalCost;
                result.TaxTotal = invoice.TotalTax;
                result.DiscountTotal = invoice.TotalDiscount;
                result.NetInvoice = invoice.NetInvoice;
                // A sales invoice has no return amount here, so net after return equals the net
                // invoice.
                result.NetAfterReturn = invoice.NetInvoice;
                result.PaidAmount = invoice.PaidAmount;
                result.RemainingAmount = invoice.RemainingAmount;

                if (!string.IsNullOrWhiteSpace(invoice.Notes))
                    result.VoucherDetails = invoice.Notes;
            }
        }
        else if (voucherType == "مرتجع مبيعات")
        {
            var salesReturn = _salesReturns.FirstOrDefault(x =>
                x.VoucherCode == daily.VoucherCode ||
                x.EntryCode == daily.EntryCode);

            if (salesReturn is not null)
            {
                result.ReferenceNumber = salesReturn.OriginalVoucherCode;
                result.StoreName = salesReturn.StoreAccountName;
                result.CashName = salesReturn.CashAccountName;
                result.PaymentStatus = salesReturn.ReturnPaymentStatus;
                result.TaxTotal = salesReturn.TotalTax;
                result.DiscountTotal = salesReturn.TotalDiscount;
                result.InvoiceTotal = salesReturn.TotalBeforeTax;
                result.NetInvoice = salesReturn.TotalAfterTax;
                result.ReturnTotal = salesReturn.TotalReturnAmount;
                // Net after return subtracts the returned amount from the after-tax total; for
                // example 1,150 after tax with 300 returned gives 850.
                result.NetAfterReturn = salesReturn.TotalAfterTax - salesReturn.TotalReturnAmount;
                result.PaidAmount = salesReturn.PaidAmount;
                result.RemainingAmount = salesReturn.RemainingAmount;

                if (!string.IsNullOrWhiteSpace(salesReturn.Notes))
                    result.VoucherDetails = salesReturn.Notes;
            }
        }
        else if (voucherType == "مشتريات")
        {
            var invoice = _purchaseInvoices.FirstOrDefault(x =>
                x.VoucherCode == daily.VoucherCode ||
                x.EntryCode == daily.EntryCode);

            if (invoice is not null)
            {
                result.ReferenceNumber = invoice.ReferenceNumber;
                result.StoreName = invoice.StoreAccountName;
                result.CashName = invoice.CashAccountName;
                result.PaymentStatus = invoice.PaymentStatus;
                result.DueDate = invoice.DueDate;
                result.InvoiceTotal = invoice.TotalCost;
                result.TaxTotal = invoice.TotalTax;
                result.DiscountTotal = invoice.TotalDiscount;
                result.NetInvoice = invoice.NetInvoice;
                result.NetAfterReturn = invoice.NetInvoice;
                result.PaidAmount = invoice.PaidAmount;
                result.RemainingAmount = invoice.RemainingAmount;
                // Purchase documents replace the journal row's account name and code with the
                // supplier named on the document.
                result.AccountName = invoice.SupplierName;
                result.AccountCode = invoice.SupplierAccountCode;

                if (!string.IsNullOrWhiteSpace(invoice.Notes))
                    result.VoucherDetails = invoice.Notes;
            }
        }
        else if (voucherType == "مرتجع مشتريات")
        {
            var purchaseReturn = _purchaseReturns.FirstOrDefault(x =>
                x.VoucherCode == daily.VoucherCode ||
                x.EntryCode == daily.EntryCode);

            if (purchaseReturn is not null)
            {
                result.ReferenceNumber = purchaseReturn.OriginalVoucherCode;
                result.StoreName = purchaseReturn.StoreAccountName;
                result.CashName = purchaseReturn.CashAccountName;
                result.PaymentStatus = purchaseReturn.ReturnPaymentStatus;
                result.TaxTotal = purchaseReturn.TotalTax;
                result.DiscountTotal = purchaseReturn.TotalDiscount;
                result.InvoiceTotal = purchaseReturn.TotalBeforeTax;
                result.NetInvoice = purchaseReturn.TotalAfterTax;
                result.ReturnTotal = purchaseReturn.TotalReturnAmount;
                result.NetAfterReturn = purchaseReturn.TotalAfterTax - purchaseReturn.TotalReturnAmount;
                result.PaidAmount = purchaseReturn.PaidAmount;
                result.AccountName = purchaseReturn.SupplierName;
                result.AccountCode = purchaseReturn.SupplierAccountCode;

                if (!string.IsNullOrWhiteSpace(purchaseReturn.Notes))
                    result.VoucherDetails = purchaseReturn.Notes;
            }
        }
        else if (voucherType == "تحويل نقدية")
        {
            var transfer = _cashTransfers.FirstOrDefault(x =>
                x.VoucherCode == daily.VoucherCode ||
                x.EntryCode == daily.EntryCode);

            if (transfer is not null)
            {
                // The cash column reads "من … إلى …", naming the source and target cash accounts
                // of the transfer.
                result.CashName = $"من {transfer.FromCashAccountName} إلى {transfer.ToCashAccountName}";
                // A transfer has one amount, so the same value fills the invoice total, net
                // invoice and net after return columns.
                result.NetInvoice = transfer.Amount;
                result.InvoiceTotal = transfer.Amount;
                result.NetAfterReturn = transfer.Amount;

                if (!string.IsNullOrWhiteSpace(transfer.Notes))
                    result.VoucherDetails = transfer.Notes;
            }
        }
    }

    /// <summary>
    /// Linear search over all daily records; returns null when no record has the given id.
    /// </summary>
    private DailyJournalRecord? GetDaily(string? dailyJournalId) => _dailyRows.FirstOrDefault(x => x.Id == dailyJournalId);

    /// <summary>
    /// Running balance as debit minus credit; for example debits of 500 and credits of 200 on or
    /// before the date give 300, and a negative result means a credit balance.
    /// </summary>
    private decimal CalculateAccountBalance(string accountId, DateTime movementDate)
    {
        var source = _generalRows.Where(x => x.AccountId == accountId && x.MovementDate.Date <= movementDate.Date);
        return source.Sum(x => x.Debit) - source.Sum(x => x.Credit);
    }

    /// <summary>
    /// Columns appear in AvailableColumns order, not in the order the user ticked them.
    /// </summary>
    private void BuildGridColumns()
    {
        RecordsDataGrid.Columns.Clear();

        foreach (var option in _columnOptions.Where(item => item.IsSelected))
            RecordsDataGrid.Columns.Add(CreateColumn(option));

        // The print column is always added last, so it stays even when no data column is selected.
        RecordsDataGrid.Columns.Add(CreateActionColumn());
    }

    private DataGridColumn CreateColumn(StatementColumnOption option)
    {
        // Each key is a StatementDetailedRow property name and is used directly as the binding
        // path, so keys must stay in step with that class.
        switch (option.Key)
        {
            case "MovementDate":
            case "DueDate":
                return new DataGridTextColumn
                {
                    Header = option.Header,
                    Binding = new Binding(option.Key) { StringFormat = "yyyy-MM-dd" },
                    Width = 120
                };

            case "AccountBalance":
            case "InvoiceTotal":
            case "TaxTotal":
            case "DiscountTotal":
            case "NetInvoice":
            case "ReturnTotal":
            case "NetAfterReturn":
            case "PaidAmount":
            case "RemainingAmount":
                return new DataGridTextColumn
                {
                    Header = option.Header,
                    Binding = new Binding(option.Key) { StringFormat = "{0:#,##0.00;(#,##0.00);0.00}" },
                    Width = 120
                };

            default:
                return new DataGridTextColumn
                {
                    Header = option.Header,
                    Binding = new Binding(option.Key),
                    Width = option.Key == nameof(StatementDetailedRow.VoucherDetails)
                        ? new DataGridLength(1, DataGridLengthUnitType.Star)
                        : 140
                };
        }
    }

    private DataGridTemplateColumn CreateActionColumn()
    {
        // The cell template is built with FrameworkElementFactory so the grid can create a fresh
        // pair of buttons for each row.
        var actionStackPanel = new FrameworkElementFactory(typeof(StackPanel));
        actionStackPanel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        actionStackPanel.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);

        var a4Button = new FrameworkElementFactory(typeof(Button));
        a4Button.SetValue(ContentProperty, "A4");
        a4Button.SetValue(MarginProperty, new Thickness(0, 0, 6, 0));
        a4Button.SetValue(PaddingProperty, new Thickness(10, 4, 10, 4));
        // Each button's Tag is bound to the row's DailyJournalId, which is how the click handler
        // finds the voucher to print.
        a4Button.SetBinding(TagProperty, new Binding("DailyJournalId"));
        a4Button.AddHandler(Button.ClickEvent, new RoutedEventHandler(PrintVoucherA4Button_Click));

        var rollButton = new FrameworkElementFactory(typeof(Button));
        // The button labelled "8 سم" prints in the "80mm" size.
        rollButton.SetValue(ContentProperty, "8 سم");
        rollButton.SetValue(PaddingProperty, new Thickness(10, 4, 10, 4));
        rollButton.SetBinding(TagProperty, new Binding("DailyJournalId"));
        rollButton.AddHandler(Button.ClickEvent, new RoutedEventHandler(PrintVoucherRollButton_Click));

        actionStackPanel.AppendChild(a4Button);
        actionStackPanel.AppendChild(rollButton);

        return new DataGridTemplateColumn
        {
            Header = "الإجراء",
            CellTemplate = new DataTemplate { VisualTree = actionStackPanel },
            Width = 170
        };
    }

    private void PrintVoucherA4Button_Click(object sender, RoutedEventArgs e) => PrintVoucherBySize(sender, "A4");

    private void PrintVoucherRollButton_Click(object sender, RoutedEventArgs e) => PrintVoucherBySize(sender, "80mm");

    private void PrintVoucherBySize(object sender, string paperSize)
    {
        // Rows without a daily journal id leave Tag non-string, so the click does nothing.
        if (sender is not Button { Tag: string id })
            return;

        // The voucher is looked up again from the cached daily rows rather than from the display
        // row.
        var daily = _dailyRows.FirstOrDefault(x => x.Id == id);

        if (daily is null)
            return;

        // The size string is handed to VoucherPrintService as given: "A4" or "80mm".
        VoucherPrintService.Print(daily, paperSize);
    }

    private void UpdateSummary(List<GeneralJournalRowRecord> previousRows, List<GeneralJournalRowRecord> rows)
    {
        // The previous totals count the filtered rows before the From date, when one is set.
        var previousDebit = previousRows.Sum(x => x.Debit);
        var previousCredit = previousRows.Sum(x => x.Credit);
        var debit = rows.Sum(x => x.Debit);
        var credit = rows.Sum(x => x.Credit);
        // The net, previous rows included, is split by sign across the two balance boxes, so
        // exactly one of them is nonzero. For example, debit 1,000 and credit 1,250 give 0 in the
        // debit box and 250 in the credit box.
        var balance = previousDebit + debit - previousCredit - credit;

        // The previous boxes show the totals before the From date; the period boxes show the
        // totals of the grid rows.
        PreviousDebitTotalTextBox.Text = AccountingNumberFormatter.Format(previousDebit);
        PreviousCreditTotalTextBox.Text = AccountingNumberFormatter.Format(previousCredit);
        PeriodDebitTotalTextBox.Text = AccountingNumberFormatter.Format(debit);
        PeriodCreditTotalTextBox.Text = AccountingNumberFormatter.Format(credit);
        BalanceDebitTotalTextBox.Text = AccountingNumberFormatter.Format(balance > 0 ? balance : 0);
        BalanceCreditTotalTextBox.Text = AccountingNumberFormatter.Format(balance < 0 ? Math.Abs(balance) : 0);
        // Period net covers only the grid rows, while account net adds the previous totals to
        // them.
        PeriodNetTextBox.Text = AccountingNumberFormatter.Format(debit - credit);
        AccountNetTextBox.Text = AccountingNumberFormatter.Format(balance);
    }

    /// <summary>
    /// The check boxes are rebuilt from the options so they show the new state, and the grid
    /// columns are rebuilt once afterwards.
    /// </summary>
    private void SelectAllColumnsButton_Click(object sender, RoutedEventArgs e)
    {
        foreach (var option in _columnOptions)
            option.IsSelected = true;

        RenderColumnSelectors();
        BuildGridColumns();
    }

    private void ClearAllColumnsButton_Click(object sender, RoutedEventArgs e)
    {
        foreach (var option in _columnOptions)
            option.IsSelected = false;

        RenderColumnSelectors();
        BuildGridColumns();
    }

    /// <summary>
    /// Each option flips independently, so a selection of 5 out of 24 columns becomes the other 19.
    /// </summary>
    private void InvertColumnsButton_Click(object sender, RoutedEventArgs e)
    {
        foreach (var option in _columnOptions)
            option.IsSelected = !option.IsSelected;

        RenderColumnSelectors();
        BuildGridColumns();
    }

    private void SaveDefaultColumnsButton_Click(object sender, RoutedEventArgs e)
    {
        // Saves only the keys of the selected columns, in AvailableColumns order.
        _designSettingsService.Save(new StatementDesignSettings
        {
            SelectedColumns = _columnOptions.Where(i => i.IsSelected).Select(i => i.Key).ToList()
        });

        MessageBox.Show("تم حفظ الأعمدة الافتراضية بنجاح.", "حفظ", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void LoadDefaultColumnsButton_Click(object sender, RoutedEventArgs e)
    {
        // Reads the saved selection again and discards any unsaved changes made with the check
        // boxes.
        var defaults = _designSettingsService.Load(DefaultColumnKeys.ToList());

        foreach (var option in _columnOptions)
            option.IsSelected = defaults.SelectedColumns.Contains(option.Key);

        RenderColumnSelectors();
        BuildGridColumns();
    }

    /// <summary>
    /// The order of this list sets both the order of the check boxes and the order of the grid
    /// columns; each key is a property of StatementDetailedRow.
    /// </summary>
    private static readonly (string Key, string Header)[] AvailableColumns =
    [
        (nameof(StatementDetailedRow.AddedDate), "تاريخ الإضافة"),
        (nameof(StatementDetailedRow.MovementDate), "تاريخ الحركة"),
        (nameof(StatementDetailedRow.AddedTime), "الوقت"),
        (nameof(StatementDetailedRow.ReferenceNumber), "رقم المرجع"),
        (nameof(StatementDetailedRow.EntryCode), "كود القيد"),
        (nameof(StatementDetailedRow.VoucherCode), "كود السند"),
        (nameof(StatementDetailedRow.VoucherDetails), "تفاصيل السند"),
        (nameof(StatementDetailedRow.AccountName), "المورد"),
        (nameof(StatementDetailedRow.AccountBalance), "رصيد المورد"),
        (nameof(StatementDetailedRow.StoreName), "المخزن"),
        (nameof(StatementDetailedRow.CashName), "الخزينة"),
        (nameof(StatementDetailedRow.PaymentStatus), "حالة الدفع"),
        (nameof(StatementDetailedRow.DueDate), "تاريخ الإستحقاق"),
        (nameof(StatementDetailedRow.CostCenterName), "مركز التكلفة"),
        (nameof(StatementDetailedRow.Notes), "ملاحظات"),
        (nameof(StatementDetailedRow.AddedBy), "المستخدم"),
        (nameof(StatementDetailedRow.InvoiceTotal), "اجمالي الفاتورة"),
        (nameof(StatementDetailedRow.TaxTotal), "اجمالي الضريبة"),
        (nameof(StatementDetailedRow.DiscountTotal), "اجمالي الخصم"),
        (nameof(StatementDetailedRow.NetInvoice), "صافي الفاتورة"),
        (nameof(StatementDetailedRow.ReturnTotal), "اجمالي المرتجع"),
        (nameof(StatementDetailedRow.NetAfterReturn), "صافي الفاتورة بعد المرتجع"),
        (nameof(StatementDetailedRow.PaidAmount), "المدفوع"),
        (nameof(StatementDetailedRow.RemainingAmount), "المتبقي")
    ];

    /// <summary>
    /// Every column key, so nothing is left out of the default argument; it must stay declared
    /// after AvailableColumns, because static fields initialize in textual order and the list would
    /// otherwise still be null here.
    /// </summary>
    private static readonly string[] DefaultColumnKeys = AvailableColumns.Select(x => x.Key).ToArray();
}

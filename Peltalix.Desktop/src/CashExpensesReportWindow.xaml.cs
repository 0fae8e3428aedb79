/*
 * A reporting window that turns saved journal entries of one voucher type into a filterable grid
 * of cash expense lines. On load it reads the accounts and entries once, then builds the cash and
 * expense account subtrees and the filter lists from them. Each entry expands into one row per
 * expense line, and each row carries the entry's cash account and its resolved main and sub
 * expense accounts. Every filter change re-runs the whole pipeline over the cached entries.
 * Visible grid columns are kept as a separate option list that can be saved and restored as
 * defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Peltalix.Desktop.Models;
using Peltalix.Desktop.Services;

namespace Peltalix.Desktop;

public partial class CashExpensesReportWindow : Window
{
    /// <summary>
    /// Id of the root of the expense account tree; matched case-insensitively against ParentId when
    /// walking the tree.
    /// </summary>
    private const string ExpensesRootAccountId = "expenses";
    /// <summary>
    /// Id of the root of the cash account tree; only its descendants, not the root itself, count as
    /// cash accounts.
    /// </summary>
    private const string CashRootAccountId = "cash-equivalent";

    /// <summary>
    /// Each Key is used as a binding path in CreateColumn, so it must match a property name of
    /// CashExpenseReportRow exactly. The array order sets both the checkbox order and the grid
    /// column order.
    /// </summary>
    private static readonly (string Key, string Header)[] AvailableColumns =
    [
        ("AddedDate", "تاريخ الإضافة"),
        ("MovementDate", "تاريخ الحركة"),
        ("AddedTime", "الوقت"),
        ("EntryCode", "كود القيد"),
        ("VoucherCode", "كود السند"),
        ("CashName", "الخزينة"),
        ("Statement", "البيان"),
        ("AddedBy", "المستخدم"),
        ("CostCenterName", "مركز التكلفة"),
        ("RepresentativeName", "المندوب"),
        ("Notes", "ملاحظات")
    ];

    /// <summary>
    /// Every column key, passed as the fallback when no saved column settings exist.
    /// </summary>
    private static readonly string[] DefaultColumnKeys = AvailableColumns.Select(x => x.Key).ToArray();

    private readonly StatementReportDataService _dataService = new();
    private readonly StatementDesignSettingsService _designSettingsService = new("expenses-list-report");

    private List<AccountingAccount> _accounts = [];
    /// <summary>
    /// Built with the default comparer, so lookups through GetAccount match the Id case exactly,
    /// unlike the case-insensitive ParentId comparisons elsewhere.
    /// </summary>
    private Dictionary<string, AccountingAccount> _accountsById = [];
    private List<DailyJournalRecord> _dailyRows = [];
    /// <summary>
    /// All descendants of the cash root at any depth and of any account type, whereas _cashItems
    /// offers only the sub-type ones for selection.
    /// </summary>
    private HashSet<string> _cashAccountIds = [];
    private HashSet<string> _expenseDescendantIds = [];
    private List<StatementAccountFilterItem> _cashItems = [];
    private List<StatementAccountFilterItem> _mainExpenseItems = [];
    private List<StatementAccountFilterItem> _subExpenseItems = [];
    private List<StatementAccountFilterItem> _userItems = [];
    /// <summary>
    /// The four selection sets hold ids chosen in the multi-select dialogs; an empty set is read as
    /// everything selected by ResolveEffectiveSelection.
    /// </summary>
    private HashSet<string> _selectedCashIds = [];
    private HashSet<string> _selectedMainAccountIds = [];
    private HashSet<string> _selectedSubAccountIds = [];
    private HashSet<string> _selectedUserIds = [];
    private List<StatementColumnOption> _columnOptions = [];
    private List<CashExpenseReportRow> _displayRows = [];

    /// <summary>
    /// Dates default to today only when the XAML did not already set them. Data loading waits for
    /// Loaded so the named controls exist before they are filled.
    /// </summary>
    public CashExpensesReportWindow()
    {
        InitializeComponent();
        if (!FromDatePicker.SelectedDate.HasValue)
        {
            FromDatePicker.SelectedDate = DateTime.Today;
        }

        if (!ToDatePicker.SelectedDate.HasValue)
        {
            ToDatePicker.SelectedDate = DateTime.Today;
        }

        Loaded += CashExpensesReportWindow_Loaded;
    }

    private void CashExpensesReportWindow_Loaded(object sender, RoutedEventArgs e)
    {
        LoadDesignOptions();
        LoadData();
    }

    /// <summary>
    /// The saved selection is applied onto the fixed AvailableColumns list, so saved keys that are
    /// not in that list are ignored.
    /// </summary>
    private void LoadDesignOptions()
    {
        var defaults = _designSettingsService.Load(DefaultColumnKeys.ToList());
        _columnOptions = AvailableColumns
            .Select(column => new StatementColumnOption
            {
                Key = column.Key,
                Header = column.Header,
                IsSelected = defaults.SelectedColumns.Contains(column.Key)
            })
            .ToList();
        RenderColumnSelectors();
        BuildGridColumns();
    }

    /// <summary>
    /// Rebuilds every checkbox from _columnOptions; the bulk column buttons call it because the
    /// checkboxes are not bound to the options. IsChecked is set in the initializer before the
    /// handlers are attached, so rendering does not fire ColumnCheckBoxChanged.
    /// </summary>
    private void RenderColumnSelectors()
    {
        ColumnsWrapPanel.Children.Clear();
        foreach (var option in _columnOptions)
        {
            var checkBox = new System.Windows.Controls.CheckBox
            {
                Content = option.Header,
                IsChecked = option.IsSelected,
                Margin = new Thickness(10),
                MinWidth = 180,
                FontSize = 16,
                Tag = option.Key
            };

            checkBox.Checked += ColumnCheckBoxChanged;
            checkBox.Unchecked += ColumnCheckBoxChanged;
            ColumnsWrapPanel.Children.Add(checkBox);
        }
    }

    /// <summary>
    /// The checkbox Tag holds the column key set in RenderColumnSelectors, and that key ties the
    /// checkbox back to its option.
    /// </summary>
    private void ColumnCheckBoxChanged(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.CheckBox checkBox || checkBox.Tag is not string key)
        {
            return;
        }

        var column = _columnOptions.FirstOrDefault(item => item.Key == key);
        if (column == null)
        {
            return;
        }

        column.IsSelected = checkBox.IsChecked == true;
        BuildGridColumns();
    }

    /// <summary>
    /// Loads everything once; the refresh button later resets filters but does not call this again.
    /// Account Ids must be unique, or ToDictionary throws.
    /// </summary>
    private void LoadData()
    {
        _accounts = _dataService.LoadAccounts();
        _accountsById = _accounts.ToDictionary(account => account.Id, account => account);
        // Keeps entries of the single voucher type this report covers and pre-sorts them by
        // movement date, then by AddedTime as a string.
        _dailyRows = _dataService.LoadDailyRows()
            .Where(row => string.Equals(row.VoucherType, "سند صرف", StringComparison.OrdinalIgnoreCase))
            .OrderBy(row => row.MovementDate)
            .ThenBy(row => row.AddedTime)
            .ToList();

        _cashAccountIds = GetDescendantAccountIds(CashRootAccountId);
        _expenseDescendantIds = GetDescendantAccountIds(ExpensesRootAccountId);

        // Cash choices are sub-type accounts under the cash root, ordered by code.
        _cashItems = _accounts
            .Where(account => _cashAccountIds.Contains(account.Id) &&
                              string.Equals(account.AccountType, "فرعي", StringComparison.OrdinalIgnoreCase))
            .OrderBy(account => account.AccountCode)
            .Select(account => new StatementAccountFilterItem
            {
                AccountId = account.Id,
                AccountCode = account.AccountCode,
                AccountName = account.ArabicName
            })
            .ToList();

        // Main expense choices are only the direct children of the expense root that have the main
        // account type, which are the same accounts ResolveMainExpenseAccount can return.
        _mainExpenseItems = _accounts
            .Where(account => string.Equals(account.ParentId, ExpensesRootAccountId, StringComparison.OrdinalIgnoreCase) &&
                              string.Equals(account.AccountType, "رئيسي", StringComparison.OrdinalIgnoreCase))
            .OrderBy(account => account.AccountCode)
            .Select(account => new StatementAccountFilterItem
            {
                AccountId = account.Id,
                AccountCode = account.AccountCode,
                AccountName = account.ArabicName
            })
            .ToList();

        _subExpenseItems = _accounts
            .Where(account => _expenseDescendantIds.Contains(account.Id) &&
                              string.Equals(account.AccountType, "فرعي", StringComparison.OrdinalIgnoreCase))
            .OrderBy(account => account.AccountCode)
            .Select(account => new StatementAccountFilterItem
            {
                AccountId = account.Id,
                AccountCode = account.AccountCode,
                AccountName = account.ArabicName
            })
            .ToList();

        // Users come from the loaded entries rather than an account list. Blank names are skipped,
        // and names differing only by case collapse into the first one seen.
        _userItems = _dailyRows
            .Select(row => row.AddedBy)
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(value => value)
            .Select(value => new StatementAccountFilterItem
            {
                AccountId = value,
                AccountCode = string.Empty,
                AccountName = value
            })
            .ToList();

        // Every list starts fully selected, which matches the reset done by RefreshButton_Click.
        _selectedCashIds = _cashItems.Select(item => item.AccountId).ToHashSet();
        _selectedMainAccountIds = _mainExpenseItems.Select(item => item.AccountId).ToHashSet();
        _selectedSubAccountIds = _subExpenseItems.Select(item => item.AccountId).ToHashSet();
        _selectedUserIds = _userItems.Select(item => item.AccountId).ToHashSet();

        var costCenters = _dataService.LoadCostCenters()
            .Select(item => new StatementLookupItem { Id = item.Id, Code = item.Code, Name = item.ArabicName })
            .ToList();
        // A leading entry with an empty Id is placed at index 0; an empty selected value turns the
        // cost center filter off in ApplyCurrentView.
        CostCenterFilterComboBox.ItemsSource = new[] { new StatementLookupItem { Id = string.Empty, Name = "الكل" } }
            .Concat(costCenters)
            .ToList();
        CostCenterFilterComboBox.SelectedIndex = 0;

        UpdateSelectorButtons();
        ApplyCurrentView();
    }

    /// <summary>
    /// Breadth-first walk that collects every account below the root, excluding the root itself.
    /// Each level rescans the whole account list for children. If the root Id is not in
    /// _accountsById, exact case, the result is empty, so no line would count as cash or expense.
    /// </summary>
    private HashSet<string> GetDescendantAccountIds(string rootAccountId)
    {
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (!_accountsById.ContainsKey(rootAccountId))
        {
            return result;
        }

        var queue = new Queue<string>();
        queue.Enqueue(rootAccountId);

        while (queue.Count > 0)
        {
            var current = queue.Dequeue();
            foreach (var child in _accounts.Where(account => string.Equals(account.ParentId, current, StringComparison.OrdinalIgnoreCase)))
            {
                result.Add(child.Id);
                queue.Enqueue(child.Id);
            }
        }

        return result;
    }

    /// <summary>
    /// Restores the filters to their state right after loading and re-filters the rows already held
    /// in memory; new data is not read from the service.
    /// </summary>
    private void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        FromDatePicker.SelectedDate = DateTime.Today;
        ToDatePicker.SelectedDate = DateTime.Today;
        EntryCodeFilterTextBox.Clear();
        VoucherCodeFilterTextBox.Clear();
        CostCenterFilterComboBox.SelectedIndex = 0;
        _selectedCashIds = _cashItems.Select(item => item.AccountId).ToHashSet();
        _selectedMainAccountIds = _mainExpenseItems.Select(item => item.AccountId).ToHashSet();
        _selectedSubAccountIds = _subExpenseItems.Select(item => item.AccountId).ToHashSet();
        _selectedUserIds = _userItems.Select(item => item.AccountId).ToHashSet();
        UpdateSelectorButtons();
        ApplyCurrentView();
    }

    private void ApplyFilterButton_Click(object sender, RoutedEventArgs e) => ApplyCurrentView();

    private void OpenCashSelectorButton_Click(object sender, RoutedEventArgs e)
    {
        OpenMultiSelect(
            "اختيار الخزائن",
            _cashItems,
            _selectedCashIds,
            selected => _selectedCashIds = selected);
    }

    private void OpenMainAccountSelectorButton_Click(object sender, RoutedEventArgs e)
    {
        OpenMultiSelect(
            "اختيار الحسابات الرئيسية",
            _mainExpenseItems,
            _selectedMainAccountIds,
            selected => _selectedMainAccountIds = selected);
    }

    private void OpenSubAccountSelectorButton_Click(object sender, RoutedEventArgs e)
    {
        OpenMultiSelect(
            "اختيار الحسابات الفرعية",
            _subExpenseItems,
            _selectedSubAccountIds,
            selected => _selectedSubAccountIds = selected);
    }

    private void OpenUserSelectorButton_Click(object sender, RoutedEventArgs e)
    {
        OpenMultiSelect(
            "اختيار المستخدمين",
            _userItems,
            _selectedUserIds,
            selected => _selectedUserIds = selected);
    }

    /// <summary>
    /// Shared by the four selector buttons. The dialog starts from the current selection; only an
    /// OK result replaces it, through applySelection, with a fresh set. Cancelling changes nothing.
    /// </summary>
    private void OpenMultiSelect(
        string title,
        List<StatementAccountFilterItem> items,
        HashSet<string> currentSelection,
        Action<HashSet<string>> applySelection)
    {
        var selectionWindow = new AccountMultiSelectWindow(title, items, currentSelection, null, null, "المجموعة")
        {
            Owner = this
        };

        if (selectionWindow.ShowDialog() == true)
        {
            applySelection(selectionWindow.SelectedAccountIds.ToHashSet());
            UpdateSelectorButtons();
            ApplyCurrentView();
        }
    }

    private void UpdateSelectorButtons()
    {
        CashSelectorButton.Content = BuildSelectionButtonText(_cashItems, _selectedCashIds, "عرض الخزائن", "خزينة");
        MainAccountSelectorButton.Content = BuildSelectionButtonText(_mainExpenseItems, _selectedMainAccountIds, "عرض الحسابات الرئيسية", "حساب رئيسي");
        SubAccountSelectorButton.Content = BuildSelectionButtonText(_subExpenseItems, _selectedSubAccountIds, "عرض الحسابات الفرعية", "حساب فرعي");
        UserSelectorButton.Content = BuildSelectionButtonText(_userItems, _selectedUserIds, "عرض المستخدمين", "مستخدم");
    }

    /// <summary>
    /// Returns the default text when nothing or everything is selected, since both mean all. For
    /// example, with 5 items, 1 selected shows that item's DisplayName, and 3 selected shows the
    /// count 3 followed by singularName.
    /// </summary>
    private static string BuildSelectionButtonText(
        List<StatementAccountFilterItem> items,
        HashSet<string> selectedIds,
        string defaultText,
        string singularName)
    {
        var total = items.Count;
        var selectedCount = selectedIds.Count;
        if (selectedCount <= 0 || selectedCount >= total)
        {
            return defaultText;
        }

        if (selectedCount == 1)
        {
            var selected = items.FirstOrDefault(item => selectedIds.Contains(item.AccountId));
            return selected?.DisplayName ?? defaultText;
        }

        return $"تم اختيار {selectedCount} {singularName}";
    }

    /// <summary>
    /// Filters are applied in two stages. Entry-level filters (date, codes, cost center, user) run
    /// first, then BuildRows expands the survivors into lines, and the account filters run per
    /// line.
    /// </summary>
    private void ApplyCurrentView()
    {
        var fromDate = FromDatePicker.SelectedDate?.Date;
        var toDate = ToDatePicker.SelectedDate?.Date;
        var entryCode = EntryCodeFilterTextBox.Text.Trim();
        var voucherCode = VoucherCodeFilterTextBox.Text.Trim();
        var costCenterId = CostCenterFilterComboBox.SelectedValue?.ToString() ?? string.Empty;

        var selectedCashIds = ResolveEffectiveSelection(_selectedCashIds, _cashItems);
        var selectedMainIds = ResolveEffectiveSelection(_selectedMainAccountIds, _mainExpenseItems);
        var selectedSubIds = ResolveEffectiveSelection(_selectedSubAccountIds, _subExpenseItems);
        var selectedUserIds = ResolveEffectiveSelection(_selectedUserIds, _userItems);

        _displayRows = _dailyRows
            .Where(row => !fromDate.HasValue || row.MovementDate.Date >= fromDate.Value)
            .Where(row => !toDate.HasValue || row.MovementDate.Date <= toDate.Value)
            .Where(row => string.IsNullOrWhiteSpace(entryCode) || row.EntryCode.Contains(entryCode, StringComparison.OrdinalIgnoreCase))
            .Where(row => string.IsNullOrWhiteSpace(voucherCode) || row.VoucherCode.Contains(voucherCode, StringComparison.OrdinalIgnoreCase))
            .Where(row => string.IsNullOrWhiteSpace(costCenterId) ||
                          string.Equals(row.CostCenterId, costCenterId, StringComparison.OrdinalIgnoreCase))
            .Where(row => string.IsNullOrWhiteSpace(row.AddedBy)
                ? selectedUserIds.Count >= _userItems.Count
                : selectedUserIds.Contains(row.AddedBy, StringComparer.OrdinalIgnoreCase))
            .SelectMany(BuildRows)
            .Where(row => selectedCashIds.Contains(row.CashAccountId))
            .Where(row => selectedMainIds.Contains(row.MainExpenseAccountId))
            .Where(row => string.IsNullOrWhiteSpace(row.SubExpenseAccountId) || selectedSubIds.Contains(row.SubExpenseAccountId))
            .OrderBy(row => row.MovementDate)
            .ThenBy(row => row.AddedTime)
            .ThenBy(row => row.EntryCode)
            .ToList();

        RecordsDataGrid.ItemsSource = _displayRows;
        BuildGridColumns();
    }

    /// <summary>
    /// Treats an empty selection as all items. If allItems is also empty the result is empty, and
    /// only the blank-user rule in ApplyCurrentView can still pass rows.
    /// </summary>
    private HashSet<string> ResolveEffectiveSelection(HashSet<string> selectedIds, List<StatementAccountFilterItem> allItems)
    {
        return selectedIds.Count == 0
            ? allItems.Select(item => item.AccountId).ToHashSet()
            : selectedIds;
    }

    /// <summary>
    /// Yields one row per expense line, each sharing the entry's first cash line. An entry with
    /// expense lines but no cash line still yields rows, with empty cash fields. An entry with no
    /// expense lines yields nothing.
    /// </summary>
    private IEnumerable<CashExpenseReportRow> BuildRows(DailyJournalRecord daily)
    {
        var cashLine = daily.Lines.FirstOrDefault(line => _cashAccountIds.Contains(line.AccountId));
        var cashAccountId = cashLine?.AccountId ?? string.Empty;
        var cashName = cashLine?.AccountName ?? string.Empty;
        var expenseLines = daily.Lines
            .Where(line => _expenseDescendantIds.Contains(line.AccountId) && !_cashAccountIds.Contains(line.AccountId))
            .ToList();

        foreach (var line in expenseLines)
        {
            var account = GetAccount(line.AccountId);
            var mainAccount = ResolveMainExpenseAccount(account);
            yield return new CashExpenseReportRow
            {
                DailyJournalId = daily.Id,
                AddedDate = daily.AddedDate,
                MovementDate = daily.MovementDate,
                AddedTime = daily.AddedTime,
                EntryCode = daily.EntryCode,
                VoucherCode = daily.VoucherCode,
                CashAccountId = cashAccountId,
                CashName = cashName,
                Statement = string.IsNullOrWhiteSpace(line.Statement) ? daily.Notes : line.Statement,
                AddedBy = daily.AddedBy,
                CostCenterName = daily.CostCenterName,
                RepresentativeName = daily.RepresentativeName,
                Notes = daily.Notes,
                MainExpenseAccountId = mainAccount?.Id ?? string.Empty,
                MainExpenseAccountName = mainAccount?.ArabicName ?? string.Empty,
                SubExpenseAccountId = string.Equals(account?.AccountType, "فرعي", StringComparison.OrdinalIgnoreCase)
                    ? account?.Id ?? string.Empty
                    : string.Empty,
                SubExpenseAccountName = string.Equals(account?.AccountType, "فرعي", StringComparison.OrdinalIgnoreCase)
                    ? account?.ArabicName ?? string.Empty
                    : string.Empty
            };
        }
    }

    /// <summary>
    /// Returns null when the id is not in _accountsById; the match is exact-case.
    /// </summary>
    private AccountingAccount? GetAccount(string accountId)
    {
        _accountsById.TryGetValue(accountId, out var account);
        return account;
    }

    /// <summary>
    /// Walks up the parent chain until it finds a main-type account whose parent is the expense
    /// root. For example, a sub account under main account M, where M's parent is the expense root,
    /// resolves to M, and a line on M itself returns M. It returns null when the chain ends or a
    /// parent id is not found.
    /// </summary>
    private AccountingAccount? ResolveMainExpenseAccount(AccountingAccount? account)
    {
        var current = account;
        while (current != null)
        {
            if (string.Equals(current.ParentId, ExpensesRootAccountId, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(current.AccountType, "رئيسي", StringComparison.OrdinalIgnoreCase))
            {
                return current;
            }

            if (string.IsNullOrWhiteSpace(current.ParentId))
            {
                return null;
            }

            current = GetAccount(current.ParentId);
        }

        return null;
    }

    /// <summary>
    /// Rebuilds the grid columns from scratch in AvailableColumns order, showing only the selected
    /// options. With nothing selected the grid shows no columns.
    /// </summary>
    private void BuildGridColumns()
    {
        RecordsDataGrid.Columns.Clear();
        foreach (var option in _columnOptions.Where(item => item.IsSelected))
        {
            RecordsDataGrid.Columns.Add(CreateColumn(option));
        }
    }

    /// <summary>
    /// MovementDate is the only DateTime column, so it alone gets a date format; AddedDate is
    /// already a string. Notes and Statement share the leftover width, and the other columns get a
    /// fixed 140.
    /// </summary>
    private DataGridColumn CreateColumn(StatementColumnOption option)
    {
        if (option.Key == "MovementDate")
        {
            return new DataGridTextColumn
            {
                Header = option.Header,
                Binding = new System.Windows.Data.Binding(option.Key)
                {
                    StringFormat = "yyyy-MM-dd"
                },
                Width = 130
            };
        }

        return new DataGridTextColumn
        {
            Header = option.Header,
            Binding = new System.Windows.Data.Binding(option.Key),
            Width = option.Key == "Notes" || option.Key == "Statement"
                ? new DataGridLength(1, DataGridLengthUnitType.Star)
                : 140
        };
    }

    private void SelectAllColumnsButton_Click(object sender, RoutedEventArgs e)
    {
        foreach (var column in _columnOptions)
        {
            column.IsSelected = true;
        }

        RenderColumnSelectors();
        BuildGridColumns();
    }

    private void ClearAllColumnsButton_Click(object sender, RoutedEventArgs e)
    {
        foreach (var column in _columnOptions)
        {
            column.IsSelected = false;
        }

        RenderColumnSelectors();
        BuildGridColumns();
    }

    private void InvertColumnsButton_Click(object sender, RoutedEventArgs e)
    {
        foreach (var column in _columnOptions)
        {
            column.IsSelected = !column.IsSelected;
        }

        RenderColumnSelectors();
        BuildGridColumns();
    }

    /// <summary>
    /// Persists only the keys of the currently selected columns; the checkbox order is not saved.
    /// </summary>
    private void SaveDefaultColumnsButton_Click(object sender, RoutedEventArgs e)
    {
        var settings = new StatementDesignSettings
        {
            SelectedColumns = _columnOptions.Where(item => item.IsSelected).Select(item => item.Key).ToList()
        };
        _designSettingsService.Save(settings);
        MessageBox.Show("تم حفظ الأعمدة الافتراضية بنجاح.", "حفظ", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Re-reads the saved defaults, falling back to all columns, and overwrites the current choice
    /// before redrawing the checkboxes and grid.
    /// </summary>
    private void LoadDefaultColumnsButton_Click(object sender, RoutedEventArgs e)
    {
        var settings = _designSettingsService.Load(DefaultColumnKeys.ToList());
        foreach (var column in _columnOptions)
        {
            column.IsSelected = settings.SelectedColumns.Contains(column.Key);
        }

        RenderColumnSelectors();
        BuildGridColumns();
    }

    /// <summary>
    /// One displayed line of the report. The id fields exist for the account filters and are not
    /// offered as columns. Its property names are the binding paths used by AvailableColumns.
    /// </summary>
    private sealed class CashExpenseReportRow
    {
        public string DailyJournalId { get; set; } = string.Empty;
        public string AddedDate { get; set; } = string.Empty;
        public DateTime MovementDate { get; set; }
        public string AddedTime { get; set; } = string.Empty;
        public string EntryCode { get; set; } = string.Empty;
        public string VoucherCode { get; set; } = string.Empty;
        public string CashAccountId { get; set; } = string.Empty;
        public string CashName { get; set; } = string.Empty;
        public string Statement { get; set; } = string.Empty;
        public string AddedBy { get; set; } = string.Empty;
        public string CostCenterName { get; set; } = string.Empty;
        public string RepresentativeName { get; set; } = string.Empty;
        public string Notes { get; set; } = string.Empty;
        public string MainExpenseAccountId { get; set; } = string.Empty;
        public string MainExpenseAccountName { get; set; } = string.Empty;
        public string SubExpenseAccountId { get; set; } = string.Empty;
        public string SubExpenseAccountName { get; set; } = string.Empty;
    }
}

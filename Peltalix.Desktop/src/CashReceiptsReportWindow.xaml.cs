/*
 * Shows a filterable cash-receipts report. On load it reads the saved column choices, then loads
 * the accounts and only the receipt-voucher journal records. It turns each record into one grid
 * row per non-cash line, with the cash account, the main account and the sub-account resolved from
 * the account tree. Filters are kept as sets of selected ids, and ApplyCurrentView rebuilds the
 * rows from the cached records whenever a filter changes. A separate list of column options drives
 * both the column checkboxes and the grid columns, and can be saved as the default and loaded
 * back.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Peltalix.Desktop.Models;
using Peltalix.Desktop.Services;

namespace Peltalix.Desktop;

public partial class CashReceiptsReportWindow : Window
{
    /// <summary>
    /// Root of the cash account subtree. If no account has this id, GetDescendantAccountIds returns
    /// an empty set, no cash items exist, and ApplyCurrentView shows no rows, because every row's
    /// empty CashAccountId fails the cash filter.
    /// </summary>
    private const string CashRootAccountId = "cash-equivalent";

    /// <summary>
    /// Each key doubles as the binding path in CreateColumn, so it must equal a property name on
    /// CashReceiptReportRow or the column stays blank.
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
    /// The full key list, handed to the settings service on each load of the default columns.
    /// </summary>
    private static readonly string[] DefaultColumnKeys = AvailableColumns.Select(x => x.Key).ToArray();
    private readonly StatementReportDataService _dataService = new();
    private readonly StatementDesignSettingsService _designSettingsService = new("receipts-list-report");

    /// <summary>
    /// Caches filled once by LoadData. The filter methods read only these and never reload from the
    /// data service.
    /// </summary>
    private List<AccountingAccount> _accounts = [];
    private Dictionary<string, AccountingAccount> _accountsById = [];
    private List<DailyJournalRecord> _dailyRows = [];
    private HashSet<string> _cashAccountIds = [];

    private List<StatementAccountFilterItem> _cashItems = [];
    private List<StatementAccountFilterItem> _mainAccountItems = [];
    private List<StatementAccountFilterItem> _subAccountItems = [];
    private List<StatementAccountFilterItem> _userItems = [];

    /// <summary>
    /// Selected ids per filter group. An empty set means "all" once it passes through
    /// ResolveEffectiveSelection, not "none".
    /// </summary>
    private HashSet<string> _selectedCashIds = [];
    private HashSet<string> _selectedMainAccountIds = [];
    private HashSet<string> _selectedSubAccountIds = [];
    private HashSet<string> _selectedUserIds = [];

    private List<StatementColumnOption> _columnOptions = [];
    private List<CashReceiptReportRow> _displayRows = [];

    public CashReceiptsReportWindow()
    {
        InitializeComponent();

        // Both pickers default to today, so the first view shows only today's receipts.
        if (!FromDatePicker.SelectedDate.HasValue)
            FromDatePicker.SelectedDate = DateTime.Today;

        if (!ToDatePicker.SelectedDate.HasValue)
            ToDatePicker.SelectedDate = DateTime.Today;

        // Loading waits for Loaded, when the window and its named controls are fully built.
        Loaded += CashReceiptsReportWindow_Loaded;
    }

    private void CashReceiptsReportWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // Column options must exist before LoadData ends in ApplyCurrentView, which rebuilds the
        // grid columns from them.
        LoadDesignOptions();
        LoadData();
    }

    private void LoadDesignOptions()
    {
        var defaults = _designSettingsService.Load(DefaultColumnKeys.ToList());

        // A column is checked only if its key appears in the saved list. Saved keys that are not
        // in AvailableColumns are ignored.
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

    private void RenderColumnSelectors()
    {
        // Cleared first so a re-render after a bulk change does not add a second set of
        // checkboxes.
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

            // Handlers are attached after IsChecked is set in the initializer, so building the
            // panel does not fire ColumnCheckBoxChanged.
            checkBox.Checked += ColumnCheckBoxChanged;
            checkBox.Unchecked += ColumnCheckBoxChanged;
            ColumnsWrapPanel.Children.Add(checkBox);
        }
    }

    private void ColumnCheckBoxChanged(object sender, RoutedEventArgs e)
    {
        // Tag carries the column key set in RenderColumnSelectors.
        if (sender is not CheckBox checkBox || checkBox.Tag is not string key)
            return;

        var option = _columnOptions.FirstOrDefault(item => item.Key == key);
        if (option == null)
            return;

        // IsChecked is nullable; an indeterminate (null) state counts as unchecked.
        option.IsSelected = checkBox.IsChecked == true;
        BuildGridColumns();
    }

    private void LoadData()
    {
        _accounts = _dataService.LoadAccounts();
        // ToDictionary throws if two accounts share an Id. It uses the default case-sensitive
        // comparer, so GetAccount lookups are exact-case, unlike the case-insensitive matching in
        // GetDescendantAccountIds.
        _accountsById = _accounts.ToDictionary(account => account.Id, account => account);
        // Only receipt-voucher records are kept. They are ordered by date, then by the AddedTime
        // string.
        _dailyRows = _dataService.LoadDailyRows()
            .Where(row => string.Equals(row.VoucherType, "سند قبض", StringComparison.OrdinalIgnoreCase))
            .OrderBy(row => row.MovementDate)
            .ThenBy(row => row.AddedTime)
            .ToList();

        _cashAccountIds = GetDescendantAccountIds(CashRootAccountId);

        // الخزينة لا تظهر في مجموعات اختيار الحساب
        var nonCashAccounts = _accounts.Where(account => !_cashAccountIds.Contains(account.Id)).ToList();
        // Only sub-type accounts under the cash root become cash choices. Main-type accounts
        // inside the subtree appear in no selector.
        _cashItems = _accounts
            .Where(account => _cashAccountIds.Contains(account.Id))
            .Where(account => string.Equals(account.AccountType, "فرعي", StringComparison.OrdinalIgnoreCase))
            .OrderBy(account => account.AccountCode)
            .Select(account => new StatementAccountFilterItem
            {
                AccountId = account.Id,
                AccountCode = account.AccountCode,
                AccountName = account.ArabicName
            })
            .ToList();

        _mainAccountItems = nonCashAccounts
            .Where(account => string.Equals(account.AccountType, "رئيسي", StringComparison.OrdinalIgnoreCase))
            .OrderBy(account => account.AccountCode)
            .Select(account => new StatementAccountFilterItem
            {
                AccountId = account.Id,
                AccountCode = account.AccountCode,
                AccountName = account.ArabicName
            })
            .ToList();

        _subAccountItems = nonCashAccounts
            .Where(account => string.Equals(account.AccountType, "فرعي", StringComparison.OrdinalIgnoreCase))
            .OrderBy(account => account.AccountCode)
            .Select(account => new StatementAccountFilterItem
            {
                AccountId = account.Id,
                AccountCode = account.AccountCode,
                AccountName = account.ArabicName
            })
            .ToList();

        // The user list comes from the records' AddedBy values. Distinct ignores case and keeps
        // the first spelling it meets, and that spelling serves as both the id and the name.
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

        // Every filter starts fully selected, so the first view is limited only by the dates.
        _selectedCashIds = _cashItems.Select(item => item.AccountId).ToHashSet();
        _selectedMainAccountIds = _mainAccountItems.Select(item => item.AccountId).ToHashSet();
        _selectedSubAccountIds = _subAccountItems.Select(item => item.AccountId).ToHashSet();
        _selectedUserIds = _userItems.Select(item => item.AccountId).ToHashSet();

        var costCenters = _dataService.LoadCostCenters()
            .Select(item => new StatementLookupItem
            {
                Id = item.Id,
                Code = item.Code,
                Name = item.ArabicName
            })
            .ToList();

        // The leading entry has an empty Id and stands for no cost-center restriction. Index 0
        // selects it.
        CostCenterFilterComboBox.ItemsSource = new[]
        {
            new StatementLookupItem { Id = string.Empty, Name = "الكل" }
        }.Concat(costCenters).ToList();
        CostCenterFilterComboBox.SelectedIndex = 0;

        UpdateSelectorButtons();
        ApplyCurrentView();
    }

    /// <summary>
    /// Breadth-first walk that collects every descendant id under rootAccountId, excluding the root
    /// itself. Parent links are matched ignoring case. Each dequeue scans the whole account list.
    /// </summary>
    private HashSet<string> GetDescendantAccountIds(string rootAccountId)
    {
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (!_accountsById.ContainsKey(rootAccountId))
            return ids;

        var queue = new Queue<string>();
        queue.Enqueue(rootAccountId);

        while (queue.Count > 0)
        {
            var current = queue.Dequeue();
            foreach (var child in _accounts.Where(account => string.Equals(account.ParentId, current, StringComparison.OrdinalIgnoreCase)))
            {
                ids.Add(child.Id);
                queue.Enqueue(child.Id);
            }
        }

        return ids;
    }

    /// <summary>
    /// Resets every filter to its load-time state: today's dates, empty code boxes, all cost
    /// centers and every item selected.
    /// </summary>
    private void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        FromDatePicker.SelectedDate = DateTime.Today;
        ToDatePicker.SelectedDate = DateTime.Today;
        EntryCodeFilterTextBox.Clear();
        VoucherCodeFilterTextBox.Clear();
        CostCenterFilterComboBox.SelectedIndex = 0;

        _selectedCashIds = _cashItems.Select(item => item.AccountId).ToHashSet();
        _selectedMainAccountIds = _mainAccountItems.Select(item => item.AccountId).ToHashSet();
        _selectedSubAccountIds = _subAccountItems.Select(item => item.AccountId).ToHashSet();
        _selectedUserIds = _userItems.Select(item => item.AccountId).ToHashSet();

        UpdateSelectorButtons();
        ApplyCurrentView();
    }

    private void ApplyFilterButton_Click(object sender, RoutedEventArgs e) => ApplyCurrentView();

    private void OpenCashSelectorButton_Click(object sender, RoutedEventArgs e)
    {
        // The setter lambda is needed because OpenMultiSelect replaces the field with a new set
        // rather than changing the existing one.
        OpenMultiSelect("اختيار الخزائن", _cashItems, _selectedCashIds, selected => _selectedCashIds = selected);
    }

    private void OpenMainAccountSelectorButton_Click(object sender, RoutedEventArgs e)
    {
        OpenMultiSelect("اختيار الحسابات الرئيسية", _mainAccountItems, _selectedMainAccountIds, selected => _selectedMainAccountIds = selected);
    }

    private void OpenSubAccountSelectorButton_Click(object sender, RoutedEventArgs e)
    {
        OpenMultiSelect("اختيار الحسابات الفرعية", _subAccountItems, _selectedSubAccountIds, selected => _selectedSubAccountIds = selected);
    }

    private void OpenUserSelectorButton_Click(object sender, RoutedEventArgs e)
    {
        OpenMultiSelect("اختيار المستخدمين", _userItems, _selectedUserIds, selected => _selectedUserIds = selected);
    }

    private void OpenMultiSelect(string title, List<StatementAccountFilterItem> items, HashSet<string> currentSelection, Action<HashSet<string>> applySelection)
    {
        var dialog = new AccountMultiSelectWindow(title, items, currentSelection, null, null, "المجموعة")
        {
            Owner = this
        };

        // On cancel or close, the previous selection and view stay as they were.
        if (dialog.ShowDialog() != true)
            return;

        applySelection(dialog.SelectedAccountIds.ToHashSet());
        UpdateSelectorButtons();
        ApplyCurrentView();
    }

    private void UpdateSelectorButtons()
    {
        CashSelectorButton.Content = BuildSelectionButtonText(_cashItems, _selectedCashIds, "عرض الخزائن", "خزينة");
        MainAccountSelectorButton.Content = BuildSelectionButtonText(_mainAccountItems, _selectedMainAccountIds, "عرض الحسابات الرئيسية", "حساب رئيسي");
        SubAccountSelectorButton.Content = BuildSelectionButtonText(_subAccountItems, _selectedSubAccountIds, "عرض الحسابات الفرعية", "حساب فرعي");
        UserSelectorButton.Content = BuildSelectionButtonText(_userItems, _selectedUserIds, "عرض المستخدمين", "مستخدم");
    }

    /// <summary>
    /// Example: with 5 items, a count of 0 or 5 shows defaultText, a count of 1 shows that item's
    /// DisplayName, and a count of 3 shows the count followed by singularName.
    /// </summary>
    private static string BuildSelectionButtonText(List<StatementAccountFilterItem> items, HashSet<string> selectedIds, string defaultText, string singularName)
    {
        var totalCount = items.Count;
        var selectedCount = selectedIds.Count;

        if (selectedCount == 0 || selectedCount >= totalCount)
            return defaultText;

        if (selectedCount == 1)
        {
            // If the single selected id matches no item, the text falls back to defaultText.
            var selectedItem = items.FirstOrDefault(item => selectedIds.Contains(item.AccountId));
            return selectedItem?.DisplayName ?? defaultText;
        }

        return $"تم اختيار {selectedCount} {singularName}";
    }

    private void ApplyCurrentView()
    {
        // Time parts are dropped, so both bounds are inclusive whole days. A cleared picker
        // removes that bound.
        DateTime? fromDate = FromDatePicker.SelectedDate?.Date;
        DateTime? toDate = ToDatePicker.SelectedDate?.Date;

        var entryCode = EntryCodeFilterTextBox.Text.Trim();
        var voucherCode = VoucherCodeFilterTextBox.Text.Trim();
        // An empty id here, as with the leading entry, turns the cost-center filter off.
        var costCenterId = CostCenterFilterComboBox.SelectedValue?.ToString() ?? string.Empty;

        // A group with nothing selected is widened to all of its items before filtering.
        var selectedCashIds = ResolveEffectiveSelection(_selectedCashIds, _cashItems);
        var selectedMainIds = ResolveEffectiveSelection(_selectedMainAccountIds, _mainAccountItems);
        var selectedSubIds = ResolveEffectiveSelection(_selectedSubAccountIds, _subAccountItems);
        var selectedUserIds = ResolveEffectiveSelection(_selectedUserIds, _userItems);

        // Record-level filters run before SelectMany and row-level filters after it. Rows with a
        // blank AddedBy are kept only when every user is selected. Example: with 3 users and 2
        // selected, blank-user records are hidden. A row without a cash line is always dropped. A
        // row without a main or sub account passes those filters.
        _displayRows = _dailyRows
            .Where(row => !fromDate.HasValue || row.MovementDate.Date >= fromDate.Value)
            .Where(row => !toDate.HasValue || row.MovementDate.Date <= toDate.Value)
            .Where(row => string.IsNullOrWhiteSpace(entryCode) || row.EntryCode.Contains(entryCode, StringComparison.OrdinalIgnoreCase))
            .Where(row => string.IsNullOrWhiteSpace(voucherCode) || row.VoucherCode.Contains(voucherCode, StringComparison.OrdinalIgnoreCase))
            .Where(row => string.IsNullOrWhiteSpace(costCenterId) || string.Equals(row.CostCenterId, costCenterId, StringComparison.OrdinalIgnoreCase))
            .Where(row => string.IsNullOrWhiteSpace(row.AddedBy)
                ? selectedUserIds.Count >= _userItems.Count
                : selectedUserIds.Contains(row.AddedBy, StringComparer.OrdinalIgnoreCase))
            .SelectMany(BuildRows)
            .Where(row => selectedCashIds.Contains(row.CashAccountId))
            .Where(row => string.IsNullOrWhiteSpace(row.MainAccountId) || selectedMainIds.Contains(row.MainAccountId))
            .Where(row => string.IsNullOrWhiteSpace(row.SubAccountId) || selectedSubIds.Contains(row.SubAccountId))
            .OrderBy(row => row.MovementDate)
            .ThenBy(row => row.AddedTime)
            .ThenBy(row => row.EntryCode)
            .ToList();

        // A new list is assigned on each call, so the grid rebinds to it in full.
        RecordsDataGrid.ItemsSource = _displayRows;
        BuildGridColumns();
    }

    private HashSet<string> ResolveEffectiveSelection(HashSet<string> selectedIds, List<StatementAccountFilterItem> allItems)
    {
        if (selectedIds.Count == 0)
            return allItems.Select(item => item.AccountId).ToHashSet();

        return selectedIds;
    }

    /// <summary>
    /// Iterator that yields one row per line not in the cash subtree, each paired with the record's
    /// first cash line. Example: a record with one cash line and two counter lines yields two rows
    /// that share the same cash name. A record with no cash line still yields rows, but with an
    /// empty CashAccountId.
    /// </summary>
    private IEnumerable<CashReceiptReportRow> BuildRows(DailyJournalRecord daily)
    {
        var cashLine = daily.Lines.FirstOrDefault(line => _cashAccountIds.Contains(line.AccountId));
        var cashAccountId = cashLine?.AccountId ?? string.Empty;
        var cashName = cashLine?.AccountName ?? string.Empty;

        var counterLines = daily.Lines.Where(line => !_cashAccountIds.Contains(line.AccountId)).ToList();

        foreach (var line in counterLines)
        {
            // A line whose account is not in the cache gets empty main and sub ids, so it passes
            // both account filters.
            var account = GetAccount(line.AccountId);
            var mainAccount = ResolveMainAccount(account);

            yield return new CashReceiptReportRow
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

                MainAccountId = mainAccount?.Id ?? string.Empty,
                MainAccountName = mainAccount?.ArabicName ?? string.Empty,

                SubAccountId = string.Equals(account?.AccountType, "فرعي", StringComparison.OrdinalIgnoreCase)
                    ? account?.Id ?? string.Empty
                    : string.Empty,
                SubAccountName = string.Equals(account?.AccountType, "فرعي", StringComparison.OrdinalIgnoreCase)
                    ? account?.ArabicName ?? string.Empty
                    : string.Empty
            };
        }
    }

    /// <summary>
    /// Returns null when the id is not cached.
    /// </summary>
    private AccountingAccount GetAccount(string accountId)
    {
        _accountsById.TryGetValue(accountId, out var account);
        return account;
    }

    /// <summary>
    /// Walks up the parent chain and returns the first main-type account, which may be the account
    /// itself. It returns null if the chain ends, or if a parent is missing from the cache, before
    /// a main account is found.
    /// </summary>
    private AccountingAccount ResolveMainAccount(AccountingAccount account)
    {
        var current = account;
        while (current != null)
        {
            if (string.Equals(current.AccountType, "رئيسي", StringComparison.OrdinalIgnoreCase))
                return current;

            if (string.IsNullOrWhiteSpace(current.ParentId))
                break;

            current = GetAccount(current.ParentId);
        }

        return null;
    }

    /// <summary>
    /// Rebuilds the columns from scratch in AvailableColumns order, keeping only the checked
    /// options.
    /// </summary>
    private void BuildGridColumns()
    {
        RecordsDataGrid.Columns.Clear();
        foreach (var option in _columnOptions.Where(item => item.IsSelected))
            RecordsDataGrid.Columns.Add(CreateColumn(option));
    }

    private DataGridColumn CreateColumn(StatementColumnOption option)
    {
        // MovementDate is the only DateTime column and gets a fixed date format. The other bound
        // properties are already strings.
        if (option.Key == nameof(CashReceiptReportRow.MovementDate))
        {
            return new DataGridTextColumn
            {
                Header = option.Header,
                Binding = new Binding(option.Key)
                {
                    StringFormat = "yyyy-MM-dd"
                },
                Width = 130
            };
        }

        return new DataGridTextColumn
        {
            Header = option.Header,
            Binding = new Binding(option.Key),
            Width = option.Key is "Notes" or "Statement" ? new DataGridLength(1, DataGridLengthUnitType.Star) : 140
        };
    }

    /// <summary>
    /// Changes the options first, then re-renders the checkboxes so they match. Because the new
    /// checkboxes are built with handlers attached afterwards, no change events fire during the
    /// redraw.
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

    private void InvertColumnsButton_Click(object sender, RoutedEventArgs e)
    {
        foreach (var option in _columnOptions)
            option.IsSelected = !option.IsSelected;

        RenderColumnSelectors();
        BuildGridColumns();
    }

    /// <summary>
    /// Saves only the keys that are currently checked.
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
    /// Reapplies the stored defaults to the current options and redraws both the checkboxes and the
    /// grid.
    /// </summary>
    private void LoadDefaultColumnsButton_Click(object sender, RoutedEventArgs e)
    {
        var defaults = _designSettingsService.Load(DefaultColumnKeys.ToList());

        foreach (var option in _columnOptions)
            option.IsSelected = defaults.SelectedColumns.Contains(option.Key);

        RenderColumnSelectors();
        BuildGridColumns();
    }

    /// <summary>
    /// Each grid row is one non-cash line of a receipt record. The id properties are used for
    /// filtering and are not offered as columns.
    /// </summary>
    private sealed class CashReceiptReportRow
    {
        public DateTime MovementDate { get; set; }
        public string DailyJournalId { get; set; } = string.Empty;
        public string AddedDate { get; set; } = string.Empty;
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
        public string MainAccountId { get; set; } = string.Empty;
        public string MainAccountName { get; set; } = string.Empty;
        public string SubAccountId { get; set; } = string.Empty;
        public string SubAccountName { get; set; } = string.Empty;
    }
}

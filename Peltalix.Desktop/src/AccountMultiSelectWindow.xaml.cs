/*
 * A dialog for picking a subset of accounts, optionally narrowed by group and search text. The
 * constructor builds every row once, with selection state held on the rows, fills the group combo
 * and calls ApplyFilters. ApplyFilters rebuilds the visible list from the full row set on each
 * search or group change. The bulk buttons act only on visible rows. Confirm collects checked ids
 * from all rows, hidden ones included.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Linq;
using System.Collections;
using Peltalix.Desktop.Models;

namespace Peltalix.Desktop;

public partial class AccountMultiSelectWindow : Window
{
    /// <summary>
    /// Full row set; checks on rows hidden by a filter survive because the same objects are reused.
    /// </summary>
    private readonly List<AccountSelectionRow> _allItems;
    /// <summary>
    /// Maps an account id to the group id compared against the combo's selected value.
    /// </summary>
    private readonly Func<string, string> _groupIdResolver;

    /// <summary>
    /// Empty until ConfirmButton_Click runs.
    /// </summary>
    public List<string> SelectedAccountIds { get; private set; } = [];

    public AccountMultiSelectWindow(
        string title,
        IEnumerable<StatementAccountFilterItem> accounts,
        IEnumerable<string>? selectedAccountIds = null,
        IEnumerable<LookupRecord>? groups = null,
        Func<string, string>? groupIdResolver = null,
        string groupLabel = "المجموعة")
    {
        InitializeComponent();

        Title = title;
        TitleTextBlock.Text = title;
        GroupFilterLabel.Text = groupLabel;

        // A null selection starts every account checked; an empty one starts none checked.
        // Duplicate ids collapse in the set.
        var selected = new HashSet<string>(selectedAccountIds ?? accounts.Select(a => a.AccountId));
        _allItems = accounts
            .Select(item => new AccountSelectionRow
            {
                AccountId = item.AccountId,
                AccountCode = item.AccountCode,
                AccountName = item.AccountName,
                IsSelected = selected.Contains(item.AccountId)
            })
            .ToList();

        _groupIdResolver = groupIdResolver ?? (_ => string.Empty);
        // The leading entry has an empty Id, which ApplyFilters treats as no group condition.
        var groupItems = new[] { new LookupRecord { Id = string.Empty, ArabicName = "الكل" } }
            .Concat(groups ?? Enumerable.Empty<LookupRecord>())
            .ToList();
        GroupFilterComboBox.ItemsSource = groupItems;
        GroupFilterComboBox.SelectedIndex = 0;
        // A count of 1 means only the leading entry exists, so the group filter is hidden.
        GroupFilterPanel.Visibility = groupItems.Count <= 1 ? Visibility.Collapsed : Visibility.Visible;

        ApplyFilters();
    }

    private void ApplyFilters()
    {
        var search = (SearchTextBox.Text ?? string.Empty).Trim();
        var groupId = GroupFilterComboBox.SelectedValue?.ToString() ?? string.Empty;
        var filtered = _allItems
            .Where(item => (string.IsNullOrWhiteSpace(groupId) || _groupIdResolver(item.AccountId) == groupId)
                && (string.IsNullOrWhiteSpace(search) || item.DisplayName.Contains(search, StringComparison.CurrentCultureIgnoreCase)))
            .OrderBy(item => item.AccountCode)
            .ThenBy(item => item.AccountName)
            .ToList();

        // A new collection each call, but it holds the same row objects as _allItems.
        AccountsListBox.ItemsSource = new ObservableCollection<AccountSelectionRow>(filtered);
        // Counts span all rows, not just the visible ones.
        SelectionInfoTextBlock.Text = $"عدد المحدد: {_allItems.Count(item => item.IsSelected)} من {_allItems.Count}";
    }

    private IEnumerable<AccountSelectionRow> CurrentItems()
        => AccountsListBox.ItemsSource?.Cast<AccountSelectionRow>() is { } items
            ? items
            : Enumerable.Empty<AccountSelectionRow>();

    private void SearchTextBox_TextChanged(object sender, TextChangedEventArgs e) => ApplyFilters();

    private void GroupFilterComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e) => ApplyFilters();

    private void SelectVisibleButton_Click(object sender, RoutedEventArgs e)
    {
        foreach (var item in CurrentItems())
            item.IsSelected = true;
        // Rows raise no change notifications, so the list is redrawn, and ApplyFilters updates the
        // count.
        AccountsListBox.Items.Refresh();
        ApplyFilters();
    }

    private void ClearVisibleButton_Click(object sender, RoutedEventArgs e)
    {
        foreach (var item in CurrentItems())
            item.IsSelected = false;
        AccountsListBox.Items.Refresh();
        ApplyFilters();
    }

    private void InvertVisibleButton_Click(object sender, RoutedEventArgs e)
    {
        foreach (var item in CurrentItems())
            item.IsSelected = !item.IsSelected;
        AccountsListBox.Items.Refresh();
        ApplyFilters();
    }

    private void ConfirmButton_Click(object sender, RoutedEventArgs e)
    {
        // Hidden rows that stay checked are included.
        SelectedAccountIds = _allItems.Where(item => item.IsSelected).Select(item => item.AccountId).ToList();
        DialogResult = true;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private sealed class AccountSelectionRow
    {
        public bool IsSelected { get; set; }
        public string AccountId { get; set; } = string.Empty;
        public string AccountCode { get; set; } = string.Empty;
        public string AccountName { get; set; } = string.Empty;
        /// <summary>
        /// Code "1001" with name "Cash" shows "1001 - Cash". A blank code shows the name alone.
        /// </summary>
        public string DisplayName => string.IsNullOrWhiteSpace(AccountCode) ? AccountName : $"{AccountCode} - {AccountName}";
    }
}

/*
 * Edits permission groups. Each group's flat list of module/screen/action records is pivoted into
 * one tab per module, with one grid row per screen and a checkbox column for each of five actions.
 * The grids edit the row objects kept in _moduleRows. Saving flattens those rows back into
 * records, checks the name against the other groups, writes the whole list through
 * UserPermissionService and reloads it. The group named "المالك" cannot be renamed, saved or
 * bulk-changed here.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Windows;
using System.Windows.Controls;

using Peltalix.Desktop.Models;
using Peltalix.Desktop.Services;

namespace Peltalix.Desktop
{
    public partial class UserPermissionsWindow : Window
    {
        private readonly UserPermissionService _service = new UserPermissionService();
        private List<PermissionGroupRecord> _groups = new List<PermissionGroupRecord>();
        /// <summary>
        /// Null when nothing is selected. NewGroupButton_Click sets it to a record that is not yet
        /// in _groups.
        /// </summary>
        private PermissionGroupRecord? _currentGroup;
        /// <summary>
        /// Maps each module to the row objects bound to that module's grid. Checkbox edits land
        /// here and FlattenRows reads them back, so it is rebuilt together with the tabs.
        /// </summary>
        private readonly Dictionary<string, List<PermissionScreenRow>> _moduleRows = new Dictionary<string, List<PermissionScreenRow>>();

        public UserPermissionsWindow()
        {
            InitializeComponent();
            Loaded += (_, _) => LoadGroups();
        }

        private void LoadGroups()
        {
            _groups = _service.LoadGroups();
            GroupsComboBox.ItemsSource = _groups;
            // Setting index 0 raises SelectionChanged, which builds the tabs for the first group,
            // so after a save the view returns to the first group. With no groups there is no item
            // at index 0 and no tabs are built.
            GroupsComboBox.SelectedIndex = 0;
        }

        private void GroupsComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            _currentGroup = GroupsComboBox.SelectedItem as PermissionGroupRecord;
            if (_currentGroup is null) return;
            GroupNameTextBox.Text = _currentGroup.Name;
            // A group stored without permissions gets the full set, all denied, written into the
            // record itself so that its screens still appear as rows.
            if (_currentGroup.Permissions.Count == 0) _currentGroup.Permissions = UserPermissionService.CreateAllPermissions(false);
            BuildTabsFromPermissions(_currentGroup.Permissions);
            // Only the exact name "المالك" locks the name box.
            bool owner = _currentGroup.Name == "المالك";
            GroupNameTextBox.IsEnabled = !owner;
        }

        private void BuildTabsFromPermissions(List<PermissionActionRecord> permissions)
        {
            PermissionsTabControl.Items.Clear();
            _moduleRows.Clear();
            // Tabs follow the order in which each module first appears. Within a module, actions
            // are grouped per screen and the rows are sorted by screen name.
            foreach (var module in permissions.Select(p => p.Module).Distinct())
            {
                var rows = permissions.Where(p => p.Module == module)
                    .GroupBy(p => p.Screen)
                    .Select(g => PermissionScreenRow.From(g.Key, g.ToList()))
                    .OrderBy(r => r.Screen).ToList();
                _moduleRows[module] = rows;
                var grid = CreatePermissionsGrid(rows);
                PermissionsTabControl.Items.Add(new TabItem { Header = module, Content = new Border { Padding = new Thickness(0, 12, 0, 0), Child = grid } });
            }
        }

        private static DataGrid CreatePermissionsGrid(List<PermissionScreenRow> rows)
        {
            var grid = new DataGrid
            {
                AutoGenerateColumns = false,
                CanUserAddRows = false,
                RowHeaderWidth = 0,
                HeadersVisibility = DataGridHeadersVisibility.Column,
                GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
                ItemsSource = rows,
                IsReadOnly = false
            };
            grid.Columns.Add(new DataGridTextColumn { Header = "الشاشة", Binding = new System.Windows.Data.Binding("Screen"), Width = new DataGridLength(1, DataGridLengthUnitType.Star), IsReadOnly = true });
            grid.Columns.Add(CheckColumn("عرض", nameof(PermissionScreenRow.View)));
            grid.Columns.Add(CheckColumn("إضافة", nameof(PermissionScreenRow.Add)));
            grid.Columns.Add(CheckColumn("تعديل", nameof(PermissionScreenRow.Edit)));
            grid.Columns.Add(CheckColumn("حذف", nameof(PermissionScreenRow.Delete)));
            grid.Columns.Add(CheckColumn("طباعة", nameof(PermissionScreenRow.Print)));
            return grid;
        }

        /// <summary>
        /// TwoWay binding with PropertyChanged writes each checkbox click into the row object at
        /// once, instead of waiting for the cell edit to commit, so a save right after a click
        /// already sees it.
        /// </summary>
        private static DataGridCheckBoxColumn CheckColumn(string header, string property) =>
            new DataGridCheckBoxColumn { Header = header, Binding = new System.Windows.Data.Binding(property) { Mode = System.Windows.Data.BindingMode.TwoWay, UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged }, Width = 95 };

        private void NewGroupButton_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the selection raises SelectionChanged, which sets _currentGroup to null, so
            // the new record must be assigned after this line.
            GroupsComboBox.SelectedItem = null;
            _currentGroup = new PermissionGroupRecord { Name = "مجموعة جديدة", Permissions = UserPermissionService.CreateAllPermissions(false) };
            GroupNameTextBox.Text = _currentGroup.Name;
            GroupNameTextBox.IsEnabled = true;
            BuildTabsFromPermissions(_currentGroup.Permissions);
        }

        private void SaveGroupButton_Click(object sender, RoutedEventArgs e)
        {
            // When nothing is selected, a fresh record is used, and its permissions are still
            // replaced below by whatever rows the tabs hold.
            _currentGroup ??= new PermissionGroupRecord { Permissions = UserPermissionService.CreateAllPermissions(false) };
            if (_currentGroup.Name == "المالك") { StatusTextBlock.Text = "مجموعة المالك محمية ويتم تحديثها تلقائياً بكل الصلاحيات."; return; }
            string groupName = string.IsNullOrWhiteSpace(GroupNameTextBox.Text) ? "مجموعة صلاحيات" : GroupNameTextBox.Text.Trim();
            // Names are compared trimmed and case-insensitively, skipping the record with the same
            // Id: an existing " Sales " blocks a typed "sales" unless it is the group being
            // edited.
            bool duplicate = _groups.Any(g => string.Equals(g.Name?.Trim(), groupName, StringComparison.OrdinalIgnoreCase) && !string.Equals(g.Id, _currentGroup.Id, StringComparison.OrdinalIgnoreCase));
            if (duplicate) { StatusTextBlock.Text = "اسم مجموعة الصلاحيات موجود بالفعل."; return; }
            _currentGroup.Name = groupName;
            // Permissions are rebuilt from the grid rows, so only the five actions per screen that
            // the grids show are stored.
            _currentGroup.Permissions = FlattenRows();
            var existing = _groups.FirstOrDefault(g => string.Equals(g.Id, _currentGroup.Id, StringComparison.OrdinalIgnoreCase));
            // A record with no Id match is appended; a match has its name and permissions
            // overwritten. Then the whole list is written and reloaded.
            if (existing is null) _groups.Add(_currentGroup); else { existing.Name = _currentGroup.Name; existing.Permissions = _currentGroup.Permissions; }
            _service.SaveGroups(_groups);
            StatusTextBlock.Text = "تم حفظ مجموعة الصلاحيات بنجاح.";
            LoadGroups();
        }

        private List<PermissionActionRecord> FlattenRows()
        {
            var list = new List<PermissionActionRecord>();
            foreach (var (module, rows) in _moduleRows) foreach (var row in rows) list.AddRange(row.ToActions(module));
            return list;
        }

        private sealed class PermissionScreenRow
        {
            public string Screen { get; set; } = string.Empty;
            public bool View { get; set; }
            public bool Add { get; set; }
            public bool Edit { get; set; }
            public bool Delete { get; set; }
            public bool Print { get; set; }
            /// <summary>
            /// A missing action reads as denied, and if an action appears more than once for a
            /// screen the first one wins.
            /// </summary>
            public static PermissionScreenRow From(string screen, List<PermissionActionRecord> actions) => new PermissionScreenRow
            {
                Screen = screen,
                View = actions.FirstOrDefault(a => a.Action == "عرض")?.IsAllowed ?? false,
                Add = actions.FirstOrDefault(a => a.Action == "إضافة")?.IsAllowed ?? false,
                Edit = actions.FirstOrDefault(a => a.Action == "تعديل")?.IsAllowed ?? false,
                Delete = actions.FirstOrDefault(a => a.Action == "حذف")?.IsAllowed ?? false,
                Print = actions.FirstOrDefault(a => a.Action == "طباعة")?.IsAllowed ?? false
            };
            public IEnumerable<PermissionActionRecord> ToActions(string module)
            {
                yield return Action(module, "عرض", View);
                yield return Action(module, "إضافة", Add);
                yield return Action(module, "تعديل", Edit);
                yield return Action(module, "حذف", Delete);
                yield return Action(module, "طباعة", Print);
            }
            /// <summary>
            /// The key joins module, screen and action with '|': module M, screen S and action
            /// "حذف" give "M|S|حذف".
            /// </summary>
            private PermissionActionRecord Action(string module, string action, bool allowed) => new PermissionActionRecord { Module = module, Screen = Screen, Action = action, Key = $"{module}|{Screen}|{action}", IsAllowed = allowed };
        }

        private void SelectAllButton_Click(object sender, RoutedEventArgs e) => SetAll(true);
        private void ClearAllButton_Click(object sender, RoutedEventArgs e) => SetAll(false);
        private void SetAll(bool value)
        {
            if (_currentGroup?.Name == "المالك") { StatusTextBlock.Text = "مجموعة المالك تحتوي كل الصلاحيات بالفعل."; return; }
            foreach (var rows in _moduleRows.Values) foreach (var row in rows) { row.View = value; row.Add = value; row.Edit = value; row.Delete = value; row.Print = value; }
            // The rows raise no change notifications, so the grids are rebuilt from the flattened
            // rows to show the new values. The group's stored permissions change only on save.
            BuildTabsFromPermissions(FlattenRows());
        }
    }
}

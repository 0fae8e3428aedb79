/*
 * Edits the application's user list in a grid-and-form window backed by UserPermissionService.
 * LoadData fills the permission-group combo box and the users grid from the service. Selecting a
 * grid row copies that user into the form fields. Saving or deleting changes the in-memory _users
 * list, writes the whole list back through SaveUsers, then reloads. _selected is the shared state
 * that decides whether a save updates an existing record or adds a new one.
 */
using Peltalix.Desktop.Models;
using Peltalix.Desktop.Services;
using System.Windows;
using System.Windows.Controls;

namespace Peltalix.Desktop;

public partial class AppUsersWindow : Window
{
    private readonly UserPermissionService _service = new();
    private List<AppUserRecord> _users = new();
    private List<PermissionGroupRecord> _groups = new();
    /// <summary>
    /// The user the form is currently editing; null means the next save creates a new record.
    /// </summary>
    private AppUserRecord? _selected;

    public AppUsersWindow()
    {
        InitializeComponent();
        Loaded += (_, _) => LoadData();
    }

    /// <summary>
    /// The reload replaces every record object, so keepSelection finds the previous user again by
    /// Id. Without keepSelection, or when no user was selected, the form is reset to new-user mode.
    /// </summary>
    private void LoadData(bool keepSelection = false)
    {
        var selectedId = keepSelection ? _selected?.Id : null;
        _groups = _service.LoadGroups();
        PermissionGroupComboBox.ItemsSource = null;
        PermissionGroupComboBox.ItemsSource = _groups;
        // Defaults to the first group, or to no selection (-1) when no groups exist.
        PermissionGroupComboBox.SelectedIndex = _groups.Count > 0 ? 0 : -1;

        _users = _service.LoadUsers();
        UsersDataGrid.ItemsSource = null;
        UsersDataGrid.ItemsSource = _users;
        if (keepSelection && !string.IsNullOrWhiteSpace(selectedId))
        {
            // If that Id is no longer in the list, FirstOrDefault gives null, which clears both
            // the grid selection and _selected.
            var user = _users.FirstOrDefault(u => string.Equals(u.Id, selectedId, StringComparison.OrdinalIgnoreCase));
            UsersDataGrid.SelectedItem = user;
            _selected = user;
        }
        else
        {
            ForceNewUserMode();
        }
    }

    private void SaveUserButton_Click(object sender, RoutedEventArgs e)
    {
        // Only the user name and password are required; display name, email and phone may be
        // empty.
        if (string.IsNullOrWhiteSpace(UserNameTextBox.Text) || string.IsNullOrWhiteSpace(PasswordBox.Password))
        {
            StatusTextBlock.Foreground = System.Windows.Media.Brushes.Firebrick;
            StatusTextBlock.Text = "من فضلك أدخل اسم المستخدم وكلمة المرور.";
            return;
        }

        var userName = UserNameTextBox.Text.Trim();
        // حماية من حالة ترك مستخدم قديم محدداً أثناء إنشاء مستخدم جديد
        if (_selected != null && !string.Equals(_selected.UserName?.Trim(), userName, StringComparison.OrdinalIgnoreCase))
        {
            _selected = null;
            UsersDataGrid.SelectedItem = null;
        }
        // Because of the check above, if a selected user's name is changed in the form, the save
        // adds a new record with a fresh Id and leaves the original in place.
        var isNewUser = _selected == null;
        // Names are compared trimmed and case-insensitively, so " Admin" clashes with another
        // user's "admin". When editing, the record being edited is excluded by Id, so re-saving a
        // user under its own name passes.
        var duplicate = _users.FirstOrDefault(
            u => string.Equals(u.UserName?.Trim(), userName, StringComparison.OrdinalIgnoreCase)
                 && (isNewUser || !string.Equals(u.Id, _selected!.Id, StringComparison.OrdinalIgnoreCase)));
        if (duplicate != null)
        {
            StatusTextBlock.Foreground = System.Windows.Media.Brushes.Firebrick;
            StatusTextBlock.Text = "اسم المستخدم موجود بالفعل.";
            return;
        }

        var selectedGroup = PermissionGroupComboBox.SelectedItem as PermissionGroupRecord;
        // An existing record is edited in place inside _users, so only a new record needs the Add
        // below.
        var user = _selected ?? new AppUserRecord { Id = Guid.NewGuid().ToString("N") };
        user.DisplayName = DisplayNameTextBox.Text.Trim();
        user.UserName = userName;
        user.Password = PasswordBox.Password;
        user.Email = EmailTextBox.Text.Trim();
        user.Phone = PhoneTextBox.Text.Trim();
        // With no group selected, both group fields are stored as empty strings.
        user.PermissionGroupId = selectedGroup?.Id ?? string.Empty;
        user.PermissionGroupName = selectedGroup?.Name ?? string.Empty;

        if (isNewUser)
        {
            _users.Add(user);
        }

        // The full list is persisted, not just the changed user.
        _service.SaveUsers(_users);
        StatusTextBlock.Foreground = System.Windows.Media.Brushes.ForestGreen;
        StatusTextBlock.Text = "تم حفظ المستخدم بنجاح.";
        // keepSelection is not passed, so the reload ends in new-user mode with an empty form.
        LoadData();
    }

    private void NewUserButton_Click(object sender, RoutedEventArgs e)
    {
        ForceNewUserMode();
    }

    private void ForceNewUserMode()
    {
        _selected = null;
        UsersDataGrid.SelectedItem = null;
        DisplayNameTextBox.Text = UserNameTextBox.Text = EmailTextBox.Text = PhoneTextBox.Text = string.Empty;
        PasswordBox.Password = string.Empty;
        // The group is reset only when groups exist.
        if (PermissionGroupComboBox.Items.Count > 0)
        {
            PermissionGroupComboBox.SelectedIndex = 0;
        }
    }

    private void UsersDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        _selected = UsersDataGrid.SelectedItem as AppUserRecord;
        // Null occurs when the selection is cleared, for example by ForceNewUserMode; the form is
        // then left as it is.
        if (_selected == null) return;
        DisplayNameTextBox.Text = _selected.DisplayName;
        UserNameTextBox.Text = _selected.UserName;
        PasswordBox.Password = _selected.Password;
        EmailTextBox.Text = _selected.Email;
        PhoneTextBox.Text = _selected.Phone;
        // The group is matched by Id or by stored name. If neither matches, the combo box ends up
        // with no selection.
        PermissionGroupComboBox.SelectedItem = _groups.FirstOrDefault(g => g.Id == _selected.PermissionGroupId || g.Name == _selected.PermissionGroupName);
    }

    private void DeleteUserButton_Click(object sender, RoutedEventArgs e)
    {
        // The user comes from the clicked button's DataContext, not from the grid selection, so
        // the delete targets the row the button sits in.
        if (sender is not FrameworkElement fe || fe.DataContext is not AppUserRecord user) return;
        // A user whose name is "1" is refused with a warning and is never removed.
        if (string.Equals(user.UserName, "1", StringComparison.OrdinalIgnoreCase))
        {
            System.Windows.MessageBox.Show("لا يمكن حذف مستخدم المالك الأساسي.", "المستخدمين", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        var confirm = System.Windows.MessageBox.Show("هل تريد حذف هذا المستخدم؟", "تأكيد الحذف", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question);
        if (confirm != System.Windows.MessageBoxResult.Yes) return;
        // Removal is by Id, so every record with that Id is removed.
        _users.RemoveAll(u => string.Equals(u.Id, user.Id, StringComparison.OrdinalIgnoreCase));
        _service.SaveUsers(_users);
        LoadData();
        StatusTextBlock.Foreground = System.Windows.Media.Brushes.ForestGreen;
        StatusTextBlock.Text = "تم حذف المستخدم بنجاح.";
    }
}

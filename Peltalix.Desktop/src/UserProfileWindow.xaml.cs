/*
 * Edits one user profile in a dialog. When the window loads, its text boxes and password box are
 * filled from the record the service returns. The save button builds a new record from those
 * controls and passes it to the same service instance. Only a successful save sets the dialog
 * result and closes the window.
 */
using System.Windows;

using Peltalix.Desktop.Models;
using Peltalix.Desktop.Services;

namespace Peltalix.Desktop
{
    public partial class UserProfileWindow : Window
    {
        private readonly UserProfileService _service = new UserProfileService();

        public UserProfileWindow()
        {
            InitializeComponent();
            Loaded += UserProfileWindow_Loaded;
        }

        private void UserProfileWindow_Loaded(object sender, RoutedEventArgs e)
        {
            var profile = _service.Load();
            DisplayNameTextBox.Text = profile.DisplayName;
            UserNameTextBox.Text = profile.UserName;
            PasswordTextBox.Password = profile.Password;
            EmailTextBox.Text = profile.Email;
            PhoneTextBox.Text = profile.Phone;
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // Text fields are trimmed, but the password is passed as typed, so leading or trailing
            // spaces stay part of it. A false return shows a warning and leaves the window open
            // for another try.
            if (!_service.Save(new UserProfileRecord
            {
                DisplayName = DisplayNameTextBox.Text.Trim(),
                UserName = UserNameTextBox.Text.Trim(),
                Password = PasswordTextBox.Password,
                Email = EmailTextBox.Text.Trim(),
                Phone = PhoneTextBox.Text.Trim()
            }))
            {
                MessageBox.Show("اسم المستخدم موجود بالفعل.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            MessageBox.Show("تم تحديث بيانات المستخدم بنجاح.", Title, MessageBoxButton.OK, MessageBoxImage.Information);
            // Setting DialogResult to true lets a caller that opened this window with ShowDialog
            // tell that the save went through.
            DialogResult = true;
            Close();
        }
    }
}

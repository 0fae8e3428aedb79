/*
 * Shows a modal right-to-left password dialog and reports whether the entered text matches the
 * configured activation password. When no password is configured, it returns true without showing
 * anything. If the dialog does not end with a true result, a warning box is shown before
 * returning.
 */
using System.Windows;
using System.Windows.Controls;
using Peltalix.Desktop.Models;

namespace Peltalix.Desktop.Services;

public static class PasswordPromptService
{
    public static bool VerifyActivationPassword(AppSettings settings, string title)
    {
        // A null, empty or whitespace-only setting disables the check.
        if (string.IsNullOrWhiteSpace(settings.ActivationPassword))
            return true;

        var window = new Window
        {
            Title = title,
            Width = 420,
            Height = 210,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize,
            FlowDirection = FlowDirection.RightToLeft
        };

        var panel = new StackPanel { Margin = new Thickness(22) };
        panel.Children.Add(new TextBlock
        {
            Text = "أدخل كلمة المرور الخاصة بهذا التفعيل",
            FontSize = 16,
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 0, 0, 12)
        });

        var input = new PasswordBox
        {
            Height = 36,
            FlowDirection = FlowDirection.LeftToRight
        };
        panel.Children.Add(input);

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 18, 0, 0)
        };
        // IsDefault lets Enter trigger this button. IsCancel on the cancel button lets Escape
        // close the dialog with a false result.
        var ok = new Button { Content = "دخول", Width = 92, Height = 34, Margin = new Thickness(8, 0, 0, 0), IsDefault = true };
        var cancel = new Button { Content = "إلغاء", Width = 92, Height = 34, IsCancel = true };
        buttons.Children.Add(ok);
        buttons.Children.Add(cancel);
        panel.Children.Add(buttons);

        ok.Click += (_, _) =>
        {
            // Setting DialogResult closes the dialog. A wrong password sets it to false, so the
            // dialog closes after a single attempt.
            window.DialogResult = input.Password == settings.ActivationPassword;
        };

        window.Content = panel;
        // ShowDialog blocks until the dialog closes and returns a nullable bool. Only an explicit
        // true counts as success.
        var result = window.ShowDialog() == true;
        if (!result)
            MessageBox.Show("كلمة المرور غير صحيحة.", title, MessageBoxButton.OK, MessageBoxImage.Warning);
        return result;
    }
}

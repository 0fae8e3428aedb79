/*
 * Prompts the user about an available update and installs it on request. The constructor fills in
 * the version line and the release notes, and hides Later for required updates. Clicking Update
 * downloads the package through UpdateService while the progress bar follows the reported
 * percentage, then passes the downloaded path and version to the installer step. A failure
 * restores the buttons and shows a warning.
 */
using System;
using System.Windows;

using Peltalix.Desktop.Models;
using Peltalix.Desktop.Services;

namespace Peltalix.Desktop
{
    public partial class UpdateAvailableWindow : Window
    {
        private readonly AppUpdateInfo _updateInfo;
        private readonly UpdateService _updateService;

        public UpdateAvailableWindow(AppUpdateInfo updateInfo, UpdateService updateService)
        {
            InitializeComponent();

            _updateInfo = updateInfo;
            _updateService = updateService;

            VersionText.Text =
                $"الإصدار الحالي: {_updateService.CurrentVersion}  ←  الإصدار الجديد: {_updateInfo.Version}";

            // Blank or whitespace-only notes fall back to a fixed default text, so the notes area
            // is never empty.
            NotesText.Text = string.IsNullOrWhiteSpace(_updateInfo.Notes)
                ? "تحسينات وإصلاحات جديدة."
                : _updateInfo.Notes;

            // A required update collapses the Later button, so the dialog cannot be dismissed
            // through that button.
            LaterButton.Visibility = _updateInfo.Required
                ? Visibility.Collapsed
                : Visibility.Visible;
        }

        private async void UpdateButton_Click(object sender, RoutedEventArgs e)
        {
            await DownloadAndInstallAsync();
        }

        private void LaterButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private async System.Threading.Tasks.Task DownloadAndInstallAsync()
        {
            try
            {
                // Both buttons stay disabled for the whole download, so a second click cannot
                // start a parallel download or close the dialog mid-way; the catch block
                // re-enables them for a retry.
                UpdateButton.IsEnabled = false;
                LaterButton.IsEnabled = false;

                DownloadProgress.Visibility = Visibility.Visible;
                StatusText.Text = "جاري تحميل التحديث...";

                // Progress<int> captures the UI context it is created on, so each reported
                // percentage runs on the UI thread and may update the bar and text.
                var progress = new Progress<int>(value =>
                {
                    DownloadProgress.Value = value;
                    StatusText.Text = $"جاري تحميل التحديث... {value}%";
                });

                var zipPath = await _updateService.DownloadUpdateAsync(_updateInfo, progress);

                StatusText.Text = "تم تحميل التحديث. سيتم إغلاق البرنامج وتركيب النسخة الجديدة.";

                // A short pause keeps the completion message visible before the installer step
                // starts.
                await System.Threading.Tasks.Task.Delay(700);

                _updateService.StartInstallerAndExit(zipPath, _updateInfo.Version);
            }
            catch (Exception ex)
            {
                UpdateButton.IsEnabled = true;
                LaterButton.IsEnabled = true;
                StatusText.Text = "تعذر تحميل التحديث.";

                MessageBox.Show(
                    "تعذر تحميل التحديث.\n" + ex.Message,
                    "تحديث البرنامج",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }
    }
}

/*
 * A WPF window for editing backup settings and running a manual backup. It loads the settings once
 * into _settings and copies them into the controls. The folder buttons change only the text boxes.
 * Nothing reaches _settings until SaveSettingsFromScreen reads the controls back and persists
 * them. Both the save button and the backup button go through that method, so a manual backup uses
 * the folder currently on screen.
 */
using System.Windows;
using Peltalix.Desktop.Models;
using Peltalix.Desktop.Services;

namespace Peltalix.Desktop;

public partial class BackupWindow : Window
{
    private readonly AppSettingsService _settingsService = new();
    private readonly BackupService _backupService = new();
    private AppSettings _settings;

    public BackupWindow()
    {
        InitializeComponent();

        _settings = _settingsService.Load();
        LoadSettingsToScreen();
    }

    private void LoadSettingsToScreen()
    {
        ManualPathTextBox.Text = _settings.ManualBackupFolder;
        // The manual folder is shown in two text boxes, but only ManualSettingsPathTextBox is read
        // back on save, so both are filled together here and in ChooseManualFolder_Click.
        ManualSettingsPathTextBox.Text = _settings.ManualBackupFolder;
        AutoPathTextBox.Text = _settings.AutomaticBackupFolder;
        BackupOnExitCheckBox.IsChecked = _settings.BackupOnExit;
        BackupOnStartupCheckBox.IsChecked = _settings.BackupOnStartup;
        EnableAutomaticBackupCheckBox.IsChecked = _settings.EnableAutomaticBackup;
        // A stored value of 0 or below displays as 1, for example -5 shows "1".
        AutoMinutesTextBox.Text = Math.Max(1, _settings.AutomaticBackupMinutes).ToString();
    }

    private void ChooseManualFolder_Click(object sender, RoutedEventArgs e)
    {
        var folder = PickFolder(_settings.ManualBackupFolder);
        if (string.IsNullOrWhiteSpace(folder)) return;

        ManualPathTextBox.Text = folder;
        ManualSettingsPathTextBox.Text = folder;
    }

    private void ChooseAutoFolder_Click(object sender, RoutedEventArgs e)
    {
        var folder = PickFolder(_settings.AutomaticBackupFolder);
        if (string.IsNullOrWhiteSpace(folder)) return;

        AutoPathTextBox.Text = folder;
    }

    private void SaveSettings_Click(object sender, RoutedEventArgs e)
    {
        SaveSettingsFromScreen();
        MessageBox.Show("تم حفظ إعدادات النسخ الاحتياطي.", "تم", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void CreateBackup_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Saving first makes the backup target the typed folder rather than the one loaded at
            // startup, and any exception from saving is also caught below.
            SaveSettingsFromScreen();

            var file = _backupService.CreateBackup(_settings.ManualBackupFolder, "manual");
            MessageBox.Show(
                "تم عمل النسخة الاحتياطية بنجاح.\n" + file,
                "تم",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "خطأ النسخ الاحتياطي", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void SaveSettingsFromScreen()
    {
        _settings.ManualBackupFolder = ManualSettingsPathTextBox.Text.Trim();
        _settings.BackupOnExit = BackupOnExitCheckBox.IsChecked == true;
        _settings.BackupOnStartup = BackupOnStartupCheckBox.IsChecked == true;
        _settings.EnableAutomaticBackup = EnableAutomaticBackupCheckBox.IsChecked == true;
        _settings.AutomaticBackupFolder = AutoPathTextBox.Text.Trim();
        // Input that is non-numeric, zero or negative, such as "abc" or "0", is stored as 60,
        // while "15" is stored as 15.
        _settings.AutomaticBackupMinutes =
            int.TryParse(AutoMinutesTextBox.Text.Trim(), out var minutes) && minutes > 0
                ? minutes
                : 60;

        _settingsService.Save(_settings);
    }

    private static string? PickFolder(string currentFolder)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "اختيار فولدر الحفظ",
            InitialDirectory = string.IsNullOrWhiteSpace(currentFolder)
                ? Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)
                : currentFolder
        };

        // Cancelling the dialog returns null, which the callers' whitespace check treats as no
        // choice and leaves the text boxes unchanged.
        return dialog.ShowDialog() == true ? dialog.FolderName : null;
    }
}

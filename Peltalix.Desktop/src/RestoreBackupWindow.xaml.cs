/*
 * Lets the user pick a backup file, asks for confirmation, passes the path to
 * BackupService.RestoreBackup, and then relaunches the executable and shuts down. The file chooser
 * only fills the text box. The restore reads its path back from that box, so a typed path works
 * too. If the restore throws, the exception message is shown and the window stays open, so the
 * restart runs only after a restore returns normally.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using Peltalix.Desktop.Services;

namespace Peltalix.Desktop;

public partial class RestoreBackupWindow : Window
{
    private readonly BackupService _backupService = new();

    public RestoreBackupWindow()
    {
        InitializeComponent();
    }

    private void ChooseFile_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "اختيار ملف النسخة الاحتياطية",
            Filter = "Peltalix SQL Server backup (*.bak)|*.bak|Peltalix old SQL script backup (*.sql)|*.sql|All files (*.*)|*.*"
        };

        if (dialog.ShowDialog() == true)
        {
            BackupFileTextBox.Text = dialog.FileName;
        }
    }

    private void RestoreBackup_Click(object sender, RoutedEventArgs e)
    {
        // The path is trimmed so stray spaces do not break it. An empty or whitespace-only entry
        // stops with a warning before the confirmation prompt appears.
        var backupFile = BackupFileTextBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(backupFile))
        {
            MessageBox.Show("اختار ملف النسخة الاحتياطية أولاً.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var confirm = MessageBox.Show(
            "استعادة النسخة هتستبدل بيانات البرنامج الحالية. هل تريد المتابعة؟",
            "تأكيد الاستعادة",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (confirm != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            _backupService.RestoreBackup(backupFile);
            MessageBox.Show("تم استعادة النسخة بنجاح. سيتم إغلاق البرنامج وفتحه من جديد على شاشة الدخول.",
                "تم",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            RestartApplication();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "خطأ الاستعادة", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Starts a new copy of the current executable only when its path is known and the file exists.
    /// Shutdown is in a finally block, so it is requested even if launching the new process throws.
    /// </summary>
    private static void RestartApplication()
    {
        try
        {
            var processPath = Environment.ProcessPath;
            if (!string.IsNullOrWhiteSpace(processPath) && File.Exists(processPath))
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = processPath,
                    UseShellExecute = true
                });
            }
        }
        finally
        {
            Application.Current.Shutdown();
        }
    }
}

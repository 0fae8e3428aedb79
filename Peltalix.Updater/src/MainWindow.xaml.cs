/*
 * Runs a one-shot desktop update in a window that starts working as soon as it loads.
 * RunUpdateAsync runs the steps in a fixed order. It checks the options, waits for the running
 * app's process to exit, and copies the app folder and any customer data folders it finds into a
 * timestamped folder under Backups. It then extracts the zip to a fresh temp folder, copies the
 * zip's files over the app folder (skipping data, config and database files), and relaunches the
 * exe. File work runs on pool threads and reports through the dispatcher to a progress bar. Any
 * exception stops the chain and shows a failure state.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Peltalix.Updater;

public partial class MainWindow : Window
{
    private readonly UpdaterOptions _options;

    public MainWindow(UpdaterOptions options)
    {
        InitializeComponent();

        _options = options;

        VersionText.Text = string.IsNullOrWhiteSpace(options.Version)
            ? "سيتم تثبيت آخر تحديث متاح."
            : $"الإصدار الجديد: {options.Version}";

        // Work starts only once the window is shown, so the labels and bar are visible while it
        // runs. RunUpdateAsync catches every exception itself, so nothing escapes this async
        // handler.
        Loaded += async (_, _) =>
        {
            await RunUpdateAsync();
        };
    }

    private async Task RunUpdateAsync()
    {
        try
        {
            ValidateOptions();

            // يجب إغلاق البرنامج الرئيسي قبل نسخ الملفات حتى لا يحدث Locked File.
            await WaitForMainAppAsync();

            // The backup is taken before extraction and install, so a copy of the current files
            // exists before any of them is overwritten. A zip that fails to extract stops the
            // chain before the app folder changes.
            var backupPath = await CreateBackupAsync();
            var extractPath = await ExtractUpdateAsync();

            await InstallFilesAsync(extractPath, backupPath);
            await RestartAppAsync();
        }
        catch (Exception ex)
        {
            // An exception from any step lands here. The bar is set to full with a failure label,
            // and the close button is revealed, because otherwise the window only closes itself
            // after a relaunch.
            StepText.Text = "فشل تثبيت التحديث";
            DetailsText.Text = ex.Message;
            Progress.Value = 100;
            PercentText.Text = "فشل";
            CloseButton.Visibility = Visibility.Visible;
            MessageBox.Show(ex.Message, "تحديث برنامج تاجر", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void ValidateOptions()
    {
        // The zip and the app folder must already exist. ExePath is only checked for being
        // non-blank, not for existence.
        if (string.IsNullOrWhiteSpace(_options.ZipPath) || !File.Exists(_options.ZipPath))
            throw new FileNotFoundException("ملف التحديث غير موجود.", _options.ZipPath);

        if (string.IsNullOrWhiteSpace(_options.AppDirectory) || !Directory.Exists(_options.AppDirectory))
            throw new DirectoryNotFoundException("مسار البرنامج غير موجود.");

        if (string.IsNullOrWhiteSpace(_options.ExePath))
            throw new InvalidOperationException("لم يتم تحديد ملف تشغيل البرنامج.");
    }

    private async Task WaitForMainAppAsync()
    {
        SetStep(WaitStep, "⏳ انتظار إغلاق البرنامج", _activeBrush);
        StepText.Text = "جاري انتظار إغلاق البرنامج...";
        SetProgress(8);

        // A ProcessId of zero, which Parse gives for a missing or non-numeric --pid, skips the
        // wait. GetProcessById throws when no process has that id, and the empty catch treats that
        // as already exited. The loop polls every 500 ms with no time limit.
        if (_options.ProcessId > 0)
        {
            try
            {
                var process = Process.GetProcessById(_options.ProcessId);

                while (!process.HasExited)
                {
                    await Task.Delay(500);
                    process.Refresh();
                }
            }
            catch
            {
                // البرنامج غالباً أغلق بالفعل.
            }
        }

        SetStep(WaitStep, "✓ تم إغلاق البرنامج", _doneBrush);
        SetProgress(15);
    }

    private async Task<string> CreateBackupAsync()
    {
        SetStep(BackupStep, "⏳ إنشاء نسخة احتياطية إجبارية", _activeBrush);
        StepText.Text = "جاري إنشاء نسخة احتياطية إجبارية قبل التحديث...";

        // Joins the version, or a timestamp when none is given, with a timestamp. For example,
        // version 2.1.0 gives Backups\2.1.0_yyyyMMdd_HHmmss, so repeated runs get separate folders
        // unless they start in the same second.
        var versionFolder = string.IsNullOrWhiteSpace(_options.Version)
            ? DateTime.Now.ToString("yyyyMMdd_HHmmss")
            : _options.Version;

        // The backup sits inside the app folder itself. CopyDirectory drops files under backupPath
        // and under Backups, so the copy never includes itself or earlier backups.
        var backupRoot = Path.Combine(_options.AppDirectory, "Backups");
        var backupPath = Path.Combine(backupRoot, $"{versionFolder}_{DateTime.Now:yyyyMMdd_HHmmss}");
        Directory.CreateDirectory(backupPath);

            await Task.Run(() =>
            {
                // نسخة احتياطية إجبارية من البرنامج قبل أي تعديل.
                var appBackupPath = Path.Combine(backupPath, "Application");
                CopyDirectory(_options.AppDirectory, appBackupPath, backupPath, 15, 25);

                // نسخة احتياطية إجبارية من مسار بيانات العميل إذا كان مختلفا.
                // المحدث لا يحذف مجلد Data، ولكن يعمل نسخة كأمان إضافي قبل التثبيت.
                var dataRoots = GetConfiguredDataRoots(_options.AppDirectory).ToList();
                if (dataRoots.Count > 0)
                {
                    var dataBackupRoot = Path.Combine(backupPath, "DataRoots");
                    Directory.CreateDirectory(dataBackupRoot);

                    for (var index = 0; index < dataRoots.Count; index++)
                    {
                        var dataRoot = dataRoots[index];
                        if (!Directory.Exists(dataRoot))
                            continue;

                        // Each root gets its own folder named after its full path, for example
                        // C:\Shop\Data becomes C__Shop_Data.
                        var target = Path.Combine(dataBackupRoot, ToSafeFolderName(dataRoot));
                        // Passing target as backupPath keeps the copy from picking up its own
                        // output if that folder lies under the root. Progress with two roots: root
                        // 0 runs from 25 to 40 and root 1 from 30 to 45.
                        CopyDirectory(
                            sourceDir: dataRoot,
                            destinationDir: target,
                            backupPath: target,
                            startProgress: 25 + (index * 10 / Math.Max(dataRoots.Count, 1)),
                            endProgress: 35 + ((index + 1) * 10 / Math.Max(dataRoots.Count, 1)),
                            excludedFolders: new[]
                            {
                                Path.Combine(dataRoot, "Backup"),
                                Path.Combine(dataRoot, "Backups"),
                                // The live database files that SQL Server keeps open after a restore.
                                Path.Combine(dataRoot, "SqlServerData")
                            });
                    }
                }

                File.WriteAllText(
                    Path.Combine(backupPath, "UPDATE_SAFETY_README.txt"),
                    "هذه نسخة احتياطية إجبارية أنشأها المحدث قبل تثبيت التحديث." + Environment.NewLine +
                    "يتم حفظ نسخة من ملفات البرنامج داخل Application ونسخة من مسار بيانات العميل داخل DataRoots عند العثور عليه." + Environment.NewLine +
                    "المحدث لا يستبدل مجلدات Data أو Images أو Backup ولا يكتب فوق data-root.txt أو peltalix_config.json." + Environment.NewLine);
            });

        SetStep(BackupStep, "✓ تم إنشاء النسخة الاحتياطية الإجبارية", _doneBrush);
        SetProgress(38);
        return backupPath;
    }

    private async Task<string> ExtractUpdateAsync()
    {
        SetStep(ExtractStep, "⏳ فك ضغط التحديث", _activeBrush);
        StepText.Text = "جاري فك ضغط التحديث...";

        var extractPath = Path.Combine(
            Path.GetTempPath(),
            "PeltalixExtract_" + Guid.NewGuid().ToString("N"));

        Directory.CreateDirectory(extractPath);

        await Task.Run(() =>
        {
            ZipFile.ExtractToDirectory(_options.ZipPath, extractPath, true);
        });

        SetStep(ExtractStep, "✓ تم فك ضغط التحديث", _doneBrush);
        SetProgress(55);

        // بعض ملفات الـ ZIP تحتوي مجلد واحد بداخلها.
        return NormalizeExtractPath(extractPath);
    }

    private async Task InstallFilesAsync(string extractPath, string backupPath)
    {
        SetStep(InstallStep, "⏳ تثبيت الملفات الجديدة", _activeBrush);
        StepText.Text = "جاري تثبيت الملفات الجديدة...";

        // Runs off the UI thread. CopyUpdateFiles moves the bar from 58 to 86 (58 + (i+1)*28/n, so
        // the last file gives 86), and the bar then jumps to 88.
        await Task.Run(() =>
        {
            CopyUpdateFiles(extractPath, _options.AppDirectory, backupPath);
        });

        SetStep(InstallStep, "✓ تم تثبيت الملفات الجديدة", _doneBrush);
        SetProgress(88);
    }

    private async Task RestartAppAsync()
    {
        SetStep(RestartStep, "⏳ فتح البرنامج مرة أخرى", _activeBrush);
        StepText.Text = "جاري فتح البرنامج...";

        // The short pauses before launch and before closing let each label be seen. The exe is
        // started through the shell, with the app folder as its working directory.
        await Task.Delay(700);

        Process.Start(new ProcessStartInfo
        {
            FileName = _options.ExePath,
            WorkingDirectory = _options.AppDirectory,
            UseShellExecute = true
        });

        SetStep(RestartStep, "✓ تم فتح البرنامج", _doneBrush);
        SetProgress(100);

        await Task.Delay(500);
        Close();
    }

    /// <summary>
    /// Copies every file under sourceDir to the same relative path under destinationDir,
    /// overwriting existing files, and maps the file index onto the range from startProgress to
    /// endProgress. Files under backupPath, under sourceDir's Backups or Backup folders, or under
    /// any excludedFolders entry are left out. Exclusions are turned into full paths first, so
    /// IsInside compares like with like.
    /// </summary>
    private void CopyDirectory(
        string sourceDir,
        string destinationDir,
        string backupPath,
        int startProgress,
        int endProgress,
        IEnumerable<string>? excludedFolders = null)
    {
        var excluded = (excludedFolders ?? Array.Empty<string>())
            .Where(folder => !string.IsNullOrWhiteSpace(folder))
            .Select(folder => Path.GetFullPath(folder))
            .ToList();

        var files = Directory
            .GetFiles(sourceDir, "*", SearchOption.AllDirectories)
            .Where(file => !IsInside(file, backupPath))
            .Where(file => !IsInside(file, Path.Combine(sourceDir, "Backups")))
            .Where(file => !IsInside(file, Path.Combine(sourceDir, "Backup")))
            .Where(file => excluded.All(folder => !IsInside(file, folder)))
            .ToList();

        for (var index = 0; index < files.Count; index++)
        {
            var file = files[index];
            var relativePath = Path.GetRelativePath(sourceDir, file);
            var targetPath = Path.Combine(destinationDir, relativePath);

            var targetFolder = Path.GetDirectoryName(targetPath);
            if (!string.IsNullOrEmpty(targetFolder))
                Directory.CreateDirectory(targetFolder);

            File.Copy(file, targetPath, true);

            // Uses integer math: going from 15 to 25 over 4 files gives 17, 20, 22, 25, so the
            // last file always lands exactly on endProgress.
            var progress = startProgress + ((index + 1) * (endProgress - startProgress) / Math.Max(files.Count, 1));
            // This runs on a pool thread, so the bar is updated through the dispatcher, and Invoke
            // waits for the UI thread after every file.
            Dispatcher.Invoke(() => SetProgress(progress));
        }
    }

    /// <summary>
    /// Copies the extracted update over the app folder by relative path. Anything
    /// IsProtectedUpdatePayload flags is skipped, so customer data, config and database files
    /// already in the app folder stay as they are.
    /// </summary>
    private void CopyUpdateFiles(
        string extractPath,
        string appDirectory,
        string backupPath)
    {
        var files = Directory.GetFiles(extractPath, "*", SearchOption.AllDirectories).ToList();

        for (var index = 0; index < files.Count; index++)
        {
            var file = files[index];
            var relativePath = Path.GetRelativePath(extractPath, file);

            if (IsProtectedUpdatePayload(relativePath))
                continue;

            var targetPath = Path.Combine(appDirectory, relativePath);

            var targetFolder = Path.GetDirectoryName(targetPath);
            if (!string.IsNullOrEmpty(targetFolder))
                Directory.CreateDirectory(targetFolder);

            // A failed copy, for example on a file that is still locked, is retried before the
            // whole install fails.
            TryCopyWithRetry(file, targetPath);

            var progress = 58 + ((index + 1) * 28 / Math.Max(files.Count, 1));
            Dispatcher.Invoke(() => SetProgress(progress));
        }
    }

    /// <summary>
    /// Decides by the path relative to the extraction root, ignoring case. For example,
    /// Data/shop.db normalizes to Data\shop.db with top folder Data and is skipped.
    /// bin\settings.json is skipped by name, App\main.mdf by extension, and
    /// App\Peltalix.Desktop.exe is copied.
    /// </summary>
    private static bool IsProtectedUpdatePayload(string relativePath)
    {
        var normalized = relativePath.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar)
            .TrimStart(Path.DirectorySeparatorChar);

        var topFolder = normalized.Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries)
            .FirstOrDefault() ?? string.Empty;

        var fileName = Path.GetFileName(normalized);
        var extension = Path.GetExtension(normalized);

        if (topFolder.Equals("Data", StringComparison.OrdinalIgnoreCase)
            || topFolder.Equals("Images", StringComparison.OrdinalIgnoreCase)
            || topFolder.Equals("Backup", StringComparison.OrdinalIgnoreCase)
            || topFolder.Equals("Backups", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (fileName.Equals("data-root.txt", StringComparison.OrdinalIgnoreCase)
            || fileName.Equals("peltalix_config.json", StringComparison.OrdinalIgnoreCase)
            || fileName.Equals("settings.json", StringComparison.OrdinalIgnoreCase)
            || fileName.Equals("CURRENT_DATABASE_PATH.txt", StringComparison.OrdinalIgnoreCase)
            || fileName.Equals("CURRENT_DATA_PATH.txt", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return extension.Equals(".db", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".mdf", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".ldf", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".bak", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Collects customer data folders in first-seen order, dropping case-insensitive duplicates
    /// after turning each into a full path. It reads data-root.txt first, then peltalix_config.json
    /// (each from the shared program-data folder before the app folder), then two fixed drive
    /// paths. A file that can't be read or parsed is skipped rather than failing the update.
    /// </summary>
    private static IEnumerable<string> GetConfiguredDataRoots(string appDirectory)
    {
        var roots = new List<string>();

        void Add(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return;

            // Whitespace and surrounding quotes are stripped, so a quoted path is accepted. A
            // value that GetFullPath rejects is dropped.
            var root = value.Trim().Trim('"');
            if (string.IsNullOrWhiteSpace(root))
                return;

            try
            {
                root = Path.GetFullPath(root);
            }
            catch
            {
                return;
            }

            if (!roots.Any(existing => string.Equals(existing, root, StringComparison.OrdinalIgnoreCase)))
                roots.Add(root);
        }

        foreach (var rootConfigPath in GetRootConfigCandidates(appDirectory, "data-root.txt"))
        {
            try
            {
                if (File.Exists(rootConfigPath))
                    Add(File.ReadAllText(rootConfigPath));
            }
            catch
            {
                // لا نوقف التحديث بسبب ملف الربط.
            }
        }

        foreach (var configPath in GetRootConfigCandidates(appDirectory, "peltalix_config.json"))
        {
            try
            {
                if (!File.Exists(configPath))
                    continue;

                using var document = JsonDocument.Parse(File.ReadAllText(configPath));
                var root = document.RootElement;

                if (root.TryGetProperty("DataPath", out var dataPathProperty))
                    Add(dataPathProperty.GetString());

                // A database file inside a folder named Data makes that folder's parent the root:
                // E:\Shop\Data\main.db adds E:\Shop, while E:\Shop\db\main.db adds E:\Shop\db. A
                // non-string value makes GetString throw, which ends reading this file through the
                // catch.
                if (root.TryGetProperty("DatabasePath", out var databasePathProperty))
                {
                    var dbPath = databasePathProperty.GetString();
                    if (!string.IsNullOrWhiteSpace(dbPath))
                    {
                        var dbDirectory = Path.GetDirectoryName(dbPath);
                        if (!string.IsNullOrWhiteSpace(dbDirectory)
                            && Path.GetFileName(dbDirectory).Equals("Data", StringComparison.OrdinalIgnoreCase))
                        {
                            Add(Path.GetDirectoryName(dbDirectory));
                        }
                        else
                        {
                            Add(dbDirectory);
                        }
                    }
                }
            }
            catch
            {
                // لا نوقف التحديث بسبب قراءة الإعداد.
            }
        }

        Add(@"D:\PeltalixData");
        Add(@"C:\PeltalixData");

        // Existence is filtered lazily, when the caller enumerates the result, which
        // CreateBackupAsync does at once with ToList.
        return roots.Where(Directory.Exists);
    }

    private static IEnumerable<string> GetRootConfigCandidates(string appDirectory, string fileName)
    {
        yield return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Peltalix",
            fileName);

        yield return Path.Combine(appDirectory, fileName);
    }

    /// <summary>
    /// Flattens a path into one folder name. Separators, colons and invalid file-name characters
    /// become underscores, then edge underscores are trimmed, so D:\PeltalixData gives
    /// D__PeltalixData.
    /// </summary>
    private static string ToSafeFolderName(string path)
    {
        var value = path.Replace(Path.DirectorySeparatorChar, '_')
            .Replace(Path.AltDirectorySeparatorChar, '_')
            .Replace(':', '_');

        foreach (var invalid in Path.GetInvalidFileNameChars())
            value = value.Replace(invalid, '_');

        return value.Trim('_');
    }

    /// <summary>
    /// Tries the copy up to 8 times with overwrite, sleeping 350 ms after each failure. A file that
    /// stays locked fails after about 2.8 seconds with an IOException that names the file and wraps
    /// the last error. This blocks its thread, and here it is called only from inside Task.Run.
    /// </summary>
    private static void TryCopyWithRetry(string sourceFile, string destFile)
    {
        Exception? lastException = null;

        for (var i = 0; i < 8; i++)
        {
            try
            {
                File.Copy(sourceFile, destFile, true);
                return;
            }
            catch (Exception ex)
            {
                lastException = ex;
                Thread.Sleep(350);
            }
        }

        throw new IOException(
            $"تعذر نسخ الملف: {Path.GetFileName(destFile)}",
            lastException);
    }

    /// <summary>
    /// Handles a zip whose content sits in one top folder. If the extraction root holds no files
    /// and exactly one folder, and that folder contains Peltalix.Desktop.exe, that folder becomes
    /// the source; otherwise the root is used.
    /// </summary>
    private static string NormalizeExtractPath(string extractPath)
    {
        var files = Directory.GetFiles(extractPath);
        var folders = Directory.GetDirectories(extractPath);

        if (files.Length == 0 && folders.Length == 1)
            if (File.Exists(Path.Combine(folders[0], "Peltalix.Desktop.exe")))
                return folders[0];

        return extractPath;
    }

    /// <summary>
    /// Adding a separator to both sides stops prefix matches on sibling names:
    /// C:\App\Backups2\x.txt is not inside C:\App\Backups. The comparison ignores case, and a path
    /// equal to the folder counts as inside.
    /// </summary>
    private static bool IsInside(string path, string folder)
    {
        var fullPath = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var fullFolder = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;

        return fullPath.StartsWith(fullFolder, StringComparison.OrdinalIgnoreCase);
    }

    private void SetStep(System.Windows.Controls.TextBlock block, string text, System.Windows.Media.Brush brush)
    {
        block.Text = text;
        block.Foreground = brush;
    }

    private void SetProgress(int value)
    {
        Progress.Value = Math.Clamp(value, 0, 100);
        PercentText.Text = $"{Math.Clamp(value, 0, 100)}%";
    }

    private readonly System.Windows.Media.Brush _doneBrush =
        new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(33, 117, 68));

    private readonly System.Windows.Media.Brush _activeBrush =
        new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(31, 77, 134));

    private readonly System.Windows.Media.Brush _normalBrush =
        new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(89, 106, 128));
    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}

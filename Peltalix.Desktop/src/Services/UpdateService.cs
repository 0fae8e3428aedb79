using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using Peltalix.Desktop.Models;

namespace Peltalix.Desktop.Services;

/// <summary>
/// Checks the update server for a newer version, downloads its zip and hands it to the updater
/// program (Peltalix.Updater.exe, published beside the program's exe), which installs it after
/// this program has closed.
/// </summary>
public sealed class UpdateService
{
    private const string Endpoint = "https://updates.example/api/latest_version.php";
    private const string UpdaterFileName = "Peltalix.Updater.exe";
    private const string ProgramExeFileName = "Peltalix.Desktop.exe";

    /// <summary>
    /// The running program's version as "major.minor.build", with the revision added only when it
    /// is not zero.
    /// </summary>
    public string CurrentVersion { get; } = FormatVersion(typeof(UpdateService).Assembly.GetName().Version);

    /// <summary>
    /// Asks the update server for the latest version. Returns null when the server offers no
    /// version or download address, or when its version is not newer than the running one.
    /// Network failures and error replies are passed to the caller.
    /// </summary>
    public async Task<AppUpdateInfo?> CheckForUpdateAsync(CancellationToken cancellationToken = default)
    {
        using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        using var response = await client.GetAsync(Endpoint, cancellationToken);
        response.EnsureSuccessStatusCode();

        var json = await response.Content.ReadAsStringAsync(cancellationToken);
        if (string.IsNullOrWhiteSpace(json))
            return null;

        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
            return null;

        var version = ReadString(root, "version") ?? ReadString(root, "latest_version");
        var downloadUrl = ReadString(root, "download_url") ?? ReadString(root, "url");
        if (string.IsNullOrWhiteSpace(version) || string.IsNullOrWhiteSpace(downloadUrl))
            return null;

        if (!IsNewerVersion(version, CurrentVersion))
            return null;

        return new AppUpdateInfo
        {
            Version = version.Trim(),
            DownloadUrl = downloadUrl.Trim(),
            Notes = ReadString(root, "notes") ?? ReadString(root, "changelog") ?? string.Empty,
            Required = ReadBool(root, "required") || ReadBool(root, "mandatory")
        };
    }

    /// <summary>
    /// True when <paramref name="candidateVersion"/> is a later version than
    /// <paramref name="currentVersion"/>. Parts are compared as numbers, missing parts count as
    /// zero ("2.1" equals "2.1.0.0", "1.10" is later than "1.9"), a leading "v" and any "-beta"
    /// or "+build" suffix are ignored. A candidate that is not a version is never newer.
    /// </summary>
    public static bool IsNewerVersion(string? candidateVersion, string? currentVersion)
    {
        if (!TryParseVersion(candidateVersion, out var candidate))
            return false;

        if (!TryParseVersion(currentVersion, out var current))
            return true;

        return candidate > current;
    }

    /// <summary>
    /// Downloads the update zip into the temp "PeltalixUpdate" folder, reporting 0-100 percent
    /// while it arrives (when the server gives the size) and 100 at the end, and returns the
    /// zip's path. The file is written under a ".part" name first and checked to be a readable
    /// zip, so a broken download never reaches the updater.
    /// </summary>
    public async Task<string> DownloadUpdateAsync(AppUpdateInfo info, IProgress<int>? progress = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(info);

        if (!Uri.TryCreate(info.DownloadUrl?.Trim(), UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
            throw new InvalidOperationException("رابط تحميل التحديث غير صالح.");

        var folder = Path.Combine(Path.GetTempPath(), "PeltalixUpdate");
        Directory.CreateDirectory(folder);
        var zipPath = Path.Combine(folder, $"Peltalix_{ToSafeFileName(info.Version)}.zip");
        var partPath = zipPath + ".part";

        try
        {
            using (var client = new HttpClient { Timeout = TimeSpan.FromMinutes(30) })
            using (var response = await client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
            {
                response.EnsureSuccessStatusCode();
                var totalBytes = response.Content.Headers.ContentLength;

                await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
                await using var target = new FileStream(partPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true);

                var buffer = new byte[81920];
                long receivedBytes = 0;
                var lastPercent = -1;
                progress?.Report(0);

                int read;
                while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    receivedBytes += read;

                    if (totalBytes is > 0)
                    {
                        var percent = (int)Math.Min(99, receivedBytes * 100 / totalBytes.Value);
                        if (percent != lastPercent)
                        {
                            lastPercent = percent;
                            progress?.Report(percent);
                        }
                    }
                }
            }

            File.Move(partPath, zipPath, overwrite: true);
            EnsureReadableZip(zipPath);
            progress?.Report(100);
            return zipPath;
        }
        catch
        {
            TryDelete(partPath);
            throw;
        }
    }

    /// <summary>
    /// Copies the updater's files from beside the program's exe into the zip's temporary folder and
    /// starts that copy with the zip, install folder, exe, version and this process id, then shuts
    /// the program down so the updater can replace its files, its own included.
    /// </summary>
    public void StartInstallerAndExit(string zipPath, string version)
    {
        if (string.IsNullOrWhiteSpace(zipPath) || !File.Exists(zipPath))
            throw new FileNotFoundException("ملف التحديث غير موجود.", zipPath);

        var appDirectory = Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);
        var updaterPath = Path.Combine(appDirectory, UpdaterFileName);
        if (!File.Exists(updaterPath))
            throw new FileNotFoundException("برنامج تثبيت التحديث غير موجود بجانب البرنامج.", updaterPath);

        var exePath = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(exePath) ||
            !string.Equals(Path.GetDirectoryName(exePath), appDirectory, StringComparison.OrdinalIgnoreCase))
        {
            exePath = Path.Combine(appDirectory, ProgramExeFileName);
        }

        var updaterDirectory = Path.GetDirectoryName(Path.GetFullPath(zipPath))!;
        foreach (var file in Directory.GetFiles(appDirectory, Path.GetFileNameWithoutExtension(UpdaterFileName) + ".*"))
        {
            File.Copy(file, Path.Combine(updaterDirectory, Path.GetFileName(file)), overwrite: true);
        }

        var startInfo = new ProcessStartInfo(Path.Combine(updaterDirectory, UpdaterFileName))
        {
            UseShellExecute = false,
            WorkingDirectory = updaterDirectory
        };
        foreach (var argument in BuildUpdaterArguments(zipPath, appDirectory, exePath, version, Environment.ProcessId))
        {
            startInfo.ArgumentList.Add(argument);
        }

        using (Process.Start(startInfo) ?? throw new InvalidOperationException("تعذر تشغيل برنامج تثبيت التحديث."))
        {
        }

        var application = Application.Current;
        if (application is null)
        {
            Environment.Exit(0);
            return;
        }

        if (application.Dispatcher.CheckAccess())
            application.Shutdown();
        else
            application.Dispatcher.Invoke(application.Shutdown);
    }

    /// <summary>
    /// The updater's command line as separate arguments, in the form UpdaterOptions.Parse reads:
    /// "--zip", "--app", "--exe", "--version" and "--pid", each followed by its value. Null values
    /// become empty strings.
    /// </summary>
    public static IReadOnlyList<string> BuildUpdaterArguments(string zipPath, string appDirectory, string exePath, string version, int processId) =>
    [
        "--zip", zipPath ?? string.Empty,
        "--app", appDirectory ?? string.Empty,
        "--exe", exePath ?? string.Empty,
        "--version", version ?? string.Empty,
        "--pid", processId.ToString(CultureInfo.InvariantCulture)
    ];

    private static string FormatVersion(Version? version)
    {
        if (version is null)
            return "1.0.0";

        var build = Math.Max(version.Build, 0);
        return version.Revision > 0
            ? $"{version.Major}.{version.Minor}.{build}.{version.Revision}"
            : $"{version.Major}.{version.Minor}.{build}";
    }

    private static bool TryParseVersion(string? text, out Version version)
    {
        version = new Version(0, 0, 0, 0);
        var value = text?.Trim() ?? string.Empty;
        if (value.StartsWith('v') || value.StartsWith('V'))
            value = value[1..];

        var suffixIndex = value.IndexOfAny(['-', '+', ' ']);
        if (suffixIndex >= 0)
            value = value[..suffixIndex];

        var parts = value.Split('.');
        if (parts.Length is < 1 or > 4)
            return false;

        var numbers = new int[4];
        for (var i = 0; i < parts.Length; i++)
        {
            if (!int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out numbers[i]))
                return false;
        }

        // Every part is filled, so "2.1" and "2.1.0" compare equal; System.Version alone would
        // rank a missing part below zero.
        version = new Version(numbers[0], numbers[1], numbers[2], numbers[3]);
        return true;
    }

    private static void EnsureReadableZip(string zipPath)
    {
        try
        {
            using var archive = ZipFile.OpenRead(zipPath);
            if (archive.Entries.Count == 0)
                throw new InvalidDataException();
        }
        catch (InvalidDataException)
        {
            TryDelete(zipPath);
            throw new InvalidDataException("ملف التحديث الذي تم تحميله غير صالح.");
        }
    }

    private static string ToSafeFileName(string? version)
    {
        var value = string.IsNullOrWhiteSpace(version) ? "latest" : version.Trim();
        var invalid = Path.GetInvalidFileNameChars();
        return new string(value.Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray());
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch
        {
            // A leftover temp file is harmless; the next download overwrites it.
        }
    }

    private static string? ReadString(JsonElement root, string propertyName)
    {
        if (!root.TryGetProperty(propertyName, out var element))
            return null;

        return element.ValueKind switch
        {
            JsonValueKind.String => element.GetString(),
            JsonValueKind.Number => element.ToString(),
            JsonValueKind.Null or JsonValueKind.Undefined => null,
            _ => element.ToString()
        };
    }

    private static bool ReadBool(JsonElement root, string propertyName)
    {
        if (!root.TryGetProperty(propertyName, out var element))
            return false;

        return element.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.Number => element.TryGetInt32(out var number) && number != 0,
            JsonValueKind.String => bool.TryParse(element.GetString(), out var parsed) ? parsed : element.GetString()?.Trim() == "1",
            _ => false
        };
    }
}

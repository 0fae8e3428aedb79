/*
 * Persists the application's settings as indented JSON in settings.json under the data folder.
 * Load returns defaults, and writes them, when the file is missing, unreadable or deserializes to
 * null; otherwise it repairs the loaded object and writes it back. Every Save first runs
 * EnsureDerivedValues, which changes the passed object in place: it redirects the database path
 * toward the installer location, fills blank values, clamps the weight-barcode numbers and creates
 * the database directory. ReadWeightBarcode is a static parser that relies on those clamped
 * values.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Peltalix.Desktop.Models;

namespace Peltalix.Desktop.Services;

public sealed class AppSettingsService
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    /// <summary>
    /// Fixed at construction, so changes to AppPathsService.DataFolder afterwards are not seen by
    /// this instance.
    /// </summary>
    private readonly string _settingsFilePath;

    public AppSettingsService()
    {
        AppPathsService.EnsureRequiredFolders();
        _settingsFilePath = Path.Combine(   
            AppPathsService.DataFolder,
            "settings.json");
    }

    public AppSettings Load()
    {
        if (!File.Exists(_settingsFilePath))
        {
            var defaults = CreateDefaultSettings();
            Save(defaults);
            return defaults;
        }

        try
        {
            string json = File.ReadAllText(_settingsFilePath);

            AppSettings settings =
                JsonSerializer.Deserialize<AppSettings>(json, JsonOptions)
                ?? CreateDefaultSettings();

            EnsureDerivedValues(settings);
            // Writing back stores any values EnsureDerivedValues filled or replaced, so the file
            // always reflects the repaired settings.
            Save(settings);
            return settings;
        }
        catch
        {
            // Reached on any exception inside the try, including one from the Save call there; the
            // stored file is then overwritten with defaults.
            AppSettings settings = CreateDefaultSettings();
            Save(settings);
            return settings;
        }
    }

    public void Save(AppSettings settings)
    {
        EnsureDerivedValues(settings);

        string? directoryPath =
            Path.GetDirectoryName(_settingsFilePath);

        if (!string.IsNullOrWhiteSpace(directoryPath))
        {
            // Recreates the data folder if it was removed after the constructor ran.
            Directory.CreateDirectory(directoryPath);
        }

        string json = JsonSerializer.Serialize(settings, JsonOptions);
        File.WriteAllText(_settingsFilePath, json);
    }

    /// <summary>
    /// Reads a scanned scale label while UseWeightBarcodeInSales is on: the first
    /// WeightBarcodeLength characters are the item's barcode and the next WeightPortionLength
    /// digits its weight, divided by WeightDivisionFactor. With lengths 7 and 5 and factor 1000,
    /// "200001201250" is barcode "2000012", quantity 1.25. Any other code gives null.
    /// </summary>
    public static (string Barcode, decimal Quantity)? ReadWeightBarcode(AppSettings settings, string code)
    {
        // Only the weight portion is checked for ASCII digits; the barcode part may hold any
        // characters. Because Save clamps negative lengths to 0, a length of 0 disables parsing.
        if (!settings.UseWeightBarcodeInSales || settings.WeightBarcodeLength <= 0 || settings.WeightPortionLength <= 0
            || code.Length != settings.WeightBarcodeLength + settings.WeightPortionLength
            || !code[settings.WeightBarcodeLength..].All(char.IsAsciiDigit))
            return null;

        return (code[..settings.WeightBarcodeLength], decimal.Parse(code[settings.WeightBarcodeLength..]) / settings.WeightDivisionFactor);
    }

    private static void ForceInstallerDatabasePath(AppSettings settings)
    {
        string installerPath = AppPathsService.DatabasePath;

        if (string.IsNullOrWhiteSpace(installerPath))
            return;

        string savedPath = settings.DatabasePath ?? string.Empty;
        // UNC paths starting with two backslashes are left untouched, whatever folder they point
        // to.
        bool isRemote = savedPath.StartsWith(@"\\", StringComparison.OrdinalIgnoreCase);
        string savedDir = Path.GetDirectoryName(savedPath) ?? string.Empty;
        bool isInstallerDir = savedDir.StartsWith(AppPathsService.RootFolder, StringComparison.OrdinalIgnoreCase);

        // A local saved path outside RootFolder, for example "D:\old\shop.db", is replaced by the
        // installer path, and the name is recomputed from it. An empty saved path is replaced the
        // same way.
        if (!isRemote && (string.IsNullOrWhiteSpace(savedPath) || !isInstallerDir))
        {
            settings.DatabasePath = installerPath;
            settings.DatabaseName = Path.GetFileNameWithoutExtension(installerPath);
        }
    }

    private static AppSettings CreateDefaultSettings()
    {
        AppPathsService.EnsureRequiredFolders();
        string localDbPath = AppPathsService.DatabasePath;

        return new AppSettings
        {
            Language = "ar",
            ThemeName = "الأزرق الكلاسيكي",

            DatabasePath = localDbPath,
            DatabaseName = "peltalix",

            ActivationState = 0,
            IsActivated = false,
            FirstRunUtc = DateTime.UtcNow,

            ManualBackupFolder = AppPathsService.BackupFolder,
            AutomaticBackupFolder = AppPathsService.BackupFolder,
            RemoteBackupIntervalHours = 96 * 3,

            SqlServerConnectionString = string.Empty
        };
    }

    private static void EnsureDerivedValues(AppSettings settings)
    {
        // Runs first, so the blank-path fallback below only takes effect when the installer path
        // itself is blank.
        ForceInstallerDatabasePath(settings);
        if (string.IsNullOrWhiteSpace(settings.DatabasePath))
        {
            settings.DatabasePath = AppPathsService.DatabasePath;
        }

        if (string.IsNullOrWhiteSpace(settings.DatabaseName))
        {
            // Takes the file name without extension, so "C:\data\shop.db" gives "shop".
            settings.DatabaseName =
                Path.GetFileNameWithoutExtension(
                    settings.DatabasePath)!;
        }

        if (string.IsNullOrWhiteSpace(settings.ThemeName))
        {
            settings.ThemeName = "الأزرق الكلاسيكي";
        }

        if (settings.FirstRunUtc == default)
        {
            settings.FirstRunUtc = DateTime.UtcNow;
        }

        if (settings.WeightBarcodeLength < 0)
        {
            settings.WeightBarcodeLength = 0;
        }

        if (settings.WeightPortionLength < 0)
        {
            settings.WeightPortionLength = 0;
        }

        if (settings.WeightDivisionFactor <= 0)
        {
            // A factor of 1 leaves the weight digits unscaled and keeps ReadWeightBarcode from
            // dividing by zero or a negative value.
            settings.WeightDivisionFactor = 1m;
        }

        if (string.IsNullOrWhiteSpace(
            settings.ManualBackupFolder))
        {
            settings.ManualBackupFolder =
                AppPathsService.BackupFolder;
        }

        if (string.IsNullOrWhiteSpace(
            settings.AutomaticBackupFolder))
        {
            settings.AutomaticBackupFolder =
                AppPathsService.BackupFolder;
        }

        if (settings.AutomaticBackupMinutes <= 0)
        {
            settings.AutomaticBackupMinutes = 60;
        }

        if (settings.RemoteBackupIntervalHours <= 0)
        {
            settings.RemoteBackupIntervalHours = 96 * 3;
        }

        string? databaseDirectory =
            Path.GetDirectoryName(
                settings.DatabasePath);

        if (!string.IsNullOrWhiteSpace(
            databaseDirectory))
        {
            // Creates the folder that will hold the database file, so later database creation does
            // not fail on a missing directory.
            Directory.CreateDirectory(
                databaseDirectory);
        }
    }
}

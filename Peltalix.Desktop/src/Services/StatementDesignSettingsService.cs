/*
 * Stores one report's statement design settings as indented JSON in the application's root folder,
 * with one file per report key. Load reads that file back. If the file is missing, or reading or
 * parsing throws, Load writes and returns defaults built from the given columns with duplicates
 * removed. Save makes sure the column list is not null and creates the folder before writing.
 */
using System.IO;
using System.Text.Json;
using Peltalix.Desktop.Models;

namespace Peltalix.Desktop.Services;

public sealed class StatementDesignSettingsService
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    private readonly string _filePath;

    public StatementDesignSettingsService(string reportKey)
    {
        var folder = AppPathsService.RootFolder;
        // A report key of "sales" maps to "sales-design-settings.json".
        _filePath = Path.Combine(folder, $"{reportKey}-design-settings.json");
    }

    public StatementDesignSettings Load(List<string> defaultSelectedColumns)
    {
        try
        {
            if (!File.Exists(_filePath))
            {
                var defaults = new StatementDesignSettings
                {
                    SelectedColumns = defaultSelectedColumns.Distinct().ToList()
                };

                Save(defaults);
                return defaults;
            }

            var json = File.ReadAllText(_filePath);
            // A JSON "null" deserializes to null, so it falls back to fresh settings.
            var loaded = JsonSerializer.Deserialize<StatementDesignSettings>(json, JsonOptions) ?? new StatementDesignSettings();
            // A file without the list still yields an empty, non-null list.
            loaded.SelectedColumns ??= [];

            return loaded;
        }
        catch
        {
            // Malformed or unreadable content is overwritten with defaults, so later loads read
            // the repaired file.
            var defaults = new StatementDesignSettings
            {
                SelectedColumns = defaultSelectedColumns.Distinct().ToList()
            };

            Save(defaults);
            return defaults;
        }
    }

    public void Save(StatementDesignSettings settings)
    {
        settings.SelectedColumns ??= [];

        var folder = Path.GetDirectoryName(_filePath);
        if (!string.IsNullOrWhiteSpace(folder))
        {
            Directory.CreateDirectory(folder);
        }

        var json = JsonSerializer.Serialize(settings, JsonOptions);
        File.WriteAllText(_filePath, json);
    }
}

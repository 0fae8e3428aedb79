using System.IO;
using System.Text.Json;
using Peltalix.Desktop.Models;

namespace Peltalix.Desktop.Services;

/// <summary>
/// Keeps the show/hide choices of the screens' fields in one JSON file in the application root
/// folder. Values are the display strings "إظهار" and "إخفاء".
/// </summary>
public sealed class FieldVisibilitySettingsService
{
    private const string HiddenValue = "إخفاء";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    private readonly string _filePath;

    public FieldVisibilitySettingsService()
    {
        _filePath = Path.Combine(AppPathsService.RootFolder, "field-visibility-settings.json");
    }

    /// <summary>
    /// Only the exact hidden label hides a field; a blank or unknown value shows it, the same
    /// fallback the settings window uses for a missing choice.
    /// </summary>
    public static bool IsVisible(string? value) =>
        !string.Equals(value?.Trim(), HiddenValue, StringComparison.Ordinal);

    /// <summary>
    /// A missing or unreadable file is replaced on disk by the defaults.
    /// </summary>
    public FieldVisibilitySettings Load()
    {
        if (!File.Exists(_filePath))
        {
            var defaults = new FieldVisibilitySettings();
            Save(defaults);
            return defaults;
        }

        try
        {
            var json = File.ReadAllText(_filePath);
            var settings = JsonSerializer.Deserialize<FieldVisibilitySettings>(json, JsonOptions) ?? new FieldVisibilitySettings();
            EnsureSections(settings);
            return settings;
        }
        catch
        {
            var defaults = new FieldVisibilitySettings();
            Save(defaults);
            return defaults;
        }
    }

    public void Save(FieldVisibilitySettings settings)
    {
        EnsureSections(settings);

        var folder = Path.GetDirectoryName(_filePath);
        if (!string.IsNullOrWhiteSpace(folder))
        {
            Directory.CreateDirectory(folder);
        }

        File.WriteAllText(_filePath, JsonSerializer.Serialize(settings, JsonOptions));
    }

    /// <summary>
    /// A section stored as an explicit null comes back with its defaults, so callers never meet a
    /// null section.
    /// </summary>
    private static void EnsureSections(FieldVisibilitySettings settings)
    {
        settings.Items ??= new ItemFieldsVisibilitySettings();
        settings.Purchases ??= new PurchaseFieldsVisibilitySettings();
        settings.GoodsReceipt ??= new PurchaseFieldsVisibilitySettings();
        settings.Sales ??= new SalesFieldsVisibilitySettings();
        settings.GoodsIssue ??= new SalesFieldsVisibilitySettings();
        settings.SalesQuote ??= new SalesFieldsVisibilitySettings();
        settings.Pos ??= new PosFieldsVisibilitySettings();
        settings.Restaurant ??= new RestaurantFieldsVisibilitySettings();
        settings.WarehouseTransfers ??= new WarehouseTransferFieldsVisibilitySettings();
        settings.BeginningInventory ??= new BeginningInventoryFieldsVisibilitySettings();
        settings.DamagedItems ??= new DamagedItemsFieldsVisibilitySettings();
    }
}

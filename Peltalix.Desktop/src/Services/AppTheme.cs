namespace Peltalix.Desktop.Services;

/// <summary>
/// A colour design of the program. Colours are "#RRGGBB" strings; Name is what AppSettings.ThemeName
/// keeps.
/// </summary>
public sealed class AppTheme
{
    public string Name { get; init; } = string.Empty;
    public string Category { get; init; } = string.Empty;
    public string Primary { get; init; } = string.Empty;
    /// <summary>
    /// A deeper shade of the primary colour.
    /// </summary>
    public string Secondary { get; init; } = string.Empty;
    public string Accent { get; init; } = string.Empty;
    public string Background { get; init; } = string.Empty;
}

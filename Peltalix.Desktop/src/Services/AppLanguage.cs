namespace Peltalix.Desktop.Services;

/// <summary>
/// A language the program offers: its code as saved in AppSettings.Language, its name in Arabic and
/// in itself, and its writing direction.
/// </summary>
public sealed class AppLanguage
{
    public string Code { get; init; } = string.Empty;
    public string ArabicName { get; init; } = string.Empty;
    public string NativeName { get; init; } = string.Empty;
    public FlowDirection Direction { get; init; } = FlowDirection.RightToLeft;
}

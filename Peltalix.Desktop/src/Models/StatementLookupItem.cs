namespace Peltalix.Desktop.Models;

/// <summary>
/// A simple id/code/name choice for the statement filters (cost centers and the like). The "الكل"
/// entry carries an empty Id.
/// </summary>
public sealed class StatementLookupItem
{
    public string Id { get; set; } = string.Empty;
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
}

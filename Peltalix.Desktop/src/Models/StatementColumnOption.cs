namespace Peltalix.Desktop.Models;

/// <summary>
/// One selectable grid column of a statement or report: the bound property name, its header and
/// whether it is shown.
/// </summary>
public sealed class StatementColumnOption
{
    public string Key { get; set; } = string.Empty;
    public string Header { get; set; } = string.Empty;
    public bool IsSelected { get; set; }
}

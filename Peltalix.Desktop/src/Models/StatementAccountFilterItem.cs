namespace Peltalix.Desktop.Models;

/// <summary>
/// One account choice in the statement and report filters. The "الكل" entry carries an empty
/// AccountId and no code, so its display name is the name alone.
/// </summary>
public sealed class StatementAccountFilterItem
{
    public string AccountId { get; set; } = string.Empty;
    public string AccountCode { get; set; } = string.Empty;
    public string AccountName { get; set; } = string.Empty;

    public string DisplayName => string.IsNullOrWhiteSpace(AccountCode)
        ? AccountName
        : $"{AccountCode} - {AccountName}";
}

/*
 * Flat, mutable account record that points to its parent through ParentId rather than holding its
 * children.
 */
namespace Peltalix.Desktop.Models;
public sealed class AccountingAccount
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string AccountCode { get; set; } = string.Empty;
    public string ArabicName { get; set; } = string.Empty;
    public string EnglishName { get; set; } = string.Empty;
    public string AccountType { get; set; } = "رئيسي";
    public string? ParentId { get; set; }
    public int DeleteState { get; set; }
    /// <summary>
    /// Falls back to ArabicName alone when AccountCode is null, empty or whitespace; a code "101"
    /// gives "101 - " followed by the Arabic name.
    /// </summary>
    public override string ToString() => string.IsNullOrWhiteSpace(AccountCode)
        ? ArabicName
        : $"{AccountCode} - {ArabicName}";
}

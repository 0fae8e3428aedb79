namespace Peltalix.Desktop.Models;

/// <summary>
/// One summary line of the income statement or the balance sheet. DetailKey names the detail list
/// the row's button opens; HasDetails is false for computed lines such as net profit.
/// </summary>
public sealed class FinancialStatementRow
{
    public string AccountName { get; set; } = string.Empty;
    public decimal Debit { get; set; }
    public decimal Credit { get; set; }
    public string DetailKey { get; set; } = string.Empty;
    public bool HasDetails { get; set; }
}

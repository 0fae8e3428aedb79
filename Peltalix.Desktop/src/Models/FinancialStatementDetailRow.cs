namespace Peltalix.Desktop.Models;

/// <summary>
/// One account inside a financial statement section. The details window generates its columns from
/// these properties, in this order.
/// </summary>
public sealed class FinancialStatementDetailRow
{
    public string AccountCode { get; set; } = string.Empty;
    public string AccountName { get; set; } = string.Empty;
    public decimal Debit { get; set; }
    public decimal Credit { get; set; }
}

using System;

namespace Peltalix.Desktop.Models;

/// <summary>
/// One account line of the trial balance and the account balances report: opening amounts before
/// the period, the period totals and the closing balance split by side.
/// </summary>
public sealed class TrialBalanceRow
{
    public DateTime MovementDate { get; set; }
    public string AccountCode { get; set; } = string.Empty;
    public string AccountName { get; set; } = string.Empty;
    public decimal PreviousDebit { get; set; }
    public decimal PreviousCredit { get; set; }
    public decimal TotalDebit { get; set; }
    public decimal TotalCredit { get; set; }
    public decimal BalanceDebit { get; set; }
    public decimal BalanceCredit { get; set; }
}

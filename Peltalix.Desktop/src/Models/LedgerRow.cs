using System;

namespace Peltalix.Desktop.Models;

/// <summary>
/// One grid and print row of the general ledger: a journal row with the running balance after it,
/// split into a debit side and a credit side.
/// </summary>
public sealed class LedgerRow
{
    public string DailyJournalId { get; set; } = string.Empty;
    public string AddedDate { get; set; } = string.Empty;
    public DateTime MovementDate { get; set; }
    public string AddedTime { get; set; } = string.Empty;
    public string EntryCode { get; set; } = string.Empty;
    public string VoucherCode { get; set; } = string.Empty;
    public string VoucherType { get; set; } = string.Empty;
    public string AddedBy { get; set; } = string.Empty;
    public decimal Debit { get; set; }
    public decimal Credit { get; set; }
    public decimal BalanceDebit { get; set; }
    public decimal BalanceCredit { get; set; }
    public string Statement { get; set; } = string.Empty;
}

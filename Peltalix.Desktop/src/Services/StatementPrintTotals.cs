/*
 * Carries eight string totals, each defaulting to empty: previous, period and balance values on
 * the debit and credit sides, plus period and account net values.
 */
namespace Peltalix.Desktop.Services;

public sealed class StatementPrintTotals
{
    public string PreviousDebit { get; set; } = string.Empty;
    public string PeriodDebit { get; set; } = string.Empty;
    public string BalanceDebit { get; set; } = string.Empty;
    public string PeriodNet { get; set; } = string.Empty;
    public string PreviousCredit { get; set; } = string.Empty;
    public string PeriodCredit { get; set; } = string.Empty;
    public string BalanceCredit { get; set; } = string.Empty;
    public string AccountNet { get; set; } = string.Empty;
}

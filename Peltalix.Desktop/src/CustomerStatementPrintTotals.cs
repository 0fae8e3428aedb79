/*
 * Holds eight text values for a customer statement's debit and credit totals: previous, period and
 * balance figures for each side, plus a period net and an account net.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace Peltalix.Desktop
{
    public sealed class CustomerStatementPrintTotals
    {
        /// <summary>
        /// Every property starts as an empty string, so a total that is never assigned reads as
        /// empty text rather than null.
        /// </summary>
        public string PreviousDebit { get; set; } = string.Empty;
        public string PeriodDebit { get; set; } = string.Empty;
        public string BalanceDebit { get; set; } = string.Empty;
        public string PeriodNet { get; set; } = string.Empty;
        public string PreviousCredit { get; set; } = string.Empty;
        public string PeriodCredit { get; set; } = string.Empty;
        public string BalanceCredit { get; set; } = string.Empty;
        public string AccountNet { get; set; } = string.Empty;
    }

}

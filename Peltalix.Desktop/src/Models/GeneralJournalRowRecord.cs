using System;

namespace Peltalix.Desktop.Models
{
    /// <summary>
    /// One posted journal line, linked to its entry header by DailyJournalId. Balances are summed
    /// as Debit minus Credit per AccountId.
    /// </summary>
    public sealed class GeneralJournalRowRecord : AuditedRecord
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string DailyJournalId { get; set; } = string.Empty;
        public string VoucherCode { get; set; } = string.Empty;
        public string EntryCode { get; set; } = string.Empty;
        public string VoucherType { get; set; } = string.Empty;
        public DateTime MovementDate { get; set; }
        public string AccountId { get; set; } = string.Empty;
        public string AccountCode { get; set; } = string.Empty;
        public string AccountName { get; set; } = string.Empty;
        public decimal Debit { get; set; }
        public decimal Credit { get; set; }
        public string Statement { get; set; } = string.Empty;
    }
}

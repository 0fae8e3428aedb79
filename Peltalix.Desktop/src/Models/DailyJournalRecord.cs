using System;
using System.Collections.Generic;

namespace Peltalix.Desktop.Models
{
    /// <summary>
    /// Header of one journal entry (daily journal, receipt/payment voucher or an entry posted by
    /// another screen). The lines are kept with the header; each line is also written as a
    /// GeneralJournalRowRecord carrying this Id in DailyJournalId.
    /// </summary>
    public sealed class DailyJournalRecord : AuditedRecord
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string VoucherCode { get; set; } = string.Empty;
        public string EntryCode { get; set; } = string.Empty;
        public string VoucherType { get; set; } = string.Empty;
        public DateTime EntryDate { get; set; }
        public DateTime MovementDate { get; set; }
        public string CostCenterId { get; set; } = string.Empty;
        public string CostCenterCode { get; set; } = string.Empty;
        public string CostCenterName { get; set; } = string.Empty;
        public string RepresentativeId { get; set; } = string.Empty;
        public string RepresentativeName { get; set; } = string.Empty;
        public string Notes { get; set; } = string.Empty;
        public string AttachmentPath { get; set; } = string.Empty;
        public decimal TotalDebit { get; set; }
        public decimal TotalCredit { get; set; }
        /// <summary>
        /// Stored as the saving screen computed it; it is not recalculated from the lines.
        /// </summary>
        public decimal Difference { get; set; }
        public List<DailyJournalLineRecord> Lines { get; set; } = new();
    }
}

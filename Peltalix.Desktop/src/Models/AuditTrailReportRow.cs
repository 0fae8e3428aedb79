/*
 * Holds one row of the audit trail report as display strings. Its fields parallel those of
 * AuditTrailRecord without the ids and snapshots, and the operation's date, time and user sit in
 * separate columns.
 */
namespace Peltalix.Desktop.Models
{
    /// <summary>
    /// Display row of the audit trail report; every value is already formatted text.
    /// </summary>
    public sealed class AuditTrailReportRow
    {
        public string OperationDate { get; set; } = string.Empty;
        public string OperationTime { get; set; } = string.Empty;
        public string UserName { get; set; } = string.Empty;
        public string OperationType { get; set; } = string.Empty;
        public string EntityType { get; set; } = string.Empty;
        public string VoucherCode { get; set; } = string.Empty;
        public string EntryCode { get; set; } = string.Empty;
        public string AccountName { get; set; } = string.Empty;
        /// <summary>
        /// A string here, unlike the decimal in AuditTrailRecord, so sorting or comparing this
        /// column works on text rather than on numeric value.
        /// </summary>
        public string TotalAmount { get; set; } = string.Empty;
        public string ReversalVoucherCode { get; set; } = string.Empty;
        public string ReversalEntryCode { get; set; } = string.Empty;
        public string Reason { get; set; } = string.Empty;
    }
}

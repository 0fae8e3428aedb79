using System;

namespace Peltalix.Desktop.Models
{
    /// <summary>
    /// One cancel or edit of an invoice as InvoiceAuditService logs it; AddedDate/AddedTime/AddedBy
    /// stamp when and by whom it was done.
    /// </summary>
    public sealed class AuditTrailRecord : AuditedRecord
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string OperationType { get; set; } = string.Empty;
        public string EntityType { get; set; } = string.Empty;
        public string EntityId { get; set; } = string.Empty;
        public string VoucherCode { get; set; } = string.Empty;
        public string EntryCode { get; set; } = string.Empty;
        public string AccountName { get; set; } = string.Empty;
        public decimal TotalAmount { get; set; }
        public string Reason { get; set; } = string.Empty;
        public string OldSnapshot { get; set; } = string.Empty;
        public string NewSnapshot { get; set; } = string.Empty;
        public string ReversalVoucherCode { get; set; } = string.Empty;
        public string ReversalEntryCode { get; set; } = string.Empty;
    }
}

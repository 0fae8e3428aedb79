using System;

namespace Peltalix.Desktop.Models
{
    /// <summary>
    /// An outgoing cheque ("شيك صادر"), incoming cheque ("شيك وارد") or trust receipt ("وصل أمانة").
    /// All three types share one file and are told apart by PaperType.
    /// </summary>
    public sealed class CommercialPaperRecord : AuditedRecord
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string PaperType { get; set; } = string.Empty;
        public string VoucherCode { get; set; } = string.Empty;
        public string EntryCode { get; set; } = string.Empty;
        public DateTime EntryDate { get; set; }
        public DateTime MovementDate { get; set; }
        /// <summary>
        /// From/To are filled for trust receipts; cheques use SignerName and BankBranch instead.
        /// </summary>
        public string FromName { get; set; } = string.Empty;
        public string ToName { get; set; } = string.Empty;
        public string AccountId { get; set; } = string.Empty;
        public string AccountCode { get; set; } = string.Empty;
        public string AccountName { get; set; } = string.Empty;
        public string CashAccountId { get; set; } = string.Empty;
        public string CashAccountCode { get; set; } = string.Empty;
        public string CashAccountName { get; set; } = string.Empty;
        public string ReferenceNumber { get; set; } = string.Empty;
        public DateTime DueDate { get; set; }
        public decimal Amount { get; set; }
        public string CostCenterId { get; set; } = string.Empty;
        public string CostCenterCode { get; set; } = string.Empty;
        public string CostCenterName { get; set; } = string.Empty;
        public string SignerName { get; set; } = string.Empty;
        public string BankBranch { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        public string CollectionAccountName { get; set; } = string.Empty;
        /// <summary>
        /// Null until the paper is collected or paid.
        /// </summary>
        public DateTime? CollectionDate { get; set; }
        public string RejectionReason { get; set; } = string.Empty;
        public string Notes { get; set; } = string.Empty;
        public string AttachmentPath { get; set; } = string.Empty;
    }
}

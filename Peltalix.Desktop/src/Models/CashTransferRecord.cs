/*
 * Holds one cash transfer voucher: its codes and two dates, the representative, the source and
 * destination cash/bank accounts, an optional cost center, the amount, an attachment path and
 * notes, with audit fields from AuditedRecord.
 */
using System;

namespace Peltalix.Desktop.Models
{
    /// <summary>
    /// A transfer of an amount from one cash/bank account to another.
    /// </summary>
    public sealed class CashTransferRecord : AuditedRecord
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string VoucherCode { get; set; } = string.Empty;
        public string EntryCode { get; set; } = string.Empty;
        /// <summary>
        /// Both dates are plain DateTime values that stay at DateTime.MinValue until assigned.
        /// </summary>
        public DateTime EntryDate { get; set; }
        public DateTime MovementDate { get; set; }
        public string RepresentativeId { get; set; } = string.Empty;
        public string RepresentativeName { get; set; } = string.Empty;
        /// <summary>
        /// Each account side is kept as id, code and name together; this class does nothing to keep
        /// the three in step.
        /// </summary>
        public string FromCashAccountId { get; set; } = string.Empty;
        public string FromCashAccountCode { get; set; } = string.Empty;
        public string FromCashAccountName { get; set; } = string.Empty;
        public string ToCashAccountId { get; set; } = string.Empty;
        public string ToCashAccountCode { get; set; } = string.Empty;
        public string ToCashAccountName { get; set; } = string.Empty;
        public string CostCenterId { get; set; } = string.Empty;
        public string CostCenterCode { get; set; } = string.Empty;
        public string CostCenterName { get; set; } = string.Empty;
        public decimal Amount { get; set; }
        public string AttachmentPath { get; set; } = string.Empty;
        public string Notes { get; set; } = string.Empty;
    }
}

/*
 * Holds a purchase invoice header and inherits its audit fields from AuditedRecord. The header
 * carries the supplier, the store, cash and cost-center accounts, payment details and its list of
 * lines. The totals and the paid and remaining amounts are plain settable values and are not
 * derived from Lines here. The edit and cancellation fields drive the derived flags and the status
 * text.
 */
using System;
using System.Collections.Generic;

namespace Peltalix.Desktop.Models
{
    public sealed class PurchaseInvoiceRecord : AuditedRecord
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string VoucherCode { get; set; } = string.Empty;
        public string EntryCode { get; set; } = string.Empty;
        public DateTime EntryDate { get; set; }
        public string Time { get; set; } = string.Empty;
        public string SupplierId { get; set; } = string.Empty;
        public string SupplierName { get; set; } = string.Empty;
        public string SupplierAccountCode { get; set; } = string.Empty;
        public string ReferenceNumber { get; set; } = string.Empty;
        public DateTime MovementDate { get; set; }
        public decimal SupplierBalance { get; set; }
        public DateTime? DueDate { get; set; }
        public string StoreAccountId { get; set; } = string.Empty;
        public string StoreAccountCode { get; set; } = string.Empty;
        public string StoreAccountName { get; set; } = string.Empty;
        public string CashAccountId { get; set; } = string.Empty;
        public string CashAccountCode { get; set; } = string.Empty;
        public string CashAccountName { get; set; } = string.Empty;
        public string CostCenterId { get; set; } = string.Empty;
        public string CostCenterCode { get; set; } = string.Empty;
        public string CostCenterName { get; set; } = string.Empty;
        public string Notes { get; set; } = string.Empty;
        /// <summary>
        /// The default payment status is the cash value.
        /// </summary>
        public string PaymentStatus { get; set; } = "كاش";
        public decimal InvoiceDiscount { get; set; }
        public decimal TotalCost { get; set; }
        public decimal TotalTax { get; set; }
        public decimal TotalWithholdingTax { get; set; }
        public decimal TotalDiscount { get; set; }
        public decimal NetInvoice { get; set; }
        public decimal PaidAmount { get; set; }
        public decimal RemainingAmount { get; set; }
        public List<PurchaseInvoiceLineRecord> Lines { get; set; } = new();
        public string OriginalInvoiceId { get; set; } = string.Empty;
        public string OriginalVoucherCode { get; set; } = string.Empty;
        /// <summary>
        /// True whenever OriginalInvoiceId holds non-whitespace text.
        /// </summary>
        public bool IsEditedVersion => !string.IsNullOrWhiteSpace(OriginalInvoiceId);
        public bool IsCancelled { get; set; }
        public string CancelledDate { get; set; } = string.Empty;
        public string CancelledTime { get; set; } = string.Empty;
        public string CancelledBy { get; set; } = string.Empty;
        public string CancellationReason { get; set; } = string.Empty;
        /// <summary>
        /// The invoice counts as superseded only if it is cancelled and its reason contains the
        /// Arabic word for edit. The null-conditional makes a null reason yield false rather than
        /// throw.
        /// </summary>
        public bool IsSupersededByEdit => IsCancelled
            && CancellationReason?.Contains("تعديل") == true;
        /// <summary>
        /// Checked in order: superseded first, then cancelled, then active. This way an invoice
        /// cancelled by an edit never shows the plain cancelled text.
        /// </summary>
        public string Status => IsSupersededByEdit
            ? "معدلة"
            : IsCancelled ? "ملغاة" : "نشطة";
    }
}

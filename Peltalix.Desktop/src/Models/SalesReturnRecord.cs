using System;
using System.Collections.Generic;

namespace Peltalix.Desktop.Models
{
    /// <summary>
    /// A sales return made against one saved sales invoice. The Original* fields copy the invoice
    /// header; the totals are worked out again by SalesReturnService when the return is saved.
    /// </summary>
    public sealed class SalesReturnRecord : AuditedRecord
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string VoucherCode { get; set; } = string.Empty;
        public string EntryCode { get; set; } = string.Empty;
        public DateTime EntryDate { get; set; }
        public DateTime MovementDate { get; set; }
        public string Time { get; set; } = string.Empty;
        public string OriginalInvoiceId { get; set; } = string.Empty;
        /// <summary>
        /// Blank invoice types are saved as the sales invoice label.
        /// </summary>
        public string OriginalInvoiceType { get; set; } = "فاتورة مبيعات";
        public string OriginalVoucherCode { get; set; } = string.Empty;
        public string OriginalEntryCode { get; set; } = string.Empty;
        public DateTime OriginalEntryDate { get; set; }
        public DateTime OriginalMovementDate { get; set; }
        public string OriginalPaymentStatus { get; set; } = string.Empty;
        public string CustomerId { get; set; } = string.Empty;
        public string CustomerName { get; set; } = string.Empty;
        public string CustomerAccountCode { get; set; } = string.Empty;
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
        /// "كاش" (refund paid now), "آجل جزئي" (part paid) or "آجل كلي" (all credited to the
        /// customer).
        /// </summary>
        public string ReturnPaymentStatus { get; set; } = "كاش";
        public decimal TotalDiscount { get; set; }
        public decimal TotalBeforeTax { get; set; }
        public decimal TotalTax { get; set; }
        public decimal TotalAfterTax { get; set; }
        public decimal TotalReturnAmount { get; set; }
        public decimal PaidAmount { get; set; }
        public decimal RemainingAmount { get; set; }
        public List<SalesReturnLineRecord> Lines { get; set; } = new();
    }
}

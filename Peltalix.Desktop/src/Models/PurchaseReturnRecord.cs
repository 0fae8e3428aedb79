/*
 * Header of one purchase return: its own voucher and entry codes, dates and time, a copy of the
 * original invoice's codes, dates and payment status, the supplier, store, cash account and cost
 * center each as id, code and name, the stored totals, and the returned lines.
 */
using System;
using System.Collections.Generic;

namespace Peltalix.Desktop.Models
{
    /// <summary>
    /// A purchase return against one saved purchase invoice, stored in purchase-returns.json.
    /// The totals are written by PurchaseReturnService.Save from the returned quantities.
    /// </summary>
    public sealed class PurchaseReturnRecord : AuditedRecord
    {
        /// <summary>
        /// Each new return gets a fresh 32-digit hex id.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string VoucherCode { get; set; } = string.Empty;
        public string EntryCode { get; set; } = string.Empty;
        public DateTime EntryDate { get; set; }
        public DateTime MovementDate { get; set; }
        public string Time { get; set; } = string.Empty;
        /// <summary>
        /// OriginalInvoiceId links to the source invoice; the other Original fields hold copies of
        /// its codes, dates and payment status.
        /// </summary>
        public string OriginalInvoiceId { get; set; } = string.Empty;
        public string OriginalVoucherCode { get; set; } = string.Empty;
        public string OriginalEntryCode { get; set; } = string.Empty;
        public DateTime OriginalEntryDate { get; set; }
        public DateTime OriginalMovementDate { get; set; }
        public string OriginalPaymentStatus { get; set; } = string.Empty;
        /// <summary>
        /// New returns default to cash, as the return screen and service do for a blank status.
        /// </summary>
        public string ReturnPaymentStatus { get; set; } = "كاش";
        public string SupplierId { get; set; } = string.Empty;
        public string SupplierName { get; set; } = string.Empty;
        public string SupplierAccountCode { get; set; } = string.Empty;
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
        /// Stored totals, not computed here; each line's own ReturnLineTotal is its BeforeTaxTotal
        /// plus its TaxAmount.
        /// </summary>
        public decimal TotalDiscount { get; set; }
        public decimal TotalBeforeTax { get; set; }
        public decimal TotalTax { get; set; }
        public decimal TotalAfterTax { get; set; }
        public decimal TotalReturnAmount { get; set; }
        public decimal PaidAmount { get; set; }
        /// <summary>
        /// Each line ties back to one invoice line through OriginalLineId.
        /// </summary>
        public List<PurchaseReturnLineRecord> Lines { get; set; } = new();
    }
}

using System;
using System.Collections.Generic;
using System.Linq;

namespace Peltalix.Desktop.Models
{
    /// <summary>
    /// A goods permit: "استلام" (goods received from a supplier) or "صرف" (goods issued to a
    /// customer). Receipts are kept in goods-receipts.json and issues in goods-issues.json; a
    /// permit can be turned once into a purchase or sales invoice.
    /// </summary>
    public sealed class ItemPermitRecord : AuditedRecord
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string PermitType { get; set; } = "استلام";
        public string VoucherCode { get; set; } = string.Empty;
        public DateTime MovementDate { get; set; } = DateTime.Today;
        public string Time { get; set; } = string.Empty;
        /// <summary>
        /// The supplier of a receipt permit or the customer of an issue permit.
        /// </summary>
        public string PartnerId { get; set; } = string.Empty;
        public string PartnerName { get; set; } = string.Empty;
        public string PartnerAccountCode { get; set; } = string.Empty;
        public string StoreAccountId { get; set; } = string.Empty;
        public string StoreAccountCode { get; set; } = string.Empty;
        public string StoreAccountName { get; set; } = string.Empty;
        public string CashAccountId { get; set; } = string.Empty;
        public string CashAccountCode { get; set; } = string.Empty;
        public string CashAccountName { get; set; } = string.Empty;
        public string PaymentStatus { get; set; } = "كاش";
        public decimal PaidAmount { get; set; }
        public string Notes { get; set; } = string.Empty;
        public bool ConvertedToInvoice { get; set; }
        public string ConvertedInvoiceId { get; set; } = string.Empty;
        public string ConvertedInvoiceVoucherCode { get; set; } = string.Empty;
        public List<ItemPermitLineRecord> Lines { get; set; } = new();
        public decimal Total => Lines.Sum(x => x.Total);
        /// <summary>
        /// Never negative, so an overpaid permit shows zero remaining.
        /// </summary>
        public decimal RemainingAmount => Math.Max(0m, Total - PaidAmount);
        public string Status => ConvertedToInvoice ? "محول لفاتورة" : "غير محول";
    }
}

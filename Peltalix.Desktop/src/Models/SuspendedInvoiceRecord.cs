using System;

namespace Peltalix.Desktop.Models
{
    /// <summary>
    /// A held invoice: a short summary for the list plus the whole invoice serialized in InvoiceJson.
    /// </summary>
    public sealed class SuspendedInvoiceRecord : AuditedRecord
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string SuspendedNumber { get; set; } = string.Empty;
        public string InvoiceType { get; set; } = string.Empty;
        public string CustomerName { get; set; } = string.Empty;
        public int ItemsCount { get; set; }
        public decimal TotalQuantity { get; set; }
        public decimal TotalAmount { get; set; }
        public string InvoiceJson { get; set; } = string.Empty;
    }
}

using System;

namespace Peltalix.Desktop.Models
{
    /// <summary>
    /// A tax. TaxType is "نسبة" (Rate is a percent) or "رقم ثابت" (Rate is a fixed amount).
    /// </summary>
    public sealed class TaxRecord : AuditedRecord
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string ArabicName { get; set; } = string.Empty;
        public string EnglishName { get; set; } = string.Empty;
        public string TaxType { get; set; } = "نسبة";
        public decimal Rate { get; set; }
        public string MainElectronicInvoiceCode { get; set; } = string.Empty;
        public string SubElectronicInvoiceCode { get; set; } = string.Empty;
        public string AccountCode { get; set; } = string.Empty;
    }
}

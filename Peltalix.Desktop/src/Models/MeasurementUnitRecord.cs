/*
 * A measurement unit with a code, Arabic and English names, an electronic invoice code and notes,
 * extending AuditedRecord and given a fresh hex id.
 */
using System;

namespace Peltalix.Desktop.Models
{
    public sealed class MeasurementUnitRecord : AuditedRecord
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Code { get; set; } = string.Empty;
        public string ArabicName { get; set; } = string.Empty;
        public string EnglishName { get; set; } = string.Empty;
        /// <summary>
        /// Unit code sent on electronic invoices, for example "EA".
        /// </summary>
        public string ElectronicInvoiceCode { get; set; } = string.Empty;
        public string Notes { get; set; } = string.Empty;
    }
}

/*
 * Holds a brand's code, its Arabic and English names, a sales visibility flag, a default printer
 * and notes, with the audit fields inherited from AuditedRecord.
 */
using System;

namespace Peltalix.Desktop.Models
{
    public sealed class BrandRecord : AuditedRecord
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Code { get; set; } = string.Empty;
        public string ArabicName { get; set; } = string.Empty;
        public string EnglishName { get; set; } = string.Empty;
        /// <summary>
        /// "نعم" or "لا".
        /// </summary>
        public string ShowInSales { get; set; } = "نعم";
        public string DefaultPrinter { get; set; } = string.Empty;
        public string Notes { get; set; } = string.Empty;
    }
}

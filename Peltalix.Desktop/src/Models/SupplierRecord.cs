/*
 * Holds one supplier's names, search code, contact and registration details and price level as
 * plain settable properties.
 */
using System;

namespace Peltalix.Desktop.Models
{
    /// <summary>
    /// A supplier, linked to a sub-account under the suppliers node by AccountCode.
    /// </summary>
    public sealed class SupplierRecord : AuditedRecord
    {
        /// <summary>
        /// Each new instance gets a fresh GUID formatted with "N", so 32 hex digits with no
        /// hyphens.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string ArabicName { get; set; } = string.Empty;
        public string EnglishName { get; set; } = string.Empty;
        public string SearchCode { get; set; } = string.Empty;
        /// <summary>
        /// New suppliers start with this fixed price-level text rather than an empty string.
        /// </summary>
        public string PriceLevel { get; set; } = "المستوى الأول";
        public string Phone { get; set; } = string.Empty;
        public string Address { get; set; } = string.Empty;
        public string CommercialRegister { get; set; } = string.Empty;
        public string TaxCard { get; set; } = string.Empty;
        public string AccountCode { get; set; } = string.Empty;
    }
}

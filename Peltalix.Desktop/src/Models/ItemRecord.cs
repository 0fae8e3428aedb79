using System;
using System.Collections.Generic;

namespace Peltalix.Desktop.Models
{
    /// <summary>
    /// An item card. ItemType also carries the tracking kind (serial, expiry, operation, one or two
    /// variants), and bundle items ("تجميعي") list their components. Units hold the conversion
    /// factors, barcodes, cost and prices per unit.
    /// </summary>
    public sealed class ItemRecord : AuditedRecord
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Code { get; set; } = string.Empty;
        public string ItemType { get; set; } = string.Empty;
        public string ArabicName { get; set; } = string.Empty;
        public string EnglishName { get; set; } = string.Empty;
        public string GroupId { get; set; } = string.Empty;
        public string GroupName { get; set; } = string.Empty;
        public string BrandId { get; set; } = string.Empty;
        public string BrandName { get; set; } = string.Empty;
        public string Variant1Id { get; set; } = string.Empty;
        public string Variant1Name { get; set; } = string.Empty;
        public string Variant2Id { get; set; } = string.Empty;
        public string Variant2Name { get; set; } = string.Empty;
        /// <summary>
        /// "نعم" or "لا".
        /// </summary>
        public string IsFavorite { get; set; } = "لا";
        /// <summary>
        /// Coding scheme for electronic invoices, such as "EGS" or "GS1", with GlobalCode its code.
        /// </summary>
        public string CodingType { get; set; } = string.Empty;
        public string GlobalCode { get; set; } = string.Empty;
        /// <summary>
        /// "نعم" or "لا".
        /// </summary>
        public string ShowInSales { get; set; } = "نعم";
        /// <summary>
        /// Cost of one base (smallest) unit; each unit's Cost is this times its Factor.
        /// </summary>
        public decimal BaseUnitCost { get; set; }
        /// <summary>
        /// Reorder limits in base units.
        /// </summary>
        public decimal MinimumQty { get; set; }
        public decimal MaximumQty { get; set; }
        /// <summary>
        /// Tax put on new invoice lines of the item; matched by id first, then by name.
        /// </summary>
        public string DefaultTaxId { get; set; } = string.Empty;
        public string DefaultTaxName { get; set; } = string.Empty;
        public decimal Calories { get; set; }
        public double ButtonWidth { get; set; }
        public double ButtonHeight { get; set; }
        public string ButtonColor { get; set; } = string.Empty;
        public string ImagePath { get; set; } = string.Empty;
        public string ExtraNotes { get; set; } = string.Empty;
        public bool IsActive { get; set; } = true;
        /// <summary>
        /// Set once any document moves the item; such items cannot be deleted.
        /// </summary>
        public bool HasTransactions { get; set; }
        public List<ItemUnitRecord> Units { get; set; } = new();
        public List<BundleComponentRecord> BundleComponents { get; set; } = new();
    }
}

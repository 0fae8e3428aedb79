using System;

namespace Peltalix.Desktop.Models
{
    /// <summary>
    /// One item of a goods permit. Price is per unit of the line's unit and becomes the line cost
    /// when the permit is turned into an invoice.
    /// </summary>
    public sealed class ItemPermitLineRecord
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string ItemId { get; set; } = string.Empty;
        public string ItemCode { get; set; } = string.Empty;
        public string ItemType { get; set; } = string.Empty;
        public string ArabicName { get; set; } = string.Empty;
        public string Barcode { get; set; } = string.Empty;
        public string UnitId { get; set; } = string.Empty;
        public string UnitCode { get; set; } = string.Empty;
        public string UnitName { get; set; } = string.Empty;
        public decimal Factor { get; set; } = 1m;
        public decimal Quantity { get; set; }
        public decimal Price { get; set; }
        public string TaxId { get; set; } = string.Empty;
        public string TaxName { get; set; } = "بدون ضريبة";
        public string TaxType { get; set; } = "نسبة";
        public decimal TaxRate { get; set; }
        public decimal TaxAmount { get; set; }
        public decimal TotalBeforeTax => Quantity * Price;
        public decimal Total => TotalBeforeTax + TaxAmount;
    }
}

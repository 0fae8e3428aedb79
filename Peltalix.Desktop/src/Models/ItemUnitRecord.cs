namespace Peltalix.Desktop.Models
{
    /// <summary>
    /// One unit of an item. Factor is how many base units the unit holds (1 for the base unit);
    /// Cost and prices are per this unit. Up to ten barcodes can point at the unit.
    /// </summary>
    public sealed class ItemUnitRecord
    {
        public string UnitId { get; set; } = string.Empty;
        public string UnitCode { get; set; } = string.Empty;
        public string UnitArabicName { get; set; } = string.Empty;
        public decimal Factor { get; set; } = 1m;
        public bool IsDefault { get; set; }
        public decimal Cost { get; set; }
        public decimal Price1 { get; set; }
        public decimal Price2 { get; set; }
        public decimal Price3 { get; set; }
        public decimal SuggestedPrice { get; set; }
        public decimal Weight { get; set; }
        public string Barcode1 { get; set; } = string.Empty;
        public string Barcode2 { get; set; } = string.Empty;
        public string Barcode3 { get; set; } = string.Empty;
        public string Barcode4 { get; set; } = string.Empty;
        public string Barcode5 { get; set; } = string.Empty;
        public string Barcode6 { get; set; } = string.Empty;
        public string Barcode7 { get; set; } = string.Empty;
        public string Barcode8 { get; set; } = string.Empty;
        public string Barcode9 { get; set; } = string.Empty;
        public string Barcode10 { get; set; } = string.Empty;
    }
}

namespace Peltalix.Desktop.Models
{
    /// <summary>
    /// A unit of one item as offered in unit combo boxes of the invoice screens.
    /// </summary>
    public sealed class ItemUnitLookupOption
    {
        public string UnitId { get; set; } = string.Empty;
        public string UnitCode { get; set; } = string.Empty;
        public string ArabicName { get; set; } = string.Empty;
        public decimal Factor { get; set; } = 1m;
        public decimal Cost { get; set; }
        public decimal Price1 { get; set; }
        public decimal Price2 { get; set; }
        public decimal Price3 { get; set; }

        public override string ToString() => ArabicName;
    }
}

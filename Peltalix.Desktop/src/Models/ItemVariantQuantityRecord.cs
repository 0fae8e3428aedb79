/*
 * Holds one combination of up to two variant values for an item, with its barcode and quantity,
 * and builds a display label from the value names.
 */
namespace Peltalix.Desktop.Models
{
    public sealed class ItemVariantQuantityRecord
    {
        public string Variant1Id { get; set; } = string.Empty;
        public string Variant1Name { get; set; } = string.Empty;
        public string Variant1ValueId { get; set; } = string.Empty;
        public string Variant1ValueName { get; set; } = string.Empty;
        public string Variant2Id { get; set; } = string.Empty;
        public string Variant2Name { get; set; } = string.Empty;
        public string Variant2ValueId { get; set; } = string.Empty;
        public string Variant2ValueName { get; set; } = string.Empty;
        public string Barcode { get; set; } = string.Empty;
        public decimal Quantity { get; set; }

        /// <summary>
        /// Uses only the first value name when the second is null, empty or whitespace; otherwise
        /// joins the two with a space, so "Red" and "XL" give "Red XL".
        /// </summary>
        public string DisplayName => string.IsNullOrWhiteSpace(Variant2ValueName)
            ? Variant1ValueName
            : $"{Variant1ValueName} {Variant2ValueName}";
    }
}

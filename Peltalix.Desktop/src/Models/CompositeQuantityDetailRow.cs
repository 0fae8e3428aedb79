namespace Peltalix.Desktop.Models
{
    /// <summary>
    /// One component of a bundle item in the quantity details window. The amounts are
    /// preformatted text.
    /// </summary>
    public sealed class CompositeQuantityDetailRow
    {
        public string ItemName { get; set; } = string.Empty;
        public string RequiredQuantity { get; set; } = string.Empty;
        public string UnitName { get; set; } = string.Empty;
        public string AvailableQuantity { get; set; } = string.Empty;
        public string AvailableBaseQuantity { get; set; } = string.Empty;
        public string PossibleBundles { get; set; } = string.Empty;
    }
}

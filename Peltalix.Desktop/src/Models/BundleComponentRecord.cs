namespace Peltalix.Desktop.Models
{
    /// <summary>
    /// One component of a bundle item: the quantity of the component's unit used by one bundle.
    /// </summary>
    public sealed class BundleComponentRecord
    {
        public string ItemId { get; set; } = string.Empty;
        public string ItemCode { get; set; } = string.Empty;
        public string ItemName { get; set; } = string.Empty;
        public string UnitId { get; set; } = string.Empty;
        public string UnitName { get; set; } = string.Empty;
        public decimal Quantity { get; set; }
        /// <summary>
        /// Cost of one component unit; zero means the unit's or item's own cost is used.
        /// </summary>
        public decimal UnitCost { get; set; }
    }
}

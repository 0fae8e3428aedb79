namespace Peltalix.Desktop.Models
{
    /// <summary>
    /// One raw material of a recipe, in the chosen unit, for one batch of the recipe's output.
    /// </summary>
    public sealed class ManufacturingRecipeLineRecord
    {
        public string ItemId { get; set; } = string.Empty;
        public string ItemCode { get; set; } = string.Empty;
        public string ItemName { get; set; } = string.Empty;
        public string UnitId { get; set; } = string.Empty;
        public string UnitName { get; set; } = string.Empty;
        public decimal Factor { get; set; } = 1m;
        public decimal Quantity { get; set; }
        public decimal WastePercent { get; set; }
        public decimal UnitCost { get; set; }

        /// <summary>
        /// Quantity plus its waste share. Example: 10 with 5% waste needs 10.5.
        /// </summary>
        public decimal RequiredQuantity => Quantity + (Quantity * WastePercent / 100m);
    }
}

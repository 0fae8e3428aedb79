/*
 * One raw-material line of a manufacturing order: the item and unit with copied codes and names,
 * the unit factor, the required and issued quantities, and the cost per unit.
 */
namespace Peltalix.Desktop.Models
{
    public sealed class ManufacturingOrderMaterialRecord
    {
        public string ItemId { get; set; } = string.Empty;
        public string ItemCode { get; set; } = string.Empty;
        public string ItemName { get; set; } = string.Empty;
        public string UnitId { get; set; } = string.Empty;
        public string UnitName { get; set; } = string.Empty;
        public decimal Factor { get; set; } = 1m;
        public decimal RequiredQuantity { get; set; }
        public decimal IssuedQuantity { get; set; }
        public decimal UnitCost { get; set; }
    }
}

using System.Collections.Generic;

namespace Peltalix.Desktop.Models
{
    /// <summary>
    /// One transferred line as saved. Quantity and cost are kept in the line's unit; the base
    /// values and totals are derived from them through Factor.
    /// </summary>
    public sealed class WarehouseTransferLineRecord
    {
        public string ItemId { get; set; } = string.Empty;
        public string ItemCode { get; set; } = string.Empty;
        public string ItemType { get; set; } = string.Empty;
        public string ArabicName { get; set; } = string.Empty;
        public string DisplayArabicName => TrackingDisplayNameHelper.BuildItemName(ArabicName, TrackingEntries);
        public string GroupId { get; set; } = string.Empty;
        public string GroupName { get; set; } = string.Empty;
        public string BrandId { get; set; } = string.Empty;
        public string BrandName { get; set; } = string.Empty;
        public string Variant1Id { get; set; } = string.Empty;
        public string Variant1Name { get; set; } = string.Empty;
        public string Variant1ValueId { get; set; } = string.Empty;
        public string Variant1ValueName { get; set; } = string.Empty;
        public string Variant2Id { get; set; } = string.Empty;
        public string Variant2Name { get; set; } = string.Empty;
        public string Variant2ValueId { get; set; } = string.Empty;
        public string Variant2ValueName { get; set; } = string.Empty;
        public string Barcode { get; set; } = string.Empty;
        public string UnitId { get; set; } = string.Empty;
        public string UnitCode { get; set; } = string.Empty;
        public string UnitName { get; set; } = string.Empty;
        public decimal Factor { get; set; } = 1m;
        public decimal AvailableQuantityUnit { get; set; }
        public decimal TransferQuantityUnit { get; set; }
        public decimal CostUnit { get; set; }
        public List<BeginningInventoryTrackingRecord> TrackingEntries { get; set; } = new();

        /// <summary>
        /// A zero or negative factor is treated as 1.
        /// </summary>
        private decimal SafeFactor => Factor <= 0m ? 1m : Factor;
        public decimal TotalCostUnit => TransferQuantityUnit * CostUnit;
        /// <summary>
        /// Example: 3 boxes with Factor 12 give 36 base units at CostUnit / 12 each.
        /// </summary>
        public decimal TransferQuantityBase => TransferQuantityUnit * SafeFactor;
        public decimal CostBase => CostUnit / SafeFactor;
        public decimal TotalCostBase => TransferQuantityBase * CostBase;
    }
}

using System.Collections.Generic;

namespace Peltalix.Desktop.Models
{
    /// <summary>
    /// One item row of the stock balance report. Quantities are held in base units and shown in
    /// the selected unit (base ÷ Factor); Cost is the cost of one selected unit. The window
    /// recalculates a row itself and refreshes the grid after a unit change.
    /// </summary>
    public sealed class StockBalanceRow
    {
        /// <summary>
        /// The appended totals row, which has no quantity breakdown.
        /// </summary>
        public bool IsTotalRow { get; set; }
        public string ItemId { get; set; } = string.Empty;
        public string ItemType { get; set; } = string.Empty;
        public string Barcode { get; set; } = string.Empty;
        public string ArabicName { get; set; } = string.Empty;
        public string GroupName { get; set; } = string.Empty;
        public string BrandName { get; set; } = string.Empty;
        public List<ItemUnitRecord> UnitOptions { get; set; } = new();
        public string SelectedUnitId { get; set; } = string.Empty;
        public string UnitName { get; set; } = string.Empty;
        public decimal Factor { get; set; } = 1m;
        public decimal QuantityBase { get; set; }
        public decimal SelectedWarehousesQuantityBase { get; set; }
        public decimal AllWarehousesQuantityBase { get; set; }
        public decimal CostBase { get; set; }
        public decimal Cost { get; set; }
        /// <summary>
        /// Base-unit balance per store name; the warehouse columns are built from it.
        /// </summary>
        public Dictionary<string, decimal> StoreQuantityBaseByName { get; set; } = new();
        /// <summary>
        /// Formatted balance and cost per store name, in the selected unit, bound by the dynamic
        /// warehouse columns.
        /// </summary>
        public Dictionary<string, string> WarehouseBalances { get; set; } = new();
        public Dictionary<string, string> WarehouseCosts { get; set; } = new();
        /// <summary>
        /// The totals row sets these to the summed totals, since its own Cost is 0. Null means
        /// the total is computed from quantity and cost.
        /// </summary>
        public decimal? TotalCostOverride { get; set; }
        public decimal? SelectedWarehousesTotalCostOverride { get; set; }
        public decimal? AllWarehousesTotalCostOverride { get; set; }

        /// <summary>
        /// A zero or negative factor is treated as 1.
        /// </summary>
        private decimal SafeFactor => Factor <= 0m ? 1m : Factor;
        /// <summary>
        /// Example: 30 base pieces with Factor 12 show as 2.5.
        /// </summary>
        public decimal QuantityDisplay => QuantityBase / SafeFactor;
        public decimal SelectedWarehousesQuantityDisplay => SelectedWarehousesQuantityBase / SafeFactor;
        public decimal AllWarehousesQuantityDisplay => AllWarehousesQuantityBase / SafeFactor;
        public decimal TotalCost => TotalCostOverride ?? QuantityDisplay * Cost;
        public decimal SelectedWarehousesTotalCost => SelectedWarehousesTotalCostOverride ?? SelectedWarehousesQuantityDisplay * Cost;
        public decimal AllWarehousesTotalCost => AllWarehousesTotalCostOverride ?? AllWarehousesQuantityDisplay * Cost;
    }
}

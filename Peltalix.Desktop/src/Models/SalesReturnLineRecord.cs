using System;
using System.Collections.Generic;

namespace Peltalix.Desktop.Models
{
    /// <summary>
    /// One returned line of a sales return, linked to the sold line by OriginalLineId. Price and
    /// DiscountPerUnit are copied from the sold line; InventoryCostPerUnit is the stock cost of one
    /// unit that goes back into the store.
    /// </summary>
    public sealed class SalesReturnLineRecord
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string OriginalLineId { get; set; } = string.Empty;
        public string ItemId { get; set; } = string.Empty;
        public string ItemCode { get; set; } = string.Empty;
        public string ArabicName { get; set; } = string.Empty;
        public string DisplayArabicName => TrackingDisplayNameHelper.BuildItemName(ArabicName, TrackingEntries);
        public string Barcode { get; set; } = string.Empty;
        public string UnitId { get; set; } = string.Empty;
        public string UnitName { get; set; } = string.Empty;
        public decimal Factor { get; set; } = 1m;
        public decimal OriginalQuantity { get; set; }
        public decimal ReturnedQuantity { get; set; }
        public decimal Price { get; set; }
        public decimal InventoryCostPerUnit { get; set; }
        public decimal DiscountPerUnit { get; set; }
        public string TaxId { get; set; } = string.Empty;
        public string TaxName { get; set; } = "بدون ضريبة";
        public string TaxType { get; set; } = "نسبة";
        public decimal TaxRate { get; set; }
        /// <summary>
        /// Stored amount, worked out on the return screen; it is not derived from TaxRate here.
        /// </summary>
        public decimal TaxAmount { get; set; }
        public List<BeginningInventoryTrackingRecord> TrackingEntries { get; set; } = new();

        /// <summary>
        /// Returned quantity × price, before discount.
        /// </summary>
        public decimal GrossTotal => ReturnedQuantity * Price;
        /// <summary>
        /// Gross less the per-unit discount of the returned units, never below zero: 2 × 50 with a
        /// unit discount of 5 gives 90.
        /// </summary>
        public decimal BeforeTaxTotal => Math.Max(0m, GrossTotal - (ReturnedQuantity * DiscountPerUnit));
        public decimal ReturnLineTotal => BeforeTaxTotal + TaxAmount;
        /// <summary>
        /// Stock value that goes back into the store: returned quantity × inventory cost per unit.
        /// </summary>
        public decimal InventoryReturnTotal => ReturnedQuantity * InventoryCostPerUnit;
    }
}

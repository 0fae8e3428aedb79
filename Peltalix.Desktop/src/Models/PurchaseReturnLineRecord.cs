using System;
using System.Collections.Generic;

namespace Peltalix.Desktop.Models
{
    /// <summary>
    /// One returned line, tied to its purchase invoice line by OriginalLineId. Cost and
    /// DiscountPerUnit are per unit of the line's unit; TaxAmount is the tax on the returned part.
    /// </summary>
    public sealed class PurchaseReturnLineRecord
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
        public decimal Cost { get; set; }
        public decimal DiscountPerUnit { get; set; }
        public string TaxId { get; set; } = string.Empty;
        public string TaxName { get; set; } = "بدون ضريبة";
        public string TaxType { get; set; } = "نسبة";
        public decimal TaxRate { get; set; }
        public decimal TaxAmount { get; set; }
        public List<BeginningInventoryTrackingRecord> TrackingEntries { get; set; } = new();
        /// <summary>
        /// Returned quantity at the cost after the per-unit discount, never below zero.
        /// </summary>
        public decimal BeforeTaxTotal => ReturnedQuantity * Math.Max(0m, Cost - DiscountPerUnit);
        public decimal ReturnLineTotal => BeforeTaxTotal + TaxAmount;
    }
}

/*
 * Holds one saved opening-stock line: the item's identity with its group, brand and two variant
 * axes kept as id/name pairs, the chosen unit with its factor, and the quantity and cost. Total
 * and DisplayArabicName are computed on every read from other properties; the display name joins
 * the Arabic name with the line's tracking entries through TrackingDisplayNameHelper.
 */
using System;
using System.Collections.Generic;

namespace Peltalix.Desktop.Models
{
    /// <summary>
    /// One opening-stock line of a beginning-inventory voucher, in the unit chosen on the line.
    /// </summary>
    public sealed class BeginningInventoryLineRecord
    {
        /// <summary>
        /// Each new instance gets a fresh GUID in the "N" format, 32 hex digits without hyphens; a
        /// value assigned later replaces it.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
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
        public decimal Quantity { get; set; }
        public decimal Cost { get; set; }
        /// <summary>
        /// A line may carry its own cost center; blank means the voucher's cost center applies.
        /// </summary>
        public string CostCenterId { get; set; } = string.Empty;
        public string CostCenterName { get; set; } = string.Empty;
        /// <summary>
        /// Starts as an empty list rather than null; DisplayArabicName reads it on every access.
        /// </summary>
        public List<BeginningInventoryTrackingRecord> TrackingEntries { get; set; } = new();
        /// <summary>
        /// Quantity times Cost in the line's unit, with Factor not applied; for example 4 at 2.5
        /// gives 10.
        /// </summary>
        public decimal Total => Quantity * Cost;
    }
}

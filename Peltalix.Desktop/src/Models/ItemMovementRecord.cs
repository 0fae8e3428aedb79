/*
 * Holds one stock movement line as settable data, with no behaviour beyond its display name. The
 * item, unit, store, cost center, group, brand and both variant choices each appear as an id with
 * a copied code or name beside it. Amounts come as six incoming and six outgoing figures, and
 * tracking entries are attached for the name shown.
 */
using System;
using System.Collections.Generic;

namespace Peltalix.Desktop.Models
{
    /// <summary>
    /// One stock movement line of one item in one store, written by the invoice, return, transfer,
    /// damaged-items and manufacturing services. Quantities, costs and totals are kept both in the
    /// line's unit and in the base (smallest) unit.
    /// </summary>
    public sealed class ItemMovementRecord : AuditedRecord
    {
        /// <summary>
        /// Each new line gets a fresh GUID written as 32 hex digits with no hyphens.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public DateTime MovementDate { get; set; }
        public string ItemId { get; set; } = string.Empty;
        public string ItemCode { get; set; } = string.Empty;
        public string ItemType { get; set; } = string.Empty;
        public string ArabicName { get; set; } = string.Empty;
        /// <summary>
        /// Read-only and rebuilt on every read from ArabicName and TrackingEntries, so editing
        /// either one changes what it shows.
        /// </summary>
        public string DisplayArabicName => TrackingDisplayNameHelper.BuildItemName(ArabicName, TrackingEntries);
        public string Barcode { get; set; } = string.Empty;
        public string UnitId { get; set; } = string.Empty;
        public string UnitName { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to 1, the base unit. Going by ItemUnitRecord's meaning of Factor, 2 units of
        /// factor 12 are 24 base units.
        /// </summary>
        public decimal Factor { get; set; } = 1m;
        public string MovementType { get; set; } = string.Empty;
        public string EntryCode { get; set; } = string.Empty;
        public string VoucherCode { get; set; } = string.Empty;
        public string StoreAccountId { get; set; } = string.Empty;
        public string StoreAccountName { get; set; } = string.Empty;
        public string CostCenterId { get; set; } = string.Empty;
        public string CostCenterCode { get; set; } = string.Empty;
        public string CostCenterName { get; set; } = string.Empty;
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
        /// <summary>
        /// Quantity, cost and total are stored twice for each direction, once in the line unit and
        /// once in base units. Nothing here recomputes one set from the other, so whoever writes a
        /// line must set both.
        /// </summary>
        public decimal IncomingQuantityUnit { get; set; }
        public decimal IncomingCostUnit { get; set; }
        public decimal IncomingTotalUnit { get; set; }
        public decimal IncomingQuantityBase { get; set; }
        public decimal IncomingCostBase { get; set; }
        public decimal IncomingTotalBase { get; set; }
        public decimal OutgoingQuantityUnit { get; set; }
        public decimal OutgoingCostUnit { get; set; }
        public decimal OutgoingTotalUnit { get; set; }
        public decimal OutgoingQuantityBase { get; set; }
        public decimal OutgoingCostBase { get; set; }
        public decimal OutgoingTotalBase { get; set; }
        /// <summary>
        /// Starts as an empty list rather than null and feeds DisplayArabicName.
        /// </summary>
        public List<BeginningInventoryTrackingRecord> TrackingEntries { get; set; } = new();
    }
}

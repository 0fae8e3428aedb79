/*
 * Carries one report row as settable data: the movement's date, codes and names, twelve incoming
 * and outgoing figures, six running-balance figures, and the group, brand, store and cost center
 * names. It holds names only, with no ids and no Id of its own, so a row cannot be traced back to
 * its item or store by id.
 */
using System;
using System.Collections.Generic;

namespace Peltalix.Desktop.Models
{
    /// <summary>
    /// One row of the item movement report: the movement's incoming and outgoing amounts in the
    /// line unit and in base units, followed by the running balance of the item after it.
    /// </summary>
    public sealed class ItemMovementReportRow : AuditedRecord
    {
        public DateTime MovementDate { get; set; }
        public string Barcode { get; set; } = string.Empty;
        public string ArabicName { get; set; } = string.Empty;
        /// <summary>
        /// Read-only and rebuilt on every read from ArabicName and TrackingEntries.
        /// </summary>
        public string DisplayArabicName => TrackingDisplayNameHelper.BuildItemName(ArabicName, TrackingEntries);
        public string UnitName { get; set; } = string.Empty;
        public string MovementType { get; set; } = string.Empty;
        public string EntryCode { get; set; } = string.Empty;
        public string VoucherCode { get; set; } = string.Empty;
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
        /// The balance figures are stored values that whatever fills the rows must compute. Nothing
        /// in this class links them to the incoming and outgoing values.
        /// </summary>
        public decimal BalanceQuantityUnit { get; set; }
        public decimal BalanceCostUnit { get; set; }
        public decimal BalanceTotalUnit { get; set; }
        public decimal BalanceQuantityBase { get; set; }
        public decimal BalanceCostBase { get; set; }
        public decimal BalanceTotalBase { get; set; }
        public string GroupName { get; set; } = string.Empty;
        public string BrandName { get; set; } = string.Empty;
        public string StoreAccountName { get; set; } = string.Empty;
        public string CostCenterName { get; set; } = string.Empty;
        /// <summary>
        /// Starts as an empty list rather than null, so DisplayArabicName always has a list to read
        /// unless one is assigned.
        /// </summary>
        public List<BeginningInventoryTrackingRecord> TrackingEntries { get; set; } = new();
    }
}

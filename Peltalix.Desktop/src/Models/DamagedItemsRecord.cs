/*
 * Header of a damaged-items voucher, carrying audit data through AuditedRecord. It holds entry and
 * movement dates, voucher and entry codes, the store and offset accounts, a cost center, notes,
 * summary totals and the line list.
 */
using System;
using System.Collections.Generic;

namespace Peltalix.Desktop.Models;

public sealed class DamagedItemsRecord : AuditedRecord
{
    /// <summary>
    /// A fresh dashless GUID string is assigned when none is loaded.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public DateTime EntryDate { get; set; }
    public DateTime MovementDate { get; set; }
    public string VoucherCode { get; set; } = string.Empty;
    public string EntryCode { get; set; } = string.Empty;
    public string StoreAccountId { get; set; } = string.Empty;
    public string StoreAccountCode { get; set; } = string.Empty;
    public string StoreAccountName { get; set; } = string.Empty;
    public string OffsetAccountId { get; set; } = string.Empty;
    public string OffsetAccountCode { get; set; } = string.Empty;
    public string OffsetAccountName { get; set; } = string.Empty;
    public string CostCenterId { get; set; } = string.Empty;
    public string CostCenterCode { get; set; } = string.Empty;
    public string CostCenterName { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;
    /// <summary>
    /// The totals and ItemsCount are plain stored values, not derived from Lines here. Whoever
    /// fills the record must keep them consistent with the lines.
    /// </summary>
    public decimal TotalDamagedQuantity { get; set; }
    public decimal TotalDamagedCost { get; set; }
    public int ItemsCount { get; set; }
    /// <summary>
    /// Starts as an empty list, so callers can add lines without a null check.
    /// </summary>
    public List<DamagedItemLineRecord> Lines { get; set; } = [];
}

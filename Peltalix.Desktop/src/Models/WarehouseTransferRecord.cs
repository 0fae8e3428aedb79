/*
 * Holds one stock transfer between a source and a destination store account: voucher and entry
 * codes, entry and movement dates, a cost center, notes, stored totals and the transferred lines.
 */
using System;
using System.Collections.Generic;

namespace Peltalix.Desktop.Models;

public sealed class WarehouseTransferRecord : AuditedRecord
{
    /// <summary>
    /// Each new instance starts with a fresh Guid in "N" format (32 hex digits); a loader can
    /// overwrite it.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    public string VoucherCode { get; set; } = string.Empty;

    public string EntryCode { get; set; } = string.Empty;

    public DateTime EntryDate { get; set; }

    public DateTime MovementDate { get; set; }

    public string FromStoreAccountId { get; set; } = string.Empty;

    public string FromStoreAccountCode { get; set; } = string.Empty;

    public string FromStoreAccountName { get; set; } = string.Empty;

    public string ToStoreAccountId { get; set; } = string.Empty;

    public string ToStoreAccountCode { get; set; } = string.Empty;

    public string ToStoreAccountName { get; set; } = string.Empty;

    public string CostCenterId { get; set; } = string.Empty;

    public string CostCenterCode { get; set; } = string.Empty;

    public string CostCenterName { get; set; } = string.Empty;

    public string Notes { get; set; } = string.Empty;

    /// <summary>
    /// The totals and ItemsCount are stored values that nothing here recalculates from Lines;
    /// keeping them in step is up to the code that fills the record.
    /// </summary>
    public decimal TotalTransferredQuantity { get; set; }

    public decimal TotalTransferredCost { get; set; }

    public int ItemsCount { get; set; }

    public List<WarehouseTransferLineRecord> Lines { get; set; } = new();
}

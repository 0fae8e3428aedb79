/*
 * Header of a beginning-inventory voucher for one store and one cost center, with its item lines
 * held in Lines.
 */
namespace Peltalix.Desktop.Models;

public sealed class BeginningInventoryRecord : AuditedRecord
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string VoucherCode { get; set; } = string.Empty;
    public DateTime EntryDate { get; set; }
    public string EntryCode { get; set; } = string.Empty;
    /// <summary>
    /// Store and cost center are each stored as separate id, code and name strings, and no link
    /// between the three is checked here.
    /// </summary>
    public string StoreAccountId { get; set; } = string.Empty;
    public string StoreAccountCode { get; set; } = string.Empty;
    public string StoreAccountName { get; set; } = string.Empty;
    public string CostCenterId { get; set; } = string.Empty;
    public string CostCenterCode { get; set; } = string.Empty;
    public string CostCenterName { get; set; } = string.Empty;
    public DateTime MovementDate { get; set; }
    /// <summary>
    /// TotalQuantity, TotalCost and ItemsCount are stored values, not computed from Lines, so they
    /// match the lines only if the writer keeps them in step.
    /// </summary>
    public decimal TotalQuantity { get; set; }
    public decimal TotalCost { get; set; }
    public int ItemsCount { get; set; }
    public string Notes { get; set; } = string.Empty;
    public List<BeginningInventoryLineRecord> Lines { get; set; } = [];
}

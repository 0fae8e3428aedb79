/*
 * Holds one cashier shift as plain settable properties: who opened it, when, with what opening
 * cash, and the warehouse and cash account it runs against.
 */
using System;

namespace Peltalix.Desktop.Models
{
    /// <summary>
    /// A cashier shift. CloseDate and ClosingAmount stay null while the shift is open.
    /// </summary>
    public sealed class ShiftRecord : AuditedRecord
    {
        /// <summary>
        /// Each new instance gets a fresh GUID formatted with "N", so 32 hex digits with no
        /// hyphens.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string ShiftNumber { get; set; } = string.Empty;
        public string UserName { get; set; } = string.Empty;
        public DateTime OpenDate { get; set; }
        public DateTime? CloseDate { get; set; }
        public decimal OpeningAmount { get; set; }
        public decimal? ClosingAmount { get; set; }
        public string? Notes { get; set; } = string.Empty;
        /// <summary>
        /// IsClosed is stored on its own and is not derived from CloseDate or ClosingAmount.
        /// </summary>
        public bool IsClosed { get; set; }
        public string? WarehouseId { get; set; } = string.Empty;
        public string? WarehouseName { get; set; } = string.Empty;
        public string? CashAccountId { get; set; } = string.Empty;
        public string? CashAccountName { get; set; } = string.Empty;
    }
}

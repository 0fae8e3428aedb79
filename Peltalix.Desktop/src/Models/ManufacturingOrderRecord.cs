/*
 * Holds a manufacturing order as settable data. It records the recipe and the finished item it
 * makes, both with copied codes and names, and the planned, produced and rejected quantities. It
 * also keeps the raw-material and finished-goods stores, the status and the costs. Completion
 * details and the material and step lists complete it.
 */
using System;
using System.Collections.Generic;

namespace Peltalix.Desktop.Models
{
    public sealed class ManufacturingOrderRecord : AuditedRecord
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Code { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to today's date at midnight, taken when the object is constructed.
        /// </summary>
        public DateTime OrderDate { get; set; } = DateTime.Today;
        public string RecipeId { get; set; } = string.Empty;
        public string RecipeCode { get; set; } = string.Empty;
        public string RecipeName { get; set; } = string.Empty;
        public string FinishedItemId { get; set; } = string.Empty;
        public string FinishedItemCode { get; set; } = string.Empty;
        public string FinishedItemName { get; set; } = string.Empty;
        public string FinishedUnitId { get; set; } = string.Empty;
        public string FinishedUnitName { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to 1, the base unit of the finished item.
        /// </summary>
        public decimal FinishedUnitFactor { get; set; } = 1m;
        public decimal PlannedQuantity { get; set; }
        public decimal ProducedQuantity { get; set; }
        public decimal RejectedQuantity { get; set; }
        public string RawStoreId { get; set; } = string.Empty;
        public string RawStoreCode { get; set; } = string.Empty;
        public string RawStoreName { get; set; } = string.Empty;
        public string FinishedStoreId { get; set; } = string.Empty;
        public string FinishedStoreCode { get; set; } = string.Empty;
        public string FinishedStoreName { get; set; } = string.Empty;
        /// <summary>
        /// "مخطط" when planned, "مكتمل" once executed; "ملغي" marks a cancelled order.
        /// </summary>
        public string Status { get; set; } = "مخطط";
        public string Notes { get; set; } = string.Empty;
        /// <summary>
        /// All four cost figures are stored as given. Nothing in this class derives TotalCost or
        /// UnitCost from MaterialCost and OverheadCost.
        /// </summary>
        public decimal MaterialCost { get; set; }
        public decimal OverheadCost { get; set; }
        public decimal TotalCost { get; set; }
        public decimal UnitCost { get; set; }
        /// <summary>
        /// Completion date and time are kept as text and stay empty until they are set.
        /// </summary>
        public string CompletedDate { get; set; } = string.Empty;
        public string CompletedTime { get; set; } = string.Empty;
        public string CompletedBy { get; set; } = string.Empty;
        /// <summary>
        /// Both lists start empty rather than null.
        /// </summary>
        public List<ManufacturingOrderMaterialRecord> Materials { get; set; } = new();
        public List<ManufacturingOrderStepRecord> Steps { get; set; } = new();
    }
}

/*
 * Describes how a finished item is made: its unit and factor, how many units one batch yields,
 * fixed and percent overhead, an active flag, and ordered lists of raw material lines and work
 * steps.
 */
using System;
using System.Collections.Generic;

namespace Peltalix.Desktop.Models
{
    public sealed class ManufacturingRecipeRecord : AuditedRecord
    {
        /// <summary>
        /// Each new instance gets a fresh 32-digit hex id without hyphens.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Code { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string FinishedItemId { get; set; } = string.Empty;
        public string FinishedItemCode { get; set; } = string.Empty;
        public string FinishedItemName { get; set; } = string.Empty;
        public string FinishedUnitId { get; set; } = string.Empty;
        public string FinishedUnitName { get; set; } = string.Empty;
        public decimal FinishedUnitFactor { get; set; } = 1m;
        /// <summary>
        /// How many finished units one batch of the material lines yields.
        /// </summary>
        public decimal OutputQuantity { get; set; } = 1m;
        public decimal FixedOverhead { get; set; }
        public decimal OverheadPercent { get; set; }
        public string Notes { get; set; } = string.Empty;
        public bool IsActive { get; set; } = true;
        /// <summary>
        /// Material quantities are per batch, so they pair with OutputQuantity; each line's
        /// RequiredQuantity adds its waste share.
        /// </summary>
        public List<ManufacturingRecipeLineRecord> Materials { get; set; } = new();
        public List<ManufacturingStepRecord> Steps { get; set; } = new();
    }
}

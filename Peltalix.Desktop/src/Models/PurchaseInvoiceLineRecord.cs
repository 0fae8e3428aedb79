/*
 * Describes one purchase invoice line and derives its money figures from the cost, quantity,
 * discount and tax fields stored on it. The unit discount is a fixed amount plus a percentage of
 * cost, capped at the cost. That unit discount is multiplied by quantity to give the line totals.
 * Tax and withholding amounts are stored values and are not computed here. Base-unit quantity and
 * cost convert through the unit factor, which falls back to 1 when it is not positive.
 */
using System;
using System.Collections.Generic;

namespace Peltalix.Desktop.Models
{
    public sealed class PurchaseInvoiceLineRecord
    {
        /// <summary>
        /// A new line gets a fresh 32-hex-digit id with no hyphens, because format "N" is used.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string ItemId { get; set; } = string.Empty;
        public string ItemCode { get; set; } = string.Empty;
        public string ItemType { get; set; } = string.Empty;
        public string ArabicName { get; set; } = string.Empty;
        /// <summary>
        /// Rebuilt by the helper from ArabicName and TrackingEntries on every read, so it follows
        /// changes to either.
        /// </summary>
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
        public decimal AvailableQuantityUnit { get; set; }
        public decimal Quantity { get; set; }
        public decimal Cost { get; set; }
        public decimal DiscountAmount { get; set; }
        public decimal DiscountPercent { get; set; }
        public string TaxId { get; set; } = string.Empty;
        public string TaxName { get; set; } = "بدون ضريبة";
        public string TaxType { get; set; } = "نسبة";
        public decimal TaxRate { get; set; }
        public decimal TaxAmount { get; set; }
        public decimal WithholdingTaxRate { get; set; }
        public decimal WithholdingTaxAmount { get; set; }
        public List<BeginningInventoryTrackingRecord> TrackingEntries { get; set; } = new();
        /// <summary>
        /// A factor of zero or below is treated as 1, so the base-unit figures then equal the
        /// entered quantity and cost.
        /// </summary>
        private decimal SafeFactor => Factor <= 0m ? 1m : Factor;
        public decimal UnitDiscountPercentValue => Cost * (DiscountPercent / 100m);
        /// <summary>
        /// Capping at Cost keeps NetUnitCost from going below zero; cost 50, amount 5 and percent
        /// 10 give 5 + 5 = 10, leaving a net unit cost of 40.
        /// </summary>
        public decimal UnitDiscount => Math.Min(Cost, DiscountAmount + UnitDiscountPercentValue);
        public decimal NetUnitCost => Math.Max(0m, Cost - UnitDiscount);
        public decimal Gross => Quantity * Cost;
        public decimal LineDiscount => Quantity * UnitDiscount;
        public decimal NetBeforeTax => Quantity * NetUnitCost;
        /// <summary>
        /// Adds the stored TaxAmount and subtracts WithholdingTaxAmount, so neither amount is
        /// recalculated here from its rate.
        /// </summary>
        public decimal NetAfterTax => NetBeforeTax + TaxAmount - WithholdingTaxAmount;
        public decimal BaseQuantity => Quantity * SafeFactor;
        /// <summary>
        /// Cost per base unit; a unit with factor 12 costing 60 gives 5.
        /// </summary>
        public decimal BaseCost => SafeFactor == 0
            ? Cost
            : Cost / SafeFactor;
        /// <summary>
        /// Equals Gross except for any rounding in the BaseCost division.
        /// </summary>
        public decimal BaseTotal => BaseQuantity * BaseCost;
    }
}

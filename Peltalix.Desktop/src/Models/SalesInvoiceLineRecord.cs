/*
 * Represents one sales invoice line and derives its money and base-unit figures from stored
 * fields. Discounts are worked out per unit, capped at the unit price, then scaled by quantity.
 * Tax and withholding amounts are stored values, not computed from their rates here, and are only
 * added or subtracted in NetAfterTax.
 */
using System;
using System.Collections.Generic;

namespace Peltalix.Desktop.Models;

public sealed class SalesInvoiceLineRecord
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string ItemId { get; set; } = string.Empty;
    public string ItemCode { get; set; } = string.Empty;
    public string ItemType { get; set; } = string.Empty;
    public string ArabicName { get; set; } = string.Empty;
    public string DisplayArabicName => TrackingDisplayNameHelper.BuildItemName(ArabicName, TrackingEntries);
    public string ItemNote { get; set; } = string.Empty;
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
    public decimal TaxRate { get; set; }
    public decimal TaxAmount { get; set; }
    public decimal WithholdingTaxRate { get; set; }
    public decimal WithholdingTaxAmount { get; set; }
    public string TaxId { get; set; } = string.Empty;
    public string TaxName { get; set; } = "بدون ضريبة";
    public string TaxType { get; set; } = "نسبة";
    public List<BeginningInventoryTrackingRecord> TrackingEntries { get; set; } = new();

    /// <summary>
    /// Uses 1 when Factor is zero or negative, so base-unit conversion never multiplies or divides
    /// by a non-positive factor.
    /// </summary>
    private decimal SafeFactor => Factor <= 0 ? 1m : Factor;
    public decimal UnitDiscountPercentValue => Cost * (DiscountPercent / 100m);
    /// <summary>
    /// Fixed and percentage discounts add up but are capped at Cost; e.g. Cost 50, amount 10 and
    /// 20% give 10 + 10 = 20, while amount 40 and 50% give 65, which is capped to 50.
    /// </summary>
    public decimal UnitDiscount => Math.Min(Cost, DiscountAmount + UnitDiscountPercentValue);
    /// <summary>
    /// With the cap above, this reaches zero at most, e.g. when the whole price is discounted or
    /// Cost is zero or negative.
    /// </summary>
    public decimal NetUnitCost => Math.Max(0m, Cost - UnitDiscount);
    public decimal Gross => Quantity * Cost;
    public decimal LineDiscount => Quantity * UnitDiscount;
    public decimal NetBeforeTax => Quantity * NetUnitCost;
    /// <summary>
    /// e.g. NetBeforeTax 80 with a stored TaxAmount of 14 and WithholdingTaxAmount of 1 gives 93.
    /// </summary>
    public decimal NetAfterTax => NetBeforeTax + TaxAmount - WithholdingTaxAmount;
    public decimal BaseQuantity => Quantity * SafeFactor;
    public decimal BaseCost => SafeFactor == 0m ? Cost : Cost / SafeFactor;
    /// <summary>
    /// Uses the undiscounted Cost, e.g. 2 boxes at 120 with Factor 12 give BaseQuantity 24 and
    /// BaseCost 10, so BaseTotal is 240, the same as Gross.
    /// </summary>
    public decimal BaseTotal => BaseQuantity * BaseCost;
}

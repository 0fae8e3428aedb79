/*
 * Splits lines that carry several tracking entries into one line per entry, for
 * beginning-inventory, purchase and sales lines as records and view models. A line passes through
 * as the same instance when its item type needs no tracking or it has at most one entry. Otherwise
 * each entry yields a new line that copies the item, unit and price fields, takes variant values
 * from the entry where set, and holds only that entry. Split quantity is the entry's when
 * positive, else the whole line's, and purchase and sales splits scale TaxAmount by that share.
 * Public methods drain the per-line iterators with ToList.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Peltalix.Desktop.Models;

internal static class TrackedLineSplitHelper
{
    public static List<BeginningInventoryLineRecord> SplitBeginningLines(IEnumerable<BeginningInventoryLineRecord> lines)
    {
        // SelectMany keeps source order and puts each line's splits together where that line
        // stood. ToList runs every iterator now, so new Ids are generated once and not again on
        // re-enumeration. Null input throws from SelectMany; empty input gives an empty list.
        return lines.SelectMany(SplitBeginningLine).ToList();
    }

    /// <summary>
    /// Same expansion for purchase records, whose splits also get a prorated TaxAmount.
    /// </summary>
    public static List<PurchaseInvoiceLineRecord> SplitPurchaseLines(IEnumerable<PurchaseInvoiceLineRecord> lines)
    {
        return lines.SelectMany(SplitPurchaseLine).ToList();
    }

    /// <summary>
    /// Same expansion for sales records, with the same tax proration as purchases.
    /// </summary>
    public static List<SalesInvoiceLineRecord> SplitSalesLines(IEnumerable<SalesInvoiceLineRecord> lines)
    {
        return lines.SelectMany(SplitSalesLine).ToList();
    }

    /// <summary>
    /// Splits one beginning-inventory record; these lines have no tax or discount fields, so only
    /// the quantity differs between splits while Cost is copied unchanged to each.
    /// </summary>
    private static IEnumerable<BeginningInventoryLineRecord> SplitBeginningLine(BeginningInventoryLineRecord line)
    {
        // Non-tracked items and lines with zero or one entry return the original object, not a
        // copy, so a later change to that item in the result also changes the caller's line.
        if (!TrackingTypeHelper.RequiresTracking(line.ItemType) || line.TrackingEntries.Count <= 1)
        {
            yield return line;
            yield break;
        }

        foreach (var tracking in line.TrackingEntries)
        {
            // An entry with quantity zero or below takes the whole line quantity. Example: line
            // quantity 10 with entries of 4 and 6 gives splits of 4 and 6, but entries of 4 and 0
            // give 4 and 10, so the splits are not forced to add up to the line quantity.
            var trackedQuantity = tracking.Quantity > 0m ? tracking.Quantity : line.Quantity;
            // Each split gets a new Id in Guid "N" format (32 hex digits, no hyphens), so none
            // reuses the source Id. Variant value fields fall back to the line's values when the
            // entry leaves them blank or whitespace, while Barcode always comes from the line in
            // the record splits.
            yield return new BeginningInventoryLineRecord
            {
                Id = Guid.NewGuid().ToString("N"),
                ItemId = line.ItemId,
                ItemCode = line.ItemCode,
                ItemType = line.ItemType,
                ArabicName = line.ArabicName,
                GroupId = line.GroupId,
                GroupName = line.GroupName,
                BrandId = line.BrandId,
                BrandName = line.BrandName,
                Variant1Id = line.Variant1Id,
                Variant1Name = line.Variant1Name,
                Variant1ValueId = string.IsNullOrWhiteSpace(tracking.Variant1ValueId) ? line.Variant1ValueId : tracking.Variant1ValueId,
                Variant1ValueName = string.IsNullOrWhiteSpace(tracking.Variant1ValueName) ? line.Variant1ValueName : tracking.Variant1ValueName,
                Variant2Id = line.Variant2Id,
                Variant2Name = line.Variant2Name,
                Variant2ValueId = string.IsNullOrWhiteSpace(tracking.Variant2ValueId) ? line.Variant2ValueId : tracking.Variant2ValueId,
                Variant2ValueName = string.IsNullOrWhiteSpace(tracking.Variant2ValueName) ? line.Variant2ValueName : tracking.Variant2ValueName,
                Barcode = line.Barcode,
                UnitId = line.UnitId,
                UnitCode = line.UnitCode,
                UnitName = line.UnitName,
                Factor = line.Factor,
                Quantity = trackedQuantity,
                Cost = line.Cost,
                TrackingEntries = new()
                {
                    tracking
                }
            };
        }
    }

    /// <summary>
    /// Splits one purchase record. DiscountAmount and DiscountPercent are copied whole to every
    /// split; only TaxAmount is prorated.
    /// </summary>
    private static IEnumerable<PurchaseInvoiceLineRecord> SplitPurchaseLine(PurchaseInvoiceLineRecord line)
    {
        if (!TrackingTypeHelper.RequiresTracking(line.ItemType) || line.TrackingEntries.Count <= 1)
        {
            yield return line;
            yield break;
        }

        foreach (var tracking in line.TrackingEntries)
        {
            // Same quantity rule as the beginning split: an entry without a positive quantity
            // takes the whole line's quantity.
            var trackedQuantity = tracking.Quantity > 0m ? tracking.Quantity : line.Quantity;
            // Share of the line this split stands for, used to prorate TaxAmount. Example:
            // quantity 10 and TaxAmount 15 with entries of 4 and 6 give ratios 0.4 and 0.6 and
            // taxes 6 and 9. A zero line quantity sets the ratio to 0 instead of dividing by zero,
            // so every split's tax becomes 0. An entry with no positive quantity gives ratio 1 and
            // the full tax.
            var ratio = line.Quantity == 0m ? 0m : trackedQuantity / line.Quantity;
            yield return new PurchaseInvoiceLineRecord
            {
                Id = Guid.NewGuid().ToString("N"),
                ItemId = line.ItemId,
                ItemCode = line.ItemCode,
                ItemType = line.ItemType,
                ArabicName = line.ArabicName,
                GroupId = line.GroupId,
                GroupName = line.GroupName,
                BrandId = line.BrandId,
                BrandName = line.BrandName,
                Variant1Id = line.Variant1Id,
                Variant1Name = line.Variant1Name,
                Variant1ValueId = string.IsNullOrWhiteSpace(tracking.Variant1ValueId) ? line.Variant1ValueId : tracking.Variant1ValueId,
                Variant1ValueName = string.IsNullOrWhiteSpace(tracking.Variant1ValueName) ? line.Variant1ValueName : tracking.Variant1ValueName,
                Variant2Id = line.Variant2Id,
                Variant2Name = line.Variant2Name,
                Variant2ValueId = string.IsNullOrWhiteSpace(tracking.Variant2ValueId) ? line.Variant2ValueId : tracking.Variant2ValueId,
                Variant2ValueName = string.IsNullOrWhiteSpace(tracking.Variant2ValueName) ? line.Variant2ValueName : tracking.Variant2ValueName,
                Barcode = line.Barcode,
                UnitId = line.UnitId,
                UnitCode = line.UnitCode,
                UnitName = line.UnitName,
                Factor = line.Factor,
                AvailableQuantityUnit = line.AvailableQuantityUnit,
                Quantity = trackedQuantity,
                Cost = line.Cost,
                DiscountAmount = line.DiscountAmount,
                DiscountPercent = line.DiscountPercent,
                TaxId = line.TaxId,
                TaxName = line.TaxName,
                TaxType = line.TaxType,
                TaxRate = line.TaxRate,
                TaxAmount = line.TaxAmount * ratio,
                TrackingEntries = new()
                {
                    tracking
                }
            };
        }
    }

    /// <summary>
    /// Splits one sales record with the same field copying, quantity rule and tax proration as
    /// SplitPurchaseLine.
    /// </summary>
    private static IEnumerable<SalesInvoiceLineRecord> SplitSalesLine(SalesInvoiceLineRecord line)
    {
        if (!TrackingTypeHelper.RequiresTracking(line.ItemType) || line.TrackingEntries.Count <= 1)
        {
            yield return line;
            yield break;
        }

        foreach (var tracking in line.TrackingEntries)
        {
            var trackedQuantity = tracking.Quantity > 0m ? tracking.Quantity : line.Quantity;
            // Zero line quantity again gives ratio 0 and zero tax on every split.
            var ratio = line.Quantity == 0m ? 0m : trackedQuantity / line.Quantity;
            yield return new SalesInvoiceLineRecord
            {
                Id = Guid.NewGuid().ToString("N"),
                ItemId = line.ItemId,
                ItemCode = line.ItemCode,
                ItemType = line.ItemType,
                ArabicName = line.ArabicName,
                GroupId = line.GroupId,
                GroupName = line.GroupName,
                BrandId = line.BrandId,
                BrandName = line.BrandName,
                Variant1Id = line.Variant1Id,
                Variant1Name = line.Variant1Name,
                Variant1ValueId = string.IsNullOrWhiteSpace(tracking.Variant1ValueId) ? line.Variant1ValueId : tracking.Variant1ValueId,
                Variant1ValueName = string.IsNullOrWhiteSpace(tracking.Variant1ValueName) ? line.Variant1ValueName : tracking.Variant1ValueName,
                Variant2Id = line.Variant2Id,
                Variant2Name = line.Variant2Name,
                Variant2ValueId = string.IsNullOrWhiteSpace(tracking.Variant2ValueId) ? line.Variant2ValueId : tracking.Variant2ValueId,
                Variant2ValueName = string.IsNullOrWhiteSpace(tracking.Variant2ValueName) ? line.Variant2ValueName : tracking.Variant2ValueName,
                Barcode = line.Barcode,
                UnitId = line.UnitId,
                UnitCode = line.UnitCode,
                UnitName = line.UnitName,
                Factor = line.Factor,
                AvailableQuantityUnit = line.AvailableQuantityUnit,
                Quantity = trackedQuantity,
                Cost = line.Cost,
                DiscountAmount = line.DiscountAmount,
                DiscountPercent = line.DiscountPercent,
                TaxId = line.TaxId,
                TaxName = line.TaxName,
                TaxType = line.TaxType,
                TaxRate = line.TaxRate,
                TaxAmount = line.TaxAmount * ratio,
                TrackingEntries = new()
                {
                    tracking
                }
            };
        }
    }

    /// <summary>
    /// View-model counterparts of the three record methods, with the same pass-through, quantity
    /// and tax rules. Unlike the record splits, no new Id is assigned, and Barcode comes from the
    /// entry when it has one.
    /// </summary>
    public static System.Collections.Generic.List<BeginningInventoryLineViewModel> SplitBeginningViewModels(
        System.Collections.Generic.IEnumerable<BeginningInventoryLineViewModel> lines)
    {
        return lines.SelectMany(SplitBeginningViewModel).ToList();
    }

    public static System.Collections.Generic.List<PurchaseInvoiceLineViewModel> SplitPurchaseViewModels(
        System.Collections.Generic.IEnumerable<PurchaseInvoiceLineViewModel> lines)
    {
        return lines.SelectMany(SplitPurchaseViewModel).ToList();
    }

    public static System.Collections.Generic.List<SalesInvoiceLineViewModel> SplitSalesViewModels(
        System.Collections.Generic.IEnumerable<SalesInvoiceLineViewModel> lines)
    {
        return lines.SelectMany(SplitSalesViewModel).ToList();
    }

    /// <summary>
    /// Splits one beginning-inventory view model; like the record version it copies Cost and
    /// changes only the quantity.
    /// </summary>
    private static IEnumerable<BeginningInventoryLineViewModel> SplitBeginningViewModel(
        BeginningInventoryLineViewModel line)
    {
        if (!TrackingTypeHelper.RequiresTracking(line.ItemType) || line.TrackingEntries.Count <= 1)
        {
            yield return line;
            yield break;
        }

        foreach (var tracking in line.TrackingEntries)
        {
            var trackedQuantity = tracking.Quantity > 0m ? tracking.Quantity : line.Quantity;
            // Barcode prefers the entry's own barcode when it is not blank, and no Id is set in
            // this initializer.
            var split = new BeginningInventoryLineViewModel
            {
                ItemId = line.ItemId,
                ItemCode = line.ItemCode,
                ItemType = line.ItemType,
                ArabicName = line.ArabicName,
                GroupId = line.GroupId,
                GroupName = line.GroupName,
                BrandId = line.BrandId,
                BrandName = line.BrandName,
                Variant1Id = line.Variant1Id,
                Variant1Name = line.Variant1Name,
                Variant1ValueId = string.IsNullOrWhiteSpace(tracking.Variant1ValueId) ? line.Variant1ValueId : tracking.Variant1ValueId,
                Variant1ValueName = string.IsNullOrWhiteSpace(tracking.Variant1ValueName) ? line.Variant1ValueName : tracking.Variant1ValueName,
                Variant2Id = line.Variant2Id,
                Variant2Name = line.Variant2Name,
                Variant2ValueId = string.IsNullOrWhiteSpace(tracking.Variant2ValueId) ? line.Variant2ValueId : tracking.Variant2ValueId,
                Variant2ValueName = string.IsNullOrWhiteSpace(tracking.Variant2ValueName) ? line.Variant2ValueName : tracking.Variant2ValueName,
                Barcode = string.IsNullOrWhiteSpace(tracking.Barcode) ? line.Barcode : tracking.Barcode,
                UnitId = line.UnitId,
                UnitCode = line.UnitCode,
                UnitName = line.UnitName,
                Factor = line.Factor,
                Quantity = trackedQuantity,
                Cost = line.Cost
            };
            // The single entry is added to the split's existing TrackingEntries collection after
            // construction instead of being assigned in the initializer.
            split.TrackingEntries.Add(tracking);
            yield return split;
        }
    }

    /// <summary>
    /// Splits one purchase view model with the same ratio-based TaxAmount as SplitPurchaseLine;
    /// discount fields are copied whole.
    /// </summary>
    private static IEnumerable<PurchaseInvoiceLineViewModel> SplitPurchaseViewModel(
        PurchaseInvoiceLineViewModel line)
    {
        if (!TrackingTypeHelper.RequiresTracking(line.ItemType) || line.TrackingEntries.Count <= 1)
        {
            yield return line;
            yield break;
        }

        foreach (var tracking in line.TrackingEntries)
        {
            var trackedQuantity = tracking.Quantity > 0m ? tracking.Quantity : line.Quantity;
            // Same ratio as the record split: trackedQuantity over line quantity, or 0 when the
            // line quantity is 0.
            var ratio = line.Quantity == 0m ? 0m : trackedQuantity / line.Quantity;
            var split = new PurchaseInvoiceLineViewModel
            {
                ItemId = line.ItemId,
                ItemCode = line.ItemCode,
                ItemType = line.ItemType,
                ArabicName = line.ArabicName,
                GroupId = line.GroupId,
                GroupName = line.GroupName,
                BrandId = line.BrandId,
                BrandName = line.BrandName,
                Variant1Id = line.Variant1Id,
                Variant1Name = line.Variant1Name,
                Variant1ValueId = string.IsNullOrWhiteSpace(tracking.Variant1ValueId) ? line.Variant1ValueId : tracking.Variant1ValueId,
                Variant1ValueName = string.IsNullOrWhiteSpace(tracking.Variant1ValueName) ? line.Variant1ValueName : tracking.Variant1ValueName,
                Variant2Id = line.Variant2Id,
                Variant2Name = line.Variant2Name,
                Variant2ValueId = string.IsNullOrWhiteSpace(tracking.Variant2ValueId) ? line.Variant2ValueId : tracking.Variant2ValueId,
                Variant2ValueName = string.IsNullOrWhiteSpace(tracking.Variant2ValueName) ? line.Variant2ValueName : tracking.Variant2ValueName,
                Barcode = string.IsNullOrWhiteSpace(tracking.Barcode) ? line.Barcode : tracking.Barcode,
                UnitId = line.UnitId,
                UnitCode = line.UnitCode,
                UnitName = line.UnitName,
                Factor = line.Factor,
                AvailableQuantityUnit = line.AvailableQuantityUnit,
                Quantity = trackedQuantity,
                Cost = line.Cost,
                DiscountAmount = line.DiscountAmount,
                DiscountPercent = line.DiscountPercent,
                TaxId = line.TaxId,
                TaxName = line.TaxName,
                TaxType = line.TaxType,
                TaxRate = line.TaxRate,
                TaxAmount = line.TaxAmount * ratio
            };
            // The unit and tax choice lists are filled entry by entry from the source, in order,
            // so the split offers the same choices as the line it came from.
            foreach (var unit in line.AvailableUnits) split.AvailableUnits.Add(unit);
            foreach (var tax in line.AvailableTaxes) split.AvailableTaxes.Add(tax);
            // Added last, so each split ends up holding only its own tracking entry.
            split.TrackingEntries.Add(tracking);
            yield return split;
        }
    }

    /// <summary>
    /// Sales view-model counterpart of SplitPurchaseViewModel, with the same copying, choice lists
    /// and tax proration.
    /// </summary>
    private static IEnumerable<SalesInvoiceLineViewModel> SplitSalesViewModel(
        SalesInvoiceLineViewModel line)
    {
        if (!TrackingTypeHelper.RequiresTracking(line.ItemType) || line.TrackingEntries.Count <= 1)
        {
            yield return line;
            yield break;
        }

        foreach (var tracking in line.TrackingEntries)
        {
            var trackedQuantity = tracking.Quantity > 0m ? tracking.Quantity : line.Quantity;
            var ratio = line.Quantity == 0m ? 0m : trackedQuantity / line.Quantity;
            var split = new SalesInvoiceLineViewModel
            {
                ItemId = line.ItemId,
                ItemCode = line.ItemCode,
                ItemType = line.ItemType,
                ArabicName = line.ArabicName,
                GroupId = line.GroupId,
                GroupName = line.GroupName,
                BrandId = line.BrandId,
                BrandName = line.BrandName,
                Variant1Id = line.Variant1Id,
                Variant1Name = line.Variant1Name,
                Variant1ValueId = string.IsNullOrWhiteSpace(tracking.Variant1ValueId) ? line.Variant1ValueId : tracking.Variant1ValueId,
                Variant1ValueName = string.IsNullOrWhiteSpace(tracking.Variant1ValueName) ? line.Variant1ValueName : tracking.Variant1ValueName,
                Variant2Id = line.Variant2Id,
                Variant2Name = line.Variant2Name,
                Variant2ValueId = string.IsNullOrWhiteSpace(tracking.Variant2ValueId) ? line.Variant2ValueId : tracking.Variant2ValueId,
                Variant2ValueName = string.IsNullOrWhiteSpace(tracking.Variant2ValueName) ? line.Variant2ValueName : tracking.Variant2ValueName,
                Barcode = string.IsNullOrWhiteSpace(tracking.Barcode) ? line.Barcode : tracking.Barcode,
                UnitId = line.UnitId,
                UnitCode = line.UnitCode,
                UnitName = line.UnitName,
                Factor = line.Factor,
                AvailableQuantityUnit = line.AvailableQuantityUnit,
                Quantity = trackedQuantity,
                Cost = line.Cost,
                DiscountAmount = line.DiscountAmount,
                DiscountPercent = line.DiscountPercent,
                TaxId = line.TaxId,
                TaxName = line.TaxName,
                TaxType = line.TaxType,
                TaxRate = line.TaxRate,
                TaxAmount = line.TaxAmount * ratio
            };
            // Copies the same unit and tax choices as the purchase view-model split.
            foreach (var unit in line.AvailableUnits) split.AvailableUnits.Add(unit);
            foreach (var tax in line.AvailableTaxes) split.AvailableTaxes.Add(tax);
            split.TrackingEntries.Add(tracking);
            yield return split;
        }
    }
}

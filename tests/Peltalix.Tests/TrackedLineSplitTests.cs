/*
 * Checks that TrackedLineSplitHelper turns sales, purchase and beginning-inventory lines with
 * several tracking entries into one line per entry. Tax is shared by each entry's quantity, and
 * cost stays on every piece. Single-entry lines are returned as the same objects, and so is the
 * line typed "تام", which these tests treat as untracked.
 */
using Peltalix.Desktop.Models;
using Xunit;

namespace Peltalix.Tests;

public class TrackedLineSplitTests
{
    /// <summary>
    /// Builds a tracking entry that carries only a quantity and a serial, which is all the split
    /// reads in these tests.
    /// </summary>
    private static BeginningInventoryTrackingRecord Entry(decimal quantity, string serial) => new() { Quantity = quantity, SerialNumber = serial };

    [Fact]
    public void SplitSalesLines_GivesOneLinePerEntryWithItsShareOfTheTax()
    {
        var line = new SalesInvoiceLineRecord
        {
            ItemType = "صلاحية",
            Quantity = 12m,
            Cost = 5m,
            TaxAmount = 24m,
            TrackingEntries = new() { Entry(3m, "A"), Entry(9m, "B") }
        };

        var split = TrackedLineSplitHelper.SplitSalesLines(new[] { line });

        Assert.Equal(2, split.Count);
        Assert.Equal(new[] { 3m, 9m }, split.Select(x => x.Quantity));
        // Tax follows each entry's share of the 12 units: 24 × 3/12 = 6 and 24 × 9/12 = 18.
        Assert.Equal(new[] { 6m, 18m }, split.Select(x => x.TaxAmount));
        Assert.All(split, x => Assert.Single(x.TrackingEntries));
        // The split lines need distinct Ids even though both come from one line.
        Assert.NotEqual(split[0].Id, split[1].Id);
    }

    [Fact]
    public void SplitPurchaseLines_LeavesUntrackedAndSingleEntryLinesAsTheyAre_AndAZeroEntryTakesTheWholeLine()
    {
        var untracked = new PurchaseInvoiceLineRecord { ItemType = "تام", Quantity = 5m, TrackingEntries = new() { Entry(2m, "A"), Entry(3m, "B") } };
        var single = new PurchaseInvoiceLineRecord { ItemType = "سيريال", Quantity = 1m, TrackingEntries = new() { Entry(1m, "S1") } };
        var zeroEntry = new PurchaseInvoiceLineRecord { ItemType = "سيريال", Quantity = 4m, TaxAmount = 8m, TrackingEntries = new() { Entry(0m, "Z"), Entry(1m, "S2") } };

        var split = TrackedLineSplitHelper.SplitPurchaseLines(new[] { untracked, single, zeroEntry });

        // Assert.Same checks that lines needing no split are returned as the original instances,
        // not copies.
        Assert.Same(untracked, split[0]);
        Assert.Same(single, split[1]);
        // The entry with quantity 0 takes the whole line's quantity 4 and tax 8.
        Assert.Equal(4m, split[2].Quantity);
        Assert.Equal(8m, split[2].TaxAmount);
        // The entry for 1 of the line's 4 units gets 8 × 1/4 = 2 of the tax.
        Assert.Equal(2m, split[3].TaxAmount);
    }

    [Fact]
    public void SplitBeginningLines_KeepsTheCostOnEachEntryLine_SoTheVoucherTotalsStayTheSame()
    {
        var line = new BeginningInventoryLineRecord
        {
            ItemType = "صلاحية",
            Quantity = 5m,
            Cost = 4m,
            TrackingEntries = new() { Entry(2m, "A"), Entry(3m, "B") }
        };

        var split = TrackedLineSplitHelper.SplitBeginningLines(new[] { line });

        Assert.Equal(new[] { 2m, 3m }, split.Select(x => x.Quantity));
        Assert.All(split, x => Assert.Equal(4m, x.Cost));
        // With cost 4 on the 2- and 3-unit lines, the line totals add back up to the original
        // 5-unit line's total.
        Assert.Equal(line.Total, split.Sum(x => x.Total));
        Assert.Equal(new[] { "A", "B" }, split.Select(x => Assert.Single(x.TrackingEntries).SerialNumber));
    }
}

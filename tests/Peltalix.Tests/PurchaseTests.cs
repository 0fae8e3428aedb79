/*
 * Checks how purchase lines convert to base units, and how purchase return lines clamp the
 * quantity returned and build their record totals and tracking entries.
 */
using Peltalix.Desktop.Models;
using Xunit;

namespace Peltalix.Tests;

public class PurchaseTests
{
    [Theory]
    [InlineData(3, 120, 12, 36, 10)]
    [InlineData(2, 50, 0, 2, 50)]
    public void InvoiceLine_StocksInBaseUnitsAtTheCostPerBaseUnit(decimal quantity, decimal cost, decimal factor, decimal baseQuantity, decimal baseCost)
    {
        var line = new PurchaseInvoiceLineRecord { Quantity = quantity, Cost = cost, Factor = factor };

        Assert.Equal(baseQuantity, line.BaseQuantity);
        Assert.Equal(baseCost, line.BaseCost);
        Assert.Equal(quantity * cost, line.BaseTotal);
    }

    [Theory]
    [InlineData(-2, 0)]
    [InlineData(3, 3)]
    [InlineData(12, 8)]
    public void ReturnLine_HoldsTheReturnedQuantityBetweenZeroAndWhatIsLeftOnTheInvoice(decimal entered, decimal expected)
    {
        // The upper limit is the remaining 8, not the original 10, and negative entries become 0.
        var line = new PurchaseReturnLineViewModel { OriginalQuantity = 10m, RemainingQuantity = 8m, Cost = 10m };

        line.ReturnedQuantity = entered;

        Assert.Equal(expected, line.ReturnedQuantity);
        Assert.Equal(expected, line.ToRecord().ReturnedQuantity);
    }

    [Fact]
    public void ReturnLine_RecordCarriesTheTotalsAndOnlyTheReturnedTrackedQuantity()
    {
        // Before tax is 3×(10−1)=27. Tax is 14% of the gross 3×10=30, which is 4.2, so the total
        // is 31.2. Tracking entries are used in order until 3 is reached: all 2 from A, then 1
        // from B.
        var line = new PurchaseReturnLineViewModel
        {
            RemainingQuantity = 7m,
            Cost = 10m,
            DiscountPerUnit = 1m,
            TaxId = "vat",
            TaxName = "ضريبة القيمة المضافة",
            TaxType = "نسبة",
            TaxRate = 14m,
            TrackingEntries = new() { new() { SerialNumber = "A", Quantity = 2m }, new() { SerialNumber = "B", Quantity = 5m } },
            ReturnedQuantity = 3m
        };

        var record = line.ToRecord();

        Assert.Equal(27m, record.BeforeTaxTotal);
        Assert.Equal(4.2m, record.TaxAmount);
        Assert.Equal(31.2m, record.ReturnLineTotal);
        Assert.Equal(new[] { ("A", 2m), ("B", 1m) }, record.TrackingEntries.Select(x => (x.SerialNumber, x.Quantity)));

        // The fixed tax of 5 applies once for the line, not 5×3.
        line.TaxType = "مبلغ ثابت";
        line.TaxRate = 5m;
        Assert.Equal(5m, line.ToRecord().TaxAmount);
    }
}

/*
 * Checks the totals that purchase and sales line view models derive after ApplyTax and ApplyUnit.
 * Purchase lines tax the net after discount, and sales lines tax the gross. ToRecord must carry
 * the same net after tax.
 */
using Peltalix.Desktop.Models;
using Xunit;

namespace Peltalix.Tests;

public class LineTotalsTests
{
    private static TaxRecord Tax(string type, decimal rate) => new() { ArabicName = "ضريبة", TaxType = type, Rate = rate };

    [Fact]
    public void PurchaseLine_CapsTheDiscountAtCostAndTaxesTheNetAfterDiscount()
    {
        // Gross is 10×20=200. The discount is 2×10=20 plus 10% of 200=20, which is 40, leaving
        // 160. Tax is 14% of 160=22.4 and withholding is 1% of 160=1.6, so the net after tax is
        // 160+22.4−1.6=180.8.
        var line = new PurchaseInvoiceLineViewModel { Quantity = 10m, Cost = 20m, DiscountAmount = 2m, DiscountPercent = 10m, WithholdingTaxRate = 1m };
        line.ApplyTax(Tax("نسبة", 14m));

        Assert.Equal(200m, line.Gross);
        Assert.Equal(40m, line.LineDiscount);
        Assert.Equal(160m, line.NetBeforeTax);
        Assert.Equal(22.4m, line.TaxAmount);
        Assert.Equal(1.6m, line.WithholdingTaxAmount);
        Assert.Equal(180.8m, line.NetAfterTax);

        // 95% of 200 is 190, and 190 plus 20 is 210, more than the gross. The net is held at 0, so
        // the tax is 0.
        line.DiscountPercent = 95m;
        Assert.Equal(0m, line.NetBeforeTax);
        Assert.Equal(0m, line.TaxAmount);
    }

    [Fact]
    public void PurchaseLine_ChangingUnitKeepsTheCostPerBaseUnit()
    {
        var line = new PurchaseInvoiceLineViewModel { Quantity = 1m, Cost = 5m };
        // Cost goes from 5 per piece to 5×12=60 per box, and the 60 passed in becomes 60/12=5
        // boxes available.
        line.ApplyUnit(new ItemUnitLookupOption { UnitId = "box", ArabicName = "كرتونة", Factor = 12m }, 60m);

        Assert.Equal(60m, line.Cost);
        Assert.Equal(5m, line.AvailableQuantityUnit);
        Assert.Equal(line.NetAfterTax, line.ToRecord().NetAfterTax);
    }

    [Fact]
    public void SalesLine_TaxesTheGrossAndAddsAFixedTaxOncePerLine()
    {
        // Gross is 4×50=200, and the discount of 5×4=20 leaves 180. Tax is 14% of the gross, 28,
        // and withholding is 1% of 180, 1.8. The net after tax is 180+28−1.8=206.2.
        var line = new SalesInvoiceLineViewModel { Quantity = 4m, Cost = 50m, DiscountAmount = 5m, WithholdingTaxRate = 1m };
        line.ApplyTax(Tax("نسبة", 14m));

        Assert.Equal(200m, line.Gross);
        Assert.Equal(180m, line.NetAfterDiscount);
        Assert.Equal(28m, line.TaxAmount);
        Assert.Equal(1.8m, line.WithholdingTaxAmount);
        Assert.Equal(206.2m, line.NetAfterTax);

        // A fixed tax of 7 is added once for the line, not once per unit.
        line.ApplyTax(Tax("مبلغ ثابت", 7m));
        Assert.Equal(7m, line.TaxAmount);

        line.ApplyTax(Tax("نسبة", 0m));
        Assert.Equal(0m, line.TaxAmount);
        Assert.Equal(line.NetAfterTax, line.ToRecord().NetAfterTax);
    }
}

/*
 * Checks how sales return lines clamp the returned quantity and build record totals, tax and
 * tracking entries. It also checks that saving electronic invoice settings back to the test
 * environment resets the Egypt endpoints and turns off real submission.
 */
using Peltalix.Desktop;
using Peltalix.Desktop.Models;
using Peltalix.Desktop.Services;
using Xunit;

namespace Peltalix.Tests;

public class SalesTests
{
    [Theory]
    [InlineData(-1, 0)]
    [InlineData(4, 4)]
    [InlineData(9, 6)]
    public void ReturnLine_ReturnsNoMoreThanIsLeftOfTheSoldQuantity(decimal entered, decimal expected)
    {
        // 10 sold, 4 already taken back by an earlier return.
        var line = new SalesReturnLineViewModel { OriginalQuantity = 10m, RemainingQuantity = 6m, Price = 10m };

        // −1 becomes 0, and 9 is held at the remaining 6.
        line.ReturnedQuantity = entered;

        Assert.Equal(expected, line.ReturnedQuantity);
        Assert.Equal(expected, line.ToRecord().ReturnedQuantity);
    }

    [Fact]
    public void ReturnLine_TaxesTheReturnedGrossAndCarriesOnlyTheReturnedTrackedQuantity()
    {
        // The same figures as the purchase return apply: 27 before tax, 14% of the gross 30 is
        // 4.2, and 31.2 in total. Tracking takes 2 from A and 1 from B.
        var line = new SalesReturnLineViewModel
        {
            RemainingQuantity = 7m,
            Price = 10m,
            DiscountPerUnit = 1m,
            TaxId = "vat",
            TaxName = "ضريبة القيمة المضافة",
            TaxType = "نسبة",
            TaxRate = 14m,
            TrackingEntries = new() { new() { OperationNumber = "A", Quantity = 2m }, new() { OperationNumber = "B", Quantity = 5m } },
            ReturnedQuantity = 3m
        };

        var record = line.ToRecord();

        Assert.Equal(27m, record.BeforeTaxTotal);
        Assert.Equal(4.2m, record.TaxAmount);
        Assert.Equal(31.2m, record.ReturnLineTotal);
        Assert.Equal(new[] { ("A", 2m), ("B", 1m) }, record.TrackingEntries.Select(x => (x.OperationNumber, x.Quantity)));

        line.TaxType = "مبلغ ثابت";
        line.TaxRate = 5m;
        Assert.Equal(5m, line.ToRecord().TaxAmount);

        // This tax name alone brings the tax to 0, even though the type and rate are still set.
        line.TaxName = "بدون ضريبة";
        Assert.Equal(0m, line.ToRecord().TaxAmount);
    }

    [Fact]
    public void ElectronicInvoiceSettings_SwitchingEgyptBackToTest_LeavesTheProductionServiceAndRealSubmission()
    {
        // The settings round-trip through storage. Save is called after setting production and
        // again after switching back, and a fresh Load shows the result.
        var service = new ElectronicInvoiceSettingsService();
        var settings = service.Load();
        settings.Egypt.Environment = "حقيقي";
        service.Save(settings);

        settings.Egypt.Environment = "تجربة";
        service.Save(settings);

        var egypt = service.Load().Egypt;
        // After switching back to test, both endpoints are the test environment ones and real
        // submission is off, even though production had been saved before.
        Assert.Equal("https://api.preprod.invoicing.eta.gov.eg/api/v1/documentsubmissions", egypt.SubmitEndpoint);
        Assert.Equal("https://id.preprod.eta.gov.eg/connect/token", egypt.TokenEndpoint);
        Assert.False(egypt.EnableRealSubmit);
    }
}

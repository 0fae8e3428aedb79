/*
 * Checks the text BuildQrValue writes for a restaurant table, and how
 * AppSettingsService.ReadWeightBarcode splits a scale label into item barcode and weight under the
 * given settings.
 */
using Peltalix.Desktop.Models;
using Peltalix.Desktop.Services;
using Xunit;

namespace Peltalix.Tests;

public class PointOfSaleTests
{
    [Fact]
    public void TableQrValue_ListsTheTrimmedFieldsInTheirFixedOrderAfterTheTablePrefix()
    {
        var table = new RestaurantTableRecord
        {
            TableNumber = " 7 ",
            ArabicName = " طاولة الحديقة",
            EnglishName = "Garden ",
            ArabicLocation = "التراس",
            EnglishLocation = " Terrace ",
            ChairsCount = 4
        };

        // Each field is trimmed, the fields are joined with "|" after "TABLE", and the chair count
        // comes last.
        Assert.Equal("TABLE|7|طاولة الحديقة|Garden|التراس|Terrace|4", table.BuildQrValue());
    }

    [Fact]
    public void WeightBarcode_ReadsTheItemBarcodeAndTheWeightOverTheFactor_AndNothingThatIsNotAScaleLabel()
    {
        // A scale label here is 7 barcode digits followed by 5 weight digits, divided by 1000.
        var settings = new AppSettings { UseWeightBarcodeInSales = true, WeightBarcodeLength = 7, WeightPortionLength = 5, WeightDivisionFactor = 1000 };

        // "2000012" is the item barcode, and "01250" is 1250/1000=1.25.
        Assert.Equal(("2000012", 1.25m), AppSettingsService.ReadWeightBarcode(settings, "200001201250"));
        // An ordinary 13-digit product barcode, and a code whose weight part is not all digits.
        Assert.Null(AppSettingsService.ReadWeightBarcode(settings, "6221234567890"));
        Assert.Null(AppSettingsService.ReadWeightBarcode(settings, "20000121.250"));

        // With the setting off, even a well-formed scale label returns null.
        settings.UseWeightBarcodeInSales = false;
        Assert.Null(AppSettingsService.ReadWeightBarcode(settings, "200001201250"));
    }
}

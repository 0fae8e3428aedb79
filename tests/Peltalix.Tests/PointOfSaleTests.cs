using Peltalix.Desktop.Models;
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

        Assert.Equal("TABLE|7|طاولة الحديقة|Garden|التراس|Terrace|4", table.BuildQrValue());
    }
}

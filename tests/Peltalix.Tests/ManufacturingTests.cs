/*
 * Checks that a recipe line's required quantity is its quantity raised by its waste percentage.
 */
using Peltalix.Desktop.Models;
using Xunit;

namespace Peltalix.Tests;

public class ManufacturingTests
{
    [Fact]
    public void RecipeLine_NeedsItsQuantityPlusTheWasteShare()
    {
        var line = new ManufacturingRecipeLineRecord { Quantity = 10m, WastePercent = 5m };
        // 10 plus 5% of 10 is 10.5.
        Assert.Equal(10.5m, line.RequiredQuantity);

        line.WastePercent = 0m;
        Assert.Equal(10m, line.RequiredQuantity);
    }
}

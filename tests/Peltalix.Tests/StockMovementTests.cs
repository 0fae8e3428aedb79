/*
 * Each test builds selection rows with SalesTrackingSelection.BuildRows from availability options
 * and any earlier choices, then marks or fills quantities on those rows. The tests then read
 * SelectedTotal, Validate and ToEntries over the same rows. Validate returns null when the
 * selection is acceptable.
 */
using Peltalix.Desktop.Models;
using Xunit;

namespace Peltalix.Tests;

/// <summary>
/// The rules of picking tracked stock (serials, operation numbers, expiry dates, variants) for a
/// sold, transferred or damaged quantity, as the sales tracking window applies them.
/// </summary>
public class StockMovementTests
{
    private const string Expiry = "صلاحية";
    private const string Serial = "سيريال";

    /// <summary>
    /// Each expiry option is dated the first of its month and carries the balance given.
    /// </summary>
    private static SalesTrackingAvailabilityOption ExpiryOption(int year, int month, decimal available) =>
        new() { TrackingType = Expiry, ExpiryDate = new DateTime(year, month, 1), AvailableQuantity = available };

    /// <summary>
    /// A serial option always has a balance of exactly one piece.
    /// </summary>
    private static SalesTrackingAvailabilityOption SerialOption(string serial) =>
        new() { TrackingType = Serial, SerialNumber = serial, AvailableQuantity = 1m };

    [Fact]
    public void TickedSerials_CountOnePieceEach_AndEntriesHoldOneEach()
    {
        // Passing null means there are no earlier choices, so every row starts unselected.
        var rows = SalesTrackingSelection.BuildRows(Serial, new[] { SerialOption("A1"), SerialOption("A2"), SerialOption("A3") }, null);

        rows[0].IsSelected = true;
        rows[1].IsSelected = true;
        var entries = SalesTrackingSelection.ToEntries(Serial, rows);

        // Two ticked serials total 2, and each entry holds 1. A required quantity of 3 fails
        // because only two are ticked.
        Assert.Equal(2m, SalesTrackingSelection.SelectedTotal(Serial, rows));
        Assert.Equal(new[] { "A1", "A2" }, entries.Select(e => e.SerialNumber));
        Assert.All(entries, e => Assert.Equal(1m, e.Quantity));
        Assert.Null(SalesTrackingSelection.Validate(Serial, 2m, rows));
        Assert.NotNull(SalesTrackingSelection.Validate(Serial, 3m, rows));
    }

    /// <summary>
    /// The balances are 2 for the first row and 4 for the second.
    /// </summary>
    [Theory]
    [InlineData(5, 2, 3, true)]   // 2 + 3 covers 5, each within its balance (2 and 4)
    [InlineData(5, 3, 2, false)]  // 3 is more than the first value holds
    [InlineData(5, 2, 2, false)]  // the total falls short of the required quantity
    [InlineData(5, 2, -1, false)] // a negative pick
    [InlineData(0, 1, 0, true)]   // no required quantity: the pick sets it
    [InlineData(0, 0, 0, false)]  // nothing picked
    public void Validate_ChecksEachPickAgainstItsBalance_AndTheTotalAgainstTheRequiredQuantity(
        decimal required, decimal first, decimal second, bool valid)
    {
        var rows = SalesTrackingSelection.BuildRows(Expiry, new[] { ExpiryOption(2025, 1, 2m), ExpiryOption(2025, 6, 4m) }, null);
        rows[0].SelectedQuantity = first;
        rows[1].SelectedQuantity = second;

        // Each pick must lie between 0 and its row's balance, and the total must equal the
        // required quantity when one is set. When the required quantity is 0, any positive total
        // is accepted.
        Assert.Equal(valid, SalesTrackingSelection.Validate(Expiry, required, rows) is null);
    }

    [Fact]
    public void EarlierChoice_IsShownAgainOnItsValue_AndEntriesCarryTheVariantFields()
    {
        var options = new[]
        {
            new SalesTrackingAvailabilityOption { TrackingType = "متغير واحد", Variant1Id = "v1", Variant1Name = "اللون", Variant1ValueId = "red", Variant1ValueName = "أحمر", Barcode = "111", AvailableQuantity = 5m },
            new SalesTrackingAvailabilityOption { TrackingType = "متغير واحد", Variant1Id = "v1", Variant1Name = "اللون", Variant1ValueId = "blue", Variant1ValueName = "أزرق", Barcode = "222", AvailableQuantity = 5m }
        };
        var earlier = new[]
        {
            new BeginningInventoryTrackingRecord { TrackingType = "متغير واحد", Variant1ValueId = "blue", Variant1ValueName = "أزرق", Quantity = 3m },
            new BeginningInventoryTrackingRecord { TrackingType = "متغير واحد", Variant1ValueId = "green", Variant1ValueName = "أخضر", Quantity = 1m }
        };

        // Earlier choices are matched to options by variant value. Blue gets its 3, green has no
        // option and is dropped, and red stays at 0.
        var rows = SalesTrackingSelection.BuildRows("متغير واحد", options, earlier);
        // Only rows with a quantity become entries. The entry takes its variant ids, names and
        // barcode "222" from the matched option.
        var entry = Assert.Single(SalesTrackingSelection.ToEntries("متغير واحد", rows));

        Assert.Equal(new[] { 0m, 3m }, rows.Select(r => r.SelectedQuantity));
        Assert.Equal(("v1", "اللون", "blue", "أزرق", "222", 3m),
            (entry.Variant1Id, entry.Variant1Name, entry.Variant1ValueId, entry.Variant1ValueName, entry.Barcode, entry.Quantity));
    }
}

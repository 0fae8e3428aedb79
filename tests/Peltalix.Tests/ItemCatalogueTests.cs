/*
 * Tests ItemCardRules against one valid item that each case breaks in a single way. Validate
 * returns null when the item passes, or else the message for the rule it broke. The file also
 * checks unit cost derivation and barcode splitting into the unit's ten barcode slots.
 */
using Peltalix.Desktop.Models;
using Xunit;

namespace Peltalix.Tests;

public class ItemCatalogueTests
{
    /// <summary>
    /// The valid item has piece as its base unit with factor 1, box as the single default unit with
    /// factor 12, different barcodes on each unit, and a minimum of 5 below a maximum of 50.
    /// </summary>
    private static ItemRecord ValidItem() => new()
    {
        Id = "item",
        Code = "0007",
        ArabicName = "عصير",
        ItemType = "تام",
        BaseUnitCost = 2.5m,
        MinimumQty = 5,
        MaximumQty = 50,
        Units =
        {
            new ItemUnitRecord { UnitId = "piece", Factor = 1m, Barcode1 = "111" },
            new ItemUnitRecord { UnitId = "box", Factor = 12m, IsDefault = true, Barcode1 = "222" }
        }
    };

    [Fact]
    public void Validate_AcceptsAValidItem_AndItsOwnSavedCopyDoesNotClashWithItsCode()
    {
        // A stored record with the same Id and code does not count as a code clash; only another
        // Id sharing the code does.
        var savedCopy = new ItemRecord { Id = "item", Code = "0007" };

        Assert.Null(ItemCardRules.Validate(ValidItem(), new[] { savedCopy }));
    }

    [Theory]
    [InlineData("code of another item", "كود الصنف مستخدم مع صنف آخر.")]
    [InlineData("minimum above maximum", "الحد الأدنى أكبر من الحد الأقصى.")]
    [InlineData("same unit twice", "لا يمكن تكرار نفس الوحدة في الصنف.")]
    [InlineData("factor below one", "معامل الوحدة لا يقل عن 1.")]
    [InlineData("no base unit", "يجب أن تكون للصنف وحدة صغرى معاملها 1.")]
    [InlineData("two default units", "لا يمكن تحديد أكثر من وحدة افتراضية.")]
    [InlineData("barcode on two units", "الباركود 111 مكرر في وحدات الصنف.")]
    [InlineData("second variant same as first", "اختر متغيراً ثانياً مختلفاً عن المتغير الأول.")]
    [InlineData("bundle without components", "الصنف التجميعي يحتاج إلى مكون واحد على الأقل.")]
    [InlineData("bundle holding itself", "لا يمكن أن يكون الصنف مكوناً لنفسه.")]
    [InlineData("component without quantity", "كمية كل مكون يجب أن تكون أكبر من صفر.")]
    public void Validate_RefusesAnItemThatBreaksARule(string rule, string expected)
    {
        var item = ValidItem();
        // The other item holds code "0008", which the first case reuses.
        var others = new List<ItemRecord> { new() { Id = "other", Code = "0008" } };
        switch (rule)
        {
            // The padded code still clashes, so codes are compared after trimming.
            case "code of another item": item.Code = " 0008 "; break;
            case "minimum above maximum": item.MinimumQty = 60; break;
            case "same unit twice": item.Units[1].UnitId = "piece"; break;
            case "factor below one": item.Units[1].Factor = 0.5m; break;
            // With factors 6 and 12, no unit has factor 1 left.
            case "no base unit": item.Units[0].Factor = 6m; break;
            case "two default units": item.Units[0].IsDefault = true; break;
            // The space is trimmed and the barcode matches across units and slots. The message
            // includes the duplicated barcode.
            case "barcode on two units": item.Units[1].Barcode3 = " 111"; break;
            case "second variant same as first":
                item.ItemType = "متغيرين";
                item.Variant1Id = item.Variant2Id = "color";
                break;
            case "bundle without components": item.ItemType = ItemCardRules.BundleItemType; break;
            case "bundle holding itself":
                item.ItemType = ItemCardRules.BundleItemType;
                item.BundleComponents.Add(new BundleComponentRecord { ItemId = "item", Quantity = 1 });
                break;
            case "component without quantity":
                item.ItemType = ItemCardRules.BundleItemType;
                item.BundleComponents.Add(new BundleComponentRecord { ItemId = "other", Quantity = 0 });
                break;
        }

        Assert.Equal(expected, ItemCardRules.Validate(item, others));
    }

    [Fact]
    public void UnitCost_IsTheBaseUnitCostTimesTheFactor()
    {
        var item = ValidItem();

        // Each unit's cost is 2.5 times its factor, so the piece costs 2.5 and the box costs
        // 2.5×12=30.
        ItemCardRules.ApplyBaseUnitCost(item);

        Assert.Equal(new[] { 2.5m, 30m }, item.Units.Select(unit => unit.Cost));
    }

    [Fact]
    public void Barcodes_AreSplitWithEnglishDigitsAndNoRepeats_AndFillTheTenSlotsInOrder()
    {
        // Commas, semicolons, newlines and spaces split the input. "١٢٣" normalises to a repeat of
        // "123", and "abc" repeats "ABC" without regard to case. The first spelling is kept.
        var barcodes = ItemCardRules.SplitBarcodes("١٢٣, 123 ;ABC\n abc  X");
        Assert.Equal(new[] { "123", "ABC", "X" }, barcodes);

        var unit = new ItemUnitRecord { Barcode1 = "old", Barcode5 = "old" };
        // The old values, including the one in Barcode5, are replaced; the new barcodes fill the
        // slots in order.
        ItemCardRules.SetBarcodes(unit, barcodes);
        Assert.Equal(new[] { "123", "ABC", "X" }, unit.GetBarcodes());

        var eleven = Enumerable.Range(1, 11).Select(n => n.ToString()).ToList();
        // Eleven barcodes do not fit the ten slots, so SetBarcodes throws.
        Assert.Throws<ArgumentException>(() => ItemCardRules.SetBarcodes(unit, eleven));
    }
}

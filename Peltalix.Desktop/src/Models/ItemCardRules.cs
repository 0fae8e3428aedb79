using System;
using System.Collections.Generic;
using System.Linq;
using Peltalix.Desktop.Services;

namespace Peltalix.Desktop.Models
{
    /// <summary>
    /// The rules the item editor applies to an item card before it is saved: unit factors and
    /// costs, the ten barcode slots of a unit, and the checks on codes, units, variants and bundle
    /// components.
    /// </summary>
    public static class ItemCardRules
    {
        public const string BundleItemType = "تجميعي";
        public const int MaxBarcodesPerUnit = 10;

        private static readonly char[] BarcodeSeparators = { ',', '،', ';', '\r', '\n', '\t', ' ' };

        /// <summary>
        /// Splits the barcodes typed for one unit, separated by commas, semicolons, spaces or new
        /// lines. Arabic-Indic digits become ASCII, blanks are dropped and a repeat of an earlier
        /// barcode (ignoring case) is dropped, so "١٢٣, 123" gives one "123".
        /// </summary>
        public static List<string> SplitBarcodes(string? text)
        {
            return EnglishDigitsService.NormalizeDigits(text)
                .Split(BarcodeSeparators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Writes the barcodes into slots 1 to 10 in order and empties the slots left over. More
        /// than ten barcodes is refused, since a unit has only ten slots.
        /// </summary>
        public static void SetBarcodes(ItemUnitRecord unit, IReadOnlyList<string> barcodes)
        {
            if (barcodes.Count > MaxBarcodesPerUnit)
            {
                throw new ArgumentException($"لا يمكن تسجيل أكثر من {MaxBarcodesPerUnit} باركود للوحدة الواحدة.", nameof(barcodes));
            }

            string Slot(int index) => index < barcodes.Count ? barcodes[index] : string.Empty;
            unit.Barcode1 = Slot(0);
            unit.Barcode2 = Slot(1);
            unit.Barcode3 = Slot(2);
            unit.Barcode4 = Slot(3);
            unit.Barcode5 = Slot(4);
            unit.Barcode6 = Slot(5);
            unit.Barcode7 = Slot(6);
            unit.Barcode8 = Slot(7);
            unit.Barcode9 = Slot(8);
            unit.Barcode10 = Slot(9);
        }

        /// <summary>
        /// Each unit's cost is the base unit cost times its factor, a factor below 1 counting as 1,
        /// the same as the items table and the items guide apply when the cost is edited there.
        /// </summary>
        public static void ApplyBaseUnitCost(ItemRecord item)
        {
            foreach (var unit in item.Units)
            {
                unit.Cost = item.BaseUnitCost * Math.Max(unit.Factor, 1m);
            }
        }

        /// <summary>
        /// Returns the first rule the item breaks, as the message shown to the user, or null when
        /// the item can be saved. otherItems are the saved items; the item's own saved copy (same
        /// Id) is skipped when codes are compared.
        /// </summary>
        public static string? Validate(ItemRecord item, IEnumerable<ItemRecord> otherItems)
        {
            var code = (item.Code ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(code))
                return "كود الصنف مطلوب.";

            if (otherItems.Any(other => !string.Equals(other.Id, item.Id, StringComparison.OrdinalIgnoreCase)
                    && string.Equals((other.Code ?? string.Empty).Trim(), code, StringComparison.OrdinalIgnoreCase)))
                return "كود الصنف مستخدم مع صنف آخر.";

            if (string.IsNullOrWhiteSpace(item.ArabicName))
                return "اسم الصنف العربي مطلوب.";

            if (string.IsNullOrWhiteSpace(item.ItemType))
                return "نوع الصنف مطلوب.";

            if (item.BaseUnitCost < 0)
                return "التكلفة لأصغر وحدة لا يمكن أن تكون سالبة.";

            if (item.MinimumQty < 0 || item.MaximumQty < 0)
                return "حد الطلب لا يمكن أن يكون سالباً.";

            if (item.MaximumQty > 0 && item.MinimumQty > item.MaximumQty)
                return "الحد الأدنى أكبر من الحد الأقصى.";

            var unitsError = ValidateUnits(item.Units);
            if (unitsError != null)
                return unitsError;

            if (TrackingTypeHelper.IsVariant(item.ItemType))
            {
                if (string.IsNullOrWhiteSpace(item.Variant1Id))
                    return "اختر المتغير الأول للصنف.";

                if (TrackingTypeHelper.IsVariantTwo(item.ItemType)
                    && (string.IsNullOrWhiteSpace(item.Variant2Id) || item.Variant2Id == item.Variant1Id))
                    return "اختر متغيراً ثانياً مختلفاً عن المتغير الأول.";
            }

            if (string.Equals(item.ItemType, BundleItemType, StringComparison.OrdinalIgnoreCase))
            {
                if (item.BundleComponents.Count == 0)
                    return "الصنف التجميعي يحتاج إلى مكون واحد على الأقل.";

                if (item.BundleComponents.Any(component => component.ItemId == item.Id))
                    return "لا يمكن أن يكون الصنف مكوناً لنفسه.";

                if (item.BundleComponents.Any(component => component.Quantity <= 0))
                    return "كمية كل مكون يجب أن تكون أكبر من صفر.";
            }

            return null;
        }

        /// <summary>
        /// Every unit names a measurement unit once, holds at least one base unit and prices that
        /// are not negative; the base unit has factor 1 and no unit is smaller. At most one unit is
        /// the default, and a barcode is used once across all the units of the item.
        /// </summary>
        private static string? ValidateUnits(IReadOnlyCollection<ItemUnitRecord> units)
        {
            if (units.Count == 0)
                return "أضف وحدة واحدة على الأقل للصنف.";

            if (units.Any(unit => string.IsNullOrWhiteSpace(unit.UnitId)))
                return "اختر وحدة القياس في كل سطر من الوحدات.";

            if (units.GroupBy(unit => unit.UnitId).Any(group => group.Count() > 1))
                return "لا يمكن تكرار نفس الوحدة في الصنف.";

            if (units.Any(unit => unit.Factor < 1m))
                return "معامل الوحدة لا يقل عن 1.";

            if (!units.Any(unit => unit.Factor == 1m))
                return "يجب أن تكون للصنف وحدة صغرى معاملها 1.";

            if (units.Count(unit => unit.IsDefault) > 1)
                return "لا يمكن تحديد أكثر من وحدة افتراضية.";

            if (units.Any(unit => unit.Price1 < 0 || unit.Price2 < 0 || unit.Price3 < 0 || unit.SuggestedPrice < 0))
                return "الأسعار لا يمكن أن تكون سالبة.";

            var duplicateBarcode = units
                .SelectMany(unit => unit.GetBarcodes())
                .GroupBy(barcode => barcode.Trim(), StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault(group => group.Count() > 1);
            if (duplicateBarcode != null)
                return $"الباركود {duplicateBarcode.Key} مكرر في وحدات الصنف.";

            return null;
        }
    }
}

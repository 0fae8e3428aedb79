using System;
using System.Collections.Generic;
using System.Linq;

namespace Peltalix.Desktop.Models
{
    /// <summary>
    /// The rules of the sales tracking window: which available values a quantity is taken from
    /// and whether a choice may be saved. A serial always counts as one piece; other types count
    /// the quantity picked from each value.
    /// </summary>
    public static class SalesTrackingSelection
    {
        /// <summary>
        /// Typed decimal quantities may differ from the required quantity by rounding only.
        /// </summary>
        private const decimal Tolerance = 0.0001m;

        /// <summary>
        /// One row per available value; expiry dates are listed earliest first. Entries chosen
        /// before preset the quantity of the value they name; entries whose value is no longer
        /// available are dropped.
        /// </summary>
        public static List<SalesTrackingSelectionRow> BuildRows(string itemType, IEnumerable<SalesTrackingAvailabilityOption> options, IEnumerable<BeginningInventoryTrackingRecord>? existingEntries)
        {
            var type = TrackingTypeHelper.Normalize(itemType);
            var ordered = TrackingTypeHelper.IsExpiry(type)
                ? options.OrderBy(option => option.ExpiryDate ?? DateTime.MaxValue)
                : options.AsEnumerable();
            var rows = ordered.Select(option => new SalesTrackingSelectionRow(option)).ToList();

            foreach (var entry in existingEntries ?? Enumerable.Empty<BeginningInventoryTrackingRecord>())
            {
                var key = KeyOf(type, entry.SerialNumber, entry.OperationNumber, entry.ExpiryDate,
                    entry.Variant1ValueId, entry.Variant2ValueId, entry.Variant1ValueName, entry.Variant2ValueName);
                var row = rows.FirstOrDefault(x => KeyOf(type, x.Option.SerialNumber, x.Option.OperationNumber, x.Option.ExpiryDate,
                    x.Option.Variant1ValueId, x.Option.Variant2ValueId, x.Option.Variant1ValueName, x.Option.Variant2ValueName) == key);
                if (row is null) continue;
                row.SelectedQuantity += TrackingTypeHelper.IsSerial(type) ? 1m : entry.Quantity;
            }

            return rows;
        }

        /// <summary>
        /// The quantity the rows hold: the number of picked serials, or the sum of picked quantities.
        /// </summary>
        public static decimal SelectedTotal(string itemType, IEnumerable<SalesTrackingSelectionRow> rows)
            => TrackingTypeHelper.IsSerial(itemType)
                ? rows.Count(row => row.IsSelected)
                : rows.Sum(row => row.SelectedQuantity);

        /// <summary>
        /// Returns the reason the choice cannot be saved, or null when it can. No value may give
        /// more than it holds or a negative quantity, and the total must equal the required
        /// quantity. A required quantity of zero or less asks only for some positive total, so the
        /// choice sets the quantity.
        /// </summary>
        public static string? Validate(string itemType, decimal requiredQuantity, IReadOnlyCollection<SalesTrackingSelectionRow> rows)
        {
            var serial = TrackingTypeHelper.IsSerial(itemType);
            if (rows.Any(row => row.SelectedQuantity < 0))
                return "الكمية المختارة لا يمكن أن تكون سالبة.";

            var over = rows.FirstOrDefault(row => (serial ? (row.IsSelected ? 1m : 0m) : row.SelectedQuantity) > row.AvailableQuantity + Tolerance);
            if (over is not null)
                return $"الكمية المختارة من {over.DisplayValue} أكبر من المتاح ({over.AvailableQuantity:N2}).";

            var total = SelectedTotal(itemType, rows);
            if (total <= 0)
                return "اختر بيانات التتبع أولاً.";

            if (requiredQuantity > 0 && Math.Abs(total - requiredQuantity) > Tolerance)
                return serial
                    ? "عدد السيريالات المختارة يجب أن يساوي الكمية المطلوبة."
                    : "مجموع الكميات المختارة يجب أن يساوي الكمية المطلوبة.";

            return null;
        }

        /// <summary>
        /// The picked rows as tracking entries, carrying every field of their value; a serial
        /// entry holds one piece.
        /// </summary>
        public static List<BeginningInventoryTrackingRecord> ToEntries(string itemType, IEnumerable<SalesTrackingSelectionRow> rows)
        {
            var type = TrackingTypeHelper.Normalize(itemType);
            var serial = TrackingTypeHelper.IsSerial(type);
            return rows
                .Where(row => row.SelectedQuantity > 0)
                .Select(row => new BeginningInventoryTrackingRecord
                {
                    TrackingType = type,
                    SerialNumber = row.Option.SerialNumber,
                    OperationNumber = row.Option.OperationNumber,
                    ExpiryDate = row.Option.ExpiryDate,
                    Quantity = serial ? 1m : row.SelectedQuantity,
                    Variant1Id = row.Option.Variant1Id,
                    Variant1Name = row.Option.Variant1Name,
                    Variant1ValueId = row.Option.Variant1ValueId,
                    Variant1ValueName = row.Option.Variant1ValueName,
                    Variant2Id = row.Option.Variant2Id,
                    Variant2Name = row.Option.Variant2Name,
                    Variant2ValueId = row.Option.Variant2ValueId,
                    Variant2ValueName = row.Option.Variant2ValueName,
                    Barcode = row.Option.Barcode
                })
                .ToList();
        }

        /// <summary>
        /// Identifies a value the way the stock balance of tracking values does: by serial, by
        /// operation number, by variant values, or else by expiry day.
        /// </summary>
        private static string KeyOf(string type, string serial, string operation, DateTime? expiry, string variant1ValueId, string variant2ValueId, string variant1ValueName, string variant2ValueName)
        {
            if (TrackingTypeHelper.IsSerial(type)) return "SER:" + (serial ?? string.Empty).Trim().ToUpperInvariant();
            if (TrackingTypeHelper.IsOperation(type)) return "OP:" + (operation ?? string.Empty).Trim().ToUpperInvariant();
            if (TrackingTypeHelper.IsVariant(type)) return $"VAR:{variant1ValueId}:{variant2ValueId}:{variant1ValueName}:{variant2ValueName}".ToUpperInvariant();
            return $"EXP:{expiry:yyyy-MM-dd}";
        }
    }
}

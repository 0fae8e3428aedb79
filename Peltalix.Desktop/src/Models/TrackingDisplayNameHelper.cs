/*
 * Builds display text for tracked items. Each tracking entry yields one detail value chosen by its
 * normalized type, and the item name gets those values appended in parentheses. For example,
 * serials "A1", "A1" and "B2" on item "Pen" give "Pen ( A1، B2 )".
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Peltalix.Desktop.Models;

public static class TrackingDisplayNameHelper
{
    public static string BuildItemName(string itemName, IEnumerable<BeginningInventoryTrackingRecord> trackingEntries)
    {
        var baseName = itemName ?? string.Empty;
        var details = BuildDetails(trackingEntries);
        return string.IsNullOrWhiteSpace(details)
            ? baseName
            : $"{baseName} ( {details} )";
    }

    public static string BuildDetails(IEnumerable<BeginningInventoryTrackingRecord>? trackingEntries)
    {
        // Null entries give empty text. Blank values are dropped and duplicates differing only in
        // case are removed before joining with an Arabic comma and a space.
        if (trackingEntries is null) return string.Empty;
        var values = trackingEntries
            .Select(GetDetailValue)
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        return values.Count == 0 ? string.Empty : string.Join("، ", values);
    }

    public static string GetDetailValue(BeginningInventoryTrackingRecord entry)
    {
        var type = TrackingTypeHelper.Normalize(entry.TrackingType);
        if (TrackingTypeHelper.IsExpiry(type))
            return entry.ExpiryDate?.ToString("dd/MM/yyyy") ?? string.Empty;
        if (TrackingTypeHelper.IsSerial(type))
            return entry.SerialNumber ?? string.Empty;
        if (TrackingTypeHelper.IsOperation(type))
            return entry.OperationNumber ?? string.Empty;
        // A blank Variant2ValueName shows only Variant1ValueName. Types that match no branch give
        // empty text and drop out of BuildDetails.
        if (TrackingTypeHelper.IsVariant(type))
            return string.IsNullOrWhiteSpace(entry.Variant2ValueName)
                ? entry.Variant1ValueName ?? string.Empty
                : $"{entry.Variant1ValueName} {entry.Variant2ValueName}".Trim();
        return string.Empty;
    }
}

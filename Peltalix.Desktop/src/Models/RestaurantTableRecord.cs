/*
 * Holds one restaurant table's number, names, locations and chair count, and builds a
 * pipe-separated text from them; BuildQrValue only returns that text, so a caller has to assign it
 * to QrValue.
 */
using System;

namespace Peltalix.Desktop.Models;

public sealed class RestaurantTableRecord : AuditedRecord
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string TableNumber { get; set; } = string.Empty;
    public string ArabicName { get; set; } = string.Empty;
    public string EnglishName { get; set; } = string.Empty;
    public string ArabicLocation { get; set; } = string.Empty;
    public string EnglishLocation { get; set; } = string.Empty;
    public int ChairsCount { get; set; }
    public string QrValue { get; set; } = string.Empty;

    /// <summary>
    /// Joins a TABLE prefix, the trimmed number, names and locations, and the chair count, with '|'
    /// between them; e.g. number "5", names "A" and "B", empty locations and 4 chairs give
    /// TABLE|5|A|B|||4.
    /// </summary>
    public string BuildQrValue()
    {
        var value = new System.Text.StringBuilder();
        value.Append("TABLE|");
        value.Append(TableNumber.Trim());
        value.Append('|');
        value.Append(ArabicName.Trim());
        value.Append('|');
        value.Append(EnglishName.Trim());
        value.Append('|');
        value.Append(ArabicLocation.Trim());
        value.Append('|');
        value.Append(EnglishLocation.Trim());
        value.Append('|');
        value.Append(ChairsCount);
        return value.ToString();
    }
}

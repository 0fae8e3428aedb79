/*
 * Data shapes for entering opening stock, plus a journal line record. An item lookup holds an
 * item's descriptive fields, its variant pair, its units and any extra variant barcodes. It merges
 * every barcode through the unit extension method and picks a default unit. A tracking record
 * holds one serial, operation or expiry entry with its quantity and variant pair, and passes
 * itself to TrackingDisplayNameHelper for its detail text.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Peltalix.Desktop.Models;

public sealed class BeginningInventoryItemLookup
{
    public string ItemId { get; set; } = string.Empty;
    public string Code { get; set; } = string.Empty;
    public string ArabicName { get; set; } = string.Empty;
    public string ItemType { get; set; } = string.Empty;
    public string GroupId { get; set; } = string.Empty;
    public string GroupName { get; set; } = string.Empty;
    public string BrandId { get; set; } = string.Empty;
    public string BrandName { get; set; } = string.Empty;
    public string Variant1Id { get; set; } = string.Empty;
    public string Variant1Name { get; set; } = string.Empty;
    public string Variant1ValueId { get; set; } = string.Empty;
    public string Variant1ValueName { get; set; } = string.Empty;
    public string Variant2Id { get; set; } = string.Empty;
    public string Variant2Name { get; set; } = string.Empty;
    public string Variant2ValueId { get; set; } = string.Empty;
    public string Variant2ValueName { get; set; } = string.Empty;
    public string ImagePath { get; set; } = string.Empty;
    public List<ItemUnitRecord> Units { get; set; } = [];
    public List<string> VariantBarcodes { get; set; } = [];

    /// <summary>
    /// Unit barcodes come first, in unit order, then variant barcodes. Blank entries are dropped
    /// but duplicates are kept, and the sequence is rebuilt on every enumeration.
    /// </summary>
    public IEnumerable<string> AllBarcodes =>
        Units.SelectMany(unit => unit.GetBarcodes())
            .Concat(VariantBarcodes)
            .Where(x => !string.IsNullOrWhiteSpace(x));

    /// <summary>
    /// An explicit IsDefault unit wins. Otherwise the unit with the smallest Factor is used, so
    /// factors 12 and 1 with no flag give the factor-1 unit. The result is null when Units is
    /// empty.
    /// </summary>
    public ItemUnitRecord? DefaultUnit =>
        Units.FirstOrDefault(unit => unit.IsDefault) ??
        Units.OrderBy(unit => unit.Factor).FirstOrDefault();

    /// <summary>
    /// A blank Code shows the name alone; otherwise the result reads like "A1 - name".
    /// </summary>
    public override string ToString() => string.IsNullOrWhiteSpace(Code)
        ? ArabicName
        : $"{Code} - {ArabicName}";
}

public sealed class BeginningInventoryTrackingRecord
{
    /// <summary>
    /// Each new instance gets a fresh 32-character hex GUID without dashes, unless a loader assigns
    /// a stored one.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string TrackingType { get; set; } = string.Empty;
    public string SerialNumber { get; set; } = string.Empty;
    public string OperationNumber { get; set; } = string.Empty;
    public DateTime? ExpiryDate { get; set; }
    public decimal Quantity { get; set; }
    public string Variant1Id { get; set; } = string.Empty;
    public string Variant1Name { get; set; } = string.Empty;
    public string Variant1ValueId { get; set; } = string.Empty;
    public string Variant1ValueName { get; set; } = string.Empty;
    public string Variant2Id { get; set; } = string.Empty;
    public string Variant2Name { get; set; } = string.Empty;
    public string Variant2ValueId { get; set; } = string.Empty;
    public string Variant2ValueName { get; set; } = string.Empty;
    public string Barcode { get; set; } = string.Empty;

    /// <summary>
    /// The second value name is appended after a space only when it is not blank.
    /// </summary>
    public string VariantDisplayName => string.IsNullOrWhiteSpace(Variant2ValueName)
        ? Variant1ValueName
        : $"{Variant1ValueName} {Variant2ValueName}";

    /// <summary>
    /// Computed again on each read, so later edits to this record are reflected.
    /// </summary>
    public string DetailValue => TrackingDisplayNameHelper.GetDetailValue(this);
}

public static class ItemUnitRecordExtensions
{
    /// <summary>
    /// Reads the ten fixed slots in order from 1 to 10 and skips null or whitespace ones. A unit
    /// with no barcodes yields an empty sequence.
    /// </summary>
    public static IEnumerable<string> GetBarcodes(this ItemUnitRecord unit) =>
        new[]
        {
            unit.Barcode1,
            unit.Barcode2,
            unit.Barcode3,
            unit.Barcode4,
            unit.Barcode5,
            unit.Barcode6,
            unit.Barcode7,
            unit.Barcode8,
            unit.Barcode9,
            unit.Barcode10
        }.Where(value => !string.IsNullOrWhiteSpace(value));
}

public sealed class DailyJournalLineRecord
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string AccountId { get; set; } = string.Empty;
    public string AccountCode { get; set; } = string.Empty;
    public string AccountName { get; set; } = string.Empty;
    public decimal Debit { get; set; }
    public decimal Credit { get; set; }
    public string Statement { get; set; } = string.Empty;
    /// <summary>
    /// Same rule as the item text: a blank code gives the account name alone.
    /// </summary>
    public string AccountDisplay => string.IsNullOrWhiteSpace(AccountCode)
        ? AccountName
        : $"{AccountCode} - {AccountName}";
}

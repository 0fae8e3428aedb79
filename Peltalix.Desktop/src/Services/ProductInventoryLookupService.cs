/*
 * Gives the desktop screens one place to load and save the inventory lookup tables (units, brands,
 * product groups, variants, variant values and items), each kept as its own JSON file in a
 * LocalDataStoreService. List loads and whole-list saves sort by Code so files and screens keep
 * one order, while single records go through upsert and delete calls. Deletion checks and barcode
 * checks search the stored tables for exact text matches. The same class also builds the group
 * tree, lists local printers and writes and reads the CSV import templates for units, brands and
 * groups.
 */
using System.IO;
using System.Printing;
using System.Text.Json;
using Peltalix.Desktop.Models;

namespace Peltalix.Desktop.Services;

public sealed class ProductInventoryLookupService
{
    private const string UnitsFileName = "measurement-units.json";
    private const string BrandsFileName = "brands.json";
    private const string GroupsFileName = "product-groups.json";
    private const string VariantsFileName = "item-variants.json";
    private const string VariantValuesFileName = "item-variant-values.json";
    private const string ItemsFileName = "items.json";
    /// <summary>
    /// Every instance makes its own store service, so the class holds no state beyond it; the file
    /// name constants above pick the table for each call.
    /// </summary>
    private readonly LocalDataStoreService _storeService = new();

    public List<MeasurementUnitRecord> LoadUnits()
        => _storeService.LoadList<MeasurementUnitRecord>(UnitsFileName).OrderBy(x => x.Code).ToList();

    /// <summary>
    /// The list is sorted by Code before it is written, so the file order does not depend on how
    /// the caller arranged the list.
    /// </summary>
    public void SaveUnits(List<MeasurementUnitRecord> items)
        => _storeService.SaveList(UnitsFileName, items.OrderBy(x => x.Code).ToList());

    public List<BrandRecord> LoadBrands()
        => _storeService.LoadList<BrandRecord>(BrandsFileName).OrderBy(x => x.Code).ToList();

    public void SaveBrands(List<BrandRecord> items)
        => _storeService.SaveList(BrandsFileName, items.OrderBy(x => x.Code).ToList());

    public List<ProductGroupRecord> LoadGroups()
        => _storeService.LoadList<ProductGroupRecord>(GroupsFileName).OrderBy(x => x.Code).ToList();

    public void SaveGroups(List<ProductGroupRecord> items)
        => _storeService.SaveList(GroupsFileName, items.OrderBy(x => x.Code).ToList());

    public List<ItemVariantRecord> LoadVariants()
        => _storeService.LoadList<ItemVariantRecord>(VariantsFileName).OrderBy(x => x.Code).ToList();

    public void SaveVariants(List<ItemVariantRecord> items)
        => _storeService.SaveList(VariantsFileName, items.OrderBy(x => x.Code).ToList());

    public void SaveVariant(ItemVariantRecord item)
        => _storeService.UpsertItem(VariantsFileName, item);

    public bool DeleteVariant(ItemVariantRecord item)
        => _storeService.DeleteItem(VariantsFileName, item);

    /// <summary>
    /// Values of every variant are sorted by VariantName first, so each variant's values sit
    /// together and are ordered by Code inside it.
    /// </summary>
    public List<ItemVariantValueRecord> LoadVariantValues()
        => _storeService.LoadList<ItemVariantValueRecord>(VariantValuesFileName)
            .OrderBy(x => x.VariantName)
            .ThenBy(x => x.Code)
            .ToList();

    /// <summary>
    /// A blank variant id returns an empty list without reading the file; otherwise only rows whose
    /// VariantId equals the id are loaded.
    /// </summary>
    public List<ItemVariantValueRecord> LoadVariantValues(string variantId)
        => string.IsNullOrWhiteSpace(variantId)
            ? new List<ItemVariantValueRecord>()
            : _storeService.LoadListWhereEquals<ItemVariantValueRecord>(VariantValuesFileName, nameof(ItemVariantValueRecord.VariantId), variantId)
                .OrderBy(x => x.Code)
                .ToList();

    public void SaveVariantValues(List<ItemVariantValueRecord> items)
        => _storeService.SaveList(VariantValuesFileName, items.OrderBy(x => x.VariantName).ThenBy(x => x.Code).ToList());

    public void SaveVariantValue(ItemVariantValueRecord item)
        => _storeService.UpsertItem(VariantValuesFileName, item);

    public bool DeleteVariantValue(ItemVariantValueRecord item)
        => _storeService.DeleteItem(VariantValuesFileName, item);

    /// <summary>
    /// Codes are four wide, and no filter column or value is passed, so all variants are
    /// considered.
    /// </summary>
    public string NextVariantCode()
        => _storeService.GetNextNumericCode<ItemVariantRecord>(VariantsFileName, nameof(ItemVariantRecord.Code), 4, null, null);

    /// <summary>
    /// Unlike NextVariantCode, this passes VariantId and the given id as the filter pair for the
    /// code search in the values file.
    /// </summary>
    public string NextVariantValueCode(string variantId)
        => _storeService.GetNextNumericCode<ItemVariantValueRecord>(VariantValuesFileName, nameof(ItemVariantValueRecord.Code), 4, nameof(ItemVariantValueRecord.VariantId), variantId);

    public List<ItemLookupOption> LoadItemLookupOptions()
    {
        // The blank-name filter runs on the projected options, so items with no Arabic name never
        // reach a picker; options are ordered by Code, then name.
        return LoadItems()
            .Select(item => new ItemLookupOption
            {
                Id = item.Id,
                Code = item.Code,
                ArabicName = item.ArabicName
            })
            .Where(item => !string.IsNullOrWhiteSpace(item.ArabicName))
            .OrderBy(item => item.Code)
            .ThenBy(item => item.ArabicName)
            .ToList();
    }

    public List<ItemLookupOption> LoadAdditionItemLookupOptions()
    {
        // Only items whose ItemType equals the fixed type string, ignoring case, are kept, then
        // they are shaped and filtered like LoadItemLookupOptions.
        return LoadItems()
            .Where(item => string.Equals(item.ItemType, "إضافات", StringComparison.OrdinalIgnoreCase))
            .Select(item => new ItemLookupOption
            {
                Id = item.Id,
                Code = item.Code,
                ArabicName = item.ArabicName
            })
            .Where(item => !string.IsNullOrWhiteSpace(item.ArabicName))
            .OrderBy(item => item.Code)
            .ThenBy(item => item.ArabicName)
            .ToList();
    }

    public List<ItemUnitLookupOption> LoadItemUnitLookupOptions(string itemId)
    {
        if (string.IsNullOrWhiteSpace(itemId))
        {
            return new List<ItemUnitLookupOption>();
        }

        // Reads the whole items file and takes the first item whose Id matches exactly, case
        // included; a missing item gives an empty list.
        var item = LoadItems().FirstOrDefault(x => x.Id == itemId);
        if (item == null)
        {
            return new List<ItemUnitLookupOption>();
        }

        // Units are ordered by Factor, so the unit with the smallest factor comes first, then by
        // code and name; units with a blank Arabic name are dropped.
        return item.Units
            .Select(unit => new ItemUnitLookupOption
            {
                UnitId = unit.UnitId,
                UnitCode = unit.UnitCode,
                ArabicName = unit.UnitArabicName,
                Factor = unit.Factor,
                Cost = unit.Cost,
                Price1 = unit.Price1
            })
            .Where(unit => !string.IsNullOrWhiteSpace(unit.ArabicName))
            .OrderBy(unit => unit.Factor)
            .ThenBy(unit => unit.UnitCode)
            .ThenBy(unit => unit.ArabicName)
            .ToList();
    }

    public List<ItemRecord> LoadItems()
        => _storeService.LoadList<ItemRecord>(ItemsFileName).OrderBy(x => x.Code).ToList();

    public void SaveItems(List<ItemRecord> items)
        => _storeService.SaveList(ItemsFileName, items.OrderBy(x => x.Code).ToList());

    public void SaveItem(ItemRecord item)
        => _storeService.UpsertItem(ItemsFileName, item);

    public bool DeleteItem(ItemRecord item)
        => _storeService.DeleteItem(ItemsFileName, item);

    public string NextCode(IEnumerable<string> codes, int length = 4)
        => LocalDataStoreService.NextCode(codes, length);

    /// <summary>
    /// A unit can be deleted only when its id appears as text in no stored table other than the
    /// units file.
    /// </summary>
    public bool CanDeleteUnit(string unitId) => !IsReferencedOutsideLookup(unitId, UnitsFileName);

    public bool CanDeleteBrand(string brandId) => !IsReferencedOutsideLookup(brandId, BrandsFileName);

    public bool CanDeleteVariant(string variantId) => !IsReferencedOutsideLookup(variantId, VariantsFileName);

    public bool CanDeleteVariantValue(string valueId) => !IsReferencedOutsideLookup(valueId, VariantValuesFileName);

    /// <summary>
    /// A group that is a parent in the given list is refused before any table search. The check
    /// uses the caller's list, not the saved file, so unsaved children also count.
    /// </summary>
    public bool CanDeleteGroup(List<ProductGroupRecord> groups, string groupId)
    {
        if (groups.Any(group => group.ParentGroupId == groupId))
        {
            return false;
        }

        return !IsReferencedOutsideLookup(groupId, GroupsFileName);
    }

    /// <summary>
    /// Looks in every stored table, the items table included, for a text equal to the barcode. The
    /// barcode is compared as given, without trimming. A barcode listed in ignoredValues, such as
    /// the barcodes being edited, does not count.
    /// </summary>
    public bool BarcodeExistsAnywhere(string barcode, IEnumerable<string>? ignoredValues = null)
    {
        // A blank barcode, or one found in ignoredValues ignoring case, counts as not existing and
        // no table is searched.
        if (string.IsNullOrWhiteSpace(barcode) || (ignoredValues?.Contains(barcode, StringComparer.OrdinalIgnoreCase) ?? false))
        {
            return false;
        }

        return _storeService.ExactTextValueExistsAnywhere(barcode);
    }

    public bool BarcodeExistsInOtherItem(string barcode, string? ignoredItemId = null)
    {
        if (string.IsNullOrWhiteSpace(barcode))
        {
            return false;
        }

        // Unlike BarcodeExistsAnywhere, both sides are trimmed and compared ignoring case, so "
        // ABC " matches a stored "abc".
        var normalizedBarcode = barcode.Trim();

        // When ignoredItemId is blank every item is checked; otherwise the item with that id is
        // skipped, and every barcode of every unit of the rest is compared.
        return LoadItems()
            .Where(item => string.IsNullOrWhiteSpace(ignoredItemId)
                || !string.Equals(item.Id, ignoredItemId, StringComparison.OrdinalIgnoreCase))
            .SelectMany(item => item.Units.SelectMany(unit => unit.GetBarcodes()))
            .Any(value => string.Equals(value?.Trim(), normalizedBarcode, StringComparison.OrdinalIgnoreCase));
    }

    public List<string> LoadPrinterNames()
    {
        try
        {
            // Any failure while opening the local print server or reading its queues returns an
            // empty list, so the printer pickers stay usable.
            using var server = new LocalPrintServer();
            return server.GetPrintQueues()
                .Select(q => q.Name)
                .Distinct()
                .OrderBy(x => x)
                .ToList();
        }
        catch
        {
            return new List<string>();
        }
    }

    public List<ProductGroupTreeItem> BuildGroupTree(List<ProductGroupRecord> groups)
    {
        // ToDictionary throws on a duplicate group Id, so ids in the list must be unique before
        // the tree is built.
        var nodes = groups.ToDictionary(group => group.Id, group => new ProductGroupTreeItem
        {
            Id = group.Id,
            Code = group.Code,
            ArabicName = group.ArabicName,
            ShowInSales = group.ShowInSales
        });

        // Levels start at 0 at each root and grow by one per step down. A group whose parent id
        // names no group in the list is neither a root nor anyone's child, so it is missing from
        // the returned tree.
        foreach (var group in groups.Where(group => string.IsNullOrWhiteSpace(group.ParentGroupId)))
        {
            AssignLevels(nodes[group.Id], nodes, groups, 0);
        }

        foreach (var group in groups)
        {
            // Children are attached in a second pass, after all nodes exist, so a child listed
            // before its parent still finds it.
            if (!string.IsNullOrWhiteSpace(group.ParentGroupId) && nodes.TryGetValue(group.ParentGroupId!, out var parent))
            {
                parent.Children.Add(nodes[group.Id]);
            }
        }

        // Children are ordered by Code at every depth, whereas the roots returned below are
        // ordered by SortOrder first, then Code.
        SortTree(nodes.Values);

        return groups
            .Where(group => string.IsNullOrWhiteSpace(group.ParentGroupId))
            .OrderBy(group => group.SortOrder)
            .ThenBy(group => group.Code)
            .Select(group => nodes[group.Id])
            .ToList();
    }

    /// <summary>
    /// Each template is a header row plus one sample row; the header names are the keys
    /// ParseTemplateFile later returns for each data row.
    /// </summary>
    public string BuildUnitsTemplate()
    {
        var lines = new[]
        {
            "ArabicName,EnglishName,ElectronicInvoiceCode,Notes",
            "قطعة,Piece,EA,ملاحظات اختيارية"
        };
        return string.Join(Environment.NewLine, lines);
    }

    public string BuildBrandsTemplate()
    {
        var lines = new[]
        {
            "ArabicName,EnglishName,ShowInSales,DefaultPrinter,Notes",
            "ماركة 1,Brand 1,نعم,,ملاحظات اختيارية"
        };
        return string.Join(Environment.NewLine, lines);
    }

    public string BuildGroupsTemplate()
    {
        var lines = new[]
        {
            "ArabicName,EnglishName,ShowInSales,ParentGroupCode,Notes,ImagePath,DefaultPrinter,SortOrder",
            "مجموعة رئيسية,Main Group,نعم,,ملاحظات اختيارية,,,1"
        };
        return string.Join(Environment.NewLine, lines);
    }

    public List<Dictionary<string, string>> ParseTemplateFile(string filePath)
    {
        // Blank lines are dropped before counting, so a file with only a header, or only blank
        // lines, yields no rows.
        var rows = File.ReadAllLines(filePath, System.Text.Encoding.UTF8)
            .Where(line => !string.IsNullOrWhiteSpace(line))
            .ToList();

        if (rows.Count <= 1)
        {
            return new List<Dictionary<string, string>>();
        }

        var headers = SplitCsvLine(rows[0]);
        var results = new List<Dictionary<string, string>>();

        foreach (var row in rows.Skip(1))
        {
            var columns = SplitCsvLine(row);
            var item = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Every row gets a key for each header: a missing column becomes an empty string and
            // extra columns are ignored. Keys ignore case, and a repeated header name keeps the
            // later column's value.
            for (var i = 0; i < headers.Count; i++)
            {
                item[headers[i]] = i < columns.Count ? columns[i] : string.Empty;
            }

            results.Add(item);
        }

        return results;
    }

    /// <summary>
    /// Any text in another stored table equal to the id counts as a reference, whatever column
    /// holds it. The lookup's own table is skipped so the record's own Id does not block its
    /// deletion, and a blank id gives false.
    /// </summary>
    private bool IsReferencedOutsideLookup(string id, string excludedFileName)
        => !string.IsNullOrWhiteSpace(id) && _storeService.ExactTextValueExistsAnywhere(id, excludedFileName);

    /// <summary>
    /// Sets the level of the node, then recurses into every group whose ParentGroupId equals the
    /// node's Id, so one call from a root sets levels for its whole subtree.
    /// </summary>
    private static void AssignLevels(ProductGroupTreeItem node, Dictionary<string, ProductGroupTreeItem> nodes, List<ProductGroupRecord> groups, int level)
    {
        node.Level = level;
        var children = groups.Where(group => group.ParentGroupId == node.Id).ToList();
        foreach (var child in children)
        {
            AssignLevels(nodes[child.Id], nodes, groups, level + 1);
        }
    }

    /// <summary>
    /// Splits on commas outside quotes; quote characters only toggle quoting and are not kept. For
    /// example, "Main, Sub",1 gives Main, Sub and 1, and each value is trimmed.
    /// </summary>
    private static List<string> SplitCsvLine(string line)
    {
        var results = new List<string>();
        var current = new System.Text.StringBuilder();
        var inQuotes = false;

        foreach (var ch in line)
        {
            if (ch == '"')
            {
                inQuotes = !inQuotes;
                continue;
            }

            if (ch == ',' && !inQuotes)
            {
                results.Add(current.ToString().Trim());
                current.Clear();
                continue;
            }

            current.Append(ch);
        }

        // The text after the last comma is added here, so a line with n commas outside quotes
        // always yields n + 1 values, an empty line included.
        results.Add(current.ToString().Trim());
        return results;
    }

    /// <summary>
    /// Rebuilds each Children collection in Code order, then repeats the same step for those
    /// children, so every level below is ordered as well.
    /// </summary>
    private static void SortTree(IEnumerable<ProductGroupTreeItem> nodes)
    {
        foreach (var node in nodes)
        {
            var sortedChildren = node.Children.OrderBy(child => child.Code).ToList();
            node.Children.Clear();
            foreach (var child in sortedChildren)
            {
                node.Children.Add(child);
            }

            SortTree(node.Children);
        }
    }

    private static string GetJsonString(JsonElement element, string propertyName)
    {
        // Returns an empty string when the property is missing or is not a JSON string, and also
        // when GetString returns null.
        return element.TryGetProperty(propertyName, out var property) && property.ValueKind == JsonValueKind.String
            ? property.GetString() ?? string.Empty
            : string.Empty;
    }
}

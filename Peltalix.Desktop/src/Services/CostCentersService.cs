/*
 * Keeps a list of cost centres in a local JSON file as a parent–child hierarchy and renumbers
 * their codes on every load and save. Add, Update and DeleteWithChildren each change the caller's
 * list in place and then call Save. Save rewrites all codes before writing, so the caller's list
 * and the file end up with the same codes. BuildTree turns the flat list into sorted tree nodes.
 */
using System.Collections.Generic;
using System.Linq;
using Peltalix.Desktop.Models;

namespace Peltalix.Desktop.Services;

public sealed class CostCentersService
{
    /// <summary>
    /// The store reads and writes the list under this one file name.
    /// </summary>
    private const string FileName = "cost-centers.json";
    private readonly LocalDataStoreService _storeService = new LocalDataStoreService();

    public List<CostCenterRecord> Load()
    {
        var items = _storeService.LoadList<CostCenterRecord>(FileName);
        // Codes are rebuilt before sorting, so a file with stale or missing codes still comes back
        // ordered by fresh hierarchy codes. The sort compares strings, so root "10" comes before
        // root "2".
        EnsureCodes(items);
        return items.OrderBy(x => x.Code).ToList();
    }

    public void Save(List<CostCenterRecord> items)
    {
        EnsureCodes(items);
        _storeService.SaveList(FileName, items.OrderBy(x => x.Code).ToList());
    }

    public List<CostCenterRecord> GetAll(List<CostCenterRecord> items) =>
        items.OrderBy(x => x.Code).ThenBy(x => x.ArabicName).ToList();

    /// <summary>
    /// Builds one node per record keyed by Id, and ToDictionary throws on a duplicate Id. A record
    /// whose ParentId points to no existing record is attached to no parent and is not a root, so
    /// it drops out of the returned tree.
    /// </summary>
    public List<CostCenterTreeItem> BuildTree(List<CostCenterRecord> items)
    {
        var nodes = items.ToDictionary(
            item => item.Id,
            item => new CostCenterTreeItem
            {
                Id = item.Id,
                Code = item.Code,
                ArabicName = item.ArabicName,
                EnglishName = item.EnglishName,
                IsMain = string.IsNullOrWhiteSpace(item.ParentId)
            });

        foreach (var item in items)
        {
            if (!string.IsNullOrWhiteSpace(item.ParentId) && nodes.TryGetValue(item.ParentId!, out var parent))
            {
                parent.Children.Add(nodes[item.Id]);
            }
        }

        // Sorts every node's children by Code, so the order shown follows the numbering.
        SortTree(nodes.Values);

        return items
            .Where(x => string.IsNullOrWhiteSpace(x.ParentId))
            .OrderBy(x => x.Code)
            .Select(x => nodes[x.Id])
            .ToList();
    }

    public void Add(List<CostCenterRecord> items, string arabicName, string englishName, string? parentId)
    {
        // The new record has no Code yet. Save's renumbering puts code-less siblings last, so it
        // takes the next slot: a third child under "1", after "101" and "102", becomes "103". A
        // blank parentId is stored as null, so the record counts as a root.
        items.Add(new CostCenterRecord
        {
            ArabicName = arabicName.Trim(),
            EnglishName = englishName.Trim(),
            ParentId = string.IsNullOrWhiteSpace(parentId) ? null : parentId
        });
        Save(items);
    }

    public void Update(List<CostCenterRecord> items, string id, string arabicName, string englishName)
    {
        // First throws if no record has this id.
        var row = items.First(x => x.Id == id);
        row.ArabicName = arabicName.Trim();
        row.EnglishName = englishName.Trim();
        Save(items);
    }

    public void DeleteWithChildren(List<CostCenterRecord> items, string id)
    {
        // Save then renumbers what is left, so deleting "102" turns its sibling "103", and that
        // sibling's children, into "102…".
        var ids = CollectDescendants(items, id);
        items.RemoveAll(x => ids.Contains(x.Id));
        Save(items);
    }

    /// <summary>
    /// Collects the given id plus every record reachable beneath it through ParentId links,
    /// depth-first.
    /// </summary>
    private static HashSet<string> CollectDescendants(List<CostCenterRecord> items, string id)
    {
        var result = new HashSet<string> { id };
        foreach (var child in items.Where(x => x.ParentId == id).Select(x => x.Id).ToList())
        {
            result.UnionWith(CollectDescendants(items, child));
        }

        return result;
    }

    /// <summary>
    /// Codes are rebuilt from scratch on every load and save: roots get "1", "2", … and each child
    /// appends a two-digit index, so a second child of "1" is "102" and its first child "10201".
    /// Ordering by the current code first keeps existing positions stable; records without a code
    /// sort after those that have one.
    /// </summary>
    private static void EnsureCodes(List<CostCenterRecord> items)
    {
        var roots = items.Where(x => string.IsNullOrWhiteSpace(x.ParentId)).OrderBy(x => string.IsNullOrWhiteSpace(x.Code)).ThenBy(x => x.Code?.Length ?? 0).ThenBy(x => x.Code).ThenBy(x => x.ArabicName).ToList();
        for (var i = 0; i < roots.Count; i++)
        {
            roots[i].Code = (i + 1).ToString();
            AssignChildrenCodes(items, roots[i].Id, roots[i].Code);
        }
    }

    private static void AssignChildrenCodes(List<CostCenterRecord> items, string parentId, string parentCode)
    {
        var children = items.Where(x => x.ParentId == parentId).OrderBy(x => string.IsNullOrWhiteSpace(x.Code)).ThenBy(x => x.Code?.Length ?? 0).ThenBy(x => x.Code).ThenBy(x => x.ArabicName).ToList();
        for (var i = 0; i < children.Count; i++)
        {
            children[i].Code = $"{parentCode}{i + 1:D2}";
            AssignChildrenCodes(items, children[i].Id, children[i].Code);
        }
    }

    private static void SortTree(IEnumerable<CostCenterTreeItem> nodes)
    {
        foreach (var node in nodes)
        {
            // The children are copied, cleared and re-added, so the same collection instance is
            // reordered in place rather than replaced.
            var children = node.Children.OrderBy(x => x.Code).ToList();
            node.Children.Clear();
            foreach (var child in children) node.Children.Add(child);
            SortTree(node.Children);
        }
    }
}

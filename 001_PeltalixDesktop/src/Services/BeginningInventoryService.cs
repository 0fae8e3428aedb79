using System;
using System.Collections.Generic;
using System.Linq;
using Peltalix.Desktop.Models;

namespace Peltalix.Desktop.Services;

/// <summary>
/// Reads the beginning-inventory vouchers and the stock data the inventory reports share: the
/// items that can hold stock, the store accounts and the item movements.
/// </summary>
public sealed class BeginningInventoryService
{
    private const string BeginningInventoryFileName = "beginning-inventory.json";
    private const string ItemMovementFileName = "item-movements.json";
    private const string StoresParentAccountId = "stores";
    private readonly LocalDataStoreService _storeService = new();
    private readonly ProductInventoryLookupService _inventoryLookupService = new();
    private readonly ChartOfAccountsService _chartService = new();

    public List<BeginningInventoryRecord> LoadBeginningInventory()
        => _storeService.LoadList<BeginningInventoryRecord>(BeginningInventoryFileName);

    /// <summary>
    /// Every stored movement of every item and store, in the order the store returns them.
    /// </summary>
    public List<ItemMovementRecord> LoadItemMovements()
        => _storeService.LoadList<ItemMovementRecord>(ItemMovementFileName);

    /// <summary>
    /// Active items that hold stock and have at least one unit. Service items are left out;
    /// bundle items stay in, because the stock balance report lists their possible quantity.
    /// Units are ordered by factor, smallest first.
    /// </summary>
    public List<BeginningInventoryItemLookup> LoadEligibleItems()
    {
        return _inventoryLookupService.LoadItems()
            .Where(item => item.IsActive)
            .Where(item => !string.Equals(item.ItemType, "خدمة", StringComparison.OrdinalIgnoreCase))
            .Select(item => new BeginningInventoryItemLookup
            {
                ItemId = item.Id,
                Code = item.Code,
                ArabicName = item.ArabicName,
                ItemType = item.ItemType,
                GroupId = item.GroupId,
                GroupName = item.GroupName,
                BrandId = item.BrandId,
                BrandName = item.BrandName,
                Variant1Id = item.Variant1Id,
                Variant1Name = item.Variant1Name,
                Variant2Id = item.Variant2Id,
                Variant2Name = item.Variant2Name,
                ImagePath = item.ImagePath,
                Units = item.Units.OrderBy(unit => unit.Factor).ToList()
            })
            .Where(item => item.Units.Count > 0)
            .OrderBy(item => item.Code)
            .ThenBy(item => item.ArabicName)
            .ToList();
    }

    /// <summary>
    /// Store accounts are the leaf ("فرعي") accounts anywhere under the fixed "stores" parent,
    /// ordered by account code.
    /// </summary>
    public List<AccountingAccount> LoadStoreAccounts()
    {
        var accounts = _chartService.Load();
        return GetDescendants(accounts, StoresParentAccountId)
            .Where(account => string.Equals(account.AccountType, "فرعي", StringComparison.OrdinalIgnoreCase))
            .OrderBy(account => account.AccountCode)
            .ToList();
    }

    /// <summary>
    /// Pre-order walk from parentId, so each parent comes before its children. A cycle in the
    /// ParentId links would recurse without end.
    /// </summary>
    private static List<AccountingAccount> GetDescendants(List<AccountingAccount> accounts, string parentId)
    {
        var results = new List<AccountingAccount>();
        foreach (var child in accounts.Where(account => account.ParentId == parentId).ToList())
        {
            results.Add(child);
            results.AddRange(GetDescendants(accounts, child.Id));
        }

        return results;
    }
}

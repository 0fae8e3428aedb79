using System;
using System.Collections.Generic;
using System.Linq;
using Peltalix.Desktop.Models;

namespace Peltalix.Desktop.Services;

/// <summary>
/// Reads and saves the beginning-inventory vouchers, and reads the stock data the inventory
/// reports share: the items that can hold stock, the store accounts and the item movements.
/// </summary>
public sealed class BeginningInventoryService
{
    private const string BeginningInventoryFileName = "beginning-inventory.json";
    private const string ItemMovementFileName = "item-movements.json";
    private const string DailyFileName = "daily-journals.json";
    private const string GeneralFileName = "general-journal.json";
    private const string StoresParentAccountId = "stores";
    private const string CapitalAccountId = "capital-sub";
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

    public string NextVoucherCode()
        => _storeService.GetNextNumericCode<BeginningInventoryRecord>(BeginningInventoryFileName, nameof(BeginningInventoryRecord.VoucherCode));

    public string NextEntryCode()
        => _storeService.GetNextNumericCode<DailyJournalRecord>(DailyFileName, nameof(DailyJournalRecord.EntryCode));

    /// <summary>
    /// The store of the default data settings' OpeningBalanceStoreId. The settings list the
    /// linked stores, so the id is matched as a store account id first and then through the
    /// linked store's account code. When neither matches, the first store is used; null only
    /// when there is no store.
    /// </summary>
    public AccountingAccount? FindOpeningBalanceStore(List<AccountingAccount> stores)
    {
        var storeId = new DefaultDataSettingsService().Load().Inventory.OpeningBalanceStoreId;
        var selected = stores.FirstOrDefault(account => account.Id == storeId);
        if (selected is null && !string.IsNullOrWhiteSpace(storeId))
        {
            var linkedStore = new LinkedAccountingSyncService().SyncStores().FirstOrDefault(store => store.Id == storeId);
            if (linkedStore is not null)
                selected = stores.FirstOrDefault(account => string.Equals(account.AccountCode, linkedStore.AccountCode, StringComparison.OrdinalIgnoreCase));
        }

        return selected ?? stores.FirstOrDefault();
    }

    /// <summary>
    /// A voucher of one line, dated today: the opening stock of a new item in its smallest unit,
    /// added when and by whom the item was.
    /// </summary>
    public BeginningInventoryRecord CreateItemOpeningBalance(ItemRecord item, AccountingAccount store, decimal quantity, decimal cost, List<BeginningInventoryTrackingRecord> trackingEntries)
    {
        var unit = item.Units.OrderBy(x => x.Factor).First();
        return new BeginningInventoryRecord
        {
            VoucherCode = NextVoucherCode(),
            EntryCode = NextEntryCode(),
            EntryDate = DateTime.Today,
            MovementDate = DateTime.Today,
            StoreAccountId = store.Id,
            StoreAccountCode = store.AccountCode,
            StoreAccountName = store.ArabicName,
            AddedDate = item.AddedDate,
            AddedTime = item.AddedTime,
            AddedBy = item.AddedBy,
            Lines =
            [
                new BeginningInventoryLineRecord
                {
                    ItemId = item.Id,
                    ItemCode = item.Code,
                    ItemType = TrackingTypeHelper.Normalize(item.ItemType),
                    ArabicName = item.ArabicName,
                    GroupId = item.GroupId,
                    GroupName = item.GroupName,
                    BrandId = item.BrandId,
                    BrandName = item.BrandName,
                    Variant1Id = item.Variant1Id,
                    Variant1Name = item.Variant1Name,
                    Variant2Id = item.Variant2Id,
                    Variant2Name = item.Variant2Name,
                    Barcode = unit.GetBarcodes().FirstOrDefault() ?? string.Empty,
                    UnitId = unit.UnitId,
                    UnitCode = unit.UnitCode,
                    UnitName = unit.UnitArabicName,
                    Factor = unit.Factor,
                    Quantity = quantity,
                    Cost = cost,
                    TrackingEntries = trackingEntries
                }
            ]
        };
    }

    /// <summary>
    /// Tracked lines are split to one line per tracking entry and the totals are taken from the
    /// split lines. Then the voucher, its journal (store debited, capital credited with the total
    /// cost) with the general-journal rows, and one incoming movement per line are written one
    /// file after another with no rollback, as the damaged-items save does. Each is appended, so
    /// rows that other screens write meanwhile are kept.
    /// </summary>
    public void Save(BeginningInventoryRecord record)
    {
        record.Lines = TrackedLineSplitHelper.SplitBeginningLines(record.Lines);
        record.ItemsCount = record.Lines.Count;
        record.TotalQuantity = record.Lines.Sum(line => line.Quantity);
        record.TotalCost = record.Lines.Sum(line => line.Total);

        _storeService.AppendItem(BeginningInventoryFileName, record);
        var accounts = _chartService.Load();
        // First throws when the store or the capital account is missing from the chart, after the
        // voucher itself has been saved.
        var storeAccount = accounts.First(account => account.Id == record.StoreAccountId);
        var capitalAccount = accounts.First(account => account.Id == CapitalAccountId);

        var daily = new DailyJournalRecord
        {
            VoucherCode = record.VoucherCode,
            EntryCode = record.EntryCode,
            VoucherType = "أصناف بداية فترة",
            EntryDate = record.EntryDate,
            MovementDate = record.MovementDate,
            CostCenterId = record.CostCenterId,
            CostCenterCode = record.CostCenterCode,
            CostCenterName = record.CostCenterName,
            Notes = record.Notes,
            TotalDebit = record.TotalCost,
            TotalCredit = record.TotalCost,
            Difference = 0,
            AddedDate = record.AddedDate,
            AddedTime = record.AddedTime,
            AddedBy = record.AddedBy,
            Lines = new List<DailyJournalLineRecord>
            {
                new()
                {
                    AccountId = storeAccount.Id,
                    AccountCode = storeAccount.AccountCode,
                    AccountName = storeAccount.ArabicName,
                    Statement = "طرف المخزن",
                    Debit = record.TotalCost,
                    Credit = 0
                },
                new()
                {
                    AccountId = capitalAccount.Id,
                    AccountCode = capitalAccount.AccountCode,
                    AccountName = capitalAccount.ArabicName,
                    Statement = "طرف رأس المال",
                    Debit = 0,
                    Credit = record.TotalCost
                }
            }
        };
        _storeService.AppendItem(DailyFileName, daily);

        var generalRows = new List<GeneralJournalRowRecord>();
        foreach (var line in daily.Lines)
        {
            generalRows.Add(new GeneralJournalRowRecord
            {
                DailyJournalId = daily.Id,
                VoucherCode = daily.VoucherCode,
                EntryCode = daily.EntryCode,
                VoucherType = daily.VoucherType,
                MovementDate = daily.MovementDate,
                Debit = line.Debit,
                Credit = line.Credit,
                AccountId = line.AccountId,
                AccountCode = line.AccountCode,
                AccountName = line.AccountName,
                Statement = line.Statement,
                AddedBy = daily.AddedBy,
                AddedDate = daily.AddedDate,
                AddedTime = daily.AddedTime
            });
            _chartService.MarkAccountHasTransactions(accounts, line.AccountId);
        }

        _storeService.AppendItems(GeneralFileName, generalRows);

        // Stock is held in base units: a line of 2 boxes of 12 at 24 each comes in as 24 pieces
        // at 2. A factor of zero or less counts as 1.
        var movements = new List<ItemMovementRecord>();
        foreach (var line in record.Lines)
        {
            var factor = line.Factor <= 0 ? 1m : line.Factor;
            movements.Add(new ItemMovementRecord
            {
                MovementDate = record.MovementDate,
                ItemId = line.ItemId,
                ItemCode = line.ItemCode,
                ItemType = line.ItemType,
                ArabicName = line.ArabicName,
                Barcode = line.Barcode,
                UnitId = line.UnitId,
                UnitName = line.UnitName,
                Factor = line.Factor,
                MovementType = "بداية فترة",
                EntryCode = record.EntryCode,
                VoucherCode = record.VoucherCode,
                StoreAccountId = record.StoreAccountId,
                StoreAccountName = record.StoreAccountName,
                CostCenterId = record.CostCenterId,
                CostCenterCode = record.CostCenterCode,
                CostCenterName = record.CostCenterName,
                GroupId = line.GroupId,
                GroupName = line.GroupName,
                BrandId = line.BrandId,
                BrandName = line.BrandName,
                Variant1Id = line.Variant1Id,
                Variant1Name = line.Variant1Name,
                Variant1ValueId = line.Variant1ValueId,
                Variant1ValueName = line.Variant1ValueName,
                Variant2Id = line.Variant2Id,
                Variant2Name = line.Variant2Name,
                Variant2ValueId = line.Variant2ValueId,
                Variant2ValueName = line.Variant2ValueName,
                IncomingQuantityUnit = line.Quantity,
                IncomingCostUnit = line.Cost,
                IncomingTotalUnit = line.Total,
                IncomingQuantityBase = line.Quantity * factor,
                IncomingCostBase = line.Cost / factor,
                IncomingTotalBase = line.Total,
                AddedDate = record.AddedDate,
                AddedTime = record.AddedTime,
                AddedBy = record.AddedBy,
                TrackingEntries = line.TrackingEntries.ToList()
            });
        }

        _storeService.AppendItems(ItemMovementFileName, movements);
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

/*
 * Records a stock transfer between two store accounts and keeps the local JSON files in step with
 * it. A form uses the Load methods, NextVoucherCode, NextEntryCode and the availability queries to
 * build a WarehouseTransferRecord. Save then appends the record, a balanced daily journal with its
 * general-journal rows, and paired outgoing and incoming item movements, expanding bundle items
 * into their components. Stock per store is not stored but recomputed from the item movement file,
 * so the movements Save writes are what later availability checks see. Each call reads its lists
 * afresh through the store service, and the class keeps no lists of its own.
 */
using System.Linq;
using Peltalix.Desktop.Models;

namespace Peltalix.Desktop.Services;

public sealed class WarehouseTransferService
{
    /// <summary>
    /// File names passed to the store service; Save also reads the item list straight from
    /// items.json.
    /// </summary>
    private const string WarehouseTransfersFileName = "warehouse-transfers.json";
    private const string ItemMovementFileName = "item-movements.json";
    private const string DailyFileName = "daily-journals.json";
    private const string GeneralFileName = "general-journal.json";
    /// <summary>
    /// Id of the chart account whose descendants count as stores.
    /// </summary>
    private const string StoresParentAccountId = "stores";
    /// <summary>
    /// Helper services are created per instance rather than passed in.
    /// </summary>
    private readonly LocalDataStoreService _storeService = new();
    private readonly ProductInventoryLookupService _inventoryLookupService = new();
    private readonly ChartOfAccountsService _chartService = new();

    public List<WarehouseTransferRecord> LoadTransfers() => _storeService.LoadList<WarehouseTransferRecord>(WarehouseTransfersFileName);

    /// <summary>
    /// Drops items whose ItemType matches the literal in the first filter (ignoring case) and
    /// inactive items. It projects the rest to lookups with units sorted by ascending Factor,
    /// removes items left with no units, and sorts by Code, then ArabicName.
    /// </summary>
    public List<BeginningInventoryItemLookup> LoadEligibleItems()
    {
        return _inventoryLookupService.LoadItems()
            .Where(item => !string.Equals(item.ItemType, "خدمة", StringComparison.OrdinalIgnoreCase))
            .Where(item => item.IsActive)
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
    /// Walks the whole subtree under the stores account and keeps only accounts whose AccountType
    /// matches the literal, ordered by AccountCode. Accounts of another type are still searched
    /// through for descendants, but they are not returned.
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
    /// The next voucher code comes from LocalDataStoreService.NextCode over all existing transfer
    /// voucher codes, with 6 as its second argument.
    /// </summary>
    public string NextVoucherCode()
    {
        var rows = LoadTransfers();
        return LocalDataStoreService.NextCode(rows.Select(record => record.VoucherCode), 6);
    }

    /// <summary>
    /// Reads entry codes from every daily journal record in the file, not only from transfers.
    /// </summary>
    public string NextEntryCode()
    {
        var rows = _storeService.LoadList<DailyJournalRecord>(DailyFileName);
        return LocalDataStoreService.NextCode(rows.Select(record => record.EntryCode), 6);
    }

    /// <summary>
    /// Delegates to a new SalesInvoiceService on each call, so transfers use the sales invoice
    /// tracking availability logic.
    /// </summary>
    public List<SalesTrackingAvailabilityOption> GetAvailableTrackingOptions(string itemId, string itemType, string storeAccountId, string? storeAccountCode = null, string? storeAccountName = null)
    {
        return new SalesInvoiceService().GetAvailableTrackingOptions(itemId, itemType, storeAccountId, storeAccountCode, storeAccountName);
    }

    /// <summary>
    /// Returns 0 for a blank item or store id. Otherwise it returns the sum of IncomingQuantityBase
    /// minus OutgoingQuantityBase over every movement of that item in that store. For example,
    /// movements in of 50 and out of 20 give 30. A saved transfer lowers the source store and
    /// raises the destination store by the same base quantity.
    /// </summary>
    public decimal GetAvailableQuantityBase(string itemId, string storeAccountId)
    {
        if (string.IsNullOrWhiteSpace(itemId) || string.IsNullOrWhiteSpace(storeAccountId))
            return 0;

        var rows = _storeService.LoadList<ItemMovementRecord>(ItemMovementFileName);
        return rows.Where(row => row.ItemId == itemId && row.StoreAccountId == storeAccountId)
                   .Sum(row => row.IncomingQuantityBase - row.OutgoingQuantityBase);
    }

    /// <summary>
    /// Writes four files in turn: transfers, daily journals, general journal and item movements.
    /// Each list is loaded, appended to and saved whole. A failure partway through leaves the files
    /// written before it already saved.
    /// </summary>
    public void Save(WarehouseTransferRecord record)
    {
        var transfers = LoadTransfers();
        transfers.Add(record);
        _storeService.SaveList(WarehouseTransfersFileName, transfers);

        var chart = _chartService.Load();
        // First throws if either store account id is absent from the chart, and this happens after
        // the transfer list has already been saved.
        var fromAccount = chart.First(account => account.Id == record.FromStoreAccountId);
        var toAccount = chart.First(account => account.Id == record.ToStoreAccountId);

        var dailyRows = _storeService.LoadList<DailyJournalRecord>(DailyFileName);
        var generalRows = _storeService.LoadList<GeneralJournalRowRecord>(GeneralFileName);
        var movements = _storeService.LoadList<ItemMovementRecord>(ItemMovementFileName);
        // Item definitions are needed only to expand bundle lines into their components.
        var items = _storeService.LoadList<ItemRecord>("items.json");

        // One balanced entry covers the whole voucher: TotalTransferredCost is both debited and
        // credited, so Difference is 0.
        var journal = new DailyJournalRecord
        {
            VoucherCode = record.VoucherCode,
            EntryCode = record.EntryCode,
            VoucherType = "تحويل مخازن",
            EntryDate = record.EntryDate,
            MovementDate = record.MovementDate,
            CostCenterId = record.CostCenterId,
            CostCenterCode = record.CostCenterCode,
            CostCenterName = record.CostCenterName,
            Notes = record.Notes,
            TotalDebit = record.TotalTransferredCost,
            TotalCredit = record.TotalTransferredCost,
            Difference = 0,
            AddedDate = record.AddedDate,
            AddedTime = record.AddedTime,
            AddedBy = record.AddedBy,
            Lines =
            [
                new DailyJournalLineRecord
                {
                    // The destination store takes the debit and the source store the credit,
                    // moving the value from the source account to the destination account.
                    AccountId = toAccount.Id,
                    AccountCode = toAccount.AccountCode,
                    AccountName = toAccount.ArabicName,
                    Statement = "تحويل مخازن - طرف المخزن المحول إليه",
                    Debit = record.TotalTransferredCost,
                    Credit = 0
                },
                new DailyJournalLineRecord
                {
                    AccountId = fromAccount.Id,
                    AccountCode = fromAccount.AccountCode,
                    AccountName = fromAccount.ArabicName,
                    Statement = "تحويل مخازن - طرف المخزن المحول منه",
                    Debit = 0,
                    Credit = record.TotalTransferredCost
                }
            ]
        };
        dailyRows.Add(journal);
        _storeService.SaveList(DailyFileName, dailyRows);

        foreach (var line in journal.Lines)
        {
            // One general-journal row is written per journal line, linked back through journal.Id
            // and carrying the same debit and credit.
            generalRows.Add(new GeneralJournalRowRecord
            {
                DailyJournalId = journal.Id,
                VoucherCode = journal.VoucherCode,
                EntryCode = journal.EntryCode,
                VoucherType = journal.VoucherType,
                MovementDate = journal.MovementDate,
                Debit = line.Debit,
                Credit = line.Credit,
                AccountId = line.AccountId,
                AccountCode = line.AccountCode,
                AccountName = line.AccountName,
                Statement = line.Statement,
                AddedBy = journal.AddedBy,
                AddedDate = journal.AddedDate,
                AddedTime = journal.AddedTime
            });
            // Flags each account on the in-memory chart; this method does not save the chart
            // itself.
            _chartService.MarkAccountHasTransactions(chart, line.AccountId);
        }
        _storeService.SaveList(GeneralFileName, generalRows);

        // Every line yields an outgoing movement for the source store and an incoming one for the
        // destination, with identical unit and base quantities and costs. This leaves the item's
        // total stock across all stores unchanged.
        foreach (var line in record.Lines)
        {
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
                MovementType = "تحويل مخازن صادر",
                EntryCode = record.EntryCode,
                VoucherCode = record.VoucherCode,
                StoreAccountId = record.FromStoreAccountId,
                StoreAccountName = record.FromStoreAccountName,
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
                OutgoingQuantityUnit = line.TransferQuantityUnit,
                OutgoingCostUnit = line.CostUnit,
                OutgoingTotalUnit = line.TotalCostUnit,
                OutgoingQuantityBase = line.TransferQuantityBase,
                OutgoingCostBase = line.CostBase,
                OutgoingTotalBase = line.TotalCostBase,
                AddedDate = record.AddedDate,
                AddedTime = record.AddedTime,
                AddedBy = record.AddedBy,
                TrackingEntries = line.TrackingEntries.ToList()
            });

            // Each movement gets its own copy of the tracking list through ToList, so the two
            // records do not share one list instance.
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
                MovementType = "تحويل وارد",
                EntryCode = record.EntryCode,
                VoucherCode = record.VoucherCode,
                StoreAccountId = record.ToStoreAccountId,
                StoreAccountName = record.ToStoreAccountName,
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
                IncomingQuantityUnit = line.TransferQuantityUnit,
                IncomingCostUnit = line.CostUnit,
                IncomingTotalUnit = line.TotalCostUnit,
                IncomingQuantityBase = line.TransferQuantityBase,
                IncomingCostBase = line.CostBase,
                IncomingTotalBase = line.TotalCostBase,
                AddedDate = record.AddedDate,
                AddedTime = record.AddedTime,
                AddedBy = record.AddedBy,
                TrackingEntries = line.TrackingEntries.ToList()
            });
        }

        // Lines of this item type also move their components: each entry in the product's
        // BundleComponents gets its own outgoing and incoming pair, in addition to the line's own
        // pair.
        foreach (var line in record.Lines.Where(l => string.Equals(l.ItemType, "تجميعي", StringComparison.OrdinalIgnoreCase)))
        {
            var product = items.FirstOrDefault(i => i.Id == line.ItemId);
            // An unknown item, or one with null or empty BundleComponents, adds nothing beyond the
            // line's own movements.
            if (product?.BundleComponents == null || product.BundleComponents.Count == 0)
                continue;

            // The number of bundles moved is the line's base quantity, unchanged.
            decimal transferredProducts = line.TransferQuantityBase / (1m);

            foreach (var component in product.BundleComponents)
            {
                var componentItem = items.FirstOrDefault(i => i.Id == component.ItemId);
                // Components whose ItemId matches no item are skipped.
                if (componentItem == null)
                    continue;

                // The unit is chosen in this order: the component's own UnitId, then the item's
                // default unit, then the unit with the smallest Factor (a non-positive Factor
                // counts as 1). The result is null only when the item has no units.
                var componentUnit = componentItem.Units.FirstOrDefault(u => u.UnitId == component.UnitId) 
                                    ?? componentItem.Units.FirstOrDefault(u => u.IsDefault) 
                                    ?? componentItem.Units.OrderBy(u => u.Factor <= 0 ? 1 : u.Factor).FirstOrDefault();
                        
                // A missing unit or a non-positive factor falls back to 1. For example, 3 bundles
                // with component Quantity 2 and factor 12 give 6 units and 72 base units.
                decimal componentFactor = componentUnit is { Factor: > 0 } ? componentUnit.Factor : 1m;
                decimal totalComponentQuantity = transferredProducts * component.Quantity;
                decimal totalBaseQuantity = totalComponentQuantity * componentFactor;

                // The component's UnitCost is used when it is positive; otherwise the unit's Cost
                // is used, or BaseUnitCost when no unit was found. The per-base cost divides by
                // the factor: 24 per unit over factor 12 gives 2, so both totals come to 144 (6 ×
                // 24 and 72 × 2).
                decimal effectiveCost = component.UnitCost > 0 ? component.UnitCost : componentUnit?.Cost ?? componentItem.BaseUnitCost;
                decimal costBasePerComponentUnit = componentFactor <= 0 ? effectiveCost : effectiveCost / componentFactor;

                // Component movements carry no tracking entries and no variant fields. Their cost
                // does not enter the journal, which covers only TotalTransferredCost.
                movements.Add(new ItemMovementRecord
                {
                    MovementDate = record.MovementDate,
                    ItemId = componentItem.Id,
                    ItemCode = componentItem.Code,
                    ItemType = componentItem.ItemType,
                    ArabicName = componentItem.ArabicName,
                    Barcode = componentUnit?.Barcode1 ?? string.Empty,
                    UnitId = componentUnit?.UnitId ?? component.UnitId,
                    UnitName = componentUnit?.UnitArabicName ?? component.UnitName,
                    Factor = componentFactor,
                    MovementType = "تحويل مخازن صادر - مكون تجميعي",
                    EntryCode = record.EntryCode,
                    VoucherCode = record.VoucherCode,
                    StoreAccountId = record.FromStoreAccountId,
                    StoreAccountName = record.FromStoreAccountName,
                    CostCenterId = record.CostCenterId,
                    CostCenterCode = record.CostCenterCode,
                    CostCenterName = record.CostCenterName,
                    GroupId = componentItem.GroupId,
                    GroupName = componentItem.GroupName,
                    BrandId = componentItem.BrandId,
                    BrandName = componentItem.BrandName,
                    OutgoingQuantityUnit = totalComponentQuantity,
                    OutgoingCostUnit = effectiveCost,
                    OutgoingTotalUnit = totalComponentQuantity * effectiveCost,
                    OutgoingQuantityBase = totalBaseQuantity,
                    OutgoingCostBase = costBasePerComponentUnit,
                    OutgoingTotalBase = totalBaseQuantity * costBasePerComponentUnit,
                    AddedDate = record.AddedDate,
                    AddedTime = record.AddedTime,
                    AddedBy = record.AddedBy
                });

                movements.Add(new ItemMovementRecord
                {
                    MovementDate = record.MovementDate,
                    ItemId = componentItem.Id,
                    ItemCode = componentItem.Code,
                    ItemType = componentItem.ItemType,
                    ArabicName = componentItem.ArabicName,
                    Barcode = componentUnit?.Barcode1 ?? string.Empty,
                    UnitId = componentUnit?.UnitId ?? component.UnitId,
                    UnitName = componentUnit?.UnitArabicName ?? component.UnitName,
                    Factor = componentFactor,
                    MovementType = "تحويل وارد - مكون تجميعي",
                    EntryCode = record.EntryCode,
                    VoucherCode = record.VoucherCode,
                    StoreAccountId = record.ToStoreAccountId,
                    StoreAccountName = record.ToStoreAccountName,
                    CostCenterId = record.CostCenterId,
                    CostCenterCode = record.CostCenterCode,
                    CostCenterName = record.CostCenterName,
                    GroupId = componentItem.GroupId,
                    GroupName = componentItem.GroupName,
                    BrandId = componentItem.BrandId,
                    BrandName = componentItem.BrandName,
                    IncomingQuantityUnit = totalComponentQuantity,
                    IncomingCostUnit = effectiveCost,
                    IncomingTotalUnit = totalComponentQuantity * effectiveCost,
                    IncomingQuantityBase = totalBaseQuantity,
                    IncomingCostBase = costBasePerComponentUnit,
                    IncomingTotalBase = totalBaseQuantity * costBasePerComponentUnit,
                    AddedDate = record.AddedDate,
                    AddedTime = record.AddedTime,
                    AddedBy = record.AddedBy
                });
            }
        }

        // All movements, including the component pairs, are written in one save at the end.
        _storeService.SaveList(ItemMovementFileName, movements);
    }

    /// <summary>
    /// Depth-first and pre-order: each child is followed by all of its descendants before the next
    /// sibling, and parentId itself is not included. For example, if stores has children A and B
    /// and A has child A1, the result is A, A1, B.
    /// </summary>
    private static List<AccountingAccount> GetDescendants(List<AccountingAccount> accounts, string parentId)
    {
        var results = new List<AccountingAccount>();
        var children = accounts.Where(account => account.ParentId == parentId).ToList();
        foreach (var child in children)
        {
            results.Add(child);
            results.AddRange(GetDescendants(accounts, child.Id));
        }
        return results;
    }
}

/*
 * Records damaged stock: it offers items and accounts for a damage voucher, then posts the voucher
 * to four local JSON files. The lookup methods read items through ProductInventoryLookupService,
 * accounts through ChartOfAccountsService and stock levels from item movements. Save appends the
 * damaged record, builds a balanced two-line daily journal and copies each journal line into a
 * general journal row. It also adds one outgoing item movement per damaged line.
 * GetAvailableQuantityBase sums those movements, so each saved voucher lowers the stock it reports
 * for that store.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Peltalix.Desktop.Models;

namespace Peltalix.Desktop.Services;

public sealed class DamagedItemsService
{
    private const string DamagedItemsFileName = "damaged-items.json";
    private const string ItemMovementFileName = "item-movements.json";
    private const string DailyFileName = "daily-journals.json";
    private const string GeneralFileName = "general-journal.json";
    private readonly LocalDataStoreService _storeService = new();
    private readonly ProductInventoryLookupService _inventoryLookupService = new();
    private readonly ChartOfAccountsService _chartService = new();
    /// <summary>
    /// The parent account id whose descendant accounts LoadStoreAccounts offers as stores.
    /// </summary>
    private const string StoresParentAccountId = "stores";

    public List<DamagedItemsRecord> LoadRecords() => _storeService.LoadList<DamagedItemsRecord>(DamagedItemsFileName);

    public List<BeginningInventoryItemLookup> LoadEligibleItems()
    {
        // Drops items whose ItemType equals either of two fixed type strings, inactive items and
        // items with no units. Units are ordered by rising Factor, so the first unit of each
        // result has the smallest factor.
        return _inventoryLookupService.LoadItems()
            .Where(item => !string.Equals(item.ItemType, "\u062e\u0627\u0645", StringComparison.OrdinalIgnoreCase))
            .Where(item => !string.Equals(item.ItemType, "\u062e\u062f\u0645\u0629", StringComparison.OrdinalIgnoreCase))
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

    public List<AccountingAccount> LoadStoreAccounts()
    {
        var accounts = _chartService.Load();
        // GetDescendants walks the whole subtree under the stores parent, not only its direct
        // children. The result then keeps only accounts that pass IsLeafAccount, ordered by
        // AccountCode.
        return GetDescendants(accounts, StoresParentAccountId)
            .Where(IsLeafAccount)
            .OrderBy(account => account.AccountCode)
            .ToList();
    }

    public List<AccountingAccount> LoadLeafAccounts()
    {
        return _chartService.Load()
            .Where(IsLeafAccount)
            .OrderBy(account => account.AccountCode)
            .ToList();
    }

    public string NextVoucherCode()
    {
        var rows = LoadRecords();
        // Voucher codes come only from the existing damaged-items records.
        return LocalDataStoreService.NextCode(rows.Select(record => record.VoucherCode), 6);
    }

    public string NextEntryCode()
    {
        // Entry codes come from every record in the daily journal file, which Save also appends
        // to.
        var rows = _storeService.LoadList<DailyJournalRecord>(DailyFileName);
        return LocalDataStoreService.NextCode(rows.Select(record => record.EntryCode), 6);
    }

    public List<SalesTrackingAvailabilityOption> GetAvailableTrackingOptions(string itemId, string itemType, string storeAccountId, string? storeAccountCode = null, string? storeAccountName = null)
    {
        // Hands the call to a new SalesInvoiceService each time, so tracking availability comes
        // from that service's logic unchanged.
        return new SalesInvoiceService().GetAvailableTrackingOptions(itemId, itemType, storeAccountId, storeAccountCode, storeAccountName);
    }

    public decimal GetAvailableQuantityBase(string itemId, string storeAccountId)
    {
        // A blank item or store id gives zero without reading the movements file.
        if (string.IsNullOrWhiteSpace(itemId) || string.IsNullOrWhiteSpace(storeAccountId))
        {
            return 0;
        }

        var rows = _storeService.LoadList<ItemMovementRecord>(ItemMovementFileName);
        // The balance is incoming minus outgoing base quantity over every movement of this item in
        // this store: 10 in and 3 out gives 7. With no matching movements the sum is zero.
        return rows
            .Where(row => row.ItemId == itemId && row.StoreAccountId == storeAccountId)
            .Sum(row => row.IncomingQuantityBase - row.OutgoingQuantityBase);
    }

    public void Save(DamagedItemsRecord record)
    {
        // The new record is appended to the full stored list, and the whole list is written back.
        var records = LoadRecords();
        records.Add(record);
        _storeService.SaveList(DamagedItemsFileName, records);
        var accounts = _chartService.Load();
        // First throws if the store account id or the offset account id is not in the chart.
        var storeAccount = accounts.First(account => account.Id == record.StoreAccountId);
        var offsetAccount = accounts.First(account => account.Id == record.OffsetAccountId);

        var dailyJournals = _storeService.LoadList<DailyJournalRecord>(DailyFileName);
        var generalRows = _storeService.LoadList<GeneralJournalRowRecord>(GeneralFileName);
        var movements = _storeService.LoadList<ItemMovementRecord>(ItemMovementFileName);

        // Both totals equal TotalDamagedCost, so Difference is fixed at zero.
        var daily = new DailyJournalRecord
        {
            VoucherCode = record.VoucherCode,
            EntryCode = record.EntryCode,
            VoucherType = "تالف",
            EntryDate = record.EntryDate,
            MovementDate = record.MovementDate,
            CostCenterId = record.CostCenterId,
            CostCenterCode = record.CostCenterCode,
            CostCenterName = record.CostCenterName,
            Notes = record.Notes,
            TotalDebit = record.TotalDamagedCost,
            TotalCredit = record.TotalDamagedCost,
            Difference = 0,
            AddedDate = record.AddedDate,
            AddedTime = record.AddedTime,
            AddedBy = record.AddedBy,
            Lines = new List<DailyJournalLineRecord>
            {
                new()
                {
                    // The offset account is debited and the store account credited by the same
                    // TotalDamagedCost, which keeps the entry balanced.
                    AccountId = offsetAccount.Id,
                    AccountCode = offsetAccount.AccountCode,
                    AccountName = offsetAccount.ArabicName,
                    Statement = "طلب تالف - تكلفة مدين",
                    Debit = record.TotalDamagedCost,
                    Credit = 0
                },
                new()
                {
                    AccountId = storeAccount.Id,
                    AccountCode = storeAccount.AccountCode,
                    AccountName = storeAccount.ArabicName,
                    Statement = "طلب تالف - تكلفة دائن",
                    Debit = 0,
                    Credit = record.TotalDamagedCost
                }
            }
        };
        dailyJournals.Add(daily);
        _storeService.SaveList(DailyFileName, dailyJournals);

        // Each daily line becomes one general journal row carrying the daily journal's Id, codes
        // and dates, so each voucher adds two general journal rows.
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
            // Called with the chart list loaded above, once for the offset account and once for
            // the store account.
            _chartService.MarkAccountHasTransactions(accounts, line.AccountId);
        }

        _storeService.SaveList(GeneralFileName, generalRows);

        // One movement per damaged line, filling only the outgoing unit and base fields.
        // GetAvailableQuantityBase subtracts these outgoing base quantities.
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
                MovementType = "تالف",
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
                OutgoingQuantityUnit = line.DamagedQuantityUnit,
                OutgoingCostUnit = line.CostUnit,
                OutgoingTotalUnit = line.TotalCostUnit,
                OutgoingQuantityBase = line.DamagedQuantityBase,
                OutgoingCostBase = line.CostBase,
                OutgoingTotalBase = line.TotalCostBase,
                AddedDate = record.AddedDate,
                AddedTime = record.AddedTime,
                AddedBy = record.AddedBy,
                TrackingEntries = line.TrackingEntries.ToList()
            });
        }

        // Movements are written last, after the damaged records, daily journals and general
        // journal files.
        _storeService.SaveList(ItemMovementFileName, movements);
    }

    /// <summary>
    /// True when AccountType matches a fixed type string, compared case-insensitively.
    /// </summary>
    private static bool IsLeafAccount(AccountingAccount account)
    {
        return string.Equals(account.AccountType, "\u0641\u0631\u0639\u064a", StringComparison.OrdinalIgnoreCase)
            || string.Equals(account.AccountType, "\u0641\u0631\u0639\u064a", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Depth-first pre-order: each child is followed directly by its own descendants, so a parent
    /// is listed before its subtree.
    /// </summary>
    private static List<AccountingAccount> GetDescendants(List<AccountingAccount> accounts, string parentId)
    {
        var result = new List<AccountingAccount>();
        var children = accounts.Where(account => account.ParentId == parentId).ToList();
        foreach (var child in children)
        {
            result.Add(child);
            result.AddRange(GetDescendants(accounts, child.Id));
        }

        return result;
    }
}

/*
 * Records a purchase return against a supplier. Save validates the accounts, computes the totals,
 * posts a balanced daily journal entry, copies each entry line into the general journal and stores
 * the return. It then writes one outgoing stock movement per returned line. Every validation
 * throws before any file is written. After that, the daily journal, the general journal, the
 * returns list and the movements are each saved in turn to their own JSON file.
 * GetReturnedQuantitiesByOriginalLine and IsFullyReturned read earlier returns so callers can cap
 * how much of an invoice line can still be returned.
 */
using System.Text.Json;
using Peltalix.Desktop.Models;

namespace Peltalix.Desktop.Services;

public sealed class PurchaseReturnService
{
    private const string PurchaseReturnsFileName = "purchase-returns.json";
    private const string ItemMovementFileName = "item-movements.json";
    private const string TaxesFileName = "taxes.json";
    private const string DailyFileName = "daily-journals.json";
    private const string GeneralFileName = "general-journal.json";
    /// <summary>
    /// Fixed chart-of-accounts Id looked up whenever a return carries a discount.
    /// </summary>
    private const string EarnedDiscountAccountId = "earned-discount-sub";

    private readonly LocalDataStoreService _storeService = new();
    private readonly ChartOfAccountsService _chartService = new();
    private readonly ProductInventoryLookupService _inventoryLookupService = new();

    public List<PurchaseReturnRecord> LoadRecords() => _storeService.LoadList<PurchaseReturnRecord>(PurchaseReturnsFileName);

    public string NextVoucherCode()
    {
        var records = LoadRecords();
        return LocalDataStoreService.NextCode(records.Select(x => x.VoucherCode), 6);
    }

    public string NextEntryCode()
    {
        var entries = _storeService.LoadList<DailyJournalRecord>(DailyFileName);
        return LocalDataStoreService.NextCode(entries.Select(x => x.EntryCode), 6);
    }

    /// <summary>
    /// Sums ReturnedQuantity across every saved return of the invoice, keyed by original line Id.
    /// Both the invoice Id and the line Ids are compared case-insensitively. A line that was never
    /// returned has no key.
    /// </summary>
    public Dictionary<string, decimal> GetReturnedQuantitiesByOriginalLine(string originalInvoiceId)
    {
        return LoadRecords()
            .Where(x => string.Equals(x.OriginalInvoiceId, originalInvoiceId, StringComparison.OrdinalIgnoreCase))
            .SelectMany(x => x.Lines)
            .GroupBy(x => x.OriginalLineId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Sum(x => x.ReturnedQuantity), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A line missing from the returned map counts as zero returned, so quantity 5 with 3 returned
    /// leaves 2 and the invoice is not fully returned. All over an invoice with no lines yields
    /// true.
    /// </summary>
    public bool IsFullyReturned(PurchaseInvoiceRecord invoice)
    {
        var returned = GetReturnedQuantitiesByOriginalLine(invoice.Id);
        return invoice.Lines.All(line =>
        {
            returned.TryGetValue(line.Id, out var qty);
            return Math.Max(0m, line.Quantity - qty) <= 0m;
        });
    }

    public void Save(PurchaseReturnRecord record)
    {
        // Everything is loaded up front so that the whole validation runs before anything is
        // written.
        var accounts = _chartService.Load();
        var taxes = _storeService.LoadList<TaxRecord>(TaxesFileName);
        var dailyRecords = _storeService.LoadList<DailyJournalRecord>(DailyFileName);
        var generalRecords = _storeService.LoadList<GeneralJournalRowRecord>(GeneralFileName);
        var movements = _storeService.LoadList<ItemMovementRecord>(ItemMovementFileName);

        var storeAccount = FindAccount(accounts, record.StoreAccountId, record.StoreAccountCode);
        var supplierAccount = ResolveSupplierAccount(accounts, record);
        var cashAccount = FindAccount(accounts, record.CashAccountId, record.CashAccountCode);
        var earnedDiscountAccount = FindAccount(accounts, EarnedDiscountAccountId, null);

        if (storeAccount == null)
        {
            throw new InvalidOperationException("تعذر تحديد حساب المخزن.");
        }

        if (supplierAccount == null)
        {
            throw new InvalidOperationException("تعذر تحديد حساب المورد.");
        }

        var subtotal = record.Lines.Sum(line => line.ReturnedQuantity * line.Cost);
        var discountTotal = record.Lines.Sum(line => line.ReturnedQuantity * line.DiscountPerUnit);
        var taxBuckets = BuildTaxBuckets(record.Lines, taxes);
        var taxTotal = taxBuckets.Sum(x => x.Amount);
        var invoiceTotal = subtotal + taxTotal - discountTotal;
        // A blank status falls back to the default literal. Only that literal forces a full
        // payment.
        var paymentStatus = string.IsNullOrWhiteSpace(record.ReturnPaymentStatus) ? "كاش" : record.ReturnPaymentStatus.Trim();
        // For the default status the whole total counts as paid. Otherwise PaidAmount is clamped
        // to the range 0 to invoiceTotal, so with a total of 104 an input of 150 gives 104 and an
        // input of -5 gives 0.
        var paidAmount = string.Equals(paymentStatus, "كاش", StringComparison.OrdinalIgnoreCase)
            ? invoiceTotal
            : Math.Max(0m, Math.Min(record.PaidAmount, invoiceTotal));

        if (paidAmount > 0 && cashAccount == null)
        {
            throw new InvalidOperationException("تعذر تحديد حساب الخزينة المرتبط بفاتورة المشتريات الأصلية.");
        }

        if (discountTotal > 0 && earnedDiscountAccount == null)
        {
            throw new InvalidOperationException("تعذر تحديد حساب الخصم المكتسب.");
        }

        if (taxBuckets.Any(x => x.Account == null && x.Amount > 0))
        {
            throw new InvalidOperationException("تعذر تحديد حساب الضريبة.");
        }

        // The record is updated in place, so these totals, and any supplier fields filled in by
        // ResolveSupplierAccount, are persisted when it is stored below.
        record.TotalDiscount = discountTotal;
        record.TotalBeforeTax = subtotal - discountTotal;
        record.TotalTax = taxTotal;
        record.TotalAfterTax = invoiceTotal;
        record.TotalReturnAmount = invoiceTotal;
        record.PaidAmount = paidAmount;

        // The entry balances. Debits are invoiceTotal + discount + paid, and credits are subtotal
        // + tax + paid. For example, 2 × 50 with a 5 discount per unit and 14% tax gives subtotal
        // 100, discount 10, tax 14 and total 104. Debits are then 104 + 10 = 114 and credits 100 +
        // 14 = 114.
        var lines = new List<DailyJournalLineRecord>
        {
            new()
            {
                AccountId = supplierAccount.Id,
                AccountCode = supplierAccount.AccountCode,
                AccountName = supplierAccount.ArabicName,
                Statement = "مرتجع مشتريات - طرف المورد",
                Debit = invoiceTotal,
                Credit = 0m
            }
        };

        // A discount with no earned-discount account in the chart has already been rejected above.
        if (discountTotal > 0 && earnedDiscountAccount != null)
        {
            lines.Add(new DailyJournalLineRecord
            {
                AccountId = earnedDiscountAccount.Id,
                AccountCode = earnedDiscountAccount.AccountCode,
                AccountName = earnedDiscountAccount.ArabicName,
                Statement = "مرتجع مشتريات - خصم مكتسب",
                Debit = discountTotal,
                Credit = 0m
            });
        }

        lines.Add(new DailyJournalLineRecord
        {
            AccountId = storeAccount.Id,
            AccountCode = storeAccount.AccountCode,
            AccountName = storeAccount.ArabicName,
            Statement = "مرتجع مشتريات - طرف المخزن",
            Debit = 0m,
            Credit = subtotal
        });

        // A tax amount whose account code matches no account has already been rejected above.
        foreach (var bucket in taxBuckets.Where(x => x.Account != null && x.Amount > 0))
        {
            lines.Add(new DailyJournalLineRecord
            {
                AccountId = bucket.Account!.Id,
                AccountCode = bucket.Account.AccountCode,
                AccountName = bucket.Account.ArabicName,
                Statement = $"مرتجع مشتريات - ضريبة {bucket.TaxName}",
                Debit = 0m,
                Credit = bucket.Amount
            });
        }

        // The paid part is added as a matching pair, cash debit and supplier credit, so the
        // supplier is left owed only the unpaid remainder.
        if (paidAmount > 0 && cashAccount != null)
        {
            lines.Add(new DailyJournalLineRecord
            {
                AccountId = cashAccount.Id,
                AccountCode = cashAccount.AccountCode,
                AccountName = cashAccount.ArabicName,
                Statement = "مرتجع مشتريات - طرف الخزينة",
                Debit = paidAmount,
                Credit = 0m
            });

            lines.Add(new DailyJournalLineRecord
            {
                AccountId = supplierAccount.Id,
                AccountCode = supplierAccount.AccountCode,
                AccountName = supplierAccount.ArabicName,
                Statement = "مرتجع مشتريات - تسوية المورد",
                Debit = 0m,
                Credit = paidAmount
            });
        }

        // Difference is set to zero directly and not derived from TotalDebit and TotalCredit.
        var dailyRecord = new DailyJournalRecord
        {
            VoucherCode = record.VoucherCode,
            EntryCode = record.EntryCode,
            VoucherType = "مرتجع مشتريات",
            EntryDate = record.EntryDate,
            MovementDate = record.MovementDate,
            CostCenterId = record.CostCenterId,
            CostCenterCode = record.CostCenterCode,
            CostCenterName = record.CostCenterName,
            Notes = record.Notes,
            TotalDebit = lines.Sum(x => x.Debit),
            TotalCredit = lines.Sum(x => x.Credit),
            Difference = 0m,
            AddedDate = record.AddedDate,
            AddedTime = record.AddedTime,
            AddedBy = record.AddedBy,
            Lines = lines
        };

        dailyRecords.Add(dailyRecord);
        _storeService.SaveList(DailyFileName, dailyRecords);

        // Each general journal row repeats the header fields and points back through
        // DailyJournalId.
        foreach (var line in lines)
        {
            generalRecords.Add(new GeneralJournalRowRecord
            {
                DailyJournalId = dailyRecord.Id,
                VoucherCode = dailyRecord.VoucherCode,
                EntryCode = dailyRecord.EntryCode,
                VoucherType = dailyRecord.VoucherType,
                MovementDate = dailyRecord.MovementDate,
                Debit = line.Debit,
                Credit = line.Credit,
                AccountId = line.AccountId,
                AccountCode = line.AccountCode,
                AccountName = line.AccountName,
                Statement = line.Statement,
                AddedBy = dailyRecord.AddedBy,
                AddedDate = dailyRecord.AddedDate,
                AddedTime = dailyRecord.AddedTime
            });

            // Acts on the in-memory accounts list loaded at the start of Save.
            _chartService.MarkAccountHasTransactions(accounts, line.AccountId);
        }

        _storeService.SaveList(GeneralFileName, generalRecords);

        // The list is reloaded here instead of reusing anything loaded earlier, and the new record
        // is appended to it.
        var returns = LoadRecords();
        returns.Add(record);
        _storeService.SaveList(PurchaseReturnsFileName, returns);

        // Each line becomes an outgoing stock movement in base units. A factor of zero or below
        // counts as 1. The item's type, group and brand come from its record.
        var items = _inventoryLookupService.LoadItems();
        foreach (var line in record.Lines)
        {
            // Matches the item by exact Id. When no item matches, the type, group and brand fields
            // are stored as empty strings.
            var item = items.FirstOrDefault(x => x.Id == line.ItemId);
            var factor = line.Factor <= 0 ? 1m : line.Factor;
            // For example, 3 units with factor 12 at cost 60 give 36 base units at cost 5, for a
            // base total of 180. Factor itself is stored unadjusted.
            var qtyBase = line.ReturnedQuantity * factor;
            var costBase = factor <= 0 ? line.Cost : line.Cost / factor;
            movements.Add(new ItemMovementRecord
            {
                MovementDate = record.MovementDate,
                ItemId = line.ItemId,
                ItemCode = line.ItemCode,
                ItemType = item?.ItemType ?? string.Empty,
                ArabicName = line.ArabicName,
                Barcode = line.Barcode,
                UnitId = line.UnitId,
                UnitName = line.UnitName,
                Factor = line.Factor,
                MovementType = "مرتجع مشتريات",
                EntryCode = record.EntryCode,
                VoucherCode = record.VoucherCode,
                StoreAccountId = record.StoreAccountId,
                StoreAccountName = record.StoreAccountName,
                CostCenterId = record.CostCenterId,
                CostCenterCode = record.CostCenterCode,
                CostCenterName = record.CostCenterName,
                GroupId = item?.GroupId ?? string.Empty,
                GroupName = item?.GroupName ?? string.Empty,
                BrandId = item?.BrandId ?? string.Empty,
                BrandName = item?.BrandName ?? string.Empty,
                OutgoingQuantityUnit = line.ReturnedQuantity,
                OutgoingCostUnit = line.Cost,
                OutgoingTotalUnit = line.ReturnLineTotal,
                OutgoingQuantityBase = qtyBase,
                OutgoingCostBase = costBase,
                OutgoingTotalBase = qtyBase * costBase,
                TrackingEntries = line.TrackingEntries,
                AddedDate = record.AddedDate,
                AddedTime = record.AddedTime,
                AddedBy = record.AddedBy
            });
        }

        _storeService.SaveList(ItemMovementFileName, movements);
    }

    /// <summary>
    /// Groups tax by tax Id, compared case-insensitively, so lines that share a tax add into one
    /// bucket. Lines with no returned quantity, no tax Id, the no-tax name, or a tax Id not found
    /// in the list add nothing.
    /// </summary>
    private List<TaxBucket> BuildTaxBuckets(List<PurchaseReturnLineRecord> lines, List<TaxRecord> taxes)
    {
        var buckets = new Dictionary<string, TaxBucket>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in lines)
        {
            if (line.ReturnedQuantity <= 0 || string.IsNullOrWhiteSpace(line.TaxId) || string.Equals(line.TaxName, "بدون ضريبة", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var tax = taxes.FirstOrDefault(x => string.Equals(x.Id, line.TaxId, StringComparison.OrdinalIgnoreCase));
            if (tax == null)
            {
                continue;
            }

            // Percentage taxes apply to the gross quantity × cost, before the discount: 2 × 50 at
            // a rate of 14 gives 14. Any other tax type adds its Rate once per qualifying line.
            var amount = string.Equals(tax.TaxType, "نسبة", StringComparison.OrdinalIgnoreCase)
                ? line.ReturnedQuantity * line.Cost * (tax.Rate / 100m)
                : (line.ReturnedQuantity > 0 ? tax.Rate : 0m);

            if (!buckets.TryGetValue(tax.Id, out var bucket))
            {
                bucket = new TaxBucket
                {
                    TaxId = tax.Id,
                    TaxName = tax.ArabicName,
                    Amount = 0m,
                    Account = FindAccount(_chartService.Load(), null, tax.AccountCode)
                };
                buckets[tax.Id] = bucket;
            }

            bucket.Amount += amount;
        }

        return buckets.Values.ToList();
    }

    /// <summary>
    /// Tries three stages in order and stops at the first match. First it matches the chart by
    /// SupplierId or SupplierAccountCode. Next it finds a supplier record by Id or name and uses
    /// that record's AccountCode. Last it looks for a detail account under the "suppliers" parent
    /// whose Arabic or English name equals SupplierName. The first two stages write the resolved
    /// code, and in the second stage the Id and, if blank, the name, back to the record.
    /// </summary>
    private AccountingAccount? ResolveSupplierAccount(List<AccountingAccount> accounts, PurchaseReturnRecord record)
    {
        var account = FindAccount(accounts, record.SupplierId, record.SupplierAccountCode);
        if (account != null)
        {
            record.SupplierAccountCode = account.AccountCode;
            return account;
        }

        var suppliers = _storeService.LoadList<SupplierRecord>("suppliers.json");
        var supplier = suppliers.FirstOrDefault(x =>
            (!string.IsNullOrWhiteSpace(record.SupplierId) && string.Equals(x.Id, record.SupplierId, StringComparison.OrdinalIgnoreCase))
            || (!string.IsNullOrWhiteSpace(record.SupplierName) && string.Equals(x.ArabicName, record.SupplierName, StringComparison.OrdinalIgnoreCase))
            || (!string.IsNullOrWhiteSpace(record.SupplierName) && string.Equals(x.EnglishName, record.SupplierName, StringComparison.OrdinalIgnoreCase)));

        if (supplier != null)
        {
            account = FindAccount(accounts, null, supplier.AccountCode);
            if (account != null)
            {
                record.SupplierId = supplier.Id;
                record.SupplierName = string.IsNullOrWhiteSpace(record.SupplierName) ? supplier.ArabicName : record.SupplierName;
                record.SupplierAccountCode = account.AccountCode;
                return account;
            }
        }

        return accounts.FirstOrDefault(x =>
            string.Equals(x.ParentId, "suppliers", StringComparison.OrdinalIgnoreCase)
            && string.Equals(x.AccountType, "فرعي", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(record.SupplierName)
            && (string.Equals(x.ArabicName, record.SupplierName, StringComparison.OrdinalIgnoreCase)
             || string.Equals(x.EnglishName, record.SupplierName, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Returns the first account, in list order, whose Id or AccountCode matches, compared
    /// case-insensitively. A blank id or code is ignored, so if both are blank the result is null.
    /// </summary>
    private static AccountingAccount? FindAccount(List<AccountingAccount> accounts, string? id, string? code)
    {
        return accounts.FirstOrDefault(x =>
            (!string.IsNullOrWhiteSpace(id) && string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase))
            || (!string.IsNullOrWhiteSpace(code) && string.Equals(x.AccountCode, code, StringComparison.OrdinalIgnoreCase)));
    }

    private sealed class TaxBucket
    {
        public string TaxId { get; set; } = string.Empty;
        public string TaxName { get; set; } = string.Empty;
        public decimal Amount { get; set; }
        public AccountingAccount? Account { get; set; }
    }
}

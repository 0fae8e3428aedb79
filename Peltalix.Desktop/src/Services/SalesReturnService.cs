/*
 * Records a sales return and posts its accounting and stock effects. Save loads the chart of
 * accounts, taxes, journals and item movements, and resolves the store, customer, cash, return,
 * discount and cost-of-goods accounts. It then computes totals, clamps the paid amount, checks the
 * cash balance and builds a balanced daily journal. That journal is mirrored row by row into the
 * general journal, the return itself is appended, and one incoming item movement is written per
 * line. GetReturnedQuantitiesByOriginalLine and IsFullyReturned read earlier returns so callers
 * can limit how much of an invoice can still be returned.
 */
using Peltalix.Desktop.Models;

namespace Peltalix.Desktop.Services;

public sealed class SalesReturnService
{
    /// <summary>
    /// Each file name is a separate JSON list handled by LocalDataStoreService; Save reads and
    /// rewrites several of them.
    /// </summary>
    private const string SalesReturnsFileName = "sales-returns.json";
    private const string ItemMovementFileName = "item-movements.json";
    private const string TaxesFileName = "taxes.json";
    private const string DailyFileName = "daily-journals.json";
    private const string GeneralFileName = "general-journal.json";
    /// <summary>
    /// These ids are tried alongside the fixed fallback codes passed to FindAccount, so an account
    /// matches on either its id or its code.
    /// </summary>
    private const string AllowedDiscountAccountId = "allowed-discount-sub";
    private const string SalesReturnAccountId = "sales-return";
    private const string CostOfGoodsSoldAccountId = "cost-goods-sold";

    /// <summary>
    /// The services are created per instance, and every public method reloads its data from disk
    /// rather than caching it.
    /// </summary>
    private readonly LocalDataStoreService _storeService = new();
    private readonly ChartOfAccountsService _chartService = new();
    private readonly ProductInventoryLookupService _inventoryLookupService = new();

    /// <summary>
    /// Returns every saved return. Other methods here filter this list in memory.
    /// </summary>
    public List<SalesReturnRecord> LoadRecords() => _storeService.LoadList<SalesReturnRecord>(SalesReturnsFileName);

    /// <summary>
    /// Passes every saved voucher code, with a width of 6, to the shared generator, so the result
    /// depends on returns already saved.
    /// </summary>
    public string NextVoucherCode()
    {
        var records = LoadRecords();
        return LocalDataStoreService.NextCode(records.Select(x => x.VoucherCode), 6);
    }

    /// <summary>
    /// Entry codes are drawn from the daily journal file, not from the returns file, so they follow
    /// every voucher type posted there.
    /// </summary>
    public string NextEntryCode()
    {
        var records = _storeService.LoadList<DailyJournalRecord>(DailyFileName);
        return LocalDataStoreService.NextCode(records.Select(x => x.EntryCode), 6);
    }

    /// <summary>
    /// Matches the invoice id case-insensitively, then sums returned quantities per original line
    /// across all earlier returns. For example, returns of 2 and 3 against line L1 give L1 → 5.
    /// </summary>
    public Dictionary<string, decimal> GetReturnedQuantitiesByOriginalLine(string originalInvoiceId)
    {
        return LoadRecords()
            .Where(x => string.Equals(x.OriginalInvoiceId, originalInvoiceId, StringComparison.OrdinalIgnoreCase))
            .SelectMany(x => x.Lines)
            .GroupBy(x => x.OriginalLineId)
            .ToDictionary(
                group => group.Key,
                group => group.Sum(x => x.ReturnedQuantity),
                StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// An invoice with no lines counts as fully returned, because All is true on an empty sequence.
    /// </summary>
    public bool IsFullyReturned(SalesInvoiceRecord invoice)
    {
        var returned = GetReturnedQuantitiesByOriginalLine(invoice.Id);
        return invoice.Lines.All(line =>
        {
            // A line that has never been returned is missing from the dictionary, so
            // alreadyReturned stays 0.
            returned.TryGetValue(line.Id, out var alreadyReturned);
            // Over-returns clamp to 0 rather than going negative. For example, quantity 4 with 5
            // returned gives 0, which still counts as done.
            var remaining = Math.Max(0m, line.Quantity - alreadyReturned);
            return remaining <= 0m;
        });
    }

    /// <summary>
    /// Every account and amount check runs before any journal or return file is written. Customer
    /// lookup can still update customers.json and the record's customer code before a later check
    /// throws.
    /// </summary>
    public void Save(SalesReturnRecord record)
    {
        var accounts = _chartService.Load();
        var taxes = _storeService.LoadList<TaxRecord>(TaxesFileName);
        var dailyRecords = _storeService.LoadList<DailyJournalRecord>(DailyFileName);
        var generalRows = _storeService.LoadList<GeneralJournalRowRecord>(GeneralFileName);
        var itemMovements = _storeService.LoadList<ItemMovementRecord>(ItemMovementFileName);

        var storeAccount = FindAccount(accounts, record.StoreAccountId, record.StoreAccountCode);
        // Can fall back to creating a sub-account or to a default customer account, so it resolves
        // an account in more cases than the plain lookups around it.
        var customerAccount = EnsureCustomerAccount(accounts, record);
        var cashAccount = FindAccount(accounts, record.CashAccountId, record.CashAccountCode);
        // Each fixed account is found by id or by the given code, whichever matches first in the
        // chart.
        var returnAccount = FindAccount(accounts, SalesReturnAccountId, "40102");
        var allowedDiscountAccount = ResolveAllowedDiscountAccount(accounts);
        var costOfGoodsSoldAccount = FindAccount(accounts, CostOfGoodsSoldAccountId, "501");

        if (storeAccount is null)
        {
            throw new InvalidOperationException("تعذر تحديد حساب المخزن.");
        }

        if (customerAccount is null)
        {
            throw new InvalidOperationException("تعذر تحديد حساب العميل.");
        }

        if (returnAccount is null)
        {
            throw new InvalidOperationException("تعذر تحديد حساب مرتجع المبيعات.");
        }

        // Tax is computed from GrossTotal, before the discount. For example, gross 1000, discount
        // 100 and a 14% tax give tax 140 and totalAfterTax 1040.
        var grossBeforeDiscount = record.Lines.Sum(line => line.GrossTotal);
        var totalDiscount = record.Lines.Sum(line => line.ReturnedQuantity * line.DiscountPerUnit);
        var taxBuckets = BuildTaxBuckets(record.Lines, taxes, accounts);
        var totalTax = taxBuckets.Sum(x => x.Amount);
        var totalAfterTax = grossBeforeDiscount - totalDiscount + totalTax;
        // Inventory value at cost drives only the store and cost-of-goods pair. It is separate
        // from the selling-price totals.
        var totalInventory = record.Lines.Sum(line => line.InventoryReturnTotal);
        var normalizedPaymentStatus = NormalizeReturnPaymentStatus(record.ReturnPaymentStatus);

        // Only the cash status pays the full total. The partial status clamps the entered amount
        // to 0…total, and any other status pays nothing. For example, entering 1500 on a total of
        // 1040 pays 1040; entering 400 pays 400 and leaves 640.
        var paidAmount = normalizedPaymentStatus switch
        {
            "كاش" => totalAfterTax,
            "آجل جزئي" => Math.Max(0m, Math.Min(record.PaidAmount, totalAfterTax)),
            _ => 0m
        };
        var remainingAmount = Math.Max(0m, totalAfterTax - paidAmount);

        // A payment needs a cash account both for the balance check and for the credit line posted
        // further down.
        if (paidAmount > 0m && cashAccount is null)
        {
            throw new InvalidOperationException("اختر الخزينة أولًا لإتمام قيد سداد المرتجع.");
        }

        // Rejects the return if the chosen cash account cannot cover the amount paid out on the
        // movement date.
        if (paidAmount > 0m && cashAccount is not null)
        {
            new CashBalanceService().EnsureEnoughBalance(
                cashAccount.Id,
                cashAccount.AccountCode,
                cashAccount.ArabicName,
                paidAmount,
                "مرتجع المبيعات",
                record.MovementDate);
        }

        // The cost-of-goods and discount accounts are required only when their amounts are
        // positive, so a return without inventory value or discount saves without them.
        if (totalInventory > 0m && costOfGoodsSoldAccount is null)
        {
            throw new InvalidOperationException("تعذر تحديد حساب تكلفة البضاعة المباعة.");
        }

        if (totalDiscount > 0m && allowedDiscountAccount is null)
        {
            throw new InvalidOperationException("تعذر تحديد حساب الخصم المسموح به.");
        }

        // Buckets with a zero amount may lack an account, because they are never posted.
        if (taxBuckets.Any(x => x.Account is null && x.Amount > 0m))
        {
            throw new InvalidOperationException("تعذر تحديد حساب الضريبة.");
        }

        // The computed totals overwrite whatever the caller set. The status is stored in its
        // normalized form.
        record.TotalDiscount = totalDiscount;
        record.TotalBeforeTax = grossBeforeDiscount - totalDiscount;
        record.TotalTax = totalTax;
        record.TotalAfterTax = totalAfterTax;
        record.TotalReturnAmount = totalAfterTax;
        record.PaidAmount = paidAmount;
        record.RemainingAmount = remainingAmount;
        record.ReturnPaymentStatus = normalizedPaymentStatus;

        // Debits are inventory + gross + tax + paid, and credits are inventory + (gross − discount
        // + tax) + discount + paid. With every posted tax bucket holding an account, the two sides
        // are equal.
        var journalLines = new List<DailyJournalLineRecord>();
        if (totalInventory > 0m && costOfGoodsSoldAccount is not null)
        {
            journalLines.Add(new DailyJournalLineRecord
            {
                AccountId = storeAccount.Id,
                AccountCode = storeAccount.AccountCode,
                AccountName = storeAccount.ArabicName,
                Statement = "مرتجع مبيعات - طرف المخزن",
                Debit = totalInventory,
                Credit = 0m
            });

            journalLines.Add(new DailyJournalLineRecord
            {
                AccountId = costOfGoodsSoldAccount.Id,
                AccountCode = costOfGoodsSoldAccount.AccountCode,
                AccountName = costOfGoodsSoldAccount.ArabicName,
                Statement = "مرتجع مبيعات - عكس تكلفة البضاعة المباعة",
                Debit = 0m,
                Credit = totalInventory
            });
        }

        // Debits the full pre-discount amount. The discount is then credited separately so the
        // customer line can carry the net amount.
        journalLines.Add(new DailyJournalLineRecord
        {
            AccountId = returnAccount.Id,
            AccountCode = returnAccount.AccountCode,
            AccountName = returnAccount.ArabicName,
            Statement = "مرتجع مبيعات - إثبات المرتجع",
            Debit = grossBeforeDiscount,
            Credit = 0m
        });

        // Credits the customer with the whole after-tax amount, whether or not any of it is paid
        // now.
        journalLines.Add(new DailyJournalLineRecord
        {
            AccountId = customerAccount.Id,
            AccountCode = customerAccount.AccountCode,
            AccountName = customerAccount.ArabicName,
            Statement = "مرتجع مبيعات - تخفيض مديونية العميل",
            Debit = 0m,
            Credit = totalAfterTax
        });

        if (totalDiscount > 0m && allowedDiscountAccount is not null)
        {
            journalLines.Add(new DailyJournalLineRecord
            {
                AccountId = allowedDiscountAccount.Id,
                AccountCode = allowedDiscountAccount.AccountCode,
                AccountName = allowedDiscountAccount.ArabicName,
                Statement = "مرتجع مبيعات - خصم مسموح به",
                Debit = 0m,
                Credit = totalDiscount
            });
        }

        // A tax amount with no matching account has already been rejected above.
        foreach (var bucket in taxBuckets.Where(x => x.Account is not null && x.Amount > 0m))
        {
            journalLines.Add(new DailyJournalLineRecord
            {
                AccountId = bucket.Account!.Id,
                AccountCode = bucket.Account.AccountCode,
                AccountName = bucket.Account.ArabicName,
                Statement = $"مرتجع مبيعات - ضريبة {bucket.TaxName}",
                Debit = bucket.Amount,
                Credit = 0m
            });
        }

        // A payment is posted as a second customer debit against the cash credit, so only the
        // unpaid part stays as a reduction of the customer's balance.
        if (paidAmount > 0m && cashAccount is not null)
        {
            journalLines.Add(new DailyJournalLineRecord
            {
                AccountId = customerAccount.Id,
                AccountCode = customerAccount.AccountCode,
                AccountName = customerAccount.ArabicName,
                Statement = "مرتجع مبيعات - سداد للعميل",
                Debit = paidAmount,
                Credit = 0m
            });

            journalLines.Add(new DailyJournalLineRecord
            {
                AccountId = cashAccount.Id,
                AccountCode = cashAccount.AccountCode,
                AccountName = cashAccount.ArabicName,
                Statement = "مرتجع مبيعات - طرف الخزينة",
                Debit = 0m,
                Credit = paidAmount
            });
        }

        // Difference is stored rather than enforced; with the lines above it comes out as 0.
        var daily = new DailyJournalRecord
        {
            VoucherCode = record.VoucherCode,
            EntryCode = record.EntryCode,
            VoucherType = "مرتجع مبيعات",
            EntryDate = record.EntryDate,
            MovementDate = record.MovementDate,
            CostCenterId = record.CostCenterId,
            CostCenterCode = record.CostCenterCode,
            CostCenterName = record.CostCenterName,
            Notes = record.Notes,
            TotalDebit = journalLines.Sum(x => x.Debit),
            TotalCredit = journalLines.Sum(x => x.Credit),
            Difference = journalLines.Sum(x => x.Debit) - journalLines.Sum(x => x.Credit),
            AddedDate = record.AddedDate,
            AddedTime = record.AddedTime,
            AddedBy = record.AddedBy,
            Lines = journalLines
        };
        // The daily journal is saved first so that the general rows below can refer to daily.Id.
        dailyRecords.Add(daily);
        _storeService.SaveList(DailyFileName, dailyRecords);

        foreach (var line in journalLines)
        {
            // Each general row copies one journal line together with its header fields, giving one
            // row per line.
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

            // Flags each posted account in the in-memory chart loaded at the start of Save.
            _chartService.MarkAccountHasTransactions(accounts, line.AccountId);
        }

        _storeService.SaveList(GeneralFileName, generalRows);

        // Reloads the returns instead of reusing an earlier list, then appends the now-totalled
        // record.
        var records = LoadRecords();
        records.Add(record);
        _storeService.SaveList(SalesReturnsFileName, records);

        // The item's type, group and brand come from its record.
        var items = _inventoryLookupService.LoadItems();
        foreach (var line in record.Lines)
        {
            var item = items.FirstOrDefault(x => x.Id == line.ItemId);
            // A non-positive factor is treated as 1, so quantity and cost convert to base units
            // unchanged. For example, 2 boxes with factor 12 at a cost of 60 give 24 base units at
            // 5 each, totalling 120.
            var factor = line.Factor <= 0m ? 1m : line.Factor;
            var incomingQuantityBase = line.ReturnedQuantity * factor;
            var incomingCostBase = factor <= 0m ? line.InventoryCostPerUnit : line.InventoryCostPerUnit / factor;

            // Factor keeps the line's raw value, while the base amounts use the corrected factor.
            itemMovements.Add(new ItemMovementRecord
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
                MovementType = "مرتجع مبيعات",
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
                IncomingQuantityUnit = line.ReturnedQuantity,
                IncomingCostUnit = line.InventoryCostPerUnit,
                IncomingTotalUnit = line.InventoryReturnTotal,
                IncomingQuantityBase = incomingQuantityBase,
                IncomingCostBase = incomingCostBase,
                IncomingTotalBase = incomingQuantityBase * incomingCostBase,
                TrackingEntries = line.TrackingEntries,
                AddedDate = record.AddedDate,
                AddedTime = record.AddedTime,
                AddedBy = record.AddedBy
            });
        }

        _storeService.SaveList(ItemMovementFileName, itemMovements);
    }

    /// <summary>
    /// Scales the item's base-unit cost up to the chosen unit. For example, base cost 5 with factor
    /// 12 gives 60. An unknown item gives 0, and a non-positive factor is treated as 1.
    /// </summary>
    public decimal GetInventoryCostPerUnit(string itemId, decimal factor)
    {
        var item = _inventoryLookupService.LoadItems().FirstOrDefault(x => x.Id == itemId);
        var baseCost = item?.BaseUnitCost ?? 0m;
        var safeFactor = factor <= 0m ? 1m : factor;
        return baseCost * safeFactor;
    }

    /// <summary>
    /// Resolves the customer account in a fixed order: by the record's code, then by the matched
    /// customer's code, then by a named sub-account under customers, then by creating one. The last
    /// resort is a default customer account. Every branch except the first and last also writes the
    /// found code back onto the record.
    /// </summary>
    private AccountingAccount? EnsureCustomerAccount(List<AccountingAccount> accounts, SalesReturnRecord record)
    {
        var account = FindAccount(accounts, null, record.CustomerAccountCode);
        if (account is not null)
        {
            return account;
        }

        // A customer matches on id or on name, each case-insensitive. Blank values never match.
        var customers = _storeService.LoadList<CustomerRecord>("customers.json");
        var customer = customers.FirstOrDefault(x =>
            (!string.IsNullOrWhiteSpace(record.CustomerId) && string.Equals(x.Id, record.CustomerId, StringComparison.OrdinalIgnoreCase)) ||
            (!string.IsNullOrWhiteSpace(record.CustomerName) && string.Equals(x.ArabicName, record.CustomerName, StringComparison.OrdinalIgnoreCase)));

        if (customer is not null)
        {
            account = FindAccount(accounts, null, customer.AccountCode);
            if (account is not null)
            {
                record.CustomerAccountCode = account.AccountCode;
                return account;
            }
        }

        // Only a sub-account of the customers parent whose name equals the record's customer name
        // counts here.
        var linkedAccount = accounts.FirstOrDefault(x =>
            string.Equals(x.ParentId, "customers", StringComparison.OrdinalIgnoreCase)
            && string.Equals(x.AccountType, "فرعي", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(record.CustomerName)
            && string.Equals(x.ArabicName, record.CustomerName, StringComparison.OrdinalIgnoreCase));

        if (linkedAccount is not null)
        {
            record.CustomerAccountCode = linkedAccount.AccountCode;
            // Backfills the customer's code only when it is blank, so an existing link is never
            // replaced.
            if (customer is not null && string.IsNullOrWhiteSpace(customer.AccountCode))
            {
                customer.AccountCode = linkedAccount.AccountCode;
                _storeService.SaveList("customers.json", customers);
            }

            return linkedAccount;
        }

        // Creation needs a customer name. A return with no name falls through to the default
        // account, which may itself be missing and leave Save to throw.
        if (!string.IsNullOrWhiteSpace(record.CustomerName))
        {
            var createdAccount = _chartService.CreateLinkedSubAccount(accounts, "customers", record.CustomerName, string.Empty);
            record.CustomerAccountCode = createdAccount.AccountCode;

            if (customer is not null)
            {
                customer.AccountCode = createdAccount.AccountCode;
                _storeService.SaveList("customers.json", customers);
            }

            return createdAccount;
        }

        // Only reached when there is no name and no earlier match.
        return FindAccount(accounts, "cash-customer", "1020201");
    }

    /// <summary>
    /// Trims the input and maps it to one of three statuses. Null, blank or unknown text becomes
    /// the third status, which Save treats as paying nothing.
    /// </summary>
    private static string NormalizeReturnPaymentStatus(string? paymentStatus)
    {
        var value = (paymentStatus ?? string.Empty).Trim();
        return value switch
        {
            "كاش" => "كاش",
            "آجل جزئي" => "آجل جزئي",
            _ => "آجل كلي"
        };
    }

    /// <summary>
    /// The first code is tried on its own, then the allowed-discount id or the second code, so the
    /// first code wins whenever both accounts exist.
    /// </summary>
    private static AccountingAccount? ResolveAllowedDiscountAccount(List<AccountingAccount> accounts)
    {
        return FindAccount(accounts, null, "60101")
            ?? FindAccount(accounts, AllowedDiscountAccountId, "60301");
    }

    /// <summary>
    /// Returns the first account in list order whose id or code matches, both case-insensitive. A
    /// blank id or code is ignored, and if both are blank the result is null.
    /// </summary>
    private static AccountingAccount? FindAccount(List<AccountingAccount> accounts, string? id, string? code)
    {
        return accounts.FirstOrDefault(x =>
            (!string.IsNullOrWhiteSpace(id) && string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase)) ||
            (!string.IsNullOrWhiteSpace(code) && string.Equals(x.AccountCode, code, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Groups tax amounts by tax id so that each tax posts one journal line. A tax is resolved to
    /// its account once, when its bucket is created.
    /// </summary>
    private static List<TaxBucket> BuildTaxBuckets(
        IEnumerable<SalesReturnLineRecord> lines,
        List<TaxRecord> taxes,
        List<AccountingAccount> accounts)
    {
        var buckets = new Dictionary<string, TaxBucket>(StringComparer.OrdinalIgnoreCase);

        foreach (var line in lines)
        {
            // Lines with nothing returned, no tax id or the no-tax name add nothing. A tax id that
            // is not in the taxes list is also skipped without error.
            if (line.ReturnedQuantity <= 0m || string.IsNullOrWhiteSpace(line.TaxId) || string.Equals(line.TaxName, "بدون ضريبة", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var tax = taxes.FirstOrDefault(x => string.Equals(x.Id, line.TaxId, StringComparison.OrdinalIgnoreCase));
            if (tax is null)
            {
                continue;
            }

            // A percentage tax applies to the line's gross total. Any other type adds the rate
            // once per line, regardless of quantity. For example, a fixed rate of 10 on two lines
            // adds 20.
            var amount = string.Equals(tax.TaxType, "نسبة", StringComparison.OrdinalIgnoreCase)
                ? line.GrossTotal * (tax.Rate / 100m)
                : (line.ReturnedQuantity > 0m ? tax.Rate : 0m);

            // Keys are compared case-insensitively, so ids that differ only in case share one
            // bucket.
            if (!buckets.TryGetValue(tax.Id, out var bucket))
            {
                bucket = new TaxBucket
                {
                    TaxId = tax.Id,
                    TaxName = tax.ArabicName,
                    Account = FindAccount(accounts, null, tax.AccountCode)
                };
                buckets[tax.Id] = bucket;
            }

            bucket.Amount += amount;
        }

        return buckets.Values.ToList();
    }

    /// <summary>
    /// Running total for one tax. A null Account is allowed here, and Save rejects it only when
    /// Amount is positive.
    /// </summary>
    private sealed class TaxBucket
    {
        public string TaxId { get; set; } = string.Empty;
        public string TaxName { get; set; } = string.Empty;
        public AccountingAccount? Account { get; set; }
        public decimal Amount { get; set; }
    }
}

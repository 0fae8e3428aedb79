/*
 * Records purchase invoices in JSON-backed lists and turns each one into a journal voucher,
 * matching general-ledger rows and incoming item movements, while resetting item unit costs to the
 * latest purchase price. The public lookup methods feed an entry form with suppliers, taxes, leaf
 * store and cash accounts, purchasable items with variant barcodes gathered from past movements,
 * next voucher and entry codes, supplier balances and on-hand quantities per store. Save is the
 * only method that writes. It reloads every list it touches, resolves accounts, computes totals,
 * and then writes invoices, daily journals, ledger rows, movements and items in that order. Each
 * method reloads the files it needs on every call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Peltalix.Desktop.Models;

namespace Peltalix.Desktop.Services;

public sealed class PurchaseInvoiceService
{
    private const string PurchaseInvoicesFileName = "purchase-invoices.json";
    private const string ItemMovementFileName = "item-movements.json";
    private const string SuppliersFileName = "suppliers.json";
    private const string TaxesFileName = "taxes.json";
    private const string DailyFileName = "daily-journals.json";
    private const string GeneralFileName = "general-journal.json";
    /// <summary>
    /// Fixed chart-of-accounts ids: the first two are the parents whose leaf descendants become
    /// store and cash choices, and the third is looked up by id alone in Save.
    /// </summary>
    private const string StoresParentAccountId = "stores";
    private const string CashParentAccountId = "cash-equivalent";
    private const string EarnedDiscountAccountId = "earned-discount-sub";

    /// <summary>
    /// Each service object creates its own collaborators, and every method goes back to them for
    /// fresh data.
    /// </summary>
    private readonly LocalDataStoreService _storeService = new();
    private readonly ProductInventoryLookupService _inventoryLookupService = new();
    private readonly ChartOfAccountsService _chartService = new();
    private readonly LinkedAccountingSyncService _linkedAccountingSyncService = new();

    public List<PurchaseInvoiceRecord> LoadRecords()
    {
        return _storeService.LoadList<PurchaseInvoiceRecord>(PurchaseInvoicesFileName);
    }

    public List<SupplierRecord> LoadSuppliers()
    {
        // Suppliers come from the sync service rather than straight from a file, and are sorted by
        // Arabic name for display.
        return _linkedAccountingSyncService.SyncSuppliers()
            .OrderBy(x => x.ArabicName)
            .ToList();
    }

    public List<TaxRecord> LoadTaxes()
    {
        var taxes = _storeService.LoadList<TaxRecord>(TaxesFileName);
        // Guarantees a zero-rate no-tax choice even when the taxes file lacks one. It is added
        // only to the returned list and never saved.
        if (!taxes.Any(x => string.Equals(x.ArabicName, "بدون ضريبة", StringComparison.OrdinalIgnoreCase)))
        {
            taxes.Insert(0, new TaxRecord
            {
                Id = "no-tax",
                ArabicName = "بدون ضريبة",
                EnglishName = "No Tax",
                TaxType = "نسبة",
                Rate = 0m
            });
        }

        // Puts the no-tax entry first whatever its position in the file, then orders the rest by
        // Arabic name.
        return taxes
            .OrderBy(x => x.ArabicName == "بدون ضريبة" ? 0 : 1)
            .ThenBy(x => x.ArabicName)
            .ToList();
    }

    public List<AccountingAccount> LoadStoreAccounts()
    {
        var accounts = _chartService.Load();
        // Takes every account at any depth under the stores parent and keeps only leaf-type
        // accounts, so group accounts cannot be picked as a store.
        return GetDescendants(accounts, StoresParentAccountId)
            .Where(IsLeafAccount)
            .OrderBy(x => x.AccountCode)
            .ToList();
    }

    public List<AccountingAccount> LoadCashAccounts()
    {
        var accounts = _chartService.Load();
        // Same walk as LoadStoreAccounts, rooted at the cash parent.
        return GetDescendants(accounts, CashParentAccountId)
            .Where(IsLeafAccount)
            .OrderBy(x => x.AccountCode)
            .ToList();
    }

    public List<BeginningInventoryItemLookup> LoadEligibleItems()
    {
        // Keeps active items, drops the two excluded item-type literals, and drops items left with
        // no units. Units are sorted by factor, with a zero or negative factor ranked as 1. For
        // example, factors [12, 0, 1] sort as [0, 1, 12], and the two tied entries keep their
        // original order.
        var items = _inventoryLookupService.LoadItems()
            .Where(item => item.IsActive)
            .Where(item => !string.Equals(item.ItemType, "خدمة", StringComparison.OrdinalIgnoreCase))
            .Where(item => !string.Equals(item.ItemType, "تجميعي", StringComparison.OrdinalIgnoreCase))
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
                Units = (item.Units ?? new List<ItemUnitRecord>())
                    .OrderBy(unit => unit.Factor <= 0m ? 1m : unit.Factor)
                    .ToList()
            })
            .Where(item => item.Units.Count > 0)
            .OrderBy(item => item.Code)
            .ThenBy(item => item.ArabicName)
            .ToList();

        // Runs after filtering, so barcodes are gathered only for items the form can show.
        AttachVariantBarcodes(items);
        return items;
    }

    private void AttachVariantBarcodes(List<BeginningInventoryItemLookup> items)
    {
        if (items.Count == 0)
        {
            return;
        }

        // Keys are case-insensitive, so two items whose ids differ only in case make ToDictionary
        // throw.
        var itemMap = items.ToDictionary(x => x.ItemId, StringComparer.OrdinalIgnoreCase);
        var movements = _storeService.LoadList<ItemMovementRecord>(ItemMovementFileName);

        foreach (var movement in movements)
        {
            // Skips movements for items that are not eligible and movements that carry no tracking
            // entries.
            if (!itemMap.TryGetValue(movement.ItemId, out var item) || movement.TrackingEntries == null)
            {
                continue;
            }

            foreach (var entry in movement.TrackingEntries)
            {
                if (!TrackingTypeHelper.IsVariant(entry.TrackingType) || string.IsNullOrWhiteSpace(entry.Barcode))
                {
                    continue;
                }

                // Deduplicates ignoring case with a linear scan, so a barcode seen in many
                // movements is listed once.
                if (!item.VariantBarcodes.Any(x => string.Equals(x, entry.Barcode, StringComparison.OrdinalIgnoreCase)))
                {
                    item.VariantBarcodes.Add(entry.Barcode);
                }
            }
        }
    }

    public BeginningInventoryTrackingRecord? FindVariantTrackingByBarcode(string itemId, string itemType, string barcode)
    {
        // The barcode goes through the same digit normalisation and trim that is applied to stored
        // barcodes below, so both sides are compared in one form.
        var normalizedBarcode = EnglishDigitsService.NormalizeDigits(barcode).Trim();
        if (string.IsNullOrWhiteSpace(itemId) || string.IsNullOrWhiteSpace(normalizedBarcode) || !TrackingTypeHelper.IsVariant(itemType))
        {
            return null;
        }

        // Movements are read newest first, so when a barcode occurs more than once the most recent
        // tracking entry is returned. Movements with equal dates keep their file order.
        return _storeService.LoadList<ItemMovementRecord>(ItemMovementFileName)
            .Where(movement => string.Equals(movement.ItemId, itemId, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(movement => movement.MovementDate)
            .SelectMany(movement => movement.TrackingEntries ?? new List<BeginningInventoryTrackingRecord>())
            .Where(entry => TrackingTypeHelper.IsVariant(entry.TrackingType))
            .FirstOrDefault(entry => string.Equals(EnglishDigitsService.NormalizeDigits(entry.Barcode).Trim(), normalizedBarcode, StringComparison.OrdinalIgnoreCase));
    }

    public string NextVoucherCode()
    {
        var all = LoadRecords();
        // The next code is derived from every saved voucher code, padded to width 6 by NextCode.
        return LocalDataStoreService.NextCode(all.Select(x => x.VoucherCode), 6);
    }

    public string NextEntryCode()
    {
        var all = _storeService.LoadList<DailyJournalRecord>(DailyFileName);
        // Reads every daily journal in the file, purchase or not, so entry codes come from that
        // whole list.
        return LocalDataStoreService.NextCode(all.Select(x => x.EntryCode), 6);
    }

    public decimal GetSupplierBalance(string supplierAccountCode)
    {
        if (string.IsNullOrWhiteSpace(supplierAccountCode))
        {
            return 0m;
        }

        var rows = _storeService.LoadList<GeneralJournalRowRecord>(GeneralFileName)
            .Where(row => string.Equals(row.AccountCode, supplierAccountCode, StringComparison.OrdinalIgnoreCase));

        // Credit minus debit, so a positive result is owed to the supplier. An invoice credit of
        // 1080 followed by a payment debit of 500 gives 580.
        return rows.Sum(row => row.Credit - row.Debit);
    }

    public decimal GetAvailableQuantityBase(string itemId, string storeAccountId, string? storeAccountCode = null, string? storeAccountName = null)
    {
        if (string.IsNullOrWhiteSpace(itemId))
        {
            return 0m;
        }

        var accounts = _chartService.Load();
        // The chosen account is found by id or code, and its own id, code and name widen the match
        // sets below. A movement saved under any one of them is then counted.
        var selectedAccount = accounts.FirstOrDefault(x => x.Id == storeAccountId || x.AccountCode == storeAccountCode);
        var acceptedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var acceptedCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var acceptedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        if (!string.IsNullOrWhiteSpace(storeAccountId)) acceptedIds.Add(storeAccountId);
        if (!string.IsNullOrWhiteSpace(storeAccountCode)) acceptedCodes.Add(storeAccountCode);
        if (!string.IsNullOrWhiteSpace(storeAccountName)) acceptedNames.Add(storeAccountName);

        if (selectedAccount != null)
        {
            if (!string.IsNullOrWhiteSpace(selectedAccount.Id)) acceptedIds.Add(selectedAccount.Id);
            if (!string.IsNullOrWhiteSpace(selectedAccount.AccountCode)) acceptedCodes.Add(selectedAccount.AccountCode);
            if (!string.IsNullOrWhiteSpace(selectedAccount.ArabicName)) acceptedNames.Add(selectedAccount.ArabicName);
        }

        return _storeService.LoadList<ItemMovementRecord>(ItemMovementFileName)
            .Where(row => row.ItemId == itemId)
            .Where(row => acceptedIds.Contains(row.StoreAccountId ?? string.Empty) || acceptedCodes.Contains(row.StoreAccountId ?? string.Empty) || acceptedNames.Contains(row.StoreAccountName ?? string.Empty))
            .Sum(row => row.IncomingQuantityBase - row.OutgoingQuantityBase);
    }

    public void Save(PurchaseInvoiceRecord record)
    {
        var all = LoadRecords();
        all.Add(record);
        // The record is the same object that stays in this list, so the fields set later in Save
        // reach the file through the final save.
        _storeService.SaveList(PurchaseInvoicesFileName, all);

        var accounts = _chartService.Load();
        var journals = _storeService.LoadList<DailyJournalRecord>(DailyFileName);
        var ledgerRows = _storeService.LoadList<GeneralJournalRowRecord>(GeneralFileName);
        var movements = _storeService.LoadList<ItemMovementRecord>(ItemMovementFileName);
        // Items are read raw from items.json, because their costs are rewritten and saved at the
        // end.
        var items = _storeService.LoadList<ItemRecord>("items.json");

        var storeAccount = FindAccount(accounts, record.StoreAccountId, record.StoreAccountCode);
        var supplierAccount = ResolveSupplierAccount(accounts, record);
        var cashAccount = FindAccount(accounts, record.CashAccountId, record.CashAccountCode);
        // The earned-discount account may be missing. In that case the discount credit line is
        // left out.
        var discountAccount = FindAccount(accounts, EarnedDiscountAccountId, null);

        if (storeAccount == null)
        {
            throw new InvalidOperationException("تعذر تحديد حساب المخزن.");
        }

        if (supplierAccount == null)
        {
            throw new InvalidOperationException("تعذر تحديد حساب المورد.");
        }

        // The store is debited with gross before discounts and the supplier is credited net, with
        // the discount and the withholding tax credited together to the earned-discount account,
        // as the sales side carries withholding with its discounts. Example: gross 1000, discounts
        // 50, withholding 10, tax 140 gives store 1000, tax 140, supplier credit 1080, discount
        // credit 60, so both sides total 1140.
        var netCost = record.Lines.Sum(x => x.Gross);
        var lineDiscount = record.Lines.Sum(x => x.LineDiscount);
        var invoiceDiscount = record.InvoiceDiscount;
        var discountTotal = lineDiscount + invoiceDiscount;
        var taxTotal = record.Lines.Sum(x => x.TaxAmount);
        var withholdingTotal = record.Lines.Sum(x => x.WithholdingTaxAmount);
        var netInvoice = netCost - discountTotal - withholdingTotal + taxTotal;
        // When the payment status equals the literal, the whole net invoice counts as paid.
        // Otherwise the entered amount is used, and a negative value becomes 0.
        var paidAmount = string.Equals(record.PaymentStatus, "كاش", StringComparison.OrdinalIgnoreCase)
            ? netInvoice
            : Math.Max(0m, record.PaidAmount);

        // Any payment needs a cash account, because it becomes a credit on that account.
        if (paidAmount > 0m && cashAccount == null)
        {
            throw new InvalidOperationException("اختر الخزينة أولاً لإتمام قيد السداد.");
        }

        if (paidAmount > 0m && cashAccount != null)
        {
            // The cash balance check runs before any journal is built or saved.
            new CashBalanceService().EnsureEnoughBalance(cashAccount.Id, cashAccount.AccountCode, cashAccount.ArabicName, paidAmount, "فاتورة المشتريات", record.MovementDate);
        }

        record.TotalCost = netCost;
        record.TotalTax = taxTotal;
        record.TotalWithholdingTax = withholdingTotal;
        record.TotalDiscount = discountTotal;
        record.NetInvoice = netInvoice;
        record.PaidAmount = paidAmount;
        // Overpayment leaves nothing remaining: a net of 1080 with 1200 paid gives 0, not −120.
        record.RemainingAmount = Math.Max(0m, netInvoice - paidAmount);

        var voucherLines = new List<DailyJournalLineRecord>
        {
            new DailyJournalLineRecord
            {
                // The first line is always the store debit for the gross line total.
                AccountId = storeAccount.Id,
                AccountCode = storeAccount.AccountCode,
                AccountName = storeAccount.ArabicName,
                Statement = "فاتورة مشتريات - طرف المخزن",
                Debit = netCost,
                Credit = 0m
            }
        };

        // Only lines with a positive tax amount and a tax id take part. They are grouped so each
        // tax gets one debit line holding its summed amount.
        var taxGroups = record.Lines
            .Where(x => x.TaxAmount > 0m && !string.IsNullOrWhiteSpace(x.TaxId))
            .GroupBy(x => x.TaxId);

        foreach (var taxGroup in taxGroups)
        {
            // LoadTaxes reloads the taxes file for each group.
            var tax = LoadTaxes().FirstOrDefault(x => x.Id == taxGroup.Key);
            if (tax == null)
            {
                continue;
            }

            // The tax account is matched by the tax's account code only. A group whose tax or
            // account is not found adds no line.
            var taxAccount = FindAccount(accounts, null, tax.AccountCode);
            if (taxAccount == null)
            {
                continue;
            }

            voucherLines.Add(new DailyJournalLineRecord
            {
                AccountId = taxAccount.Id,
                AccountCode = taxAccount.AccountCode,
                AccountName = taxAccount.ArabicName,
                Statement = $"فاتورة مشتريات - ضريبة {tax.ArabicName}",
                Debit = taxGroup.Sum(x => x.TaxAmount),
                Credit = 0m
            });
        }

        // The supplier is credited with the net invoice, which already includes tax and has
        // discounts and withholding taken off.
        voucherLines.Add(new DailyJournalLineRecord
        {
            AccountId = supplierAccount.Id,
            AccountCode = supplierAccount.AccountCode,
            AccountName = supplierAccount.ArabicName,
            Statement = "فاتورة مشتريات - إثبات المورد",
            Debit = 0m,
            Credit = netInvoice
        });

        // Discounts and withholding share one credit line. Its statement text changes when
        // withholding is present.
        if (discountTotal + withholdingTotal > 0m && discountAccount != null)
        {
            voucherLines.Add(new DailyJournalLineRecord
            {
                AccountId = discountAccount.Id,
                AccountCode = discountAccount.AccountCode,
                AccountName = discountAccount.ArabicName,
                Statement = withholdingTotal > 0m ? "فاتورة مشتريات - خصم مكتسب شامل ضريبة الخصم" : "فاتورة مشتريات - خصم مكتسب",
                Debit = 0m,
                Credit = discountTotal + withholdingTotal
            });
        }

        // A payment adds a supplier debit and a cash credit of equal size. The supplier's net
        // credit therefore becomes netInvoice minus paidAmount: 1080 − 500 leaves 580.
        if (paidAmount > 0m && cashAccount != null)
        {
            voucherLines.Add(new DailyJournalLineRecord
            {
                AccountId = supplierAccount.Id,
                AccountCode = supplierAccount.AccountCode,
                AccountName = supplierAccount.ArabicName,
                Statement = "فاتورة مشتريات - سداد للمورد",
                Debit = paidAmount,
                Credit = 0m
            });

            voucherLines.Add(new DailyJournalLineRecord
            {
                AccountId = cashAccount.Id,
                AccountCode = cashAccount.AccountCode,
                AccountName = cashAccount.ArabicName,
                Statement = "فاتورة مشتريات - طرف الخزينة",
                Debit = 0m,
                Credit = paidAmount
            });
        }

        var daily = new DailyJournalRecord
        {
            VoucherCode = record.VoucherCode,
            EntryCode = record.EntryCode,
            VoucherType = "مشتريات",
            EntryDate = record.EntryDate,
            MovementDate = record.MovementDate,
            CostCenterId = record.CostCenterId,
            CostCenterCode = record.CostCenterCode,
            CostCenterName = record.CostCenterName,
            Notes = record.Notes,
            TotalDebit = voucherLines.Sum(x => x.Debit),
            TotalCredit = voucherLines.Sum(x => x.Credit),
            Difference = 0m,
            AddedDate = record.AddedDate,
            AddedTime = record.AddedTime,
            AddedBy = record.AddedBy,
            Lines = voucherLines
        };
        journals.Add(daily);
        _storeService.SaveList(DailyFileName, journals);

        foreach (var line in voucherLines)
        {
            // Each voucher line is copied into one ledger row, linked back through the daily
            // journal's Id.
            ledgerRows.Add(new GeneralJournalRowRecord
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
            // Flags each posted account on the in-memory chart list.
            _chartService.MarkAccountHasTransactions(accounts, line.AccountId);
        }
        _storeService.SaveList(GeneralFileName, ledgerRows);

        foreach (var line in record.Lines)
        {
            // One incoming movement per invoice line, holding both unit and base quantities and
            // costs. The store is recorded by the invoice's StoreAccountId and name, which is what
            // GetAvailableQuantityBase matches on.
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
                MovementType = "مشتريات",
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
                IncomingTotalUnit = line.Gross,
                IncomingQuantityBase = line.BaseQuantity,
                IncomingCostBase = line.BaseCost,
                IncomingTotalBase = line.BaseTotal,
                TrackingEntries = line.TrackingEntries,
                AddedDate = record.AddedDate,
                AddedTime = record.AddedTime,
                AddedBy = record.AddedBy
            });

            // An item that is not found still gets its movement recorded, but its costs and
            // transaction flag are left unchanged.
            var item = items.FirstOrDefault(x => x.Id == line.ItemId);
            if (item == null)
            {
                continue;
            }

            ApplyPurchasedCostToItem(item, line);
            item.HasTransactions = true;
        }
        _storeService.SaveList(ItemMovementFileName, movements);
        _storeService.SaveList("items.json", items);
        // Written again because totals, paid and remaining amounts, and resolved supplier fields
        // were set on the record after the first save.
        _storeService.SaveList(PurchaseInvoicesFileName, all);
    }

    private static bool IsLeafAccount(AccountingAccount account)
    {
        // An account counts as a leaf when its type equals the leaf-type literal, compared
        // ignoring case.
        return string.Equals(account.AccountType, "فرعي", StringComparison.OrdinalIgnoreCase);
    }

    private static List<AccountingAccount> GetDescendants(List<AccountingAccount> accounts, string parentId)
    {
        var result = new List<AccountingAccount>();
        // Depth-first and pre-order: for stores → A → A1 and stores → B, the result is A, A1, B.
        // The parent id match is case-sensitive.
        var children = accounts.Where(account => account.ParentId == parentId).ToList();
        foreach (var child in children)
        {
            result.Add(child);
            result.AddRange(GetDescendants(accounts, child.Id));
        }

        return result;
    }

    private AccountingAccount? ResolveSupplierAccount(List<AccountingAccount> accounts, PurchaseInvoiceRecord record)
    {
        AccountingAccount? account = null;
        // Resolution order: the invoice's account code, then a synced supplier matched by id or by
        // Arabic or English name, then a leaf account under the suppliers parent whose name
        // matches. The first two paths write the resolved values back onto the record.
        if (!string.IsNullOrWhiteSpace(record.SupplierAccountCode))
        {
            account = FindAccount(accounts, null, record.SupplierAccountCode);
            if (account != null)
            {
                record.SupplierAccountCode = account.AccountCode;
                return account;
            }
        }

        var suppliers = _linkedAccountingSyncService.SyncSuppliers();
        var supplier = suppliers.FirstOrDefault(x =>
            (!string.IsNullOrWhiteSpace(record.SupplierId) && string.Equals(x.Id, record.SupplierId, StringComparison.OrdinalIgnoreCase)) ||
            (!string.IsNullOrWhiteSpace(record.SupplierName) && string.Equals(x.ArabicName, record.SupplierName, StringComparison.OrdinalIgnoreCase)) ||
            (!string.IsNullOrWhiteSpace(record.SupplierName) && string.Equals(x.EnglishName, record.SupplierName, StringComparison.OrdinalIgnoreCase)));

        if (supplier != null)
        {
            account = FindAccount(accounts, null, supplier.AccountCode);
            if (account != null)
            {
                record.SupplierId = supplier.Id;
                // A supplier name the user already entered is kept, and the Arabic name is filled
                // in only when it is blank.
                record.SupplierName = string.IsNullOrWhiteSpace(record.SupplierName) ? supplier.ArabicName : record.SupplierName;
                record.SupplierAccountCode = account.AccountCode;
                return account;
            }
        }

        // The last fallback writes nothing back to the record, and with a blank supplier name it
        // finds nothing.
        return accounts.FirstOrDefault(x => string.Equals(x.ParentId, "suppliers", StringComparison.OrdinalIgnoreCase) &&
                                           string.Equals(x.AccountType, "فرعي", StringComparison.OrdinalIgnoreCase) &&
                                           !string.IsNullOrWhiteSpace(record.SupplierName) &&
                                           (string.Equals(x.ArabicName, record.SupplierName, StringComparison.OrdinalIgnoreCase) ||
                                            string.Equals(x.EnglishName, record.SupplierName, StringComparison.OrdinalIgnoreCase)));
    }

    private static AccountingAccount? FindAccount(List<AccountingAccount> accounts, string? id, string? code)
    {
        // Matches by id or by code, ignoring case, and returns the first hit in list order. When
        // both arguments are blank the result is null.
        return accounts.FirstOrDefault(x =>
            (!string.IsNullOrWhiteSpace(id) && string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase)) ||
            (!string.IsNullOrWhiteSpace(code) && string.Equals(x.AccountCode, code, StringComparison.OrdinalIgnoreCase)));
    }

    private static void ApplyPurchasedCostToItem(ItemRecord item, PurchaseInvoiceLineRecord line)
    {
        // The base cost is BaseCost when positive. Otherwise it is Cost when the factor is zero or
        // less, or Cost divided by Factor. Cost 24 with factor 12 and BaseCost 0 gives 2.
        var freshCostBase = line.BaseCost > 0m
            ? line.BaseCost
            : line.Factor <= 0m
                ? line.Cost
                : line.Cost / line.Factor;

        // The latest purchase replaces the cost outright, with no averaging against earlier stock.
        item.BaseUnitCost = freshCostBase;
        foreach (var unit in item.Units)
        {
            var factor = unit.Factor <= 0m ? 1m : unit.Factor;
            // Every unit is priced from the base cost, with a zero or negative factor treated as
            // 1. With base 2, factors 1, 12 and 0 give 2, 24 and 2.
            unit.Cost = freshCostBase * factor;
        }
    }
}

/*
 * Prepares lookup data for a sales invoice screen and posts a saved invoice into the locally
 * stored ledger and stock lists. The load methods pull customers, taxes, store and cash accounts
 * and sellable items through the sync, chart and inventory services. The quantity and tracking
 * methods sum item movements for a store that can be matched by any of its ids, codes or names.
 * Save is the write path: it syncs linked data, resolves or creates the accounts it needs,
 * computes totals and writes them onto the record, and throws before any journal, movement or
 * invoice list is written if a required account is missing. It then appends one daily journal, its
 * general-journal rows, outgoing stock movements, updated items and finally the invoice itself,
 * each list read and rewritten whole through LocalDataStoreService.
 */
using System.Text.Json;
using Peltalix.Desktop.Models;

namespace Peltalix.Desktop.Services
{
    /// <summary>
    /// Keeps no cached data between calls: every public method reloads the lists it needs, so
    /// results reflect whatever the files hold at call time.
    /// </summary>
    public sealed class SalesInvoiceService
    {
        /// <summary>
        /// JSON list names used with LocalDataStoreService. Save rewrites the sales-invoice,
        /// movement, daily and general lists, and the tax list can be rewritten when a tax's
        /// account code changes; items, stores and customers use literal names further down.
        /// </summary>
        private const string SalesInvoicesFileName = "sales-invoices.json";
        private const string ItemMovementFileName = "item-movements.json";
        private const string TaxesFileName = "taxes.json";
        private const string DailyFileName = "daily-journals.json";
        private const string GeneralFileName = "general-journal.json";
        /// <summary>
        /// Root account ids: the store and cash pickers list only leaf accounts somewhere below
        /// these parents, and FindAccountByName can restrict name matches to them.
        /// </summary>
        private const string StoresParentAccountId = "stores";
        private const string CashParentAccountId = "cash-equivalent";
        /// <summary>
        /// Fallback id for the allowed-discount account; ResolveAllowedDiscountAccount tries code
        /// 60101 first and uses this id or code 60301 only when that fails.
        /// </summary>
        private const string AllowedDiscountAccountId = "allowed-discount-sub";
        /// <summary>
        /// The sales account is looked up by this id or code 40101, and the cost-of-goods account
        /// by its id or code 501, both through FindAccount.
        /// </summary>
        private const string SalesAccountId = "sales";
        private const string CostOfGoodsSoldAccountId = "cost-goods-sold";

        /// <summary>
        /// Each instance creates its own collaborators with new(); nothing is injected.
        /// </summary>
        private readonly LocalDataStoreService _storeService = new();
        private readonly ProductInventoryLookupService _inventoryLookupService = new();
        private readonly ChartOfAccountsService _chartService = new();
        private readonly LinkedAccountingSyncService _linkedAccountingSyncService = new();

        /// <summary>
        /// Fills a blank InvoiceType with the default sales-invoice label in memory only; the file
        /// itself is not rewritten here.
        /// </summary>
        public List<SalesInvoiceRecord> LoadRecords()
        {
            var records = _storeService.LoadList<SalesInvoiceRecord>(SalesInvoicesFileName);

            foreach (var record in records.Where(record => string.IsNullOrWhiteSpace(record.InvoiceType)))
            {
                record.InvoiceType = "فاتورة مبيعات";
            }

            return records;
        }

        public List<CustomerRecord> LoadCustomers()
        {
            // Example of the grouping below: two customers whose names normalize to the same
            // identity, one with a tax number and one with only an account code, collapse to the
            // one with the tax number. When neither key differs, the first in sync order wins,
            // because LINQ ordering is stable.
            var customers = _linkedAccountingSyncService.SyncCustomers();

            // At shared-data level customers must be unique by Arabic name.
            // Legacy/imported records may duplicate the same name; prefer the record that owns/can map to a ledger account.
            return customers
                .GroupBy(x => LocalDataStoreService.NormalizeArabicIdentity(x.ArabicName), StringComparer.OrdinalIgnoreCase)
                .Select(g => g
                    .OrderByDescending(x => string.IsNullOrWhiteSpace(x.TaxNumber) ? 0 : 1)
                    .ThenByDescending(x => string.IsNullOrWhiteSpace(x.AccountCode) ? 0 : 1)
                    .First())
                .OrderBy(x => x.ArabicName)
                .ToList();
        }

        public List<TaxRecord> LoadTaxes()
        {
            // The no-tax entry is recognised by its id or by its Arabic label, and inserted only
            // when neither is present, so a list that already has one under either key gets no
            // duplicate.
            var taxes = _linkedAccountingSyncService.SyncTaxes();

            if (!taxes.Any(x => string.Equals(x.Id, "no-tax", StringComparison.OrdinalIgnoreCase)
                || string.Equals(x.ArabicName, "بدون ضريبة", StringComparison.OrdinalIgnoreCase)))
            {
                taxes.Insert(0, new TaxRecord
                {
                    Id = "no-tax",
                    ArabicName = "بدون ضريبة",
                    EnglishName = "No Tax",
                    TaxType = "نسبة",
                    Rate = 0
                });
            }

            // The sort key puts the no-tax entry first (key 0) and every other tax after it
            // ordered by Arabic name, so the final order does not depend on where the entry was
            // inserted.
            return taxes
                .OrderBy(x => string.Equals(x.Id, "no-tax", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(x.ArabicName, "بدون ضريبة", StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                .ThenBy(x => x.ArabicName)
                .ToList();
        }

        public List<AccountingAccount> LoadStoreAccounts()
        {
            // SyncStores is called before the chart is loaded; its return value is not used, only
            // its effect on shared data.
            _linkedAccountingSyncService.SyncStores();
            var accounts = _chartService.Load();

            // Only leaf accounts anywhere below the stores root are offered, ordered by account
            // code as a string, so code "10" sorts before "9".
            return GetDescendants(accounts, StoresParentAccountId)
                .Where(IsLeafAccount)
                .OrderBy(x => x.AccountCode)
                .ToList();
        }

        public List<AccountingAccount> LoadCashAccounts()
        {
            // Same shape as LoadStoreAccounts, but syncs cash and bank data and lists leaf
            // accounts below the cash-equivalent root.
            _linkedAccountingSyncService.SyncCashBanks();
            var accounts = _chartService.Load();

            return GetDescendants(accounts, CashParentAccountId)
                .Where(IsLeafAccount)
                .OrderBy(x => x.AccountCode)
                .ToList();
        }

        public List<BeginningInventoryItemLookup> LoadEligibleItems()
        {
            // Keeps active items whose ShowInSales is anything except the single value compared
            // here, copies the lookup fields, and orders units by factor with non-positive factors
            // ranked as 1. For example, units with factors 12, 0 and 1 come out as 0, 1, 12. Items
            // left with no units are dropped, and the rest are ordered by code and then Arabic
            // name.
            var items = _inventoryLookupService.LoadItems()
                .Where(item => item.IsActive)
                .Where(item => !string.Equals(item.ShowInSales, "لا", StringComparison.OrdinalIgnoreCase))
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
                    Units = (item.Units ?? [])
                        .OrderBy(unit => unit.Factor <= 0 ? 1m : unit.Factor)
                        .ToList()
                })
                .Where(item => item.Units.Count > 0)
                .OrderBy(item => item.Code)
                .ThenBy(item => item.ArabicName)
                .ToList();

            // Variant barcodes come from movement history rather than the item master, so an item
            // shows them only after some movement recorded them.
            AttachVariantBarcodes(items);

            return items;
        }

        private void AttachVariantBarcodes(List<BeginningInventoryItemLookup> items)
        {
            // An empty list returns before the movement file is read at all.
            if (items.Count == 0)
            {
                return;
            }

            // ToDictionary throws if two eligible items share an id ignoring case; the
            // case-insensitive comparer also lets movement ItemIds that differ only in case find
            // their item.
            var lookup = items.ToDictionary(x => x.ItemId, StringComparer.OrdinalIgnoreCase);
            var movementRows = _storeService.LoadList<ItemMovementRecord>(ItemMovementFileName);

            foreach (var movement in movementRows)
            {
                // Movements for items outside the eligible list, or with no tracking entries,
                // contribute nothing.
                if (!lookup.TryGetValue(movement.ItemId, out var item) || movement.TrackingEntries == null)
                {
                    continue;
                }

                foreach (var entry in movement.TrackingEntries)
                {
                    // Only variant-type tracking entries carrying a non-blank barcode are
                    // collected.
                    if (!TrackingTypeHelper.IsVariant(entry.TrackingType) || string.IsNullOrWhiteSpace(entry.Barcode))
                    {
                        continue;
                    }

                    // Duplicate check ignores case: a barcode recorded once as "ab1" and later as
                    // "AB1" is added once, keeping the first spelling seen.
                    if (!item.VariantBarcodes.Any(x => string.Equals(x, entry.Barcode, StringComparison.OrdinalIgnoreCase)))
                    {
                        item.VariantBarcodes.Add(entry.Barcode);
                    }
                }
            }
        }

        public string NextVoucherCode()
        {
            var records = LoadRecords();
            // Codes of every stored invoice are handed to LocalDataStoreService.NextCode together
            // with 6.
            return LocalDataStoreService.NextCode(records.Select(x => x.VoucherCode), 6);
        }

        public string NextEntryCode()
        {
            // Entry codes are drawn from the whole daily journal list, so sales entries share
            // numbering with every other voucher type stored there.
            var entries = _storeService.LoadList<DailyJournalRecord>(DailyFileName);
            return LocalDataStoreService.NextCode(entries.Select(x => x.EntryCode), 6);
        }

        public decimal GetCustomerBalance(string customerAccountCode)
        {
            // A blank account code returns 0 without reading the general journal.
            if (string.IsNullOrWhiteSpace(customerAccountCode))
            {
                return 0;
            }

            var rows = _storeService.LoadList<GeneralJournalRowRecord>(GeneralFileName)
                .Where(row => string.Equals(row.AccountCode, customerAccountCode, StringComparison.OrdinalIgnoreCase));

            // Balance is debit minus credit over every general-journal row with this code,
            // compared ignoring case; rows of 500/0 and 0/200 give 300, and a negative result
            // means credits exceed debits.
            return rows.Sum(row => row.Debit - row.Credit);
        }

        public decimal GetAvailableQuantityBase(string itemId, string storeAccountId, string? storeAccountCode = null, string? storeAccountName = null)
        {
            if (string.IsNullOrWhiteSpace(itemId))
            {
                return 0m;
            }

            // The chart account is matched here by id or code only; storeAccountName just joins
            // the accepted names, whereas GetAvailableTrackingOptions also matches the account by
            // name.
            var accounts = _chartService.Load();
            var account = accounts.FirstOrDefault(x =>
                x.Id == storeAccountId ||
                x.AccountCode == storeAccountCode);

            // Three case-insensitive sets collect every identifier that may refer to the same
            // store: the arguments, the matched chart account and store records found by
            // ExpandAcceptedStoreIdentifiers. Blank values are never added, so an empty movement
            // field cannot match.
            var acceptedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var acceptedCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var acceptedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            if (!string.IsNullOrWhiteSpace(storeAccountId)) acceptedIds.Add(storeAccountId);
            if (!string.IsNullOrWhiteSpace(storeAccountCode)) acceptedCodes.Add(storeAccountCode);
            if (!string.IsNullOrWhiteSpace(storeAccountName)) acceptedNames.Add(storeAccountName);

            if (account != null)
            {
                if (!string.IsNullOrWhiteSpace(account.Id)) acceptedIds.Add(account.Id);
                if (!string.IsNullOrWhiteSpace(account.AccountCode)) acceptedCodes.Add(account.AccountCode);
                if (!string.IsNullOrWhiteSpace(account.ArabicName)) acceptedNames.Add(account.ArabicName);
            }

            // Runs after the chart account's code and name are added, so store records carrying
            // that code or name are pulled in as well.
            ExpandAcceptedStoreIdentifiers(acceptedIds, acceptedCodes, acceptedNames);

            // Item id is compared case-sensitively here, unlike the tracking method. A movement
            // counts when its StoreAccountId is an accepted id or code, or its StoreAccountName an
            // accepted name; the sum nets incoming minus outgoing base quantities, e.g. in 100,
            // out 30 and out 5 give 65.
            return _storeService.LoadList<ItemMovementRecord>(ItemMovementFileName)
                .Where(row => row.ItemId == itemId)
                .Where(row =>
                    acceptedIds.Contains(row.StoreAccountId ?? string.Empty) ||
                    acceptedCodes.Contains(row.StoreAccountId ?? string.Empty) ||
                    acceptedNames.Contains(row.StoreAccountName ?? string.Empty))
                .Sum(row => row.IncomingQuantityBase - row.OutgoingQuantityBase);
        }

        public decimal GetCompositeAvailableQuantityBase(string itemId, string storeAccountId, string? storeAccountCode = null, string? storeAccountName = null)
        {
            // Items are loaded once and the same list serves both the bundle and its component
            // lookups.
            var items = _inventoryLookupService.LoadItems();
            var item = items.FirstOrDefault(x => x.Id == itemId);

            // Unknown ids and items without bundle components return 0, so only bundle items get a
            // non-zero answer.
            if (item == null || item.BundleComponents == null || item.BundleComponents.Count == 0)
            {
                return 0m;
            }

            // Null means no component has been counted yet, so the first component's count is
            // taken as is instead of being compared with a starting value.
            decimal? result = null;

            foreach (var component in item.BundleComponents)
            {
                var componentItem = items.FirstOrDefault(x => x.Id == component.ItemId);
                if (componentItem == null)
                {
                    // Any component whose item no longer exists makes the whole bundle
                    // unavailable.
                    return 0m;
                }

                // The component's configured unit, or failing that its smallest-factor unit.
                var unit = componentItem.Units.FirstOrDefault(x => x.UnitId == component.UnitId)
                    ?? componentItem.Units.OrderBy(x => x.Factor <= 0 ? 1m : x.Factor).FirstOrDefault();

                if (unit == null)
                {
                    return 0m;
                }

                var factor = unit.Factor <= 0 ? 1m : unit.Factor;
                // Base units one bundle consumes; 2 boxes with factor 12 need 24 base units.
                var baseNeededPerBundle = component.Quantity * factor;

                // Components needing zero or less do not limit the result; if every component is
                // skipped, result stays null and the method returns 0.
                if (baseNeededPerBundle <= 0)
                {
                    continue;
                }

                // Each component's stock goes through GetAvailableQuantityBase, which reloads the
                // chart, store and movement lists for every component.
                var availableBase = GetAvailableQuantityBase(component.ItemId, storeAccountId, storeAccountCode, storeAccountName);
                // With 100 base units available and 24 needed per bundle this is floor(4.17) = 4;
                // a second component allowing 7 leaves the minimum at 4. Negative stock floors to
                // a negative number, which then becomes the minimum.
                var sellableBundles = Math.Floor(availableBase / baseNeededPerBundle);

                result = result.HasValue ? Math.Min(result.Value, sellableBundles) : sellableBundles;
            }

            return result.GetValueOrDefault();
        }

        public List<SalesTrackingAvailabilityOption> GetAvailableTrackingOptions(string itemId, string itemType, string storeAccountId, string? storeAccountCode = null, string? storeAccountName = null)
        {
            // Blank item ids and types that TrackingTypeHelper says need no tracking return an
            // empty list.
            var normalizedType = TrackingTypeHelper.Normalize(itemType);
            if (string.IsNullOrWhiteSpace(itemId) || !TrackingTypeHelper.RequiresTracking(normalizedType))
            {
                return new List<SalesTrackingAvailabilityOption>();
            }

            var accounts = _chartService.Load();
            // Unlike GetAvailableQuantityBase, the chart account can also be found by Arabic name
            // here.
            var account = accounts.FirstOrDefault(x =>
                x.Id == storeAccountId ||
                x.AccountCode == storeAccountCode ||
                x.ArabicName == storeAccountName);

            var acceptedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var acceptedCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var acceptedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            if (!string.IsNullOrWhiteSpace(storeAccountId)) acceptedIds.Add(storeAccountId);
            if (!string.IsNullOrWhiteSpace(storeAccountCode)) acceptedCodes.Add(storeAccountCode);
            if (!string.IsNullOrWhiteSpace(storeAccountName)) acceptedNames.Add(storeAccountName);

            if (account != null)
            {
                if (!string.IsNullOrWhiteSpace(account.Id)) acceptedIds.Add(account.Id);
                if (!string.IsNullOrWhiteSpace(account.AccountCode)) acceptedCodes.Add(account.AccountCode);
                if (!string.IsNullOrWhiteSpace(account.ArabicName)) acceptedNames.Add(account.ArabicName);
            }

            ExpandAcceptedStoreIdentifiers(acceptedIds, acceptedCodes, acceptedNames);

            // Item id is compared ignoring case here; the rows are kept in a list because they may
            // be scanned twice.
            var rows = _storeService.LoadList<ItemMovementRecord>(ItemMovementFileName)
                .Where(row => string.Equals(row.ItemId, itemId, StringComparison.OrdinalIgnoreCase))
                .ToList();

            // Both store fields of each movement are tested against all three sets, so a code
            // stored in the name field, or a name stored in the id field, still counts as this
            // store.
            var acceptedStoreRows = rows
                .Where(row =>
                {
                    var storeCode = row.StoreAccountId ?? string.Empty;
                    var storeName = row.StoreAccountName ?? string.Empty;

                    return acceptedIds.Contains(storeCode) ||
                           acceptedCodes.Contains(storeCode) ||
                           acceptedNames.Contains(storeCode) ||
                           acceptedIds.Contains(storeName) ||
                           acceptedCodes.Contains(storeName) ||
                           acceptedNames.Contains(storeName);
                })
                .ToList();

            // When the selected store yields no option with positive quantity, options are rebuilt
            // from the item's movements in every store, so tracking values held elsewhere can
            // still be listed.
            var filteredOptions = BuildTrackingOptionsFromMovements(acceptedStoreRows, normalizedType);
            if (filteredOptions.Count > 0)
            {
                return filteredOptions;
            }

            return BuildTrackingOptionsFromMovements(rows, normalizedType);
        }

        private static List<SalesTrackingAvailabilityOption> BuildTrackingOptionsFromMovements(IEnumerable<ItemMovementRecord> movements, string normalizedType)
        {
            // One option per tracking identity; keys compare ignoring case.
            var map = new Dictionary<string, SalesTrackingAvailabilityOption>(StringComparer.OrdinalIgnoreCase);

            foreach (var movement in movements)
            {
                // A movement counts as +1 when it has incoming base quantity, otherwise -1 when it
                // has outgoing, otherwise it is ignored; a row with both counts as incoming.
                var direction = movement.IncomingQuantityBase > 0
                    ? 1m
                    : movement.OutgoingQuantityBase > 0 ? -1m : 0m;

                if (direction == 0m || movement.TrackingEntries == null || movement.TrackingEntries.Count == 0)
                {
                    continue;
                }

                foreach (var entry in movement.TrackingEntries)
                {
                    var trackingType = TrackingTypeHelper.Normalize(entry.TrackingType);
                    // Entries of a tracking type other than the item's are ignored.
                    if (!string.Equals(trackingType, normalizedType, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // The key identifies one tracking value: serial number, operation number, both
                    // variant value ids and names, or otherwise the expiry date formatted as
                    // yyyy-MM-dd.
                    var key = trackingType switch
                    {
                        _ when TrackingTypeHelper.IsSerial(trackingType) => $"SER:{entry.SerialNumber}",
                        _ when TrackingTypeHelper.IsOperation(trackingType) => $"OP:{entry.OperationNumber}",
                        _ when TrackingTypeHelper.IsVariant(trackingType) => $"VAR:{entry.Variant1ValueId}:{entry.Variant2ValueId}:{entry.Variant1ValueName}:{entry.Variant2ValueName}",
                        _ => $"EXP:{entry.ExpiryDate:yyyy-MM-dd}"
                    };

                    // The first entry seen for a key supplies all descriptive fields of the
                    // option.
                    if (!map.TryGetValue(key, out var option))
                    {
                        option = new SalesTrackingAvailabilityOption
                        {
                            TrackingType = trackingType,
                            SerialNumber = entry.SerialNumber,
                            OperationNumber = entry.OperationNumber,
                            ExpiryDate = entry.ExpiryDate,
                            Variant1Id = entry.Variant1Id,
                            Variant1Name = entry.Variant1Name,
                            Variant1ValueId = entry.Variant1ValueId,
                            Variant1ValueName = entry.Variant1ValueName,
                            Variant2Id = entry.Variant2Id,
                            Variant2Name = entry.Variant2Name,
                            Variant2ValueId = entry.Variant2ValueId,
                            Variant2ValueName = entry.Variant2ValueName,
                            Barcode = entry.Barcode,
                            AvailableQuantity = 0
                        };
                        map[key] = option;
                    }

                    // Later entries only fill in a barcode when the first one had none.
                    if (string.IsNullOrWhiteSpace(option.Barcode) && !string.IsNullOrWhiteSpace(entry.Barcode))
                    {
                        option.Barcode = entry.Barcode;
                    }

                    // Each entry adds or removes its Quantity, or 1 when Quantity is zero or less.
                    // For example, serial S1 received with quantity 0 and then sold with quantity
                    // 0 gives +1 - 1 = 0 and is filtered out below.
                    option.AvailableQuantity += direction * (entry.Quantity <= 0 ? 1m : entry.Quantity);
                }
            }

            // Only values with a positive net quantity are returned, ordered by DisplayValue.
            return map.Values
                .Where(x => x.AvailableQuantity > 0)
                .OrderBy(x => x.DisplayValue)
                .ToList();
        }

        /// <summary>
        /// Adds each stores.json record whose account code or Arabic name is already accepted: its
        /// Id and Code go into the id set, and its account code and name into their own sets.
        /// </summary>
        private void ExpandAcceptedStoreIdentifiers(HashSet<string> acceptedIds, HashSet<string> acceptedCodes, HashSet<string> acceptedNames)
        {
            var stores = _storeService.LoadList<StoreRecord>("stores.json");
            foreach (var store in stores)
            {
                var codeMatches = !string.IsNullOrWhiteSpace(store.AccountCode) && acceptedCodes.Contains(store.AccountCode);
                var nameMatches = !string.IsNullOrWhiteSpace(store.ArabicName) && acceptedNames.Contains(store.ArabicName);
                if (!codeMatches && !nameMatches)
                {
                    continue;
                }

                if (!string.IsNullOrWhiteSpace(store.Id)) acceptedIds.Add(store.Id);
                if (!string.IsNullOrWhiteSpace(store.Code)) acceptedIds.Add(store.Code);
                if (!string.IsNullOrWhiteSpace(store.AccountCode)) acceptedCodes.Add(store.AccountCode);
                if (!string.IsNullOrWhiteSpace(store.ArabicName)) acceptedNames.Add(store.ArabicName);
            }
        }

        public void Save(SalesInvoiceRecord record)
        {
            // All four syncs run before any list is read, so the chart, taxes and customer data
            // loaded next are read after they finish.
            _linkedAccountingSyncService.SyncCustomers();
            _linkedAccountingSyncService.SyncStores();
            _linkedAccountingSyncService.SyncCashBanks();
            _linkedAccountingSyncService.SyncTaxes();

            // Every list is read once here and later saved whole, so the in-memory copies modified
            // below are what reaches disk.
            var accounts = _chartService.Load();
            var dailyRows = _storeService.LoadList<DailyJournalRecord>(DailyFileName);
            var generalRows = _storeService.LoadList<GeneralJournalRowRecord>(GeneralFileName);
            var movementRows = _storeService.LoadList<ItemMovementRecord>(ItemMovementFileName);
            var itemRecords = _storeService.LoadList<ItemRecord>("items.json");
            var taxes = LoadTaxes();
            var invoices = LoadRecords();

            // ResolveStoreAccount and ResolveCashAccount overwrite the record's id, code and name
            // fields with the matched chart account, so the stock movements written later carry
            // the chart account's id.
            var storeAccount = ResolveStoreAccount(accounts, record);

            // May create a customer sub-account and save customers.json before any of the checks
            // below run.
            var customerAccount = EnsureCustomerAccount(accounts, record);

            var cashAccount = ResolveCashAccount(accounts, record);

            var allowedDiscountAccount = ResolveAllowedDiscountAccount(accounts);

            var salesAccount = FindAccount(accounts, SalesAccountId, "40101");

            // Both accounts may be null here; hall service is checked only when its amount is
            // positive, and cost of goods only when the stock cost is positive.
            var hallServiceAccount = FindAccount(accounts, "hall-service", null);
            var costOfGoodsSoldAccount = FindAccount(accounts, CostOfGoodsSoldAccountId, "501");

            // Store, customer and sales accounts are required for every invoice; cash,
            // cost-of-goods, discount and hall-service accounts are required only when the amounts
            // that use them are positive.
            if (storeAccount == null)
            {
                throw new InvalidOperationException("تعذر تحديد حساب المخزن.");
            }

            if (customerAccount == null)
            {
                throw new InvalidOperationException("تعذر تحديد حساب العميل.");
            }

            if (salesAccount == null)
            {
                throw new InvalidOperationException("تعذر تحديد حساب المبيعات.");
            }

            // totalCost is the sum of line Gross values and is what gets credited to sales; the
            // stock cost is totalCostOfGoodsSold further down.
            var totalCost = record.Lines.Sum(x => x.Gross);
            var totalDiscount = record.Lines.Sum(x => x.LineDiscount);
            // Negative invoice discounts are clamped to 0, while line discounts are summed as
            // given.
            var invoiceDiscount = Math.Max(0, record.InvoiceDiscount);
            var discountAmount = totalDiscount + invoiceDiscount;
            var totalTax = record.Lines.Sum(x => x.TaxAmount);
            var totalWithholding = record.Lines.Sum(x => x.WithholdingTaxAmount);
            // net is everything debited to the allowed-discount account: all discounts plus
            // withholding tax.
            var net = discountAmount + totalWithholding;
            // Worked example: Gross 1000, line discounts 50, invoice discount 20, tax 140 and
            // withholding 10 give discountAmount 70, net 80 and 1000 - 80 + 140 = 1060. A result
            // below zero becomes 0.
            var salesValueBeforeDiscount = Math.Max(0, totalCost - net + totalTax);
            // Hall service applies only in the hall order mode compared here; in any other mode
            // the percent becomes 0 and is also saved as 0 on the record.
            var hallServicePercent = string.Equals(record.RestaurantOrderMode, "صالة", StringComparison.OrdinalIgnoreCase)
                ? Math.Max(0, record.HallServicePercent)
                : 0;
            // Rounded to 2 decimals with midpoints away from zero; 1060 at 10% gives 106, making
            // final 1166.
            var hallServiceAmount = Math.Round(salesValueBeforeDiscount * hallServicePercent / 100m, 2, MidpointRounding.AwayFromZero);
            var final = salesValueBeforeDiscount + hallServiceAmount;

            // A missing payment status counts as cash. A cash sale is always fully paid; otherwise
            // the requested amount is clamped to 0..final, so a request of 500 on 1166 pays 500
            // and leaves 666, while 2000 pays 1166 and leaves 0.
            var paymentStatus = (record.PaymentStatus ?? "كاش").Trim();
            var isCashSale = string.Equals(paymentStatus, "كاش", StringComparison.OrdinalIgnoreCase);
            var requestedPaidAmount = Math.Max(0, record.PaidAmount);
            var paidAmount = isCashSale ? final : Math.Min(final, requestedPaidAmount);
            var remainingAmount = Math.Max(0, final - paidAmount);

            // Unrecognised or blank invoice types are saved as the default sales-invoice type.
            record.InvoiceType = NormalizeInvoiceType(record.InvoiceType);

            // A cash account is needed only when something is paid, so an unpaid credit sale can
            // be saved without one.
            if (paidAmount > 0 && cashAccount == null)
            {
                throw new InvalidOperationException("اختر الخزينة أولاً لإتمام قيد السداد.");
            }

            // Stock cost comes from item master costs, not from the line's selling figures.
            var totalCostOfGoodsSold = CalculateCostOfGoodsSold(record, itemRecords);
            if (totalCostOfGoodsSold > 0 && costOfGoodsSoldAccount == null)
            {
                throw new InvalidOperationException("تعذر تحديد حساب تكلفة البضاعة المباعة.");
            }

            // Any discount or withholding amount needs the allowed-discount account.
            if (net > 0 && allowedDiscountAccount == null)
            {
                throw new InvalidOperationException("تعذر تحديد حساب الخصم المسموح به رقم 60101.");
            }

            // Lines with tax are matched to a tax record; lines whose tax cannot be resolved drop
            // out and post no tax credit, and amounts are summed per tax id, so two lines of 70
            // under the same tax give one allocation of 140.
            var taxAllocations = record.Lines
                .Where(x => x.TaxAmount > 0)
                .Select(line => new { Tax = ResolveLineTaxFromServer(taxes, line), Amount = line.TaxAmount })
                .Where(x => x.Tax != null && x.Amount > 0)
                .GroupBy(x => x.Tax!.Id)
                .Select(group => new
                {
                    Tax = group.First().Tax!,
                    Amount = group.Sum(x => x.Amount)
                })
                .ToList();

            // First pass resolves, or creates under taxes, each allocation's account before any
            // journal list is written; a line resolved to the no-tax entry or to a rate of 0 gets
            // null here and Save throws.
            foreach (var allocation in taxAllocations)
            {
                var taxAccount = EnsureTaxAccountFromServer(accounts, allocation.Tax);
                if (taxAccount == null)
                {
                    throw new InvalidOperationException("تعذر تحديد حساب الضريبة من دليل حسابات السيرفر: " + allocation.Tax.ArabicName + ". تأكد أن الضريبة لها حساب فرعي تحت حساب الضرائب في الجهاز الرئيسي.");
                }
            }

            // Computed totals overwrite whatever the caller set; TotalDiscount holds discounts
            // only, without withholding.
            record.TotalCost = totalCost;
            record.TotalTax = totalTax;
            record.TotalWithholdingTax = totalWithholding;
            record.TotalDiscount = discountAmount;
            record.HallServicePercent = hallServicePercent;
            record.HallServiceAmount = hallServiceAmount;
            record.NetInvoice = final;
            record.PaidAmount = paidAmount;
            record.RemainingAmount = remainingAmount;

            // Lines are built in a fixed order: cost of goods and store, cash and customer for the
            // payment, customer debit for the final total, sales credit, hall service, taxes, then
            // the discount debit.
            var lines = new List<DailyJournalLineRecord>();

            // Cost pair: cost of goods is debited and the store credited by the same amount, so
            // the pair nets to zero on its own.
            if (totalCostOfGoodsSold > 0 && costOfGoodsSoldAccount != null)
            {
                lines.Add(new DailyJournalLineRecord
                {
                    AccountId = costOfGoodsSoldAccount.Id,
                    AccountCode = costOfGoodsSoldAccount.AccountCode,
                    AccountName = costOfGoodsSoldAccount.ArabicName,
                    Statement = "فاتورة مبيعات - تكلفة البضاعة المباعة",
                    Debit = totalCostOfGoodsSold,
                    Credit = 0
                });

                lines.Add(new DailyJournalLineRecord
                {
                    AccountId = storeAccount.Id,
                    AccountCode = storeAccount.AccountCode,
                    AccountName = storeAccount.ArabicName,
                    Statement = "فاتورة مبيعات - طرف المخزن",
                    Debit = 0,
                    Credit = totalCostOfGoodsSold
                });
            }

            // Payment pair: cash is debited and the customer credited with the amount paid;
            // together with the full customer debit below, the customer's net debit equals
            // remainingAmount.
            if (paidAmount > 0 && cashAccount != null)
            {
                lines.Add(new DailyJournalLineRecord
                {
                    AccountId = cashAccount.Id,
                    AccountCode = cashAccount.AccountCode,
                    AccountName = cashAccount.ArabicName,
                    Statement = "فاتورة مبيعات - تحصيل من العميل",
                    Debit = paidAmount,
                    Credit = 0
                });

                lines.Add(new DailyJournalLineRecord
                {
                    AccountId = customerAccount.Id,
                    AccountCode = customerAccount.AccountCode,
                    AccountName = customerAccount.ArabicName,
                    Statement = "فاتورة مبيعات - تخفيض مديونية العميل بالسداد",
                    Debit = 0,
                    Credit = paidAmount
                });
            }

            // The customer is always debited with the full final total, even when that total is 0.
            lines.Add(new DailyJournalLineRecord
            {
                AccountId = customerAccount.Id,
                AccountCode = customerAccount.AccountCode,
                AccountName = customerAccount.ArabicName,
                Statement = "فاتورة مبيعات - إثبات العميل",
                Debit = final,
                Credit = 0
            });

            // Sales is credited with the gross total, before discounts, taxes and hall service.
            lines.Add(new DailyJournalLineRecord
            {
                AccountId = salesAccount.Id,
                AccountCode = salesAccount.AccountCode,
                AccountName = salesAccount.ArabicName,
                Statement = "فاتورة مبيعات - إثبات المبيعات",
                Debit = 0,
                Credit = totalCost
            });

            // Throwing here still happens before any journal, movement or invoice list is saved.
            if (hallServiceAmount > 0)
            {
                if (hallServiceAccount == null)
                {
                    throw new InvalidOperationException("تعذر تحديد حساب خدمة الصالة.");
                }

                lines.Add(new DailyJournalLineRecord
                {
                    AccountId = hallServiceAccount.Id,
                    AccountCode = hallServiceAccount.AccountCode,
                    AccountName = hallServiceAccount.ArabicName,
                    Statement = $"فاتورة مبيعات مطعم - خدمة صالة {hallServicePercent:N2}%",
                    Debit = 0,
                    Credit = hallServiceAmount
                });
            }

            // Second pass repeats the lookup; the first pass already stored the resolved code on
            // each TaxRecord, so this pass can match the account by code.
            foreach (var allocation in taxAllocations)
            {
                var taxAccount = EnsureTaxAccountFromServer(accounts, allocation.Tax);
                if (taxAccount == null)
                {
                    continue;
                }

                lines.Add(new DailyJournalLineRecord
                {
                    AccountId = taxAccount.Id,
                    AccountCode = taxAccount.AccountCode,
                    AccountName = taxAccount.ArabicName,
                    Statement = "فاتورة مبيعات - ضريبة " + allocation.Tax.ArabicName,
                    Debit = 0,
                    Credit = allocation.Amount
                });
            }

            // Debits the combined discounts and withholding, so the credits to sales, hall service
            // and taxes are offset down to the customer total.
            if (net > 0 && allowedDiscountAccount != null)
            {
                lines.Add(new DailyJournalLineRecord
                {
                    AccountId = allowedDiscountAccount.Id,
                    AccountCode = allowedDiscountAccount.AccountCode,
                    AccountName = allowedDiscountAccount.ArabicName,
                    Statement = totalWithholding > 0 ? "فاتورة مبيعات - خصم مسموح به شامل ضريبة الخصم" : "فاتورة مبيعات - خصم مسموح به",
                    Debit = net,
                    Credit = 0
                });
            }

            // Totals and Difference come from the lines. With the example figures, debits 1166 +
            // 1166 + 80 and credits 1166 + 1000 + 106 + 140 both give 2412 plus the cost pair, so
            // Difference is 0; it moves away from 0 when, for example, the sales value was clamped
            // at 0 or a line's tax did not resolve.
            var dailyJournal = new DailyJournalRecord
            {
                VoucherCode = record.VoucherCode,
                EntryCode = record.EntryCode,
                VoucherType = "مبيعات",
                EntryDate = record.EntryDate,
                MovementDate = record.MovementDate,
                CostCenterId = record.CostCenterId,
                CostCenterCode = record.CostCenterCode,
                CostCenterName = record.CostCenterName,
                Notes = record.Notes,
                TotalDebit = lines.Sum(x => x.Debit),
                TotalCredit = lines.Sum(x => x.Credit),
                Difference = lines.Sum(x => x.Debit) - lines.Sum(x => x.Credit),
                AddedDate = record.AddedDate,
                AddedTime = record.AddedTime,
                AddedBy = record.AddedBy,
                Lines = lines
            };

            // The daily list is saved first; the general, movement, item and invoice lists follow
            // in that order.
            dailyRows.Add(dailyJournal);
            _storeService.SaveList(DailyFileName, dailyRows);

            foreach (var line in lines)
            {
                // One general-journal row per journal line, each pointing back to the daily
                // journal through its Id and copying its voucher, entry and date fields.
                generalRows.Add(new GeneralJournalRowRecord
                {
                    DailyJournalId = dailyJournal.Id,
                    VoucherCode = dailyJournal.VoucherCode,
                    EntryCode = dailyJournal.EntryCode,
                    VoucherType = dailyJournal.VoucherType,
                    MovementDate = dailyJournal.MovementDate,
                    Debit = line.Debit,
                    Credit = line.Credit,
                    AccountId = line.AccountId,
                    AccountCode = line.AccountCode,
                    AccountName = line.AccountName,
                    Statement = line.Statement,
                    AddedBy = dailyJournal.AddedBy,
                    AddedDate = dailyJournal.AddedDate,
                    AddedTime = dailyJournal.AddedTime
                });
                // Each posted account is flagged through the chart service using the in-memory
                // chart list loaded above.
                _chartService.MarkAccountHasTransactions(accounts, line.AccountId);
            }

            _storeService.SaveList(GeneralFileName, generalRows);

            // Stock pass: lines whose item is missing from items.json post no movement, and the
            // two non-stock types compared next only mark the item as used.
            foreach (var line in record.Lines)
            {
                var item = itemRecords.FirstOrDefault(x => x.Id == line.ItemId);
                if (item == null)
                {
                    continue;
                }

                if (string.Equals(line.ItemType, "خدمة", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(line.ItemType, "إضافات", StringComparison.OrdinalIgnoreCase))
                {
                    item.HasTransactions = true;
                    continue;
                }

                // Bundle = inventory composed of several normal items.
                // Selling a bundle must consume the component items, not a bundle item.
                if (string.Equals(line.ItemType, "تجميعي", StringComparison.OrdinalIgnoreCase)
                    && item.BundleComponents != null
                    && item.BundleComponents.Count > 0)
                {
                    // The line's BaseQuantity is taken as the number of bundles sold; dividing by
                    // 1m leaves it unchanged.
                    var bundlesSold = line.BaseQuantity / 1m;

                    foreach (var component in item.BundleComponents)
                    {
                        var componentItem = itemRecords.FirstOrDefault(x => x.Id == component.ItemId);
                        if (componentItem == null)
                        {
                            continue;
                        }

                        // Same unit choice as the availability check: the configured unit, else
                        // the smallest-factor unit; a component with no units gets no movement.
                        var componentUnit = componentItem.Units.FirstOrDefault(x => x.UnitId == component.UnitId)
                            ?? componentItem.Units.OrderBy(x => x.Factor <= 0 ? 1m : x.Factor).FirstOrDefault();

                        if (componentUnit == null)
                        {
                            continue;
                        }

                        var componentFactor = componentUnit.Factor <= 0 ? 1m : componentUnit.Factor;
                        // Example: 3 bundles with a component of 2 units at factor 6 give
                        // composedQty 6 and outgoingBase 36; with BaseUnitCost 0.5 the unit cost
                        // is 3 and both totals are 18.
                        var composedQty = bundlesSold * component.Quantity;
                        var outgoingBase = composedQty * componentFactor;
                        // A non-positive item cost is treated as 1 for every movement and cost
                        // figure.
                        var baseCost = componentItem.BaseUnitCost <= 0 ? 1m : componentItem.BaseUnitCost;
                        var outgoingCost = baseCost * componentFactor;
                        // The unit's first barcode, or an empty string when it has none.
                        var barcode = componentUnit.GetBarcodes().FirstOrDefault() ?? string.Empty;

                        // Each component movement takes its item fields from the component but the
                        // store, dates, codes and cost center from the invoice; no tracking
                        // entries are copied for components.
                        movementRows.Add(new ItemMovementRecord
                        {
                            MovementDate = record.MovementDate,
                            ItemId = componentItem.Id,
                            ItemCode = componentItem.Code,
                            ItemType = componentItem.ItemType,
                            ArabicName = componentItem.ArabicName,
                            Barcode = barcode,
                            UnitId = componentUnit.UnitId,
                            UnitName = componentUnit.UnitArabicName,
                            Factor = componentFactor,
                            MovementType = "مبيعات",
                            EntryCode = record.EntryCode,
                            VoucherCode = record.VoucherCode,
                            StoreAccountId = record.StoreAccountId,
                            StoreAccountName = record.StoreAccountName,
                            CostCenterId = record.CostCenterId,
                            CostCenterCode = record.CostCenterCode,
                            CostCenterName = record.CostCenterName,
                            GroupId = componentItem.GroupId,
                            GroupName = componentItem.GroupName,
                            BrandId = componentItem.BrandId,
                            BrandName = componentItem.BrandName,
                            OutgoingQuantityUnit = composedQty,
                            OutgoingCostUnit = outgoingCost,
                            OutgoingTotalUnit = outgoingCost * composedQty,
                            OutgoingQuantityBase = outgoingBase,
                            OutgoingCostBase = baseCost,
                            OutgoingTotalBase = baseCost * outgoingBase,
                            AddedDate = record.AddedDate,
                            AddedTime = record.AddedTime,
                            AddedBy = record.AddedBy
                        });

                        componentItem.HasTransactions = true;
                    }

                    item.HasTransactions = true;
                    continue;
                }

                // Plain stock line: the base cost comes from the item master and a non-positive
                // line factor counts as 1 for costing, while the raw line.Factor is stored on the
                // movement.
                var unitCost = item.BaseUnitCost <= 0 ? 1m : item.BaseUnitCost;
                var factor = line.Factor <= 0 ? 1m : line.Factor;
                var costUnit = unitCost * factor;

                // Quantities come straight from the line; 2 boxes of factor 12 with BaseQuantity
                // 24 at base cost 1.5 give unit cost 18, unit total 36 and base total 36.
                movementRows.Add(new ItemMovementRecord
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
                    MovementType = "مبيعات",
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
                    OutgoingQuantityUnit = line.Quantity,
                    OutgoingCostUnit = costUnit,
                    OutgoingTotalUnit = costUnit * line.Quantity,
                    OutgoingQuantityBase = line.BaseQuantity,
                    OutgoingCostBase = unitCost,
                    OutgoingTotalBase = unitCost * line.BaseQuantity,
                    TrackingEntries = line.TrackingEntries,
                    AddedDate = record.AddedDate,
                    AddedTime = record.AddedTime,
                    AddedBy = record.AddedBy
                });

                item.HasTransactions = true;
            }

            // Invoices are saved last, so a new invoice appears in LoadRecords only after the
            // journal, movement and item lists have been written.
            _storeService.SaveList(ItemMovementFileName, movementRows);
            _storeService.SaveList("items.json", itemRecords);

            invoices.Add(record);
            _storeService.SaveList(SalesInvoicesFileName, invoices);
        }

        private AccountingAccount? ResolveStoreAccount(List<AccountingAccount> accounts, SalesInvoiceRecord record)
        {
            // Lookup order is the chart account by id or code, then by normalized name among leaf
            // accounts under stores; a match rewrites the record's three store fields to the
            // account's values.
            var account = FindAccount(accounts, record.StoreAccountId, record.StoreAccountCode)
                ?? FindAccountByName(accounts, record.StoreAccountName, StoresParentAccountId);

            if (account != null)
            {
                record.StoreAccountId = account.Id;
                record.StoreAccountCode = account.AccountCode;
                record.StoreAccountName = account.ArabicName;
                return account;
            }

            // Fallback through linked store records: the first whose code, name or id matches the
            // record, then the chart account carrying that store's code or name.
            var linkedStores = _linkedAccountingSyncService.SyncStores();
            var match = linkedStores.FirstOrDefault(x =>
                (!string.IsNullOrWhiteSpace(record.StoreAccountCode) && string.Equals(x.AccountCode, record.StoreAccountCode, StringComparison.OrdinalIgnoreCase))
                || (!string.IsNullOrWhiteSpace(record.StoreAccountName) && string.Equals(x.ArabicName, record.StoreAccountName, StringComparison.OrdinalIgnoreCase))
                || (!string.IsNullOrWhiteSpace(record.StoreAccountId) && string.Equals(x.Id, record.StoreAccountId, StringComparison.OrdinalIgnoreCase)));

            if (match != null)
            {
                account = FindAccount(accounts, null, match.AccountCode)
                    ?? FindAccountByName(accounts, match.ArabicName, StoresParentAccountId);

                if (account != null)
                {
                    record.StoreAccountId = account.Id;
                    record.StoreAccountCode = account.AccountCode;
                    record.StoreAccountName = account.ArabicName;
                    return account;
                }
            }

            // A null result makes Save throw.
            return null;
        }

        /// <summary>
        /// Same lookup order as ResolveStoreAccount, over the cash root and linked cash and bank
        /// records; a null result matters to Save only when something is paid.
        /// </summary>
        private AccountingAccount? ResolveCashAccount(List<AccountingAccount> accounts, SalesInvoiceRecord record)
        {
            var account = FindAccount(accounts, record.CashAccountId, record.CashAccountCode)
                ?? FindAccountByName(accounts, record.CashAccountName, CashParentAccountId);

            if (account != null)
            {
                record.CashAccountId = account.Id;
                record.CashAccountCode = account.AccountCode;
                record.CashAccountName = account.ArabicName;
                return account;
            }

            var linkedCashBanks = _linkedAccountingSyncService.SyncCashBanks();
            var match = linkedCashBanks.FirstOrDefault(x =>
                (!string.IsNullOrWhiteSpace(record.CashAccountCode) && string.Equals(x.AccountCode, record.CashAccountCode, StringComparison.OrdinalIgnoreCase))
                || (!string.IsNullOrWhiteSpace(record.CashAccountName) && string.Equals(x.ArabicName, record.CashAccountName, StringComparison.OrdinalIgnoreCase))
                || (!string.IsNullOrWhiteSpace(record.CashAccountId) && string.Equals(x.Id, record.CashAccountId, StringComparison.OrdinalIgnoreCase)));

            if (match != null)
            {
                account = FindAccount(accounts, null, match.AccountCode)
                    ?? FindAccountByName(accounts, match.ArabicName, CashParentAccountId);

                if (account != null)
                {
                    record.CashAccountId = account.Id;
                    record.CashAccountCode = account.AccountCode;
                    record.CashAccountName = account.ArabicName;
                    return account;
                }
            }

            return null;
        }

        private AccountingAccount? EnsureTaxAccountFromServer(List<AccountingAccount> accounts, TaxRecord? tax)
        {
            // Null, the no-tax label and rates of zero or less return null without looking
            // anything up or creating an account.
            if (tax == null || string.Equals(tax.ArabicName, "بدون ضريبة", StringComparison.OrdinalIgnoreCase) || tax.Rate <= 0)
            {
                return null;
            }

            // Match the tax record by explicit account code/name first, then by the real tax group name.
            var account = FindAccount(accounts, null, tax.AccountCode)
                ?? FindAccountByName(accounts, tax.ArabicName, "taxes")
                ?? FindAccountByName(accounts, tax.EnglishName, "taxes")
                ?? FindTaxAccountByFlexibleName(accounts, tax.ArabicName)
                ?? FindTaxAccountByFlexibleName(accounts, tax.EnglishName);

            // With no match, a sub-account is created under taxes, named after the tax's Arabic
            // name, or the default value-added-tax label when that is blank, with the English name
            // when one is present.
            if (account == null)
            {
                // Default named server tax = ضريبة القيمة المضافة تحت حساب الضرائب.
                var defaultName = string.IsNullOrWhiteSpace(tax.ArabicName) ? "ضريبة القيمة المضافة" : tax.ArabicName;
                account = _chartService.CreateLinkedSubAccount(accounts, "taxes", defaultName, string.IsNullOrWhiteSpace(tax.EnglishName) ? defaultName : tax.EnglishName);
            }

            // A resolved account whose code differs from the tax's is written to the in-memory
            // TaxRecord and, when a stored tax matches by id, by Arabic name, or by the same
            // positive rate and a value-added-tax name, to taxes.json as well.
            if (account != null && !string.Equals(tax.AccountCode, account.AccountCode, StringComparison.OrdinalIgnoreCase))
            {
                tax.AccountCode = account.AccountCode;
                var taxes = _storeService.LoadList<TaxRecord>(TaxesFileName);
                var saved = taxes.FirstOrDefault(x =>
                    (!string.IsNullOrWhiteSpace(tax.Id) && string.Equals(x.Id, tax.Id, StringComparison.OrdinalIgnoreCase)) ||
                    (!string.IsNullOrWhiteSpace(tax.ArabicName) && string.Equals(x.ArabicName, tax.ArabicName, StringComparison.OrdinalIgnoreCase)) ||
                    (tax.Rate > 0 && x.Rate == tax.Rate && NormalizeArabicText(x.ArabicName).Contains("القيمه المضافه")));

                if (saved != null)
                {
                    saved.AccountCode = account.AccountCode;
                    _storeService.SaveList(TaxesFileName, taxes);
                }
            }

            return account;
        }
        /// <summary>
        /// Cascade, first hit wins: exact tax id, equal normalized name, normalized name containing
        /// the line's name, equal positive rate, then any positive-rate tax whose normalized name
        /// contains the value-added-tax text. A line carrying only TaxRate 14 therefore picks the
        /// first tax of rate 14.
        /// </summary>
        private static TaxRecord? ResolveLineTaxFromServer(List<TaxRecord> taxes, SalesInvoiceLineRecord line)
        {
            return taxes.FirstOrDefault(x => !string.IsNullOrWhiteSpace(line.TaxId) && string.Equals(x.Id, line.TaxId, StringComparison.OrdinalIgnoreCase))
                ?? taxes.FirstOrDefault(x => !string.IsNullOrWhiteSpace(line.TaxName) && NormalizeArabicText(x.ArabicName) == NormalizeArabicText(line.TaxName))
                ?? taxes.FirstOrDefault(x => !string.IsNullOrWhiteSpace(line.TaxName) && NormalizeArabicText(x.ArabicName).Contains(NormalizeArabicText(line.TaxName)))
                ?? taxes.FirstOrDefault(x => line.TaxRate > 0 && x.Rate == line.TaxRate)
                ?? taxes.FirstOrDefault(x => x.Rate > 0 && NormalizeArabicText(x.ArabicName).Contains("القيمه المضافه"));
        }

        /// <summary>
        /// Loose match for tax accounts: a leaf that is under taxes, or whose normalized Arabic
        /// name holds the folded tax word, and whose names contain the given name or are contained
        /// in it. A blank name returns null.
        /// </summary>
        private static AccountingAccount? FindTaxAccountByFlexibleName(List<AccountingAccount> accounts, string? name)
        {
            var normalized = NormalizeArabicText(name);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return null;
            }

            return accounts.FirstOrDefault(x => string.Equals(x.AccountType, "فرعي", StringComparison.OrdinalIgnoreCase)
                && (IsAccountUnderParent(accounts, x, "taxes")
                    || NormalizeArabicText(x.ArabicName).Contains("ضريبه"))
                && (NormalizeArabicText(x.ArabicName).Contains(normalized)
                    || normalized.Contains(NormalizeArabicText(x.ArabicName))
                    || NormalizeArabicText(x.EnglishName).Contains(normalized)));
        }

        /// <summary>
        /// Resolution order: the record's customer account code, the synced customer's account code
        /// or its name under customers, an existing leaf directly under customers with the customer
        /// name, a new sub-account for a non-blank name, and finally the cash-customer account by
        /// id or code 1020201.
        /// </summary>
        private AccountingAccount? EnsureCustomerAccount(List<AccountingAccount> accounts, SalesInvoiceRecord record)
        {
            AccountingAccount? account = null;
            if (!string.IsNullOrWhiteSpace(record.CustomerAccountCode))
            {
                account = FindAccount(accounts, null, record.CustomerAccountCode);
                if (account != null)
                {
                    return account;
                }
            }

            var linkedCustomers = _linkedAccountingSyncService.SyncCustomers();
            var customer = linkedCustomers.FirstOrDefault(x =>
                (!string.IsNullOrWhiteSpace(record.CustomerId) && string.Equals(x.Id, record.CustomerId, StringComparison.OrdinalIgnoreCase))
                || (!string.IsNullOrWhiteSpace(record.CustomerName) && string.Equals(x.ArabicName, record.CustomerName, StringComparison.OrdinalIgnoreCase)));

            if (customer != null)
            {
                account = FindAccount(accounts, null, customer.AccountCode) ?? FindAccountByName(accounts, customer.ArabicName, "customers");
                if (account != null)
                {
                    record.CustomerAccountCode = account.AccountCode;
                    return account;
                }
            }

            // Only direct children of customers are searched here, unlike FindAccountByName, which
            // accepts any depth.
            var existing = accounts.FirstOrDefault(x =>
                string.Equals(x.ParentId, "customers", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(x.AccountType, "فرعي", StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrWhiteSpace(record.CustomerName) &&
                string.Equals(x.ArabicName, record.CustomerName, StringComparison.OrdinalIgnoreCase));

            if (existing != null)
            {
                record.CustomerAccountCode = existing.AccountCode;
                // The found code is stored on the synced customer only when it had none, so an
                // existing code on that customer is left as it is.
                if (customer != null && string.IsNullOrWhiteSpace(customer.AccountCode))
                {
                    customer.AccountCode = existing.AccountCode;
                    _storeService.SaveList("customers.json", linkedCustomers);
                }
                return existing;
            }

            if (!string.IsNullOrWhiteSpace(record.CustomerName))
            {
                // The new account's code is written to the record and, when a synced customer
                // matched, saved to customers.json.
                var created = _chartService.CreateLinkedSubAccount(accounts, "customers", record.CustomerName, string.Empty);
                record.CustomerAccountCode = created.AccountCode;
                if (customer != null)
                {
                    customer.AccountCode = created.AccountCode;
                    _storeService.SaveList("customers.json", linkedCustomers);
                }
                return created;
            }

            // Reached only when the customer name is blank; a null result here makes Save throw.
            return FindAccount(accounts, "cash-customer", "1020201");
        }

        /// <summary>
        /// Sums stock cost from item master costs: service and add-on lines cost nothing, lines
        /// whose item is missing are skipped, bundles are costed through their components, and a
        /// non-positive BaseUnitCost counts as 1.
        /// </summary>
        private static decimal CalculateCostOfGoodsSold(SalesInvoiceRecord record, List<ItemRecord> itemRecords)
        {
            var total = 0m;

            foreach (var line in record.Lines)
            {
                var item = itemRecords.FirstOrDefault(x => x.Id == line.ItemId);
                if (item == null)
                {
                    continue;
                }

                if (string.Equals(line.ItemType, "خدمة", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(line.ItemType, "إضافات", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Bundle cost must come from component items, not from an undefined bundle base cost.
                if (string.Equals(line.ItemType, "تجميعي", StringComparison.OrdinalIgnoreCase)
                    && item.BundleComponents != null
                    && item.BundleComponents.Count > 0)
                {
                    var bundlesSold = line.BaseQuantity / 1m;

                    foreach (var component in item.BundleComponents)
                    {
                        var componentItem = itemRecords.FirstOrDefault(x => x.Id == component.ItemId);
                        if (componentItem == null)
                        {
                            continue;
                        }

                        var componentUnit = componentItem.Units.FirstOrDefault(x => x.UnitId == component.UnitId)
                            ?? componentItem.Units.OrderBy(x => x.Factor <= 0 ? 1m : x.Factor).FirstOrDefault();

                        // A missing unit counts as factor 1 here; 2 bundles of 3 units at factor 4
                        // and base cost 2.5 add 2.5 x 24 = 60.
                        var componentFactor = componentUnit?.Factor <= 0 ? 1m : (componentUnit?.Factor ?? 1m);
                        var baseCost = componentItem.BaseUnitCost <= 0 ? 1m : componentItem.BaseUnitCost;

                        total += baseCost * (bundlesSold * component.Quantity * componentFactor);
                    }

                    continue;
                }

                var unitCost = item.BaseUnitCost <= 0 ? 1m : item.BaseUnitCost;
                // Plain lines cost BaseQuantity times base cost, e.g. 24 x 1.5 = 36.
                total += unitCost * line.BaseQuantity;
            }

            return total;
        }

        /// <summary>
        /// A leaf is an account whose AccountType equals the sub-account value compared here.
        /// </summary>
        private static bool IsLeafAccount(AccountingAccount account)
        {
            return string.Equals(account.AccountType, "فرعي", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Depth-first: each child is followed by all of its descendants before its next sibling.
        /// Parent ids are compared with ==, which is case-sensitive, unlike IsAccountUnderParent.
        /// </summary>
        private static List<AccountingAccount> GetDescendants(List<AccountingAccount> accounts, string parentId)
        {
            var result = new List<AccountingAccount>();
            var direct = accounts.Where(account => account.ParentId == parentId).ToList();

            foreach (var account in direct)
            {
                result.Add(account);
                result.AddRange(GetDescendants(accounts, account.Id));
            }

            return result;
        }

        private static AccountingAccount? ResolveAllowedDiscountAccount(List<AccountingAccount> accounts)
        {
            // Code 60101 is tried first; the allowed-discount id or code 60301 is used only when
            // that fails.
            return FindAccount(accounts, null, "60101")
                ?? FindAccount(accounts, AllowedDiscountAccountId, "60301");
        }

        /// <summary>
        /// The first account matching the id or the code, ignoring case, wins; a blank id or code
        /// matches nothing, so both blank returns null.
        /// </summary>
        private static AccountingAccount? FindAccount(List<AccountingAccount> accounts, string? id, string? code)
        {
            return accounts.FirstOrDefault(x =>
                (!string.IsNullOrWhiteSpace(id) && string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase))
                || (!string.IsNullOrWhiteSpace(code) && string.Equals(x.AccountCode, code, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// Matches leaf accounts only, by normalized Arabic or English name, optionally limited to
        /// accounts at any depth below parentId.
        /// </summary>
        private static AccountingAccount? FindAccountByName(List<AccountingAccount> accounts, string? name, string? parentId = null)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return null;
            }

            var normalizedName = NormalizeArabicText(name);
            return accounts.FirstOrDefault(x =>
                (string.IsNullOrWhiteSpace(parentId) || IsAccountUnderParent(accounts, x, parentId))
                && string.Equals(x.AccountType, "فرعي", StringComparison.OrdinalIgnoreCase)
                && (NormalizeArabicText(x.ArabicName) == normalizedName || NormalizeArabicText(x.EnglishName) == normalizedName));
        }

        /// <summary>
        /// Walks parent links upward, comparing ignoring case, starting from the account's own
        /// parent, so an account is not counted as under itself. It stops with false at a blank
        /// parent id or at an id no account has.
        /// </summary>
        private static bool IsAccountUnderParent(List<AccountingAccount> accounts, AccountingAccount account, string parentId)
        {
            var currentParentId = account.ParentId;

            while (!string.IsNullOrWhiteSpace(currentParentId))
            {
                if (string.Equals(currentParentId, parentId, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                currentParentId = accounts.FirstOrDefault(x => string.Equals(x.Id, currentParentId, StringComparison.OrdinalIgnoreCase))?.ParentId;
            }

            return false;
        }

        /// <summary>
        /// Folds common Arabic letter variants so names compare loosely: alef forms become bare
        /// alef, taa marbuta becomes haa and alef maqsura becomes yaa, then the text is trimmed and
        /// lowercased invariantly. Literals compared against its output, such as the tax word, are
        /// therefore written in the folded form.
        /// </summary>
        private static string NormalizeArabicText(string? value)
        {
            return (value ?? string.Empty)
                .Replace("أ", "ا")
                .Replace("إ", "ا")
                .Replace("آ", "ا")
                .Replace("ة", "ه")
                .Replace("ى", "ي")
                .Trim()
                .ToLowerInvariant();
        }

        /// <summary>
        /// Keeps the two recognised invoice types after trimming; anything else, including null or
        /// blank, becomes the default sales-invoice label.
        /// </summary>
        private static string NormalizeInvoiceType(string? invoiceType)
        {
            return (invoiceType ?? string.Empty).Trim() switch
            {
                "نقطة بيع" => "نقطة بيع",
                "مبيعات مطعم" => "مبيعات مطعم",
                _ => "فاتورة مبيعات"
            };
        }
    }
}

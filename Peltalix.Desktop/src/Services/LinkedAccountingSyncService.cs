/*
 * Keeps local master lists (customers, suppliers, stores, taxes, cash and bank accounts, expense
 * types, delivery apps, employees) in step with the chart of accounts. Each public Sync method
 * follows the same path: it loads the chart and one JSON list, picks the sub-type accounts under a
 * fixed parent Id, and updates or appends matching records. It then removes duplicates, saves the
 * list and returns a sorted copy. Expense types and employees also work the other way: any named
 * record without a matching account gets a new sub-account from CreateLinkedSubAccount. Duplicate
 * removal reads properties by name through reflection, so one generic routine serves every record
 * type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Peltalix.Desktop.Models;

namespace Peltalix.Desktop.Services;

public sealed class LinkedAccountingSyncService
{
    /// <summary>
    /// Used both to read the chart and, for expense types and employees, to add sub-accounts to it.
    /// </summary>
    private readonly ChartOfAccountsService _chartService = new();
    /// <summary>
    /// Reads and writes each master list by file name; every Sync call loads its list afresh and
    /// saves it back before returning.
    /// </summary>
    private readonly LocalDataStoreService _storeService = new();

    /// <summary>
    /// Pulls each direct sub-account under "customers" into customers.json. A chart account already
    /// matched by a record only fills that record's blank fields, so local edits survive.
    /// </summary>
    public List<CustomerRecord> SyncCustomers()
    {
        var accounts = _chartService.Load();
        var customers = _storeService.LoadList<CustomerRecord>("customers.json");
        var childAccounts = GetDirectChildren(accounts, "customers");
        foreach (var account in childAccounts)
        {
            // The first record whose trimmed code matches (ignoring case), or whose normalized
            // Arabic name matches, is taken. A renamed local record with the same code still
            // links.
            var existing = customers.FirstOrDefault(x => SameAccountOrName(x.AccountCode, x.ArabicName, account.AccountCode, account.ArabicName));
            if (existing is not null)
            {
                FillLinkedParty(existing, account);
                continue;
            }

            // New customers get no Code here, unlike stores, cash banks and the other coded lists.
            customers.Add(new CustomerRecord
            {
                ArabicName = account.ArabicName,
                EnglishName = account.EnglishName,
                AccountCode = account.AccountCode,
                AddedDate = DateTime.Now.ToString("yyyy-MM-dd"),
                AddedTime = DateTime.Now.ToString("HH:mm:ss"),
                AddedBy = "من الدليل المحاسبي"
            });
        }

        // Runs after additions so a new record and an older one that share a normalized name
        // collapse into the higher-scoring one before saving.
        customers = DeduplicateMasterRecords(customers);
        _storeService.SaveList("customers.json", customers);
        // The saved file keeps deduplicated insertion order; only the returned list is sorted, by
        // code as a string, so "10" comes before "9".
        return customers.OrderBy(x => x.AccountCode).ThenBy(x => x.ArabicName).ToList();
    }

    /// <summary>
    /// Same flow as SyncCustomers, applied to the "suppliers" parent and suppliers.json.
    /// </summary>
    public List<SupplierRecord> SyncSuppliers()
    {
        var accounts = _chartService.Load();
        var suppliers = _storeService.LoadList<SupplierRecord>("suppliers.json");
        var childAccounts = GetDirectChildren(accounts, "suppliers");
        foreach (var account in childAccounts)
        {
            var existing = suppliers.FirstOrDefault(x => SameAccountOrName(x.AccountCode, x.ArabicName, account.AccountCode, account.ArabicName));
            if (existing is not null)
            {
                FillLinkedParty(existing, account);
                continue;
            }

            suppliers.Add(new SupplierRecord
            {
                ArabicName = account.ArabicName,
                EnglishName = account.EnglishName,
                AccountCode = account.AccountCode,
                AddedDate = DateTime.Now.ToString("yyyy-MM-dd"),
                AddedTime = DateTime.Now.ToString("HH:mm:ss"),
                AddedBy = "من الدليل المحاسبي"
            });
        }

        suppliers = DeduplicateMasterRecords(suppliers);
        _storeService.SaveList("suppliers.json", suppliers);
        return suppliers.OrderBy(x => x.AccountCode).ThenBy(x => x.ArabicName).ToList();
    }

    /// <summary>
    /// Same flow for the "stores" parent, except that new records also receive a generated Code.
    /// </summary>
    public List<StoreRecord> SyncStores()
    {
        var accounts = _chartService.Load();
        var stores = _storeService.LoadList<StoreRecord>("stores.json");
        var childAccounts = GetDirectChildren(accounts, "stores");
        foreach (var account in childAccounts)
        {
            var existing = stores.FirstOrDefault(x => SameAccountOrName(x.AccountCode, x.ArabicName, account.AccountCode, account.ArabicName));
            if (existing is not null)
            {
                // Besides blank names and code, this sets a blank Code to the fixed value "0001".
                FillLinkedStore(existing, account);
                continue;
            }

            stores.Add(new StoreRecord
            {
                Code = LocalDataStoreService.NextCode(stores.Select(x => x.Code), 4),
                ArabicName = account.ArabicName,
                EnglishName = account.EnglishName,
                AccountCode = account.AccountCode,
                AddedDate = DateTime.Now.ToString("yyyy-MM-dd"),
                AddedTime = DateTime.Now.ToString("HH:mm:ss"),
                AddedBy = "من الدليل المحاسبي"
            });
        }

        stores = DeduplicateMasterRecords(stores);
        _storeService.SaveList("stores.json", stores);
        return stores.OrderBy(x => x.AccountCode).ThenBy(x => x.ArabicName).ToList();
    }

    /// <summary>
    /// Same flow for the "taxes" parent and taxes.json, with no Code assigned.
    /// </summary>
    public List<TaxRecord> SyncTaxes()
    {
        var accounts = _chartService.Load();
        var taxes = _storeService.LoadList<TaxRecord>("taxes.json");
        var childAccounts = GetDirectChildren(accounts, "taxes");
        foreach (var account in childAccounts)
        {
            var existing = taxes.FirstOrDefault(x => SameAccountOrName(x.AccountCode, x.ArabicName, account.AccountCode, account.ArabicName));
            if (existing is not null)
            {
                FillLinkedTax(existing, account);
                continue;
            }

            taxes.Add(new TaxRecord
            {
                ArabicName = account.ArabicName,
                EnglishName = account.EnglishName,
                AccountCode = account.AccountCode,
                AddedDate = DateTime.Now.ToString("yyyy-MM-dd"),
                AddedTime = DateTime.Now.ToString("HH:mm:ss"),
                AddedBy = "من الدليل المحاسبي"
            });
        }

        taxes = DeduplicateMasterRecords(taxes);
        _storeService.SaveList("taxes.json", taxes);
        return taxes.OrderBy(x => x.AccountCode).ThenBy(x => x.ArabicName).ToList();
    }

    public List<CashBankRecord> SyncCashBanks()
    {
        var accounts = _chartService.Load();
        var cashBanks = _storeService.LoadList<CashBankRecord>("cashbanks.json");
        // The parent Id here is "cash-equivalent", so only its direct sub-accounts become cash and
        // bank records.
        var childAccounts = GetDirectChildren(accounts, "cash-equivalent");
        foreach (var account in childAccounts)
        {
            var existing = cashBanks.FirstOrDefault(x => SameAccountOrName(x.AccountCode, x.ArabicName, account.AccountCode, account.ArabicName));
            if (existing is not null)
            {
                // Like the store filler, this also puts "0001" into a blank Code.
                FillLinkedCashBank(existing, account);
                continue;
            }

            cashBanks.Add(new CashBankRecord
            {
                Code = LocalDataStoreService.NextCode(cashBanks.Select(x => x.Code), 4),
                ArabicName = account.ArabicName,
                EnglishName = account.EnglishName,
                AccountCode = account.AccountCode,
                AddedDate = DateTime.Now.ToString("yyyy-MM-dd"),
                AddedTime = DateTime.Now.ToString("HH:mm:ss"),
                AddedBy = "من الدليل المحاسبي"
            });
        }

        cashBanks = DeduplicateMasterRecords(cashBanks);
        _storeService.SaveList("cashbanks.json", cashBanks);
        return cashBanks.OrderBy(x => x.AccountCode).ThenBy(x => x.ArabicName).ToList();
    }

    /// <summary>
    /// Two-way sync for expense types. The first pass pulls sub-accounts from anywhere under
    /// "operating-expenses". The second gives every named record without such an account a new
    /// sub-account.
    /// </summary>
    public List<ExpenseTypeRecord> SyncExpenseTypes()
    {
        var accounts = _chartService.Load();
        var records = _storeService.LoadList<ExpenseTypeRecord>("expense-types.json");
        // Descendants at any depth are included. For a leaf under a group under
        // "operating-expenses", the leaf is kept and the group is dropped by the type filter.
        var childAccounts = GetAccountDescendants(accounts, "operating-expenses")
            .Where(account => account.AccountType == "فرعي")
            .ToList();

        foreach (var account in childAccounts)
        {
            // Matching here is by exact AccountCode only, with no name fallback or trimming.
            var existing = records.FirstOrDefault(x => x.AccountCode == account.AccountCode);
            if (existing is null)
            {
                records.Add(new ExpenseTypeRecord
                {
                    Code = LocalDataStoreService.NextCode(records.Select(x => x.Code), 4),
                    ArabicName = account.ArabicName,
                    EnglishName = account.EnglishName,
                    AccountCode = account.AccountCode,
                    AddedDate = DateTime.Now.ToString("yyyy-MM-dd"),
                    AddedTime = DateTime.Now.ToString("HH:mm:ss"),
                    AddedBy = "من الدليل المحاسبي"
                });
                continue;
            }

            // Unlike the fill-blank-only helpers, the chart's names overwrite the local ones here.
            existing.ArabicName = account.ArabicName;
            existing.EnglishName = account.EnglishName;
        }

        // ToList takes a snapshot, so the loop is not affected when records are changed inside it.
        // Records with blank Arabic names never get an account.
        foreach (var record in records.Where(x => !string.IsNullOrWhiteSpace(x.ArabicName)).ToList())
        {
            // A record counts as linked only if its code is among the sub-accounts collected
            // before this loop. A code that points elsewhere in the chart leads to a new account.
            if (!string.IsNullOrWhiteSpace(record.AccountCode) &&
                childAccounts.Any(x => x.AccountCode == record.AccountCode))
            {
                continue;
            }

            // The English name falls back to the Arabic one when blank.
            var account = _chartService.CreateLinkedSubAccount(
                accounts,
                "operating-expenses",
                record.ArabicName,
                string.IsNullOrWhiteSpace(record.EnglishName) ? record.ArabicName : record.EnglishName);
            record.AccountCode = account.AccountCode;
        }

        records = DeduplicateMasterRecords(records);
        _storeService.SaveList("expense-types.json", records);
        return records.OrderBy(x => x.AccountCode).ThenBy(x => x.ArabicName).ToList();
    }

    /// <summary>
    /// Add-only sync. Records already matched by exact AccountCode are left unchanged, including
    /// their names.
    /// </summary>
    public List<DeliveryAppRecord> SyncDeliveryApps()
    {
        var accounts = _chartService.Load();
        var records = _storeService.LoadList<DeliveryAppRecord>("delivery-apps.json");
        var childAccounts = GetDirectChildren(accounts, "delivery-apps");
        foreach (var account in childAccounts)
        {
            if (records.Any(x => x.AccountCode == account.AccountCode))
                continue;

            records.Add(new DeliveryAppRecord
            {
                Code = LocalDataStoreService.NextCode(records.Select(x => x.Code), 4),
                ArabicName = account.ArabicName,
                EnglishName = account.EnglishName,
                AccountCode = account.AccountCode,
                AddedDate = DateTime.Now.ToString("yyyy-MM-dd"),
                AddedTime = DateTime.Now.ToString("HH:mm:ss"),
                AddedBy = "من الدليل المحاسبي"
            });
        }

        records = DeduplicateMasterRecords(records);
        _storeService.SaveList("delivery-apps.json", records);
        return records.OrderBy(x => x.AccountCode).ThenBy(x => x.ArabicName).ToList();
    }

    /// <summary>
    /// Reverses the expense-type order. Records get accounts first, and then the chart is pulled
    /// back into the records.
    /// </summary>
    public List<EmployeeRecord> SyncEmployees()
    {
        var accounts = _chartService.Load();
        var records = _storeService.LoadList<EmployeeRecord>("employees.json");
        var childAccounts = GetDirectChildren(accounts, "salaries");

        // Only records with a non-blank Arabic name take part; the snapshot keeps the loop stable.
        foreach (var record in records.Where(x => !string.IsNullOrWhiteSpace(x.ArabicName)).ToList())
        {
            // A record whose code is not a current direct child of "salaries", including a blank
            // code, is given a new account.
            if (!string.IsNullOrWhiteSpace(record.AccountCode) &&
                childAccounts.Any(x => x.AccountCode == record.AccountCode))
            {
                continue;
            }

            var account = _chartService.CreateLinkedSubAccount(
                accounts,
                "salaries",
                record.ArabicName,
                string.IsNullOrWhiteSpace(record.EnglishName) ? record.ArabicName : record.EnglishName);
            record.AccountCode = account.AccountCode;
            // Re-selecting from the same accounts list after each creation lets later iterations
            // and the second loop see any account the call added to that list.
            childAccounts = GetDirectChildren(accounts, "salaries");
        }

        foreach (var account in childAccounts)
        {
            // An account created above is found here by its code, so only its names are refreshed
            // rather than a second employee being added.
            var existing = records.FirstOrDefault(x => x.AccountCode == account.AccountCode);
            if (existing is null)
            {
                records.Add(new EmployeeRecord
                {
                    Code = LocalDataStoreService.NextCode(records.Select(x => x.Code), 4),
                    ArabicName = account.ArabicName,
                    EnglishName = account.EnglishName,
                    AccountCode = account.AccountCode,
                    AddedDate = DateTime.Now.ToString("yyyy-MM-dd"),
                    AddedTime = DateTime.Now.ToString("HH:mm:ss"),
                    AddedBy = "من الدليل المحاسبي"
                });
                continue;
            }

            // Chart names overwrite the employee's names for every linked account.
            existing.ArabicName = account.ArabicName;
            existing.EnglishName = account.EnglishName;
        }

        records = DeduplicateMasterRecords(records);
        _storeService.SaveList("employees.json", records);
        return records.OrderBy(x => x.AccountCode).ThenBy(x => x.ArabicName).ToList();
    }

    /// <summary>
    /// A list of 0 or 1 items is returned as the same instance; otherwise a new list is built with
    /// one survivor per key. Keys are compared ignoring case, and output order follows the first
    /// appearance of each key.
    /// </summary>
    private static List<T> DeduplicateMasterRecords<T>(List<T> records)
    {
        if (records.Count <= 1)
            return records;

        // Within a group the highest score wins. Ties go to the smaller AccountCode string, then
        // the smaller Id string.
        return records
            .GroupBy(BuildMasterRecordDedupKey, StringComparer.OrdinalIgnoreCase)
            .Select(group => group
                .OrderByDescending(CalculateMasterRecordScore)
                .ThenBy(item => GetStringProperty(item, "AccountCode"))
                .ThenBy(item => GetStringProperty(item, "Id"))
                .First())
            .ToList();
    }

    /// <summary>
    /// The first non-blank of these becomes the key: normalized Arabic name, then account code,
    /// then Code, then Id. Because the name comes first, two records with the same name but
    /// different account codes merge.
    /// </summary>
    private static string BuildMasterRecordDedupKey<T>(T record)
    {
        var arabicName = LocalDataStoreService.NormalizeArabicIdentity(GetStringProperty(record, "ArabicName"));
        if (!string.IsNullOrWhiteSpace(arabicName))
            return "name:" + arabicName;

        var accountCode = GetStringProperty(record, "AccountCode");
        if (!string.IsNullOrWhiteSpace(accountCode))
            return "account:" + accountCode.Trim().ToLowerInvariant();

        var code = GetStringProperty(record, "Code");
        if (!string.IsNullOrWhiteSpace(code))
            return "code:" + code.Trim().ToLowerInvariant();

        var id = GetStringProperty(record, "Id");
        // A record with none of the four gets a fresh random GUID, so it never groups with
        // anything and is always kept.
        return string.IsNullOrWhiteSpace(id) ? Guid.NewGuid().ToString("N") : "id:" + id.Trim().ToLowerInvariant();
    }

    /// <summary>
    /// Weights favour records carrying identity data. A record of a type without a given property
    /// scores 0 for it, since the lookup returns an empty string.
    /// </summary>
    private static int CalculateMasterRecordScore<T>(T record)
    {
        var score = 0;

        if (!string.IsNullOrWhiteSpace(GetStringProperty(record, "TaxNumber"))) score += 1000;
        if (!string.IsNullOrWhiteSpace(GetStringProperty(record, "TaxCard"))) score += 700;
        if (!string.IsNullOrWhiteSpace(GetStringProperty(record, "CommercialRegister"))) score += 600;
        if (!string.IsNullOrWhiteSpace(GetStringProperty(record, "AccountCode"))) score += 500;
        if (!string.IsNullOrWhiteSpace(GetStringProperty(record, "Phone"))) score += 100;
        if (!string.IsNullOrWhiteSpace(GetStringProperty(record, "Address"))) score += 100;

        // Adds 1 for every public property whose ToString is non-blank. Numbers and booleans
        // always count, e.g. 0 gives "0". Example: TaxNumber plus AccountCode plus 5 filled
        // properties gives 1000 + 500 + 5 = 1505.
        score += typeof(T).GetProperties().Count(property => !string.IsNullOrWhiteSpace(property.GetValue(record)?.ToString()));
        return score;
    }

    private static string GetStringProperty<T>(T record, string propertyName)
    {
        // The property is looked up on the static type T. A missing property or a null value
        // yields an empty string, never null.
        var property = typeof(T).GetProperty(propertyName);
        return property?.GetValue(record)?.ToString() ?? string.Empty;
    }

    /// <summary>
    /// Code is checked first, and only when the existing code is non-blank. A null incoming code
    /// then fails the Equals test. Failing that, names must normalize to the same non-blank value.
    /// </summary>
    private static bool SameAccountOrName(string existingAccountCode, string existingArabicName, string accountCode, string arabicName)
    {
        if (!string.IsNullOrWhiteSpace(existingAccountCode) &&
            string.Equals(existingAccountCode.Trim(), accountCode?.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var existingName = LocalDataStoreService.NormalizeArabicIdentity(existingArabicName);
        var name = LocalDataStoreService.NormalizeArabicIdentity(arabicName);
        return !string.IsNullOrWhiteSpace(existingName) && existingName == name;
    }

    /// <summary>
    /// Only blank fields are filled, so a non-blank local name or code always wins over the chart.
    /// </summary>
    private static void FillLinkedParty(CustomerRecord record, AccountingAccount account)
    {
        if (string.IsNullOrWhiteSpace(record.ArabicName)) record.ArabicName = account.ArabicName;
        if (string.IsNullOrWhiteSpace(record.EnglishName)) record.EnglishName = account.EnglishName;
        if (string.IsNullOrWhiteSpace(record.AccountCode)) record.AccountCode = account.AccountCode;
    }

    private static void FillLinkedParty(SupplierRecord record, AccountingAccount account)
    {
        if (string.IsNullOrWhiteSpace(record.ArabicName)) record.ArabicName = account.ArabicName;
        if (string.IsNullOrWhiteSpace(record.EnglishName)) record.EnglishName = account.EnglishName;
        if (string.IsNullOrWhiteSpace(record.AccountCode)) record.AccountCode = account.AccountCode;
    }

    private static void FillLinkedStore(StoreRecord record, AccountingAccount account)
    {
        if (string.IsNullOrWhiteSpace(record.Code)) record.Code = "0001";
        if (string.IsNullOrWhiteSpace(record.ArabicName)) record.ArabicName = account.ArabicName;
        if (string.IsNullOrWhiteSpace(record.EnglishName)) record.EnglishName = account.EnglishName;
        if (string.IsNullOrWhiteSpace(record.AccountCode)) record.AccountCode = account.AccountCode;
    }

    private static void FillLinkedCashBank(CashBankRecord record, AccountingAccount account)
    {
        if (string.IsNullOrWhiteSpace(record.Code)) record.Code = "0001";
        if (string.IsNullOrWhiteSpace(record.ArabicName)) record.ArabicName = account.ArabicName;
        if (string.IsNullOrWhiteSpace(record.EnglishName)) record.EnglishName = account.EnglishName;
        if (string.IsNullOrWhiteSpace(record.AccountCode)) record.AccountCode = account.AccountCode;
    }

    private static void FillLinkedTax(TaxRecord record, AccountingAccount account)
    {
        if (string.IsNullOrWhiteSpace(record.ArabicName)) record.ArabicName = account.ArabicName;
        if (string.IsNullOrWhiteSpace(record.EnglishName)) record.EnglishName = account.EnglishName;
        if (string.IsNullOrWhiteSpace(record.AccountCode)) record.AccountCode = account.AccountCode;
    }

    /// <summary>
    /// Only one level is searched: accounts whose ParentId equals the given Id and whose type
    /// equals the fixed sub-account value, sorted by AccountCode.
    /// </summary>
    private static List<AccountingAccount> GetDirectChildren(List<AccountingAccount> accounts, string parentId)
    {
        return accounts
            .Where(x => x.ParentId == parentId && x.AccountType == "فرعي")
            .OrderBy(x => x.AccountCode)
            .ToList();
    }

    /// <summary>
    /// Walks the whole subtree depth-first, with each parent placed before its own children and
    /// siblings in account-code order. Every level is matched on the parent's Id, which is what
    /// ParentId holds.
    /// </summary>
    private static List<AccountingAccount> GetAccountDescendants(List<AccountingAccount> accounts, string parentId)
    {
        // No type filter is applied at this level; group accounts are kept so their children can
        // be walked, and callers filter afterwards.
        var children = accounts
            .Where(x => x.ParentId == parentId)
            .OrderBy(x => x.AccountCode)
            .ToList();

        var result = new List<AccountingAccount>();
        // Example: parent P with children A (code 1, child A1) and B (code 2) yields [A, A1, B].
        foreach (var child in children)
        {
            result.Add(child);
            result.AddRange(GetAccountDescendants(accounts, child.Id));
        }

        return result;
    }
}

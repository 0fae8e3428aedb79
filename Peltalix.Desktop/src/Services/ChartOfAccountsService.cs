/*
 * Keeps the chart of accounts as a list stored through LocalDataStoreService, and provides
 * queries, a display tree and edits over it. Load fills an empty store with fixed default
 * accounts. Otherwise it adds any missing base accounts, re-parents the children of the
 * "expense-types" node, renumbers codes and merges duplicate sub accounts, and it writes back only
 * when the serialized result changed. Codes are positional: a root gets one digit and each child
 * adds its two-digit place among its siblings, so codes change whenever the structure does. Edit
 * methods change the list and call Save, which renumbers and merges again; merged or shifted ids
 * and codes are passed to the store as replacement values.
 */
using System.Text.Json;
using Peltalix.Desktop.Models;

namespace Peltalix.Desktop.Services;

public sealed class ChartOfAccountsService
{
    private const string AccountsFileName = "chart-of-accounts.json";
    /// <summary>
    /// Used only for the before and after snapshots that Load compares; the file itself is written
    /// by SaveList.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly LocalDataStoreService _storeService = new();

    public ChartOfAccountsService()
    {
        AppPathsService.EnsureRequiredFolders();
    }

    public List<AccountingAccount> Load()
    {
        var accounts = _storeService.LoadList<AccountingAccount>(AccountsFileName);
        // An empty stored list is treated as a first run, so its snapshot is left empty because
        // defaults are always saved.
        var createdDefaults = accounts.Count == 0;
        var originalSnapshot = createdDefaults ? string.Empty : JsonSerializer.Serialize(accounts, JsonOptions);

        if (createdDefaults)
        {
            accounts = CreateDefaultAccounts();
        }
        else
        {
            // Order matters: base accounts are restored first so that "operating-expenses" exists
            // for the migration, and codes are assigned before the merge, which ranks duplicates
            // by code and records the current codes as old codes.
            EnsureRequiredBaseAccounts(accounts);
            MigrateExpenseTypesNode(accounts);
            EnsureAccountCodes(accounts);
            MergeDuplicateSubAccountsAndRedirectHistory(accounts);
        }

        var normalizedSnapshot = JsonSerializer.Serialize(accounts, JsonOptions);
        // Ordinal comparison of the indented JSON means any property change, a shifted code
        // included, causes a save, while an unchanged chart is not rewritten.
        if (createdDefaults || !string.Equals(originalSnapshot, normalizedSnapshot, StringComparison.Ordinal))
        {
            Save(accounts);
        }

        return accounts;
    }

    public void Save(List<AccountingAccount> accounts)
    {
        // Codes are set before the merge so that it records the current codes as the old values;
        // the last pass leaves the written list numbered to match its final shape.
        EnsureAccountCodes(accounts);
        MergeDuplicateSubAccountsAndRedirectHistory(accounts);
        EnsureAccountCodes(accounts);
        _storeService.SaveList(AccountsFileName, accounts);
    }

    public List<AccountingAccount> GetMainAccounts(List<AccountingAccount> accounts)
    {
        // Nested main accounts are included as well as roots. Sorting code strings puts each
        // parent before its children, e.g. "1", "101", "10101", "102".
        return accounts
            .Where(a => a.AccountType == "رئيسي")
            .OrderBy(a => a.AccountCode)
            .ToList();
    }

    public List<AccountingAccount> GetDeleteCandidates(List<AccountingAccount> accounts)
    {
        // DeleteState 0 marks a user-added account; defaults carry 1 and accounts with
        // transactions carry 2. CanDeleteAccount also requires every descendant to be deletable.
        return accounts
            .Where(a => a.DeleteState == 0 && CanDeleteAccount(accounts, a.Id))
            .OrderBy(a => a.AccountCode)
            .ToList();
    }

    public List<AccountTreeItem> BuildTree(List<AccountingAccount> accounts)
    {
        // Ids must be unique, because ToDictionary throws on a repeated key.
        var nodes = accounts.ToDictionary(
            account => account.Id,
            account => new AccountTreeItem
            {
                Id = account.Id,
                AccountCode = account.AccountCode,
                ArabicName = account.ArabicName,
                EnglishName = account.EnglishName,
                AccountType = account.AccountType,
                DeleteState = account.DeleteState
            });

        foreach (var account in accounts)
        {
            if (!string.IsNullOrWhiteSpace(account.ParentId) && nodes.TryGetValue(account.ParentId, out var parent))
            {
                parent.Children.Add(nodes[account.Id]);
            }
        }

        // Children were attached in list order; SortTree reorders every level by code before the
        // roots are taken.
        SortTree(nodes.Values);
        return accounts
            .Where(a => string.IsNullOrWhiteSpace(a.ParentId))
            .OrderBy(a => a.AccountCode)
            .Select(a => nodes[a.Id])
            .ToList();
    }

    public void AddAccount(List<AccountingAccount> accounts, string arabicName, string englishName, string accountType, string? parentId)
    {
        // Blank and whitespace parent ids become null, so they match the same duplicate key and
        // are stored alike.
        var normalizedParentId = string.IsNullOrWhiteSpace(parentId) ? null : parentId;
        // Works on freshly loaded and normalized data rather than on the passed list, and then
        // copies the result into the caller's list. The new account gets its code from Save, as
        // the last child of its parent: a sub added under operating expenses in the default chart
        // becomes "60307".
        var latestAccounts = Load();
        var duplicate = FindDuplicateAccount(latestAccounts, arabicName, englishName, accountType, normalizedParentId);
        if (duplicate is not null)
        {
            throw new InvalidOperationException($"الحساب موجود بالفعل بنفس الاسم داخل نفس الحساب الرئيسي: {duplicate.ArabicName}");
        }

        latestAccounts.Add(new AccountingAccount
        {
            ArabicName = arabicName.Trim(),
            EnglishName = englishName.Trim(),
            AccountType = accountType,
            ParentId = normalizedParentId,
            DeleteState = 0
        });

        Save(latestAccounts);
        accounts.Clear();
        accounts.AddRange(latestAccounts);
    }

    public AccountingAccount CreateLinkedSubAccount(List<AccountingAccount> accounts, string parentAccountId, string arabicName, string englishName)
    {
        var latestAccounts = Load();
        // Unlike AddAccount, a match is not an error: the existing account is returned, and the
        // caller's list is still refreshed.
        var duplicate = FindDuplicateAccount(latestAccounts, arabicName, englishName, "فرعي", parentAccountId);
        if (duplicate is not null)
        {
            accounts.Clear();
            accounts.AddRange(latestAccounts);
            return duplicate;
        }

        var newAccount = new AccountingAccount
        {
            ArabicName = arabicName.Trim(),
            EnglishName = englishName.Trim(),
            AccountType = "فرعي",
            ParentId = parentAccountId,
            DeleteState = 0
        };

        latestAccounts.Add(newAccount);
        Save(latestAccounts);

        accounts.Clear();
        accounts.AddRange(latestAccounts);
        return newAccount;
    }

    public AccountingAccount? FindById(List<AccountingAccount> accounts, string id)
    {
        return accounts.FirstOrDefault(a => a.Id == id);
    }

    public AccountingAccount? FindByArabicName(List<AccountingAccount> accounts, string arabicName)
    {
        // Returns the first match only, compared ordinally without regard to case.
        return accounts.FirstOrDefault(a => string.Equals(a.ArabicName, arabicName, StringComparison.OrdinalIgnoreCase));
    }

    public void UpdateAccountNames(List<AccountingAccount> accounts, string accountId, string arabicName, string englishName)
    {
        var account = accounts.First(a => a.Id == accountId);
        // The account itself is left out, so keeping its name or changing only its case does not
        // count as a clash. The account's current type and parent complete the key.
        var duplicate = FindDuplicateAccount(accounts.Where(a => a.Id != accountId).ToList(), arabicName, englishName, account.AccountType, account.ParentId);
        if (duplicate is not null)
        {
            throw new InvalidOperationException($"يوجد حساب آخر بنفس الاسم داخل نفس الحساب الرئيسي: {duplicate.ArabicName}");
        }

        account.ArabicName = arabicName.Trim();
        account.EnglishName = englishName.Trim();
        Save(accounts);
    }

    public bool CanDeleteAccount(List<AccountingAccount> accounts, string accountId)
    {
        // First throws if the id is absent. The result is true only when this account and every
        // descendant have DeleteState 0; a leaf with state 0 passes because All over no children
        // is true.
        var account = accounts.First(a => a.Id == accountId);
        if (account.DeleteState != 0)
        {
            return false;
        }

        var children = accounts.Where(a => a.ParentId == accountId).ToList();
        return children.All(child => CanDeleteAccount(accounts, child.Id));
    }

    public void DeleteAccountAndChildren(List<AccountingAccount> accounts, string accountId)
    {
        // The subtree is removed without checking DeleteState; that rule is applied in
        // CanDeleteAccount and GetDeleteCandidates. Save then renumbers the remaining siblings, so
        // removing electricity (60302) in the default chart makes water 60302.
        var ids = GetAccountAndDescendants(accounts, accountId);
        accounts.RemoveAll(a => ids.Contains(a.Id));
        Save(accounts);
    }

    public void MarkAccountHasTransactions(List<AccountingAccount> accounts, string accountId)
    {
        var account = accounts.FirstOrDefault(a => a.Id == accountId);
        if (account is null)
        {
            return;
        }

        // State 2 blocks deletion. It also adds to the account's completeness score in merges and
        // is passed to the keeper through Math.Max. An unknown id is ignored.
        account.DeleteState = 2;
        Save(accounts);
    }

    private static HashSet<string> GetAccountAndDescendants(List<AccountingAccount> accounts, string accountId)
    {
        // A set is used so that each id appears once in the result however the recursion reaches
        // it.
        var ids = new HashSet<string> { accountId };
        var children = accounts.Where(a => a.ParentId == accountId).Select(a => a.Id).ToList();
        foreach (var childId in children)
        {
            ids.UnionWith(GetAccountAndDescendants(accounts, childId));
        }

        return ids;
    }

    private static void SortTree(IEnumerable<AccountTreeItem> nodes)
    {
        foreach (var node in nodes)
        {
            // The sorted copy is taken before Clear, since clearing first would leave nothing to
            // reorder.
            var sorted = node.Children.OrderBy(child => child.AccountCode).ToList();
            node.Children.Clear();
            foreach (var child in sorted)
            {
                node.Children.Add(child);
            }

            SortTree(node.Children);
        }
    }

    private void MergeDuplicateSubAccountsAndRedirectHistory(List<AccountingAccount> accounts)
    {
        if (accounts.Count < 2)
        {
            return;
        }

        // The alias map sends each old id or code to its replacement; all these lookups ignore
        // case, like the comparisons used to find duplicates.
        var codeOrIdAliasMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var duplicateIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var duplicateCodeKeepers = new Dictionary<string, AccountingAccount>(StringComparer.OrdinalIgnoreCase);
        // Codes are captured before anything is removed or renumbered, so that codes shifted by
        // the merge can be found afterwards.
        var oldCodesById = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var account in accounts)
        {
            if (!string.IsNullOrWhiteSpace(account.Id) && !string.IsNullOrWhiteSpace(account.AccountCode))
            {
                oldCodesById[account.Id] = account.AccountCode;
            }
        }
        // Only "فرعي" accounts are merged. A group is one parent, one type and one primary name;
        // accounts with no usable name build an empty key and are never grouped.
        var duplicateGroups = accounts
            .Where(a => string.Equals(a.AccountType, "فرعي", StringComparison.OrdinalIgnoreCase))
            .GroupBy(BuildDuplicateKey, StringComparer.OrdinalIgnoreCase)
            .Where(g => !string.IsNullOrWhiteSpace(g.Key) && g.Count() > 1)
            .ToList();

        foreach (var group in duplicateGroups)
        {
            // The keeper is the most complete account. Ties go to the lowest code, with blank
            // codes ranked after coded ones, and then to the lowest id. For example, code, Arabic
            // and English names with state 0 give 175, which beats code and Arabic only with state
            // 2, at 170.
            var orderedGroup = group
                .OrderByDescending(CalculateAccountCompletenessScore)
                .ThenBy(a => string.IsNullOrWhiteSpace(a.AccountCode) ? "999999999" : a.AccountCode)
                .ThenBy(a => a.Id)
                .ToList();

            var keeper = orderedGroup.First();
            foreach (var duplicate in orderedGroup.Skip(1))
            {
                // An entry sharing the keeper's id is neither aliased nor removed, because removal
                // goes by id and would take the keeper too.
                if (string.Equals(keeper.Id, duplicate.Id, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Only duplicates that have an id are removed; a duplicate with a blank id stays
                // in the list.
                if (!string.IsNullOrWhiteSpace(duplicate.Id) && !string.IsNullOrWhiteSpace(keeper.Id))
                {
                    codeOrIdAliasMap[duplicate.Id] = keeper.Id;
                    duplicateIds.Add(duplicate.Id);
                }

                if (!string.IsNullOrWhiteSpace(duplicate.AccountCode) && !string.IsNullOrWhiteSpace(keeper.AccountCode))
                {
                    // This code alias is completed only after renumbering, because the keeper's
                    // own code can shift.
                    duplicateCodeKeepers[duplicate.AccountCode] = keeper;
                }

                foreach (var child in accounts.Where(a => string.Equals(a.ParentId, duplicate.Id, StringComparison.OrdinalIgnoreCase)))
                {
                    // Children move to the keeper before their parent is removed, and later
                    // renumbering places them under the keeper's code.
                    child.ParentId = keeper.Id;
                }

                // The strongest state wins, so a duplicate with transactions (2) makes the keeper
                // undeletable.
                keeper.DeleteState = Math.Max(keeper.DeleteState, duplicate.DeleteState);
                if (string.IsNullOrWhiteSpace(keeper.EnglishName) && !string.IsNullOrWhiteSpace(duplicate.EnglishName))
                {
                    keeper.EnglishName = duplicate.EnglishName;
                }
            }
        }

        if (duplicateIds.Count == 0)
        {
            return;
        }

        // The duplicates are removed and codes recomputed first, so the aliases point at the
        // codes that Save will store, for the keeper and for every renumbered account.
        accounts.RemoveAll(a => duplicateIds.Contains(a.Id));
        EnsureAccountCodes(accounts);
        // Each removed duplicate's old code now points to the keeper's final code.
        foreach (var pair in duplicateCodeKeepers)
        {
            if (!string.IsNullOrWhiteSpace(pair.Value.AccountCode))
            {
                codeOrIdAliasMap[pair.Key] = pair.Value.AccountCode;
            }
        }

        // Every surviving account whose code moved adds an old-to-new entry, so references follow
        // the renumbering.
        foreach (var account in accounts)
        {
            if (!string.IsNullOrWhiteSpace(account.Id)
                && oldCodesById.TryGetValue(account.Id, out var oldCode)
                && !string.IsNullOrWhiteSpace(account.AccountCode)
                && !string.Equals(oldCode, account.AccountCode, StringComparison.OrdinalIgnoreCase))
            {
                codeOrIdAliasMap[oldCode] = account.AccountCode;
            }
        }

        // The replacements run one after another, and a new code can be another account's old
        // code. Each old value therefore goes to a placeholder of its own first and only then to
        // its new value, in the same pass, so no history is moved twice.
        var placeholders = codeOrIdAliasMap.ToDictionary(pair => pair.Key, _ => Guid.NewGuid().ToString("N"), StringComparer.OrdinalIgnoreCase);
        // With A moving from 60302 to 60301 and B moving from 60303 to 60302, staged holds
        // 60302→p1, 60303→p2, p1→60301 and p2→60302. The placeholders are random 32-character GUID
        // strings.
        var staged = new Dictionary<string, string>(placeholders, StringComparer.OrdinalIgnoreCase);
        foreach (var pair in codeOrIdAliasMap)
        {
            staged[placeholders[pair.Key]] = pair.Value;
        }

        _storeService.ReplaceExactTextValuesEverywhere(staged);
    }

    private static AccountingAccount? FindDuplicateAccount(List<AccountingAccount> accounts, string arabicName, string englishName, string accountType, string? parentId)
    {
        // A nameless account builds an empty key, so it never counts as a duplicate.
        var wantedKey = BuildDuplicateKey(arabicName, englishName, accountType, parentId);
        if (string.IsNullOrWhiteSpace(wantedKey))
        {
            return null;
        }

        return accounts.FirstOrDefault(a =>
            string.Equals(BuildDuplicateKey(a), wantedKey, StringComparison.OrdinalIgnoreCase));
    }

    private static string BuildDuplicateKey(AccountingAccount account)
    {
        return BuildDuplicateKey(account.ArabicName, account.EnglishName, account.AccountType, account.ParentId);
    }

    private static string BuildDuplicateKey(string? arabicName, string? englishName, string? accountType, string? parentId)
    {
        // The Arabic name is normalized by the store, and the English name is trimmed and
        // lowercased. English is used only when the Arabic name is blank, so two accounts with the
        // same Arabic name clash even if their English names differ. An English-only " Fuel "
        // under operating expenses gives "operating-expenses|فرعي|fuel".
        var normalizedArabic = LocalDataStoreService.NormalizeArabicIdentity(arabicName);
        var normalizedEnglish = (englishName ?? string.Empty).Trim().ToLowerInvariant();
        var primaryName = !string.IsNullOrWhiteSpace(normalizedArabic) ? normalizedArabic : normalizedEnglish;
        if (string.IsNullOrWhiteSpace(primaryName))
        {
            return string.Empty;
        }

        return $"{(parentId ?? string.Empty).Trim().ToLowerInvariant()}|{(accountType ?? string.Empty).Trim().ToLowerInvariant()}|{primaryName}";
    }

    private static int CalculateAccountCompletenessScore(AccountingAccount account)
    {
        var score = 0;
        // A code, worth 100, outweighs both names together. DeleteState adds 0, 10 or 20 for the
        // states used here.
        if (!string.IsNullOrWhiteSpace(account.AccountCode)) score += 100;
        if (!string.IsNullOrWhiteSpace(account.ArabicName)) score += 50;
        if (!string.IsNullOrWhiteSpace(account.EnglishName)) score += 25;
        score += account.DeleteState * 10;
        return score;
    }

    private static void EnsureAccountCodes(List<AccountingAccount> accounts)
    {
        // Only these six subtrees are numbered; accounts outside them keep whatever code they
        // have. A root's number is its place in this array, so revenue stays 4 even when equity is
        // absent.
        var rootOrder = new[] { "assets", "liabilities", "equity", "revenue", "cogs", "expenses" };
        for (var i = 0; i < rootOrder.Length; i++)
        {
            var root = accounts.FirstOrDefault(a => a.Id == rootOrder[i]);
            if (root is null)
            {
                continue;
            }

            root.AccountCode = (i + 1).ToString();
            AssignChildrenCodes(accounts, root.Id, root.AccountCode);
        }
    }

    private static void AssignChildrenCodes(List<AccountingAccount> accounts, string parentId, string parentCode)
    {
        var children = accounts.Where(a => a.ParentId == parentId).ToList();
        for (var i = 0; i < children.Count; i++)
        {
            var child = children[i];
            // Position comes from list order, not from the old code. The D2 suffix is two digits
            // for the first 99 siblings. For example, current-assets is the second child of assets
            // and gets "102", cash-equivalent gets "10201" and main-safe gets "1020101".
            child.AccountCode = $"{parentCode}{(i + 1):D2}";
            AssignChildrenCodes(accounts, child.Id, child.AccountCode);
        }
    }

    private static void EnsureRequiredBaseAccounts(List<AccountingAccount> accounts)
    {
        // Base accounts are matched by id only. Existing ones keep their edited names, and missing
        // ones are appended, so they are numbered after their existing siblings.
        var requiredAccounts = CreateDefaultAccounts();
        foreach (var requiredAccount in requiredAccounts)
        {
            if (accounts.Any(a => a.Id == requiredAccount.Id))
            {
                continue;
            }

            accounts.Add(requiredAccount);
        }
    }

    private static void MigrateExpenseTypesNode(List<AccountingAccount> accounts)
    {
        // Load runs this after EnsureRequiredBaseAccounts, so the "operating-expenses" target is
        // present when children are moved.
        var legacyNode = accounts.FirstOrDefault(a => a.Id == "expense-types");
        if (legacyNode is null)
        {
            return;
        }

        foreach (var child in accounts.Where(a => a.ParentId == legacyNode.Id))
        {
            child.ParentId = "operating-expenses";
        }

        accounts.Remove(legacyNode);
    }

    private static List<AccountingAccount> CreateDefaultAccounts()
    {
        var accounts = new List<AccountingAccount>();
        // Every default has DeleteState 1, so none can be deleted. Declaration order sets the
        // sibling numbering.
        void Fixed(string id, string ar, string en, string type, string? parentId = null)
        {
            accounts.Add(new AccountingAccount { Id = id, ArabicName = ar, EnglishName = en, AccountType = type, ParentId = parentId, DeleteState = 1 });
        }

        Fixed("assets", "الأصول", "Assets", "رئيسي");
        Fixed("liabilities", "الخصوم", "Liabilities", "رئيسي");
        Fixed("equity", "حقوق الملكية", "Owner Equity", "رئيسي");
        Fixed("revenue", "الإيرادات", "Revenue", "رئيسي");
        Fixed("cogs", "تكلفة المبيعات", "Cost of Sales", "رئيسي");
        Fixed("expenses", "المصروفات", "Expenses", "رئيسي");

        Fixed("fixed-assets", "الأصول الثابتة", "Fixed Assets", "رئيسي", "assets");
        Fixed("current-assets", "الأصول المتداولة", "Current Assets", "رئيسي", "assets");
        Fixed("cash-equivalent", "النقدية وما في حكمها", "Cash and Cash Equivalents", "رئيسي", "current-assets");
        Fixed("main-safe", "الخزينة الرئيسية", "Main Safe", "فرعي", "cash-equivalent");
        Fixed("customers", "العملاء", "Customers", "رئيسي", "current-assets");
        Fixed("cash-customer", "عميل نقدي", "Cash Customer", "فرعي", "customers");
        Fixed("stores", "المخازن", "Stores", "رئيسي", "current-assets");
        Fixed("main-store", "المخزن الرئيسي", "Main Store", "فرعي", "stores");
        Fixed("debtors", "المدينين", "Debtors", "رئيسي", "current-assets");
        Fixed("notes-receivable", "أوراق القبض", "Notes Receivable", "رئيسي", "current-assets");
        Fixed("notes-receivable-sub", "أوراق القبض", "Notes Receivable", "فرعي", "notes-receivable");

        Fixed("suppliers", "الموردين", "Suppliers", "رئيسي", "liabilities");
        Fixed("cash-supplier", "مورد نقدي", "Cash Supplier", "فرعي", "suppliers");
        Fixed("taxes", "الضرائب", "Taxes", "رئيسي", "liabilities");
        Fixed("no-tax", "بدون ضريبة", "No Tax", "فرعي", "taxes");
        Fixed("creditors", "الدائنين", "Creditors", "رئيسي", "liabilities");
        Fixed("notes-payable", "أوراق الدفع", "Notes Payable", "رئيسي", "liabilities");
        Fixed("notes-payable-sub", "أوراق الدفع", "Notes Payable", "فرعي", "notes-payable");

        Fixed("capital", "رأس المال", "Capital", "رئيسي", "equity");
        Fixed("capital-sub", "رأس المال", "Capital", "فرعي", "capital");
        Fixed("partners-current", "جاري الشركاء", "Partners Current", "رئيسي", "equity");
        Fixed("profit-loss", "الأرباح والخسائر", "Profit and Loss", "رئيسي", "equity");

        Fixed("sales-revenue", "إيرادات المبيعات", "Sales Revenue", "رئيسي", "revenue");
        Fixed("sales", "المبيعات", "Sales", "فرعي", "sales-revenue");
        Fixed("sales-return", "مرتجع المبيعات", "Sales Return", "فرعي", "sales-revenue");
        Fixed("hall-service", "خدمة صالة", "Hall Service", "فرعي", "sales-revenue");
        Fixed("earned-discount", "الخصم المكتسب", "Earned Discount", "رئيسي", "revenue");
        Fixed("earned-discount-sub", "خصم مكتسب", "Earned Discount", "فرعي", "earned-discount");
        Fixed("delivery-collection", "تحصيل التوصيل", "Delivery Collection", "رئيسي", "revenue");
        Fixed("delivery-service", "خدمة التوصيل", "Delivery Service", "فرعي", "delivery-collection");
        Fixed("other-revenue", "ايرادات أخرى", "Other Revenue", "رئيسي", "revenue");
        Fixed("service-fees", "رسوم خدمة", "Service Fees", "فرعي", "other-revenue");

        Fixed("cost-goods-sold", "تكلفة البضاعة المباعة", "Cost of Goods Sold", "فرعي", "cogs");

        Fixed("allowed-discount", "الخصم المسموح به", "Allowed Discount", "رئيسي", "expenses");
        Fixed("allowed-discount-sub", "خصم مسموح به", "Allowed Discount", "فرعي", "allowed-discount");
        Fixed("salaries", "المرتبات والأجور", "Salaries and Wages", "رئيسي", "expenses");
        Fixed("operating-expenses", "مصروفات التشغيل", "Operating Expenses", "رئيسي", "expenses");
        Fixed("rent", "الإيجار", "Rent", "فرعي", "operating-expenses");
        Fixed("electricity", "الكهرباء", "Electricity", "فرعي", "operating-expenses");
        Fixed("water", "المياه", "Water", "فرعي", "operating-expenses");
        Fixed("transport", "النقل", "Transport", "فرعي", "operating-expenses");
        Fixed("communications", "الإتصالات", "Communications", "فرعي", "operating-expenses");
        Fixed("internet", "الإنترنت", "Internet", "فرعي", "operating-expenses");
        Fixed("delivery-apps", "تطبيقات التوصيل", "Delivery Applications", "رئيسي", "expenses");

        // Codes are filled in before returning; for example cost-goods-sold, the only child of the
        // fifth root, becomes "501".
        EnsureAccountCodes(accounts);
        return accounts;
    }
}

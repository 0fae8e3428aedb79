using Peltalix.Desktop.Models;

namespace Peltalix.Desktop.Services;

/// <summary>
/// Keeps taxes.json and the tax sub-accounts under the "taxes" chart node in step: adding a tax
/// creates its account, renaming renames it, and deleting removes it.
/// </summary>
public sealed class TaxesService
{
    private const string TaxesFileName = "taxes.json";
    private const string TaxesParentAccountId = "taxes";
    private const string NoTaxId = "no-tax";
    private const string NoTaxArabicName = "بدون ضريبة";
    private const string FixedAmountTaxType = "رقم ثابت";
    private const string PercentTaxType = "نسبة";

    private readonly LocalDataStoreService _storeService = new();
    private readonly ChartOfAccountsService _chartService = new();
    private readonly LinkedAccountingSyncService _linkedAccountingSyncService = new();
    private List<AccountingAccount> _accounts = new();

    /// <summary>
    /// Syncs with the chart first, so tax sub-accounts added in the chart also appear here. The
    /// loaded chart is kept for the CanDeleteTax calls that follow.
    /// </summary>
    public List<TaxRecord> LoadTaxes()
    {
        var taxes = _linkedAccountingSyncService.SyncTaxes();
        _accounts = _chartService.Load();
        return taxes
            .OrderBy(x => IsNoTax(x, _accounts) ? 0 : 1)
            .ThenBy(x => x.ArabicName)
            .ToList();
    }

    /// <summary>
    /// The no-tax option can never be deleted. Any other tax can be deleted while its linked account
    /// has no transactions (or no longer exists).
    /// </summary>
    public bool CanDeleteTax(TaxRecord tax)
    {
        if (tax is null)
        {
            return false;
        }

        var accounts = GetAccounts();
        if (IsNoTax(tax, accounts))
        {
            return false;
        }

        var account = FindLinkedAccount(accounts, tax);
        return account is null || _chartService.CanDeleteAccount(accounts, account.Id);
    }

    /// <summary>
    /// The rate arrives as typed text: blank means 0, and it is rounded to two places like the edit
    /// window does. Throws with a message for the user on a bad rate or a duplicate name.
    /// </summary>
    public void AddTax(string arabicName, string englishName, string taxType, string rateText, string mainElectronicInvoiceCode, string subElectronicInvoiceCode)
    {
        var arabic = (arabicName ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(arabic))
        {
            throw new InvalidOperationException("الاسم العربي مطلوب.");
        }

        var english = string.IsNullOrWhiteSpace(englishName) ? arabic : englishName.Trim();
        var rate = ParseRate(rateText);

        var taxes = _storeService.LoadList<TaxRecord>(TaxesFileName);
        EnsureUniqueName(taxes, arabic, null);

        var accounts = _chartService.Load();
        var account = _chartService.CreateLinkedSubAccount(accounts, TaxesParentAccountId, arabic, english);
        _accounts = accounts;

        taxes.Add(new TaxRecord
        {
            ArabicName = arabic,
            EnglishName = english,
            TaxType = NormalizeTaxType(taxType),
            Rate = rate,
            MainElectronicInvoiceCode = (mainElectronicInvoiceCode ?? string.Empty).Trim(),
            SubElectronicInvoiceCode = (subElectronicInvoiceCode ?? string.Empty).Trim(),
            AccountCode = account.AccountCode,
            AddedDate = DateTime.Now.ToString("yyyy-MM-dd"),
            AddedTime = DateTime.Now.ToString("HH:mm:ss"),
            AddedBy = UserSessionService.CurrentUserName
        });

        _storeService.SaveList(TaxesFileName, taxes);
    }

    /// <summary>
    /// Renames the linked account as well, so the chart and the tax list keep the same names. The
    /// no-tax option keeps its name, because the invoices find it by that name.
    /// </summary>
    public void UpdateTax(string? id, string arabicName, string englishName, string taxType, decimal rate, string mainElectronicInvoiceCode, string subElectronicInvoiceCode)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            throw new InvalidOperationException("اختر الضريبة أولاً.");
        }

        var arabic = (arabicName ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(arabic))
        {
            throw new InvalidOperationException("الاسم العربي مطلوب.");
        }

        if (rate < 0m)
        {
            throw new InvalidOperationException("معدل الضريبة لا يمكن أن يكون سالباً.");
        }

        var english = string.IsNullOrWhiteSpace(englishName) ? arabic : englishName.Trim();
        var taxes = _storeService.LoadList<TaxRecord>(TaxesFileName);
        var tax = taxes.FirstOrDefault(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException("لم يتم العثور على الضريبة.");

        var accounts = _chartService.Load();
        var isNoTax = IsNoTax(tax, accounts);
        if (isNoTax && !string.Equals((tax.ArabicName ?? string.Empty).Trim(), arabic, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("لا يمكن تغيير اسم \"بدون ضريبة\".");
        }

        EnsureUniqueName(taxes, arabic, tax.Id);

        var account = FindLinkedAccount(accounts, tax);
        if (account is not null && !isNoTax)
        {
            _chartService.UpdateAccountNames(accounts, account.Id, arabic, english);
        }

        tax.ArabicName = arabic;
        tax.EnglishName = english;
        tax.TaxType = NormalizeTaxType(taxType);
        tax.Rate = Math.Round(rate, 2, MidpointRounding.AwayFromZero);
        tax.MainElectronicInvoiceCode = (mainElectronicInvoiceCode ?? string.Empty).Trim();
        tax.SubElectronicInvoiceCode = (subElectronicInvoiceCode ?? string.Empty).Trim();
        if (account is not null)
        {
            tax.AccountCode = account.AccountCode;
        }

        _accounts = accounts;
        _storeService.SaveList(TaxesFileName, taxes);
    }

    /// <summary>
    /// Removes the tax and its linked account. The account must go too, otherwise the next load
    /// would bring the tax back from the chart.
    /// </summary>
    public void DeleteTax(string id)
    {
        var taxes = _storeService.LoadList<TaxRecord>(TaxesFileName);
        var tax = taxes.FirstOrDefault(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase));
        if (tax is null)
        {
            return;
        }

        var accounts = _chartService.Load();
        _accounts = accounts;
        if (!CanDeleteTax(tax))
        {
            throw new InvalidOperationException("لا يمكن حذف هذه الضريبة لأن عليها حركات أو لأنها ضريبة أساسية.");
        }

        var account = FindLinkedAccount(accounts, tax);
        taxes.Remove(tax);
        if (account is not null)
        {
            // Deleting an account renumbers its later siblings, so the other taxes take their own
            // accounts' new codes.
            var links = taxes
                .Select(x => (Tax: x, Account: FindLinkedAccount(accounts, x)))
                .Where(x => x.Account is not null && x.Account != account)
                .ToList();
            _chartService.DeleteAccountAndChildren(accounts, account.Id);
            foreach (var (other, linked) in links)
            {
                other.AccountCode = linked!.AccountCode;
            }
        }

        _storeService.SaveList(TaxesFileName, taxes);
    }

    private List<AccountingAccount> GetAccounts()
    {
        if (_accounts.Count == 0)
        {
            _accounts = _chartService.Load();
        }

        return _accounts;
    }

    /// <summary>
    /// Only sub-accounts directly under the taxes node count, so a matching code elsewhere in the
    /// chart is never renamed or deleted from here.
    /// </summary>
    private static AccountingAccount? FindLinkedAccount(List<AccountingAccount> accounts, TaxRecord tax)
    {
        var taxAccounts = accounts
            .Where(x => x.ParentId == TaxesParentAccountId && x.AccountType == "فرعي")
            .ToList();

        if (!string.IsNullOrWhiteSpace(tax.AccountCode))
        {
            var byCode = taxAccounts.FirstOrDefault(x => string.Equals(x.AccountCode, tax.AccountCode.Trim(), StringComparison.OrdinalIgnoreCase));
            if (byCode is not null)
            {
                return byCode;
            }
        }

        var name = LocalDataStoreService.NormalizeArabicIdentity(tax.ArabicName);
        return string.IsNullOrWhiteSpace(name)
            ? null
            : taxAccounts.FirstOrDefault(x => LocalDataStoreService.NormalizeArabicIdentity(x.ArabicName) == name);
    }

    private static bool IsNoTax(TaxRecord tax, List<AccountingAccount> accounts)
    {
        if (string.Equals(tax.Id, NoTaxId, StringComparison.OrdinalIgnoreCase)
            || string.Equals(tax.ArabicName?.Trim(), NoTaxArabicName, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var account = FindLinkedAccount(accounts, tax);
        return account is not null && string.Equals(account.Id, NoTaxId, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Names are compared in the same normalized form the store uses to merge duplicates, so two
    /// spellings that would be merged on save are refused here.
    /// </summary>
    private static void EnsureUniqueName(List<TaxRecord> taxes, string arabicName, string? exceptId)
    {
        var name = LocalDataStoreService.NormalizeArabicIdentity(arabicName);
        var duplicate = taxes.FirstOrDefault(x =>
            !string.Equals(x.Id, exceptId, StringComparison.OrdinalIgnoreCase)
            && LocalDataStoreService.NormalizeArabicIdentity(x.ArabicName) == name);

        if (duplicate is not null)
        {
            throw new InvalidOperationException($"توجد ضريبة بنفس الاسم: {duplicate.ArabicName}");
        }
    }

    private static decimal ParseRate(string? rateText)
    {
        if (string.IsNullOrWhiteSpace(rateText))
        {
            return 0m;
        }

        if (!EnglishDigitsService.TryParseDecimal(rateText, out decimal rate))
        {
            throw new InvalidOperationException("معدل الضريبة غير صحيح.");
        }

        if (rate < 0m)
        {
            throw new InvalidOperationException("معدل الضريبة لا يمكن أن يكون سالباً.");
        }

        return Math.Round(rate, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Anything other than the fixed-amount type is stored as a percentage, matching the two
    /// choices of the tax screens.
    /// </summary>
    private static string NormalizeTaxType(string? taxType) =>
        string.Equals(taxType?.Trim(), FixedAmountTaxType, StringComparison.Ordinal) ? FixedAmountTaxType : PercentTaxType;
}

/*
 * Stores electronic-invoice settings as JSON under the app root folder, plus a separate cache file
 * in the machine-wide common application data folder. The cache holds only the Egypt PIN, access
 * token and identity endpoints. Load reads or recreates the main file, normalizes it with
 * EnsureDefaults, and then fills a blank PIN or token from the cache. Save normalizes, writes the
 * main file, then rewrites the cache. EnsureDefaults derives the Egypt endpoints from the
 * environment value. All cache errors are swallowed, so the cache never makes Load or Save fail.
 */
using System.IO;
using System.Text.Json;
using Peltalix.Desktop.Models;

namespace Peltalix.Desktop.Services;

public sealed class ElectronicInvoiceSettingsService
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    private readonly string _filePath;
    /// <summary>
    /// Independent of AppPathsService.RootFolder, unlike _filePath.
    /// </summary>
    private readonly string _localCacheFilePath;

    public ElectronicInvoiceSettingsService()
    {
        var baseDirectory = AppPathsService.RootFolder;
        _filePath = Path.Combine(baseDirectory, "electronic-invoice-settings.json");
        _localCacheFilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Peltalix",
            "electronic-invoice-local-cache.json");
    }

    public ElectronicInvoiceSettings Load()
    {
        if (!File.Exists(_filePath))
        {
            var defaults = CreateDefault();
            // Merging before Save means cached credentials are written into the new main file and
            // re-cached.
            MergeLocalTokenSettings(defaults);
            Save(defaults);
            return defaults;
        }

        try
        {
            var json = File.ReadAllText(_filePath);
            var settings = JsonSerializer.Deserialize<ElectronicInvoiceSettings>(json, JsonOptions) ?? CreateDefault();
            EnsureDefaults(settings);
            // Only blank fields are filled, so values in the main file take precedence over the
            // cache. Nothing is written back on this path.
            MergeLocalTokenSettings(settings);
            return settings;
        }
        catch
        {
            // A malformed main file is overwritten with defaults plus any cached credentials.
            var defaults = CreateDefault();
            MergeLocalTokenSettings(defaults);
            Save(defaults);
            return defaults;
        }
    }

    /// <summary>
    /// The cache is written only after the main file succeeds. If the main write throws, the cache
    /// stays as it was.
    /// </summary>
    public void Save(ElectronicInvoiceSettings settings)
    {
        EnsureDefaults(settings);

        var folder = Path.GetDirectoryName(_filePath);
        if (!string.IsNullOrWhiteSpace(folder))
        {
            Directory.CreateDirectory(folder);
        }

        File.WriteAllText(_filePath, JsonSerializer.Serialize(settings, JsonOptions));
        SaveLocalTokenSettings(settings);
    }

    /// <summary>
    /// Returns without changes if the cache is missing or unreadable, or if it has no Egypt
    /// section. Any exception in this method is discarded.
    /// </summary>
    private void MergeLocalTokenSettings(ElectronicInvoiceSettings settings)
    {
        try
        {
            if (!File.Exists(_localCacheFilePath))
            {
                return;
            }

            var localSettings = JsonSerializer.Deserialize<ElectronicInvoiceSettings>(File.ReadAllText(_localCacheFilePath), JsonOptions);
            if (localSettings?.Egypt is null)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(settings.Egypt.SignaturePin) && !string.IsNullOrWhiteSpace(localSettings.Egypt.SignaturePin))
            {
                settings.Egypt.SignaturePin = localSettings.Egypt.SignaturePin;
            }

            if (string.IsNullOrWhiteSpace(settings.Egypt.AccessToken) && !string.IsNullOrWhiteSpace(localSettings.Egypt.AccessToken))
            {
                settings.Egypt.AccessToken = localSettings.Egypt.AccessToken;
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Builds a fresh default object carrying just four Egypt fields and overwrites the whole
    /// cache. The cache therefore mirrors the latest saved values, including blank ones.
    /// </summary>
    private void SaveLocalTokenSettings(ElectronicInvoiceSettings settings)
    {
        try
        {
            var localSettings = CreateDefault();
            localSettings.Egypt.SignaturePin = settings.Egypt.SignaturePin;
            localSettings.Egypt.AccessToken = settings.Egypt.AccessToken;
            localSettings.Egypt.TokenEndpoint = settings.Egypt.TokenEndpoint;
            localSettings.Egypt.IdentityBaseUrl = settings.Egypt.IdentityBaseUrl;

            var folder = Path.GetDirectoryName(_localCacheFilePath);
            if (!string.IsNullOrWhiteSpace(folder))
            {
                Directory.CreateDirectory(folder);
            }

            File.WriteAllText(_localCacheFilePath, JsonSerializer.Serialize(localSettings, JsonOptions));
        }
        catch
        {
        }
    }

    private static ElectronicInvoiceSettings CreateDefault()
    {
        return new ElectronicInvoiceSettings();
    }

    /// <summary>
    /// Works in place and order matters: Environment is defaulted first, the live/non-live branch
    /// then sets or clears endpoints, and the blanks left over are derived from ApiBaseUrl and
    /// IdentityBaseUrl.
    /// </summary>
    private static void EnsureDefaults(ElectronicInvoiceSettings settings)
    {
        settings.Egypt ??= new EgyptElectronicInvoiceSettings();
        settings.Saudi ??= new SaudiElectronicInvoiceSettings();

        if (string.IsNullOrWhiteSpace(settings.Egypt.Environment)) settings.Egypt.Environment = "تجربة";
        if (string.IsNullOrWhiteSpace(settings.Egypt.BranchCode)) settings.Egypt.BranchCode = "0";
        if (string.IsNullOrWhiteSpace(settings.Egypt.Country)) settings.Egypt.Country = "EG";
        if (string.IsNullOrWhiteSpace(settings.Egypt.DefaultCurrency)) settings.Egypt.DefaultCurrency = "EGP";
        if (string.IsNullOrWhiteSpace(settings.Egypt.DefaultTaxType)) settings.Egypt.DefaultTaxType = "T1";
        if (string.IsNullOrWhiteSpace(settings.Egypt.DefaultWithholdingTaxSubType)) settings.Egypt.DefaultWithholdingTaxSubType = "W002";

        // In the live environment, all four endpoints are overwritten and real submission is
        // enabled on every call. Edited endpoint values therefore never survive normalization in
        // this mode.
        if (settings.Egypt.Environment == "حقيقي")
        {
            settings.Egypt.ApiBaseUrl = "https://api.invoicing.eta.gov.eg";
            settings.Egypt.IdentityBaseUrl = "https://id.eta.gov.eg";
            settings.Egypt.TokenEndpoint = "https://id.eta.gov.eg/connect/token";
            settings.Egypt.SubmitEndpoint = "https://api.invoicing.eta.gov.eg/api/v1/documentsubmissions";
            settings.Egypt.EnableRealSubmit = true;
        }
        else
        {
            // An ApiBaseUrl still equal to the live API host means the settings were previously
            // live. The endpoints are cleared and real submit is turned off, so pre-production
            // values get derived below. Custom URLs are left untouched.
            if (settings.Egypt.ApiBaseUrl == "https://api.invoicing.eta.gov.eg")
            {
                settings.Egypt.ApiBaseUrl = string.Empty;
                settings.Egypt.IdentityBaseUrl = string.Empty;
                settings.Egypt.TokenEndpoint = string.Empty;
                settings.Egypt.SubmitEndpoint = string.Empty;
                settings.Egypt.EnableRealSubmit = false;
            }

            if (string.IsNullOrWhiteSpace(settings.Egypt.ApiBaseUrl)) settings.Egypt.ApiBaseUrl = "https://api.preprod.invoicing.eta.gov.eg";
        }

        // TrimEnd prevents a double slash: a base ending in "/" still yields a single "/" before
        // "api/v1/documentsubmissions".
        if (string.IsNullOrWhiteSpace(settings.Egypt.SubmitEndpoint)) settings.Egypt.SubmitEndpoint = settings.Egypt.ApiBaseUrl.TrimEnd('/') + "/api/v1/documentsubmissions";
        if (string.IsNullOrWhiteSpace(settings.Egypt.IdentityBaseUrl)) settings.Egypt.IdentityBaseUrl = settings.Egypt.Environment == "حقيقي" ? "https://id.eta.gov.eg" : "https://id.preprod.eta.gov.eg";
        // Derived from IdentityBaseUrl, so it depends on the preceding line having run.
        if (string.IsNullOrWhiteSpace(settings.Egypt.TokenEndpoint)) settings.Egypt.TokenEndpoint = settings.Egypt.IdentityBaseUrl.TrimEnd('/') + "/connect/token";

        // The Saudi defaults are independent of Egypt. ApiBaseUrl is chosen from the environment
        // only when it is blank, so changing Environment later keeps a URL that is already set.
        if (string.IsNullOrWhiteSpace(settings.Saudi.Environment)) settings.Saudi.Environment = "تجربة";
        if (string.IsNullOrWhiteSpace(settings.Saudi.Country)) settings.Saudi.Country = "SA";
        if (string.IsNullOrWhiteSpace(settings.Saudi.InvoiceType)) settings.Saudi.InvoiceType = "فاتورة ضريبية";
        if (string.IsNullOrWhiteSpace(settings.Saudi.ApiBaseUrl)) settings.Saudi.ApiBaseUrl = settings.Saudi.Environment == "حقيقي" ? "https://gw-fatoora.zatca.gov.sa/e-invoicing/core" : "https://gw-fatoora.zatca.gov.sa/e-invoicing/developer-portal";
    }
}

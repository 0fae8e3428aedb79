/*
 * Stores the application's default data settings as indented JSON in a file under the app root
 * folder. When the file is missing or cannot be read or parsed, it is recreated from built-in
 * defaults. Load and Save both pass the object through EnsureDefaults, which works in place: it
 * replaces null sections, fills blank or invalid company values, and merges in the fixed
 * print-template list. As a result, every section a caller gets back is non-null and the templates
 * are in the built-in order.
 */
using System.IO;
using System.Text.Json;
using Peltalix.Desktop.Models;

namespace Peltalix.Desktop.Services;

public sealed class DefaultDataSettingsService
{
    /// <summary>
    /// Shared by reading and writing; indented output keeps the file hand-editable.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    private readonly string _filePath;

    public DefaultDataSettingsService()
    {
        var baseDirectory = AppPathsService.RootFolder;
        _filePath = Path.Combine(baseDirectory, "default-data-settings.json");
    }

    /// <summary>
    /// Every return path has passed through EnsureDefaults, either directly or inside Save.
    /// </summary>
    public DefaultDataSettings Load()
    {
        if (!File.Exists(_filePath))
        {
            var defaults = CreateDefault();
            Save(defaults);
            return defaults;
        }

        try
        {
            var json = File.ReadAllText(_filePath);
            // A file containing the JSON literal null deserializes to null, so it falls back to
            // defaults here.
            var settings = JsonSerializer.Deserialize<DefaultDataSettings>(json, JsonOptions) ?? CreateDefault();
            EnsureDefaults(settings);
            return settings;
        }
        catch
        {
            // Any read, parse or normalization failure replaces the whole file with defaults, so a
            // malformed file is overwritten rather than partially kept. If this Save throws, the
            // exception escapes Load.
            var defaults = CreateDefault();
            Save(defaults);
            return defaults;
        }
    }

    /// <summary>
    /// Mutates the caller's object before writing. Directory and file IO exceptions propagate to
    /// the caller.
    /// </summary>
    public void Save(DefaultDataSettings settings)
    {
        EnsureDefaults(settings);

        var folder = Path.GetDirectoryName(_filePath);
        if (!string.IsNullOrWhiteSpace(folder))
        {
            Directory.CreateDirectory(folder);
        }

        File.WriteAllText(_filePath, JsonSerializer.Serialize(settings, JsonOptions));
    }

    /// <summary>
    /// Returns new instances on each call, so callers can change them freely. The order of this
    /// list is the order EnsureDefaults sorts templates into, and each Key is what identifies a
    /// template when merging.
    /// </summary>
    public static List<PrintTemplateSetting> CreatePrintTemplateDefaults()
    {
        var definitions = new[]
        {
            ("sales-a4", "شكل فاتورة المبيعات A4"),
            ("quotation-a4", "شكل عرض السعر A4"),
            ("purchase-a4", "شكل فاتورة المشتريات A4"),
            ("sales-return-a4", "شكل مرتجع المبيعات A4"),
            ("purchase-return-a4", "شكل مرتجع المشتريات A4"),
            ("goods-receipt-a4", "شكل إذن استلام بضاعة A4"),
            ("goods-issue-a4", "شكل إذن صرف بضاعة A4"),
            ("daily-journal-a4", "شكل القيود اليومية A4"),
            ("receipt-voucher-a4", "شكل سند القبض A4"),
            ("payment-voucher-a4", "شكل سند الصرف A4"),
            ("cash-transfer-a4", "شكل تحويل النقدية A4"),
            ("customer-statement-a4", "شكل كشف حساب عميل A4"),
            ("supplier-statement-a4", "شكل كشف حساب مورد A4"),
            ("cash-statement-a4", "شكل كشف حساب نقدية A4"),
            ("employee-statement-a4", "شكل كشف حساب موظف A4"),
            ("ledger-a4", "شكل دفتر الأستاذ A4"),
            ("income-statement-a4", "شكل قائمة الدخل A4"),
            ("balance-sheet-a4", "شكل قائمة المركز المالي A4"),
            ("stock-balance-a4", "شكل رصيد الأصناف A4"),
            ("item-cost-a4", "شكل تكلفة الأصناف A4"),
            ("item-movement-a4", "شكل حركة الصنف A4"),
            ("sales-80", "شكل فاتورة المبيعات 8 سم"),
            ("restaurant-80", "فاتورة المطعم"),
            ("quotation-80", "شكل عرض السعر 8 سم"),
            ("purchase-80", "شكل فاتورة المشتريات 8 سم"),
            ("sales-return-80", "شكل مرتجع المبيعات 8 سم"),
            ("purchase-return-80", "شكل مرتجع المشتريات 8 سم"),
            ("goods-receipt-80", "شكل إذن استلام بضاعة 8 سم"),
            ("goods-issue-80", "شكل إذن صرف بضاعة 8 سم"),
            ("daily-journal-80", "شكل القيود اليومية 8 سم"),
            ("receipt-voucher-80", "شكل سند القبض 8 سم"),
            ("payment-voucher-80", "شكل سند الصرف 8 سم"),
            ("cash-transfer-80", "شكل تحويل النقدية 8 سم"),
            ("customer-statement-80", "شكل كشف حساب عميل 8 سم"),
            ("supplier-statement-80", "شكل كشف حساب مورد 8 سم"),
            ("cash-statement-80", "شكل كشف حساب نقدية 8 سم"),
            ("employee-statement-80", "شكل كشف حساب موظف 8 سم"),
            ("ledger-80", "شكل دفتر الأستاذ 8 سم"),
            ("income-statement-80", "شكل قائمة الدخل 8 سم"),
            ("balance-sheet-80", "شكل قائمة المركز المالي 8 سم"),
            ("stock-balance-80", "شكل رصيد الأصناف 8 سم"),
            ("item-cost-80", "شكل تكلفة الأصناف 8 سم"),
            ("item-movement-80", "شكل حركة الصنف 8 سم"),
            ("barcode-a4", "الباركود A4"),
            ("barcode-80", "الباركود 8 سم")
        };

        return definitions.Select(item => new PrintTemplateSetting
        {
            Key = item.Item1,
            DisplayName = item.Item2,
            SelectedShape = "شكل 1"
        }).ToList();
    }

    /// <summary>
    /// Sets only the company font and the template list. Every other section is created by
    /// EnsureDefaults when Save runs.
    /// </summary>
    private static DefaultDataSettings CreateDefault()
    {
        return new DefaultDataSettings
        {
            Company = new CompanyDefaults
            {
                FontFamily = "Segoe UI",
                FontSize = 14
            },
            Printing = new PrintingDefaults
            {
                Templates = CreatePrintTemplateDefaults()
            }
        };
    }

    /// <summary>
    /// GoodsReceipt reuses the PurchaseDefaults type and GoodsIssue reuses SalesDefaults.
    /// </summary>
    private static void EnsureDefaults(DefaultDataSettings settings)
    {
        settings.Company ??= new CompanyDefaults();
        settings.Accounting ??= new AccountingDefaults();
        settings.Inventory ??= new InventoryDefaults();
        settings.Purchases ??= new PurchaseDefaults();
        settings.GoodsReceipt ??= new PurchaseDefaults();
        settings.Sales ??= new SalesDefaults();
        settings.GoodsIssue ??= new SalesDefaults();
        settings.Pos ??= new PosDefaults();
        settings.Restaurant ??= new RestaurantDefaults();
        settings.Printing ??= new PrintingDefaults();
        settings.ElectronicInvoice ??= new ElectronicInvoiceDefaults();
        // Must come after the Printing null check, or accessing Templates could throw.
        settings.Printing.Templates ??= new List<PrintTemplateSetting>();

        if (string.IsNullOrWhiteSpace(settings.ElectronicInvoice.ActiveCountry))
        {
            settings.ElectronicInvoice.ActiveCountry = "مصر";
        }

        if (string.IsNullOrWhiteSpace(settings.Company.FontFamily))
        {
            settings.Company.FontFamily = "Segoe UI";
        }

        // A missing or zero FontSize in the file, for example 0, becomes 14.
        if (settings.Company.FontSize <= 0)
        {
            settings.Company.FontSize = 14;
        }

        if (string.IsNullOrWhiteSpace(settings.Company.CurrencyName))
        {
            settings.Company.CurrencyName = "ج.م";
        }

        // Adds only the keys that are absent. Existing entries keep their stored DisplayName and
        // SelectedShape, and duplicate keys from the file are left as they are.
        var defaults = CreatePrintTemplateDefaults();
        foreach (var template in defaults)
        {
            if (settings.Printing.Templates.All(item => item.Key != template.Key))
            {
                settings.Printing.Templates.Add(template);
            }
        }

        // Sorts by each key's position in the defaults list. Unknown keys get FindIndex -1, so
        // they come first, and OrderBy is stable so ties keep file order. For example, [ledger-a4,
        // custom-x] becomes custom-x, then sales-a4, and so on, with ledger-a4 in its built-in
        // position.
        settings.Printing.Templates = settings.Printing.Templates
            .OrderBy(item => defaults.FindIndex(defaultItem => defaultItem.Key == item.Key))
            .ToList();
    }
}

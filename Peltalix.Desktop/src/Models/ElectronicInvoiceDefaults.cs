/*
 * Declares plain settings and record classes that hold default values for each screen, switches
 * for showing or hiding fields, and electronic-invoice data. There are no methods or constructor
 * logic; every default comes from a property initializer, so a newly built instance is fully
 * filled in and every nested settings object is non-null. DefaultDataSettings and
 * FieldVisibilitySettings are the two roots, and they compose the other classes, several of which
 * are reused for more than one screen. Many choices are stored as literal Arabic text instead of
 * bools or enums, so any code that reads or writes them must use exactly the same strings.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Peltalix.Desktop.Models;

/// <summary>
/// Root of the per-screen default values. Each section is created by its initializer, so callers
/// can reach for example Sales.StoreId without a null check on a new instance. A loader that builds
/// the object through the parameterless constructor and assigns only the keys it finds keeps these
/// fresh sections for any missing key.
/// </summary>
public sealed class DefaultDataSettings
{
    /// <summary>
    /// CompanyDefaults is declared outside this code; only its parameterless construction is relied
    /// on here.
    /// </summary>
    public CompanyDefaults Company { get; set; } = new();
    public AccountingDefaults Accounting { get; set; } = new();
    public InventoryDefaults Inventory { get; set; } = new();
    public PurchaseDefaults Purchases { get; set; } = new();
    /// <summary>
    /// Goods receipt reuses the PurchaseDefaults shape but gets its own instance, so changing a
    /// default here does not change Purchases. Adding a property to PurchaseDefaults adds it to
    /// both sections.
    /// </summary>
    public PurchaseDefaults GoodsReceipt { get; set; } = new();
    public SalesDefaults Sales { get; set; } = new();
    /// <summary>
    /// Goods issue shares the SalesDefaults type with Sales but holds a separate instance. A new
    /// SalesDefaults property therefore appears in both sections.
    /// </summary>
    public SalesDefaults GoodsIssue { get; set; } = new();
    public PosDefaults Pos { get; set; } = new();
    public RestaurantDefaults Restaurant { get; set; } = new();
    public PrintingDefaults Printing { get; set; } = new();
    public ElectronicInvoiceDefaults ElectronicInvoice { get; set; } = new();
}

/// <summary>
/// Accounting defaults. The cash fields hold identifiers as strings, and an empty string is the
/// "nothing chosen" state, not null.
/// </summary>
public sealed class AccountingDefaults
{
    /// <summary>
    /// The default is the literal Arabic text, not an enum value. A comparison against it only
    /// matches if the stored text is identical, including the exact characters used.
    /// </summary>
    public string GuideAccountType { get; set; } = "رئيسي";
    public string ReceiptCashId { get; set; } = string.Empty;
    public string PaymentCashId { get; set; } = string.Empty;
    public string CashTransferFromCashId { get; set; } = string.Empty;
}

/// <summary>
/// Inventory defaults for new items. Yes/no choices such as FavoriteItem and ShowInSales are stored
/// as Arabic text ("لا" and "نعم"), not as bool, so a parser must map them explicitly.
/// </summary>
public sealed class InventoryDefaults
{
    public string ItemType { get; set; } = "تام";
    public string GroupId { get; set; } = string.Empty;
    public string BrandId { get; set; } = string.Empty;
    public string UnitId { get; set; } = string.Empty;
    public string FavoriteItem { get; set; } = "لا";
    /// <summary>
    /// Starts at 1m rather than 0m, so a new default is never zero.
    /// </summary>
    public decimal SmallestUnitCost { get; set; } = 1m;
    /// <summary>
    /// Stored as the literal text shown. Nothing here restricts it to a fixed set of values.
    /// </summary>
    public string CodingType { get; set; } = "EGS";
    public string ShowInSales { get; set; } = "نعم";
    /// <summary>
    /// Width and height are doubles, and each starts at 100. They are independent, so the default
    /// buttons are square only until one of them is changed.
    /// </summary>
    public double SalesButtonWidth { get; set; } = 100;
    public double SalesButtonHeight { get; set; } = 100;
    public string DamagedAccountId { get; set; } = string.Empty;
    public string DamagedStoreId { get; set; } = string.Empty;
    public string OpeningBalanceStoreId { get; set; } = string.Empty;
}

/// <summary>
/// Shape shared by the Purchases and GoodsReceipt sections. Empty-string ids mean "no default
/// picked".
/// </summary>
public sealed class PurchaseDefaults
{
    public string SupplierId { get; set; } = string.Empty;
    public string StoreId { get; set; } = string.Empty;
    /// <summary>
    /// The payment status is Arabic text; the default is "كاش".
    /// </summary>
    public string PaymentStatus { get; set; } = "كاش";
    public string CashAccountId { get; set; } = string.Empty;
    public string BankAccountId { get; set; } = string.Empty;
    /// <summary>
    /// Both discount fields start at 0m because decimal has no initializer here. This class sets no
    /// rule about which one applies when both are non-zero.
    /// </summary>
    public decimal DiscountAmount { get; set; }
    public decimal DiscountPercent { get; set; }
    public string TaxId { get; set; } = string.Empty;
}

/// <summary>
/// Shape shared by the Sales and GoodsIssue sections. It has the same eight members as PosDefaults
/// and the first eight of RestaurantDefaults, but those are separate types, so editing one does not
/// change the others.
/// </summary>
public sealed class SalesDefaults
{
    public string CustomerId { get; set; } = string.Empty;
    public string StoreId { get; set; } = string.Empty;
    public string PaymentStatus { get; set; } = "كاش";
    public string CashAccountId { get; set; } = string.Empty;
    public string BankAccountId { get; set; } = string.Empty;
    public decimal DiscountAmount { get; set; }
    public decimal DiscountPercent { get; set; }
    public string TaxId { get; set; } = string.Empty;
}

/// <summary>
/// POS defaults. The members match SalesDefaults one for one but belong to a distinct class, so
/// each must be kept in step by hand if their shapes are meant to stay identical.
/// </summary>
public sealed class PosDefaults
{
    public string CustomerId { get; set; } = string.Empty;
    public string StoreId { get; set; } = string.Empty;
    public string PaymentStatus { get; set; } = "كاش";
    public string CashAccountId { get; set; } = string.Empty;
    public string BankAccountId { get; set; } = string.Empty;
    public decimal DiscountAmount { get; set; }
    public decimal DiscountPercent { get; set; }
    public string TaxId { get; set; } = string.Empty;
}

/// <summary>
/// Restaurant defaults: the eight sales-style members plus restaurant-only options. The extra text
/// options are Arabic literals, just like the payment status.
/// </summary>
public sealed class RestaurantDefaults
{
    public string CustomerId { get; set; } = string.Empty;
    public string StoreId { get; set; } = string.Empty;
    public string PaymentStatus { get; set; } = "كاش";
    public string CashAccountId { get; set; } = string.Empty;
    public string BankAccountId { get; set; } = string.Empty;
    public decimal DiscountAmount { get; set; }
    public decimal DiscountPercent { get; set; }
    public string TaxId { get; set; } = string.Empty;
    /// <summary>
    /// The stored value is 12m, not 0.12m, even though the name says Percent.
    /// </summary>
    public decimal HallServicePercent { get; set; } = 12m;
    /// <summary>
    /// The default order type is the literal "تيك أوي"; a different spelling would not match it.
    /// </summary>
    public string OrderType { get; set; } = "تيك أوي";
    public string DriverEmployeeId { get; set; } = string.Empty;
    /// <summary>
    /// The delivery price mode is stored as free text; the default is "مفتوح".
    /// </summary>
    public string DeliveryPriceMode { get; set; } = "مفتوح";
    public string ItemLayout { get; set; } = "شكل 1";
}

/// <summary>
/// Printer names are strings, and an empty string means no default printer has been chosen.
/// </summary>
public sealed class PrintingDefaults
{
    /// <summary>
    /// The list starts empty but never null on a new instance, so callers can add to it or loop
    /// over it directly.
    /// </summary>
    public List<PrintTemplateSetting> Templates { get; set; } = new();
    public string DefaultA4Printer { get; set; } = string.Empty;
    public string DefaultReceiptPrinter { get; set; } = string.Empty;
    public string DefaultBarcodePrinter { get; set; } = string.Empty;
}

/// <summary>
/// Flat row describing one electronic document. The dates are kept as strings, unlike the DateTime
/// in ElectronicDocumentSubmissionRecord, so moving data between the two needs explicit parsing or
/// formatting.
/// </summary>
public sealed class ElectronicDocumentRow
{
    public string Id { get; set; } = string.Empty;
    public string SourceRecordId { get; set; } = string.Empty;
    public string SourceType { get; set; } = string.Empty;
    public string Country { get; set; } = string.Empty;
    /// <summary>
    /// CreatedAt, MovementDate and SubmittedAt are text with no format enforced by this class.
    /// </summary>
    public string CreatedAt { get; set; } = string.Empty;
    public string MovementDate { get; set; } = string.Empty;
    public string JournalCode { get; set; } = string.Empty;
    public string VoucherCode { get; set; } = string.Empty;
    public string Customer { get; set; } = string.Empty;
    public string PaymentStatus { get; set; } = string.Empty;
    /// <summary>
    /// NetTotal, Paid and Remaining are independent decimals that each default to 0m. Nothing in
    /// this class computes one from the others.
    /// </summary>
    public decimal NetTotal { get; set; }
    public decimal Paid { get; set; }
    public decimal Remaining { get; set; }
    public string Uuid { get; set; } = string.Empty;
    public string SubmissionUuid { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string PortalStatus { get; set; } = string.Empty;
    public string PortalMessage { get; set; } = string.Empty;
    public string SubmittedAt { get; set; } = string.Empty;
}

/// <summary>
/// One submission attempt, holding the raw request and response JSON next to the parsed statuses.
/// Every new instance gets its own Id and timestamp.
/// </summary>
public sealed class ElectronicDocumentSubmissionRecord
{
    /// <summary>
    /// Format "N" gives 32 hex digits with no hyphens. Each construction creates a new value, which
    /// an assignment during loading then replaces.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string SourceRecordId { get; set; } = string.Empty;
    public string SourceType { get; set; } = string.Empty;
    public string Country { get; set; } = string.Empty;
    public string Uuid { get; set; } = string.Empty;
    public string SubmissionUuid { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string PortalStatus { get; set; } = string.Empty;
    public string PortalMessage { get; set; } = string.Empty;
    /// <summary>
    /// DateTime.Now is local time with Kind Local, taken at construction. An object built long
    /// before it is stored carries that earlier time unless the field is set again.
    /// </summary>
    public DateTime SubmittedAt { get; set; } = DateTime.Now;
    public string RequestJson { get; set; } = string.Empty;
    public string ResponseJson { get; set; } = string.Empty;
}

/// <summary>
/// Per-country electronic-invoice settings. Both country sections are always created, whichever
/// country is active.
/// </summary>
public sealed class ElectronicInvoiceSettings
{
    public EgyptElectronicInvoiceSettings Egypt { get; set; } = new();
    public SaudiElectronicInvoiceSettings Saudi { get; set; } = new();
}

/// <summary>
/// Settings for the Saudi submission. Certificates, keys, the token, the OTP and the secret are all
/// plain strings that default to empty.
/// </summary>
public sealed class SaudiElectronicInvoiceSettings
{
    public string VatNumber { get; set; } = string.Empty;
    public string CompanyName { get; set; } = string.Empty;
    public string Address { get; set; } = string.Empty;
    /// <summary>
    /// The country is the two-letter code "SA", while ElectronicInvoiceDefaults.ActiveCountry uses
    /// an Arabic country name. The two fields do not share a format.
    /// </summary>
    public string Country { get; set; } = "SA";
    public string City { get; set; } = string.Empty;
    public string CrNumber { get; set; } = string.Empty;
    public string ComplianceCertificate { get; set; } = string.Empty;
    public string ProductionCertificate { get; set; } = string.Empty;
    public string BinarySecurityToken { get; set; } = string.Empty;
    public string PrivateKey { get; set; } = string.Empty;
    public string Csr { get; set; } = string.Empty;
    public string Otp { get; set; } = string.Empty;
    /// <summary>
    /// The environment is Arabic text; the default is "تجربة".
    /// </summary>
    public string Environment { get; set; } = "تجربة";
    public string InvoiceType { get; set; } = "فاتورة ضريبية";
    /// <summary>
    /// Defaults to true, while InvoiceType separately holds the text "فاتورة ضريبية". The two are
    /// independent fields, so they can disagree.
    /// </summary>
    public bool IsSimplifiedInvoice { get; set; } = true;
    /// <summary>
    /// A bool with no initializer, so it is false unless set.
    /// </summary>
    public bool EnableRealSubmit { get; set; }
    /// <summary>
    /// The base URL and every endpoint start empty, so no address is configured by default.
    /// </summary>
    public string ApiBaseUrl { get; set; } = string.Empty;
    public string ComplianceEndpoint { get; set; } = string.Empty;
    public string ReportingEndpoint { get; set; } = string.Empty;
    public string ClearanceEndpoint { get; set; } = string.Empty;
    public string StatusEndpoint { get; set; } = string.Empty;
    public string CertificateRequestId { get; set; } = string.Empty;
    public string Secret { get; set; } = string.Empty;
}

/// <summary>
/// Holds only the active country choice for electronic invoicing.
/// </summary>
public sealed class ElectronicInvoiceDefaults
{
    /// <summary>
    /// The country is chosen by the literal Arabic name "مصر", not by the "SA"-style code used in
    /// SaudiElectronicInvoiceSettings.Country.
    /// </summary>
    public string ActiveCountry { get; set; } = "مصر";
}

/// <summary>
/// Root of the show/hide switches for each screen. Every section is created up front, so lookups on
/// a new instance need no null checks.
/// </summary>
public sealed class FieldVisibilitySettings
{
    /// <summary>
    /// An int with no initializer, so it is 0 on a new instance or when absent from loaded data.
    /// </summary>
    public int DefaultsVersion { get; set; }
    public ItemFieldsVisibilitySettings Items { get; set; } = new();
    public PurchaseFieldsVisibilitySettings Purchases { get; set; } = new();
    public PurchaseFieldsVisibilitySettings GoodsReceipt { get; set; } = new();
    public SalesFieldsVisibilitySettings Sales { get; set; } = new();
    public SalesFieldsVisibilitySettings GoodsIssue { get; set; } = new();
    /// <summary>
    /// SalesFieldsVisibilitySettings serves three sections: Sales, GoodsIssue and SalesQuote. Each
    /// has its own instance, but a new property added to that class appears in all three.
    /// </summary>
    public SalesFieldsVisibilitySettings SalesQuote { get; set; } = new();
    public PosFieldsVisibilitySettings Pos { get; set; } = new();
    public RestaurantFieldsVisibilitySettings Restaurant { get; set; } = new();
    public WarehouseTransferFieldsVisibilitySettings WarehouseTransfers { get; set; } = new();
    public BeginningInventoryFieldsVisibilitySettings BeginningInventory { get; set; } = new();
    public DamagedItemsFieldsVisibilitySettings DamagedItems { get; set; } = new();
}

/// <summary>
/// Every property in the visibility classes holds one of two literals: "إظهار" or "إخفاء". Any
/// other text matches neither.
/// </summary>
public sealed class ItemFieldsVisibilitySettings
{
    public string EnglishName { get; set; } = "إظهار";
    public string SuggestedPrice { get; set; } = "إظهار";
    /// <summary>
    /// Unlike most item fields, this one starts hidden.
    /// </summary>
    public string OpeningBalanceWithItemAdd { get; set; } = "إخفاء";
    /// <summary>
    /// Barcode2 through Barcode10 are nine separate properties, not a collection, so adding another
    /// barcode slot means adding a property.
    /// </summary>
    public string Barcode2 { get; set; } = "إظهار";
    public string Barcode3 { get; set; } = "إظهار";
    public string Barcode4 { get; set; } = "إظهار";
    public string Barcode5 { get; set; } = "إظهار";
    public string Barcode6 { get; set; } = "إظهار";
    public string Barcode7 { get; set; } = "إظهار";
    public string Barcode8 { get; set; } = "إظهار";
    public string Barcode9 { get; set; } = "إظهار";
    public string Barcode10 { get; set; } = "إظهار";
    public string Weight { get; set; } = "إظهار";
    public string CostCenter { get; set; } = "إخفاء";
}

/// <summary>
/// Purchase screen switches, also used for GoodsReceipt. Only CostCenter and CostColumn start
/// hidden.
/// </summary>
public sealed class PurchaseFieldsVisibilitySettings
{
    public string EntryDate { get; set; } = "إظهار";
    public string MovementDate { get; set; } = "إظهار";
    public string Time { get; set; } = "إظهار";
    public string SupplierBalance { get; set; } = "إظهار";
    public string CostCenter { get; set; } = "إخفاء";
    public string ReferenceNumber { get; set; } = "إظهار";
    public string Notes { get; set; } = "إظهار";
    public string Unit { get; set; } = "إظهار";
    public string Rate { get; set; } = "إظهار";
    public string Tax { get; set; } = "إظهار";
    public string Barcode { get; set; } = "إظهار";
    public string AvailableQuantity { get; set; } = "إظهار";
    public string Price { get; set; } = "إظهار";
    public string GrossTotal { get; set; } = "إظهار";
    public string DiscountAmount { get; set; } = "إظهار";
    public string DiscountPercent { get; set; } = "إظهار";
    public string NetAfterDiscount { get; set; } = "إظهار";
    public string TaxValue { get; set; } = "إظهار";
    public string TaxAmount { get; set; } = "إظهار";
    public string NetAfterTax { get; set; } = "إظهار";
    /// <summary>
    /// Starts hidden, as it does in the sales, POS and restaurant sections; only the warehouse
    /// transfer section shows it by default.
    /// </summary>
    public string CostColumn { get; set; } = "إخفاء";
    public string NetValue { get; set; } = "إظهار";
    public string InvoiceDiscount { get; set; } = "إظهار";
    public string InvoiceTotal { get; set; } = "إظهار";
    public string InvoiceTax { get; set; } = "إظهار";
    public string InvoiceDiscountTotal { get; set; } = "إظهار";
    public string InvoiceNet { get; set; } = "إظهار";
    public string PaidAmount { get; set; } = "إظهار";
    public string RemainingAmount { get; set; } = "إظهار";
    public string SaveAndPrintA4 { get; set; } = "إظهار";
    public string SaveAndPrint80 { get; set; } = "إظهار";
    public string PaymentStatus { get; set; } = "إظهار";
    public string DueDate { get; set; } = "إظهار";
    public string WithholdingTax { get; set; } = "إظهار";
    public string WithholdingTaxAmount { get; set; } = "إظهار";
    public string InvoiceWithholdingTax { get; set; } = "إظهار";
}

/// <summary>
/// Sales screen switches, shared by Sales, GoodsIssue and SalesQuote. CostCenter and CostColumn
/// start hidden; everything else starts shown.
/// </summary>
public sealed class SalesFieldsVisibilitySettings
{
    public string EntryDate { get; set; } = "إظهار";
    public string MovementDate { get; set; } = "إظهار";
    public string Time { get; set; } = "إظهار";
    public string EntryCode { get; set; } = "إظهار";
    public string VoucherCode { get; set; } = "إظهار";
    public string Store { get; set; } = "إظهار";
    public string CashAccount { get; set; } = "إظهار";
    public string CustomerBalance { get; set; } = "إظهار";
    public string CostCenter { get; set; } = "إخفاء";
    public string ReferenceNumber { get; set; } = "إظهار";
    public string Notes { get; set; } = "إظهار";
    public string Tax { get; set; } = "إظهار";
    public string Barcode { get; set; } = "إظهار";
    public string AvailableQuantity { get; set; } = "إظهار";
    public string DiscountAmount { get; set; } = "إظهار";
    public string DiscountPercent { get; set; } = "إظهار";
    public string TaxValue { get; set; } = "إظهار";
    public string SaveAndPrintA4 { get; set; } = "إظهار";
    public string SaveAndPrint80 { get; set; } = "إظهار";
    public string PaymentStatus { get; set; } = "إظهار";
    public string DueDate { get; set; } = "إظهار";
    public string CostColumn { get; set; } = "إخفاء";
    public string Rate { get; set; } = "إظهار";
    public string GrossTotal { get; set; } = "إظهار";
    public string NetAfterDiscount { get; set; } = "إظهار";
    public string Tracking { get; set; } = "إظهار";
    public string SalesRepresentative { get; set; } = "إظهار";
    public string Driver { get; set; } = "إظهار";
    public string WithholdingTax { get; set; } = "إظهار";
    public string WithholdingTaxAmount { get; set; } = "إظهار";
    public string InvoiceWithholdingTax { get; set; } = "إظهار";
}

/// <summary>
/// POS switches. The defaults follow the sales pattern: only CostCenter and CostColumn start
/// hidden.
/// </summary>
public sealed class PosFieldsVisibilitySettings
{
    public string EntryDate { get; set; } = "إظهار";
    public string MovementDate { get; set; } = "إظهار";
    public string Time { get; set; } = "إظهار";
    public string EntryCode { get; set; } = "إظهار";
    public string VoucherCode { get; set; } = "إظهار";
    public string CustomerBalance { get; set; } = "إظهار";
    public string CostCenter { get; set; } = "إخفاء";
    public string ReferenceNumber { get; set; } = "إظهار";
    public string Notes { get; set; } = "إظهار";
    public string Tax { get; set; } = "إظهار";
    public string Barcode { get; set; } = "إظهار";
    public string AvailableQuantity { get; set; } = "إظهار";
    public string DiscountAmount { get; set; } = "إظهار";
    public string DiscountPercent { get; set; } = "إظهار";
    public string TaxValue { get; set; } = "إظهار";
    public string SaveAndPrintA4 { get; set; } = "إظهار";
    public string SaveAndPrint80 { get; set; } = "إظهار";
    public string PaymentStatus { get; set; } = "إظهار";
    public string DueDate { get; set; } = "إظهار";
    public string CostColumn { get; set; } = "إخفاء";
    public string AddCustomerIcon { get; set; } = "إظهار";
    public string Unit { get; set; } = "إظهار";
    public string Price { get; set; } = "إظهار";
    public string Rate { get; set; } = "إظهار";
    public string GrossTotal { get; set; } = "إظهار";
    public string NetAfterDiscount { get; set; } = "إظهار";
    public string TaxAmount { get; set; } = "إظهار";
    public string NetAfterTax { get; set; } = "إظهار";
    public string NetValue { get; set; } = "إظهار";
    public string InvoiceDiscount { get; set; } = "إظهار";
    public string InvoiceTotal { get; set; } = "إظهار";
    public string InvoiceTax { get; set; } = "إظهار";
    public string InvoiceDiscountTotal { get; set; } = "إظهار";
    public string InvoiceNet { get; set; } = "إظهار";
    public string PaidAmount { get; set; } = "إظهار";
    public string RemainingAmount { get; set; } = "إظهار";
    public string Tracking { get; set; } = "إظهار";
    public string SalesRepresentative { get; set; } = "إظهار";
    public string Driver { get; set; } = "إظهار";
    public string WithholdingTax { get; set; } = "إظهار";
    public string WithholdingTaxAmount { get; set; } = "إظهار";
    public string InvoiceWithholdingTax { get; set; } = "إظهار";
}

/// <summary>
/// Restaurant switches. Many more fields start hidden here than in the sales or POS sections,
/// including the dates, customer balance, notes, barcode, discounts and tax columns.
/// </summary>
public sealed class RestaurantFieldsVisibilitySettings
{
    /// <summary>
    /// EntryDate, MovementDate, Time and EntryCode all start hidden here, while the sales and POS
    /// sections show them.
    /// </summary>
    public string EntryDate { get; set; } = "إخفاء";
    public string MovementDate { get; set; } = "إخفاء";
    public string Time { get; set; } = "إخفاء";
    public string EntryCode { get; set; } = "إخفاء";
    public string VoucherCode { get; set; } = "إظهار";
    public string Store { get; set; } = "إظهار";
    public string CashAccount { get; set; } = "إظهار";
    public string CustomerBalance { get; set; } = "إخفاء";
    public string CostCenter { get; set; } = "إخفاء";
    public string ReferenceNumber { get; set; } = "إخفاء";
    public string Notes { get; set; } = "إخفاء";
    public string Unit { get; set; } = "إظهار";
    public string Rate { get; set; } = "إخفاء";
    public string Barcode { get; set; } = "إخفاء";
    public string AvailableQuantity { get; set; } = "إخفاء";
    public string Price { get; set; } = "إظهار";
    public string GrossTotal { get; set; } = "إظهار";
    public string DiscountAmount { get; set; } = "إخفاء";
    public string DiscountPercent { get; set; } = "إخفاء";
    public string NetAfterDiscount { get; set; } = "إظهار";
    public string Tax { get; set; } = "إخفاء";
    public string TaxValue { get; set; } = "إخفاء";
    public string TaxAmount { get; set; } = "إخفاء";
    public string NetAfterTax { get; set; } = "إظهار";
    public string CostColumn { get; set; } = "إخفاء";
    public string NetValue { get; set; } = "إظهار";
    public string InvoiceDiscount { get; set; } = "إظهار";
    public string InvoiceTotal { get; set; } = "إظهار";
    public string InvoiceTax { get; set; } = "إخفاء";
    public string InvoiceDiscountTotal { get; set; } = "إظهار";
    public string InvoiceNet { get; set; } = "إظهار";
    public string PaidAmount { get; set; } = "إظهار";
    public string RemainingAmount { get; set; } = "إظهار";
    public string SaveAndPrintA4 { get; set; } = "إظهار";
    public string SaveAndPrint80 { get; set; } = "إظهار";
    public string PaymentStatus { get; set; } = "إظهار";
    public string DueDate { get; set; } = "إظهار";
    public string AllItems { get; set; } = "إظهار";
    public string FavoriteItems { get; set; } = "إظهار";
    public string Favorite { get; set; } = "إظهار";
    public string AddCustomerIcon { get; set; } = "إظهار";
    public string TakeAway { get; set; } = "إظهار";
    public string Delivery { get; set; } = "إظهار";
    public string DeliveryApp { get; set; } = "إظهار";
    public string Hall { get; set; } = "إظهار";
    public string External { get; set; } = "إظهار";
    public string Application { get; set; } = "إظهار";
    public string Waiter { get; set; } = "إظهار";
    public string Table { get; set; } = "إظهار";
    public string ReservedTables { get; set; } = "إظهار";
    public string MergeTables { get; set; } = "إظهار";
    public string SplitTables { get; set; } = "إظهار";
    public string MoveTables { get; set; } = "إظهار";
    public string ItemNotes { get; set; } = "إظهار";
    public string HoldInvoice { get; set; } = "إظهار";
    public string HeldInvoices { get; set; } = "إظهار";
    public string Shift { get; set; } = "إظهار";
    /// <summary>
    /// Tracking starts hidden here but shown in the sales and POS sections.
    /// </summary>
    public string Tracking { get; set; } = "إخفاء";
    public string SalesRepresentative { get; set; } = "إظهار";
    public string Driver { get; set; } = "إظهار";
    public string WithholdingTax { get; set; } = "إظهار";
    public string WithholdingTaxAmount { get; set; } = "إظهار";
    public string InvoiceWithholdingTax { get; set; } = "إظهار";
}

/// <summary>
/// Warehouse transfer switches. CostCenter is the only field that starts hidden.
/// </summary>
public sealed class WarehouseTransferFieldsVisibilitySettings
{
    public string VoucherCode { get; set; } = "إظهار";
    public string EntryCode { get; set; } = "إظهار";
    public string EntryDate { get; set; } = "إظهار";
    public string MovementDate { get; set; } = "إظهار";
    public string Notes { get; set; } = "إظهار";
    public string Cost { get; set; } = "إظهار";
    /// <summary>
    /// Starts shown here, unlike CostColumn in the purchase, sales, POS and restaurant sections,
    /// where it starts hidden.
    /// </summary>
    public string CostColumn { get; set; } = "إظهار";
    public string CostCenter { get; set; } = "إخفاء";
}

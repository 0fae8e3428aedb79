/*
 * Keeps goods receipt and goods issue permits in two JSON lists and turns a permit into a purchase
 * or sales invoice. The permit type picks the file and the voucher prefix: the receipt type maps
 * to goods-receipts.json and GR, and any other value maps to goods-issues.json and GI. Lookup
 * calls pass straight through to the purchase and sales invoice services. A conversion builds the
 * invoice from the permit header and lines, fills the totals from the lines and saves it through
 * the matching service. It then flags the permit as converted and saves it, which blocks a second
 * conversion.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Peltalix.Desktop.Models;

namespace Peltalix.Desktop.Services;

public sealed class ItemPermitService
{
    private const string GoodsReceiptsFileName = "goods-receipts.json";
    private const string GoodsIssuesFileName = "goods-issues.json";

    private readonly LocalDataStoreService _store = new();
    private readonly PurchaseInvoiceService _purchaseService = new();
    private readonly SalesInvoiceService _salesService = new();
    private readonly ProductInventoryLookupService _inventoryLookupService = new();

    /// <summary>
    /// Any type other than the receipt string, including null or a misspelling, falls through to
    /// the goods-issue file.
    /// </summary>
    private static string FileNameFor(string permitType) => permitType == "استلام" ? GoodsReceiptsFileName : GoodsIssuesFileName;

    public List<ItemPermitRecord> Load(string permitType) => _store.LoadList<ItemPermitRecord>(FileNameFor(permitType));

    /// <summary>
    /// Upserts by Id. An existing record is replaced in place and keeps its position; otherwise the
    /// record is appended.
    /// </summary>
    public void Save(ItemPermitRecord record)
    {
        var records = Load(record.PermitType);
        var index = records.FindIndex(x => x.Id == record.Id);
        if (index >= 0) records[index] = record; else records.Add(record);
        _store.SaveList(FileNameFor(record.PermitType), records);
    }

    public void Delete(string permitType, string id)
    {
        var records = Load(permitType);
        // Removes every record with the id. The file is still rewritten when nothing matched.
        records.RemoveAll(x => x.Id == id);
        _store.SaveList(FileNameFor(permitType), records);
    }

    /// <summary>
    /// Strips the prefix from existing codes, takes the next 6-wide code and puts the prefix back.
    /// For example, GR000041 is read as 000041. A null code counts as empty.
    /// </summary>
    public string NextVoucherCode(string permitType)
    {
        var prefix = permitType == "استلام" ? "GR" : "GI";
        var next = LocalDataStoreService.NextCode(Load(permitType).Select(x => x.VoucherCode?.Replace(prefix, string.Empty) ?? string.Empty), 6);
        return prefix + next;
    }

    /// <summary>
    /// These lookups delegate to the invoice services. Receipts and issues share the purchase item
    /// list and store accounts.
    /// </summary>
    public List<BeginningInventoryItemLookup> LoadItems() => _purchaseService.LoadEligibleItems();
    public List<AccountingAccount> LoadStores() => _purchaseService.LoadStoreAccounts();
    public List<AccountingAccount> LoadCashAccounts() => _salesService.LoadCashAccounts();
    public List<TaxRecord> LoadTaxes() => _salesService.LoadTaxes();
    public List<SupplierRecord> LoadSuppliers() => _purchaseService.LoadSuppliers();
    public List<CustomerRecord> LoadCustomers() => _salesService.LoadCustomers();

    /// <summary>
    /// Builds and saves a purchase invoice from a permit, with the permit's partner as supplier. It
    /// then marks the permit as converted.
    /// </summary>
    public PurchaseInvoiceRecord ConvertToPurchaseInvoice(ItemPermitRecord permit)
    {
        // The flag on the passed permit is the only guard. It is set only after the invoice has
        // been saved.
        if (permit.ConvertedToInvoice) throw new InvalidOperationException("تم تحويل الإذن إلى فاتورة بالفعل.");
        // Items are loaded once, and each line looks up its item by ItemId. A missing item passes
        // null, which leaves that line's group and brand empty.
        var items = _inventoryLookupService.LoadItems();
        // Fresh voucher and entry codes come from the purchase service. The permit's voucher code
        // is kept as the reference number, and non-blank permit notes are kept over the default
        // text.
        var invoice = new PurchaseInvoiceRecord
        {
            VoucherCode = _purchaseService.NextVoucherCode(),
            EntryCode = _purchaseService.NextEntryCode(),
            EntryDate = DateTime.Today,
            MovementDate = permit.MovementDate,
            Time = DateTime.Now.ToString("HH:mm:ss"),
            SupplierId = permit.PartnerId,
            SupplierName = permit.PartnerName,
            SupplierAccountCode = permit.PartnerAccountCode,
            ReferenceNumber = permit.VoucherCode,
            StoreAccountId = permit.StoreAccountId,
            StoreAccountCode = permit.StoreAccountCode,
            StoreAccountName = permit.StoreAccountName,
            CashAccountId = permit.CashAccountId,
            CashAccountCode = permit.CashAccountCode,
            CashAccountName = permit.CashAccountName,
            Notes = string.IsNullOrWhiteSpace(permit.Notes) ? "تحويل من إذن استلام بضاعة " + permit.VoucherCode : permit.Notes,
            PaymentStatus = permit.PaymentStatus,
            AddedDate = DateTime.Now.ToString("yyyy-MM-dd"),
            AddedTime = DateTime.Now.ToString("HH:mm:ss"),
            AddedBy = UserSessionService.CurrentUserName,
            Lines = permit.Lines.Select(line => ToPurchaseLine(line, items.FirstOrDefault(x => x.Id == line.ItemId))).ToList()
        };
        // Totals are the sums of each line's Gross, TaxAmount and NetAfterTax. No discount is
        // carried over from the permit.
        invoice.TotalCost = invoice.Lines.Sum(x => x.Gross);
        invoice.TotalTax = invoice.Lines.Sum(x => x.TaxAmount);
        invoice.TotalDiscount = 0;
        invoice.NetInvoice = invoice.Lines.Sum(x => x.NetAfterTax);
        // The permit's paid amount is used only for the cash status. Net 1150 with 1000 paid
        // leaves 150 remaining, and 1200 paid leaves 0 rather than a negative.
        invoice.PaidAmount = permit.PaymentStatus == "كاش" ? permit.PaidAmount : 0;
        invoice.RemainingAmount = Math.Max(0, invoice.NetInvoice - invoice.PaidAmount);
        // The invoice is saved first so its Id and voucher code can be recorded on the permit. The
        // permit is then re-saved into its own type's file.
        _purchaseService.Save(invoice);
        permit.ConvertedToInvoice = true;
        permit.ConvertedInvoiceId = invoice.Id;
        permit.ConvertedInvoiceVoucherCode = invoice.VoucherCode;
        Save(permit);
        return invoice;
    }

    /// <summary>
    /// Follows the same steps as ConvertToPurchaseInvoice, using the sales service and customer
    /// fields, and sets the invoice type to a sales invoice.
    /// </summary>
    public SalesInvoiceRecord ConvertToSalesInvoice(ItemPermitRecord permit)
    {
        if (permit.ConvertedToInvoice) throw new InvalidOperationException("تم تحويل الإذن إلى فاتورة بالفعل.");
        var items = _inventoryLookupService.LoadItems();
        var invoice = new SalesInvoiceRecord
        {
            InvoiceType = "فاتورة مبيعات",
            VoucherCode = _salesService.NextVoucherCode(),
            EntryCode = _salesService.NextEntryCode(),
            EntryDate = DateTime.Today,
            MovementDate = permit.MovementDate,
            Time = DateTime.Now.ToString("HH:mm:ss"),
            CustomerId = permit.PartnerId,
            CustomerName = permit.PartnerName,
            CustomerAccountCode = permit.PartnerAccountCode,
            ReferenceNumber = permit.VoucherCode,
            StoreAccountId = permit.StoreAccountId,
            StoreAccountCode = permit.StoreAccountCode,
            StoreAccountName = permit.StoreAccountName,
            CashAccountId = permit.CashAccountId,
            CashAccountCode = permit.CashAccountCode,
            CashAccountName = permit.CashAccountName,
            Notes = string.IsNullOrWhiteSpace(permit.Notes) ? "تحويل من إذن صرف بضاعة " + permit.VoucherCode : permit.Notes,
            PaymentStatus = permit.PaymentStatus,
            AddedDate = DateTime.Now.ToString("yyyy-MM-dd"),
            AddedTime = DateTime.Now.ToString("HH:mm:ss"),
            AddedBy = UserSessionService.CurrentUserName,
            Lines = permit.Lines.Select(line => ToSalesLine(line, items.FirstOrDefault(x => x.Id == line.ItemId))).ToList()
        };
        invoice.TotalCost = invoice.Lines.Sum(x => x.Gross);
        invoice.TotalTax = invoice.Lines.Sum(x => x.TaxAmount);
        invoice.TotalDiscount = 0;
        invoice.NetInvoice = invoice.Lines.Sum(x => x.NetAfterTax);
        // Cash status takes the permit's paid amount, and any other status leaves nothing paid.
        // Remaining is clamped at zero.
        invoice.PaidAmount = permit.PaymentStatus == "كاش" ? permit.PaidAmount : 0;
        invoice.RemainingAmount = Math.Max(0, invoice.NetInvoice - invoice.PaidAmount);
        // The invoice is saved before the permit is flagged, so a failed save leaves the permit
        // convertible.
        _salesService.Save(invoice);
        permit.ConvertedToInvoice = true;
        permit.ConvertedInvoiceId = invoice.Id;
        permit.ConvertedInvoiceVoucherCode = invoice.VoucherCode;
        Save(permit);
        return invoice;
    }

    /// <summary>
    /// A factor of zero or less becomes 1, so unit-to-base conversion never multiplies by zero or a
    /// negative. The permit price becomes the line cost. The group and brand come from the item's
    /// record.
    /// </summary>
    private static PurchaseInvoiceLineRecord ToPurchaseLine(ItemPermitLineRecord line, ItemRecord? item) => new()
    {
        ItemId = line.ItemId,
        ItemCode = line.ItemCode,
        ItemType = line.ItemType,
        GroupId = item?.GroupId ?? string.Empty,
        GroupName = item?.GroupName ?? string.Empty,
        BrandId = item?.BrandId ?? string.Empty,
        BrandName = item?.BrandName ?? string.Empty,
        ArabicName = line.ArabicName,
        Barcode = line.Barcode,
        UnitId = line.UnitId,
        UnitCode = line.UnitCode,
        UnitName = line.UnitName,
        Factor = line.Factor <= 0 ? 1 : line.Factor,
        Quantity = line.Quantity,
        Cost = line.Price,
        TaxId = line.TaxId,
        TaxName = line.TaxName,
        TaxType = line.TaxType,
        TaxRate = line.TaxRate,
        TaxAmount = line.TaxAmount
    };

    /// <summary>
    /// Applies the same mapping as ToPurchaseLine to a sales line. The permit price becomes the
    /// line cost, and a factor of zero or less becomes 1.
    /// </summary>
    private static SalesInvoiceLineRecord ToSalesLine(ItemPermitLineRecord line, ItemRecord? item) => new()
    {
        ItemId = line.ItemId,
        ItemCode = line.ItemCode,
        ItemType = line.ItemType,
        GroupId = item?.GroupId ?? string.Empty,
        GroupName = item?.GroupName ?? string.Empty,
        BrandId = item?.BrandId ?? string.Empty,
        BrandName = item?.BrandName ?? string.Empty,
        ArabicName = line.ArabicName,
        Barcode = line.Barcode,
        UnitId = line.UnitId,
        UnitCode = line.UnitCode,
        UnitName = line.UnitName,
        Factor = line.Factor <= 0 ? 1 : line.Factor,
        Quantity = line.Quantity,
        Cost = line.Price,
        TaxId = line.TaxId,
        TaxName = line.TaxName,
        TaxType = line.TaxType,
        TaxRate = line.TaxRate,
        TaxAmount = line.TaxAmount
    };
}

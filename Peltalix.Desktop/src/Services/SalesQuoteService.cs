/*
 * Stores price quotes as sales invoice records in their own JSON file, apart from invoices, and
 * takes customers, taxes, accounts, items and stock lookups from the sales invoice service. Each
 * save reloads the whole list and recomputes the record's totals. It then replaces a record that
 * matches by Id or voucher code, or appends the record, and rewrites the file. Saved quotes get no
 * entry code and no payment: the paid amount is set to zero and the remaining amount to the full
 * net.
 */
using Peltalix.Desktop.Models;

namespace Peltalix.Desktop.Services;

public sealed class SalesQuoteService
{
    private const string SalesQuotesFileName = "sales-quotes.json";
    private readonly LocalDataStoreService _storeService = new();
    private readonly SalesInvoiceService _salesService = new();

    public List<SalesInvoiceRecord> LoadRecords()
    {
        var records = _storeService.LoadList<SalesInvoiceRecord>(SalesQuotesFileName);
        // A record stored without a type gets the quote type label when it is loaded, so callers
        // always see a type.
        foreach (var record in records.Where(record => string.IsNullOrWhiteSpace(record.InvoiceType)))
            record.InvoiceType = "عرض سعر";

        return records;
    }

    public List<CustomerRecord> LoadCustomers() => _salesService.LoadCustomers();
    public List<TaxRecord> LoadTaxes() => _salesService.LoadTaxes();
    public List<AccountingAccount> LoadStoreAccounts() => _salesService.LoadStoreAccounts();
    public List<AccountingAccount> LoadCashAccounts() => _salesService.LoadCashAccounts();
    public List<BeginningInventoryItemLookup> LoadEligibleItems() => _salesService.LoadEligibleItems();
    public decimal GetCustomerBalance(string customerAccountCode) => _salesService.GetCustomerBalance(customerAccountCode);
    public decimal GetAvailableQuantityBase(string itemId, string storeAccountId, string? storeAccountCode = null, string? storeAccountName = null) =>
        _salesService.GetAvailableQuantityBase(itemId, storeAccountId, storeAccountCode, storeAccountName);

    public decimal GetCompositeAvailableQuantityBase(string itemId, string storeAccountId, string? storeAccountCode = null, string? storeAccountName = null) =>
        _salesService.GetCompositeAvailableQuantityBase(itemId, storeAccountId, storeAccountCode, storeAccountName);

    public List<SalesTrackingAvailabilityOption> GetAvailableTrackingOptions(string itemId, string itemType, string storeAccountId, string? storeAccountCode = null, string? storeAccountName = null) =>
        _salesService.GetAvailableTrackingOptions(itemId, itemType, storeAccountId, storeAccountCode, storeAccountName);

    public string NextVoucherCode()
    {
        var records = LoadRecords();
        // The next code comes only from the voucher codes already in the quotes file, so quote
        // numbering runs apart from invoice numbering.
        return LocalDataStoreService.NextCode(records.Select(x => x.VoucherCode), 6);
    }

    public string NextEntryCode()
    {
        return string.Empty;
    }

    public SalesInvoiceRecord? FindById(string id)
    {
        if (string.IsNullOrWhiteSpace(id))
            return null;

        // The Id match ignores case, as it does in Save and Delete.
        return LoadRecords().FirstOrDefault(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase));
    }

    public void Save(SalesInvoiceRecord record)
    {
        var records = LoadRecords();
        NormalizeRecordTotals(record);
        // An existing record matches when its non-blank Id or its non-blank voucher code is equal,
        // ignoring case. The first match is replaced, so a record with a new Id that reuses a
        // voucher code overwrites that quote.
        var existingIndex = records.FindIndex(x =>
            (!string.IsNullOrWhiteSpace(record.Id) && string.Equals(x.Id, record.Id, StringComparison.OrdinalIgnoreCase)) ||
            (!string.IsNullOrWhiteSpace(record.VoucherCode) && string.Equals(x.VoucherCode, record.VoucherCode, StringComparison.OrdinalIgnoreCase)));

        if (existingIndex >= 0)
            records[existingIndex] = record;
        else
            records.Add(record);

        _storeService.SaveList(SalesQuotesFileName, records);
    }

    public bool Delete(string id)
    {
        var records = LoadRecords();
        var removed = records.RemoveAll(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase));
        // When no record has that Id, nothing is written back and the caller gets false.
        if (removed <= 0)
            return false;

        _storeService.SaveList(SalesQuotesFileName, records);
        return true;
    }

    private static void NormalizeRecordTotals(SalesInvoiceRecord record)
    {
        // For example, lines with gross 100 and 50, line discounts of 10, an invoice discount of 5
        // and tax of 14 give a discount of 15 and a net of 150 - 15 + 14 = 149. A negative invoice
        // discount counts as 0, and a negative net is set to 0.
        var gross = record.Lines.Sum(x => x.Gross);
        var discount = record.Lines.Sum(x => x.LineDiscount);
        var invoiceDiscount = Math.Max(0m, record.InvoiceDiscount);
        discount += invoiceDiscount;
        var tax = record.Lines.Sum(x => x.TaxAmount);
        var net = Math.Max(0m, gross - discount + tax);
        record.InvoiceType = "عرض سعر";
        record.EntryCode = string.Empty;

        // TotalCost is filled with the summed gross of the lines.
        record.TotalCost = gross;
        record.TotalTax = tax;
        record.TotalDiscount = discount;
        record.NetInvoice = net;
        record.PaidAmount = decimal.Zero;
        record.RemainingAmount = net;
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using Peltalix.Desktop.Models;

namespace Peltalix.Desktop.Services;

/// <summary>
/// Builds the rows of the detailed item report: every line of one item on the sales invoices,
/// sales returns, purchase invoices and purchase returns whose movement date falls in the range.
/// </summary>
public sealed class DetailedItemReportService
{
    private readonly SalesInvoiceService _salesInvoiceService = new();
    private readonly SalesReturnService _salesReturnService = new();
    private readonly PurchaseInvoiceService _purchaseInvoiceService = new();
    private readonly PurchaseReturnService _purchaseReturnService = new();

    public List<DetailedItemReportRow> Load(string itemId, DateTime? fromDate, DateTime? toDate) =>
        BuildRows(
            itemId,
            fromDate,
            toDate,
            _salesInvoiceService.LoadRecords(),
            _salesReturnService.LoadRecords(),
            _purchaseInvoiceService.LoadRecords(),
            _purchaseReturnService.LoadRecords());

    /// <summary>
    /// Both date bounds are inclusive and compare the date part only; a null bound leaves that side
    /// open. Cancelled invoices are left out. Quantities stay in the line unit. Value is quantity ×
    /// price, Discount the line discount, Tax the line tax, and Total the line's own net total.
    /// Rows are ordered by movement date, then by the time the document was added.
    /// </summary>
    public static List<DetailedItemReportRow> BuildRows(
        string itemId,
        DateTime? fromDate,
        DateTime? toDate,
        IEnumerable<SalesInvoiceRecord> salesInvoices,
        IEnumerable<SalesReturnRecord> salesReturns,
        IEnumerable<PurchaseInvoiceRecord> purchaseInvoices,
        IEnumerable<PurchaseReturnRecord> purchaseReturns)
    {
        bool InRange(DateTime date) =>
            (!fromDate.HasValue || date.Date >= fromDate.Value.Date) &&
            (!toDate.HasValue || date.Date <= toDate.Value.Date);

        var rows = new List<DetailedItemReportRow>();

        foreach (var invoice in salesInvoices.Where(x => !x.IsCancelled && InRange(x.MovementDate)))
        {
            foreach (var line in invoice.Lines.Where(x => x.ItemId == itemId))
            {
                rows.Add(NewRow(invoice, invoice.VoucherCode, invoice.CustomerName,
                    string.IsNullOrWhiteSpace(invoice.InvoiceType) ? "فاتورة مبيعات" : invoice.InvoiceType,
                    invoice.Notes, line.UnitName, line.Quantity, line.Gross, line.LineDiscount, line.TaxAmount, line.NetAfterTax,
                    invoice.MovementDate));
            }
        }

        foreach (var record in salesReturns.Where(x => InRange(x.MovementDate)))
        {
            foreach (var line in record.Lines.Where(x => x.ItemId == itemId))
            {
                rows.Add(NewRow(record, record.VoucherCode, record.CustomerName, "مرتجع مبيعات", record.Notes, line.UnitName,
                    line.ReturnedQuantity, line.GrossTotal, line.ReturnedQuantity * line.DiscountPerUnit, line.TaxAmount,
                    line.ReturnLineTotal, record.MovementDate));
            }
        }

        foreach (var invoice in purchaseInvoices.Where(x => !x.IsCancelled && InRange(x.MovementDate)))
        {
            foreach (var line in invoice.Lines.Where(x => x.ItemId == itemId))
            {
                rows.Add(NewRow(invoice, invoice.VoucherCode, invoice.SupplierName, "فاتورة مشتريات", invoice.Notes, line.UnitName,
                    line.Quantity, line.Gross, line.LineDiscount, line.TaxAmount, line.NetAfterTax, invoice.MovementDate));
            }
        }

        foreach (var record in purchaseReturns.Where(x => InRange(x.MovementDate)))
        {
            foreach (var line in record.Lines.Where(x => x.ItemId == itemId))
            {
                rows.Add(NewRow(record, record.VoucherCode, record.SupplierName, "مرتجع مشتريات", record.Notes, line.UnitName,
                    line.ReturnedQuantity, line.ReturnedQuantity * line.Cost, line.ReturnedQuantity * line.DiscountPerUnit,
                    line.TaxAmount, line.ReturnLineTotal, record.MovementDate));
            }
        }

        return rows
            .OrderBy(x => x.MovementDate)
            .ThenBy(x => x.AddedDate)
            .ThenBy(x => x.AddedTime)
            .ToList();
    }

    private static DetailedItemReportRow NewRow(
        AuditedRecord document,
        string voucherCode,
        string accountName,
        string movementType,
        string statement,
        string unitName,
        decimal quantity,
        decimal value,
        decimal discount,
        decimal tax,
        decimal total,
        DateTime movementDate) => new()
    {
        MovementDate = movementDate,
        AddedDate = document.AddedDate,
        AddedTime = document.AddedTime,
        VoucherCode = voucherCode,
        AccountName = accountName,
        MovementType = movementType,
        Statement = statement,
        UnitName = unitName,
        Quantity = quantity,
        Value = value,
        Discount = discount,
        Tax = tax,
        Total = total
    };
}

/*
 * Defines the flat row types that report data is carried in, with every display value turned into
 * a string ahead of time. Static factory methods turn purchase and sales invoice records into
 * these rows, either one row per invoice line or one row per invoice. Each factory fills only the
 * fields its report shape uses. Any field a factory does not set keeps its initial value: an empty
 * string, zero or an empty list. So a single ReportRow type can serve both the line-level and the
 * invoice-level reports.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using ClosedXML.Excel;
using Microsoft.Data.SqlClient;
using Microsoft.Win32;
using Peltalix.Desktop.Models;
using Peltalix.Desktop.Services;

namespace Peltalix.Desktop;

/// <summary>
/// Money and quantity fields are formatted with "N2", which gives two decimals with group
/// separators in the current culture. For example, 1234.5 becomes "1,234.50" under an English
/// culture.
/// </summary>
public sealed class ReportRow
{
    public string AddedDate { get; set; } = string.Empty;
    public string MovementDate { get; set; } = string.Empty;
    public string EntryCode { get; set; } = string.Empty;
    public string VoucherCode { get; set; } = string.Empty;
    public string ReferenceNumber { get; set; } = string.Empty;
    public string ItemName { get; set; } = string.Empty;
    public string UnitName { get; set; } = string.Empty;
    public string Barcode { get; set; } = string.Empty;
    public string Factor { get; set; } = string.Empty;
    public string GroupName { get; set; } = string.Empty;
    public string BrandName { get; set; } = string.Empty;
    public string Quantity { get; set; } = string.Empty;
    public string Cost { get; set; } = string.Empty;
    public string TotalCost { get; set; } = string.Empty;
    public string Returned { get; set; } = string.Empty;
    public string NetAfterReturn { get; set; } = string.Empty;
    public string User { get; set; } = string.Empty;
    public string DelegateName { get; set; } = string.Empty;
    public string Store { get; set; } = string.Empty;
    public string Cash { get; set; } = string.Empty;
    public string PaymentStatus { get; set; } = string.Empty;
    public string CostCenter { get; set; } = string.Empty;
    public string InvoiceTotal { get; set; } = string.Empty;
    public List<ReportItemRow> Items { get; set; } = new();
    public string ItemId { get; set; } = string.Empty;
    public string MovementType { get; set; } = string.Empty;
    public string MovementValue { get; set; } = string.Empty;
    public List<DetailInvoiceRow> DetailRows { get; set; } = new();
    public bool HasDetails { get; set; }

    /// <summary>
    /// Raw decimal companions of the display strings, so totals can be summed without parsing text
    /// back. Among the factories here, only the invoice-level ones set TotalCostValue.
    /// QuantityValue, CostValue and ProfitValue stay 0 for rows they build.
    /// </summary>
    public decimal QuantityValue { get; set; }
    public decimal CostValue { get; set; }
    public decimal TotalCostValue { get; set; }
    public string Profit { get; set; } = string.Empty;
    public decimal ProfitValue { get; set; }

    /// <summary>
    /// Returns "-" when the name is null or whitespace, even if a code exists. Otherwise it joins
    /// both parts, so code "101" with name "Main" gives "101 - Main".
    /// </summary>
    private static string Cc(string code, string name) =>
        string.IsNullOrWhiteSpace(name) ? "-" : code + " - " + name;

    /// <summary>
    /// Builds one row per purchase line, with the returned quantity and value passed in by the
    /// caller. NetAfterReturn is clamped at zero. Gross 100 with returns of 30 gives "70.00", while
    /// gross 100 with returns of 120 gives "0.00" rather than a negative amount. UnitName,
    /// DelegateName and InvoiceTotal are left empty.
    /// </summary>
    public static ReportRow FromPurchaseLine(PurchaseInvoiceRecord inv, PurchaseInvoiceLineRecord line, decimal retQty, decimal retVal) => new()
    {
        AddedDate = inv.AddedDate,
        MovementDate = inv.MovementDate.ToString("yyyy-MM-dd"),
        EntryCode = inv.EntryCode,
        VoucherCode = inv.VoucherCode,
        ReferenceNumber = inv.ReferenceNumber,
        ItemName = line.DisplayArabicName,
        Barcode = line.Barcode,
        Factor = line.Factor.ToString("N2"),
        GroupName = line.GroupName,
        BrandName = line.BrandName,
        Quantity = line.Quantity.ToString("N2"),
        Cost = line.Cost.ToString("N2"),
        TotalCost = line.Gross.ToString("N2"),
        Returned = retQty.ToString("N2"),
        NetAfterReturn = Math.Max(0m, line.Gross - retVal).ToString("N2"),
        User = inv.AddedBy,
        Store = inv.StoreAccountName,
        Cash = inv.CashAccountName,
        PaymentStatus = inv.PaymentStatus,
        CostCenter = Cc(inv.CostCenterCode, inv.CostCenterName)
    };

    /// <summary>
    /// Mirrors FromPurchaseLine field for field over sales records. It does not set DelegateName,
    /// even though FromSalesInvoice does.
    /// </summary>
    public static ReportRow FromSalesLine(SalesInvoiceRecord inv, SalesInvoiceLineRecord line, decimal retQty, decimal retVal) => new()
    {
        AddedDate = inv.AddedDate,
        MovementDate = inv.MovementDate.ToString("yyyy-MM-dd"),
        EntryCode = inv.EntryCode,
        VoucherCode = inv.VoucherCode,
        ReferenceNumber = inv.ReferenceNumber,
        ItemName = line.DisplayArabicName,
        Barcode = line.Barcode,
        Factor = line.Factor.ToString("N2"),
        GroupName = line.GroupName,
        BrandName = line.BrandName,
        Quantity = line.Quantity.ToString("N2"),
        Cost = line.Cost.ToString("N2"),
        TotalCost = line.Gross.ToString("N2"),
        Returned = retQty.ToString("N2"),
        NetAfterReturn = Math.Max(0m, line.Gross - retVal).ToString("N2"),
        User = inv.AddedBy,
        Store = inv.StoreAccountName,
        Cash = inv.CashAccountName,
        PaymentStatus = inv.PaymentStatus,
        CostCenter = Cc(inv.CostCenterCode, inv.CostCenterName)
    };

    /// <summary>
    /// Invoice-level row: InvoiceTotal and TotalCostValue both come from NetInvoice, one as text
    /// and one as a number. Items holds one entry per invoice line. ReferenceNumber, store, cash
    /// and cost center fields stay empty.
    /// </summary>
    public static ReportRow FromPurchaseInvoice(PurchaseInvoiceRecord inv) => new()
    {
        AddedDate = inv.AddedDate,
        MovementDate = inv.MovementDate.ToString("yyyy-MM-dd"),
        EntryCode = inv.EntryCode,
        VoucherCode = inv.VoucherCode,
        InvoiceTotal = inv.NetInvoice.ToString("N2"),
        TotalCostValue = inv.NetInvoice,
        PaymentStatus = inv.PaymentStatus,
        Items = inv.Lines.Select(x => new ReportItemRow
        {
            Name = x.DisplayArabicName,
            Quantity = x.Quantity.ToString("N2"),
            Total = x.Gross.ToString("N2")
        }).ToList()
    };

    /// <summary>
    /// Same shape as FromPurchaseInvoice, plus the sales representative, which only sales invoices
    /// carry.
    /// </summary>
    public static ReportRow FromSalesInvoice(SalesInvoiceRecord inv) => new()
    {
        AddedDate = inv.AddedDate,
        MovementDate = inv.MovementDate.ToString("yyyy-MM-dd"),
        EntryCode = inv.EntryCode,
        VoucherCode = inv.VoucherCode,
        InvoiceTotal = inv.NetInvoice.ToString("N2"),
        TotalCostValue = inv.NetInvoice,
        PaymentStatus = inv.PaymentStatus,
        DelegateName = inv.SalesRepresentativeName,
        Items = inv.Lines.Select(x => new ReportItemRow
        {
            Name = x.DisplayArabicName,
            Quantity = x.Quantity.ToString("N2"),
            Total = x.Gross.ToString("N2")
        }).ToList()
    };
}

/// <summary>
/// A single line inside an invoice-level row, holding preformatted name, quantity and gross total.
/// </summary>
public sealed class ReportItemRow
{
    public string Name { get; set; } = string.Empty;
    public string Quantity { get; set; } = string.Empty;
    public string Total { get; set; } = string.Empty;
}

public sealed class SummaryRow
{
    public int ItemsCount { get; set; }
    public string TotalQuantity { get; set; } = string.Empty;
    public string TotalSales { get; set; } = string.Empty;
}

/// <summary>
/// A per-invoice detail entry that shows the counterparty (customer or supplier) with the net total
/// and an optional line breakdown.
/// </summary>
public sealed class DetailInvoiceRow
{
    public string VoucherCode { get; set; } = string.Empty;
    public string Partner { get; set; } = string.Empty;
    public string Total { get; set; } = string.Empty;
    public string ItemsText { get; set; } = string.Empty;

    /// <summary>
    /// When detailed is true, each line becomes "name: qty × cost = gross" and the lines are joined
    /// with " | ". For example, "X: 2.00 × 5.00 = 10.00 | Y: 1.00 × 3.00 = 3.00". When detailed is
    /// false, ItemsText is empty.
    /// </summary>
    public static DetailInvoiceRow FromSales(SalesInvoiceRecord inv, bool detailed) => new()
    {
        VoucherCode = inv.VoucherCode,
        Partner = inv.CustomerName,
        Total = inv.NetInvoice.ToString("N2"),
        ItemsText = detailed
            ? string.Join(" | ", inv.Lines.Select(l => $"{l.DisplayArabicName}: {l.Quantity:N2} × {l.Cost:N2} = {l.Gross:N2}"))
            : ""
    };

    /// <summary>
    /// Purchase details never carry a line breakdown, so ItemsText is always empty here.
    /// </summary>
    public static DetailInvoiceRow FromPurchase(PurchaseInvoiceRecord inv) => new()
    {
        VoucherCode = inv.VoucherCode,
        Partner = inv.SupplierName,
        Total = inv.NetInvoice.ToString("N2"),
        ItemsText = ""
    };
}

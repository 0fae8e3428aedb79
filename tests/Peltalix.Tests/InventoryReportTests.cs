/*
 * Builds one item's movement rows from sales, sales returns, purchases and purchase returns with
 * DetailedItemReportService.BuildRows. The first test checks the amounts and date order of the
 * rows, and the second checks how a date range and cancelled invoices are filtered. Day1 to Day3
 * are three consecutive days that both tests share.
 */
using Peltalix.Desktop.Models;
using Peltalix.Desktop.Services;
using Xunit;

namespace Peltalix.Tests;

public class InventoryReportTests
{
    private static readonly DateTime Day1 = new(2025, 3, 1);
    private static readonly DateTime Day2 = new(2025, 3, 2);
    private static readonly DateTime Day3 = new(2025, 3, 3);

    [Fact]
    public void DetailedItemReport_ListsTheItemsLinesOfEveryDocumentKindWithTheirAmounts_InDateOrder()
    {
        var sales = new SalesInvoiceRecord
        {
            VoucherCode = "S1", CustomerName = "عميل", InvoiceType = "نقطة بيع", MovementDate = Day3,
            Lines =
            [
                new SalesInvoiceLineRecord { ItemId = "A", UnitName = "قطعة", Quantity = 2m, Cost = 10m, DiscountAmount = 1m, TaxAmount = 2.52m },
                new SalesInvoiceLineRecord { ItemId = "B", Quantity = 9m, Cost = 1m }
            ]
        };
        var salesReturn = new SalesReturnRecord
        {
            VoucherCode = "SR1", CustomerName = "عميل", MovementDate = Day3,
            Lines = [new SalesReturnLineRecord { ItemId = "A", ReturnedQuantity = 1m, Price = 10m, DiscountPerUnit = 1m, TaxAmount = 1.26m }]
        };
        var purchase = new PurchaseInvoiceRecord
        {
            VoucherCode = "P1", SupplierName = "مورد", MovementDate = Day1,
            Lines = [new PurchaseInvoiceLineRecord { ItemId = "A", Quantity = 5m, Cost = 6m }]
        };
        var purchaseReturn = new PurchaseReturnRecord
        {
            VoucherCode = "PR1", SupplierName = "مورد", MovementDate = Day2,
            Lines = [new PurchaseReturnLineRecord { ItemId = "A", ReturnedQuantity = 2m, Cost = 6m, DiscountPerUnit = 0.5m }]
        };

        // The null bounds leave the date range open. The arguments are the item id, the from and
        // to dates, then the sales, sales return, purchase and purchase return lists, in that
        // order.
        var rows = DetailedItemReportService.BuildRows("A", null, null, [sales], [salesReturn], [purchase], [purchaseReturn]);

        // Total is value minus discount plus tax, and discount per unit is multiplied by quantity.
        // For example, PR1 gives 2×6=12, a discount of 0.5×2=1 and a total of 11, while S1 gives
        // 2×10=20 less 1×2=2 plus 2.52, which is 20.52. Item B's line is left out. Rows follow
        // movement date, so Day1, then Day2, then S1 before SR1 on Day3. S1 takes its invoice type
        // as its movement type.
        Assert.Equal(
            new[]
            {
                ("P1", "فاتورة مشتريات", "مورد", 5m, 30m, 0m, 0m, 30m),
                ("PR1", "مرتجع مشتريات", "مورد", 2m, 12m, 1m, 0m, 11m),
                ("S1", "نقطة بيع", "عميل", 2m, 20m, 2m, 2.52m, 20.52m),
                ("SR1", "مرتجع مبيعات", "عميل", 1m, 10m, 1m, 1.26m, 10.26m)
            },
            rows.Select(r => (r.VoucherCode, r.MovementType, r.AccountName, r.Quantity, r.Value, r.Discount, r.Tax, r.Total)));
    }

    [Fact]
    public void DetailedItemReport_KeepsBothEndsOfTheRangeAndLeavesOutCancelledInvoices()
    {
        // Each sale is set at 15:00 of its day, so "last-day" passing shows that the end date
        // covers the whole of Day3.
        static SalesInvoiceRecord Sale(string code, DateTime date, bool cancelled = false) => new()
        {
            VoucherCode = code, MovementDate = date.AddHours(15), IsCancelled = cancelled,
            Lines = [new SalesInvoiceLineRecord { ItemId = "A", Quantity = 1m, Cost = 1m }]
        };
        // This purchase falls inside the range but is cancelled, so it must not appear.
        // Cancellation is checked for purchases as well as sales.
        var purchase = new PurchaseInvoiceRecord
        {
            VoucherCode = "P-cancelled", MovementDate = Day2, IsCancelled = true,
            Lines = [new PurchaseInvoiceLineRecord { ItemId = "A", Quantity = 1m, Cost = 1m }]
        };

        var rows = DetailedItemReportService.BuildRows(
            "A", Day2, Day3,
            [Sale("before", Day1), Sale("first-day", Day2), Sale("cancelled", Day2, cancelled: true), Sale("last-day", Day3), Sale("after", Day3.AddDays(1))],
            [], [purchase], []);

        Assert.Equal(new[] { "first-day", "last-day" }, rows.Select(r => r.VoucherCode));
    }
}

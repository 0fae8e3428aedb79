/*
 * Builds the notification list from the stored data files. It combines two sources: items whose
 * stock balance has fallen to or below their minimum, and deferred purchase invoices with money
 * still owed that are due today or overdue. Each builder reloads its JSON lists from the local
 * store on every call and yields rows lazily. Load merges the rows and sorts them newest date
 * first.
 */
using Peltalix.Desktop.Models;

namespace Peltalix.Desktop.Services;

public sealed class NotificationsService
{
    private readonly LocalDataStoreService _store = new();

    public List<NotificationRow> Load()
    {
        var rows = new List<NotificationRow>();
        rows.AddRange(BuildLowStockNotifications());
        rows.AddRange(BuildPurchaseDueNotifications());
        // DateText is always "yyyy-MM-dd", so sorting the strings in descending order matches
        // sorting the dates. Low-stock rows carry today's date, so they come before any overdue
        // invoice rows.
        return rows
            .OrderByDescending(x => x.DateText)
            .ThenBy(x => x.Title)
            .ToList();
    }

    private IEnumerable<NotificationRow> BuildLowStockNotifications()
    {
        var items = _store.LoadList<ItemRecord>("items.json");
        var movements = _store.LoadList<ItemMovementRecord>("item-movements.json");

        // An item with a minimum of zero or less never produces an alert.
        foreach (var item in items.Where(x => x.MinimumQty > 0m))
        {
            // The balance is in base units: each movement adds its incoming quantity and subtracts
            // its outgoing quantity. This scans every movement for each item.
            var baseBalance = movements
                .Where(x => x.ItemId == item.Id)
                .Sum(x => x.IncomingQuantityBase - x.OutgoingQuantityBase);

            // Only a balance strictly above the minimum is skipped. With a minimum of 5, a balance
            // of exactly 5 still raises an alert.
            if (baseBalance > item.MinimumQty)
                continue;

            // The default unit is preferred. Otherwise the unit with the smallest factor is used,
            // with non-positive factors ranked as 1.
            var displayUnit = item.Units.FirstOrDefault(x => x.IsDefault)
                              ?? item.Units.OrderBy(x => x.Factor <= 0m ? 1m : x.Factor).FirstOrDefault();
            // A missing unit or a non-positive factor becomes 1. For example, a balance of 24 with
            // factor 12 is displayed as 2.
            var factor = displayUnit?.Factor <= 0m ? 1m : displayUnit?.Factor ?? 1m;
            var displayedBalance = factor <= 0m ? baseBalance : baseBalance / factor;

            yield return new NotificationRow
            {
                Type = "الحد الأدنى",
                Title = item.ArabicName,
                Description = $"رصيد الصنف وصل إلى {displayedBalance:N2} {displayUnit?.UnitArabicName ?? string.Empty} والحد الأدنى المحدد {item.MinimumQty:N2}.",
                Status = "تنبيه",
                DateText = DateTime.Today.ToString("yyyy-MM-dd")
            };
        }
    }

    private IEnumerable<NotificationRow> BuildPurchaseDueNotifications()
    {
        var invoices = _store.LoadList<PurchaseInvoiceRecord>("purchase-invoices.json");
        var today = DateTime.Today;
        // Only invoices whose PaymentStatus matches the fixed status text, ignoring case, and that
        // still have a positive remaining amount are considered.
        foreach (var invoice in invoices.Where(x => string.Equals(x.PaymentStatus, "آجل", StringComparison.OrdinalIgnoreCase) && x.RemainingAmount > 0m))
        {
            if (!invoice.DueDate.HasValue)
                continue;

            var due = invoice.DueDate.Value.Date;
            // Invoices due in the future are skipped. One due exactly today gets the second status
            // label, and an earlier one gets the first.
            if (due > today)
                continue;

            yield return new NotificationRow
            {
                Type = "استحقاق مشتريات",
                Title = $"فاتورة مشتريات {invoice.VoucherCode}",
                Description = $"استحقاق المورد {invoice.SupplierName} حل في {due:yyyy-MM-dd} والمتبقي {invoice.RemainingAmount:N2}.",
                Status = due < today ? "متأخر" : "اليوم",
                DateText = due.ToString("yyyy-MM-dd")
            };
        }
    }
}

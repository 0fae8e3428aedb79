using Peltalix.Desktop.Models;

namespace Peltalix.Desktop.Services;

/// <summary>
/// Loads what the account statements and cash reports read: the chart of accounts, the journal
/// rows, the daily journals, the vouchers behind them and the cost centers. Also holds the shared
/// account-tree and voucher-text helpers of those screens.
/// </summary>
public sealed class StatementReportDataService
{
    private const string GeneralFileName = "general-journal.json";
    private const string DailyFileName = "daily-journals.json";
    private const string SalesInvoicesFileName = "sales-invoices.json";
    private const string SalesReturnsFileName = "sales-returns.json";
    private const string PurchaseInvoicesFileName = "purchase-invoices.json";
    private const string PurchaseReturnsFileName = "purchase-returns.json";
    private const string CashTransfersFileName = "cash-transfers.json";

    private readonly LocalDataStoreService _storeService = new();

    public List<AccountingAccount> LoadAccounts() => new ChartOfAccountsService().Load();

    public List<GeneralJournalRowRecord> LoadGeneralRows() =>
        _storeService.LoadList<GeneralJournalRowRecord>(GeneralFileName);

    public List<DailyJournalRecord> LoadDailyRows() =>
        _storeService.LoadList<DailyJournalRecord>(DailyFileName);

    public List<SalesInvoiceRecord> LoadSalesInvoices() =>
        _storeService.LoadList<SalesInvoiceRecord>(SalesInvoicesFileName);

    public List<SalesReturnRecord> LoadSalesReturns() =>
        _storeService.LoadList<SalesReturnRecord>(SalesReturnsFileName);

    public List<PurchaseInvoiceRecord> LoadPurchaseInvoices() =>
        _storeService.LoadList<PurchaseInvoiceRecord>(PurchaseInvoicesFileName);

    public List<PurchaseReturnRecord> LoadPurchaseReturns() =>
        _storeService.LoadList<PurchaseReturnRecord>(PurchaseReturnsFileName);

    public List<CashTransferRecord> LoadCashTransfers() =>
        _storeService.LoadList<CashTransferRecord>(CashTransfersFileName);

    public List<CostCenterRecord> LoadCostCenters() => new CostCentersService().Load();

    /// <summary>
    /// Ids of every "فرعي" account below the root at any depth, walking through the main accounts
    /// in between. The root itself is not included. Journal rows post to sub-accounts only, so this
    /// is the set the statements match rows against. A ParentId cycle is walked once.
    /// </summary>
    public static HashSet<string> GetDescendantSubAccountIds(IEnumerable<AccountingAccount> accounts, string rootAccountId)
    {
        var result = new HashSet<string>();
        var childrenByParent = accounts
            .Where(account => !string.IsNullOrWhiteSpace(account.ParentId))
            .GroupBy(account => account.ParentId!)
            .ToDictionary(group => group.Key, group => group.ToList());

        var visited = new HashSet<string> { rootAccountId };
        var pending = new Stack<string>();
        pending.Push(rootAccountId);

        while (pending.Count > 0)
        {
            var parentId = pending.Pop();
            if (!childrenByParent.TryGetValue(parentId, out var children))
            {
                continue;
            }

            foreach (var child in children)
            {
                if (!visited.Add(child.Id))
                {
                    continue;
                }

                if (child.AccountType == "فرعي")
                {
                    result.Add(child.Id);
                }

                pending.Push(child.Id);
            }
        }

        return result;
    }

    /// <summary>
    /// The text of the "تفاصيل السند" column for one journal row: the row's own statement, else the
    /// notes of its daily journal, else the journal's lines as "account: مدين x / دائن y", else the
    /// voucher type and code.
    /// </summary>
    public static string BuildVoucherDetails(DailyJournalRecord? daily, GeneralJournalRowRecord row)
    {
        if (!string.IsNullOrWhiteSpace(row.Statement))
        {
            return row.Statement.Trim();
        }

        if (daily is not null)
        {
            if (!string.IsNullOrWhiteSpace(daily.Notes))
            {
                return daily.Notes.Trim();
            }

            var lines = (daily.Lines ?? [])
                .Where(line => line.Debit != 0 || line.Credit != 0)
                .Select(line =>
                {
                    var side = line.Debit != 0
                        ? $"مدين {AccountingNumberFormatter.Format(line.Debit)}"
                        : $"دائن {AccountingNumberFormatter.Format(line.Credit)}";
                    var statement = string.IsNullOrWhiteSpace(line.Statement) ? string.Empty : $" ({line.Statement.Trim()})";
                    return $"{line.AccountName}: {side}{statement}";
                })
                .ToList();

            if (lines.Count > 0)
            {
                return string.Join(" | ", lines);
            }
        }

        var voucherType = string.IsNullOrWhiteSpace(row.VoucherType) ? daily?.VoucherType ?? string.Empty : row.VoucherType;
        var voucherCode = string.IsNullOrWhiteSpace(row.VoucherCode) ? daily?.VoucherCode ?? string.Empty : row.VoucherCode;
        return string.Join(" ", new[] { voucherType, voucherCode }.Where(part => !string.IsNullOrWhiteSpace(part))).Trim();
    }
}

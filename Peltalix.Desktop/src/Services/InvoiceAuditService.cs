/*
 * Cancels sales and purchase invoices and records invoice edits in a JSON-backed audit trail. A
 * cancellation runs in a fixed order. It loads the invoice list, finds the stored invoice and
 * snapshots it. It then posts reversing daily-journal, general-journal and item-movement records,
 * marks the invoice cancelled and saves the list. Last, it appends an audit record carrying both
 * snapshots and the reversal codes. Each step reloads its list from the store and writes the whole
 * list back, so the store is the only state kept between calls. LogEdit only appends an audit
 * record and changes no invoice or ledger data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Peltalix.Desktop.Models;

namespace Peltalix.Desktop.Services;

public sealed class InvoiceAuditService
{
    /// <summary>
    /// Load and Log both use this name, so every appended record lands in the same list that Load
    /// returns.
    /// </summary>
    private const string AuditFileName = "invoice-audit-trail.json";
    private const string SalesInvoicesFileName = "sales-invoices.json";
    private const string PurchaseInvoicesFileName = "purchase-invoices.json";
    /// <summary>
    /// The next three files are the ledgers that ReverseAccountingAndInventory reads and appends
    /// to. The cancel methods only read and rewrite the invoice files above.
    /// </summary>
    private const string DailyFileName = "daily-journals.json";
    private const string GeneralFileName = "general-journal.json";
    private const string ItemMovementFileName = "item-movements.json";

    /// <summary>
    /// Every load and save goes through this store. Lists are read in full and written back in
    /// full.
    /// </summary>
    private readonly LocalDataStoreService _store = new();

    /// <summary>
    /// Returns the full audit trail. Log also calls this to get the list it appends to.
    /// </summary>
    public List<AuditTrailRecord> Load() => _store.LoadList<AuditTrailRecord>(AuditFileName);

    /// <summary>
    /// The passed invoice serves only as a lookup key. The cancelled state is written to the copy
    /// found in the freshly loaded list, so the caller's object keeps its old field values.
    /// </summary>
    public void CancelSalesInvoice(SalesInvoiceRecord invoice, string reason)
    {
        var invoices = _store.LoadList<SalesInvoiceRecord>(SalesInvoicesFileName);
        // Matches by Id, or by the voucher-and-entry pair when the Id differs, and takes the first
        // hit. No match throws before anything is written.
        var existing = invoices.FirstOrDefault(x => x.Id == invoice.Id || (x.VoucherCode == invoice.VoucherCode && x.EntryCode == invoice.EntryCode))
            ?? throw new InvalidOperationException("لم يتم العثور على فاتورة المبيعات.");
        // A second cancel is refused, so the same invoice cannot get a second reversal.
        if (existing.IsCancelled) throw new InvalidOperationException("الفاتورة ملغاة بالفعل.");

        // The snapshot is taken before any field changes, so the audit record holds the invoice as
        // it was.
        var oldSnapshot = JsonSerializer.Serialize(existing);
        // The reversal runs before the invoice is flagged. If it throws, the invoice list is never
        // saved and the invoice stays uncancelled.
        var (reversalVoucher, reversalEntry) = ReverseAccountingAndInventory(existing.VoucherCode, existing.EntryCode, "إلغاء فاتورة مبيعات");
        existing.IsCancelled = true;
        // Date and time are kept as separate strings in yyyy-MM-dd and HH:mm, the same form Log
        // uses for the audit stamp.
        existing.CancelledDate = DateTime.Today.ToString("yyyy-MM-dd");
        existing.CancelledTime = DateTime.Now.ToString("HH:mm");
        existing.CancelledBy = Environment.UserName;
        existing.CancellationReason = reason;
        // Saving the whole list persists the change because existing is an element of invoices.
        _store.SaveList(SalesInvoicesFileName, invoices);
        // The audit record is written last, after the ledgers and the invoice file. Its new
        // snapshot shows the cancelled flag and the reason.
        Log(new AuditTrailRecord
        {
            OperationType = "إلغاء",
            EntityType = "فاتورة مبيعات",
            EntityId = existing.Id,
            VoucherCode = existing.VoucherCode,
            EntryCode = existing.EntryCode,
            AccountName = existing.CustomerName,
            TotalAmount = existing.NetInvoice,
            Reason = reason,
            OldSnapshot = oldSnapshot,
            NewSnapshot = JsonSerializer.Serialize(existing),
            ReversalVoucherCode = reversalVoucher,
            ReversalEntryCode = reversalEntry
        });
    }

    /// <summary>
    /// Takes the same steps as CancelSalesInvoice against the purchase file. The supplier name goes
    /// into the audit account name.
    /// </summary>
    public void CancelPurchaseInvoice(PurchaseInvoiceRecord invoice, string reason)
    {
        var invoices = _store.LoadList<PurchaseInvoiceRecord>(PurchaseInvoicesFileName);
        var existing = invoices.FirstOrDefault(x => x.Id == invoice.Id || (x.VoucherCode == invoice.VoucherCode && x.EntryCode == invoice.EntryCode))
            ?? throw new InvalidOperationException("لم يتم العثور على فاتورة المشتريات.");
        if (existing.IsCancelled) throw new InvalidOperationException("الفاتورة ملغاة بالفعل.");

        var oldSnapshot = JsonSerializer.Serialize(existing);
        var (reversalVoucher, reversalEntry) = ReverseAccountingAndInventory(existing.VoucherCode, existing.EntryCode, "إلغاء فاتورة مشتريات");
        existing.IsCancelled = true;
        existing.CancelledDate = DateTime.Today.ToString("yyyy-MM-dd");
        existing.CancelledTime = DateTime.Now.ToString("HH:mm");
        existing.CancelledBy = Environment.UserName;
        existing.CancellationReason = reason;
        _store.SaveList(PurchaseInvoicesFileName, invoices);
        Log(new AuditTrailRecord
        {
            OperationType = "إلغاء",
            EntityType = "فاتورة مشتريات",
            EntityId = existing.Id,
            VoucherCode = existing.VoucherCode,
            EntryCode = existing.EntryCode,
            AccountName = existing.SupplierName,
            TotalAmount = existing.NetInvoice,
            Reason = reason,
            OldSnapshot = oldSnapshot,
            NewSnapshot = JsonSerializer.Serialize(existing),
            ReversalVoucherCode = reversalVoucher,
            ReversalEntryCode = reversalEntry
        });
    }

    /// <summary>
    /// Records an edit without touching the invoice. The caller supplies both snapshots, and no
    /// reversal codes are set.
    /// </summary>
    public void LogEdit(string entityType, string entityId, string voucherCode, string entryCode, string accountName, decimal totalAmount, string oldSnapshot, string newSnapshot, string reason = "تعديل فاتورة")
    {
        Log(new AuditTrailRecord
        {
            OperationType = "تعديل",
            EntityType = entityType,
            EntityId = entityId,
            VoucherCode = voucherCode,
            EntryCode = entryCode,
            AccountName = accountName,
            TotalAmount = totalAmount,
            Reason = reason,
            OldSnapshot = oldSnapshot,
            NewSnapshot = newSnapshot
        });
    }

    /// <summary>
    /// Stamps the record with today's date, the time to the minute and the OS user name. It then
    /// appends the record to the reloaded trail and rewrites the file.
    /// </summary>
    private void Log(AuditTrailRecord record)
    {
        var list = Load();
        record.AddedDate = DateTime.Today.ToString("yyyy-MM-dd");
        record.AddedTime = DateTime.Now.ToString("HH:mm");
        record.AddedBy = Environment.UserName;
        list.Add(record);
        _store.SaveList(AuditFileName, list);
    }

    /// <summary>
    /// Posts a mirror of the voucher's daily journal and stock movements, then returns the codes
    /// given to the reversal.
    /// </summary>
    private (string VoucherCode, string EntryCode) ReverseAccountingAndInventory(string voucherCode, string entryCode, string statement)
    {
        var journals = _store.LoadList<DailyJournalRecord>(DailyFileName);
        var generalRows = _store.LoadList<GeneralJournalRowRecord>(GeneralFileName);
        var movements = _store.LoadList<ItemMovementRecord>(ItemMovementFileName);

        // A voucher with no daily journal gets no journal reversal, but its stock movements are
        // still reversed below.
        var original = journals.FirstOrDefault(x => x.VoucherCode == voucherCode && x.EntryCode == entryCode);
        // The reversal voucher code is derived from the original, so voucher 000123 becomes
        // 000123-C.
        var reversalVoucherCode = voucherCode + "-C";
        // The entry code comes from LocalDataStoreService.NextCode over the existing daily entry
        // codes with width 6. It is computed even when no journal is posted, so the movement
        // copies still get an entry code.
        var reversalEntryCode = LocalDataStoreService.NextCode(journals.Select(x => x.EntryCode), 6);

        if (original is not null)
        {
            // Each line swaps debit and credit, so a line of debit 500 and credit 0 becomes debit
            // 0 and credit 500. The header totals below swap with them.
            var reversed = original.Lines.Select(line => new DailyJournalLineRecord
            {
                AccountId = line.AccountId,
                AccountCode = line.AccountCode,
                AccountName = line.AccountName,
                Statement = statement + " - عكس " + line.Statement,
                Debit = line.Credit,
                Credit = line.Debit
            }).ToList();
            // The reversal is dated today rather than at the original movement date. The cost
            // center is copied from the original.
            var reversedDaily = new DailyJournalRecord
            {
                VoucherCode = reversalVoucherCode,
                EntryCode = reversalEntryCode,
                VoucherType = statement,
                EntryDate = DateTime.Today,
                MovementDate = DateTime.Today,
                CostCenterId = original.CostCenterId,
                CostCenterCode = original.CostCenterCode,
                CostCenterName = original.CostCenterName,
                Notes = statement + " للسند " + voucherCode,
                TotalDebit = reversed.Sum(x => x.Debit),
                TotalCredit = reversed.Sum(x => x.Credit),
                Difference = reversed.Sum(x => x.Debit) - reversed.Sum(x => x.Credit),
                AddedDate = DateTime.Today.ToString("yyyy-MM-dd"),
                AddedTime = DateTime.Now.ToString("HH:mm"),
                AddedBy = Environment.UserName,
                Lines = reversed
            };
            // The journal is appended first. Each general row below then copies its Id, codes,
            // type, date and added stamp.
            journals.Add(reversedDaily);
            // Adds one general-journal row per reversed line, carrying that line's account,
            // amounts and statement.
            foreach (var line in reversed)
            {
                generalRows.Add(new GeneralJournalRowRecord
                {
                    DailyJournalId = reversedDaily.Id,
                    VoucherCode = reversedDaily.VoucherCode,
                    EntryCode = reversedDaily.EntryCode,
                    VoucherType = reversedDaily.VoucherType,
                    MovementDate = reversedDaily.MovementDate,
                    Debit = line.Debit,
                    Credit = line.Credit,
                    AccountId = line.AccountId,
                    AccountCode = line.AccountCode,
                    AccountName = line.AccountName,
                    Statement = line.Statement,
                    AddedBy = reversedDaily.AddedBy,
                    AddedDate = reversedDaily.AddedDate,
                    AddedTime = reversedDaily.AddedTime
                });
            }

            // Both journal files are written only when a journal was reversed.
            _store.SaveList(DailyFileName, journals);
            _store.SaveList(GeneralFileName, generalRows);
        }

        // Rows are matched on the original voucher and entry codes and copied with ToList before
        // the loop, because the loop adds to the same list.
        var affectedRows = movements.Where(x => x.VoucherCode == voucherCode && x.EntryCode == entryCode).ToList();
        foreach (var row in affectedRows)
        {
            // Each copy is dated today, takes the reversal codes and uses the statement text as
            // its movement type.
            movements.Add(new ItemMovementRecord
            {
                MovementDate = DateTime.Today,
                ItemId = row.ItemId,
                ItemCode = row.ItemCode,
                ItemType = row.ItemType,
                ArabicName = row.ArabicName,
                Barcode = row.Barcode,
                UnitId = row.UnitId,
                UnitName = row.UnitName,
                Factor = row.Factor,
                MovementType = statement,
                EntryCode = reversalEntryCode,
                VoucherCode = reversalVoucherCode,
                StoreAccountId = row.StoreAccountId,
                StoreAccountName = row.StoreAccountName,
                CostCenterId = row.CostCenterId,
                CostCenterCode = row.CostCenterCode,
                CostCenterName = row.CostCenterName,
                GroupId = row.GroupId,
                GroupName = row.GroupName,
                BrandId = row.BrandId,
                BrandName = row.BrandName,
                Variant1Id = row.Variant1Id,
                Variant1Name = row.Variant1Name,
                Variant1ValueId = row.Variant1ValueId,
                Variant1ValueName = row.Variant1ValueName,
                Variant2Id = row.Variant2Id,
                Variant2Name = row.Variant2Name,
                Variant2ValueId = row.Variant2ValueId,
                Variant2ValueName = row.Variant2ValueName,
                // Reversal swaps in/out for unit/base quantities
                IncomingQuantityUnit = row.OutgoingQuantityUnit,
                IncomingCostUnit = row.OutgoingCostUnit,
                IncomingTotalUnit = row.OutgoingTotalUnit,
                IncomingQuantityBase = row.OutgoingQuantityBase,
                IncomingCostBase = row.OutgoingCostBase,
                IncomingTotalBase = row.OutgoingTotalBase,
                OutgoingQuantityUnit = row.IncomingQuantityUnit,
                OutgoingCostUnit = row.IncomingCostUnit,
                OutgoingTotalUnit = row.IncomingTotalUnit,
                OutgoingQuantityBase = row.IncomingQuantityBase,
                OutgoingCostBase = row.IncomingCostBase,
                OutgoingTotalBase = row.IncomingTotalBase,
                TrackingEntries = row.TrackingEntries,
                AddedDate = DateTime.Today.ToString("yyyy-MM-dd"),
                AddedTime = DateTime.Now.ToString("HH:mm"),
                AddedBy = Environment.UserName
            });
        }
        // The movement file is rewritten even when no rows matched.
        _store.SaveList(ItemMovementFileName, movements);
        return (reversalVoucherCode, reversalEntryCode);
    }
}

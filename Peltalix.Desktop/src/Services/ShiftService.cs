/*
 * Keeps cash-register shifts and parked sales invoices as two JSON-backed lists in a local data
 * store. Every operation loads the whole list and, when it changes something, saves the whole list
 * back. Shift methods do four things: find the newest unclosed shift for a user, open one through
 * a dialog when none exists, number and add new shifts, and close them or fill in their missing
 * warehouse and cash-account fields. A suspended invoice is stored as summary totals plus a
 * serialized copy of the full invoice, which can later be rebuilt and optionally removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using Peltalix.Desktop.Models;

namespace Peltalix.Desktop.Services
{
    public sealed class ShiftService
    {
        private const string ShiftsFileName = "shifts.json";
        private const string SuspendedFileName = "suspended-invoices.json";
        private readonly LocalDataStoreService _store = new();

        public List<ShiftRecord> LoadShifts() => _store.LoadList<ShiftRecord>(ShiftsFileName);

        public void SaveShifts(List<ShiftRecord> shifts) => _store.SaveList(ShiftsFileName, shifts);

        public ShiftRecord? GetOpenShift(string? userName = null)
        {
            // A blank name falls back to the session user. If that is also blank, the user filter
            // passes every open shift, so the newest open shift of any user is returned.
            var user = string.IsNullOrWhiteSpace(userName) ? UserSessionService.CurrentUserName : userName;
            return LoadShifts()
                .Where(x => !x.IsClosed)
                .Where(x => string.IsNullOrWhiteSpace(user) || string.Equals(x.UserName, user, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(x => x.OpenDate)
                .FirstOrDefault();
        }

        public ShiftRecord? EnsureOpenShift(Window owner)
        {
            var current = GetOpenShift();
            if (current != null) return current;
            // Closing the dialog with any result other than true returns null. Otherwise the
            // result is whatever the dialog exposes as CreatedShift.
            var dialog = new OpenShiftWindow { Owner = owner };
            return dialog.ShowDialog() == true ? dialog.CreatedShift : null;
        }

        public ShiftRecord CreateShift(DateTime openDate, decimal openingAmount, string? notes)
        {
            var shifts = LoadShifts();
            // The new number is derived from every stored shift number, open or closed, across all
            // users.
            var shift = new ShiftRecord
            {
                ShiftNumber = LocalDataStoreService.NextCode(shifts.Select(x => x.ShiftNumber), 6),
                OpenDate = openDate,
                OpeningAmount = openingAmount,
                Notes = notes,
                UserName = UserSessionService.CurrentUserName,
                AddedBy = UserSessionService.CurrentUserName,
                AddedDate = DateTime.Now.ToString("yyyy-MM-dd"),
                AddedTime = DateTime.Now.ToString("HH:mm:ss")
            };
            shifts.Add(shift);
            SaveShifts(shifts);
            return shift;
        }

        public void CloseShift(string shiftId, DateTime closeDate, decimal closingAmount, string? notes)
        {
            var shifts = LoadShifts();
            // An unknown id returns without saving anything.
            var shift = shifts.FirstOrDefault(x => x.Id == shiftId);
            if (shift == null) return;
            shift.CloseDate = closeDate;
            shift.ClosingAmount = closingAmount;
            // Blank notes keep the notes written when the shift was opened instead of clearing
            // them.
            shift.Notes = string.IsNullOrWhiteSpace(notes) ? shift.Notes : notes;
            shift.IsClosed = true;
            SaveShifts(shifts);
        }

        public void AttachShiftStoreAndSafe(string? shiftId, string? warehouseId, string? warehouseName, string? cashId, string? cashName)
        {
            if (string.IsNullOrWhiteSpace(shiftId)) return;
            var shifts = LoadShifts();
            var shift = shifts.FirstOrDefault(x => x.Id == shiftId);
            if (shift == null) return;
            // Each field is set only while still blank, so the first warehouse and cash account
            // attached to a shift win. A later call with other values changes nothing but still
            // rewrites the file.
            if (string.IsNullOrWhiteSpace(shift.WarehouseId)) shift.WarehouseId = warehouseId;
            if (string.IsNullOrWhiteSpace(shift.WarehouseName)) shift.WarehouseName = warehouseName;
            if (string.IsNullOrWhiteSpace(shift.CashAccountId)) shift.CashAccountId = cashId;
            if (string.IsNullOrWhiteSpace(shift.CashAccountName)) shift.CashAccountName = cashName;
            SaveShifts(shifts);
        }

        public List<SuspendedInvoiceRecord> LoadSuspended() => _store.LoadList<SuspendedInvoiceRecord>(SuspendedFileName);
        public void SaveSuspended(List<SuspendedInvoiceRecord> records) => _store.SaveList(SuspendedFileName, records);

        public SuspendedInvoiceRecord Suspend(SalesInvoiceRecord invoice)
        {
            var all = LoadSuspended();
            // The codes are cleared on the caller's own invoice object before it is serialized, so
            // both the caller's invoice and the stored copy lose them.
            invoice.VoucherCode = string.Empty;
            invoice.EntryCode = string.Empty;
            var record = new SuspendedInvoiceRecord
            {
                SuspendedNumber = LocalDataStoreService.NextCode(all.Select(x => x.SuspendedNumber), 6),
                InvoiceType = invoice.InvoiceType,
                CustomerName = invoice.CustomerName,
                ItemsCount = invoice.Lines.Count,
                TotalQuantity = invoice.Lines.Sum(x => x.Quantity),
                TotalAmount = invoice.NetInvoice,
                InvoiceJson = JsonSerializer.Serialize(invoice),
                AddedBy = UserSessionService.CurrentUserName,
                AddedDate = DateTime.Now.ToString("yyyy-MM-dd"),
                AddedTime = DateTime.Now.ToString("HH:mm:ss")
            };
            all.Add(record);
            SaveSuspended(all);
            return record;
        }

        public SalesInvoiceRecord? RestoreSuspended(string id, bool remove = true)
        {
            var all = LoadSuspended();
            var record = all.FirstOrDefault(x => x.Id == id);
            if (record == null) return null;
            // Deserializing before removal means invalid JSON throws while the record is still
            // stored.
            var invoice = JsonSerializer.Deserialize<SalesInvoiceRecord>(record.InvoiceJson);
            // With remove set to false the record stays, so the same invoice can be restored
            // again.
            if (remove)
            {
                all.RemoveAll(x => x.Id == id);
                SaveSuspended(all);
            }
            return invoice;
        }
    }
}

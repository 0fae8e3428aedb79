/*
 * Computes a cash account's balance from general journal rows in local storage and blocks
 * operations that would exceed it. GetBalance reloads the journal on each call, keeps rows
 * matching the account, optionally stops at a date, and sums debit minus credit;
 * EnsureEnoughBalance throws when that sum is below the requested amount.
 */
using System;
using System.Linq;
using Peltalix.Desktop.Models;

namespace Peltalix.Desktop.Services
{
    public sealed class CashBalanceService
    {
        private readonly LocalDataStoreService _store = new();

        public decimal GetBalance(string accountId, string? accountCode = null, string? accountName = null, DateTime? upToDate = null)
        {
            var rows = _store.LoadList<GeneralJournalRowRecord>("general-journal.json");

            // Debit raises the balance and credit lowers it, so rows 500/0 and 0/200 give 300.
            return rows
                .Where(r => IsSameCash(r, accountId, accountCode, accountName))
                .Where(r => !upToDate.HasValue || r.MovementDate.Date <= upToDate.Value.Date)
                .Sum(r => r.Debit - r.Credit);
        }

        public void EnsureEnoughBalance(
            string accountId,
            string accountCode,
            string accountName,
            decimal amount,
            string operationName,
            DateTime? upToDate = null)
        {
            // Zero or negative amounts skip the check and never throw.
            if (amount <= 0)
                return;

            var balance = GetBalance(accountId, accountCode, accountName, upToDate);

            if (balance < amount)
            {
                throw new InvalidOperationException(
                    $"لا يمكن إتمام {operationName}. رصيد الخزنة الحالي {balance:N2} والمطلوب {amount:N2}.");
            }
        }

        /// <summary>
        /// A row matches when any non-blank identifier equals its field, ignoring case; blank
        /// identifiers are skipped, so all-blank input matches nothing.
        /// </summary>
        private static bool IsSameCash(GeneralJournalRowRecord row, string accountId, string? accountCode, string? accountName)
        {
            return
                (!string.IsNullOrWhiteSpace(accountId) &&
                 string.Equals(row.AccountId, accountId, StringComparison.OrdinalIgnoreCase))
                ||
                (!string.IsNullOrWhiteSpace(accountCode) &&
                 string.Equals(row.AccountCode, accountCode, StringComparison.OrdinalIgnoreCase))
                ||
                (!string.IsNullOrWhiteSpace(accountName) &&
                 string.Equals(row.AccountName, accountName, StringComparison.OrdinalIgnoreCase));
        }
    }
}

using System;

namespace Peltalix.Desktop.Models
{
    /// <summary>
    /// An advance paid to an employee against one salary month, stored in employee-loans.json.
    /// LoanMonth holds the month label ("<Arabic month> <year>") the salary screen matches on.
    /// </summary>
    public sealed class EmployeeLoanRecord : AuditedRecord
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string EntryCode { get; set; } = string.Empty;
        public string VoucherCode { get; set; } = string.Empty;
        public DateTime EntryDate { get; set; }
        public DateTime MovementDate { get; set; }
        public string EmployeeId { get; set; } = string.Empty;
        public string EmployeeName { get; set; } = string.Empty;
        public string EmployeeAccountCode { get; set; } = string.Empty;
        public string CashAccountId { get; set; } = string.Empty;
        public string CashAccountCode { get; set; } = string.Empty;
        public string CashAccountName { get; set; } = string.Empty;
        public string CostCenterId { get; set; } = string.Empty;
        public string CostCenterCode { get; set; } = string.Empty;
        public string CostCenterName { get; set; } = string.Empty;
        public string LoanMonth { get; set; } = string.Empty;
        public decimal Amount { get; set; }
        public string Notes { get; set; } = string.Empty;
    }
}

using System;

namespace Peltalix.Desktop.Models
{
    /// <summary>
    /// A salary paid to an employee for one month, stored in employee-salaries.json. NetSalary is
    /// BaseSalary less the month's advances (TotalLoans, giving Remaining) less Deduction; it is the
    /// amount posted to the journal.
    /// </summary>
    public sealed class EmployeeSalaryRecord : AuditedRecord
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
        public string SalaryMonth { get; set; } = string.Empty;
        public decimal BaseSalary { get; set; }
        public decimal TotalLoans { get; set; }
        public decimal Remaining { get; set; }
        public decimal Deduction { get; set; }
        public string DeductionReason { get; set; } = string.Empty;
        public decimal NetSalary { get; set; }
        public string Notes { get; set; } = string.Empty;
    }
}

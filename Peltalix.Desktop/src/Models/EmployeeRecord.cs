using System;

namespace Peltalix.Desktop.Models
{
    /// <summary>
    /// An employee, linked to a sub-account under salaries by AccountCode. EmployeeType is the
    /// role text the screens filter on, such as "مندوب مبيعات", "توصيل" or "سائق".
    /// </summary>
    public sealed class EmployeeRecord : AuditedRecord
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Code { get; set; } = string.Empty;
        public string ArabicName { get; set; } = string.Empty;
        public string EnglishName { get; set; } = string.Empty;
        public string EmployeeType { get; set; } = string.Empty;
        /// <summary>
        /// Monthly salary; loans for a month are checked against it.
        /// </summary>
        public decimal Salary { get; set; }
        public string AccountCode { get; set; } = string.Empty;
    }
}

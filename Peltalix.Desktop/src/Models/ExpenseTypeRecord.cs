using System;

namespace Peltalix.Desktop.Models
{
    /// <summary>
    /// An expense type, linked to a sub-account under operating expenses by AccountCode.
    /// </summary>
    public sealed class ExpenseTypeRecord : AuditedRecord
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Code { get; set; } = string.Empty;
        public string ArabicName { get; set; } = string.Empty;
        public string EnglishName { get; set; } = string.Empty;
        public string AccountCode { get; set; } = string.Empty;
    }
}

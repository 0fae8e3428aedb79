using System;

namespace Peltalix.Desktop.Models
{
    /// <summary>
    /// A cash box or bank, linked to a sub-account under the cash-equivalent node by AccountCode.
    /// </summary>
    public sealed class CashBankRecord : AuditedRecord
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Code { get; set; } = string.Empty;
        public string ArabicName { get; set; } = string.Empty;
        public string EnglishName { get; set; } = string.Empty;
        public string AccountCode { get; set; } = string.Empty;
        public string Notes { get; set; } = string.Empty;
    }
}

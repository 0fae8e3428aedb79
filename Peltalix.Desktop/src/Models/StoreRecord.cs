using System;

namespace Peltalix.Desktop.Models
{
    /// <summary>
    /// A store (warehouse), linked to a sub-account under the stores node by AccountCode.
    /// </summary>
    public sealed class StoreRecord : AuditedRecord
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Code { get; set; } = string.Empty;
        public string ArabicName { get; set; } = string.Empty;
        public string EnglishName { get; set; } = string.Empty;
        public string Address { get; set; } = string.Empty;
        public string Phone { get; set; } = string.Empty;
        public string AccountCode { get; set; } = string.Empty;
    }
}

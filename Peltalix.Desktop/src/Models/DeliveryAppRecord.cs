using System;

namespace Peltalix.Desktop.Models
{
    /// <summary>
    /// A delivery application, linked to a sub-account under delivery-apps by AccountCode.
    /// </summary>
    public sealed class DeliveryAppRecord : AuditedRecord
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Code { get; set; } = string.Empty;
        public string ArabicName { get; set; } = string.Empty;
        public string EnglishName { get; set; } = string.Empty;
        public string AccountCode { get; set; } = string.Empty;
    }
}

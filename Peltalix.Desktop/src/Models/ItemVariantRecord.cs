using System;

namespace Peltalix.Desktop.Models
{
    /// <summary>
    /// A variant type such as color or size; its values are ItemVariantValueRecord rows.
    /// </summary>
    public sealed class ItemVariantRecord : AuditedRecord
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Code { get; set; } = string.Empty;
        public string ArabicName { get; set; } = string.Empty;
        public string EnglishName { get; set; } = string.Empty;
    }
}

using System;

namespace Peltalix.Desktop.Models
{
    /// <summary>
    /// One value of a variant, such as red for color. Codes are numbered within the variant, and
    /// VariantName keeps a copy of the variant's Arabic name.
    /// </summary>
    public sealed class ItemVariantValueRecord : AuditedRecord
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string VariantId { get; set; } = string.Empty;
        public string VariantName { get; set; } = string.Empty;
        public string Code { get; set; } = string.Empty;
        public string ArabicName { get; set; } = string.Empty;
        public string EnglishName { get; set; } = string.Empty;
    }
}

using System;

namespace Peltalix.Desktop.Models
{
    /// <summary>
    /// A cost center; ParentId null (or blank) marks a main center. Codes are rebuilt by
    /// CostCentersService on every load and save.
    /// </summary>
    public sealed class CostCenterRecord
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Code { get; set; } = string.Empty;
        public string ArabicName { get; set; } = string.Empty;
        public string EnglishName { get; set; } = string.Empty;
        public string? ParentId { get; set; }
    }
}

using System;

namespace Peltalix.Desktop.Models
{
    /// <summary>
    /// A product group; an empty ParentGroupId makes it a top-level group.
    /// </summary>
    public sealed class ProductGroupRecord : AuditedRecord
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Code { get; set; } = string.Empty;
        public string ArabicName { get; set; } = string.Empty;
        public string EnglishName { get; set; } = string.Empty;
        /// <summary>
        /// "نعم" or "لا"; only "لا" hides the group from the sales screens.
        /// </summary>
        public string ShowInSales { get; set; } = "نعم";
        public string ParentGroupId { get; set; } = string.Empty;
        public string ParentGroupName { get; set; } = string.Empty;
        public string Notes { get; set; } = string.Empty;
        public string ImagePath { get; set; } = string.Empty;
        public string DefaultPrinter { get; set; } = string.Empty;
        public int SortOrder { get; set; }
    }
}

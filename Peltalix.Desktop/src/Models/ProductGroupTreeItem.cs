using System.Collections.ObjectModel;

namespace Peltalix.Desktop.Models
{
    /// <summary>
    /// A node of the product group tree; Level is 0 for a top-level group.
    /// </summary>
    public sealed class ProductGroupTreeItem
    {
        public string Id { get; set; } = string.Empty;
        public string Code { get; set; } = string.Empty;
        public string ArabicName { get; set; } = string.Empty;
        public string ShowInSales { get; set; } = string.Empty;
        public int Level { get; set; }
        public ObservableCollection<ProductGroupTreeItem> Children { get; } = new();

        public string DisplayName => string.IsNullOrWhiteSpace(Code)
            ? ArabicName
            : $"{Code} - {ArabicName}";
    }
}

using System.Collections.ObjectModel;

namespace Peltalix.Desktop.Models
{
    /// <summary>
    /// Tree node for display, built by CostCentersService.BuildTree.
    /// </summary>
    public sealed class CostCenterTreeItem
    {
        public string Id { get; init; } = string.Empty;
        public string Code { get; init; } = string.Empty;
        public string ArabicName { get; init; } = string.Empty;
        public string EnglishName { get; init; } = string.Empty;
        public bool IsMain { get; init; }
        public ObservableCollection<CostCenterTreeItem> Children { get; init; } = new();

        /// <summary>
        /// The cost centers tree's item template shows this text for each node.
        /// </summary>
        public override string ToString() => string.IsNullOrWhiteSpace(Code)
            ? ArabicName
            : $"{Code} - {ArabicName}";
    }
}

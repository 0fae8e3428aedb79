namespace Peltalix.Desktop.Models
{
    /// <summary>
    /// A parent choice in the quick-add window; an empty Id stands for no parent.
    /// </summary>
    public sealed class QuickAddOption
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
    }
}

namespace Peltalix.Desktop.Models
{
    /// <summary>
    /// Describes one text column of the quantity details window: its header, the property path
    /// it binds to on each row, and its width in pixels.
    /// </summary>
    public sealed class InventoryQuantityDetailColumn
    {
        public string Header { get; set; } = string.Empty;
        public string BindingPath { get; set; } = string.Empty;
        public double Width { get; set; } = 150;
    }
}

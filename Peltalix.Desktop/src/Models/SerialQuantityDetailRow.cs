namespace Peltalix.Desktop.Models
{
    /// <summary>
    /// One serial number still in stock, shown in the quantity details window.
    /// </summary>
    public sealed class SerialQuantityDetailRow
    {
        public string SerialNumber { get; set; } = string.Empty;
    }
}

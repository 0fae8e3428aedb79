namespace Peltalix.Desktop.Models
{
    /// <summary>
    /// Balance of one operation (batch) number in the quantity details window; both values are
    /// preformatted text.
    /// </summary>
    public sealed class OperationQuantityDetailRow
    {
        public string OperationNumber { get; set; } = string.Empty;
        public string Quantity { get; set; } = string.Empty;
    }
}

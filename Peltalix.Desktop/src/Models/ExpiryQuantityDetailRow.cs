namespace Peltalix.Desktop.Models
{
    /// <summary>
    /// Balance of one expiry date in the quantity details window; both values are preformatted text.
    /// </summary>
    public sealed class ExpiryQuantityDetailRow
    {
        public string ExpiryDate { get; set; } = string.Empty;
        public string Quantity { get; set; } = string.Empty;
    }
}

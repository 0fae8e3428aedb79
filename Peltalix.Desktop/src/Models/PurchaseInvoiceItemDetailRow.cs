namespace Peltalix.Desktop.Models
{
    /// <summary>
    /// Text-only row of the purchase invoice items popup; numbers are formatted by the caller.
    /// </summary>
    public sealed class PurchaseInvoiceItemDetailRow
    {
        public string ArabicName { get; set; } = string.Empty;
        public string Quantity { get; set; } = string.Empty;
        public string Cost { get; set; } = string.Empty;
        public string Gross { get; set; } = string.Empty;
    }
}

namespace Peltalix.Desktop.Models
{
    /// <summary>
    /// One item line of a sales invoice in the items detail list; values are preformatted text.
    /// </summary>
    public sealed class SalesInvoiceItemDetailRow
    {
        public string ArabicName { get; set; } = string.Empty;
        public string UnitName { get; set; } = string.Empty;
        public string Barcode { get; set; } = string.Empty;
        public string Quantity { get; set; } = string.Empty;
        public string Price { get; set; } = string.Empty;
        public string Gross { get; set; } = string.Empty;
    }
}

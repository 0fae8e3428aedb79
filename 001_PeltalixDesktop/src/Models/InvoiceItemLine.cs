namespace Peltalix.Desktop.Models
{
    /// <summary>
    /// One item line of an invoice in a report detail list; values are preformatted text.
    /// </summary>
    public sealed class InvoiceItemLine
    {
        public string Name { get; set; } = string.Empty;
        public string Quantity { get; set; } = string.Empty;
        public string Total { get; set; } = string.Empty;
    }
}

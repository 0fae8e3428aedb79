namespace Peltalix.Desktop.Models
{
    /// <summary>
    /// A read-only grid row over one saved sales invoice or quote; every display value is read
    /// live from Record.
    /// </summary>
    public sealed class SalesInvoiceTableRow
    {
        public SalesInvoiceTableRow(SalesInvoiceRecord record, decimal returnedAmount)
        {
            Record = record;
            ReturnedAmount = returnedAmount;
        }

        public SalesInvoiceRecord Record { get; }

        /// <summary>
        /// Value already returned against the invoice, as given when the row was built.
        /// </summary>
        public decimal ReturnedAmount { get; }

        public string EntryCode => Record.EntryCode;
        public string VoucherCode => Record.VoucherCode;
        public string MovementDateText => Record.MovementDate.ToString("yyyy-MM-dd");
        public string Time => Record.Time;
        /// <summary>
        /// A blank type is shown as the sales invoice label, as the table filter treats it.
        /// </summary>
        public string InvoiceType => string.IsNullOrWhiteSpace(Record.InvoiceType) ? "فاتورة مبيعات" : Record.InvoiceType;
        public string CustomerName => Record.CustomerName;
        public string StoreAccountName => Record.StoreAccountName;
        public string CashAccountName => string.IsNullOrWhiteSpace(Record.CashAccountName) ? "-" : Record.CashAccountName;
        public string CostCenterDisplay => string.IsNullOrWhiteSpace(Record.CostCenterName)
            ? "-"
            : $"{Record.CostCenterCode} - {Record.CostCenterName}";
        public string PaymentStatus => Record.PaymentStatus;
        public string DueDateText => Record.DueDate.HasValue
            ? Record.DueDate.Value.ToString("yyyy-MM-dd")
            : "-";
        public string AddedBy => Record.AddedBy;
    }
}

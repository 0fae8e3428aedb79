/*
 * Plain data holders: `EtaSystemInvoiceRow` carries one document's amounts, dates, parties and
 * identifiers, and `EtaRecentDocumentsResult` wraps a page of such rows with a total count, paging
 * and an `Unauthorized` flag.
 */
using System.Collections.Generic;

namespace Peltalix.Desktop;

public sealed class EtaSystemInvoiceRow
{
    public decimal TotalSales { get; set; }
    public decimal TotalDiscount { get; set; }
    public decimal NetAmount { get; set; }
    public decimal Total { get; set; }
    /// <summary>
    /// Dates are kept as the received text and are not parsed here.
    /// </summary>
    public string DateTimeReceived { get; set; } = string.Empty;
    public string DateTimeIssued { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string InternalId { get; set; } = string.Empty;
    public string DocumentType { get; set; } = string.Empty;
    public string IssuerName { get; set; } = string.Empty;
    public string IssuerId { get; set; } = string.Empty;
    public string ReceiverName { get; set; } = string.Empty;
    public string ReceiverId { get; set; } = string.Empty;
    public string Uuid { get; set; } = string.Empty;
    public string SubmissionUuid { get; set; } = string.Empty;
    public string PublicUrl { get; set; } = string.Empty;
}

public sealed class EtaRecentDocumentsResult
{
    public int TotalCount { get; set; }
    public bool Unauthorized { get; set; }
    /// <summary>
    /// Starts as an empty list so callers can enumerate it without a null check.
    /// </summary>
    public List<EtaSystemInvoiceRow> Rows { get; set; } = new List<EtaSystemInvoiceRow>();
    /// <summary>
    /// Paging defaults to 1, so a result without paging data reads as a single first page.
    /// </summary>
    public int PageNo { get; set; } = 1;
    public int TotalPages { get; set; } = 1;
}

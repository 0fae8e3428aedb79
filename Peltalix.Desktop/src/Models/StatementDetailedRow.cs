/*
 * Holds one flat row of a detailed account statement: who entered a voucher, when and where, which
 * account it hit, and, for invoice-type rows, the amounts from invoice total through tax, discount
 * and returns down to paid and remaining. Every text property starts as an empty string instead of
 * null, and only the two dates are nullable, so a row's strings can be bound or exported without
 * null checks.
 */
using System;

namespace Peltalix.Desktop.Models;

public sealed class StatementDetailedRow
{
    public string DailyJournalId { get; set; } = string.Empty;

    public DateTime? MovementDate { get; set; }

    /// <summary>
    /// AddedDate and AddedTime are kept as separate text values apart from the typed MovementDate,
    /// so they display exactly as supplied.
    /// </summary>
    public string AddedDate { get; set; } = string.Empty;

    public string AddedTime { get; set; } = string.Empty;

    public string ReferenceNumber { get; set; } = string.Empty;

    public string EntryCode { get; set; } = string.Empty;

    public string VoucherCode { get; set; } = string.Empty;

    public string VoucherType { get; set; } = string.Empty; // نوع الحركة / السند المرجعي

    public string VoucherDetails { get; set; } = string.Empty;

    public string AccountCode { get; set; } = string.Empty;

    public string AccountName { get; set; } = string.Empty;

    /// <summary>
    /// A plain decimal with no nullable form, so a row whose balance was never set reads as 0.
    /// </summary>
    public decimal AccountBalance { get; set; }

    public string StoreName { get; set; } = string.Empty;

    public string CashName { get; set; } = string.Empty;

    public string PaymentStatus { get; set; } = string.Empty;

    public string CostCenterName { get; set; } = string.Empty;

    public DateTime? DueDate { get; set; } // تاريخ الاستحقاق

    public decimal InvoiceTotal { get; set; } // إجمالي الفاتورة

    public decimal TaxTotal { get; set; } // الضريبة

    public decimal DiscountTotal { get; set; } // الخصم

    public decimal NetInvoice { get; set; } // التحصيل

    public decimal ReturnTotal { get; set; } // المرتجع

    public decimal NetAfterReturn { get; set; } // الصافي بعد المرتجع

    public decimal PaidAmount { get; set; } // المدفوع

    public decimal RemainingAmount { get; set; } // المتبقي

    public string Notes { get; set; } = string.Empty;

    public string AddedBy { get; set; } = string.Empty;
}

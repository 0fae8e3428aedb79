/*
 * Holds a sales invoice header with customer, store, cash and cost-centre accounts, delivery and
 * restaurant details, stored totals and the Lines list, plus links to an earlier invoice and
 * cancellation data. Totals such as NetInvoice and RemainingAmount are plain settable values and
 * are not computed from Lines here. Status is derived from the cancellation flag and reason, so an
 * invoice replaced by an edit reads differently from one that was truly cancelled.
 */
using System;
using System.Collections.Generic;

namespace Peltalix.Desktop.Models;

public sealed class SalesInvoiceRecord : AuditedRecord
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Defaults to the Arabic label for a sales invoice.
    /// </summary>
    public string InvoiceType { get; set; } = "فاتورة مبيعات";
    public string ShiftId { get; set; } = string.Empty;
    public string VoucherCode { get; set; } = string.Empty;
    public string EntryCode { get; set; } = string.Empty;
    public DateTime EntryDate { get; set; }
    public string Time { get; set; } = string.Empty;
    public DateTime MovementDate { get; set; }
    public string CustomerId { get; set; } = string.Empty;
    public string CustomerName { get; set; } = string.Empty;
    public string CustomerAccountCode { get; set; } = string.Empty;
    public decimal CustomerBalance { get; set; }
    public string ReferenceNumber { get; set; } = string.Empty;
    public bool IsDelivery { get; set; }
    public decimal DeliveryValue { get; set; }
    /// <summary>
    /// Percent and amount are stored separately; nothing in this class keeps them in step.
    /// </summary>
    public decimal HallServicePercent { get; set; }
    public decimal HallServiceAmount { get; set; }
    public string StoreAccountId { get; set; } = string.Empty;
    public string StoreAccountCode { get; set; } = string.Empty;
    public string StoreAccountName { get; set; } = string.Empty;
    public string CashAccountId { get; set; } = string.Empty;
    public string CashAccountCode { get; set; } = string.Empty;
    public string CashAccountName { get; set; } = string.Empty;
    public string CostCenterId { get; set; } = string.Empty;
    public string CostCenterCode { get; set; } = string.Empty;
    public string CostCenterName { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to the Arabic word for cash.
    /// </summary>
    public string PaymentStatus { get; set; } = "كاش";
    public string DeliveryEmployeeId { get; set; } = string.Empty;
    public string DeliveryEmployeeName { get; set; } = string.Empty;
    public string SalesRepresentativeId { get; set; } = string.Empty;
    public string SalesRepresentativeName { get; set; } = string.Empty;
    public string DriverId { get; set; } = string.Empty;
    public string DriverName { get; set; } = string.Empty;
    // نمط طلب المطعم (توصيل / استلام / صالة).
    public string RestaurantOrderMode { get; set; } = string.Empty;
    public DateTime? DueDate { get; set; }
    public decimal InvoiceDiscount { get; set; }
    public decimal TotalCost { get; set; }
    public decimal TotalTax { get; set; }
    public decimal TotalWithholdingTax { get; set; }
    public decimal TotalDiscount { get; set; }
    public decimal NetInvoice { get; set; }
    public decimal PaidAmount { get; set; }
    /// <summary>
    /// Stored as given, not derived from NetInvoice and PaidAmount here.
    /// </summary>
    public decimal RemainingAmount { get; set; }
    public List<SalesInvoiceLineRecord> Lines { get; set; } = new();

    // إذا كانت الفاتورة نسخة معدلة من فاتورة سابقة
    public string OriginalInvoiceId { get; set; } = string.Empty;
    /// <summary>
    /// IsEditedVersion checks only OriginalInvoiceId, not this code.
    /// </summary>
    public string OriginalVoucherCode { get; set; } = string.Empty;

    // حقول الإلغاء
    public string CancelledDate { get; set; } = string.Empty;
    /// <summary>
    /// Cancellation date and time are kept as text rather than as DateTime values.
    /// </summary>
    public string CancelledTime { get; set; } = string.Empty;
    public string CancelledBy { get; set; } = string.Empty;
    public string CancellationReason { get; set; } = string.Empty;

    /// <summary>
    /// A blank or whitespace-only OriginalInvoiceId counts as not edited.
    /// </summary>
    public bool IsEditedVersion => !string.IsNullOrWhiteSpace(OriginalInvoiceId);
    public bool IsCancelled { get; set; }
    // النسخة القديمة من الفاتورة بعد التعديل تُخزن كـ "ملغاة"، لكنها تُعرض على أنها "معدلة".
    // هذا العلم يفرق بين الإلغاء الحقيقي والإلغاء بسبب التعديل: نفس الحالة الداخلية، حالة مختلفة للعرض.
    public bool IsSupersededByEdit => IsCancelled && (CancellationReason?.Contains("تعديل") ?? false);
    /// <summary>
    /// The superseded case is tested first, so a cancelled invoice whose reason contains the Arabic
    /// word for edit shows as edited rather than cancelled; otherwise it shows as active. Because
    /// of the null check in the flag, a null reason counts as a real cancellation.
    /// </summary>
    public string Status => IsSupersededByEdit ? "معدلة" : (IsCancelled ? "ملغاة" : "نشطة");
}

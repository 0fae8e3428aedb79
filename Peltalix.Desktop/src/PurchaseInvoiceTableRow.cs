using System.Windows;
using Peltalix.Desktop.Models;

namespace Peltalix.Desktop;

/// <summary>
/// عنصر مخصص لعرض فواتير الشراء داخل DataGrid.
/// يحتوي هذا العنصر على نسخة كاملة من سجل فاتورة الشراء،
/// ويضيف فقط الحالة التشغيلية الخاصة بصفحة فواتير الشراء مثل:
/// مرتجع كامل أم لا. كما يحدد عناصر UI المرتبطة بالعمليات داخل الصف.
/// </summary>
public sealed class PurchaseInvoiceTableRow
{
    /// <summary>
    /// initializes a new instance of the PurchaseInvoiceTableRow class.
    /// </summary>
    public PurchaseInvoiceTableRow(PurchaseInvoiceRecord record, bool isFullyReturned)
    {
        // The record is kept as given and every display property reads it live, so the row shows
        // whatever the record holds when the grid asks. This type never copies or recomputes its
        // values.
        Record = record;
        // The full-return state is fixed when the row is built and does not follow the record. If
        // the state changes, a new row must be built. ReturnButtonVisibility and
        // ReturnStatusVisibility are exact opposites of each other, so one of the two is always
        // visible.
        IsFullyReturned = isFullyReturned;
    }

    /// <summary>
    /// يحتوي على سجل فاتورة الشراء الأصلي والكامل القادم من قاعدة البيانات.
    /// </summary>
    public PurchaseInvoiceRecord Record { get; }

    /// <summary>
    /// يحدد هل الفاتورة أصبحت مستهلكة بالكامل عبر مرتجعات الشراء أم لا.
    /// عندما تكون القيمة صحيحة يمكن إخفاء زر الإلغاء لأن الفاتورة لم تعد في وضع قابل للإلغاء العادي.
    /// </summary>
    public bool IsFullyReturned { get; }

    /// <summary>
    /// يعيد كود القيد الخاص بالفاتورة من النموذج.
    /// </summary>
    public string EntryCode => Record.EntryCode;

    /// <summary>
    /// يعيد كود السند الخاص بالفاتورة من النموذج.
    /// </summary>
    public string VoucherCode => Record.VoucherCode;

    /// <summary>
    /// يعيد تاريخ الإضافة (AddedDate) مباشرة من النموذج.
    /// </summary>
    public string AddedDate => Record.AddedDate;

    /// <summary>
    /// يعيد تاريخ الحركة بصيغة نصية قابلة للعرض داخل الجدول.
    /// تم توحيد الصيغة هنا لضمان ظهورها بالشكل yyyy-MM-dd دائماً.
    /// </summary>
    public string MovementDateText => Record.MovementDate.ToString("yyyy-MM-dd");

    /// <summary>
    /// يعيد الوقت الحقيقي للحظة إدخال الفاتورة كما وصل من النموذج.
    /// </summary>
    public string Time => Record.Time;

    /// <summary>
    /// يعيد اسم المورد المعروض داخل الجدول.
    /// </summary>
    public string SupplierName => Record.SupplierName;

    /// <summary>
    /// يعيد اسم حساب المستودع المرتبط بالفاتورة.
    /// </summary>
    public string StoreAccountName => Record.StoreAccountName;

    /// <summary>
    /// يعيد اسم حساب السحب المالي.
    /// </summary>
    public string CashAccountName => string.IsNullOrWhiteSpace(Record.CashAccountName) ? "-" : Record.CashAccountName;

    /// <summary>
    /// تعيد عرض مركز التكلفة بصيغة مقروءة داخل الجدول.
    /// </summary>
    public string CostCenterDisplay =>
        string.IsNullOrWhiteSpace(Record.CostCenterName)
            ? "-"
            : $"{Record.CostCenterCode} - {Record.CostCenterName}";

    /// <summary>
    /// يعيد المستخدم الذي أضاف الفاتورة.
    /// </summary>
    public string AddedBy => Record.AddedBy;

    /// <summary>
    /// يعيد حالة الدفع المعروضة في الجدول: فوري، آجل، أو جزئي.
    /// </summary>
    public string PaymentStatus => Record.PaymentStatus;

    /// <summary>
    /// يعيد تاريخ الاستحقاق بصيغة مقروءة عند وجوده أو يعيد '-' عند فواتير الدفع الفوري.
    /// </summary>
    public string DueDateText => Record.DueDate.HasValue
        ? Record.DueDate.Value.ToString("yyyy-MM-dd")
        : "-";

    /// <summary>
    /// يحدد ظهور زر الإلغاء.
    /// يجب ألا يكون الزر ظاهرًا عندما تكون الفاتورة قد استُهلكت بالكامل عبر مرتجعات الشراء.
    /// </summary>
    public Visibility ReturnButtonVisibility => IsFullyReturned ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// يحدد ظهور رسالة 'مرتجع' داخل العمود بدلاً من زر الإلغاء.
    /// </summary>
    public Visibility ReturnStatusVisibility => IsFullyReturned ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// يعيد حالة الفاتورة كما هي قادمة من النموذج بدون أي إعادة حساب محلية.
    /// </summary>
    public string Status => Record.Status;

    /// <summary>
    /// يحدد هل الفاتورة نسخة معدلة لفاتورة سابقة.
    /// </summary>
    public bool IsEditedVersion => !Record.IsCancelled && Record.IsEditedVersion;

    /// <summary>
    /// في سجل جدولة التعديلات يعني أن الفاتورة النشطة هذه تم استبدالها بنسخة معدلة بنفس الرقم.
    /// الأسطر الملغاة تبقى رسمية كما هي ولا يُفترض استبدالها.
    /// </summary>
    public bool IsSupersededByEdit => Record.IsSupersededByEdit;

    /// <summary>
    /// الأسطر الملغاة لا يمكن إلغاؤها مرة أخرى.
    /// </summary>
    public bool CanCancel => !Record.IsCancelled;

    /// <summary>
    /// Only cancellation hides this; a fully returned but not cancelled invoice keeps its actions
    /// visible. The cancel and return buttons inside are switched separately by
    /// ReturnButtonVisibility and ReturnStatusVisibility.
    /// </summary>
    public Visibility ActionVisibility => CanCancel ? Visibility.Visible : Visibility.Collapsed;
}

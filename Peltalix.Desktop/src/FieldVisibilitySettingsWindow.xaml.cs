/*
 * Builds an editor for per-screen field visibility settings. On load it reads a settings object
 * from the service. For each tab host it creates one labeled two-choice combo box per listed
 * property of the matching settings section, finding each property by reflection on the section's
 * runtime type. Every combo box is kept in a dictionary keyed by section object and property name.
 * The save handler walks that dictionary, writes the selected strings back into the same section
 * objects, and passes the whole settings object to the service to persist.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using Peltalix.Desktop.Models;
using Peltalix.Desktop.Services;

namespace Peltalix.Desktop;

public partial class FieldVisibilitySettingsWindow : Window
{
    /// <summary>
    /// The two choices offered in every combo box. The first one, "إظهار", is also the fallback
    /// when a stored value is null or nothing is selected.
    /// </summary>
    private static readonly string[] VisibilityOptions = { "إظهار", "إخفاء" };
    /// <summary>
    /// The same service instance reads the settings in the Loaded handler and writes them in the
    /// save handler.
    /// </summary>
    private readonly FieldVisibilitySettingsService _service = new();
    /// <summary>
    /// The key includes the section instance as well as the property name because several sections
    /// share names such as "CostCenter" or "Notes". Keying by name alone would let one tab's editor
    /// replace another's.
    /// </summary>
    private readonly Dictionary<(object Section, string Property), ComboBox> _editors = new();
    /// <summary>
    /// Starts as an empty instance so it is never null, then is replaced by the loaded settings.
    /// The section objects inside it are the ones the editors read from and later write to.
    /// </summary>
    private FieldVisibilitySettings _settings = new();

    public FieldVisibilitySettingsWindow()
    {
        InitializeComponent();
        // Tab contents are built in the Loaded handler, after InitializeComponent has created the
        // named tab hosts they are added to.
        Loaded += FieldVisibilitySettingsWindow_Loaded;
    }

    private void FieldVisibilitySettingsWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // This must run before the BuildSection calls, because each call takes its initial values
        // from this instance's sections and registers editors against those exact objects.
        _settings = _service.Load();
        // Each pair is (property name on the section, label shown above its combo box). List order
        // is the display order in the wrap panel.
        BuildSection(ItemsTabHost, _settings.Items, new[] {
            ("EnglishName", "اسم الصنف بالإنجليزي"), ("SuggestedPrice", "السعر المقترح"), ("OpeningBalanceWithItemAdd", "بداية فترة مع إضافة الصنف"), ("Barcode2", "باركود 2"), ("Barcode3", "باركود 3"), ("Barcode4", "باركود 4"), ("Barcode5", "باركود 5"), ("Barcode6", "باركود 6"), ("Barcode7", "باركود 7"), ("Barcode8", "باركود 8"), ("Barcode9", "باركود 9"), ("Barcode10", "باركود 10"), ("Weight", "الوزن"), ("CostCenter", "مركز التكلفة")
        });
        BuildSection(PurchasesTabHost, _settings.Purchases, new[] { ("EntryDate", "تاريخ الإضافة"), ("MovementDate", "تاريخ الحركة"), ("Time", "الوقت"), ("SupplierBalance", "رصيد المورد"), ("CostCenter", "مركز التكلفة"), ("ReferenceNumber", "رقم المرجع"), ("Notes", "ملاحظات"), ("Tax", "الضريبة"), ("Barcode", "الباركود"), ("AvailableQuantity", "الكمية المتاحة"), ("DiscountAmount", "خصم رقم"), ("DiscountPercent", "خصم نسبة"), ("TaxValue", "قيمة الضريبة"), ("WithholdingTax", "ضريبة الخصم"), ("WithholdingTaxAmount", "قيمة ضريبة الخصم"), ("InvoiceWithholdingTax", "إجمالي ضريبة الخصم"), ("SaveAndPrintA4", "حفظ وطباعة A4"), ("SaveAndPrint80", "حفظ وطباعة 8 سم"), ("PaymentStatus", "حالة الدفع"), ("DueDate", "استحقاق آجل") });
        // Goods receipt uses the same field list as purchases but a separate section object, so
        // the two tabs store their choices independently.
        BuildSection(GoodsReceiptTabHost, _settings.GoodsReceipt, new[] { ("EntryDate", "تاريخ الإضافة"), ("MovementDate", "تاريخ الحركة"), ("Time", "الوقت"), ("SupplierBalance", "رصيد المورد"), ("CostCenter", "مركز التكلفة"), ("ReferenceNumber", "رقم المرجع"), ("Notes", "ملاحظات"), ("Tax", "الضريبة"), ("Barcode", "الباركود"), ("AvailableQuantity", "الكمية المتاحة"), ("DiscountAmount", "خصم رقم"), ("DiscountPercent", "خصم نسبة"), ("TaxValue", "قيمة الضريبة"), ("WithholdingTax", "ضريبة الخصم"), ("WithholdingTaxAmount", "قيمة ضريبة الخصم"), ("InvoiceWithholdingTax", "إجمالي ضريبة الخصم"), ("SaveAndPrintA4", "حفظ وطباعة A4"), ("SaveAndPrint80", "حفظ وطباعة 8 سم"), ("PaymentStatus", "حالة الدفع"), ("DueDate", "استحقاق آجل") });
        BuildSection(SalesTabHost, _settings.Sales, new[] { ("EntryDate", "تاريخ الإضافة"), ("MovementDate", "تاريخ الحركة"), ("Time", "الوقت"), ("EntryCode", "كود القيد"), ("VoucherCode", "كود السند"), ("Store", "المخزن"), ("CashAccount", "الخزينة"), ("CustomerBalance", "رصيد العميل"), ("CostCenter", "مركز التكلفة"), ("SalesRepresentative", "مندوب المبيعات"), ("Driver", "السائق"), ("ReferenceNumber", "رقم المرجع"), ("Notes", "ملاحظات"), ("Tax", "الضريبة"), ("Barcode", "الباركود"), ("AvailableQuantity", "الكمية المتاحة"), ("Rate", "المعدل"), ("CostColumn", "التكلفة"), ("GrossTotal", "إجمالي القيمة"), ("DiscountAmount", "خصم رقم"), ("DiscountPercent", "خصم نسبة"), ("NetAfterDiscount", "إجمالي القيمة بعد الخصم"), ("TaxValue", "قيمة الضريبة"), ("WithholdingTax", "ضريبة الخصم"), ("WithholdingTaxAmount", "قيمة ضريبة الخصم"), ("InvoiceWithholdingTax", "إجمالي ضريبة الخصم"), ("Tracking", "التتبع"), ("SaveAndPrintA4", "حفظ وطباعة A4"), ("SaveAndPrint80", "حفظ وطباعة 8 سم"), ("PaymentStatus", "حالة الدفع"), ("DueDate", "استحقاق آجل") });
        BuildSection(GoodsIssueTabHost, _settings.GoodsIssue, new[] { ("EntryDate", "تاريخ الإضافة"), ("MovementDate", "تاريخ الحركة"), ("Time", "الوقت"), ("EntryCode", "كود القيد"), ("VoucherCode", "كود السند"), ("CustomerBalance", "رصيد العميل"), ("CostCenter", "مركز التكلفة"), ("SalesRepresentative", "مندوب المبيعات"), ("Driver", "السائق"), ("ReferenceNumber", "رقم المرجع"), ("Notes", "ملاحظات"), ("Tax", "الضريبة"), ("Barcode", "الباركود"), ("AvailableQuantity", "الكمية المتاحة"), ("Rate", "المعدل"), ("CostColumn", "التكلفة"), ("GrossTotal", "إجمالي القيمة"), ("DiscountAmount", "خصم رقم"), ("DiscountPercent", "خصم نسبة"), ("NetAfterDiscount", "إجمالي القيمة بعد الخصم"), ("TaxValue", "قيمة الضريبة"), ("WithholdingTax", "ضريبة الخصم"), ("WithholdingTaxAmount", "قيمة ضريبة الخصم"), ("InvoiceWithholdingTax", "إجمالي ضريبة الخصم"), ("Tracking", "التتبع"), ("SaveAndPrintA4", "حفظ وطباعة A4"), ("SaveAndPrint80", "حفظ وطباعة 8 سم"), ("PaymentStatus", "حالة الدفع"), ("DueDate", "استحقاق آجل") });
        BuildSection(SalesQuoteTabHost, _settings.SalesQuote, new[] { ("EntryDate", "تاريخ الإضافة"), ("MovementDate", "تاريخ الحركة"), ("Time", "الوقت"), ("VoucherCode", "كود السند"), ("CustomerBalance", "رصيد العميل"), ("CostCenter", "مركز التكلفة"), ("SalesRepresentative", "مندوب المبيعات"), ("Driver", "السائق"), ("ReferenceNumber", "رقم المرجع"), ("Notes", "ملاحظات"), ("Tax", "الضريبة"), ("Barcode", "الباركود"), ("AvailableQuantity", "الكمية المتاحة"), ("Rate", "المعدل"), ("CostColumn", "التكلفة"), ("GrossTotal", "إجمالي القيمة"), ("DiscountAmount", "خصم رقم"), ("DiscountPercent", "خصم نسبة"), ("NetAfterDiscount", "إجمالي القيمة بعد الخصم"), ("TaxValue", "قيمة الضريبة"), ("WithholdingTax", "ضريبة الخصم"), ("WithholdingTaxAmount", "قيمة ضريبة الخصم"), ("InvoiceWithholdingTax", "إجمالي ضريبة الخصم"), ("Tracking", "التتبع"), ("SaveAndPrintA4", "حفظ وطباعة A4"), ("SaveAndPrint80", "حفظ وطباعة 8 سم"), ("PaymentStatus", "حالة الدفع"), ("DueDate", "استحقاق آجل") });
        BuildSection(PosTabHost, _settings.Pos, new[] { ("EntryDate", "تاريخ الإضافة"), ("MovementDate", "تاريخ الحركة"), ("Time", "الوقت"), ("EntryCode", "كود القيد"), ("VoucherCode", "كود السند"), ("CustomerBalance", "رصيد العميل"), ("CostCenter", "مركز التكلفة"), ("AddCustomerIcon", "إضافة عميل"), ("SalesRepresentative", "مندوب المبيعات"), ("Driver", "السائق"), ("ReferenceNumber", "رقم المرجع"), ("Notes", "ملاحظات"), ("Unit", "الوحدة"), ("Rate", "المعدل"), ("Barcode", "الباركود"), ("AvailableQuantity", "الكمية المتاحة"), ("Price", "السعر"), ("GrossTotal", "إجمالي القيمة"), ("DiscountAmount", "خصم رقم"), ("DiscountPercent", "خصم نسبة"), ("NetAfterDiscount", "إجمالي القيمة بعد الخصم"), ("Tax", "الضريبة"), ("TaxAmount", "قيمة الضريبة"), ("WithholdingTax", "ضريبة الخصم"), ("WithholdingTaxAmount", "قيمة ضريبة الخصم"), ("InvoiceWithholdingTax", "إجمالي ضريبة الخصم"), ("NetAfterTax", "إجمالي القيمة بعد الضريبة"), ("CostColumn", "التكلفة"), ("NetValue", "صافي القيمة"), ("InvoiceDiscount", "خصم على الفاتورة"), ("InvoiceTotal", "الإجمالي"), ("InvoiceTax", "الضريبة"), ("InvoiceDiscountTotal", "الخصم"), ("InvoiceNet", "الصافي"), ("PaidAmount", "المدفوع"), ("RemainingAmount", "الباقي"), ("SaveAndPrintA4", "A4"), ("SaveAndPrint80", "8 سم"), ("PaymentStatus", "حالة الدفع"), ("DueDate", "استحقاق آجل") });
        // The restaurant list repeats the point-of-sale fields and adds item-view, order-type,
        // table, held-invoice and shift fields.
        BuildSection(RestaurantTabHost, _settings.Restaurant, new[] { ("EntryDate", "تاريخ الإضافة"), ("MovementDate", "تاريخ الحركة"), ("Time", "الوقت"), ("EntryCode", "كود القيد"), ("VoucherCode", "كود السند"), ("CustomerBalance", "رصيد العميل"), ("CostCenter", "مركز التكلفة"), ("SalesRepresentative", "مندوب المبيعات"), ("Driver", "السائق"), ("ReferenceNumber", "رقم المرجع"), ("Notes", "ملاحظات"), ("Unit", "الوحدة"), ("Rate", "المعدل"), ("Barcode", "الباركود"), ("AvailableQuantity", "الكمية المتاحة"), ("Price", "السعر"), ("GrossTotal", "إجمالي القيمة"), ("DiscountAmount", "خصم رقم"), ("DiscountPercent", "خصم نسبة"), ("NetAfterDiscount", "إجمالي القيمة بعد الخصم"), ("Tax", "الضريبة"), ("TaxAmount", "قيمة الضريبة"), ("WithholdingTax", "ضريبة الخصم"), ("WithholdingTaxAmount", "قيمة ضريبة الخصم"), ("InvoiceWithholdingTax", "إجمالي ضريبة الخصم"), ("NetAfterTax", "إجمالي القيمة بعد الضريبة"), ("CostColumn", "التكلفة"), ("NetValue", "صافي القيمة"), ("InvoiceDiscount", "خصم على الفاتورة"), ("InvoiceTotal", "الإجمالي"), ("InvoiceTax", "الضريبة"), ("InvoiceDiscountTotal", "الخصم"), ("InvoiceNet", "الصافي"), ("PaidAmount", "المدفوع"), ("RemainingAmount", "الباقي"), ("SaveAndPrintA4", "A4"), ("SaveAndPrint80", "8 سم"), ("PaymentStatus", "حالة الدفع"), ("DueDate", "استحقاق آجل"), ("AllItems", "كل الأصناف"), ("FavoriteItems", "المفضلة"), ("AddCustomerIcon", "أيقونة إضافة عميل"), ("Hall", "صالة"), ("TakeAway", "خارجي"), ("Delivery", "توصيل"), ("DeliveryApp", "تطبيق"), ("Waiter", "النادل"), ("Table", "الطاولة"), ("ReservedTables", "الطاولات المحجوزة"), ("MergeTables", "دمج الطاولات"), ("SplitTables", "فصل الطاولات"), ("MoveTables", "نقل الطاولات"), ("ItemNotes", "ملاحظات الصنف"), ("HoldInvoice", "تعليق الفاتورة"), ("HeldInvoices", "الفواتير المعلقة"), ("Shift", "الوردية"), ("Tracking", "التتبع") });
        BuildSection(WarehouseTransfersTabHost, _settings.WarehouseTransfers, new[] { ("VoucherCode", "كود السند"), ("EntryCode", "كود القيد"), ("EntryDate", "تاريخ الإضافة"), ("MovementDate", "تاريخ الحركة"), ("Notes", "ملاحظات"), ("Cost", "التكلفة"), ("CostCenter", "مركز التكلفة"), ("CostColumn", "عمود التكلفة") });
        BuildSection(BeginningInventoryTabHost, _settings.BeginningInventory, new[] { ("VoucherCode", "كود السند"), ("EntryCode", "كود القيد"), ("EntryDate", "تاريخ الإضافة"), ("MovementDate", "تاريخ الحركة"), ("Notes", "ملاحظات"), ("Cost", "التكلفة"), ("CostCenter", "مركز التكلفة") });
        BuildSection(DamagedItemsTabHost, _settings.DamagedItems, new[] { ("VoucherCode", "كود السند"), ("EntryCode", "كود القيد"), ("EntryDate", "تاريخ الإضافة"), ("MovementDate", "تاريخ الحركة"), ("Notes", "ملاحظات"), ("Cost", "التكلفة"), ("CostCenter", "مركز التكلفة") });
    }

    /// <summary>
    /// Replaces the host's content with a bordered wrap panel of label-plus-combo-box cells, one
    /// per field that exists on the section. Each created combo box is recorded in the editor
    /// dictionary for the save handler.
    /// </summary>
    private void BuildSection(Panel host, object section, IEnumerable<(string Property, string Label)> fields)
    {
        // Clearing first makes a repeated call replace the tab's content instead of adding a
        // second panel.
        host.Children.Clear();
        var panel = new WrapPanel();
        foreach (var field in fields)
        {
            // Only public instance properties of the section's actual runtime type are matched,
            // using the exact property name given in the list.
            var property = section.GetType().GetProperty(field.Property, BindingFlags.Instance | BindingFlags.Public);
            // A name with no matching property gets no cell and no dictionary entry, so it is
            // neither shown nor saved.
            if (property == null) continue;

            // The initial selection is the property's current value as a string, falling back to
            // the first option when the value is null. FindResource throws if the style key cannot
            // be found.
            var editor = new ComboBox
            {
                ItemsSource = VisibilityOptions,
                SelectedItem = property.GetValue(section)?.ToString() ?? "إظهار",
                Style = (Style)FindResource("FormComboBoxStyle")
            };
            // The indexer is used instead of Add, so a name listed twice for one section does not
            // throw. The later combo box replaces the earlier one in the dictionary, and only that
            // later one is saved, even though both are shown.
            _editors[(section, field.Property)] = editor;
            panel.Children.Add(new StackPanel { Width = 240, Margin = new Thickness(0, 0, 14, 14), Children =
            {
                new TextBlock { Text = field.Label, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 6) },
                editor
            }});
        }
        // The panel is wrapped in a rounded, bordered container whose brushes are looked up by
        // resource key. A missing key throws here, just as a missing style key does for the combo
        // boxes.
        host.Children.Add(new Border { Background = (System.Windows.Media.Brush)FindResource("PanelSoftBrush"), BorderBrush = (System.Windows.Media.Brush)FindResource("PanelBorderBrush"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(18), Padding = new Thickness(18), Child = panel });
    }

    /// <summary>
    /// Copies every registered combo box's choice back into its section, then persists the whole
    /// settings object.
    /// </summary>
    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        foreach (var item in _editors)
        {
            // The property is looked up again by name on the stored section's type, using the same
            // binding flags as BuildSection, so it resolves to the same property that supplied the
            // initial value.
            var property = item.Key.Section.GetType().GetProperty(item.Key.Property, BindingFlags.Instance | BindingFlags.Public);
            // The value written is always a string, so each listed property must accept a string
            // or SetValue throws. If nothing is selected, the first option is written.
            property?.SetValue(item.Key.Section, item.Value.SelectedItem?.ToString() ?? "إظهار");
        }
        // The whole settings object is saved. Properties not listed for any tab keep whatever
        // values Load returned.
        _service.Save(_settings);
        // The confirmation appears only after Save returns, and the window's own title is used as
        // the message box caption.
        MessageBox.Show("تم حفظ إعدادات إخفاء وإظهار الحقول بنجاح.", Title, MessageBoxButton.OK, MessageBoxImage.Information);
    }
}

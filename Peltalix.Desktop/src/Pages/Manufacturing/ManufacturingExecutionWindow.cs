/*
 * Lists open manufacturing orders, loads a material preview for the chosen order into an editable
 * grid, and completes that order through ManufacturingService using the typed produced and
 * rejected quantities. The `_rows` and `_rowsOrder` fields hold the last loaded preview and the
 * order it was built from. Complete checks them to decide whether to reload before submitting.
 * After a successful completion, the order list is reloaded and all input and preview state is
 * cleared.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Peltalix.Desktop.Models;
using Peltalix.Desktop.Services;

namespace Peltalix.Desktop.Pages.Manufacturing;

public sealed class ManufacturingExecutionWindow : Window
{
    private readonly ManufacturingService _service = new();
    private readonly ComboBox _order = ManufacturingUi.Combo();
    private readonly TextBox _produced = ManufacturingUi.Input();
    private readonly TextBox _rejected = ManufacturingUi.Input();
    private readonly DataGrid _materials = new();
    private readonly TextBlock _summary = new();
    /// <summary>
    /// These are the rows shown in the grid and passed to CompleteOrder. The grid binds directly to
    /// this list, so edits to IssuedQuantity land in these same objects. An empty list means no
    /// preview is loaded.
    /// </summary>
    private List<ManufacturingMaterialPreviewRow> _rows = new();
    /// <summary>
    /// Holds the order instance that `_rows` was built from. Complete compares it by reference to
    /// the current selection.
    /// </summary>
    private ManufacturingOrderRecord? _rowsOrder;

    public ManufacturingExecutionWindow()
    {
        ManufacturingUi.Prepare(this, "تنفيذ أوامر التصنيع", 1180, 760);
        var root = new DockPanel { Margin = new Thickness(16) };

        var header = ManufacturingUi.Header("التنفيذ والاستلام", "صرف الخامات الفعلية واستلام المنتج التام مع احتساب التكلفة الحقيقية");
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        var fields = new WrapPanel();
        fields.Children.Add(ManufacturingUi.Field("أمر التصنيع", _order, 310));
        fields.Children.Add(ManufacturingUi.Field("الكمية المنتجة", _produced, 130));
        fields.Children.Add(ManufacturingUi.Field("هالك المنتج", _rejected, 120));
        fields.Children.Add(ManufacturingUi.Action("تحميل الأمر", LoadOrder, ManufacturingUi.Navy, 120));
        fields.Children.Add(ManufacturingUi.Action("إتمام التصنيع", Complete, ManufacturingUi.Green, 130));
        DockPanel.SetDock(fields, Dock.Top);
        root.Children.Add(ManufacturingUi.Card(fields));

        _summary.FontSize = 15;
        _summary.FontWeight = FontWeights.SemiBold;
        _summary.Foreground = ManufacturingUi.Navy;
        _summary.Margin = new Thickness(12);
        DockPanel.SetDock(_summary, Dock.Top);
        root.Children.Add(_summary);

        _materials.AutoGenerateColumns = false;
        _materials.CanUserAddRows = false;
        _materials.Columns.Add(new DataGridTextColumn { Header = "الخامة", Binding = new System.Windows.Data.Binding("ItemName"), IsReadOnly = true, Width = new DataGridLength(2, DataGridLengthUnitType.Star) });
        _materials.Columns.Add(new DataGridTextColumn { Header = "الوحدة", Binding = new System.Windows.Data.Binding("UnitName"), IsReadOnly = true });
        _materials.Columns.Add(new DataGridTextColumn { Header = "المطلوب", Binding = new System.Windows.Data.Binding("RequiredQuantity"), IsReadOnly = true });
        _materials.Columns.Add(new DataGridTextColumn { Header = "المتاح", Binding = new System.Windows.Data.Binding("AvailableQuantity"), IsReadOnly = true });
        // This is the only editable column. PropertyChanged pushes each keystroke into
        // IssuedQuantity, so the row already holds the typed value when Complete reads `_rows`.
        _materials.Columns.Add(new DataGridTextColumn { Header = "الصرف الفعلي", Binding = new System.Windows.Data.Binding("IssuedQuantity") { UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged } });
        _materials.Columns.Add(new DataGridTextColumn { Header = "التكلفة", Binding = new System.Windows.Data.Binding("TotalCost"), IsReadOnly = true });

        root.Children.Add(ManufacturingUi.Card(_materials));
        Content = root;
        Loaded += delegate
        {
            // Orders whose Status equals either literal are left out. The same filter is repeated
            // after a successful completion, so the two must match.
            var orders = _service.LoadOrders().Where(x => x.Status != "مكتمل" && x.Status != "ملغي").ToList();
            _order.ItemsSource = orders;
            _order.DisplayMemberPath = "Code";
            if (orders.Count > 0) _order.SelectedIndex = 0;
        };
    }

    private void LoadOrder(object sender, RoutedEventArgs e)
    {
        if (_order.SelectedItem is not ManufacturingOrderRecord order) return;
        _rows = _service.BuildMaterialPreview(order);
        _rowsOrder = order;
        _materials.ItemsSource = _rows;
        // Shows the recorded produced quantity if it is positive, otherwise the planned one. For
        // example, produced 0 and planned 50 shows "50".
        _produced.Text = (order.ProducedQuantity > 0 ? order.ProducedQuantity : order.PlannedQuantity).ToString();
        _rejected.Text = order.RejectedQuantity.ToString();
        // Counts materials short of their requirement. A row with required 10 and available 7 is
        // counted; one with required 10 and available 10 is not.
        var insufficient = _rows.Count(x => x.AvailableQuantity < x.RequiredQuantity);
        _summary.Text = $"المنتج: {order.FinishedItemName}  |  مخزن الخامات: {order.RawStoreName}  |  مخزن المنتج: {order.FinishedStoreName}  |  إجمالي خامات تقديري: {_rows.Sum(x => x.TotalCost):N2}  |  خامات بها عجز: {insufficient}";
    }

    private void Complete(object sender, RoutedEventArgs e)
    {
        if (_order.SelectedItem is not ManufacturingOrderRecord order)
        {
            MessageBox.Show("اختر أمر تصنيع.");
            return;
        }
        // Completing without pressing Load first, or for an order other than the loaded one, still
        // builds the rows from the order, so issued quantities are the preview defaults.
        // Quantities typed before any order was loaded are kept.
        if (_rows.Count == 0)
        {
            // Saves the typed text before LoadOrder overwrites both boxes with the order's own
            // values.
            var (typedProduced, typedRejected) = (_produced.Text, _rejected.Text);
            LoadOrder(sender, e);
            if (!string.IsNullOrWhiteSpace(typedProduced)) _produced.Text = typedProduced;
            if (!string.IsNullOrWhiteSpace(typedRejected)) _rejected.Text = typedRejected;
        }
        else if (!ReferenceEquals(_rowsOrder, order)) LoadOrder(sender, e);
        // If parsing fails, the out value is 0. Empty or non-numeric entries therefore reach
        // CompleteOrder as 0.
        _ = decimal.TryParse(_produced.Text, out var produced);
        _ = decimal.TryParse(_rejected.Text, out var rejected);
        var result = _service.CompleteOrder(order, _rows, produced, rejected);
        MessageBox.Show(result.Message, result.Success ? "تم" : "تنبيه", MessageBoxButton.OK, result.Success ? MessageBoxImage.Information : MessageBoxImage.Warning);
        if (result.Success)
        {
            // Reloading the list drops the completed order. Because `_rows` is emptied below, the
            // next Complete goes through the empty-rows path again.
            var orders = _service.LoadOrders().Where(x => x.Status != "مكتمل" && x.Status != "ملغي").ToList();
            _order.ItemsSource = orders;
            _materials.ItemsSource = null;
            _rows = new();
            _produced.Text = "";
            _rejected.Text = "";
            _summary.Text = "";
        }
    }
}

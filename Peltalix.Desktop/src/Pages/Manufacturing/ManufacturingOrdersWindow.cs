/*
 * Plans manufacturing orders from an active recipe, a planned quantity, a raw-material store and a
 * finished-goods store. Build validates the inputs and asks ManufacturingService to construct an
 * order. Preview and SaveOrder both go through Build, so each works from a freshly built order.
 * Preview only shows material needs, while SaveOrder persists the order and refreshes the grid of
 * all recorded orders.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Peltalix.Desktop.Models;
using Peltalix.Desktop.Services;

namespace Peltalix.Desktop.Pages.Manufacturing;

public sealed class ManufacturingOrdersWindow : Window
{
    private readonly ManufacturingService _service = new();
    private readonly ComboBox _recipe = ManufacturingUi.Combo();
    private readonly ComboBox _rawStore = ManufacturingUi.Combo();
    private readonly ComboBox _finishedStore = ManufacturingUi.Combo();
    private readonly TextBox _qty = ManufacturingUi.Input();
    private readonly TextBox _notes = ManufacturingUi.Input();
    private readonly DataGrid _preview = new();
    private readonly DataGrid _orders = new();
    /// <summary>
    /// Holds only active recipes. It is filled by LoadData when the window loads.
    /// </summary>
    private List<ManufacturingRecipeRecord> _recipes = new();

    public ManufacturingOrdersWindow()
    {
        ManufacturingUi.Prepare(this, "أوامر التصنيع", 1220, 780);
        var root = new DockPanel { Margin = new Thickness(16) };

        var title = ManufacturingUi.Header("أوامر التصنيع", "خطط الكميات المطلوبة واعرف احتياج الخامات قبل التنفيذ");
        DockPanel.SetDock(title, Dock.Top);
        root.Children.Add(title);

        var fields = new WrapPanel();
        fields.Children.Add(ManufacturingUi.Field("التركيبة", _recipe, 260));
        fields.Children.Add(ManufacturingUi.Field("الكمية المخططة", _qty, 130));
        fields.Children.Add(ManufacturingUi.Field("مخزن الخامات", _rawStore, 220));
        fields.Children.Add(ManufacturingUi.Field("مخزن المنتج التام", _finishedStore, 220));
        fields.Children.Add(ManufacturingUi.Field("ملاحظات", _notes, 240));
        fields.Children.Add(ManufacturingUi.Action("معاينة الاحتياج", Preview, ManufacturingUi.Navy, 140));
        fields.Children.Add(ManufacturingUi.Action("حفظ الأمر", SaveOrder, ManufacturingUi.Gold, 120));
        DockPanel.SetDock(fields, Dock.Top);
        root.Children.Add(ManufacturingUi.Card(fields));

        var tabs = new TabControl { Margin = new Thickness(8) };
        // Columns are generated from whatever public properties the preview rows expose.
        _preview.AutoGenerateColumns = true;
        _preview.IsReadOnly = true;
        tabs.Items.Add(new TabItem { Header = "احتياج الخامات", Content = _preview });
        _orders.AutoGenerateColumns = false;
        _orders.IsReadOnly = true;
        _orders.Columns.Add(new DataGridTextColumn { Header = "الكود", Binding = new System.Windows.Data.Binding("Code"), Width = 85 });
        _orders.Columns.Add(new DataGridTextColumn { Header = "التاريخ", Binding = new System.Windows.Data.Binding("OrderDate") { StringFormat = "yyyy-MM-dd" }, Width = 110 });
        _orders.Columns.Add(new DataGridTextColumn { Header = "المنتج", Binding = new System.Windows.Data.Binding("FinishedItemName"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        _orders.Columns.Add(new DataGridTextColumn { Header = "المخطط", Binding = new System.Windows.Data.Binding("PlannedQuantity"), Width = 90 });
        _orders.Columns.Add(new DataGridTextColumn { Header = "الحالة", Binding = new System.Windows.Data.Binding("Status"), Width = 100 });
        tabs.Items.Add(new TabItem { Header = "الأوامر المسجلة", Content = _orders });
        root.Children.Add(tabs);

        Content = root;
        Loaded += delegate { LoadData(); };
    }

    private void LoadData()
    {
        _recipes = _service.LoadRecipes().Where(x => x.IsActive).ToList();
        _recipe.ItemsSource = _recipes;
        _recipe.DisplayMemberPath = "Name";
        // Both store combos share one list but keep separate selections. Both default to the first
        // store when any exist.
        var stores = _service.LoadStores();
        _rawStore.ItemsSource = stores;
        _rawStore.DisplayMemberPath = "ArabicName";
        _finishedStore.ItemsSource = stores;
        _finishedStore.DisplayMemberPath = "ArabicName";
        if (stores.Count > 0)
        {
            _rawStore.SelectedIndex = 0;
            _finishedStore.SelectedIndex = 0;
        }
        // Resets the planned quantity to 1.
        _qty.Text = "1";
        // The orders tab lists every order, with no status filter.
        _orders.ItemsSource = _service.LoadOrders();
    }

    private ManufacturingOrderRecord? Build()
    {
        var recipe = _recipe.SelectedItem as ManufacturingRecipeRecord;
        var raw = _rawStore.SelectedItem as AccountingAccount;
        var finished = _finishedStore.SelectedItem as AccountingAccount;
        // Quantity parsing runs only after all three selections are present. Inputs such as "0",
        // "-3" or "abc" are rejected, and no order is built.
        if (recipe is null || raw is null || finished is null || !decimal.TryParse(_qty.Text, out var qty) || qty <= 0)
        {
            MessageBox.Show("اختر التركيبة والمخازن وأدخل كمية صحيحة.");
            return null;
        }
        // BuildOrder is not given the notes, so they are copied onto the order afterwards.
        var order = _service.BuildOrder(recipe, qty, raw, finished);
        order.Notes = _notes.Text;
        return order;
    }

    private void Preview(object sender, RoutedEventArgs e)
    {
        var order = Build();
        if (order is null) return;
        // The built order is only used to compute the preview and is not saved.
        _preview.ItemsSource = _service.BuildMaterialPreview(order);
    }

    private void SaveOrder(object sender, RoutedEventArgs e)
    {
        var order = Build();
        if (order is null) return;
        // The message shows order.Code as it stands once SaveOrder returns. The input fields are
        // not cleared, so pressing Save again builds and saves another order from the same inputs.
        _service.SaveOrder(order);
        MessageBox.Show($"تم إنشاء أمر التصنيع رقم {order.Code}.");
        _orders.ItemsSource = _service.LoadOrders();
    }
}

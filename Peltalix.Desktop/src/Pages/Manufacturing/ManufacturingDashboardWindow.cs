/*
 * Builds the manufacturing dashboard: a header, a row of four KPI cards and a 2x2 grid of module
 * cards whose buttons each open a separate manufacturing window. The KPI text blocks are created
 * as fields, styled and placed by Kpi, and filled by RefreshKpis from the recipes and orders that
 * ManufacturingService loads. The figures are computed once, when the window loads.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Peltalix.Desktop.Models;
using Peltalix.Desktop.Services;

namespace Peltalix.Desktop.Pages.Manufacturing;

public sealed class ManufacturingDashboardWindow : Window
{
    private readonly ManufacturingService _service = new ();
    /// <summary>
    /// The four KPI text blocks live as fields so that Kpi can style and place them while
    /// RefreshKpis later sets their text.
    /// </summary>
    private readonly TextBlock _recipes = new (), _open = new (), _completed = new (), _value = new ();

    public ManufacturingDashboardWindow()
    {
        ManufacturingUi.Prepare(this, "لوحة التصنيع", 1100, 720);
        var page = new DockPanel { Margin = new Thickness(20) };
        var header = ManufacturingUi.Header("التصنيع", "إدارة دورة الإنتاج من التركيبة حتى استلام المنتج التام");
        DockPanel.SetDock(header, Dock.Top);
        page.Children.Add(header);

        // Four columns hold the four KPI cards added below in one row.
        var kpis = new UniformGrid { Columns = 4, Margin = new Thickness(0, 8, 0, 14) };
        DockPanel.SetDock(kpis, Dock.Top);
        page.Children.Add(kpis);
        kpis.Children.Add(Kpi("تركيبات نشطة", _recipes));
        kpis.Children.Add(Kpi("أوامر مفتوحة", _open));
        kpis.Children.Add(Kpi("أوامر مكتملة", _completed));
        kpis.Children.Add(Kpi("قيمة الإنتاج", _value));

        // The grid is added to the DockPanel last and given no dock, so it fills the remaining
        // space under the header and KPIs.
        var grid = new UniformGrid { Columns = 2, Rows = 2 };
        // Each click creates a new, non-modal window instance, so several copies of the same
        // module can be open at once.
        grid.Children.Add(Module("تركيبات التصنيع (BOM)", "حدد المنتج التام والخامات والهالك والمراحل والتكلفة.", "فتح التركيبات", (_, _) => new ManufacturingRecipesWindow().Show()));
        grid.Children.Add(Module("أوامر التصنيع", "خطط أوامر الإنتاج واختر مخزن الخامات ومخزن المنتج التام.", "أمر جديد", (_, _) => new ManufacturingOrdersWindow().Show()));
        grid.Children.Add(Module("التنفيذ والاستلام", "صرف الخامات الفعلية، تسجيل الناتج والهالك، واستلام المنتج التام.", "تنفيذ الأوامر", (_, _) => new ManufacturingExecutionWindow().Show()));
        grid.Children.Add(Module("تقارير التصنيع", "تكلفة الإنتاج، الأوامر المفتوحة والمغلقة وكفاءة التنفيذ.", "فتح التقارير", (_, _) => new ManufacturingReportsWindow().Show()));
        page.Children.Add(grid);
        Content = page;
        // The KPIs refresh only on Loaded, so changes made in child windows do not appear here
        // while this window stays open.
        Loaded += (_, _) => RefreshKpis();
    }

    private Border Kpi(string title, TextBlock value)
    {
        value.FontSize = 25;
        value.FontWeight = FontWeights.Bold;
        value.Foreground = ManufacturingUi.Navy;
        value.TextAlignment = TextAlignment.Center;
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock { Text = title, Foreground = Brushes.Gray, TextAlignment = TextAlignment.Center });
        stack.Children.Add(value);
        return ManufacturingUi.Card(stack, new Thickness(6), new Thickness(14));
    }

    private Border Module(string title, string desc, string button, RoutedEventHandler click)
    {
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock { Text = title, FontSize = 21, FontWeight = FontWeights.Bold, Foreground = ManufacturingUi.Navy, Margin = new Thickness(0, 0, 0, 8) });
        stack.Children.Add(new TextBlock { Text = desc, Foreground = Brushes.DimGray, TextWrapping = TextWrapping.Wrap, FontSize = 14, MinHeight = 50 });
        stack.Children.Add(ManufacturingUi.Action(button, click, ManufacturingUi.Navy, 160));
        return ManufacturingUi.Card(stack, new Thickness(8), new Thickness(22));
    }

    private void RefreshKpis()
    {
        var recipes = _service.LoadRecipes(); var orders = _service.LoadOrders();
        _recipes.Text = recipes.Count(x => x.IsActive).ToString();
        // Any status other than completed or cancelled counts as open; for example, the statuses
        // completed, cancelled and draft give 1 open order and 1 completed order.
        _open.Text = orders.Count(x => x.Status is not "مكتمل" and not "ملغي").ToString();
        _completed.Text = orders.Count(x => x.Status == "مكتمل").ToString();
        // The total uses N2 in the current culture, so a sum of 1234.5 shows as "1,234.50" under
        // an en-US culture.
        _value.Text = orders.Where(x => x.Status == "مكتمل").Sum(x => x.TotalCost).ToString("N2");
    }
}

/*
 * Builds a hall sales report window entirely in code. The constructor loads sales invoices and
 * open restaurant orders once, totals the net value of closed hall invoices and of open tables,
 * and shows three summary cards above a read-only grid of open tables. The figures reflect the
 * moment the window is created, since nothing reloads them afterwards.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using Peltalix.Desktop.Services;

namespace Peltalix.Desktop;

public sealed class RestaurantHallSalesReportWindow : Window
{
    public RestaurantHallSalesReportWindow()
    {
        Title = "مبيعات الصالة";
        Width = 1050;
        Height = 720;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        FlowDirection = FlowDirection.RightToLeft;

        // Only uncancelled invoices whose order mode is the hall mode count. The match ignores case. These are
        // the closed-table sales.
        var salesInvoices = new SalesInvoiceService().LoadRecords()
            .Where(x => !x.IsCancelled && string.Equals(x.RestaurantOrderMode, "صالة", StringComparison.OrdinalIgnoreCase))
            .ToList();
        // Every open order returned by the service counts toward open-table sales. The mode filter
        // applied to the invoices above is not applied here.
        var openOrders = new RestaurantOpenOrdersService().Load();
        var closedHallSales = salesInvoices.Sum(x => x.NetInvoice);
        // An open order without an invoice contributes 0.
        var openTableSales = openOrders.Sum(x => x.Invoice?.NetInvoice ?? 0m);

        var root = new DockPanel { Margin = new Thickness(24) };
        var title = new TextBlock
        {
            Text = "تقرير مبيعات الصالة",
            FontSize = 30,
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(Color.FromRgb(23, 55, 98)),
            Margin = new Thickness(0, 0, 0, 20)
        };
        DockPanel.SetDock(title, Dock.Top);
        root.Children.Add(title);

        var cards = new UniformGrid
        {
            Margin = new Thickness(0, 0, 0, 20),
            Columns = 3
        };
        // The first card is the sum of the other two: closed 1,200 plus open 300 shows 1,500.00.
        cards.Children.Add(Card("إجمالي مبيعات الصالة", closedHallSales + openTableSales));
        cards.Children.Add(Card("مبيعات الطاولات المفتوحة", openTableSales));
        cards.Children.Add(Card("مبيعات الطاولات المغلقة", closedHallSales));
        DockPanel.SetDock(cards, Dock.Top);
        root.Children.Add(cards);

        // The grid rows are anonymous objects. Their property names are the binding paths used by
        // the columns below, so renaming a property requires the matching Binding string to change
        // too.
        var grid = new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            CanUserAddRows = false,
            ItemsSource = openOrders.Select(x => new
            {
                الطاولة = x.TableDisplayName,
                تاريخ_الفتح = x.OpenedAt,
                القيمة = x.Invoice?.NetInvoice ?? 0m
            }).ToList()
        };
        grid.Columns.Add(new DataGridTextColumn { Header = "الطاولة المفتوحة", Binding = new Binding("الطاولة"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        // Opening times are shown as year/month/day with 24-hour time.
        grid.Columns.Add(new DataGridTextColumn { Header = "تاريخ الفتح", Binding = new Binding("تاريخ_الفتح") { StringFormat = "yyyy/MM/dd HH:mm" }, Width = 220 });
        grid.Columns.Add(new DataGridTextColumn { Header = "القيمة الحالية", Binding = new Binding("القيمة") { StringFormat = "N2" }, Width = 180 });
        root.Children.Add(grid);

        Content = root;
    }

    /// <summary>
    /// Builds one summary card, with the title above the value formatted to two decimals inside a
    /// rounded border. Each call creates its own brushes.
    /// </summary>
    private static Border Card(string title, decimal value)
    {
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock
        {
            Text = title,
            FontWeight = FontWeights.SemiBold,
            FontSize = 16,
            HorizontalAlignment = HorizontalAlignment.Center
        });
        stack.Children.Add(new TextBlock
        {
            Text = value.ToString("N2"),
            FontWeight = FontWeights.Bold,
            FontSize = 26,
            Foreground = new SolidColorBrush(Color.FromRgb(218, 164, 18)),
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 8, 0, 0)
        });

        var border = new Border
        {
            Child = stack,
            Margin = new Thickness(8),
            Padding = new Thickness(16),
            CornerRadius = new CornerRadius(16),
            BorderBrush = new SolidColorBrush(Color.FromRgb(218, 227, 240)),
            BorderThickness = new Thickness(1),
            Background = Brushes.White
        };
        return border;
    }
}

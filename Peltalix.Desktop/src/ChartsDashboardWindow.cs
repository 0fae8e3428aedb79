/*
 * Builds a right-to-left WPF window that shows a dashboard of chart cards for one dashboard kind.
 * The constructor stores the kind, and BuildContent lays out a header above a scrolling wrap
 * panel. BuildCharts picks the list of 25 titles for that kind, and CreateChart works out each
 * card's figure and six bar heights from the kind and the title's position. CreateChartCard then
 * turns each ChartIdea record into a fixed-size card. Nothing is read from outside data, so a
 * given kind always shows the same figures.
 */
using Microsoft.Win32;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Peltalix.Desktop
{
    public sealed class ChartsDashboardWindow : Window
    {
        /// <summary>
        /// Set once in the constructor. BuildContent reads it for both the header title and the
        /// chart list.
        /// </summary>
        private readonly ChartsDashboardKind _kind;

        public ChartsDashboardWindow(ChartsDashboardKind kind)
        {
            _kind = kind;
            Title = GetTitle(kind);
            Width = 1280;
            Height = 820;
            MinWidth = 980;
            MinHeight = 620;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = BrushFrom("#F4F7FB");
            // Mirrors the whole window's layout so the Arabic text and the card order run from the
            // right edge.
            FlowDirection = System.Windows.FlowDirection.RightToLeft;
            // Runs last, after _kind is assigned, because BuildContent reads _kind.
            Content = BuildContent();
        }

        private UIElement BuildContent()
        {
            // Row 0 sizes itself to the header, and the star row gives all remaining height to the
            // scroll area, so the cards fill the rest of the window.
            var root = new Grid { Margin = new Thickness(18) };
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            var header = new Border
            {
                Background = BrushFrom("#17365F"),
                CornerRadius = new CornerRadius(24),
                Padding = new Thickness(22),
                Margin = new Thickness(0, 0, 0, 14)
            };
            var headerPanel = new StackPanel();
            headerPanel.Children.Add(new TextBlock
            {
                Text = GetTitle(_kind),
                Foreground = Brushes.White,
                FontSize = 25,
                FontWeight = FontWeights.Bold
            });
            headerPanel.Children.Add(new TextBlock
            {
                Text = "لوحة تحليلات جاهزة تضم 25 رسم بياني مقترح من واقع تقارير القسم لمتابعة الأداء بسرعة.",
                Foreground = BrushFrom("#DDE8F6"),
                FontSize = 14,
                Margin = new Thickness(0, 8, 0, 0)
            });
            header.Child = headerPanel;
            root.Children.Add(header);

            // Turning off horizontal scrolling makes the wrap panel measure against the viewport
            // width. Cards then break into rows instead of stretching into one long line, and only
            // vertical scrolling is used.
            var scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            };
            Grid.SetRow(scroll, 1);
            var panel = new WrapPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            // With right-to-left flow, each row of cards starts at the right and wraps leftward.
            panel.FlowDirection = System.Windows.FlowDirection.RightToLeft;
            foreach (var chart in BuildCharts(_kind))
            {
                panel.Children.Add(CreateChartCard(chart));
            }
            scroll.Content = panel;
            root.Children.Add(scroll);
            return root;
        }

        /// <summary>
        /// Builds a fixed-size card (228 by 210) that stacks the title, subtitle, figure and a
        /// six-bar strip. Because every card is the same size, the wrap panel forms an even grid.
        /// </summary>
        private Border CreateChartCard(ChartIdea chart)
        {
            var card = new Border
            {
                Width = 228,
                Height = 210,
                Margin = new Thickness(8),
                Padding = new Thickness(14),
                CornerRadius = new CornerRadius(22),
                Background = Brushes.White,
                BorderBrush = BrushFrom("#DCE5F1"),
                BorderThickness = new Thickness(1),
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    BlurRadius = 14,
                    ShadowDepth = 2,
                    Opacity = .12
                }
            };

            var stack = new StackPanel();
            // The title and subtitle have fixed heights, so the figure and bars sit at the same
            // vertical position on every card whatever the text length or wrapping.
            stack.Children.Add(new TextBlock
            {
                Text = chart.Title,
                Foreground = BrushFrom("#1A2C45"),
                FontSize = 15,
                FontWeight = FontWeights.Bold,
                TextWrapping = TextWrapping.Wrap,
                Height = 44
            });
            stack.Children.Add(new TextBlock
            {
                Text = chart.Subtitle,
                Foreground = BrushFrom("#75839A"),
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Height = 34
            });
            stack.Children.Add(new TextBlock
            {
                Text = chart.Value,
                Foreground = BrushFrom("#D8A620"),
                FontSize = 21,
                FontWeight = FontWeights.ExtraBold,
                Margin = new Thickness(0, 4, 0, 6)
            });

            // Six equal star columns give one slot per bar. CreateChart keeps heights between 18
            // and 61, so every bar fits inside the 64-unit strip.
            var bars = new Grid { Height = 64, Margin = new Thickness(0, 5, 0, 0) };
            for (var c = 0; c < 6; c++) bars.ColumnDefinitions.Add(new ColumnDefinition());
            for (var i = 0; i < 6; i++)
            {
                // Reads Bars[0] through Bars[5], so the array must hold at least six values.
                // CreateChart always supplies exactly six.
                var height = chart.Bars[i];
                var bar = new Grid
                {
                    VerticalAlignment = VerticalAlignment.Bottom,
                    Margin = new Thickness(3, 0, 3, 0)
                };
                // The bar is aligned to the bottom, so taller values grow upward from a shared
                // baseline. The color alternates: even positions get the dark blue and odd
                // positions the gold.
                var fill = new Border
                {
                    Height = height,
                    CornerRadius = new CornerRadius(9, 9, 3, 3),
                    Background = BrushFrom(i % 2 == 0 ? "#274C88" : "#D8A620"),
                    VerticalAlignment = VerticalAlignment.Bottom
                };
                bar.Children.Add(fill);
                Grid.SetColumn(bar, i);
                bars.Children.Add(bar);
            }
            stack.Children.Add(bars);
            card.Child = stack;
            return card;
        }

        /// <summary>
        /// Any kind without its own arm falls back to the generic dashboard title.
        /// </summary>
        private static string GetTitle(ChartsDashboardKind kind) => kind switch
        {
            ChartsDashboardKind.Accounts => "الرسومات البيانية للحسابات",
            ChartsDashboardKind.Inventory => "الرسومات البيانية للمخازن",
            ChartsDashboardKind.Purchases => "الرسومات البيانية للمشتريات",
            ChartsDashboardKind.Sales => "الرسومات البيانية للمبيعات",
            _ => "الرسومات البيانية"
        };

        /// <summary>
        /// Parses the hex color through a fresh BrushConverter and returns a new brush on every
        /// call. Nothing is cached.
        /// </summary>
        private static Brush BrushFrom(string hex) => (Brush)new BrushConverter().ConvertFromString(hex);

        private static IReadOnlyList<ChartIdea> BuildCharts(ChartsDashboardKind kind)
        {
            // Each of the four lists holds exactly 25 titles, which matches the count stated in
            // the header subtitle. The default arm serves Sales and also any other kind value,
            // unlike GetTitle, which has a separate generic fallback.
            var titlesByKind = kind switch
            {
                ChartsDashboardKind.Accounts => new[]
                {
                    "إجمالي المقبوضات اليومية", "إجمالي المصروفات اليومية", "صافي التدفق النقدي", "أرصدة العملاء الأعلى", "أرصدة الموردين الأعلى",
                    "أرصدة الخزائن والبنوك", "تحويلات النقدية بين الخزائن", "المصاريف حسب النوع", "المقبوضات حسب طريقة السداد", "القيود اليومية حسب الشهر",
                    "الحسابات المدينة الأعلى", "الحسابات الدائنة الأعلى", "ميزان المراجعة مختصر", "الأستاذ العام للحسابات النشطة", "مراكز التكلفة الأكثر صرفاً",
                    "سندات القبض حسب المستخدم", "سندات الصرف حسب المستخدم", "الشيكات الصادرة المستحقة", "الشيكات الواردة المستحقة", "وصلات الأمانة المفتوحة",
                    "مقارنة العملاء والموردين", "حركة النقدية الأسبوعية", "نسبة المصروفات للإيرادات", "الحسابات بدون حركة", "ملخص الربحية المحاسبية"
                },
                ChartsDashboardKind.Inventory => new[]
                {
                    "رصيد الأصناف الحالي", "الأصناف تحت حد الطلب", "الأصناف الراكدة", "حركة الصنف الشهرية", "تحويلات المخازن",
                    "تكلفة المخازن", "تكلفة الأصناف الأعلى", "تقرير التوالف", "أصناف بداية الفترة", "أكثر المخازن حركة",
                    "أقل المخازن حركة", "أصناف بلا رصيد", "أصناف سالبة الرصيد", "المجموعات الأعلى قيمة", "الماركات الأعلى قيمة",
                    "الوحدات الأكثر استخداماً", "متوسط تكلفة الصنف", "قيمة المخزون اليومية", "دوران المخزون", "أعمار المخزون",
                    "كميات الوارد للمخزن", "كميات الصادر من المخزن", "صافي حركة المخازن", "الأصناف السريعة الحركة", "ملخص صحة المخزون"
                },
                ChartsDashboardKind.Purchases => new[]
                {
                    "إجمالي فواتير المشتريات", "صافي المشتريات", "مشتريات الموردين", "مرتجعات المشتريات", "أعلى 10 موردين",
                    "أكثر الأصناف شراءً", "المشتريات حسب المجموعة", "المشتريات حسب الماركة", "متوسط قيمة الفاتورة", "ضريبة المشتريات",
                    "خصومات الموردين", "المشتريات النقدية والآجلة", "مشتريات اليوم", "مشتريات الأسبوع", "مشتريات الشهر",
                    "الفواتير غير المسددة", "تحليل أسعار الشراء", "أعلى تكلفة صنف", "مقارنة الشراء والمرتجع", "أداء الموردين",
                    "استلامات البضاعة", "فواتير بدون إذن استلام", "نمو المشتريات", "نسبة المرتجع للمشتريات", "ملخص كفاءة الشراء"
                },
                _ => new[]
                {
                    "إجمالي فواتير المبيعات", "صافي المبيعات", "مبيعات العملاء", "مبيعات المناديب", "الأصناف الأكثر مبيعاً",
                    "الأصناف الأكثر ربحية", "مبيعات المجموعات", "مبيعات الماركات", "مبيعات اليوم", "مبيعات الأسبوع",
                    "مبيعات الشهر", "مرتجعات المبيعات", "نسبة المرتجع للمبيعات", "متوسط قيمة الفاتورة", "أفضل العملاء",
                    "أفضل المناديب", "المبيعات النقدية والآجلة", "أرباح الأصناف", "هامش الربح", "تقفيل اليومية",
                    "مبيعات الورديات", "مبيعات نقطة البيع", "مبيعات التوصيل", "نمو المبيعات", "ملخص أداء المبيعات"
                }
            };

            // The index passed on is the title's position, 0 through 24, and it drives the
            // arithmetic in CreateChart.
            return titlesByKind.Select((title, index) => CreateChart(title, index, kind)).ToList();
        }

        private static ChartIdea CreateChart(string title, int index, ChartsDashboardKind kind)
        {
            // Mixes the kind's numeric value with the position so each card differs. For example,
            // a kind value of 0 at index 0 gives (0+3)*37 + 0 = 111, and index 1 gives 122.
            var seed = ((int)kind + 3) * 37 + index * 11;
            // Each bar is 18 plus a remainder from 0 to 43, so heights range from 18 to 61. With
            // seed 111, the six heights are 41, 58, 31, 48, 21 and 38.
            var bars = Enumerable.Range(0, 6).Select(i => 18d + ((seed + i * 17) % 44)).ToArray();
            // Every fifth title (indexes 0, 5, 10, 15, 20) shows a percentage from 12 to 99. The
            // rest show a whole number from 100 to 999. For example, seed 111 gives 111 % 88 + 12
            // = "35%", and seed 122 gives 122 + 100 = "222".
            var value = index % 5 == 0 ? $"{(seed % 88) + 12}%" : $"{(seed % 900) + 100:N0}";
            return new ChartIdea(title, "مؤشر تحليلي سريع قابل للربط لاحقاً بالبيانات الفعلية", value, bars);
        }

        /// <summary>
        /// Carries one card's display text and bar heights from BuildCharts to CreateChartCard.
        /// </summary>
        private sealed record ChartIdea(string Title, string Subtitle, string Value, double[] Bars);
    }
}

/*
 * Builds right-to-left FlowDocument reports for a sales shift and shows them in a modal preview
 * window. Both reports begin with CreateDocument, which reads the saved company settings for font,
 * name and logo and sizes the page for 80 mm roll paper or a full page. AddShiftInfo then adds two
 * rows of shift totals. After that comes either one row per invoice or one row per item, and a
 * summary table at the end. Every cell passes through EmptyAsDash, so blank values print as a
 * dash.
 */
using System.IO;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Peltalix.Desktop.Models;
using WpfControls = System.Windows.Controls;
using WpfGrid = System.Windows.Controls.Grid;
using WpfImage = System.Windows.Controls.Image;
using WpfThickness = System.Windows.Thickness;
using WpfColumnDefinition = System.Windows.Controls.ColumnDefinition;
using WpfGridLength = System.Windows.GridLength;
using WpfGridUnitType = System.Windows.GridUnitType;
using WpfTextAlignment = System.Windows.TextAlignment;
using WpfTextWrapping = System.Windows.TextWrapping;
using WpfFlowDirection = System.Windows.FlowDirection;
using WpfFontFamily = System.Windows.Media.FontFamily;
using WpfHorizontalAlignment = System.Windows.HorizontalAlignment;
using WpfVerticalAlignment = System.Windows.VerticalAlignment;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfFontWeights = System.Windows.FontWeights;

namespace Peltalix.Desktop.Services;

public static class ShiftPrintService
{
    public static void PrintShift(
        ShiftRecord shift,
        IReadOnlyCollection<SalesInvoiceRecord> invoices,
        string printMode)
    {
        var document = CreateDocument("طباعة الوردية", printMode);
        AddShiftInfo(document, shift, invoices);

        // Invoices are listed by movement date and then by time, and each row shows the voucher
        // code, the customer and the net invoice amount with two decimals.
        var rows = invoices
            .OrderBy(x => x.MovementDate)
            .ThenBy(x => x.Time)
            .Select(x => new[]
            {
                EmptyAsDash(x.VoucherCode),
                EmptyAsDash(x.CustomerName),
                x.NetInvoice.ToString("N2")
            });

        AddLinesTable(document, ["كود السند", "العميل", "إجمالي الفاتورة"], rows);
        // The first figure counts invoice lines, not distinct items; for example, two invoices
        // with three and two lines give 5.
        AddSummarySingleRow(document,
            ("عدد الأصناف", invoices.Sum(x => x.Lines.Count).ToString("N0")),
            ("إجمالي المبيعات", invoices.Sum(x => x.NetInvoice).ToString("N2")));

        ShowPreview(document, "طباعة الوردية " + shift.ShiftNumber);
    }

    public static void PrintShiftItems(
        ShiftRecord shift,
        IReadOnlyCollection<SalesInvoiceRecord> invoices,
        string printMode)
    {
        var document = CreateDocument("طباعة أصناف الوردية", printMode);
        AddShiftInfo(document, shift, invoices);

        // Lines are grouped by item id, or by Arabic display name when the id is blank, and a
        // group's name is taken from its first line. For example, lines of item "A" with
        // quantities 2 and 3 make one row with 5.00 and the sum of their after-tax amounts.
        var rows = invoices
            .SelectMany(x => x.Lines)
            .GroupBy(x => string.IsNullOrWhiteSpace(x.ItemId) ? x.DisplayArabicName : x.ItemId)
            .OrderBy(g => g.First().DisplayArabicName)
            .Select(g => new[]
            {
                EmptyAsDash(g.First().DisplayArabicName),
                g.Sum(x => x.Quantity).ToString("N2"),
                g.Sum(x => x.NetAfterTax).ToString("N2")
            })
            .ToList();

        AddLinesTable(document, ["اسم الصنف", "الكمية", "إجمالي التكلفة"], rows);
        AddSummarySingleRow(document,
            ("عدد الأصناف", invoices.Sum(x => x.Lines.Count).ToString("N0")),
            ("إجمالي الكميات", invoices.SelectMany(x => x.Lines).Sum(x => x.Quantity).ToString("N2")),
            ("إجمالي المبيعات", invoices.Sum(x => x.NetInvoice).ToString("N2")));

        ShowPreview(document, "طباعة أصناف الوردية " + shift.ShiftNumber);
    }

    private static FlowDocument CreateDocument(string title, string printMode)
    {
        // The company settings are loaded from disk on each call, so changes to them show up in
        // the next print.
        var settings = new DefaultDataSettingsService().Load();
        var company = settings.Company;
        // Any mode other than exactly "80mm" gives the full-page layout.
        var is80 = printMode == "80mm";

        var document = new FlowDocument
        {
            FontFamily = new WpfFontFamily(string.IsNullOrWhiteSpace(company.FontFamily) ? "Segoe UI" : company.FontFamily),
            FontSize = is80 ? 8.2 : (company.FontSize > 0 ? company.FontSize : 12),
            FlowDirection = WpfFlowDirection.RightToLeft,
            PageWidth = is80 ? 255 : 794,
            PageHeight = is80 ? 2000 : 1123,
            PagePadding = is80 ? new WpfThickness(6, 6, 6, 4) : new WpfThickness(32, 24, 32, 24),
            ColumnWidth = double.PositiveInfinity,
            Foreground = WpfBrushes.Black,
            Background = WpfBrushes.White
        };

        // The header grid is left-to-right inside the right-to-left document, so column 0 is on
        // the left: title on the left, company name in the centre, logo on the right.
        var header = new WpfGrid { FlowDirection = WpfFlowDirection.LeftToRight };
        header.ColumnDefinitions.Add(new WpfColumnDefinition { Width = new WpfGridLength(1, WpfGridUnitType.Star) });
        header.ColumnDefinitions.Add(new WpfColumnDefinition { Width = new WpfGridLength(1, WpfGridUnitType.Star) });
        header.ColumnDefinitions.Add(new WpfColumnDefinition { Width = new WpfGridLength(1, WpfGridUnitType.Star) });

        AddHeaderText(header, 0, title, is80 ? 9 : 17, WpfTextAlignment.Left);
        AddHeaderText(header, 1, ResolveCompanyDisplayName(company), is80 ? 9 : 17, WpfTextAlignment.Center);
        AddLogoOrText(header, 2, company.LogoPath, is80);

        var headerBorder = new WpfControls.Border
        {
            BorderBrush = WpfBrushes.Black,
            BorderThickness = new WpfThickness(0, 0, 0, 1),
            Padding = is80 ? new WpfThickness(0, 0, 0, 2) : new WpfThickness(0, 0, 0, 6),
            Margin = new WpfThickness(0, 0, 0, 6),
            Child = header
        };

        document.Blocks.Add(new BlockUIContainer(headerBorder));

        return document;
    }

    private static void AddLogoOrText(WpfGrid grid, int column, string logoPath, bool is80)
    {
        var resolvedLogo = ResolveLogoPath(logoPath);

        // With no usable logo file, a bold text label takes the logo's place in the same column.
        if (!string.IsNullOrWhiteSpace(resolvedLogo) && File.Exists(resolvedLogo))
        {
            var image = new WpfImage
            {
                Source = new BitmapImage(new Uri(Path.GetFullPath(resolvedLogo), UriKind.Absolute)),
                Width = is80 ? 24 : 60,
                Height = is80 ? 24 : 60,
                Stretch = Stretch.Uniform,
                HorizontalAlignment = WpfHorizontalAlignment.Right,
                VerticalAlignment = WpfVerticalAlignment.Center
            };

            WpfGrid.SetColumn(image, column);
            grid.Children.Add(image);
            return;
        }

        AddHeaderText(grid, column, "الشعار", is80 ? 8 : 12, WpfTextAlignment.Right);
    }

    private static string ResolveLogoPath(string logoPath)
    {
        // The configured path is used when the file exists; otherwise the application's
        // Assets/logo.png; otherwise empty text, which AddLogoOrText treats as no logo.
        if (!string.IsNullOrWhiteSpace(logoPath) && File.Exists(logoPath))
            return logoPath;

        var fallback = Path.Combine(AppContext.BaseDirectory, "Assets", "logo.png");
        return File.Exists(fallback) ? fallback : string.Empty;
    }

    private static void AddHeaderText(WpfGrid grid, int column, string text, double fontSize, WpfTextAlignment alignment)
    {
        var textBlock = new WpfControls.TextBlock
        {
            Text = EmptyAsDash(text),
            FontWeight = WpfFontWeights.Bold,
            FontSize = fontSize,
            VerticalAlignment = WpfVerticalAlignment.Center,
            TextAlignment = alignment,
            FlowDirection = WpfFlowDirection.RightToLeft,
            TextWrapping = WpfTextWrapping.Wrap
        };

        WpfGrid.SetColumn(textBlock, column);
        grid.Children.Add(textBlock);
    }

    private static void AddShiftInfo(FlowDocument doc, ShiftRecord shift, IReadOnlyCollection<SalesInvoiceRecord> invoices)
    {
        var totalSales = invoices.Sum(x => x.NetInvoice);
        // A shift that is still open has no closing amount, and it is treated as zero here.
        var closing = shift.ClosingAmount ?? 0m;

        AddWeightedInfoRow(doc,
            ("رقم الوردية", shift.ShiftNumber, 1.0),
            ("تاريخ فتح الوردية", shift.OpenDate.ToString("yyyy/MM/dd HH:mm"), 1.4),
            ("تاريخ غلق الوردية", shift.CloseDate?.ToString("yyyy/MM/dd HH:mm") ?? "-", 1.4),
            ("المستخدم", shift.UserName, 1.0));

        AddWeightedInfoRow(doc,
            ("مبلغ الفتح", shift.OpeningAmount.ToString("N2"), 1.0),
            ("مبلغ الغلق", closing.ToString("N2"), 1.0),
            ("مبلغ المبيعات", totalSales.ToString("N2"), 1.0),
            ("الفرق", (totalSales - closing).ToString("N2"), 1.0));
    }

    private static void AddWeightedInfoRow(FlowDocument doc, params (string Label, string Value, double Weight)[] items)
    {
        var table = new Table
        {
            CellSpacing = 0,
            Margin = new WpfThickness(0, 0, 0, 6)
        };

        foreach (var item in items)
            table.Columns.Add(new TableColumn { Width = new WpfGridLength(item.Weight, WpfGridUnitType.Star) });

        var group = new TableRowGroup();
        var row = new TableRow();

        foreach (var item in items)
            AddCell(row, item.Label + ": " + item.Value, bold: true);

        group.Rows.Add(row);
        table.RowGroups.Add(group);
        doc.Blocks.Add(table);
    }

    private static void AddLinesTable(FlowDocument doc, string[] headers, IEnumerable<string[]> rows)
    {
        var table = new Table
        {
            CellSpacing = 0,
            Margin = new WpfThickness(0, 0, 0, 8)
        };

        // One column per header; each row is expected to have as many values as there are headers.
        foreach (var _ in headers)
            table.Columns.Add(new TableColumn());

        var headerGroup = new TableRowGroup();
        var headerRow = new TableRow();

        foreach (var h in headers)
            AddCell(headerRow, h, bold: true, shaded: true);

        headerGroup.Rows.Add(headerRow);
        table.RowGroups.Add(headerGroup);

        var body = new TableRowGroup();

        foreach (var values in rows)
        {
            var row = new TableRow();
            foreach (var value in values)
                AddCell(row, value);

            body.Rows.Add(row);
        }

        table.RowGroups.Add(body);
        doc.Blocks.Add(table);
    }

    /// <summary>
    /// Makes a two-row table with labels in shaded header cells and each value below its label.
    /// </summary>
    private static void AddSummarySingleRow(FlowDocument doc, params (string Left, string Right)[] items)
    {
        var table = new Table
        {
            CellSpacing = 0,
            Margin = new WpfThickness(0, 6, 0, 0)
        };

        foreach (var _ in items)
            table.Columns.Add(new TableColumn());

        var headerGroup = new TableRowGroup();
        var headerRow = new TableRow();

        foreach (var item in items)
            AddCell(headerRow, item.Left, bold: true, shaded: true);

        headerGroup.Rows.Add(headerRow);
        table.RowGroups.Add(headerGroup);

        var bodyGroup = new TableRowGroup();
        var bodyRow = new TableRow();

        foreach (var item in items)
            AddCell(bodyRow, item.Right);

        bodyGroup.Rows.Add(bodyRow);
        table.RowGroups.Add(bodyGroup);

        doc.Blocks.Add(table);
    }

    private static void AddCell(
        TableRow row,
        string text,
        bool bold = false,
        bool shaded = false)
    {
        var cell = new TableCell(
            new Paragraph(new Run(EmptyAsDash(text))))
        {
            BorderBrush = WpfBrushes.Black,
            BorderThickness = new WpfThickness(0.7),
            Padding = new WpfThickness(5, 3, 5, 3),
            Background = shaded ? WpfBrushes.Gainsboro : WpfBrushes.White,
            TextAlignment = WpfTextAlignment.Center,
            FontWeight = bold ? WpfFontWeights.Bold : WpfFontWeights.Normal
        };

        row.Cells.Add(cell);
    }

    private static string EmptyAsDash(string? text) =>
        string.IsNullOrWhiteSpace(text) ? "-" : text.Trim();

    private static string ResolveCompanyDisplayName(CompanyDefaults company) =>
        string.IsNullOrWhiteSpace(company.ArabicName)
            ? "المنشأة"
            : company.ArabicName;

    private static void ShowPreview(FlowDocument document, string jobName)
    {
        var preview = new PrintPreviewWindow(document, jobName);
        // ShowDialog blocks the caller until the preview window closes.
        preview.ShowDialog();
    }
}

using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Imaging;
using Peltalix.Desktop.Models;

namespace Peltalix.Desktop.Services;

/// <summary>
/// Prints a journal entry in its plain layout: header data, one row per line and the totals.
/// VoucherPrintService falls back to this when the entry has no source voucher to print.
/// </summary>
public static class JournalPrintService
{
    /// <summary>
    /// A print mode of exactly "80mm" gives the narrow receipt layout; any other value gives A4.
    /// </summary>
    public static void Print(DailyJournalRecord record, string printMode)
    {
        var document = BuildDocument(record, printMode);
        var preview = new PrintPreviewWindow(document, $"{ResolveTitle(record)} {record.VoucherCode}".Trim());
        preview.ShowDialog();
    }

    private static FlowDocument BuildDocument(DailyJournalRecord record, string printMode)
    {
        var is80 = printMode == "80mm";
        var document = CreateDocument(ResolveTitle(record), is80);
        var lines = record.Lines ?? new List<DailyJournalLineRecord>();

        AddInfoRow(document,
            ("كود السند", EmptyAsDash(record.VoucherCode)),
            ("كود القيد", EmptyAsDash(record.EntryCode)));
        AddInfoRow(document,
            ("تاريخ الحركة", FormatDate(record.MovementDate)),
            ("نوع السند", EmptyAsDash(record.VoucherType)));

        if (!string.IsNullOrWhiteSpace(record.CostCenterName))
        {
            AddInfoRow(document, ("مركز التكلفة", record.CostCenterName.Trim()));
        }

        if (!string.IsNullOrWhiteSpace(record.RepresentativeName))
        {
            AddInfoRow(document, ("المندوب", record.RepresentativeName.Trim()));
        }

        if (!string.IsNullOrWhiteSpace(record.Notes))
        {
            AddInfoRow(document, ("ملاحظات", record.Notes.Trim()));
        }

        // The receipt is too narrow for the code and statement columns, so the account cell
        // carries the code in front of the name there.
        if (is80)
        {
            AddLinesTable(document,
                new[] { "الحساب", "مدين", "دائن" },
                lines.Select(line => new[]
                {
                    line.AccountDisplay,
                    FormatAmount(line.Debit),
                    FormatAmount(line.Credit)
                }));
        }
        else
        {
            AddLinesTable(document,
                new[] { "كود الحساب", "اسم الحساب", "البيان", "مدين", "دائن" },
                lines.Select(line => new[]
                {
                    line.AccountCode,
                    line.AccountName,
                    line.Statement,
                    FormatAmount(line.Debit),
                    FormatAmount(line.Credit)
                }));
        }

        // Totals are taken from the lines actually printed, not from the stored header totals.
        var totalDebit = lines.Sum(line => line.Debit);
        var totalCredit = lines.Sum(line => line.Credit);
        AddSummaryRow(document,
            ("إجمالي المدين", totalDebit.ToString("N2")),
            ("إجمالي الدائن", totalCredit.ToString("N2")),
            ("الفرق", (totalCredit - totalDebit).ToString("N2")));

        if (!string.IsNullOrWhiteSpace(record.AddedBy))
        {
            document.Blocks.Add(new Paragraph(new Run($"المستخدم: {record.AddedBy}   {record.AddedDate} {record.AddedTime}".TrimEnd()))
            {
                FontSize = is80 ? 7.5 : 11,
                Margin = new Thickness(0, 6, 0, 0)
            });
        }

        return document;
    }

    /// <summary>
    /// A blank voucher type prints as a daily journal entry.
    /// </summary>
    private static string ResolveTitle(DailyJournalRecord record) =>
        string.IsNullOrWhiteSpace(record.VoucherType) ? "قيد يومية" : record.VoucherType.Trim();

    /// <summary>
    /// Builds the page with a bordered header: the logo (when one is set and exists), the title in
    /// the middle and the company name.
    /// </summary>
    private static FlowDocument CreateDocument(string title, bool is80)
    {
        var company = new DefaultDataSettingsService().Load().Company;
        var baseFontSize = company.FontSize > 0 ? company.FontSize : 12;

        // A4 is 794 x 1123 device-independent units; the receipt is 255 wide and one long page.
        var document = new FlowDocument
        {
            FontFamily = new System.Windows.Media.FontFamily(string.IsNullOrWhiteSpace(company.FontFamily) ? "Segoe UI" : company.FontFamily),
            FontSize = is80 ? 8.2 : baseFontSize,
            FlowDirection = FlowDirection.RightToLeft,
            PageWidth = is80 ? 255.0 : 794.0,
            PageHeight = is80 ? 2000.0 : 1123.0,
            PagePadding = is80 ? new Thickness(6, 6, 6, 4) : new Thickness(32, 24, 32, 24),
            ColumnWidth = double.PositiveInfinity,
            Foreground = System.Windows.Media.Brushes.Black,
            Background = System.Windows.Media.Brushes.White
        };

        // The grid runs left to right so the logo stays on the left and the company name on the
        // right inside the right-to-left document.
        var header = new Grid { FlowDirection = FlowDirection.LeftToRight };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var logo = TryLoadLogo(company.LogoPath, is80 ? 24 : 60);
        if (logo != null)
        {
            Grid.SetColumn(logo, 0);
            header.Children.Add(logo);
        }

        var titleText = new TextBlock
        {
            Text = title,
            FontWeight = FontWeights.Bold,
            FontSize = is80 ? 9 : 17,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            FlowDirection = FlowDirection.RightToLeft,
            TextAlignment = TextAlignment.Center
        };
        Grid.SetColumn(titleText, 1);
        header.Children.Add(titleText);

        var companyText = new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(company.ArabicName) ? company.EnglishName : company.ArabicName,
            FontWeight = FontWeights.Bold,
            FontSize = is80 ? 9 : 17,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            FlowDirection = FlowDirection.RightToLeft,
            TextAlignment = TextAlignment.Right,
            TextWrapping = TextWrapping.Wrap
        };
        Grid.SetColumn(companyText, 2);
        header.Children.Add(companyText);

        document.Blocks.Add(new BlockUIContainer(new Border
        {
            BorderBrush = System.Windows.Media.Brushes.Black,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = is80 ? new Thickness(0, 0, 0, 2) : new Thickness(0, 0, 0, 6),
            Margin = new Thickness(0, 0, 0, 6),
            Child = header
        }));

        return document;
    }

    private static Image? TryLoadLogo(string logoPath, double size)
    {
        if (string.IsNullOrWhiteSpace(logoPath) || !File.Exists(logoPath))
        {
            return null;
        }

        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.UriSource = new Uri(logoPath, UriKind.Absolute);
            // OnLoad reads the file during EndInit so it is not kept open.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.EndInit();
            bitmap.Freeze();

            return new Image
            {
                Source = bitmap,
                Width = size,
                Height = size,
                Stretch = System.Windows.Media.Stretch.Uniform,
                VerticalAlignment = VerticalAlignment.Center
            };
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// One bordered row with an equal-width "label: value" cell per item.
    /// </summary>
    private static void AddInfoRow(FlowDocument doc, params (string Label, string Value)[] items)
    {
        var table = new Table { CellSpacing = 0, Margin = new Thickness(0, 0, 0, 6) };
        foreach (var _ in items)
        {
            table.Columns.Add(new TableColumn());
        }

        var group = new TableRowGroup();
        var row = new TableRow();
        foreach (var item in items)
        {
            AddCell(row, $"{item.Label}: {item.Value}", bold: true);
        }

        group.Rows.Add(row);
        table.RowGroups.Add(group);
        doc.Blocks.Add(table);
    }

    private static void AddLinesTable(FlowDocument doc, string[] headers, IEnumerable<string[]> rows)
    {
        var table = new Table { CellSpacing = 0, Margin = new Thickness(0, 0, 0, 8) };
        foreach (var _ in headers)
        {
            table.Columns.Add(new TableColumn());
        }

        var headerGroup = new TableRowGroup();
        var headerRow = new TableRow();
        foreach (var header in headers)
        {
            AddCell(headerRow, header, bold: true, shaded: true);
        }

        headerGroup.Rows.Add(headerRow);
        table.RowGroups.Add(headerGroup);

        var dataGroup = new TableRowGroup();
        foreach (var row in rows)
        {
            var dataRow = new TableRow();
            foreach (var cell in row)
            {
                AddCell(dataRow, cell);
            }

            dataGroup.Rows.Add(dataRow);
        }

        table.RowGroups.Add(dataGroup);
        doc.Blocks.Add(table);
    }

    /// <summary>
    /// Shaded labels on top with their values beneath, in matching columns.
    /// </summary>
    private static void AddSummaryRow(FlowDocument doc, params (string Label, string Value)[] items)
    {
        var table = new Table { CellSpacing = 0, Margin = new Thickness(0, 6, 0, 0) };
        foreach (var _ in items)
        {
            table.Columns.Add(new TableColumn());
        }

        var group = new TableRowGroup();
        var labelRow = new TableRow();
        var valueRow = new TableRow();
        foreach (var item in items)
        {
            AddCell(labelRow, item.Label, bold: true, shaded: true);
            AddCell(valueRow, item.Value);
        }

        group.Rows.Add(labelRow);
        group.Rows.Add(valueRow);
        table.RowGroups.Add(group);
        doc.Blocks.Add(table);
    }

    private static void AddCell(TableRow row, string text, bool bold = false, bool shaded = false)
    {
        row.Cells.Add(new TableCell(new Paragraph(new Run(string.IsNullOrWhiteSpace(text) ? "-" : text)))
        {
            BorderBrush = System.Windows.Media.Brushes.Black,
            BorderThickness = new Thickness(0.7),
            Padding = new Thickness(5, 3, 5, 3),
            Background = shaded ? System.Windows.Media.Brushes.Gainsboro : System.Windows.Media.Brushes.White,
            TextAlignment = TextAlignment.Center,
            FontWeight = bold ? FontWeights.Bold : FontWeights.Normal
        });
    }

    /// <summary>
    /// A zero amount prints as "-" so each line shows only the side it posts to.
    /// </summary>
    private static string FormatAmount(decimal value) => value == 0m ? "-" : value.ToString("N2");

    private static string FormatDate(DateTime value) => value == default ? "-" : value.ToString("yyyy/MM/dd");

    private static string EmptyAsDash(string? value) => string.IsNullOrWhiteSpace(value) ? "-" : value.Trim();
}

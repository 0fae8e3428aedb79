/*
 * Turns a list of statement rows into a landscape WPF FlowDocument with a title block, a movements
 * table, a movement count and a two-row totals table. BuildDocument picks the columns by checking,
 * through the cached GetProperty lookup, which StatementColumns entries the row types expose.
 * BuildRowsTable then reads each cell through ReadValue and FormatValue and hands the text to
 * AddCell and CreateCell. BuildTotalsTable lays out the preformatted totals strings in label/value
 * pairs. The only shared state is the static PropertyCache, which serves every call.
 */
using System.Collections.Concurrent;
using System.Reflection;
using System.Windows.Documents;
using System.Windows.Media;

namespace Peltalix.Desktop.Services;

/// <summary>
/// Builds the printable account statement (ledger, cash and employee statements) from the rows the
/// window shows. The rows are read by property name, so any row type with the usual statement
/// properties prints; a column appears only when the rows have that property.
/// </summary>
public static class StatementPrintService
{
    /// <summary>
    /// The order of these entries is the printed column order. Property must match a public row
    /// property name for the column to appear.
    /// </summary>
    private static readonly (string Property, string Header, bool IsAmount)[] StatementColumns =
    [
        ("MovementDate", "تاريخ الحركة", false),
        ("AddedDate", "تاريخ الإضافة", false),
        ("EntryCode", "رقم القيد", false),
        ("VoucherType", "نوع السند", false),
        ("VoucherCode", "رقم السند", false),
        ("CostCenterName", "مركز التكلفة", false),
        ("AddedBy", "المستخدم", false),
        ("Statement", "البيان", false),
        ("Debit", "مدين", true),
        ("Credit", "دائن", true),
        ("BalanceDebit", "رصيد مدين", true),
        ("BalanceCredit", "رصيد دائن", true)
    ];

    /// <summary>
    /// Keyed by row type and property name. Misses are stored as null, so a type without a property
    /// is not reflected over again. The dictionary is concurrent because this static cache can be
    /// reached from any thread that builds a document.
    /// </summary>
    private static readonly ConcurrentDictionary<(Type, string), PropertyInfo?> PropertyCache = new();

    /// <summary>
    /// A landscape A4 document: company name, title, account and period lines, the movements table
    /// and the totals exactly as the window formatted them.
    /// </summary>
    public static FlowDocument BuildDocument(
        IEnumerable<object> rows,
        string title,
        string accountName,
        string subtitle,
        StatementPrintTotals totals)
    {
        // A null collection prints as an empty statement. Null rows are dropped here, so the
        // movement count below includes only real rows.
        var rowList = (rows ?? []).Where(row => row is not null).ToList();
        totals ??= new StatementPrintTotals();

        // Settings are reloaded on every build, so company name and font changes show on the next
        // print.
        var company = new DefaultDataSettingsService().Load().Company;
        // 1123 × 794 device-independent pixels is A4 landscape at 96 DPI: 297 mm × 96 / 25.4 ≈
        // 1122.5 and 210 mm ≈ 793.7. The infinite ColumnWidth keeps the content in a single column
        // as wide as the page.
        var document = new FlowDocument
        {
            FontFamily = new FontFamily(string.IsNullOrWhiteSpace(company.FontFamily) ? "Segoe UI" : company.FontFamily),
            FontSize = 11,
            FlowDirection = FlowDirection.RightToLeft,
            PageWidth = 1123.0,
            PageHeight = 794.0,
            PagePadding = new Thickness(24, 22, 24, 22),
            ColumnWidth = double.PositiveInfinity,
            Foreground = Brushes.Black,
            Background = Brushes.White
        };

        document.Blocks.Add(new Paragraph(new Run(string.IsNullOrWhiteSpace(company.ArabicName) ? "المنشأة" : company.ArabicName))
        {
            FontWeight = FontWeights.Bold,
            FontSize = 18,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 0, 0, 3)
        });

        document.Blocks.Add(new Paragraph(new Run(string.IsNullOrWhiteSpace(title) ? "كشف حساب" : title))
        {
            FontWeight = FontWeights.Bold,
            FontSize = 15,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 0, 0, 6)
        });

        var info = new Paragraph { TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 0, 0, 8) };
        info.Inlines.Add(new Bold(new Run("الحساب: ")));
        info.Inlines.Add(new Run(string.IsNullOrWhiteSpace(accountName) ? "-" : accountName));
        // The period segment is added only for a non-blank subtitle, while the print date is
        // always added.
        if (!string.IsNullOrWhiteSpace(subtitle))
        {
            info.Inlines.Add(new Run("    "));
            info.Inlines.Add(new Bold(new Run("الفترة: ")));
            info.Inlines.Add(new Run(subtitle));
        }

        info.Inlines.Add(new Run("    "));
        info.Inlines.Add(new Bold(new Run("تاريخ الطباعة: ")));
        info.Inlines.Add(new Run(DateTime.Now.ToString("yyyy/MM/dd HH:mm", EnglishDigitsService.Culture)));
        document.Blocks.Add(info);

        // With no rows, every column except CostCenterName is printed, giving 11 headers.
        // Otherwise a column is kept if any row's type has a readable property of that name. For
        // example, rows lacking AddedBy and CostCenterName print 10 columns.
        var columns = StatementColumns
            .Where(column => rowList.Count == 0 ? column.Property != "CostCenterName" : rowList.Any(row => GetProperty(row.GetType(), column.Property) is not null))
            .ToList();

        document.Blocks.Add(BuildRowsTable(rowList, columns));
        document.Blocks.Add(new Paragraph(new Run($"عدد الحركات: {rowList.Count.ToString(EnglishDigitsService.Culture)}"))
        {
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 8)
        });
        document.Blocks.Add(BuildTotalsTable(totals));

        return document;
    }

    private static Table BuildRowsTable(List<object> rows, List<(string Property, string Header, bool IsAmount)> columns)
    {
        var table = new Table { CellSpacing = 0, Margin = new Thickness(0, 0, 0, 8) };
        foreach (var column in columns)
        {
            // Star widths share the page: with all 12 columns, Statement gets 2/13 of the width
            // and each other column gets 1/13.
            table.Columns.Add(new TableColumn
            {
                Width = column.Property == "Statement" ? new GridLength(2, GridUnitType.Star) : new GridLength(1, GridUnitType.Star)
            });
        }

        var headerGroup = new TableRowGroup();
        var headerRow = new TableRow();
        foreach (var column in columns)
        {
            AddCell(headerRow, column.Header, bold: true, shaded: true);
        }

        headerGroup.Rows.Add(headerRow);
        table.RowGroups.Add(headerGroup);

        var dataGroup = new TableRowGroup();
        if (rows.Count == 0)
        {
            var emptyRow = new TableRow();
            var cell = CreateCell("لا توجد حركات في الفترة المحددة.", bold: false, shaded: false);
            // The notice spans every header column, at least one, so it lines up under the full
            // header row.
            cell.ColumnSpan = Math.Max(1, columns.Count);
            emptyRow.Cells.Add(cell);
            dataGroup.Rows.Add(emptyRow);
        }

        foreach (var row in rows)
        {
            var dataRow = new TableRow();
            foreach (var column in columns)
            {
                // A row whose type lacks this column's property reads null, formats as empty and
                // prints as "-".
                AddCell(dataRow, FormatValue(ReadValue(row, column.Property)));
            }

            dataGroup.Rows.Add(dataRow);
        }

        table.RowGroups.Add(dataGroup);
        return table;
    }

    private static Table BuildTotalsTable(StatementPrintTotals totals)
    {
        var table = new Table { CellSpacing = 0, Margin = new Thickness(0, 4, 0, 0) };
        // Eight columns hold the four label/value pairs that each BuildTotalsRow call produces.
        for (var i = 0; i < 8; i++)
        {
            table.Columns.Add(new TableColumn());
        }

        var group = new TableRowGroup();
        group.Rows.Add(BuildTotalsRow(
            ("مدين سابق", totals.PreviousDebit),
            ("مدين الفترة", totals.PeriodDebit),
            ("رصيد مدين", totals.BalanceDebit),
            ("صافي الفترة", totals.PeriodNet)));
        group.Rows.Add(BuildTotalsRow(
            ("دائن سابق", totals.PreviousCredit),
            ("دائن الفترة", totals.PeriodCredit),
            ("رصيد دائن", totals.BalanceCredit),
            ("صافي الحساب", totals.AccountNet)));
        table.RowGroups.Add(group);
        return table;
    }

    /// <summary>
    /// Each item adds a bold shaded label cell followed by a plain value cell, so the values stay
    /// as the caller formatted them.
    /// </summary>
    private static TableRow BuildTotalsRow(params (string Label, string Value)[] items)
    {
        var row = new TableRow();
        foreach (var (label, value) in items)
        {
            AddCell(row, label, bold: true, shaded: true);
            AddCell(row, value);
        }

        return row;
    }

    private static object? ReadValue(object row, string propertyName)
    {
        var property = GetProperty(row.GetType(), propertyName);
        return property?.GetValue(row);
    }

    /// <summary>
    /// Only a public, readable, non-indexed instance property counts. Anything else caches null,
    /// which BuildDocument treats as an absent column and ReadValue as a null value.
    /// </summary>
    private static PropertyInfo? GetProperty(Type type, string propertyName) =>
        PropertyCache.GetOrAdd((type, propertyName), key =>
            key.Item1.GetProperty(key.Item2, BindingFlags.Instance | BindingFlags.Public) is { CanRead: true } property
            && property.GetIndexParameters().Length == 0
                ? property
                : null);

    /// <summary>
    /// Case order matters: DateTime, decimal and double also implement IFormattable, so they must
    /// match before the general IFormattable case. A double that is NaN or outside decimal's range
    /// throws OverflowException at the cast.
    /// </summary>
    private static string FormatValue(object? value) => value switch
    {
        null => string.Empty,
        DateTime date => date.ToString("yyyy/MM/dd", EnglishDigitsService.Culture),
        decimal amount => AccountingNumberFormatter.Format(amount),
        double number => AccountingNumberFormatter.Format((decimal)number),
        IFormattable formattable => formattable.ToString(null, EnglishDigitsService.Culture),
        _ => value.ToString() ?? string.Empty
    };

    private static void AddCell(TableRow row, string text, bool bold = false, bool shaded = false) =>
        row.Cells.Add(CreateCell(text, bold, shaded));

    /// <summary>
    /// Blank text prints as "-", so the table never shows a visually empty cell.
    /// </summary>
    private static TableCell CreateCell(string text, bool bold, bool shaded) =>
        new(new Paragraph(new Run(string.IsNullOrWhiteSpace(text) ? "-" : text)))
        {
            // Every cell, whether header, data or totals, shares this border, padding and centered
            // alignment. Only the background and weight vary with shaded and bold.
            BorderBrush = Brushes.Black,
            BorderThickness = new Thickness(0.6),
            Padding = new Thickness(4, 2, 4, 2),
            Background = shaded ? Brushes.Gainsboro : Brushes.White,
            TextAlignment = TextAlignment.Center,
            FontWeight = bold ? FontWeights.Bold : FontWeights.Normal
        };
}

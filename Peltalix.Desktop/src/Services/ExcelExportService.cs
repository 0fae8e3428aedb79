using System.IO;
using ClosedXML.Excel;
using Microsoft.Win32;

namespace Peltalix.Desktop.Services;

/// <summary>
/// Writes a table to an .xlsx file chosen by the user: a title row, a header row and one row per
/// record, on a right-to-left sheet. Every cell is written as text, as the windows format it.
/// </summary>
public static class ExcelExportService
{
    /// <summary>
    /// Asks for the target file (named fileName plus the date), writes it and tells the user the
    /// result. Cancelling the dialog does nothing. Rows shorter than the headers leave the rest of
    /// their cells empty.
    /// </summary>
    public static void Export(IEnumerable<string> headers, IEnumerable<IEnumerable<string?>> rows, string title, string fileName)
    {
        var headerList = (headers ?? []).ToList();
        var rowList = (rows ?? []).Select(row => (row ?? []).ToList()).ToList();
        var safeTitle = string.IsNullOrWhiteSpace(title) ? "تقرير" : title.Trim();
        var baseName = string.IsNullOrWhiteSpace(fileName) ? "export" : SanitizeFileName(fileName.Trim());

        var dialog = new SaveFileDialog
        {
            Filter = "Excel Workbook|*.xlsx",
            DefaultExt = ".xlsx",
            AddExtension = true,
            FileName = $"{baseName}-{DateTime.Now:yyyy-MM-dd}.xlsx"
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            WriteWorkbook(dialog.FileName, headerList, rowList, safeTitle);
            MessageBox.Show("تم تصدير البيانات إلى Excel بنجاح.", "تصدير Excel", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (IOException ex)
        {
            MessageBox.Show("تعذر حفظ الملف. تأكد أنه غير مفتوح في برنامج آخر.\n" + ex.Message, "تصدير Excel", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            MessageBox.Show("تعذر تصدير البيانات: " + ex.Message, "تصدير Excel", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private static void WriteWorkbook(string path, List<string> headers, List<List<string?>> rows, string title)
    {
        using var workbook = new XLWorkbook();
        var sheet = workbook.Worksheets.Add(BuildSheetName(title));
        sheet.RightToLeft = true;

        var columnCount = Math.Max(1, Math.Max(headers.Count, rows.Count == 0 ? 0 : rows.Max(row => row.Count)));

        var titleRange = sheet.Range(1, 1, 1, columnCount);
        if (columnCount > 1)
        {
            titleRange.Merge();
        }

        var titleCell = sheet.Cell(1, 1);
        titleCell.SetValue(title);
        titleCell.Style.Font.Bold = true;
        titleCell.Style.Font.FontSize = 14;
        titleCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

        const int headerRow = 2;
        for (var column = 0; column < headers.Count; column++)
        {
            var cell = sheet.Cell(headerRow, column + 1);
            cell.SetValue(headers[column] ?? string.Empty);
            cell.Style.Font.Bold = true;
            cell.Style.Fill.BackgroundColor = XLColor.LightGray;
            cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        }

        for (var rowIndex = 0; rowIndex < rows.Count; rowIndex++)
        {
            var values = rows[rowIndex];
            for (var column = 0; column < values.Count; column++)
            {
                sheet.Cell(headerRow + 1 + rowIndex, column + 1).SetValue(values[column] ?? string.Empty);
            }
        }

        var lastRow = headerRow + rows.Count;
        var tableRange = sheet.Range(headerRow, 1, lastRow, columnCount);
        tableRange.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        tableRange.Style.Border.InsideBorder = XLBorderStyleValues.Thin;

        sheet.SheetView.FreezeRows(headerRow);
        sheet.Columns(1, columnCount).AdjustToContents(headerRow, lastRow);
        // Long detail cells would otherwise make a column many screens wide.
        foreach (var column in sheet.Columns(1, columnCount))
        {
            if (column.Width > 60)
            {
                column.Width = 60;
                column.Style.Alignment.WrapText = true;
            }
        }

        workbook.SaveAs(path);
    }

    /// <summary>
    /// Sheet names are limited to 31 characters and may not contain : \ / ? * [ ].
    /// </summary>
    private static string BuildSheetName(string title)
    {
        var invalid = new[] { ':', '\\', '/', '?', '*', '[', ']' };
        var name = new string(title.Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray()).Trim();
        if (name.Length > 31)
        {
            name = name[..31];
        }

        return string.IsNullOrWhiteSpace(name) ? "Sheet1" : name;
    }

    private static string SanitizeFileName(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        return new string(value.Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray());
    }
}

/*
 * Shows a paginated preview of a FlowDocument with page navigation and zoom, and prints it or
 * exports it to PDF. On load the window paginates a copy from CloneDocument at the document's own
 * page width and height. If the app settings turn preview off, it prints at once and closes.
 * Printing picks a printer name from the default-data settings by job name and page width, then
 * looks for it among the local print queues. PDF export renders each page as a JPEG over white and
 * writes a PDF with one full-page image per page.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Printing;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Peltalix.Desktop.Services;

namespace Peltalix.Desktop;

public partial class PrintPreviewWindow : Window
{
    /// <summary>
    /// Preview, print and export each paginate a new clone of this document, so the caller's
    /// document is laid out only when cloning fails.
    /// </summary>
    private readonly FlowDocument _document;
    private readonly string _jobName;
    private DocumentPaginator? _paginator;
    private IDocumentPaginatorSource? _source;
    /// <summary>
    /// Zero-based index of the shown page; while _totalPages is 0, ShowPage returns without
    /// touching the view.
    /// </summary>
    private int _currentPage = 0;
    private int _totalPages = 0;
    /// <summary>
    /// Scale factor for the page view, moved by ZoomStep and clamped to ZoomMin..ZoomMax; for
    /// example five ZoomIn clicks from 1.0 give 1.75.
    /// </summary>
    private double _zoom = 1.0;
    private const double ZoomStep = 0.15;
    private const double ZoomMin = 0.3;
    private const double ZoomMax = 3.0;

    public PrintPreviewWindow(FlowDocument document, string jobName = "طباعة")
    {
        _document = document;
        _jobName = jobName;
        InitializeComponent();
        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // If cloning throws, CloneDocument hands back the original, and the preview then paginates
        // the caller's document.
        var cloned = CloneDocument(_document);
        _source = cloned;
        _paginator = _source.DocumentPaginator;
        // Page size is set before the page count is read, because the count depends on it.
        _paginator.PageSize = new Size(_document.PageWidth, _document.PageHeight);

        // ComputePageCount lays out every page now, so PageCount is final before any navigation
        // uses it.
        if (!_paginator.IsPageCountValid)
            _paginator.ComputePageCount();

        _totalPages = _paginator.PageCount;
        _currentPage = 0;

        var settings = new AppSettingsService().Load();
        if (!settings.PreviewBeforePrint)
        {
            // With preview off, DirectPrint makes its own clone and paginator, so the one built
            // above is used only for the count; ShowPage never runs.
            DirectPrint();
            Close();
            return;
        }

        ShowPage(_currentPage);
    }

    private void ShowPage(int pageIndex)
    {
        if (_paginator == null || _totalPages == 0) return;
        // Clamps to a valid page, so with 3 pages an index of -1 becomes 0 and 5 becomes 2.
        pageIndex = Math.Max(0, Math.Min(pageIndex, _totalPages - 1));
        _currentPage = pageIndex;

        var page = _paginator.GetPage(_currentPage);
        PageView.DocumentPaginator = _paginator;
        PageView.PageNumber = _currentPage;

        // The view box is the page size times the zoom, for example 794 wide at zoom 1.5 gives
        // 1191.
        PageView.Width = page.Size.Width * _zoom;
        PageView.Height = page.Size.Height * _zoom;

        var scale = new ScaleTransform(_zoom, _zoom);
        PageView.LayoutTransform = scale;

        PageInfoText.Text = $"صفحة {_currentPage + 1} من {_totalPages}";
        // The cast truncates the percentage toward zero.
        ZoomText.Text = $"{(int)(_zoom * 100)}%";
        // Prev is enabled only after the first page and Next only before the last; with one page
        // both are off.
        PrevPageButton.IsEnabled = _currentPage > 0;
        NextPageButton.IsEnabled = _currentPage < _totalPages - 1;
    }

    private void PrevPage_Click(object sender, RoutedEventArgs e) => ShowPage(_currentPage - 1);

    private void NextPage_Click(object sender, RoutedEventArgs e) => ShowPage(_currentPage + 1);

    private void ZoomIn_Click(object sender, RoutedEventArgs e)
    {
        _zoom = Math.Min(_zoom + ZoomStep, ZoomMax);
        ShowPage(_currentPage);
    }

    private void ZoomOut_Click(object sender, RoutedEventArgs e)
    {
        _zoom = Math.Max(_zoom - ZoomStep, ZoomMin);
        ShowPage(_currentPage);
    }

    private void PrintButton_Click(object sender, RoutedEventArgs e)
    {
        // The dialog opens with the resolved printer preselected when a matching queue exists;
        // otherwise it keeps its own default.
        var dialog = new PrintDialog();
        var printerName = ResolveDefaultPrinterName();
        if (!string.IsNullOrWhiteSpace(printerName))
        {
            TrySetPrinter(dialog, printerName);
        }

        // Cancel leaves the preview window open.
        if (dialog.ShowDialog() != true) return;

        // Printing uses a fresh clone, not the paginator shown in the preview.
        var cloned = CloneDocument(_document);
        dialog.PrintDocument(((IDocumentPaginatorSource)cloned).DocumentPaginator, _jobName);
        Close();
    }

    private void DirectPrint()
    {
        // No dialog is shown, so the job goes to whatever queue the dialog holds after
        // TrySetPrinter.
        var dialog = new PrintDialog();
        var printerName = ResolveDefaultPrinterName();
        if (!string.IsNullOrWhiteSpace(printerName))
        {
            TrySetPrinter(dialog, printerName);
        }

        IDocumentPaginatorSource source = CloneDocument(_document);
        var paginator = source.DocumentPaginator;
        paginator.PageSize = new Size(_document.PageWidth, _document.PageHeight);
        dialog.PrintDocument(paginator, _jobName);
    }

    /// <summary>
    /// Chooses in order: the barcode printer if the job name has a barcode keyword and that printer
    /// is set; then the receipt printer for receipt-like jobs (page width up to 320, for example
    /// 302, or an 80 mm marker in the name); otherwise the A4 printer. That last value can be
    /// blank, and callers then skip TrySetPrinter.
    /// </summary>
    private string ResolveDefaultPrinterName()
    {
        var settings = new DefaultDataSettingsService().Load();
        var printing = settings.Printing;
        var isReceiptLike = _document.PageWidth <= 320 || _jobName.Contains("8 سم", StringComparison.OrdinalIgnoreCase) ||
                          _jobName.Contains("80mm", StringComparison.OrdinalIgnoreCase);

        if ((_jobName.Contains("باركود", StringComparison.OrdinalIgnoreCase) || _jobName.Contains("barcode", StringComparison.OrdinalIgnoreCase)) &&
            !string.IsNullOrWhiteSpace(printing.DefaultBarcodePrinter))
            return printing.DefaultBarcodePrinter;

        if (isReceiptLike && !string.IsNullOrWhiteSpace(printing.DefaultReceiptPrinter))
            return printing.DefaultReceiptPrinter;

        return printing.DefaultA4Printer;
    }

    /// <summary>
    /// Takes the first local queue whose full name or short name matches, ignoring case. Any
    /// exception while listing queues is swallowed, so the dialog keeps its default printer.
    /// </summary>
    private static void TrySetPrinter(PrintDialog dialog, string printerName)
    {
        try
        {
            var queues = new LocalPrintServer().GetPrintQueues();
            var queue = queues.FirstOrDefault(q =>
                string.Equals(q.FullName, printerName, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(q.Name, printerName, StringComparison.OrdinalIgnoreCase));
            if (queue != null) dialog.PrintQueue = queue;
        }
        catch { }
    }

    private void SavePdfButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "حفظ PDF",
            Filter = "PDF files (*.pdf)|*.pdf",
            FileName = SanitizeFileName(_jobName) + ".pdf"
        };

        // Passing this window as owner keeps the save dialog modal to the preview.
        if (dialog.ShowDialog(this) != true)
            return;

        try
        {
            // Export clones _document again, so the result does not depend on the page or zoom
            // shown.
            ExportFlowDocumentToPdf(_document, dialog.FileName);
            MessageBox.Show("تم حفظ ملف PDF بنجاح.", "حفظ PDF", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"تعذر حفظ PDF: {ex.Message}", "حفظ PDF", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private static string SanitizeFileName(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Every invalid file-name character becomes '_', and the ends are trimmed; for example
        // "a:b" becomes "a_b".
        var sanitized = new string(value.Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray()).Trim();
        // A name left blank after trimming falls back to "report".
        return string.IsNullOrWhiteSpace(sanitized) ? "report" : sanitized;
    }

    public static void ExportFlowDocumentToPdf(FlowDocument document, string filePath)
    {
        IDocumentPaginatorSource source = CloneDocument(document);
        var paginator = source.DocumentPaginator;
        paginator.PageSize = new Size(document.PageWidth, document.PageHeight);

        if (!paginator.IsPageCountValid)
            paginator.ComputePageCount();

        var pages = new List<PdfImagePage>();
        for (var pageIndex = 0; pageIndex < paginator.PageCount; pageIndex++)
        {
            var page = paginator.GetPage(pageIndex);
            // Page sizes in device-independent units become whole pixels at 96 DPI, rounded up
            // with a minimum of 1; for example 793.7 becomes 794.
            var width = Math.Max(1, (int)Math.Ceiling(page.Size.Width));
            var height = Math.Max(1, (int)Math.Ceiling(page.Size.Height));
            var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
            // JPEG has no transparency, so the page is laid on white first.
            var paper = new DrawingVisual();
            using (var context = paper.RenderOpen())
                context.DrawRectangle(Brushes.White, null, new Rect(0, 0, width, height));
            bitmap.Render(paper);
            bitmap.Render(page.Visual);

            var encoder = new JpegBitmapEncoder { QualityLevel = 92 };
            encoder.Frames.Add(BitmapFrame.Create(bitmap));

            using var ms = new MemoryStream();
            encoder.Save(ms);
            // Every page's JPEG bytes are held in memory until the whole PDF is written.
            pages.Add(new PdfImagePage(width, height, ms.ToArray()));
        }

        WritePdfFromImages(filePath, pages);
    }

    /// <summary>
    /// Object numbers are fixed: 1 is the catalog, 2 the page tree, and each page i uses 3+3i for
    /// the page, +1 for the image and +2 for the content stream. For 2 pages that gives objects 3–5
    /// and 6–8, so objectCount is 8.
    /// </summary>
    private static void WritePdfFromImages(string filePath, List<PdfImagePage> pages)
    {
        using var fs = new FileStream(filePath, FileMode.Create, FileAccess.Write);
        // The leading 0 lines offsets[n] up with object n. This holds because WriteObject is
        // called in ascending object-number order.
        var offsets = new List<long> { 0 };
        void Write(string text)
        {
            var bytes = Encoding.ASCII.GetBytes(text);
            fs.Write(bytes, 0, bytes.Length);
        }

        Write("%PDF-1.4\n%âãÏÓ\n");

        var pageCount = pages.Count;
        var catalogId = 1;
        var pagesId = 2;
        var firstPageId = 3;
        var objectCount = 2 + pageCount * 3;

        void WriteObject(int number, Action body)
        {
            // The offset is taken before the object header, which is where the cross-reference
            // entry must point.
            offsets.Add(fs.Position);
            Write($"{number} 0 obj\n");
            body();
            Write("\nendobj\n");
        }

        WriteObject(catalogId, () => Write($"<< /Type /Catalog /Pages {pagesId} 0 R >>"));
        WriteObject(pagesId, () =>
        {
            var kids = string.Join(" ", Enumerable.Range(0, pageCount).Select(i => $"{firstPageId + i * 3} 0 R"));
            Write($"<< /Type /Pages /Count {pageCount} /Kids [{kids}] >>");
        });

        for (var i = 0; i < pageCount; i++)
        {
            var page = pages[i];
            var pageId = firstPageId + i * 3;
            var imageId = pageId + 1;
            var contentId = pageId + 2;

            // The image is in pixels at 96 per inch; the page is in points at 72 per inch.
            var pointWidth = (page.Width * 0.75).ToString(System.Globalization.CultureInfo.InvariantCulture);
            var pointHeight = (page.Height * 0.75).ToString(System.Globalization.CultureInfo.InvariantCulture);
            WriteObject(pageId, () => Write(
                $"<< /Type /Page /Parent {pagesId} 0 R /MediaBox [0 0 {pointWidth} {pointHeight}] /Resources << /XObject << /Im0 {imageId} 0 R >> >> /Contents {contentId} 0 R >>"));
            WriteObject(imageId, () =>
            {
                // /Width and /Height are pixel counts; DCTDecode lets the JPEG bytes go into the
                // stream unchanged, with /Length set to their byte count.
                Write($"<< /Type /XObject /Subtype /Image /Width {page.Width} /Height {page.Height} /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /DCTDecode /Length {page.ImageBytes.Length} >>\nstream\n");
                fs.Write(page.ImageBytes, 0, page.ImageBytes.Length);
                Write("\nendstream");
            });

            // The cm matrix stretches the image's unit square to the full MediaBox, and q/Q keep
            // that transform local to this page.
            var content = Encoding.ASCII.GetBytes($"q\n{pointWidth} 0 0 {pointHeight} 0 0 cm\n/Im0 Do\nQ\n");
            WriteObject(contentId, () =>
            {
                Write($"<< /Length {content.Length} >>\nstream\n");
                fs.Write(content, 0, content.Length);
                Write("\nendstream");
            });
        }

        var xrefOffset = fs.Position;
        // The table covers objects 0 through objectCount, which is why the count is one more.
        Write($"xref\n0 {objectCount + 1}\n");
        // Entry 0 is the required free-list head with generation 65535.
        Write("0000000000 65535 f \n");

        for (var obj = 1; obj <= objectCount; obj++)
            Write($"{offsets[obj]:0000000000} 00000 n \n");

        // startxref points at the byte where the "xref" keyword begins, recorded before it was
        // written.
        Write($"trailer\n<< /Size {objectCount + 1} /Root {catalogId} 0 R >>\nstartxref\n{xrefOffset}\n%%EOF");
    }

    private sealed record PdfImagePage(int Width, int Height, byte[] ImageBytes);

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    private static FlowDocument CloneDocument(FlowDocument original)
    {
        try
        {
            // The deep copy is a round trip through XAML text. Page width, height, padding and
            // column width are then set again on the copy.
            var xaml = System.Windows.Markup.XamlWriter.Save(original);
            var clone = (FlowDocument)System.Windows.Markup.XamlReader.Parse(xaml);
            clone.PageWidth = original.PageWidth;
            clone.PageHeight = original.PageHeight;
            clone.PagePadding = original.PagePadding;
            clone.ColumnWidth = original.ColumnWidth;
            return clone;
        }
        catch
        {
            // Any failure returns the caller's own document, so later paginator changes then apply
            // to it.
            return original;
        }
    }
}

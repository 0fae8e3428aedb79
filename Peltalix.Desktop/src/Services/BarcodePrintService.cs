/*
 * Turns an item, one of its units and a label template into barcode labels, either as a
 * FixedDocument for printing or as an on-screen preview. Both entry points first build a
 * LabelContent (the texts, logo and barcode that the chosen fields ask for) and a LabelMetrics
 * (template sizes in 1/96-inch units, plus how many labels fit across and down an A4 sheet). They
 * then lay labels out through BuildRollPage or BuildSheetPage. Each label comes from BuildLabel,
 * which stacks the texts, draws the bars Code128 encodes and fits everything into the template's
 * box. Company details are loaded from the default data settings on every call.
 */
using System.Globalization;
using System.IO;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Peltalix.Desktop.Models;

namespace Peltalix.Desktop.Services;

/// <summary>
/// Builds barcode labels from a label template: the printable FixedDocument and the on-screen
/// preview. Field keys are the captions of the field check boxes in the barcode printing window.
/// </summary>
public static class BarcodePrintService
{
    /// <summary>
    /// Selected captions are matched against these keys without regard to case; a key missing from
    /// the selection leaves its part of the label empty and unshown.
    /// </summary>
    private const string LogoField = "الشعار";
    private const string CompanyNameField = "اسم الشركة";
    private const string ItemNameField = "اسم الصنف";
    private const string PriceField = "السعر";
    private const string CurrencyField = "العملة";
    private const string UnitField = "الوحدة";
    private const string GroupField = "المجموعة";
    private const string BrandField = "الماركة";
    private const string BarcodeField = "الباركود";

    /// <summary>
    /// TemplateType and Direction are trimmed and compared with these values without regard to
    /// case; any other value means an A4 sheet and unrotated content.
    /// </summary>
    private const string RollTemplateType = "بكرة";
    private const string PortraitDirection = "طولي";

    // A4 in device-independent units (1/96 inch): 210 x 297 mm.
    private const double A4PageWidth = 793.7;
    /// <summary>
    /// 297 mm × 96 / 25.4 ≈ 1122.5, just as 210 mm gives about 793.7.
    /// </summary>
    private const double A4PageHeight = 1122.5;

    // At most this many labels are drawn in the roll preview; printing always makes all of them.
    private const int MaxRollPreviewLabels = 12;

    /// <summary>
    /// A roll template prints one label per page; an A4 template fills each sheet row by row.
    /// </summary>
    public static FixedDocument CreatePreviewDocument(
        ItemRecord item,
        ItemUnitRecord unit,
        BarcodeTemplateRecord template,
        int quantity,
        IReadOnlyCollection<string> selectedFields,
        string? barcodeOverride = null,
        string? displayNameOverride = null)
    {
        var content = LabelContent.Create(item, unit, selectedFields, barcodeOverride, displayNameOverride);
        var metrics = LabelMetrics.From(template);
        // A quantity of zero or less still produces one label.
        var count = Math.Max(quantity, 1);
        var document = new FixedDocument();

        // A roll page is exactly one label plus its alignments, and each copy gets its own newly
        // built FixedPage, because a WPF element can have only one parent.
        if (metrics.IsRoll)
        {
            document.DocumentPaginator.PageSize = new Size(metrics.RollPageWidth, metrics.RollPageHeight);
            for (var i = 0; i < count; i++)
            {
                document.Pages.Add(CreatePageContent(BuildRollPage(content, metrics)));
            }

            return document;
        }

        document.DocumentPaginator.PageSize = new Size(A4PageWidth, A4PageHeight);
        // Columns and Rows are never below 1, so perPage is at least 1 and the loop below always
        // advances.
        var perPage = metrics.Columns * metrics.Rows;
        // Each pass fills one sheet, and the last sheet gets only the remainder: with 18 per sheet
        // and a quantity of 20, the first pass draws 18, then printed is 18 and the second pass
        // draws 2.
        for (var printed = 0; printed < count; printed += perPage)
        {
            document.Pages.Add(CreatePageContent(BuildSheetPage(content, metrics, Math.Min(perPage, count - printed))));
        }

        return document;
    }

    /// <summary>
    /// Shows the labels at their real size: the first labels of a roll, or the first A4 sheet
    /// scaled down, with a line stating what will be printed.
    /// </summary>
    public static FrameworkElement CreatePreviewLayout(
        ItemRecord item,
        ItemUnitRecord unit,
        BarcodeTemplateRecord template,
        int quantity,
        IReadOnlyCollection<string> selectedFields,
        string? barcodeOverride = null,
        string? displayNameOverride = null)
    {
        // Content and metrics are built exactly as for the printed document, so the preview shows
        // the same sizes and texts.
        var content = LabelContent.Create(item, unit, selectedFields, barcodeOverride, displayNameOverride);
        var metrics = LabelMetrics.From(template);
        var count = Math.Max(quantity, 1);

        var panel = new StackPanel
        {
            Margin = new Thickness(8),
            HorizontalAlignment = HorizontalAlignment.Center
        };

        FrameworkElement body;
        string summary;
        if (metrics.IsRoll)
        {
            var wrap = new WrapPanel
            {
                FlowDirection = FlowDirection.RightToLeft,
                HorizontalAlignment = HorizontalAlignment.Center
            };

            // However large the quantity, at most twelve roll labels are built, each a full roll
            // page in a grey frame, wrapping from the right.
            for (var i = 0; i < Math.Min(count, MaxRollPreviewLabels); i++)
            {
                wrap.Children.Add(new Border
                {
                    Margin = new Thickness(6),
                    BorderBrush = Brushes.LightGray,
                    BorderThickness = new Thickness(1),
                    Child = BuildRollPage(content, metrics)
                });
            }

            body = wrap;
            // The count line always states the full quantity and adds a note when only the first
            // twelve are drawn.
            summary = count > MaxRollPreviewLabels
                ? $"عدد الملصقات: {count} (يظهر أول {MaxRollPreviewLabels})"
                : $"عدد الملصقات: {count}";
        }
        else
        {
            var perPage = metrics.Columns * metrics.Rows;
            // The page count matches the print loop: 40 labels at 18 per sheet give ceil(40 / 18)
            // = 3 sheets.
            var pages = (int)Math.Ceiling(count / (double)perPage);
            // Only the first sheet is shown, holding up to one sheet's worth of labels. The 0.6
            // scale is a layout transform, so the surrounding panel sizes itself to the smaller
            // sheet.
            body = new Border
            {
                BorderBrush = Brushes.LightGray,
                BorderThickness = new Thickness(1),
                HorizontalAlignment = HorizontalAlignment.Center,
                Child = BuildSheetPage(content, metrics, Math.Min(perPage, count)),
                LayoutTransform = new ScaleTransform(0.6, 0.6)
            };
            summary = $"عدد الملصقات: {count} | عدد الصفحات: {pages} | الملصقات في الصفحة: {perPage}";
        }

        // The count line goes above the labels in a grey text.
        panel.Children.Add(new TextBlock
        {
            Text = summary,
            FlowDirection = FlowDirection.RightToLeft,
            HorizontalAlignment = HorizontalAlignment.Center,
            Foreground = new SolidColorBrush(Color.FromRgb(0x6B, 0x77, 0x8A)),
            Margin = new Thickness(0, 0, 0, 8)
        });
        panel.Children.Add(body);
        return panel;
    }

    private static PageContent CreatePageContent(FixedPage page)
    {
        // A FixedPage joins a FixedDocument only inside a PageContent; in code the page is
        // attached through IAddChild.AddChild.
        var pageContent = new PageContent();
        ((IAddChild)pageContent).AddChild(page);
        return pageContent;
    }

    private static FixedPage BuildRollPage(LabelContent content, LabelMetrics metrics)
    {
        var page = new FixedPage
        {
            Width = metrics.RollPageWidth,
            Height = metrics.RollPageHeight,
            Background = Brushes.White,
            FlowDirection = FlowDirection.LeftToRight
        };

        var label = BuildLabel(content, metrics);
        // On a roll page the label sits LeftAlignment in and TopAlignment down; RightAlignment and
        // BottomAlignment only widen and lengthen the page beyond the label.
        FixedPage.SetLeft(label, metrics.LeftAlignment);
        FixedPage.SetTop(label, metrics.TopAlignment);
        page.Children.Add(label);
        return page;
    }

    /// <summary>
    /// Labels run from the right edge of the sheet, matching the right-to-left screens.
    /// </summary>
    private static FixedPage BuildSheetPage(LabelContent content, LabelMetrics metrics, int labelsOnPage)
    {
        var page = new FixedPage
        {
            Width = A4PageWidth,
            Height = A4PageHeight,
            Background = Brushes.White,
            // Positions are measured from the left edge even inside a right-to-left window.
            FlowDirection = FlowDirection.LeftToRight
        };

        // Labels fill the sheet row by row: with 2 columns, index 3 lands in row 1, column 1.
        for (var index = 0; index < labelsOnPage; index++)
        {
            var row = index / metrics.Columns;
            var column = index % metrics.Columns;
            var label = BuildLabel(content, metrics);
            // Example: 8 cm labels (302.4 units), a 0.2 cm gap (7.6) and no right alignment put
            // column 0 at 793.7 − 302.4 ≈ 491.3 and column 1 at 491.3 − 310.0 ≈ 181.3. A left
            // position that would fall below zero is held at the left edge.
            var left = A4PageWidth - metrics.RightAlignment - metrics.LabelWidth - (column * (metrics.LabelWidth + metrics.Gap));
            var top = metrics.TopAlignment + (row * (metrics.LabelHeight + metrics.Gap));
            FixedPage.SetLeft(label, Math.Max(0, left));
            FixedPage.SetTop(label, top);
            page.Children.Add(label);
        }

        return page;
    }

    /// <summary>
    /// The label keeps the template's width and height. Its content shrinks to fit when the chosen
    /// fields need more room, and a portrait template turns the content a quarter turn.
    /// </summary>
    private static FrameworkElement BuildLabel(LabelContent content, LabelMetrics metrics)
    {
        // For portrait, the unrotated box takes the template's height as its width and its width
        // as its height; the quarter turn at the end gives back the template's width and height on
        // the page.
        var portrait = metrics.IsPortrait;
        var boxWidth = portrait ? metrics.LabelHeight : metrics.LabelWidth;
        var boxHeight = portrait ? metrics.LabelWidth : metrics.LabelHeight;

        var stack = new StackPanel
        {
            Orientation = Orientation.Vertical,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

        // The company's font is used when set; a blank font name falls back to Segoe UI.
        var fontFamily = new FontFamily(string.IsNullOrWhiteSpace(content.FontFamily) ? "Segoe UI" : content.FontFamily);
        // Lines are separated by 15% of the font size, for example 1.5 units at the default size
        // of 10.
        var lineSpacing = metrics.FontSize * 0.15;

        // The header row appears only when there is a logo or a company name to show.
        if (content.Logo is not null || !string.IsNullOrWhiteSpace(content.CompanyName))
        {
            var header = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                FlowDirection = FlowDirection.RightToLeft,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, lineSpacing)
            };

            if (content.Logo is not null)
            {
                // Without a logo size in the template, the logo fits in a square twice the font
                // size (20 × 20 at size 10), keeping its proportions.
                header.Children.Add(new Image
                {
                    Source = content.Logo,
                    Width = metrics.LogoWidth > 0 ? metrics.LogoWidth : metrics.FontSize * 2,
                    Height = metrics.LogoHeight > 0 ? metrics.LogoHeight : metrics.FontSize * 2,
                    Stretch = Stretch.Uniform,
                    VerticalAlignment = VerticalAlignment.Center
                });
            }

            if (!string.IsNullOrWhiteSpace(content.CompanyName))
            {
                // A gap of 0.3 times the font size separates the name from the logo; no gap is
                // added when there is no logo.
                header.Children.Add(CreateText(content.CompanyName, fontFamily, metrics.FontSize, FontWeights.Bold, new Thickness(content.Logo is null ? 0 : metrics.FontSize * 0.3, 0, 0, 0)));
            }

            stack.Children.Add(header);
        }

        if (!string.IsNullOrWhiteSpace(content.ItemName))
        {
            stack.Children.Add(CreateText(content.ItemName, fontFamily, metrics.FontSize, FontWeights.Bold, new Thickness(0, 0, 0, lineSpacing)));
        }

        if (!string.IsNullOrWhiteSpace(content.PriceLine))
        {
            stack.Children.Add(CreateText(content.PriceLine, fontFamily, metrics.FontSize, FontWeights.SemiBold, new Thickness(0, 0, 0, lineSpacing)));
        }

        if (!string.IsNullOrWhiteSpace(content.CatalogueLine))
        {
            // The group and brand line is drawn at 90% of the font size, in normal weight.
            stack.Children.Add(CreateText(content.CatalogueLine, fontFamily, metrics.FontSize * 0.9, FontWeights.Normal, new Thickness(0, 0, 0, lineSpacing)));
        }

        if (!string.IsNullOrWhiteSpace(content.Barcode))
        {
            // Without a template barcode size, the bars fill the box width minus the side spacings
            // and are 35% of the box height: about 39.7 units on a 3 cm landscape label.
            var bars = CreateBarcodeImage(content.Barcode,
                metrics.BarcodeWidth > 0 ? metrics.BarcodeWidth : boxWidth - metrics.LeftSpacing - metrics.RightSpacing,
                metrics.BarcodeHeight > 0 ? metrics.BarcodeHeight : boxHeight * 0.35);
            if (bars is not null)
            {
                stack.Children.Add(bars);
            }

            // The barcode text is shown even when no bars could be drawn. It is turned left to
            // right so its characters keep their order under the right-to-left default of
            // CreateText.
            var barcodeText = CreateText(content.Barcode, fontFamily, metrics.FontSize * 0.85, FontWeights.Normal, new Thickness(0));
            barcodeText.FlowDirection = FlowDirection.LeftToRight;
            stack.Children.Add(barcodeText);
        }

        // DownOnly lets the Viewbox shrink content that is larger than the padded box, keeping its
        // proportions; smaller content stays at natural size and is centred.
        var fitted = new Viewbox
        {
            Stretch = Stretch.Uniform,
            StretchDirection = StretchDirection.DownOnly,
            Child = stack
        };

        // In portrait the padding is rotated to match: the box's left, top, right and bottom get
        // TopSpacing, RightSpacing, BottomSpacing and LeftSpacing. After the clockwise quarter
        // turn, each spacing lands on the printed side its name gives.
        var box = new Border
        {
            Width = boxWidth,
            Height = boxHeight,
            Background = Brushes.White,
            // Geometry is laid out left to right so the left and right spacings land on the sides
            // their names say; the texts set their own right-to-left direction.
            FlowDirection = FlowDirection.LeftToRight,
            Padding = portrait
                ? new Thickness(metrics.TopSpacing, metrics.RightSpacing, metrics.BottomSpacing, metrics.LeftSpacing)
                : new Thickness(metrics.LeftSpacing, metrics.TopSpacing, metrics.RightSpacing, metrics.BottomSpacing),
            ClipToBounds = true,
            Child = fitted
        };

        if (portrait)
        {
            // A LayoutTransform, unlike a RenderTransform, makes layout and FixedPage positioning
            // use the rotated size. WPF turns positive angles clockwise.
            box.LayoutTransform = new RotateTransform(90);
        }

        return box;
    }

    private static TextBlock CreateText(string text, FontFamily fontFamily, double fontSize, FontWeight weight, Thickness margin)
    {
        // Text never wraps; a long line widens the stack instead, and the Viewbox around it then
        // shrinks the whole label content.
        return new TextBlock
        {
            Text = text,
            FontFamily = fontFamily,
            FontSize = Math.Max(fontSize, 1),
            FontWeight = weight,
            Foreground = Brushes.Black,
            FlowDirection = FlowDirection.RightToLeft,
            TextAlignment = TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextWrapping = TextWrapping.NoWrap,
            Margin = margin
        };
    }

    /// <summary>
    /// Draws the Code 128 bars stretched to the given size, quiet zones included. Returns null
    /// when the value has no character Code 128 can carry.
    /// </summary>
    private static FrameworkElement? CreateBarcodeImage(string value, double width, double height)
    {
        // An empty module list means the value had no character in the accepted range; the caller
        // then shows only the text line.
        var modules = Code128.Encode(value);
        if (modules.Count == 0)
        {
            return null;
        }

        // Drawing coordinates are in modules, one unit wide and one unit high, with ten empty
        // modules on each side. Stretch.Fill later spreads them over the requested width and
        // height.
        const int quietZone = 10;
        var totalModules = modules.Count + (quietZone * 2);
        var geometry = new GeometryGroup();
        // A full-size transparent frame keeps the quiet zones inside the drawing's bounds.
        geometry.Children.Add(new RectangleGeometry(new Rect(0, 0, totalModules, 1)));

        var bars = new GeometryGroup();
        var position = quietZone;
        var runStart = -1;
        // Consecutive bar modules merge into one rectangle, shifted right by the quiet zone.
        // Example: modules bar, bar, space, bar give rectangles at x 10 (width 2) and x 13 (width
        // 1). A run that reaches the last module is closed there.
        for (var i = 0; i < modules.Count; i++)
        {
            if (modules[i] && runStart < 0)
            {
                runStart = i;
            }

            if ((!modules[i] || i == modules.Count - 1) && runStart >= 0)
            {
                var runEnd = modules[i] ? i + 1 : i;
                bars.Children.Add(new RectangleGeometry(new Rect(position + runStart, 0, runEnd - runStart, 1)));
                runStart = -1;
            }
        }

        var drawing = new DrawingGroup();
        drawing.Children.Add(new GeometryDrawing(Brushes.White, null, geometry));
        drawing.Children.Add(new GeometryDrawing(Brushes.Black, null, bars));
        // Freezing the drawing makes it read-only, which lets it be shared and rendered without
        // change tracking.
        drawing.Freeze();

        // Fill stretches the bars to exactly the given size whatever the aspect ratio. Both sides
        // are at least 1, so a zero or negative size still yields a visible image.
        return new Image
        {
            Source = new DrawingImage(drawing),
            Width = Math.Max(width, 1),
            Height = Math.Max(height, 1),
            Stretch = Stretch.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            HorizontalAlignment = HorizontalAlignment.Center,
            SnapsToDevicePixels = true
        };
    }

    /// <summary>
    /// The texts and images one label shows, worked out once per print job.
    /// </summary>
    private sealed class LabelContent
    {
        public string CompanyName { get; private init; } = string.Empty;
        public ImageSource? Logo { get; private init; }
        public string ItemName { get; private init; } = string.Empty;
        public string PriceLine { get; private init; } = string.Empty;
        public string CatalogueLine { get; private init; } = string.Empty;
        public string Barcode { get; private init; } = string.Empty;
        public string FontFamily { get; private init; } = string.Empty;

        /// <summary>
        /// A null field list counts as none selected, which leaves every text empty and drops the
        /// logo.
        /// </summary>
        public static LabelContent Create(ItemRecord item, ItemUnitRecord unit, IReadOnlyCollection<string> selectedFields, string? barcodeOverride, string? displayNameOverride)
        {
            var fields = new HashSet<string>(selectedFields ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            var company = new DefaultDataSettingsService().Load().Company;

            var companyName = string.Empty;
            if (fields.Contains(CompanyNameField))
            {
                // The Arabic company name is preferred; the English one is used only when the
                // Arabic is blank.
                companyName = string.IsNullOrWhiteSpace(company.ArabicName) ? company.EnglishName : company.ArabicName;
            }

            // The price is that of the printed unit; the currency is only shown beside a price.
            var priceParts = new List<string>();
            if (fields.Contains(PriceField))
            {
                // The price is always written with invariant formatting and two decimals, so
                // 1234.5 becomes "1,234.50" whatever the machine's culture.
                var price = unit.Price1.ToString("N2", CultureInfo.InvariantCulture);
                priceParts.Add(fields.Contains(CurrencyField) && !string.IsNullOrWhiteSpace(company.CurrencyName)
                    ? $"{price} {company.CurrencyName}"
                    : price);
            }

            // The price and unit share one line, joined by " - " below; with the price unselected
            // the unit name stands alone.
            if (fields.Contains(UnitField) && !string.IsNullOrWhiteSpace(unit.UnitArabicName))
            {
                priceParts.Add(unit.UnitArabicName);
            }

            var catalogueParts = new List<string>();
            // Group and brand names are joined the same way into one smaller line, skipping any
            // that are blank.
            if (fields.Contains(GroupField) && !string.IsNullOrWhiteSpace(item.GroupName))
            {
                catalogueParts.Add(item.GroupName);
            }

            if (fields.Contains(BrandField) && !string.IsNullOrWhiteSpace(item.BrandName))
            {
                catalogueParts.Add(item.BrandName);
            }

            // An override (a variant's barcode) wins; otherwise the unit's first barcode, then the
            // item code.
            var barcode = string.Empty;
            if (fields.Contains(BarcodeField))
            {
                barcode = !string.IsNullOrWhiteSpace(barcodeOverride)
                    ? barcodeOverride
                    : unit.GetBarcodes().FirstOrDefault() ?? item.Code ?? string.Empty;
                // Whichever barcode is chosen goes through EnglishDigitsService.NormalizeDigits
                // and is trimmed before it is shown and encoded.
                barcode = EnglishDigitsService.NormalizeDigits(barcode ?? string.Empty).Trim();
            }

            return new LabelContent
            {
                CompanyName = companyName ?? string.Empty,
                Logo = fields.Contains(LogoField) ? LoadLogo(company.LogoPath) : null,
                ItemName = fields.Contains(ItemNameField)
                    ? (string.IsNullOrWhiteSpace(displayNameOverride) ? item.ArabicName : displayNameOverride) ?? string.Empty
                    : string.Empty,
                PriceLine = string.Join(" - ", priceParts),
                CatalogueLine = string.Join(" - ", catalogueParts),
                Barcode = barcode,
                FontFamily = company.FontFamily
            };
        }

        /// <summary>
        /// The company's logo file first, then logo.png in the images folder; null when neither
        /// loads.
        /// </summary>
        private static ImageSource? LoadLogo(string? logoPath)
        {
            // Blank or missing paths are skipped, so a company without a logo path still gets
            // logo.png when that file exists.
            foreach (var candidate in new[] { logoPath ?? string.Empty, Path.Combine(AppPathsService.ImagesFolder, "logo.png") })
            {
                if (string.IsNullOrWhiteSpace(candidate) || !File.Exists(candidate))
                {
                    continue;
                }

                try
                {
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    // GetFullPath turns a relative stored path into an absolute one against the
                    // current directory, as an absolute Uri requires.
                    bitmap.UriSource = new Uri(Path.GetFullPath(candidate), UriKind.Absolute);
                    // OnLoad reads the whole image when EndInit is called, so the file is not held
                    // open. Freezing lets the bitmap be shared across the labels.
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.EndInit();
                    bitmap.Freeze();
                    return bitmap;
                }
                catch
                {
                }
            }

            return null;
        }
    }

    /// <summary>
    /// Template sizes converted to device-independent units. Blank or unreadable sizes fall back
    /// to an 8 x 3 cm label; other blank values count as zero.
    /// </summary>
    private sealed class LabelMetrics
    {
        public bool IsRoll { get; private init; }
        public bool IsPortrait { get; private init; }
        public double LabelWidth { get; private init; }
        public double LabelHeight { get; private init; }
        /// <summary>
        /// The four alignments are margins between the page edge and the label: on a roll page,
        /// left and top place the label, and on an A4 sheet right and top place the first label.
        /// </summary>
        public double RightAlignment { get; private init; }
        public double LeftAlignment { get; private init; }
        public double TopAlignment { get; private init; }
        public double BottomAlignment { get; private init; }
        /// <summary>
        /// The four spacings are padding inside the label box, between its border and the content.
        /// </summary>
        public double RightSpacing { get; private init; }
        public double LeftSpacing { get; private init; }
        public double TopSpacing { get; private init; }
        public double BottomSpacing { get; private init; }
        public double BarcodeWidth { get; private init; }
        public double BarcodeHeight { get; private init; }
        public double LogoWidth { get; private init; }
        public double LogoHeight { get; private init; }
        /// <summary>
        /// Gap between neighbouring labels on an A4 sheet.
        /// </summary>
        public double Gap { get; private init; }
        public double FontSize { get; private init; }
        /// <summary>
        /// Both default to 1 and are later computed as at least 1, so sheet arithmetic never
        /// divides by zero or makes an empty page.
        /// </summary>
        public int Columns { get; private init; } = 1;
        public int Rows { get; private init; } = 1;

        /// <summary>
        /// Example: an 8 cm label with 0.5 cm left and right alignments gives a 9 cm page, about
        /// 340.2 units.
        /// </summary>
        public double RollPageWidth => LeftAlignment + LabelWidth + RightAlignment;
        public double RollPageHeight => TopAlignment + LabelHeight + BottomAlignment;

        public static LabelMetrics From(BarcodeTemplateRecord template)
        {
            var scale = ResolveScale(template.MeasurementUnit);
            // Every value is scaled by the measurement unit, the font size included, and negative
            // results are held at zero.
            double Read(string text) => Math.Max(0, ParseNumber(text) * scale);

            var width = Read(template.Width);
            var height = Read(template.Height);
            // The fallback size is 8 × 3 cm, about 302.4 × 113.4 units.
            var centimetre = 96.0 / 2.54;
            width = width > 0 ? width : 8 * centimetre;
            height = height > 0 ? height : 3 * centimetre;

            var fontSize = Read(template.FontSize);
            var leftAlignment = Read(template.LeftAlignment);
            var rightAlignment = Read(template.RightAlignment);
            var topAlignment = Read(template.TopAlignment);
            var bottomAlignment = Read(template.BottomAlignment);
            var gap = Read(template.LongSpacing);
            // The usable area is the A4 sheet minus the alignments. Rows use the same formula as
            // columns: 3 cm labels with a 0.2 cm gap on 29.7 cm give floor(29.9 / 3.2) = 9 rows,
            // so 18 labels per sheet beside 2 columns.
            var usableWidth = A4PageWidth - leftAlignment - rightAlignment;
            var usableHeight = A4PageHeight - topAlignment - bottomAlignment;

            return new LabelMetrics
            {
                IsRoll = string.Equals((template.TemplateType ?? string.Empty).Trim(), RollTemplateType, StringComparison.OrdinalIgnoreCase),
                IsPortrait = string.Equals((template.Direction ?? string.Empty).Trim(), PortraitDirection, StringComparison.OrdinalIgnoreCase),
                LabelWidth = width,
                LabelHeight = height,
                RightAlignment = rightAlignment,
                LeftAlignment = leftAlignment,
                TopAlignment = topAlignment,
                BottomAlignment = bottomAlignment,
                RightSpacing = Read(template.RightSpacing),
                LeftSpacing = Read(template.LeftSpacing),
                TopSpacing = Read(template.TopSpacing),
                BottomSpacing = Read(template.BottomSpacing),
                BarcodeWidth = Read(template.BarcodeWidth),
                BarcodeHeight = Read(template.BarcodeHeight),
                LogoWidth = Read(template.LogoWidth),
                LogoHeight = Read(template.LogoHeight),
                Gap = gap,
                FontSize = fontSize > 0 ? fontSize : 10,
                // Example: 8 cm labels with a 0.2 cm gap on a 21 cm sheet give 2 columns.
                Columns = Math.Max(1, (int)Math.Floor((usableWidth + gap) / (width + gap))),
                Rows = Math.Max(1, (int)Math.Floor((usableHeight + gap) / (height + gap)))
            };
        }

        /// <summary>
        /// Centimetres ("سم") or points ("نقطة", also the value for a blank unit) to 1/96 inch.
        /// </summary>
        private static double ResolveScale(string? measurementUnit)
        {
            var unit = (measurementUnit ?? string.Empty).Trim();
            // Only the exact text "سم" after trimming selects centimetres, at about 37.8 units per
            // cm; anything else is taken as points, at 96/72 ≈ 1.33 units each.
            return unit == "سم" ? 96.0 / 2.54 : 96.0 / 72.0;
        }

        private static double ParseNumber(string? text)
        {
            // The Arabic decimal separator and the comma both become a point, so "2,5" reads as
            // 2.5.
            var normalized = EnglishDigitsService.NormalizeDigits(text ?? string.Empty).Trim().Replace('٫', '.').Replace(',', '.');
            // Text that does not parse counts as zero, which From then replaces with its default
            // size or font size where it has one.
            return double.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : 0;
        }
    }

    /// <summary>
    /// Code 128 encoder. All-digit values use code set C (with a final digit in set B when the
    /// count is odd); anything else uses set B, dropping characters outside printable ASCII.
    /// </summary>
    private static class Code128
    {
        /// <summary>
        /// Code 128 symbol values for Start B, Start C and the switch to code set B.
        /// </summary>
        private const int StartB = 104;
        private const int StartC = 105;
        private const int CodeB = 100;

        /// <summary>
        /// One entry per symbol value, indexed by the codes Encode builds. Each digit is a module
        /// width, alternating bar and space and starting with a bar.
        /// </summary>
        private static readonly string[] Patterns =
        {
            "212222", "222122", "222221", "121223", "121322", "131222", "122213", "122312", "132212", "221213",
            "221312", "231212", "112232", "122132", "122231", "113222", "123122", "123221", "223211", "221132",
            "221231", "213212", "223112", "312131", "311222", "321122", "321221", "312212", "322112", "322211",
            "212123", "212321", "232121", "111323", "131123", "131321", "112313", "132113", "132311", "211313",
            "231113", "231311", "112133", "112331", "132131", "113123", "113321", "133121", "313121", "211331",
            "231131", "213113", "213311", "213131", "311123", "311321", "331121", "312113", "312311", "332111",
            "314111", "221411", "431111", "111224", "111422", "121124", "121421", "141122", "141221", "112214",
            "112412", "122114", "122411", "142112", "142211", "241211", "221114", "413111", "241112", "134111",
            "111242", "121142", "121241", "114212", "124112", "124211", "411212", "421112", "421211", "212141",
            "214121", "412121", "111143", "111341", "131141", "114113", "114311", "411113", "411311", "113141",
            "114131", "311141", "411131", "211412", "211214", "211232", "2331112"
        };

        public static List<bool> Encode(string value)
        {
            // Only characters from space to tilde are kept; a value with none of them yields an
            // empty list.
            var text = new string((value ?? string.Empty).Where(ch => ch >= 32 && ch <= 126).ToArray());
            if (text.Length == 0)
            {
                return new List<bool>();
            }

            var codes = new List<int>();
            // Set C needs at least two characters, all ASCII digits. A single digit goes through
            // set B, and digits from other scripts fail IsAsciiDigit.
            if (text.Length >= 2 && text.All(char.IsAsciiDigit))
            {
                codes.Add(StartC);
                var pairs = text.Length / 2;
                for (var i = 0; i < pairs; i++)
                {
                    // Each digit pair becomes one symbol: "47" gives 4 × 10 + 7 = 47.
                    codes.Add(((text[i * 2] - '0') * 10) + (text[(i * 2) + 1] - '0'));
                }

                if (text.Length % 2 == 1)
                {
                    codes.Add(CodeB);
                    // In set B a character's symbol value is its code minus 32: '3' (51) becomes
                    // 19.
                    codes.Add(text[^1] - 32);
                }
            }
            else
            {
                codes.Add(StartB);
                // Every kept character is in the range 32 to 126, so set B values stay between 0
                // and 94.
                codes.AddRange(text.Select(ch => ch - 32));
            }

            // The check symbol weighs each symbol by its position, the start symbol by 1.
            var checksum = codes[0];
            for (var i = 1; i < codes.Count; i++)
            {
                checksum += codes[i] * i;
            }

            // Example "1234": 105 + 12 × 1 + 34 × 2 = 185, and 185 mod 103 gives check value 82.
            // For "123", 105 + 12 × 1 + 100 × 2 + 19 × 3 = 374 gives 65.
            codes.Add(checksum % 103);
            // Every code ends with the Code 128 stop symbol, 106.
            codes.Add(106);

            var modules = new List<bool>();
            foreach (var code in codes)
            {
                // Every value added is between 0 and 106, within the table.
                var pattern = Patterns[code];
                for (var i = 0; i < pattern.Length; i++)
                {
                    var isBar = i % 2 == 0;
                    // Each width digit adds that many modules of the same kind: a pattern "2113"
                    // would give bar, bar, space, bar, space, space, space.
                    modules.AddRange(Enumerable.Repeat(isBar, pattern[i] - '0'));
                }
            }

            return modules;
        }
    }
}

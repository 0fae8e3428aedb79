/*
 * Builds WPF FlowDocument print layouts for each kind of voucher record and opens them in a modal
 * print preview. Each public Print overload calls one Build… method, which starts from one of
 * three page shells (CreateDocument, CreateVoucherLikeDocument or CreateShape10Document) and then
 * appends tables through the shared Add… helpers, most of whose cells pass through AddCell. A
 * journal record is first traced back to its source voucher: the matching JSON list is loaded
 * through the shared Store and searched by voucher or entry code, and JournalPrintService is used
 * only when nothing matches. Company font, logo and the chosen template shape are read from the
 * default data settings each time a document is built, and the "80mm" print mode switches the
 * layouts to narrow receipt variants.
 */
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Peltalix.Desktop.Models;

namespace Peltalix.Desktop.Services;

/// <summary>
/// Holds no state apart from Store. Every Print overload ends either in ShowPreview or, for journal
/// records without a matching source voucher, in JournalPrintService.Print.
/// </summary>
public static class VoucherPrintService
{
    /// <summary>
    /// One store instance is shared by every lookup in this class. No list is kept between calls:
    /// each lookup calls LoadList again.
    /// </summary>
    private static readonly LocalDataStoreService Store = new();
    /// <summary>
    /// These name the source-voucher lists that TryPrintSourceVoucher searches, one file per
    /// voucher type and record type. The commercial-paper list is named inline in its own branch.
    /// </summary>
    private const string BeginningInventoryFileName = "beginning-inventory.json";
    private const string PurchaseInvoicesFileName = "purchase-invoices.json";
    private const string PurchaseReturnsFileName = "purchase-returns.json";
    private const string SalesInvoicesFileName = "sales-invoices.json";
    private const string SalesReturnsFileName = "sales-returns.json";
    private const string WarehouseTransfersFileName = "warehouse-transfers.json";
    private const string DamagedItemsFileName = "damaged-items.json";
    private const string CashTransfersFileName = "cash-transfers.json";

    /// <summary>
    /// Entry point for journal lines: it tries to print the voucher that produced the line, and
    /// prints the journal entry itself only when no source record is found.
    /// </summary>
    public static void Print(DailyJournalRecord record, string printMode)
    {
        if (TryPrintSourceVoucher(record, printMode))
        {
            return;
        }

        // Reached for voucher types that have no source branch, for blank types, and when the
        // source file holds no record with a matching code.
        JournalPrintService.Print(record, printMode);
    }

    /// <summary>
    /// Each overload builds the layout for its record type and opens it in the modal preview. The
    /// second argument is the job name: the voucher title followed by the voucher code.
    /// </summary>
    public static void Print(BeginningInventoryRecord record, string printMode) =>
        ShowPreview(BuildBeginningInventoryDocument(record, printMode), $"أصناف بداية فترة {record.VoucherCode}");

    public static void Print(PurchaseInvoiceRecord record, string printMode) =>
        ShowPreview(BuildPurchaseInvoiceDocument(record, printMode), $"مشتريات {record.VoucherCode}");

    public static void Print(PurchaseReturnRecord record, string printMode) =>
        ShowPreview(BuildPurchaseReturnDocument(record, printMode), $"مرتجع مشتريات {record.VoucherCode}");

    public static void Print(SalesInvoiceRecord record, string printMode) =>
        ShowPreview(BuildSalesInvoiceDocument(record, printMode), $"مبيعات {record.VoucherCode}");

    public static void Print(SalesReturnRecord record, string printMode) =>
        ShowPreview(BuildSalesReturnDocument(record, printMode), $"مرتجع مبيعات {record.VoucherCode}");

    /// <summary>
    /// The title depends only on whether PermitType equals the first literal exactly. Any other
    /// value, including null or a value with extra spaces, gets the second title.
    /// BuildItemPermitDocument makes the same test.
    /// </summary>
    public static void Print(ItemPermitRecord record, string printMode) =>
        ShowPreview(BuildItemPermitDocument(record, printMode), $"{(record.PermitType == "استلام" ? "إذن استلام بضاعة" : "إذن صرف بضاعة")} {record.VoucherCode}");

    public static void Print(WarehouseTransferRecord record, string printMode) =>
        ShowPreview(BuildWarehouseTransferDocument(record, printMode), $"تحويل مخازن {record.VoucherCode}");

    public static void Print(DamagedItemsRecord record, string printMode) =>
        ShowPreview(BuildDamagedItemsDocument(record, printMode), $"تالف {record.VoucherCode}");

    public static void Print(CashTransferRecord record, string printMode) =>
        ShowPreview(BuildCashTransferDocument(record, printMode), $"تحويل نقدية {record.VoucherCode}");

    /// <summary>
    /// The paper type itself is used both as the job-name prefix and as the document title.
    /// </summary>
    public static void Print(CommercialPaperRecord record, string printMode) =>
        ShowPreview(BuildCommercialPaperDocument(record, printMode), $"{record.PaperType} {record.VoucherCode}");

    /// <summary>
    /// Maps the journal's voucher type to one source file and record type, then prints the first
    /// record whose code matches. The types are distinct strings, so at most one branch can match.
    /// When that branch's lookup finds nothing, control falls through the remaining checks and
    /// returns false.
    /// </summary>
    private static bool TryPrintSourceVoucher(DailyJournalRecord journalRecord, string printMode)
    {
        // Normalization has to happen before the comparisons. Without it, the singular
        // warehouse-transfer spelling or surrounding spaces would match no branch.
        var voucherType = NormalizeVoucherType(journalRecord.VoucherType);

        if (voucherType == "أصناف بداية فترة")
        {
            // Each branch repeats this pattern: look the record up by code in its own file,
            // preview it, and report success.
            var record = FindRecord<BeginningInventoryRecord>(BeginningInventoryFileName, journalRecord);
            if (record != null)
            {
                Print(record, printMode);
                return true;
            }
        }

        if (voucherType == "مشتريات")
        {
            var record = FindRecord<PurchaseInvoiceRecord>(PurchaseInvoicesFileName, journalRecord);
            if (record != null)
            {
                Print(record, printMode);
                return true;
            }
        }

        if (voucherType == "مرتجع مشتريات")
        {
            var record = FindRecord<PurchaseReturnRecord>(PurchaseReturnsFileName, journalRecord);
            if (record != null)
            {
                Print(record, printMode);
                return true;
            }
        }

        if (voucherType == "مبيعات")
        {
            var record = FindRecord<SalesInvoiceRecord>(SalesInvoicesFileName, journalRecord);
            if (record != null)
            {
                Print(record, printMode);
                return true;
            }
        }

        if (voucherType == "مرتجع مبيعات")
        {
            var record = FindRecord<SalesReturnRecord>(SalesReturnsFileName, journalRecord);
            if (record != null)
            {
                Print(record, printMode);
                return true;
            }
        }

        if (voucherType == "تحويلات مخازن")
        {
            var record = FindRecord<WarehouseTransferRecord>(WarehouseTransfersFileName, journalRecord);
            if (record != null)
            {
                Print(record, printMode);
                return true;
            }
        }

        if (voucherType == "تالف")
        {
            var record = FindRecord<DamagedItemsRecord>(DamagedItemsFileName, journalRecord);
            if (record != null)
            {
                Print(record, printMode);
                return true;
            }
        }

        if (voucherType == "تحويل نقدية")
        {
            var record = FindRecord<CashTransferRecord>(CashTransfersFileName, journalRecord);
            if (record != null)
            {
                Print(record, printMode);
                return true;
            }
        }

        // Outgoing cheques, incoming cheques and trust receipts are all kept in one file, and
        // their voucher codes restart for each type, so the lookup matches the paper type as well
        // as the voucher or entry code.
        if (voucherType == "شيك صادر" || voucherType == "شيك وارد" || voucherType == "وصل أمانة")
        {
            // Uses the same blank-code rule as FindRecord: a blank journal code never takes part
            // in the match, so a paper with an empty code cannot be picked by a journal line whose
            // code is also empty.
            var record = Store.LoadList<CommercialPaperRecord>("commercial-papers.json").FirstOrDefault(paper => paper.PaperType == voucherType &&
                ((!string.IsNullOrWhiteSpace(journalRecord.VoucherCode) && paper.VoucherCode == journalRecord.VoucherCode) ||
                 (!string.IsNullOrWhiteSpace(journalRecord.EntryCode) && paper.EntryCode == journalRecord.EntryCode)));
            if (record != null)
            {
                Print(record, printMode);
                return true;
            }
        }

        // Returning false makes Print fall back to the journal layout.
        return false;
    }

    /// <summary>
    /// A generic lookup by reflection, so that every record type exposing VoucherCode or EntryCode
    /// can share it. A record matches when its voucher code equals the journal's non-blank voucher
    /// code, or its entry code equals the journal's non-blank entry code, and the first match in
    /// list order wins. Example: with a blank journal VoucherCode and EntryCode "15", it returns
    /// the first record whose EntryCode is "15", whatever that record's voucher code is.
    /// </summary>
    private static T? FindRecord<T>(string fileName, DailyJournalRecord journalRecord)
        where T : class
    {
        var records = Store.LoadList<T>(fileName);
        var type = typeof(T);
        // GetProperty returns null when the type has no such public property. The null-conditional
        // reads below then yield an empty string, which can only equal a blank journal code, and
        // the IsNullOrWhiteSpace guards exclude blank journal codes.
        var voucherCodeProp = type.GetProperty("VoucherCode");
        var entryCodeProp = type.GetProperty("EntryCode");

        return records.FirstOrDefault(record =>
        {
            // ToString makes non-string property values comparable, and a null property value
            // becomes empty.
            var voucherCode = voucherCodeProp?.GetValue(record)?.ToString() ?? string.Empty;
            var entryCode = entryCodeProp?.GetValue(record)?.ToString() ?? string.Empty;

            // The comparison is ordinal and case-sensitive with no trimming, so " 12" does not
            // match "12".
            return (!string.IsNullOrWhiteSpace(journalRecord.VoucherCode) && voucherCode == journalRecord.VoucherCode) ||
                   (!string.IsNullOrWhiteSpace(journalRecord.EntryCode) && entryCode == journalRecord.EntryCode);
        });
    }

    /// <summary>
    /// Trims the type and maps the singular warehouse-transfer spelling to the plural one that
    /// TryPrintSourceVoucher tests for. Null becomes empty, which matches no branch. Every other
    /// value passes through unchanged.
    /// </summary>
    private static string NormalizeVoucherType(string voucherType)
    {
        var normalized = voucherType?.Trim() ?? string.Empty;
        return normalized switch
        {
            "تحويل مخازن" => "تحويلات مخازن",
            _ => normalized
        };
    }

    /// <summary>
    /// Also used by other print services. ShowDialog is modal, so the calling Print returns only
    /// after the preview window closes.
    /// </summary>
    internal static void ShowPreview(FlowDocument document, string jobName)
    {
        var preview = new PrintPreviewWindow(document, jobName);
        preview.ShowDialog();
    }

    /// <summary>
    /// The plain shell used by the purchase-return and sales-return layouts. It sets up the page
    /// and adds two centred paragraphs, the company name and then the title, with no logo.
    /// </summary>
    private static FlowDocument CreateDocument(string title, string printMode)
    {
        // Settings are loaded on every document build, so edits to the company defaults show up in
        // the next preview.
        var defaults = new DefaultDataSettingsService().Load();
        var company = defaults.Company;
        var is80 = printMode == "80mm";
        // A non-positive configured size falls back to 12. In 80mm mode the configured size is
        // ignored and 8.5 is used instead.
        var baseFontSize = company.FontSize > 0 ? company.FontSize : 12;

        // 794 × 1123 device-independent units is A4 at 96 units per inch. The 80mm page is 255
        // wide with a fixed height of 2000, so a long receipt lays out as one tall page until that
        // height is exceeded. Setting ColumnWidth to infinity stops FlowDocument from splitting
        // the page into several text columns.
        var document = new FlowDocument
        {
            FontFamily = new System.Windows.Media.FontFamily(string.IsNullOrWhiteSpace(company.FontFamily) ? "Segoe UI" : company.FontFamily),
            FontSize = is80 ? 8.5 : baseFontSize,
            FlowDirection = FlowDirection.RightToLeft,
            PageWidth = is80 ? 255.0 : 794.0,
            PageHeight = is80 ? 2000.0 : 1123.0,
            PagePadding = is80 ? new Thickness(6, 4, 6, 4) : new Thickness(28, 22, 28, 22),
            ColumnWidth = double.PositiveInfinity,
            Foreground = System.Windows.Media.Brushes.Black,
            Background = System.Windows.Media.Brushes.White
        };

        // Falls back to a fixed literal when the Arabic company name is blank. Unlike
        // ResolveCompanyDisplayName, this shell never uses the English name.
        var header = new Paragraph(new Run(string.IsNullOrWhiteSpace(company.ArabicName) ? "المنشأة" : company.ArabicName))
        {
            FontWeight = FontWeights.Bold,
            FontSize = is80 ? 9 : 18,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 0, 0, 3)
        };

        var voucherTitle = new Paragraph(new Run(title))
        {
            FontWeight = FontWeights.Bold,
            FontSize = is80 ? 8.5 : 15,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 0, 0, 8)
        };

        // The header must go in before the title and before any content the caller adds, because
        // Blocks render in insertion order.
        document.Blocks.Add(header);
        document.Blocks.Add(voucherTitle);

        return document;
    }

    /// <summary>
    /// The shell used by most vouchers and by other print services. Its page setup matches
    /// CreateDocument apart from padding and an 8.2 font in 80mm mode. On top sits a three-column
    /// header of logo, title and company name, underlined by a rule.
    /// </summary>
    internal static FlowDocument CreateVoucherLikeDocument(string title, string printMode)
    {
        var defaults = new DefaultDataSettingsService().Load();
        var company = defaults.Company;
        var is80 = printMode == "80mm";
        var baseFontSize = company.FontSize > 0 ? company.FontSize : 12;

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

        // The header grid is forced left-to-right, so column 0 (the logo) sits at the left edge
        // and column 2 (the company name) at the right, whatever the document's right-to-left
        // flow.
        var header = new Grid
        {
            FlowDirection = System.Windows.FlowDirection.LeftToRight
        };
        // The Auto side columns size to the logo and the name. The star middle column takes the
        // remaining width, so the title is centred between them.
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // The logo box is 24×24 on receipts and 60×60 on A4. When no image loads, the left column
        // stays empty and its Auto width collapses to zero.
        var logo = TryLoadLogo(company.LogoPath, is80 ? 24 : 60, is80 ? 24 : 60);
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
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Foreground = System.Windows.Media.Brushes.Black,
            FlowDirection = System.Windows.FlowDirection.RightToLeft,
            TextAlignment = TextAlignment.Center
        };
        Grid.SetColumn(titleText, 1);
        header.Children.Add(titleText);

        // Shows the Arabic company name, or the English name when the Arabic one is blank.
        var companyText = new TextBlock
        {
            Text = ResolveCompanyDisplayName(company),
            FontWeight = FontWeights.Bold,
            FontSize = is80 ? 9 : 17,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Foreground = System.Windows.Media.Brushes.Black,
            FlowDirection = System.Windows.FlowDirection.RightToLeft,
            TextAlignment = TextAlignment.Right,
            TextWrapping = TextWrapping.Wrap
        };
        Grid.SetColumn(companyText, 2);
        header.Children.Add(companyText);

        // Only a bottom border is drawn, which gives a single rule under the header. The padding
        // is thinner on receipts.
        var headerBorder = new Border
        {
            BorderBrush = System.Windows.Media.Brushes.Black,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = is80 ? new Thickness(0, 0, 0, 2) : new Thickness(0, 0, 0, 6),
            Margin = new Thickness(0, 0, 0, 6),
            Child = header
        };

        // A UIElement can only be placed in a FlowDocument's block collection through a
        // BlockUIContainer.
        document.Blocks.Add(new BlockUIContainer(headerBorder));
        return document;
    }

    /// <summary>
    /// Builds a one-row table with one equal-width column per item, each cell reading "Label:
    /// Value" in bold. The column count follows the argument count, so the warehouse-transfer
    /// layout, which passes four items, gets four columns. A blank value still prints "Label: "
    /// because AddCell only replaces text that is wholly blank.
    /// </summary>
    private static void AddThreeInfoCells(FlowDocument doc, params (string Label, string Value)[] items)
    {
        var table = new Table
        {
            CellSpacing = 0,
            Margin = new Thickness(0, 0, 0, 6)
        };

        // Columns must exist before rows are added. One column per item keeps the cell count equal
        // to the column count.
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

    /// <summary>
    /// Prints the notes as one full-width trimmed cell. When the notes are null or whitespace it
    /// adds nothing, so no empty box appears.
    /// </summary>
    private static void AddNotesRow(FlowDocument doc, string notes)
    {
        if (string.IsNullOrWhiteSpace(notes))
        {
            return;
        }

        var table = new Table
        {
            CellSpacing = 0,
            Margin = new Thickness(0, 0, 0, 6)
        };

        table.Columns.Add(new TableColumn());
        var group = new TableRowGroup();
        var row = new TableRow();
        AddCell(row, notes.Trim(), bold: false);
        group.Rows.Add(row);
        table.RowGroups.Add(group);
        doc.Blocks.Add(table);
    }

    /// <summary>
    /// Prints values without labels, each in a star-width column. Widths are relative: weights 1.6
    /// and 1 give about 62% and 38% of the table width. Blank values become "-" before they reach
    /// AddCell.
    /// </summary>
    private static void AddValueOnlyRow(FlowDocument doc, params (string Value, double Width)[] items)
    {
        var table = new Table
        {
            CellSpacing = 0,
            Margin = new Thickness(0, 0, 0, 6)
        };

        foreach (var item in items)
        {
            table.Columns.Add(new TableColumn { Width = new GridLength(item.Width, GridUnitType.Star) });
        }

        var group = new TableRowGroup();
        var row = new TableRow();
        foreach (var item in items)
        {
            AddCell(row, EmptyAsDash(item.Value), bold: true);
        }
        group.Rows.Add(row);
        table.RowGroups.Add(group);
        doc.Blocks.Add(table);
    }

    /// <summary>
    /// Works like AddValueOnlyRow, except that every column gets an equal default share of the
    /// width.
    /// </summary>
    private static void AddValueOnlyCells(FlowDocument doc, params string[] values)
    {
        var table = new Table
        {
            CellSpacing = 0,
            Margin = new Thickness(0, 0, 0, 6)
        };

        foreach (var _ in values)
        {
            table.Columns.Add(new TableColumn());
        }

        var group = new TableRowGroup();
        var row = new TableRow();
        foreach (var value in values)
        {
            AddCell(row, EmptyAsDash(value), bold: true);
        }
        group.Rows.Add(row);
        table.RowGroups.Add(group);
        doc.Blocks.Add(table);
    }

    /// <summary>
    /// The labelled counterpart of AddValueOnlyRow, also used by other print services. The value is
    /// not dashed here, so callers wrap optional values in EmptyAsDash to avoid a bare "Label: ".
    /// </summary>
    internal static void AddWeightedInfoRow(FlowDocument doc, params (string Label, string Value, double Width)[] items)
    {
        var table = new Table
        {
            CellSpacing = 0,
            Margin = new Thickness(0, 0, 0, 6)
        };

        foreach (var item in items)
        {
            table.Columns.Add(new TableColumn { Width = new GridLength(item.Width, GridUnitType.Star) });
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

    /// <summary>
    /// Adds a full-width single labelled cell. When the value is blank it adds nothing, so an
    /// optional field disappears instead of printing an empty label.
    /// </summary>
    internal static void AddSingleInfoRow(FlowDocument doc, string label, string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        var table = new Table
        {
            CellSpacing = 0,
            Margin = new Thickness(0, 0, 0, 6)
        };

        table.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });

        var group = new TableRowGroup();
        var row = new TableRow();
        AddCell(row, $"{label}: {value}", bold: true);
        group.Rows.Add(row);
        table.RowGroups.Add(group);
        doc.Blocks.Add(table);
    }

    /// <summary>
    /// Builds a totals grid of label/value pairs, two pairs per row, with the labels shaded. The
    /// column weights 1.8, 1.1, 1.8 and 1.1 give labels more room than amounts. Six items give
    /// three full rows. Three items, as in the restaurant layout, give one full row and one row
    /// whose second pair is padding.
    /// </summary>
    internal static void AddTotalsTable(FlowDocument doc, params (string Label, string Value)[] items)
    {
        var table = new Table
        {
            CellSpacing = 0,
            Margin = new Thickness(0, 8, 0, 0)
        };

        table.Columns.Add(new TableColumn { Width = new GridLength(1.8, GridUnitType.Star) });
        table.Columns.Add(new TableColumn { Width = new GridLength(1.1, GridUnitType.Star) });
        table.Columns.Add(new TableColumn { Width = new GridLength(1.8, GridUnitType.Star) });
        table.Columns.Add(new TableColumn { Width = new GridLength(1.1, GridUnitType.Star) });

        var group = new TableRowGroup();
        // Steps two items at a time, so i indexes the first pair of each row.
        for (var i = 0; i < items.Length; i += 2)
        {
            var row = new TableRow();
            var left = items[i];
            AddCell(row, left.Label, bold: true, shaded: true);
            AddCell(row, left.Value);

            // An odd item count leaves the last row half full. The padding cells keep four cells
            // in every row and render as "-" through AddCell.
            if (i + 1 < items.Length)
            {
                var right = items[i + 1];
                AddCell(row, right.Label, bold: true, shaded: true);
                AddCell(row, right.Value);
            }
            else
            {
                AddCell(row, string.Empty, bold: true, shaded: true);
                AddCell(row, string.Empty);
            }

            group.Rows.Add(row);
        }

        table.RowGroups.Add(group);
        doc.Blocks.Add(table);
    }

    /// <summary>
    /// Builds a two-row summary: a shaded row of labels above a row of values, with one equal
    /// column per item. Labels and values sit in separate row groups but share the table's columns.
    /// </summary>
    private static void AddSummarySingleRow(FlowDocument doc, params (string Label, string Value)[] items)
    {
        var table = new Table
        {
            CellSpacing = 0,
            Margin = new Thickness(0, 6, 0, 0)
        };

        foreach (var _ in items)
        {
            table.Columns.Add(new TableColumn());
        }

        var headerGroup = new TableRowGroup();
        var headerRow = new TableRow();
        foreach (var item in items)
        {
            AddCell(headerRow, item.Label, bold: true, shaded: true);
        }
        headerGroup.Rows.Add(headerRow);
        table.RowGroups.Add(headerGroup);

        var valueGroup = new TableRowGroup();
        var valueRow = new TableRow();
        foreach (var item in items)
        {
            AddCell(valueRow, item.Value);
        }
        valueGroup.Rows.Add(valueRow);
        table.RowGroups.Add(valueGroup);

        doc.Blocks.Add(table);
    }

    /// <summary>
    /// A label/value grid with two pairs per row, like AddTotalsTable but without shading. Columns
    /// have fixed widths of 180 units for labels and 320 for values instead of proportional ones.
    /// Ten items give five rows and four items give two. Blank values reach AddCell unchanged and
    /// print as "-".
    /// </summary>
    private static void AddInfoTable(FlowDocument doc, params (string Label, string Value)[] items)
    {
        var mainTable = new Table
        {
            CellSpacing = 0,
            Margin = new Thickness(0, 0, 0, 8)
        };

        mainTable.Columns.Add(new TableColumn { Width = new GridLength(180) });
        mainTable.Columns.Add(new TableColumn { Width = new GridLength(320) });
        mainTable.Columns.Add(new TableColumn { Width = new GridLength(180) });
        mainTable.Columns.Add(new TableColumn { Width = new GridLength(320) });

        var group = new TableRowGroup();
        for (var i = 0; i < items.Length; i += 2)
        {
            var row = new TableRow();
            AddCell(row, items[i].Label, bold: true);
            AddCell(row, items[i].Value);

            if (i + 1 < items.Length)
            {
                AddCell(row, items[i + 1].Label, bold: true);
                AddCell(row, items[i + 1].Value);
            }
            else
            {
                AddCell(row, string.Empty, bold: true);
                AddCell(row, string.Empty);
            }

            group.Rows.Add(row);
        }

        mainTable.RowGroups.Add(group);
        doc.Blocks.Add(mainTable);
    }

    /// <summary>
    /// A general lines table, also used by other print services: one shaded header row, then one
    /// row per string array, with cells in array order. Columns are created from the header count
    /// only, so each row array is expected to supply as many cells as there are headers.
    /// </summary>
    internal static void AddLinesTable(FlowDocument doc, string[] headers, IEnumerable<string[]> rows)
    {
        var table = new Table
        {
            CellSpacing = 0,
            Margin = new Thickness(0, 0, 0, 8)
        };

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
        // rows is enumerated once, here, and that is when the callers' Select projections actually
        // run.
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
    /// Each non-blank line becomes its own semibold paragraph. Blank lines are skipped rather than
    /// printed as dashes.
    /// </summary>
    private static void AddTotals(FlowDocument doc, params string[] lines)
    {
        foreach (var line in lines.Where(line => !string.IsNullOrWhiteSpace(line)))
        {
            doc.Blocks.Add(new Paragraph(new Run(line))
            {
                Margin = new Thickness(0, 0, 0, 3),
                FontWeight = FontWeights.SemiBold
            });
        }
    }

    /// <summary>
    /// Every table cell in this file goes through here except the restaurant invoice-number cell.
    /// Null or whitespace text becomes "-", so padding cells and missing values are visibly marked.
    /// shaded selects the grey background used for headers and labels. All cells are centred and
    /// have a thin black border.
    /// </summary>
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
    /// The beginning-inventory layout: header info, optional notes, item lines, then a
    /// label-over-value summary. The summary's count, quantity and cost come from the record's own
    /// totals, not from sums over the lines.
    /// </summary>
    private static FlowDocument BuildBeginningInventoryDocument(BeginningInventoryRecord record, string printMode)
    {
        var document = CreateVoucherLikeDocument("أصناف بداية فترة", printMode);

        AddThreeInfoCells(document,
            ("تاريخ الحركة", record.MovementDate.ToString("yyyy/MM/dd")),
            ("كود السند", record.VoucherCode),
            ("المخزن", record.StoreAccountName));
        AddNotesRow(document, record.Notes);
        AddLinesTable(document,
            new[] { "الصنف", "الوحدة", "الكمية", "التكلفة", "الإجمالي" },
            record.Lines.Select(line => new[]
            {
                line.DisplayArabicName,
                line.UnitName,
                line.Quantity.ToString("N2"),
                line.Cost.ToString("N2"),
                line.Total.ToString("N2")
            }));

        AddSummarySingleRow(document,
            ("عدد الأصناف", record.ItemsCount.ToString()),
            ("إجمالي الكمية", record.TotalQuantity.ToString("N2")),
            ("إجمالي التكلفة", record.TotalCost.ToString("N2")));

        return document;
    }

    /// <summary>
    /// When the template saved for the purchase key is 'شكل 10', the shape-10 layout is used.
    /// Otherwise a voucher-like layout is built with two labelled info rows, the lines and a
    /// six-item totals grid.
    /// </summary>
    private static FlowDocument BuildPurchaseInvoiceDocument(PurchaseInvoiceRecord record, string printMode)
    {
        if (IsSelectedShape("purchase", printMode, "شكل 10"))
        {
            return BuildPurchaseInvoiceShape10Document(record, printMode);
        }

        var document = CreateVoucherLikeDocument("فاتورة مشتريات", printMode);

        AddWeightedInfoRow(document,
            ("تاريخ الحركة", record.MovementDate.ToString("yyyy/MM/dd"), 1),
            ("كود السند", record.VoucherCode, 1),
            ("الخزينة", EmptyAsDash(record.CashAccountName), 1),
            ("المخزن", EmptyAsDash(record.StoreAccountName), 1));
        // Notes get weight 2.2 against about 1 for the other fields, so a long note takes about
        // half the row (2.2 of 4.3).
        AddWeightedInfoRow(document,
            ("المورد", EmptyAsDash(record.SupplierName), 1.1),
            ("رقم المرجع", EmptyAsDash(record.ReferenceNumber), 1),
            ("ملاحظات", EmptyAsDash(record.Notes), 2.2));
        // The last column shows NetAfterTax for each line.
        AddLinesTable(document,
            new[] { "الصنف", "الوحدة", "الكمية", "التكلفة", "الإجمالي" },
            record.Lines.Select(line => new[]
            {
                line.DisplayArabicName,
                line.UnitName,
                line.Quantity.ToString("N2"),
                line.Cost.ToString("N2"),
                line.NetAfterTax.ToString("N2")
            }));

        // Six items fill three rows of two pairs each.
        AddTotalsTable(document,
            ("إجمالي التكلفة", record.TotalCost.ToString("N2")),
            ("إجمالي الخصم", record.TotalDiscount.ToString("N2")),
            ("إجمالي الضريبة", record.TotalTax.ToString("N2")),
            ("صافي الفاتورة", record.NetInvoice.ToString("N2")),
            ("المدفوع", record.PaidAmount.ToString("N2")),
            ("المتبقي", record.RemainingAmount.ToString("N2")));

        return document;
    }

    /// <summary>
    /// The return layouts use the simpler CreateDocument shell and the fixed-width info table.
    /// </summary>
    private static FlowDocument BuildPurchaseReturnDocument(PurchaseReturnRecord record, string printMode)
    {
        var document = CreateDocument("مرتجع مشتريات", printMode);

        // Ten items give five rows of two pairs. Cash account, cost centre and notes are dashed
        // explicitly, and blank values of the other fields also print "-" through AddCell.
        AddInfoTable(document,
            ("كود السند", record.VoucherCode),
            ("كود القيد", record.EntryCode),
            ("تاريخ الحركة", record.MovementDate.ToString("yyyy/MM/dd")),
            ("فاتورة الأصل", record.OriginalVoucherCode),
            ("المورد", record.SupplierName),
            ("المخزن", record.StoreAccountName),
            ("الخزينة", EmptyAsDash(record.CashAccountName)),
            ("حالة الدفع", record.ReturnPaymentStatus),
            ("مركز التكلفة", EmptyAsDash(record.CostCenterName)),
            ("الملاحظات", EmptyAsDash(record.Notes)));

        AddLinesTable(document,
            new[] { "الصنف", "الوحدة", "الكمية", "التكلفة", "الضريبة", "الإجمالي" },
            record.Lines.Select(line => new[]
            {
                line.DisplayArabicName,
                line.UnitName,
                line.ReturnedQuantity.ToString("N2"),
                line.Cost.ToString("N2"),
                line.TaxAmount.ToString("N2"),
                line.ReturnLineTotal.ToString("N2")
            }));

        // The before-tax total is summed from the lines here, while the other totals come from
        // record fields.
        AddTotals(document,
            $"إجمالي الخصم: {record.TotalDiscount:N2}",
            $"إجمالي ما قبل الضريبة: {record.Lines.Sum(x => x.BeforeTaxTotal):N2}",
            $"إجمالي الضريبة: {record.TotalTax:N2}",
            $"إجمالي المرتجع: {record.TotalReturnAmount:N2}");

        return document;
    }

    /// <summary>
    /// Chooses among the sales layouts, and the order of checks matters. A restaurant order whose
    /// template is 'شكل 2' wins first, then 'شكل 10' for the computed template key, and otherwise
    /// the default layout is built.
    /// </summary>
    private static FlowDocument BuildSalesInvoiceDocument(SalesInvoiceRecord record, string printMode)
    {
        // A blank invoice type defaults to the sales title. The type is trimmed and compared
        // ignoring case, and any type that is not recognised also prints under the sales title.
        var invoiceType = string.IsNullOrWhiteSpace(record.InvoiceType) ? "فاتورة مبيعات" : record.InvoiceType.Trim();
        var isQuotation = string.Equals(invoiceType, "عرض سعر", StringComparison.OrdinalIgnoreCase);
        var isTemporary = string.Equals(invoiceType, "فاتورة مؤقتة", StringComparison.OrdinalIgnoreCase);
        var invoiceTitle = isQuotation ? "عرض سعر" : isTemporary ? "فاتورة مؤقتة" : "فاتورة مبيعات";
        var isRestaurant = !string.IsNullOrWhiteSpace(record.RestaurantOrderMode);
        // Quotation takes precedence over restaurant when choosing the template key. Example: a
        // quotation with RestaurantOrderMode set looks up "quotation-80" or "quotation-a4". If
        // that template is 'شكل 2', the restaurant layout is still used, because isRestaurant is
        // true.
        var shapeKey = isQuotation ? "quotation" : isRestaurant ? "restaurant" : "sales";

        if (isRestaurant && IsSelectedShape(shapeKey, printMode, "شكل 2"))
        {
            return BuildRestaurantInvoiceShape2Document(record, printMode);
        }

        if (IsSelectedShape(shapeKey, printMode, "شكل 10"))
        {
            return BuildSalesInvoiceShape10Document(record, printMode, invoiceTitle);
        }

        var document = CreateVoucherLikeDocument(invoiceTitle, printMode);
        // Customer details are loaded only for delivery invoices, using the first customer whose
        // Id equals CustomerId. When none is found, no phone/address row is printed.
        var customer = record.IsDelivery
            ? Store.LoadList<CustomerRecord>("customers.json").FirstOrDefault(x => x.Id == record.CustomerId)
            : null;
        var is80 = string.Equals(printMode, "80mm", StringComparison.OrdinalIgnoreCase);
        // For a quotation whose quotation template is 'شكل 2', the lines show pre-tax amounts and
        // a notice paragraph replaces the totals grid.
        var showQuotationLikeShape2 = IsQuotationShape2(record, printMode);

        // Receipts split the header into short rows so it fits the narrow page. A4 keeps all the
        // header values on one weighted row.
        if (is80)
        {
            AddValueOnlyCells(document,
                record.MovementDate.ToString("yyyy/MM/dd"),
                record.VoucherCode,
                EmptyAsDash(record.Time));
            // Phone and address are interpolated as they are, so a blank phone prints the label
            // with nothing after it instead of a dash.
            if (customer != null)
            {
                AddValueOnlyRow(document,
                    ($"الهاتف: {customer.Phone}", 1),
                    ($"العنوان: {customer.Address}", 2));
            }

            AddValueOnlyRow(document, (EmptyAsDash(record.CustomerName), 1.6), (EmptyAsDash(record.PaymentStatus), 1));
        }
        else
        {
            AddValueOnlyRow(document,
                (record.VoucherCode, 1),
                (record.MovementDate.ToString("yyyy/MM/dd"), 1),
                (EmptyAsDash(record.Time), 0.9),
                (EmptyAsDash(record.CustomerName), 1.4),
                (EmptyAsDash(record.PaymentStatus), 1));
        }
        AddNotesRow(document, record.Notes);

        if (showQuotationLikeShape2)
        {
            // Receipt tables drop the unit column to fit the 255-unit width, and their numbers use
            // compact formatting, so 3.00 prints as 3.
            AddLinesTable(document,
                is80
                    ? new[] { "الصنف", "الكمية", "السعر", "الإجمالي" }
                    : new[] { "الصنف", "الوحدة", "الكمية", "السعر", "الإجمالي" },
                record.Lines.Select(line => is80
                    ? new[]
                    {
                        line.DisplayArabicName,
                        FormatCompactDecimal(line.Quantity),
                        FormatCompactDecimal(line.Cost),
                        FormatCompactDecimal(line.NetBeforeTax)
                    }
                    : new[]
                    {
                        line.DisplayArabicName,
                        line.UnitName,
                        line.Quantity.ToString("N2"),
                        line.Cost.ToString("N2"),
                        line.NetBeforeTax.ToString("N2")
                    }));

            // The notice uses a fixed size of 15 in both modes, larger than the 80mm body font.
            document.Blocks.Add(new Paragraph(new Run("السعر غير شامل الضريبة"))
            {
                FontWeight = FontWeights.Bold,
                FontSize = 15,
                TextAlignment = TextAlignment.Right,
                Margin = new Thickness(0, 12, 0, 0)
            });
        }
        else
        {
            // Lines that are not quotation-shape-2 show NetAfterTax, and the A4 table adds tax as
            // a sixth column.
            AddLinesTable(document,
                is80
                    ? new[] { "الصنف", "الكمية", "السعر", "الإجمالي" }
                    : new[] { "الصنف", "الوحدة", "الكمية", "السعر", "الضريبة", "الإجمالي" },
                record.Lines.Select(line => is80
                    ? new[]
                    {
                        line.DisplayArabicName,
                        FormatCompactDecimal(line.Quantity),
                        FormatCompactDecimal(line.Cost),
                        FormatCompactDecimal(line.NetAfterTax)
                    }
                    : new[]
                    {
                        line.DisplayArabicName,
                        line.UnitName,
                        line.Quantity.ToString("N2"),
                        line.Cost.ToString("N2"),
                        line.TaxAmount.ToString("N2"),
                        line.NetAfterTax.ToString("N2")
                    }));

            // Receipts use compact numbers and A4 uses two decimals with grouping. The six items
            // form three rows.
            AddTotalsTable(document,
                ("إجمالي التكلفة", is80 ? FormatCompactDecimal(record.TotalCost) : record.TotalCost.ToString("N2")),
                ("إجمالي الخصم", is80 ? FormatCompactDecimal(record.TotalDiscount) : record.TotalDiscount.ToString("N2")),
                ("إجمالي الضريبة", is80 ? FormatCompactDecimal(record.TotalTax) : record.TotalTax.ToString("N2")),
                ("صافي الفاتورة", is80 ? FormatCompactDecimal(record.NetInvoice) : record.NetInvoice.ToString("N2")),
                ("المدفوع", is80 ? FormatCompactDecimal(record.PaidAmount) : record.PaidAmount.ToString("N2")),
                ("المتبقي", is80 ? FormatCompactDecimal(record.RemainingAmount) : record.RemainingAmount.ToString("N2")));
        }

        return document;
    }

    /// <summary>
    /// The restaurant receipt layout. It takes the voucher-like shell only for its page setup and
    /// font, then clears its blocks. That removes the standard header, which is replaced by a
    /// centred logo, the company name and a boxed invoice number.
    /// </summary>
    private static FlowDocument BuildRestaurantInvoiceShape2Document(SalesInvoiceRecord record, string printMode)
    {
        var defaults = new DefaultDataSettingsService().Load();
        var document = CreateVoucherLikeDocument(string.Empty, printMode);
        document.Blocks.Clear();
        var is80 = string.Equals(printMode, "80mm", StringComparison.OrdinalIgnoreCase);

        // The logo box here is wider than it is tall (62×42 or 110×70), and Stretch.Uniform keeps
        // the image's aspect ratio inside it.
        var logo = TryLoadLogo(defaults.Company.LogoPath, is80 ? 62 : 110, is80 ? 42 : 70);
        if (logo != null)
        {
            var logoContainer = new BlockUIContainer(logo)
            {
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 0, 0, 4)
            };
            document.Blocks.Add(logoContainer);
        }

        // Falls back to a fixed literal when the Arabic name is blank, never to the English name.
        document.Blocks.Add(new Paragraph(new Run(string.IsNullOrWhiteSpace(defaults.Company.ArabicName) ? "اسم الشركة" : defaults.Company.ArabicName))
        {
            TextAlignment = TextAlignment.Center,
            FontWeight = FontWeights.Bold,
            FontSize = is80 ? 15 : 22,
            Margin = new Thickness(0, 0, 0, 7)
        });

        // This single bordered cell is built directly rather than through AddCell, so it has no
        // grey shading, a thicker 1-unit border and no dash substitution.
        var invoiceNumberTable = new Table
        {
            CellSpacing = 0,
            Margin = new Thickness(0, 0, 0, 7)
        };
        invoiceNumberTable.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
        var invoiceNumberGroup = new TableRowGroup();
        var invoiceNumberRow = new TableRow();
        invoiceNumberRow.Cells.Add(new TableCell(new Paragraph(new Run($"رقم الفاتورة : {record.VoucherCode}"))
        {
            TextAlignment = TextAlignment.Center,
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(3)
        })
        {
            BorderBrush = System.Windows.Media.Brushes.Black,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(5)
        });
        invoiceNumberGroup.Rows.Add(invoiceNumberRow);
        invoiceNumberTable.RowGroups.Add(invoiceNumberGroup);
        document.Blocks.Add(invoiceNumberTable);

        AddValueOnlyCells(document,
            $"التاريخ : {record.MovementDate:yyyy/MM/dd}",
            $"الوقت : {EmptyAsDash(record.Time)}");

        // Table and shift numbers are not record fields. They are read from labelled lines inside
        // Notes, so they appear only when the notes contain lines starting with those prefixes;
        // otherwise they print "-".
        var tableNumber = ExtractNoteValue(record.Notes, "رقم الطاولة:");
        var shiftNumber = ExtractNoteValue(record.Notes, "رقم الوردية:");
        AddValueOnlyCells(document,
            $"رقم الطاولة : {EmptyAsDash(tableNumber)}",
            $"رقم الوردية : {EmptyAsDash(shiftNumber)}");

        // Receipt lines keep only the name, quantity and after-tax total. A4 adds unit and price
        // but has no tax column.
        AddLinesTable(document,
            is80
                ? new[] { "الصنف", "الكمية", "الإجمالي" }
                : new[] { "الصنف", "الوحدة", "الكمية", "السعر", "الإجمالي" },
            record.Lines.Select(line => is80
                ? new[]
                {
                    line.DisplayArabicName,
                    FormatCompactDecimal(line.Quantity),
                    FormatCompactDecimal(line.NetAfterTax)
                }
                : new[]
                {
                    line.DisplayArabicName,
                    line.UnitName,
                    line.Quantity.ToString("N2"),
                    line.Cost.ToString("N2"),
                    line.NetAfterTax.ToString("N2")
                }));

        // Three items: the first row pairs the pre-tax line sum with the hall service amount, and
        // the second shows NetInvoice next to a dashed padding pair.
        AddTotalsTable(document,
            ("الإجمالي", is80 ? FormatCompactDecimal(record.Lines.Sum(x => x.NetBeforeTax)) : record.Lines.Sum(x => x.NetBeforeTax).ToString("N2")),
            ("خدمة الصالة", is80 ? FormatCompactDecimal(record.HallServiceAmount) : record.HallServiceAmount.ToString("N2")),
            ("الصافي", is80 ? FormatCompactDecimal(record.NetInvoice) : record.NetInvoice.ToString("N2")));

        return document;
    }

    /// <summary>
    /// Returns the text after prefix on the first note line that starts with it, ignoring leading
    /// spaces and case. Example: notes "x\r\n  رقم الطاولة: 12 " with that prefix give "12". When
    /// no line matches, or notes is null, it returns an empty string.
    /// </summary>
    private static string ExtractNoteValue(string? notes, string prefix)
    {
        // Splits on both CRLF and LF line endings, and RemoveEmptyEntries drops empty lines.
        var lines = (notes ?? string.Empty).Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
        var line = lines.FirstOrDefault(x => x.TrimStart().StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
        // The Trim before Substring removes the leading spaces that TrimStart skipped during the
        // match, so prefix.Length points just past the prefix.
        return line?.Trim().Substring(prefix.Length).Trim() ?? string.Empty;
    }

    /// <summary>
    /// Checks whether the template saved for templateType at this paper size has the given shape.
    /// The key is templateType plus "-80" or "-a4", for example "sales-a4". Key and shape are
    /// compared ignoring case, and the stored shape is trimmed. Any exception while loading
    /// settings gives false, so the default layout is used.
    /// </summary>
    private static bool IsSelectedShape(string templateType, string printMode, string shape)
    {
        try
        {
            // Any mode other than 80mm, in any letter case, is treated as A4.
            var size = string.Equals(printMode, "80mm", StringComparison.OrdinalIgnoreCase) ? "80" : "a4";
            var key = $"{templateType}-{size}";
            var defaults = new DefaultDataSettingsService().Load();
            var selected = defaults.Printing.Templates.FirstOrDefault(x => string.Equals(x.Key, key, StringComparison.OrdinalIgnoreCase))?.SelectedShape;
            return string.Equals(selected?.Trim(), shape, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The shell for the 'شكل 10' layouts. It has its own page setup, with a fixed A4 font size of
    /// 12 that ignores the configured size and wider margins, then a three-column header and a grey
    /// rule. Unlike the other shells, it takes the company defaults from its caller.
    /// </summary>
    private static FlowDocument CreateShape10Document(string title, string printMode, CompanyDefaults company)
    {
        var is80 = string.Equals(printMode, "80mm", StringComparison.OrdinalIgnoreCase);
        var document = new FlowDocument
        {
            FontFamily = new System.Windows.Media.FontFamily(string.IsNullOrWhiteSpace(company.FontFamily) ? "Segoe UI" : company.FontFamily),
            FontSize = is80 ? 8.5 : 12,
            FlowDirection = FlowDirection.RightToLeft,
            PageWidth = is80 ? 255.0 : 794.0,
            PageHeight = is80 ? 2000.0 : 1123.0,
            PagePadding = is80 ? new Thickness(6, 4, 6, 4) : new Thickness(38, 30, 38, 28),
            ColumnWidth = double.PositiveInfinity,
            Foreground = System.Windows.Media.Brushes.Black,
            Background = System.Windows.Media.Brushes.White
        };

        // The grid is left-to-right, so the logo column sits at the left and the contact column at
        // the right. The star weights 1.3, 1.2 and 1.3 make the title column slightly narrower
        // than the sides.
        var header = new Grid { FlowDirection = System.Windows.FlowDirection.LeftToRight, Margin = new Thickness(0, 0, 0, 6) };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.3, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.2, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.3, GridUnitType.Star) });

        var left = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Vertical,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left
        };
        // When no logo loads, the left column shows the company name instead, so the name then
        // appears in both side columns.
        var logo = TryLoadLogo(company.LogoPath, is80 ? 42 : 96, is80 ? 26 : 58);
        if (logo != null)
        {
            left.Children.Add(logo);
        }
        else
        {
            left.Children.Add(new TextBlock
            {
                Text = ResolveCompanyDisplayName(company),
                FontSize = is80 ? 10 : 18,
                FontWeight = FontWeights.Bold,
                FlowDirection = System.Windows.FlowDirection.LeftToRight,
                TextAlignment = TextAlignment.Left
            });
        }
        Grid.SetColumn(left, 0);
        header.Children.Add(left);

        // The bordered title is aligned to the bottom of the header row. MinWidth stops a short
        // title's box from shrinking below 115 or 260 units.
        var titleBorder = new Border
        {
            BorderBrush = System.Windows.Media.Brushes.Gray,
            BorderThickness = new Thickness(1),
            Padding = is80 ? new Thickness(4, 2, 4, 2) : new Thickness(18, 5, 18, 5),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Bottom,
            MinWidth = is80 ? 115 : 260,
            Child = new TextBlock
            {
                Text = title,
                FontWeight = FontWeights.Bold,
                FontSize = is80 ? 9 : 16,
                TextAlignment = TextAlignment.Center,
                FlowDirection = System.Windows.FlowDirection.RightToLeft
            }
        };
        Grid.SetColumn(titleBorder, 1);
        header.Children.Add(titleBorder);

        var right = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Vertical,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            VerticalAlignment = System.Windows.VerticalAlignment.Top,
            FlowDirection = System.Windows.FlowDirection.RightToLeft
        };
        right.Children.Add(new TextBlock
        {
            Text = ResolveCompanyDisplayName(company),
            FontSize = is80 ? 9 : 14,
            FontWeight = FontWeights.Bold,
            TextAlignment = TextAlignment.Right
        });
        // Phone1 is preferred, Phone2 is used when Phone1 is blank, and the phone line is left out
        // when both are blank.
        var phone = string.IsNullOrWhiteSpace(company.Phone1) ? company.Phone2 : company.Phone1;
        if (!string.IsNullOrWhiteSpace(phone))
        {
            right.Children.Add(new TextBlock
            {
                Text = phone,
                FontSize = is80 ? 8 : 13,
                FontWeight = FontWeights.Bold,
                TextAlignment = TextAlignment.Right,
                Margin = new Thickness(0, 4, 0, 0)
            });
        }
        Grid.SetColumn(right, 2);
        header.Children.Add(right);

        document.Blocks.Add(new BlockUIContainer(header));
        // An empty border with only a top edge draws the horizontal rule between header and body.
        document.Blocks.Add(new BlockUIContainer(new Border
        {
            BorderBrush = System.Windows.Media.Brushes.Gray,
            BorderThickness = new Thickness(0, 1, 0, 0),
            Margin = new Thickness(0, 0, 0, 8)
        }));
        return document;
    }

    /// <summary>
    /// An info grid of three equal columns filled in flow order, three items per row. Nine items
    /// give three full rows, while eight would leave one padding cell printed as "-". Values are
    /// dashed before formatting, so a blank value reads "Label: -".
    /// </summary>
    private static void AddShape10InfoGrid(FlowDocument doc, params (string Label, string Value)[] items)
    {
        var table = new Table
        {
            CellSpacing = 0,
            Margin = new Thickness(0, 0, 0, 8)
        };
        table.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
        table.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
        table.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });

        var group = new TableRowGroup();
        // i advances by three, and c picks each of the three cells in the current row.
        for (var i = 0; i < items.Length; i += 3)
        {
            var row = new TableRow();
            for (var c = 0; c < 3; c++)
            {
                var index = i + c;
                if (index < items.Length)
                {
                    var item = items[index];
                    AddCell(row, $"{item.Label}: {EmptyAsDash(item.Value)}", bold: true);
                }
                else
                {
                    AddCell(row, string.Empty);
                }
            }
            group.Rows.Add(row);
        }
        table.RowGroups.Add(group);
        doc.Blocks.Add(table);
    }

    /// <summary>
    /// The lines table for shape 10. Exactly six headers get fixed weights that give the item-name
    /// column 2.4 shares. Any other header count gets equal columns.
    /// </summary>
    private static void AddShape10LinesTable(FlowDocument doc, string[] headers, IEnumerable<string[]> rows)
    {
        var table = new Table
        {
            CellSpacing = 0,
            Margin = new Thickness(0, 0, 0, 8)
        };

        var widths = headers.Length == 6
            ? new double[] { 2.4, 1, 1, 1, 0.9, 1.1 }
            : Enumerable.Repeat(1d, headers.Length).ToArray();
        foreach (var width in widths)
        {
            table.Columns.Add(new TableColumn { Width = new GridLength(width, GridUnitType.Star) });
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
    /// Each total gets its own row: the bold value, the shaded label, then two empty cells that
    /// AddCell prints as "-". The column weights 1.1, 1.4, 0.7 and 1.2 size those four cells in
    /// order.
    /// </summary>
    private static void AddShape10TotalsAndAccount(FlowDocument doc, params (string Label, string Value)[] totals)
    {
        var table = new Table
        {
            CellSpacing = 0,
            Margin = new Thickness(0, 0, 0, 10)
        };
        table.Columns.Add(new TableColumn { Width = new GridLength(1.1, GridUnitType.Star) });
        table.Columns.Add(new TableColumn { Width = new GridLength(1.4, GridUnitType.Star) });
        table.Columns.Add(new TableColumn { Width = new GridLength(0.7, GridUnitType.Star) });
        table.Columns.Add(new TableColumn { Width = new GridLength(1.2, GridUnitType.Star) });

        var group = new TableRowGroup();
        foreach (var total in totals)
        {
            var row = new TableRow();
            AddCell(row, EmptyAsDash(total.Value), bold: true);
            AddCell(row, total.Label, bold: true, shaded: true);
            AddCell(row, string.Empty);
            AddCell(row, string.Empty);
            group.Rows.Add(row);
        }
        table.RowGroups.Add(group);
        doc.Blocks.Add(table);
    }

    /// <summary>
    /// A signature block of three equal columns, each a bold label above a dotted line. The grid
    /// flows right to left, so the first label sits in the rightmost column.
    /// </summary>
    private static void AddShape10Signatures(FlowDocument doc)
    {
        var grid = new Grid
        {
            FlowDirection = System.Windows.FlowDirection.RightToLeft,
            Margin = new Thickness(0, 14, 0, 0)
        };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var labels = new[] { "إعداد", "المراجع", "المستلم" };
        for (var i = 0; i < labels.Length; i++)
        {
            var box = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Vertical,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                Margin = new Thickness(10, 0, 10, 0)
            };
            box.Children.Add(new TextBlock
            {
                Text = labels[i],
                FontWeight = FontWeights.Bold,
                TextAlignment = TextAlignment.Center
            });
            box.Children.Add(new TextBlock
            {
                Text = ".................................",
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 16, 0, 0)
            });
            Grid.SetColumn(box, i);
            grid.Children.Add(box);
        }

        doc.Blocks.Add(new BlockUIContainer(grid));
    }

    /// <summary>
    /// The purchase 'شكل 10' layout. Account type, loading price and additions are fixed literals
    /// rather than record values.
    /// </summary>
    private static FlowDocument BuildPurchaseInvoiceShape10Document(PurchaseInvoiceRecord record, string printMode)
    {
        var defaults = new DefaultDataSettingsService().Load();
        var document = CreateShape10Document("فاتورة مشتريات", printMode, defaults.Company);
        AddShape10InfoGrid(document,
            ("التاريخ", record.MovementDate.ToString("yyyy/MM/dd")),
            ("رقم الفاتورة", record.VoucherCode),
            ("نوع الحساب", "أجل"),
            ("الحساب", record.SupplierName),
            ("المخزن", record.StoreAccountName),
            ("سعر التحميل", "1"),
            ("رقم المرجع", record.ReferenceNumber),
            ("حالة الدفع", record.PaymentStatus),
            ("الوقت", EmptyAsDash(record.Time)));
        // Six headers are passed, so the weighted column widths apply.
        AddShape10LinesTable(document,
            new[] { "اسم الصنف", "الوحدة", "الكمية", "السعر", "الضريبة", "الإجمالي" },
            record.Lines.Select(line => new[]
            {
                line.DisplayArabicName, line.UnitName, FormatCompactDecimal(line.Quantity), FormatCompactDecimal(line.Cost),
                FormatCompactDecimal(line.TaxAmount), FormatCompactDecimal(line.NetAfterTax)
            }));
        AddShape10TotalsAndAccount(document,
            ("إجمالي الفاتورة", FormatCompactDecimal(record.NetInvoice)),
            ("إجمالي الخصم", FormatCompactDecimal(record.TotalDiscount)),
            ("إجمالي الإضافة", "0"),
            ("ضريبة القيمة المضافة", FormatCompactDecimal(record.TotalTax)),
            ("صافي الفاتورة", FormatCompactDecimal(record.NetInvoice)),
            ("المدفوع", FormatCompactDecimal(record.PaidAmount)),
            ("الباقي", FormatCompactDecimal(record.RemainingAmount)));
        AddShape10Signatures(document);
        return document;
    }

    /// <summary>
    /// The sales and quotation 'شكل 10' layout. A quotation is recognised from the title passed in.
    /// It then shows line discounts instead of tax and pre-tax amounts, prints zero tax and zero
    /// paid, and uses the pre-tax line sum for the total, net and remaining.
    /// </summary>
    private static FlowDocument BuildSalesInvoiceShape10Document(SalesInvoiceRecord record, string printMode, string title)
    {
        var defaults = new DefaultDataSettingsService().Load();
        var document = CreateShape10Document(title, printMode, defaults.Company);
        // Account type shows PaymentStatus, or a fixed literal when that is blank. The loading
        // price is always the literal "1".
        AddShape10InfoGrid(document,
            ("التاريخ", record.MovementDate.ToString("yyyy/MM/dd")),
            ("رقم الفاتورة", record.VoucherCode),
            ("نوع الحساب", string.IsNullOrWhiteSpace(record.PaymentStatus) ? "أجل" : record.PaymentStatus),
            ("الحساب", record.CustomerName),
            ("المخزن", record.StoreAccountName),
            ("سعر التحميل", "1"),
            ("رقم المرجع", record.ReferenceNumber),
            ("المندوب", record.SalesRepresentativeName),
            ("الوقت", EmptyAsDash(record.Time)));
        // The title is trimmed and compared ignoring case, so only a title equal to the quotation
        // literal switches the columns and totals.
        var isQuotation = string.Equals(title.Trim(), "عرض سعر", StringComparison.OrdinalIgnoreCase);
        AddShape10LinesTable(document,
            isQuotation
                ? new[] { "اسم الصنف", "الوحدة", "الكمية", "السعر", "الخصم", "الإجمالي" }
                : new[] { "اسم الصنف", "الوحدة", "الكمية", "السعر", "الضريبة", "الإجمالي" },
            record.Lines.Select(line => new[]
            {
                line.DisplayArabicName, line.UnitName, FormatCompactDecimal(line.Quantity), FormatCompactDecimal(line.Cost),
                FormatCompactDecimal(isQuotation ? line.LineDiscount : line.TaxAmount), FormatCompactDecimal(isQuotation ? line.NetBeforeTax : line.NetAfterTax)
            }));
        // Delivery value is shown as the additions figure. Example: a quotation with two lines
        // whose NetBeforeTax are 40 and 60 prints 100 for the invoice total, the net and the
        // remaining, and 0 for tax and paid.
        AddShape10TotalsAndAccount(document,
            ("إجمالي الفاتورة", FormatCompactDecimal(isQuotation ? record.Lines.Sum(x => x.NetBeforeTax) : record.NetInvoice)),
            ("إجمالي الخصم", FormatCompactDecimal(record.TotalDiscount)),
            ("إجمالي الإضافة", FormatCompactDecimal(record.DeliveryValue)),
            ("ضريبة القيمة المضافة", isQuotation ? "0" : FormatCompactDecimal(record.TotalTax)),
            ("صافي الفاتورة", FormatCompactDecimal(isQuotation ? record.Lines.Sum(x => x.NetBeforeTax) : record.NetInvoice)),
            ("المدفوع", isQuotation ? "0" : FormatCompactDecimal(record.PaidAmount)),
            ("الباقي", isQuotation ? FormatCompactDecimal(record.Lines.Sum(x => x.NetBeforeTax)) : FormatCompactDecimal(record.RemainingAmount)));
        AddShape10Signatures(document);

        return document;
    }

    /// <summary>
    /// True only for a quotation whose quotation template for this paper size has 'شكل 2'. It does
    /// the same settings lookup as IsSelectedShape but with the quotation key, and any failure
    /// while loading settings counts as not selected.
    /// </summary>
    private static bool IsQuotationShape2(SalesInvoiceRecord record, string printMode)
    {
        if (!string.Equals(record.InvoiceType?.Trim(), "عرض سعر", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        try
        {
            // The key follows the same paper-size rule as IsSelectedShape: anything other than
            // 80mm, in any letter case, gives the A4 key.
            var key = string.Equals(printMode, "80mm", StringComparison.OrdinalIgnoreCase) ? "quotation-80" : "quotation-a4";
            var settings = new DefaultDataSettingsService().Load();
            var selected = settings.Printing.Templates.FirstOrDefault(x => string.Equals(x.Key, key, StringComparison.OrdinalIgnoreCase))?.SelectedShape;
            return string.Equals(selected?.Trim(), "شكل 2", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The goods-permit layout, titled by PermitType using the same exact comparison as its Print
    /// overload.
    /// </summary>
    private static FlowDocument BuildItemPermitDocument(ItemPermitRecord record, string printMode)
    {
        var title = record.PermitType == "استلام" ? "إذن استلام بضاعة" : "إذن صرف بضاعة";
        var document = CreateVoucherLikeDocument(title, printMode);
        var is80 = string.Equals(printMode, "80mm", StringComparison.OrdinalIgnoreCase);

        // The receipt header uses three short cells and then partner and store. A4 puts seven
        // values on one weighted row, adding the cash account and payment status.
        if (is80)
        {
            AddValueOnlyCells(document,
                record.MovementDate.ToString("yyyy/MM/dd"),
                record.VoucherCode,
                EmptyAsDash(record.Time));
            AddValueOnlyRow(document,
                (EmptyAsDash(record.PartnerName), 1.6),
                (EmptyAsDash(record.StoreAccountName), 1));
        }
        else
        {
            AddValueOnlyRow(document,
                (record.VoucherCode, 1),
                (record.MovementDate.ToString("yyyy/MM/dd"), 1),
                (EmptyAsDash(record.Time), 0.8),
                (EmptyAsDash(record.PartnerName), 1.4),
                (EmptyAsDash(record.StoreAccountName), 1.2),
                (EmptyAsDash(record.CashAccountName), 1.1),
                (EmptyAsDash(record.PaymentStatus), 0.8));
        }
        AddNotesRow(document, record.Notes);

        // Lines print ArabicName, and the columns mirror the sales layout: four on receipts and
        // six on A4.
        AddLinesTable(document,
            is80
                ? new[] { "الصنف", "الكمية", "السعر", "الإجمالي" }
                : new[] { "الصنف", "الوحدة", "الكمية", "السعر", "الضريبة", "الإجمالي" },
            record.Lines.Select(line => is80
                ? new[]
                {
                    line.ArabicName,
                    FormatCompactDecimal(line.Quantity),
                    FormatCompactDecimal(line.Price),
                    FormatCompactDecimal(line.Total)
                }
                : new[]
                {
                    line.ArabicName,
                    line.UnitName,
                    line.Quantity.ToString("N2"),
                    line.Price.ToString("N2"),
                    line.TaxAmount.ToString("N2"),
                    line.Total.ToString("N2")
                }));

        // The before-tax and tax totals are summed from the lines, while net, paid and remaining
        // come from record fields. Five items give three rows, the last one padded.
        AddTotalsTable(document,
            ("الإجمالي قبل الضريبة", is80 ? FormatCompactDecimal(record.Lines.Sum(x => x.TotalBeforeTax)) : record.Lines.Sum(x => x.TotalBeforeTax).ToString("N2")),
            ("إجمالي الضريبة", is80 ? FormatCompactDecimal(record.Lines.Sum(x => x.TaxAmount)) : record.Lines.Sum(x => x.TaxAmount).ToString("N2")),
            ("الصافي", is80 ? FormatCompactDecimal(record.Total) : record.Total.ToString("N2")),
            ("المدفوع", is80 ? FormatCompactDecimal(record.PaidAmount) : record.PaidAmount.ToString("N2")),
            ("المتبقي", is80 ? FormatCompactDecimal(record.RemainingAmount) : record.RemainingAmount.ToString("N2")));

        return document;
    }

    /// <summary>
    /// The sales-return layout. It has the same structure as the purchase return, with customer
    /// instead of supplier and price instead of cost.
    /// </summary>
    private static FlowDocument BuildSalesReturnDocument(SalesReturnRecord record, string printMode)
    {
        var document = CreateDocument("مرتجع مبيعات", printMode);

        AddInfoTable(document,
            ("كود السند", record.VoucherCode),
            ("كود القيد", record.EntryCode),
            ("تاريخ الحركة", record.MovementDate.ToString("yyyy/MM/dd")),
            ("فاتورة الأصل", record.OriginalVoucherCode),
            ("العميل", record.CustomerName),
            ("المخزن", record.StoreAccountName),
            ("الخزينة", EmptyAsDash(record.CashAccountName)),
            ("حالة الدفع", record.ReturnPaymentStatus),
            ("مركز التكلفة", EmptyAsDash(record.CostCenterName)),
            ("الملاحظات", EmptyAsDash(record.Notes)));

        AddLinesTable(document,
            new[] { "الصنف", "الوحدة", "الكمية", "السعر", "الضريبة", "الإجمالي" },
            record.Lines.Select(line => new[]
            {
                line.DisplayArabicName,
                line.UnitName,
                line.ReturnedQuantity.ToString("N2"),
                line.Price.ToString("N2"),
                line.TaxAmount.ToString("N2"),
                line.ReturnLineTotal.ToString("N2")
            }));

        AddTotals(document,
            $"إجمالي الخصم: {record.TotalDiscount:N2}",
            $"إجمالي ما قبل الضريبة: {record.Lines.Sum(x => x.BeforeTaxTotal):N2}",
            $"إجمالي الضريبة: {record.TotalTax:N2}",
            $"إجمالي المرتجع: {record.TotalReturnAmount:N2}");

        return document;
    }

    /// <summary>
    /// The warehouse-transfer layout. Passing four header items makes AddThreeInfoCells lay out
    /// four columns.
    /// </summary>
    private static FlowDocument BuildWarehouseTransferDocument(WarehouseTransferRecord record, string printMode)
    {
        var document = CreateVoucherLikeDocument("تحويلات المخازن", printMode);

        AddThreeInfoCells(document,
            ("تاريخ الحركة", record.MovementDate.ToString("yyyy/MM/dd")),
            ("كود السند", record.VoucherCode),
            ("من مخزن", record.FromStoreAccountName),
            ("إلى مخزن", record.ToStoreAccountName));
        AddNotesRow(document, record.Notes);
        AddLinesTable(document,
            new[] { "الصنف", "الوحدة", "الكمية", "التكلفة", "الإجمالي" },
            record.Lines.Select(line => new[]
            {
                line.DisplayArabicName,
                line.UnitName,
                line.TransferQuantityUnit.ToString("N2"),
                line.CostUnit.ToString("N2"),
                line.TotalCostUnit.ToString("N2")
            }));

        AddSummarySingleRow(document,
            ("عدد الأصناف", record.ItemsCount.ToString()),
            ("إجمالي الكمية", record.TotalTransferredQuantity.ToString("N2")),
            ("إجمالي التكلفة", record.TotalTransferredCost.ToString("N2")));

        return document;
    }

    /// <summary>
    /// The damaged-items layout. Its four info items fill two rows of the fixed-width info table.
    /// </summary>
    private static FlowDocument BuildDamagedItemsDocument(DamagedItemsRecord record, string printMode)
    {
        var document = CreateVoucherLikeDocument("تالف", printMode);

        AddInfoTable(document,
            ("تاريخ الحركة", record.MovementDate.ToString("yyyy/MM/dd")),
            ("كود السند", record.VoucherCode),
            ("المخزن", EmptyAsDash(record.StoreAccountName)),
            ("الحساب", EmptyAsDash(record.OffsetAccountName)));

        AddLinesTable(document,
            new[] { "الصنف", "الوحدة", "الكمية", "التكلفة", "الإجمالي" },
            record.Lines.Select(line => new[]
            {
                line.DisplayArabicName,
                line.UnitName,
                line.DamagedQuantityUnit.ToString("N2"),
                line.CostUnit.ToString("N2"),
                line.TotalCostUnit.ToString("N2")
            }));

        AddSummarySingleRow(document,
            ("عدد الأصناف", record.ItemsCount.ToString()),
            ("إجمالي الكمية", record.TotalDamagedQuantity.ToString("N2")),
            ("إجمالي التكلفة", record.TotalDamagedCost.ToString("N2")));

        return document;
    }

    /// <summary>
    /// The cash-transfer layout, which has no lines table. It prints code and date, optional notes
    /// and representative, the source and target cash accounts, and then the amount on its own row.
    /// </summary>
    private static FlowDocument BuildCashTransferDocument(CashTransferRecord record, string printMode)
    {
        var document = CreateVoucherLikeDocument("تحويل نقدية", printMode);

        AddWeightedInfoRow(document,
            ("كود السند", record.VoucherCode, 1),
            ("تاريخ الحركة", record.MovementDate.ToString("yyyy/MM/dd"), 1));
        // The outer checks trim the values before passing them on. AddSingleInfoRow would also
        // skip blank values by itself.
        if (!string.IsNullOrWhiteSpace(record.Notes))
        {
            AddSingleInfoRow(document, "ملاحظات", record.Notes.Trim());
        }
        if (!string.IsNullOrWhiteSpace(record.RepresentativeName))
        {
            AddSingleInfoRow(document, "المندوب", record.RepresentativeName.Trim());
        }
        AddWeightedInfoRow(document,
            ("من خزينة", EmptyAsDash(record.FromCashAccountName), 1),
            ("إلى خزينة", EmptyAsDash(record.ToCashAccountName), 1));
        // Always printed, because a formatted amount is never blank.
        AddSingleInfoRow(document, "المبلغ", record.Amount.ToString("N2"));

        return document;
    }

    /// <summary>
    /// The commercial-paper layout. The paper type is the title, and it also selects the reference
    /// label and which party rows appear.
    /// </summary>
    private static FlowDocument BuildCommercialPaperDocument(CommercialPaperRecord record, string printMode)
    {
        var document = CreateVoucherLikeDocument(record.PaperType, printMode);

        AddWeightedInfoRow(document,
            ("كود السند", record.VoucherCode, 1),
            ("تاريخ الحركة", record.MovementDate.ToString("yyyy/MM/dd"), 1));
        // The reference label depends on whether PaperType is 'وصل أمانة'. A blank reference
        // prints "-".
        AddWeightedInfoRow(document,
            (record.PaperType == "وصل أمانة" ? "رقم المرجع" : "رقم الشيك", EmptyAsDash(record.ReferenceNumber), 1),
            ("تاريخ الاستحقاق", record.DueDate.ToString("yyyy/MM/dd"), 1));
        AddWeightedInfoRow(document,
            ("الحساب", EmptyAsDash(record.AccountName), 1),
            ("مركز التكلفة", EmptyAsDash(record.CostCenterName), 1));
        AddWeightedInfoRow(document,
            ("الحالة", EmptyAsDash(record.Status), 1),
            ("المبلغ", record.Amount.ToString("N2"), 1));

        // 'وصل أمانة' papers show the from and to names. Every other type shows the signer and
        // bank branch instead.
        if (record.PaperType == "وصل أمانة")
        {
            AddWeightedInfoRow(document,
                ("من", EmptyAsDash(record.FromName), 1),
                ("إلى", EmptyAsDash(record.ToName), 1));
        }
        else
        {
            AddWeightedInfoRow(document,
                ("الموقع", EmptyAsDash(record.SignerName), 1),
                ("فرع البنك", EmptyAsDash(record.BankBranch), 1));
        }

        // The collection row appears only once a collection account is set. A missing collection
        // date then prints "-".
        if (!string.IsNullOrWhiteSpace(record.CollectionAccountName))
        {
            AddWeightedInfoRow(document,
                ("حساب التحصيل/الصرف", record.CollectionAccountName, 1),
                ("تاريخ التحصيل/الصرف", record.CollectionDate?.ToString("yyyy/MM/dd") ?? "-", 1));
        }
        // Rejection reason and notes are optional single rows, added only when they are not blank.
        if (!string.IsNullOrWhiteSpace(record.RejectionReason)) AddSingleInfoRow(document, "سبب الرفض", record.RejectionReason);
        if (!string.IsNullOrWhiteSpace(record.Notes)) AddSingleInfoRow(document, "ملاحظات", record.Notes);

        return document;
    }

    /// <summary>
    /// Formats numbers without trailing zeros for compact layouts. Whole values are truncated to
    /// drop the decimal's stored scale, so 5.00 prints "5". Other values keep at most two decimals,
    /// so 2.50 prints "2.5" and 1.257 rounds to "1.26". Formatting uses the current culture and,
    /// unlike N2, adds no group separators.
    /// </summary>
    private static string FormatCompactDecimal(decimal value)
    {
        return value % 1 == 0 ? decimal.Truncate(value).ToString() : value.ToString("0.##");
    }

    /// <summary>
    /// Also used by other print services. Null or whitespace becomes "-", and anything else is
    /// trimmed.
    /// </summary>
    internal static string EmptyAsDash(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? "-" : value.Trim();
    }

    /// <summary>
    /// Returns the first logo that loads. It tries the configured path, then the images folder,
    /// then the Assets folder beside the executable and under the current directory, and finally
    /// the embedded pack resources. Null means no candidate loaded, and callers then leave out the
    /// logo or show the company name.
    /// </summary>
    private static Image? TryLoadLogo(string preferredLogoPath, double width, double height)
    {
        // A null preferred path becomes empty, which File.Exists rejects, so the search moves on
        // to the next candidate.
        var candidates = new[]
        {
            preferredLogoPath ?? string.Empty,
            Path.Combine(AppPathsService.ImagesFolder, "logo.png"),
            Path.Combine(AppContext.BaseDirectory, "Assets", "clogo.png"),
            Path.Combine(AppContext.BaseDirectory, "Assets", "logo.png"),
            Path.Combine(Environment.CurrentDirectory, "Assets", "clogo.png"),
            Path.Combine(Environment.CurrentDirectory, "Assets", "logo.png")
        };

        foreach (var candidate in candidates)
        {
            var image = TryCreateImageFromFile(candidate, width, height);
            if (image != null)
            {
                return image;
            }
        }

        var resourceCandidates = new[]
        {
            "pack://application:,,,/Assets/clogo.png",
            "pack://application:,,,/Assets/logo.png"
        };

        // Pack URIs reach images compiled into the application. A missing resource throws, and the
        // exception is caught and turned into null.
        foreach (var candidate in resourceCandidates)
        {
            var image = TryCreateImageFromUri(candidate, width, height);
            if (image != null)
            {
                return image;
            }
        }

        return null;
    }

    /// <summary>
    /// Loads a bitmap from an absolute URI and wraps it in an Image of the requested box size. Any
    /// exception, such as a bad URI or a missing or unreadable image, returns null so the caller
    /// tries the next candidate.
    /// </summary>
    private static Image? TryCreateImageFromUri(string uriText, double width, double height)
    {
        try
        {
            var bitmap = new System.Windows.Media.Imaging.BitmapImage();
            bitmap.BeginInit();
            bitmap.UriSource = new Uri(uriText, UriKind.Absolute);
            // OnLoad decodes the whole image during EndInit, so the source is not read again when
            // the preview renders.
            bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            // Decodes at twice the display width, with a floor of 64 pixels: 24 gives 64, 60 gives
            // 120 and 110 gives 220. Only the width is set, so the decoded height keeps the
            // image's aspect ratio.
            bitmap.DecodePixelWidth = Math.Max((int)width * 2, 64);
            bitmap.EndInit();
            // Freezing makes the bitmap read-only and usable from any thread.
            bitmap.Freeze();

            return new Image
            {
                Source = bitmap,
                Width = width,
                Height = height,
                Stretch = System.Windows.Media.Stretch.Uniform,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Checks that the file exists first, so a missing file returns null without an exception. It
    /// then turns the full path into a file URI for TryCreateImageFromUri.
    /// </summary>
    private static Image? TryCreateImageFromFile(string path, double width, double height)
    {
        if (!File.Exists(path))
        {
            return null;
        }

        return TryCreateImageFromUri(new Uri(Path.GetFullPath(path), UriKind.Absolute).AbsoluteUri, width, height);
    }

    /// <summary>
    /// Returns the Arabic name, or the English name when the Arabic one is blank. The result can
    /// itself be blank.
    /// </summary>
    private static string ResolveCompanyDisplayName(CompanyDefaults company) =>
        string.IsNullOrWhiteSpace(company.ArabicName) ? company.EnglishName : company.ArabicName;
}

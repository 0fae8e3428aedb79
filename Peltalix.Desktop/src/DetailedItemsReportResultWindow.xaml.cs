/*
 * Shows a list of detailed item movement rows in a grid with summed totals, and turns the same
 * rows into a printable right-to-left FlowDocument. The constructor keeps the caller's list, binds
 * it to the grid and computes the totals line once. Both print buttons rebuild the document
 * through BuildPrintDocument, which stacks a header table, an info table and the data table. All
 * three tables are built from cells made by the shared Cell helper.
 */
using System.Windows;
using System.Collections.Generic;
using System.Windows.Documents;
using System.Windows.Media;
using Peltalix.Desktop.Services;
using System.Linq;

namespace Peltalix.Desktop;

public partial class DetailedItemsReportResultWindow : Window
{
	/// <summary>
	/// The same list instance feeds the grid and every printed document, so changes made to it
	/// later appear in the next print but not in the totals line.
	/// </summary>
	private readonly List<DetailedItemReportRow> _rows;
	private readonly string _itemName;
	private readonly string _dateText;
	public DetailedItemsReportResultWindow(List<DetailedItemReportRow> rows, string itemName, string dateText)
	{
		InitializeComponent();
		_rows = rows;
		_itemName = itemName;
		_dateText = dateText;
		// A null rows argument throws at rows.Count below, so callers must pass a list, even an
		// empty one.
		ReportDataGrid.ItemsSource = rows;
		TitleTextBlock.Text = "تقرير مفصل عن الأصناف - " + itemName;
		// Sums run over the whole list and an empty list gives 0 for each, for example "0.00".
		// Discount and tax are totalled here even though the printed table has no columns for
		// them.
		TotalsTextBlock.Text = $"عدد الحركات: {rows.Count:N0}   |   إجمالي الكمية: {rows.Sum((DetailedItemReportRow x) => x.Quantity):N2}   |   إجمالي القيمة: {rows.Sum((DetailedItemReportRow x) => x.Value):N2}   |   إجمالي الخصم: {rows.Sum((DetailedItemReportRow x) => x.Discount):N2}   |   إجمالي الضريبة: {rows.Sum((DetailedItemReportRow x) => x.Tax):N2}   |   الإجمالي: {rows.Sum((DetailedItemReportRow x) => x.Total):N2}";
	}
	private void CloseButton_Click(object sender, RoutedEventArgs e)
	{
		Close();
	}
	private void PrintButton_Click(object sender, RoutedEventArgs e)
	{
		// A new document is built on each click, so company settings and rows are read afresh
		// every time.
		new PrintPreviewWindow(BuildPrintDocument(), "تقرير مفصل عن الأصناف").ShowDialog();
	}
	private void PrintPdfButton_Click(object sender, RoutedEventArgs e)
	{
		// This does the same as the print button and opens the same preview window.
		new PrintPreviewWindow(BuildPrintDocument(), "تقرير مفصل عن الأصناف").ShowDialog();
	}
	private FlowDocument BuildPrintDocument()
	{
		// Sizes are WPF device-independent units of 1/96 inch. An infinite ColumnWidth keeps the
		// text in one column across the page rather than letting FlowDocument split it into
		// several columns.
		FlowDocument flowDocument = new FlowDocument
		{
			FlowDirection = FlowDirection.RightToLeft,
			PageWidth = 793.0,
			PageHeight = 1122.0,
			PagePadding = new Thickness(38.0, 30.0, 38.0, 30.0),
			FontFamily = new FontFamily("Tahoma"),
			FontSize = 9.0,
			ColumnWidth = double.PositiveInfinity
		};
		// The company defaults are loaded from the settings service each time a document is built.
		var company = new DefaultDataSettingsService().Load().Company;
		flowDocument.Blocks.Add(BuildHeader(company));
		flowDocument.Blocks.Add(BuildInfo());
		flowDocument.Blocks.Add(BuildTable());
		return flowDocument;
	}
	private Block BuildHeader(Peltalix.Desktop.Models.CompanyDefaults company)
	{
		Table table = new Table();
		table.Margin = new Thickness(0.0, 0.0, 0.0, 10.0);
		table.CellSpacing = 0.0;
		// Three equal star columns split the header width into thirds.
		for (int i = 0; i < 3; i++)
		{
			table.Columns.Add(new TableColumn
			{
				Width = new GridLength(1.0, GridUnitType.Star)
			});
		}
		TableRowGroup tableRowGroup = new TableRowGroup();
		TableRow tableRow = new TableRow();
		// A border of 0 draws the header without cell lines. A null Arabic name becomes an empty
		// cell, so the column still takes its third.
		tableRow.Cells.Add(Cell(company.ArabicName ?? string.Empty, header: true, 1, 0.0, 16.0, TextAlignment.Center));
		tableRow.Cells.Add(Cell("تقرير مفصل عن الأصناف", header: true, 1, 0.0, 16.0, TextAlignment.Right));
		tableRow.Cells.Add(Cell(string.Empty, header: true, 1, 0.0, 16.0, TextAlignment.Left));
		tableRowGroup.Rows.Add(tableRow);
		table.RowGroups.Add(tableRowGroup);
		return table;
	}
	private Block BuildInfo()
	{
		Table table = new Table();
		table.Margin = new Thickness(0.0, 0.0, 0.0, 12.0);
		table.CellSpacing = 0.0;
		table.Columns.Add(new TableColumn
		{
			Width = new GridLength(1.0, GridUnitType.Star)
		});
		table.Columns.Add(new TableColumn
		{
			Width = new GridLength(1.0, GridUnitType.Star)
		});
		TableRowGroup tableRowGroup = new TableRowGroup();
		TableRow tableRow = new TableRow();
		// These cells use the bold header style even though they carry values.
		tableRow.Cells.Add(Cell("اسم الصنف: " + _itemName, header: true, 1, 0.6, 9.0));
		tableRow.Cells.Add(Cell("التاريخ: " + _dateText, header: true, 1, 0.6, 9.0));
		tableRowGroup.Rows.Add(tableRow);
		table.RowGroups.Add(tableRowGroup);
		return table;
	}
	private Block BuildTable()
	{
		Table table = new Table();
		table.Margin = new Thickness(0.0, 0.0, 0.0, 10.0);
		table.CellSpacing = 0.0;
		// Nine columns match the nine header cells and the nine cells added for each data row.
		foreach (int item in Enumerable.Range(0, 9))
		{
			table.Columns.Add(new TableColumn
			{
				Width = new GridLength(1.0, GridUnitType.Star)
			});
		}
		TableRowGroup tableRowGroup = new TableRowGroup();
		TableRow tableRow = new TableRow();
		tableRow.Cells.Add(Cell("تاريخ الحركة", header: true, 1, 0.6, 9.0));
		tableRow.Cells.Add(Cell("كود السند", header: true, 1, 0.6, 9.0));
		tableRow.Cells.Add(Cell("الحساب", header: true, 1, 0.6, 9.0));
		tableRow.Cells.Add(Cell("نوع السند", header: true, 1, 0.6, 9.0));
		tableRow.Cells.Add(Cell("البيان", header: true, 1, 0.6, 9.0));
		tableRow.Cells.Add(Cell("الكمية", header: true, 1, 0.6, 9.0));
		tableRow.Cells.Add(Cell("وحدة القياس", header: true, 1, 0.6, 9.0));
		tableRow.Cells.Add(Cell("القيمة", header: true, 1, 0.6, 9.0));
		tableRow.Cells.Add(Cell("الإجمالي", header: true, 1, 0.6, 9.0));
		tableRowGroup.Rows.Add(tableRow);
		// With no rows, one cell spanning all nine columns holds the message instead of leaving
		// the table empty below its header.
		if (_rows.Count == 0)
		{
			TableRow tableRow2 = new TableRow();
			tableRow2.Cells.Add(Cell("لا توجد حركات مطابقة للفلتر", header: false, 9));
			tableRowGroup.Rows.Add(tableRow2);
		}
		else
		{
			foreach (DetailedItemReportRow row in _rows)
			{
				TableRow tableRow3 = new TableRow();
				tableRow3.Cells.Add(Cell(row.MovementDateText, header: false));
				tableRow3.Cells.Add(Cell(row.VoucherCode, header: false));
				tableRow3.Cells.Add(Cell(row.AccountName, header: false));
				tableRow3.Cells.Add(Cell(row.MovementType, header: false));
				tableRow3.Cells.Add(Cell(row.Statement, header: false));
				// "N2" uses the current culture, so 1234.5 prints as "1,234.50" where the group
				// separator is a comma.
				tableRow3.Cells.Add(Cell(row.Quantity.ToString("N2"), header: false));
				tableRow3.Cells.Add(Cell(row.UnitName, header: false));
				tableRow3.Cells.Add(Cell(row.Value.ToString("N2"), header: false));
				tableRow3.Cells.Add(Cell(row.Total.ToString("N2"), header: false));
				tableRowGroup.Rows.Add(tableRow3);
			}
		}
		table.RowGroups.Add(tableRowGroup);
		return table;
	}
	private static TableCell Cell(string text, bool header = false, int span = 1, double border = 0.6, double fontSize = 9.0, TextAlignment align = TextAlignment.Right)
	{
		// Null text becomes an empty run, so a missing row field gives a blank cell instead of
		// failing.
		TableCell tableCell = new TableCell(new Paragraph(new Run(text ?? string.Empty))
		{
			Margin = new Thickness(0.0),
			TextAlignment = align
		})
		{
			BorderBrush = Brushes.Black,
			BorderThickness = new Thickness(border),
			Padding = new Thickness(4.0),
			FontWeight = ((!header) ? FontWeights.Normal : FontWeights.Bold),
			FontSize = fontSize
		};
		// A span wider than the table's column count is laid out by WPF in whatever way it handles
		// that case; here the only span used is 9, equal to the data table's columns.
		tableCell.ColumnSpan = span;
		return tableCell;
	}
}

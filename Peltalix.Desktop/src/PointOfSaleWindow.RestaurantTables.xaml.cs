/*
 * Runs the restaurant hall side of the point-of-sale window. A modal dialog colours tables by
 * whether they already have an open order, and the current invoice can be saved as an open order
 * on the selected table. Each save prints only the quantity changes to the kitchen. A saved order
 * can be reloaded into the screen, and a temporary bill can be printed from it. Two fields carry
 * the shared state: _selectedRestaurantTable and _activeRestaurantOrder. UpdateSelectedTableBadge
 * redraws the hall controls from them, and the methods here call it after changing either field.
 * Each saved order keeps LastKitchenQuantities, the quantities last sent to the kitchen, which
 * becomes the baseline for the next save's changes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using QRCoder;
using Microsoft.Win32;
using ClosedXML.Excel;
using Peltalix.Desktop.Models;
using Peltalix.Desktop.Services;
using WinForms = System.Windows.Forms;

namespace Peltalix.Desktop;

public partial class PointOfSaleWindow : Window
{
    /// <summary>
    /// Returns the clicked free table, or null when no tables exist or the dialog closes without a
    /// pick. A table counts as reserved when any open order carries its id.
    /// </summary>
    private Peltalix.Desktop.Models.RestaurantTableRecord? ShowRestaurantTableSelectionDialog()
    {
        if (_restaurantTables.Count == 0)
        {
            MessageBox.Show("لا توجد طاولات مسجلة. أضف الطاولات من شاشة الطاولات أولاً.", "اختيار الطاولة", MessageBoxButton.OK, MessageBoxImage.Information);
            return null;
        }

        // Ids are compared ignoring case, so an order whose TableId differs only in letter case
        // still marks its table as reserved.
        var reserved = _restaurantOpenOrdersService.Load()
            .Select(order => order.TableId)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var dialog = new Window
        {
            Title = "اختيار الطاولة",
            Width = 600,
            Height = 460,
            Owner = this,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            FlowDirection = FlowDirection.RightToLeft,
            Background = Brushes.White
        };

        var root = new DockPanel { Margin = new Thickness(16) };

        var legend = new TextBlock
        {
            Text = "الأخضر: متاحة    |    الأحمر: محجوزة",
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(4, 0, 4, 12),
            HorizontalAlignment = HorizontalAlignment.Center
        };
        DockPanel.SetDock(legend, Dock.Top);
        root.Children.Add(legend);

        var scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };

        var panel = new WrapPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center
        };

        // Tables are sorted by number and then by display name, so tables that share a number
        // still appear in a fixed order.
        foreach (var table in _restaurantTables.OrderBy(x => x.TableNumber).ThenBy(x => GetTableNameOnly(x)))
        {
            var isReserved = reserved.Contains(table.Id);

            // Reserved buttons stay enabled at full opacity, so they keep their red colour.
            // Turning off hit testing and focus means they take neither clicks nor keyboard focus.
            var button = new Button
            {
                Content = GetTableNameOnly(table),
                Width = 155,
                Height = 72,
                Margin = new Thickness(7),
                FontSize = 18,
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.White,
                Background = (Brush)new BrushConverter().ConvertFromString(isReserved ? "#D9534F" : "#28A745")!,
                BorderThickness = new Thickness(0),
                IsEnabled = true,
                IsHitTestVisible = !isReserved,
                Focusable = !isReserved,
                Opacity = 1d
            };

            // Only free tables get a click handler, so a reserved table can never become the
            // result.
            if (!isReserved)
            {
                button.Click += (_, _) =>
                {
                    // Tag carries the chosen table out of the dialog, and setting DialogResult to
                    // true closes it.
                    dialog.Tag = table;
                    dialog.DialogResult = true;
                };
            }

            panel.Children.Add(button);
        }

        scroll.Content = panel;
        root.Children.Add(scroll);
        dialog.Content = root;

        // Any result other than true, such as closing the window, returns null even if Tag was set
        // earlier.
        return dialog.ShowDialog() == true ? dialog.Tag as Peltalix.Desktop.Models.RestaurantTableRecord : null;
    }


    private void RestaurantReservedTablesButton_Click(object sender, RoutedEventArgs e)
    {
        // Open orders are loaded fresh for each click, so the list reflects every saved order.
        var orders = _restaurantOpenOrdersService.Load();
        var selected = ShowSimpleSelectionDialog("الطاولات المحجوزة", orders.Select(x => x.TableDisplayName), "لا توجد طاولات محجوزة حالياً.");
        if (string.IsNullOrWhiteSpace(selected)) return;
        // The order is found by display name ignoring case; if two orders share a display name,
        // the first one in the loaded list is opened.
        var order = orders.FirstOrDefault(x => string.Equals(x.TableDisplayName, selected, StringComparison.OrdinalIgnoreCase));
        if (order != null) LoadRestaurantOpenOrder(order);
    }
    private void RestaurantMergeTablesButton_Click(object sender, RoutedEventArgs e) => ShowSimpleSelectionDialog("دمج الطاولات", new[] { "اختر الطاولات المحجوزة ثم حدد طاولة الدمج" }, "لا توجد بيانات متاحة للعرض.");
    private void RestaurantSplitTablesButton_Click(object sender, RoutedEventArgs e) => ShowSimpleSelectionDialog("فصل الطاولات", new[] { "اختر طاولة محجوزة ثم اختر الأصناف والكميات" }, "لا توجد بيانات متاحة للعرض.");
    private void RestaurantMoveTablesButton_Click(object sender, RoutedEventArgs e) => ShowSimpleSelectionDialog("نقل الطاولات", new[] { "اختر طاولة محجوزة ثم طاولة متاحة" }, "لا توجد بيانات متاحة للعرض.");

    private void UpdateSelectedTableBadge()
    {
        // Hall mode requires a restaurant screen whose order mode is the hall value, compared
        // ignoring case.
        var isHallMode = IsRestaurantScreen && string.Equals(_restaurantOrderMode, "صالة", StringComparison.OrdinalIgnoreCase);
        var hasSelectedTable = isHallMode && _selectedRestaurantTable is not null;

        if (SelectedTableBadge is not null)
            SelectedTableBadge.Visibility = hasSelectedTable ? Visibility.Visible : Visibility.Collapsed;

        // The text is updated even when the badge is hidden, so it is already correct when hall
        // mode shows the badge again.
        if (SelectedTableTextBlock is not null)
            SelectedTableTextBlock.Text = _selectedRestaurantTable is null
                ? "الطاولة: لم يتم الاختيار"
                : $"الطاولة المختارة: {GetTableNameOnly(_selectedRestaurantTable)}";

        if (TableButton is not null)
        {
            // With a table selected in hall mode, the button shows the table's name on an amber
            // highlight.
            if (hasSelectedTable)
            {
                TableButton.Content = GetTableNameOnly(_selectedRestaurantTable!);
                TableButton.Background = (Brush)new BrushConverter().ConvertFromString("#E0A800")!;
                TableButton.Foreground = Brushes.White;
                TableButton.BorderBrush = (Brush)new BrushConverter().ConvertFromString("#B88600")!;
                TableButton.BorderThickness = new Thickness(1);
                TableButton.FontWeight = FontWeights.Bold;
                TableButton.ToolTip = $"الطاولة المختارة: {GetTableNameOnly(_selectedRestaurantTable!)}";
            }
            else
            {
                // ClearValue drops the local values set above, so the button falls back to its
                // style or default appearance rather than to fixed colours.
                TableButton.Content = "الطاولة";
                TableButton.ClearValue(Control.BackgroundProperty);
                TableButton.ClearValue(Control.ForegroundProperty);
                TableButton.ClearValue(Control.BorderBrushProperty);
                TableButton.ClearValue(Control.BorderThicknessProperty);
                TableButton.ClearValue(Control.FontWeightProperty);
                TableButton.ToolTip = null;
            }
        }

        // The temporary bill and finalize buttons need an open order loaded, not just a selected
        // table.
        if (TemporaryBillButton is not null)
            TemporaryBillButton.Visibility = isHallMode && _activeRestaurantOrder is not null ? Visibility.Visible : Visibility.Collapsed;

        if (FinalizeTableButton is not null)
            FinalizeTableButton.Visibility = isHallMode && _activeRestaurantOrder is not null ? Visibility.Visible : Visibility.Collapsed;
    }

    private void SaveRestaurantOpenOrderAndPrintKitchen()
    {
        // Saving a hall order needs a selected table; without one the method only warns.
        if (_selectedRestaurantTable is null)
        {
            MessageBox.Show("اختر الطاولة أولاً قبل حفظ طلب الصالة.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var invoice = BuildCurrentInvoiceRecordForSuspend();
        // A null invoice from BuildCurrentInvoiceRecordForSuspend stops the save before any order,
        // baseline or printout changes.
        if (invoice is null)
            return;

        invoice.RestaurantOrderMode = "صالة";
        // A negative hall service percent from the defaults is stored as zero.
        invoice.HallServicePercent = Math.Max(0, _defaultDataSettingsService.Load().Restaurant.HallServicePercent);
        invoice.HallServiceAmount = ParseDecimal(HallServiceTextBox?.Text);

        // An active order is reused and keeps its original TableId and display name. Only a new
        // order takes the selected table's id and name, with the current time as OpenedAt.
        var order = _activeRestaurantOrder ?? new Peltalix.Desktop.Models.RestaurantOpenOrderRecord
        {
            TableId = _selectedRestaurantTable.Id,
            TableDisplayName = GetTableNameOnly(_selectedRestaurantTable),
            OpenedAt = DateTime.Now
        };
        // The previous lines are captured before order.Invoice is replaced, because cancelled
        // items are looked up in them below.
        var previousLines = _activeRestaurantOrder?.Invoice?.Lines ?? new List<Peltalix.Desktop.Models.SalesInvoiceLineRecord>();
        order.Invoice = invoice;
        order.WaiterDisplayName = ExtractRestaurantNoteValue("النادل:");
        // Lines with the same kitchen key, ignoring case, are summed. Two separate rows of the same
        // item, unit, name and note count as one quantity.
        var currentKitchenQuantities = invoice.Lines
            .GroupBy(LineKitchenKey, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.Quantity), StringComparer.OrdinalIgnoreCase);
        // With no stored baseline, every line counts as new; for example, a first save with 2 tea
        // and 1 cake prints +2 and +1.
        var previousKitchenQuantities = order.LastKitchenQuantities ?? new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        var kitchenDeltas = new List<(Peltalix.Desktop.Models.SalesInvoiceLineRecord line, decimal delta)>();
        // One row is printed for each kitchen key still on the invoice, using the group's first
        // line for name and note. For example, a baseline of 2 and a current total of 3 gives +1,
        // while equal totals print nothing.
        foreach (var group in invoice.Lines.GroupBy(LineKitchenKey, StringComparer.OrdinalIgnoreCase).Select(g => g.First()))
        {
            var key = LineKitchenKey(group);
            var delta = currentKitchenQuantities.GetValueOrDefault(key) - previousKitchenQuantities.GetValueOrDefault(key);
            if (delta != 0m)
                kitchenDeltas.Add((group, delta));
        }

        // Keys that vanished from the invoice print as cancellations; a baseline of 2 for a
        // removed line gives −2.
        foreach (var old in previousKitchenQuantities)
        {
            if (currentKitchenQuantities.ContainsKey(old.Key))
                continue;
            // The earlier line is matched by exact key equality. If no previous line has that key
            // exactly, no cancellation row is printed for it.
            var oldLine = previousLines
                .FirstOrDefault(x => LineKitchenKey(x) == old.Key);
            if (oldLine != null && old.Value != 0m)
                kitchenDeltas.Add((oldLine, -old.Value));
        }

        // The new totals become the baseline and the order is saved before printing, so changes
        // count as sent even if the print dialog is then cancelled.
        order.LastKitchenQuantities = currentKitchenQuantities;
        _restaurantOpenOrdersService.Save(order);
        _activeRestaurantOrder = order;

        PrintKitchenDelta(order, kitchenDeltas);
        UpdateSelectedTableBadge();
        MessageBox.Show("تم حفظ طلب الطاولة بدون إنشاء فاتورة نهائية، وتم إرسال التغييرات فقط للمطبخ.", Title, MessageBoxButton.OK, MessageBoxImage.Information);
        // RefreshScreen runs last, after the save, the kitchen printout and the badge update.
        RefreshScreen();
    }

    /// <summary>
    /// Item, unit, Arabic name and note together form the key, so changing only a line's note
    /// prints the old key as a cancellation and the new one as an addition.
    /// </summary>
    private static string LineKitchenKey(Peltalix.Desktop.Models.SalesInvoiceLineRecord line)
        => $"{line.ItemId}|{line.UnitId}|{line.ArabicName}|{line.ItemNote}";

    /// <summary>
    /// Returns the rest of the first non-empty notes line that starts, after leading spaces, with
    /// the prefix, compared ignoring case. For example, "  النادل: X" gives "X"; when no line
    /// matches, the result is empty.
    /// </summary>
    private string ExtractRestaurantNoteValue(string prefix)
    {
        // Both Windows and Unix line breaks split the notes, and blank lines are dropped.
        var lines = (NotesTextBox.Text ?? string.Empty).Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
        return lines.FirstOrDefault(x => x.TrimStart().StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            ?.Trim().Substring(prefix.Length).Trim() ?? string.Empty;
    }

    private void PrintKitchenDelta(Peltalix.Desktop.Models.RestaurantOpenOrderRecord order, List<(Peltalix.Desktop.Models.SalesInvoiceLineRecord line, decimal delta)> deltas)
    {
        // With no changes, the user is told so and no print dialog opens.
        if (deltas.Count == 0)
        {
            MessageBox.Show("لا توجد كميات جديدة أو ملغاة لإرسالها إلى المطبخ.", "المطبخ", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var settings = _defaultDataSettingsService.Load();
        var flow = new System.Windows.Documents.FlowDocument
        {
            FlowDirection = FlowDirection.RightToLeft,
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 14,
            PagePadding = new Thickness(18)
        };
        var header = new System.Windows.Documents.Table { CellSpacing = 0, Margin = new Thickness(0, 0, 0, 8) };
        for (var i = 0; i < 3; i++) header.Columns.Add(new System.Windows.Documents.TableColumn { Width = new GridLength(1, GridUnitType.Star) });
        var topGroup = new System.Windows.Documents.TableRowGroup();
        var topRow = new System.Windows.Documents.TableRow();
        // The top row shows the company name, or a placeholder when it is blank, then the title,
        // then a logo caption cell.
        foreach (var cellText in new[] { string.IsNullOrWhiteSpace(settings.Company.ArabicName) ? "اسم الشركة" : settings.Company.ArabicName, "طلب مطبخ", "الشعار" })
            topRow.Cells.Add(new System.Windows.Documents.TableCell(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run(cellText)) { TextAlignment = TextAlignment.Center, FontWeight = FontWeights.Bold, FontSize = 18 }) { Padding = new Thickness(4) });
        topGroup.Rows.Add(topRow);
        header.RowGroups.Add(topGroup);
        flow.Blocks.Add(header);

        var meta = new System.Windows.Documents.Table { CellSpacing = 0, Margin = new Thickness(0, 0, 0, 7) };
        for (var i = 0; i < 3; i++) meta.Columns.Add(new System.Windows.Documents.TableColumn { Width = new GridLength(1, GridUnitType.Star) });
        var metaGroup = new System.Windows.Documents.TableRowGroup();
        var metaRow = new System.Windows.Documents.TableRow();
        // The meta row shows the date, the voucher code (empty when null) and the 12-hour time.
        foreach (var cellText in new[] { $"{DateTime.Now:yyyy/MM/dd}", order.Invoice.VoucherCode ?? string.Empty, $"{DateTime.Now:hh:mm tt}" })
            metaRow.Cells.Add(new System.Windows.Documents.TableCell(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run(cellText)) { TextAlignment = TextAlignment.Center, Margin = new Thickness(3), FontWeight = FontWeights.SemiBold }) { BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1), Padding = new Thickness(4) });
        metaGroup.Rows.Add(metaRow);
        meta.RowGroups.Add(metaGroup);
        flow.Blocks.Add(meta);

        var tableCell = new System.Windows.Documents.Table { CellSpacing = 0, Margin = new Thickness(0, 0, 0, 10) };
        tableCell.Columns.Add(new System.Windows.Documents.TableColumn { Width = new GridLength(1, GridUnitType.Star) });
        var tableGroup = new System.Windows.Documents.TableRowGroup();
        var tableRow = new System.Windows.Documents.TableRow();
        // The table's display name gets its own full-width row.
        tableRow.Cells.Add(new System.Windows.Documents.TableCell(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run(order.TableDisplayName)) { TextAlignment = TextAlignment.Center, FontWeight = FontWeights.Bold }) { BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1), Padding = new Thickness(5) });
        tableGroup.Rows.Add(tableRow);
        tableCell.RowGroups.Add(tableGroup);
        flow.Blocks.Add(tableCell);

        var table = new System.Windows.Documents.Table { CellSpacing = 0 };
        table.Columns.Add(new System.Windows.Documents.TableColumn { Width = new GridLength(2.2, GridUnitType.Star) }); // الصنف
        table.Columns.Add(new System.Windows.Documents.TableColumn { Width = new GridLength(0.8, GridUnitType.Star) }); // الكمية
        table.Columns.Add(new System.Windows.Documents.TableColumn { Width = new GridLength(1.6, GridUnitType.Star) }); // الملاحظة
        var group = new System.Windows.Documents.TableRowGroup();
        var headerRow = new System.Windows.Documents.TableRow();
        foreach (var text in new[] { "الصنف", "الكمية", "الملاحظة" })
            headerRow.Cells.Add(new System.Windows.Documents.TableCell(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run(text)) { TextAlignment = TextAlignment.Center, FontWeight = FontWeights.Bold }) { BorderBrush = Brushes.Black, BorderThickness = new Thickness(1), Padding = new Thickness(5) });
        group.Rows.Add(headerRow);
        table.RowGroups.Add(group);

        var body = new System.Windows.Documents.TableRowGroup();
        foreach (var pair in deltas)
        {
            var row = new System.Windows.Documents.TableRow();
            // A typographic minus marks cancellations. The quantity is formatted with up to two
            // decimals, so −1.5 prints as "−1.5" and 2 prints as "+2".
            var sign = pair.delta > 0 ? "+" : "−";
            // A blank item note prints as a dash so the cell is never empty.
            foreach (var text in new[] { pair.line.ArabicName, $"{sign}{Math.Abs(pair.delta):0.##}", string.IsNullOrWhiteSpace(pair.line.ItemNote) ? "-" : pair.line.ItemNote })
                row.Cells.Add(new System.Windows.Documents.TableCell(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run(text)) { TextAlignment = TextAlignment.Center }) { BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1), Padding = new Thickness(5) });
            body.Rows.Add(row);
        }
        table.RowGroups.Add(body);
        flow.Blocks.Add(table);

        // Printing happens only if the user confirms the print dialog; cancelling leaves nothing
        // printed.
        var dialog = new System.Windows.Controls.PrintDialog();
        if (dialog.ShowDialog() == true)
        {
            flow.PageHeight = dialog.PrintableAreaHeight;
            flow.PageWidth = dialog.PrintableAreaWidth;
            // Setting the column width to the full printable width keeps the FlowDocument in a
            // single column instead of splitting the page into several columns.
            flow.ColumnWidth = dialog.PrintableAreaWidth;
            dialog.PrintDocument(((System.Windows.Documents.IDocumentPaginatorSource)flow).DocumentPaginator, "مطبخ - " + order.TableDisplayName);
        }
    }
    private void LoadRestaurantOpenOrder(Peltalix.Desktop.Models.RestaurantOpenOrderRecord order)
    {
        _activeRestaurantOrder = order;
        // The table is looked up by id ignoring case. If it is missing, the method warns and
        // returns with the order set but no table selected.
        _selectedRestaurantTable = _restaurantTablesService.Load().FirstOrDefault(x => string.Equals(x.Id, order.TableId, StringComparison.OrdinalIgnoreCase));
        if (_selectedRestaurantTable is null)
        {
            MessageBox.Show("تعذر العثور على بيانات الطاولة المرتبطة بهذا الطلب.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // The order mode is switched to the hall value before the invoice is loaded.
        SetRestaurantOrderMode("صالة");
        LoadSuspendedInvoice(order.Invoice);
        // The order and table are assigned again after the invoice loads, so they point at this
        // order whatever the load changed, before the badge is redrawn.
        _activeRestaurantOrder = order;
        _selectedRestaurantTable = _restaurantTablesService.Load().FirstOrDefault(x => string.Equals(x.Id, order.TableId, StringComparison.OrdinalIgnoreCase));
        UpdateSelectedTableBadge();
    }

    private void TemporaryBillButton_Click(object sender, RoutedEventArgs e)
    {
        if (_activeRestaurantOrder is null) return;
        var invoice = _activeRestaurantOrder.Invoice;
        var oldCode = invoice.VoucherCode;
        var oldKind = invoice.InvoiceType;
        try
        {
            // The code and type are changed in place on the order's own invoice just for printing,
            // and the finally block restores them even if printing throws.
            invoice.VoucherCode = "مؤقت-" + _activeRestaurantOrder.TableDisplayName;
            invoice.InvoiceType = "فاتورة مؤقتة";
            // The temporary bill goes through the voucher printer with the 80mm format.
            Peltalix.Desktop.Services.VoucherPrintService.Print(invoice, "80mm");
        }
        finally
        {
            invoice.VoucherCode = oldCode;
            invoice.InvoiceType = oldKind;
        }
    }
}

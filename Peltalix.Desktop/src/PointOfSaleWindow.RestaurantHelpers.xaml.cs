/*
 * Supplies restaurant-mode helpers for the point-of-sale window: closing out the active table
 * order, a modal picker built from a grid of buttons, and small formatting and parsing utilities.
 * Closing a table asks the user to confirm, then runs SaveInvoice with the _finalizingHallOrder
 * field raised, and clears it afterwards even if the save throws. FormatTableName builds on
 * FormatCodeName, and SetRestaurantNoteLine keeps a single tagged line per prefix in the notes
 * box.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Peltalix.Desktop.Models;
using Peltalix.Desktop.Services;

namespace Peltalix.Desktop
{
    public partial class PointOfSaleWindow
    {
        private void FinalizeTableButton_Click(object sender, RoutedEventArgs e)
        {
            // With no active restaurant order there is nothing to close, so the click does
            // nothing.
            if (_activeRestaurantOrder == null)
                return;

            var result = MessageBox.Show(
                "سيتم الآن إنشاء الفاتورة النهائية وترحيلها محاسبياً وإخلاء الطاولة. هل أنت متأكد؟",
                "إغلاق الطاولة",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (result != MessageBoxResult.Yes)
                return;

            try
            {
                // The flag stays raised only while SaveInvoice runs. The finally block resets it
                // even if the save throws, so later ordinary saves don't see it still set.
                _finalizingHallOrder = true;
                SaveInvoice(printAfterSave: false, smallPaper: false);
            }
            finally
            {
                _finalizingHallOrder = false;
            }
        }

        private string? ShowSimpleSelectionDialog(
            string title,
            IEnumerable<string> values,
            string emptyMessage = "لا توجد بيانات متاحة للعرض.")
        {
            // Null, empty and whitespace-only values are dropped so no blank buttons appear. If
            // nothing remains, the user sees emptyMessage and the method returns null without
            // opening a window.
            var options = values
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .ToList();

            if (options.Count == 0)
            {
                MessageBox.Show(
                    emptyMessage,
                    title,
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                return null;
            }

            var dialog = new Window
            {
                Title = title,
                Width = 460,
                Height = 380,
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                FlowDirection = FlowDirection.RightToLeft,
                Background = System.Windows.Media.Brushes.White
            };

            var root = new System.Windows.Controls.ScrollViewer
            {
                Margin = new Thickness(14),
                VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto
            };

            var panel = new System.Windows.Controls.WrapPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal
            };

            foreach (var value in options)
            {
                var button = new System.Windows.Controls.Button
                {
                    Content = value,
                    Width = 190,
                    Height = 58,
                    Margin = new Thickness(6),
                    FontSize = 16
                };

                // Each handler captures its own value. Setting DialogResult closes the modal
                // window and makes ShowDialog return true, with the chosen text left in Tag.
                button.Click += (_, _) =>
                {
                    dialog.Tag = value;
                    dialog.DialogResult = true;
                };

                panel.Children.Add(button);
            }

            root.Content = panel;
            dialog.Content = root;

            var dialogResult = dialog.ShowDialog();

            // Closing the window any other way leaves the result not true, so the method returns
            // null.
            return dialogResult == true ? dialog.Tag as string : null;
        }

        private static string FormatCodeName(string? code, string? name)
        {
            // Both parts are trimmed, and a blank part drops out along with the separator. For
            // example, code " 5 " and name "Patio" give "5 - Patio", while a null code with name
            // "Patio" gives just "Patio".
            var normalizedCode = (code ?? string.Empty).Trim();
            var normalizedName = (name ?? string.Empty).Trim();

            if (string.IsNullOrWhiteSpace(normalizedCode))
                return normalizedName;

            if (string.IsNullOrWhiteSpace(normalizedName))
                return normalizedCode;

            return $"{normalizedCode} - {normalizedName}";
        }

        private static string GetTableNameOnly(RestaurantTableRecord table)
        {
            // The Arabic name is preferred and the English name is the fallback. If both are
            // blank, a generic table label is returned, with the trimmed table number appended
            // when there is one.
            var tableName = string.IsNullOrWhiteSpace(table.ArabicName)
                ? table.EnglishName
                : table.ArabicName;

            return !string.IsNullOrWhiteSpace(tableName)
                ? tableName.Trim()
                : string.IsNullOrWhiteSpace(table.TableNumber)
                    ? "طاولة"
                    : $"طاولة {table.TableNumber.Trim()}";
        }

        private static string FormatTableName(RestaurantTableRecord table)
        {
            var tableName = string.IsNullOrWhiteSpace(table.ArabicName)
                ? table.EnglishName
                : table.ArabicName;

            var formattedName = FormatCodeName(table.TableNumber, tableName);

            // A positive chair count is appended after the formatted name as a chairs suffix. A
            // count of zero or less leaves the name unchanged.
            return table.ChairsCount > 0
                ? $"{formattedName} - {table.ChairsCount} كرسي"
                : formattedName;
        }

        private void SetRestaurantNoteLine(string prefix, string value)
        {
            // Every existing line that starts with the prefix is removed, ignoring leading spaces
            // and case, and so is every blank line. The new "prefix value" line is then appended,
            // so repeated calls replace the tagged line rather than stacking copies.
            var lines = (NotesTextBox.Text ?? string.Empty)
                .Split(new[] { "\r\n", "\n" }, StringSplitOptions.None)
                .Where(line => !line.TrimStart().StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                .Where(line => !string.IsNullOrWhiteSpace(line))
                .ToList();

            lines.Add($"{prefix} {value}");

            NotesTextBox.Text = string.Join(Environment.NewLine, lines);
        }

        private static decimal ParseDecimal(string? text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return 0m;

            // Commas are removed before parsing, so "1,250.5" becomes 1250.5. Invariant culture is
            // tried first, then the current culture, and text that neither accepts yields 0.
            var normalized = text.Replace(",", string.Empty).Trim();

            return decimal.TryParse(
                normalized,
                System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture,
                out var value)
                || decimal.TryParse(
                    normalized,
                    System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.CurrentCulture,
                    out value)
                    ? value
                    : 0m;
        }

        private static string ResolveBarcode(BeginningInventoryItemLookup item, string? unitId)
        {
            // A matching default unit wins. Otherwise the first unit with that id is used, then
            // the item's first barcode of any kind, and finally an empty string.
            if (item.DefaultUnit != null && item.DefaultUnit.UnitId == unitId)
                return item.DefaultUnit.Barcode1;

            return item.Units.FirstOrDefault(x => x.UnitId == unitId)?.Barcode1
                ?? item.AllBarcodes.FirstOrDefault()
                ?? string.Empty;
        }
    }
}

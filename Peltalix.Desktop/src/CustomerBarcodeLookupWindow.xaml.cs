/*
 * Looks up a scanned or typed barcode across every unit of every loaded item and shows the first
 * matching item's name, code, first price and stock. Stock is summed over all store accounts in
 * base units, then converted into the matched unit. For variant-tracked items it also lists
 * per-variant stock. Pressing Enter in the box and clicking the search button run the same search.
 * After each search the box text is selected and focused, so the next scan replaces it.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Peltalix.Desktop.Models;
using Peltalix.Desktop.Services;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;

namespace Peltalix.Desktop
{
    public partial class CustomerBarcodeLookupWindow : Window
    {
        private readonly ProductInventoryLookupService _lookupService = new();
        private readonly SalesInvoiceService _salesService = new();

        public CustomerBarcodeLookupWindow()
        {
            InitializeComponent();
            // Focusing on load lets scanner input land in the barcode box without a click.
            Loaded += (_, _) => BarcodeTextBox.Focus();
        }

        private void BarcodeTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                SearchBarcode();
                // Marking Enter handled stops the key from being processed further after the
                // search has run.
                e.Handled = true;
            }
        }

        private void SearchButton_Click(object sender, RoutedEventArgs e)

            => SearchBarcode();

        private void SearchBarcode()
        {
            // Whitespace is trimmed here, and stored barcodes are trimmed at comparison, so
            // padding on either side cannot block a match.
            var barcode = (BarcodeTextBox.Text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(barcode))
            {
                MessageBox.Show("امسح الباركود أو اكتبه أولًا.", "استعلام الصنف", MessageBoxButton.OK, MessageBoxImage.Information);
                BarcodeTextBox.Focus();
                return;
            }

            // Items are flattened into item-unit pairs, and the first pair with any
            // case-insensitive barcode match wins. If a barcode appears on several units, the
            // order returned by LoadItems decides which one is used.
            var match = _lookupService.LoadItems()
                .SelectMany(item => item.Units.Select(unit => new { Item = item, Unit = unit }))
                .FirstOrDefault(x => x.Unit.GetBarcodes().Any(b => string.Equals(b?.Trim(), barcode, StringComparison.OrdinalIgnoreCase)));

            if (match == null)
            {
                ResultPanel.Visibility = Visibility.Collapsed;
                MessageBox.Show("هذا الباركود غير مسجل على أي صنف.", "غير موجود", MessageBoxButton.OK, MessageBoxImage.Warning);
                BarcodeTextBox.SelectAll();
                BarcodeTextBox.Focus();
                return;
            }

            // The factor is clamped to at least 1 so a zero or negative factor cannot divide by
            // zero. For example, factor 12 and 30 base units display as 2.50.
            var factor = Math.Max(match.Unit.Factor, 1m);
            var stores = _salesService.LoadStoreAccounts();
            var baseQuantity = stores.Sum(store => _salesService.GetAvailableQuantityBase(match.Item.Id, store.Id, store.AccountCode, store.ArabicName));
            var unitQuantity = baseQuantity / factor;
            ItemNameText.Text = match.Item.ArabicName;
            ItemCodeText.Text = $"كود الصنف: {match.Item.Code}  •  الباركود: {barcode}";
            PriceText.Text = $"{match.Unit.Price1:N2}";
            QuantityText.Text = $"{unitQuantity:N2}";
            UnitText.Text = match.Unit.UnitArabicName;

            var isVariant = TrackingTypeHelper.IsVariant(match.Item.ItemType);
            if (isVariant)
            {
                // Positive tracking options from all stores are grouped by variant value pair, so
                // the same variant held in two stores merges into one row. For example, 6 and 18
                // base units with factor 12 show as 2.00.
                var variantRows = stores
                    .SelectMany(store => _salesService.GetAvailableTrackingOptions(match.Item.Id, match.Item.ItemType, store.Id, store.AccountCode, store.ArabicName))
                    .Where(option => option.AvailableQuantity > 0)
                    .GroupBy(option => new
                    {
                        option.Variant1ValueId,
                        option.Variant1ValueName,
                        option.Variant2ValueId,
                        option.Variant2ValueName
                    })
                    .Select(group => new VariantAvailabilityRow
                    {
                        VariantName = BuildVariantName(group.Key.Variant1ValueName, group.Key.Variant2ValueName),
                        Quantity = group.Sum(x => x.AvailableQuantity) / factor,
                        UnitName = match.Unit.UnitArabicName
                    })
                    .Where(row => row.Quantity > 0)
                    .OrderBy(row => row.VariantName)
                    .ToList();

                VariantItemsControl.ItemsSource = variantRows;
                // The panel is hidden when no variant has stock left after conversion.
                VariantDetailsPanel.Visibility = variantRows.Count > 0
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }
            else
            {
                VariantItemsControl.ItemsSource = null;
                VariantDetailsPanel.Visibility = Visibility.Collapsed;
            }
            // The badge follows the total quantity, not the variant rows.
            var available = unitQuantity > 0;
            AvailabilityText.Text = available ? "متوفر" : "غير متوفر";
            AvailabilityBadge.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(available ? "#1F9D68" : "#D64545"));
            ResultPanel.Visibility = Visibility.Visible;
            BarcodeTextBox.SelectAll();
            BarcodeTextBox.Focus();
        }

        /// <summary>
        /// When the second value is blank, only the first value is shown.
        /// </summary>
        private static string BuildVariantName(string firstValue, string? secondValue)
        {
            return string.IsNullOrWhiteSpace(secondValue)
                ? firstValue
                : $"{firstValue} - {secondValue}";
        }

        /// <summary>
        /// Each row is bound in VariantItemsControl, and QuantityText shows the amount to two
        /// decimals followed by the unit name.
        /// </summary>
        private sealed class VariantAvailabilityRow
        {
            public string VariantName { get; set; } = string.Empty;
            public decimal Quantity { get; set; }
            public string UnitName { get; set; } = string.Empty;
            public string QuantityText => $"{Quantity:N2} {UnitName}";
        }
    }
}

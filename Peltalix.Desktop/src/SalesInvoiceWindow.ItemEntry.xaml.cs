/*
 * Turns typed text or a scanned barcode into a chosen item, unit, sale price, tax and optional
 * variant tracking for the sales invoice entry row, then hands the row to AddLineButton_Click. Key
 * handlers on the search combo filter the picker list and schedule a timed quick add. Enter or the
 * timer tick then resolves a barcode against item, unit and variant barcodes, falling back to
 * scale-label parsing. ApplySelectedItem sets _selectedItem and resets pending tracking before
 * units and tax are filled, so later unit and variant selection rely on it.
 * UpdateSelectedUnitValues fills factor, barcode, stock and price, and UpdateEntryPreview
 * recomputes total and tax on each change. _suppressItemSearch stops the search handlers from
 * reacting while code itself writes the combo's text or selection.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Peltalix.Desktop.Models;
using Peltalix.Desktop.Services;
using ClosedXML.Excel;
using System.Text.Json;

namespace Peltalix.Desktop
{
    public partial class SalesInvoiceWindow
    {
        /// <summary>
        /// Runs after the quick-add delay and adds a line only if the box still shows exactly the
        /// scanned text, so typing during the delay cancels the add.
        /// </summary>
        private void QuickBarcodeTimer_Tick(object? sender, EventArgs e)
        {
            // Stopping first makes each scheduled scan tick at most once.
            _quickBarcodeTimer.Stop();
            // _isQuickBarcodeAdding blocks a second add while AddLineButton_Click from an earlier
            // tick is still running.
            if (!_quickAddSalesEnabled || _isQuickBarcodeAdding || string.IsNullOrWhiteSpace(_pendingQuickBarcode))
                return;
            var scannedBarcode = _pendingQuickBarcode;
            // Digits are normalized and trimmed the same way as the pending barcode, so the two
            // texts compare in one form.
            var currentText = EnglishDigitsService.NormalizeDigits(ItemSearchComboBox.Text).Trim();
            if (!string.Equals(currentText, scannedBarcode, StringComparison.OrdinalIgnoreCase))
                return;
            var filtered = FilterItemsForPicker();
            var item = FindItemByBarcode(filtered, scannedBarcode);
            // A scale label is found by its item barcode part among the chosen group's and brand's
            // items and added with its weight as the quantity.
            var weightLabel = item is null ? AppSettingsService.ReadWeightBarcode(new AppSettingsService().Load(), scannedBarcode) : null;
            if (weightLabel is not null)
            {
                // The scanned text is replaced by the label's item part so unit and variant
                // matching below look for the item barcode, not the whole label.
                scannedBarcode = weightLabel.Value.Barcode;
                item = FindItemByBarcode(FilterItemsForPicker(string.Empty), scannedBarcode);
            }
            if (item is null)
                return;
            try
            {
                _isQuickBarcodeAdding = true;
                // Clearing the pending barcode before the add keeps a later tick from adding the
                // same scan again.
                _pendingQuickBarcode = string.Empty;
                ApplySelectedItem(item);
                SelectUnitByScannedBarcode(item, scannedBarcode);
                TrySelectVariantTrackingByBarcode(scannedBarcode);
                // Invariant culture always writes the weight with a dot, for example 1.25 becomes
                // "1.25"; a plain scan gets quantity 1.
                QuantityTextBox.Text = weightLabel?.Quantity.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "1";
                AddLineButton_Click(ItemSearchComboBox, new RoutedEventArgs());
            }
            finally
            {
                // In finally so the guard is released even when adding the line throws.
                _isQuickBarcodeAdding = false;
            }
        }

        /// <summary>
        /// Enter in the quantity box only moves on to the price box; it does not add the line.
        /// </summary>
        private void QuantityTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                FocusAndClearTextBox(CostTextBox);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Enter in the price box adds the line, with this box as sender.
        /// </summary>
        private void CostTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter || e.Key == Key.Return)
            {
                e.Handled = true;
                AddLineButton_Click(sender, new RoutedEventArgs());
            }
        }

        /// <summary>
        /// Backspace and Delete are applied by hand here, before the inner text box edits, so the
        /// filter receives the new text and caret together; when the template has no editable text
        /// box part, every key falls through to default handling.
        /// </summary>
        private void ItemSearchComboBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (_suppressItemSearch || ItemSearchComboBox.Template.FindName("PART_EditableTextBox", ItemSearchComboBox) is not TextBox edit)
                return;
            if (e.Key == Key.Enter || e.Key == Key.Return)
            {
                ProcessItemSearchEnter(sender, e);
                e.Handled = true;
                return;
            }
            if (e.Key == Key.Down)
            {
                MoveItemSearchSelection(1);
                e.Handled = true;
                return;
            }
            if (e.Key == Key.Up)
            {
                MoveItemSearchSelection(-1);
                e.Handled = true;
                return;
            }
            // Caret and selection are read before any change so the removal offsets match what the
            // user saw.
            var start = edit.SelectionStart;
            var len = edit.SelectionLength;
            var text = edit.Text;
            if (e.Key == Key.Back)
            {
                // A selection wins over the caret: the whole selection is removed and the caret
                // lands at its start.
                if (len > 0)
                {
                    text = text.Remove(start, len);
                    UpdateItemSearchTextAndFilter(text, start);
                }
                else if (start > 0)
                {
                    // With no selection, the character left of the caret goes, e.g. "abcd" with
                    // caret 2 becomes "acd" with caret 1.
                    text = text.Remove(start - 1, 1);
                    UpdateItemSearchTextAndFilter(text, start - 1);
                }
                else
                    return;
                e.Handled = true;
                return;
            }
            if (e.Key == Key.Delete)
            {
                if (len > 0)
                {
                    text = text.Remove(start, len);
                    UpdateItemSearchTextAndFilter(text, start);
                }
                else if (start < text.Length)
                {
                    // Delete removes the character right of the caret and keeps the caret, e.g.
                    // "abcd" with caret 2 becomes "abd" with caret 2; at the end of the text
                    // nothing is handled.
                    text = text.Remove(start, 1);
                    UpdateItemSearchTextAndFilter(text, start);
                }
                else
                    return;
                e.Handled = true;
            }
        }

        private void ItemSearchComboBox_KeyUp(object sender, KeyEventArgs e)
        {
            if (_suppressItemSearch)
                return;
            // Navigation, modifier and editing keys are skipped because they either leave the text
            // unchanged or were already applied in the preview handler.
            if (e.Key is Key.Back or Key.Tab or Key.Enter or Key.Escape or Key.Left or Key.Up or Key.Right or Key.Down or Key.Delete or Key.LeftShift or Key.RightShift or Key.LeftCtrl or Key.RightCtrl)
                return;
            var text = ItemSearchComboBox.Text;
            RefreshItemSearchList(text);
            // The drop-down opens only for non-blank text that has at least one match.
            ItemSearchComboBox.IsDropDownOpen = !string.IsNullOrWhiteSpace(text) && _filteredItemSearch.Count > 0;
            // Every refresh reschedules the quick add with the current text.
            ScheduleQuickBarcodeAutoAdd(text);
        }

        private void ItemSearchComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressItemSearch || ItemSearchComboBox.SelectedItem is not BeginningInventoryItemLookup item)
                return;
            // The flag is raised around the text write so this write does not re-run the search
            // and selection handlers.
            _suppressItemSearch = true;
            ItemSearchComboBox.Text = item.ToString();
            MoveComboCaretToEnd(ItemSearchComboBox);
            _suppressItemSearch = false;
            ApplySelectedItem(item);
        }

        /// <summary>
        /// Leaving the box commits its text: a match is selected and applied, blank text clears the
        /// selection, and unmatched text is left as typed.
        /// </summary>
        private void ItemSearchComboBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (_suppressItemSearch)
                return;
            var searchedBarcode = EnglishDigitsService.NormalizeDigits(ItemSearchComboBox.Text).Trim();
            var matchedItem = FindItemBySearchText(searchedBarcode);
            if (matchedItem is not null)
            {
                _suppressItemSearch = true;
                ItemSearchComboBox.SelectedItem = matchedItem;
                ItemSearchComboBox.Text = matchedItem.ToString();
                _suppressItemSearch = false;
                ApplySelectedItem(matchedItem);
            }
            else if (string.IsNullOrWhiteSpace(searchedBarcode))
                ItemSearchComboBox.SelectedItem = null;
        }

        private void ItemSearchComboBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Events already marked handled, such as Enter processed in the preview handler, are
            // skipped so Enter is not processed twice.
            if (e.Handled || (e.Key != Key.Enter && e.Key != Key.Return))
                return;
            ProcessItemSearchEnter(sender, e);
            e.Handled = true;
        }

        private void ProcessItemSearchEnter(object sender, KeyEventArgs e)
        {
            // Cancelling the pending timer add keeps Enter and the timer from both adding the same
            // scan.
            _quickBarcodeTimer.Stop();
            _pendingQuickBarcode = string.Empty;
            var search = EnglishDigitsService.NormalizeDigits(ItemSearchComboBox.Text).Trim();
            var filtered = FilterItemsForPicker();
            // Settings are loaded once here for both scale-label parsing and the quick-add flag.
            var settings = new AppSettingsService().Load();
            var exactBarcodeItem = FindItemByBarcode(filtered, search);
            // A scale label whose item barcode part is found among the chosen group's and brand's
            // items is added below with its weight as the quantity.
            var weightLabel = exactBarcodeItem is null ? AppSettingsService.ReadWeightBarcode(settings, search) : null;
            // A scale label counts only when its item part resolves to an item; otherwise it is
            // dropped so it cannot force an add of an item found some other way.
            if (weightLabel is not null && FindItemByBarcode(FilterItemsForPicker(string.Empty), weightLabel.Value.Barcode) is { } weighedItem)
            {
                exactBarcodeItem = weighedItem;
                search = weightLabel.Value.Barcode;
            }
            else
                weightLabel = null;
            // Resolution order is exact barcode or scale label, current combo selection, text
            // search, then the first filtered item, so a partial name with no selection still
            // picks something when the filtered list is not empty.
            var item = exactBarcodeItem ??
                ItemSearchComboBox.SelectedItem as BeginningInventoryItemLookup ??
                FindItemBySearchText(search) ??
                filtered.FirstOrDefault();
            if (item is null)
            {
                MessageBox.Show("لم يتم العثور على صنف مطابق.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // The item is applied before unit and variant matching because both read the item and
            // _selectedItem that this sets.
            ApplySelectedItem(item);
            var unitMatchedBarcode = SelectUnitByScannedBarcode(item, search);
            var trackingMatchedBarcode = TrySelectVariantTrackingByBarcode(search);
            var autoAddEnabled = settings.QuickAddSales;
            // A variant barcode match always adds a line with quantity 1. A plain barcode match
            // adds only when quick add is on. A scale label always adds, with its weight as the
            // quantity. A name search moves focus to quantity instead.
            if (trackingMatchedBarcode || weightLabel is not null || (autoAddEnabled && exactBarcodeItem is not null))
            {
                QuantityTextBox.Text = weightLabel?.Quantity.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "1";
                AddLineButton_Click(sender, e);
                return;
            }
            // Without an automatic add, focus moves to quantity so the user can finish the row.
            FocusAndClearTextBox(QuantityTextBox);
        }

        /// <summary>
        /// Only stored barcodes are normalized and trimmed, so callers pass an already normalized
        /// barcode; item, unit and variant barcodes are all searched, and with duplicates the first
        /// item in list order wins.
        /// </summary>
        private static BeginningInventoryItemLookup? FindItemByBarcode(IEnumerable<BeginningInventoryItemLookup> items, string barcode) =>
            items.FirstOrDefault(x =>
                x.AllBarcodes.Any(value => string.Equals(EnglishDigitsService.NormalizeDigits(value).Trim(), barcode, StringComparison.OrdinalIgnoreCase)) ||
                x.Units.Any(unit => unit.GetBarcodes().Any(value => string.Equals(EnglishDigitsService.NormalizeDigits(value).Trim(), barcode, StringComparison.OrdinalIgnoreCase))) ||
                x.VariantBarcodes.Any(value => string.Equals(EnglishDigitsService.NormalizeDigits(value).Trim(), barcode, StringComparison.OrdinalIgnoreCase)));

        /// <summary>
        /// Returns true when one of the item's units owns the barcode, and switches the row to that
        /// unit's factor and price.
        /// </summary>
        private bool SelectUnitByScannedBarcode(BeginningInventoryItemLookup item, string barcode)
        {
            var normalizedBarcode = EnglishDigitsService.NormalizeDigits(barcode).Trim();
            if (string.IsNullOrWhiteSpace(normalizedBarcode))
                return false;
            var matchedUnit = item.Units.FirstOrDefault(unit =>
                unit.GetBarcodes().Any(value => string.Equals(EnglishDigitsService.NormalizeDigits(value).Trim(), normalizedBarcode, StringComparison.OrdinalIgnoreCase)));
            if (matchedUnit is null)
                return false;
            UnitComboBox.SelectedValue = matchedUnit.UnitId;
            BarcodeTextBox.Text = normalizedBarcode;
            // Called directly as well as through the unit combo's selection change, so the fields
            // refresh before the overrides below.
            UpdateSelectedUnitValues();
            if (UnitComboBox.SelectedItem is ItemUnitLookupOption lookupOption)
            {
                // UpdateSelectedUnitValues keeps any existing positive price and replaces the
                // barcode, so the scanned unit's price and the scanned barcode are written again
                // here.
                CostTextBox.Text = FormatNumber(ResolveUnitSalePrice(lookupOption));
                FactorTextBox.Text = (lookupOption.Factor <= 0 ? 1m : lookupOption.Factor).ToString("N2");
                BarcodeTextBox.Text = normalizedBarcode;
                UpdateEntryPreview();
            }
            return true;
        }

        /// <summary>
        /// Only a variant item type with a store chosen can match; the barcode must belong to a
        /// tracking option available in that store.
        /// </summary>
        private bool TrySelectVariantTrackingByBarcode(string barcode)
        {
            barcode = EnglishDigitsService.NormalizeDigits(barcode).Trim();
            if (_selectedItem is null || string.IsNullOrWhiteSpace(barcode) || StoreComboBox.SelectedItem is not AccountingAccount store)
                return false;
            var itemType = _selectedItem.ItemType;
            if (!TrackingTypeHelper.IsVariant(itemType))
                return false;
            var option = _service.GetAvailableTrackingOptions(_selectedItem.ItemId, itemType, store.Id, store.AccountCode, store.ArabicName)
                .FirstOrDefault(x => string.Equals(EnglishDigitsService.NormalizeDigits(x.Barcode).Trim(), barcode, StringComparison.OrdinalIgnoreCase));
            if (option is null)
                return false;
            // A variant scan always means one piece, so quantity and the pending tracking are
            // replaced by a single record of quantity 1.
            QuantityTextBox.Text = "1";
            _pendingTracking =
            [
                new BeginningInventoryTrackingRecord
                {
                    TrackingType = option.TrackingType,
                    Variant1Id = option.Variant1Id,
                    Variant1Name = option.Variant1Name,
                    Variant1ValueId = option.Variant1ValueId,
                    Variant1ValueName = option.Variant1ValueName,
                    Variant2Id = option.Variant2Id,
                    Variant2Name = option.Variant2Name,
                    Variant2ValueId = option.Variant2ValueId,
                    Variant2ValueName = option.Variant2ValueName,
                    Barcode = option.Barcode,
                    Quantity = 1
                }
            ];
            TrackingSummaryTextBox.Text = "1 سطر";
            BarcodeTextBox.Text = option.Barcode;
            return true;
        }

        /// <summary>
        /// Makes item the current entry item and rebuilds everything derived from it.
        /// </summary>
        private void ApplySelectedItem(BeginningInventoryItemLookup item)
        {
            _selectedItem = item;
            // Pending tracking is cleared so variant choices for the previous item never carry
            // over to this one.
            _pendingTracking = [];
            SelectedItemTextBox.Text = item.ToString();
            TrackingSummaryTextBox.Text = "-";
            // A factor of zero or less is treated as 1, and units are sorted by factor, e.g.
            // factors 12, 0, 1 become 1, 1, 12.
            var units = item.Units.Select(unit => new ItemUnitLookupOption
            {
                UnitId = unit.UnitId,
                UnitCode = unit.UnitCode,
                ArabicName = unit.UnitArabicName,
                Factor = unit.Factor <= 0 ? 1m : unit.Factor,
                Cost = unit.Cost,
                Price1 = unit.Price1,
                Price2 = unit.Price2,
                Price3 = unit.Price3
            }).OrderBy(x => x.Factor).ToList();
            UnitComboBox.ItemsSource = units;
            // The item's default unit is used when listed; otherwise the smallest-factor unit is
            // chosen, or none when the item has no units.
            var defaultUnit = units.FirstOrDefault(x => item.DefaultUnit is not null && x.UnitId == item.DefaultUnit.UnitId) ?? units.FirstOrDefault();
            UnitComboBox.SelectedValue = defaultUnit?.UnitId;
        var itemRecord = _itemRecords.FirstOrDefault(x => x.Id == item.ItemId);
        // Tax falls back from the item's tax id, to its tax name, to the entry named as no tax, to
        // the first tax; it is null only when no taxes are loaded.
        var defaultTax = _taxes.FirstOrDefault(x => x.Id == itemRecord?.DefaultTaxId)
            ?? _taxes.FirstOrDefault(x => x.ArabicName == itemRecord?.DefaultTaxName)
            ?? _taxes.FirstOrDefault(x => x.ArabicName == "بدون ضريبة")
            ?? _taxes.FirstOrDefault();
            TaxComboBox.SelectedItem = defaultTax;
            // Runs after the tax is set so the preview uses the new item's tax.
            UpdateSelectedUnitValues();
        }

        private void UnitComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateSelectedUnitValues();
        }

        private void TaxComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateEntryPreview();
        }

        private void EntryFields_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateEntryPreview();
        }

        private void UpdateSelectedUnitValues()
        {
            // With no item or unit, the derived fields are blanked and the preview recomputed from
            // what remains.
            if (_selectedItem is null || UnitComboBox.SelectedItem is not ItemUnitLookupOption unit)
            {
                FactorTextBox.Text = string.Empty;
                BarcodeTextBox.Text = string.Empty;
                AvailableQtyTextBox.Text = string.Empty;
                CostTextBox.Text = string.Empty;
                UpdateEntryPreview();
                return;
            }
            var store = StoreComboBox.SelectedItem as AccountingAccount;
            var itemRecord = _itemRecords.FirstOrDefault(x => x.Id == _selectedItem.ItemId);
            // Stock stays 0 when the item record is missing; composite items use their own
            // availability query.
            decimal availableBase = 0m;
            if (itemRecord is not null && string.Equals(itemRecord.ItemType, "تجميعي", StringComparison.OrdinalIgnoreCase))
            {
                // A missing store is passed as empty strings rather than null.
                availableBase = _service.GetCompositeAvailableQuantityBase(_selectedItem.ItemId, store?.Id ?? string.Empty, store?.AccountCode ?? string.Empty, store?.ArabicName ?? string.Empty);
            }
            else if (itemRecord is not null && !string.Equals(itemRecord.ItemType, "خدمة", StringComparison.OrdinalIgnoreCase) && !string.Equals(itemRecord.ItemType, "إضافات", StringComparison.OrdinalIgnoreCase))
            {
                availableBase = _service.GetAvailableQuantityBase(_selectedItem.ItemId, store?.Id ?? string.Empty, store?.AccountCode ?? string.Empty, store?.ArabicName ?? string.Empty);
            }
            var factor = unit.Factor <= 0 ? 1m : unit.Factor;
            FactorTextBox.Text = factor.ToString("N2");
            BarcodeTextBox.Text = ResolveBarcode(_selectedItem, unit.UnitId);
            // Stock is shown in the chosen unit, e.g. 30 base units at factor 12 shows 2.50;
            // service and additions types show "-" and are never queried.
            AvailableQtyTextBox.Text = itemRecord is not null && (string.Equals(itemRecord.ItemType, "خدمة", StringComparison.OrdinalIgnoreCase) || string.Equals(itemRecord.ItemType, "إضافات", StringComparison.OrdinalIgnoreCase))
                ? "-"
                : (availableBase / factor).ToString("N2");
            var existingCost = ParseDecimal(CostTextBox.Text);
            // The price is filled only when the current one is zero or less, so a typed price
            // survives a unit change.
            if (existingCost <= 0)
                CostTextBox.Text = FormatNumber(ResolveUnitSalePrice(unit));
            UpdateEntryPreview();
        }

        /// <summary>
        /// The customer's price level picks Price2 or Price3 when that price is positive;
        /// otherwise, and with no customer, Price1 is used, e.g. level two with Price2 of 0 gives
        /// Price1.
        /// </summary>
        private decimal ResolveUnitSalePrice(ItemUnitLookupOption unit)
        {
            var priceLevel = (CustomerComboBox.SelectedItem as CustomerRecord)?.PriceLevel?.Trim();
            return priceLevel switch
            {
                "المستوى الثاني" when unit.Price2 > 0 => unit.Price2,
                "المستوى الثالث" when unit.Price3 > 0 => unit.Price3,
                _ => unit.Price1
            };
        }

        /// <summary>
        /// Recomputes the row preview from the text boxes on every relevant change, e.g. quantity
        /// 3, price 10 and a 15 percent tax show 30.00 and 4.50.
        /// </summary>
        private void UpdateEntryPreview()
        {
            var quantity = ParseDecimal(QuantityTextBox.Text);
            var price = ParseDecimal(CostTextBox.Text);
            var discountAmount = ParseDecimal(DiscountAmountTextBox.Text);
            var discountPercent = ParseDecimal(DiscountPercentTextBox.Text);
            var gross = quantity * price;
            var percentAmount = gross * (discountPercent / 100m);
            var taxable = Math.Max(0, gross - discountAmount - percentAmount);
            var tax = TaxComboBox.SelectedItem as TaxRecord;
            var taxAmount = 0m;
            // A missing tax, a zero rate or the no-tax entry leaves the tax at 0; a percentage
            // type applies to the gross, any other type adds its rate as a fixed amount.
            if (tax is not null && tax.Rate > 0 && !string.Equals(tax.ArabicName, "بدون ضريبة", StringComparison.OrdinalIgnoreCase))
            {
                taxAmount = string.Equals(tax.TaxType, "نسبة", StringComparison.OrdinalIgnoreCase)
                    ? gross * (tax.Rate / 100m)
                    : tax.Rate;
            }
            LineTotalTextBox.Text = gross.ToString("N2");
            LineTaxAmountTextBox.Text = taxAmount.ToString("N2");
        }

        /// <summary>
        /// Checks in order: item chosen, tracking needed, positive quantity, store chosen, stock
        /// available; the first failure shows a message and stops.
        /// </summary>
        private void TrackItemButton_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedItem is null)
            {
                MessageBox.Show("اختر الصنف أولاً.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (!TrackingTypeHelper.RequiresTracking(_selectedItem.ItemType))
            {
                MessageBox.Show("هذا الصنف لا يحتاج إلى تتبع.", Title, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var quantity = ParseDecimal(QuantityTextBox.Text);
            if (quantity <= 0)
            {
                MessageBox.Show("أدخل الكمية أولاً قبل تتبع الصنف.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (StoreComboBox.SelectedItem is not AccountingAccount store)
            {
                MessageBox.Show("اختر المخزن أولاً.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            var available = _service.GetAvailableTrackingOptions(_selectedItem.ItemId, _selectedItem.ItemType, store.Id, store.AccountCode, store.ArabicName);
            if (available.Count == 0)
            {
                MessageBox.Show("لا يوجد رصيد تتبع متاح لهذا الصنف في المخزن المحدد.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // The dialog receives the current pending tracking so existing choices can be edited
            // rather than re-entered.
            var dialog = new SalesTrackingWindow(_selectedItem.ItemType, quantity, available, _pendingTracking) { Owner = this };
            if (dialog.ShowDialog() != true)
                return;
            // Pending tracking is replaced only when the dialog returns true; cancelling keeps the
            // earlier entries.
            _pendingTracking = dialog.TrackingEntries;
            TrackingSummaryTextBox.Text = _pendingTracking.Count == 0 ? "-" : $"{_pendingTracking.Count} سطر";
        }
    }
}

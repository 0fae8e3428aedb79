/*
 * Turns point-of-sale input into a selected item, unit, tax and quantity, and from there into cart
 * lines. Item tiles, group buttons, the search box and the quick-quantity keypad all lead into
 * ApplySelectedItem. That method sets _selectedItem, fills the unit and tax boxes, and calls
 * UpdateSelectedUnitValues to refresh availability, factor, barcode and price before
 * UpdateEntryPreview. The customer choice sets the price level used by ResolveUnitSalePrice, so
 * changing the customer reprices the current selection. The _handlingBarcodeSearch and
 * _suppressCustomerTextSearch flags mark moments when this code is itself changing a control whose
 * change handlers would otherwise react.
 */
using System.Globalization;
using System.Drawing.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Xps;
using System.Windows.Xps.Packaging;
using Peltalix.Desktop.Models;
using Peltalix.Desktop.Services;
using Microsoft.Win32;

namespace Peltalix.Desktop;

public partial class PointOfSaleWindow
{
    /// <summary>
    /// Builds a modal note picker at runtime for the invoice line held in the clicked button's Tag.
    /// Choosing a note or clearing it writes line.ItemNote and closes the dialog. Closing the
    /// window any other way leaves the note as it was.
    /// </summary>
    private void ItemNoteButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: SalesInvoiceLineViewModel line })
        {
            return;
        }

        // Notes are reloaded on every click. When there are none, an information box is shown and
        // no dialog opens.
        var notes = new SalesNotesService().Load();
        if (notes.Count == 0)
        {
            MessageBox.Show("لا توجد ملاحظات أصناف مسجلة.", "ملاحظات الصنف", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The line's current note is compared case-insensitively with each button's text to paint
        // that button in the highlighted colours.
        var currentValue = line.ItemNote ?? string.Empty;

        var panel = new WrapPanel
        {
            Margin = new Thickness(14),
            ItemWidth = 135,
            ItemHeight = 48,
            HorizontalAlignment = HorizontalAlignment.Center
        };

        var dialog = new Window
        {
            Title = "اختيار ملاحظة الصنف",
            Width = 500,
            Height = 420,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = this,
            ResizeMode = ResizeMode.NoResize,
            FlowDirection = FlowDirection.RightToLeft,
            Background = new SolidColorBrush(Color.FromRgb(247, 250, 255))
        };

        foreach (var note in notes)
        {
            // Falls back to the English name when the Arabic one is blank. The same text goes into
            // Tag and is what gets saved, so a line stores the displayed wording rather than an
            // id.
            var text = string.IsNullOrWhiteSpace(note.ArabicName) ? note.EnglishName : note.ArabicName;
            var noteButton = new Button
            {
                Content = text,
                Tag = text,
                Margin = new Thickness(5),
                Padding = new Thickness(8),
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                Cursor = Cursors.Hand,
                Background = string.Equals(currentValue, text, StringComparison.OrdinalIgnoreCase)
                    ? new SolidColorBrush(Color.FromRgb(39, 76, 136))
                    : new SolidColorBrush(Color.FromRgb(232, 240, 251)),
                Foreground = string.Equals(currentValue, text, StringComparison.OrdinalIgnoreCase)
                    ? Brushes.White
                    : new SolidColorBrush(Color.FromRgb(23, 55, 98)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(205, 220, 240)),
                BorderThickness = new Thickness(1)
            };

            noteButton.Click += (_, _) =>
            {
                line.ItemNote = noteButton.Tag?.ToString() ?? string.Empty;
                // Setting DialogResult on a window opened with ShowDialog closes it and lets
                // ShowDialog return.
                dialog.DialogResult = true;
            };

            panel.Children.Add(noteButton);
        }

        var clearNoteButton = new Button
        {
            Content = "مسح الملاحظة",
            Height = 40,
            Width = 150,
            Margin = new Thickness(8),
            Background = new SolidColorBrush(Color.FromRgb(235, 87, 87)),
            Foreground = Brushes.White
        };

        clearNoteButton.Click += (_, _) =>
        {
            line.ItemNote = string.Empty;
            dialog.DialogResult = true;
        };

        var bottomButtons = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        bottomButtons.Children.Add(clearNoteButton);

        // The bottom strip is docked and added before the scroll viewer, so the viewer, as the
        // last child, fills the space that remains.
        var host = new DockPanel();
        DockPanel.SetDock(bottomButtons, Dock.Bottom);
        host.Children.Add(bottomButtons);
        host.Children.Add(new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        dialog.Content = host;

        dialog.ShowDialog();
    }

    /// <summary>
    /// When leaving the box with typed text but no selected customer, this looks for an exact,
    /// case-insensitive match on Arabic name, English name, phone, search code or account code. The
    /// first customer in _customers that matches wins. With no match, the typed text stays and
    /// nothing is selected.
    /// </summary>
    private void CustomerComboBox_LostFocus(object sender, RoutedEventArgs e)
    {
        if (CustomerComboBox.SelectedItem is CustomerRecord)
        {
            return;
        }

        var text = CustomerComboBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        var match = _customers.FirstOrDefault(customer =>
            string.Equals(customer.ArabicName, text, StringComparison.OrdinalIgnoreCase)
            || string.Equals(customer.EnglishName, text, StringComparison.OrdinalIgnoreCase)
            || string.Equals(customer.Phone, text, StringComparison.OrdinalIgnoreCase)
            || string.Equals(customer.SearchCode, text, StringComparison.OrdinalIgnoreCase)
            || string.Equals(customer.AccountCode, text, StringComparison.OrdinalIgnoreCase));

        if (match is not null)
        {
            // The flag is raised only around the assignment, so that any text-search reaction to
            // the combo's text changing can tell that the change came from here.
            _suppressCustomerTextSearch = true;
            CustomerComboBox.SelectedItem = match;
            _suppressCustomerTextSearch = false;
        }
    }

    private void CustomerComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // With no customer, the balance shows 0.00 and no delivery line is ensured. With a
        // customer, the balance is read by account code and formatted with the current culture's
        // N2.
        var customer = CustomerComboBox.SelectedItem as CustomerRecord;
        if (customer is null)
        {
            CustomerBalanceTextBox.Text = "0.00";
        }
        else
        {
            CustomerBalanceTextBox.Text = _service.GetCustomerBalance(customer.AccountCode).ToString("N2");
            EnsureDeliveryLine();
        }

        // الأسعار تختلف باختلاف مستوى سعر العميل — أعد حساب الوحدة المختارة وإعادة بناء الأزرار
        // كي تعكس الأسعار المسجلة في بطاقة الوحدة للمستوى الجديد.
        if (_selectedItem is not null)
        {
            UpdateSelectedUnitValues();
            RebuildItemTiles();
        }
    }

    private void StoreComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Re-applying the item for the new store clears any pending tracking and recomputes
        // availability against that store.
        if (_selectedItem is not null)
        {
            ApplySelectedItem(_selectedItem);
        }
    }

    private void PaymentStatusComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The summary is recalculated before visibility and visuals are updated, so both reflect
        // the totals for the new payment status.
        RecalculateSummary();
        ApplyFieldVisibility();
        UpdatePaymentStatusVisual();
    }

    /// <summary>
    /// Each text change tries to resolve the search to a single item and, on success, adds it to
    /// the cart and clears the box. Lookup order: variant barcodes first, then, only when
    /// QuickAddSales is on, any barcode or the item code, then a scale-label parse. When nothing
    /// matches, the tiles are rebuilt instead.
    /// </summary>
    private void ItemSearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Clear() and the add steps below raise TextChanged again. This guard stops that nested
        // call from searching or adding a second time.
        if (_handlingBarcodeSearch)
        {
            return;
        }

        var search = ItemSearchTextBox.Text.Trim();
        var barcodeMatch = _items.FirstOrDefault(item =>
            item.VariantBarcodes.Any(barcode => string.Equals(barcode, search, StringComparison.OrdinalIgnoreCase)));

        // Settings are loaded on every keystroke, so a changed QuickAddSales or weight-label
        // setting takes effect without reopening the window.
        var settings = new AppSettingsService().Load();
        if (barcodeMatch is null && settings.QuickAddSales)
        {
            barcodeMatch = _items.FirstOrDefault(item =>
                item.AllBarcodes.Any(barcode => string.Equals(barcode, search, StringComparison.OrdinalIgnoreCase))
                || string.Equals(item.Code, search, StringComparison.OrdinalIgnoreCase));
        }

        // A scale label is found by its item barcode part and added with its weight as quantity.
        var weightLabel = barcodeMatch is null ? AppSettingsService.ReadWeightBarcode(settings, search) : null;
        if (weightLabel is not null)
        {
            // The search text is replaced by the label's item barcode, so the variant lookup below
            // uses that part rather than the whole label.
            search = weightLabel.Value.Barcode;
            barcodeMatch = _items.FirstOrDefault(item => item.AllBarcodes.Any(barcode => string.Equals(barcode, search, StringComparison.OrdinalIgnoreCase)));
        }

        if (barcodeMatch is not null)
        {
            _handlingBarcodeSearch = true;
            try
            {
                ApplySelectedItem(barcodeMatch);
                // Order matters: TrySelectVariantTrackingByBarcode may set the quantity to 1, and
                // the weight written on the next line then overwrites it.
                TrySelectVariantTrackingByBarcode(search);
                // The weight is written with the invariant culture, for example 1.25 becomes
                // "1.25", whatever the UI culture's decimal separator is.
                if (weightLabel is not null) QuantityTextBox.Text = weightLabel.Value.Quantity.ToString(CultureInfo.InvariantCulture);
                AddCurrentSelectionToCart();
                ItemSearchTextBox.Clear();
            }
            finally
            {
                _handlingBarcodeSearch = false;
            }

            return;
        }

        RebuildItemTiles();
    }

    private void GroupButton_Click(object sender, RoutedEventArgs e)
    {
        // A missing Tag becomes an empty id. Each group's IsSelected is then set by
        // case-insensitive comparison with that id.
        _selectedGroupId = (sender as FrameworkElement)?.Tag?.ToString() ?? string.Empty;

        foreach (var group in _groups)
        {
            group.IsSelected = string.Equals(group.Id, _selectedGroupId, StringComparison.OrdinalIgnoreCase);
        }

        if (string.IsNullOrWhiteSpace(_selectedGroupId))
        {
            // With an empty id no group matches above, so the first group is marked selected
            // through SetSelected.
            _groups.FirstOrDefault()?.SetSelected(true);
        }

        RebuildItemTiles();
    }

    /// <summary>
    /// Adding from a tile needs a Tag id that matches an item in _items. Cancelling the unit dialog
    /// stops before anything is added. Tracked item types open the tracking dialog before the add.
    /// </summary>
    private void ItemTileButton_Click(object sender, RoutedEventArgs e)
    {
        var itemId = (sender as FrameworkElement)?.Tag?.ToString();
        if (string.IsNullOrWhiteSpace(itemId)) return;
        var item = _items.FirstOrDefault(candidate => candidate.ItemId == itemId);
        if (item is null) return;

        ApplySelectedItem(item);
        if (!EnsureUnitSelectedForItem(item)) return;
        TryOpenTrackingSelectionForCurrentItem();
        AddCurrentSelectionToCart();
    }

    private void ApplySelectedItem(BeginningInventoryItemLookup item)
    {
        _selectedItem = item;
        // Pending tracking belongs to the previously selected item, so it is emptied whenever the
        // selection is re-applied.
        _pendingTracking = [];
        SelectedItemTextBox.Text = item.ToString();
        TrackingSummaryTextBox.Text = "-";

        // Factors of zero or less become 1 here, and units are sorted by ascending factor. For
        // example, factors 12, 0 and 6 become 1, 6 and 12.
        var unitOptions = item.Units
            .Select(unit => new ItemUnitLookupOption
            {
                UnitId = unit.UnitId,
                UnitCode = unit.UnitCode,
                ArabicName = unit.UnitArabicName,
                Factor = unit.Factor <= 0 ? 1 : unit.Factor,
                Cost = unit.Cost,
                Price1 = unit.Price1,
                Price2 = unit.Price2,
                Price3 = unit.Price3
            })
            .OrderBy(x => x.Factor)
            .ToList();

        UnitComboBox.ItemsSource = unitOptions;
        // Uses the item's default unit when it is among the options; otherwise it uses the first
        // option, which is the one with the smallest factor.
        var defaultUnit = unitOptions.FirstOrDefault(x => item.DefaultUnit is not null && x.UnitId == item.DefaultUnit.UnitId) ?? unitOptions.FirstOrDefault();
        UnitComboBox.SelectedValue = defaultUnit?.UnitId;

        var itemRecord = _itemRecords.FirstOrDefault(x => x.Id == item.ItemId);
        // Tax fallback order: the item's default tax id, then its default tax name, then the entry
        // with the fixed no-tax name, then the first tax in the list.
        var selectedTax = _taxes.FirstOrDefault(x => x.Id == itemRecord?.DefaultTaxId)
            ?? _taxes.FirstOrDefault(x => x.ArabicName == itemRecord?.DefaultTaxName)
            ?? _taxes.FirstOrDefault(x => x.ArabicName == "بدون ضريبة")
            ?? _taxes.FirstOrDefault();
        TaxComboBox.SelectedItem = selectedTax;
        UpdateSelectedUnitValues();
    }

    private bool EnsureUnitSelectedForItem(BeginningInventoryItemLookup item)
    {
        // With one unit or none there is nothing to choose, so the caller proceeds without a
        // dialog.
        var unitOptions = (UnitComboBox.ItemsSource as IEnumerable<ItemUnitLookupOption>)?.ToList() ?? [];
        if (unitOptions.Count <= 1)
        {
            return true;
        }

        var dialog = new PosUnitSelectionWindow(item.ArabicName, unitOptions)
        {
            Owner = this,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };

        // Returns false on cancel or when no unit was chosen, and the tile click then skips the
        // add.
        if (dialog.ShowDialog() != true || dialog.SelectedUnit is null)
        {
            return false;
        }

        UnitComboBox.SelectedValue = dialog.SelectedUnit.UnitId;
        UpdateSelectedUnitValues();
        return true;
    }

    private decimal ResolveQuickQuantity()
    {
        var typed = ParseDecimal(_quickQuantityText);
        // Values that do not parse above zero fall back to 1. For example, an empty text or "0"
        // gives 1, and "2.5" gives 2.5.
        return typed > 0 ? typed : 1;
    }

    private void ResetQuickQuantity()
    {
        _quickQuantityText = string.Empty;
        if (QuickQuantityTextBlock is not null) QuickQuantityTextBlock.Text = string.Empty;
        HighlightQuickQuantityButton(null);
    }

    private void QuickQuantityButton_Click(object sender, RoutedEventArgs e)
    {
        // The key is the button's visible content, so each keypad button's label is the character
        // it appends.
        var key = (sender as Button)?.Content?.ToString() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(key))
        {
            return;
        }

        // A second decimal point is ignored.
        if (key == "." && _quickQuantityText.Contains('.'))
        {
            return;
        }

        if (key == "." && string.IsNullOrWhiteSpace(_quickQuantityText))
        {
            // A leading point is prefixed with zero, so pressing "." then "5" gives "0.5".
            _quickQuantityText = "0";
        }

        if (_quickQuantityText == "0" && key != ".")
        {
            // A lone "0" is replaced by the next digit, so "0" then "5" gives "5" rather than
            // "05". Appending "1", ".", "." and "2" gives "1.2".
            _quickQuantityText = key;
        }
        else
        {
            _quickQuantityText += key;
        }

        QuickQuantityTextBlock.Text = _quickQuantityText;

        // The quantity box follows the keypad only while an item is selected.
        if (_selectedItem is not null)
        {
            QuantityTextBox.Text = ResolveQuickQuantity().ToString(CultureInfo.InvariantCulture);
        }
    }

    private void ClearQuickQuantityButton_Click(object sender, RoutedEventArgs e)
    {
        ResetQuickQuantity();
        if (_selectedItem is not null)
        {
            QuantityTextBox.Text = "1";
        }
    }

    /// <summary>
    /// Passing null, as ResetQuickQuantity does, unhighlights every keypad button. When the panel
    /// is null, nothing happens.
    /// </summary>
    private void HighlightQuickQuantityButton(Button? selectedButton)
    {
        if (QuickQuantityButtonsPanel is null)
        {
            return;
        }

        foreach (var button in QuickQuantityButtonsPanel.Children.OfType<Button>())
        {
            // ClearValue removes the locally set brushes, so each button returns to the background
            // and foreground its style gives it.
            button.ClearValue(Control.BackgroundProperty);
            button.ClearValue(Control.ForegroundProperty);
        }

        if (selectedButton is not null)
        {
            selectedButton.Background = new SolidColorBrush(Color.FromRgb(39, 76, 136));
            selectedButton.Foreground = Brushes.White;
        }
    }

    private void TrySelectVariantTrackingByBarcode(string barcode)
    {
        // Digits are normalized and the barcode trimmed here and on each option below, so both
        // sides are compared in the same form, case-insensitively.
        barcode = EnglishDigitsService.NormalizeDigits(barcode).Trim();
        // Nothing happens without a selected item, a non-blank barcode and a store of type
        // AccountingAccount.
        if (_selectedItem is null || string.IsNullOrWhiteSpace(barcode) || StoreComboBox.SelectedItem is not AccountingAccount selectedStore)
        {
            return;
        }

        var itemRecord = _itemRecords.FirstOrDefault(x => x.Id == _selectedItem.ItemId);
        var itemType = itemRecord?.ItemType ?? _selectedItem.ItemType;
        if (!TrackingTypeHelper.IsVariant(itemType))
        {
            return;
        }

        // Options come from stock for the selected item in the selected store. The first option
        // whose barcode matches is used.
        var matchedOption = _service.GetAvailableTrackingOptions(_selectedItem.ItemId, itemType, selectedStore.Id, selectedStore.AccountCode, selectedStore.ArabicName)
            .FirstOrDefault(x => string.Equals(EnglishDigitsService.NormalizeDigits(x.Barcode).Trim(), barcode, StringComparison.OrdinalIgnoreCase));
        if (matchedOption is null)
        {
            return;
        }

        QuantityTextBox.Text = "1";
        // The pending tracking is replaced, not added to, by a single record for the matched
        // variant with quantity 1, in step with the quantity box.
        _pendingTracking =
        [
            new BeginningInventoryTrackingRecord
            {
                TrackingType = matchedOption.TrackingType,
                Variant1Id = matchedOption.Variant1Id,
                Variant1Name = matchedOption.Variant1Name,
                Variant1ValueId = matchedOption.Variant1ValueId,
                Variant1ValueName = matchedOption.Variant1ValueName,
                Variant2Id = matchedOption.Variant2Id,
                Variant2Name = matchedOption.Variant2Name,
                Variant2ValueId = matchedOption.Variant2ValueId,
                Variant2ValueName = matchedOption.Variant2ValueName,
                Barcode = matchedOption.Barcode,
                Quantity = 1
            }
        ];
        TrackingSummaryTextBox.Text = "1 سطر";
        BarcodeTextBox.Text = matchedOption.Barcode;
    }

    private void TryOpenTrackingSelectionForCurrentItem()
    {
        if (_selectedItem is null)
        {
            return;
        }

        // The item type from _itemRecords takes precedence over the lookup's own type, as in
        // TrySelectVariantTrackingByBarcode.
        var itemRecord = _itemRecords.FirstOrDefault(x => x.Id == _selectedItem.ItemId);
        var itemType = itemRecord?.ItemType ?? _selectedItem.ItemType;
        if (!TrackingTypeHelper.RequiresTracking(itemType))
        {
            return;
        }

        // Calls the tracking button's click handler directly, with a Click event whose source is
        // that button, so the normal tracking dialog opens without a real click.
        TrackItemButton_Click(TrackItemButton, new RoutedEventArgs(Button.ClickEvent, TrackItemButton));
    }

    private void UnitComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateSelectedUnitValues();
    }

    private void UpdateSelectedUnitValues()
    {
        // Without a selected item or unit, the unit fields are blanked but the entry preview is
        // still refreshed.
        if (_selectedItem is null || UnitComboBox.SelectedItem is not ItemUnitLookupOption selectedUnit)
        {
            AvailableQtyTextBox.Text = string.Empty;
            CostTextBox.Text = string.Empty;
            BarcodeTextBox.Text = string.Empty;
            FactorTextBox.Text = string.Empty;
            UpdateEntryPreview();
            return;
        }

        var selectedStore = StoreComboBox.SelectedItem as AccountingAccount;
        var itemRecord = _itemRecords.FirstOrDefault(x => x.Id == _selectedItem.ItemId);

        // Availability depends on the item type. The composite type uses the composite quantity.
        // Service and add-on types are not looked up and display "-". Other known types use the
        // plain base quantity. An item missing from _itemRecords keeps 0 and displays 0.00.
        decimal totalAvailableBase = 0;
        if (itemRecord is not null && string.Equals(itemRecord.ItemType, "تجميعي", StringComparison.OrdinalIgnoreCase))
        {
            totalAvailableBase = _service.GetCompositeAvailableQuantityBase(_selectedItem.ItemId, selectedStore?.Id ?? string.Empty, selectedStore?.AccountCode ?? string.Empty, selectedStore?.ArabicName ?? string.Empty);
        }
        else if (itemRecord is not null
                 && !string.Equals(itemRecord.ItemType, "خدمة", StringComparison.OrdinalIgnoreCase)
                 && !string.Equals(itemRecord.ItemType, "إضافات", StringComparison.OrdinalIgnoreCase))
        {
            totalAvailableBase = _service.GetAvailableQuantityBase(_selectedItem.ItemId, selectedStore?.Id ?? string.Empty, selectedStore?.AccountCode ?? string.Empty, selectedStore?.ArabicName ?? string.Empty);
        }

        // Guards the division below against zero. For example, 24 base units with factor 12 show
        // 2.00 available.
        var factor = selectedUnit.Factor <= 0 ? 1 : selectedUnit.Factor;
        FactorTextBox.Text = factor.ToString("N2");
        BarcodeTextBox.Text = ResolveBarcode(_selectedItem, selectedUnit.UnitId);
        AvailableQtyTextBox.Text = itemRecord is not null
            && (string.Equals(itemRecord.ItemType, "خدمة", StringComparison.OrdinalIgnoreCase)
                || string.Equals(itemRecord.ItemType, "إضافات", StringComparison.OrdinalIgnoreCase))
            ? "-"
            : (totalAvailableBase / factor).ToString("N2");
        // This box shows the sale price for the customer's price level, not the unit's cost.
        CostTextBox.Text = ResolveUnitSalePrice(selectedUnit).ToString("N2");
        UpdateEntryPreview();
    }

    /// <summary>
    /// يختار سعر الوحدة وفق مستوى سعر العميل، ويعود إلى السعر الأول
    /// إذا لم يكن سعر المستوى محدداً.
    /// </summary>
    private decimal ResolveUnitSalePrice(ItemUnitLookupOption unit)
    {
        // With no customer the level is null and Price1 is used. A customer on the second level
        // whose Price2 is 0 also gets Price1, while a Price2 of 4.50 would be used.
        var tier = (CustomerComboBox.SelectedItem as CustomerRecord)?.PriceLevel?.Trim();
        return tier switch
        {
            "المستوى الثاني" when unit.Price2 > 0 => unit.Price2,
            "المستوى الثالث" when unit.Price3 > 0 => unit.Price3,
            _ => unit.Price1
        };
    }

    private void TaxComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Tax and typed entry fields feed only the preview, which is recomputed on every change.
        UpdateEntryPreview();
    }

    private void EntryFields_TextChanged(object sender, TextChangedEventArgs e)
    {
        UpdateEntryPreview();
    }
}

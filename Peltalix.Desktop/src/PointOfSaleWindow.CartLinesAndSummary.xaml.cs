/*
 * Builds the point-of-sale cart from the item entry fields and keeps the invoice totals current.
 * UpdateEntryPreview shows the line total and tax for the values being typed.
 * AddCurrentSelectionToCart turns those values into one or more SalesInvoiceLineViewModel rows in
 * _lines, opening the tracking dialog first when the item type needs it. Each added row is
 * subscribed to Line_PropertyChanged, so quantity edits pass through ValidateLineQuantity, which
 * caps them to the stock available in the row's unit. Every row or input change ends in
 * RecalculateSummary, which sums the rows, applies the invoice discount, restaurant hall service
 * and payment status, and then updates the save buttons.
 */
using Peltalix.Desktop;
using System.ComponentModel;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Drawing.Printing;
using System.Printing;
using Microsoft.Win32;
using Peltalix.Desktop.Models;
using Peltalix.Desktop.Services;
using QRCoder;


namespace Peltalix.Desktop;

public partial class PointOfSaleWindow
{
    private void UpdateEntryPreview()
    {
        // Handlers can run while the window's XAML is still loading, before every named control
        // exists, so the preview is skipped until all seven boxes are present.
        if (QuantityTextBox == null || CostTextBox == null || DiscountAmountTextBox == null || DiscountPercentTextBox == null || TaxComboBox == null || LineTotalTextBox == null || LineTaxAmountTextBox == null)
        {
            return;
        }

        var quantity = ParseDecimal(QuantityTextBox.Text);
        var cost = ParseDecimal(CostTextBox.Text);
        var discountAmount = ParseDecimal(DiscountAmountTextBox.Text);
        var discountPercent = ParseDecimal(DiscountPercentTextBox.Text);

        // Worked example: quantity 2, cost 50, discount amount 10 and discount percent 10 give
        // gross 100, a percent discount of 10 and a line total of 80. The total is floored at 0,
        // so discounts larger than gross show 0.00.
        var gross = quantity * cost;
        var discountValue = gross * (discountPercent / 100m);
        var after = Math.Max(0m, gross - discountAmount - discountValue);
        var selectedTax = TaxComboBox.SelectedItem as TaxRecord;
        var lineTaxAmount = 0m;
        // A tax counts only if it is selected, has a positive rate and is not the record whose
        // Arabic name is "بدون ضريبة".
        var hasTax = selectedTax is not null && selectedTax.Rate > 0m && !string.Equals(selectedTax.ArabicName, "بدون ضريبة", StringComparison.OrdinalIgnoreCase);
        if (hasTax)
        {
            // With a percentage type ("نسبة"), the rate is applied to gross, so rate 15 on gross
            // 100 gives 15.00. Any other type adds the rate as a fixed amount, so rate 5 gives
            // 5.00 whatever the quantity.
            lineTaxAmount = string.Equals(selectedTax!.TaxType, "نسبة", StringComparison.OrdinalIgnoreCase)
                ? gross * (selectedTax.Rate / 100m)
                : selectedTax.Rate;
        }

        LineTotalTextBox.Text = after.ToString("N2");
        LineTaxAmountTextBox.Text = lineTaxAmount.ToString("N2");
    }

    private void TrackItemButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedItem == null)
        {
            MessageBox.Show("اختر الصنف أولاً.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The type is read from the full item record when it is loaded, falling back to the lookup
        // entry's own type.
        var selectedItem = _itemRecords.FirstOrDefault(x => x.Id == _selectedItem.ItemId);
        var itemType = selectedItem?.ItemType ?? _selectedItem.ItemType;
        if (!TrackingTypeHelper.RequiresTracking(itemType))
        {
            MessageBox.Show("هذا الصنف لا يحتاج إلى تتبع.", Title, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The typed quantity is passed to the dialog as the amount the user is aiming to track.
        var quantity = ParseDecimal(QuantityTextBox.Text);

        var selectedStore = StoreComboBox.SelectedItem as AccountingAccount;
        if (selectedStore == null)
        {
            MessageBox.Show("اختر المخزن أولاً.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Only tracking rows with stock in the chosen store are offered. The store is identified
        // by id, account code and Arabic name together.
        var availableOptions = _service.GetAvailableTrackingOptions(
            _selectedItem.ItemId,
            itemType,
            selectedStore.Id,
            selectedStore.AccountCode,
            selectedStore.ArabicName);

        if (availableOptions.Count == 0)
        {
            MessageBox.Show("لا يوجد رصيد تتبع متاح لهذا الصنف في المخزن المحدد.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The current _pendingTracking is passed in so the dialog can start from the earlier
        // choices. When the dialog is cancelled, the earlier choices are kept unchanged.
        var dialog = new SalesTrackingWindow(itemType, quantity, availableOptions, _pendingTracking)
        {
            Owner = this
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        _pendingTracking = dialog.TrackingEntries;
        var trackedType = TrackingTypeHelper.Normalize(itemType);
        // Serial items count one unit per entry, so three serial entries give 3. Other types sum
        // the entry quantities, so entries of 2 and 1.5 give 3.5.
        var trackedQuantity = TrackingTypeHelper.IsSerial(trackedType)
            ? (decimal)_pendingTracking.Count
            : _pendingTracking.Sum(x => x.Quantity);

        // A zero total leaves the typed quantity as it was.
        if (trackedQuantity > 0)
        {
            QuantityTextBox.Text = trackedQuantity.ToString("N2");
        }

        TrackingSummaryTextBox.Text = _pendingTracking.Count == 0 ? "-" : $"{_pendingTracking.Count} سطر";
    }

    private void AddLineButton_Click(object sender, RoutedEventArgs e)
    {
        AddCurrentSelectionToCart();
    }

    private void AddCurrentSelectionToCart()
    {
        // Both an item and a unit must be chosen, because each new line takes its unit, prices and
        // barcode from that unit.
        if (_selectedItem == null || UnitComboBox.SelectedItem is not ItemUnitLookupOption selectedUnit)
        {
            MessageBox.Show("اختر الصنف ووحدة القياس أولاً.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var quantity = ParseDecimal(QuantityTextBox.Text);
        var cost = ParseDecimal(CostTextBox.Text);
        var discountAmount = ParseDecimal(DiscountAmountTextBox.Text);
        var discountPercent = ParseDecimal(DiscountPercentTextBox.Text);

        var selectedItem = _itemRecords.FirstOrDefault(x => x.Id == _selectedItem.ItemId);
        var itemType = selectedItem?.ItemType ?? _selectedItem.ItemType;
        var requiresTracking = TrackingTypeHelper.RequiresTracking(itemType);

        // Tracked items may start with a zero quantity, because their quantity is replaced by the
        // tracking total further down. A negative price is rejected for every item type.
        if ((!requiresTracking && quantity <= 0) || cost < 0)
        {
            MessageBox.Show("أدخل كمية وسعرًا صحيحين قبل الإضافة.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var availableUnit = ParseDecimal(AvailableQtyTextBox.Text);
        // The stock check here applies only to the types "تام" and "تجميعي". It compares against
        // the quantity shown in AvailableQtyTextBox.
        if ((string.Equals(itemType, "تام", StringComparison.OrdinalIgnoreCase) || string.Equals(itemType, "تجميعي", StringComparison.OrdinalIgnoreCase)) && quantity > availableUnit)
        {
            MessageBox.Show("الكمية المطلوبة أكبر من الكمية المتاحة لهذا الصنف.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var entries = new List<BeginningInventoryTrackingRecord?>();
        if (requiresTracking)
        {
            var normalizedTrackingType = TrackingTypeHelper.Normalize(itemType);
            // Tracking left over from another item or type fails this check, because every entry
            // must have the same normalized type as this item.
            var hasCompatibleTracking = _pendingTracking.Count > 0 && _pendingTracking.All(entry => TrackingTypeHelper.Normalize(entry.TrackingType) == normalizedTrackingType);
            if (!hasCompatibleTracking)
            {
                // The tracking dialog is opened through the button's click handler. If it is
                // cancelled, or still yields no matching entries, nothing is added.
                TrackItemButton_Click(TrackItemButton, new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent, TrackItemButton));
                hasCompatibleTracking = _pendingTracking.Count > 0 && _pendingTracking.All(entry => TrackingTypeHelper.Normalize(entry.TrackingType) == normalizedTrackingType);
                if (!hasCompatibleTracking)
                {
                    return;
                }
            }

            var trackingQuantity = TrackingTypeHelper.IsSerial(normalizedTrackingType)
                ? (decimal)_pendingTracking.Count
                : _pendingTracking.Sum(entry => entry.Quantity);
            if (trackingQuantity <= 0)
            {
                MessageBox.Show("اختر تفاصيل التتبع أولاً.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // For tracked items the tracking total replaces the typed quantity and is written back
            // to the box.
            quantity = trackingQuantity;
            QuantityTextBox.Text = quantity.ToString("N2");

            // Each tracking entry becomes its own cart line. Untracked items use a single null
            // entry, which yields one line with the typed quantity.
            entries.AddRange(_pendingTracking.Cast<BeginningInventoryTrackingRecord?>());
        }
        else
        {
            entries.Add(null);
        }

        foreach (var entry in entries)
        {
            // A serial entry always becomes a line of quantity 1. Other tracked entries keep their
            // own quantity, and entries with a zero or negative quantity are skipped.
            var lineQuantity = entry == null ? quantity : (TrackingTypeHelper.IsSerial(itemType) ? 1m : entry.Quantity);
            if (lineQuantity <= 0)
            {
                continue;
            }

            var line = new SalesInvoiceLineViewModel
            {
                ItemId = _selectedItem.ItemId,
                ItemCode = _selectedItem.Code,
                ItemType = itemType,
                ArabicName = _selectedItem.ArabicName,
                GroupId = _selectedItem.GroupId,
                GroupName = _selectedItem.GroupName,
                BrandId = _selectedItem.BrandId,
                BrandName = _selectedItem.BrandName,
                Variant1Id = _selectedItem.Variant1Id,
                Variant1Name = _selectedItem.Variant1Name,
                Variant2Id = _selectedItem.Variant2Id,
                Variant2Name = _selectedItem.Variant2Name,
                Quantity = lineQuantity,
                Cost = cost,
                DiscountAmount = discountAmount,
                DiscountPercent = discountPercent
            };

            // Unit choices are listed from the smallest factor up. A factor of zero or less is
            // treated as 1.
            foreach (var unitOption in _selectedItem.Units
                .Select(x => new ItemUnitLookupOption
                {
                    UnitId = x.UnitId,
                    UnitCode = x.UnitCode,
                    ArabicName = x.UnitArabicName,
                    Factor = x.Factor <= 0 ? 1 : x.Factor,
                    Cost = x.Cost,
                    Price1 = x.Price1,
                    Price2 = x.Price2,
                    Price3 = x.Price3
                })
                .OrderBy(x => x.Factor))
            {
                line.AvailableUnits.Add(unitOption);
            }

            foreach (var taxOption in _taxes)
            {
                line.AvailableTaxes.Add(taxOption);
            }

            // The line's available stock is passed as the factor box value times the available
            // quantity shown.
            line.ApplyUnit(selectedUnit, ParseDecimal(FactorTextBox.Text) * availableUnit);
            line.Barcode = ResolveBarcode(_selectedItem!, selectedUnit.UnitId);
            // For variant items, the barcode of the chosen tracking entry replaces the unit
            // barcode.
            if (entry != null && TrackingTypeHelper.IsVariant(line.ItemType) && !string.IsNullOrWhiteSpace(entry.Barcode))
            {
                line.Barcode = entry.Barcode;
            }

            // Quantity, cost and discounts are assigned again after ApplyUnit, so the line ends
            // with the values from the entry fields whatever ApplyUnit assigned.
            line.Quantity = lineQuantity;
            line.Cost = cost;

            line.DiscountAmount = discountAmount;
            line.DiscountPercent = discountPercent;
            if (entry != null)
            {
                // Each line gets its own copy of the tracking entry, with its quantity set to the
                // line quantity, for example 1 for a serial.
                line.TrackingEntries.Add(new BeginningInventoryTrackingRecord
                {
                    TrackingType = entry.TrackingType,
                    ExpiryDate = entry.ExpiryDate,
                    SerialNumber = entry.SerialNumber,
                    OperationNumber = entry.OperationNumber,
                    Variant1Id = entry.Variant1Id,
                    Variant1Name = entry.Variant1Name,
                    Variant1ValueId = entry.Variant1ValueId,
                    Variant1ValueName = entry.Variant1ValueName,
                    Variant2Id = entry.Variant2Id,
                    Variant2Name = entry.Variant2Name,
                    Variant2ValueId = entry.Variant2ValueId,
                    Variant2ValueName = entry.Variant2ValueName,
                    Barcode = entry.Barcode,
                    Quantity = lineQuantity
                });
            }

            if (TaxComboBox.SelectedItem is TaxRecord selectedTax)
            {
                line.ApplyTax(selectedTax);
            }

            // When duplicates are allowed, or the item is tracked, no existing line is matched.
            // Otherwise a line with the same item, unit and barcode absorbs the new quantity
            // instead of adding a row.
            var allowDuplicate = new AppSettingsService().Load().AllowDuplicatePosItems;
            var forceSeparateLine = TrackingTypeHelper.RequiresTracking(line.ItemType);
            var existingLine = _lines.FirstOrDefault(x => !allowDuplicate && !forceSeparateLine && x.ItemId == line.ItemId && x.UnitId == line.UnitId && x.Barcode == line.Barcode);
            if (existingLine is not null)
            {
                // Raising the quantity of a row that is already subscribed runs
                // Line_PropertyChanged, so the merged amount is checked against stock.
                existingLine.Quantity += line.Quantity;
            }
            else
            {
                // New rows are subscribed before they join _lines, so later edits in the grid
                // trigger validation and a totals refresh.
                line.PropertyChanged += Line_PropertyChanged;
                _lines.Add(line);
            }
        }

        // The totals and buttons are refreshed before the entry fields are reset, and only after
        // every line has been handled.
        RecalculateSummary();
        UpdateSaveButtonsVisibility();

        ResetItemEntry();
        ResetQuickQuantity();
    }

    private void IncreaseLineQuantityButton_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not SalesInvoiceLineViewModel line)
        {
            return;
        }

        // An increase past the available stock is pulled back by ValidateLineQuantity, which also
        // shows the warning.
        line.Quantity += 1;
        ValidateLineQuantity(line);
        RecalculateSummary();
    }

    private void DecreaseLineQuantityButton_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not SalesInvoiceLineViewModel line)
        {
            return;
        }

        // A decrease stops at 0 and keeps the row in the cart. Only the delete button removes it.
        line.Quantity = Math.Max(0m, line.Quantity - 1);
        RecalculateSummary();
    }

    private void DeleteLineButton_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not SalesInvoiceLineViewModel line)
        {
            return;
        }

        // The handler is detached before removal, so the removed row no longer triggers
        // recalculation.
        line.PropertyChanged -= Line_PropertyChanged;
        _lines.Remove(line);
        RecalculateSummary();
        UpdateSaveButtonsVisibility();
    }

    private void LineUnitComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if ((sender as ComboBox)?.DataContext is not SalesInvoiceLineViewModel line || (sender as ComboBox)?.SelectedItem is not ItemUnitLookupOption unitOption)
        {
            return;
        }

        // The combo box selects the line's own unit when its row is shown; that is no change, so
        // the price and quantity are kept.
        if (string.Equals(line.UnitId, unitOption.UnitId, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // Stock is looked up again for the new unit: "تجميعي" items use the composite query, while
        // "خدمة" and "إضافات" items and unknown items keep 0. Without a selected store, empty
        // strings are passed.
        var selectedStore = StoreComboBox.SelectedItem as AccountingAccount;
        var selectedItem = _itemRecords.FirstOrDefault(x => x.Id == line.ItemId);
        var availableQuantityBase = 0m;
        if (selectedItem is not null && string.Equals(selectedItem.ItemType, "تجميعي", StringComparison.OrdinalIgnoreCase))
        {
            availableQuantityBase = _service.GetCompositeAvailableQuantityBase(line.ItemId, selectedStore?.Id ?? string.Empty, selectedStore?.AccountCode ?? string.Empty, selectedStore?.ArabicName ?? string.Empty);
        }
        else if (selectedItem is not null && !string.Equals(selectedItem.ItemType, "خدمة", StringComparison.OrdinalIgnoreCase) && !string.Equals(selectedItem.ItemType, "إضافات", StringComparison.OrdinalIgnoreCase))
        {
            availableQuantityBase = _service.GetAvailableQuantityBase(line.ItemId, selectedStore?.Id ?? string.Empty, selectedStore?.AccountCode ?? string.Empty, selectedStore?.ArabicName ?? string.Empty);
        }

        // The quantity already on the line is then checked against the stock for the new unit.
        line.ApplyUnit(unitOption, availableQuantityBase);
        ValidateLineQuantity(line);

        // Unit change only changes display, not quantity
        line.Cost = ResolveUnitSalePrice(unitOption);
        // The barcode is taken from the lookup entry for this unit, and is left unchanged when the
        // item is not in _items.
        var selectedItemForBarcode = _items.FirstOrDefault(x => x.ItemId == line.ItemId);
        if (selectedItemForBarcode is not null)
        {
            line.Barcode = ResolveBarcode(selectedItemForBarcode, unitOption.UnitId);
        }

        RecalculateSummary();
    }

    private void LineTaxComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if ((sender as ComboBox)?.DataContext is not SalesInvoiceLineViewModel line || (sender as ComboBox)?.SelectedItem is not TaxRecord tax)
        {
            return;
        }

        line.ApplyTax(tax);
        RecalculateSummary();
    }

    // إعادة الحساب عند أي تغيير في قيم الأسطر الأخرى
    private void LineValue_TextChanged(object sender, TextChangedEventArgs e) => RecalculateSummary();

    private void Line_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // The flag is set while ValidateLineQuantity writes a clamped quantity, so that write is
        // not validated a second time.
        if (!_suppressLineQuantityValidation && e.PropertyName == nameof(SalesInvoiceLineViewModel.Quantity) && sender is SalesInvoiceLineViewModel line)
        {
            if (!ValidateLineQuantity(line))
            {
                return; // Validation clamped quantity and already recalculated the summary
            }
        }

        RecalculateSummary();
    }

    private bool ValidateLineQuantity(SalesInvoiceLineViewModel line)
    {
        // A quantity of zero or less is accepted here, and services and additions are never
        // limited.
        if (line.Quantity <= 0)
        {
            return true;
        }

        if (string.Equals(line.ItemType, "خدمة", StringComparison.OrdinalIgnoreCase) || string.Equals(line.ItemType, "إضافات", StringComparison.OrdinalIgnoreCase))
        {
            return true; // No restriction on services or additions
        }

        // Worked example: with 5 available and 7 entered, the quantity becomes 5, the message
        // shows 5.00 and the method returns false. With nothing available, the quantity becomes 0.
        var available = line.AvailableQuantityUnit;
        if (available <= 0)
        {
            // Item available with 0 or less → quantity must be 0
            _suppressLineQuantityValidation = true;
            line.Quantity = 0;
            _suppressLineQuantityValidation = false;
            MessageBox.Show("لا يوجد رصيد متاح لهذا الصنف في المخزن المحدد.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            RecalculateSummary();
            return false;
        }

        if (line.Quantity > available)
        {
            _suppressLineQuantityValidation = true;
            line.Quantity = available;
            _suppressLineQuantityValidation = false;
            MessageBox.Show($"الكمية المطلوبة أكبر من المتاح. أقصى كمية متاحة: {available:N2}", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            RecalculateSummary();
            return false;
        }

        return true;
    }

    private void SummaryInput_TextChanged(object sender, TextChangedEventArgs e)
    {
        RecalculateSummary();
    }

    private void MovementDatePicker_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
    {
        // Updates the current time label every time the movement date changes
        TimeTextBox.Text = DateTime.Now.ToString("HH:mm:ss");
    }

    private void RecalculateSummary()
    {
        // Like the preview, this can be called before all summary controls exist, and then does
        // nothing.
        if (TotalCostTextBox == null || TotalTaxTextBox == null || TotalDiscountTextBox == null || NetInvoiceTextBox == null || PaidAmountTextBox == null || RemainingAmountTextBox == null || PaymentStatusComboBox == null || InvoiceDiscountTextBox == null)
        {
            return;
        }

        // حساب الإجماليات من الأسطر: الكمية × التكلفة
        var totalCost = _lines.Sum(x => x.TotalBeforeInvoiceDiscount);
        var totalTax = _lines.Sum(x => x.LineTaxAmount);
        var totalWithholding = _lines.Sum(x => x.LineWithholdingTaxAmount);
        var totalDiscount = _lines.Sum(x => x.DiscountTotal);

        var invoiceDiscount = ParseDecimal(InvoiceDiscountTextBox.Text);
        var combinedDiscount = totalDiscount + invoiceDiscount;
        // Worked example: line totals of 230 with an invoice discount of 30 give a net of 200. The
        // invoice discount is also added to the displayed discount total, and the net is floored
        // at 0.
        var netInvoice = Math.Max(0m, _lines.Sum(x => x.LineTotal) - invoiceDiscount);

        // حقل خدمة الصالة
        var hallServicePercent = 0m;
        // Hall service applies only on the restaurant screen when the order mode is the first
        // restaurant order type. A negative percentage from settings counts as 0.
        if (IsRestaurantScreen && string.Equals(_restaurantOrderMode, BillingUiText.RestaurantOrderTypes[0], StringComparison.OrdinalIgnoreCase))
        {
            hallServicePercent = Math.Max(0m, _defaultDataSettingsService.Load().Restaurant.HallServicePercent);
        }
        // At 10 percent, a net of 200 gives 20.00, rounded half away from zero to two places, so
        // the shown net becomes 220. The panel is hidden when the amount is 0.
        var hallServiceAmount = decimal.Round(netInvoice * hallServicePercent / 100m, 2, MidpointRounding.AwayFromZero);
        var netWithHallService = netInvoice + hallServiceAmount;

        if (HallServiceTextBox != null)
        {
            HallServiceTextBox.Text = hallServiceAmount.ToString("N2");
        }

        if (HallServicePanel != null)
        {
            HallServicePanel.Visibility = hallServiceAmount > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        // With no selection, the status is treated as cash.
        var paymentStatus = (PaymentStatusComboBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? BillingUiText.PaymentStatusCash;
        var isCash = string.Equals(paymentStatus, BillingUiText.PaymentStatusCash, StringComparison.OrdinalIgnoreCase);
        // Cash invoices are always paid in full. Otherwise the typed amount is kept between 0 and
        // the net, so on a net of 220, typing 300 leaves 0 remaining and typing 50 leaves 170.
        var paidAmount = isCash
            ? netWithHallService
            : Math.Min(netWithHallService, Math.Max(0m, ParseDecimal(PaidAmountTextBox.Text)));
        var remainingAmount = Math.Max(0m, netWithHallService - paidAmount);

        // The paid box is written only when its text differs. If its TextChanged leads back here,
        // the second pass finds the text equal and stops.
        if (isCash && PaidAmountTextBox.Text != paidAmount.ToString("N2"))
        {
            PaidAmountTextBox.Text = paidAmount.ToString("N2");
        }

        TotalCostTextBox.Text = totalCost.ToString("N2");
        TotalTaxTextBox.Text = totalTax.ToString("N2");
        if (TotalWithholdingTaxTextBox != null)
        {
            TotalWithholdingTaxTextBox.Text = totalWithholding.ToString("N2");
        }
        TotalDiscountTextBox.Text = combinedDiscount.ToString("N2");
        NetInvoiceTextBox.Text = netWithHallService.ToString("N2");
        RemainingAmountTextBox.Text = remainingAmount.ToString("N2");
        UpdateSaveButtonsVisibility();
    }

    private void UpdateSaveButtonsVisibility()
    {
        // أزرار الحفظ تختفي فقط إذا لم يكن هناك أي صنف في الفاتورة
        SaveButtonsPanel.Visibility = _lines.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Suspending needs at least one line, while the suspended-invoices and close-shift buttons
        // are always shown.
        if (SuspendInvoiceButton != null) SuspendInvoiceButton.Visibility = _lines.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (SuspendedInvoicesButton != null) SuspendedInvoicesButton.Visibility = Visibility.Visible;
        if (CloseShiftButton != null) CloseShiftButton.Visibility = Visibility.Visible;

        // Field visibility is reapplied only while the cart has lines.
        if (_lines.Count > 0)
        {
            ApplyFieldVisibility();
        }
    }
}

/*
 * Manages the sales invoice line grid and its totals. AddLineButton_Click checks the item entry
 * fields against stock and tracking, builds a SalesInvoiceLineViewModel, and splits it into
 * tracked lines. Each resulting line either merges into a matching line in _lines or is added and
 * subscribed to Line_PropertyChanged. The per-line unit, tax, tracking and delete handlers change
 * one line and then call RecalculateSummary, which sums all of _lines into the summary boxes and
 * derives the paid and remaining amounts from the payment status. ApplyFieldVisibility shows or
 * hides panels, grid columns and print buttons from the saved sales visibility settings.
 */
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using Peltalix.Desktop.Models;
using Peltalix.Desktop.Services;

namespace Peltalix.Desktop;

public partial class SalesInvoiceWindow : Window
{
   /// <summary>
   /// Adds the item entry fields as a new invoice line, or folds them into a matching line. Every
   /// failed check shows a warning and adds nothing, except a cancelled tracking choice, which
   /// returns without any message.
   /// </summary>
   private void AddLineButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedItem is null || UnitComboBox.SelectedItem is not ItemUnitLookupOption selectedUnit)
        {
            MessageBox.Show("اختر الصنف ووحدة القياس أولاً.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Quantity must be positive and price non-negative, while the two discount fields are not
        // range-checked here.
        decimal quantity = ParseDecimal(QuantityTextBox.Text);
        decimal cost = ParseDecimal(CostTextBox.Text);
        decimal discountAmount = ParseDecimal(DiscountAmountTextBox.Text);
        decimal discountPercent = ParseDecimal(DiscountPercentTextBox.Text);

        if (quantity <= 0 || cost < 0)
        {
            MessageBox.Show("أدخل كمية وسعرًا صحيحين قبل الإضافة.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The item type comes from the record in _itemRecords when one is found, and from the
        // selected lookup item otherwise.
        var itemRecord = _itemRecords.FirstOrDefault(x => x.Id == _selectedItem.ItemId);
        string itemType = itemRecord?.ItemType ?? _selectedItem.ItemType;
        // Available quantity is read from the entry screen's text box, not fetched again. Only the
        // "تام" and "تجميعي" types are compared against it, so every other type skips the stock
        // check.
        decimal availableQty = ParseDecimal(AvailableQtyTextBox.Text);
        if (string.Equals(itemType, "تام", StringComparison.OrdinalIgnoreCase) &&
            quantity > availableQty)
        {
            MessageBox.Show("الكمية المطلوبة أكبر من الكمية المتاحة لهذا الصنف.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (string.Equals(itemType, "تجميعي", StringComparison.OrdinalIgnoreCase) &&
            quantity > availableQty)
        {
            MessageBox.Show("الكمية المطلوبة لا تتوافق مع مكونات الصنف التجميعي المتاحة في المخزن.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // تتبع الأصناف التي تحتاج إلى تتبع
        if (TrackingTypeHelper.RequiresTracking(itemType))
        {
            // اختيار التتبع تلقائياً: إذا لم يتم إضافة تتبع مسبقاً، عرض شاشة التتبع تلقائياً
            string normalizedTrackingType = TrackingTypeHelper.Normalize(itemType);
            // Tracking counts as suitable only if there is at least one pending entry and every
            // entry normalizes to the item's own tracking type. An empty or mixed list opens the
            // tracking screen, and the list is checked again after TrackItemButton_Click returns.
            bool hasSuitableTracking = _pendingTracking.Count > 0 && _pendingTracking.All(entry => TrackingTypeHelper.Normalize(entry.TrackingType) == normalizedTrackingType);

            if (!hasSuitableTracking)
            {
                // إظهار شاشة التتبع تلقائياً
                TrackItemButton_Click(sender, e);

                // التحقق مرة أخرى بعد إغلاق شاشة التتبع
                hasSuitableTracking = _pendingTracking.Count > 0 && _pendingTracking.All(entry => TrackingTypeHelper.Normalize(entry.TrackingType) == normalizedTrackingType);

                if (!hasSuitableTracking)
                {
                    // إذا لم يتم اختيار التتبع، منع الإضافة
                    return;
                }
            }

            // التحقق من تطابق الكمية
            decimal trackedQuantity = TrackingTypeHelper.IsSerial(normalizedTrackingType)
                ? _pendingTracking.Count
                : _pendingTracking.Sum(entry => entry.Quantity);

            // Serial tracking counts each entry as one unit, while other types sum the entry
            // quantities. For example, three serials pass for quantity 3, but entries of 2 and 0.5
            // fail for quantity 3. The 0.0001 tolerance absorbs decimal rounding.
            if (Math.Abs(trackedQuantity - quantity) > 0.0001m)
            {
                MessageBox.Show("التتبع المختار يجب أن يساوي الكمية المطلوبة قبل الإضافة.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }

        // Quantity, cost and discounts are set here and set again after ApplyUnit and the barcode
        // step. This keeps the line holding the values the user typed.
        var viewModel = new SalesInvoiceLineViewModel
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
            Quantity = quantity,
            Cost = cost,
            DiscountAmount = discountAmount,
            DiscountPercent = discountPercent
        };

        // Each item unit is copied into the line's own option list, ordered by ascending factor. A
        // factor of zero or less becomes 1.
        foreach (var unit in _selectedItem.Units
            .Select(x => new ItemUnitLookupOption
            {
                UnitId = x.UnitId,
                UnitCode = x.UnitCode,
                ArabicName = x.UnitArabicName,
                Factor = x.Factor <= 0 ? 1m : x.Factor,
                Cost = x.Cost,
                Price1 = x.Price1,
                Price2 = x.Price2,
                Price3 = x.Price3
            })
            .OrderBy(x => x.Factor))
        {
            viewModel.AvailableUnits.Add(unit);
        }

        // Every tax is copied into the line's own list, which feeds the per-line tax combo.
        foreach (var tax in _taxes)
        {
            viewModel.AvailableTaxes.Add(tax);
        }

        // The second argument is the entry factor times availableQty. For example, factor 12 and 5
        // available pass 60.
        viewModel.ApplyUnit(selectedUnit, ParseDecimal(FactorTextBox.Text) * availableQty);
        viewModel.Barcode = ResolveBarcode(_selectedItem, selectedUnit.UnitId);
        // A variant item with exactly one tracking entry that carries a barcode uses that barcode
        // instead of the unit's barcode.
        if (TrackingTypeHelper.IsVariant(itemType) && _pendingTracking.Count == 1 && !string.IsNullOrWhiteSpace(_pendingTracking[0].Barcode))
        {
            viewModel.Barcode = _pendingTracking[0].Barcode;
        }
        // These are reapplied after ApplyUnit so that any price or quantity it set is replaced by
        // the entered values.
        viewModel.Quantity = quantity;
        viewModel.Cost = cost;
        viewModel.DiscountAmount = discountAmount;
        viewModel.DiscountPercent = discountPercent;

        // The pending entries are copied into new BeginningInventoryTrackingRecord objects, so the
        // line holds its own record instances.
        foreach (var entry in _pendingTracking)
        {
            viewModel.TrackingEntries.Add(new BeginningInventoryTrackingRecord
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
                Quantity = entry.Quantity
            });
        }

        // A tax is applied only when the entry combo holds a TaxRecord; otherwise the line keeps
        // its default tax.
        if (TaxComboBox.SelectedItem is TaxRecord selectedTax)
        {
            viewModel.ApplyTax(selectedTax);
        }

        // One view model can come back as several lines, and each of them goes through the
        // merge-or-add step.
        foreach (var splitLine in TrackedLineSplitHelper.SplitSalesViewModels(new[] { viewModel }))
        {
            // The duplicate setting is loaded again for every split line.
            bool allowDuplicateSalesItems = new AppSettingsService().Load().AllowDuplicateSalesItems;
            bool forceSeparateLine = TrackingTypeHelper.RequiresTracking(splitLine.ItemType);
            // A merge target is found only when duplicates are not allowed, the item needs no
            // tracking, and item, unit and barcode all match. If either of the first two
            // conditions fails, no existing line can match.
            var existing = _lines.FirstOrDefault(x => !allowDuplicateSalesItems && !forceSeparateLine && x.ItemId == splitLine.ItemId && x.UnitId == splitLine.UnitId && x.Barcode == splitLine.Barcode);

            if (existing is not null)
            {
                // A merge adds only the quantity. If the setter raises PropertyChanged,
                // Line_PropertyChanged validates the merged total against that line's stock.
                existing.Quantity += splitLine.Quantity;
                continue;
            }

            // New lines are subscribed so that later edits recalculate the totals.
            // DeleteLineButton_Click removes this subscription.
            splitLine.PropertyChanged += Line_PropertyChanged;
            _lines.Add(splitLine);
        }

        // Totals and button visibility are refreshed before the entry fields are cleared and focus
        // returns to the item search.
        RecalculateSummary();
        UpdateSaveButtonsVisibility();
        ResetItemEntry();
        FocusItemSearchInput();
    }

    /// <summary>
    /// Shows a modal, read-only breakdown of the row whose button was clicked, with every amount
    /// formatted N2.
    /// </summary>
    private void ShowCostDetailsButton_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not SalesInvoiceLineViewModel line)
        {
            return;
        }

        var details = new List<(string Key, string Value)>
            {
                new("الصنف", line.DisplayArabicName),
                new("الكمية", line.Quantity.ToString("N2")),
                new("السعر", line.Cost.ToString("N2")),
                new("الإجمالي", line.Gross.ToString("N2")),
                new("الخصم", line.LineDiscount.ToString("N2")),
                new("الضريبة", line.TaxAmount.ToString("N2")),
                new("الصافي", line.NetAfterTax.ToString("N2"))
        };

        new ItemDetailsWindow("تفاصيل الصنف - " + line.DisplayArabicName, details)
        {
            Owner = this
        }.ShowDialog();
    }

    /// <summary>
    /// Unsubscribing before removal stops the removed line from triggering recalculation if it is
    /// still referenced elsewhere.
    /// </summary>
    private void DeleteLineButton_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not SalesInvoiceLineViewModel line)
        {
            return;
        }

        line.PropertyChanged -= Line_PropertyChanged;
        _lines.Remove(line);
        RecalculateSummary();
        UpdateSaveButtonsVisibility();
    }

    /// <summary>
    /// Handles a unit change in a grid row. Re-selecting the current unit (case-insensitive id
    /// match) returns early, so the row's price is not reset.
    /// </summary>
    private void LineUnitComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if ((sender as System.Windows.Controls.ComboBox)?.DataContext is not SalesInvoiceLineViewModel line ||
            (sender as System.Windows.Controls.ComboBox)?.SelectedItem is not ItemUnitLookupOption selectedUnit)
        {
            return;
        }

        if (string.Equals(line.UnitId, selectedUnit.UnitId, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // Stock is fetched again from the service for the currently selected store, and a missing
        // store passes empty strings. "تجميعي" items use the composite query. "خدمة", "إضافات" and
        // items without a record keep 0.
        var selectedStore = StoreComboBox.SelectedItem as AccountingAccount;
        var itemRecord = _itemRecords.FirstOrDefault(x => x.Id == line.ItemId);
        decimal availableQty = 0;
        if (itemRecord is not null && string.Equals(itemRecord.ItemType, "تجميعي", StringComparison.OrdinalIgnoreCase))
        {
            availableQty = _service.GetCompositeAvailableQuantityBase(
                line.ItemId,
                selectedStore?.Id ?? string.Empty,
                selectedStore?.AccountCode ?? string.Empty,
                selectedStore?.ArabicName ?? string.Empty);
        }
        else if (itemRecord is not null && !string.Equals(itemRecord.ItemType, "خدمة", StringComparison.OrdinalIgnoreCase) &&
                 !string.Equals(itemRecord.ItemType, "إضافات", StringComparison.OrdinalIgnoreCase))
        {
            availableQty = _service.GetAvailableQuantityBase(
                line.ItemId,
                selectedStore?.Id ?? string.Empty,
                selectedStore?.AccountCode ?? string.Empty,
                selectedStore?.ArabicName ?? string.Empty);
        }

        // The order matters here. ApplyUnit runs before ValidateLineQuantity, which reads
        // AvailableQuantityUnit. After that, the price is reset to the new unit's sale price,
        // which discards any manual price edit.
        line.ApplyUnit(selectedUnit, availableQty);
        ValidateLineQuantity(line);
        line.Cost = ResolveUnitSalePrice(selectedUnit);

        // The barcode is updated only when the item is found in _items; otherwise the old barcode
        // stays.
        var item = _items.FirstOrDefault(x => x.ItemId == line.ItemId);
        if (item is not null)
        {
            line.Barcode = ResolveBarcode(item, selectedUnit.UnitId);
        }

        RecalculateSummary();
    }

    /// <summary>
    /// Applies the tax picked in a row's tax combo to that line and then recalculates the totals.
    /// </summary>
    private void LineTaxComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if ((sender as System.Windows.Controls.ComboBox)?.DataContext is not SalesInvoiceLineViewModel line ||
            (sender as System.Windows.Controls.ComboBox)?.SelectedItem is not TaxRecord selectedTax)
        {
            return;
        }

        line.ApplyTax(selectedTax);
        RecalculateSummary();
    }

    /// <summary>
    /// Reopens the tracking screen for an existing row. It requires an item type that needs
    /// tracking and a selected store.
    /// </summary>
    private void EditTrackingButton_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not SalesInvoiceLineViewModel line)
        {
            return;
        }

        if (!TrackingTypeHelper.RequiresTracking(line.ItemType))
        {
            MessageBox.Show("هذا الصنف لا يحتاج إلى تتبع.", Title, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var selectedStore = StoreComboBox.SelectedItem as AccountingAccount;
        if (selectedStore is null)
        {
            MessageBox.Show("اختر المخزن أولاً.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The tracking window is seeded with the options available in the selected store, the
        // line's quantity and its current entries.
        var availableOptions = _service.GetAvailableTrackingOptions(line.ItemId, line.ItemType, selectedStore.Id, selectedStore.AccountCode, selectedStore.ArabicName);
        var window = new SalesTrackingWindow(line.ItemType, line.Quantity, availableOptions, line.TrackingEntries)
        {
            Owner = this
        };

        // Cancelling leaves the line's existing entries unchanged.
        if (window.ShowDialog() != true)
        {
            return;
        }

        // The line's entries are replaced as a whole by the window's result, not merged with the
        // old ones.
        line.TrackingEntries.Clear();
        foreach (var entry in window.TrackingEntries)
        {
            line.TrackingEntries.Add(entry);
        }

        line.DiscountAmount = line.DiscountAmount; // لتحفيز إعادة حساب التفاصيل دون تغيير القيمة.
        RecalculateSummary();
    }

    /// <summary>
    /// Recalculates the totals whenever a grid cell's text changes.
    /// </summary>
    private void LineValue_TextChanged(object sender, TextChangedEventArgs e)
    {
        RecalculateSummary();
    }

    /// <summary>
    /// A Quantity change is validated first. On failure ValidateLineQuantity has already
    /// recalculated, so returning avoids a second pass. While the suppression flag is set, the
    /// clamped write skips validation and only recalculates.
    /// </summary>
    private void Line_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (!_suppressLineQuantityValidation &&
            e.PropertyName == nameof(SalesInvoiceLineViewModel.Quantity) &&
            sender is SalesInvoiceLineViewModel line &&
                !ValidateLineQuantity(line))
        {
            return;
        }

        RecalculateSummary();
    }

    /// <summary>
    /// Returns true when nothing had to change: a non-positive quantity, or a "خدمة" or "إضافات"
    /// item. Otherwise it clamps the quantity to the line's available quantity and returns false.
    /// For example, with 4 available, a typed 6 becomes 4 and a warning is shown.
    /// </summary>
    private bool ValidateLineQuantity(SalesInvoiceLineViewModel line)
    {
        if (line.Quantity <= 0)
        {
            return true;
        }

        if (string.Equals(line.ItemType, "خدمة", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(line.ItemType, "إضافات", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        decimal available = line.AvailableQuantityUnit;
        if (available <= 0)
        {
            // The flag wraps the write so that the PropertyChanged it raises does not validate the
            // same line again.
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

    /// <summary>
    /// Returns early while any required summary box is still null, for example when a TextChanged
    /// handler fires before all named controls exist.
    /// </summary>
    private void RecalculateSummary()
    {
        if (TotalCostTextBox is null || TotalTaxTextBox is null || TotalDiscountTextBox is null ||
            NetInvoiceTextBox is null || PaidAmountTextBox is null || RemainingAmountTextBox is null ||
            PaymentStatusComboBox is null)
        {
            return;
        }

        // The total-cost box shows the sum of NetTotal, and the tax box shows DisplayTaxAmount
        // rather than TaxAmount.
        decimal totalCost = _lines.Sum(x => x.NetTotal);
        decimal totalTax = _lines.Sum(x => x.DisplayTaxAmount);
        decimal totalWithholdingTax = _lines.Sum(x => x.WithholdingTaxAmount);
        decimal totalLineDiscount = _lines.Sum(x => x.LineDiscount);
        decimal invoiceDiscount = ParseDecimal(InvoiceDiscountTextBox.Text);
        decimal totalDiscount = totalLineDiscount + invoiceDiscount;
        // Net is the sum of NetAfterTax minus the invoice discount, floored at zero. For example,
        // lines of 100 and 50 with a discount of 200 give a net of 0.
        decimal net = _lines.Sum(x => x.NetAfterTax) - invoiceDiscount;
        if (net < 0)
        {
            net = 0;
        }

        // With no payment status selected, the invoice is treated as cash.
        var selectedStatus = (PaymentStatusComboBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "كاش";
        bool isCash = string.Equals(selectedStatus, "كاش", StringComparison.OrdinalIgnoreCase);

        // For cash, the paid amount equals net. For credit, the typed amount is clamped to between
        // 0 and net. For example, with net 300, a typed 500 pays 300 with 0 remaining, and a typed
        // -20 pays 0 with 300 remaining.
        decimal paidAmount = isCash ? net : Math.Min(net, Math.Max(0, ParseDecimal(PaidAmountTextBox.Text)));
        decimal remainingAmount = Math.Max(0, net - paidAmount);

        // The box is written only when its text differs, so a second pass writes nothing and a
        // TextChanged handler on it cannot loop. For credit the typed text is left as entered.
        if (isCash && PaidAmountTextBox.Text != paidAmount.ToString("N2"))
        {
            PaidAmountTextBox.Text = paidAmount.ToString("N2");
        }

        TotalCostTextBox.Text = totalCost.ToString("N2");
        TotalTaxTextBox.Text = totalTax.ToString("N2");
        // The withholding tax total is optional and is skipped when its box is absent.
        if (TotalWithholdingTaxTextBox is not null)
        {
            TotalWithholdingTaxTextBox.Text = totalWithholdingTax.ToString("N2");
        }
        TotalDiscountTextBox.Text = totalDiscount.ToString("N2");
        NetInvoiceTextBox.Text = net.ToString("N2");
        RemainingAmountTextBox.Text = remainingAmount.ToString("N2");
        UpdateSaveButtonsVisibility();
    }

    private void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        RefreshScreen();
    }

   /// <summary>
   /// The save panel and the suspend button appear only when there is at least one line. The
   /// suspended-invoices and close-shift buttons are always shown.
   /// </summary>
   private void UpdateSaveButtonsVisibility()
    {
        if (SaveButtonsPanel is null) return;

        SaveButtonsPanel.Visibility = _lines.Count > 0
            ? Visibility.Visible
            : Visibility.Collapsed;

        if (SuspendInvoiceButton is not null)
            SuspendInvoiceButton.Visibility = _lines.Count > 0
                ? Visibility.Visible
                : Visibility.Collapsed;

        if (SuspendedInvoicesButton is not null)
            SuspendedInvoicesButton.Visibility = Visibility.Visible;

        if (CloseShiftButton is not null)
            CloseShiftButton.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Reads the sales section of the field visibility settings. It sets panels and grid columns,
    /// including the Purchase-named controls this window uses, before calling RebuildLineColumns
    /// and CompactVisibleLayout.
    /// </summary>
    private void ApplyFieldVisibility()
    {
        SalesFieldsVisibilitySettings settings = _fieldVisibilitySettingsService.Load().Sales;
        PurchaseEntryDatePanel.Visibility = GetPanelVisibility(settings.EntryDate);
        PurchaseMovementDatePanel.Visibility = GetPanelVisibility(settings.MovementDate);
        PurchaseTimePanel.Visibility = GetPanelVisibility(settings.Time);
        EntryCodePanel.Visibility = GetPanelVisibility(settings.EntryCode);
        VoucherCodePanel.Visibility = GetPanelVisibility(settings.VoucherCode);
        CustomerBalancePanel.Visibility = GetPanelVisibility(settings.CustomerBalance);
        CostCenterPanel.Visibility = GetPanelVisibility(settings.CostCenter);
        SalesRepresentativePanel.Visibility = GetPanelVisibility(settings.SalesRepresentative);
        DriverPanel.Visibility = GetPanelVisibility(settings.Driver);
        PurchaseReferenceNumberPanel.Visibility = GetPanelVisibility(settings.ReferenceNumber);
        PurchaseNotesPanel.Visibility = GetPanelVisibility(settings.Notes);
        PaymentStatusPanel.Visibility = GetPanelVisibility(settings.PaymentStatus);
        AvailableQuantityPanel.Visibility = GetPanelVisibility(settings.AvailableQuantity);

        PurchaseBarcodeColumn.Visibility = GetColumnVisibility(settings.Barcode);
        PurchaseAvailableQuantityColumn.Visibility = GetColumnVisibility(settings.AvailableQuantity);
        PurchaseDiscountAmountColumn.Visibility = GetColumnVisibility(settings.DiscountAmount);
        PurchaseDiscountPercentColumn.Visibility = GetColumnVisibility(settings.DiscountPercent);
        PurchaseTaxColumn.Visibility = GetColumnVisibility(settings.Tax);
        PurchaseTaxValueColumn.Visibility = GetColumnVisibility(settings.TaxValue);
        WithholdingTaxColumn.Visibility = GetColumnVisibility(settings.WithholdingTax);
        WithholdingTaxAmountColumn.Visibility = GetColumnVisibility(settings.WithholdingTaxAmount);
        if (TotalWithholdingTaxPanel is not null)
            TotalWithholdingTaxPanel.Visibility = GetPanelVisibility(settings.InvoiceWithholdingTax);
        RateColumn.Visibility = GetColumnVisibility(settings.Rate);
        CostDetailsColumn.Visibility = GetColumnVisibility(settings.CostColumn);
        GrossTotalColumn.Visibility = GetColumnVisibility(settings.GrossTotal);
        NetAfterDiscountColumn.Visibility = GetColumnVisibility(settings.NetAfterDiscount);
        TrackingColumn.Visibility = GetColumnVisibility(settings.Tracking);

        SaveAndPrintA4Button.Visibility = GetPanelVisibility(settings.SaveAndPrintA4);
        SaveAndPrint80Button.Visibility = GetPanelVisibility(settings.SaveAndPrint80);

        RebuildLineColumns(settings);
        CompactVisibleLayout();

        UpdateDueDateVisibility();
    }
}

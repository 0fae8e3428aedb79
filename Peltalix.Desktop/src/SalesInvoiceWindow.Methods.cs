using System.Globalization;
using Peltalix.Desktop.Models;
using Peltalix.Desktop.Services;

namespace Peltalix.Desktop;

/// <summary>
/// The customer, store and payment-status handlers of the sales invoice and the item-search helpers
/// that its other parts call.
/// </summary>
public partial class SalesInvoiceWindow
{
    private void CustomerComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (CustomerComboBox.SelectedItem is CustomerRecord customer)
        {
            RefreshCustomerComboSelectionText();
            CustomerBalanceTextBox.Text = _service.GetCustomerBalance(customer.AccountCode).ToString("N2");
        }
        else
        {
            CustomerBalanceTextBox.Text = "0.00";
        }

        // Price levels are per customer, so the item being entered is priced again.
        if (_selectedItem is not null)
        {
            UpdateSelectedUnitValues();
        }
    }

    private void CustomerComboBox_KeyUp(object sender, KeyEventArgs e)
    {
        if (_suppressCustomerTextSearch || e.Key is Key.Tab or Key.Up or Key.Down or Key.LeftShift or Key.RightShift or Key.LeftCtrl or Key.RightCtrl)
        {
            return;
        }

        var searchText = CustomerComboBox.Text;
        var term = searchText.Trim();
        _filteredCustomers = string.IsNullOrWhiteSpace(term)
            ? _customers.ToList()
            : _customers.Where(customer => MatchesCustomerSearch(customer, term)).ToList();
        CustomerComboBox.ItemsSource = _filteredCustomers;
        // Replacing ItemsSource clears the editable text, so the typed text is written back.
        CustomerComboBox.IsDropDownOpen = _filteredCustomers.Count > 0 && !string.IsNullOrWhiteSpace(term);
        _suppressCustomerTextSearch = true;
        CustomerComboBox.Text = searchText;
        MoveComboCaretToEnd(CustomerComboBox);
        _suppressCustomerTextSearch = false;
    }

    private void CustomerComboBox_LostFocus(object sender, RoutedEventArgs e)
    {
        var selected = CustomerComboBox.SelectedItem as CustomerRecord;
        var searchText = CustomerComboBox.Text.Trim();
        var matched = selected
            ?? (string.IsNullOrWhiteSpace(searchText) ? null : _customers.FirstOrDefault(customer => MatchesCustomerSearch(customer, searchText)));

        // The full list comes back on leaving the box. Text that names no customer is cleared, so
        // it cannot stay shown as the invoice's customer.
        _filteredCustomers = _customers.ToList();
        CustomerComboBox.ItemsSource = _filteredCustomers;
        CustomerComboBox.SelectedItem = matched;
        if (matched is null)
        {
            CustomerComboBox.Text = string.Empty;
            return;
        }

        RefreshCustomerComboSelectionText();
    }

    private static bool MatchesCustomerSearch(CustomerRecord customer, string searchText)
    {
        return customer.ArabicName.Contains(searchText, StringComparison.OrdinalIgnoreCase) ||
               customer.EnglishName.Contains(searchText, StringComparison.OrdinalIgnoreCase) ||
               customer.SearchCode.Contains(searchText, StringComparison.OrdinalIgnoreCase) ||
               customer.Phone.Contains(searchText, StringComparison.OrdinalIgnoreCase);
    }

    private void RefreshCustomerComboSelectionText()
    {
        if (CustomerComboBox?.SelectedItem is not CustomerRecord customer)
        {
            return;
        }

        // The flag keeps this write from being taken as typing, which would filter the list down
        // to this one customer.
        _suppressCustomerTextSearch = true;
        CustomerComboBox.Text = customer.ArabicName;
        MoveComboCaretToEnd(CustomerComboBox);
        _suppressCustomerTextSearch = false;
    }

    private void StoreComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Available quantity is per store, so the item being entered is applied again.
        if (_selectedItem is not null)
        {
            ApplySelectedItem(_selectedItem);
        }
    }

    private void PaymentStatusComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateDueDateVisibility();
        RecalculateSummary();
    }

    private void ItemFilterComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The group and brand combos raise this while the window is still being built.
        if (ItemSearchComboBox is null)
        {
            return;
        }

        RefreshItemSearchList(ItemSearchComboBox.Text);
    }

    /// <summary>
    /// Items of the chosen group and brand whose name, code or barcode contains the search text:
    /// the box's text unless another is given; an empty one keeps all the group's and brand's items.
    /// </summary>
    private List<BeginningInventoryItemLookup> FilterItemsForPicker(string? searchText = null)
    {
        var search = searchText ?? EnglishDigitsService.NormalizeDigits(ItemSearchComboBox.Text).Trim();
        var groupId = ItemGroupComboBox.SelectedValue?.ToString() ?? string.Empty;
        var brandId = ItemBrandComboBox.SelectedValue?.ToString() ?? string.Empty;

        return _items.Where(x =>
            (string.IsNullOrWhiteSpace(groupId) || x.GroupId == groupId) &&
            (string.IsNullOrWhiteSpace(brandId) || x.BrandId == brandId) &&
            (string.IsNullOrWhiteSpace(search) ||
             x.ArabicName.Contains(search, StringComparison.OrdinalIgnoreCase) ||
             x.Code.Contains(search, StringComparison.OrdinalIgnoreCase) ||
             x.AllBarcodes.Any(barcode => barcode.Contains(search, StringComparison.OrdinalIgnoreCase))))
            .ToList();
    }

    private void RefreshItemSearchList(string searchText)
    {
        if (ItemSearchComboBox is null)
        {
            return;
        }

        var term = searchText.Trim();
        var groupId = ItemGroupComboBox?.SelectedValue?.ToString() ?? string.Empty;
        var brandId = ItemBrandComboBox?.SelectedValue?.ToString() ?? string.Empty;

        var filtered = _items
            .Where(x => string.IsNullOrWhiteSpace(groupId) || x.GroupId == groupId)
            .Where(x => string.IsNullOrWhiteSpace(brandId) || x.BrandId == brandId);

        // The drop-down holds at most 80 items; Enter and the barcode search still look through
        // every item.
        _filteredItemSearch = (string.IsNullOrWhiteSpace(term) ? filtered.Take(80) : filtered.Where(x => MatchesItemSearch(x, term)).Take(80)).ToList();

        _suppressItemSearch = true;
        ItemSearchComboBox.ItemsSource = _filteredItemSearch;
        ItemSearchComboBox.Text = searchText;
        MoveComboCaretToEnd(ItemSearchComboBox);
        _suppressItemSearch = false;
    }

    private static bool MatchesItemSearch(BeginningInventoryItemLookup item, string searchText)
    {
        return item.ArabicName.Contains(searchText, StringComparison.OrdinalIgnoreCase) ||
               item.Code.Contains(searchText, StringComparison.OrdinalIgnoreCase) ||
               item.AllBarcodes.Any(barcode => barcode.Contains(searchText, StringComparison.OrdinalIgnoreCase)) ||
               item.ToString().Contains(searchText, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// An exact match on name, code, display text or barcode comes first; only without one is the
    /// first partial match taken.
    /// </summary>
    private BeginningInventoryItemLookup? FindItemBySearchText(string searchText)
    {
        if (string.IsNullOrWhiteSpace(searchText))
        {
            return null;
        }

        var candidates = FilterItemsForPicker();
        return candidates.FirstOrDefault(x =>
                   x.ArabicName.Equals(searchText, StringComparison.OrdinalIgnoreCase) ||
                   x.Code.Equals(searchText, StringComparison.OrdinalIgnoreCase) ||
                   x.ToString().Equals(searchText, StringComparison.OrdinalIgnoreCase) ||
                   x.AllBarcodes.Any(barcode => EnglishDigitsService.NormalizeDigits(barcode).Trim().Equals(searchText, StringComparison.OrdinalIgnoreCase)))
               ?? candidates.FirstOrDefault(x => MatchesItemSearch(x, searchText));
    }

    private void UpdateItemSearchTextAndFilter(string text, int caretIndex)
    {
        RefreshItemSearchList(text);
        _suppressItemSearch = true;
        ItemSearchComboBox.IsDropDownOpen = !string.IsNullOrWhiteSpace(text) && _filteredItemSearch.Count > 0;

        if (ItemSearchComboBox.Template.FindName("PART_EditableTextBox", ItemSearchComboBox) is TextBox editableTextBox)
        {
            editableTextBox.Text = text;
            // The caret is clamped because the text may be shorter than the old caret position.
            editableTextBox.CaretIndex = Math.Clamp(caretIndex, 0, editableTextBox.Text.Length);
            editableTextBox.SelectionLength = 0;
        }
        else
        {
            ItemSearchComboBox.Text = text;
        }

        _suppressItemSearch = false;
    }

    private void MoveItemSearchSelection(int delta)
    {
        if (_filteredItemSearch.Count == 0)
        {
            RefreshItemSearchList(ItemSearchComboBox.Text ?? string.Empty);
        }

        if (_filteredItemSearch.Count == 0)
        {
            return;
        }

        ItemSearchComboBox.IsDropDownOpen = true;
        var currentIndex = ItemSearchComboBox.SelectedIndex;
        if (currentIndex < 0 && ItemSearchComboBox.SelectedItem is BeginningInventoryItemLookup selected)
        {
            currentIndex = _filteredItemSearch.IndexOf(selected);
        }

        // With no selection the first match is taken; otherwise the index moves by delta and
        // stops at either end of the list.
        var nextIndex = currentIndex < 0
            ? 0
            : Math.Clamp(currentIndex + delta, 0, _filteredItemSearch.Count - 1);

        _suppressItemSearch = true;
        ItemSearchComboBox.SelectedIndex = nextIndex;
        if (ItemSearchComboBox.ItemContainerGenerator.ContainerFromIndex(nextIndex) is ComboBoxItem container)
        {
            container.BringIntoView();
        }
        _suppressItemSearch = false;
    }

    /// <summary>
    /// With quick add on, typed or scanned text is held as a barcode and the timer tick adds its
    /// item once typing pauses. Each new keystroke restarts the wait.
    /// </summary>
    private void ScheduleQuickBarcodeAutoAdd(string text)
    {
        _quickBarcodeTimer.Stop();
        var barcode = EnglishDigitsService.NormalizeDigits(text ?? string.Empty).Trim();
        if (!_quickAddSalesEnabled || _isQuickBarcodeAdding || string.IsNullOrWhiteSpace(barcode))
        {
            _pendingQuickBarcode = string.Empty;
            return;
        }

        _pendingQuickBarcode = barcode;
        _quickBarcodeTimer.Start();
    }

    private static void MoveComboCaretToEnd(ComboBox comboBox)
    {
        if (comboBox.Template?.FindName("PART_EditableTextBox", comboBox) is TextBox editableTextBox)
        {
            editableTextBox.CaretIndex = editableTextBox.Text.Length;
            editableTextBox.SelectionLength = 0;
        }
    }

    private static void FocusAndClearTextBox(TextBox textBox)
    {
        textBox.Focus();
        textBox.Clear();
    }

    /// <summary>
    /// At most two decimals, no grouping, invariant culture: 1234.5 is written "1234.5".
    /// </summary>
    private static string FormatNumber(decimal value)
    {
        return value.ToString("0.##", CultureInfo.InvariantCulture);
    }
}

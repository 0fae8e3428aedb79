/*
 * Lets the user look up an active inventory item and see the first price of one of its units.
 * RefreshScreen loads items, groups and brands from the lookup service into the window and resets
 * every filter and selection field. ApplyFilters narrows the loaded items by the group, brand and
 * item-type combo boxes. Both the Enter-key search and the picker dialog go through ApplyFilters
 * before SetSelectedItem fills the name and the unit list. Choosing a unit then shows its price.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Peltalix.Desktop.Models;
using Peltalix.Desktop.Services;

namespace Peltalix.Desktop;

public partial class ItemInquiryWindow : Window
{
    private readonly ProductInventoryLookupService _lookupService = new();
    /// <summary>
    /// Holds only active items that have at least one unit, sorted by code and then by name. It is
    /// replaced whole on each refresh and is the source for both search and the picker.
    /// </summary>
    private List<BeginningInventoryItemLookup> _items = [];
    private BeginningInventoryItemLookup? _selectedItem;

    public ItemInquiryWindow()
    {
        InitializeComponent();
        // Data is first loaded when the window raises Loaded, and again whenever the refresh
        // button is clicked.
        Loaded += ItemInquiryWindow_Loaded;
    }

    private void ItemInquiryWindow_Loaded(object sender, RoutedEventArgs e)
    {
        RefreshScreen();
    }

    private void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        RefreshScreen();
    }

    private void RefreshScreen()
    {
        // Each item's units are sorted by ascending Factor, so factors 12 and 1 become 1 then 12.
        // Items are checked for units only after the projection, so an item with an empty unit
        // list never reaches search or the picker.
        _items = _lookupService.LoadItems()
            .Where(item => item.IsActive)
            .Select(item => new BeginningInventoryItemLookup
            {
                ItemId = item.Id,
                Code = item.Code,
                ArabicName = item.ArabicName,
                ItemType = item.ItemType,
                GroupId = item.GroupId,
                GroupName = item.GroupName,
                BrandId = item.BrandId,
                BrandName = item.BrandName,
                ImagePath = item.ImagePath,
                Units = item.Units.OrderBy(unit => unit.Factor).ToList()
            })
            .Where(item => item.Units.Count > 0)
            .OrderBy(item => item.Code)
            .ThenBy(item => item.ArabicName)
            .ToList();

        GroupComboBox.ItemsSource = _lookupService.LoadGroups()
            .OrderBy(x => x.SortOrder)
            .ThenBy(x => x.Code)
            .ToList();
        BrandComboBox.ItemsSource = _lookupService.LoadBrands()
            .OrderBy(x => x.Code)
            .ToList();

        // The filters are reset so that the next search or pick starts from the full item list;
        // the type filter goes back to its first entry.
        SearchTextBox.Clear();
        GroupComboBox.SelectedIndex = -1;
        BrandComboBox.SelectedIndex = -1;
        ItemTypeComboBox.SelectedIndex = 0;
        SelectedItemTextBox.Clear();
        ItemNameTextBox.Clear();
        // Clearing the unit source removes the unit list, and the price box is then cleared as
        // well.
        UnitComboBox.ItemsSource = null;
        PriceTextBox.Clear();
        _selectedItem = null;
    }

    private void SearchTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }

        ResolveItemFromSearch();
    }

    private void PickItemButton_Click(object sender, RoutedEventArgs e)
    {
        // The picker gets only the items that pass the current group, brand and type filters; the
        // search text is not applied here.
        var filteredItems = ApplyFilters(_items).ToList();
        var window = new ItemPickerWindow(filteredItems)
        {
            Owner = this
        };

        // If the dialog is cancelled or returns no item, the current selection stays as it was.
        if (window.ShowDialog() != true || window.SelectedItem == null)
        {
            return;
        }

        SetSelectedItem(window.SelectedItem);
    }

    private void UnitComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A missing unit selection, as when the unit list is cleared, leaves the price box empty.
        if (UnitComboBox.SelectedItem is not ItemUnitLookupOption option)
        {
            PriceTextBox.Clear();
            return;
        }

        PriceTextBox.Text = AccountingNumberFormatter.Format(option.Price1);
    }

    private void ResolveItemFromSearch()
    {
        var search = SearchTextBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(search))
        {
            return;
        }

        // Name matching is a case-insensitive substring test, but codes and barcodes must match in
        // full. For example, "12" matches a name containing "12" but not the code "123".
        var candidates = ApplyFilters(_items)
            .Where(item =>
                item.ArabicName.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                item.Code.Equals(search, StringComparison.OrdinalIgnoreCase) ||
                item.AllBarcodes.Any(barcode => barcode.Equals(search, StringComparison.OrdinalIgnoreCase)))
            .ToList();

        if (candidates.Count == 1)
        {
            SetSelectedItem(candidates[0]);
            return;
        }

        // More than one match shows a message and keeps the previous selection; no match shows a
        // warning instead.
        if (candidates.Count > 1)
        {
            MessageBox.Show("تم العثور على أكثر من صنف. استخدم أيقونة الاختيار لتحديد الصنف المطلوب.",
                "استعلام عن صنف", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        MessageBox.Show("لم يتم العثور على الصنف المطلوب.", "استعلام عن صنف",
            MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    /// <summary>
    /// Only the stored type is trimmed and a null type is treated as empty; the selected text is
    /// compared exactly. One option matches every type, and another also accepts a second stored
    /// value.
    /// </summary>
    private static bool IsItemTypeMatch(string? actual, string selected)
    {
        if (selected == "الكل")
        {
            return true;
        }

        actual = (actual ?? string.Empty).Trim();
        if (selected == "تام")
        {
            return actual == "تام" || actual == "عادي";
        }

        return actual == selected;
    }

    private IEnumerable<BeginningInventoryItemLookup> ApplyFilters(IEnumerable<BeginningInventoryItemLookup> items)
    {
        // An empty group or brand value means that filter is off; ids are compared as strings.
        var groupId = GroupComboBox.SelectedValue?.ToString() ?? string.Empty;
        var brandId = BrandComboBox.SelectedValue?.ToString() ?? string.Empty;
        // If no type entry is selected, the value that matches every type is used.
        var itemType = (ItemTypeComboBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "الكل";

        return items
            .Where(item => string.IsNullOrWhiteSpace(groupId) || item.GroupId == groupId)
            .Where(item => string.IsNullOrWhiteSpace(brandId) || item.BrandId == brandId)
            .Where(item => IsItemTypeMatch(item.ItemType, itemType));
    }

    private void SetSelectedItem(BeginningInventoryItemLookup item)
    {
        _selectedItem = item;
        SelectedItemTextBox.Text = $"{item.Code} - {item.ArabicName}";
        ItemNameTextBox.Text = item.ArabicName;

        var units = item.Units
            .Select(unit => new ItemUnitLookupOption
            {
                UnitId = unit.UnitId,
                UnitCode = unit.UnitCode,
                ArabicName = unit.UnitArabicName,
                Factor = unit.Factor,
                Cost = unit.Cost,
                Price1 = unit.Price1
            })
            .OrderBy(unit => unit.Factor)
            .ToList();

        UnitComboBox.ItemsSource = units;
        // FindIndex gives -1 when the item has no default unit or that unit is not in the list. In
        // that case the first unit, the one with the smallest factor, is selected, and that
        // selection fills the price.
        UnitComboBox.SelectedIndex = units.FindIndex(unit => unit.UnitId == item.DefaultUnit?.UnitId);
        if (UnitComboBox.SelectedIndex < 0 && units.Count > 0)
        {
            UnitComboBox.SelectedIndex = 0;
        }
    }
}

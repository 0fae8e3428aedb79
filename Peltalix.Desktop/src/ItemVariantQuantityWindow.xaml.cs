/*
 * Lets the user build a list of variant-value combinations for one item, each with a quantity and
 * a barcode. The constructor sorts the supplied values by code and then Arabic name, rebuilds rows
 * from existing entries, and fills the two searchable combo boxes. The second variant's controls
 * are hidden when no second-variant values were passed. Adding a combination either selects the
 * matching row or appends a new one. OK fills in blank barcodes, rejects duplicate barcodes, and
 * closes so the caller can read Result.
 */
using System.Collections.ObjectModel;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using Peltalix.Desktop.Models;
using Peltalix.Desktop.Services;

namespace Peltalix.Desktop;

public partial class ItemVariantQuantityWindow : Window
{
    private readonly ItemRecord _item;
    private readonly List<ItemVariantValueRecord> _variant1Values;
    private readonly List<ItemVariantValueRecord> _variant2Values;
    /// <summary>
    /// Used only by GenerateUniqueBarcode, to check whether a candidate barcode already exists
    /// outside this window.
    /// </summary>
    private readonly ProductInventoryLookupService _lookupService = new();

    public ObservableCollection<ItemVariantQuantityRecord> Rows { get; } = new();

    /// <summary>
    /// Recomputed on each read. Rows with zero or negative quantity are left out, so setting a
    /// quantity to 0 drops the row from the result without removing it from the grid.
    /// </summary>
    public List<ItemVariantQuantityRecord> Result =>
        Rows.Where(x => x.Quantity > 0).ToList();

    /// <summary>
    /// Decided by whether any second-variant values were passed, not by the item's Variant2Name.
    /// </summary>
    private bool HasSecondVariant => _variant2Values.Count > 0;

    public ItemVariantQuantityWindow(ItemRecord item, IEnumerable<ItemVariantValueRecord> variant1Values,
        IEnumerable<ItemVariantValueRecord>? variant2Values = null, IEnumerable<BeginningInventoryTrackingRecord>? existingEntries = null)
    {
        InitializeComponent();

        _item = item;
        _variant1Values = variant1Values.OrderBy(x => x.Code).ThenBy(x => x.ArabicName).ToList();
        _variant2Values = (variant2Values ?? Enumerable.Empty<ItemVariantValueRecord>()).OrderBy(x => x.Code).ThenBy(x => x.ArabicName).ToList();

        TitleTextBlock.Text = "كميات المتغيرات - " + item.ArabicName;
        Variant1NameTextBlock.Text = string.IsNullOrWhiteSpace(item.Variant1Name) ? "المتغير الأول" : item.Variant1Name!;
        Variant2NameTextBlock.Text = string.IsNullOrWhiteSpace(item.Variant2Name) ? "المتغير الثاني" : item.Variant2Name!;

        Variant2ValuePanel.Visibility = HasSecondVariant ? Visibility.Visible : Visibility.Collapsed;
        Variant2SearchPanel.Visibility = HasSecondVariant ? Visibility.Visible : Visibility.Collapsed;

        RowsDataGrid.ItemsSource = Rows;
        LoadExistingEntries(existingEntries);
        RefreshVariant1Values();
        RefreshVariant2Values();
    }

    private void LoadExistingEntries(IEnumerable<BeginningInventoryTrackingRecord>? existingEntries)
    {
        foreach (var entry in existingEntries ?? Enumerable.Empty<BeginningInventoryTrackingRecord>())
        {
            // An entry whose first-variant value is not among the supplied values is skipped. An
            // unmatched second-variant id gives a null v2, so the row is kept with empty
            // second-variant fields.
            var v1 = _variant1Values.FirstOrDefault(x => x.Id == entry.Variant1ValueId);
            var v2 = _variant2Values.FirstOrDefault(x => x.Id == entry.Variant2ValueId);
            if (v1 is null)
            {
                continue;
            }

            Rows.Add(CreateRow(v1, v2, entry.Quantity, entry.Barcode));
        }
    }

    private void RefreshVariant1Values()
    {
        var search = (Variant1SearchTextBox?.Text ?? string.Empty).Trim();
        // Shows at most the first 200 matches in sorted order. Values past that are reachable only
        // by narrowing the search.
        var items = _variant1Values.Where(x => ValueMatches(x, search)).Take(200).ToList();
        Variant1ValueComboBox.ItemsSource = items;
        // The search handlers clear the selection before refreshing, so each new search preselects
        // its first match.
        if (items.Count > 0 && Variant1ValueComboBox.SelectedItem is null)
        {
            Variant1ValueComboBox.SelectedIndex = 0;
        }
    }

    private void RefreshVariant2Values()
    {
        if (!HasSecondVariant)
        {
            return;
        }

        var search = (Variant2SearchTextBox?.Text ?? string.Empty).Trim();
        var items = _variant2Values.Where(x => ValueMatches(x, search)).Take(200).ToList();
        Variant2ValueComboBox.ItemsSource = items;
        if (items.Count > 0 && Variant2ValueComboBox.SelectedItem is null)
        {
            Variant2ValueComboBox.SelectedIndex = 0;
        }
    }

    /// <summary>
    /// A case-insensitive substring test on Arabic name, English name or code. For example, "re"
    /// matches a value named "Red" or one coded "RE1". An empty or blank search matches everything.
    /// </summary>
    private static bool ValueMatches(ItemVariantValueRecord value, string search)
    {
        return string.IsNullOrWhiteSpace(search)
            || (value.ArabicName ?? string.Empty).Contains(search, StringComparison.OrdinalIgnoreCase)
            || (value.EnglishName ?? string.Empty).Contains(search, StringComparison.OrdinalIgnoreCase)
            || (value.Code ?? string.Empty).Contains(search, StringComparison.OrdinalIgnoreCase);
    }

    private void Variant1SearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        Variant1ValueComboBox.SelectedItem = null;
        RefreshVariant1Values();
    }

    private void Variant2SearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        Variant2ValueComboBox.SelectedItem = null;
        RefreshVariant2Values();
    }

    private void AddFilteredVariantButton_Click(object sender, RoutedEventArgs e)
    {
        var v1 = Variant1ValueComboBox.SelectedItem as ItemVariantValueRecord;
        if (v1 is null)
        {
            MessageBox.Show("اختر قيمة المتغير الأول أولاً.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        ItemVariantValueRecord? v2 = null;
        if (HasSecondVariant)
        {
            v2 = Variant2ValueComboBox.SelectedItem as ItemVariantValueRecord;
            if (v2 is null)
            {
                MessageBox.Show("اختر قيمة المتغير الثاني أولاً.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }

        // First-variant ids are compared exactly. Second-variant ids are compared ignoring case,
        // with null treated as empty, so a single-variant row matches when v2 is null.
        var existing = Rows.FirstOrDefault(x =>
            x.Variant1ValueId == v1.Id
            && string.Equals(x.Variant2ValueId ?? string.Empty, v2?.Id ?? string.Empty, StringComparison.OrdinalIgnoreCase));

        if (existing is not null)
        {
            RowsDataGrid.SelectedItem = existing;
            RowsDataGrid.ScrollIntoView(existing);
            return;
        }

        // A new row starts at quantity 1. Its barcode is generated because null is passed.
        var row = CreateRow(v1, v2, 1, null);
        Rows.Add(row);
        RowsDataGrid.SelectedItem = row;
        RowsDataGrid.ScrollIntoView(row);
    }

    private ItemVariantQuantityRecord CreateRow(ItemVariantValueRecord v1, ItemVariantValueRecord? v2, decimal quantity, string? barcode)
    {
        return new ItemVariantQuantityRecord
        {
            Variant1Id = _item.Variant1Id,
            Variant1Name = _item.Variant1Name,
            Variant1ValueId = v1.Id,
            Variant1ValueName = v1.ArabicName,
            Variant2Id = v2 is null ? string.Empty : _item.Variant2Id,
            Variant2Name = v2 is null ? string.Empty : _item.Variant2Name,
            Variant2ValueId = v2?.Id ?? string.Empty,
            Variant2ValueName = v2?.ArabicName ?? string.Empty,
            Quantity = quantity,
            Barcode = string.IsNullOrWhiteSpace(barcode) ? GenerateUniqueBarcode() : barcode!
        };
    }

    private void RemoveRowButton_Click(object sender, RoutedEventArgs e)
    {
        // The row comes from the clicked button's DataContext, which is the grid row the button
        // sits in.
        if (sender is Button button && button.DataContext is ItemVariantQuantityRecord row)
        {
            Rows.Remove(row);
        }
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        // Only rows that will appear in Result get a barcode here. Zero-quantity rows are ignored.
        foreach (var row in Rows.Where(x => x.Quantity > 0 && string.IsNullOrWhiteSpace(x.Barcode)))
        {
            row.Barcode = GenerateUniqueBarcode();
        }

        // Barcodes are trimmed and compared ignoring case, so "ABC " and "abc" collide. Any
        // collision keeps the dialog open.
        var duplicate = Rows.Where(x => x.Quantity > 0 && !string.IsNullOrWhiteSpace(x.Barcode))
            .GroupBy(x => x.Barcode.Trim(), StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(g => g.Count() > 1);

        if (duplicate is not null)
        {
            MessageBox.Show("لا يمكن تكرار نفس الباركود لأكثر من متغير.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        DialogResult = true;
    }

    private string GenerateUniqueBarcode()
    {
        for (var i = 0; i < 100; i++)
        {
            // The candidate is "9", then a 12-digit timestamp to the second, then a random number
            // from 100 to 998, 16 characters in all. Within one second, only the random part
            // varies.
            var candidate = $"9{DateTime.Now:yyMMddHHmmss}{Random.Shared.Next(100, 999)}";
            // A candidate is rejected if a row in this window already holds it, and then if the
            // lookup service reports it anywhere else.
            if (Rows.Any(x => string.Equals(x.Barcode, candidate, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            if (!_lookupService.BarcodeExistsAnywhere(candidate))
            {
                return candidate;
            }
        }

        // Reached after 100 rejected candidates. This value is "9" followed by the current tick
        // count and is not checked against the rows or the lookup service.
        return $"9{DateTime.Now.Ticks}";
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}

/*
 * Lets the user edit an item's base-unit cost, previews the cost each unit would get, and reports
 * the accepted cost through BaseUnitCost. The constructor copies the item's units, and each text
 * change re-parses the box and rebuilds the preview from that copy. Save parses again and closes
 * with DialogResult true only on valid input, while Cancel closes with false. Read BaseUnitCost
 * only after a true result, because typing also updates it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Peltalix.Desktop.Models;

namespace Peltalix.Desktop;

public partial class EditItemCostWindow : Window
{
    private readonly List<ItemUnitRecord> _originalUnits;
    private readonly ObservableCollection<ItemUnitRecord> _previewUnits = new();

    public decimal BaseUnitCost { get; private set; }

    public EditItemCostWindow(ItemRecord item)
    {
        InitializeComponent();
        ItemNameText.Text = $"تعديل تكلفة الصنف - {item.ArabicName}";
        // Each unit is copied into a new record, so the preview never edits item.Units. A null
        // list gives an empty preview.
        _originalUnits = (item.Units ?? new List<ItemUnitRecord>())
            .Select(unit => new ItemUnitRecord
            {
                UnitId = unit.UnitId,
                UnitCode = unit.UnitCode,
                UnitArabicName = unit.UnitArabicName,
                Factor = unit.Factor,
                Cost = unit.Cost,
                Price1 = unit.Price1,
                Price2 = unit.Price2,
                Price3 = unit.Price3,
                IsDefault = unit.IsDefault,
                SuggestedPrice = unit.SuggestedPrice,
                Barcode1 = unit.Barcode1,
                Barcode2 = unit.Barcode2,
                Barcode3 = unit.Barcode3,
                Barcode4 = unit.Barcode4,
                Barcode5 = unit.Barcode5,
                Barcode6 = unit.Barcode6,
                Barcode7 = unit.Barcode7,
                Barcode8 = unit.Barcode8,
                Barcode9 = unit.Barcode9,
                Barcode10 = unit.Barcode10,
                Weight = unit.Weight
            })
            .ToList();

        UnitsPreviewGrid.ItemsSource = _previewUnits;
        BaseUnitCost = item.BaseUnitCost;
        BaseCostTextBox.Text = item.BaseUnitCost.ToString("0.##");
        RebuildPreview(item.BaseUnitCost);
    }

    private void BaseCostTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Tries the current culture first, then the invariant culture with any number style. Text
        // that neither parse accepts, including empty text, previews as cost 0.
        if (!decimal.TryParse(BaseCostTextBox.Text, out var parsedCost) &&
            !decimal.TryParse(BaseCostTextBox.Text, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out parsedCost))
        {
            parsedCost = 0m;
        }

        BaseUnitCost = parsedCost;
        RebuildPreview(parsedCost);
    }

    private void RebuildPreview(decimal baseUnitCost)
    {
        // The bound collection is refilled in place so the grid refreshes. Each row holds only the
        // unit's name, factor and cost.
        _previewUnits.Clear();
        foreach (var source in _originalUnits.OrderBy(unit => unit.Factor))
        {
            // Factors below 1 count as 1, so such a unit shows the base cost itself. For example,
            // base 2.5 with factor 12 gives a cost of 30.
            var factor = Math.Max(source.Factor, 1m);
            _previewUnits.Add(new ItemUnitRecord
            {
                UnitArabicName = source.UnitArabicName,
                Factor = factor,
                Cost = baseUnitCost * factor
            });
        }
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        // Uses the same two-step parse as the preview, but a failure keeps the window open with a
        // warning instead of using 0.
        if (!decimal.TryParse(BaseCostTextBox.Text, out var parsedCost) &&
            !decimal.TryParse(BaseCostTextBox.Text, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out parsedCost))
        {
            MessageBox.Show("اكتب تكلفة صحيحة.", "تعديل التكلفة", MessageBoxButton.OK, MessageBoxImage.Warning);
            BaseCostTextBox.Focus();
            return;
        }

        BaseUnitCost = parsedCost;
        DialogResult = true;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}

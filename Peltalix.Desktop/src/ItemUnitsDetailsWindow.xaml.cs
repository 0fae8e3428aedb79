/*
 * Shows an item's units in a grid window titled with the item's Arabic name, with a button that
 * closes it.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Peltalix.Desktop.Models;

namespace Peltalix.Desktop;

public partial class ItemUnitsDetailsWindow : Window
{
    public ItemUnitsDetailsWindow(ItemRecord item)
    {
        InitializeComponent();
        WindowTitleText.Text = "وحدات الصنف - " + item.ArabicName;
        // A null Units list becomes an empty grid rather than a failure; the observable collection
        // holds its own copy of the list.
        UnitsDataGrid.ItemsSource = new System.Collections.ObjectModel.ObservableCollection<ItemUnitRecord>(item.Units ?? new List<ItemUnitRecord>());
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}

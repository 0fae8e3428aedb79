/*
 * Shows a bundle item's components in a grid along with their summed quantity, copying the item's
 * component list into a new collection and treating a missing list as empty.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using Peltalix.Desktop.Models;

namespace Peltalix.Desktop;

public partial class BundleComponentsDetailsWindow : Window
{
    public BundleComponentsDetailsWindow(ItemRecord item)
    {
        InitializeComponent();
        WindowTitleText.Text = $"مكونات الصنف التجميعي - {item.ArabicName}";
        var components = new ObservableCollection<BundleComponentRecord>(item.BundleComponents ?? new List<BundleComponentRecord>());
        ComponentsGrid.ItemsSource = components;
        // Formatted with up to two decimals, so 1.5 and 2.25 show as 3.75 and 2 and 1 as 3.
        TotalQuantityText.Text = components.Sum(component => component.Quantity).ToString("0.##");
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}

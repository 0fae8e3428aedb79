/*
 * Shows the cost details of one warehouse transfer line for a named item, as the only row of a
 * grid.
 */
using System.Windows;
using Peltalix.Desktop.Models;

namespace Peltalix.Desktop;

public partial class WarehouseTransferCostDetailsWindow : Window
{
    public WarehouseTransferCostDetailsWindow(string itemName, WarehouseTransferLineViewModel line)
    {
        InitializeComponent();
        TitleTextBlock.Text = $"تكلفة التحويل - {itemName}";
        // The line is wrapped in a list because ItemsSource takes a collection, even for a single
        // row.
        DetailsDataGrid.ItemsSource = new List<WarehouseTransferLineViewModel> { line };
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}

/*
 * Shows one store record read-only, with the Arabic name in the title and a grid bound to a
 * one-element array holding the record.
 */
using System.Windows;
using Peltalix.Desktop.Models;

namespace Peltalix.Desktop;

public partial class StoreDetailsWindow : Window
{
    public StoreDetailsWindow(StoreRecord record)
    {
        InitializeComponent();
        TitleTextBlock.Text = $"تفاصيل المخزن - {record.ArabicName}";
        DetailsDataGrid.ItemsSource = new[] { record };
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}

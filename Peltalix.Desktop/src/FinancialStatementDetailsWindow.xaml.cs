/*
 * Shows a titled dialog listing financial statement detail rows in a grid, closed by its button.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Peltalix.Desktop.Models;

namespace Peltalix.Desktop;

public partial class FinancialStatementDetailsWindow : Window
{
    public FinancialStatementDetailsWindow(
        string title,
        List<FinancialStatementDetailRow> rows)
    {
        // Must run first, because the named controls stay null until the XAML is loaded.
        InitializeComponent();

        DialogTitleText.Text = title;
        // A List raises no change notifications, so rows added afterwards won't appear.
        DetailsDataGrid.ItemsSource = rows;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}

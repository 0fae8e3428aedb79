/*
 * Shows a read-only grid whose columns are built from the caller's column definitions, each bound
 * by property path to the supplied row objects. The optional summary panel is made visible only
 * when a non-blank summary is passed in.
 */
namespace Peltalix.Desktop;

public partial class InventoryQuantityDetailsWindow : Window
{
    public InventoryQuantityDetailsWindow(
        string title,
        IEnumerable<Peltalix.Desktop.Models.InventoryQuantityDetailColumn> columns,
        IEnumerable<object> rows,
        string? summary = null)
    {
        InitializeComponent();
        DialogTitleText.Text = title;

        foreach (var column in columns)
        {
            DetailsDataGrid.Columns.Add(new System.Windows.Controls.DataGridTextColumn
            {
                Header = column.Header,
                Binding = new System.Windows.Data.Binding(column.BindingPath),
                Width = new System.Windows.Controls.DataGridLength(column.Width),
            });
        }

        // The rows are copied into a list once, so later changes to the caller's sequence do not
        // reach the grid.
        DetailsDataGrid.ItemsSource = rows.ToList();

        if (!string.IsNullOrWhiteSpace(summary))
        {
            SummaryBorder.Visibility = Visibility.Visible;
            SummaryText.Text = summary;
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
}

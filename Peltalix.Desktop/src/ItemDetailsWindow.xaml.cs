/*
 * Lists label and value pairs for one item in a grid, under a title set to the item name. Each
 * tuple is copied into a small row object so the grid can bind to named properties.
 */
using System.Collections.ObjectModel;

namespace Peltalix.Desktop;

public partial class ItemDetailsWindow : Window
{
    /// <summary>
    /// Tuple fields cannot be bound by property path, so this class gives the grid Label and Value
    /// properties to bind to.
    /// </summary>
    private sealed class ItemDetailRow
    {
        public string Label { get; set; } = string.Empty;
        public string Value { get; set; } = string.Empty;
    }

    public ItemDetailsWindow(string itemName, IEnumerable<(string Label, string Value)> details)
    {
        InitializeComponent();

        WindowTitleText.Text = itemName;
        DetailsGrid.ItemsSource = new ObservableCollection<ItemDetailRow>(details.Select(detail => new ItemDetailRow
        {
            Label = detail.Label,
            Value = detail.Value,
        }));
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
}

using System.Linq;
using Peltalix.Desktop.Models;

namespace Peltalix.Desktop
{
    /// <summary>
    /// Shows the items the caller passes in, filtered by a search text, and returns the chosen
    /// item in <see cref="SelectedItem"/> with a true dialog result.
    /// </summary>
    public partial class ItemPickerWindow : Window
    {
        private readonly List<BeginningInventoryItemLookup> _allItems;

        public BeginningInventoryItemLookup? SelectedItem { get; private set; }

        public ItemPickerWindow(IEnumerable<BeginningInventoryItemLookup> items)
        {
            InitializeComponent();
            _allItems = (items ?? Enumerable.Empty<BeginningInventoryItemLookup>()).ToList();
            ApplyFilter();
            Loaded += (_, _) => SearchTextBox.Focus();
        }

        /// <summary>
        /// The search text matches the code, the Arabic name, the group, the brand or any barcode
        /// as a case-insensitive substring; an empty text shows every item.
        /// </summary>
        private void ApplyFilter()
        {
            var search = (SearchTextBox.Text ?? string.Empty).Trim();
            var filtered = string.IsNullOrWhiteSpace(search)
                ? _allItems
                : _allItems.Where(item => Matches(item, search)).ToList();

            ItemsDataGrid.ItemsSource = filtered;
            if (filtered.Count > 0)
            {
                ItemsDataGrid.SelectedIndex = 0;
            }

            CountTextBlock.Text = $"عدد الأصناف: {filtered.Count}";
        }

        private static bool Matches(BeginningInventoryItemLookup item, string search) =>
            item.Code.Contains(search, StringComparison.CurrentCultureIgnoreCase)
            || item.ArabicName.Contains(search, StringComparison.CurrentCultureIgnoreCase)
            || item.GroupName.Contains(search, StringComparison.CurrentCultureIgnoreCase)
            || item.BrandName.Contains(search, StringComparison.CurrentCultureIgnoreCase)
            || item.AllBarcodes.Any(barcode => barcode.Contains(search, StringComparison.CurrentCultureIgnoreCase));

        private void ConfirmSelection()
        {
            if (ItemsDataGrid.SelectedItem is not BeginningInventoryItemLookup item)
            {
                MessageBox.Show("اختر صنفاً من القائمة.", "اختيار صنف", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            SelectedItem = item;
            DialogResult = true;
        }

        private void SearchTextBox_TextChanged(object sender, TextChangedEventArgs e) => ApplyFilter();

        /// <summary>
        /// Down moves from the search box into the list; Enter picks the highlighted item.
        /// </summary>
        private void SearchTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Down && ItemsDataGrid.Items.Count > 0)
            {
                ItemsDataGrid.Focus();
                e.Handled = true;
            }
            else if (e.Key == Key.Enter)
            {
                ConfirmSelection();
                e.Handled = true;
            }
        }

        private void ItemsDataGrid_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                ConfirmSelection();
                e.Handled = true;
            }
        }

        private void ItemsDataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (ItemsDataGrid.SelectedItem is BeginningInventoryItemLookup)
            {
                ConfirmSelection();
            }
        }

        private void SelectButton_Click(object sender, RoutedEventArgs e) => ConfirmSelection();

        private void CancelButton_Click(object sender, RoutedEventArgs e) => DialogResult = false;
    }
}

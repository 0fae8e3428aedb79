/*
 * Modal picker for one of an item's units. The constructor shows the units under the item's name,
 * and each unit button's Tag carries its option into SelectedUnit. Setting DialogResult to true
 * closes a window shown with ShowDialog; Cancel sets it to false.
 */
using System.Windows;
using Peltalix.Desktop.Models;

namespace Peltalix.Desktop
{
    /// <summary>
    /// Shows one large button per unit of the item; the unit tapped is returned in SelectedUnit.
    /// </summary>
    public partial class PosUnitSelectionWindow : Window
    {
        public ItemUnitLookupOption? SelectedUnit { get; private set; }

        public PosUnitSelectionWindow(string itemName, IEnumerable<ItemUnitLookupOption> units)
        {
            InitializeComponent();
            ItemNameTextBlock.Text = itemName;
            UnitsItemsControl.ItemsSource = units.ToList();
        }

        private void UnitButton_Click(object sender, RoutedEventArgs e)
        {
            // A click from an element whose Tag holds no unit option leaves the window open and
            // SelectedUnit unchanged.
            if ((sender as FrameworkElement)?.Tag is not ItemUnitLookupOption unit)
            {
                return;
            }

            SelectedUnit = unit;
            DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}

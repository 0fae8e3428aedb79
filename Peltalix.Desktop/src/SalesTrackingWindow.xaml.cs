using System.Collections.ObjectModel;
using System.Windows;
using Peltalix.Desktop.Models;

namespace Peltalix.Desktop
{
    /// <summary>
    /// Picks, from the serials, operation numbers, expiry dates or variant values held in stock,
    /// the ones a sold, transferred or damaged quantity is taken from. TrackingEntries holds the
    /// choice once the window closes with DialogResult true; cancelling leaves it as it came in.
    /// </summary>
    public partial class SalesTrackingWindow : Window
    {
        private readonly string _itemType;
        private readonly decimal _requiredQuantity;
        private readonly ObservableCollection<SalesTrackingSelectionRow> _rows;

        public List<BeginningInventoryTrackingRecord> TrackingEntries { get; private set; }

        public SalesTrackingWindow(string itemType, decimal requiredQuantity, IEnumerable<SalesTrackingAvailabilityOption> availableOptions, IEnumerable<BeginningInventoryTrackingRecord>? existingEntries = null)
        {
            _itemType = TrackingTypeHelper.Normalize(itemType);
            _requiredQuantity = requiredQuantity;
            // A copy, so callers that clear their own list before adding the result keep it.
            TrackingEntries = existingEntries?.ToList() ?? new List<BeginningInventoryTrackingRecord>();
            _rows = new ObservableCollection<SalesTrackingSelectionRow>(SalesTrackingSelection.BuildRows(_itemType, availableOptions, existingEntries));

            InitializeComponent();
            ConfigureColumns();
            foreach (var row in _rows)
                row.PropertyChanged += (_, _) => RefreshSummary();
            TrackingDataGrid.ItemsSource = _rows;
            RefreshSummary();
        }

        private void ConfigureColumns()
        {
            var serial = TrackingTypeHelper.IsSerial(_itemType);
            WindowTitleText.Text = _itemType switch
            {
                TrackingTypeHelper.Expiry => "اختيار الصلاحية",
                TrackingTypeHelper.Serial => "اختيار السيريال",
                TrackingTypeHelper.Operation => "اختيار رقم التشغيل",
                _ => "اختيار المتغيرات"
            };
            WindowHintText.Text = serial
                ? "اختر السيريالات المطلوبة، قطعة لكل سيريال."
                : "أدخل الكمية المأخوذة من كل قيمة بحيث لا تزيد عن المتاح ويساوي المجموع الكمية المطلوبة.";
            ValueColumn.Header = _itemType switch
            {
                TrackingTypeHelper.Expiry => "تاريخ الصلاحية",
                TrackingTypeHelper.Serial => "السيريال",
                TrackingTypeHelper.Operation => "رقم التشغيل",
                _ => "المتغير"
            };
            SelectColumn.Visibility = serial ? Visibility.Visible : Visibility.Collapsed;
            QuantityColumn.Visibility = serial ? Visibility.Collapsed : Visibility.Visible;
            RequiredQuantityText.Text = _requiredQuantity > 0 ? _requiredQuantity.ToString("N2") : "-";
        }

        private void RefreshSummary()
        {
            EnteredQuantityText.Text = SalesTrackingSelection.SelectedTotal(_itemType, _rows).ToString("N2");
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // A quantity still being typed in the grid is committed (cell, then row) before it is
            // checked.
            TrackingDataGrid.CommitEdit();
            TrackingDataGrid.CommitEdit();
            var error = SalesTrackingSelection.Validate(_itemType, _requiredQuantity, _rows);
            if (error is not null)
            {
                MessageBox.Show(error, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            TrackingEntries = SalesTrackingSelection.ToEntries(_itemType, _rows);
            DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}

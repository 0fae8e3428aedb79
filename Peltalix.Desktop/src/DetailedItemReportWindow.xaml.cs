/*
 * Lets the user pick one item and a date range, then shows that item's detailed report rows. The
 * picked item is held in `_selectedItem` and set only through `ItemPickerWindow`.
 * `ShowReportButton_Click` passes its id and both picker dates to
 * `DetailedItemReportService.Load`. It then opens `DetailedItemsReportResultWindow` modally with
 * the returned rows, the item's Arabic name and a date caption.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Peltalix.Desktop.Models;
using Peltalix.Desktop.Services;

namespace Peltalix.Desktop
{
    /// <summary>
    /// Flat report row: `MovementDate` stays a typed `DateTime`, while `AddedDate` and `AddedTime`
    /// are already text.
    /// </summary>
    public sealed class DetailedItemReportRow
    {
        public DateTime MovementDate { get; set; }
        public string AddedDate { get; set; } = string.Empty;
        public string AddedTime { get; set; } = string.Empty;
        public string VoucherCode { get; set; } = string.Empty;
        public string AccountName { get; set; } = string.Empty;
        public string MovementType { get; set; } = string.Empty;
        public string Statement { get; set; } = string.Empty;
        public string UnitName { get; set; } = string.Empty;
        public decimal Quantity { get; set; }
        public decimal Value { get; set; }
        public decimal Discount { get; set; }
        public decimal Tax { get; set; }
        public decimal Total { get; set; }

        /// <summary>
        /// In a .NET custom format the '/' is replaced by the current culture's date separator, so
        /// the text can use another separator under some cultures.
        /// </summary>
        public string MovementDateText => MovementDate.ToString("yyyy/MM/dd");
    }

    /// <summary>
    /// Asks for one item and a date range, builds that item's detailed rows and shows them in
    /// DetailedItemsReportResultWindow.
    /// </summary>
    public partial class DetailedItemReportWindow : Window
    {
        private readonly BeginningInventoryService _inventoryService = new();
        private readonly DetailedItemReportService _reportService = new();
        /// <summary>
        /// Stays null until a pick succeeds; `ShowReportButton_Click` shows a warning and stops
        /// while it is null.
        /// </summary>
        private BeginningInventoryItemLookup? _selectedItem;

        public DetailedItemReportWindow()
        {
            InitializeComponent();
            // Both pickers start at today, so the default range covers only the current day.
            FromDatePicker.SelectedDate = DateTime.Today;
            ToDatePicker.SelectedDate = DateTime.Today;
        }

        private void PickItemButton_Click(object sender, RoutedEventArgs e)
        {
            var picker = new ItemPickerWindow(_inventoryService.LoadEligibleItems()) { Owner = this };
            // A cancelled dialog or a dialog with no selection leaves any earlier pick and the
            // text box unchanged.
            if (picker.ShowDialog() != true || picker.SelectedItem == null)
            {
                return;
            }

            _selectedItem = picker.SelectedItem;
            ItemNameTextBox.Text = _selectedItem.ToString();
        }

        private void ShowReportButton_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedItem == null)
            {
                MessageBox.Show("اختر الصنف أولاً.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var fromDate = FromDatePicker.SelectedDate;
            var toDate = ToDatePicker.SelectedDate;
            // The dates are nullable and are passed unchanged, so a cleared picker reaches `Load`
            // as null.
            var rows = _reportService.Load(_selectedItem.ItemId, fromDate, toDate);
            // A cleared picker appears as "-" in the caption instead of a date.
            var dateText = $"من {fromDate?.ToString("yyyy/MM/dd") ?? "-"} إلى {toDate?.ToString("yyyy/MM/dd") ?? "-"}";

            // Opened modally and owned by this window, so this window waits until the result
            // window closes.
            new DetailedItemsReportResultWindow(rows, _selectedItem.ArabicName, dateText) { Owner = this }.ShowDialog();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}

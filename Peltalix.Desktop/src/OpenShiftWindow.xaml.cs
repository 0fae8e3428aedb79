/*
 * A dialog for opening a new shift. When loaded, it proposes the next six-wide shift number from
 * the existing shifts, today's date and an opening amount of zero. Save parses the amount, creates
 * the shift through ShiftService, stores it in CreatedShift and closes with DialogResult true.
 * Callers read CreatedShift after ShowDialog returns true.
 */
using System;
using System.Linq;
using System.Windows;
using Peltalix.Desktop.Models;
using Peltalix.Desktop.Services;

namespace Peltalix.Desktop
{
    public partial class OpenShiftWindow : Window
    {
        private readonly ShiftService _service = new ShiftService();

        /// <summary>
        /// Stays null unless Save runs, so it is null after Cancel.
        /// </summary>
        public ShiftRecord? CreatedShift { get; private set; }

        public OpenShiftWindow()
        {
            InitializeComponent();

            Loaded += (_, _) =>
            {
                // This number is only displayed; it is not passed to CreateShift below.
                ShiftNumberTextBox.Text = LocalDataStoreService.NextCode(_service.LoadShifts().Select(x => x.ShiftNumber), 6);
                OpenDatePicker.SelectedDate = DateTime.Today;
                OpeningAmountTextBox.Text = "0";
            };
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            var opening = ParseDecimal(OpeningAmountTextBox.Text);
            // A cleared date picker falls back to today.
            CreatedShift = _service.CreateShift(OpenDatePicker.SelectedDate ?? DateTime.Today, opening, NotesTextBox.Text.Trim());
            DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private static decimal ParseDecimal(string value)
        {
            // Invariant culture is tried first, so "1,250.75" gives 1250.75 on any locale, and
            // only then the current culture. Text that neither culture can parse, such as empty
            // text, becomes 0, so the shift silently opens with zero.
            if (decimal.TryParse(value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var parsed))
                return parsed;
            return decimal.TryParse(value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out parsed) ? parsed : 0m;
        }
    }
}

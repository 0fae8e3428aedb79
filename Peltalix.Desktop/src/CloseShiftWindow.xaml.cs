/*
 * Lets the user close one shift. The form is filled from the given record when the window loads.
 * Save passes the chosen close date, the parsed closing amount and the trimmed notes to the shift
 * service, then optionally prints the shift summary and its items on 80mm paper. The outcome goes
 * back to the caller through DialogResult.
 */
using System;
using System.Windows;
using Peltalix.Desktop.Models;
using Peltalix.Desktop.Services;

namespace Peltalix.Desktop;

public partial class CloseShiftWindow : Window
{
    private readonly ShiftRecord _shift;
    private readonly ShiftService _service = new();

    public CloseShiftWindow(ShiftRecord shift)
    {
        _shift = shift;
        InitializeComponent();
        Loaded += (_, _) =>
        {
            ShiftNumberTextBox.Text = _shift.ShiftNumber;
            OpenDateTextBox.Text = _shift.OpenDate.ToString("yyyy-MM-dd HH:mm");
            // The close date defaults to today, and a cleared picker also falls back to today on
            // save.
            CloseDatePicker.SelectedDate = DateTime.Today;
            ClosingAmountTextBox.Text = "0";
            NotesTextBox.Text = _shift.Notes;
        };
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        _service.CloseShift(_shift.Id, CloseDatePicker.SelectedDate ?? DateTime.Today, ParseDecimal(ClosingAmountTextBox.Text), NotesTextBox.Text.Trim());
        if (MessageBox.Show("تم غلق الوردية. هل تريد طباعة الوردية وأصنافها؟", Title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
            // The shift is reloaded so the print shows the saved close date and amount. Cancelled
            // invoices, including the old copies of edited ones, are left out of the totals.
            var closed = _service.LoadShifts().FirstOrDefault(x => x.Id == _shift.Id) ?? _shift;
            var invoices = new SalesInvoiceService().LoadRecords().Where(x => x.ShiftId == _shift.Id && !x.IsCancelled).ToList();
            ShiftPrintService.PrintShift(closed, invoices, "80mm");
            ShiftPrintService.PrintShiftItems(closed, invoices, "80mm");
        }
        // Setting DialogResult closes the dialog, whether or not the user chose to print.
        DialogResult = true;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    /// <summary>
    /// The invariant culture is tried first, so "12.5" reads as 12.5 under any locale. Text neither
    /// culture accepts becomes 0 instead of an error.
    /// </summary>
    private static decimal ParseDecimal(string value)
    {
        if (decimal.TryParse(value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var invariant))
            return invariant;

        return decimal.TryParse(value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out var current)
            ? current
            : 0m;
    }
}

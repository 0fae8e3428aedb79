/*
 * Lists suspended invoices, newest first and optionally limited to one invoice type, and lets the
 * user narrow them by suspended number. Choosing a row restores it through the shift service. The
 * caller reads SelectedInvoice after the dialog closes; DialogResult is true only when the restore
 * returned an invoice.
 */
using System.Windows;
using System.Windows.Input;
using Peltalix.Desktop.Models;
using Peltalix.Desktop.Services;

namespace Peltalix.Desktop;

public partial class SuspendedInvoicesWindow : Window
{
    private readonly ShiftService _service = new();
    private List<SuspendedInvoiceRecord> _records = [];

    public SalesInvoiceRecord? SelectedInvoice { get; private set; }

    public SuspendedInvoicesWindow(string? invoiceType = null)
    {
        InitializeComponent();
        Loaded += (_, _) => LoadData(invoiceType);
    }

    private void LoadData(string? invoiceType)
    {
        // A null or blank invoiceType keeps every record; otherwise the type must match, ignoring
        // case.
        _records = _service.LoadSuspended()
            .Where(x => string.IsNullOrWhiteSpace(invoiceType) ||
                        string.Equals(x.InvoiceType, invoiceType, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(x => x.AddedDate)
            .ThenByDescending(x => x.AddedTime)
            .ToList();
        ApplyFilter();
    }

    private void SearchTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) => ApplyFilter();

    private void ApplyFilter()
    {
        // Each search filters the full _records list, so clearing the box shows every loaded row
        // again.
        var q = SearchTextBox.Text.Trim();
        SuspendedDataGrid.ItemsSource = _records.Where(x =>
            string.IsNullOrWhiteSpace(q) ||
            x.SuspendedNumber.Contains(q, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    private void SelectButton_Click(object sender, RoutedEventArgs e)
    {
        // The row comes from the clicked element's DataContext, so the grid's current selection is
        // not needed.
        if ((sender as FrameworkElement)?.DataContext is SuspendedInvoiceRecord row) Select(row);
    }

    private void SuspendedDataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (SuspendedDataGrid.SelectedItem is SuspendedInvoiceRecord row) Select(row);
    }

    private void Select(SuspendedInvoiceRecord row)
    {
        SelectedInvoice = _service.RestoreSuspended(row.Id, true);
        // Setting DialogResult closes the modal window, returning false when the restore gave
        // null.
        DialogResult = SelectedInvoice != null;
    }
}

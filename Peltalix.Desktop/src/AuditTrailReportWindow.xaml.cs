/*
 * Shows audit-trail records from InvoiceAuditService in a filterable grid. RefreshData loads all
 * records, newest first, into _rows. ApplyFilters narrows that cached list by date range,
 * operation type, entity type and voucher code, then projects the result into display rows. The
 * filter button re-filters the cache without reloading, while the refresh button reloads from the
 * service first.
 */
using System.Windows;
using System.Windows.Controls;
using ClosedXML.Excel;
using Peltalix.Desktop.Models;
using Peltalix.Desktop.Services;


namespace Peltalix.Desktop;

public partial class AuditTrailReportWindow : Window
{
    private readonly InvoiceAuditService _service = new();
    /// <summary>
    /// Sorted cache of all loaded records; filtering never modifies it.
    /// </summary>
    private List<AuditTrailRecord> _rows = new();

    public AuditTrailReportWindow()
    {
        InitializeComponent();
        // The default range runs from one month ago up to today.
        FromDatePicker.SelectedDate = DateTime.Today.AddMonths(-1);
        ToDatePicker.SelectedDate = DateTime.Today;
        Loaded += (_, _) => RefreshData();
    }

    private void RefreshData()
    {
        // Sorting happens once on load, so every filtered result keeps the newest-first order by
        // date, then time.
        _rows = _service.Load().OrderByDescending(x => x.AddedDate).ThenByDescending(x => x.AddedTime).ToList();
        ApplyFilters();
    }

    private void ApplyFilters()
    {
        var query = _rows.AsEnumerable();
        if (FromDatePicker.SelectedDate is { } from)
        {
            var fromValue = from.Date;
            // When a From or To date is set, any record whose date text fails DateTime.TryParse is
            // dropped. Comparison uses only the date part, so all of the To day is included.
            query = query.Where(x => DateTime.TryParse(x.AddedDate, out var d) && d.Date >= fromValue);
        }

        if (ToDatePicker.SelectedDate is { } to)
        {
            var toValue = to.Date;
            query = query.Where(x => DateTime.TryParse(x.AddedDate, out var d) && d.Date <= toValue);
        }

        // With no item selected, the default label is used and the filter is skipped.
        var op = (OperationTypeComboBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "الكل";
        if (op != "الكل") query = query.Where(x => string.Equals(x.OperationType, op, StringComparison.OrdinalIgnoreCase));

        var entity = (EntityTypeComboBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "الكل";
        // The log writes the kind in full ("فاتورة مبيعات", "فاتورة مشتريات"), so the filter's "فاتورة" matches its start.
        if (entity != "الكل") query = query.Where(x => x.EntityType.StartsWith(entity, StringComparison.OrdinalIgnoreCase));

        var voucher = VoucherCodeTextBox.Text.Trim();
        if (!string.IsNullOrWhiteSpace(voucher))
        {
            // The trimmed input is matched as a case-insensitive substring of the voucher code.
            query = query.Where(x => x.VoucherCode.Contains(voucher, StringComparison.OrdinalIgnoreCase));
        }

        // ToList gives the grid a fixed snapshot. Amounts become "N2" text, and empty reversal
        // codes or an empty reason are shown as "-".
        AuditDataGrid.ItemsSource = query.Select(x => new AuditTrailReportRow
        {
            OperationDate = x.AddedDate,
            OperationTime = x.AddedTime,
            UserName = x.AddedBy,
            OperationType = x.OperationType,
            EntityType = x.EntityType,
            VoucherCode = x.VoucherCode,
            EntryCode = x.EntryCode,
            AccountName = x.AccountName,
            TotalAmount = x.TotalAmount.ToString("N2"),
            ReversalVoucherCode = string.IsNullOrWhiteSpace(x.ReversalVoucherCode) ? "-" : x.ReversalVoucherCode,
            ReversalEntryCode = string.IsNullOrWhiteSpace(x.ReversalEntryCode) ? "-" : x.ReversalEntryCode,
            Reason = string.IsNullOrWhiteSpace(x.Reason) ? "-" : x.Reason
        }).ToList();
    }

    private void FilterButton_Click(object sender, RoutedEventArgs e) => ApplyFilters();
    private void RefreshButton_Click(object sender, RoutedEventArgs e) => RefreshData();
}

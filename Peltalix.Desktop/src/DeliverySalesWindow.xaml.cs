/*
 * Lists non-cancelled sales invoices that count as deliveries and narrows them by date range and
 * delivery employee. On load, both date pickers are reset to today and the employee combo is
 * filled from the sync service. LoadData then pulls every invoice once into _records, and
 * ApplyFilter narrows that cached list without reloading it. The Filter button re-applies the
 * filters to the cache, while Refresh reloads from the service and then filters.
 */
using Peltalix.Desktop.Models;
using Peltalix.Desktop.Services;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Peltalix.Desktop
{
    public partial class DeliverySalesWindow : Window
    {
        private readonly SalesInvoiceService _salesService = new SalesInvoiceService();
        private readonly LinkedAccountingSyncService _syncService = new LinkedAccountingSyncService();

        /// <summary>
        /// Cached delivery invoices, newest first. ApplyFilter reads only this list, so new
        /// invoices appear only after Refresh.
        /// </summary>
        private List<SalesInvoiceRecord> _records = new List<SalesInvoiceRecord>();

        public DeliverySalesWindow()
        {
            InitializeComponent();

            if (!FromDatePicker.SelectedDate.HasValue)
                FromDatePicker.SelectedDate = System.DateTime.Today;

            if (!ToDatePicker.SelectedDate.HasValue)
                ToDatePicker.SelectedDate = System.DateTime.Today;

            Loaded += DeliverySalesWindow_Loaded;
        }

        private void DeliverySalesWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // These overwrite any date set in the constructor, so the window always opens showing
            // only today's invoices.
            FromDatePicker.SelectedDate = System.DateTime.Today;
            ToDatePicker.SelectedDate = System.DateTime.Today;

            // Only employees whose EmployeeType equals the literal (ignoring case) are listed,
            // sorted by ArabicName. Nothing is preselected, so the first filter covers all
            // employees.
            DeliveryEmployeeComboBox.ItemsSource = _syncService.SyncEmployees()
                .Where(employee => string.Equals(employee.EmployeeType, "توصيل", System.StringComparison.OrdinalIgnoreCase))
                .OrderBy(employee => employee.ArabicName)
                .ToList();

            LoadData();
        }

        private void LoadData()
        {
            // An invoice counts as a delivery if any one of three holds: the IsDelivery flag, a
            // non-blank DeliveryEmployeeId, or notes containing the fixed marker text. Null notes
            // are treated as empty.
            _records = _salesService.LoadRecords()
                .Where(r => !r.IsCancelled)
                .Where(r => r.IsDelivery || !string.IsNullOrWhiteSpace(r.DeliveryEmployeeId) || (r.Notes ?? string.Empty).Contains("نوع الطلب: توصيل"))
                .OrderByDescending(r => r.MovementDate)
                .ThenByDescending(r => r.AddedTime)
                .ToList();

            ApplyFilter();
        }

        private void ApplyFilter()
        {
            // Each Where is deferred, so the ToList at the end runs all chosen filters in one pass
            // over the cache.
            IEnumerable<SalesInvoiceRecord> filtered = _records;

            if (FromDatePicker.SelectedDate.HasValue)
            {
                var from = FromDatePicker.SelectedDate.Value;
                // Only the date parts are compared, so the range is inclusive. Equal From and To
                // dates keep every invoice of that day whatever its time, and a From date later
                // than To gives an empty grid.
                filtered = filtered.Where(r => r.MovementDate.Date >= from.Date);
            }

            if (ToDatePicker.SelectedDate.HasValue)
            {
                var to = ToDatePicker.SelectedDate.Value;
                filtered = filtered.Where(r => r.MovementDate.Date <= to.Date);
            }

            if (DeliveryEmployeeComboBox.SelectedItem is EmployeeRecord employee)
            {
                // Matching on Id or on name also keeps invoices that store only the employee's
                // name.
                filtered = filtered.Where(r => r.DeliveryEmployeeId == employee.Id || r.DeliveryEmployeeName == employee.ArabicName);
            }

            DeliveriesDataGrid.ItemsSource = filtered.ToList();
        }

        private void FilterButton_Click(object sender, RoutedEventArgs e)
        {
            ApplyFilter();
        }

        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            LoadData();
        }
    }
}

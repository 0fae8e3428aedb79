/*
 * Shows saved warehouse transfers in a grid that can be filtered by date range, source store,
 * destination store and user, and opens per-row dialogs for item lines, the linked journal entry,
 * details, notes and printing. On load, LoadData reads the transfers and the daily journal list,
 * sorts the transfers newest first, and fills the filter combo boxes from their distinct values.
 * Every filter, row action and export then works on that cached _records list. Row buttons
 * identify their transfer through a string Id in their Tag, which ResolveRecord looks up. Viewing
 * and printing both find the journal entry behind a transfer by its entry code plus the transfer
 * voucher-type label.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Peltalix.Desktop.Models;
using Peltalix.Desktop.Services;

namespace Peltalix.Desktop;

public partial class WarehouseTransferTableWindow : Window
{
    /// <summary>
    /// Name of the journal list read through LocalDataStoreService; its entries are searched to
    /// find the journal entry behind each transfer.
    /// </summary>
    private const string DailyFileName = "daily-journals.json";

    private readonly WarehouseTransferService _service = new();
    private readonly LocalDataStoreService _storeService = new();
    /// <summary>
    /// Full sorted transfer list from the last load; filtering, row lookup and export all read this
    /// list, never the rows the grid currently shows.
    /// </summary>
    private List<WarehouseTransferRecord> _records = [];
    private List<DailyJournalRecord> _dailyRecords = [];

    public WarehouseTransferTableWindow()
    {
        InitializeComponent();
        // Each date picker defaults to today only when the markup left it empty.
        if (!FromDatePicker.SelectedDate.HasValue)
        {
            FromDatePicker.SelectedDate = DateTime.Today;
        }

        if (!ToDatePicker.SelectedDate.HasValue)
        {
            ToDatePicker.SelectedDate = DateTime.Today;
        }

        Loaded += WarehouseTransferTableWindow_Loaded;
    }

    private void WarehouseTransferTableWindow_Loaded(object sender, RoutedEventArgs e)
    {
        LoadData();
    }

    /// <summary>
    /// Replaces both caches and rebinds every control. The grid gets all records unfiltered, so
    /// values left in the filter controls take effect only when Apply is pressed.
    /// </summary>
    private void LoadData()
    {
        // Sorts by newest movement date first; transfers on the same date are ordered by
        // AddedTime, descending.
        _records = _service
            .LoadTransfers()
            .OrderByDescending(record => record.MovementDate)
            .ThenByDescending(record => record.AddedTime)
            .ToList();

        _dailyRecords = _storeService.LoadList<DailyJournalRecord>(DailyFileName);

        // Each combo lists distinct, non-blank names in sorted order; for example, store names
        // "B", "A", "B" and "" give "A", "B".
        FromStoreComboBox.ItemsSource = _records
            .Select(record => record.FromStoreAccountName)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct()
            .OrderBy(name => name)
            .ToList();

        ToStoreComboBox.ItemsSource = _records
            .Select(record => record.ToStoreAccountName)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct()
            .OrderBy(name => name)
            .ToList();

        UserComboBox.ItemsSource = _records
            .Select(record => record.AddedBy)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct()
            .OrderBy(name => name)
            .ToList();

        RecordsDataGrid.ItemsSource = _records.Select(ToViewModel).ToList();
    }

    private void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        // Resets the dates to today and clears all three combos before reloading, so after a
        // refresh the grid again shows every stored transfer.
        FromDatePicker.SelectedDate = DateTime.Today;
        ToDatePicker.SelectedDate = DateTime.Today;
        FromStoreComboBox.SelectedItem = null;
        FromStoreComboBox.Text = string.Empty;
        ToStoreComboBox.SelectedItem = null;
        ToStoreComboBox.Text = string.Empty;
        UserComboBox.SelectedItem = null;
        UserComboBox.Text = string.Empty;

        LoadData();
    }

    private void ApplyFilterButton_Click(object sender, RoutedEventArgs e)
    {
        // Builds the query lazily over _records, adding one Where for each filled control; all
        // conditions combine with AND, and an empty control adds none.
        IEnumerable<WarehouseTransferRecord> query = _records;

        if (FromDatePicker.SelectedDate.HasValue)
        {
            // Both date bounds are inclusive and compare only the date part, so From = To = today
            // keeps every transfer whose MovementDate falls on today, at any time of day.
            query = query.Where(record => record.MovementDate.Date >= FromDatePicker.SelectedDate.Value.Date);
        }

        if (ToDatePicker.SelectedDate.HasValue)
        {
            query = query.Where(record => record.MovementDate.Date <= ToDatePicker.SelectedDate.Value.Date);
        }

        // A picked list item means an exact name match. Otherwise, typed text is trimmed and
        // matched as a case-insensitive substring, so "main " matches "Main Store". The other two
        // combos follow the same rule.
        if (FromStoreComboBox.SelectedItem is string fromStore)
        {
            query = query.Where(record => record.FromStoreAccountName == fromStore);
        }
        else if (!string.IsNullOrWhiteSpace(FromStoreComboBox.Text))
        {
            var term = FromStoreComboBox.Text.Trim();
            query = query.Where(record => record.FromStoreAccountName.Contains(term, StringComparison.OrdinalIgnoreCase));
        }

        if (ToStoreComboBox.SelectedItem is string toStore)
        {
            query = query.Where(record => record.ToStoreAccountName == toStore);
        }
        else if (!string.IsNullOrWhiteSpace(ToStoreComboBox.Text))
        {
            var term = ToStoreComboBox.Text.Trim();
            query = query.Where(record => record.ToStoreAccountName.Contains(term, StringComparison.OrdinalIgnoreCase));
        }

        if (UserComboBox.SelectedItem is string userName)
        {
            query = query.Where(record => record.AddedBy == userName);
        }
        else if (!string.IsNullOrWhiteSpace(UserComboBox.Text))
        {
            var term = UserComboBox.Text.Trim();
            query = query.Where(record => record.AddedBy.Contains(term, StringComparison.OrdinalIgnoreCase));
        }

        // The query runs only here, producing fresh view models for the grid.
        RecordsDataGrid.ItemsSource = query.Select(ToViewModel).ToList();
    }

    private void ItemNamesButton_Click(object sender, RoutedEventArgs e)
    {
        // This is null when the sender has no string Tag or the Id is not in _records; the click
        // is then ignored.
        var record = ResolveRecord(sender);
        if (record is null)
        {
            return;
        }

        var columns = new[]
        {
            new InventoryQuantityDetailColumn { Header = "الاسم", BindingPath = "ArabicName", Width = 220 },
            new InventoryQuantityDetailColumn { Header = "وحدة القياس", BindingPath = "UnitName", Width = 150 },
            new InventoryQuantityDetailColumn { Header = "الكمية المحولة", BindingPath = "TransferQuantity", Width = 130 },
            new InventoryQuantityDetailColumn { Header = "الكمية المتاحة", BindingPath = "AvailableQuantity", Width = 130 },
            new InventoryQuantityDetailColumn { Header = "الباركود", BindingPath = "Barcode", Width = 180 }
        };

        // A missing Lines list is treated as empty, so the dialog still opens with no rows.
        // Quantities are passed as formatted text, and blank barcodes show as "-".
        var rows = (record.Lines ?? new List<WarehouseTransferLineRecord>())
            .Select(line => new WarehouseTransferItemDetailRow
            {
                ArabicName = line.DisplayArabicName,
                UnitName = line.UnitName,
                TransferQuantity = AccountingNumberFormatter.Format(line.TransferQuantityUnit),
                AvailableQuantity = AccountingNumberFormatter.Format(line.AvailableQuantityUnit),
                Barcode = string.IsNullOrWhiteSpace(line.Barcode) ? "-" : line.Barcode
            })
            .ToList();

        var window = new InventoryQuantityDetailsWindow(
            "أصناف التحويل - " + record.VoucherCode,
            columns,
            rows,
            $"عدد الأصناف: {record.ItemsCount}")
        {
            Owner = this
        };
        window.ShowDialog();
    }

    private void JournalButton_Click(object sender, RoutedEventArgs e)
    {
        var record = ResolveRecord(sender);
        if (record is null)
        {
            return;
        }

        // Takes the first journal entry with the same entry code and the transfer voucher-type
        // label. If none exists, a warning is shown and no window opens.
        var daily = _dailyRecords.FirstOrDefault(item => item.EntryCode == record.EntryCode && item.VoucherType == "تحويل مخازن");
        if (daily is null)
        {
            MessageBox.Show("لم يتم العثور على القيد المرتبط بهذا التحويل.", "جدول تحويلات المخازن", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var window = new JournalEntryDetailsWindow(daily)
        {
            Owner = this
        };
        window.ShowDialog();
    }

    private void DetailsButton_Click(object sender, RoutedEventArgs e)
    {
        var record = ResolveRecord(sender);
        if (record is null)
        {
            return;
        }

        // Title and value pairs for the details dialog; the quantity and cost totals go through
        // AccountingNumberFormatter, like the item rows.
        var details = new List<(string Title, string Value)>
        {
            ("الوقت", record.AddedTime),
            ("المستخدم", record.AddedBy),
            ("عدد الأصناف", record.ItemsCount.ToString()),
            ("إجمالي الكميات المحولة", AccountingNumberFormatter.Format(record.TotalTransferredQuantity)),
            ("إجمالي تكلفة الكميات المحولة", AccountingNumberFormatter.Format(record.TotalTransferredCost))
        };

        var window = new ItemDetailsWindow("تفاصيل التحويل - " + record.VoucherCode, details)
        {
            Owner = this
        };
        window.ShowDialog();
    }

    private void NotesButton_Click(object sender, RoutedEventArgs e)
    {
        var record = ResolveRecord(sender);
        if (record is null)
        {
            return;
        }

        var window = new TextPreviewWindow("ملاحظات التحويل", record.Notes)
        {
            Owner = this
        };
        window.ShowDialog();
    }

    private void PrintA4Button_Click(object sender, RoutedEventArgs e)
    {
        PrintRecord(sender, "A4");
    }

    private void Print80Button_Click(object sender, RoutedEventArgs e)
    {
        PrintRecord(sender, "80mm");
    }

    /// <summary>
    /// Shared by both print buttons. It prints the linked journal entry, not the transfer itself,
    /// using the same lookup as JournalButton_Click, and passes the mode string on to
    /// VoucherPrintService.
    /// </summary>
    private void PrintRecord(object sender, string mode)
    {
        var transfer = ResolveRecord(sender);
        if (transfer is null)
        {
            return;
        }

        var daily = _dailyRecords.FirstOrDefault(item => item.EntryCode == transfer.EntryCode && item.VoucherType == "تحويل مخازن");
        if (daily is null)
        {
            MessageBox.Show("لم يتم العثور على القيد المرتبط بهذا التحويل.", "جدول تحويلات المخازن", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        VoucherPrintService.Print(daily, mode);
    }

    private WarehouseTransferRecord? ResolveRecord(object sender)
    {
        // Any sender that is not a FrameworkElement with a string Tag resolves to no record.
        if (sender is not FrameworkElement element || element.Tag is not string id)
        {
            return null;
        }

        return _records.FirstOrDefault(record => record.Id == id);
    }

    private void ExportExcelButton_Click(object sender, RoutedEventArgs e)
    {
        // Exports every loaded record, not only the filtered rows. Each record's lines and totals
        // are folded into the last column by BuildDetailsForExport.
        ExcelExportService.Export(
            new[] { "تاريخ الحركة", "تاريخ الإضافة", "كود القيد", "كود السند", "من مخزن", "إلى مخزن", "مركز التكلفة", "المستخدم", "الملاحظات", "تفاصيل" },
            _records.Select(r => new[]
            {
                r.MovementDate.ToString("yyyy-MM-dd"),
                r.AddedDate,
                r.EntryCode,
                r.VoucherCode,
                r.FromStoreAccountName,
                r.ToStoreAccountName,
                r.CostCenterName,
                r.AddedBy,
                string.IsNullOrWhiteSpace(r.Notes) ? "-" : r.Notes,
                BuildDetailsForExport(r)
            }),
            "تحويلات المخازن",
            "warehouse-transfers");
    }

    /// <summary>
    /// Flattens one transfer into a single text cell. Fields are separated by " | " and item lines
    /// by " || ". N2 gives two decimals, so 1234.5 appears as "1,234.50" under a culture with comma
    /// grouping.
    /// </summary>
    private static string BuildDetailsForExport(WarehouseTransferRecord record)
    {
        var lines = (record.Lines ?? new List<WarehouseTransferLineRecord>())
            .Select(line => $"{line.DisplayArabicName} | {line.UnitName} | كمية محولة={line.TransferQuantityUnit:N2} | متاح={line.AvailableQuantityUnit:N2} | باركود={line.Barcode}")
            .ToList();

        // "-" stands in for the item list when the transfer has no lines.
        var itemsText = lines.Count == 0 ? "-" : string.Join(" || ", lines);
        return $"الوقت: {record.AddedTime} | المستخدم: {record.AddedBy} | عدد الأصناف: {record.ItemsCount} | إجمالي الكميات المحولة: {record.TotalTransferredQuantity:N2} | إجمالي التكلفة: {record.TotalTransferredCost:N2} | ملاحظات: {record.Notes} | الأصناف: {itemsText}";
    }

    /// <summary>
    /// Copies only the fields the grid shows, plus Id. Notes, lines and totals stay on the record
    /// and are reached through ResolveRecord.
    /// </summary>
    private static WarehouseTransferViewModel ToViewModel(WarehouseTransferRecord record)
    {
        return new WarehouseTransferViewModel
        {
            Id = record.Id,
            MovementDate = record.MovementDate,
            AddedDate = record.AddedDate,
            EntryCode = record.EntryCode,
            VoucherCode = record.VoucherCode,
            FromStoreName = record.FromStoreAccountName,
            ToStoreName = record.ToStoreAccountName
        };
    }

    /// <summary>
    /// Grid row shape; Id is the key ResolveRecord matches against _records.
    /// </summary>
    private sealed class WarehouseTransferViewModel
    {
        public string Id { get; set; } = string.Empty;
        public DateTime MovementDate { get; set; }
        public string AddedDate { get; set; } = string.Empty;
        public string EntryCode { get; set; } = string.Empty;
        public string VoucherCode { get; set; } = string.Empty;
        public string FromStoreName { get; set; } = string.Empty;
        public string ToStoreName { get; set; } = string.Empty;
    }

    /// <summary>
    /// Row shape for the item dialog, with every value already text, so the dialog shows quantities
    /// exactly as AccountingNumberFormatter produced them.
    /// </summary>
    private sealed class WarehouseTransferItemDetailRow
    {
        public string ArabicName { get; set; } = string.Empty;
        public string UnitName { get; set; } = string.Empty;
        public string TransferQuantity { get; set; } = string.Empty;
        public string AvailableQuantity { get; set; } = string.Empty;
        public string Barcode { get; set; } = string.Empty;
    }
}

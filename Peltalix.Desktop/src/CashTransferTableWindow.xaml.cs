/*
 * Shows cash transfer records from a local JSON store, newest first, in a grid that the user can
 * narrow by date range, representative, source and target cash account, cost center and user. Each
 * row also offers a details popup, a copy of the attached file, a notes preview, a printout of the
 * linked journal voucher, and an Excel export of the visible rows. LoadData fills the three record
 * lists when the window loads, and every filter and row action reads those lists afterwards. Row
 * buttons carry a record Id in their Tag, and ResolveRecord maps that Id back to the full record.
 */
using Microsoft.Win32;
using Peltalix.Desktop.Models;
using Peltalix.Desktop.Services;
using System.IO;
using System.Windows;

namespace Peltalix.Desktop;

public partial class CashTransferTableWindow : Window
{
    /// <summary>
    /// Passed to LoadList as a bare file name; the store service decides where the file actually
    /// lives.
    /// </summary>
    private const string TransfersFileName = "cash-transfers.json";
    /// <summary>
    /// The journal file is read only so that PrintRecord can find the entry that matches a
    /// transfer.
    /// </summary>
    private const string DailyFileName = "daily-journals.json";

    private readonly LocalDataStoreService _storeService = new();
    private readonly CostCentersService _costCentersService = new();

    /// <summary>
    /// Sorted newest first by MovementDate, and ties are broken by AddedTime, which is compared as
    /// a string.
    /// </summary>
    private List<CashTransferRecord> _records = [];
    /// <summary>
    /// Left unsorted, so PrintRecord takes the first matching entry in the order the file stores
    /// them.
    /// </summary>
    private List<DailyJournalRecord> _dailyRecords = [];
    private List<CostCenterRecord> _costCenters = [];

    public CashTransferTableWindow()
    {
        InitializeComponent();

        // Both pickers start at today only when XAML set no date, but the first grid still lists
        // every record; the dates take effect only when Apply is pressed.
        if (!FromDatePicker.SelectedDate.HasValue)
        {
            FromDatePicker.SelectedDate = DateTime.Today;
        }

        if (!ToDatePicker.SelectedDate.HasValue)
        {
            ToDatePicker.SelectedDate = DateTime.Today;
        }

        // Loading is deferred to Loaded, so the constructor only prepares the controls.
        Loaded += CashTransferTableWindow_Loaded;
    }

    private void CashTransferTableWindow_Loaded(object sender, RoutedEventArgs e)
    {
        Title = "جدول التحويلات النقدية";
        WindowHeadingText.Text = "جدول التحويلات النقدية";
        LoadData();
    }

    /// <summary>
    /// Replaces all three lists, rebuilds every combo source and shows all records unfiltered,
    /// whatever the filter controls currently hold.
    /// </summary>
    private void LoadData()
    {
        _costCenters = _costCentersService.Load();
        _records = _storeService
            .LoadList<CashTransferRecord>(TransfersFileName)
            .OrderByDescending(record => record.MovementDate)
            .ThenByDescending(record => record.AddedTime)
            .ToList();

        _dailyRecords = _storeService.LoadList<DailyJournalRecord>(DailyFileName);

        // Each text combo lists the distinct non-blank values of one field, sorted by name;
        // Distinct compares exactly, so values that differ only in case appear twice.
        RepresentativeComboBox.ItemsSource = _records
            .Select(record => record.RepresentativeName)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct()
            .OrderBy(name => name)
            .ToList();

        FromCashComboBox.ItemsSource = _records
            .Select(record => record.FromCashAccountName)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct()
            .OrderBy(name => name)
            .ToList();

        ToCashComboBox.ItemsSource = _records
            .Select(record => record.ToCashAccountName)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct()
            .OrderBy(name => name)
            .ToList();

        // Items here are CostCenterRecord objects rather than strings, which is why the cost
        // center filter matches by Id when one is selected.
        CostCenterComboBox.ItemsSource = _costCentersService.GetAll(_costCenters);

        UserComboBox.ItemsSource = _records
            .Select(record => record.AddedBy)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct()
            .OrderBy(name => name)
            .ToList();

        RecordsDataGrid.ItemsSource = _records
            .Select(ToViewModel)
            .ToList();
    }

    /// <summary>
    /// Resets both dates to today and clears every combo's selection and typed text; the reloaded
    /// grid still lists all records, not just today's.
    /// </summary>
    private void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        FromDatePicker.SelectedDate = DateTime.Today;
        ToDatePicker.SelectedDate = DateTime.Today;
        RepresentativeComboBox.SelectedItem = null;
        RepresentativeComboBox.Text = string.Empty;
        FromCashComboBox.SelectedItem = null;
        FromCashComboBox.Text = string.Empty;
        ToCashComboBox.SelectedItem = null;
        ToCashComboBox.Text = string.Empty;
        CostCenterComboBox.SelectedItem = null;
        CostCenterComboBox.Text = string.Empty;
        UserComboBox.SelectedItem = null;
        UserComboBox.Text = string.Empty;
        LoadData();
    }

    /// <summary>
    /// Each filter starts again from the full _records list rather than from the rows on screen.
    /// For each combo, a selected item gives an exact match and typed text gives a trimmed,
    /// case-insensitive substring match, so typing " main " keeps a source account named "Main
    /// Cash".
    /// </summary>
    private void ApplyFilterButton_Click(object sender, RoutedEventArgs e)
    {
        IEnumerable<CashTransferRecord> filtered = _records;

        if (FromDatePicker.SelectedDate.HasValue)
        {
            // Both date bounds compare calendar dates only and are inclusive, so setting From and
            // To to the same day keeps exactly that day's transfers.
            filtered = filtered.Where(record => record.MovementDate.Date >= FromDatePicker.SelectedDate.Value.Date);
        }

        if (ToDatePicker.SelectedDate.HasValue)
        {
            filtered = filtered.Where(record => record.MovementDate.Date <= ToDatePicker.SelectedDate.Value.Date);
        }

        // A selected item takes priority; the typed text is used only when nothing is selected.
        if (RepresentativeComboBox.SelectedItem is string representativeName)
        {
            filtered = filtered.Where(record => record.RepresentativeName == representativeName);
        }
        else if (!string.IsNullOrWhiteSpace(RepresentativeComboBox.Text))
        {
            var representativeText = RepresentativeComboBox.Text.Trim();
            filtered = filtered.Where(record =>
                record.RepresentativeName.Contains(representativeText, StringComparison.OrdinalIgnoreCase));
        }

        if (FromCashComboBox.SelectedItem is string fromCashName)
        {
            filtered = filtered.Where(record => record.FromCashAccountName == fromCashName);
        }
        else if (!string.IsNullOrWhiteSpace(FromCashComboBox.Text))
        {
            var fromCashText = FromCashComboBox.Text.Trim();
            filtered = filtered.Where(record =>
                record.FromCashAccountName.Contains(fromCashText, StringComparison.OrdinalIgnoreCase));
        }

        if (ToCashComboBox.SelectedItem is string toCashName)
        {
            filtered = filtered.Where(record => record.ToCashAccountName == toCashName);
        }
        else if (!string.IsNullOrWhiteSpace(ToCashComboBox.Text))
        {
            var toCashText = ToCashComboBox.Text.Trim();
            filtered = filtered.Where(record =>
                record.ToCashAccountName.Contains(toCashText, StringComparison.OrdinalIgnoreCase));
        }

        // A selected cost center matches by Id, while typed text falls back to a substring match
        // on the stored name.
        if (CostCenterComboBox.SelectedItem is CostCenterRecord costCenter)
        {
            filtered = filtered.Where(record => record.CostCenterId == costCenter.Id);
        }
        else if (!string.IsNullOrWhiteSpace(CostCenterComboBox.Text))
        {
            var costCenterText = CostCenterComboBox.Text.Trim();
            filtered = filtered.Where(record =>
                record.CostCenterName.Contains(costCenterText, StringComparison.OrdinalIgnoreCase));
        }

        if (UserComboBox.SelectedItem is string userName)
        {
            filtered = filtered.Where(record => record.AddedBy == userName);
        }
        else if (!string.IsNullOrWhiteSpace(UserComboBox.Text))
        {
            var userText = UserComboBox.Text.Trim();
            filtered = filtered.Where(record =>
                record.AddedBy.Contains(userText, StringComparison.OrdinalIgnoreCase));
        }

        // ToList runs the deferred filters at once, so the lambdas read the picker and combo
        // values as they are at this click.
        RecordsDataGrid.ItemsSource = filtered
            .Select(ToViewModel)
            .ToList();
    }

    /// <summary>
    /// Blank fields are shown as "-" in the overlay, which stays visible until
    /// CloseDataPopupButton_Click collapses it.
    /// </summary>
    private void DataButton_Click(object sender, RoutedEventArgs e)
    {
        if (ResolveRecord(sender) is not { } record)
        {
            return;
        }

        PopupAddedDateTextBlock.Text = string.IsNullOrWhiteSpace(record.AddedDate) ? "-" : record.AddedDate;
        PopupTimeTextBlock.Text = string.IsNullOrWhiteSpace(record.AddedTime) ? "-" : record.AddedTime;
        PopupCostCenterTextBlock.Text = string.IsNullOrWhiteSpace(record.CostCenterName) ? "-" : record.CostCenterName;
        PopupRepresentativeTextBlock.Text = string.IsNullOrWhiteSpace(record.RepresentativeName) ? "-" : record.RepresentativeName;

        DataPopupOverlay.Visibility = Visibility.Visible;
    }

    private void CloseDataPopupButton_Click(object sender, RoutedEventArgs e)
    {
        DataPopupOverlay.Visibility = Visibility.Collapsed;
    }

    private void DownloadButton_Click(object sender, RoutedEventArgs e)
    {
        if (ResolveRecord(sender) is not { } record)
        {
            return;
        }

        // The check covers both an empty stored path and a file that no longer exists on disk.
        if (string.IsNullOrWhiteSpace(record.AttachmentPath) || !File.Exists(record.AttachmentPath))
        {
            MessageBox.Show("لا يوجد ملف مرفق لهذا التحويل.", "التحويلات النقدية", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var picker = new SaveFileDialog
        {
            FileName = Path.GetFileName(record.AttachmentPath),
            Filter = "All files (*.*)|*.*"
        };

        if (picker.ShowDialog() != true)
        {
            return;
        }

        // The true argument lets the copy overwrite a file already present at the chosen path.
        File.Copy(record.AttachmentPath, picker.FileName, true);
        MessageBox.Show("تم تحميل الملف بنجاح.", "التحويلات النقدية", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void NotesButton_Click(object sender, RoutedEventArgs e)
    {
        if (ResolveRecord(sender) is not { } record)
        {
            return;
        }

        // Owner set to this keeps the modal preview centered over and in front of this window.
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
    /// Finds the journal entry whose EntryCode equals the transfer's and whose VoucherType is the
    /// fixed cash transfer literal, then prints it in the given mode ("A4" or "80mm").
    /// </summary>
    private void PrintRecord(object sender, string mode)
    {
        if (ResolveRecord(sender) is not { } transfer)
        {
            return;
        }

        var entry = _dailyRecords.FirstOrDefault(item =>
            item.EntryCode == transfer.EntryCode &&
            item.VoucherType == "تحويل نقدية");

        if (entry is null)
        {
            MessageBox.Show("لم يتم العثور على القيد المرتبط بهذا التحويل.", "التحويلات النقدية", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        VoucherPrintService.Print(entry, mode);
    }

    /// <summary>
    /// Works only when the sender is a FrameworkElement whose Tag is a string Id. It searches the
    /// full list, so rows shown after filtering still resolve; any other sender returns null, and
    /// every caller then returns silently.
    /// </summary>
    private CashTransferRecord? ResolveRecord(object sender)
    {
        if (sender is not FrameworkElement element ||
            element.Tag is not string id)
        {
            return null;
        }

        return _records.FirstOrDefault(record => record.Id == id);
    }

    private void ExportExcelButton_Click(object sender, RoutedEventArgs e)
    {
        // After LoadData or a filter the grid source is always a view model list, so the fallback
        // to all records applies only if ItemsSource was never set or was replaced.
        var rows = (RecordsDataGrid.ItemsSource as IEnumerable<CashTransferViewModel>)?.ToList()
            ?? _records.Select(ToViewModel).ToList();

        ExcelExportService.Export(
            [
                "تاريخ الإضافة",
                "الوقت",
                "مركز التكلفة",
                "المندوب",
                "تاريخ الحركة",
                "كود القيد",
                "كود السند",
                "من خزينة",
                "إلى خزينة",
                "المبلغ",
                "الملاحظات",
                "تفاصيل"
            ],
            rows.Select(record =>
            {
                // The view model carries no Notes, so the source record is looked up by Id; when
                // it is missing, both the notes and details columns become "-".
                var source = _records.FirstOrDefault(item => item.Id == record.Id);
                var details = BuildDetailsForExport(source);

                return new[]
                {
                    record.AddedDate,
                    record.AddedTime,
                    record.CostCenterName,
                    record.RepresentativeName,
                    record.MovementDate.ToString("yyyy-MM-dd"),
                    record.EntryCode,
                    record.VoucherCode,
                    record.FromCashAccountName,
                    record.ToCashAccountName,
                    record.AmountText,
                    string.IsNullOrWhiteSpace(source?.Notes) ? "-" : source.Notes,
                    details
                };
            }),
            "تحويلات النقدية",
            "cash-transfers");
    }

    /// <summary>
    /// Joins the key fields into one pipe-separated cell. Amount uses N2 in the current culture, so
    /// 1234.5 becomes "1,234.50" under en-US.
    /// </summary>
    private static string BuildDetailsForExport(CashTransferRecord? record)
    {
        if (record is null)
        {
            return "-";
        }

        return $"الملاحظات: {record.Notes} | كود القيد: {record.EntryCode} | كود السند: {record.VoucherCode} | من خزينة: {record.FromCashAccountName} | إلى خزينة: {record.ToCashAccountName} | المبلغ: {record.Amount:N2} | مركز التكلفة: {record.CostCenterName} | المندوب: {record.RepresentativeName}";
    }

    /// <summary>
    /// Blank cost center and representative names become "-" so grid cells are never empty, and the
    /// amount is turned into text here by AccountingNumberFormatter.
    /// </summary>
    private static CashTransferViewModel ToViewModel(CashTransferRecord record)
    {
        return new CashTransferViewModel
        {
            Id = record.Id,
            AddedDate = record.AddedDate,
            MovementDate = record.MovementDate,
            AddedTime = record.AddedTime,
            EntryCode = record.EntryCode,
            VoucherCode = record.VoucherCode,
            FromCashAccountName = record.FromCashAccountName,
            ToCashAccountName = record.ToCashAccountName,
            AmountText = AccountingNumberFormatter.Format(record.Amount),
            CostCenterName = string.IsNullOrWhiteSpace(record.CostCenterName) ? "-" : record.CostCenterName,
            RepresentativeName = string.IsNullOrWhiteSpace(record.RepresentativeName) ? "-" : record.RepresentativeName
        };
    }

    /// <summary>
    /// Holds only the columns the grid and export need, with display-ready strings; Notes and the
    /// attachment path are deliberately left out.
    /// </summary>
    private sealed class CashTransferViewModel
    {
        public string Id { get; set; } = string.Empty;
        public string AddedDate { get; set; } = string.Empty;
        public DateTime MovementDate { get; set; }
        public string AddedTime { get; set; } = string.Empty;
        public string EntryCode { get; set; } = string.Empty;
        public string VoucherCode { get; set; } = string.Empty;
        public string FromCashAccountName { get; set; } = string.Empty;
        public string ToCashAccountName { get; set; } = string.Empty;
        public string AmountText { get; set; } = "0.00";
        public string CostCenterName { get; set; } = "-";
        public string RepresentativeName { get; set; } = "-";
    }
}

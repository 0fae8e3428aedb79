/*
 * Shows saved daily journal records in a grid, optionally locked to one voucher type. The user can
 * narrow them by date, entry code, voucher type and code, user and cost center, open a record's
 * details or notes, print a voucher, or export what the grid shows to Excel. The constructor sets
 * both date pickers to today when they are empty, and the Loaded handler sets the headings, fills
 * the voucher-type list and calls LoadData. _records holds the loaded, type-restricted set, and
 * filtering builds a new list from it for the grid. Row buttons find their record in _records by
 * the Id stored in their Tag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Peltalix.Desktop.Models;
using Peltalix.Desktop.Services;

namespace Peltalix.Desktop
{
    public partial class DailyJournalTableWindow
    {
        private const string FileName = "daily-journals.json";
        /// <summary>
        /// Labels offered in the voucher-type filter; a fixed voucher type is selected among them
        /// by plain string equality.
        /// </summary>
        private static readonly string[] VoucherTypes = ["قيد يومي", "سند قبض", "سند صرف", "تحويل نقدية", "أصناف بداية فترة", "مشتريات", "مرتجع مشتريات", "مبيعات", "مرتجع مبيعات", "تحويل مخازن", "تسوية جرد", "تالف", "سلفة موظف", "راتب موظف"];
        /// <summary>
        /// When non-empty, only records of this type are loaded, the voucher-type box is locked on
        /// it, and the voucher-code filter panel stays visible.
        /// </summary>
        private readonly string? _fixedVoucherType;
        private readonly string _headingText;
        private readonly LocalDataStoreService _storeService = new();
        private readonly CostCentersService _costCentersService = new();
        private List<DailyJournalRecord> _records = [];
        private List<CostCenterRecord> _costCenters = [];

        /// <summary>
        /// The parameterless form opens the unrestricted view over every voucher type with the
        /// general heading.
        /// </summary>
        public DailyJournalTableWindow() : this(null, "جدول القيود اليومية")
        {
        }

        public DailyJournalTableWindow(string? fixedVoucherType, string headingText)
        {
            _fixedVoucherType = fixedVoucherType;
            _headingText = headingText;
            InitializeComponent();

            // Checked after InitializeComponent so a date already set by markup is kept. These
            // defaults only take effect when Apply is pressed, because LoadData shows every loaded
            // record regardless of the pickers.
            if (!FromDatePicker.SelectedDate.HasValue)
            {
                FromDatePicker.SelectedDate = DateTime.Today;
            }

            if (!ToDatePicker.SelectedDate.HasValue)
            {
                ToDatePicker.SelectedDate = DateTime.Today;
            }

            Loaded += DailyJournalTableWindow_Loaded;
        }

        private void DailyJournalTableWindow_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            Title = _headingText;
            WindowHeadingText.Text = _headingText;
            VoucherTypeComboBox.ItemsSource = VoucherTypes;

            // Locking the box keeps the selection fixed to the type whose records were loaded.
            if (!string.IsNullOrWhiteSpace(_fixedVoucherType))
            {
                VoucherTypeComboBox.SelectedItem = _fixedVoucherType;
                VoucherTypeComboBox.IsEnabled = false;
            }

            LoadData();
        }

        /// <summary>
        /// Reads from storage on every call, so a refresh picks up records saved elsewhere since
        /// the last load.
        /// </summary>
        private void LoadData()
        {
            _costCenters = _costCentersService.Load();
            // Newest movement date comes first, and ties fall back to AddedTime compared as
            // strings. For example, "14:05" sorts above "09:30" on the same day when times are
            // zero-padded.
            _records = _storeService.LoadList<DailyJournalRecord>(FileName)
                .Where(record => string.IsNullOrWhiteSpace(_fixedVoucherType) || record.VoucherType == _fixedVoucherType)
                .OrderByDescending(record => record.MovementDate)
                .ThenByDescending(record => record.AddedTime)
                .ToList();

            // User choices come only from the loaded, type-restricted records, as distinct
            // non-blank names in sorted order.
            UserFilterComboBox.ItemsSource = _records
                .Select(record => record.AddedBy)
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Distinct()
                .OrderBy(name => name)
                .ToList();

            CostCenterFilterComboBox.ItemsSource = _costCentersService.GetAll(_costCenters);
            // Replaces any filtered view with the full loaded list.
            RecordsDataGrid.ItemsSource = _records;
        }

        private void RefreshButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            FromDatePicker.SelectedDate = DateTime.Today;
            ToDatePicker.SelectedDate = DateTime.Today;
            EntryCodeFilterTextBox.Clear();

            // With a fixed type the locked selection is left alone, so the type restriction
            // survives a refresh.
            if (string.IsNullOrWhiteSpace(_fixedVoucherType))
            {
                VoucherTypeComboBox.SelectedItem = null;
                VoucherTypeComboBox.Text = string.Empty;
                VoucherCodeFilterPanel.Visibility = System.Windows.Visibility.Collapsed;
            }

            VoucherCodeFilterTextBox.Clear();
            UserFilterComboBox.SelectedItem = null;
            UserFilterComboBox.Text = string.Empty;
            CostCenterFilterComboBox.SelectedItem = null;
            CostCenterFilterComboBox.Text = string.Empty;
            LoadData();
        }

        /// <summary>
        /// Each filter narrows the previous sequence, so all active conditions must hold. Each
        /// combo box prefers an exact match on its selected item and otherwise falls back to a
        /// case-insensitive substring match on the typed text.
        /// </summary>
        private void ApplyFilterButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            IEnumerable<DailyJournalRecord> filtered = _records;

            // Dates are compared by their .Date parts, so both bounds are inclusive. With From and
            // To both set to today, a record moved at any time today passes.
            if (FromDatePicker.SelectedDate.HasValue)
            {
                filtered = filtered.Where(record => record.MovementDate.Date >= FromDatePicker.SelectedDate.Value.Date);
            }

            if (ToDatePicker.SelectedDate.HasValue)
            {
                filtered = filtered.Where(record => record.MovementDate.Date <= ToDatePicker.SelectedDate.Value.Date);
            }

            if (!string.IsNullOrWhiteSpace(EntryCodeFilterTextBox.Text))
            {
                // The lambdas read control text when they are enumerated, which happens at once in
                // the ToList call at the end.
                filtered = filtered.Where(record => record.EntryCode.Contains(EntryCodeFilterTextBox.Text.Trim(), StringComparison.OrdinalIgnoreCase));
            }

            if (VoucherTypeComboBox.SelectedItem is string selectedVoucherType)
            {
                filtered = filtered.Where(record => record.VoucherType == selectedVoucherType);
            }
            else if (!string.IsNullOrWhiteSpace(VoucherTypeComboBox.Text))
            {
                var voucherTypeText = VoucherTypeComboBox.Text.Trim();
                filtered = filtered.Where(record => record.VoucherType.Contains(voucherTypeText, StringComparison.OrdinalIgnoreCase));
            }

            // Leftover code text is ignored while the panel is hidden, so it cannot filter unseen.
            if (VoucherCodeFilterPanel.Visibility == System.Windows.Visibility.Visible &&
                !string.IsNullOrWhiteSpace(VoucherCodeFilterTextBox.Text))
            {
                filtered = filtered.Where(record => record.VoucherCode.Contains(VoucherCodeFilterTextBox.Text.Trim(), StringComparison.OrdinalIgnoreCase));
            }

            if (UserFilterComboBox.SelectedItem is string userName)
            {
                filtered = filtered.Where(record => record.AddedBy == userName);
            }
            else if (!string.IsNullOrWhiteSpace(UserFilterComboBox.Text))
            {
                var userText = UserFilterComboBox.Text.Trim();
                filtered = filtered.Where(record => record.AddedBy.Contains(userText, StringComparison.OrdinalIgnoreCase));
            }

            // A picked cost center matches by Id, while typed text matches against the stored
            // CostCenterName instead.
            if (CostCenterFilterComboBox.SelectedItem is CostCenterRecord costCenter)
            {
                filtered = filtered.Where(record => record.CostCenterId == costCenter.Id);
            }
            else if (!string.IsNullOrWhiteSpace(CostCenterFilterComboBox.Text))
            {
                var costCenterText = CostCenterFilterComboBox.Text.Trim();
                filtered = filtered.Where(record => record.CostCenterName.Contains(costCenterText, StringComparison.OrdinalIgnoreCase));
            }

            // A materialised List is stored so that the Excel export can read it back from
            // ItemsSource.
            RecordsDataGrid.ItemsSource = filtered.ToList();
        }

        /// <summary>
        /// Shows the voucher-code filter only once a concrete type is selected. Text typed into the
        /// box without selecting an item leaves the panel collapsed.
        /// </summary>
        private void VoucherTypeComboBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (!string.IsNullOrWhiteSpace(_fixedVoucherType))
            {
                VoucherCodeFilterPanel.Visibility = System.Windows.Visibility.Visible;
                return;
            }

            VoucherCodeFilterPanel.Visibility = VoucherTypeComboBox.SelectedItem is null
                ? System.Windows.Visibility.Collapsed
                : System.Windows.Visibility.Visible;

            // Clearing the code text when the type is deselected keeps a stale code from applying
            // when a type is chosen again.
            if (VoucherTypeComboBox.SelectedItem is null)
            {
                VoucherCodeFilterTextBox.Clear();
            }
        }

        private void DetailsButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // When the clicked element yields no record, the click is ignored without a message.
            if (ResolveRecord(sender) is not { } record)
            {
                return;
            }

            var window = new JournalEntryDetailsWindow(record)
            {
                Owner = this
            };
            window.ShowDialog();
        }

        private void NotesButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (ResolveRecord(sender) is not { } record)
            {
                return;
            }

            var notesWindow = new TextPreviewWindow("ملاحظات القيد", record.Notes)
            {
                Owner = this
            };

            notesWindow.ShowDialog();
        }

        private void DataButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (ResolveRecord(sender) is not { } record)
            {
                return;
            }

            // Fills the in-window overlay rather than opening a new window, and shows "-" for any
            // blank field.
            PopupMovementDateTextBlock.Text = record.MovementDate.ToString("yyyy-MM-dd");
            PopupTimeTextBlock.Text = string.IsNullOrWhiteSpace(record.AddedTime) ? "-" : record.AddedTime;
            PopupUserTextBlock.Text = string.IsNullOrWhiteSpace(record.AddedBy) ? "-" : record.AddedBy;
            PopupCostCenterTextBlock.Text = string.IsNullOrWhiteSpace(record.CostCenterName) ? "-" : record.CostCenterName;
            DataPopupOverlay.Visibility = System.Windows.Visibility.Visible;
        }

        private void CloseDataPopupButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            DataPopupOverlay.Visibility = System.Windows.Visibility.Collapsed;
        }

        private void PrintA4Button_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (ResolveRecord(sender) is not { } record)
            {
                return;
            }

            VoucherPrintService.Print(record, "A4");
        }

        private void Print80Button_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (ResolveRecord(sender) is not { } record)
            {
                return;
            }

            VoucherPrintService.Print(record, "80mm");
        }

        /// <summary>
        /// Buttons carry the record Id as a string in Tag. The lookup searches _records rather than
        /// the grid, which still works because a filtered grid only holds items taken from
        /// _records. It returns null when the sender is not a FrameworkElement, the Tag is not a
        /// string, or no record has that Id.
        /// </summary>
        private DailyJournalRecord? ResolveRecord(object sender)
        {
            if (sender is not System.Windows.FrameworkElement element || element.Tag is not string id)
            {
                return null;
            }

            return _records.FirstOrDefault(record => record.Id == id);
        }

        private void ExportExcelButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Exports what the grid currently shows, filtered or not. If ItemsSource is not a
            // sequence of records, the export falls back to the whole loaded list.
            var exportedRecords = RecordsDataGrid.ItemsSource as IEnumerable<DailyJournalRecord>;
            var records = exportedRecords?.ToList() ?? _records;

            var headers = new[] { "تاريخ الإضافة", "تاريخ الحركة", "الوقت", "المستخدم", "مركز التكلفة", "كود القيد", "كود السند", "نوع السند", "الملاحظات", "تفاصيل" };
            // Each row's cells follow the header order. The rows are built lazily, only when the
            // export service enumerates them.
            var rows = records.Select(record => new[]
            {
                record.AddedDate,
                record.MovementDate.ToString("yyyy-MM-dd"),
                record.AddedTime,
                record.AddedBy,
                record.CostCenterName,
                record.EntryCode,
                record.VoucherCode,
                record.VoucherType,
                string.IsNullOrWhiteSpace(record.Notes) ? "-" : record.Notes,
                BuildDetailsForExport(record)
            });

            ExcelExportService.Export(headers, rows, _headingText, "daily-journals");
        }

        /// <summary>
        /// Flattens a record's totals and journal lines into one text cell. Each line reads as
        /// account, debit, credit and statement, and lines are joined with " || ". A null or empty
        /// Lines collection gives "-". Amounts use N2 under the current culture, so 1500 becomes
        /// "1,500.00" with an en-US culture.
        /// </summary>
        private static string BuildDetailsForExport(DailyJournalRecord record)
        {
            var lines = (record.Lines ?? [])
                .Select(line => $"{line.AccountName} | مدين={line.Debit:N2} | دائن={line.Credit:N2} | البيان={line.Statement}")
                .ToList();

            var linesSummary = lines.Count == 0 ? "-" : string.Join(" || ", lines);
            return $"الملاحظات: {record.Notes} | إجمالي المدين: {record.TotalDebit:N2} | إجمالي الدائن: {record.TotalCredit:N2} | الفرق: {record.Difference:N2} | السطور: {linesSummary}";
        }
    }

}

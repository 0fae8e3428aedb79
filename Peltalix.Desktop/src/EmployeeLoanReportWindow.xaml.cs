/*
 * Shows employee loan records in a grid whose columns the user picks from a fixed list, and
 * filters them by a date range and by several combo boxes. When the window loads, the column
 * choices are read through the design settings service first. Then loans, daily journal records
 * and cost centers are read, and the combo boxes are filled from distinct loan values. `_allLoans`
 * is kept sorted and unfiltered, and every filter pass starts from it; `_columnOptions` drives
 * both the checkbox panel and the grid columns. The Entry column's button finds the matching daily
 * journal record and opens it in a modal details window.
 */
using System.Windows;
using Peltalix.Desktop.Models;
using Peltalix.Desktop.Services;

namespace Peltalix.Desktop;

public partial class EmployeeLoanReportWindow : Window
{
    /// <summary>
    /// Store file names passed to `LocalDataStoreService.LoadList` in `LoadData`; loans and journal
    /// records are re-read from them on every refresh.
    /// </summary>
    private const string LoansFileName = "employee-loans.json";
    private const string DailyFileName = "daily-journals.json";

    private readonly LocalDataStoreService _storeService = new();
    private readonly CostCentersService _costCentersService = new();
    private readonly StatementDesignSettingsService _designSettingsService = new("employee-loan-report");

    /// <summary>
    /// Master column list. Its order sets the order of both the checkboxes and the grid columns,
    /// whatever order the user ticks them in. Each key except "Amount" and "Entry" must equal a
    /// `LoanReportRow` property name, because `CreateColumn` uses the key as the binding path.
    /// </summary>
    private static readonly (string Key, string Header)[] AvailableColumns =
    [
        ("AddedDate",      "تاريخ الإضافة"),
        ("MovementDate",   "تاريخ الحركة"),
        ("AddedTime",      "الوقت"),
        ("EntryCode",      "كود القيد"),
        ("VoucherCode",    "كود السند"),
        ("Amount",         "المبلغ"),
        ("CashName",       "الخزينة"),
        ("Entry",          "القيد"),
        ("LoanMonth",      "شهر السلفة"),
        ("AddedBy",        "المستخدم"),
        ("CostCenter",     "مركز التكلفة"),
        ("EmployeeName",   "المندوب"),
        ("Notes",          "ملاحظات")
    ];

    /// <summary>
    /// Holds the same 13 keys as `AvailableColumns`, so when the settings service returns this list
    /// every column starts selected.
    /// </summary>
    private static readonly string[] DefaultColumnKeys =
    [
        "AddedDate", "MovementDate", "AddedTime", "EntryCode", "VoucherCode",
        "Amount", "CashName", "Entry", "LoanMonth", "AddedBy", "CostCenter", "EmployeeName", "Notes"
    ];

    /// <summary>
    /// Full loan list sorted newest first. Filters build new lists from it and never change it, so
    /// clearing a filter needs no reload.
    /// </summary>
    private List<EmployeeLoanRecord> _allLoans = [];
    private List<DailyJournalRecord> _dailyRecords = [];
    private List<CostCenterRecord> _costCenters = [];
    /// <summary>
    /// One option per `AvailableColumns` entry, in the same order. `IsSelected` is the single
    /// source for which grid columns exist.
    /// </summary>
    private List<StatementColumnOption> _columnOptions = [];

    public EmployeeLoanReportWindow()
    {
        InitializeComponent();
        // A date already set in XAML is kept. The first grid fill from `LoadData` ignores these
        // dates; they only take effect when the filter button is pressed.
        if (!FromDatePicker.SelectedDate.HasValue) FromDatePicker.SelectedDate = DateTime.Today;
        if (!ToDatePicker.SelectedDate.HasValue)   ToDatePicker.SelectedDate   = DateTime.Today;
        // Loading waits for the Loaded event, so the named controls exist before they are filled.
        Loaded += EmployeeLoanReportWindow_Loaded;
    }

    private void EmployeeLoanReportWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // Options must be built before `LoadData`, because `ApplyFilter` calls
        // `BuildReportColumns`, which reads `_columnOptions`. In the reverse order the grid would
        // get no columns, since `LoadDesignOptions` only redraws the checkboxes.
        LoadDesignOptions();
        LoadData();
    }

    private void LoadDesignOptions()
    {
        var defaults = _designSettingsService.Load(DefaultColumnKeys.ToList());
        _columnOptions = AvailableColumns
            .Select(col => new StatementColumnOption
            {
                Key        = col.Key,
                Header     = col.Header,
                IsSelected = defaults.SelectedColumns.Contains(col.Key)
            })
            .ToList();
        RenderColumnSelectors();
    }

    private void RenderColumnSelectors()
    {
        // The panel is rebuilt from scratch because the checkboxes are not bound to the options.
        // Bulk changes update the options first and then redraw.
        ColumnsWrapPanel.Children.Clear();
        foreach (var option in _columnOptions)
        {
            var cb = new System.Windows.Controls.CheckBox
            {
                Content    = option.Header,
                IsChecked  = option.IsSelected,
                Margin     = new Thickness(10),
                MinWidth   = 180,
                FontSize   = 16,
                Tag        = option.Key
            };
            // Handlers are attached after `IsChecked` is set in the initializer, so drawing the
            // panel does not fire them.
            cb.Checked   += ColumnCheckBoxChanged;
            cb.Unchecked += ColumnCheckBoxChanged;
            ColumnsWrapPanel.Children.Add(cb);
        }
    }

    private void ColumnCheckBoxChanged(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.CheckBox { Tag: string key }) return;
        var option = _columnOptions.FirstOrDefault(o => o.Key == key);
        if (option is null) return;
        option.IsSelected = ((System.Windows.Controls.CheckBox)sender).IsChecked == true;
        // The whole column set is rebuilt, so a newly ticked column appears in its master-list
        // position, not at the end.
        BuildReportColumns();
    }

    private void SelectAllColumnsButton_Click(object sender, RoutedEventArgs e)
    {
        foreach (var option in _columnOptions) option.IsSelected = true;
        // Recreating the checkboxes, instead of toggling them, avoids one handler call and one
        // column rebuild per box.
        RenderColumnSelectors();
        BuildReportColumns();
    }

    private void ClearAllColumnsButton_Click(object sender, RoutedEventArgs e)
    {
        foreach (var option in _columnOptions) option.IsSelected = false;
        RenderColumnSelectors();
        BuildReportColumns();
    }

    private void InvertColumnsButton_Click(object sender, RoutedEventArgs e)
    {
        // With all 13 ticked, inverting leaves none ticked and the grid empties of columns.
        foreach (var option in _columnOptions) option.IsSelected = !option.IsSelected;
        RenderColumnSelectors();
        BuildReportColumns();
    }

    private void SaveDefaultColumnsButton_Click(object sender, RoutedEventArgs e)
    {
        // Only the ticked keys are saved, in master-list order, and they become the result of
        // later `Load` calls.
        _designSettingsService.Save(new StatementDesignSettings
        {
            SelectedColumns = _columnOptions.Where(o => o.IsSelected).Select(o => o.Key).ToList()
        });
        System.Windows.MessageBox.Show("تم حفظ الأعمدة الافتراضية بنجاح.", "حفظ", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void LoadDefaultColumnsButton_Click(object sender, RoutedEventArgs e)
    {
        // Re-reads the saved selection and discards any unsaved ticking done since.
        var defaults = _designSettingsService.Load(DefaultColumnKeys.ToList());
        foreach (var option in _columnOptions)
            option.IsSelected = defaults.SelectedColumns.Contains(option.Key);
        RenderColumnSelectors();
        BuildReportColumns();
    }

    // -------------------------------------------------------------------------
    // Data
    // -------------------------------------------------------------------------

    private void LoadData()
    {
        _dailyRecords = _storeService.LoadList<DailyJournalRecord>(DailyFileName);
        _costCenters  = _costCentersService.Load();
        // Sorts by movement date, newest first, and breaks ties with the `AddedTime` text, also
        // descending. The initial grid and every filtered result keep this order.
        _allLoans = _storeService.LoadList<EmployeeLoanRecord>(LoansFileName)
            .OrderByDescending(r => r.MovementDate)
            .ThenByDescending(r => r.AddedTime)
            .ToList();

        // Each list holds distinct, non-blank values sorted by text. Records with a blank value
        // still appear in the grid but cannot be picked by that value.
        EntryCodeComboBox.ItemsSource    = _allLoans.Select(r => r.EntryCode).Where(c => !string.IsNullOrWhiteSpace(c)).Distinct().OrderBy(c => c).ToList();
        VoucherCodeComboBox.ItemsSource  = _allLoans.Select(r => r.VoucherCode).Where(c => !string.IsNullOrWhiteSpace(c)).Distinct().OrderBy(c => c).ToList();
        CashComboBox.ItemsSource         = _allLoans.Select(r => r.CashAccountName).Where(n => !string.IsNullOrWhiteSpace(n)).Distinct().OrderBy(n => n).ToList();
        UserComboBox.ItemsSource         = _allLoans.Select(r => r.AddedBy).Where(n => !string.IsNullOrWhiteSpace(n)).Distinct().OrderBy(n => n).ToList();
        // The items here are `CostCenterRecord` objects, not strings, which is why the cost center
        // filter tests for that type.
        CostCenterComboBox.ItemsSource   = _costCentersService.GetAll(_costCenters);
        EmployeeComboBox.ItemsSource     = _allLoans.Select(r => r.EmployeeName).Where(n => !string.IsNullOrWhiteSpace(n)).Distinct().OrderBy(n => n).ToList();
        LoanMonthComboBox.ItemsSource    = _allLoans.Select(r => r.LoanMonth).Where(m => !string.IsNullOrWhiteSpace(m)).Distinct().OrderBy(m => m).ToList();

        ApplyFilter(_allLoans);
    }

    private void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        // Dates go back to today and every combo's selection and typed text are cleared.
        // `LoadData` then re-reads the files and shows every loan, unfiltered.
        FromDatePicker.SelectedDate = DateTime.Today;
        ToDatePicker.SelectedDate   = DateTime.Today;
        EntryCodeComboBox.SelectedItem    = null; EntryCodeComboBox.Text   = string.Empty;
        VoucherCodeComboBox.SelectedItem  = null; VoucherCodeComboBox.Text = string.Empty;
        CashComboBox.SelectedItem         = null; CashComboBox.Text        = string.Empty;
        UserComboBox.SelectedItem         = null; UserComboBox.Text        = string.Empty;
        CostCenterComboBox.SelectedItem   = null; CostCenterComboBox.Text  = string.Empty;
        EmployeeComboBox.SelectedItem     = null; EmployeeComboBox.Text    = string.Empty;
        LoanMonthComboBox.SelectedItem    = null; LoanMonthComboBox.Text   = string.Empty;
        LoadData();
    }

    private void ApplyFilterButton_Click(object sender, RoutedEventArgs e)
    {
        // Each condition is chained lazily onto the query, and nothing is evaluated until `ToList`
        // below.
        IEnumerable<EmployeeLoanRecord> filtered = _allLoans;
        // Only date parts are compared, so with From and To on the same day a record at 23:59 that
        // day is still included.
        if (FromDatePicker.SelectedDate.HasValue) filtered = filtered.Where(r => r.MovementDate.Date >= FromDatePicker.SelectedDate.Value.Date);
        if (ToDatePicker.SelectedDate.HasValue)   filtered = filtered.Where(r => r.MovementDate.Date <= ToDatePicker.SelectedDate.Value.Date);

        // A picked item gives an exact match. Otherwise, typed text is trimmed and matched as a
        // case-insensitive substring; for example, typing " ab " keeps codes containing "AB". The
        // same pattern repeats for each combo.
        if (EntryCodeComboBox.SelectedItem is string ec)
            filtered = filtered.Where(r => r.EntryCode == ec);
        else if (!string.IsNullOrWhiteSpace(EntryCodeComboBox.Text))
            filtered = filtered.Where(r => r.EntryCode.Contains(EntryCodeComboBox.Text.Trim(), StringComparison.OrdinalIgnoreCase));

        if (VoucherCodeComboBox.SelectedItem is string vc)
            filtered = filtered.Where(r => r.VoucherCode == vc);
        else if (!string.IsNullOrWhiteSpace(VoucherCodeComboBox.Text))
            filtered = filtered.Where(r => r.VoucherCode.Contains(VoucherCodeComboBox.Text.Trim(), StringComparison.OrdinalIgnoreCase));

        if (CashComboBox.SelectedItem is string cash)
            filtered = filtered.Where(r => r.CashAccountName == cash);
        else if (!string.IsNullOrWhiteSpace(CashComboBox.Text))
            filtered = filtered.Where(r => r.CashAccountName.Contains(CashComboBox.Text.Trim(), StringComparison.OrdinalIgnoreCase));

        if (UserComboBox.SelectedItem is string user)
            filtered = filtered.Where(r => r.AddedBy == user);
        else if (!string.IsNullOrWhiteSpace(UserComboBox.Text))
            filtered = filtered.Where(r => r.AddedBy.Contains(UserComboBox.Text.Trim(), StringComparison.OrdinalIgnoreCase));

        // A picked cost center is matched by Id. Typed text is matched against the name stored on
        // the loan, not against the cost center list.
        if (CostCenterComboBox.SelectedItem is CostCenterRecord cc)
            filtered = filtered.Where(r => r.CostCenterId == cc.Id);
        else if (!string.IsNullOrWhiteSpace(CostCenterComboBox.Text))
            filtered = filtered.Where(r => r.CostCenterName.Contains(CostCenterComboBox.Text.Trim(), StringComparison.OrdinalIgnoreCase));

        if (EmployeeComboBox.SelectedItem is string emp)
            filtered = filtered.Where(r => r.EmployeeName == emp);
        else if (!string.IsNullOrWhiteSpace(EmployeeComboBox.Text))
            filtered = filtered.Where(r => r.EmployeeName.Contains(EmployeeComboBox.Text.Trim(), StringComparison.OrdinalIgnoreCase));

        if (LoanMonthComboBox.SelectedItem is string month)
            filtered = filtered.Where(r => r.LoanMonth == month);
        else if (!string.IsNullOrWhiteSpace(LoanMonthComboBox.Text))
            filtered = filtered.Where(r => r.LoanMonth.Contains(LoanMonthComboBox.Text.Trim(), StringComparison.OrdinalIgnoreCase));

        // Materialising here runs every filter, while all the controls still hold the values they
        // had at click time.
        ApplyFilter(filtered.ToList());
    }

    private void ApplyFilter(List<EmployeeLoanRecord> records)
    {
        // The grid gets display rows, not the stored records. Columns are rebuilt each time so
        // they match the current selection.
        ReportDataGrid.ItemsSource = records.Select(r => ToRow(r)).ToList();
        BuildReportColumns();
    }

    // -------------------------------------------------------------------------
    // Dynamic columns
    // -------------------------------------------------------------------------

    private void BuildReportColumns()
    {
        // Columns are dropped and re-added from the ticked options. No column is kept between
        // rebuilds.
        ReportDataGrid.Columns.Clear();

        foreach (var option in _columnOptions.Where(o => o.IsSelected))
        {
            ReportDataGrid.Columns.Add(CreateColumn(option));
        }
    }

    private System.Windows.Controls.DataGridColumn CreateColumn(StatementColumnOption option)
    {
        switch (option.Key)
        {
            // `MovementDate` stays a `DateTime` on the row, so the binding can format it as
            // yyyy-MM-dd.
            case "MovementDate":
                return new System.Windows.Controls.DataGridTextColumn
                {
                    Header  = option.Header,
                    Binding = new System.Windows.Data.Binding("MovementDate") { StringFormat = "yyyy-MM-dd" },
                    Width   = 120
                };

            // Binds to text already formatted by `AccountingNumberFormatter`, because the row has
            // no Amount property.
            case "Amount":
                return new System.Windows.Controls.DataGridTextColumn
                {
                    Header  = option.Header,
                    Binding = new System.Windows.Data.Binding("AmountText"),
                    Width   = 120
                };

            case "Entry":
                return CreateEntryButtonColumn();

            // The key is the binding path. "CashName", for example, shows
            // `LoanReportRow.CashName`, which `ToRow` fills from `CashAccountName`.
            default:
                return new System.Windows.Controls.DataGridTextColumn
                {
                    Header  = option.Header,
                    Binding = new System.Windows.Data.Binding(option.Key),
                    Width   = 150
                };
        }
    }

    private System.Windows.Controls.DataGridTemplateColumn CreateEntryButtonColumn()
    {
        // The header is fixed text, not taken from the option, so it stays the same even if the
        // `AvailableColumns` label changes.
        var col = new System.Windows.Controls.DataGridTemplateColumn
        {
            Header = "القيد",
            Width  = 120
        };
        // The factory builds one button per row. Its `Tag` is bound to the row's `Id` so that the
        // click handler knows which loan was clicked.
        var factory = new FrameworkElementFactory(typeof(System.Windows.Controls.Button));
        factory.SetValue(System.Windows.Controls.ContentControl.ContentProperty, "عرض القيد");
        factory.SetValue(FrameworkElement.WidthProperty, 96d);
        factory.SetValue(FrameworkElement.HeightProperty, 34d);
        factory.SetBinding(FrameworkElement.TagProperty, new System.Windows.Data.Binding("Id"));
        // All rows share one handler and are told apart only by `Tag`.
        factory.AddHandler(System.Windows.Controls.Primitives.ButtonBase.ClickEvent, new RoutedEventHandler(EntryButton_Click));
        col.CellTemplate = new DataTemplate { VisualTree = factory };
        return col;
    }

    private void EntryButton_Click(object sender, RoutedEventArgs e)
    {
        // The loan is looked up in `_allLoans`, not in the grid rows, so the full record is used.
        if (sender is not FrameworkElement { Tag: string id }) return;
        var loan = _allLoans.FirstOrDefault(r => r.Id == id);
        if (loan is null) return;
        // Takes the first daily record with the same entry code and the literal voucher type. If
        // several match, the one earliest in the journal file wins.
        var record = _dailyRecords.FirstOrDefault(r => r.EntryCode == loan.EntryCode && r.VoucherType == "سلفة موظف");
        if (record is null)
        {
            System.Windows.MessageBox.Show("لم يتم العثور على القيد.", "تقرير السلف", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Opens modally with this window as owner, so the report cannot be used until the details
        // window closes.
        new JournalEntryDetailsWindow(record) { Owner = this }.ShowDialog();
    }

    // -------------------------------------------------------------------------
    // Row model
    // -------------------------------------------------------------------------

    private LoanReportRow ToRow(EmployeeLoanRecord r) => new()
    {
        Id             = r.Id,
        AddedDate      = r.AddedDate,
        MovementDate   = r.MovementDate,
        AddedTime      = r.AddedTime,
        EntryCode      = r.EntryCode,
        VoucherCode    = r.VoucherCode,
        AmountText     = AccountingNumberFormatter.Format(r.Amount),
        CashName       = r.CashAccountName,
        LoanMonth      = r.LoanMonth,
        AddedBy        = r.AddedBy,
        CostCenter     = string.IsNullOrWhiteSpace(r.CostCenterName) ? "-" : r.CostCenterName,
        EmployeeName   = r.EmployeeName,
        Notes          = r.Notes
    };

    /// <summary>
    /// Flat display model for the grid. Its property names are the binding paths used by
    /// `CreateColumn`, so renaming one breaks that column silently.
    /// </summary>
    private sealed class LoanReportRow
    {
        /// <summary>
        /// The only non-string property, so that the grid column can apply a date format. Every
        /// other value is shown as stored, or preformatted by `ToRow`.
        /// </summary>
        public DateTime MovementDate { get; set; }
        public string Id { get; set; } = string.Empty;
        public string AddedDate { get; set; } = string.Empty;
        public string AddedTime { get; set; } = string.Empty;
        public string EntryCode { get; set; } = string.Empty;
        public string VoucherCode { get; set; } = string.Empty;
        public string AmountText { get; set; } = string.Empty;
        public string CashName { get; set; } = string.Empty;
        public string LoanMonth { get; set; } = string.Empty;
        public string AddedBy { get; set; } = string.Empty;
        public string CostCenter { get; set; } = string.Empty;
        public string EmployeeName { get; set; } = string.Empty;
        public string Notes { get; set; } = string.Empty;
    }
}

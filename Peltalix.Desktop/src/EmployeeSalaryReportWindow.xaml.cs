/*
 * Shows a filterable grid of employee salary records, with columns the user can choose, and opens
 * the journal entry behind any row. When the window loads, the column choices are built first and
 * the data second, so the first grid render already has its columns. Salary and daily-journal
 * lists are read once into fields. The filter combo boxes are filled from distinct values of the
 * salary list. Each filter pass projects the records into display rows and then rebuilds the grid
 * columns from the current column options. The entry button on a row finds its journal record by
 * matching entry code and voucher type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Peltalix.Desktop.Models;
using Peltalix.Desktop.Services;

namespace Peltalix.Desktop
{
    public partial class EmployeeSalaryReportWindow : Window
    {
        /// <summary>
        /// Store file names passed to LocalDataStoreService.LoadList; LoadData reads both on load
        /// and on refresh.
        /// </summary>
        private const string SalariesFileName = "employee-salaries.json";
        private const string DailyFileName = "daily-journals.json";

        private readonly LocalDataStoreService _storeService = new();
        private readonly CostCentersService _costCentersService = new();
        /// <summary>
        /// The key string passed here is what the design service uses for this report's saved
        /// column choices.
        /// </summary>
        private readonly StatementDesignSettingsService _designSettingsService = new("employee-salary-report");

        /// <summary>
        /// Sorted newest first by LoadData, and the only source for filtering, combo lists and the
        /// entry button lookup.
        /// </summary>
        private List<EmployeeSalaryRecord> _allSalaries = new();
        private List<DailyJournalRecord> _dailyRecords = new();
        private List<CostCenterRecord> _costCenters = new();
        /// <summary>
        /// One option per AvailableColumns entry, in that order; IsSelected drives both the
        /// checkboxes and which grid columns exist.
        /// </summary>
        private List<StatementColumnOption> _columnOptions = new();

        public EmployeeSalaryReportWindow()
        {
            InitializeComponent();

            // The dates default to today only when nothing has set them yet, so a date set before
            // this point is kept.
            if (FromDatePicker.SelectedDate == null)
                FromDatePicker.SelectedDate = DateTime.Today;

            if (ToDatePicker.SelectedDate == null)
                ToDatePicker.SelectedDate = DateTime.Today;

            Loaded += EmployeeSalaryReportWindow_Loaded;
        }

        private void EmployeeSalaryReportWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Must run before LoadData, because LoadData ends in ApplyFilter, which builds grid
            // columns from _columnOptions; reversed, the first render would have no columns.
            LoadDesignOptions();
            LoadData();
        }

        private void LoadDesignOptions()
        {
            // Saved keys are only tested for membership, so the column order always follows
            // AvailableColumns and saved keys not listed there are ignored.
            var savedDesign = _designSettingsService.Load(DefaultColumnKeys.ToList());
            _columnOptions = AvailableColumns
                .Select(col => new StatementColumnOption
                {
                    Key = col.Key,
                    Header = col.Header,
                    IsSelected = savedDesign.SelectedColumns.Contains(col.Key)
                })
                .ToList();
            RenderColumnSelectors();
        }

        private void RenderColumnSelectors()
        {
            // The checkboxes are not bound to the options, so after any bulk change to IsSelected
            // they are recreated from scratch to show the new state.
            ColumnsWrapPanel.Children.Clear();

            foreach (var option in _columnOptions)
            {
                // IsChecked is set before the handlers are attached, so building a checkbox never
                // fires ColumnCheckBoxChanged.
                var checkBox = new CheckBox
                {
                    Content = option.Header,
                    IsChecked = option.IsSelected,
                    Margin = new Thickness(10),
                    MinWidth = 180,
                    FontSize = 16,
                    Tag = option.Key
                };

                checkBox.Checked += ColumnCheckBoxChanged;
                checkBox.Unchecked += ColumnCheckBoxChanged;

                ColumnsWrapPanel.Children.Add(checkBox);
            }
        }

        private void ColumnCheckBoxChanged(object sender, RoutedEventArgs e)
        {
            if (sender is not CheckBox checkBox || checkBox.Tag is not string key)
                return;

            // The checkbox Tag holds the column key, which links it back to its option; a toggle
            // changes only the in-memory choice and never saves it.
            var option = _columnOptions.FirstOrDefault(o => o.Key == key);
            if (option == null)
                return;

            option.IsSelected = checkBox.IsChecked == true;
            BuildReportColumns();
        }

        private void SelectAllColumnsButton_Click(object sender, RoutedEventArgs e)
        {
            // Like the clear and invert handlers, this changes every option, then recreates the
            // checkboxes and the grid columns; the rows stay as they are.
            foreach (var option in _columnOptions)
                option.IsSelected = true;

            RenderColumnSelectors();
            BuildReportColumns();
        }

        private void ClearAllColumnsButton_Click(object sender, RoutedEventArgs e)
        {
            foreach (var option in _columnOptions)
                option.IsSelected = false;

            RenderColumnSelectors();
            BuildReportColumns();
        }

        private void InvertColumnsButton_Click(object sender, RoutedEventArgs e)
        {
            foreach (var option in _columnOptions)
                option.IsSelected = !option.IsSelected;

            RenderColumnSelectors();
            BuildReportColumns();
        }

        private void SaveDefaultColumnsButton_Click(object sender, RoutedEventArgs e)
        {
            _designSettingsService.Save(new StatementDesignSettings
            {
                SelectedColumns = _columnOptions.Where(o => o.IsSelected).Select(o => o.Key).ToList()
            });

            MessageBox.Show("تم حفظ الأعمدة الافتراضية بنجاح.", "حفظ", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void LoadDefaultColumnsButton_Click(object sender, RoutedEventArgs e)
        {
            // Restores the saved selection without touching the loaded rows or the active filters.
            var savedDesign = _designSettingsService.Load(DefaultColumnKeys.ToList());
            foreach (var option in _columnOptions)
                option.IsSelected = savedDesign.SelectedColumns.Contains(option.Key);

            RenderColumnSelectors();
            BuildReportColumns();
        }

        private void LoadData()
        {
            _dailyRecords = _storeService.LoadList<DailyJournalRecord>(DailyFileName);
            _costCenters = _costCentersService.Load();
            // Sorted by movement date, newest first; rows on the same date are ordered by
            // AddedTime, also descending.
            _allSalaries = _storeService.LoadList<EmployeeSalaryRecord>(SalariesFileName)
                .OrderByDescending(r => r.MovementDate)
                .ThenByDescending(r => r.AddedTime)
                .ToList();

            // Each combo list holds distinct, non-blank values sorted with the default string
            // ordering, so the lists match the data that was loaded.
            EntryCodeComboBox.ItemsSource = _allSalaries
                .Select(r => r.EntryCode)
                .Where(c => !string.IsNullOrWhiteSpace(c))
                .Distinct()
                .OrderBy(c => c)
                .ToList();

            VoucherCodeComboBox.ItemsSource = _allSalaries
                .Select(r => r.VoucherCode)
                .Where(c => !string.IsNullOrWhiteSpace(c))
                .Distinct()
                .OrderBy(c => c)
                .ToList();

            CashComboBox.ItemsSource = _allSalaries
                .Select(r => r.CashAccountName)
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Distinct()
                .OrderBy(n => n)
                .ToList();

            UserComboBox.ItemsSource = _allSalaries
                .Select(r => r.AddedBy)
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Distinct()
                .OrderBy(n => n)
                .ToList();

            // Unlike the other combos, this one holds CostCenterRecord objects, which is why the
            // filter matches a selected cost center by Id.
            CostCenterComboBox.ItemsSource = _costCentersService.GetAll(_costCenters);

            EmployeeComboBox.ItemsSource = _allSalaries
                .Select(r => r.EmployeeName)
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Distinct()
                .OrderBy(n => n)
                .ToList();

            SalaryMonthComboBox.ItemsSource = _allSalaries
                .Select(r => r.SalaryMonth)
                .Where(m => !string.IsNullOrWhiteSpace(m))
                .Distinct()
                .OrderBy(m => m)
                .ToList();

            // Shows every loaded record: the date pickers and combos have no effect until the
            // filter button is pressed.
            ApplyFilter(_allSalaries);
        }

        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            // Resets every filter control, then reloads both files from disk and shows all
            // records.
            FromDatePicker.SelectedDate = DateTime.Today;
            ToDatePicker.SelectedDate = DateTime.Today;
            EntryCodeComboBox.SelectedItem = null;
            EntryCodeComboBox.Text = string.Empty;
            VoucherCodeComboBox.SelectedItem = null;
            VoucherCodeComboBox.Text = string.Empty;
            CashComboBox.SelectedItem = null;
            CashComboBox.Text = string.Empty;
            UserComboBox.SelectedItem = null;
            UserComboBox.Text = string.Empty;
            CostCenterComboBox.SelectedItem = null;
            CostCenterComboBox.Text = string.Empty;
            EmployeeComboBox.SelectedItem = null;
            EmployeeComboBox.Text = string.Empty;
            SalaryMonthComboBox.SelectedItem = null;
            SalaryMonthComboBox.Text = string.Empty;
            LoadData();
        }

        private void ApplyFilterButton_Click(object sender, RoutedEventArgs e)
        {
            // The Where clauses are chained lazily and run once at the ToList call below, reading
            // the control values at that moment.
            var filtered = _allSalaries.AsEnumerable();

            // Both date bounds compare dates only and include the end days; a From date after the
            // To date gives an empty result.
            if (FromDatePicker.SelectedDate.HasValue)
                filtered = filtered.Where(r => r.MovementDate.Date >= FromDatePicker.SelectedDate.Value.Date);

            if (ToDatePicker.SelectedDate.HasValue)
                filtered = filtered.Where(r => r.MovementDate.Date <= ToDatePicker.SelectedDate.Value.Date);

            // A picked list item must match exactly; otherwise free text is trimmed and matched as
            // a case-insensitive substring, e.g. typed " jv " keeps a record whose code is
            // "JV-105".
            if (EntryCodeComboBox.SelectedItem is string entryCode)
                filtered = filtered.Where(r => r.EntryCode == entryCode);
            else if (!string.IsNullOrWhiteSpace(EntryCodeComboBox.Text))
                filtered = filtered.Where(r => r.EntryCode.Contains(EntryCodeComboBox.Text.Trim(), System.StringComparison.OrdinalIgnoreCase));

            if (VoucherCodeComboBox.SelectedItem is string voucherCode)
                filtered = filtered.Where(r => r.VoucherCode == voucherCode);
            else if (!string.IsNullOrWhiteSpace(VoucherCodeComboBox.Text))
                filtered = filtered.Where(r => r.VoucherCode.Contains(VoucherCodeComboBox.Text.Trim(), System.StringComparison.OrdinalIgnoreCase));

            if (CashComboBox.SelectedItem is string cashName)
                filtered = filtered.Where(r => r.CashAccountName == cashName);
            else if (!string.IsNullOrWhiteSpace(CashComboBox.Text))
                filtered = filtered.Where(r => r.CashAccountName.Contains(CashComboBox.Text.Trim(), System.StringComparison.OrdinalIgnoreCase));

            if (UserComboBox.SelectedItem is string userName)
                filtered = filtered.Where(r => r.AddedBy == userName);
            else if (!string.IsNullOrWhiteSpace(UserComboBox.Text))
                filtered = filtered.Where(r => r.AddedBy.Contains(UserComboBox.Text.Trim(), System.StringComparison.OrdinalIgnoreCase));

            // A picked cost center matches on Id, but typed text matches CostCenterName, so two
            // centers with the same name can both pass the text filter.
            if (CostCenterComboBox.SelectedItem is CostCenterRecord costCenter)
                filtered = filtered.Where(r => r.CostCenterId == costCenter.Id);
            else if (!string.IsNullOrWhiteSpace(CostCenterComboBox.Text))
                filtered = filtered.Where(r => r.CostCenterName.Contains(CostCenterComboBox.Text.Trim(), System.StringComparison.OrdinalIgnoreCase));

            if (EmployeeComboBox.SelectedItem is string employeeName)
                filtered = filtered.Where(r => r.EmployeeName == employeeName);
            else if (!string.IsNullOrWhiteSpace(EmployeeComboBox.Text))
                filtered = filtered.Where(r => r.EmployeeName.Contains(EmployeeComboBox.Text.Trim(), System.StringComparison.OrdinalIgnoreCase));

            if (SalaryMonthComboBox.SelectedItem is string month)
                filtered = filtered.Where(r => r.SalaryMonth == month);
            else if (!string.IsNullOrWhiteSpace(SalaryMonthComboBox.Text))
                filtered = filtered.Where(r => r.SalaryMonth.Contains(SalaryMonthComboBox.Text.Trim(), System.StringComparison.OrdinalIgnoreCase));

            ApplyFilter(filtered.ToList());
        }

        private void ApplyFilter(List<EmployeeSalaryRecord> records)
        {
            // Rows are projected before the columns are rebuilt, so every filter pass also picks
            // up the current column selection.
            ReportDataGrid.ItemsSource = records.Select(record => ToRow(record)).ToList();
            BuildReportColumns();
        }

        private void BuildReportColumns()
        {
            // Columns are cleared and added again in _columnOptions order, which keeps the grid
            // order fixed whatever order the boxes were ticked in.
            ReportDataGrid.Columns.Clear();

            foreach (var option in _columnOptions.Where(o => o.IsSelected))
            {
                ReportDataGrid.Columns.Add(CreateColumn(option));
            }
        }

        private DataGridColumn CreateColumn(StatementColumnOption option)
        {
            // Most keys bind straight to a SalaryReportRow property of the same name, so a new key
            // in AvailableColumns needs a matching property or a case here. NetSalary and
            // Deduction bind to the preformatted text properties, and Entry becomes the button
            // column.
            return option.Key switch
            {
                "MovementDate" => new DataGridTextColumn
                {
                    Header = option.Header,
                    Binding = new Binding("MovementDate") { StringFormat = "yyyy-MM-dd" },
                    Width = 120
                },
                "NetSalary" => new DataGridTextColumn
                {
                    Header = option.Header,
                    Binding = new Binding("NetSalaryText"),
                    Width = 120
                },
                "Deduction" => new DataGridTextColumn
                {
                    Header = option.Header,
                    Binding = new Binding("DeductionText"),
                    Width = 120
                },
                "Entry" => CreateEntryButtonColumn(),
                _ => new DataGridTextColumn
                {
                    Header = option.Header,
                    Binding = new Binding(option.Key),
                    Width = 150
                }
            };
        }

        private DataGridTemplateColumn CreateEntryButtonColumn()
        {
            // The header is the fixed literal here, not the option's header text.
            return new DataGridTemplateColumn
            {
                Header = "القيد",
                Width = 120,
                CellTemplate = new DataTemplate
                {
                    VisualTree = CreateButtonFactory()
                }
            };
        }

        private FrameworkElementFactory CreateButtonFactory()
        {
            // A factory is used because a cell template built in code needs a visual tree
            // description, with one button made per row.
            var factory = new FrameworkElementFactory(typeof(Button));
            factory.SetValue(Button.ContentProperty, "عرض القيد");
            factory.SetValue(Button.WidthProperty, 96d);
            factory.SetValue(Button.HeightProperty, 34d);
            // Binding Tag to the row's Id is what lets EntryButton_Click find the salary record
            // the button belongs to.
            factory.SetBinding(Button.TagProperty, new Binding("Id"));
            factory.AddHandler(Button.ClickEvent, new RoutedEventHandler(EntryButton_Click));
            return factory;
        }

        private void EntryButton_Click(object sender, RoutedEventArgs e)
        {
            // The row Id is matched against _allSalaries rather than the shown rows, so the lookup
            // works whatever filter is active.
            if (sender is not FrameworkElement element || element.Tag is not string id)
                return;

            var salary = _allSalaries.FirstOrDefault(r => r.Id == id);
            if (salary == null)
                return;

            // Takes the first daily record with the same entry code and the fixed voucher type
            // literal; when more than one matches, the earliest in the loaded list wins.
            var dailyRecord = _dailyRecords.FirstOrDefault(r =>
                r.EntryCode == salary.EntryCode &&
                r.VoucherType == "راتب موظف");

            if (dailyRecord == null)
            {
                MessageBox.Show("لم يتم العثور على القيد.", "تقرير الرواتب", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The details window is modal and owned by this window, so it stays above the report
            // until closed.
            var detailsWindow = new JournalEntryDetailsWindow(dailyRecord)
            {
                Owner = this
            };
            detailsWindow.ShowDialog();
        }

        private SalaryReportRow ToRow(EmployeeSalaryRecord r)
        {
            // Amounts go through AccountingNumberFormatter here, so the grid shows text and never
            // the raw number; blank cost centers and deduction reasons show as "-".
            return new SalaryReportRow
            {
                Id = r.Id,
                AddedDate = r.AddedDate,
                MovementDate = r.MovementDate,
                AddedTime = r.AddedTime,
                EntryCode = r.EntryCode,
                VoucherCode = r.VoucherCode,
                NetSalaryText = AccountingNumberFormatter.Format(r.NetSalary),
                CashName = r.CashAccountName,
                SalaryMonth = r.SalaryMonth,
                AddedBy = r.AddedBy,
                CostCenter = string.IsNullOrWhiteSpace(r.CostCenterName) ? "-" : r.CostCenterName,
                EmployeeName = r.EmployeeName,
                Notes = r.Notes,
                DeductionText = AccountingNumberFormatter.Format(r.Deduction),
                DeductionReason = string.IsNullOrWhiteSpace(r.DeductionReason) ? "-" : r.DeductionReason
            };
        }

        /// <summary>
        /// The order of this list sets both the checkbox order and the grid column order; each key
        /// is either a SalaryReportRow property or a special case in CreateColumn.
        /// </summary>
        private static readonly (string Key, string Header)[] AvailableColumns =
        {
            ("AddedDate", "تاريخ الإضافة"),
            ("MovementDate", "تاريخ الحركة"),
            ("AddedTime", "الوقت"),
            ("EntryCode", "كود القيد"),
            ("VoucherCode", "كود السند"),
            ("NetSalary", "المبلغ"),
            ("CashName", "الخزينة"),
            ("Entry", "القيد"),
            ("SalaryMonth", "شهر الراتب"),
            ("AddedBy", "المستخدم"),
            ("CostCenter", "مركز التكلفة"),
            ("EmployeeName", "المندوب"),
            ("Notes", "ملاحظات"),
            ("Deduction", "الخصم"),
            ("DeductionReason", "سبب الخصم")
        };

        /// <summary>
        /// Lists the same fifteen keys as AvailableColumns, so when this fallback is used every
        /// column starts selected.
        /// </summary>
        private static readonly string[] DefaultColumnKeys =
        {
            "AddedDate",
            "MovementDate",
            "AddedTime",
            "EntryCode",
            "VoucherCode",
            "NetSalary",
            "CashName",
            "Entry",
            "SalaryMonth",
            "AddedBy",
            "CostCenter",
            "EmployeeName",
            "Notes",
            "Deduction",
            "DeductionReason"
        };

        /// <summary>
        /// A display-only projection built by ToRow: property names must match the binding paths in
        /// CreateColumn, and the string properties default to empty instead of null.
        /// </summary>
        private sealed class SalaryReportRow
        {
            public string Id { get; set; } = string.Empty;
            public string AddedDate { get; set; } = string.Empty;
            public DateTime MovementDate { get; set; }
            public string AddedTime { get; set; } = string.Empty;
            public string EntryCode { get; set; } = string.Empty;
            public string VoucherCode { get; set; } = string.Empty;
            public string NetSalaryText { get; set; } = string.Empty;
            public string CashName { get; set; } = string.Empty;
            public string SalaryMonth { get; set; } = string.Empty;
            public string AddedBy { get; set; } = string.Empty;
            public string CostCenter { get; set; } = string.Empty;
            public string EmployeeName { get; set; } = string.Empty;
            public string Notes { get; set; } = string.Empty;
            public string DeductionText { get; set; } = string.Empty;
            public string DeductionReason { get; set; } = string.Empty;
        }
    }
}

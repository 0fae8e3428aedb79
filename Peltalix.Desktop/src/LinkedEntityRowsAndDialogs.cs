/*
 * Declares the row classes that the entity grids display and the modal dialogs that edit a
 * supplier, a bare Arabic/English name pair, an employee and a tax. Each dialog is built entirely
 * in code, with no XAML, as a fixed-size right-to-left window, and its fields are filled from the
 * record or the values passed to its constructor. Save sets DialogResult to true. The caller then
 * reads the dialog's public properties, which return the current, trimmed text of the controls.
 * EmployeeEditDialog borrows SupplierEditDialog's box and label helpers, and TaxEditDialog has its
 * own copies with the same settings.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace Peltalix.Desktop
{
    /// <summary>
    /// One row of the stores grid, holding display strings next to the full StoreRecord, so that an
    /// edit or delete action can reach the record behind the row.
    /// </summary>
    public sealed class StoreGridRowViewModel
    {
        public string Id { get; set; } = string.Empty;

        public string Code { get; set; } = string.Empty;

        public string ArabicName { get; set; } = string.Empty;

        public string EnglishName { get; set; } = string.Empty;

        public string AccountCode { get; set; } = string.Empty;

        /// <summary>
        /// Starts as an empty StoreRecord so that a row is never left without a record, even when
        /// no record is assigned.
        /// </summary>
        public Peltalix.Desktop.Models.StoreRecord Record { get; set; } = new Peltalix.Desktop.Models.StoreRecord();

        /// <summary>
        /// Nothing in this class computes this flag. Whoever builds the row sets it, and it stays
        /// false unless set.
        /// </summary>
        public bool CanDelete { get; set; }
    }
    /// <summary>
    /// Flat, display-ready supplier row. Dates, times and the adding user are stored as
    /// preformatted strings rather than as DateTime values.
    /// </summary>
    public sealed class SupplierGridRow
    {
        public string Id { get; set; } = string.Empty;
        public string ArabicName { get; set; } = string.Empty;
        public string EnglishName { get; set; } = string.Empty;
        public string SearchCode { get; set; } = string.Empty;
        public string PriceLevel { get; set; } = string.Empty;
        public string Phone { get; set; } = string.Empty;
        public string Address { get; set; } = string.Empty;
        public string CommercialRegister { get; set; } = string.Empty;
        public string TaxCard { get; set; } = string.Empty;
        public string AccountCode { get; set; } = string.Empty;
        public string AddedDate { get; set; } = string.Empty;
        public string AddedTime { get; set; } = string.Empty;
        public string AddedBy { get; set; } = string.Empty;
        public bool CanDelete { get; set; }
    }
    /// <summary>
    /// Display row for a cash or bank account, with the same string-only audit fields as the
    /// supplier row.
    /// </summary>
    public sealed class CashBankGridRow
    {
        public string Id { get; set; } = string.Empty;
        public string Code { get; set; } = string.Empty;
        public string ArabicName { get; set; } = string.Empty;
        public string EnglishName { get; set; } = string.Empty;
        public string AccountCode { get; set; } = string.Empty;
        public string Notes { get; set; } = string.Empty;
        public string AddedDate { get; set; } = string.Empty;
        public string AddedTime { get; set; } = string.Empty;
        public string AddedBy { get; set; } = string.Empty;
        public bool CanDelete { get; set; }
    }
    /// <summary>
    /// Display row for an expense type. Its shape matches the cash and bank row, minus Notes.
    /// </summary>
    public sealed class ExpenseTypeGridRow
    {
        public string Id { get; set; } = string.Empty;
        public string Code { get; set; } = string.Empty;
        public string ArabicName { get; set; } = string.Empty;
        public string EnglishName { get; set; } = string.Empty;
        public string AccountCode { get; set; } = string.Empty;
        public string AddedDate { get; set; } = string.Empty;
        public string AddedTime { get; set; } = string.Empty;
        public string AddedBy { get; set; } = string.Empty;
        public bool CanDelete { get; set; }
    }
    /// <summary>
    /// Display row for an employee. Salary stays a decimal so the grid can format it, while
    /// EmployeeType holds one of the EmployeeEditDialog.EmployeeTypes strings or any other text.
    /// </summary>
    public sealed class EmployeeGridRow
    {
        public string Id { get; set; } = string.Empty;
        public string Code { get; set; } = string.Empty;
        public string ArabicName { get; set; } = string.Empty;
        public string EnglishName { get; set; } = string.Empty;
        public string EmployeeType { get; set; } = string.Empty;
        public decimal Salary { get; set; }
        public string AccountCode { get; set; } = string.Empty;
        public string AddedDate { get; set; } = string.Empty;
        public string AddedTime { get; set; } = string.Empty;
        public string AddedBy { get; set; } = string.Empty;
        public bool CanDelete { get; set; }
    }
    /// <summary>
    /// Display row for a tax. Rate is a decimal, and TaxType holds the text of the type, as
    /// TaxEditDialog.TaxType returns it.
    /// </summary>
    public sealed class TaxGridRow
    {
        public string Id { get; set; } = string.Empty;
        public string ArabicName { get; set; } = string.Empty;
        public string EnglishName { get; set; } = string.Empty;
        public decimal Rate { get; set; }
        public string TaxType { get; set; } = string.Empty;
        public string AccountCode { get; set; } = string.Empty;
        public string AddedDate { get; set; } = string.Empty;
        public string AddedTime { get; set; } = string.Empty;
        public string AddedBy { get; set; } = string.Empty;
        public bool CanDelete { get; set; }
    }

    /// <summary>
    /// Modal editor for a supplier's eight editable fields, laid out four pairs across in two
    /// label/box bands. It does not write to the record: the caller copies the properties back
    /// after ShowDialog returns true.
    /// </summary>
    public sealed class SupplierEditDialog : Window
    {
        /// <summary>
        /// Each property reads the control when it is called, with surrounding whitespace trimmed.
        /// Values read after Cancel are the edited text, not the originals.
        /// </summary>
        public string ArabicName => _arabicBox.Text.Trim();
        public string EnglishName => _englishBox.Text.Trim();
        public string SearchCode => _searchCodeBox.Text.Trim();
        /// <summary>
        /// Returns the Content of the selected item. If no item is selected, it falls back to the
        /// first level's string, the same default that the constructor's switch chooses for unknown
        /// values.
        /// </summary>
        public string PriceLevel => (_priceLevelBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "المستوى الأول";
        public string Phone => _phoneBox.Text.Trim();
        public string Address => _addressBox.Text.Trim();
        public string CommercialRegister => _commercialRegisterBox.Text.Trim();
        public string TaxCard => _taxCardBox.Text.Trim();

        /// <summary>
        /// These inline instances are replaced in the constructor with boxes from MakeBox, which is
        /// allowed because readonly fields can be assigned in a constructor. Only _priceLevelBox
        /// keeps its initializer instance.
        /// </summary>
        private readonly TextBox _arabicBox = new();
        private readonly TextBox _englishBox = new();
        private readonly TextBox _searchCodeBox = new();
        private readonly ComboBox _priceLevelBox = new();
        private readonly TextBox _phoneBox = new();
        private readonly TextBox _addressBox = new();
        private readonly TextBox _commercialRegisterBox = new();
        private readonly TextBox _taxCardBox = new();

        /// <summary>
        /// Reads the supplier's fields only once, into the controls, and keeps no reference to the
        /// record.
        /// </summary>
        public SupplierEditDialog(Peltalix.Desktop.Models.SupplierRecord supplier)
        {
            Title = "تعديل مورد";
            Width = 760;
            Height = 430;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // With RightToLeft, grid column 0 is drawn at the far right, so the Arabic name pair
            // comes first in reading order.
            FlowDirection = FlowDirection.RightToLeft;
            ResizeMode = ResizeMode.NoResize;

            _arabicBox = MakeBox(supplier.ArabicName);
            _englishBox = MakeBox(supplier.EnglishName);
            _searchCodeBox = MakeBox(supplier.SearchCode);
            _phoneBox = MakeBox(supplier.Phone);
            _addressBox = MakeBox(supplier.Address);
            _commercialRegisterBox = MakeBox(supplier.CommercialRegister);
            _taxCardBox = MakeBox(supplier.TaxCard);

            _priceLevelBox.Height = 36;
            _priceLevelBox.Margin = new Thickness(0, 4, 0, 12);
            _priceLevelBox.Items.Add(new ComboBoxItem { Content = "المستوى الأول" });
            _priceLevelBox.Items.Add(new ComboBoxItem { Content = "المستوى الثاني" });
            _priceLevelBox.Items.Add(new ComboBoxItem { Content = "المستوى الثالث" });
            // Maps the stored level text to an index. An exact match on the second or third string
            // gives 1 or 2, and anything else gives 0, including null, an empty string or a
            // differently spelled value. A supplier saved with an unknown level therefore comes
            // back as the first level after an edit.
            _priceLevelBox.SelectedIndex = supplier.PriceLevel switch
            {
                "المستوى الثاني" => 1,
                "المستوى الثالث" => 2,
                _ => 0
            };

            // Seven columns: four equal star-sized field columns (0, 2, 4 and 6) separated by
            // three fixed 16-pixel gaps (1, 3 and 5). At the 760-pixel width, minus the 20-pixel
            // margins and 48 pixels of gaps, each field column gets roughly a quarter of what
            // remains.
            var outerGrid = new Grid { Margin = new Thickness(20) };
            outerGrid.ColumnDefinitions.Add(new ColumnDefinition());
            outerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(16) });
            outerGrid.ColumnDefinitions.Add(new ColumnDefinition());
            outerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(16) });
            outerGrid.ColumnDefinitions.Add(new ColumnDefinition());
            outerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(16) });
            outerGrid.ColumnDefinitions.Add(new ColumnDefinition());
            // Five auto rows: labels in rows 0 and 2, boxes in rows 1 and 3, buttons in row 4.
            for (int i = 0; i < 5; i++) outerGrid.RowDefinitions.Add(new RowDefinition { Height = System.Windows.GridLength.Auto });

            // Row 0
            AddField(MakeLabel("الاسم العربي"), 0, 0, ref outerGrid);
            // AddField takes the column before the row, so (0, 1) means column 0, row 1.
            AddField(_arabicBox, 0, 1, ref outerGrid);
            AddField(MakeLabel("الاسم الإنجليزي"), 2, 0, ref outerGrid);
            AddField(_englishBox, 2, 1, ref outerGrid);
            AddField(MakeLabel("كود البحث"), 4, 0, ref outerGrid);
            AddField(_searchCodeBox, 4, 1, ref outerGrid);
            AddField(MakeLabel("مستوى الأسعار"), 6, 0, ref outerGrid);
            AddField(_priceLevelBox, 6, 1, ref outerGrid);

            // Row 2
            AddField(MakeLabel("رقم الهاتف"), 0, 2, ref outerGrid);
            // The second band repeats the column pattern of the first, with labels in row 2 and
            // boxes in row 3.
            AddField(_phoneBox, 0, 3, ref outerGrid);
            AddField(MakeLabel("العنوان"), 2, 2, ref outerGrid);
            AddField(_addressBox, 2, 3, ref outerGrid);
            AddField(MakeLabel("رقم السجل التجاري"), 4, 2, ref outerGrid);
            AddField(_commercialRegisterBox, 4, 3, ref outerGrid);
            AddField(MakeLabel("رقم البطاقة الضريبية"), 6, 2, ref outerGrid);
            AddField(_taxCardBox, 6, 3, ref outerGrid);

            // Buttons
            var buttons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0, 8, 0, 0) };
            var okButton = new System.Windows.Controls.Button { Content = "حفظ", Width = 120, Height = 38, Background = System.Windows.Media.Brushes.DarkGreen, Foreground = System.Windows.Media.Brushes.White, BorderThickness = new Thickness(0), Margin = new Thickness(0, 0, 10, 0) };
            // Setting DialogResult on a window opened with ShowDialog closes it and makes
            // ShowDialog return that value. On a window opened with Show it throws, so this dialog
            // must be shown modally.
            okButton.Click += (_, _) => { DialogResult = true; };
            var cancelButton = new System.Windows.Controls.Button { Content = "إلغاء", Width = 100, Height = 38, BorderThickness = new Thickness(1) };
            cancelButton.Click += (_, _) => { DialogResult = false; };
            buttons.Children.Add(okButton);
            buttons.Children.Add(cancelButton);
            // The buttons sit in row 4 spanning all seven columns, so the panel is not squeezed
            // into one quarter-width field column.
            Grid.SetRow(buttons, 4);
            Grid.SetColumn(buttons, 0);
            Grid.SetColumnSpan(buttons, 7);
            outerGrid.Children.Add(buttons);

            Content = outerGrid;
        }

        /// <summary>
        /// Shared text-box factory, also used by EmployeeEditDialog: 36 pixels high with a 12-pixel
        /// bottom margin that spaces each box from the next label.
        /// </summary>
        internal static TextBox MakeBox(string value) => new() { Text = value, Height = 36, Padding = new Thickness(8, 4, 8, 4), Margin = new Thickness(0, 4, 0, 12) };
        internal static TextBlock MakeLabel(string text) => new() { Text = text, FontWeight = System.Windows.FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 2) };

        /// <summary>
        /// Sets the attached column and row, then adds the element. The grid parameter is passed by
        /// ref, but only its Children collection is changed.
        /// </summary>
        private static void AddField(System.Windows.UIElement el, int col, int row, ref Grid outerGrid)
        {
            Grid.SetColumn(el, col);
            Grid.SetRow(el, row);
            outerGrid.Children.Add(el);
        }
    }

    /// <summary>
    /// Minimal modal editor for just an Arabic and an English name, for entities whose only
    /// editable fields are those two.
    /// </summary>
    public sealed class InlineEditDialog : Window
    {
        /// <summary>
        /// As in the other dialogs, these read the trimmed text of the boxes when called.
        /// </summary>
        public string ArabicName => _arabicBox.Text.Trim();
        public string EnglishName => _englishBox.Text.Trim();

        private readonly TextBox _arabicBox = new();
        private readonly TextBox _englishBox = new();

        /// <summary>
        /// The five children stack vertically in a single star column, one per row.
        /// </summary>
        public InlineEditDialog(string arabicName, string englishName)
        {
            Title = "تعديل";
            Width = 480;
            Height = 260;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            FlowDirection = FlowDirection.RightToLeft;
            ResizeMode = ResizeMode.NoResize;
            var grid = new Grid { Margin = new Thickness(20) };
            grid.RowDefinitions.Add(new RowDefinition { Height = System.Windows.GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = System.Windows.GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = System.Windows.GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = System.Windows.GridLength.Auto });
            // After the Clear, only the five auto rows from the next line remain, one for each
            // child placed below.
            grid.RowDefinitions.Clear();
            for (int i = 0; i < 5; i++) grid.RowDefinitions.Add(new RowDefinition { Height = System.Windows.GridLength.Auto });

            var arabicLabel = new TextBlock { Text = "الاسم العربي", FontWeight = System.Windows.FontWeights.SemiBold };
            _arabicBox.Text = arabicName;
            _arabicBox.Height = 38;
            _arabicBox.Padding = new Thickness(8, 4, 8, 4);
            _arabicBox.Margin = new Thickness(0, 4, 0, 10);

            var englishLabel = new TextBlock { Text = "الاسم الإنجليزي", FontWeight = System.Windows.FontWeights.SemiBold };
            _englishBox.Text = englishName;
            _englishBox.Height = 38;
            _englishBox.Padding = new Thickness(8, 4, 8, 4);
            _englishBox.Margin = new Thickness(0, 4, 0, 16);

            var okButton = new System.Windows.Controls.Button { Content = "حفظ", Width = 120, Height = 38, Background = System.Windows.Media.Brushes.DarkBlue, Foreground = System.Windows.Media.Brushes.White, BorderThickness = new Thickness(0), HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
            // There is no Cancel button. Closing the window through its title bar leaves
            // DialogResult unset, and ShowDialog then returns false.
            okButton.Click += (_, _) => { DialogResult = true; };

            // Rows 0 to 4 hold label, box, label, box and button in that order. Any added control
            // needs another RowDefinition first.
            Grid.SetRow(arabicLabel, 0);
            Grid.SetRow(_arabicBox, 1);
            Grid.SetRow(englishLabel, 2);
            Grid.SetRow(_englishBox, 3);
            Grid.SetRow(okButton, 4);
            grid.Children.Add(arabicLabel);
            grid.Children.Add(_arabicBox);
            grid.Children.Add(englishLabel);
            grid.Children.Add(_englishBox);
            grid.Children.Add(okButton);
            Content = grid;
        }
    }

    /// <summary>
    /// Modal editor for an employee's names, type and salary. The salary is returned as raw text,
    /// so the caller decides how to parse it and how to handle text that fails.
    /// </summary>
    public sealed class EmployeeEditDialog : Window
    {
        /// <summary>
        /// The types that the sales, point-of-sale and delivery screens pick their representatives,
        /// delivery staff, drivers and waiters by. The blank one is an employee in none of those
        /// lists.
        /// </summary>
        public static readonly string[] EmployeeTypes = ["", "مندوب مبيعات", "توصيل", "سائق", "نادل"];

        public string ArabicName => _arabicBox.Text.Trim();
        public string EnglishName => _englishBox.Text.Trim();
        /// <summary>
        /// The combo box is bound to plain strings, so SelectedItem is a string. With no selection
        /// the cast yields null and the property returns an empty string, the same as the blank
        /// type.
        /// </summary>
        public string EmployeeType => _typeBox.SelectedItem as string ?? string.Empty;
        /// <summary>
        /// Left as typed; the caller parses it with the same rule as a new employee's salary.
        /// </summary>
        public string SalaryText => _salaryBox.Text.Trim();

        /// <summary>
        /// Assigned only in the constructor, from SupplierEditDialog.MakeBox.
        /// </summary>
        private readonly TextBox _arabicBox;
        private readonly TextBox _englishBox;
        /// <summary>
        /// EmployeeTypes is a static readonly array, so it is filled before any instance field
        /// initializer runs and can serve as ItemsSource here.
        /// </summary>
        private readonly ComboBox _typeBox = new() { Height = 36, Margin = new Thickness(0, 4, 0, 12), ItemsSource = EmployeeTypes };
        private readonly TextBox _salaryBox;

        public EmployeeEditDialog(Peltalix.Desktop.Models.EmployeeRecord employee)
        {
            Title = "تعديل موظف";
            Width = 480;
            // Only the width is fixed. The height grows to fit the stacked panel, so adding a
            // field does not need a new Height.
            SizeToContent = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            FlowDirection = FlowDirection.RightToLeft;
            ResizeMode = ResizeMode.NoResize;

            _arabicBox = SupplierEditDialog.MakeBox(employee.ArabicName);
            _englishBox = SupplierEditDialog.MakeBox(employee.EnglishName);
            // Passes the pattern 0.##, which in .NET custom numeric formatting shows at most two
            // decimals and drops trailing zeros.
            _salaryBox = SupplierEditDialog.MakeBox(Peltalix.Desktop.Services.EnglishDigitsService.FormatDecimal(employee.Salary, "0.##"));
            // Array.IndexOf returns -1 for a type not in the list, including null, and Math.Max
            // turns that into 0. An unknown type is therefore shown, and saved back, as the blank
            // type.
            _typeBox.SelectedIndex = Math.Max(0, Array.IndexOf(EmployeeTypes, employee.EmployeeType));

            var buttons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0, 8, 0, 0) };
            var okButton = new System.Windows.Controls.Button { Content = "حفظ", Width = 120, Height = 38, Background = System.Windows.Media.Brushes.DarkGreen, Foreground = System.Windows.Media.Brushes.White, BorderThickness = new Thickness(0), Margin = new Thickness(0, 0, 10, 0) };
            okButton.Click += (_, _) => { DialogResult = true; };
            var cancelButton = new System.Windows.Controls.Button { Content = "إلغاء", Width = 100, Height = 38, BorderThickness = new Thickness(1) };
            cancelButton.Click += (_, _) => { DialogResult = false; };
            buttons.Children.Add(okButton);
            buttons.Children.Add(cancelButton);

            // A single vertical StackPanel: label above box for each field, then the button row
            // last.
            var panel = new StackPanel { Margin = new Thickness(20) };
            panel.Children.Add(SupplierEditDialog.MakeLabel("الاسم العربي"));
            panel.Children.Add(_arabicBox);
            panel.Children.Add(SupplierEditDialog.MakeLabel("الاسم الإنجليزي"));
            panel.Children.Add(_englishBox);
            panel.Children.Add(SupplierEditDialog.MakeLabel("نوع الموظف"));
            panel.Children.Add(_typeBox);
            panel.Children.Add(SupplierEditDialog.MakeLabel("الراتب"));
            panel.Children.Add(_salaryBox);
            panel.Children.Add(buttons);
            Content = panel;
        }
    }

    /// <summary>
    /// Modal editor for a tax. It parses the rate itself on Save and exposes it as a decimal, so
    /// only a rate that parsed, or an empty box, can close the dialog with true.
    /// </summary>
    public sealed class TaxEditDialog : Window
    {
        public string ArabicName => _arabicBox.Text.Trim();
        public string EnglishName => _englishBox.Text.Trim();
        /// <summary>
        /// Returns the selected item's text. With no selection it falls back to the first type's
        /// string, which is also what the constructor selects for any type other than the exact
        /// fixed-amount string.
        /// </summary>
        public string TaxType => (_taxTypeBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "نسبة";
        /// <summary>
        /// Stays 0 until Save succeeds. After Cancel or a title-bar close, it does not reflect the
        /// box or the original tax.
        /// </summary>
        public decimal Rate { get; private set; }
        public string MainInvoiceCode => _mainInvoiceBox.Text.Trim();
        public string SubInvoiceCode => _subInvoiceBox.Text.Trim();

        private readonly TextBox _arabicBox = new();
        private readonly TextBox _englishBox = new();
        private readonly ComboBox _taxTypeBox = new();
        private readonly TextBox _rateBox = new();
        private readonly TextBox _mainInvoiceBox = new();
        private readonly TextBox _subInvoiceBox = new();

        /// <summary>
        /// The electronic-invoice main and sub codes are edited as free text, with no format check.
        /// </summary>
        public TaxEditDialog(Peltalix.Desktop.Models.TaxRecord tax)
        {
            Title = "تعديل ضريبة";
            Width = 560;
            Height = 480;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            FlowDirection = FlowDirection.RightToLeft;
            ResizeMode = ResizeMode.NoResize;

            _arabicBox = MakeBox(tax.ArabicName);
            _englishBox = MakeBox(tax.EnglishName);
            // Uses invariant "G" formatting so the box always shows a dot decimal separator,
            // matching the invariant parse on Save. A decimal keeps its scale, so 14.50m shows as
            // 14.50 and 14m as 14.
            _rateBox = MakeBox(tax.Rate.ToString("G", CultureInfo.InvariantCulture));
            _mainInvoiceBox = MakeBox(tax.MainElectronicInvoiceCode);
            _subInvoiceBox = MakeBox(tax.SubElectronicInvoiceCode);

            _taxTypeBox.Height = 36;
            _taxTypeBox.Margin = new Thickness(0, 4, 0, 12);
            _taxTypeBox.Items.Add(new ComboBoxItem { Content = "نسبة" });
            _taxTypeBox.Items.Add(new ComboBoxItem { Content = "رقم ثابت" });
            // Only an exact match selects index 1. Any other stored text, including null, shows
            // the first type.
            _taxTypeBox.SelectedIndex = tax.TaxType == "رقم ثابت" ? 1 : 0;

            // Three columns: two equal star columns for fields with a 16-pixel gap column between
            // them.
            var outerGrid = new Grid { Margin = new Thickness(20) };
            outerGrid.ColumnDefinitions.Add(new ColumnDefinition());
            outerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(16) });
            outerGrid.ColumnDefinitions.Add(new ColumnDefinition());
            // Nine auto rows are added, but only rows 0 to 6 get children. The empty auto rows
            // take no height.
            for (int i = 0; i < 9; i++) outerGrid.RowDefinitions.Add(new RowDefinition { Height = System.Windows.GridLength.Auto });

            // Here AddField takes column, row and column span, so each label sits in a row
            // directly above its box: rows 0/1, 2/3 and 4/5.
            AddField(MakeLabel("الاسم العربي"), 0, 0, 1, ref outerGrid);
            AddField(_arabicBox, 0, 1, 1, ref outerGrid);
            AddField(MakeLabel("الاسم الإنجليزي"), 2, 0, 1, ref outerGrid);
            AddField(_englishBox, 2, 1, 1, ref outerGrid);
            AddField(MakeLabel("النوع"), 0, 2, 1, ref outerGrid);
            AddField(_taxTypeBox, 0, 3, 1, ref outerGrid);
            AddField(MakeLabel("المعدل"), 2, 2, 1, ref outerGrid);
            AddField(_rateBox, 2, 3, 1, ref outerGrid);
            AddField(MakeLabel("كود الفاتورة الإلكترونية الأساسي (taxType)"), 0, 4, 1, ref outerGrid);
            AddField(_mainInvoiceBox, 0, 5, 1, ref outerGrid);
            AddField(MakeLabel("كود الفاتورة الإلكترونية الفرعي (subType)"), 2, 4, 1, ref outerGrid);
            AddField(_subInvoiceBox, 2, 5, 1, ref outerGrid);

            var buttons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0, 8, 0, 0) };
            var okButton = new System.Windows.Controls.Button { Content = "حفظ", Width = 120, Height = 38, Background = System.Windows.Media.Brushes.DarkGreen, Foreground = System.Windows.Media.Brushes.White, BorderThickness = new Thickness(0), Margin = new Thickness(0, 0, 10, 0) };
            okButton.Click += (_, _) =>
            {
                // An empty rate box means 0, as when a tax is added. Other text that does not parse
                // keeps the dialog open with focus on the rate box so the value can be corrected.
                var rate = 0m;
                // The whitespace check comes first, so a blank box skips TryParse and keeps rate
                // at 0. NumberStyles.Any with the invariant culture accepts signs, exponents,
                // parentheses and group commas. Only a dot marks decimals, and a comma is taken as
                // a group separator, so "1,5" parses as 15.
                if (!string.IsNullOrWhiteSpace(_rateBox.Text) && !decimal.TryParse(_rateBox.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out rate))
                {
                    _rateBox.Focus();
                    return;
                }
                // Rate is written only on this path, just before closing. A rejected value never
                // reaches the property.
                Rate = rate;
                DialogResult = true;
            };
            var cancelButton = new System.Windows.Controls.Button { Content = "إلغاء", Width = 100, Height = 38, BorderThickness = new Thickness(1) };
            cancelButton.Click += (_, _) => { DialogResult = false; };
            buttons.Children.Add(okButton);
            buttons.Children.Add(cancelButton);
            // The button panel starts in column 0 of row 6 and spans all three columns.
            AddField(buttons, 0, 6, 3, ref outerGrid);

            Content = outerGrid;
        }

        /// <summary>
        /// Builds a text box with the same height, padding and margin as
        /// SupplierEditDialog.MakeBox.
        /// </summary>
        internal static TextBox MakeBox(string value)
        {
            var box = new TextBox { Text = value, Height = 36, Padding = new Thickness(8, 4, 8, 4), Margin = new Thickness(0, 4, 0, 12) };
            return box;
        }
        internal static TextBlock MakeLabel(string text) => new() { Text = text, FontWeight = System.Windows.FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 2) };

        /// <summary>
        /// Unlike SupplierEditDialog.AddField, this one takes a span. A span of 1 or less leaves
        /// the default single column.
        /// </summary>
        private static void AddField(System.Windows.UIElement el, int col, int row, int colSpan, ref Grid outerGrid)
        {
            Grid.SetColumn(el, col);
            Grid.SetRow(el, row);
            if (colSpan > 1) Grid.SetColumnSpan(el, colSpan);
            outerGrid.Children.Add(el);
        }
    }
}

/*
 * Edits the list of barcode print templates kept in a local JSON file through the data store
 * service. The window holds that list in _records and reloads it from disk before almost every
 * action, so edits made elsewhere while it was open are picked up. A form is either in new mode
 * (_editingId null) or edit mode (_editingId set by the row Edit button), and Save either appends
 * a record or overwrites the matching one. On first load it adds a default template if none with
 * that Arabic name exists, then binds the grid and fills the next free code.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using Peltalix.Desktop.Models;
using Peltalix.Desktop.Services;

namespace Peltalix.Desktop;

public partial class BarcodePrintSettingsWindow : Window
{
    /// <summary>
    /// Store file name shared by every load and save in this window, so all actions read and write
    /// the same list.
    /// </summary>
    private const string FileName = "barcode-templates.json";
    private readonly LocalDataStoreService _store = new();
    /// <summary>
    /// Working copy of the stored templates; each RefreshGrid call replaces it with a freshly
    /// loaded, sorted list.
    /// </summary>
    private List<BarcodeTemplateRecord> _records = new();
    /// <summary>
    /// Id of the record being edited; null means Save creates a new record.
    /// </summary>
    private string? _editingId;

    public BarcodePrintSettingsWindow()
    {
        InitializeComponent();
        Loaded += BarcodePrintSettingsWindow_Loaded;
        Activated += BarcodePrintSettingsWindow_Activated;
    }

    /// <summary>
    /// Sets the combos to their first entries before anything reads them. The default template must
    /// exist before the grid binds and before the next code is computed, so it shows in the grid
    /// and its code is counted.
    /// </summary>
    private void BarcodePrintSettingsWindow_Loaded(object sender, RoutedEventArgs e)
    {
        TypeComboBox.SelectedIndex = 0;
        DirectionComboBox.SelectedIndex = 0;
        MeasurementUnitComboBox.SelectedIndex = 0;
        EnsureDefaultPeltalixTemplate();
        RefreshGrid();
        PrepareNewCode();
    }

    /// <summary>
    /// Reloads whenever the window regains focus, so changes saved by another window show without a
    /// manual refresh.
    /// </summary>
    private void BarcodePrintSettingsWindow_Activated(object? sender, EventArgs e)
    {
        RefreshGrid();
    }

    /// <summary>
    /// Sorts by Code, then by Arabic name for equal codes, using default string comparison. Codes
    /// padded to the same width, such as 0002 and 0010, therefore sort in numeric order.
    /// </summary>
    private void RefreshGrid()
    {
        _records = _store.LoadList<BarcodeTemplateRecord>(FileName)
            .OrderBy(current => current.Code)
            .ThenBy(current => current.ArabicName)
            .ToList();
        // Clearing ItemsSource first makes the grid drop its previous binding before the new list
        // instance is attached.
        TemplatesDataGrid.ItemsSource = null;
        TemplatesDataGrid.ItemsSource = _records;
    }

    /// <summary>
    /// Clears the form back to new mode, then reloads the list from disk.
    /// </summary>
    private void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        ResetForm();
        RefreshGrid();
    }

    /// <summary>
    /// Arabic name is the only required field; every other field is saved as typed, trimmed, with
    /// no numeric check.
    /// </summary>
    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        var arabicName = ArabicNameTextBox.Text.Trim();
        var englishName = string.IsNullOrWhiteSpace(EnglishNameTextBox.Text) ? arabicName : EnglishNameTextBox.Text.Trim();

        if (string.IsNullOrWhiteSpace(arabicName))
        {
            MessageBox.Show("الاسم بالعربية مطلوب.", "إعدادات طباعة الباركود", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Reloads before choosing a code or finding the edited record, so the new code is checked
        // against the latest stored codes, and an edit applies to the current copy on disk rather
        // than a stale one.
        RefreshGrid();

        string savedId;
        if (string.IsNullOrWhiteSpace(_editingId))
        {
            // New records get a fresh 32-character hex Guid as Id and the next code from the
            // existing codes, padded to width 4.
            var record = BuildRecord(Guid.NewGuid().ToString("N"), LocalDataStoreService.NextCode(_records.Select(x => x.Code), 4));
            _records.Add(record);
            savedId = record.Id;
        }
        else
        {
            var record = _records.FirstOrDefault(x => x.Id == _editingId);
            // Shown when the edited record was deleted from the file after it was loaded into the
            // form; nothing is saved.
            if (record is null)
            {
                MessageBox.Show("تعذر العثور على النموذج المطلوب تعديله. أعد فتح الشاشة وحاول مرة أخرى.", "إعدادات طباعة الباركود", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            UpdateRecord(record);
            savedId = record.Id;
        }

        // The whole list is written back, so the save replaces the file contents with the reloaded
        // list plus this change.
        _store.SaveList(FileName, _records);
        RefreshGrid();
        // The grid must be rebound before selection, because SelectRecordInGrid looks the record
        // up in the new _records instance.
        SelectRecordInGrid(savedId);
        ResetForm();
        MessageBox.Show("تم حفظ النموذج بنجاح وآخر تعديل أصبح محفوظًا ويظهر في النماذج.", "إعدادات طباعة الباركود", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Reads every form field into a new record. Empty English name falls back to the Arabic name,
    /// and the combos fall back to fixed defaults when nothing is chosen. Added date, time and user
    /// are stamped at the moment of the call.
    /// </summary>
    private BarcodeTemplateRecord BuildRecord(string id, string code)
    {
        return new BarcodeTemplateRecord
        {
            Id = id,
            Code = code,
            ArabicName = ArabicNameTextBox.Text.Trim(),
            EnglishName = string.IsNullOrWhiteSpace(EnglishNameTextBox.Text) ? ArabicNameTextBox.Text.Trim() : EnglishNameTextBox.Text.Trim(),
            TemplateType = GetSelectedComboValue(TypeComboBox, "A4"),
            Direction = GetSelectedComboValue(DirectionComboBox, "عرضي"),
            Width = WidthTextBox.Text.Trim(),
            Height = HeightTextBox.Text.Trim(),
            RightAlignment = RightAlignmentTextBox.Text.Trim(),
            LeftAlignment = LeftAlignmentTextBox.Text.Trim(),
            RightSpacing = RightSpacingTextBox.Text.Trim(),
            LeftSpacing = LeftSpacingTextBox.Text.Trim(),
            BottomAlignment = BottomAlignmentTextBox.Text.Trim(),
            TopAlignment = TopAlignmentTextBox.Text.Trim(),
            BottomSpacing = BottomSpacingTextBox.Text.Trim(),
            TopSpacing = TopSpacingTextBox.Text.Trim(),
            BarcodeHeight = BarcodeHeightTextBox.Text.Trim(),
            BarcodeWidth = BarcodeWidthTextBox.Text.Trim(),
            LogoHeight = LogoHeightTextBox.Text.Trim(),
            LogoWidth = LogoWidthTextBox.Text.Trim(),
            LongSpacing = LongSpacingTextBox.Text.Trim(),
            FontSize = FontSizeTextBox.Text.Trim(),
            MeasurementUnit = GetSelectedComboValue(MeasurementUnitComboBox, "سم"),
            AddedDate = DateTime.Today.ToString("yyyy-MM-dd"),
            AddedTime = DateTime.Now.ToString("HH:mm:ss"),
            AddedBy = UserSessionService.CurrentUserName
        };
    }

    /// <summary>
    /// Reuses BuildRecord to read the form, then copies only the template fields. Id, Code and the
    /// added date, time and user are not copied, so the record keeps its original code and creation
    /// stamp.
    /// </summary>
    private void UpdateRecord(BarcodeTemplateRecord record)
    {
        var updated = BuildRecord(record.Id, record.Code);
        record.ArabicName = updated.ArabicName;
        record.EnglishName = updated.EnglishName;
        record.TemplateType = updated.TemplateType;
        record.Direction = updated.Direction;
        record.Width = updated.Width;
        record.Height = updated.Height;
        record.RightAlignment = updated.RightAlignment;
        record.LeftAlignment = updated.LeftAlignment;
        record.RightSpacing = updated.RightSpacing;
        record.LeftSpacing = updated.LeftSpacing;
        record.BottomAlignment = updated.BottomAlignment;
        record.TopAlignment = updated.TopAlignment;
        record.BottomSpacing = updated.BottomSpacing;
        record.TopSpacing = updated.TopSpacing;
        record.BarcodeHeight = updated.BarcodeHeight;
        record.BarcodeWidth = updated.BarcodeWidth;
        record.LogoHeight = updated.LogoHeight;
        record.LogoWidth = updated.LogoWidth;
        record.LongSpacing = updated.LongSpacing;
        record.FontSize = updated.FontSize;
        record.MeasurementUnit = updated.MeasurementUnit;
    }

    /// <summary>
    /// Row buttons carry the record Id in their Tag. The list is reloaded first so a record deleted
    /// elsewhere is reported instead of being edited.
    /// </summary>
    private void EditButton_Click(object sender, RoutedEventArgs e)
    {
        RefreshGrid();
        var id = (sender as FrameworkElement)?.Tag?.ToString();
        var record = _records.FirstOrDefault(x => x.Id == id);
        if (record is null)
        {
            MessageBox.Show("تعذر العثور على النموذج المطلوب تعديله.", "إعدادات طباعة الباركود", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        LoadRecordIntoForm(record);
    }

    /// <summary>
    /// A missing record or a non-Yes answer returns without any change. After deletion the form is
    /// reset in case it held the deleted record.
    /// </summary>
    private void DeleteButton_Click(object sender, RoutedEventArgs e)
    {
        RefreshGrid();
        var id = (sender as FrameworkElement)?.Tag?.ToString();
        var record = _records.FirstOrDefault(x => x.Id == id);
        if (record is null)
        {
            return;
        }

        if (MessageBox.Show("هل أنت متأكد من حذف النموذج؟", "إعدادات طباعة الباركود", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        _records.RemoveAll(x => x.Id == record.Id);
        _store.SaveList(FileName, _records);
        ResetForm();
        RefreshGrid();
    }

    /// <summary>
    /// Builds label and value pairs for a modal details window owned by this one. Empty measurement
    /// units are shown with a fixed fallback label.
    /// </summary>
    private void DetailsButton_Click(object sender, RoutedEventArgs e)
    {
        RefreshGrid();
        var id = (sender as FrameworkElement)?.Tag?.ToString();
        var record = _records.FirstOrDefault(x => x.Id == id);
        if (record is null)
        {
            return;
        }

        var details = new List<(string Label, string Value)>
        {
            ("العرض", record.Width),
            ("الارتفاع", record.Height),
            ("الاتجاه", record.Direction),
            ("محاذاة من اليمين", record.RightAlignment),
            ("محاذاة من الشمال", record.LeftAlignment),
            ("مسافة من اليمين", record.RightSpacing),
            ("مسافة من الشمال", record.LeftSpacing),
            ("محاذاة من فوق", record.TopAlignment),
            ("محاذاة من تحت", record.BottomAlignment),
            ("مسافة من فوق", record.TopSpacing),
            ("مسافة من تحت", record.BottomSpacing),
            ("عرض الباركود", record.BarcodeWidth),
            ("ارتفاع الباركود", record.BarcodeHeight),
            ("عرض الشعار", record.LogoWidth),
            ("طول الشعار", record.LogoHeight),
            ("المسافة الطويلة", record.LongSpacing),
            ("حجم الخط", record.FontSize),
            ("وحدة القياس", string.IsNullOrWhiteSpace(record.MeasurementUnit) ? "نقطة" : record.MeasurementUnit),
            ("تاريخ الإضافة", record.AddedDate),
            ("الوقت", record.AddedTime),
            ("المستخدم", record.AddedBy)
        };

        var window = new ItemDetailsWindow($"نموذج - {record.ArabicName}", details)
        {
            Owner = this
        };
        window.ShowDialog();
    }

    /// <summary>
    /// Switches the form into edit mode for the record and moves to the first tab. The code box
    /// shows the stored code, which Save never changes.
    /// </summary>
    private void LoadRecordIntoForm(BarcodeTemplateRecord record)
    {
        _editingId = record.Id;
        CodeTextBox.Text = record.Code;
        ArabicNameTextBox.Text = record.ArabicName;
        EnglishNameTextBox.Text = record.EnglishName;
        SelectComboValue(TypeComboBox, record.TemplateType);
        SelectComboValue(DirectionComboBox, record.Direction);
        WidthTextBox.Text = record.Width;
        HeightTextBox.Text = record.Height;
        RightAlignmentTextBox.Text = record.RightAlignment;
        LeftAlignmentTextBox.Text = record.LeftAlignment;
        RightSpacingTextBox.Text = record.RightSpacing;
        LeftSpacingTextBox.Text = record.LeftSpacing;
        BottomAlignmentTextBox.Text = record.BottomAlignment;
        TopAlignmentTextBox.Text = record.TopAlignment;
        BottomSpacingTextBox.Text = record.BottomSpacing;
        TopSpacingTextBox.Text = record.TopSpacing;
        BarcodeHeightTextBox.Text = record.BarcodeHeight;
        BarcodeWidthTextBox.Text = record.BarcodeWidth;
        LogoHeightTextBox.Text = record.LogoHeight;
        LogoWidthTextBox.Text = record.LogoWidth;
        LongSpacingTextBox.Text = record.LongSpacing;
        FontSizeTextBox.Text = record.FontSize;
        // Records without a measurement unit select the same default that BuildRecord falls back
        // to.
        SelectComboValue(MeasurementUnitComboBox, string.IsNullOrWhiteSpace(record.MeasurementUnit) ? "سم" : record.MeasurementUnit);
        MainTabControl.SelectedIndex = 0;
    }

    /// <summary>
    /// Selects and scrolls to the record only if its Id is still present in the current list.
    /// </summary>
    private void SelectRecordInGrid(string id)
    {
        var record = _records.FirstOrDefault(x => x.Id == id);
        if (record is null)
        {
            return;
        }

        TemplatesDataGrid.SelectedItem = record;
        TemplatesDataGrid.ScrollIntoView(record);
    }

    /// <summary>
    /// Returns to new mode. The code box is not cleared but refilled by PrepareNewCode from
    /// whatever _records holds at this point.
    /// </summary>
    private void ResetForm()
    {
        _editingId = null;
        ArabicNameTextBox.Clear();
        EnglishNameTextBox.Clear();
        WidthTextBox.Clear();
        HeightTextBox.Clear();
        RightAlignmentTextBox.Clear();
        LeftAlignmentTextBox.Clear();
        RightSpacingTextBox.Clear();
        LeftSpacingTextBox.Clear();
        BottomAlignmentTextBox.Clear();
        TopAlignmentTextBox.Clear();
        BottomSpacingTextBox.Clear();
        TopSpacingTextBox.Clear();
        BarcodeHeightTextBox.Clear();
        BarcodeWidthTextBox.Clear();
        LogoHeightTextBox.Clear();
        LogoWidthTextBox.Clear();
        LongSpacingTextBox.Clear();
        FontSizeTextBox.Clear();
        TypeComboBox.SelectedIndex = 0;
        DirectionComboBox.SelectedIndex = 0;
        MeasurementUnitComboBox.SelectedIndex = 0;
        PrepareNewCode();
        MainTabControl.SelectedIndex = 0;
    }

    /// <summary>
    /// Loads the list directly and adds the default template only when no record has its Arabic
    /// name, compared ignoring case. Deleting it therefore causes it to be re-created the next time
    /// the window loads. The file is saved only when a record was added.
    /// </summary>
    private void EnsureDefaultPeltalixTemplate()
    {
        _records = _store.LoadList<BarcodeTemplateRecord>(FileName);
        if (_records.Any(x => string.Equals(x.ArabicName, "تاجر", StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        _records.Add(new BarcodeTemplateRecord
        {
            Id = Guid.NewGuid().ToString("N"),
            Code = LocalDataStoreService.NextCode(_records.Select(x => x.Code), 4),
            ArabicName = "تاجر",
            EnglishName = "Peltalix",
            TemplateType = "بكرة",
            Direction = "عرضي",
            MeasurementUnit = "سم",
            Width = "8",
            Height = "3",
            RightAlignment = "0",
            LeftAlignment = "0",
            RightSpacing = "0.2",
            LeftSpacing = "0.2",
            BottomAlignment = "0",
            TopAlignment = "0",
            BottomSpacing = "0.2",
            TopSpacing = "0.2",
            BarcodeHeight = "1.1",
            BarcodeWidth = "6.6",
            LogoHeight = "0",
            LogoWidth = "0",
            LongSpacing = "0.2",
            FontSize = "0.30",
            AddedDate = DateTime.Today.ToString("yyyy-MM-dd"),
            AddedTime = DateTime.Now.ToString("HH:mm:ss"),
            AddedBy = UserSessionService.CurrentUserName
        });

        _store.SaveList(FileName, _records);
    }

    /// <summary>
    /// Shows the next code that Save would assign, computed from the codes currently in _records.
    /// </summary>
    private void PrepareNewCode()
    {
        CodeTextBox.Text = LocalDataStoreService.NextCode(_records.Select(x => x.Code), 4);
    }

    /// <summary>
    /// Prefers the selected item's non-blank string content, then the combo's own text trimmed,
    /// then the fallback. For example, with no selection and text of only spaces, it returns the
    /// fallback.
    /// </summary>
    private static string GetSelectedComboValue(ComboBox comboBox, string fallback)
    {
        if (comboBox.SelectedItem is ComboBoxItem item && item.Content is string itemValue && !string.IsNullOrWhiteSpace(itemValue))
        {
            return itemValue;
        }

        return string.IsNullOrWhiteSpace(comboBox.Text) ? fallback : comboBox.Text.Trim();
    }

    /// <summary>
    /// Matches item content ignoring case. When no item matches, the value is written to the
    /// combo's Text so it is not silently lost.
    /// </summary>
    private static void SelectComboValue(ComboBox comboBox, string value)
    {
        foreach (var item in comboBox.Items.OfType<ComboBoxItem>())
        {
            if (string.Equals(item.Content?.ToString(), value, StringComparison.OrdinalIgnoreCase))
            {
                comboBox.SelectedItem = item;
                return;
            }
        }

        comboBox.Text = value;
    }
}

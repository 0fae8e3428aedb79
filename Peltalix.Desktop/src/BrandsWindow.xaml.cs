/*
 * Lets the user add, edit, delete and bulk-import brands. The full list is kept in memory in
 * _records, and after each change the whole list is written back through the lookup service. On
 * load the window fills the printer choices and the grid. Save either appends a new record or
 * updates the one whose id sits in _editingId, which Edit sets and ClearForm resets. Import reads
 * CSV rows laid out like the downloadable template. Grid buttons carry a record id, or for notes
 * the text to show, in their Tag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Peltalix.Desktop.Models;
using Peltalix.Desktop.Services;

namespace Peltalix.Desktop;

public partial class BrandsWindow : Window
{
    /// <summary>
    /// Id of the record the form is editing; null or empty means Save adds a new brand instead of
    /// updating one.
    /// </summary>
    private string? _editingId;
    private readonly ProductInventoryLookupService _service = new();
    /// <summary>
    /// All brands as loaded from the service; edits change this list and then the whole list is
    /// saved, after which RefreshGrid replaces it with a fresh load.
    /// </summary>
    private List<BrandRecord> _records = new();

    public BrandsWindow()
    {
        InitializeComponent();
        Loaded += BrandsWindow_Loaded;
    }

    private void BrandsWindow_Loaded(object? sender, RoutedEventArgs e)
    {
        // Starts the show-in-sales choice on its first option, the same value ClearForm restores.
        ShowInSalesComboBox.SelectedIndex = 0;
        PrinterComboBox.ItemsSource = _service.LoadPrinterNames();
        RefreshGrid();
    }

    private void RefreshGrid()
    {
        // A new list is assigned each time, so the grid rebinds to exactly what the service now
        // returns.
        _records = _service.LoadBrands();
        RecordsDataGrid.ItemsSource = _records;
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        var arabicName = ArabicNameTextBox.Text.Trim();
        // The check runs on the trimmed text, so a name made only of spaces is rejected.
        if (string.IsNullOrWhiteSpace(arabicName))
        {
            MessageBox.Show("الاسم العربي مطلوب.", "الماركات", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (string.IsNullOrWhiteSpace(_editingId))
        {
            _records.Add(new BrandRecord
            {
                Id = Guid.NewGuid().ToString("N"),
                Code = _service.NextCode(_records.Select(x => x.Code), 4),
                ArabicName = arabicName,
                EnglishName = string.IsNullOrWhiteSpace(EnglishNameTextBox.Text) ? arabicName : EnglishNameTextBox.Text.Trim(),
                ShowInSales = GetSelectedComboValue(ShowInSalesComboBox, "نعم"),
                DefaultPrinter = PrinterComboBox.Text.Trim(),
                Notes = NotesTextBox.Text.Trim(),
                AddedDate = DateTime.Today.ToString("yyyy-MM-dd"),
                AddedTime = DateTime.Now.ToString("HH:mm:ss"),
                AddedBy = UserSessionService.CurrentUserName
            });
        }
        else
        {
            // First throws if no record in the list has _editingId, so the edited record must
            // still be in _records when Save runs.
            var record = _records.First(x => x.Id == _editingId);
            record.ArabicName = arabicName;
            record.EnglishName = string.IsNullOrWhiteSpace(EnglishNameTextBox.Text) ? arabicName : EnglishNameTextBox.Text.Trim();
            record.ShowInSales = GetSelectedComboValue(ShowInSalesComboBox, "نعم");
            record.DefaultPrinter = PrinterComboBox.Text.Trim();
            record.Notes = NotesTextBox.Text.Trim();
        }

        // The form is cleared before the refresh, which resets _editingId so the next Save adds a
        // new brand rather than editing the reloaded list.
        _service.SaveBrands(_records);
        ClearForm();
        RefreshGrid();
        MessageBox.Show("تم حفظ الماركة بنجاح.", "الماركات", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void EditButton_Click(object sender, RoutedEventArgs e)
    {
        // A missing Tag gives an empty id, which matches no record, so the click then does
        // nothing.
        var id = (sender as FrameworkElement)?.Tag?.ToString() ?? string.Empty;
        var record = _records.FirstOrDefault(x => x.Id == id);
        if (record == null) return;

        _editingId = record.Id;
        ArabicNameTextBox.Text = record.ArabicName;
        EnglishNameTextBox.Text = record.EnglishName;
        NotesTextBox.Text = record.Notes;
        PrinterComboBox.Text = record.DefaultPrinter;
        ShowInSalesComboBox.Text = record.ShowInSales;
        // Switches to the first tab so the filled form is visible for editing.
        MainTabControl.SelectedIndex = 0;
    }

    private void DeleteButton_Click(object sender, RoutedEventArgs e)
    {
        var id = (sender as FrameworkElement)?.Tag?.ToString() ?? string.Empty;
        var record = _records.FirstOrDefault(x => x.Id == id);
        if (record == null) return;

        // Deletion stops here when the service reports the brand as in use; the confirmation is
        // only asked after this check passes.
        if (!_service.CanDeleteBrand(record.Id))
        {
            MessageBox.Show("لا يمكن حذف الماركة لأنها مرتبطة ببيانات أخرى أو تم استخدامها في حركة.", "الماركات", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (MessageBox.Show("هل أنت متأكد من حذف الماركة؟", "تأكيد الحذف", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        // If the removed brand was open in the form, the form is cleared so a later Save does not
        // look up an id that First can no longer find.
        _records.Remove(record);
        if (record.Id == _editingId) ClearForm();
        _service.SaveBrands(_records);
        RefreshGrid();
    }

    private void ClearForm()
    {
        _editingId = null;
        ArabicNameTextBox.Clear();
        EnglishNameTextBox.Clear();
        NotesTextBox.Clear();
        PrinterComboBox.Text = string.Empty;
        ShowInSalesComboBox.SelectedIndex = 0;
    }

    private void DownloadTemplateButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "CSV File|*.csv",
            FileName = "brands-template.csv"
        };

        if (dialog.ShowDialog() != true) return;
        // The template text from the service is written to the chosen file as-is.
        File.WriteAllText(dialog.FileName, _service.BuildBrandsTemplate());
        MessageBox.Show("تم تحميل القالب بنجاح.", "الماركات", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void ImportFileButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "CSV File|*.csv"
        };
        if (dialog.ShowDialog() != true) return;

        // Each row is read by column name; a missing column counts as empty, and rows with a blank
        // ArabicName are skipped.
        var rows = _service.ParseTemplateFile(dialog.FileName);
        foreach (var row in rows)
        {
            var arabicName = row.GetValueOrDefault("ArabicName", string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(arabicName)) continue;
            _records.Add(new BrandRecord
            {
                Id = Guid.NewGuid().ToString("N"),
                Code = _service.NextCode(_records.Select(x => x.Code), 4),
                ArabicName = arabicName,
                EnglishName = string.IsNullOrWhiteSpace(row.GetValueOrDefault("EnglishName", string.Empty)) ? arabicName : row.GetValueOrDefault("EnglishName", string.Empty).Trim(),
                ShowInSales = string.IsNullOrWhiteSpace(row.GetValueOrDefault("ShowInSales", string.Empty)) ? "نعم" : row.GetValueOrDefault("ShowInSales", string.Empty).Trim(),
                DefaultPrinter = row.GetValueOrDefault("DefaultPrinter", string.Empty).Trim(),
                Notes = row.GetValueOrDefault("Notes", string.Empty).Trim(),
                AddedDate = DateTime.Today.ToString("yyyy-MM-dd"),
                AddedTime = DateTime.Now.ToString("HH:mm:ss"),
                AddedBy = UserSessionService.CurrentUserName
            });
        }

        // Nothing is stored until every row is processed; a file with no usable rows still saves
        // the unchanged list and shows the success message.
        _service.SaveBrands(_records);
        RefreshGrid();
        MessageBox.Show("تم رفع الملف بنجاح.", "الماركات", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void PreviewTextButton_Click(object sender, RoutedEventArgs e)
    {
        // The Tag holds the text itself, which is passed unchanged to the preview window.
        var encoded = (sender as FrameworkElement)?.Tag?.ToString() ?? string.Empty;
        var window = new TextPreviewWindow("ملاحظات", encoded) { Owner = this };
        window.ShowDialog();
    }

    /// <summary>
    /// Returns the Content of the selected ComboBoxItem when it is a string; otherwise the trimmed
    /// typed text, or the fallback when that is blank, so no selection with Text "  " yields the
    /// fallback.
    /// </summary>
    private static string GetSelectedComboValue(ComboBox comboBox, string fallback)
    {
        if (comboBox.SelectedItem is ComboBoxItem item && item.Content is string content)
        {
            return content;
        }
        return string.IsNullOrWhiteSpace(comboBox.Text) ? fallback : comboBox.Text.Trim();
    }
}

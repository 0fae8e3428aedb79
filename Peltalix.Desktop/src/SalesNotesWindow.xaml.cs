/*
 * A form for adding, editing and deleting notes that each carry an Arabic and an English name,
 * stored through SalesNotesService and listed in a grid. `_editingRecord` decides whether Save
 * creates a new record or updates the one picked with a row's Edit button. After every save or
 * delete the grid is reloaded from the service, so the grid always shows the service's stored list
 * rather than local changes. ResetForm is what leaves edit mode, and Save, Refresh and Clear call
 * it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Peltalix.Desktop.Models;
using Peltalix.Desktop.Services;

namespace Peltalix.Desktop;

public partial class SalesNotesWindow : Window
{
    private readonly SalesNotesService _service = new();
    /// <summary>
    /// Null means Save builds a new record. Otherwise it holds the very object taken from a grid
    /// row's Tag, which Save changes in place before handing it back to the service.
    /// </summary>
    private SalesNoteRecord? _editingRecord;

    public SalesNotesWindow()
    {
        InitializeComponent();
        LoadData();
        ResetForm();
    }

    private void LoadData()
    {
        NotesDataGrid.ItemsSource = _service.Load();
    }

    private void ResetForm()
    {
        _editingRecord = null;
        ArabicNameTextBox.Text = string.Empty;
        EnglishNameTextBox.Text = string.Empty;
        SaveButton.Content = "حفظ";
        FormHintText.Text = "أدخل البيانات ثم اضغط حفظ.";
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        var arabicName = ArabicNameTextBox.Text.Trim();
        var englishName = EnglishNameTextBox.Text.Trim();

        if (string.IsNullOrWhiteSpace(arabicName) || string.IsNullOrWhiteSpace(englishName))
        {
            MessageBox.Show("يرجى إدخال الاسم العربي والإسم الإنجليزي.", "الملاحظات", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var now = DateTime.Now;
        // Added date, time and user are stamped only when a new record is created. Editing reuses
        // the existing object, so its original stamps are kept.
        var record = _editingRecord ?? new SalesNoteRecord
        {
            AddedDate = now.ToString("yyyy-MM-dd"),
            AddedTime = now.ToString("HH:mm:ss"),
            AddedBy = UserSessionService.CurrentUserName
        };

        record.ArabicName = arabicName;
        record.EnglishName = englishName;

        _service.Save(record);
        LoadData();
        // This runs after the save so that `_editingRecord` is cleared and the next Save creates a
        // new record instead of overwriting the one just saved.
        ResetForm();
        MessageBox.Show("تم حفظ الملاحظة بنجاح.", "الملاحظات", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void EditButton_Click(object sender, RoutedEventArgs e)
    {
        // Each row's button carries its record in Tag. A click from anything else is ignored.
        if (sender is not Button button || button.Tag is not SalesNoteRecord record)
            return;

        _editingRecord = record;
        ArabicNameTextBox.Text = record.ArabicName;
        EnglishNameTextBox.Text = record.EnglishName;
        SaveButton.Content = "تحديث";
        FormHintText.Text = "عدّل البيانات ثم اضغط تحديث.";
    }

    private void DeleteButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.Tag is not SalesNoteRecord record)
            return;

        var result = MessageBox.Show($"هل تريد حذف الملاحظة: {record.ArabicName}؟", "تأكيد الحذف", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (result != MessageBoxResult.Yes)
            return;

        _service.Delete(record.Id);
        LoadData();

        // Edit mode is left only if the deleted record is the one loaded in the form, so the form
        // does not keep pointing at a record that was deleted.
        if (_editingRecord?.Id == record.Id)
            ResetForm();
    }

    private void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        LoadData();
        ResetForm();
    }

    private void ClearButton_Click(object sender, RoutedEventArgs e)
    {
        ResetForm();
    }
}

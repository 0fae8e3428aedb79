/*
 * Edits a store in a modal dialog. It works on a copy of the given record, so the caller's object
 * stays unchanged. On save, the trimmed text box values are written into the copy, and the caller
 * reads EditedRecord after a true dialog result.
 */
using System.Windows;
using Peltalix.Desktop.Models;

namespace Peltalix.Desktop;

public partial class StoreEditorWindow : Window
{
    public StoreRecord EditedRecord { get; }

    public StoreEditorWindow(StoreRecord record)
    {
        InitializeComponent();

        // The copy is made field by field, so Cancel or closing the window leaves the passed
        // record exactly as it was.
        EditedRecord = new StoreRecord
        {
            Id = record.Id,
            Code = record.Code,
            ArabicName = record.ArabicName,
            EnglishName = record.EnglishName,
            Address = record.Address,
            Phone = record.Phone,
            AccountCode = record.AccountCode,
            AddedDate = record.AddedDate,
            AddedTime = record.AddedTime,
            AddedBy = record.AddedBy
        };

        TitleTextBlock.Text = $"تعديل المخزن - {record.ArabicName}";
        CodeTextBox.Text = EditedRecord.Code;
        ArabicNameTextBox.Text = EditedRecord.ArabicName;
        EnglishNameTextBox.Text = EditedRecord.EnglishName;
        PhoneTextBox.Text = EditedRecord.Phone;
        AddressTextBox.Text = EditedRecord.Address;
        AccountCodeTextBox.Text = EditedRecord.AccountCode;
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        // Only the Arabic name is required. If it is blank or whitespace, a warning is shown, the
        // dialog stays open and the copy is left untouched.
        if (string.IsNullOrWhiteSpace(ArabicNameTextBox.Text))
        {
            MessageBox.Show("الاسم العربي مطلوب.", "تعديل المخزن", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        EditedRecord.Code = CodeTextBox.Text.Trim();
        EditedRecord.ArabicName = ArabicNameTextBox.Text.Trim();
        EditedRecord.EnglishName = EnglishNameTextBox.Text.Trim();
        EditedRecord.Phone = PhoneTextBox.Text.Trim();
        EditedRecord.Address = AddressTextBox.Text.Trim();
        // In a window opened with ShowDialog, setting DialogResult closes it and makes ShowDialog
        // return true.
        DialogResult = true;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}

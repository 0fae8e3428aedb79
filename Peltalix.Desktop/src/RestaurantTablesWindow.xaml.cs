/*
 * Lists the stored tables in a grid beside one form that both adds and edits. Every save, delete
 * and refresh reloads the list from the service before the form is reset, so the grid, the
 * duplicate check and the suggested next number all work from the stored data. Saving checks the
 * table number and then the chair count, and stops with a warning at the first failure.
 */
using System.Windows;
using System.Windows.Controls;
using Peltalix.Desktop.Models;
using Peltalix.Desktop.Services;

namespace Peltalix.Desktop;

/// <summary>
/// Lists the restaurant hall tables that the point of sale offers, and adds, edits and deletes
/// them; the form edits one table at a time, tracked by _editingRecord.
/// </summary>
public partial class RestaurantTablesWindow : Window
{
    private readonly RestaurantTablesService _service = new();
    private readonly RestaurantOpenOrdersService _openOrdersService = new();
    /// <summary>
    /// Replaced by each LoadData call, never changed in place. Both the duplicate-number check and
    /// the suggested next number read this list.
    /// </summary>
    private List<RestaurantTableRecord> _tables = [];
    /// <summary>
    /// Null means Save creates a new record. Otherwise it holds the grid's row object, so Save
    /// writes the form's values into that same instance.
    /// </summary>
    private RestaurantTableRecord? _editingRecord;

    public RestaurantTablesWindow()
    {
        InitializeComponent();
        LoadData();
        ResetForm();
    }

    private void LoadData()
    {
        _tables = _service.Load();
        TablesDataGrid.ItemsSource = _tables;
    }

    private void ResetForm()
    {
        _editingRecord = null;
        // The number field is prefilled from the numbers already stored, so an empty form is ready
        // to save a new table.
        TableNumberTextBox.Text = LocalDataStoreService.NextCode(_tables.Select(x => x.TableNumber), 1);
        ArabicNameTextBox.Text = string.Empty;
        EnglishNameTextBox.Text = string.Empty;
        ArabicLocationTextBox.Text = string.Empty;
        EnglishLocationTextBox.Text = string.Empty;
        ChairsCountTextBox.Text = "0";
        SaveButton.Content = "حفظ";
        FormHintText.Text = "أدخل بيانات الطاولة ثم اضغط حفظ.";
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        // Digits are normalized and the text trimmed before the blank and duplicate checks, so
        // typed input compares the same way as stored numbers.
        var tableNumber = EnglishDigitsService.NormalizeDigits(TableNumberTextBox.Text).Trim();
        if (string.IsNullOrWhiteSpace(tableNumber))
        {
            MessageBox.Show("يرجى إدخال رقم الطاولة.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Two tables with one number could not be told apart on the point of sale's table buttons.
        if (_tables.Any(x => x.Id != _editingRecord?.Id && string.Equals(x.TableNumber.Trim(), tableNumber, StringComparison.OrdinalIgnoreCase)))
        {
            MessageBox.Show("رقم الطاولة مستخدم لطاولة أخرى.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The chair count must parse as a whole number of zero or more. For example, "-2" and
        // "2.5" are rejected, while "0", the form's default, is accepted.
        if (!int.TryParse(EnglishDigitsService.NormalizeDigits(ChairsCountTextBox.Text).Trim(), out var chairs) || chairs < 0)
        {
            MessageBox.Show("عدد الكراسي يجب أن يكون رقماً صحيحاً غير سالب.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var now = DateTime.Now;
        // An edit keeps the table's Id, so open orders that point at it still find it, and keeps
        // the date, time and user it was first added with.
        var record = _editingRecord ?? new RestaurantTableRecord
        {
            AddedDate = now.ToString("yyyy-MM-dd"),
            AddedTime = now.ToString("HH:mm:ss"),
            AddedBy = UserSessionService.CurrentUserName
        };
        record.TableNumber = tableNumber;
        record.ArabicName = ArabicNameTextBox.Text.Trim();
        record.EnglishName = EnglishNameTextBox.Text.Trim();
        record.ArabicLocation = ArabicLocationTextBox.Text.Trim();
        record.EnglishLocation = EnglishLocationTextBox.Text.Trim();
        record.ChairsCount = chairs;
        // The QR value is rebuilt on every save, after all other fields are assigned.
        record.QrValue = record.BuildQrValue();

        _service.Save(record);
        // The reload comes before ResetForm because the next suggested number is computed from
        // _tables, which must already include the saved table.
        LoadData();
        ResetForm();
        MessageBox.Show("تم حفظ الطاولة بنجاح.", Title, MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void EditButton_Click(object sender, RoutedEventArgs e)
    {
        // Grid row buttons carry their record in Tag. Any other sender is ignored.
        if (sender is not Button { Tag: RestaurantTableRecord record })
            return;

        // The record is not changed here. The form fields are copied back into it only when Save
        // passes validation.
        _editingRecord = record;
        TableNumberTextBox.Text = record.TableNumber;
        ArabicNameTextBox.Text = record.ArabicName;
        EnglishNameTextBox.Text = record.EnglishName;
        ArabicLocationTextBox.Text = record.ArabicLocation;
        EnglishLocationTextBox.Text = record.EnglishLocation;
        ChairsCountTextBox.Text = record.ChairsCount.ToString();
        SaveButton.Content = "تحديث";
        FormHintText.Text = "عدّل بيانات الطاولة ثم اضغط تحديث.";
    }

    private void DeleteButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: RestaurantTableRecord record })
            return;

        // A table with an open hall order must be finalized first; the order could not be
        // reopened without its table.
        if (_openOrdersService.Load().Any(x => string.Equals(x.TableId, record.Id, StringComparison.OrdinalIgnoreCase)))
        {
            MessageBox.Show("لا يمكن حذف طاولة عليها طلب مفتوح.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The confirmation names the table by its Arabic name, or by its number when that name is
        // blank.
        var name = string.IsNullOrWhiteSpace(record.ArabicName) ? record.TableNumber : record.ArabicName;
        if (MessageBox.Show($"هل تريد حذف الطاولة: {name}؟", "تأكيد الحذف", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        _service.Delete(record.Id);
        LoadData();
        // If the deleted table was open in the form, the form is cleared so a later Save cannot
        // write back the deleted record.
        if (_editingRecord?.Id == record.Id)
            ResetForm();
    }

    private void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        // Refresh also discards any unsaved edits in the form.
        LoadData();
        ResetForm();
    }

    private void ClearButton_Click(object sender, RoutedEventArgs e)
    {
        ResetForm();
    }
}

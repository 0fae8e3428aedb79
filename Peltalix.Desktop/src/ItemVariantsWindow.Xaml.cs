/*
 * A window that lists, adds, edits and deletes variant records, and opens a second window for each
 * variant's values. It shares the load, bind and Tag-lookup pattern and the _editingId
 * create-or-edit state of the values window. Renaming a variant also rewrites VariantName on each
 * of its values whose stored name differs. Deleting removes every loaded value of the variant
 * before the variant itself. After the values window closes, the grid is reloaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Peltalix.Desktop.Models;
using Peltalix.Desktop.Services;

namespace Peltalix.Desktop;

public partial class ItemVariantsWindow : Window
{
    private readonly ProductInventoryLookupService _service = new();
    /// <summary>
    /// Snapshot from the last RefreshGrid, searched by every row-button handler.
    /// </summary>
    private List<ItemVariantRecord> _records = new();
    /// <summary>
    /// Null or blank means Save creates a variant; otherwise it holds the Id being edited.
    /// </summary>
    private string? _editingId;

    public ItemVariantsWindow()
    {
        InitializeComponent();
        Loaded += (_, _) => RefreshGrid();
    }

    private void RefreshGrid()
    {
        // No sorting is applied here; rows appear in the order LoadVariants returns them.
        _records = _service.LoadVariants();
        RecordsDataGrid.ItemsSource = _records
            .Select(x => new VariantRow(x, _service.CanDeleteVariant(x.Id)))
            .ToList();
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        string arabicName = ArabicNameTextBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(arabicName))
        {
            MessageBox.Show("الاسم العربي مطلوب.", "المتغيرات", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // A blank English name falls back to the trimmed Arabic name, so both fields end up equal.
        string englishName = string.IsNullOrWhiteSpace(EnglishNameTextBox.Text) ? arabicName : EnglishNameTextBox.Text.Trim();
        ItemVariantRecord? record;
        if (string.IsNullOrWhiteSpace(_editingId))
        {
            // New variants get a GUID id, the service's next code and audit fields. No values
            // exist yet, so there is nothing to sync.
            record = new ItemVariantRecord
            {
                Id = Guid.NewGuid().ToString("N"),
                Code = _service.NextVariantCode(),
                ArabicName = arabicName,
                EnglishName = englishName,
                AddedDate = DateTime.Today.ToString("yyyy-MM-dd"),
                AddedTime = DateTime.Now.ToString("HH:mm:ss"),
                AddedBy = UserSessionService.CurrentUserName
            };
        }
        else
        {
            // The cache is tried first, then a fresh load. A miss on both warns, refreshes and
            // aborts without saving.
            record = _records.FirstOrDefault(x => x.Id == _editingId) ?? _service.LoadVariants()
                .FirstOrDefault(x => x.Id == _editingId);
            if (record is null)
            {
                MessageBox.Show(
                    "تعذر العثور على المتغير المطلوب تعديله. تم تحديث البيانات، حاول مرة أخرى.",
                    "المتغيرات", MessageBoxButton.OK, MessageBoxImage.Warning);
                RefreshGrid();
                return;
            }

            record.ArabicName = arabicName;
            record.EnglishName = englishName;

            // مزامنة اسم المتغير في كل قيمه الفرعية المسجّلة مع الاسم العربي الجديد
            // حتى لا تظهر القيم الفرعية تحت اسم قديم.
            List<ItemVariantValueRecord> subValues = _service.LoadVariantValues(record.Id);
            // Only values whose VariantName differs under ordinal comparison are saved. For
            // example, stored "Size" and new "size" differ, so that value is rewritten.
            foreach (ItemVariantValueRecord subValue in subValues)
            {
                if (string.Equals(subValue.VariantName, arabicName, StringComparison.Ordinal))
                {
                    continue;
                }

                subValue.VariantName = arabicName;
                // These value saves happen before SaveVariant below, each as a separate service
                // call.
                _service.SaveVariantValue(subValue);
            }
        }

        // Saves the variant after its values are synced. ClearForm then returns the form to create
        // mode.
        _service.SaveVariant(record);
        ClearForm();
        RefreshGrid();
        MessageBox.Show("تم حفظ المتغير بنجاح.", "المتغيرات", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void EditButton_Click(object sender, RoutedEventArgs e)
    {
        string? id = (sender as FrameworkElement)?.Tag?.ToString();
        ItemVariantRecord? record = _records.FirstOrDefault(x => x.Id == id);
        if (record is null)
        {
            return;
        }

        _editingId = record.Id;
        ArabicNameTextBox.Text = record.ArabicName;
        EnglishNameTextBox.Text = record.EnglishName;
        MainTabControl.SelectedIndex = 0;
    }

    private void DeleteButton_Click(object sender, RoutedEventArgs e)
    {
        string? id = (sender as FrameworkElement)?.Tag?.ToString();
        ItemVariantRecord? record = _records.FirstOrDefault(x => x.Id == id);
        if (record is null)
        {
            return;
        }

        // This click-time check, not the row's cached flag, decides whether deletion may go ahead.
        if (!_service.CanDeleteVariant(record.Id))
        {
            MessageBox.Show(
                "لا يمكن حذف المتغير لأنه مستخدم أو عليه حركة.",
                "المتغيرات", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (MessageBox.Show("هل أنت متأكد من الحذف؟", "تأكيد الحذف",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        // The variant's values are deleted one at a time before DeleteVariant, so none is left
        // referring to the removed variant id.
        foreach (ItemVariantValueRecord value in _service.LoadVariantValues(record.Id))
        {
            _service.DeleteVariantValue(value);
        }

        _service.DeleteVariant(record);
        RefreshGrid();
    }

    private void SubVariantsButton_Click(object sender, RoutedEventArgs e)
    {
        string? id = (sender as FrameworkElement)?.Tag?.ToString();
        ItemVariantRecord? record = _records.FirstOrDefault(x => x.Id == id);
        if (record is null)
        {
            return;
        }

        // The values window is modal and owned by this window. ShowDialog blocks until it closes,
        // and the refresh then picks up changed data and delete flags.
        var window = new ItemVariantValuesWindow(record)
        {
            Owner = this
        };
        window.ShowDialog();
        RefreshGrid();
    }

    private void DetailsButton_Click(object sender, RoutedEventArgs e)
    {
        string? id = (sender as FrameworkElement)?.Tag?.ToString();
        ItemVariantRecord? record = _records.FirstOrDefault(x => x.Id == id);
        if (record is null)
        {
            return;
        }

        // The details text shows the added date, time and user, one per line.
        string body = $"تاريخ الإضافة: {record.AddedDate}\nالوقت: {record.AddedTime}\nالمستخدم: {record.AddedBy}";
        var window = new TextPreviewWindow("تفاصيل المتغير", body) { Owner = this };
        window.ShowDialog();
    }

    private void ClearForm()
    {
        _editingId = null;
        ArabicNameTextBox.Clear();
        EnglishNameTextBox.Clear();
    }

    /// <summary>
    /// Grid row copy of a variant record: four fields are copied once, plus the delete flag
    /// computed in RefreshGrid.
    /// </summary>
    public sealed class VariantRow
    {
        public string Id { get; set; } = string.Empty;
        public string Code { get; set; } = string.Empty;
        public string ArabicName { get; set; } = string.Empty;
        public string EnglishName { get; set; } = string.Empty;
        public bool CanDelete { get; set; }

        public VariantRow(ItemVariantRecord source, bool canDelete)
        {
            Id = source.Id;
            Code = source.Code;
            ArabicName = source.ArabicName;
            EnglishName = source.EnglishName;
            CanDelete = canDelete;
        }
    }
}

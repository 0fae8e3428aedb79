/*
 * A window that lists, adds, edits and deletes the value records of the one variant passed to its
 * constructor. RefreshGrid reloads those values from the service into _records and binds a row
 * projection, with a per-row delete flag, to the grid. The row buttons carry a record id in Tag
 * and resolve it against _records, so every change ends with RefreshGrid. _editingId holds the
 * mode state: EditButton_Click sets it, SaveButton_Click updates that record when it is set and
 * creates a new one when it is blank, and ClearForm resets it after each save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Peltalix.Desktop.Models;
using Peltalix.Desktop.Services;

namespace Peltalix.Desktop;

public partial class ItemVariantValuesWindow : Window
{
    private readonly ProductInventoryLookupService _service = new();
    /// <summary>
    /// Parent variant: its Id selects which values are loaded and numbered, and its ArabicName is
    /// copied into each value's VariantName.
    /// </summary>
    private readonly ItemVariantRecord _variant;
    /// <summary>
    /// Snapshot from the last RefreshGrid; all row-button lookups search this list, so it must
    /// match what the grid shows.
    /// </summary>
    private List<ItemVariantValueRecord> _records = new();
    /// <summary>
    /// Null or blank means Save creates a record; otherwise it holds the Id of the record being
    /// edited.
    /// </summary>
    private string? _editingId;

    public ItemVariantValuesWindow(ItemVariantRecord variant)
    {
        _variant = variant;
        InitializeComponent();
        // Title and grid are filled on Loaded, after InitializeComponent has created the named
        // controls.
        Loaded += (_, _) =>
        {
            TitleTextBlock.Text = "المتغيرات الفرعية - " + _variant.ArabicName;
            RefreshGrid();
        };
    }

    private void RefreshGrid()
    {
        // Code is a string, so the order is textual: for example "10" sorts before "9".
        _records = _service.LoadVariantValues(_variant.Id).OrderBy(x => x.Code).ToList();
        // CanDeleteVariantValue is asked once per record at refresh time, so a row's flag can go
        // stale until the next refresh.
        RecordsDataGrid.ItemsSource = _records
            .Select(x => new VariantValueRow(x, _service.CanDeleteVariantValue(x.Id)))
            .ToList();
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        string arabicName = ArabicNameTextBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(arabicName))
        {
            MessageBox.Show("الاسم العربي مطلوب.", "المتغيرات الفرعية", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // A blank English name falls back to the trimmed Arabic one; for example Arabic "  Red "
        // with no English name stores "Red" in both.
        string englishName = string.IsNullOrWhiteSpace(EnglishNameTextBox.Text) ? arabicName : EnglishNameTextBox.Text.Trim();
        ItemVariantValueRecord? record;
        if (string.IsNullOrWhiteSpace(_editingId))
        {
            // New records get a 32-hex-digit GUID ("N" format), the service's next code for this
            // variant, and the current date, time and user.
            record = new ItemVariantValueRecord
            {
                Id = Guid.NewGuid().ToString("N"),
                Code = _service.NextVariantValueCode(_variant.Id),
                VariantId = _variant.Id,
                VariantName = _variant.ArabicName,
                ArabicName = arabicName,
                EnglishName = englishName,
                AddedDate = DateTime.Today.ToString("yyyy-MM-dd"),
                AddedTime = DateTime.Now.ToString("HH:mm:ss"),
                AddedBy = UserSessionService.CurrentUserName
            };
        }
        else
        {
            // The cached list is tried first, then a fresh load. If both miss, the user is warned
            // and the grid reloads, leaving _editingId unchanged.
            record = _records.FirstOrDefault(x => x.Id == _editingId)
                     ?? _service.LoadVariantValues(_variant.Id).FirstOrDefault(x => x.Id == _editingId);
            if (record is null)
            {
                MessageBox.Show(
                    "تعذر العثور على المتغير الفرعي المطلوب تعديله. تم تحديث البيانات، حاول مرة أخرى.",
                    "المتغيرات الفرعية", MessageBoxButton.OK, MessageBoxImage.Warning);
                RefreshGrid();
                return;
            }

            // Only the names and VariantName change; Id, Code and the added-date, time and user
            // fields keep their stored values.
            record.ArabicName = arabicName;
            record.EnglishName = englishName;
            record.VariantName = _variant.ArabicName;
        }

        _service.SaveVariantValue(record);
        // ClearForm runs before RefreshGrid so the next save starts in create mode.
        ClearForm();
        RefreshGrid();
        MessageBox.Show("تم حفظ المتغير الفرعي بنجاح.", "المتغيرات الفرعية", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void EditButton_Click(object sender, RoutedEventArgs e)
    {
        // Without a Tag the id is null, nothing matches, and the handler returns silently.
        string? id = (sender as FrameworkElement)?.Tag?.ToString();
        ItemVariantValueRecord? record = _records.FirstOrDefault(x => x.Id == id);
        if (record is null)
        {
            return;
        }

        _editingId = record.Id;
        ArabicNameTextBox.Text = record.ArabicName;
        EnglishNameTextBox.Text = record.EnglishName;
        // Edit mode also switches MainTabControl to its first tab.
        MainTabControl.SelectedIndex = 0;
    }

    private void DeleteButton_Click(object sender, RoutedEventArgs e)
    {
        string? id = (sender as FrameworkElement)?.Tag?.ToString();
        ItemVariantValueRecord? record = _records.FirstOrDefault(x => x.Id == id);
        if (record is null)
        {
            return;
        }

        // Deletability is checked again at click time instead of trusting the row's cached
        // CanDelete flag.
        if (!_service.CanDeleteVariantValue(record.Id))
        {
            MessageBox.Show(
                "لا يمكن حذف المتغير الفرعي لأنه مستخدم أو عليه حركة.",
                "المتغيرات الفرعية", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (MessageBox.Show("هل أنت متأكد من الحذف؟", "تأكيد الحذف",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        _service.DeleteVariantValue(record);
        RefreshGrid();
    }

    private void DetailsButton_Click(object sender, RoutedEventArgs e)
    {
        string? id = (sender as FrameworkElement)?.Tag?.ToString();
        ItemVariantValueRecord? record = _records.FirstOrDefault(x => x.Id == id);
        if (record is null)
        {
            return;
        }

        // The details text shows the three audit fields, one per line.
        string body = $"تاريخ الإضافة: {record.AddedDate}\nالوقت: {record.AddedTime}\nالمستخدم: {record.AddedBy}";
        var window = new TextPreviewWindow("تفاصيل المتغير الفرعي", body) { Owner = this };
        window.ShowDialog();
    }

    private void ClearForm()
    {
        _editingId = null;
        ArabicNameTextBox.Clear();
        EnglishNameTextBox.Clear();
    }

    /// <summary>
    /// Grid row copy of a value record: four fields are copied once, plus the delete flag computed
    /// in RefreshGrid, so editing a row does not touch the record.
    /// </summary>
    public sealed class VariantValueRow
    {
        public string Id { get; set; } = string.Empty;
        public string Code { get; set; } = string.Empty;
        public string ArabicName { get; set; } = string.Empty;
        public string EnglishName { get; set; } = string.Empty;
        public bool CanDelete { get; set; }

        public VariantValueRow(ItemVariantValueRecord source, bool canDelete)
        {
            Id = source.Id;
            Code = source.Code;
            ArabicName = source.ArabicName;
            EnglishName = source.EnglishName;
            CanDelete = canDelete;
        }
    }
}

/*
 * Manages product groups in one window: it loads every group from the lookup service and shows
 * them in a grid, a parent picker and a tree. The single form either adds a group or updates the
 * one chosen with Edit, depending on whether an editing id is set. Save, delete and CSV import
 * each change the shared in-memory list, write the whole list back through the service, then call
 * RefreshScreen to reload it, so the grid and tree always reflect what was stored.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Microsoft.Win32;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Peltalix.Desktop.Models;
using Peltalix.Desktop.Services;

namespace Peltalix.Desktop
{
public partial class ProductGroupsWindow : Window
{
    /// <summary>
    /// The one service behind loading, saving, printer names, code generation, the tree and the
    /// delete check.
    /// </summary>
    private readonly ProductInventoryLookupService _service = new();
    /// <summary>
    /// Replaced on every RefreshScreen; handlers change items in it and then save the list as a
    /// whole.
    /// </summary>
    private List<ProductGroupRecord> _records = [];
    /// <summary>
    /// Null means Save adds a new group; Edit sets it and ClearForm resets it.
    /// </summary>
    private string? _editingId;

    /// <summary>
    /// Cleared and refilled rather than replaced, so the XAML binding to this instance keeps
    /// working.
    /// </summary>
    public ObservableCollection<ProductGroupTreeItem> GroupTreeItems { get; } = [];

    public ProductGroupsWindow()
    {
        InitializeComponent();
        // Lets the XAML bind to GroupTreeItems on this window.
        DataContext = this;
        Loaded += ProductGroupsWindow_Loaded;
    }

    private void ProductGroupsWindow_Loaded(object sender, RoutedEventArgs e)
    {
        ShowInSalesComboBox.SelectedIndex = 0;
        PrinterComboBox.ItemsSource = _service.LoadPrinterNames();
        RefreshScreen();
    }

    private void RefreshScreen()
    {
        _records = _service.LoadGroups();
        // The grid and the combo each get their own sorted copy, ordered by SortOrder and then
        // Code; for example, two groups with SortOrder 0 appear in code order.
        RecordsDataGrid.ItemsSource = _records.OrderBy(x => x.SortOrder).ThenBy(x => x.Code).ToList();
        // The group being edited is also offered here, which is why Save checks for self or
        // descendant parents.
        ParentGroupComboBox.ItemsSource = _records.OrderBy(x => x.SortOrder).ThenBy(x => x.Code).ToList();
        GroupTreeItems.Clear();
        foreach (var item in _service.BuildGroupTree(_records))
            GroupTreeItems.Add(item);
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        var arabicName = ArabicNameTextBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(arabicName))
        {
            MessageBox.Show("الاسم العربي مطلوب.", "المجموعات", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var parent = ParentGroupComboBox.SelectedItem as ProductGroupRecord;
        // A blank or non-numeric entry leaves sortOrder at 0.
        int.TryParse(SortOrderTextBox.Text.Trim(), out var sortOrder);

        if (!string.IsNullOrWhiteSpace(_editingId))
        {
            // Updates the matching record in place; saving the whole list afterwards stores the
            // change.
            var existing = _records.First(x => x.Id == _editingId);
            // Rejects picking the group itself or one of its descendants as its parent; an empty
            // parent selection leaves the group at the top level.
            if (IsSelfOrDescendant(parent?.Id, existing.Id))
            {
                MessageBox.Show("لا يمكن ربط المجموعة بنفسها.", "المجموعات", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            existing.ArabicName = arabicName;
            // A blank English name falls back to the Arabic name.
            existing.EnglishName = string.IsNullOrWhiteSpace(EnglishNameTextBox.Text) ? arabicName : EnglishNameTextBox.Text.Trim();
            existing.ShowInSales = GetSelectedComboValue(ShowInSalesComboBox, "نعم");
            // An empty string, not null, marks a top-level group; IsSelfOrDescendant stops its
            // walk on it.
            existing.ParentGroupId = parent?.Id ?? string.Empty;
            existing.ParentGroupName = parent?.ArabicName ?? string.Empty;
            existing.Notes = NotesTextBox.Text.Trim();
            existing.ImagePath = ImagePathTextBox.Text.Trim();
            // Text is used rather than SelectedItem, so a typed printer name that is not in the
            // list is kept too.
            existing.DefaultPrinter = PrinterComboBox.Text.Trim();
            existing.SortOrder = sortOrder;
        }
        else
        {
            _records.Add(new ProductGroupRecord
            {
                Id = Guid.NewGuid().ToString("N"),
                Code = _service.NextCode(_records.Select(x => x.Code), 4),
                ArabicName = arabicName,
                EnglishName = string.IsNullOrWhiteSpace(EnglishNameTextBox.Text) ? arabicName : EnglishNameTextBox.Text.Trim(),
                ShowInSales = GetSelectedComboValue(ShowInSalesComboBox, "نعم"),
                ParentGroupId = parent?.Id ?? string.Empty,
                ParentGroupName = parent?.ArabicName ?? string.Empty,
                Notes = NotesTextBox.Text.Trim(),
                ImagePath = ImagePathTextBox.Text.Trim(),
                DefaultPrinter = PrinterComboBox.Text.Trim(),
                SortOrder = sortOrder,
                AddedDate = DateTime.Today.ToString("yyyy-MM-dd"),
                AddedTime = DateTime.Now.ToString("HH:mm:ss"),
                AddedBy = UserSessionService.CurrentUserName
            });
        }

        _service.SaveGroups(_records);
        // ClearForm resets _editingId, so the next Save adds a new group instead of updating this
        // one.
        ClearForm();
        RefreshScreen();
        MessageBox.Show("تم حفظ المجموعة بنجاح.", "المجموعات", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void EditButton_Click(object sender, RoutedEventArgs e)
    {
        // Each row's button carries the record id in its Tag; an unknown id is ignored.
        var id = (sender as FrameworkElement)?.Tag?.ToString();
        var record = _records.FirstOrDefault(x => x.Id == id);
        if (record is null)
            return;

        _editingId = record.Id;
        ArabicNameTextBox.Text = record.ArabicName;
        EnglishNameTextBox.Text = record.EnglishName;
        NotesTextBox.Text = record.Notes;
        ImagePathTextBox.Text = record.ImagePath;
        PrinterComboBox.Text = record.DefaultPrinter;
        SortOrderTextBox.Text = record.SortOrder.ToString();
        ShowInSalesComboBox.Text = record.ShowInSales;
        // The parent is found by id; a top-level group finds nothing and leaves the picker empty.
        ParentGroupComboBox.SelectedItem = _records.FirstOrDefault(x => x.Id == record.ParentGroupId);
        MainTabControl.SelectedIndex = 0;
    }

    private void DeleteButton_Click(object sender, RoutedEventArgs e)
    {
        var id = (sender as FrameworkElement)?.Tag?.ToString();
        var record = _records.FirstOrDefault(x => x.Id == id);
        if (record is null) return;

        // The service check runs before the confirmation prompt, so the user is never asked to
        // confirm a group that cannot be deleted.
        if (!_service.CanDeleteGroup(_records, record.Id))
        {
            MessageBox.Show("لا يمكن حذف المجموعة لأنها تحتوي مجموعات فرعية أو مرتبطة ببيانات أخرى أو تم استخدامها في حركة.", "المجموعات", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (MessageBox.Show("هل أنت متأكد من حذف المجموعة؟", "تأكيد الحذف", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        _records.Remove(record);
        _service.SaveGroups(_records);
        // Clears the form when the deleted group was open for editing; otherwise Save would look
        // up an id that is no longer in the list.
        if (record.Id == _editingId)
            ClearForm();
        RefreshScreen();
    }

    /// <summary>
    /// Walks up the parent chain from the candidate and returns true if it reaches groupId. With A
    /// as parent of B and B as parent of C, editing A and picking C checks C, then B, then A, and
    /// returns true. The seen set ends the walk if the stored data loops, and a missing parent ends
    /// it with false.
    /// </summary>
    private bool IsSelfOrDescendant(string? candidateId, string groupId)
    {
        var seen = new HashSet<string>();
        while (!string.IsNullOrEmpty(candidateId) && seen.Add(candidateId))
        {
            if (candidateId == groupId)
                return true;
            candidateId = _records.FirstOrDefault(x => x.Id == candidateId)?.ParentGroupId;
        }
        return false;
    }

    private void ClearForm()
    {
        _editingId = null;
        ArabicNameTextBox.Clear();
        EnglishNameTextBox.Clear();
        NotesTextBox.Clear();
        ImagePathTextBox.Clear();
        PrinterComboBox.Text = string.Empty;
        SortOrderTextBox.Clear();
        ParentGroupComboBox.SelectedItem = null;
        // Clears any typed text as well as the selection.
        ParentGroupComboBox.Text = string.Empty;
        ShowInSalesComboBox.SelectedIndex = 0;
    }

    private void BrowseImageButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = "Image Files|*.png;*.jpg;*.jpeg;*.webp;*.bmp" };
        if (dialog.ShowDialog() == true)
            ImagePathTextBox.Text = AppPathsService.CopyImageToImagesFolder(dialog.FileName, "product-group");
    }

    private void DownloadTemplateButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog { Filter = "CSV File|*.csv", FileName = "product-groups-template.csv" };
        if (dialog.ShowDialog() != true) return;
        // Overwrites the chosen file if it already exists.
        File.WriteAllText(dialog.FileName, _service.BuildGroupsTemplate());
        MessageBox.Show("تم تحميل القالب بنجاح.", "المجموعات", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void ImportFileButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = "CSV File|*.csv" };
        if (dialog.ShowDialog() != true) return;

        var rows = _service.ParseTemplateFile(dialog.FileName);
        foreach (var row in rows)
        {
            var arabicName = row.GetValueOrDefault("ArabicName", string.Empty).Trim();
            // Rows with no Arabic name are skipped.
            if (string.IsNullOrWhiteSpace(arabicName)) continue;
            var parentCode = row.GetValueOrDefault("ParentGroupCode", string.Empty).Trim();
            // Matches against codes already in the list, including codes generated for rows
            // imported earlier in this file; with no match the group is top-level.
            var parent = _records.FirstOrDefault(x => x.Code == parentCode);
            // A missing or non-numeric SortOrder gives 0.
            int.TryParse(row.GetValueOrDefault("SortOrder", "0"), out var sortOrder);
            _records.Add(new ProductGroupRecord
            {
                Id = Guid.NewGuid().ToString("N"),
                Code = _service.NextCode(_records.Select(x => x.Code), 4),
                ArabicName = arabicName,
                EnglishName = string.IsNullOrWhiteSpace(row.GetValueOrDefault("EnglishName", string.Empty)) ? arabicName : row.GetValueOrDefault("EnglishName", string.Empty).Trim(),
                ShowInSales = string.IsNullOrWhiteSpace(row.GetValueOrDefault("ShowInSales", string.Empty)) ? "نعم" : row.GetValueOrDefault("ShowInSales", string.Empty).Trim(),
                ParentGroupId = parent?.Id ?? string.Empty,
                ParentGroupName = parent?.ArabicName ?? string.Empty,
                Notes = row.GetValueOrDefault("Notes", string.Empty).Trim(),
                ImagePath = row.GetValueOrDefault("ImagePath", string.Empty).Trim(),
                DefaultPrinter = row.GetValueOrDefault("DefaultPrinter", string.Empty).Trim(),
                SortOrder = sortOrder,
                AddedDate = DateTime.Today.ToString("yyyy-MM-dd"),
                AddedTime = DateTime.Now.ToString("HH:mm:ss"),
                AddedBy = UserSessionService.CurrentUserName
            });
        }

        // Saved once, after all rows have been added.
        _service.SaveGroups(_records);
        RefreshScreen();
        MessageBox.Show("تم رفع الملف بنجاح.", "المجموعات", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void PreviewTextButton_Click(object sender, RoutedEventArgs e)
    {
        var text = (sender as FrameworkElement)?.Tag?.ToString() ?? string.Empty;
        // The Tag carries the full notes text; setting the owner keeps the dialog modal over this
        // window.
        var window = new TextPreviewWindow("ملاحظات", text) { Owner = this };
        window.ShowDialog();
    }

    private void PreviewImagePathButton_Click(object sender, RoutedEventArgs e)
    {
        var text = (sender as FrameworkElement)?.Tag?.ToString() ?? string.Empty;
        var window = new TextPreviewWindow("مسار الصورة", text) { Owner = this };
        window.ShowDialog();
    }

    /// <summary>
    /// Uses the selected item's string content first, then any typed text, then the fallback; with
    /// nothing selected and blank text, the fallback is returned.
    /// </summary>
    private static string GetSelectedComboValue(ComboBox comboBox, string fallback)
        => comboBox.SelectedItem is ComboBoxItem { Content: string value }
            ? value
            : string.IsNullOrWhiteSpace(comboBox.Text) ? fallback : comboBox.Text.Trim();
}
}

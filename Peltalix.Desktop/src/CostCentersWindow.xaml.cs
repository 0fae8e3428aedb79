/*
 * Manages a tree of cost centers. It loads the records from CostCentersService into _items and
 * builds the bound tree and three combo boxes from them. Add, edit and delete each pass _items to
 * the service and then call RefreshScreen, which reloads from the service, refills every control,
 * clears input and hides the overlay panels. Edit and delete are panels shown over the window
 * behind a backdrop, and opening one hides the other.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using Peltalix.Desktop.Models;
using Peltalix.Desktop.Services;

namespace Peltalix.Desktop;

public partial class CostCentersWindow : Window
{
    private readonly CostCentersService _service = new();
    /// <summary>
    /// Records from the last Load. The delete prompt counts children from this list, and the Excel
    /// export writes it out.
    /// </summary>
    private List<CostCenterRecord> _items = [];

    public CostCentersWindow()
    {
        InitializeComponent();
        // Binding to the window itself lets the XAML reach TreeItems.
        DataContext = this;
        Loaded += CostCentersWindow_Loaded;
    }

    /// <summary>
    /// The collection is get-only and filled in place, so the tree binding sees changes through
    /// collection notifications.
    /// </summary>
    public ObservableCollection<CostCenterTreeItem> TreeItems { get; } = [];

    private void CostCentersWindow_Loaded(object sender, RoutedEventArgs e)
    {
        RefreshScreen();
    }

    private void RefreshScreen()
    {
        // This must run first, because every Fill method below reads _items.
        _items = _service.Load();
        FillTree();
        FillParentCombo();
        FillEditCombo();
        FillDeleteCombo();
        ClearEntry();
        // Calls the close handler directly to collapse the backdrop and both panels after every
        // refresh.
        CloseDialogsButton_Click(this, new RoutedEventArgs());
    }

    private void FillTree()
    {
        TreeItems.Clear();
        foreach (CostCenterTreeItem item in _service.BuildTree(_items))
        {
            TreeItems.Add(item);
        }
    }

    /// <summary>
    /// Each combo is given a fresh list, and its selection and typed text are cleared so that no
    /// stale choice survives a refresh.
    /// </summary>
    private void FillParentCombo()
    {
        ParentCostCenterComboBox.ItemsSource = _service.GetAll(_items);
        ParentCostCenterComboBox.SelectedItem = null;
        ParentCostCenterComboBox.Text = string.Empty;
    }

    private void FillEditCombo()
    {
        EditCostCenterComboBox.ItemsSource = _service.GetAll(_items);
        EditCostCenterComboBox.SelectedItem = null;
        EditCostCenterComboBox.Text = string.Empty;
        EditArabicNameTextBox.Clear();
        EditEnglishNameTextBox.Clear();
    }

    private void FillDeleteCombo()
    {
        DeleteCostCenterComboBox.ItemsSource = _service.GetAll(_items);
        DeleteCostCenterComboBox.SelectedItem = null;
        DeleteCostCenterComboBox.Text = string.Empty;
        DeletePromptTextBlock.Text = string.Empty;
    }

    private void ClearEntry()
    {
        ArabicNameTextBox.Clear();
        EnglishNameTextBox.Clear();
        ParentCostCenterComboBox.SelectedItem = null;
        ParentCostCenterComboBox.Text = string.Empty;
    }

    /// <summary>
    /// The Arabic name is required, and the English name falls back to it. If no parent is chosen,
    /// SelectedValue is null and a null parent id is passed.
    /// </summary>
    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        string arabicName = ArabicNameTextBox.Text.Trim();
        string englishName = EnglishNameTextBox.Text.Trim();

        if (string.IsNullOrWhiteSpace(arabicName))
        {
            MessageBox.Show("أدخل الإسم العربي أولاً.", "مراكز التكلفة", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (string.IsNullOrWhiteSpace(englishName))
        {
            englishName = arabicName;
        }

        _service.Add(_items, arabicName, englishName, ParentCostCenterComboBox.SelectedValue?.ToString());
        RefreshScreen();
        MessageBox.Show("تم حفظ مركز التكلفة بنجاح.", "مراكز التكلفة", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        RefreshScreen();
    }

    private void EditButton_Click(object sender, RoutedEventArgs e)
    {
        OverlayBackdrop.Visibility = Visibility.Visible;
        EditDialog.Visibility = Visibility.Visible;
        DeleteDialog.Visibility = Visibility.Collapsed;
        // Refilled on every open, so a previous selection and the name boxes start empty.
        FillEditCombo();
    }

    private void DeleteButton_Click(object sender, RoutedEventArgs e)
    {
        OverlayBackdrop.Visibility = Visibility.Visible;
        DeleteDialog.Visibility = Visibility.Visible;
        EditDialog.Visibility = Visibility.Collapsed;
        FillDeleteCombo();
    }

    private void CloseDialogsButton_Click(object sender, RoutedEventArgs e)
    {
        OverlayBackdrop.Visibility = Visibility.Collapsed;
        EditDialog.Visibility = Visibility.Collapsed;
        DeleteDialog.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Copies the names of the chosen record into the edit boxes. When the selection becomes null,
    /// as it does when the combo is refilled, the boxes are emptied.
    /// </summary>
    private void EditCostCenterComboBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (EditCostCenterComboBox.SelectedItem is not CostCenterRecord row)
        {
            EditArabicNameTextBox.Clear();
            EditEnglishNameTextBox.Clear();
            return;
        }

        EditArabicNameTextBox.Text = row.ArabicName;
        EditEnglishNameTextBox.Text = row.EnglishName;
    }

    /// <summary>
    /// Only the two names change. The record is identified by its Id, and its parent is not edited
    /// here.
    /// </summary>
    private void SaveEditButton_Click(object sender, RoutedEventArgs e)
    {
        if (EditCostCenterComboBox.SelectedItem is not CostCenterRecord selectedRow)
        {
            MessageBox.Show("اختر مركز التكلفة الذي تريد تعديله.", "مراكز التكلفة", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        string arabicName = EditArabicNameTextBox.Text.Trim();
        string englishName = EditEnglishNameTextBox.Text.Trim();

        if (string.IsNullOrWhiteSpace(arabicName))
        {
            MessageBox.Show("الإسم العربي مطلوب.", "مراكز التكلفة", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (string.IsNullOrWhiteSpace(englishName))
        {
            englishName = arabicName;
        }

        _service.Update(_items, selectedRow.Id, arabicName, englishName);
        RefreshScreen();
        MessageBox.Show("تم حفظ التعديل بنجاح.", "مراكز التكلفة", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void DeleteCostCenterComboBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        object selectedItem = DeleteCostCenterComboBox.SelectedItem;
        if (selectedItem is not CostCenterRecord row)
        {
            DeletePromptTextBlock.Text = string.Empty;
            return;
        }

        // Counts only direct children (ParentId equal to this Id). For example, a center with two
        // children that each have one child shows 2.
        int childrenCount = _items.Count(x => x.ParentId == row.Id);
        DeletePromptTextBlock.Text = childrenCount > 0
            ? $"هل تريد حذف ({row.ArabicName})؟ سيتم حذف {childrenCount} فرع/فروع تابعة له أيضًا."
            : $"هل تريد حذف ({row.ArabicName})؟";
    }

    private void ConfirmDeleteButton_Click(object sender, RoutedEventArgs e)
    {
        if (DeleteCostCenterComboBox.SelectedItem is not CostCenterRecord selectedRow)
        {
            MessageBox.Show("اختر مركز التكلفة الذي تريد حذفه.", "مراكز التكلفة", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Removes the record through DeleteWithChildren, then reloads, which also closes the
        // delete panel.
        _service.DeleteWithChildren(_items, selectedRow.Id);
        RefreshScreen();
        MessageBox.Show("تم حذف مركز التكلفة بنجاح.", "مراكز التكلفة", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void ExportExcelButton_Click(object sender, RoutedEventArgs e)
    {
        // Exports the loaded records in list order as three columns of code, Arabic name and
        // English name, with a null English name written as an empty string.
        ExcelExportService.Export(
            new[] { "الكود", "الاسم العربي", "الاسم الإنجليزي" },
            _items.Select(r => new[] { r.Code, r.ArabicName, r.EnglishName ?? string.Empty }),
            "مراكز التكلفة",
            "cost-centers");
    }
}

/*
 * Loads measurement unit records from ProductInventoryLookupService into _records, shows them in a
 * grid, and changes them through form saves, row deletes and CSV imports. Each change edits
 * _records in place, writes the whole list back through SaveUnits, then calls RefreshGrid to
 * reload it, so the grid shows the list as it was just saved. _editingId decides whether a save
 * adds a new record or updates the one picked with an Edit button. Row buttons carry the record
 * Id, or the note text, in their Tag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Peltalix.Desktop.Models;
using Peltalix.Desktop.Services;

namespace Peltalix.Desktop
{
    public partial class MeasurementUnitsWindow : Window
    {
        /// <summary>
        /// Service used to load and save units, generate codes, check deletes and build or parse
        /// the CSV template.
        /// </summary>
        private readonly ProductInventoryLookupService _service = new();
        /// <summary>
        /// In-memory list the grid is bound to; RefreshGrid replaces it, so references taken from
        /// the old list go stale after a reload.
        /// </summary>
        private List<MeasurementUnitRecord> _records = new();
        /// <summary>
        /// Id of the record loaded into the form; null or blank means the next save creates a new
        /// record.
        /// </summary>
        private string? _editingId;

        public MeasurementUnitsWindow()
        {
            InitializeComponent();
            Loaded += MeasurementUnitsWindow_Loaded;
        }

        private void MeasurementUnitsWindow_Loaded(object sender, RoutedEventArgs e)
        {
            RefreshGrid();
        }

        private void RefreshGrid()
        {
            // Reloads from the service and reassigns ItemsSource; a plain List raises no change
            // notifications, so adding to or removing from it alone would not update the grid.
            _records = _service.LoadUnits();
            RecordsDataGrid.ItemsSource = _records;
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            var arabicName = ArabicNameTextBox.Text.Trim();
            // A blank English name falls back to the Arabic one: Arabic "kg" with an empty English
            // box stores "kg" in both.
            var englishName = string.IsNullOrWhiteSpace(EnglishNameTextBox.Text) ? arabicName : EnglishNameTextBox.Text.Trim();

            if (string.IsNullOrWhiteSpace(arabicName))
            {
                MessageBox.Show("الاسم العربي مطلوب.", "وحدات القياس", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Add mode: the record gets a Guid in "N" format (32 hex digits, no hyphens) and a
            // code from NextCode, given the existing codes and 4.
            if (string.IsNullOrWhiteSpace(_editingId))
            {
                _records.Add(new MeasurementUnitRecord
                {
                    Id = Guid.NewGuid().ToString("N"),
                    Code = _service.NextCode(_records.Select(x => x.Code), 4),
                    ArabicName = arabicName,
                    EnglishName = englishName,
                    ElectronicInvoiceCode = InvoiceCodeTextBox.Text.Trim(),
                    Notes = NotesTextBox.Text.Trim(),
                    AddedDate = DateTime.Today.ToString("yyyy-MM-dd"),
                    AddedTime = DateTime.Now.ToString("HH:mm:ss"),
                    AddedBy = UserSessionService.CurrentUserName
                });
            }
            else
            {
                // Update mode changes only the editable fields; Code and the added date, time and
                // user stay as they were.
                var target = _records.First(x => x.Id == _editingId);
                target.ArabicName = arabicName;
                target.EnglishName = englishName;
                target.ElectronicInvoiceCode = InvoiceCodeTextBox.Text.Trim();
                target.Notes = NotesTextBox.Text.Trim();
            }

            // Save must come before RefreshGrid, which reloads from the service and would discard
            // unsaved changes to _records.
            _service.SaveUnits(_records);
            ClearForm();
            RefreshGrid();
            MessageBox.Show("تم حفظ وحدة القياس بنجاح.", "وحدات القياس", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void EditButton_Click(object sender, RoutedEventArgs e)
        {
            // The clicked button's Tag holds the record Id; a missing Tag or an unknown Id makes
            // the click do nothing.
            var id = (sender as FrameworkElement)?.Tag?.ToString();
            var item = _records.FirstOrDefault(x => x.Id == id);
            if (item == null) return;
            _editingId = item.Id;
            ArabicNameTextBox.Text = item.ArabicName;
            EnglishNameTextBox.Text = item.EnglishName;
            InvoiceCodeTextBox.Text = item.ElectronicInvoiceCode;
            NotesTextBox.Text = item.Notes;
            MainTabControl.SelectedIndex = 0;
        }

        private void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            var id = (sender as FrameworkElement)?.Tag?.ToString();
            var item = _records.FirstOrDefault(x => x.Id == id);
            if (item == null) return;
            // The service decides whether the unit is still referenced; if it is, a warning is
            // shown and the record is kept.
            if (!_service.CanDeleteUnit(item.Id))
            {
                MessageBox.Show("لا يمكن حذف وحدة القياس لأنها مرتبطة ببيانات أخرى أو تم استخدامها في حركة.", "وحدات القياس", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var result = MessageBox.Show("هل أنت متأكد من حذف وحدة القياس؟", "تأكيد الحذف", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (result != MessageBoxResult.Yes) return;

            _records.Remove(item);
            // If the deleted record is loaded in the form, the form is cleared so a later save
            // does not look up the removed Id.
            if (_editingId == item.Id) ClearForm();
            _service.SaveUnits(_records);
            RefreshGrid();
        }

        /// <summary>
        /// Returns the form to add mode and empties all four inputs.
        /// </summary>
        private void ClearForm()
        {
            _editingId = null;
            ArabicNameTextBox.Clear();
            EnglishNameTextBox.Clear();
            InvoiceCodeTextBox.Clear();
            NotesTextBox.Clear();
        }

        private void DownloadTemplateButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new SaveFileDialog { Filter = "CSV File|*.csv", FileName = "measurement-units-template.csv" };
            if (dialog.ShowDialog() != true) return;
            // Writes the template text from the service to the chosen file, replacing any existing
            // content.
            File.WriteAllText(dialog.FileName, _service.BuildUnitsTemplate());
            MessageBox.Show("تم تحميل القالب بنجاح.", "وحدات القياس", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void ImportFileButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog { Filter = "CSV File|*.csv" };
            if (dialog.ShowDialog() != true) return;

            // Each row is a dictionary keyed by column name; a missing column reads as an empty
            // string.
            var importedRows = _service.ParseTemplateFile(dialog.FileName);
            foreach (var row in importedRows)
            {
                var arabicName = row.GetValueOrDefault("ArabicName", string.Empty).Trim();
                // Rows without an Arabic name are skipped without any message.
                if (string.IsNullOrWhiteSpace(arabicName)) continue;
                // Every kept row is added as a new record without being matched against existing
                // ones; NextCode sees _records including the rows added earlier in this loop.
                _records.Add(new MeasurementUnitRecord
                {
                    Id = Guid.NewGuid().ToString("N"),
                    Code = _service.NextCode(_records.Select(x => x.Code), 4),
                    ArabicName = arabicName,
                    EnglishName = string.IsNullOrWhiteSpace(row.GetValueOrDefault("EnglishName", string.Empty)) ? arabicName : row.GetValueOrDefault("EnglishName", string.Empty).Trim(),
                    ElectronicInvoiceCode = row.GetValueOrDefault("ElectronicInvoiceCode", string.Empty).Trim(),
                    Notes = row.GetValueOrDefault("Notes", string.Empty).Trim(),
                    AddedDate = DateTime.Today.ToString("yyyy-MM-dd"),
                    AddedTime = DateTime.Now.ToString("HH:mm:ss"),
                    AddedBy = UserSessionService.CurrentUserName
                });
            }

            // The list is saved once, after all rows have been added.
            _service.SaveUnits(_records);
            RefreshGrid();
            MessageBox.Show("تم رفع الملف بنجاح.", "وحدات القياس", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void PreviewTextButton_Click(object sender, RoutedEventArgs e)
        {
            // The Tag holds the note text; a null Tag is previewed as an empty string.
            var note = (sender as FrameworkElement)?.Tag?.ToString() ?? string.Empty;
            var window = new TextPreviewWindow("ملاحظات", note);
            window.Owner = this;
            window.ShowDialog();
        }

        private void DetailsButton_Click(object sender, RoutedEventArgs e)
        {
            var id = (sender as FrameworkElement)?.Tag?.ToString();
            var item = _records.FirstOrDefault(x => x.Id == id);
            if (item == null) return;
            var details = new List<(string, string)>
            {
                ("تاريخ الإضافة", item.AddedDate), ("الوقت", item.AddedTime), ("المستخدم", item.AddedBy)
            };
            var window = new ItemDetailsWindow($"وحدة القياس - {item.ArabicName}", details);
            window.Owner = this;
            window.ShowDialog();
        }
    }
}

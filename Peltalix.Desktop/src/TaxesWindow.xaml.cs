/*
 * Manages tax records in one window: a grid loaded from TaxesService, a form for adding, per-row
 * edit and delete buttons, and an Excel export. _records holds the list from the last load. Each
 * change goes through the service and then calls RefreshGrid, which reloads the list and rebuilds
 * the grid so that lookups and export match what is shown. Row buttons carry a record id in Tag,
 * which is resolved against _records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Peltalix.Desktop.Models;
using Peltalix.Desktop.Services;

namespace Peltalix.Desktop
{
    public partial class TaxesWindow : Window
    {
        private readonly TaxesService _service = new();
        /// <summary>
        /// Row button lookups and the export read this list, so it must be reloaded after every
        /// add, edit or delete.
        /// </summary>
        private List<TaxRecord> _records = new();

        public TaxesWindow()
        {
            InitializeComponent();
            Loaded += TaxesWindow_Loaded;
        }

        private void TaxesWindow_Loaded(object sender, RoutedEventArgs e)
        {
            TaxTypeComboBox.SelectedIndex = 0;
            RefreshGrid();
        }

        private void RefreshGrid()
        {
            // The whole list is reloaded rather than patched, so CanDelete and the display values
            // come from the service's current data.
            _records = _service.LoadTaxes();

            // Each record becomes a flat row; DisplayRate passes the "0.##" pattern, which as a
            // .NET format keeps at most two decimals, e.g. 14.50 shows as 14.5.
            TaxesDataGrid.ItemsSource = _records.Select(r => new TaxRowViewModel
            {
                Id = r.Id,
                ArabicName = r.ArabicName,
                EnglishName = r.EnglishName,
                TaxType = r.TaxType,
                Rate = r.Rate,
                DisplayRate = EnglishDigitsService.FormatDecimal(r.Rate, "0.##"),
                MainElectronicInvoiceCode = r.MainElectronicInvoiceCode,
                SubElectronicInvoiceCode = r.SubElectronicInvoiceCode,
                AccountCode = r.AccountCode,
                CanDelete = _service.CanDeleteTax(r)
            }).ToList();
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            var arabic = ArabicNameTextBox.Text.Trim();
            // A blank English name takes the trimmed Arabic name, so entering only an Arabic name
            // stores it in both fields.
            var english = string.IsNullOrWhiteSpace(EnglishNameTextBox.Text) ? arabic : EnglishNameTextBox.Text.Trim();
            // Takes the text of the selected ComboBoxItem; with no selection it falls back to a
            // fixed default type.
            var type = (TaxTypeComboBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "نسبة";

            if (string.IsNullOrWhiteSpace(arabic))
            {
                MessageBox.Show("الاسم العربي مطلوب.", "الضرائب", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The rate and codes go through as raw text, so any parsing or validation of them
            // happens in the service.
            _service.AddTax(
                arabic,
                english,
                type,
                RateTextBox.Text,
                MainCodeTextBox.Text,
                SubCodeTextBox.Text);

            ClearForm();
            RefreshGrid();
            // Switches to the first tab after reloading so the new row shows in the grid.
            MainTabControl.SelectedIndex = 0;

            MessageBox.Show("تم حفظ الضريبة بنجاح.", "الضرائب", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            ClearForm();
            RefreshGrid();
        }

        private void InlineEditTax_Click(object sender, RoutedEventArgs e)
        {
            // Handles only senders whose Tag is a string id; any other sender is ignored.
            if (sender is not FrameworkElement { Tag: string id })
                return;

            // An id that is no longer in _records returns silently without opening anything.
            var tax = _records.FirstOrDefault(r => r.Id == id);
            if (tax is null)
                return;

            var dialog = new TaxEditWindow(tax) { Owner = this };
            // Only a true result goes on; cancelling or closing the dialog (false or null) changes
            // nothing.
            if (dialog.ShowDialog() != true)
                return;

            _service.UpdateTax(
                dialog.SelectedTaxId,
                dialog.ArabicName,
                dialog.EnglishName,
                dialog.TaxType,
                dialog.Rate,
                dialog.MainInvoiceCode,
                dialog.SubInvoiceCode);

            RefreshGrid();
            MessageBox.Show("تم التعديل بنجاح.", "الضرائب", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void InlineDeleteTax_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement { Tag: string id })
                return;

            var tax = _records.FirstOrDefault(r => r.Id == id);
            if (tax is null)
                return;

            // Asks for confirmation with a plain Yes/No box, not TaxDeleteWindow.
            var answer = MessageBox.Show($"هل تريد حذف \"{tax.ArabicName}\"؟", "الضرائب", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (answer != MessageBoxResult.Yes)
                return;

            _service.DeleteTax(tax.Id);
            RefreshGrid();
            MessageBox.Show("تم الحذف بنجاح.", "الضرائب", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Resets the add form, with the type back on its first item.
        /// </summary>
        private void ClearForm()
        {
            ArabicNameTextBox.Clear();
            EnglishNameTextBox.Clear();
            RateTextBox.Clear();
            MainCodeTextBox.Clear();
            SubCodeTextBox.Clear();
            TaxTypeComboBox.SelectedIndex = 0;
        }

        private void ExportExcelButton_Click(object sender, RoutedEventArgs e)
        {
            // Exports _records from the last load, not the grid rows; each header lines up with
            // one position in the row arrays, and the rate uses the same pattern as the grid.
            ExcelExportService.Export(
                new[] { "الاسم العربي", "الاسم الإنجليزي", "النوع", "المعدل", "كود الفاتورة الأساسي", "كود الفاتورة الفرعي" },
                _records.Select(r => new[]
                {
                    r.ArabicName,
                    r.EnglishName,
                    r.TaxType,
                    EnglishDigitsService.FormatDecimal(r.Rate, "0.##"),
                    r.MainElectronicInvoiceCode,
                    r.SubElectronicInvoiceCode
                }),
                "الضرائب",
                "taxes");
        }
    }

    /// <summary>
    /// Row model bound to the grid; CanDelete is computed once per record in RefreshGrid rather
    /// than each time a row renders.
    /// </summary>
    public sealed class TaxRowViewModel
    {
        public string Id { get; set; } = string.Empty;
        public string ArabicName { get; set; } = string.Empty;
        public string EnglishName { get; set; } = string.Empty;
        public string TaxType { get; set; } = string.Empty;
        public decimal Rate { get; set; }
        public string DisplayRate { get; set; } = string.Empty;
        public string MainElectronicInvoiceCode { get; set; } = string.Empty;
        public string SubElectronicInvoiceCode { get; set; } = string.Empty;
        public string AccountCode { get; set; } = string.Empty;
        public bool CanDelete { get; set; }
    }
}

/*
 * Lists tax records sorted by Arabic name in a combo box so the user can pick one to delete. The
 * result goes back through SelectedTaxId and DialogResult. The list is bound once the window has
 * loaded. Each selection change updates the prompt and the id, and Yes closes with true only when
 * a record is selected.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Peltalix.Desktop.Models;

namespace Peltalix.Desktop
{
    public partial class TaxDeleteWindow : Window
    {
        private readonly List<TaxRecord> _records;

        public string? SelectedTaxId { get; private set; }

        public TaxDeleteWindow(List<TaxRecord> records)
        {
            InitializeComponent();
            // OrderBy plus ToList builds a new list, so the caller's list keeps its own order.
            _records = records.OrderBy(x => x.ArabicName).ToList();
            Loaded += TaxDeleteWindow_Loaded;
        }

        private void TaxDeleteWindow_Loaded(object sender, RoutedEventArgs e)
        {
            TaxesComboBox.ItemsSource = _records;
            // Selecting index 0 raises SelectionChanged, which fills SelectedTaxId; with no
            // records, -1 leaves nothing selected and Yes only warns.
            TaxesComboBox.SelectedIndex = _records.Count > 0 ? 0 : -1;
        }

        private void TaxesComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var tax = TaxesComboBox.SelectedItem as TaxRecord;

            // Clearing the id here stops an earlier selection's id from being returned once
            // nothing is selected.
            if (tax is null)
            {
                ConfirmationText.Text = "هل تريد حذف الضريبة؟";
                SelectedTaxId = null;
                return;
            }

            SelectedTaxId = tax.Id;
            ConfirmationText.Text = $"هل تريد حذف ({tax.ArabicName})؟";
        }

        private void YesButton_Click(object sender, RoutedEventArgs e)
        {
            // Yes is refused without a selection, so a true DialogResult always comes with a
            // selected record.
            if (TaxesComboBox.SelectedItem is not TaxRecord)
            {
                MessageBox.Show("اختر الضريبة أولاً.", "حذف ضريبة", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            DialogResult = true;
            Close();
        }

        private void NoButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}

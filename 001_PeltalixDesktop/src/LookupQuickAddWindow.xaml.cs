using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Peltalix.Desktop.Models;

namespace Peltalix.Desktop
{
    public partial class LookupQuickAddWindow : Window
    {
        public LookupQuickAddWindow(string title, string parentLabel, IEnumerable<QuickAddOption>? parentOptions = null)
        {
            InitializeComponent();
            Title = title;
            WindowTitleTextBlock.Text = title;

            if (parentOptions != null)
            {
                ParentPanel.Visibility = Visibility.Visible;
                // The leading entry with an empty Id stands for "no parent"; it is displayed with
                // the caller's label, so ParentId returns an empty string when it stays selected.
                ParentComboBox.ItemsSource = new[]
                {
                    new QuickAddOption { Id = string.Empty, Name = parentLabel }
                }.Concat(parentOptions).ToList();
                ParentComboBox.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Whitespace-only input trims to an empty string.
        /// </summary>
        public string ArabicName => ArabicNameTextBox.Text.Trim();

        public string EnglishName => EnglishNameTextBox.Text.Trim();

        /// <summary>
        /// Empty when no parent list was passed, because the combo box then has no items and no
        /// selection.
        /// </summary>
        public string ParentId => ParentComboBox.SelectedValue?.ToString() ?? string.Empty;

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(ArabicName))
            {
                MessageBox.Show("الاسم العربي مطلوب.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                ArabicNameTextBox.Focus();
                return;
            }

            // Setting DialogResult closes the window; an empty Arabic name keeps it open.
            DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}

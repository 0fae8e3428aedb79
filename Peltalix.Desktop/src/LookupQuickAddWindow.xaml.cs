/*
 * A modal dialog gathers a required Arabic name, an English name, an optional parent and, for
 * regions, a non-negative delivery value. The constructor decides which panels appear, and the
 * caller reads the trimmed names, ParentId and DeliveryValue once the dialog returns true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Peltalix.Desktop.Models;
using Peltalix.Desktop.Services;

namespace Peltalix.Desktop
{
    public partial class LookupQuickAddWindow : Window
    {
        /// <summary>
        /// A region, new or to be edited, fills the names and shows its delivery value to edit
        /// with them.
        /// </summary>
        public LookupQuickAddWindow(string title, string parentLabel, IEnumerable<QuickAddOption>? parentOptions = null, LookupRecord? region = null)
        {
            InitializeComponent();
            Title = title;
            WindowTitleTextBlock.Text = title;

            if (parentOptions != null)
            {
                ParentPanel.Visibility = Visibility.Visible;
                // A placeholder with an empty Id and parentLabel as its name goes first, so two
                // options give three items and ParentId stays empty until a real parent is picked.
                ParentComboBox.ItemsSource = new[]
                {
                    new QuickAddOption { Id = string.Empty, Name = parentLabel }
                }.Concat(parentOptions).ToList();
                ParentComboBox.SelectedIndex = 0;
            }

            if (region != null)
            {
                DeliveryValuePanel.Visibility = Visibility.Visible;
                ArabicNameTextBox.Text = region.ArabicName;
                EnglishNameTextBox.Text = region.EnglishName;
                // The "0.##" format drops trailing zeros, so 12.50 shows as 12.5 and 12 as 12.
                DeliveryValueTextBox.Text = EnglishDigitsService.FormatDecimal(region.DeliveryValue, "0.##");
            }
        }

        public string ArabicName => ArabicNameTextBox.Text.Trim();

        public string EnglishName => EnglishNameTextBox.Text.Trim();

        /// <summary>
        /// ParentComboBox.SelectedValue is null when nothing is selected, and this property turns
        /// that into an empty string.
        /// </summary>
        public string ParentId => ParentComboBox.SelectedValue?.ToString() ?? string.Empty;

        /// <summary>
        /// Set by a save with a region; a blank value is 0.
        /// </summary>
        public decimal DeliveryValue { get; private set; }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(ArabicName))
            {
                MessageBox.Show("الاسم العربي مطلوب.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                ArabicNameTextBox.Focus();
                return;
            }

            var deliveryValue = 0m;
            // Parsing runs only when the panel is visible and the text is not blank. A hidden
            // panel or a blank box leaves deliveryValue at 0. Unparsable or negative text stops
            // the save.
            if (DeliveryValuePanel.Visibility == Visibility.Visible
                && !string.IsNullOrWhiteSpace(DeliveryValueTextBox.Text)
                && (!EnglishDigitsService.TryParseDecimal(DeliveryValueTextBox.Text, out deliveryValue) || deliveryValue < 0m))
            {
                MessageBox.Show("قيمة التوصيل غير صحيحة.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                DeliveryValueTextBox.Focus();
                return;
            }

            DeliveryValue = deliveryValue;
            // Setting DialogResult closes the window; an empty Arabic name or a bad delivery value
            // keeps it open.
            DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Cancel leaves DeliveryValue unchanged.
            DialogResult = false;
        }
    }
}

using System.Windows;
using System.Windows.Controls;

namespace Peltalix.Desktop
{
    /// <summary>
    /// A number pad for touch screens. It opens on the caller's text; the first key typed replaces
    /// that text, as a selected text would be, and the back key edits it instead. Value holds the
    /// number when the pad is closed with OK.
    /// </summary>
    public partial class TouchNumberPadWindow : Window
    {
        private bool _replaceOnNextKey = true;

        public string Value { get; private set; }

        public TouchNumberPadWindow(string? startText)
        {
            InitializeComponent();
            Value = (startText ?? string.Empty).Trim();
            ValueTextBox.Text = Value;
        }

        private void DigitButton_Click(object sender, RoutedEventArgs e)
        {
            var key = (sender as Button)?.Content?.ToString() ?? string.Empty;
            var text = _replaceOnNextKey ? string.Empty : ValueTextBox.Text;
            _replaceOnNextKey = false;

            // One decimal point only, and a leading point becomes "0.".
            if (key == ".")
            {
                if (text.Contains('.')) return;
                if (text.Length == 0) text = "0";
            }

            // A lone zero is replaced by the next digit, so "0" then "5" gives "5".
            ValueTextBox.Text = text == "0" && key != "." ? key : text + key;
        }

        private void BackspaceButton_Click(object sender, RoutedEventArgs e)
        {
            _replaceOnNextKey = false;
            var text = ValueTextBox.Text;
            ValueTextBox.Text = text.Length == 0 ? text : text[..^1];
        }

        private void ClearButton_Click(object sender, RoutedEventArgs e)
        {
            _replaceOnNextKey = false;
            ValueTextBox.Text = string.Empty;
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // An emptied pad gives zero, so the caller's box is never left blank.
            Value = string.IsNullOrWhiteSpace(ValueTextBox.Text) ? "0" : ValueTextBox.Text;
            DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}

/*
 * A modal dialog that shows one item's active flag as a toggle with a coloured status label, and
 * returns the chosen flag in SelectedIsActive. The constructor sets the toggle and the property
 * from the caller's value. Save sets DialogResult to true and Cancel sets it to false, so callers
 * should trust SelectedIsActive only after ShowDialog returns true.
 */
using System.Windows;
using System.Windows.Media;

namespace Peltalix.Desktop
{
    public partial class ItemActivationWindow : Window
    {
        /// <summary>
        /// Cancel does not reset this value, so it can still hold a toggled state after the dialog
        /// is cancelled.
        /// </summary>
        public bool SelectedIsActive { get; private set; }
        
        
        public ItemActivationWindow(string itemName, bool isActive)
        {
            this.InitializeComponent();
            WindowTitleText.Text = "حالة الصنف - " + itemName;
            ActiveToggleButton.IsChecked = isActive;
            SelectedIsActive = isActive;
            UpdateStatusPresentation();
        }
        
        private void ActiveToggleButton_Checked(object sender, RoutedEventArgs e)
        {
            // IsChecked is nullable, so a null state counts as inactive.
            SelectedIsActive = ActiveToggleButton.IsChecked == true;
            UpdateStatusPresentation();
        }
        
        private void UpdateStatusPresentation()
        {
            if (SelectedIsActive)
            {
                StatusTextBlock.Text = "نشط";
                StatusTextBlock.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#31B56C"));
            }
            else
            {
                StatusTextBlock.Text = "غير نشط";
                StatusTextBlock.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#7E8A99"));
            }
        }
        
        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // The value is read again from the toggle so that the saved result matches the control
            // even if no Checked event ran.
            SelectedIsActive = ActiveToggleButton.IsChecked == true;
            this.DialogResult = true;
            this.Close();
        }
        
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }
    }
}

/*
 * Holds a group button's id, Arabic name and selection state; only the selection raises change
 * notifications, so a bound view can follow selection changes.
 */
using System.ComponentModel;

namespace Peltalix.Desktop.Models
{
    /// <summary>
    /// One group button on the point-of-sale screen; an empty Id stands for all items.
    /// </summary>
    public sealed class PosGroupButtonModel : INotifyPropertyChanged
    {
        private bool _isSelected;

        public string Id { get; set; } = string.Empty;
        public string ArabicName { get; set; } = string.Empty;

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // Returns early on an unchanged value, so setting the same state again raises no
                // event.
                if (_isSelected == value)
                {
                    return;
                }

                _isSelected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }

        /// <summary>
        /// Method form of the setter, with the same notification rule.
        /// </summary>
        public void SetSelected(bool isSelected) => IsSelected = isSelected;

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}

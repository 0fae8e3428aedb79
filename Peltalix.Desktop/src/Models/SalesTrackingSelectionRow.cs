using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Peltalix.Desktop.Models
{
    /// <summary>
    /// One available serial, operation, expiry or variant value in the sales tracking window, with
    /// the quantity picked from it. Every change is announced so the window can refresh the total.
    /// </summary>
    public sealed class SalesTrackingSelectionRow : INotifyPropertyChanged
    {
        private decimal _selectedQuantity;

        public SalesTrackingSelectionRow(SalesTrackingAvailabilityOption option)
        {
            Option = option;
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        public SalesTrackingAvailabilityOption Option { get; }
        public string DisplayValue => Option.DisplayValue;
        public string Barcode => Option.Barcode;
        public decimal AvailableQuantity => Option.AvailableQuantity;

        public decimal SelectedQuantity
        {
            get => _selectedQuantity;
            set
            {
                if (_selectedQuantity == value) return;
                _selectedQuantity = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(IsSelected));
            }
        }

        /// <summary>
        /// A serial is picked whole: ticking it picks one piece and unticking drops it.
        /// </summary>
        public bool IsSelected
        {
            get => _selectedQuantity > 0;
            set => SelectedQuantity = value ? 1m : 0m;
        }

        private void OnPropertyChanged([CallerMemberName] string propertyName = "")
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}

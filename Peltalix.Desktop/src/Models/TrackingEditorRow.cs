/*
 * Backs one editable tracking row whose setters store a value only when it differs and then raise
 * PropertyChanged for that property. All four properties share one generic SetField helper, and
 * the string setters turn null into an empty string first.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Peltalix.Desktop.Models
{
    /// <summary>
    /// One editable serial, operation-number or expiry row of the tracking windows. Every change
    /// is announced so the windows can refresh the entered total.
    /// </summary>
    public sealed class TrackingEditorRow : INotifyPropertyChanged
    {
        private string _serialNumber = string.Empty;
        private string _operationNumber = string.Empty;
        private DateTime? _expiryDate;
        private decimal _quantity;

        public event PropertyChangedEventHandler? PropertyChanged;

        public string SerialNumber
        {
            get => _serialNumber;
            // Null is stored as an empty string, so the getter never returns null, and setting
            // null over an empty value raises nothing.
            set => SetField(ref _serialNumber, value ?? string.Empty);
        }

        public string OperationNumber
        {
            get => _operationNumber;
            set => SetField(ref _operationNumber, value ?? string.Empty);
        }

        public DateTime? ExpiryDate
        {
            get => _expiryDate;
            set => SetField(ref _expiryDate, value);
        }

        public decimal Quantity
        {
            get => _quantity;
            set => SetField(ref _quantity, value);
        }

        private void SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = "")
        {
            // This is object.Equals, so value types are boxed and two null expiry dates compare
            // equal; an unchanged value raises no event.
            if (Equals(field, value)) return;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

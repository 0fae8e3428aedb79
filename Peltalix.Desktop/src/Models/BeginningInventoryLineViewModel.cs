/*
 * Backs one editable opening-stock grid row with the same item, unit and tracking fields as
 * BeginningInventoryLineRecord. Only Quantity and Cost raise PropertyChanged, and each also
 * announces Total because Total is computed from both. Every other property is a plain
 * auto-property, so a bound view is not told when it changes later.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Peltalix.Desktop.Models
{
    /// <summary>
    /// Editable opening-stock line; Total follows Quantity and Cost.
    /// </summary>
    public sealed class BeginningInventoryLineViewModel : INotifyPropertyChanged
    {
        private decimal _quantity;
        private decimal _cost;

        public string ItemId { get; set; } = string.Empty;
        public string ItemCode { get; set; } = string.Empty;
        public string ItemType { get; set; } = string.Empty;
        public string ArabicName { get; set; } = string.Empty;
        public string GroupId { get; set; } = string.Empty;
        public string GroupName { get; set; } = string.Empty;
        public string BrandId { get; set; } = string.Empty;
        public string BrandName { get; set; } = string.Empty;
        public string Variant1Id { get; set; } = string.Empty;
        public string Variant1Name { get; set; } = string.Empty;
        public string Variant1ValueId { get; set; } = string.Empty;
        public string Variant1ValueName { get; set; } = string.Empty;
        public string Variant2Id { get; set; } = string.Empty;
        public string Variant2Name { get; set; } = string.Empty;
        public string Variant2ValueId { get; set; } = string.Empty;
        public string Variant2ValueName { get; set; } = string.Empty;
        public string Barcode { get; set; } = string.Empty;
        public string UnitId { get; set; } = string.Empty;
        public string UnitCode { get; set; } = string.Empty;
        public string UnitName { get; set; } = string.Empty;

        public decimal Factor { get; set; } = 1m;

        public decimal Quantity
        {
            get => _quantity;
            set
            {
                // Assigning the current value raises nothing, so repeated writes from the grid do
                // not fire events.
                if (_quantity == value) return;
                _quantity = value;
                OnPropertyChanged();
                // Total has no setter of its own, so its change is announced here; with Cost 10,
                // moving Quantity from 3 to 4 refreshes Total from 30 to 40.
                OnPropertyChanged(nameof(Total));
            }
        }

        public decimal Cost
        {
            get => _cost;
            set
            {
                if (_cost == value) return;
                _cost = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(Total));
            }
        }

        public decimal Total => Quantity * Cost;

        /// <summary>
        /// Get-only, so the collection is created once with the line; adding or removing entries
        /// raises CollectionChanged but no PropertyChanged from this class.
        /// </summary>
        public ObservableCollection<BeginningInventoryTrackingRecord> TrackingEntries { get; } = new();

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// The argument defaults to the calling member's name, so the bare call inside the Quantity
        /// setter reports "Quantity".
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string propertyName = "")
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}

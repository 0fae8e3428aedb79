/*
 * A bindable cost row in which only IssuedQuantity and UnitCost raise change notification, and
 * each also announces TotalCost. The other properties are plain auto-properties, so the grid does
 * not see changes made to them after binding.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Peltalix.Desktop.Models
{
    /// <summary>
    /// A material row of an order with its stock in the raw store; the execution grid edits
    /// IssuedQuantity, and TotalCost follows it.
    /// </summary>
    public sealed class ManufacturingMaterialPreviewRow : INotifyPropertyChanged
    {
        private decimal _issuedQuantity;
        private decimal _unitCost;

        public string ItemId { get; set; } = string.Empty;
        public string ItemCode { get; set; } = string.Empty;
        public string ItemName { get; set; } = string.Empty;
        public string UnitId { get; set; } = string.Empty;
        public string UnitName { get; set; } = string.Empty;
        public decimal Factor { get; set; } = 1m;
        public decimal RequiredQuantity { get; set; }
        public decimal AvailableQuantity { get; set; }

        public decimal IssuedQuantity
        {
            get => _issuedQuantity;
            set
            {
                // Assigning an equal value returns early, so TotalCost is not announced again
                // either.
                if (_issuedQuantity == value) return;
                _issuedQuantity = value;
                OnPropertyChanged();
                // TotalCost is computed and has no setter of its own, so each input's setter must
                // announce it. Example: issuing 4 at unit cost 2.5 refreshes the total to 10.
                OnPropertyChanged(nameof(TotalCost));
            }
        }

        public decimal UnitCost
        {
            get => _unitCost;
            set
            {
                if (_unitCost == value) return;
                _unitCost = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(TotalCost));
            }
        }

        /// <summary>
        /// Cost of the issued quantity in the row's unit.
        /// </summary>
        public decimal TotalCost => IssuedQuantity * UnitCost;

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so the bare calls announce
        /// IssuedQuantity or UnitCost.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string propertyName = "")
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}

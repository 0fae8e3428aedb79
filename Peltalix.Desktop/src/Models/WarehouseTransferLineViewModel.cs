/*
 * Backs one editable warehouse-transfer grid line, kept in its own unit, and derives base-unit
 * quantity, cost and totals through Factor. The setters of ArabicName, Factor,
 * AvailableQuantityUnit, TransferQuantityUnit and CostUnit store a value only when it differs.
 * They then announce it along with every derived property that reads it, so bound totals refresh
 * on their own. The tracking-entry collection is watched so the shown item name stays current.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Peltalix.Desktop.Models
{
    /// <summary>
    /// A warehouse-transfer grid line. The totals and base values follow TransferQuantityUnit, CostUnit and
    /// Factor, and change notification is raised for them whenever one of those changes.
    /// </summary>
    public sealed class WarehouseTransferLineViewModel : INotifyPropertyChanged
    {
        private string _arabicName = string.Empty;
        private decimal _factor = 1m;
        private decimal _availableQuantityUnit;
        private decimal _transferQuantityUnit;
        private decimal _costUnit;

        public WarehouseTransferLineViewModel()
        {
            // Subscribing once per instance makes adding or removing tracking entries refresh
            // DisplayArabicName; the collection property is get-only, so the handler stays
            // attached.
            TrackingEntries.CollectionChanged += TrackingEntries_CollectionChanged;
        }

        /// <summary>
        /// These identity, group, variant and unit properties raise no change events, so setting
        /// them after the grid is bound does not refresh it.
        /// </summary>
        public string ItemId { get; set; } = string.Empty;
        public string ItemCode { get; set; } = string.Empty;
        public string ItemType { get; set; } = string.Empty;

        public string ArabicName
        {
            get => _arabicName;
            set
            {
                if (_arabicName == value) return;
                _arabicName = value;
                OnPropertyChanged();
                // DisplayArabicName is computed from ArabicName, so it has to be re-announced
                // whenever the name changes.
                OnPropertyChanged(nameof(DisplayArabicName));
            }
        }

        public string DisplayArabicName => TrackingDisplayNameHelper.BuildItemName(ArabicName, TrackingEntries);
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

        public decimal Factor
        {
            get => _factor;
            set
            {
                if (_factor == value) return;
                _factor = value;
                // Factor feeds the three base-unit values through SafeFactor; TotalCostUnit does
                // not read it, so it is not raised.
                OnPropertyChanged();
                OnPropertyChanged(nameof(TransferQuantityBase));
                OnPropertyChanged(nameof(CostBase));
                OnPropertyChanged(nameof(TotalCostBase));
            }
        }

        public decimal AvailableQuantityUnit
        {
            get => _availableQuantityUnit;
            set
            {
                if (_availableQuantityUnit == value) return;
                _availableQuantityUnit = value;
                // No derived value reads the available quantity, so only its own change is
                // announced.
                OnPropertyChanged();
            }
        }

        public decimal TransferQuantityUnit
        {
            get => _transferQuantityUnit;
            set
            {
                if (_transferQuantityUnit == value) return;
                _transferQuantityUnit = value;
                // The transfer quantity feeds the unit total and the base quantity and total, but
                // not CostBase.
                OnPropertyChanged();
                OnPropertyChanged(nameof(TotalCostUnit));
                OnPropertyChanged(nameof(TransferQuantityBase));
                OnPropertyChanged(nameof(TotalCostBase));
            }
        }

        public decimal CostUnit
        {
            get => _costUnit;
            set
            {
                if (_costUnit == value) return;
                _costUnit = value;
                // The unit cost feeds the unit total, CostBase and TotalCostBase, but not
                // TransferQuantityBase.
                OnPropertyChanged();
                OnPropertyChanged(nameof(TotalCostUnit));
                OnPropertyChanged(nameof(CostBase));
                OnPropertyChanged(nameof(TotalCostBase));
            }
        }

        /// <summary>
        /// A zero or negative factor is treated as 1.
        /// </summary>
        private decimal SafeFactor => Factor <= 0m ? 1m : Factor;
        /// <summary>
        /// Example: 3 boxes at 60 per box give 180.
        /// </summary>
        public decimal TotalCostUnit => TransferQuantityUnit * CostUnit;
        /// <summary>
        /// Example: 3 boxes with Factor 12 give 36 base units at CostUnit / 12 each.
        /// </summary>
        public decimal TransferQuantityBase => TransferQuantityUnit * SafeFactor;
        /// <summary>
        /// With Factor 0 or less, the divisor falls back to 1, so there is no division by zero; 60
        /// per box with Factor 12 gives 5.
        /// </summary>
        public decimal CostBase => CostUnit / SafeFactor;
        /// <summary>
        /// Equals TotalCostUnit up to decimal rounding: 36 base units × 5 = 180 = 3 × 60.
        /// </summary>
        public decimal TotalCostBase => TransferQuantityBase * CostBase;

        /// <summary>
        /// Edits inside an existing entry are not observed; only changes to the collection itself
        /// raise the event.
        /// </summary>
        public ObservableCollection<BeginningInventoryTrackingRecord> TrackingEntries { get; } = new();

        public event PropertyChangedEventHandler? PropertyChanged;

        private void TrackingEntries_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
            => OnPropertyChanged(nameof(DisplayArabicName));

        /// <summary>
        /// CallerMemberName supplies the calling property's name when no name is passed.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string propertyName = "")
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}

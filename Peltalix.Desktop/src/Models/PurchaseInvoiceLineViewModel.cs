/*
 * Keeps one purchase line's inputs in fields and works out its discounts, nets and withholding on
 * each read. Quantity, cost and both discounts go through SetAmountField, which recomputes the
 * stored TaxAmount and then announces every derived total. TaxAmount is the only derived value
 * that is stored, so it has to be refreshed before the totals are announced. ApplyUnit and
 * ApplyTax are the other paths that change pricing.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Peltalix.Desktop.Models
{
    /// <summary>
    /// One editable row of the purchase invoice grid. The totals follow the same rules as
    /// PurchaseInvoiceLineRecord, and ToRecord turns the row into that record for saving.
    /// </summary>
    public sealed class PurchaseInvoiceLineViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Tax name that means no tax; RecalculateTax gives zero for it whatever the rate, compared
        /// without regard to case.
        /// </summary>
        private const string NoTaxName = "بدون ضريبة";
        /// <summary>
        /// Tax type that RecalculateTax treats as a percent of the net; any other type is a flat
        /// amount per line.
        /// </summary>
        private const string PercentTaxType = "نسبة";

        private string _arabicName = string.Empty;
        private string _barcode = string.Empty;
        private string _unitId = string.Empty;
        private string _unitCode = string.Empty;
        private string _unitName = string.Empty;
        /// <summary>
        /// Starts at 1, so a new row converts to base units one to one.
        /// </summary>
        private decimal _factor = 1m;
        private decimal _availableQuantityUnit;
        private decimal _quantity;
        private decimal _cost;
        private decimal _discountAmount;
        private decimal _discountPercent;
        private string _taxId = string.Empty;
        /// <summary>
        /// A new row starts on the no-tax entry with the percent type and an empty tax id, so
        /// RecalculateTax yields zero until ApplyTax sets a real tax.
        /// </summary>
        private string _taxName = NoTaxName;
        private string _taxType = PercentTaxType;
        private decimal _taxRate;
        private decimal _taxAmount;
        private decimal _withholdingTaxRate;

        public PurchaseInvoiceLineViewModel()
        {
            // Adding or removing tracking entries changes the computed display name, so it is
            // announced here; edits made inside an existing entry raise nothing.
            TrackingEntries.CollectionChanged += (_, _) => OnPropertyChanged(nameof(DisplayArabicName));
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        public string ItemId { get; set; } = string.Empty;
        public string ItemCode { get; set; } = string.Empty;
        public string ItemType { get; set; } = string.Empty;

        public string ArabicName
        {
            get => _arabicName;
            set
            {
                // Null becomes empty; the display name is announced only when the stored name
                // actually changed.
                if (!SetField(ref _arabicName, value ?? string.Empty)) return;
                OnPropertyChanged(nameof(DisplayArabicName));
            }
        }

        /// <summary>
        /// Computed from the name and the tracking entries on each read, never stored.
        /// </summary>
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

        public string Barcode
        {
            get => _barcode;
            set => SetField(ref _barcode, value ?? string.Empty);
        }

        public string UnitId
        {
            get => _unitId;
            set => SetField(ref _unitId, value ?? string.Empty);
        }

        public string UnitCode
        {
            get => _unitCode;
            set => SetField(ref _unitCode, value ?? string.Empty);
        }

        public string UnitName
        {
            get => _unitName;
            set => SetField(ref _unitName, value ?? string.Empty);
        }

        /// <summary>
        /// Setting Factor alone rescales nothing and recalculates nothing; ApplyUnit is the path
        /// that keeps cost and stock in step with it.
        /// </summary>
        public decimal Factor
        {
            get => _factor;
            set => SetField(ref _factor, value);
        }

        public decimal AvailableQuantityUnit
        {
            get => _availableQuantityUnit;
            set
            {
                // Also announces AvailableQuantity, since that property only mirrors this value.
                if (!SetField(ref _availableQuantityUnit, value)) return;
                OnPropertyChanged(nameof(AvailableQuantity));
            }
        }

        /// <summary>
        /// Stock of the item in the row's unit, shown in the grid's available column.
        /// </summary>
        public decimal AvailableQuantity => AvailableQuantityUnit;

        public decimal Quantity
        {
            get => _quantity;
            // Quantity, cost and both discounts use SetAmountField, so any change to them
            // refreshes the tax and all totals.
            set => SetAmountField(ref _quantity, value);
        }

        public decimal Cost
        {
            get => _cost;
            set => SetAmountField(ref _cost, value);
        }

        public decimal DiscountAmount
        {
            get => _discountAmount;
            set => SetAmountField(ref _discountAmount, value);
        }

        public decimal DiscountPercent
        {
            get => _discountPercent;
            set => SetAmountField(ref _discountPercent, value);
        }

        public string TaxId
        {
            get => _taxId;
            set => SetField(ref _taxId, value ?? string.Empty);
        }

        public string TaxName
        {
            get => _taxName;
            set => SetField(ref _taxName, value ?? string.Empty);
        }

        public string TaxType
        {
            get => _taxType;
            set => SetField(ref _taxType, value ?? string.Empty);
        }

        /// <summary>
        /// Unlike the amounts, setting the rate, type, name or id alone leaves TaxAmount as it was;
        /// ApplyTax sets all four and then recalculates.
        /// </summary>
        public decimal TaxRate
        {
            get => _taxRate;
            set => SetField(ref _taxRate, value);
        }

        /// <summary>
        /// Worked out again whenever quantity, cost, a discount or the tax changes; an assigned
        /// value (a loaded or split line) stays until the next such change.
        /// </summary>
        public decimal TaxAmount
        {
            get => _taxAmount;
            set
            {
                if (!SetField(ref _taxAmount, value)) return;
                // NetAfterTax depends on the tax, so it is announced again whenever the stored
                // amount changes.
                OnPropertyChanged(nameof(NetAfterTax));
            }
        }

        public decimal WithholdingTaxRate
        {
            get => _withholdingTaxRate;
            set
            {
                if (!SetField(ref _withholdingTaxRate, value)) return;
                // Only the withholding amount and the net after tax depend on this rate; TaxAmount
                // does not.
                OnPropertyChanged(nameof(WithholdingTaxAmount));
                OnPropertyChanged(nameof(NetAfterTax));
            }
        }

        /// <summary>
        /// Choice lists for this row; they are get-only so bindings keep one collection, and
        /// ToRecord does not carry them.
        /// </summary>
        public ObservableCollection<ItemUnitLookupOption> AvailableUnits { get; } = new();
        public ObservableCollection<TaxRecord> AvailableTaxes { get; } = new();
        public ObservableCollection<BeginningInventoryTrackingRecord> TrackingEntries { get; } = new();

        /// <summary>
        /// Guards the division in ApplyUnit against a zero or negative factor by treating it as 1.
        /// </summary>
        private decimal SafeFactor => Factor <= 0m ? 1m : Factor;

        /// <summary>
        /// Fixed and percent discounts add up per unit but are capped at Cost, as on the record.
        /// </summary>
        public decimal UnitDiscount => Math.Min(Cost, DiscountAmount + (Cost * (DiscountPercent / 100m)));
        /// <summary>
        /// Example: cost 100 with a fixed discount of 5 and 10% gives a unit discount of 15 and a
        /// net unit cost of 85; with 5 plus 110% the discount is capped at 100 and the net is 0.
        /// </summary>
        public decimal NetUnitCost => Math.Max(0m, Cost - UnitDiscount);
        /// <summary>
        /// Gross is before any discount; LineDiscount is the gap between it and NetBeforeTax.
        /// </summary>
        public decimal Gross => Quantity * Cost;
        public decimal LineDiscount => Quantity * UnitDiscount;
        public decimal NetBeforeTax => Quantity * NetUnitCost;
        public decimal NetAfterDiscount => NetBeforeTax;

        /// <summary>
        /// Withholding (الخصم والإضافة) is a percent of the net after discount.
        /// </summary>
        public decimal WithholdingTaxAmount => NetBeforeTax * (WithholdingTaxRate / 100m);
        /// <summary>
        /// Continuing the example with quantity 2: net 170, a 14% percent tax of 23.8 and 1%
        /// withholding of 1.7 give 170 + 23.8 - 1.7 = 192.1.
        /// </summary>
        public decimal NetAfterTax => NetBeforeTax + TaxAmount - WithholdingTaxAmount;

        /// <summary>
        /// Takes the unit's id, name and factor and turns the base-unit stock into this unit. The
        /// unit's cost is used when it has one; otherwise the current cost is rescaled by the
        /// factors, so the cost per base unit stays the same.
        /// </summary>
        public void ApplyUnit(ItemUnitLookupOption unit, decimal availableQuantityBase)
        {
            // The old factor must be read before Factor is overwritten, or the cost below would
            // not be rescaled at all.
            var oldFactor = SafeFactor;
            var newFactor = unit.Factor <= 0m ? 1m : unit.Factor;

            UnitId = unit.UnitId;
            UnitCode = unit.UnitCode;
            UnitName = unit.ArabicName;
            Factor = newFactor;
            // Stock arrives in base units; 36 base units with a factor of 12 show as 3.
            AvailableQuantityUnit = availableQuantityBase / newFactor;
            // Example without a unit cost: 5 per piece at factor 1 becomes 60 for a unit of factor
            // 12. Assigning Cost goes through SetAmountField, so tax and totals refresh here.
            Cost = unit.Cost > 0m ? unit.Cost : Cost / oldFactor * newFactor;
        }

        public void ApplyTax(TaxRecord tax)
        {
            TaxId = tax.Id;
            TaxName = tax.ArabicName;
            TaxType = tax.TaxType;
            TaxRate = tax.Rate;
            // The four tax setters do not recompute, so this call is what turns the new tax into
            // TaxAmount.
            RecalculateTax();
        }

        /// <summary>
        /// Snapshots the row for saving; TaxAmount and WithholdingTaxAmount are stored as currently
        /// computed, and tracking entries go into a new list holding the same entry objects.
        /// </summary>
        public PurchaseInvoiceLineRecord ToRecord()
        {
            return new PurchaseInvoiceLineRecord
            {
                ItemId = ItemId,
                ItemCode = ItemCode,
                ItemType = ItemType,
                ArabicName = ArabicName,
                GroupId = GroupId,
                GroupName = GroupName,
                BrandId = BrandId,
                BrandName = BrandName,
                Variant1Id = Variant1Id,
                Variant1Name = Variant1Name,
                Variant1ValueId = Variant1ValueId,
                Variant1ValueName = Variant1ValueName,
                Variant2Id = Variant2Id,
                Variant2Name = Variant2Name,
                Variant2ValueId = Variant2ValueId,
                Variant2ValueName = Variant2ValueName,
                Barcode = Barcode,
                UnitId = UnitId,
                UnitCode = UnitCode,
                UnitName = UnitName,
                Factor = Factor,
                AvailableQuantityUnit = AvailableQuantityUnit,
                Quantity = Quantity,
                Cost = Cost,
                DiscountAmount = DiscountAmount,
                DiscountPercent = DiscountPercent,
                TaxId = TaxId,
                TaxName = TaxName,
                TaxType = TaxType,
                TaxRate = TaxRate,
                TaxAmount = TaxAmount,
                WithholdingTaxRate = WithholdingTaxRate,
                WithholdingTaxAmount = WithholdingTaxAmount,
                TrackingEntries = TrackingEntries.ToList()
            };
        }

        /// <summary>
        /// No tax without a tax id, for the "no tax" entry, or for a rate of zero. A percent tax
        /// is taken on the net after discount; any other type adds its rate once per line.
        /// </summary>
        private void RecalculateTax()
        {
            // A flat tax of rate 3 on a line of quantity 4 gives 3, not 12, and gives 0 at
            // quantity 0; a percent tax is taken on NetBeforeTax, so discounts lower it.
            decimal amount = 0m;
            if (!string.IsNullOrWhiteSpace(TaxId)
                && TaxRate > 0m
                && !string.Equals(TaxName, NoTaxName, StringComparison.OrdinalIgnoreCase))
            {
                amount = string.Equals(TaxType, PercentTaxType, StringComparison.OrdinalIgnoreCase)
                    ? NetBeforeTax * (TaxRate / 100m)
                    : (Quantity > 0m ? TaxRate : 0m);
            }

            TaxAmount = amount;
        }

        private void SetAmountField(ref decimal field, decimal value, [CallerMemberName] string propertyName = "")
        {
            // An unchanged value stops here, so no tax recomputation or extra notifications
            // happen.
            if (!SetField(ref field, value, propertyName)) return;

            // Tax is recomputed first because it is stored; the announcements below then read the
            // new amount.
            RecalculateTax();
            OnPropertyChanged(nameof(UnitDiscount));
            OnPropertyChanged(nameof(NetUnitCost));
            OnPropertyChanged(nameof(Gross));
            OnPropertyChanged(nameof(LineDiscount));
            OnPropertyChanged(nameof(NetBeforeTax));
            OnPropertyChanged(nameof(NetAfterDiscount));
            OnPropertyChanged(nameof(WithholdingTaxAmount));
            OnPropertyChanged(nameof(NetAfterTax));
        }

        /// <summary>
        /// Compares through object.Equals, so decimals equal in value, such as 1.0 and 1.00, count
        /// as unchanged and raise nothing.
        /// </summary>
        private bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = "")
        {
            if (Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Peltalix.Desktop.Models
{
    /// <summary>
    /// One editable line of the sales invoice, sales quote and point-of-sale grids. Cost holds the
    /// sale price of one unit. Discounts follow SalesInvoiceLineRecord (fixed plus percent per unit,
    /// capped at the price). Tax and withholding are stored amounts: they are worked out again when
    /// quantity, price, discount or the tax choice changes, and can still be set directly, as the
    /// windows do when they restore or split a line.
    /// </summary>
    public sealed class SalesInvoiceLineViewModel : INotifyPropertyChanged
    {
        private const string NoTaxName = "بدون ضريبة";
        private const string PercentTaxType = "نسبة";

        private string _arabicName = string.Empty;
        private string _itemNote = string.Empty;
        private string _barcode = string.Empty;
        private string _unitId = string.Empty;
        private string _unitCode = string.Empty;
        private string _unitName = string.Empty;
        private decimal _factor = 1m;
        private decimal _availableQuantityUnit;
        private decimal _quantity;
        private decimal _cost;
        private decimal _discountAmount;
        private decimal _discountPercent;
        private string _taxId = string.Empty;
        private string _taxName = NoTaxName;
        private string _taxType = PercentTaxType;
        private decimal _taxRate;
        private decimal _taxAmount;
        private decimal _withholdingTaxRate;
        private decimal _withholdingTaxAmount;

        public event PropertyChangedEventHandler? PropertyChanged;

        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string ItemId { get; set; } = string.Empty;
        public string ItemCode { get; set; } = string.Empty;
        public string ItemType { get; set; } = string.Empty;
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

        public ObservableCollection<ItemUnitLookupOption> AvailableUnits { get; } = new();
        public ObservableCollection<TaxRecord> AvailableTaxes { get; } = new();
        public List<BeginningInventoryTrackingRecord> TrackingEntries { get; } = new();

        public string ArabicName
        {
            get => _arabicName;
            set
            {
                _arabicName = value ?? string.Empty;
                OnPropertyChanged();
                OnPropertyChanged(nameof(DisplayArabicName));
            }
        }

        /// <summary>
        /// The item name followed by the line's tracking details, e.g. "Item ( SN1، SN2 )".
        /// </summary>
        public string DisplayArabicName => TrackingDisplayNameHelper.BuildItemName(ArabicName, TrackingEntries);

        /// <summary>
        /// The note picked for the item on the point-of-sale screen (sent to the kitchen).
        /// </summary>
        public string ItemNote
        {
            get => _itemNote;
            set
            {
                _itemNote = value ?? string.Empty;
                OnPropertyChanged();
                OnPropertyChanged(nameof(Note));
            }
        }

        public string Note => ItemNote;

        public string Barcode
        {
            get => _barcode;
            set { _barcode = value ?? string.Empty; OnPropertyChanged(); }
        }

        public string UnitId
        {
            get => _unitId;
            set { _unitId = value ?? string.Empty; OnPropertyChanged(); }
        }

        public string UnitCode
        {
            get => _unitCode;
            set { _unitCode = value ?? string.Empty; OnPropertyChanged(); }
        }

        public string UnitName
        {
            get => _unitName;
            set { _unitName = value ?? string.Empty; OnPropertyChanged(); }
        }

        public decimal Factor
        {
            get => _factor;
            set
            {
                _factor = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(Quantity2));
            }
        }

        /// <summary>
        /// Stock available in the line's unit.
        /// </summary>
        public decimal AvailableQuantityUnit
        {
            get => _availableQuantityUnit;
            set
            {
                _availableQuantityUnit = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(AvailableQuantity));
            }
        }

        public decimal AvailableQuantity => AvailableQuantityUnit;

        public decimal Quantity
        {
            get => _quantity;
            set
            {
                _quantity = value;
                OnPropertyChanged();
                RecalculateTaxes();
            }
        }

        /// <summary>
        /// Sale price of one unit.
        /// </summary>
        public decimal Cost
        {
            get => _cost;
            set
            {
                _cost = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(Price));
                RecalculateTaxes();
            }
        }

        public decimal Price
        {
            get => Cost;
            set => Cost = value;
        }

        /// <summary>
        /// Fixed discount per unit. Like every amount setter here it raises change notification
        /// even when the value is the same; the windows assign it to itself to refresh a row after
        /// its tracking entries changed.
        /// </summary>
        public decimal DiscountAmount
        {
            get => _discountAmount;
            set
            {
                _discountAmount = value;
                OnPropertyChanged();
                RecalculateTaxes();
            }
        }

        /// <summary>
        /// Percent discount per unit, taken of the unit price.
        /// </summary>
        public decimal DiscountPercent
        {
            get => _discountPercent;
            set
            {
                _discountPercent = value;
                OnPropertyChanged();
                RecalculateTaxes();
            }
        }

        public string TaxId
        {
            get => _taxId;
            set { _taxId = value ?? string.Empty; OnPropertyChanged(); }
        }

        public string TaxName
        {
            get => _taxName;
            set
            {
                _taxName = value ?? string.Empty;
                OnPropertyChanged();
                RecalculateTaxes();
            }
        }

        /// <summary>
        /// "نسبة" makes TaxRate a percent of the line gross; any other type ("رقم ثابت") adds
        /// TaxRate once to the line.
        /// </summary>
        public string TaxType
        {
            get => _taxType;
            set
            {
                _taxType = value ?? string.Empty;
                OnPropertyChanged();
                RecalculateTaxes();
            }
        }

        public decimal TaxRate
        {
            get => _taxRate;
            set
            {
                _taxRate = value;
                OnPropertyChanged();
                RecalculateTaxes();
            }
        }

        public decimal TaxAmount
        {
            get => _taxAmount;
            set
            {
                _taxAmount = value;
                RaiseTotalsChanged();
            }
        }

        /// <summary>
        /// Withholding tax percent, taken of the net after discount.
        /// </summary>
        public decimal WithholdingTaxRate
        {
            get => _withholdingTaxRate;
            set
            {
                _withholdingTaxRate = value;
                OnPropertyChanged();
                RecalculateTaxes();
            }
        }

        public decimal WithholdingTaxAmount
        {
            get => _withholdingTaxAmount;
            set
            {
                _withholdingTaxAmount = value;
                RaiseTotalsChanged();
            }
        }

        /// <summary>
        /// A factor of zero or below counts as one, as in SalesInvoiceLineRecord.
        /// </summary>
        private decimal SafeFactor => Factor <= 0m ? 1m : Factor;

        /// <summary>
        /// Fixed and percent discounts add per unit, capped at the unit price: price 10, amount 3,
        /// percent 80 gives 3 + 8 = 11, capped to 10.
        /// </summary>
        private decimal UnitDiscount => Math.Min(Cost, DiscountAmount + (Cost * (DiscountPercent / 100m)));

        private decimal NetUnitPrice => Math.Max(0m, Cost - UnitDiscount);

        /// <summary>
        /// Quantity × price, before any discount or tax.
        /// </summary>
        public decimal Gross => Quantity * Cost;
        public decimal GrossTotal => Gross;
        public decimal NetTotal => Gross;
        public decimal TotalBeforeInvoiceDiscount => Gross;

        public decimal LineDiscount => Quantity * UnitDiscount;
        public decimal DiscountTotal => LineDiscount;

        /// <summary>
        /// Quantity × discounted unit price; never below zero.
        /// </summary>
        public decimal NetAfterDiscount => Quantity * NetUnitPrice;

        public decimal LineTaxAmount => TaxAmount;
        public decimal DisplayTaxAmount => TaxAmount;
        public decimal LineWithholdingTaxAmount => WithholdingTaxAmount;

        /// <summary>
        /// Net after discount plus tax minus withholding tax: net 200, tax 28, withholding 2 gives
        /// 226.
        /// </summary>
        public decimal NetAfterTax => NetAfterDiscount + TaxAmount - WithholdingTaxAmount;
        public decimal LineTotal => NetAfterTax;
        public decimal NetValue => NetAfterTax;

        /// <summary>
        /// The quantity in base units: 3 boxes with factor 12 give 36.
        /// </summary>
        public decimal Quantity2 => Quantity * SafeFactor;

        /// <summary>
        /// Takes the unit's id, code, name and factor. The available stock is passed in base units
        /// and kept in the line's unit: 60 base units with factor 12 give 5.
        /// </summary>
        public void ApplyUnit(ItemUnitLookupOption unit, decimal availableQuantityBase)
        {
            ArgumentNullException.ThrowIfNull(unit);
            UnitId = unit.UnitId;
            UnitCode = unit.UnitCode;
            UnitName = unit.ArabicName;
            Factor = unit.Factor <= 0m ? 1m : unit.Factor;
            AvailableQuantityUnit = availableQuantityBase / Factor;
        }

        /// <summary>
        /// Takes the tax's id, name, type and rate and works the tax amount out again.
        /// </summary>
        public void ApplyTax(TaxRecord tax)
        {
            ArgumentNullException.ThrowIfNull(tax);
            // The fields are set together and the amounts worked out once, so the windows see one
            // round of change notification rather than one per field.
            _taxId = tax.Id ?? string.Empty;
            _taxName = string.IsNullOrWhiteSpace(tax.ArabicName) ? NoTaxName : tax.ArabicName;
            _taxType = string.IsNullOrWhiteSpace(tax.TaxType) ? PercentTaxType : tax.TaxType;
            _taxRate = tax.Rate;
            OnPropertyChanged(nameof(TaxId));
            OnPropertyChanged(nameof(TaxName));
            OnPropertyChanged(nameof(TaxType));
            OnPropertyChanged(nameof(TaxRate));
            RecalculateTaxes();
        }

        public SalesInvoiceLineRecord ToRecord()
        {
            return new SalesInvoiceLineRecord
            {
                Id = Id,
                ItemId = ItemId,
                ItemCode = ItemCode,
                ItemType = ItemType,
                ArabicName = ArabicName,
                ItemNote = ItemNote,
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
        /// Sales rule also used by the entry preview and sales returns: a percent tax is taken of
        /// the gross before discount (14% of 200 gives 28); a fixed tax adds its rate once per line
        /// with a quantity. The no-tax choice and rates of zero or below give no tax. Withholding is
        /// the withholding percent of the net after discount.
        /// </summary>
        private void RecalculateTaxes()
        {
            var hasTax = TaxRate > 0m && !string.Equals(TaxName?.Trim(), NoTaxName, StringComparison.OrdinalIgnoreCase);
            var isPercent = string.IsNullOrWhiteSpace(TaxType) || string.Equals(TaxType.Trim(), PercentTaxType, StringComparison.OrdinalIgnoreCase);
            _taxAmount = !hasTax
                ? 0m
                : isPercent
                    ? Gross * (TaxRate / 100m)
                    : (Quantity > 0m ? TaxRate : 0m);
            _withholdingTaxAmount = WithholdingTaxRate > 0m
                ? NetAfterDiscount * (WithholdingTaxRate / 100m)
                : 0m;
            RaiseTotalsChanged();
        }

        private void RaiseTotalsChanged()
        {
            OnPropertyChanged(nameof(Gross));
            OnPropertyChanged(nameof(GrossTotal));
            OnPropertyChanged(nameof(NetTotal));
            OnPropertyChanged(nameof(TotalBeforeInvoiceDiscount));
            OnPropertyChanged(nameof(LineDiscount));
            OnPropertyChanged(nameof(DiscountTotal));
            OnPropertyChanged(nameof(NetAfterDiscount));
            OnPropertyChanged(nameof(TaxAmount));
            OnPropertyChanged(nameof(LineTaxAmount));
            OnPropertyChanged(nameof(DisplayTaxAmount));
            OnPropertyChanged(nameof(WithholdingTaxAmount));
            OnPropertyChanged(nameof(LineWithholdingTaxAmount));
            OnPropertyChanged(nameof(NetAfterTax));
            OnPropertyChanged(nameof(LineTotal));
            OnPropertyChanged(nameof(NetValue));
            OnPropertyChanged(nameof(Quantity2));
            // Tracking entries are edited in place, so the name with its tracking details is
            // refreshed together with the totals.
            OnPropertyChanged(nameof(DisplayArabicName));
        }

        private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

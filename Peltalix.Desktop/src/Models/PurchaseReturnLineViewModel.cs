using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Peltalix.Desktop.Models
{
    /// <summary>
    /// One line of the purchase return screen, built from a line of the original invoice. Only
    /// ReturnedQuantity is edited; it is held between zero and what is still left to return.
    /// </summary>
    public sealed class PurchaseReturnLineViewModel : INotifyPropertyChanged
    {
        private const string NoTaxName = "بدون ضريبة";
        private const string PercentTaxType = "نسبة";

        private decimal _returnedQuantity;

        public event PropertyChangedEventHandler? PropertyChanged;

        public string OriginalLineId { get; set; } = string.Empty;
        public string ItemId { get; set; } = string.Empty;
        public string ItemCode { get; set; } = string.Empty;
        public string ArabicName { get; set; } = string.Empty;
        public string Barcode { get; set; } = string.Empty;
        public string UnitId { get; set; } = string.Empty;
        public string UnitName { get; set; } = string.Empty;
        public decimal Factor { get; set; } = 1m;
        public decimal OriginalQuantity { get; set; }
        /// <summary>
        /// Invoice quantity less everything already returned against the same line.
        /// </summary>
        public decimal RemainingQuantity { get; set; }
        public decimal Cost { get; set; }
        public decimal DiscountPerUnit { get; set; }
        public string TaxId { get; set; } = string.Empty;
        public string TaxName { get; set; } = NoTaxName;
        public string TaxType { get; set; } = PercentTaxType;
        public decimal TaxRate { get; set; }
        public List<BeginningInventoryTrackingRecord> TrackingEntries { get; set; } = new();

        /// <summary>
        /// A negative entry becomes zero and an entry above RemainingQuantity is cut down to it.
        /// </summary>
        public decimal ReturnedQuantity
        {
            get => _returnedQuantity;
            set
            {
                var clamped = Math.Min(Math.Max(0m, value), Math.Max(0m, RemainingQuantity));
                // A clamped entry is announced even when the stored value does not change, so a
                // box holding a too-large number is set back to the allowed value.
                if (clamped == _returnedQuantity && clamped == value)
                {
                    return;
                }

                _returnedQuantity = clamped;
                OnPropertyChanged();
                OnPropertyChanged(nameof(BeforeTaxTotal));
                OnPropertyChanged(nameof(TaxAmount));
                OnPropertyChanged(nameof(ReturnLineTotal));
            }
        }

        public decimal BeforeTaxTotal => ReturnedQuantity * Math.Max(0m, Cost - DiscountPerUnit);

        /// <summary>
        /// Same rule as PurchaseReturnService: a percent tax is returned quantity × cost × rate;
        /// any other type is the flat rate once for a line with a returned quantity. No tax id,
        /// the "no tax" entry or a zero rate give no tax.
        /// </summary>
        public decimal TaxAmount
        {
            get
            {
                if (ReturnedQuantity <= 0m
                    || string.IsNullOrWhiteSpace(TaxId)
                    || TaxRate <= 0m
                    || string.Equals(TaxName, NoTaxName, StringComparison.OrdinalIgnoreCase))
                {
                    return 0m;
                }

                return string.Equals(TaxType, PercentTaxType, StringComparison.OrdinalIgnoreCase)
                    ? ReturnedQuantity * Cost * (TaxRate / 100m)
                    : TaxRate;
            }
        }

        public decimal ReturnLineTotal => BeforeTaxTotal + TaxAmount;

        public PurchaseReturnLineRecord ToRecord()
        {
            return new PurchaseReturnLineRecord
            {
                OriginalLineId = OriginalLineId,
                ItemId = ItemId,
                ItemCode = ItemCode,
                ArabicName = ArabicName,
                Barcode = Barcode,
                UnitId = UnitId,
                UnitName = UnitName,
                Factor = Factor,
                OriginalQuantity = OriginalQuantity,
                ReturnedQuantity = ReturnedQuantity,
                Cost = Cost,
                DiscountPerUnit = DiscountPerUnit,
                TaxId = TaxId,
                TaxName = TaxName,
                TaxType = TaxType,
                TaxRate = TaxRate,
                TaxAmount = TaxAmount,
                TrackingEntries = BuildReturnedTracking()
            };
        }

        /// <summary>
        /// Takes the tracking entries in order until the returned quantity is covered, cutting
        /// the last one down, so the outgoing movement carries no more tracked quantity than is
        /// returned. An entry without a quantity covers whatever is still left.
        /// </summary>
        private List<BeginningInventoryTrackingRecord> BuildReturnedTracking()
        {
            var result = new List<BeginningInventoryTrackingRecord>();
            var left = ReturnedQuantity;
            foreach (var entry in TrackingEntries)
            {
                if (left <= 0m)
                {
                    break;
                }

                var quantity = entry.Quantity > 0m ? Math.Min(entry.Quantity, left) : left;
                result.Add(new BeginningInventoryTrackingRecord
                {
                    TrackingType = entry.TrackingType,
                    SerialNumber = entry.SerialNumber,
                    OperationNumber = entry.OperationNumber,
                    ExpiryDate = entry.ExpiryDate,
                    Quantity = quantity,
                    Variant1Id = entry.Variant1Id,
                    Variant1Name = entry.Variant1Name,
                    Variant1ValueId = entry.Variant1ValueId,
                    Variant1ValueName = entry.Variant1ValueName,
                    Variant2Id = entry.Variant2Id,
                    Variant2Name = entry.Variant2Name,
                    Variant2ValueId = entry.Variant2ValueId,
                    Variant2ValueName = entry.Variant2ValueName,
                    Barcode = entry.Barcode
                });
                left -= quantity;
            }

            return result;
        }

        private void OnPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Peltalix.Desktop.Models
{
    /// <summary>
    /// One sold line on the sales return screen. Only ReturnedQuantity is edited; every total
    /// follows it with the rules SalesReturnService posts with.
    /// </summary>
    public sealed class SalesReturnLineViewModel : INotifyPropertyChanged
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
        /// Sold quantity less what earlier returns of the invoice already took back.
        /// </summary>
        public decimal RemainingQuantity { get; set; }
        public decimal Price { get; set; }
        public decimal InventoryCostPerUnit { get; set; }
        public decimal DiscountPerUnit { get; set; }
        public string TaxId { get; set; } = string.Empty;
        public string TaxName { get; set; } = NoTaxName;
        public string TaxType { get; set; } = PercentTaxType;
        public decimal TaxRate { get; set; }
        public List<BeginningInventoryTrackingRecord> TrackingEntries { get; set; } = new();

        /// <summary>
        /// Kept between zero and the remaining quantity, so a line can never return more than is
        /// left of the sale: with 6 remaining, typing 9 gives 6.
        /// </summary>
        public decimal ReturnedQuantity
        {
            get => _returnedQuantity;
            set
            {
                _returnedQuantity = Math.Min(Math.Max(0m, value), Math.Max(0m, RemainingQuantity));
                OnPropertyChanged();
                OnPropertyChanged(nameof(BeforeTaxTotal));
                OnPropertyChanged(nameof(TaxAmount));
                OnPropertyChanged(nameof(ReturnLineTotal));
            }
        }

        private decimal GrossTotal => ReturnedQuantity * Price;

        public decimal BeforeTaxTotal => Math.Max(0m, GrossTotal - (ReturnedQuantity * DiscountPerUnit));

        /// <summary>
        /// Same rule as the posting in SalesReturnService: a percent tax is taken of the returned
        /// gross before discount (14% of 200 gives 28); any other type adds its rate once when
        /// something is returned. Lines without a tax or with the no-tax choice give 0.
        /// </summary>
        public decimal TaxAmount
        {
            get
            {
                if (ReturnedQuantity <= 0m ||
                    string.IsNullOrWhiteSpace(TaxId) ||
                    string.Equals(TaxName, NoTaxName, StringComparison.OrdinalIgnoreCase))
                {
                    return 0m;
                }

                return string.IsNullOrWhiteSpace(TaxType) || string.Equals(TaxType.Trim(), PercentTaxType, StringComparison.OrdinalIgnoreCase)
                    ? GrossTotal * (TaxRate / 100m)
                    : TaxRate;
            }
        }

        public decimal ReturnLineTotal => BeforeTaxTotal + TaxAmount;

        public SalesReturnLineRecord ToRecord()
        {
            return new SalesReturnLineRecord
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
                Price = Price,
                InventoryCostPerUnit = InventoryCostPerUnit,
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
        /// Takes the sold tracking entries in order until the returned quantity is covered, cutting
        /// the last one down, so the incoming movement brings back no more tracked quantity than is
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

        private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

using System;

namespace Peltalix.Desktop.Models
{
    /// <summary>
    /// One serial, operation, expiry or variant value of an item with the quantity still available
    /// in stock (incoming minus outgoing tracking entries).
    /// </summary>
    public sealed class SalesTrackingAvailabilityOption
    {
        public string TrackingType { get; set; } = string.Empty;
        public string SerialNumber { get; set; } = string.Empty;
        public string OperationNumber { get; set; } = string.Empty;
        public DateTime? ExpiryDate { get; set; }
        public string Variant1Id { get; set; } = string.Empty;
        public string Variant1Name { get; set; } = string.Empty;
        public string Variant1ValueId { get; set; } = string.Empty;
        public string Variant1ValueName { get; set; } = string.Empty;
        public string Variant2Id { get; set; } = string.Empty;
        public string Variant2Name { get; set; } = string.Empty;
        public string Variant2ValueId { get; set; } = string.Empty;
        public string Variant2ValueName { get; set; } = string.Empty;
        public string Barcode { get; set; } = string.Empty;
        public decimal AvailableQuantity { get; set; }

        /// <summary>
        /// The value that identifies the option for its tracking type, shown the same way as the
        /// tracking details of an item name: the serial, the operation number, the expiry date as
        /// dd/MM/yyyy, or the variant values joined by a space.
        /// </summary>
        public string DisplayValue
        {
            get
            {
                var type = TrackingTypeHelper.Normalize(TrackingType);
                if (TrackingTypeHelper.IsExpiry(type))
                    return ExpiryDate?.ToString("dd/MM/yyyy") ?? string.Empty;
                if (TrackingTypeHelper.IsSerial(type))
                    return SerialNumber ?? string.Empty;
                if (TrackingTypeHelper.IsOperation(type))
                    return OperationNumber ?? string.Empty;
                if (TrackingTypeHelper.IsVariant(type))
                    return string.IsNullOrWhiteSpace(Variant2ValueName)
                        ? Variant1ValueName ?? string.Empty
                        : $"{Variant1ValueName} {Variant2ValueName}".Trim();
                return string.Empty;
            }
        }
    }
}

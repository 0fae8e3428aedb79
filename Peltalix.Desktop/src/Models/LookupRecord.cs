using System;

namespace Peltalix.Desktop.Models
{
    /// <summary>
    /// A simple coded name list entry (regions, groups, brands). DeliveryValue is used by regions
    /// only: the delivery charge for customers in that region.
    /// </summary>
    public sealed class LookupRecord
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Code { get; set; } = string.Empty;
        public string ArabicName { get; set; } = string.Empty;
        public string EnglishName { get; set; } = string.Empty;
        public decimal DeliveryValue { get; set; }
    }
}

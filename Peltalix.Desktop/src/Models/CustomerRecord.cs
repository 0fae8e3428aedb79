using System;

namespace Peltalix.Desktop.Models
{
    /// <summary>
    /// A customer, linked to a sub-account under the customers node by AccountCode. RegionId points
    /// into regions.json, whose DeliveryValue prices delivery. Governate, RegionCity, Street and
    /// BuildingNumber make up the electronic-invoice address.
    /// </summary>
    public sealed class CustomerRecord : AuditedRecord
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string ArabicName { get; set; } = string.Empty;
        public string EnglishName { get; set; } = string.Empty;
        public string SearchCode { get; set; } = string.Empty;
        /// <summary>
        /// "المستوى الأول", "المستوى الثاني" or "المستوى الثالث"; any other value sells at the first
        /// price.
        /// </summary>
        public string PriceLevel { get; set; } = "المستوى الأول";
        public string Phone { get; set; } = string.Empty;
        public string CustomerGroupName { get; set; } = string.Empty;
        public string RegionId { get; set; } = string.Empty;
        public string RegionName { get; set; } = string.Empty;
        public string Address { get; set; } = string.Empty;
        public string TradeName { get; set; } = string.Empty;
        public string TaxNumber { get; set; } = string.Empty;
        public string TaxCard { get; set; } = string.Empty;
        public string BusinessType { get; set; } = string.Empty;
        public string Governate { get; set; } = string.Empty;
        public string RegionCity { get; set; } = string.Empty;
        public string Street { get; set; } = string.Empty;
        public string BuildingNumber { get; set; } = string.Empty;
        public string AccountCode { get; set; } = string.Empty;
    }
}

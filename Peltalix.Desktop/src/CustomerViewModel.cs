/*
 * Wraps a CustomerRecord for display. Most properties pass through, a few compute fallbacks, and a
 * delete flag is fixed when the object is created.
 */
using Peltalix.Desktop.Models;

namespace Peltalix.Desktop
{
    public sealed class CustomerViewModel
    {
        public CustomerRecord Record { get; }

        public string ArabicName => Record.ArabicName;
        public string EnglishName => Record.EnglishName;
        public string SearchCode => Record.SearchCode;
        public string PriceLevel => Record.PriceLevel;
        public string Phone => Record.Phone;
        public string CustomerGroupName => Record.CustomerGroupName;
        public string RegionName => Record.RegionName;
        public string Address => Record.Address;
        /// <summary>
        /// A blank or whitespace trade name shows the Arabic name instead.
        /// </summary>
        public string TradeName => string.IsNullOrWhiteSpace(Record.TradeName) ? Record.ArabicName : Record.TradeName;
        /// <summary>
        /// A blank tax number falls back to the TaxCard value.
        /// </summary>
        public string TaxNumber => string.IsNullOrWhiteSpace(Record.TaxNumber) ? Record.TaxCard : Record.TaxNumber;
        public string BusinessType => Record.BusinessType;
        /// <summary>
        /// The display text comes from the static helper on CustomersWindow rather than the raw
        /// code.
        /// </summary>
        public string BusinessTypeDisplay => CustomersWindow.GetBusinessTypeDisplay(Record.BusinessType);
        public string Governate => Record.Governate;
        public string RegionCity => Record.RegionCity;
        public string Street => Record.Street;
        public string BuildingNumber => Record.BuildingNumber;

        public bool CanDelete { get; }

        /// <summary>
        /// A customer can be deleted only when the caller reports no movements, and the flag never
        /// changes afterwards.
        /// </summary>
        public CustomerViewModel(CustomerRecord record, bool hasMovements)
        {
            Record = record;
            CanDelete = !hasMovements;
        }
    }
}

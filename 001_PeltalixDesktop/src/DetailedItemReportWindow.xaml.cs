using System;
using System.Windows;
using System.Windows.Controls;

namespace Peltalix.Desktop
{
    /// <summary>
    /// One row of the detailed item movement report; the text properties default to empty so
    /// bindings and exports never see null.
    /// </summary>
    public sealed class DetailedItemReportRow
    {
        public DateTime MovementDate { get; set; }
        public string AddedDate { get; set; } = string.Empty;
        public string AddedTime { get; set; } = string.Empty;
        public string VoucherCode { get; set; } = string.Empty;
        public string AccountName { get; set; } = string.Empty;
        public string MovementType { get; set; } = string.Empty;
        public string Statement { get; set; } = string.Empty;
        public string UnitName { get; set; } = string.Empty;
        public decimal Quantity { get; set; }
        public decimal Value { get; set; }
        public decimal Discount { get; set; }
        public decimal Tax { get; set; }
        public decimal Total { get; set; }

        /// <summary>
        /// Fixed slash format with the current culture's calendar and separators kept out of the
        /// pattern, e.g. 2024-03-05 renders as 2024/03/05.
        /// </summary>
        public string MovementDateText => MovementDate.ToString("yyyy/MM/dd");
    }
}

namespace Peltalix.Desktop.Models
{
    /// <summary>
    /// Show/hide choices for the beginning-inventory screen. Values are the display strings "إظهار" or
    /// "إخفاء", written by the field visibility settings window.
    /// </summary>
    public sealed class BeginningInventoryFieldsVisibilitySettings
    {
        public string VoucherCode { get; set; } = "إظهار";
        public string EntryCode { get; set; } = "إظهار";
        public string EntryDate { get; set; } = "إظهار";
        public string MovementDate { get; set; } = "إظهار";
        public string Notes { get; set; } = "إظهار";
        public string Cost { get; set; } = "إظهار";
        /// <summary>
        /// Hidden by default, like the cost center on warehouse transfers.
        /// </summary>
        public string CostCenter { get; set; } = "إخفاء";
    }
}

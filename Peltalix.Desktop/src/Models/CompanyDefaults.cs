namespace Peltalix.Desktop.Models
{
    /// <summary>
    /// Company section of the default data settings: the names, phones and logo printed on
    /// documents, the currency label and the program's base font.
    /// </summary>
    public sealed class CompanyDefaults
    {
        public string ArabicName { get; set; } = string.Empty;
        public string EnglishName { get; set; } = string.Empty;
        public string Phone1 { get; set; } = string.Empty;
        public string Phone2 { get; set; } = string.Empty;
        public string LogoPath { get; set; } = string.Empty;
        public string CurrencyName { get; set; } = "ج.م";
        public string FontFamily { get; set; } = "Segoe UI";
        /// <summary>
        /// Zero or less counts as unset; readers fall back to their own size.
        /// </summary>
        public double FontSize { get; set; } = 14;
    }
}

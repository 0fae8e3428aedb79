namespace Peltalix.Desktop.Models
{
    /// <summary>
    /// Egyptian tax portal settings. Addresses start empty; ElectronicInvoiceSettingsService fills
    /// them for the chosen environment. Secrets, PIN and token are plain strings on a serializable
    /// model, so they are written wherever this object is serialized.
    /// </summary>
    public sealed class EgyptElectronicInvoiceSettings
    {
        /// <summary>
        /// Display label, "تجربة" (pre-production) or "حقيقي" (production).
        /// </summary>
        public string Environment { get; set; } = "تجربة";
        public string IdentityBaseUrl { get; set; } = string.Empty;
        public string ApiBaseUrl { get; set; } = string.Empty;
        public string TokenEndpoint { get; set; } = string.Empty;
        public string SubmitEndpoint { get; set; } = string.Empty;
        public string ClientId { get; set; } = string.Empty;
        public string ClientSecret { get; set; } = string.Empty;
        public string AccessToken { get; set; } = string.Empty;
        /// <summary>
        /// Off by default, so a fresh configuration never submits for real.
        /// </summary>
        public bool EnableRealSubmit { get; set; }
        public string CertificateSerialNumber { get; set; } = string.Empty;
        public string SignatureIssuer { get; set; } = string.Empty;
        public string SignaturePin { get; set; } = string.Empty;
        public string BranchCode { get; set; } = "0";
        public string Country { get; set; } = "EG";
        public string DefaultCurrency { get; set; } = "EGP";
        public string DefaultTaxType { get; set; } = "T1";
        public string DefaultWithholdingTaxSubType { get; set; } = "W002";
    }
}

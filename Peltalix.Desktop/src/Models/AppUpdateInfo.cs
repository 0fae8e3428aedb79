namespace Peltalix.Desktop.Models
{
    /// <summary>
    /// A newer program version offered by the update server.
    /// </summary>
    public sealed class AppUpdateInfo
    {
        public string Version { get; set; } = string.Empty;
        /// <summary>
        /// https address of the update zip.
        /// </summary>
        public string DownloadUrl { get; set; } = string.Empty;
        public string Notes { get; set; } = string.Empty;
        /// <summary>
        /// A required update cannot be postponed.
        /// </summary>
        public bool Required { get; set; }
    }
}

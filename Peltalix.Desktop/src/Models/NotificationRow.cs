namespace Peltalix.Desktop.Models
{
    /// <summary>
    /// One alert in the notifications list; DateText is "yyyy-MM-dd".
    /// </summary>
    public sealed class NotificationRow
    {
        public string Type { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        public string DateText { get; set; } = string.Empty;
    }
}

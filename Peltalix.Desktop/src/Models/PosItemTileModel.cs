/*
 * Plain data for an item tile: item id, Arabic name, secondary text, a default 120 by 100 size and
 * a steel-blue WPF brush; no property raises change notifications.
 */
using System.Windows.Media;

namespace Peltalix.Desktop.Models
{
    /// <summary>
    /// One item button on the point-of-sale screen.
    /// </summary>
    public sealed class PosItemTileModel
    {
        public string ItemId { get; set; } = string.Empty;
        public string ArabicName { get; set; } = string.Empty;
        public string SecondaryText { get; set; } = string.Empty;
        public double ButtonWidth { get; set; } = 120;
        public double ButtonHeight { get; set; } = 100;
        public Brush BackgroundBrush { get; set; } = Brushes.SteelBlue;
    }
}

namespace Peltalix.Desktop.Models
{
    /// <summary>
    /// Chosen print shape for one document kind and paper size; Key is "{type}-a4" or "{type}-80".
    /// </summary>
    public sealed class PrintTemplateSetting
    {
        public string Key { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public string SelectedShape { get; set; } = "شكل 1";
    }
}

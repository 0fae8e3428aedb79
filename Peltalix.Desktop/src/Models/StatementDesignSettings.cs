using System.Collections.Generic;

namespace Peltalix.Desktop.Models
{
    /// <summary>
    /// Saved design of a statement or report: the keys of the columns shown by default.
    /// </summary>
    public sealed class StatementDesignSettings
    {
        public List<string> SelectedColumns { get; set; } = new();
    }
}

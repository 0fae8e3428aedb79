/*
 * One manufacturing order step: the fields of a recipe step (position, name, estimated minutes and
 * cost, notes) plus a flag for whether it is completed.
 */
namespace Peltalix.Desktop.Models
{
    public sealed class ManufacturingOrderStepRecord
    {
        public int SortOrder { get; set; }
        public string Name { get; set; } = string.Empty;
        public decimal EstimatedMinutes { get; set; }
        public decimal EstimatedCost { get; set; }
        public string Notes { get; set; } = string.Empty;
        public bool IsCompleted { get; set; }
    }
}

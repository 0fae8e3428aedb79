/*
 * Base class recording who added a record and when, with the date and time kept as plain strings.
 */
namespace Peltalix.Desktop.Models
{
    public abstract class AuditedRecord
    {
        public string AddedDate { get; set; } = string.Empty;
        public string AddedTime { get; set; } = string.Empty;
        public string AddedBy { get; set; } = string.Empty;
    }
}

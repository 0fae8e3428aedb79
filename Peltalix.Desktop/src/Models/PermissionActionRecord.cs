/*
 * One permission switch: a module, screen and action, their combined key, and whether the action
 * is allowed.
 */
namespace Peltalix.Desktop.Models
{
    public sealed class PermissionActionRecord
    {
        public string Module { get; set; } = string.Empty;
        public string Screen { get; set; } = string.Empty;
        public string Action { get; set; } = string.Empty;
        /// <summary>
        /// "Module|Screen|Action", as UserPermissionService builds it.
        /// </summary>
        public string Key { get; set; } = string.Empty;
        /// <summary>
        /// A new record starts with IsAllowed false until it is set.
        /// </summary>
        public bool IsAllowed { get; set; }
    }
}

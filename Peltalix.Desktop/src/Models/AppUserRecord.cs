/*
 * Holds one application user's account data: display and login names, password, contact details,
 * and the permission group, kept both as an id and as a name.
 */
using System;

namespace Peltalix.Desktop.Models
{
    public sealed class AppUserRecord
    {
        /// <summary>
        /// Defaults to a new GUID in "N" format (32 hex digits, no hyphens), so each new record has
        /// a fresh id until one is assigned.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string DisplayName { get; set; } = string.Empty;
        public string UserName { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
        public string Phone { get; set; } = string.Empty;
        public string PermissionGroupId { get; set; } = string.Empty;
        public string PermissionGroupName { get; set; } = string.Empty;
    }
}

/*
 * A named permission group with a fresh hex id and its list of per-action permission records.
 */
using System;
using System.Collections.Generic;

namespace Peltalix.Desktop.Models
{
    public sealed class PermissionGroupRecord
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Name { get; set; } = string.Empty;
        public List<PermissionActionRecord> Permissions { get; set; } = new();
    }
}

/*
 * Holds an entry's Arabic and English names under a generated id.
 */
using System;

namespace Peltalix.Desktop.Models
{
    public sealed class SalesNoteRecord : AuditedRecord
    {
        /// <summary>
        /// Each new instance gets a fresh GUID written as 32 hex digits without hyphens.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string ArabicName { get; set; } = string.Empty;
        public string EnglishName { get; set; } = string.Empty;
    }
}

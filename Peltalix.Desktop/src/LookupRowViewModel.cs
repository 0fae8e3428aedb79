/*
 * Wraps a LookupRecord for display, passing its fields through unchanged alongside a delete flag.
 */
using Peltalix.Desktop.Models;

namespace Peltalix.Desktop
{
    public sealed class LookupRowViewModel
    {
        public LookupRecord Record { get; }
        /// <summary>
        /// Set by the caller at construction and never recomputed.
        /// </summary>
        public bool CanDelete { get; }

        public string Id => Record.Id;
        public string Code => Record.Code;
        public string ArabicName => Record.ArabicName;
        public string EnglishName => Record.EnglishName;
        public decimal DeliveryValue => Record.DeliveryValue;

        public LookupRowViewModel(LookupRecord record, bool canDelete)
        {
            Record = record;
            CanDelete = canDelete;
        }
    }
}

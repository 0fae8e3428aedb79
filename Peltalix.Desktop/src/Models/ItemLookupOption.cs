/*
 * A pick-list entry for an item: ToString shows "Code - ArabicName", or the Arabic name alone when
 * the code is blank.
 */
namespace Peltalix.Desktop.Models
{
    public sealed class ItemLookupOption
    {
        public string Id { get; set; } = string.Empty;
        public string Code { get; set; } = string.Empty;
        public string ArabicName { get; set; } = string.Empty;

        public override string ToString() => string.IsNullOrWhiteSpace(Code)
            ? ArabicName
            : $"{Code} - {ArabicName}";
    }
}

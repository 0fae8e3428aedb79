/*
 * Maps free-form item type text onto five canonical tracking type constants and reports whether,
 * and how, an item type needs tracking. Every predicate goes through Normalize, so surrounding
 * whitespace, case differences and alias spellings all compare equal to the canonical constant.
 */
using System;
using System.Linq;

namespace Peltalix.Desktop
{
    /// <summary>
    /// Canonical item tracking types.
    /// </summary>
    internal static class TrackingTypeHelper
    {
        public const string Serial = "سيريال";
        public const string Expiry = "صلاحية";
        public const string Operation = "تشغيلي";
        public const string VariantOne = "متغير واحد";
        public const string VariantTwo = "متغيرين";

        /// <summary>
        /// Each alias array begins with its canonical value, and Normalize maps every other entry
        /// to that same constant; the two variant types have no aliases and match only their exact
        /// constants.
        /// </summary>
        private static readonly string[] SerialAliases = { "سيريال", "Ø³ÙŠØ±ÙŠØ§Ù„" };
        private static readonly string[] ExpiryAliases = { "صلاحية", "ØµÙ„Ø§Ø\u00ADÙŠØ©" };
        private static readonly string[] OperationAliases = { "تشغيلي", "تشغيل", "ØªØ´ØºÙŠÙ„ÙŠ", "ØªØ´ØºÙŠÙ„" };

        /// <summary>
        /// Null or whitespace input gives an empty string. Trimmed input is checked
        /// case-insensitively against serial, expiry and operation aliases and then the two
        /// variants, in that order. Unknown text comes back trimmed but otherwise unchanged.
        /// </summary>
        public static string Normalize(string itemType)
        {
            var normalized = (itemType ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(normalized))
                return string.Empty;

            if (SerialAliases.Any(alias => string.Equals(alias, normalized, StringComparison.OrdinalIgnoreCase)))
                return Serial;

            if (ExpiryAliases.Any(alias => string.Equals(alias, normalized, StringComparison.OrdinalIgnoreCase)))
                return Expiry;

            if (OperationAliases.Any(alias => string.Equals(alias, normalized, StringComparison.OrdinalIgnoreCase)))
                return Operation;

            if (string.Equals(normalized, VariantOne, StringComparison.OrdinalIgnoreCase))
                return VariantOne;

            if (string.Equals(normalized, VariantTwo, StringComparison.OrdinalIgnoreCase))
                return VariantTwo;

            return normalized;
        }

        /// <summary>
        /// True only for the five canonical types after normalization, so empty or unknown types
        /// return false.
        /// </summary>
        public static bool RequiresTracking(string itemType)
        {
            return Normalize(itemType) switch
            {
                Serial => true,
                Expiry => true,
                Operation => true,
                VariantOne => true,
                VariantTwo => true,
                _ => false,
            };
        }

        public static bool IsSerial(string itemType) => Normalize(itemType) == Serial;

        public static bool IsExpiry(string itemType) => Normalize(itemType) == Expiry;

        public static bool IsOperation(string itemType) => Normalize(itemType) == Operation;

        public static bool IsVariantOne(string itemType) => Normalize(itemType) == VariantOne;

        public static bool IsVariantTwo(string itemType) => Normalize(itemType) == VariantTwo;

        /// <summary>
        /// True for either of the two variant types.
        /// </summary>
        public static bool IsVariant(string itemType) => IsVariantOne(itemType) || IsVariantTwo(itemType);
    }
}

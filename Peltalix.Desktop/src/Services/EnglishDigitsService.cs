using System.Globalization;
using System.Text;

namespace Peltalix.Desktop.Services;

/// <summary>
/// Keeps numbers in ASCII digits across the program: the English number culture used for display
/// and parsing, and the conversion of Arabic-Indic and Persian digits typed or pasted by the user.
/// </summary>
public static class EnglishDigitsService
{
    /// <summary>
    /// en-US with ASCII native digits and no digit substitution, read-only so it can be shared by
    /// every thread.
    /// </summary>
    public static CultureInfo Culture { get; } = CreateCulture();

    /// <summary>
    /// Replaces Arabic-Indic (٠-٩) and Persian (۰-۹) digits with 0-9, and the Arabic decimal and
    /// thousands separators (٫ ٬) with "." and ",". Null gives an empty string; other characters
    /// are kept as they are.
    /// </summary>
    public static string NormalizeDigits(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        StringBuilder? builder = null;
        for (var i = 0; i < value.Length; i++)
        {
            var ch = value[i];
            var converted = ConvertChar(ch);
            if (converted != ch)
            {
                builder ??= new StringBuilder(value);
                builder[i] = converted;
            }
        }

        return builder?.ToString() ?? value;
    }

    public static string FormatDecimal(decimal value, string format)
    {
        return value.ToString(string.IsNullOrWhiteSpace(format) ? "0.##" : format, Culture);
    }

    /// <summary>
    /// Parses after converting the digits. Blank text fails with 0. Group separators and a leading
    /// sign are accepted, so "١٬٢٥٠٫٥" parses as 1250.5.
    /// </summary>
    public static bool TryParseDecimal(string? text, out decimal value)
    {
        var normalized = NormalizeDigits(text).Trim();
        if (normalized.Length == 0)
        {
            value = 0m;
            return false;
        }

        if (decimal.TryParse(normalized, NumberStyles.Number, Culture, out value))
        {
            return true;
        }

        value = 0m;
        return false;
    }

    private static char ConvertChar(char ch)
    {
        if (ch >= '\u0660' && ch <= '\u0669')
        {
            return (char)('0' + (ch - '\u0660'));
        }

        if (ch >= '\u06F0' && ch <= '\u06F9')
        {
            return (char)('0' + (ch - '\u06F0'));
        }

        return ch switch
        {
            '\u066B' => '.',
            '\u066C' => ',',
            _ => ch
        };
    }

    private static CultureInfo CreateCulture()
    {
        var culture = (CultureInfo)CultureInfo.GetCultureInfo("en-US").Clone();
        culture.NumberFormat.NativeDigits = ["0", "1", "2", "3", "4", "5", "6", "7", "8", "9"];
        culture.NumberFormat.DigitSubstitution = DigitShapes.None;
        return CultureInfo.ReadOnly(culture);
    }
}

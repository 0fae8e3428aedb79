/*
 * Formats decimals in accounting style, with thousands separators, two decimals, negatives in
 * parentheses and zero as 0.00, both in code and in XAML bindings.
 */
namespace Peltalix.Desktop.Services
{
    public static class AccountingNumberFormatter
    {
        public const string XamlFormat = "{}{0:#,##0.00;(#,##0.00);0.00}";

        public static string Format(decimal value)
        {
            return value.ToString("#,##0.00;(#,##0.00);0.00");
        }
    }
}

/*
 * Checks four static helpers with fixed inputs and expected outputs: accounting number text, digit
 * normalisation and decimal parsing, the next numeric code, and the comparison key for Arabic
 * names. Each assertion calls a helper once and compares its result directly, with no shared state
 * between them.
 */
using Peltalix.Desktop.Services;
using Xunit;

namespace Peltalix.Tests;

public class CoreRulesTests
{
    [Theory]
    [InlineData(1234.5, "1,234.50")]
    [InlineData(-1234.5, "(1,234.50)")]
    [InlineData(0, "0.00")]
    public void AccountingNumberFormatter_ShowsNegativesInParentheses(decimal value, string expected)
    {
        Assert.Equal(expected, AccountingNumberFormatter.Format(value));
    }

    [Fact]
    public void EnglishDigits_ConvertsArabicIndicAndPersianDigitsAndSeparators()
    {
        // Arabic-Indic digits become ASCII digits, and the Arabic thousands and decimal separators
        // become "," and ".".
        Assert.Equal("2026-12-14 1,250.5", EnglishDigitsService.NormalizeDigits("٢٠٢٦-١٢-١٤ ١٬٢٥٠٫٥"));
        Assert.Equal("0789", EnglishDigitsService.NormalizeDigits("۰۷۸۹"));
        Assert.Equal(string.Empty, EnglishDigitsService.NormalizeDigits(null));
        Assert.True(EnglishDigitsService.TryParseDecimal("١٬٢٥٠٫٥", out var parsed));
        Assert.Equal(1250.5m, parsed);
        Assert.False(EnglishDigitsService.TryParseDecimal("  ", out _));
    }

    [Fact]
    public void NextCode_FollowsTheHighestNumericCodeAndSkipsTextCodes()
    {
        Assert.Equal("0001", LocalDataStoreService.NextCode(Array.Empty<string>()));
        // Only all-digit codes count. 3 and 12 give a highest value of 12, so the next code is 13,
        // padded to the default width of four; "A-9" and the empty code are skipped.
        Assert.Equal("0013", LocalDataStoreService.NextCode(new[] { "0003", "A-9", "12", "" }));
        Assert.Equal("000008", LocalDataStoreService.NextCode(new[] { "7" }, 6));
    }

    [Fact]
    public void ArabicNameIdentity_IgnoresDiacriticsLetterFormsAndPunctuation()
    {
        // Diacritics, final letter forms, hamza on alef, extra spaces and hyphens all reduce to
        // one key, while a different word gives another key. Latin text is lower-cased, "_"
        // becomes a space and the full stop is dropped.
        var key = LocalDataStoreService.NormalizeArabicIdentity("مؤسسة الأمل");
        Assert.Equal(key, LocalDataStoreService.NormalizeArabicIdentity("  مُؤسسه  الامل "));
        Assert.Equal(key, LocalDataStoreService.NormalizeArabicIdentity("مؤسسة-الأمل"));
        Assert.Equal(LocalDataStoreService.NormalizeArabicIdentity("مستشفى"), LocalDataStoreService.NormalizeArabicIdentity("مستشفي"));
        Assert.NotEqual(key, LocalDataStoreService.NormalizeArabicIdentity("مؤسسة النور"));
        Assert.Equal("abc co", LocalDataStoreService.NormalizeArabicIdentity("ABC_Co."));
    }
}

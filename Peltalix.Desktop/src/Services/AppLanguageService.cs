namespace Peltalix.Desktop.Services;

/// <summary>
/// The languages the program offers (the codes the sign-in screen understands: "ar" and "en"),
/// the texts of the language screen, and applying a language's direction to the running program.
/// The choice itself is saved by the caller in AppSettings.Language through AppSettingsService.
/// </summary>
public static class AppLanguageService
{
    private const string DefaultCode = "ar";

    public static IReadOnlyList<AppLanguage> Languages { get; } =
    [
        new AppLanguage { Code = "ar", ArabicName = "العربية", NativeName = "العربية", Direction = FlowDirection.RightToLeft },
        new AppLanguage { Code = "en", ArabicName = "الإنجليزية", NativeName = "English", Direction = FlowDirection.LeftToRight }
    ];

    private static readonly Dictionary<string, Dictionary<string, string>> Texts = new(StringComparer.OrdinalIgnoreCase)
    {
        ["ar"] = new(StringComparer.OrdinalIgnoreCase)
        {
            ["Language"] = "اللغة",
            ["ChooseLanguage"] = "اختر لغة البرنامج",
            ["Apply"] = "تطبيق",
            ["Note"] = "تُحفظ اللغة المختارة ويُطبق اتجاهها على الشاشات المفتوحة فوراً، وتفتح بها شاشة الدخول في المرة القادمة."
        },
        ["en"] = new(StringComparer.OrdinalIgnoreCase)
        {
            ["Language"] = "Language",
            ["ChooseLanguage"] = "Choose the program language",
            ["Apply"] = "Apply",
            ["Note"] = "The chosen language is saved and its direction is applied to the open screens at once; the sign-in screen opens in it next time."
        }
    };

    /// <summary>
    /// An unknown or blank code gives Arabic, the program's default language.
    /// </summary>
    public static AppLanguage GetLanguage(string? code) =>
        Languages.FirstOrDefault(l => string.Equals(l.Code, code?.Trim(), StringComparison.OrdinalIgnoreCase))
        ?? Languages.First(l => l.Code == DefaultCode);

    /// <summary>
    /// Text of a key in the given language, falling back to Arabic and then to the key itself.
    /// </summary>
    public static string Translate(string key, string? code)
    {
        var language = GetLanguage(code);
        if (Texts.TryGetValue(language.Code, out var texts) && texts.TryGetValue(key, out var text))
        {
            return text;
        }

        return Texts[DefaultCode].TryGetValue(key, out var arabic) ? arabic : key;
    }

    /// <summary>
    /// Sets the language's direction on every open window and in the application resource
    /// "ContentFlowDirection" that screens bind to. Does nothing without a running application.
    /// </summary>
    public static void Apply(string? code)
    {
        var application = Application.Current;
        if (application is null)
        {
            return;
        }

        var direction = GetLanguage(code).Direction;
        application.Resources["ContentFlowDirection"] = direction;
        foreach (Window window in application.Windows)
        {
            window.FlowDirection = direction;
        }
    }
}

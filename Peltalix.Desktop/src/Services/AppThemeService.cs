using System.Windows.Media;

namespace Peltalix.Desktop.Services;

/// <summary>
/// The program's colour designs and applying one to the application resources. The chosen name is
/// saved by the caller in AppSettings.ThemeName through AppSettingsService.
/// </summary>
public static class AppThemeService
{
    /// <summary>
    /// The default design, the same name AppSettings starts with.
    /// </summary>
    private const string DefaultThemeName = "الأزرق الكلاسيكي";

    public static IReadOnlyList<AppTheme> Themes { get; } =
    [
        new AppTheme { Name = DefaultThemeName, Category = "كلاسيكي", Primary = "#1E5AA8", Secondary = "#143D73", Accent = "#2F80ED", Background = "#F4F7FB" },
        new AppTheme { Name = "الأخضر الزمردي", Category = "كلاسيكي", Primary = "#0F7B5F", Secondary = "#0A5641", Accent = "#1FAE84", Background = "#F2F8F5" },
        new AppTheme { Name = "العنابي الملكي", Category = "كلاسيكي", Primary = "#8E2437", Secondary = "#621826", Accent = "#C2475D", Background = "#FAF3F4" },
        new AppTheme { Name = "البنفسجي العصري", Category = "عصري", Primary = "#5B3FA8", Secondary = "#3E2A75", Accent = "#8A6CE0", Background = "#F6F4FC" },
        new AppTheme { Name = "الفيروزي", Category = "عصري", Primary = "#0E7C86", Secondary = "#0A5960", Accent = "#22B3C1", Background = "#F1F9FA" },
        new AppTheme { Name = "البرتقالي الدافئ", Category = "عصري", Primary = "#C25E12", Secondary = "#8A420C", Accent = "#F08A32", Background = "#FDF6F0" },
        new AppTheme { Name = "الرمادي الهادئ", Category = "هادئ", Primary = "#4A5568", Secondary = "#2D3748", Accent = "#718096", Background = "#F5F6F8" },
        new AppTheme { Name = "الكحلي الهادئ", Category = "هادئ", Primary = "#1F2F4D", Secondary = "#131D31", Accent = "#3C5A8F", Background = "#F3F5F9" }
    ];

    /// <summary>
    /// An unknown or blank name gives the default design.
    /// </summary>
    private static AppTheme GetTheme(string? name) =>
        Themes.FirstOrDefault(t => string.Equals(t.Name, name?.Trim(), StringComparison.Ordinal))
        ?? Themes.First(t => t.Name == DefaultThemeName);

    /// <summary>
    /// Replaces the theme colour resources at application level, so every DynamicResource that
    /// uses them updates at once. Does nothing without a running application.
    /// </summary>
    public static void Apply(string? themeName)
    {
        var application = Application.Current;
        if (application is null)
        {
            return;
        }

        var theme = GetTheme(themeName);
        var primary = ToColor(theme.Primary);
        var secondary = ToColor(theme.Secondary);
        var accent = ToColor(theme.Accent);
        var background = ToColor(theme.Background);

        var resources = application.Resources;
        resources["PrimaryBrush"] = ToBrush(primary);
        resources["SecondaryBrush"] = ToBrush(secondary);
        resources["AccentBrush"] = ToBrush(accent);
        resources["AppBackgroundBrush"] = ToBrush(background);
        resources["AccentColor"] = accent;
        resources["AccentDeepColor"] = secondary;
    }

    private static Color ToColor(string hex) => (Color)ColorConverter.ConvertFromString(hex);

    private static SolidColorBrush ToBrush(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }
}

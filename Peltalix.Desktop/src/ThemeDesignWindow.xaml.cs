/*
 * Lists every theme from AppThemeService as a card with colour swatches and lets the user apply
 * one. The themes load when the Loaded event fires, next to the currently saved theme name.
 * Clicking a card's button reads the theme name from the button's Tag, saves it into the settings
 * and then applies it, so the choice takes effect at once and is kept.
 */
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Peltalix.Desktop.Services;

namespace Peltalix.Desktop;

public partial class ThemeDesignWindow : Window
{
    private readonly AppSettingsService _settingsService = new();

    public ThemeDesignWindow()
    {
        InitializeComponent();
        Loaded += (_, _) => LoadThemes();
    }

    private void LoadThemes()
    {
        var settings = _settingsService.Load();
        CurrentThemeText.Text = $"التصميم الحالي: {settings.ThemeName}";
        ThemesItemsControl.ItemsSource = AppThemeService.Themes
            .Select(t => new ThemeCard(t))
            .ToList();
    }

    private void ApplyThemeButton_Click(object sender, RoutedEventArgs e)
    {
        // A sender without a string Tag is ignored, so nothing is saved or applied.
        if (sender is not FrameworkElement { Tag: string themeName })
        {
            return;
        }

        var settings = _settingsService.Load();
        settings.ThemeName = themeName;
        _settingsService.Save(settings);
        AppThemeService.Apply(themeName);
        CurrentThemeText.Text = $"التصميم الحالي: {themeName}";
        StatusTextBlock.Text = "تم تطبيق التصميم وحفظه بنجاح.";
    }

    private sealed class ThemeCard
    {
        public ThemeCard(AppTheme theme)
        {
            Name = theme.Name;
            Category = theme.Category;
            PrimaryBrush = Brush(theme.Primary);
            SecondaryBrush = Brush(theme.Secondary);
            AccentBrush = Brush(theme.Accent);
            BackgroundBrush = Brush(theme.Background);
        }

        public string Name { get; }
        public string Category { get; }
        public SolidColorBrush PrimaryBrush { get; }
        public SolidColorBrush SecondaryBrush { get; }
        public SolidColorBrush AccentBrush { get; }
        public SolidColorBrush BackgroundBrush { get; }

        /// <summary>
        /// Parses a colour string such as "#1E88E5" with WPF's ColorConverter. A string it cannot
        /// parse throws while the card list is being built.
        /// </summary>
        private static SolidColorBrush Brush(string hex) => new((Color)ColorConverter.ConvertFromString(hex));
    }
}

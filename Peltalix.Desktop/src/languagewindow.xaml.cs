/*
 * Lets the user pick an interface language from the languages AppLanguageService provides, and
 * saves the choice to app settings. On load it reads the saved code, fills the list, preselects
 * the matching entry and localizes its own text. Changing the selection only updates the pending
 * code. Clicking Apply saves the code, applies it through AppLanguageService, retranslates the
 * window and shows a note.
 */
using System.Linq;
using System.Windows;
using Peltalix.Desktop.Services;

namespace Peltalix.Desktop;

public partial class LanguageWindow : Window
{
    private readonly AppSettingsService _settingsService = new();
    /// <summary>
    /// Pending language code. The "ar" default is replaced by the saved setting as soon as the
    /// window loads.
    /// </summary>
    private string _selectedCode = "ar";

    public LanguageWindow()
    {
        InitializeComponent();
        Loaded += (_, _) => LoadLanguages();
    }

    private void LoadLanguages()
    {
        var settings = _settingsService.Load();
        _selectedCode = settings.Language;

        LanguagesListBox.ItemsSource = AppLanguageService.Languages
            .Select(l => new LanguageRow(l))
            .ToList();

        // If no listed language matches the saved code, nothing is selected. _selectedCode still
        // holds the saved code, so Apply saves it back unchanged.
        LanguagesListBox.SelectedItem = LanguagesListBox.Items
            .Cast<LanguageRow>()
            .FirstOrDefault(l => l.Code == _selectedCode);

        ApplyText(settings.Language);
    }

    private void LanguagesListBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // The type check skips null, which occurs when the selection is cleared, so the last
        // chosen code is kept.
        if (LanguagesListBox.SelectedItem is LanguageRow row)
        {
            _selectedCode = row.Code;
        }
    }

    private void ApplyButton_Click(object sender, RoutedEventArgs e)
    {
        // Settings are loaded afresh and only Language is changed before saving, so the other
        // stored settings are written back as loaded.
        var settings = _settingsService.Load();
        settings.Language = _selectedCode;
        _settingsService.Save(settings);

        AppLanguageService.Apply(_selectedCode);
        ApplyText(_selectedCode);

        MessageBox.Show(
            AppLanguageService.Translate("Note", _selectedCode),
            AppLanguageService.Translate("Language", _selectedCode),
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    private void ApplyText(string code)
    {
        var language = AppLanguageService.GetLanguage(code);
        // Switches layout direction to match the language, so right-to-left languages mirror the
        // window.
        FlowDirection = language.Direction;

        TitleTextBlock.Text = AppLanguageService.Translate("Language", code);
        HintTextBlock.Text = AppLanguageService.Translate("ChooseLanguage", code);
        ApplyButton.Content = AppLanguageService.Translate("Apply", code);

        NoteTextBlock.Text = AppLanguageService.Translate("Note", code);
    }

    private sealed class LanguageRow
    {
        public LanguageRow(AppLanguage language)
        {
            Code = language.Code;
            ArabicName = language.ArabicName;
            NativeName = language.NativeName;
            // Any direction other than RightToLeft is shown as "LTR".
            DirectionText = language.Direction == FlowDirection.RightToLeft ? "RTL" : "LTR";
        }

        public string Code { get; }
        public string ArabicName { get; }
        public string NativeName { get; }
        public string DirectionText { get; }
    }
}

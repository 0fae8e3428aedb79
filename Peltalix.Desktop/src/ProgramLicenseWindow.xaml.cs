/*
 * Shows this machine's hardware ID and license state, and activates the program by sending an
 * entered code with that ID to the activation API. Settings are loaded once into _settings.
 * LoadLicenseData redraws every control from those settings and is called again after a successful
 * activation. On success the returned license details are saved, the settings are reloaded, and
 * the active state is worked out again from the reloaded data.
 */
using System.Windows;
using Peltalix.Desktop.Services;

namespace Peltalix.Desktop;

public partial class ProgramLicenseWindow : Window
{
    private Models.AppSettings _settings;
    private readonly AppSettingsService _settingsService = new();
    private readonly ActivationService _activationService = new();
    private readonly ActivationApiService _activationApiService = new();
    private readonly HardwareIdService _hardwareIdService = new();
    /// <summary>
    /// Read once in the constructor; the same value is shown, copied and sent with every activation
    /// request.
    /// </summary>
    private readonly string _hardwareId;

    public ProgramLicenseWindow()
    {
        InitializeComponent();
        _settings = _settingsService.Load();
        _hardwareId = _hardwareIdService.GetHardwareId();
        LoadLicenseData();
    }

    private void LoadLicenseData()
    {
        var isActive = _activationService.IsActive(_settings);

        HardwareIdTextBox.Text = _hardwareId;
        // When active, the stored code is shown read-only and the Activate button is hidden; when
        // inactive, the box is empty and editable.
        ActivationCodeTextBox.Text = isActive ? _settings.ActivationCode : string.Empty;
        ActivationCodeTextBox.IsReadOnly = isActive;
        ActivateButton.Visibility = isActive ? Visibility.Collapsed : Visibility.Visible;

        StatusTextBlock.Text = isActive
            ? "البرنامج مفعل بالفعل. يمكنك مراجعة معرف الجهاز وكود التفعيل الحالي من هنا."
            : "البرنامج غير مفعل حالياً. انسخ معرف الجهاز للحصول على كود التفعيل، ثم اكتب الكود الصحيح هنا لتفعيل البرنامج.";

        ResultTextBlock.Foreground = isActive ? System.Windows.Media.Brushes.ForestGreen : System.Windows.Media.Brushes.DarkGoldenrod;
        ResultTextBlock.Text = isActive ? BuildActiveMessage() : "في انتظار إدخال كود التفعيل.";
    }

    private string BuildActiveMessage()
    {
        // State 1 means a lifetime license; any other active state shows the expiry date in
        // yyyy-MM-dd form when one is stored.
        if (_settings.ActivationState == 1)
        {
            return "الرخصة مفعلة مدى الحياة.";
        }

        return _settings.ActivationExpiryUtc.HasValue
            ? $"الرخصة مفعلة حتى {_settings.ActivationExpiryUtc:yyyy-MM-dd}."
            : "الرخصة مفعلة.";
    }

    private void CopyHardwareIdButton_Click(object sender, RoutedEventArgs e)
    {
        Clipboard.SetText(_hardwareId);
        ResultTextBlock.Foreground = System.Windows.Media.Brushes.ForestGreen;
        ResultTextBlock.Text = "تم نسخ معرف الجهاز.";
    }

    private async void ActivateButton_Click(object sender, RoutedEventArgs e)
    {
        // The code is trimmed, and blank input is rejected before any request is made.
        var code = ActivationCodeTextBox.Text.Trim();

        if (string.IsNullOrWhiteSpace(code))
        {
            ResultTextBlock.Foreground = System.Windows.Media.Brushes.Firebrick;
            ResultTextBlock.Text = "من فضلك أدخل كود التفعيل.";
            return;
        }

        try
        {
            // The button is disabled while the request runs so it cannot be sent twice. The
            // finally block re-enables it even when LoadLicenseData has just hidden it.
            ActivateButton.IsEnabled = false;
            ResultTextBlock.Foreground = System.Windows.Media.Brushes.DarkGoldenrod;
            ResultTextBlock.Text = "جارٍ التحقق من كود التفعيل...";

            var result = await _activationApiService.ValidateSerialAsync(_hardwareId, code);

            if (!result.Succeeded)
            {
                ResultTextBlock.Foreground = System.Windows.Media.Brushes.Firebrick;
                ResultTextBlock.Text = "كود التفعيل غير صحيح أو غير مخصص لهذا الجهاز.";
                return;
            }

            _settings.IsActivated = true;
            _settings.ActivationState = result.ActivationState;
            _settings.ActivationExpiryUtc = result.ExpiryUtc;
            _settings.ActivationCode = code;
            _settings.ActivatedModules = result.Modules.ToList();
            _settings.ActivationPassword = result.ConnectionPassword;
            _settings.RemoteBackupIntervalHours = result.BackupIntervalHours;
            // Saving and then reloading makes the screen show the persisted values. IsActivated is
            // then recomputed by ActivationService instead of keeping the true set above.
            _settingsService.Save(_settings);
            _settings = _settingsService.Load();
            _settings.IsActivated = _activationService.IsActive(_settings);
            LoadLicenseData();
            ResultTextBlock.Foreground = System.Windows.Media.Brushes.ForestGreen;
            ResultTextBlock.Text = "تم تفعيل البرنامج بنجاح.";
        }
        catch
        {
            // Any exception from the request or from saving, not only a network failure, shows the
            // connection-failure message.
            ResultTextBlock.Foreground = System.Windows.Media.Brushes.Firebrick;
            ResultTextBlock.Text = "تعذر الاتصال بسيرفر التفعيل حالياً.";
        }
        finally
        {
            ActivateButton.IsEnabled = true;
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
}

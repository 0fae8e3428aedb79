/*
 * Backs a WPF window for editing e-invoice settings, bound to one ElectronicInvoiceSettings object
 * that is loaded when the window opens and saved through ElectronicInvoiceSettingsService. The
 * Egypt section can pick a signing certificate, and it can request an access token with the
 * client-credentials grant and show it in a popup. The save, certificate and token actions each
 * write the whole Settings object back through the service. Before saving or logging in, the Egypt
 * endpoint addresses are normalized for the selected environment.
 */
using System.Windows;
using System.Text.Json;
using Peltalix.Desktop.Models;
using Peltalix.Desktop.Services;

namespace Peltalix.Desktop;

public partial class ElectronicInvoiceSettingsWindow : Window
{
    private readonly ElectronicInvoiceSettingsService _service = new();

    /// <summary>
    /// Starts as an empty instance so bindings made before Loaded have an object to read; Loaded
    /// then replaces it with whatever the service returns.
    /// </summary>
    public ElectronicInvoiceSettings Settings { get; private set; } = new();

    /// <summary>
    /// The second entry is the exact string ApplyEgyptProductionDefaultsIfNeeded compares against
    /// to switch to production endpoints, so renaming it here breaks that switch.
    /// </summary>
    public List<string> EnvironmentOptions { get; } =
    [
        "تجربة",
        "حقيقي"
    ];

    public List<string> SaudiInvoiceTypeOptions { get; } =
    [
        "فاتورة ضريبية",
        "فاتورة ضريبية مبسطة"
    ];

    /// <summary>
    /// Each option pairs a display label with the one-letter code shown in its parentheses.
    /// </summary>
    public List<EtaOption> EgyptTaxpayerTypeOptions { get; } =
    [
        new("شخص (P)", "P"),
        new("شركة محلية (B)", "B"),
        new("شركة أجنبية (F)", "F")
    ];

    public ElectronicInvoiceSettingsWindow()
    {
        InitializeComponent();

        Loaded += ElectronicInvoiceSettingsWindow_Loaded;
    }

    private void ElectronicInvoiceSettingsWindow_Loaded(object sender, RoutedEventArgs e)
    {
        Settings = _service.Load();

        // WPF raises no change when DataContext is set to the same object, so it is cleared first;
        // this forces every binding to re-read the replaced Settings.
        DataContext = null;
        DataContext = this;
    }

    private void ReadEgyptCertificateButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Tries three lookups in turn, taking the first non-null result: a store selection
            // filtered by the saved issuer, discovery by that issuer, then discovery with an empty
            // issuer.
            var certificate = EtaDocumentSigner.SelectSigningCertificateFromWindowsStore(Settings.Egypt.SignatureIssuer)
                              ?? EtaDocumentSigner.DiscoverSigningCertificate(Settings.Egypt.SignatureIssuer)
                              ?? EtaDocumentSigner.DiscoverSigningCertificate(string.Empty);
            if (certificate == null)
            {
                MessageBox.Show(
                    "لم يتم العثور على شهادة توقيع إلكتروني في Windows Certificate Store. تأكد من تركيب USB Token وتسجيل الدخول في EnterSafe PKI Manager ثم جرب مرة أخرى.",
                    "شهادة التوقيع",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // The saved issuer becomes the chosen certificate's issuer, so the next lookup above
            // filters by it. The settings are rebound and saved immediately, without waiting for
            // the Save button.
            Settings.Egypt.CertificateSerialNumber = certificate.SerialNumber;
            Settings.Egypt.SignatureIssuer = certificate.Issuer;
            DataContext = null;
            DataContext = this;
            _service.Save(Settings);

            MessageBox.Show(
                $"تم اختيار شهادة التوقيع وحفظ Serial Number.\n\n{EtaDocumentSigner.DescribeCertificate(certificate)}\n\nلو Private Key Access ليست OK، افتح EnterSafe PKI Manager واعمل Log in للتوكن ثم شغّل الإرسال مرة أخرى.",
                "شهادة التوقيع",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"فشل قراءة شهادة التوقيع: {ex.Message}", "شهادة التوقيع", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        // Runs first so that, in production, the fixed endpoints and EnableRealSubmit are what get
        // saved, not any values typed in.
        ApplyEgyptProductionDefaultsIfNeeded();
        _service.Save(Settings);

        MessageBox.Show("تم حفظ إعدادات الفاتورة الإلكترونية بنجاح.",
            "إعدادات الفاتورة الإلكترونية",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    private async void EgyptLoginTokenButton_Click(object sender, RoutedEventArgs e)
    {
        // Ensures TokenEndpoint is filled before RequestEgyptTokenAsync reads it.
        ApplyEgyptProductionDefaultsIfNeeded();

        if (string.IsNullOrWhiteSpace(Settings.Egypt.ClientId) || string.IsNullOrWhiteSpace(Settings.Egypt.ClientSecret))
        {
            MessageBox.Show("أدخل Client ID و Client Secret أولًا.", "ETA Login", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            // Disabling the window blocks repeat clicks while the request is awaited; the finally
            // block re-enables it even after an error.
            IsEnabled = false;
            var token = await RequestEgyptTokenAsync();
            // The token is stored and saved only after a successful response; on failure the
            // previous token stays.
            Settings.Egypt.AccessToken = token;
            _service.Save(Settings);
            ShowTokenPopup(token);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"فشل تسجيل الدخول وجلب التوكين: {ex.Message}", "ETA Login", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            IsEnabled = true;
        }
    }

    private void ApplyEgyptProductionDefaultsIfNeeded()
    {
        // Production overwrites all three addresses and forces EnableRealSubmit on every call.
        // Other environments only fill blanks and leave EnableRealSubmit as it was.
        if (Settings.Egypt.Environment == "حقيقي")
        {
            Settings.Egypt.IdentityBaseUrl = "https://id.eta.gov.eg";
            Settings.Egypt.ApiBaseUrl = "https://api.invoicing.eta.gov.eg";
            Settings.Egypt.TokenEndpoint = "https://id.eta.gov.eg/connect/token";
            Settings.Egypt.EnableRealSubmit = true;
            return;
        }

        if (string.IsNullOrWhiteSpace(Settings.Egypt.IdentityBaseUrl))
            Settings.Egypt.IdentityBaseUrl = "https://id.preprod.eta.gov.eg";

        if (string.IsNullOrWhiteSpace(Settings.Egypt.ApiBaseUrl))
            Settings.Egypt.ApiBaseUrl = "https://api.preprod.invoicing.eta.gov.eg";

        if (string.IsNullOrWhiteSpace(Settings.Egypt.TokenEndpoint))
            Settings.Egypt.TokenEndpoint = Settings.Egypt.IdentityBaseUrl.TrimEnd('/') + "/connect/token";
    }

    private async Task<string> RequestEgyptTokenAsync()
    {
        var endpoint = string.IsNullOrWhiteSpace(Settings.Egypt.TokenEndpoint)
            ? Settings.Egypt.IdentityBaseUrl.TrimEnd('/') + "/connect/token"
            : Settings.Egypt.TokenEndpoint.Trim();

        // Gives up after 45 seconds. The client is disposed when the method returns.
        using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(45) };
        // Builds a form-encoded client-credentials body. Id and secret are trimmed, so stray
        // spaces pasted into the fields do not reach the server.
        using var content = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "client_credentials",
            ["client_id"] = Settings.Egypt.ClientId.Trim(),
            ["client_secret"] = Settings.Egypt.ClientSecret.Trim(),
            ["scope"] = "InvoicingAPI"
        });

        using var response = await client.PostAsync(endpoint, content);
        var body = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            // The status code, reason and raw body go into the message that the click handler
            // shows to the user.
            throw new Exception($"{(int)response.StatusCode} {response.ReasonPhrase}: {body}");
        }

        // A body that is not JSON throws here, and the caller's catch reports it.
        using var document = JsonDocument.Parse(body);
        if (!document.RootElement.TryGetProperty("access_token", out var tokenElement))
        {
            throw new Exception("الرد لا يحتوي على access_token: " + body);
        }

        // A missing access_token throws above, but a JSON null token comes back as an empty string
        // and is saved as such.
        return tokenElement.GetString() ?? string.Empty;
    }

    /// <summary>
    /// Shows the token in a read-only, wrapping text box so it can be selected and copied.
    /// </summary>
    private void ShowTokenPopup(string token)
    {
        var window = new Window
        {
            Title = "Token",
            Owner = this,
            Width = 760,
            Height = 360,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            FlowDirection = System.Windows.FlowDirection.RightToLeft
        };

        var panel = new System.Windows.Controls.DockPanel { Margin = new Thickness(16) };
        var title = new System.Windows.Controls.TextBlock
        {
            Text = "تم جلب التوكين وحفظه في إعدادات الفاتورة الإلكترونية المصرية",
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 0, 0, 10)
        };
        // The title is docked at the top; the text box, added last, fills the remaining space.
        System.Windows.Controls.DockPanel.SetDock(title, System.Windows.Controls.Dock.Top);

        var box = new System.Windows.Controls.TextBox
        {
            Text = token,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
            IsReadOnly = true
        };

        panel.Children.Add(title);
        panel.Children.Add(box);
        window.Content = panel;
        // ShowDialog blocks until the popup closes, so the login handler's finally block
        // re-enables the window only afterwards.
        window.ShowDialog();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        // Closes without saving, so field edits not yet saved by one of the handlers above are
        // lost.
        Close();
    }
}

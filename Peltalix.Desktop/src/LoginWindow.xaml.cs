/*
 * Drives the startup sign-in screen, which covers trial and activation checks, database location
 * settings, language switching, the support overlay and the hand-off to the main window. The
 * constructor loads the saved settings and the device ID once, and every handler reads and changes
 * that shared _settings object, saving it back through the settings service whenever the language,
 * database path or activation data changes. The database, support, language and activation dialogs
 * are in-window panels inside one overlay host, and only one of them is shown at a time.
 * Activation state is recomputed from the activation service each time the activation panel is
 * refreshed, rather than trusted from the stored flag.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using Peltalix.Desktop.Models;
using Peltalix.Desktop.Services;

namespace Peltalix.Desktop
{
    public partial class LoginWindow : Window
    {
        /// <summary>
        /// Loads and saves the AppSettings object. Each save writes the whole shared _settings
        /// instance, so any field changed in memory beforehand is persisted along with it.
        /// </summary>
        private readonly AppSettingsService _settingsService = new AppSettingsService();
        private readonly ActivationService _activationService = new ActivationService();
        /// <summary>
        /// Checks a serial against the device ID and returns the activation state, expiry, modules
        /// and related values that ActivateProgramButton_Click stores.
        /// </summary>
        private readonly ActivationApiService _activationApiService = new ActivationApiService();
        private readonly HardwareIdService _hardwareIdService = new HardwareIdService();
        /// <summary>
        /// Shared mutable settings for the whole window. The empty instance is replaced by the
        /// loaded one in the constructor, and replaced again after the connection window reports a
        /// save.
        /// </summary>
        private AppSettings _settings = new AppSettings();
        /// <summary>
        /// Read once at construction. It is shown in the activation panel, copied to the clipboard
        /// and sent with every activation request.
        /// </summary>
        private string _hardwareId = string.Empty;

        public LoginWindow()
        {
            InitializeComponent();
            // Settings and the device ID must be ready before InitializeScreen, because language,
            // activation status and the trial message all read them.
            _settings = _settingsService.Load();
            _hardwareId = _hardwareIdService.GetHardwareId();
            InitializeScreen();
        }

        private void InitializeScreen()
        {
            StatusMessageText.Text = string.Empty;
            // The same version string goes to both the footer and the custom title bar.
            var versionText = "V " + GetApplicationVersion();
            VersionText.Text = versionText;
            TitleVersionText.Text = versionText;
            ApplySettingsToControls();
            // Applying the language also refreshes the activation panel, so the status text is
            // built in the chosen language.
            ApplyLanguage(_settings.Language);
            UpdateWindowStateIcon();
            UpdateActivationUi();
            // Runs last so that an expired trial can open the activation overlay on top of a fully
            // initialised screen.
            ShowTrialStateIfNeeded();
        }

        /// <summary>
        /// Copies the stored database name and path into both the read-only "current" fields and
        /// the editable fields. The edit boxes therefore start from the saved values every time
        /// this runs.
        /// </summary>
        private void ApplySettingsToControls()
        {
            CurrentDatabaseNameValueText.Text = _settings.DatabaseName;
            CurrentDatabasePathValueText.Text = _settings.DatabasePath;
            DatabaseNameTextBox.Text = _settings.DatabaseName;
            DatabasePathTextBox.Text = _settings.DatabasePath;
        }

        /// <summary>
        /// Only "ar", compared without case, selects Arabic. Any other value, including "en", gives
        /// the English, left-to-right layout. Every visible label, button and dialog caption is set
        /// here, so a new control needs a line here to follow language switches.
        /// </summary>
        private void ApplyLanguage(string language)
        {
            var isArabic = language.Equals("ar", StringComparison.OrdinalIgnoreCase);
            FlowDirection = isArabic ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
            LanguageButtonText.Text = isArabic ? "AR" : "EN";
            UsernameTextBox.TextAlignment = isArabic ? TextAlignment.Right : TextAlignment.Left;
            PasswordInput.FlowDirection = isArabic ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
            DatabaseNameTextBox.TextAlignment = isArabic ? TextAlignment.Right : TextAlignment.Left;
            // The path box stays left-aligned in both languages, unlike the other text inputs.
            DatabasePathTextBox.TextAlignment = TextAlignment.Left;
            Title = isArabic ? "تاجر" : "Peltalix";
            TitleAppNameText.Text = isArabic ? "تاجر" : "Peltalix";
            ActivationStatusText.Text = isArabic ? GetArabicActivationStatus() : GetEnglishActivationStatus();
            VersionLabelText.Text = isArabic ? "رقم الإصدار" : "Version";
            DatabaseButton.Content = isArabic ? "قاعدة البيانات" : "Database";
            LoginHeadingText.Text = isArabic ? "بوابة الدخول" : "Access Portal";
            UsernameLabelText.Text = isArabic ? "اسم المستخدم" : "Username";
            PasswordLabelText.Text = isArabic ? "كلمة المرور" : "Password";
            LoginButton.Content = isArabic ? "تسجيل الدخول" : "Sign In";
            ForgotPasswordButton.Content = isArabic ? "نسيت كلمة المرور؟" : "Forgot password?";
            DatabaseDialogTitleText.Text = isArabic ? "إعدادات قاعدة البيانات" : "Database Settings";
            CurrentDatabaseSectionTitleText.Text = isArabic ? "قاعدة البيانات الحالية" : "Current Database";
            CurrentDatabaseNameLabelText.Text = isArabic ? "اسم قاعدة البيانات" : "Database Name";
            CurrentDatabasePathLabelText.Text = isArabic ? "مسار قاعدة البيانات" : "Database Path";
            ChangeDatabaseSectionTitleText.Text = isArabic ? "تغيير قاعدة البيانات" : "Change Database";
            EditableDatabaseNameLabelText.Text = isArabic ? "اسم قاعدة البيانات" : "Database Name";
            EditableDatabasePathLabelText.Text = isArabic ? "مسار قاعدة البيانات" : "Database Path";
            BrowseDatabaseButton.Content = isArabic ? "اختيار ملف" : "Choose File";
            DatabaseHintText.Text = isArabic
                ? "يمكنك ربط البرنامج بملف قاعدة بيانات جديد، وسيتم تحديث الاسم تلقائيًا بناءً على الملف المختار."
                : "You can connect the application to a different database file, and the name will update automatically from the selected file.";
            CloseDatabaseDialogButton.Content = isArabic ? "إغلاق" : "Close";
            SaveDatabaseButton.Content = isArabic ? "حفظ التغييرات" : "Save Changes";
            SupportDialogTitleText.Text = isArabic ? "تواصل مع الدعم الفني" : "Contact Technical Support";
            EgyptLabelText.Text = isArabic ? "جمهورية مصر العربية" : "Arab Republic of Egypt";
            SaudiLabelText.Text = isArabic ? "المملكة العربية السعودية" : "Kingdom of Saudi Arabia";
            LanguageDialogTitleText.Text = isArabic ? "اختيار اللغة" : "Choose Language";
            // The two language choices keep their own labels whatever the current language, so
            // either one can be recognised.
            ArabicLanguageButton.Content = "اللغة العربية";
            EnglishLanguageButton.Content = "ENGLISH";
            ActivationDialogTitleText.Text = isArabic ? "تفعيل البرنامج" : "Program Activation";
            ActivationInfoText.Text = isArabic
                ? "هذا هو معرف الجهاز الخاص بهذه النسخة. انسخه وأرسله لنا للحصول على كود التفعيل."
                : "This is the device ID for this installation. Copy it and send it to us to receive the activation code.";
            HardwareIdLabelText.Text = isArabic ? "معرف الجهاز" : "Device ID";
            CopyHardwareIdButton.Content = isArabic ? "نسخ" : "Copy";
            ActivationCodeLabelText.Text = isArabic ? "كود التفعيل" : "Activation Code";
            SavedActivationCodeLabelText.Text = isArabic ? "كود التفعيل الحالي" : "Current Activation Code";
            ActivateProgramButton.Content = isArabic ? "تفعيل البرنامج" : "Activate Program";
            TrialExpiredTitleText.Text = isArabic ? "انتهت فترة التجربة" : "Trial Period Expired";
            TrialExpiredMessageText.Text = isArabic
                ? "نشكرك على تجربة البرنامج ونتمنى أن يكون البرنامج لبى احتياجاتك ونكون عند حسن ظنك. تواصل معنا لتفعيل البرنامج."
                : "Thank you for trying the application. We hope it met your needs. Please contact us to activate your copy.";
            ActivationEgyptTitleText.Text = isArabic ? "جمهورية مصر العربية" : "Arab Republic of Egypt";
            ActivationSaudiTitleText.Text = isArabic ? "المملكة العربية السعودية" : "Kingdom of Saudi Arabia";
            // Rebuilds the activation status text and panel visibility after the labels change.
            UpdateActivationUi();
        }

        /// <summary>
        /// Prefers the informational version and cuts off any "+" suffix, so "1.4.2+abc123" becomes
        /// "1.4.2". A "+" at index 0 is not cut. When no informational version exists, the assembly
        /// version is shown with three parts.
        /// </summary>
        private static string GetApplicationVersion()
        {
            var informationalVersion = Assembly.GetExecutingAssembly()
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            if (string.IsNullOrWhiteSpace(informationalVersion))
                return Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.1";

            var plusIndex = informationalVersion.IndexOf('+');
            return plusIndex > 0 ? informationalVersion.Substring(0, plusIndex) : informationalVersion;
        }

        /// <summary>
        /// All four dialogs are collapsed before the requested one is made visible. That order
        /// matters, because collapsing last would hide the dialog just shown. The dialog passed in
        /// is expected to be one of the four panels.
        /// </summary>
        private void ShowOverlay(UIElement dialog)
        {
            OverlayHost.Visibility = Visibility.Visible;
            DatabaseDialog.Visibility = Visibility.Collapsed;
            SupportDialog.Visibility = Visibility.Collapsed;
            LanguageDialog.Visibility = Visibility.Collapsed;
            ActivationDialog.Visibility = Visibility.Collapsed;
            dialog.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Hides the host together with every panel, so the next ShowOverlay starts from a clean
        /// state.
        /// </summary>
        private void HideOverlay()
        {
            OverlayHost.Visibility = Visibility.Collapsed;
            DatabaseDialog.Visibility = Visibility.Collapsed;
            SupportDialog.Visibility = Visibility.Collapsed;
            LanguageDialog.Visibility = Visibility.Collapsed;
            ActivationDialog.Visibility = Visibility.Collapsed;
        }

        private void LanguageButton_Click(object sender, RoutedEventArgs e)
        {
            ShowOverlay(LanguageDialog);
        }

        private void DatabaseButton_Click(object sender, RoutedEventArgs e)
        {
            OpenDatabaseConnectionWindow(false);
        }

        /// <summary>
        /// With startupRequired false, the activation password prompt must pass before the
        /// connection window opens. The login flow passes true after a connection failure and skips
        /// the prompt. The result is true only when the dialog reports success. A cancel, a failed
        /// prompt or an exception all give false.
        /// </summary>
        private bool OpenDatabaseConnectionWindow(bool startupRequired = false)
        {
            if (!startupRequired && !PasswordPromptService.VerifyActivationPassword(_settings, "إعدادات قاعدة البيانات"))
                return false;

            try
            {
                var window = new DatabaseConnectionWindow(startupRequired) { Owner = this };
                // ShowDialog returns a nullable bool, so a closed or cancelled window counts as
                // false.
                if (window.ShowDialog().GetValueOrDefault())
                {
                    // Settings are read again from the service instead of kept in memory, so the
                    // controls show whatever the connection window saved.
                    _settings = _settingsService.Load();
                    ApplySettingsToControls();
                    StatusMessageText.Text = _settings.Language == "ar"
                        ? "تم حفظ إعدادات الاتصال بقاعدة البيانات."
                        : "Database connection settings have been saved.";
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Any failure while building or showing the window becomes a warning box. This
                // message is in Arabic whatever the chosen language.
                MessageBox.Show("تعذر فتح شاشة إعداد قاعدة البيانات: " + ex.Message, "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            return false;
        }

        /// <summary>
        /// Matches keywords in ex.ToString(), which includes the type names and messages of inner
        /// exceptions and the stack trace. A connection error wrapped several levels deep is still
        /// recognised. An exception with none of these keywords is not caught by the login
        /// handler's filter.
        /// </summary>
        private static bool IsDatabaseConnectionFailure(Exception ex)
        {
            var text = ex.ToString();
            return text.Contains("SQL Server", StringComparison.OrdinalIgnoreCase)
                || text.Contains("SqlException", StringComparison.OrdinalIgnoreCase)
                || text.Contains("network-related", StringComparison.OrdinalIgnoreCase)
                || text.Contains("instance-specific", StringComparison.OrdinalIgnoreCase)
                || text.Contains("Error Locating Server", StringComparison.OrdinalIgnoreCase)
                || text.Contains("provider:", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// An expired trial on an inactive copy stops here at the activation dialog. A database
        /// failure opens the connection window in its required mode; a right pair fills the session,
        /// records the sign-in and hands over to the main window.
        /// </summary>
        private void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            // The trial gate runs before any input check or database access, so an expired copy
            // that is not activated never reaches user validation.
            if (_activationService.IsTrialExpired(_settings) && !_activationService.IsActive(_settings))
            {
                ShowActivationDialog(true);
                return;
            }

            var isArabic = _settings.Language == "ar";
            // The user name is trimmed but the password is used exactly as typed. A password made
            // only of spaces passes the empty check.
            var userName = UsernameTextBox.Text.Trim();
            var password = PasswordInput.Password;
            if (string.IsNullOrWhiteSpace(userName) || string.IsNullOrEmpty(password))
            {
                StatusMessageText.Text = isArabic ? "من فضلك أدخل اسم المستخدم وكلمة المرور." : "Please enter the user name and password.";
                return;
            }

            AppUserRecord? user;
            try
            {
                user = new UserPermissionService().ValidateUser(userName, password);
            }
            catch (Exception ex) when (IsDatabaseConnectionFailure(ex))
            {
                StatusMessageText.Text = isArabic ? "تعذر الاتصال بقاعدة البيانات." : "Could not connect to the database.";
                // Opens the connection window in required mode, which skips the password prompt.
                // The user must then press Sign In again.
                OpenDatabaseConnectionWindow(true);
                return;
            }

            // A null user means the pair was rejected, not that the connection failed.
            if (user == null)
            {
                StatusMessageText.Text = isArabic ? "اسم المستخدم أو كلمة المرور غير صحيحة." : "The user name or password is incorrect.";
                return;
            }

            // The display name is used when it has text, otherwise the login name. Setting the
            // session values before LogLogin means the logged entry can use them.
            UserSessionService.CurrentUserName = string.IsNullOrWhiteSpace(user.DisplayName) ? user.UserName : user.DisplayName;
            UserSessionService.CurrentUserLogin = user.UserName;
            UserSessionService.CurrentPermissionGroup = user.PermissionGroupName;
            UserActivityService.LogLogin();

            // The new window becomes the application's main window and is shown before this one
            // closes, so a window stays open throughout the hand-off.
            var mainWindow = new MainWindow();
            Application.Current.MainWindow = mainWindow;
            mainWindow.Show();
            Close();
        }

        private void ForgotPasswordButton_Click(object sender, RoutedEventArgs e)
        {
            ShowOverlay(SupportDialog);
        }

        private void CloseOverlayButton_Click(object sender, RoutedEventArgs e)
        {
            HideOverlay();
        }

        private void ArabicLanguageButton_Click(object sender, RoutedEventArgs e)
        {
            // Saved before applying, so the choice survives a restart even if the later UI updates
            // fail.
            _settings.Language = "ar";
            _settingsService.Save(_settings);
            ApplyLanguage(_settings.Language);
            HideOverlay();
        }

        private void EnglishLanguageButton_Click(object sender, RoutedEventArgs e)
        {
            _settings.Language = "en";
            _settingsService.Save(_settings);
            ApplyLanguage(_settings.Language);
            HideOverlay();
        }

        /// <summary>
        /// CheckFileExists is off, so a file name that does not exist yet can be chosen. The dialog
        /// opens with only the current file name filled in, not its folder.
        /// </summary>
        private void BrowseDatabaseButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Filter = "Database files|*.db;*.sqlite;*.sqlite3|All files|*.*",
                CheckFileExists = false,
                FileName = Path.GetFileName(_settings.DatabasePath)
            };

            if (dialog.ShowDialog().GetValueOrDefault())
            {
                DatabasePathTextBox.Text = dialog.FileName;
                // The name follows the chosen file. For example, "D:\data\shop.sqlite" gives the
                // name "shop".
                DatabaseNameTextBox.Text = Path.GetFileNameWithoutExtension(dialog.FileName);
            }
        }

        /// <summary>
        /// Writes the path and name straight into the shared settings, with no password prompt on
        /// this path. A path is required. An empty name falls back to the path's file name without
        /// extension.
        /// </summary>
        private void SaveDatabaseButton_Click(object sender, RoutedEventArgs e)
        {
            var databasePath = DatabasePathTextBox.Text.Trim();
            var databaseName = DatabaseNameTextBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(databasePath))
            {
                StatusMessageText.Text = _settings.Language == "ar"
                    ? "من فضلك اختر مسار قاعدة البيانات أولًا."
                    : "Please choose a database path first.";
                return;
            }

            if (string.IsNullOrWhiteSpace(databaseName))
                databaseName = Path.GetFileNameWithoutExtension(databasePath);

            _settings.DatabasePath = databasePath;
            _settings.DatabaseName = databaseName;
            _settingsService.Save(_settings);
            // The controls are refreshed from _settings so the current and editable fields match
            // what was saved.
            ApplySettingsToControls();
            StatusMessageText.Text = _settings.Language == "ar"
                ? "تم حفظ إعدادات قاعدة البيانات بنجاح."
                : "Database settings saved successfully.";
            HideOverlay();
        }

        private void ActivationBadgeButton_Click(object sender, RoutedEventArgs e)
        {
            // The expired section is shown only when the trial has actually ended, unlike the
            // forced display at startup and sign-in.
            ShowActivationDialog(_activationService.IsTrialExpired(_settings));
        }

        private void CopyHardwareIdButton_Click(object sender, RoutedEventArgs e)
        {
            Clipboard.SetText(_hardwareId);
            ActivationResultText.Foreground = Brushes.ForestGreen;
            ActivationResultText.Text = _settings.Language == "ar" ? "تم نسخ معرف الجهاز." : "Device ID copied.";
        }

        /// <summary>
        /// This is an async void handler, so all errors must be handled inside it, and the
        /// catch-all does that. The button is disabled while the server call is pending to prevent
        /// overlapping requests. The finally block re-enables it on every exit, including the early
        /// return for a rejected code.
        /// </summary>
        private async void ActivateProgramButton_Click(object sender, RoutedEventArgs e)
        {
            var serial = ActivationCodeTextBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(serial))
            {
                ActivationResultText.Foreground = Brushes.Firebrick;
                ActivationResultText.Text = _settings.Language == "ar" ? "من فضلك أدخل كود التفعيل." : "Please enter the activation code.";
                return;
            }

            try
            {
                ActivateProgramButton.IsEnabled = false;
                ActivationResultText.Foreground = Brushes.DarkGoldenrod;
                ActivationResultText.Text = _settings.Language == "ar" ? "جارٍ التحقق من كود التفعيل..." : "Validating activation code...";

                // The hardware ID is sent together with the serial, so the same code is checked
                // against this device.
                var apiResult = await _activationApiService.ValidateSerialAsync(_hardwareId, serial, CancellationToken.None);
                if (!apiResult.Succeeded)
                {
                    ActivationResultText.Foreground = Brushes.Firebrick;
                    ActivationResultText.Text = _settings.Language == "ar" ? "كود التفعيل غير صحيح." : "The activation code is invalid.";
                    return;
                }

                // All returned activation data is stored in memory first and then saved in a
                // single call. The stored code is the trimmed text the user entered.
                _settings.IsActivated = true;
                _settings.ActivationState = apiResult.ActivationState;
                _settings.ActivationExpiryUtc = apiResult.ExpiryUtc;
                _settings.ActivationCode = serial;
                _settings.ActivatedModules = apiResult.Modules.ToList();
                _settings.ActivationPassword = apiResult.ConnectionPassword;
                _settings.RemoteBackupIntervalHours = apiResult.BackupIntervalHours;
                _settingsService.Save(_settings);
                // UpdateActivationUi recomputes IsActivated through the activation service, so the
                // true written here can be replaced by that service's result.
                UpdateActivationUi();

                ActivationResultText.Foreground = Brushes.ForestGreen;
                // State 1 is treated as lifetime. Any other successful state shows the expiry date
                // in year-month-day form, for example "activated until 2026-03-31".
                if (apiResult.ActivationState == 1)
                {
                    ActivationResultText.Text = _settings.Language == "ar"
                        ? "تم تفعيل البرنامج مدى الحياة بنجاح."
                        : "The program has been activated for lifetime successfully.";
                }
                else
                {
                    ActivationResultText.Text = _settings.Language == "ar"
                        ? $"تم تفعيل البرنامج حتى {apiResult.ExpiryUtc:yyyy-MM-dd}."
                        : $"The program has been activated until {apiResult.ExpiryUtc:yyyy-MM-dd}.";
                }
            }
            catch
            {
                ActivationResultText.Foreground = Brushes.Firebrick;
                ActivationResultText.Text = _settings.Language == "ar"
                    ? "تعذر الاتصال بسيرفر التفعيل حاليًا."
                    : "Unable to reach the activation server right now.";
            }
            finally
            {
                ActivateProgramButton.IsEnabled = true;
            }
        }

        private void EgyptWhatsAppButton_Click(object sender, RoutedEventArgs e)
        {
            OpenExternalLink("https://wa.me/201000000000");
        }

        private void SaudiWhatsAppButton_Click(object sender, RoutedEventArgs e)
        {
            OpenExternalLink("https://wa.me/966500000000");
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void MaximizeButton_Click(object sender, RoutedEventArgs e)
        {
            // Toggles between maximized and normal. It also serves the title-bar double-click
            // below.
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
            UpdateWindowStateIcon();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// A double click toggles maximize. A single press starts a drag of the borderless window
        /// with DragMove, which needs the left button held, as it is in this event.
        /// </summary>
        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount == 2)
                MaximizeButton_Click(sender, e);
            else
                DragMove();
        }

        protected override void OnStateChanged(EventArgs e)
        {
            base.OnStateChanged(e);
            // Keeps the maximize icon in step when the state changes by other means, such as
            // system shortcuts or minimizing.
            UpdateWindowStateIcon();
        }

        private void UpdateWindowStateIcon()
        {
            // Returns quietly if the icon element has not been assigned yet, for example when a
            // state change arrives before the element exists.
            if (MaximizeButtonIcon == null)
                return;

            MaximizeButtonIcon.Text = WindowState == WindowState.Maximized ? "\uE923" : "\uE922";
        }

        /// <summary>
        /// Refreshes the activation panel from the activation service. A stored IsActivated is
        /// overwritten by IsActive, so a dated activation that has lapsed shows as not activated
        /// even if the saved flag says otherwise. Activated copies see their saved code. Others see
        /// the code entry box and the activate button. The contact section follows the real
        /// trial-expiry state.
        /// </summary>
        private void UpdateActivationUi()
        {
            _settings.IsActivated = _activationService.IsActive(_settings);
            HardwareIdTextBox.Text = _hardwareId;
            SavedActivationCodeTextBox.Text = _settings.ActivationCode;
            ActivationStatusText.Text = _settings.Language == "ar" ? GetArabicActivationStatus() : GetEnglishActivationStatus();

            var isActivated = _settings.IsActivated;
            ActivationCodeLabelText.Visibility = isActivated ? Visibility.Collapsed : Visibility.Visible;
            ActivationCodeTextBox.Visibility = isActivated ? Visibility.Collapsed : Visibility.Visible;
            ActivateProgramButton.Visibility = isActivated ? Visibility.Collapsed : Visibility.Visible;
            ActivatedCodePanel.Visibility = isActivated ? Visibility.Visible : Visibility.Collapsed;

            var isTrialExpired = _activationService.IsTrialExpired(_settings);
            TrialExpiredTitleText.Visibility = isTrialExpired ? Visibility.Visible : Visibility.Collapsed;
            TrialExpiredMessageText.Visibility = isTrialExpired ? Visibility.Visible : Visibility.Collapsed;
            ActivationEgyptTitleText.Visibility = isTrialExpired ? Visibility.Visible : Visibility.Collapsed;
            ActivationSaudiTitleText.Visibility = isTrialExpired ? Visibility.Visible : Visibility.Collapsed;
            EgyptWhatsAppButton.Visibility = isTrialExpired ? Visibility.Visible : Visibility.Collapsed;
            SaudiWhatsAppButton.Visibility = isTrialExpired ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Runs three exclusive checks in order: trial expired, then still in trial, then
        /// activated. For example, 5 remaining days shows "Trial version available for 5 day(s)."
        /// An expired trial also opens the activation overlay at once.
        /// </summary>
        private void ShowTrialStateIfNeeded()
        {
            if (_activationService.IsTrialExpired(_settings))
            {
                StatusMessageText.Text = _settings.Language == "ar"
                    ? "انتهت فترة التجربة. من فضلك فعّل البرنامج للمتابعة."
                    : "The trial period has ended. Please activate the program to continue.";
                ShowActivationDialog(true);
            }
            else if (!_activationService.IsActive(_settings))
            {
                var remainingDays = _activationService.GetRemainingTrialDays(_settings);
                StatusMessageText.Text = _settings.Language == "ar"
                    ? $"النسخة التجريبية متاحة لمدة {remainingDays} يوم."
                    : $"Trial version available for {remainingDays} day(s).";
            }
            else
            {
                StatusMessageText.Text = string.Empty;
            }
        }

        /// <summary>
        /// Refreshes the panel first, then overrides the contact section's visibility. Passing true
        /// shows the expired message and contact buttons even when the trial has not ended. Old
        /// result text is cleared on each opening. The code box is emptied only when the copy is
        /// not activated.
        /// </summary>
        private void ShowActivationDialog(bool forceExpiredMessage)
        {
            UpdateActivationUi();
            ActivationResultText.Text = string.Empty;
            if (!_settings.IsActivated)
                ActivationCodeTextBox.Text = string.Empty;

            var showExpired = forceExpiredMessage || _activationService.IsTrialExpired(_settings);
            TrialExpiredTitleText.Visibility = showExpired ? Visibility.Visible : Visibility.Collapsed;
            TrialExpiredMessageText.Visibility = showExpired ? Visibility.Visible : Visibility.Collapsed;
            ActivationEgyptTitleText.Visibility = showExpired ? Visibility.Visible : Visibility.Collapsed;
            ActivationSaudiTitleText.Visibility = showExpired ? Visibility.Visible : Visibility.Collapsed;
            EgyptWhatsAppButton.Visibility = showExpired ? Visibility.Visible : Visibility.Collapsed;
            SaudiWhatsAppButton.Visibility = showExpired ? Visibility.Visible : Visibility.Collapsed;
            ShowOverlay(ActivationDialog);
        }

        /// <summary>
        /// State 1 is always lifetime. State 2 shows its expiry only while the activation service
        /// still reports it active. Any other state, or a lapsed state 2, shows "not activated".
        /// GetEnglishActivationStatus keeps the same three cases.
        /// </summary>
        private string GetArabicActivationStatus()
        {
            return _settings.ActivationState switch
            {
                1 => "مفعل مدى الحياة",
                2 when _activationService.IsActive(_settings) => $"مفعل حتى {_settings.ActivationExpiryUtc:yyyy-MM-dd}",
                _ => "غير مفعل"
            };
        }

        private string GetEnglishActivationStatus()
        {
            return _settings.ActivationState switch
            {
                1 => "Lifetime Activated",
                2 when _activationService.IsActive(_settings) => $"Active until {_settings.ActivationExpiryUtc:yyyy-MM-dd}",
                _ => "Not Activated"
            };
        }

        /// <summary>
        /// UseShellExecute lets the operating system open the URL in the default handler instead of
        /// treating it as an executable path.
        /// </summary>
        private static void OpenExternalLink(string url)
        {
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
        }
    }
}

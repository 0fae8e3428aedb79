/*
 * Starts the WPF application as a single running copy. It sets process-wide handlers for errors,
 * digit rendering, digit input, window sizing and combo box search, then confirms that a SQL
 * database is reachable before it shows the login window. The order of steps matters: the mutex
 * check runs first, so a second copy stops before it touches folders or settings, and culture and
 * typography are set before any window exists. Once the login window is shown, data migration and
 * the startup backup run on a worker thread, and two dispatcher timers drive the local and remote
 * backups. Settings are loaded fresh from the settings service at each point and are never cached
 * in a field.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Peltalix.Desktop.Services;

namespace Peltalix.Desktop
{
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// The Global\ prefix puts the named mutex in the machine-wide namespace, so copies started
        /// in other user sessions also see it.
        /// </summary>
        private const string SingleInstanceMutexName = @"Global\PELNEDOR_PELTALIX_DESKTOP_SINGLE_INSTANCE_0093";
        /// <summary>
        /// Kept in a field so the handle stays referenced for the whole run, until OnExit releases
        /// and disposes it.
        /// </summary>
        private Mutex _singleInstanceMutex;
        /// <summary>
        /// Left null when automatic backup is disabled or has no folder at startup.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _automaticBackupTimer;
        /// <summary>
        /// Unlike the automatic timer, this one is always created; the remote service decides on
        /// each tick whether an upload is due.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _remoteBackupTimer;

        protected override void OnStartup(StartupEventArgs e)
        {
            // With initiallyOwned true, the first process creates and owns the mutex; createdNew
            // is false when another process already holds that name.
            _singleInstanceMutex = new Mutex(true, SingleInstanceMutexName, out bool createdNew);
            if (!createdNew)
            {
                MessageBox.Show(
                    "البرنامج مفتوح بالفعل. افتح النسخة الموجودة من شريط المهام بدل فتح نسخة جديدة.",
                    "البرنامج يعمل الآن",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                Shutdown();
                return;
            }

            // The dispatcher handler covers exceptions on the UI thread and can mark them handled;
            // the AppDomain handler only sees exceptions from other threads.
            DispatcherUnhandledException += OnDispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;

            // Runs before any settings load or backup, because those read and write under the
            // application folders.
            AppPathsService.EnsureRequiredFolders();

            // These class handlers and metadata overrides apply to every element created later, so
            // they must be registered before the first window is built.
            ConfigureEnglishNumberCulture();
            RegisterGlobalEnglishDateRendering();
            RegisterEnglishDigitsOnlyInputHandlers();
            RegisterResponsiveWindowSizing();

            SearchableComboBoxService.RegisterGlobalSearch();

            ApplyDefaultTypography();

            // The saved design and language are applied before the first window opens.
            var startupSettings = new AppSettingsService().Load();
            AppThemeService.Apply(startupSettings.ThemeName);
            AppLanguageService.Apply(startupSettings.Language);

            // The base call raises the Startup event, so subscribers run after culture, theme and
            // language are in place.
            base.OnStartup(e);

            // The connection window may open before sign-in; the application must outlive it, and
            // ends when the user leaves it without a database.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            // When this returns false, no window has been shown, and the explicit Shutdown is the
            // only way the process ends.
            if (!EnsureSqlDatabaseIsReady())
            {
                Shutdown();
                return;
            }

            // Restores the normal mode, so the login window and the windows that follow keep the
            // process alive until the last one closes.
            ShutdownMode = ShutdownMode.OnLastWindowClose;
            // Both timers are created on the UI thread, so their Tick handlers run on the
            // dispatcher.
            ConfigureAutomaticBackupTimer();
            ConfigureRemoteBackupTimer();

            var loginWindow = new LoginWindow();
            MainWindow = loginWindow;
            loginWindow.Show();

            // Fire-and-forget on the thread pool, so migration and the startup backup do not delay
            // the login window; the method catches its own exceptions.
            _ = System.Threading.Tasks.Task.Run(RunStartupBackupAndMigration);
        }


        /// <summary>
        /// handledEventsToo is true, so the sizing runs even when some handler has already marked
        /// Loaded as handled, and it covers every Window subclass.
        /// </summary>
        private static void RegisterResponsiveWindowSizing()
        {
            EventManager.RegisterClassHandler(
                typeof(Window),
                FrameworkElement.LoadedEvent,
                new RoutedEventHandler(ApplyResponsiveWindowSizingOnLoaded),
                true);
        }

        private static void ApplyResponsiveWindowSizingOnLoaded(object sender, RoutedEventArgs e)
        {
            if (sender is not Window window)
                return;

            // Deferred at Loaded priority so that ActualWidth and ActualHeight reflect a completed
            // layout pass before they are used as fallback sizes.
            window.Dispatcher.BeginInvoke(new Action(() => ApplyResponsiveWindowSizing(window)), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        private static void ApplyResponsiveWindowSizing(Window window)
        {
            try
            {
                var workArea = SystemParameters.WorkArea;
                // The cap is the work area less an 18-pixel margin, with floors of 640 by 420. A
                // 1366x728 work area gives 1348x710. On a work area narrower than 658, the 640
                // floor wins.
                double maxWidth = Math.Max(640, workArea.Width - 18);
                double maxHeight = Math.Max(420, workArea.Height - 18);

                // WPF lets MinWidth win over MaxWidth, so the minimums are lowered first;
                // otherwise the caps set below would have no effect.
                if (window.MinWidth > maxWidth) window.MinWidth = maxWidth;
                if (window.MinHeight > maxHeight) window.MinHeight = maxHeight;

                // NaN means an Auto width. The measured width is clamped between MinWidth and the
                // cap; for example, ActualWidth 1500 with MinWidth 800 and cap 1348 gives 1348.
                if (double.IsNaN(window.Width) || window.Width <= 0)
                {
                    window.Width = Math.Min(Math.Max(window.ActualWidth, window.MinWidth), maxWidth);
                }
                else if (window.Width > maxWidth)
                {
                    window.Width = maxWidth;
                }

                if (double.IsNaN(window.Height) || window.Height <= 0)
                {
                    window.Height = Math.Min(Math.Max(window.ActualHeight, window.MinHeight), maxHeight);
                }
                else if (window.Height > maxHeight)
                {
                    window.Height = maxHeight;
                }

                window.MaxWidth = maxWidth;
                window.MaxHeight = maxHeight;
                // Manual sizing makes the explicit Width and Height stick, so content growth
                // cannot push the window past the caps.
                window.SizeToContent = SizeToContent.Manual;
                window.WindowStartupLocation = WindowStartupLocation.CenterScreen;

                // Keep the whole window inside the visible work area.
                if (window.Left < workArea.Left || window.Top < workArea.Top || window.Left + window.Width > workArea.Right || window.Top + window.Height > workArea.Bottom)
                {
                    // The window is centred in the work area; a 1000-wide window on a 1366-wide
                    // area gets Left = area left + 183. Math.Max pins an oversized window to the
                    // area's left or top edge.
                    window.Left = workArea.Left + Math.Max(0, (workArea.Width - window.Width) / 2);
                    window.Top = workArea.Top + Math.Max(0, (workArea.Height - window.Height) / 2);
                }
            }
            catch
            {
                // Do not interrupt the application if the current window does not allow size negotiation.
            }
        }

        /// <summary>
        /// Tries the saved connection first and shows the connection dialog only when that fails.
        /// Settings are loaded again afterwards because the first copy was read before the dialog
        /// ran.
        /// </summary>
        private static bool EnsureSqlDatabaseIsReady()
        {
            var setupService = new SqlDatabaseSetupService();
            var settingsService = new AppSettingsService();
            var settings = settingsService.Load();

            if (setupService.TryAutoConnectExistingDatabase(settings, out _))
                return true;

            var window = new DatabaseConnectionWindow(isStartupRequired: true);
            var result = window.ShowDialog();
            // ShowDialog returns null or false when the dialog is left without confirming; both
            // count as no database.
            if (result != true)
                return false;

            settings = settingsService.Load();
            return setupService.TryAutoConnectExistingDatabase(settings, out _);
        }

        /// <summary>
        /// Setting Handled to true keeps the application running after the message, instead of
        /// letting the exception end the process.
        /// </summary>
        private static void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            MessageBox.Show(
                BuildFriendlyErrorMessage(e.Exception),
                "تنبيه",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            e.Handled = true;
        }

        private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject need not be an Exception, so the cast can yield null;
            // BuildFriendlyErrorMessage turns that into the generic text. This event has no
            // Handled flag, so the handler can only show the message.
            var exception = e.ExceptionObject as Exception;
            MessageBox.Show(
                BuildFriendlyErrorMessage(exception),
                "تنبيه",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }

        /// <summary>
        /// Shows only the top-level exception's Message; a null exception or a blank message falls
        /// back to a fixed generic text.
        /// </summary>
        private static string BuildFriendlyErrorMessage(Exception exception)
        {
            if (exception == null) return "حدث خطأ غير متوقع.";
            var message = exception.Message;
            return string.IsNullOrWhiteSpace(message) ? "حدث خطأ غير متوقع." : message;
        }

        /// <summary>
        /// Each step has its own try block, so a failed logout log or backup still lets the mutex
        /// be released and base.OnExit run.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            try { UserActivityService.LogLogout(); } catch { }

            try
            {
                var settings = new AppSettingsService().Load();
                if (settings.BackupOnExit)
                {
                    // The exit backup goes to the manual backup folder, not the automatic one, and
                    // is tagged on-exit.
                    new BackupService().CreateBackup(settings.ManualBackupFolder, "on-exit");
                }
            }
            catch
            {
                // Do not block app closing if network/backup path is unavailable.
            }

            try
            {
                // Mutex ownership is tied to a thread, so the release must run on the thread that
                // acquired it in OnStartup; any exception here is swallowed.
                _singleInstanceMutex?.ReleaseMutex();
                _singleInstanceMutex?.Dispose();
                _singleInstanceMutex = null;
            }
            catch
            {
                // Ignore mutex cleanup failures during shutdown.
            }

            base.OnExit(e);
        }

        /// <summary>
        /// Runs on a thread-pool thread; migration comes first, so a startup backup, when enabled,
        /// captures data after migration.
        /// </summary>
        private void RunStartupBackupAndMigration()
        {
            try
            {
                var backupService = new BackupService();
                backupService.EnsureDataMigration();
                var settings = new AppSettingsService().Load();
                if (settings.BackupOnStartup)
                {
                    backupService.CreateBackup(settings.ManualBackupFolder, "on-startup");
                }
            }
            catch
            {
                // Do not block startup if the network folder is temporarily unavailable.
            }
        }

        /// <summary>
        /// The timer is created only when automatic backup is enabled with a folder at startup.
        /// Each tick reloads settings, so disabling it later stops the backups, but a changed
        /// interval takes effect only after a restart.
        /// </summary>
        private void ConfigureAutomaticBackupTimer()
        {
            try
            {
                var settings = new AppSettingsService().Load();
                if (!settings.EnableAutomaticBackup || string.IsNullOrWhiteSpace(settings.AutomaticBackupFolder))
                {
                    return;
                }

                _automaticBackupTimer = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromMinutes(Math.Max(1, settings.AutomaticBackupMinutes))
                };
                _automaticBackupTimer.Tick += (_, _) =>
                {
                    try
                    {
                        var latest = new AppSettingsService().Load();
                        if (!latest.EnableAutomaticBackup || string.IsNullOrWhiteSpace(latest.AutomaticBackupFolder))
                            return;
                        new BackupService().CreateBackup(latest.AutomaticBackupFolder, "automatic");
                    }
                    catch
                    {
                        // Continue working even if the automatic backup location is temporarily unavailable.
                    }
                };
                _automaticBackupTimer.Start();
            }
            catch
            {
                // Do not block application startup if the automatic backup timer cannot be configured.
            }
        }


        private void ConfigureRemoteBackupTimer()
        {
            try
            {
                var settings = new AppSettingsService().Load();
                _remoteBackupTimer = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromHours(Math.Max(1, settings.RemoteBackupIntervalHours))
                };
                // This async lambda is effectively async void, so its catch is what keeps upload
                // failures from reaching the dispatcher exception handler.
                _remoteBackupTimer.Tick += async (_, _) =>
                {
                    try
                    {
                        await new RemoteBackupService().TryUploadIfDueAsync();
                    }
                    catch { }
                };
                _remoteBackupTimer.Start();
                // An immediate due-check on the thread pool means the first upload attempt does
                // not wait a full interval, which is at least one hour.
                _ = System.Threading.Tasks.Task.Run(async () =>
                {
                    try { await new RemoteBackupService().TryUploadIfDueAsync(); }
                    catch { }
                });
            }
            catch { }
        }

        /// <summary>
        /// The thread defaults also cover threads started later, such as the Task.Run backup work,
        /// so they format numbers with the same culture as the UI thread.
        /// </summary>
        private static void ConfigureEnglishNumberCulture()
        {
            var culture = EnglishDigitsService.Culture;

            CultureInfo.DefaultThreadCurrentCulture = culture;
            CultureInfo.DefaultThreadCurrentUICulture = culture;
            Thread.CurrentThread.CurrentCulture = culture;
            Thread.CurrentThread.CurrentUICulture = culture;

            // OverrideMetadata for a given type may be called only once per process, so this
            // method must run only once per startup.
            FrameworkElement.LanguageProperty.OverrideMetadata(
                typeof(FrameworkElement),
                new FrameworkPropertyMetadata(System.Windows.Markup.XmlLanguage.GetLanguage("en-US")));

            try
            {
                // Setting the input language can fail when no matching keyboard layout is
                // installed; the catch lets startup continue with the current layout.
                InputLanguageManager.Current.CurrentInputLanguage = culture;
            }
            catch
            {
                // Keep application startup responsive even if the keyboard language switch is unavailable.
            }
        }

        /// <summary>
        /// The DatePicker and its inner text box get separate handlers because the text box inside
        /// the template raises its own Loaded event, including when the template is reapplied.
        /// </summary>
        private static void RegisterGlobalEnglishDateRendering()
        {
            EventManager.RegisterClassHandler(
                typeof(DatePicker),
                FrameworkElement.LoadedEvent,
                new RoutedEventHandler(ApplyEnglishDatePickerOnLoaded),
                true);

            EventManager.RegisterClassHandler(
                typeof(DatePickerTextBox),
                FrameworkElement.LoadedEvent,
                new RoutedEventHandler(ApplyEnglishDateTextBoxOnLoaded),
                true);
        }

        private static void ApplyEnglishDatePickerOnLoaded(object sender, RoutedEventArgs e)
        {
            if (sender is not DatePicker datePicker)
                return;

            ApplyEnglishNumberRendering(datePicker);

            // Removing before adding keeps exactly one subscription even when Loaded fires again,
            // for example when the control is reloaded inside a tab.
            datePicker.SelectedDateChanged -= DatePicker_SelectedDateChanged_EnglishDigits;
            datePicker.SelectedDateChanged += DatePicker_SelectedDateChanged_EnglishDigits;

            // ApplyTemplate builds the visual tree if needed, so FindName can locate PART_TextBox
            // on the first load.
            datePicker.ApplyTemplate();
            if (datePicker.Template?.FindName("PART_TextBox", datePicker) is DatePickerTextBox textBox)
            {
                ApplyEnglishDateTextBox(textBox);
            }
        }

        private static void ApplyEnglishDateTextBoxOnLoaded(object sender, RoutedEventArgs e)
        {
            if (sender is DatePickerTextBox textBox)
                ApplyEnglishDateTextBox(textBox);
        }

        private static void DatePicker_SelectedDateChanged_EnglishDigits(object sender, SelectionChangedEventArgs e)
        {
            if (sender is not DatePicker datePicker)
                return;

            // Deferred to Background priority, so it runs after the selection change has been
            // processed and the text box shows the new date text.
            datePicker.Dispatcher.BeginInvoke(new Action(() =>
            {
                datePicker.ApplyTemplate();
                if (datePicker.Template?.FindName("PART_TextBox", datePicker) is DatePickerTextBox textBox)
                {
                    ApplyEnglishDateTextBox(textBox);
                }
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        private static void ApplyEnglishDateTextBox(DatePickerTextBox textBox)
        {
            ApplyEnglishNumberRendering(textBox);

            var normalized = EnglishDigitsService.NormalizeDigits(textBox.Text);
            // The ordinal comparison skips writes when nothing changed; SetCurrentValue updates
            // the text without removing any binding on TextProperty.
            if (!string.Equals(normalized, textBox.Text, StringComparison.Ordinal))
            {
                textBox.SetCurrentValue(System.Windows.Controls.TextBox.TextProperty, normalized);
            }
        }

        /// <summary>
        /// With the culture source set to Override and European substitution, digits are drawn as
        /// ASCII numerals whatever the surrounding text language.
        /// </summary>
        private static void ApplyEnglishNumberRendering(FrameworkElement element)
        {
            element.SetCurrentValue(FrameworkElement.LanguageProperty, System.Windows.Markup.XmlLanguage.GetLanguage("en-US"));
            NumberSubstitution.SetCultureSource(element, NumberCultureSource.Override);
            NumberSubstitution.SetCultureOverride(element, EnglishDigitsService.Culture);
            NumberSubstitution.SetSubstitution(element, NumberSubstitutionMethod.European);
        }

        private static void RegisterEnglishDigitsOnlyInputHandlers()
        {
            // These class handlers cover TextBox and its subclasses; other input controls, such as
            // PasswordBox, are not TextBox subclasses and are not affected.
            EventManager.RegisterClassHandler(
                typeof(System.Windows.Controls.TextBox),
                TextCompositionManager.TextInputEvent,
                new TextCompositionEventHandler(NormalizeTextBoxDigitsOnInput),
                true);

            EventManager.RegisterClassHandler(
                typeof(System.Windows.Controls.TextBox),
                DataObject.PastingEvent,
                new DataObjectPastingEventHandler(NormalizeTextBoxDigitsOnPaste),
                true);
        }

        private static void NormalizeTextBoxDigitsOnInput(object sender, TextCompositionEventArgs e)
        {
            // When conversion changes nothing, the event is left alone and the TextBox inserts the
            // typed text itself.
            var converted = NormalizeDigits(e.Text);
            if (converted == e.Text || sender is not System.Windows.Controls.TextBox textBox)
                return;

            // Marking the event handled stops the original characters from being inserted; the
            // converted text replaces the selection and the caret moves past it, so a start of 3
            // plus one character leaves the caret at 4.
            e.Handled = true;

            var selectionStart = textBox.SelectionStart;
            textBox.SelectedText = converted;
            textBox.SelectionStart = selectionStart + converted.Length;
            textBox.SelectionLength = 0;
        }

        private static void NormalizeTextBoxDigitsOnPaste(object sender, DataObjectPastingEventArgs e)
        {
            if (!e.DataObject.GetDataPresent(DataFormats.Text))
                return;

            var original = e.DataObject.GetData(DataFormats.Text) as string;
            var normalized = NormalizeDigits(original ?? string.Empty);
            if (normalized == original || sender is not System.Windows.Controls.TextBox textBox)
                return;

            // CancelCommand stops the default paste so that the normalized text can be inserted in
            // its place; pastes with no text format pass through untouched.
            e.CancelCommand();

            var selectionStart = textBox.SelectionStart;
            textBox.SelectedText = normalized;
            textBox.SelectionStart = selectionStart + normalized.Length;
            textBox.SelectionLength = 0;
        }

        /// <summary>
        /// Null and empty values are returned as they are, so the service is only called with real
        /// text.
        /// </summary>
        private static string NormalizeDigits(string value)
        {
            if (string.IsNullOrEmpty(value))
                return value;

            return EnglishDigitsService.NormalizeDigits(value);
        }

        /// <summary>
        /// Reads fonts from the default-data settings rather than the app settings. A blank font
        /// family falls back to Segoe UI and a size of zero or less falls back to 14.
        /// </summary>
        private static void ApplyDefaultTypography()
        {
            try
            {
                var settings = new DefaultDataSettingsService().Load();
                var family = new System.Windows.Media.FontFamily(string.IsNullOrWhiteSpace(settings.Company.FontFamily) ? "Segoe UI" : settings.Company.FontFamily);
                var size = settings.Company.FontSize <= 0 ? 14 : settings.Company.FontSize;

                // Implicit styles keyed by type also carry the en-US language and number
                // substitution, so elements using them render digits the same way as the class
                // handlers above.
                Current.Resources[typeof(System.Windows.Controls.Control)] = new Style(typeof(System.Windows.Controls.Control))
                {
                    Setters =
                    {
                        new Setter(System.Windows.Controls.Control.FontFamilyProperty, family),
                        new Setter(System.Windows.Controls.Control.FontSizeProperty, size),
                        new Setter(FrameworkElement.LanguageProperty, System.Windows.Markup.XmlLanguage.GetLanguage("en-US")),
                        new Setter(NumberSubstitution.CultureSourceProperty, NumberCultureSource.Override),
                        new Setter(NumberSubstitution.SubstitutionProperty, NumberSubstitutionMethod.European),
                        new Setter(NumberSubstitution.CultureOverrideProperty, EnglishDigitsService.Culture)
                    }
                };

                Current.Resources[typeof(TextBlock)] = new Style(typeof(TextBlock))
                {
                    Setters =
                    {
                        new Setter(TextBlock.FontFamilyProperty, family),
                        new Setter(TextBlock.FontSizeProperty, size),
                        new Setter(FrameworkElement.LanguageProperty, System.Windows.Markup.XmlLanguage.GetLanguage("en-US")),
                        new Setter(NumberSubstitution.CultureSourceProperty, NumberCultureSource.Override),
                        new Setter(NumberSubstitution.SubstitutionProperty, NumberSubstitutionMethod.European),
                        new Setter(NumberSubstitution.CultureOverrideProperty, EnglishDigitsService.Culture)
                    }
                };
            }
            catch
            {
                // ignore startup typography issues
            }
        }
    }
}

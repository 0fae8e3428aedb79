/*
 * A WPF dialog that points the program at a SQL Server database. From it the user can test a
 * server, list servers and databases, save and switch the connection, create or prepare a
 * database, and, on the network tabs, set this machine up as the master or link a client machine
 * to it. Settings are loaded once on Loaded, and each direct SaveConnection call is followed by
 * reloading _settings so the in-memory copy matches what was written. Slow SQL work runs through
 * Task.Run after control values are read on the UI thread. Results appear through SetBusyStatus,
 * SetSuccess or SetError and the connection-state dot, and a usable saved connection closes the
 * window with DialogResult true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Data.SqlClient;
using Peltalix.Desktop.Services;

namespace Peltalix.Desktop
{
    public partial class DatabaseConnectionWindow : Window
    {
        /// <summary>
        /// Both services are created per window instance. Every SQL call and every settings save or
        /// load in this dialog goes through these two objects.
        /// </summary>
        private readonly AppSettingsService _settingsService = new();
        private readonly SqlDatabaseSetupService _databaseSetupService = new();
        /// <summary>
        /// Set by the first Loaded event. It keeps the load logic from running twice, and it tells
        /// the IsStartupRequired setter whether the status text block is ready to update.
        /// </summary>
        private bool _isLoaded;
        private bool _isStartupRequired;
        /// <summary>
        /// Compared ordinally and case-sensitively with the typed password in
        /// AskForDatabaseRecreatePassword.
        /// </summary>
        private const string DatabaseRecreatePassword = "<DATABASE_RECREATE_PASSWORD>";

        /// <summary>
        /// Starts as an empty model and is replaced from the settings service on Loaded, then again
        /// after each save, so later reads see the saved state.
        /// </summary>
        private Models.AppSettings _settings = new();

        /// <summary>
        /// Loading is deferred to the Loaded event so it runs after the XAML controls exist and are
        /// laid out.
        /// </summary>
        public DatabaseConnectionWindow()
        {
            InitializeComponent();
            Loaded += DatabaseConnectionWindow_Loaded;
        }

        public bool IsStartupRequired
        {
            get => _isStartupRequired;
            // Before the window has loaded, the setter only stores the flag; LoadCurrentData
            // applies the matching status text later.
            set
            {
                _isStartupRequired = value;
                if (_isLoaded)
                    ApplyInitialStatusText();
            }
        }

        /// <summary>
        /// Chains to the parameterless constructor so InitializeComponent and the Loaded hook run
        /// first. Since _isLoaded is still false at that point, setting the property here only
        /// records the flag.
        /// </summary>
        public DatabaseConnectionWindow(bool isStartupRequired) : this()
        {
            IsStartupRequired = isStartupRequired;
        }

        /// <summary>
        /// Order matters here: _settings must be loaded before LoadCurrentData and
        /// ApplyNetworkLicenseVisibility, because both read it. The connection check runs last, and
        /// in startup mode a successful check closes the window before the user acts.
        /// </summary>
        private async void DatabaseConnectionWindow_Loaded(object sender, RoutedEventArgs e)
        {
            if (_isLoaded) return;
            _isLoaded = true;

            _settings = _settingsService.Load();
            ProgramVersionTextBlock.Text = GetProgramVersion();
            LoadCurrentData();
            ApplyNetworkLicenseVisibility();
            ConnectionStateTextBlock.Text = "جارٍ فحص الاتصال في الخلفية...";
            await UpdateConnectionStateAsync();
        }

        /// <summary>
        /// A null module list counts as empty. With no activated modules both network tabs stay
        /// visible. With one or more modules they are collapsed unless "network_setup" is present,
        /// matched case-insensitively. For example, ["sales"] hides them and ["Network_Setup"]
        /// keeps them. Nothing here makes the tabs visible again.
        /// </summary>
        private void ApplyNetworkLicenseVisibility()
        {
            var modules = _settings.ActivatedModules ?? new List<string>();
            bool hasLicensedModules = modules.Count > 0;
            bool networkAllowed = !hasLicensedModules || modules.Contains("network_setup", StringComparer.OrdinalIgnoreCase);

            if (!networkAllowed)
            {
                MasterSetupTab.Visibility = Visibility.Collapsed;
                ClientLinkTab.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Fills the main form from the saved connection string. A blank or unparsable string
        /// yields the default builder, so the fields still get values.
        /// </summary>
        private void LoadCurrentData()
        {
            var builder = TryParseConnectionString(_settings.SqlServerConnectionString);
            // The one-element outer array with First() simply yields the inner list. Distinct,
            // ignoring case, drops repeats while keeping first-seen order, so a saved server equal
            // to the default name appears only once, at the top.
            ServerNameComboBox.ItemsSource = new[]
            {
                new[] { string.IsNullOrWhiteSpace(builder.DataSource) ? SqlDatabaseSetupService.DefaultServerName : builder.DataSource, SqlDatabaseSetupService.DefaultServerName, @"localhost\SQLEXPRESS", Environment.MachineName + @"\SQLEXPRESS" }.Distinct(StringComparer.OrdinalIgnoreCase).ToList()
            }.First();
            ServerNameComboBox.Text = string.IsNullOrWhiteSpace(builder.DataSource) ? SqlDatabaseSetupService.DefaultServerName : builder.DataSource;
            // The catalog from the string wins. The settings DatabaseName is used only when the
            // parsed string has no Initial Catalog.
            DatabaseNameComboBox.Text = string.IsNullOrWhiteSpace(builder.InitialCatalog) ? _settings.DatabaseName : builder.InitialCatalog;
            // The new-database box starts with the current database name, or "Peltalix" when none is
            // known.
            NewDatabaseNameTextBox.Text = string.IsNullOrWhiteSpace(DatabaseNameComboBox.Text) ? "Peltalix" : DatabaseNameComboBox.Text;

            // SQL authentication is chosen only when integrated security is off and a user id is
            // present. Any other combination falls back to Windows authentication, index 0.
            if (!builder.IntegratedSecurity && !string.IsNullOrWhiteSpace(builder.UserID))
            {
                AuthenticationComboBox.SelectedIndex = 1;
                SqlUserNameTextBox.Text = builder.UserID;
                SqlPasswordBox.Password = builder.Password;
            }
            else
            {
                AuthenticationComboBox.SelectedIndex = 0;
            }

            // Called explicitly because SelectionChanged does not fire when the index is already
            // the value being set. InitializeNetworkFields must run after the combos are filled,
            // because it reads ServerName and DatabaseName from them.
            UpdateAuthFields();
            RefreshCurrentConnectionText();
            InitializeNetworkFields();
            ApplyInitialStatusText();
        }

        private static string GetProgramVersion()
        {
            var version = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version
                          ?? System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            return version == null ? "غير معروف" : $"{version.Major}.{version.Minor}.{version.Build}";
        }

        /// <summary>
        /// The dot and text turn amber first, then the check runs on a pool thread against the
        /// saved configuration, not the form fields.
        /// </summary>
        private async Task UpdateConnectionStateAsync()
        {
            ConnectionStateDot.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F59E0B"));
            ConnectionStateTextBlock.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#795500"));
            ConnectionStateTextBlock.Text = "جارٍ فحص الاتصال...";

            try
            {
                // The out reason cannot leave the lambda by itself, so it is packed with the
                // result into an anonymous object.
                var result = await Task.Run(() =>
                {
                    bool canOpen = _databaseSetupService.CanOpenConfiguredDatabase(out var reason);
                    return new { CanOpen = canOpen, Reason = reason };
                });

                if (result.CanOpen)
                {
                    ConnectionStateDot.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#16A34A"));
                    ConnectionStateTextBlock.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#166534"));
                    ConnectionStateTextBlock.Text = "متصل بقاعدة البيانات";
                    // In startup mode a working saved database ends the dialog at once with
                    // DialogResult true, so the caller can continue to login.
                    if (IsStartupRequired)
                    {
                        SetSuccess("تم التعرف على قاعدة البيانات الحالية بنجاح. جاري المتابعة إلى تسجيل الدخول...");
                        DialogResult = true;
                        Close();
                    }
                }
                else
                {
                    ConnectionStateDot.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#DC2626"));
                    ConnectionStateTextBlock.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#991B1B"));
                    ConnectionStateTextBlock.Text = "غير متصل: " + result.Reason;
                }
            }
            catch (Exception ex)
            {
                ConnectionStateDot.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#DC2626"));
                ConnectionStateTextBlock.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#991B1B"));
                ConnectionStateTextBlock.Text = "تعذر فحص الاتصال: " + ex.Message;
            }
        }

        /// <summary>
        /// Picks the setup prompt for startup mode or the plain ready text otherwise. The null
        /// check makes it a no-op if the status control is absent.
        /// </summary>
        private void ApplyInitialStatusText()
        {
            if (StatusTextBlock == null) return;

            StatusTextBlock.Text = IsStartupRequired
                ? "لم يتم الاتصال بقاعدة البيانات. اضبط SQL Server أولًا ثم اضغط اختبار الاتصال أو إنشاء وتجهيز القاعدة."
                : "جاهز. اختبر الاتصال أو اختر قاعدة بيانات للتبديل.";
        }

        /// <summary>
        /// Never throws. Any empty or unparsable string yields the default local builder:
        /// .\SQLEXPRESS, Peltalix, Windows authentication, trusted certificate, MARS on.
        /// </summary>
        private static SqlConnectionStringBuilder TryParseConnectionString(string connectionString)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(connectionString))
                {
                    // A string that parses but lacks Data Source or Initial Catalog comes back
                    // with those values empty, not defaulted. Callers test them with
                    // IsNullOrWhiteSpace.
                    return new SqlConnectionStringBuilder(connectionString);
                }
            }
            catch { }

            return new SqlConnectionStringBuilder
            {
                DataSource = @".\SQLEXPRESS",
                InitialCatalog = "Peltalix",
                IntegratedSecurity = true,
                TrustServerCertificate = true,
                MultipleActiveResultSets = true
            };
        }

        /// <summary>
        /// These read live control values. Names are trimmed, but the password is returned as
        /// typed.
        /// </summary>
        private string ServerName => (ServerNameComboBox?.Text ?? string.Empty).Trim();
        private string DatabaseName => (DatabaseNameComboBox?.Text ?? string.Empty).Trim();
        /// <summary>
        /// A missing combo or index -1 (nothing selected) both count as Windows authentication, as
        /// does index 0.
        /// </summary>
        private bool UseWindowsAuthentication => AuthenticationComboBox == null || AuthenticationComboBox.SelectedIndex <= 0;
        private string SqlUserName => (SqlUserNameTextBox?.Text ?? string.Empty).Trim();
        private string SqlPassword => SqlPasswordBox?.Password ?? string.Empty;

        private void AuthenticationComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateAuthFields();
        }

        /// <summary>
        /// The null guard turns calls made before all three controls exist into no-ops. With
        /// Windows authentication, the user and password boxes are disabled but keep their
        /// contents.
        /// </summary>
        private void UpdateAuthFields()
        {
            if (SqlUserNameTextBox == null || SqlPasswordBox == null || AuthenticationComboBox == null)
                return;

            bool sqlAuth = !UseWindowsAuthentication;
            SqlUserNameTextBox.IsEnabled = sqlAuth;
            SqlPasswordBox.IsEnabled = sqlAuth;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// The database name is not required for this test. Values are copied into locals on the UI
        /// thread because WPF controls cannot be read from the pool thread that Task.Run uses.
        /// </summary>
        private async void TestConnectionButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ValidateInputs(false);
                string server = ServerName;
                bool windowsAuth = UseWindowsAuthentication;
                string user = SqlUserName;
                string password = SqlPassword;

                SetBusyStatus("جاري اختبار الاتصال بالسيرفر...");
                // Only the server is contacted here. On success the database list is refreshed,
                // and a refresh failure then replaces the success text with its own error.
                await Task.Run(() => _databaseSetupService.TestServerConnection(server, windowsAuth, user, password));
                SetSuccess("تم الاتصال بسيرفر SQL Server بنجاح.");
                ConnectionStateDot.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#16A34A"));
                ConnectionStateTextBlock.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#166534"));
                ConnectionStateTextBlock.Text = "تم الوصول إلى SQL Server";
                await RefreshDatabasesListSafeAsync();
            }
            catch (Exception ex)
            {
                ConnectionStateDot.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#DC2626"));
                ConnectionStateTextBlock.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#991B1B"));
                ConnectionStateTextBlock.Text = "فشل الاتصال بالسيرفر";
                SetError("فشل الاتصال: " + ex.Message);
            }
        }

        private async void RefreshServersButton_Click(object sender, RoutedEventArgs e)
        {
            await RefreshServersListSafeAsync();
        }

        /// <summary>
        /// Remembers the typed server before replacing ItemsSource and writes it back afterwards.
        /// The first suggestion is used only when nothing was typed. The status message reports how
        /// many suggestions were found.
        /// </summary>
        private async Task RefreshServersListSafeAsync()
        {
            try
            {
                string currentServer = ServerName;
                SetBusyStatus("جاري البحث عن SQL Server بدون تجميد الشاشة...");
                var servers = await Task.Run(() => _databaseSetupService.GetSuggestedServers());
                ServerNameComboBox.ItemsSource = servers;
                if (!string.IsNullOrWhiteSpace(currentServer)) ServerNameComboBox.Text = currentServer;
                else if (servers.Count > 0) ServerNameComboBox.Text = servers[0];
                SetSuccess($"تم البحث عن SQL Server. تم العثور على {servers.Count} اقتراح/سيرفر.");
            }
            catch (Exception ex)
            {
                SetError("تعذر تحديث السيرفرات: " + ex.Message);
            }
        }

        private async void RefreshDatabasesButton_Click(object sender, RoutedEventArgs e)
        {
            await RefreshDatabasesListSafeAsync();
        }

        /// <summary>
        /// Needs a valid server and credentials but no database name. A typed database name is
        /// written back after the list is replaced, even if it is not in the new list.
        /// </summary>
        private async Task RefreshDatabasesListSafeAsync()
        {
            try
            {
                ValidateInputs(false);
                string currentName = DatabaseName;
                string server = ServerName;
                bool windowsAuth = UseWindowsAuthentication;
                string user = SqlUserName;
                string password = SqlPassword;

                SetBusyStatus("جاري قراءة قواعد البيانات...");
                var databases = await Task.Run(() => _databaseSetupService.GetDatabases(server, windowsAuth, user, password));
                DatabaseNameComboBox.ItemsSource = databases;
                if (!string.IsNullOrWhiteSpace(currentName)) DatabaseNameComboBox.Text = currentName;
                // An empty list still counts as success, with a message saying the server has no
                // user databases yet.
                SetSuccess(databases.Count == 0 ? "تم الاتصال، ولا توجد قواعد بيانات مستخدم بعد." : "تم تحديث قائمة قواعد البيانات.");
            }
            catch (Exception ex)
            {
                SetError("تعذر تحديث قواعد البيانات: " + ex.Message);
            }
        }

        /// <summary>
        /// Saves first and checks afterwards. If the configured database cannot be opened, the new
        /// connection stays saved, the window stays open, and the user is told to use the
        /// create-and-prepare button.
        /// </summary>
        private async void SaveAndSwitchButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ValidateInputs(true);
                // SaveConnection runs on the UI thread. Reloading _settings right after keeps the
                // later status and current-connection text in step with the saved values.
                _databaseSetupService.SaveConnection(_settings, ServerName, DatabaseName, UseWindowsAuthentication, SqlUserName, SqlPassword);
                _settings = _settingsService.Load();

                var check = await Task.Run(() =>
                {
                    bool ok = _databaseSetupService.CanOpenConfiguredDatabase(out var reason);
                    return (ok, reason);
                });

                if (!check.ok)
                {
                    SetError("تم حفظ الاتصال، لكن القاعدة غير جاهزة: " + check.reason + " استخدم زر إنشاء وتجهيز القاعدة.");
                    return;
                }

                SetSuccess("تم حفظ الاتصال والتبديل لقاعدة البيانات بنجاح.");
                RefreshCurrentConnectionText();
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                SetError("تعذر حفظ الاتصال: " + ex.Message);
            }
        }

        /// <summary>
        /// Decides between using a ready database, preparing an existing incomplete one, and
        /// creating a new one. The name comes from the new-database box, not from the database
        /// combo.
        /// </summary>
        private async void CreateDatabaseButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ValidateInputs(false);
                string server = ServerName;
                string dbName = (NewDatabaseNameTextBox.Text ?? string.Empty).Trim();
                // A blank name becomes "Peltalix" and is written back so the box shows the name
                // that was actually used.
                if (string.IsNullOrWhiteSpace(dbName)) dbName = "Peltalix";
                NewDatabaseNameTextBox.Text = dbName;

                bool windowsAuth = UseWindowsAuthentication;
                string sqlUser = SqlUserName;
                string sqlPassword = SqlPassword;
                bool runSeed = RunSeedScriptCheckBox.IsChecked == true;

                SetBusyStatus("جاري إنشاء أو تجهيز قاعدة البيانات بدون تجميد الشاشة...");

                bool exists = await Task.Run(() => _databaseSetupService.DatabaseExists(server, dbName, windowsAuth, sqlUser, sqlPassword));

                // An existing database is never touched without a Yes. Declining leaves it
                // unchanged and keeps the window open.
                if (exists)
                {
                    var confirmExisting = MessageBox.Show($"يوجد قاعدة بيانات باسم {dbName} بالفعل.\n\nهل تريد استخدامها؟ سيتم التحقق، وإذا كانت ناقصة سيتم تجهيزها فقط بدون تنفيذ Seed افتراضيًا.", "قاعدة البيانات موجودة", MessageBoxButton.YesNo, MessageBoxImage.Question);
                    if (confirmExisting != MessageBoxResult.Yes)
                    {
                        SetError("تم إلغاء العملية. لم يتم حذف أو تعديل قاعدة البيانات.");
                        return;
                    }

                    var readiness = await Task.Run(() =>
                    {
                        bool ready = _databaseSetupService.IsPeltalixDatabaseReady(server, dbName, windowsAuth, sqlUser, sqlPassword, out string reason);
                        return (ready, reason);
                    });

                    // A database that already passes the readiness check is saved and used as is,
                    // with no schema work and no seed, and the window closes.
                    if (readiness.ready)
                    {
                        _databaseSetupService.SaveConnection(_settings, server, dbName, windowsAuth, sqlUser, sqlPassword);
                        _settings = _settingsService.Load();
                        SetSuccess($"قاعدة البيانات {dbName} جاهزة بالفعل، وتم حفظها والتبديل إليها.");
                        RefreshCurrentConnectionText();
                        DialogResult = true;
                        Close();
                        return;
                    }

                    // Permission to create databases is checked even for an existing database
                    // before any preparation starts.
                    var canCreate = await Task.Run(() =>
                    {
                        bool ok = _databaseSetupService.CanCreateDatabase(server, windowsAuth, sqlUser, sqlPassword, out string reason);
                        return (ok, reason);
                    });

                    // A failed permission check becomes an exception, so the shared catch reports
                    // the reason with the common error prefix.
                    if (!canCreate.ok)
                        throw new InvalidOperationException(canCreate.reason);

                    // Only the confirmation text differs between the seed and no-seed cases. The
                    // runSeed choice itself is passed through unchanged.
                    var confirmSeed = runSeed
                        ? MessageBox.Show($"قاعدة البيانات {dbName} موجودة لكن تحتاج تجهيز.\n\nسيتم حفظ الاتصال وإنشاء/إصلاح الجداول وتنفيذ البيانات الأساسية فقط إذا اخترت ذلك.\n\nهل تريد المتابعة؟", "تجهيز قاعدة البيانات", MessageBoxButton.YesNo, MessageBoxImage.Question)
                        : MessageBox.Show($"قاعدة البيانات {dbName} موجودة لكن تحتاج تجهيز.\n\nسيتم حفظ الاتصال وإنشاء/إصلاح الجداول والجداول الناقصة بدون تنفيذ Seed افتراضيًا.\n\nهل تريد المتابعة؟", "تجهيز قاعدة البيانات بدون Seed", MessageBoxButton.YesNo, MessageBoxImage.Question);
                    if (confirmSeed != MessageBoxResult.Yes)
                    {
                        SetError("تم إلغاء تجهيز قاعدة البيانات.");
                        return;
                    }

                    // The progress callback is called off the UI thread, so each status string is
                    // posted to the dispatcher before it touches StatusTextBlock.
                    await Task.Run(() => _databaseSetupService.CreateOrPrepareDatabase(server, dbName, windowsAuth, sqlUser, sqlPassword, runSeed, status => Dispatcher.BeginInvoke(new Action(() => StatusTextBlock.Text = status))));
                    // The readiness reason leads the success message, so the user sees why
                    // preparation was needed.
                    SetSuccess(readiness.reason + " تم التحقق وتجهيز قاعدة البيانات والجداول الناقصة، ثم حفظ وتبديل الاتصال.");
                }
                else
                {
                    // A new database needs only the permission check; there is no extra
                    // confirmation before it is created.
                    var canCreate = await Task.Run(() =>
                    {
                        bool ok = _databaseSetupService.CanCreateDatabase(server, windowsAuth, sqlUser, sqlPassword, out string reason);
                        return (ok, reason);
                    });

                    if (!canCreate.ok)
                        throw new InvalidOperationException(canCreate.reason);

                    await Task.Run(() => _databaseSetupService.CreateOrPrepareDatabase(server, dbName, windowsAuth, sqlUser, sqlPassword, runSeed, status => Dispatcher.BeginInvoke(new Action(() => StatusTextBlock.Text = status))));
                    SetSuccess("تم إنشاء قاعدة البيانات وتجهيز الجداول بنجاح، ثم حفظ وتبديل الاتصال.");
                }

                RefreshCurrentConnectionText();
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                SetError("تعذر إنشاء أو تجهيز قاعدة البيانات: " + ex.Message);
            }
        }

        /// <summary>
        /// Builds a modal right-to-left password dialog in code, owned by this window. It returns
        /// true only when OK is pressed with the exact password. A wrong password closes the dialog
        /// with false, with no retry.
        /// </summary>
        private bool AskForDatabaseRecreatePassword()
        {
            var dialog = new Window
            {
                Title = "كلمة مرور حماية قاعدة البيانات",
                Owner = this,
                Width = 430,
                Height = 230,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize,
                FlowDirection = FlowDirection.RightToLeft,
                Background = Brushes.White
            };

            var panel = new StackPanel
            {
                Margin = new Thickness(22),
                Orientation = Orientation.Vertical
            };

            panel.Children.Add(new TextBlock
            {
                Text = "هذه العملية خطيرة لأنها على قاعدة بيانات موجودة بالفعل.\nاكتب كلمة مرور الإدارة للمتابعة:",
                TextWrapping = TextWrapping.Wrap,
                FontSize = 14,
                Margin = new Thickness(0, 0, 0, 12),
                Foreground = Brushes.Black
            });

            var passwordBox = new PasswordBox
            {
                Height = 38,
                FontSize = 16,
                Margin = new Thickness(0, 0, 0, 16)
            };
            panel.Children.Add(passwordBox);

            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Left
            };

            var okButton = new Button
            {
                Content = "تأكيد",
                Width = 100,
                Height = 34,
                Margin = new Thickness(8, 0, 0, 0),
                IsDefault = true
            };
            // IsDefault lets Enter trigger this button. The result is the ordinal, case-sensitive
            // comparison with DatabaseRecreatePassword.
            okButton.Click += (_, _) =>
            {
                dialog.DialogResult = string.Equals(passwordBox.Password, DatabaseRecreatePassword, StringComparison.Ordinal);
                dialog.Close();
            };

            var cancelButton = new Button
            {
                Content = "إلغاء",
                Width = 100,
                Height = 34,
                IsCancel = true
            };
            // IsCancel maps Escape to this button. Closing from the title bar also leaves
            // ShowDialog not true, so the method returns false.
            cancelButton.Click += (_, _) =>
            {
                dialog.DialogResult = false;
                dialog.Close();
            };

            buttons.Children.Add(okButton);
            buttons.Children.Add(cancelButton);
            panel.Children.Add(buttons);

            dialog.Content = panel;
            // Focus is set on Loaded, because the password box cannot take focus before the dialog
            // is shown.
            dialog.Loaded += (_, _) => passwordBox.Focus();

            return dialog.ShowDialog() == true;
        }

        /// <summary>
        /// Does nothing unless this dialog is owned by a MainWindow. The swap is queued on the
        /// dispatcher, and the login window becomes Application.MainWindow before the old main
        /// window closes, so the application keeps a main window throughout.
        /// </summary>
        private void NavigateToLoginAfterCreateIfNeeded()
        {
            if (Owner is not MainWindow mainWindow) return;

            Dispatcher.BeginInvoke(() =>
            {
                var loginWindow = new LoginWindow();
                Application.Current.MainWindow = loginWindow;
                loginWindow.Show();
                mainWindow.Close();
            });
        }

        /// <summary>
        /// Throws InvalidOperationException with a user-facing message, which each caller's catch
        /// shows through SetError. Checks run in order: server, then the SQL user when SQL
        /// authentication is chosen, then the database only when requireDatabase is true. A blank
        /// password is accepted.
        /// </summary>
        private void ValidateInputs(bool requireDatabase)
        {
            if (string.IsNullOrWhiteSpace(ServerName))
                throw new InvalidOperationException(@"اكتب اسم السيرفر أولًا. مثال: .\SQLEXPRESS");

            if (!UseWindowsAuthentication && string.IsNullOrWhiteSpace(SqlUserName))
                throw new InvalidOperationException("اكتب اسم مستخدم SQL Server أو اختر Windows Authentication.");

            if (requireDatabase && string.IsNullOrWhiteSpace(DatabaseName))
                throw new InvalidOperationException("اكتب أو اختر اسم قاعدة البيانات.");
        }

        /// <summary>
        /// Shows the saved connection from _settings, not the form fields, which is why callers
        /// reload _settings before calling it.
        /// </summary>
        private void RefreshCurrentConnectionText()
        {
            if (CurrentConnectionTextBlock == null) return;
            var builder = TryParseConnectionString(_settings.SqlServerConnectionString);
            CurrentConnectionTextBlock.Text =
                $"السيرفر الحالي: {builder.DataSource}\n" +
                $"قاعدة البيانات الحالية: {builder.InitialCatalog}\n" +
                $"نوع الاتصال: {(builder.IntegratedSecurity ? "Windows Authentication" : "SQL Server Authentication")}";
        }

        #region Network / Branch Setup

        /// <summary>
        /// Empty master and client fields fall back to .\SQLEXPRESS, Peltalix and peltalix_app. Because
        /// of this, later whitespace checks on these properties never see an empty value.
        /// </summary>
        private string MasterServerName => string.IsNullOrWhiteSpace(MasterServerNameTextBox?.Text) ? @".\SQLEXPRESS" : MasterServerNameTextBox.Text.Trim();
        private string MasterDatabaseName => string.IsNullOrWhiteSpace(MasterDatabaseNameTextBox?.Text) ? "Peltalix" : MasterDatabaseNameTextBox.Text.Trim();
        private string MasterSqlUser => string.IsNullOrWhiteSpace(MasterSqlUserTextBox?.Text) ? "peltalix_app" : MasterSqlUserTextBox.Text.Trim();
        /// <summary>
        /// Passwords have no default and are not trimmed, unlike the other master and client
        /// fields.
        /// </summary>
        private string MasterSqlPassword => MasterSqlPasswordBox?.Password ?? string.Empty;

        /// <summary>
        /// The client server is the only client name with no fallback, so a blank value reaches
        /// ValidateClientInputs as empty.
        /// </summary>
        private string ClientServerName => (ClientServerNameTextBox?.Text ?? string.Empty).Trim();
        private string ClientDatabaseName => string.IsNullOrWhiteSpace(ClientDatabaseNameTextBox?.Text) ? "Peltalix" : ClientDatabaseNameTextBox.Text.Trim();
        private string ClientUserName => string.IsNullOrWhiteSpace(ClientUserNameTextBox?.Text) ? "peltalix_app" : ClientUserNameTextBox.Text.Trim();
        private string ClientPassword => ClientPasswordBox?.Password ?? string.Empty;

        /// <summary>
        /// Seeds the network tabs from the main form. Master server and both database fields are
        /// overwritten each time. The client server is replaced only when blank or still equal to
        /// the literal sample "PC-NAME\SQLEXPRESS", so a name the user typed is kept.
        /// </summary>
        private void InitializeNetworkFields()
        {
            if (MasterServerNameTextBox != null)
            {
                MasterServerNameTextBox.Text = string.IsNullOrWhiteSpace(ServerName) ? @".\SQLEXPRESS" : ServerName;
            }

            if (MasterDatabaseNameTextBox != null)
            {
                MasterDatabaseNameTextBox.Text = string.IsNullOrWhiteSpace(DatabaseName) ? "Peltalix" : DatabaseName;
            }

            if (ClientServerNameTextBox != null)
            {
                string current = ClientServerNameTextBox.Text?.Trim() ?? string.Empty;
                if (string.IsNullOrWhiteSpace(current) || current.Equals(@"PC-NAME\SQLEXPRESS", StringComparison.OrdinalIgnoreCase))
                {
                    ClientServerNameTextBox.Text = _databaseSetupService.GetRecommendedNetworkServerName(MasterServerName);
                }
            }

            if (ClientDatabaseNameTextBox != null)
            {
                ClientDatabaseNameTextBox.Text = string.IsNullOrWhiteSpace(DatabaseName) ? "Peltalix" : DatabaseName;
            }

            RefreshMasterShareInfo();
        }

        /// <summary>
        /// Builds the connection details a client machine needs. They are shown as one block and
        /// mirrored into separate text blocks that the copy buttons read.
        /// </summary>
        private void RefreshMasterShareInfo()
        {
            if (MasterShareInfoTextBlock == null) return;

            string server = _databaseSetupService.GetRecommendedNetworkServerName(MasterServerName);
            string ip = _databaseSetupService.GetLocalIpAddress();
            string db = string.IsNullOrWhiteSpace(MasterDatabaseName) ? "Peltalix" : MasterDatabaseName;
            string user = string.IsNullOrWhiteSpace(MasterSqlUser) ? "peltalix_app" : MasterSqlUser;
            // With no master password typed, the prompt text is shown instead of a password, and
            // it also lands in the password text block.
            string password = string.IsNullOrWhiteSpace(MasterSqlPassword) ? "اكتب كلمة المرور أولًا" : MasterSqlPassword;

            string ipLine = string.IsNullOrWhiteSpace(ip) || string.Equals(server, ip + ",1433", StringComparison.OrdinalIgnoreCase)
                ? string.Empty
                : "\n" + $"بديل بالـ IP: {ip},1433";

            string firstLine = server;
            MasterShareInfoTextBlock.Text =
                $"اسم السيرفر: {firstLine}{ipLine}\n" +
                $"قاعدة البيانات: {db}\n" +
                $"اسم المستخدم: {user}\n" +
                $"كلمة المرور: {password}";

            if (MasterShareServerTextBlock != null) MasterShareServerTextBlock.Text = firstLine;
            if (MasterShareDatabaseTextBlock != null) MasterShareDatabaseTextBlock.Text = db;
            if (MasterShareUserTextBlock != null) MasterShareUserTextBlock.Text = user;
            if (MasterSharePasswordTextBlock != null) MasterSharePasswordTextBlock.Text = password;
        }

        /// <summary>
        /// Runs synchronously on the UI thread, so the window stays busy until
        /// ConfigureMasterServer returns. Dispatcher.Invoke in the status callback then runs inline
        /// on that same thread. The button is disabled during the work and re-enabled in finally on
        /// both success and failure.
        /// </summary>
        private void PrepareMasterButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(MasterServerName))
                    throw new InvalidOperationException(@"اكتب اسم السيرفر المحلي. مثال: .\SQLEXPRESS");

                bool createLogin = MasterCreateLoginCheckBox?.IsChecked == true;
                // A password is required only when a SQL login is being created. Without one the
                // master is saved with Windows authentication.
                if (createLogin && string.IsNullOrWhiteSpace(MasterSqlPassword))
                    throw new InvalidOperationException("اكتب كلمة مرور لمستخدم الأجهزة الفرعية.");

                if (PrepareMasterButton != null) PrepareMasterButton.IsEnabled = false;

                _databaseSetupService.ConfigureMasterServer(
                    MasterServerName,
                    MasterDatabaseName,
                    MasterSqlUser,
                    MasterSqlPassword,
                    MasterRunSeedCheckBox?.IsChecked == true,
                    MasterEnableNetworkCheckBox?.IsChecked == true,
                    MasterCreateLoginCheckBox?.IsChecked == true,
                    status => Dispatcher.Invoke(() => StatusTextBlock.Text = status));

                bool useSqlAuthForMaster = MasterCreateLoginCheckBox?.IsChecked == true;
                // The saved authentication follows the create-login box: SQL authentication with
                // the master user and password when checked, otherwise Windows authentication with
                // null user and password.
                _databaseSetupService.SaveConnection(_settings, MasterServerName, MasterDatabaseName, !useSqlAuthForMaster, useSqlAuthForMaster ? MasterSqlUser : null, useSqlAuthForMaster ? MasterSqlPassword : null);
                _settings = _settingsService.Load();

                // The main form and client tab are aligned with what was just saved, so the client
                // fields hold exactly what a branch machine must enter.
                ServerNameComboBox.Text = MasterServerName;
                DatabaseNameComboBox.Text = MasterDatabaseName;
                if (useSqlAuthForMaster)
                {
                    AuthenticationComboBox.SelectedIndex = 1;
                    SqlUserNameTextBox.Text = MasterSqlUser;
                    SqlPasswordBox.Password = MasterSqlPassword;
                }
                else
                {
                    AuthenticationComboBox.SelectedIndex = 0;
                }
                RefreshCurrentConnectionText();
                RefreshMasterShareInfo();
                // ShareServerValue is read right after RefreshMasterShareInfo, so it holds the
                // freshly computed recommended server name.
                if (ClientServerNameTextBox != null) ClientServerNameTextBox.Text = ShareServerValue;
                if (ClientDatabaseNameTextBox != null) ClientDatabaseNameTextBox.Text = MasterDatabaseName;
                if (ClientUserNameTextBox != null) ClientUserNameTextBox.Text = MasterSqlUser;
                if (ClientPasswordBox != null) ClientPasswordBox.Password = MasterSqlPassword;
                SetSuccess("تم تجهيز الجهاز الرئيسي وفتح 1433 وحفظ الاتصال. اربط الأجهزة الفرعية بالسيرفر الظاهر بصيغة IP,1433.");
            }
            catch (Exception ex)
            {
                SetError("تعذر تجهيز الجهاز الرئيسي: " + ex.Message);
            }
            finally
            {
                if (PrepareMasterButton != null) PrepareMasterButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Refreshes first so the clipboard gets the block built from the current field values. Any
        /// clipboard exception is reported, not thrown.
        /// </summary>
        private void CopyMasterInfoButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                RefreshMasterShareInfo();
                Clipboard.SetText(MasterShareInfoTextBlock?.Text ?? string.Empty);
                SetSuccess("تم نسخ بيانات الربط للأجهزة الفرعية.");
            }
            catch (Exception ex)
            {
                SetError("تعذر النسخ: " + ex.Message);
            }
        }
        /// <summary>
        /// Separate handlers exist because text boxes and password boxes raise different event
        /// argument types. Both simply rebuild the share info.
        /// </summary>
        private void MasterConnectionField_Changed(object sender, TextChangedEventArgs e)
        {
            RefreshMasterShareInfo();
        }

        private void MasterConnectionPassword_Changed(object sender, RoutedEventArgs e)
        {
            RefreshMasterShareInfo();
        }

        /// <summary>
        /// A blank value reports an error and leaves the clipboard unchanged. Otherwise the value
        /// is copied and a success line naming the label is shown.
        /// </summary>
        private void CopyTextValue(string value, string label)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    SetError("لا يوجد " + label + " لنسخه.");
                    return;
                }

                Clipboard.SetText(value);
                SetSuccess("تم نسخ " + label + ".");
            }
            catch (Exception ex)
            {
                SetError("تعذر النسخ: " + ex.Message);
            }
        }

        /// <summary>
        /// These prefer the mirrored text blocks and compute from the master fields only when a
        /// text block is missing.
        /// </summary>
        private string ShareServerValue => MasterShareServerTextBlock?.Text ?? _databaseSetupService.GetRecommendedNetworkServerName(MasterServerName);
        private string ShareDatabaseValue => MasterShareDatabaseTextBlock?.Text ?? MasterDatabaseName;
        private string ShareUserValue => MasterShareUserTextBlock?.Text ?? MasterSqlUser;
        /// <summary>
        /// Prefers the typed master password. The text block is read only when that is blank, and
        /// by then it holds the prompt written by RefreshMasterShareInfo.
        /// </summary>
        private string SharePasswordValue
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(MasterSqlPassword)) return MasterSqlPassword;
                return MasterSharePasswordTextBlock?.Text ?? string.Empty;
            }
        }

        /// <summary>
        /// Master copy buttons read the field properties directly, so no refresh is needed first.
        /// </summary>
        private void CopyMasterServerButton_Click(object sender, RoutedEventArgs e) => CopyTextValue(MasterServerName, "اسم السيرفر المحلي");
        private void CopyMasterDatabaseButton_Click(object sender, RoutedEventArgs e) => CopyTextValue(MasterDatabaseName, "اسم قاعدة البيانات");
        private void CopyMasterUserButton_Click(object sender, RoutedEventArgs e) => CopyTextValue(MasterSqlUser, "اسم المستخدم");
        private void CopyMasterPasswordButton_Click(object sender, RoutedEventArgs e) => CopyTextValue(MasterSqlPassword, "كلمة المرور");

        /// <summary>
        /// Share copy buttons refresh first because the values they read come from the mirrored
        /// text blocks.
        /// </summary>
        private void CopyShareServerButton_Click(object sender, RoutedEventArgs e)
        {
            RefreshMasterShareInfo();
            CopyTextValue(ShareServerValue, "اسم السيرفر للأجهزة الفرعية");
        }

        private void CopyShareDatabaseButton_Click(object sender, RoutedEventArgs e)
        {
            RefreshMasterShareInfo();
            CopyTextValue(ShareDatabaseValue, "اسم قاعدة البيانات");
        }

        private void CopyShareUserButton_Click(object sender, RoutedEventArgs e)
        {
            RefreshMasterShareInfo();
            CopyTextValue(ShareUserValue, "اسم المستخدم");
        }

        private void CopySharePasswordButton_Click(object sender, RoutedEventArgs e)
        {
            RefreshMasterShareInfo();
            CopyTextValue(SharePasswordValue, "كلمة المرور");
        }
        private void CopyClientServerButton_Click(object sender, RoutedEventArgs e) => CopyTextValue(ClientServerName, "اسم السيرفر");
        private void CopyClientDatabaseButton_Click(object sender, RoutedEventArgs e) => CopyTextValue(ClientDatabaseName, "اسم قاعدة البيانات");
        private void CopyClientUserButton_Click(object sender, RoutedEventArgs e) => CopyTextValue(ClientUserName, "اسم المستخدم");
        private void CopyClientPasswordButton_Click(object sender, RoutedEventArgs e) => CopyTextValue(ClientPassword, "كلمة المرور");

        /// <summary>
        /// Tests the client fields without saving anything. The server text is normalized first,
        /// and the connection always uses SQL authentication, as the false argument shows.
        /// </summary>
        private async void TestClientConnectionButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ValidateClientInputs();
                NormalizeClientServerTextBox();
                string server = ClientServerName;
                string db = ClientDatabaseName;
                string user = ClientUserName;
                string password = ClientPassword;

                SetBusyStatus("جاري اختبار ربط الجهاز الفرعي...");
                await Task.Run(() =>
                {
                    var connectionString = _databaseSetupService.BuildConnectionString(server, db, false, user, password);
                    using var connection = new SqlConnection(connectionString);
                    connection.Open();
                    using var command = connection.CreateCommand();
                    // The 15-second timeout covers only the query. How long opening the connection
                    // may take depends on the connection string built by the service.
                    command.CommandTimeout = 15;
                    // OBJECT_ID returns NULL when no user table dbo.AppUsers exists, so reaching a
                    // database that lacks the program's tables is reported as an error even though
                    // the login worked.
                    command.CommandText = "SELECT OBJECT_ID(N'dbo.AppUsers', N'U')";
                    var value = command.ExecuteScalar();
                    if (value == null || value == DBNull.Value)
                        throw new InvalidOperationException("تم الاتصال، لكن قاعدة البيانات لا تحتوي على جداول تاجر.");
                });

                SetSuccess("تم اختبار ربط الجهاز الفرعي بنجاح.");
            }
            catch (Exception ex)
            {
                SetError("فشل ربط الجهاز الفرعي: " + ex.Message);
            }
        }

        /// <summary>
        /// Normalizes before saving so the stored server name matches what the test used. It then
        /// mirrors the client values into the main form and checks the saved configuration.
        /// </summary>
        private async void SaveClientConnectionButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ValidateClientInputs();
                NormalizeClientServerTextBox();

                // ربط الأجهزة الفرعية دائمًا يكون بحساب SQL Server وليس Windows Authentication.
                // تجاهل أي اختيار قديم/سابق في مربع الاتصال الأساسي لتجنب أخطاء Windows Auth على الأجهزة الفرعية.
                _databaseSetupService.SaveConnection(_settings, ClientServerName, ClientDatabaseName, false, ClientUserName, ClientPassword);
                _settings = _settingsService.Load();
                ServerNameComboBox.Text = ClientServerName;
                DatabaseNameComboBox.Text = ClientDatabaseName;
                AuthenticationComboBox.SelectedIndex = 1;
                SqlUserNameTextBox.Text = ClientUserName;
                SqlPasswordBox.Password = ClientPassword;

                var clientCheck = await Task.Run(() =>
                {
                    bool ok = _databaseSetupService.CanOpenConfiguredDatabase(out var reason);
                    return (ok, reason);
                });

                // On a failed check the client connection stays saved and the window stays open
                // with the reason shown.
                if (!clientCheck.ok)
                {
                    SetError("تم حفظ بيانات الربط، لكن الاختبار فشل: " + clientCheck.reason);
                    return;
                }

                RefreshCurrentConnectionText();
                SetSuccess("تم حفظ ربط الجهاز الفرعي بنجاح.");
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                SetError("تعذر حفظ ربط الجهاز الفرعي: " + ex.Message);
            }
        }
        /// <summary>
        /// Writes the normalized name back into the text box so the user sees it and later reads of
        /// ClientServerName use it.
        /// </summary>
        private void NormalizeClientServerTextBox()
        {
            if (ClientServerNameTextBox == null) return;
            ClientServerNameTextBox.Text = SqlDatabaseSetupService.NormalizeServerNameForConnection(ClientServerName);
        }

        /// <summary>
        /// Fields are checked in order: server, database, user, password. Because of the fallbacks
        /// on the database and user properties, only the server and password checks can fail in
        /// practice.
        /// </summary>
        private void ValidateClientInputs()
        {
            if (string.IsNullOrWhiteSpace(ClientServerName))
                throw new InvalidOperationException("اكتب اسم سيرفر الجهاز الرئيسي.");
            if (string.IsNullOrWhiteSpace(ClientDatabaseName))
                throw new InvalidOperationException("اكتب اسم قاعدة البيانات.");
            if (string.IsNullOrWhiteSpace(ClientUserName))
                throw new InvalidOperationException("اكتب اسم المستخدم.");
            if (string.IsNullOrWhiteSpace(ClientPassword))
                throw new InvalidOperationException("اكتب كلمة المرور.");
        }

        #endregion

        /// <summary>
        /// Uses amber text for work in progress. Unlike SetSuccess and SetError, it shows nothing
        /// when the status control is missing.
        /// </summary>
        private void SetBusyStatus(string message)
        {
            if (StatusTextBlock != null)
            {
                StatusTextBlock.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#795500"));
                StatusTextBlock.Text = message;
            }
        }

        /// <summary>
        /// When the status control is missing the message appears in a message box, so it is not
        /// lost.
        /// </summary>
        private void SetSuccess(string message)
        {
            if (StatusTextBlock == null)
                MessageBox.Show(message, "تاجر", MessageBoxButton.OK, MessageBoxImage.Information);
            else
            {
                StatusTextBlock.Foreground = Brushes.ForestGreen;
                StatusTextBlock.Text = message;
            }
        }

        /// <summary>
        /// Same fallback as SetSuccess, but with a warning icon, and red text when the status
        /// control exists.
        /// </summary>
        private void SetError(string message)
        {
            if (StatusTextBlock == null)
                MessageBox.Show(message, "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
            else
            {
                StatusTextBlock.Foreground = Brushes.Firebrick;
                StatusTextBlock.Text = message;
            }
        }
    }
}

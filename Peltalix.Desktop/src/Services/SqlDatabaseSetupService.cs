using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;
using Microsoft.Win32;
using Peltalix.Desktop.Models;

namespace Peltalix.Desktop.Services;

/// <summary>
/// Finds SQL Server instances and databases, creates or prepares the program's database, saves the
/// chosen connection in the settings and sets up the main machine of a network install. Tables are
/// created through LocalDataStoreService, the same code that reads and writes them later.
/// </summary>
public sealed class SqlDatabaseSetupService
{
    public const string DefaultServerName = @".\SQLEXPRESS";

    private const int NetworkPort = 1433;
    private const int ProbeTimeoutSeconds = 8;
    private const int DiscoveryTimeoutSeconds = 3;
    private const string FirewallRuleName = "Peltalix SQL Server 1433";
    private const string SchemaProbeValue = "__peltalix_schema_probe__";

    /// <summary>
    /// Tables that must exist before a database counts as prepared for the program.
    /// </summary>
    private static readonly string[] RequiredTables = ["SchemaVersions", "AppUsers", "ChartOfAccounts", "DailyJournals", "GeneralJournal"];

    /// <summary>
    /// Every table the program keeps, with the record type that fills it. A file shared by two types
    /// is listed once per type, since each type adds its own columns.
    /// </summary>
    private static readonly (string FileName, Action<LocalDataStoreService, string> Ensure)[] SchemaTables =
    [
        ("app-users.json", EnsureTable<AppUserRecord>),
        ("permission-groups.json", EnsureTable<PermissionGroupRecord>),
        ("user-profile.json", EnsureTable<UserProfileRecord>),
        ("chart-of-accounts.json", EnsureTable<AccountingAccount>),
        ("cost-centers.json", EnsureTable<CostCenterRecord>),
        ("daily-journals.json", EnsureTable<DailyJournalRecord>),
        ("general-journal.json", EnsureTable<GeneralJournalRowRecord>),
        ("cashbanks.json", EnsureTable<CashBankRecord>),
        ("cash-transfers.json", EnsureTable<CashTransferRecord>),
        ("commercial-papers.json", EnsureTable<CommercialPaperRecord>),
        ("expense-types.json", EnsureTable<ExpenseTypeRecord>),
        ("taxes.json", EnsureTable<TaxRecord>),
        ("customers.json", EnsureTable<CustomerRecord>),
        ("suppliers.json", EnsureTable<SupplierRecord>),
        ("employees.json", EnsureTable<EmployeeRecord>),
        ("employee-loans.json", EnsureTable<EmployeeLoanRecord>),
        ("employee-salaries.json", EnsureTable<EmployeeSalaryRecord>),
        ("regions.json", EnsureTable<LookupRecord>),
        ("delivery-apps.json", EnsureTable<DeliveryAppRecord>),
        ("stores.json", EnsureTable<StoreRecord>),
        ("items.json", EnsureTable<ItemRecord>),
        ("item-variants.json", EnsureTable<ItemVariantRecord>),
        ("item-variant-values.json", EnsureTable<ItemVariantValueRecord>),
        ("item-movements.json", EnsureTable<ItemMovementRecord>),
        ("measurement-units.json", EnsureTable<MeasurementUnitRecord>),
        ("product-groups.json", EnsureTable<ProductGroupRecord>),
        ("product-groups.json", EnsureTable<LookupRecord>),
        ("brands.json", EnsureTable<BrandRecord>),
        ("brands.json", EnsureTable<LookupRecord>),
        ("barcode-templates.json", EnsureTable<BarcodeTemplateRecord>),
        ("purchase-invoices.json", EnsureTable<PurchaseInvoiceRecord>),
        ("purchase-returns.json", EnsureTable<PurchaseReturnRecord>),
        ("sales-invoices.json", EnsureTable<SalesInvoiceRecord>),
        ("sales-quotes.json", EnsureTable<SalesInvoiceRecord>),
        ("sales-returns.json", EnsureTable<SalesReturnRecord>),
        ("sales-notes.json", EnsureTable<SalesNoteRecord>),
        ("suspended-invoices.json", EnsureTable<SuspendedInvoiceRecord>),
        ("invoice-audit-trail.json", EnsureTable<AuditTrailRecord>),
        ("warehouse-transfers.json", EnsureTable<WarehouseTransferRecord>),
        ("damaged-items.json", EnsureTable<DamagedItemsRecord>),
        ("shifts.json", EnsureTable<ShiftRecord>),
        ("restaurant-tables.json", EnsureTable<RestaurantTableRecord>),
        ("restaurant-open-orders.json", EnsureTable<RestaurantOpenOrderRecord>),
        ("manufacturing-recipes.json", EnsureTable<ManufacturingRecipeRecord>),
        ("manufacturing-orders.json", EnsureTable<ManufacturingOrderRecord>)
    ];

    /// <summary>
    /// Trims the name and writes a port the way SQL Server expects it: "192.168.1.5:1433" and
    /// "192.168.1.5 , 1433" both become "192.168.1.5,1433". A trailing backslash is dropped.
    /// </summary>
    public static string NormalizeServerNameForConnection(string? serverName)
    {
        var value = (serverName ?? string.Empty).Trim();
        if (value.Length == 0)
        {
            return string.Empty;
        }

        var prefix = string.Empty;
        var prefixMatch = Regex.Match(value, @"^(tcp|np|lpc|admin):", RegexOptions.IgnoreCase);
        if (prefixMatch.Success)
        {
            prefix = prefixMatch.Value.ToLowerInvariant();
            value = value[prefixMatch.Length..].Trim();
        }

        value = Regex.Replace(value, @"\s*,\s*", ",");
        var colonPort = Regex.Match(value, @"^(?<host>[^,:\\]+)\s*:\s*(?<port>\d{1,5})$");
        if (colonPort.Success)
        {
            value = colonPort.Groups["host"].Value.Trim() + "," + colonPort.Groups["port"].Value;
        }

        value = value.TrimEnd('\\').Trim();
        return prefix + value;
    }

    public string BuildConnectionString(string server, string database, bool windowsAuthentication, string? userName, string? password)
    {
        var builder = new SqlConnectionStringBuilder
        {
            DataSource = NormalizeServerNameForConnection(server),
            InitialCatalog = (database ?? string.Empty).Trim(),
            IntegratedSecurity = windowsAuthentication,
            TrustServerCertificate = true,
            MultipleActiveResultSets = true,
            ConnectTimeout = 15,
            ApplicationName = "Peltalix"
        };

        if (!windowsAuthentication)
        {
            builder.UserID = (userName ?? string.Empty).Trim();
            builder.Password = password ?? string.Empty;
        }

        return builder.ConnectionString;
    }

    /// <summary>
    /// Opens the server's master database and reads its name; throws the SQL error when the server
    /// cannot be reached or the login fails.
    /// </summary>
    public void TestServerConnection(string server, bool windowsAuthentication, string? userName, string? password)
    {
        using var connection = OpenConnection(BuildConnectionString(server, "master", windowsAuthentication, userName, password), ProbeTimeoutSeconds);
        using var command = connection.CreateCommand();
        command.CommandTimeout = 15;
        command.CommandText = "SELECT @@SERVERNAME";
        command.ExecuteScalar();
    }

    /// <summary>
    /// Local instances read from the registry (the default instance as ".", named ones as
    /// ".\NAME", LocalDB when installed) followed by the usual SQL Express names. Nothing is
    /// looked up over the network.
    /// </summary>
    public List<string> GetSuggestedServers()
    {
        var result = new List<string>();

        foreach (var instance in ReadInstalledInstanceNames())
        {
            result.Add(string.Equals(instance, "MSSQLSERVER", StringComparison.OrdinalIgnoreCase) ? "." : @".\" + instance);
        }

        if (IsLocalDbInstalled())
        {
            result.Add(@"(localdb)\MSSQLLocalDB");
        }

        result.Add(DefaultServerName);
        result.Add(@"localhost\SQLEXPRESS");
        result.Add(Environment.MachineName + @"\SQLEXPRESS");

        return result
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// User databases that are online and that the login may open, sorted by name.
    /// </summary>
    public List<string> GetDatabases(string server, bool windowsAuthentication, string? userName, string? password)
    {
        using var connection = OpenConnection(BuildConnectionString(server, "master", windowsAuthentication, userName, password), ProbeTimeoutSeconds);
        using var command = connection.CreateCommand();
        command.CommandTimeout = 30;
        command.CommandText = @"
SELECT name
FROM sys.databases
WHERE database_id > 4
  AND state = 0
  AND HAS_DBACCESS(name) = 1
ORDER BY name";

        var result = new List<string>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            result.Add(reader.GetString(0));
        }

        return result;
    }

    public bool DatabaseExists(string server, string databaseName, bool windowsAuthentication, string? userName, string? password)
    {
        using var connection = OpenConnection(BuildConnectionString(server, "master", windowsAuthentication, userName, password), ProbeTimeoutSeconds);
        return DatabaseExists(connection, databaseName);
    }

    /// <summary>
    /// True when the database exists and holds the program's core tables. The reason tells what is
    /// missing, or that the database is ready.
    /// </summary>
    public bool IsPeltalixDatabaseReady(string server, string databaseName, bool windowsAuthentication, string? userName, string? password, out string reason)
    {
        var builder = new SqlConnectionStringBuilder(BuildConnectionString(server, databaseName, windowsAuthentication, userName, password));
        return IsDatabaseReady(builder, out reason);
    }

    /// <summary>
    /// Checks the CREATE ANY DATABASE permission of the login on the server.
    /// </summary>
    public bool CanCreateDatabase(string server, bool windowsAuthentication, string? userName, string? password, out string reason)
    {
        try
        {
            using var connection = OpenConnection(BuildConnectionString(server, "master", windowsAuthentication, userName, password), ProbeTimeoutSeconds);
            using var command = connection.CreateCommand();
            command.CommandTimeout = 15;
            command.CommandText = "SELECT HAS_PERMS_BY_NAME(NULL, NULL, N'CREATE ANY DATABASE')";
            var allowed = Convert.ToInt32(command.ExecuteScalar() ?? 0, CultureInfo.InvariantCulture) == 1;
            reason = allowed
                ? "الحساب الحالي يملك صلاحية إنشاء قواعد البيانات."
                : "الحساب الحالي لا يملك صلاحية إنشاء أو تجهيز قواعد البيانات على هذا السيرفر. استخدم حساب مدير (sysadmin أو dbcreator) أو Windows Authentication لمدير الجهاز.";
            return allowed;
        }
        catch (Exception ex)
        {
            reason = "تعذر التحقق من صلاحية إنشاء قاعدة البيانات: " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Creates the database when it is missing, saves the connection and creates every table the
    /// program uses. With runSeed the basic data (chart of accounts, owner group and owner user) is
    /// written as well. Progress texts go to status, which may be called from a worker thread.
    /// </summary>
    public void CreateOrPrepareDatabase(
        string server,
        string databaseName,
        bool windowsAuthentication,
        string? userName,
        string? password,
        bool runSeed,
        Action<string>? status)
    {
        var name = ValidateDatabaseName(databaseName);

        Report(status, "جاري الاتصال بالسيرفر...");
        using (var master = OpenConnection(BuildConnectionString(server, "master", windowsAuthentication, userName, password), ProbeTimeoutSeconds))
        {
            if (!DatabaseExists(master, name))
            {
                Report(status, $"جاري إنشاء قاعدة البيانات {name}...");
                using var create = master.CreateCommand();
                create.CommandTimeout = 300;
                create.CommandText = @"
DECLARE @sql nvarchar(max) = N'CREATE DATABASE ' + QUOTENAME(@databaseName);
EXEC sys.sp_executesql @sql;";
                create.Parameters.AddWithValue("@databaseName", name);
                create.ExecuteNonQuery();
            }

            WaitUntilOnline(master, name);
        }

        Report(status, "جاري حفظ الاتصال...");
        SaveConnection(new AppSettingsService().Load(), server, name, windowsAuthentication, userName, password);
        SqlConnection.ClearAllPools();

        PrepareSchema(runSeed, status);
        Report(status, $"تم تجهيز قاعدة البيانات {name}.");
    }

    /// <summary>
    /// Writes the connection into the given settings and saves them. The user and password are kept
    /// only for SQL Server authentication.
    /// </summary>
    public void SaveConnection(AppSettings settings, string server, string databaseName, bool windowsAuthentication, string? userName, string? password)
    {
        ArgumentNullException.ThrowIfNull(settings);
        if (string.IsNullOrWhiteSpace(NormalizeServerNameForConnection(server)))
        {
            throw new InvalidOperationException("اكتب اسم السيرفر أولًا.");
        }

        var name = ValidateDatabaseName(databaseName);
        settings.SqlServerConnectionString = BuildConnectionString(server, name, windowsAuthentication, userName, password);
        settings.DatabaseName = name;
        new AppSettingsService().Save(settings);
    }

    /// <summary>
    /// Checks the connection the program would use (the environment variable first, then the saved
    /// settings): the server answers and the database holds the program's tables.
    /// </summary>
    public bool CanOpenConfiguredDatabase(out string reason)
    {
        var connectionString = ResolveConfiguredConnectionString();
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            reason = "لم يتم حفظ اتصال بقاعدة البيانات بعد.";
            return false;
        }

        SqlConnectionStringBuilder builder;
        try
        {
            builder = new SqlConnectionStringBuilder(connectionString);
        }
        catch (Exception ex)
        {
            reason = "نص الاتصال المحفوظ غير صالح: " + ex.Message;
            return false;
        }

        return IsDatabaseReady(builder, out reason);
    }

    /// <summary>
    /// Makes sure the configured database holds every table of the program, without seed data.
    /// Runs at startup and after a restore, when an older database may lack newer tables.
    /// </summary>
    public void EnsureConfiguredDatabaseSchema()
    {
        if (string.IsNullOrWhiteSpace(ResolveConfiguredConnectionString()))
        {
            throw new InvalidOperationException("لم يتم ربط البرنامج بقاعدة بيانات. افتح شاشة الاتصال بقاعدة البيانات أولًا.");
        }

        SqlConnection.ClearAllPools();
        PrepareSchema(runSeed: false, status: null);
    }

    /// <summary>
    /// Connects without asking the user when possible. A set environment variable or a saved
    /// connection is only checked, never replaced, so a server that is briefly unreachable does not
    /// switch a branch machine to another database. With nothing saved, the local instances are
    /// searched (Windows authentication) for a prepared database named as in the settings or
    /// "Peltalix", and the first one found is saved.
    /// </summary>
    public bool TryAutoConnectExistingDatabase(AppSettings settings, out string reason)
    {
        ArgumentNullException.ThrowIfNull(settings);

        var environmentConnection = Environment.GetEnvironmentVariable("PELTALIX_SQL_CONNECTION_STRING");
        if (!string.IsNullOrWhiteSpace(environmentConnection))
        {
            return TryCheckConnectionString(environmentConnection, out reason);
        }

        if (!string.IsNullOrWhiteSpace(settings.SqlServerConnectionString))
        {
            return TryCheckConnectionString(settings.SqlServerConnectionString, out reason);
        }

        var candidateNames = new[] { settings.DatabaseName, "Peltalix" }
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Select(name => name.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Names that point at the same local instance (".\X", "localhost\X", "PC\X") are tried once.
        var servers = GetSuggestedServers()
            .Where(server => !server.StartsWith("(localdb)", StringComparison.OrdinalIgnoreCase))
            .GroupBy(CanonicalLocalServerName, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToList();

        foreach (var server in servers)
        {
            try
            {
                using var master = OpenConnection(BuildConnectionString(server, "master", true, null, null), DiscoveryTimeoutSeconds);
            }
            catch
            {
                // Not installed or not running; the next instance is tried.
                continue;
            }

            foreach (var databaseName in candidateNames)
            {
                try
                {
                    var builder = new SqlConnectionStringBuilder(BuildConnectionString(server, databaseName, true, null, null));
                    if (!IsDatabaseReady(builder, out _, DiscoveryTimeoutSeconds))
                    {
                        continue;
                    }

                    SaveConnection(settings, server, databaseName, true, null, null);
                    reason = $"تم الاتصال تلقائيًا بقاعدة البيانات {databaseName} على السيرفر {server}.";
                    return true;
                }
                catch
                {
                    // The next candidate is tried; a failing check is not an error here.
                }
            }
        }

        reason = "لم يتم العثور على قاعدة بيانات جاهزة للبرنامج على هذا الجهاز.";
        return false;
    }

    /// <summary>
    /// Prepares the machine whose SQL Server the branch machines will use: creates or prepares the
    /// database with Windows authentication, optionally creates (or updates) the SQL login that the
    /// branches use as owner of the database, and optionally opens the instance on TCP port 1433.
    /// Changing the authentication mode or the TCP settings restarts the SQL Server service and
    /// opens the firewall; Windows asks the user to allow that.
    /// </summary>
    public void ConfigureMasterServer(
        string server,
        string databaseName,
        string sqlUserName,
        string sqlPassword,
        bool runSeed,
        bool enableNetwork,
        bool createLogin,
        Action<string>? status)
    {
        var name = ValidateDatabaseName(databaseName);
        var login = (sqlUserName ?? string.Empty).Trim();
        if (createLogin)
        {
            ValidateLogin(login, sqlPassword);
        }

        CreateOrPrepareDatabase(server, name, true, null, null, runSeed, status);

        var masterConnectionString = BuildConnectionString(server, "master", true, null, null);
        var restartNeeded = false;
        string instanceName;

        using (var master = OpenConnection(masterConnectionString, ProbeTimeoutSeconds))
        {
            instanceName = ReadInstanceName(master);

            if (createLogin)
            {
                if (IsWindowsAuthenticationOnly(master))
                {
                    Report(status, "جاري تفعيل الدخول بحساب SQL Server (Mixed Mode)...");
                    ExecuteNonQuery(master, @"
EXEC master.dbo.xp_instance_regwrite
    N'HKEY_LOCAL_MACHINE',
    N'Software\Microsoft\MSSQLServer\MSSQLServer',
    N'LoginMode',
    REG_DWORD,
    2;");
                    restartNeeded = true;
                }

                Report(status, $"جاري إنشاء مستخدم الأجهزة الفرعية {login}...");
                CreateOrUpdateLogin(master, login, sqlPassword, name);
            }

            if (enableNetwork)
            {
                Report(status, $"جاري تفعيل TCP/IP على المنفذ {NetworkPort}...");
                ExecuteNonQuery(master, @"
EXEC master.dbo.xp_instance_regwrite
    N'HKEY_LOCAL_MACHINE',
    N'Software\Microsoft\MSSQLServer\MSSQLServer\SuperSocketNetLib\Tcp',
    N'Enabled',
    REG_DWORD,
    1;
EXEC master.dbo.xp_instance_regwrite
    N'HKEY_LOCAL_MACHINE',
    N'Software\Microsoft\MSSQLServer\MSSQLServer\SuperSocketNetLib\Tcp\IPAll',
    N'TcpPort',
    REG_SZ,
    N'1433';
EXEC master.dbo.xp_instance_regwrite
    N'HKEY_LOCAL_MACHINE',
    N'Software\Microsoft\MSSQLServer\MSSQLServer\SuperSocketNetLib\Tcp\IPAll',
    N'TcpDynamicPorts',
    REG_SZ,
    N'';");
                restartNeeded = true;
            }
        }

        if (createLogin)
        {
            using var database = OpenConnection(BuildConnectionString(server, name, true, null, null), ProbeTimeoutSeconds);
            GrantDatabaseOwner(database, login);
        }

        if (enableNetwork || restartNeeded)
        {
            Report(status, "جاري فتح المنفذ 1433 في الجدار الناري وإعادة تشغيل خدمة SQL Server...");
            RunElevatedNetworkCommands(instanceName, enableNetwork, restartNeeded);
            SqlConnection.ClearAllPools();
            WaitForServer(masterConnectionString);
        }

        Report(status, "تم تجهيز الجهاز الرئيسي.");
    }

    /// <summary>
    /// The server name branch machines should type: the host of the master server (this machine's
    /// IPv4 address when the master is local) with the fixed port, e.g. "192.168.1.10,1433".
    /// </summary>
    public string GetRecommendedNetworkServerName(string masterServerName)
    {
        var normalized = NormalizeServerNameForConnection(masterServerName);
        if (normalized.StartsWith("tcp:", StringComparison.OrdinalIgnoreCase))
        {
            normalized = normalized[4..];
        }

        var host = normalized.Split(['\\', ','], 2)[0].Trim();
        if (IsLocalHostName(host))
        {
            var ip = GetLocalIpAddress();
            host = string.IsNullOrWhiteSpace(ip) ? Environment.MachineName : ip;
        }

        return $"{host},{NetworkPort.ToString(CultureInfo.InvariantCulture)}";
    }

    /// <summary>
    /// The IPv4 address of this machine on its active network, preferring an adapter with a
    /// gateway; empty when there is none. Read from the local adapters only.
    /// </summary>
    public string GetLocalIpAddress()
    {
        try
        {
            var candidates = NetworkInterface.GetAllNetworkInterfaces()
                .Where(adapter => adapter.OperationalStatus == OperationalStatus.Up
                                  && adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback
                                  && adapter.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                .Select(adapter => adapter.GetIPProperties())
                .Select(properties => new
                {
                    HasGateway = properties.GatewayAddresses.Any(gateway => gateway.Address.AddressFamily == AddressFamily.InterNetwork
                                                                            && !gateway.Address.Equals(System.Net.IPAddress.Any)),
                    Addresses = properties.UnicastAddresses
                        .Where(address => address.Address.AddressFamily == AddressFamily.InterNetwork
                                          && !System.Net.IPAddress.IsLoopback(address.Address)
                                          && !address.Address.ToString().StartsWith("169.254.", StringComparison.Ordinal))
                        .Select(address => address.Address.ToString())
                        .ToList()
                })
                .Where(item => item.Addresses.Count > 0)
                .OrderByDescending(item => item.HasGateway)
                .ToList();

            return candidates.FirstOrDefault()?.Addresses.FirstOrDefault() ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    private static string ResolveConfiguredConnectionString()
    {
        var environmentConnection = Environment.GetEnvironmentVariable("PELTALIX_SQL_CONNECTION_STRING");
        if (!string.IsNullOrWhiteSpace(environmentConnection))
        {
            return environmentConnection;
        }

        return new AppSettingsService().Load().SqlServerConnectionString ?? string.Empty;
    }

    private static bool TryCheckConnectionString(string connectionString, out string reason)
    {
        try
        {
            return IsDatabaseReady(new SqlConnectionStringBuilder(connectionString), out reason);
        }
        catch (Exception ex)
        {
            reason = "نص الاتصال غير صالح: " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Checks through master that the database exists, then that it holds the required tables.
    /// Never throws; failures come back as the reason.
    /// </summary>
    private static bool IsDatabaseReady(SqlConnectionStringBuilder builder, out string reason, int timeoutSeconds = ProbeTimeoutSeconds)
    {
        var databaseName = builder.InitialCatalog;
        if (string.IsNullOrWhiteSpace(databaseName))
        {
            reason = "لم يتم تحديد اسم قاعدة البيانات في الاتصال.";
            return false;
        }

        try
        {
            var masterBuilder = new SqlConnectionStringBuilder(builder.ConnectionString) { InitialCatalog = "master" };
            using (var master = OpenConnection(masterBuilder.ConnectionString, timeoutSeconds))
            {
                if (!DatabaseExists(master, databaseName))
                {
                    reason = $"قاعدة البيانات '{databaseName}' غير موجودة على السيرفر '{builder.DataSource}'.";
                    return false;
                }
            }

            using var connection = OpenConnection(builder.ConnectionString, timeoutSeconds);
            var missing = GetMissingTables(connection);
            if (missing.Count > 0)
            {
                reason = $"قاعدة البيانات '{databaseName}' موجودة لكن تنقصها جداول البرنامج: {string.Join("، ", missing)}.";
                return false;
            }

            reason = $"قاعدة البيانات '{databaseName}' جاهزة.";
            return true;
        }
        catch (Exception ex)
        {
            reason = ex.Message;
            return false;
        }
    }

    private static List<string> GetMissingTables(SqlConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandTimeout = 30;
        var parameterNames = new List<string>();
        for (var i = 0; i < RequiredTables.Length; i++)
        {
            var parameterName = "@t" + i.ToString(CultureInfo.InvariantCulture);
            parameterNames.Add(parameterName);
            command.Parameters.AddWithValue(parameterName, RequiredTables[i]);
        }

        command.CommandText = $"SELECT name FROM sys.tables WHERE schema_id = SCHEMA_ID(N'dbo') AND name IN ({string.Join(",", parameterNames)})";
        var existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using (var reader = command.ExecuteReader())
        {
            while (reader.Read())
            {
                existing.Add(reader.GetString(0));
            }
        }

        return RequiredTables.Where(table => !existing.Contains(table)).ToList();
    }

    /// <summary>
    /// Creates the tables through the data store of the configured connection; the store itself
    /// adds the schema version table and any missing columns. Seeding saves the default chart of
    /// accounts, the owner permission group and the owner user.
    /// </summary>
    private static void PrepareSchema(bool runSeed, Action<string>? status)
    {
        Report(status, "جاري إنشاء جداول البرنامج...");
        var store = new LocalDataStoreService();

        for (var i = 0; i < SchemaTables.Length; i++)
        {
            var (fileName, ensure) = SchemaTables[i];
            Report(status, $"جاري تجهيز الجداول ({i + 1}/{SchemaTables.Length})...");
            try
            {
                ensure(store, fileName);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"تعذر تجهيز جدول {fileName}: {ex.Message}", ex);
            }
        }

        if (!runSeed)
        {
            return;
        }

        Report(status, "جاري إضافة البيانات الأساسية...");
        new ChartOfAccountsService().Load();
        var permissions = new UserPermissionService();
        permissions.SaveGroups(permissions.LoadGroups());
        permissions.SaveUsers(permissions.LoadUsers());
    }

    /// <summary>
    /// A filtered read creates the table (and its columns) without reading the rows; a type without
    /// a text Id falls back to a full read.
    /// </summary>
    private static void EnsureTable<T>(LocalDataStoreService store, string fileName)
    {
        var idProperty = typeof(T).GetProperty("Id", BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
        if (idProperty is not null && idProperty.PropertyType == typeof(string) && idProperty.CanRead && idProperty.CanWrite)
        {
            store.LoadListWhereValue<T>(fileName, idProperty.Name, SchemaProbeValue);
        }
        else
        {
            store.LoadList<T>(fileName);
        }
    }

    private static SqlConnection OpenConnection(string connectionString, int timeoutSeconds)
    {
        var builder = new SqlConnectionStringBuilder(connectionString);
        if (builder.ConnectTimeout <= 0 || builder.ConnectTimeout > timeoutSeconds)
        {
            builder.ConnectTimeout = timeoutSeconds;
        }

        var connection = new SqlConnection(builder.ConnectionString);
        try
        {
            connection.Open();
            return connection;
        }
        catch
        {
            connection.Dispose();
            throw;
        }
    }

    private static bool DatabaseExists(SqlConnection master, string databaseName)
    {
        using var command = master.CreateCommand();
        command.CommandTimeout = 15;
        command.CommandText = "SELECT CASE WHEN DB_ID(@databaseName) IS NULL THEN 0 ELSE 1 END";
        command.Parameters.AddWithValue("@databaseName", databaseName.Trim());
        return Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture) == 1;
    }

    /// <summary>
    /// A new database can take a moment to come online; waits up to 30 seconds.
    /// </summary>
    private static void WaitUntilOnline(SqlConnection master, string databaseName)
    {
        for (var attempt = 0; attempt < 30; attempt++)
        {
            using var command = master.CreateCommand();
            command.CommandTimeout = 15;
            command.CommandText = "SELECT CONVERT(nvarchar(60), DATABASEPROPERTYEX(@databaseName, 'Status'))";
            command.Parameters.AddWithValue("@databaseName", databaseName);
            var state = command.ExecuteScalar() as string;
            if (string.Equals(state, "ONLINE", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            Thread.Sleep(1000);
        }

        throw new InvalidOperationException($"قاعدة البيانات {databaseName} ليست متاحة (Online) على السيرفر.");
    }

    private static void WaitForServer(string masterConnectionString)
    {
        Exception? last = null;
        for (var attempt = 0; attempt < 20; attempt++)
        {
            try
            {
                using var connection = OpenConnection(masterConnectionString, 5);
                return;
            }
            catch (Exception ex)
            {
                last = ex;
                Thread.Sleep(1500);
            }
        }

        throw new InvalidOperationException("تمت إعادة تشغيل خدمة SQL Server لكنها لم تعد متاحة بعد: " + last?.Message, last);
    }

    /// <summary>
    /// Database names become identifiers quoted with QUOTENAME, which accepts up to 128 characters;
    /// 123 leaves room for the log file suffix SQL Server adds.
    /// </summary>
    private static string ValidateDatabaseName(string? databaseName)
    {
        var name = (databaseName ?? string.Empty).Trim();
        if (name.Length == 0)
        {
            throw new InvalidOperationException("اكتب اسم قاعدة البيانات.");
        }

        if (name.Length > 123 || name.Any(char.IsControl))
        {
            throw new InvalidOperationException("اسم قاعدة البيانات غير صالح. استخدم اسمًا أقصر بدون رموز تحكم.");
        }

        if (name.Equals("master", StringComparison.OrdinalIgnoreCase) || name.Equals("model", StringComparison.OrdinalIgnoreCase)
            || name.Equals("msdb", StringComparison.OrdinalIgnoreCase) || name.Equals("tempdb", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("لا يمكن استخدام قاعدة بيانات نظام للبرنامج. اختر اسمًا آخر.");
        }

        return name;
    }

    private static void ValidateLogin(string login, string? password)
    {
        if (login.Length == 0 || login.Length > 128 || login.Any(char.IsControl) || login.Contains('\\'))
        {
            throw new InvalidOperationException("اسم مستخدم SQL Server غير صالح.");
        }

        if (string.IsNullOrEmpty(password) || password.Length > 128)
        {
            throw new InvalidOperationException("كلمة مرور مستخدم SQL Server يجب ألا تكون فارغة وألا تزيد عن 128 حرفًا.");
        }
    }

    private static bool IsWindowsAuthenticationOnly(SqlConnection master)
    {
        using var command = master.CreateCommand();
        command.CommandTimeout = 15;
        command.CommandText = "SELECT CONVERT(int, SERVERPROPERTY('IsIntegratedSecurityOnly'))";
        return Convert.ToInt32(command.ExecuteScalar() ?? 0, CultureInfo.InvariantCulture) == 1;
    }

    private static string ReadInstanceName(SqlConnection master)
    {
        using var command = master.CreateCommand();
        command.CommandTimeout = 15;
        command.CommandText = "SELECT CONVERT(nvarchar(128), SERVERPROPERTY('InstanceName'))";
        var value = command.ExecuteScalar() as string;
        return string.IsNullOrWhiteSpace(value) ? "MSSQLSERVER" : value.Trim();
    }

    /// <summary>
    /// Creates the login, or resets its password and enables it when it already exists. Names and
    /// the password reach the statement only through QUOTENAME.
    /// </summary>
    private static void CreateOrUpdateLogin(SqlConnection master, string login, string password, string databaseName)
    {
        using var command = master.CreateCommand();
        command.CommandTimeout = 60;
        command.CommandText = @"
DECLARE @sql nvarchar(max);
IF SUSER_ID(@login) IS NULL
    SET @sql = N'CREATE LOGIN ' + QUOTENAME(@login)
             + N' WITH PASSWORD = ' + QUOTENAME(@password, N'''')
             + N', DEFAULT_DATABASE = ' + QUOTENAME(@databaseName)
             + N', CHECK_EXPIRATION = OFF';
ELSE
    SET @sql = N'ALTER LOGIN ' + QUOTENAME(@login)
             + N' WITH PASSWORD = ' + QUOTENAME(@password, N'''')
             + N', CHECK_EXPIRATION = OFF; ALTER LOGIN ' + QUOTENAME(@login) + N' ENABLE;';
IF @sql IS NULL
    THROW 50001, N'Invalid login name or password.', 1;
EXEC sys.sp_executesql @sql;";
        command.Parameters.AddWithValue("@login", login);
        command.Parameters.AddWithValue("@password", password);
        command.Parameters.AddWithValue("@databaseName", databaseName);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Maps the login to a user of the database and adds it to db_owner, since the program creates
    /// and alters its tables as it runs. A login that already owns the database (dbo) is left as is.
    /// </summary>
    private static void GrantDatabaseOwner(SqlConnection database, string login)
    {
        using var command = database.CreateCommand();
        command.CommandTimeout = 60;
        command.CommandText = @"
DECLARE @sql nvarchar(max);
DECLARE @userName sysname = (SELECT name FROM sys.database_principals WHERE sid = SUSER_SID(@login));
IF @userName IS NULL
BEGIN
    SET @sql = N'CREATE USER ' + QUOTENAME(@login) + N' FOR LOGIN ' + QUOTENAME(@login);
    EXEC sys.sp_executesql @sql;
    SET @userName = @login;
END
IF @userName <> N'dbo' AND ISNULL(IS_ROLEMEMBER(N'db_owner', @userName), 0) = 0
BEGIN
    SET @sql = N'ALTER ROLE [db_owner] ADD MEMBER ' + QUOTENAME(@userName);
    EXEC sys.sp_executesql @sql;
END";
        command.Parameters.AddWithValue("@login", login);
        command.ExecuteNonQuery();
    }

    private static void ExecuteNonQuery(SqlConnection connection, string sql)
    {
        using var command = connection.CreateCommand();
        command.CommandTimeout = 60;
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Firewall rules and service restarts need administrator rights, so they run in one elevated
    /// command window and Windows asks the user for permission.
    /// </summary>
    private static void RunElevatedNetworkCommands(string instanceName, bool openFirewall, bool restartService)
    {
        if (!Regex.IsMatch(instanceName, "^[A-Za-z0-9_$#]+$"))
        {
            throw new InvalidOperationException("اسم نسخة SQL Server غير متوقع: " + instanceName);
        }

        var serviceName = string.Equals(instanceName, "MSSQLSERVER", StringComparison.OrdinalIgnoreCase)
            ? "MSSQLSERVER"
            : "MSSQL$" + instanceName;

        var commands = new List<string>();
        if (openFirewall)
        {
            commands.Add($"netsh advfirewall firewall delete rule name=\"{FirewallRuleName}\" >nul 2>&1");
            commands.Add($"netsh advfirewall firewall add rule name=\"{FirewallRuleName}\" dir=in action=allow protocol=TCP localport={NetworkPort}");
        }

        if (restartService)
        {
            commands.Add($"net stop \"{serviceName}\" /y");
            commands.Add($"net start \"{serviceName}\"");
        }

        if (commands.Count == 0)
        {
            return;
        }

        // The delete may fail when no rule exists yet, so only the later steps are chained with &&.
        var script = openFirewall
            ? commands[0] + " & " + string.Join(" && ", commands.Skip(1))
            : string.Join(" && ", commands);

        var startInfo = new ProcessStartInfo("cmd.exe", "/c " + script)
        {
            UseShellExecute = true,
            Verb = "runas",
            WindowStyle = ProcessWindowStyle.Hidden
        };

        try
        {
            using var process = Process.Start(startInfo)
                ?? throw new InvalidOperationException("تعذر تشغيل أوامر تجهيز الشبكة.");
            if (!process.WaitForExit(180_000))
            {
                throw new InvalidOperationException("استغرقت إعادة تشغيل خدمة SQL Server وقتًا أطول من المتوقع.");
            }

            if (process.ExitCode != 0)
            {
                throw new InvalidOperationException($"فشل فتح المنفذ {NetworkPort} أو إعادة تشغيل خدمة {serviceName} (رمز الخروج {process.ExitCode}).");
            }
        }
        catch (Win32Exception ex)
        {
            throw new InvalidOperationException("تم تجهيز قاعدة البيانات، لكن لم يتم السماح بصلاحيات المدير لفتح المنفذ وإعادة تشغيل SQL Server: " + ex.Message, ex);
        }
    }

    private static string CanonicalLocalServerName(string server)
    {
        var normalized = NormalizeServerNameForConnection(server);
        var separator = normalized.IndexOfAny(['\\', ',']);
        var host = separator < 0 ? normalized : normalized[..separator];
        var rest = separator < 0 ? string.Empty : normalized[separator..];
        return IsLocalHostName(host) ? "." + rest : normalized;
    }

    private static bool IsLocalHostName(string host)
    {
        return host.Length == 0
               || host == "."
               || host.Equals("(local)", StringComparison.OrdinalIgnoreCase)
               || host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
               || host.Equals("127.0.0.1", StringComparison.Ordinal)
               || host.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase)
               || host.StartsWith("(localdb)", StringComparison.OrdinalIgnoreCase);
    }

    private static IEnumerable<string> ReadInstalledInstanceNames()
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (!OperatingSystem.IsWindows())
        {
            return names;
        }

        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            try
            {
                using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                using var key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL");
                if (key is null)
                {
                    continue;
                }

                foreach (var name in key.GetValueNames().Where(name => !string.IsNullOrWhiteSpace(name)))
                {
                    names.Add(name);
                }
            }
            catch
            {
                // A registry view that cannot be read adds nothing.
            }
        }

        return names.OrderBy(name => name, StringComparer.OrdinalIgnoreCase);
    }

    private static bool IsLocalDbInstalled()
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        try
        {
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server Local DB\Installed Versions");
            return key is not null && key.SubKeyCount > 0;
        }
        catch
        {
            return false;
        }
    }

    private static void Report(Action<string>? status, string message)
    {
        try
        {
            status?.Invoke(message);
        }
        catch
        {
            // A closed window must not stop the setup.
        }
    }
}

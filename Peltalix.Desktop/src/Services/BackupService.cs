/*
 * Backs up and restores the configured SQL Server database. CreateBackup picks a folder and a
 * connection string, then runs a native BACKUP DATABASE into a timestamped .bak file and rejects
 * an empty result. RestoreBackup routes by file extension. A .bak restore reads the backup's
 * logical files, relocates them into a local data folder and runs under single-user mode; a .sql
 * restore executes the whole script against the current database. Both restore paths clear
 * connection pools before and after, then rebuild the schema through SqlDatabaseSetupService.
 * Separate helpers write a plain-text script of DELETE and INSERT statements per user table, quote
 * identifiers, escape literals and open folder permissions through icacls.
 */
using System.Data;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using Microsoft.Data.SqlClient;

namespace Peltalix.Desktop.Services;

/// <summary>
/// النسخ الاحتياطي الرسمي باستخدام BACKUP/RESTORE DATABASE.
/// التصميم:
/// - النسخ: ملف .bak فقط باسم Peltalix_SQL_Backup_*.bak.
/// - الاستعادة: من ملف .bak مع نقل ملفات القاعدة إلى PeltalixData\SqlServerData، أو من سكريبت .sql على القاعدة الحالية.
/// - بعد الاستعادة يعاد إنشاء الـ Schema تلقائيًا.
/// </summary>
public sealed class BackupService
{
    /// <summary>
    /// Used only by CreateBackup to read the manual backup folder; the static helpers create their
    /// own AppSettingsService instead.
    /// </summary>
    private readonly AppSettingsService _settingsService = new();

    /// <summary>
    /// Returns the full path of the new .bak file. The folder falls through three levels: a
    /// non-blank targetFolder, then the saved manual backup folder, then
    /// AppPathsService.BackupFolder. The reason only shapes the file name.
    /// </summary>
    public string CreateBackup(string? targetFolder = null, string? reason = null)
    {
        var settings = _settingsService.Load();
        var backupFolder = string.IsNullOrWhiteSpace(targetFolder) ? settings.ManualBackupFolder : targetFolder!;
        if (string.IsNullOrWhiteSpace(backupFolder))
        {
            backupFolder = AppPathsService.BackupFolder;
        }

        Directory.CreateDirectory(backupFolder);
        // The folder is opened to service accounts before the server is asked to write into it. If
        // granting fails, the BACKUP statement reports the real error.
        TryGrantModifyToFolder(backupFolder);
        var connStr = ResolveConfiguredConnectionString();
        var csb = new SqlConnectionStringBuilder(connStr);
        // The fallback name "Peltalix" must stay the same as the one in RestoreDatabaseFromBak, so
        // that a backup and its restore address the same database.
        var databaseName = string.IsNullOrWhiteSpace(csb.InitialCatalog) ? "Peltalix" : csb.InitialCatalog;
        // A blank reason becomes "manual"; otherwise characters invalid in file names become
        // underscores, so "before/update" gives "before_update".
        var safeReason = string.IsNullOrWhiteSpace(reason) ? "manual" : SanitizeFileName(reason);
        // Local time to the second. Two backups with the same reason within one second get the
        // same name, and WITH INIT in the BACKUP statement overwrites the earlier file.
        var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
        var bakPath = Path.Combine(backupFolder, $"Peltalix_SQL_Backup_{safeReason}_{stamp}.bak");

        // بدون تحويل: .bak فقط.
        CreateNativeBakBackup(connStr, databaseName, bakPath);

        // A missing or zero-length file after the server reports success is deleted and turned
        // into an exception, so this method returns no path to an empty backup.
        var info = new FileInfo(bakPath);
        if (!info.Exists || info.Length <= 0)
        {
            TryDeleteFile(bakPath);
            throw new InvalidOperationException("فشل إنشاء النسخة الاحتياطية: الملف الناتج فارغ 0 KB، لذلك تم إلغاؤه ولن يتم رفعه.");
        }

        return bakPath;
    }

    /// <summary>
    /// Only the extension, compared case-insensitively, decides the restore path. The connection
    /// string is resolved before dispatch, so an unconfigured app fails here for either file type.
    /// </summary>
    public void RestoreBackup(string backupFilePath)
    {
        if (string.IsNullOrWhiteSpace(backupFilePath) || !File.Exists(backupFilePath))
        {
            throw new FileNotFoundException("ملف النسخة الاحتياطية غير موجود.", backupFilePath);
        }

        var ext = Path.GetExtension(backupFilePath);
        var connStr = ResolveConfiguredConnectionString();
        if (ext.Equals(".bak", StringComparison.OrdinalIgnoreCase))
        {
            RestoreDatabaseFromBak(connStr, backupFilePath);
        }
        else if (ext.Equals(".sql", StringComparison.OrdinalIgnoreCase))
        {
            RestoreDatabaseFromSqlScript(connStr, backupFilePath);
        }
        else
        {
            throw new InvalidOperationException("من فضلك اختر ملف نسخة احتياطية بامتداد .bak أو .sql صادر من البرنامج.");
        }
    }

    /// <summary>
    /// Runs the same schema step that both restore paths run at their end, and can be called
    /// without any restore.
    /// </summary>
    public void EnsureDataMigration()
    {
        // نعيد إنشاء الجداول الناقصة عند الحاجة.
        new SqlDatabaseSetupService().EnsureConfiguredDatabaseSchema();
    }

    /// <summary>
    /// Precedence is the PELTALIX_SQL_CONNECTION_STRING environment variable, then the saved
    /// SqlServerConnectionString; whitespace-only values count as absent. With neither, it throws
    /// instead of choosing a server.
    /// </summary>
    private static string ResolveConfiguredConnectionString()
    {
        var overriddenConnectionString = Environment.GetEnvironmentVariable("PELTALIX_SQL_CONNECTION_STRING");
        if (!string.IsNullOrWhiteSpace(overriddenConnectionString))
        {
            return overriddenConnectionString;
        }

        var settings = new AppSettingsService().Load();

        // نعتمد على الإعدادات المحفوظة دائما حتى لو كان اسم الـ Database مختلفاً مثل Peltalix8 أو PeltalixLocal.
        if (!string.IsNullOrWhiteSpace(settings.SqlServerConnectionString))
        {
            return settings.SqlServerConnectionString;
        }

        // لا نفترض قاعدة محلية ولا اسم Peltalix. البرنامج لازم يعود يربط نفسه
        // من اختيار قواعد SQL المثبتة عند تشغيله على أي جهاز جديد.
        throw new InvalidOperationException("لم يتم ربط البرنامج بقاعدة بيانات، لذلك لا يمكن تنفيذ النسخ الاحتياطي أو الاستعادة على اتصال افتراضي.");
    }

    /// <summary>
    /// Runs BACKUP DATABASE with no command timeout (0), because a large database can take long.
    /// INIT overwrites any existing file at the path, and COPY_ONLY keeps the backup out of the
    /// server's regular backup sequence.
    /// </summary>
    private static void CreateNativeBakBackup(string connectionString, string databaseName, string bakPath)
    {
        // Repeats the folder preparation from CreateBackup, so the helper also works when given a
        // path in a folder that does not exist yet.
        var backupFolder = Path.GetDirectoryName(bakPath);
        if (!string.IsNullOrWhiteSpace(backupFolder))
        {
            Directory.CreateDirectory(backupFolder);
            TryGrantModifyToFolder(backupFolder);
        }

        using var connection = new SqlConnection(connectionString);
        connection.Open();

        // The path is embedded as an escaped N'' literal and the database name goes through
        // QuoteName, because the statement is built as text.
        var sqlCompressed = $"BACKUP DATABASE {QuoteName(databaseName)}\n" +
                            $"TO DISK = N'{EscapeSqlLiteral(bakPath)}'\n" +
                            "WITH INIT, COPY_ONLY, CHECKSUM, COMPRESSION, STATS = 10";

        // Servers that reject backup compression raise an error naming COMPRESSION. Only that case
        // retries without it; any other SqlException propagates. INIT lets the retry overwrite a
        // partly written file.
        try
        {
            ExecuteNonQuery(connection, sqlCompressed, 0);
        }
        catch (SqlException ex) when (ex.Message.Contains("COMPRESSION", StringComparison.OrdinalIgnoreCase))
        {
            var sqlNoCompression = $"BACKUP DATABASE {QuoteName(databaseName)}\n" +
                                   $"TO DISK = N'{EscapeSqlLiteral(bakPath)}'\n" +
                                   "WITH INIT, COPY_ONLY, CHECKSUM, STATS = 10";
            ExecuteNonQuery(connection, sqlNoCompression, 0);
        }
    }

    /// <summary>
    /// الترميم الصحيح: ملف Data داخل الـ .bak ينقل إلى .mdf، وملف Log ينقل إلى .ldf حسب نوعه الداخلي.
    /// إذا اختار المستخدم ملف .bak قديم بأسماء داخلية غير صحيحة، فسيفشل الترميم طبعاً لأن الملف نفسه غير صالح.
    /// تسمية الملف الاحتياطي لا تغير المحتوى الداخلي، فلا نفرض mdf/ldf من الاسم الخارجي فقط.
    /// </summary>
    private static void RestoreDatabaseFromBak(string connectionString, string bakPath)
    {
        // Uses the same fallback database name as CreateBackup. The connection targets master
        // because a database cannot be restored while the session is using it.
        var csb = new SqlConnectionStringBuilder(connectionString);
        var databaseName = string.IsNullOrWhiteSpace(csb.InitialCatalog) ? "Peltalix" : csb.InitialCatalog;
        var masterCsb = new SqlConnectionStringBuilder(csb.ConnectionString) { InitialCatalog = "master" };

        // Data and log files share one folder, so both MOVE targets land in the same SqlServerData
        // directory.
        var restoreDataFolder = EnsureSqlServerDataFolder();
        var restoreLogFolder = restoreDataFolder;

        // Clearing pools first closes this process's idle pooled connections, so they do not keep
        // the target database in use during SINGLE_USER and RESTORE.
        SqlConnection.ClearAllPools();
        using var connection = new SqlConnection(masterCsb.ConnectionString);
        connection.Open();

        // بنقرأ محتوى الـ .bak مباشرة ونعرف عدد الملفات الداخلية: Data و Log.
        var backupFiles = ReadBackupLogicalFiles(connection, bakPath);
        // An empty list means FILELISTONLY returned no rows with a logical name, so no MOVE clause
        // could be built.
        if (backupFiles.Count == 0)
        {
            throw new InvalidOperationException("لم أستطع قراءة محتويات ملف .bak. تأكد أن الملف نسخة SQL Server Backup صحيحة.");
        }

        var moves = new List<string>();
        foreach (var file in backupFiles)
        {
            // Type "L" marks the log file; any other type gets the .mdf extension and no suffix.
            var isLog = file.Type.Equals("L", StringComparison.OrdinalIgnoreCase);
            var ext = isLog ? ".ldf" : ".mdf";
            var suffix = isLog ? "_log" : string.Empty;
            var targetFolder = isLog ? restoreLogFolder : restoreDataFolder;
            // Example: for database Peltalix8 the targets are <root>\SqlServerData\Peltalix8.mdf and
            // Peltalix8_log.ldf.
            var target = Path.Combine(targetFolder, databaseName + suffix + ext);
            // Each logical name from the backup gets one MOVE clause. Files are therefore placed
            // by their role inside the backup, not by the .bak file's name.
            moves.Add($"MOVE N'{EscapeSqlLiteral(file.LogicalName)}' TO N'{EscapeSqlLiteral(target)}'");
        }

        // نحاول نقفل أي اتصالات سابقة إن وجدت. لو لسه فيه قفل نكمل ونعرض الخطأ الواضح بدل رسالة عامة.
        var killSql = $"IF DB_ID(N'{EscapeSqlLiteral(databaseName)}') IS NOT NULL ALTER DATABASE {QuoteName(databaseName)} SET SINGLE_USER WITH ROLLBACK IMMEDIATE";
        // REPLACE lets the restore overwrite an existing database of that name, and CHECKSUM
        // verifies the checksums recorded in the backup. The IF DB_ID guard on the SINGLE_USER
        // statement skips it when the database does not exist yet.
        var sql = $"RESTORE DATABASE {QuoteName(databaseName)}\n" +
                  $"FROM DISK = N'{EscapeSqlLiteral(bakPath)}'\n" +
                  $"WITH REPLACE, CHECKSUM, {string.Join(", ", moves)}, STATS = 10";
        // Built ahead of time so the finally block can return the database to multi-user access
        // whether the restore succeeded or failed.
        var multiUserSql = $"IF DB_ID(N'{EscapeSqlLiteral(databaseName)}') IS NOT NULL ALTER DATABASE {QuoteName(databaseName)} SET MULTI_USER";

        try
        {
            // SINGLE_USER WITH ROLLBACK IMMEDIATE rolls back other sessions' open transactions and
            // disconnects them. It gets 120 seconds, while the restore itself has no timeout.
            ExecuteNonQuery(connection, killSql, 120);
            ExecuteNonQuery(connection, sql, 0);
        }
        finally
        {
            // The multi-user reset runs even after a failure, and its own error is discarded so it
            // cannot replace the restore's exception. Pools are cleared again so later connections
            // open against the restored database.
            try { ExecuteNonQuery(connection, multiUserSql, 120); } catch { /* بعد الترميم ممكن تكون القاعدة لسه بتتفتح تلقائياً */ }
            SqlConnection.ClearAllPools();
        }

        // بعد الترميم يجب إعادة إنشاء الـ Schema الحالي، حتى لو الـ .bak لقطة قديمة جداً.
        new SqlDatabaseSetupService().EnsureConfiguredDatabaseSchema();
    }

    /// <summary>
    /// RESTORE FILELISTONLY reads the file list from the backup without restoring anything, with a
    /// 300-second timeout. A null column becomes an empty string, and rows whose logical name is
    /// blank are dropped.
    /// </summary>
    private static List<BackupFileLogicalInfo> ReadBackupLogicalFiles(SqlConnection connection, string bakPath)
    {
        using var cmd = connection.CreateCommand();
        cmd.CommandTimeout = 300;
        cmd.CommandText = "RESTORE FILELISTONLY FROM DISK = N'" + EscapeSqlLiteral(bakPath) + "'";
        using var reader = cmd.ExecuteReader();
        var files = new List<BackupFileLogicalInfo>();
        while (reader.Read())
        {
            files.Add(new BackupFileLogicalInfo(
                Convert.ToString(reader["LogicalName"]) ?? string.Empty,
                Convert.ToString(reader["Type"]) ?? string.Empty));
        }

        return files.Where(x => !string.IsNullOrWhiteSpace(x.LogicalName)).ToList();
    }


    /// <summary>
    /// Picks the root by whether drive D exists, then creates SqlServerData under it and opens its
    /// permissions. The server process, not this app, writes the .mdf and .ldf files there.
    /// </summary>
    private static string EnsureSqlServerDataFolder()
    {
        // نستخدم D:\PeltalixData إذا كان القرص D موجوداً، وإلا C:\PeltalixData.
        var root = Directory.Exists("D:\\") ? "D:\\PeltalixData" : "C:\\PeltalixData";
        var dataFolder = Path.Combine(root, "SqlServerData");
        Directory.CreateDirectory(dataFolder);
        TryGrantModifyToFolder(dataFolder);
        return dataFolder;
    }

    /// <summary>
    /// نسخة احتياطية SQL نصية بدون RESTORE DATABASE وبدون CREATE DATABASE وبدون صلاحيات master.
    /// </summary>
    private static void CreateSqlScriptBackup(string connectionString, string databaseName, string sqlPath, string reason)
    {
        // The script is built in four passes over the same sorted table list: disable constraints,
        // delete rows in reverse order, insert every row, then re-enable constraints. XACT_ABORT
        // ON inside one transaction makes any failing statement roll back the whole script.
        using var connection = new SqlConnection(connectionString);
        connection.Open();

        var tables = GetUserTables(connection);
        // FileMode.Create truncates an existing file at sqlPath. FileShare.Read lets other readers
        // open it during the write, and a 1 MB buffer batches disk writes.
        var options = new FileStreamOptions
        {
            Mode = FileMode.Create,
            Access = FileAccess.Write,
            Share = FileShare.Read,
            BufferSize = 1024 * 1024
        };

        using var fileStream = new FileStream(sqlPath, options);
        // UTF8Encoding(true) writes a byte-order mark; RestoreDatabaseFromSqlScript reads the file
        // back as UTF-8.
        using var writer = new StreamWriter(fileStream, new UTF8Encoding(true));

        writer.WriteLine("-- Peltalix MS SQL plain script backup");
        writer.WriteLine("-- لا يحتاج RESTORE DATABASE ولا CREATE DATABASE ولا صلاحيات master.");
        writer.WriteLine("-- Restore يتم بتنفيذ INSERT/DELETE داخل قاعدة البيانات الحالية فقط.");
        writer.WriteLine($"-- Database: {databaseName}");
        writer.WriteLine($"-- Reason: {reason}");
        writer.WriteLine($"-- Created UTC: {DateTime.UtcNow:O}");
        writer.WriteLine("SET NOCOUNT ON;");
        writer.WriteLine("SET XACT_ABORT ON;");
        writer.WriteLine("BEGIN TRANSACTION;");

        foreach (var table in tables)
        {
            // The constraint and delete statements are guarded by OBJECT_ID, so they are skipped
            // for a table that does not exist in the target database.
            writer.WriteLine($"IF OBJECT_ID(N'{EscapeSqlLiteral(table.SchemaName)}.{EscapeSqlLiteral(table.TableName)}', N'U') IS NOT NULL ALTER TABLE {QuoteName(table.SchemaName)}.{QuoteName(table.TableName)} NOCHECK CONSTRAINT ALL;");
        }

        // Deletes run in reverse name order. Because constraints are already disabled, the order
        // does not have to follow foreign keys.
        for (var index = tables.Count - 1; index >= 0; index--)
        {
            var table = tables[index];
            writer.WriteLine($"IF OBJECT_ID(N'{EscapeSqlLiteral(table.SchemaName)}.{EscapeSqlLiteral(table.TableName)}', N'U') IS NOT NULL DELETE FROM {QuoteName(table.SchemaName)}.{QuoteName(table.TableName)};");
        }

        foreach (var table in tables)
        {
            WriteTableData(connection, writer, table);
        }

        foreach (var table in tables)
        {
            // WITH CHECK CHECK CONSTRAINT re-enables constraints and revalidates existing rows.
            // Inserted data that breaks a foreign key fails here, and XACT_ABORT then rolls back
            // the transaction.
            writer.WriteLine($"IF OBJECT_ID(N'{EscapeSqlLiteral(table.SchemaName)}.{EscapeSqlLiteral(table.TableName)}', N'U') IS NOT NULL ALTER TABLE {QuoteName(table.SchemaName)}.{QuoteName(table.TableName)} WITH CHECK CHECK CONSTRAINT ALL;");
        }

        writer.WriteLine("COMMIT TRANSACTION;");
    }

    /// <summary>
    /// Lists tables not shipped with the server, sorted by schema then name. It flags tables that
    /// own an identity column so the data writer knows to toggle IDENTITY_INSERT.
    /// </summary>
    private static List<SqlTableInfo> GetUserTables(SqlConnection connection)
    {
        const string sql = @"
SELECT s.name AS SchemaName, t.name AS TableName,
       CONVERT(bit, CASE WHEN EXISTS (SELECT 1 FROM sys.columns c WHERE c.object_id = t.object_id AND c.is_identity = 1) THEN 1 ELSE 0 END) AS HasIdentity
FROM sys.tables t
INNER JOIN sys.schemas s ON s.schema_id = t.schema_id
WHERE t.is_ms_shipped = 0
ORDER BY s.name, t.name;";

        using var cmd = connection.CreateCommand();
        cmd.CommandText = sql;
        using var reader = cmd.ExecuteReader();
        var result = new List<SqlTableInfo>();
        while (reader.Read())
        {
            result.Add(new SqlTableInfo(reader.GetString(0), reader.GetString(1), reader.GetBoolean(2)));
        }

        return result;
    }

    /// <summary>
    /// Returns the columns an INSERT can take, leaving out computed and timestamp/rowversion
    /// columns, which the server fills in itself. Rows follow column_id so the SELECT and INSERT
    /// lists line up. The schema.table name goes to OBJECT_ID as a parameter without brackets.
    /// </summary>
    private static List<SqlColumnInfo> GetWritableColumns(SqlConnection connection, SqlTableInfo table)
    {
        const string sql = @"
SELECT c.name,
       typ.name AS SqlType,
       c.is_identity
FROM sys.columns c
INNER JOIN sys.types typ ON typ.user_type_id = c.user_type_id
WHERE c.object_id = OBJECT_ID(@FullName)
  AND c.is_computed = 0
  AND typ.name <> N'timestamp'
  AND typ.name <> N'rowversion'
ORDER BY c.column_id;";

        using var cmd = connection.CreateCommand();
        cmd.CommandText = sql;
        cmd.Parameters.AddWithValue("@FullName", table.SchemaName + "." + table.TableName);
        using var reader = cmd.ExecuteReader();
        var result = new List<SqlColumnInfo>();
        while (reader.Read())
        {
            result.Add(new SqlColumnInfo(reader.GetString(0), reader.GetString(1), reader.GetBoolean(2)));
        }

        return result;
    }

    /// <summary>
    /// A table with no writable columns produces nothing; otherwise one INSERT is emitted per row.
    /// The SELECT and INSERT lists are identical so value positions match. IDENTITY_INSERT is
    /// switched on around the rows to keep original identity values, and off afterwards because the
    /// server allows it for one table at a time.
    /// </summary>
    private static void WriteTableData(SqlConnection connection, StreamWriter writer, SqlTableInfo table)
    {
        var columns = GetWritableColumns(connection, table);
        if (columns.Count == 0)
        {
            return;
        }

        var quotedTable = QuoteName(table.SchemaName) + "." + QuoteName(table.TableName);
        var columnList = string.Join(", ", columns.Select(c => QuoteName(c.Name)));
        var selectList = string.Join(", ", columns.Select(c => QuoteName(c.Name)));
        writer.WriteLine("-- Table " + table.SchemaName + "." + table.TableName);
        if (table.HasIdentity)
        {
            writer.WriteLine($"IF OBJECT_ID(N'{EscapeSqlLiteral(table.SchemaName)}.{EscapeSqlLiteral(table.TableName)}', N'U') IS NOT NULL SET IDENTITY_INSERT {quotedTable} ON;");
        }

        using var command = connection.CreateCommand();
        // No timeout, since the whole table is streamed row by row while the script is written.
        command.CommandTimeout = 0;
        command.CommandText = $"SELECT {selectList} FROM {quotedTable};";
        using var reader = command.ExecuteReader();
        // One buffer serves every row; string.Join copies it into the output line before the next
        // row overwrites it.
        var values = new string[columns.Count];
        while (reader.Read())
        {
            for (var i = 0; i < columns.Count; i++)
            {
                values[i] = ToSqlLiteral(reader.GetValue(i), columns[i].SqlType);
            }

            writer.WriteLine($"INSERT INTO {quotedTable} ({columnList}) VALUES ({string.Join(", ", values)});");
        }

        if (table.HasIdentity)
        {
            writer.WriteLine($"IF OBJECT_ID(N'{EscapeSqlLiteral(table.SchemaName)}.{EscapeSqlLiteral(table.TableName)}', N'U') IS NOT NULL SET IDENTITY_INSERT {quotedTable} OFF;");
        }
    }

    /// <summary>
    /// Picks the literal by the value's runtime type; the column type name is used only for the
    /// binary fallback. Numbers use the invariant culture and floats use round-trip "R", so 1.5
    /// stays "1.5" under a comma-decimal locale. A DateTime becomes CONVERT(datetime2,
    /// 'yyyy-MM-ddTHH:mm:ss.fffffff', 126), the ISO style.
    /// </summary>
    private static string ToSqlLiteral(object? value, string sqlType)
    {
        if (value is null || value == DBNull.Value)
        {
            return "NULL";
        }

        sqlType = sqlType.ToLowerInvariant();
        return value switch
        {
            string s => ToUnicodeSqlString(s),
            char c => ToUnicodeSqlString(c.ToString()),
            bool b => b ? "1" : "0",
            byte[] bytes => ToHexLiteral(bytes),
            DateTime dt => $"CONVERT(datetime2, '{dt.ToString("yyyy-MM-ddTHH:mm:ss.fffffff", CultureInfo.InvariantCulture)}', 126)",
            DateTimeOffset dto => $"CONVERT(datetimeoffset, '{dto.ToString("yyyy-MM-ddTHH:mm:ss.fffffffzzz", CultureInfo.InvariantCulture)}', 126)",
            Guid guid => $"'{guid:D}'",
            float f => f.ToString("R", CultureInfo.InvariantCulture),
            double d => d.ToString("R", CultureInfo.InvariantCulture),
            decimal m => m.ToString(CultureInfo.InvariantCulture),
            byte or sbyte or short or ushort or int or uint or long or ulong => Convert.ToString(value, CultureInfo.InvariantCulture) ?? "NULL",
            _ when sqlType.Contains("binary") => ToHexLiteral((byte[])value),
            _ => ToUnicodeSqlString(Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty)
        };
    }

    /// <summary>
    /// Doubles single quotes and splits on any line-break style, joining parts with NCHAR(13) +
    /// NCHAR(10) so each generated statement stays on one line. Example: a'b followed by a newline
    /// and c becomes N'a''b' + NCHAR(13) + NCHAR(10) + N'c'. A lone CR or LF therefore comes back
    /// as CRLF after restore.
    /// </summary>
    private static string ToUnicodeSqlString(string value)
    {
        if (value.Length == 0)
        {
            return "N''";
        }

        var escaped = value.Replace("'", "''");
        var lines = escaped.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n');
        if (lines.Length == 1)
        {
            return "N'" + lines[0] + "'";
        }

        return string.Join(" + NCHAR(13) + NCHAR(10) + ", lines.Select(part => "N'" + part + "'"));
    }

    /// <summary>
    /// Writes two uppercase hex digits per byte after 0x: bytes 0x0A and 0xFF become 0x0AFF, and an
    /// empty array becomes a bare 0x.
    /// </summary>
    private static string ToHexLiteral(byte[] bytes)
    {
        if (bytes.Length == 0)
        {
            return "0x";
        }

        var builder = new StringBuilder(bytes.Length * 2 + 2);
        builder.Append("0x");
        foreach (var item in bytes)
        {
            builder.Append(item.ToString("X2", CultureInfo.InvariantCulture));
        }

        return builder.ToString();
    }

    /// <summary>
    /// تنفيذ سكريبت النسخة كاملاً على القاعدة الحالية بأمر واحد، بعد ClearAllPools لفتح اتصال جديد.
    /// </summary>
    private static void RestoreDatabaseFromSqlScript(string connectionString, string sqlPath)
    {
        // The file is sent as a single batch, so it must not contain GO separators; the scripts
        // written by CreateSqlScriptBackup have none. Rollback is left to the transaction inside
        // the script.
        SqlConnection.ClearAllPools();

        using var mainConnection = new SqlConnection(connectionString);
        mainConnection.Open();

        using var mainCommand = mainConnection.CreateCommand();
        mainCommand.CommandTimeout = 0;
        // The whole script is read into memory and run without timeout, so memory use grows with
        // the backup's size.
        mainCommand.CommandText = File.ReadAllText(sqlPath, Encoding.UTF8);
        mainCommand.ExecuteNonQuery();
        SqlConnection.ClearAllPools();

        // بعد تنفيذ السكريبت نعيد إنشاء الـ Schema الحالي.
        new SqlDatabaseSetupService().EnsureConfiguredDatabaseSchema();
    }

    /// <summary>
    /// A fixed folder on drive C, created and opened with the same grant as the other folders.
    /// </summary>
    private static string EnsureSqlServerSafeBackupFolder()
    {
        // مجلد مستقل خارج Program Files وخارج مجلدات Windows المحمية.
        var folder = @"C:\PeltalixBackup";
        Directory.CreateDirectory(folder);
        TryGrantModifyToFolder(folder);
        return folder;
    }

    /// <summary>
    /// Runs icacls to grant modify rights to the SID in the arguments. (OI)(CI) makes new files and
    /// subfolders inherit the grant, /T applies it recursively and /C continues past errors. It
    /// waits at most five seconds and does not check the exit code.
    /// </summary>
    private static void TryGrantModifyToFolder(string folder)
    {
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName = "icacls",
                Arguments = "\"" + folder + "\" /grant *S-1-5-6:(OI)(CI)M /T /C",
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using var proc = System.Diagnostics.Process.Start(psi);
            proc?.WaitForExit(5000);
        }
        catch
        {
            // لا نوقف البرنامج، ونترك محاولة الحفظ تكشف الخطأ الحقيقي إذا كان فعلا خارج صلاحيات SQL.
        }
    }

    /// <summary>
    /// Asks the server for its instance default backup path, with the registry BackupDirectory
    /// value as the second source.
    /// </summary>
    private static string? GetServerDefaultBackupFolder(SqlConnection connection)
    {
        return Convert.ToString(ExecuteScalar(connection, "SELECT CAST(SERVERPROPERTY('InstanceDefaultBackupPath') AS nvarchar(4000))"))
               ?? TryGetSqlServerRegistryPath(connection, "BackupDirectory");
    }

    /// <summary>
    /// Uses the instance default data path, or otherwise the folder holding master's data file
    /// (database_id 1).
    /// </summary>
    private static string? GetServerDefaultDataFolder(SqlConnection connection)
    {
        var baseFolder = Convert.ToString(ExecuteScalar(connection, "SELECT CAST(SERVERPROPERTY('InstanceDefaultDataPath') AS nvarchar(4000))"));
        if (baseFolder is null)
        {
            var master = Convert.ToString(ExecuteScalar(connection, "SELECT TOP (1) physical_name FROM sys.master_files WHERE database_id = 1 AND type_desc = 'ROWS'"));
            baseFolder = Path.GetDirectoryName(master ?? string.Empty);
        }

        return baseFolder;
    }

    /// <summary>
    /// Same approach as the data folder, but reads the log path property and master's LOG file.
    /// </summary>
    private static string? GetServerDefaultLogFolder(SqlConnection connection)
    {
        var baseFolder = Convert.ToString(ExecuteScalar(connection, "SELECT CAST(SERVERPROPERTY('InstanceDefaultLogPath') AS nvarchar(4000))"));
        if (baseFolder is null)
        {
            var master = Convert.ToString(ExecuteScalar(connection, "SELECT TOP (1) physical_name FROM sys.master_files WHERE database_id = 1 AND type_desc = 'LOG'"));
            baseFolder = Path.GetDirectoryName(master ?? string.Empty);
        }

        return baseFolder;
    }

    /// <summary>
    /// Reads a value under the instance's MSSQLServer registry key through xp_instance_regread.
    /// Columns are scanned from last to first, and the first value containing a backslash is
    /// returned, so a path wins over the value-name column. Any failure yields null.
    /// </summary>
    private static string? TryGetSqlServerRegistryPath(SqlConnection connection, string valueName)
    {
        try
        {
            using var cmd = connection.CreateCommand();
            cmd.CommandText = @"EXEC master.dbo.xp_instance_regread N'HKEY_LOCAL_MACHINE', N'Software\Microsoft\MSSQLServer\MSSQLServer', @ValueName";
            cmd.Parameters.AddWithValue("@ValueName", valueName);
            using var reader = cmd.ExecuteReader();
            if (!reader.Read()) return null;
            for (var i = reader.FieldCount - 1; i >= 0; i--)
            {
                var value = Convert.ToString(reader.GetValue(i));
                if (!string.IsNullOrWhiteSpace(value) && value.Contains("\\")) return value;
            }
        }
        catch
        {
            // بعض الأجهزة تمنع xp_instance_regread؛ نرجع null.
        }

        return null;
    }

    /// <summary>
    /// A fixed 120-second timeout for the server-path queries.
    /// </summary>
    private static object? ExecuteScalar(SqlConnection connection, string sql)
    {
        using var cmd = connection.CreateCommand();
        cmd.CommandTimeout = 120;
        cmd.CommandText = sql;
        return cmd.ExecuteScalar();
    }

    /// <summary>
    /// Defaults to 300 seconds; backup and restore statements pass 0 to run without a limit.
    /// </summary>
    private static void ExecuteNonQuery(SqlConnection connection, string sql, int timeoutSeconds = 300)
    {
        using var cmd = connection.CreateCommand();
        cmd.CommandTimeout = timeoutSeconds;
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    private static void TryDeleteDirectory(string folder)
    {
        try { if (Directory.Exists(folder)) Directory.Delete(folder, true); } catch { /* ignore */ }
    }

    /// <summary>
    /// Best effort: a missing file or any IO or permission error is ignored, so the caller's own
    /// exception stays the one reported.
    /// </summary>
    private static void TryDeleteFile(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { /* ignore */ }
    }

    /// <summary>
    /// Replaces each invalid file-name character with an underscore, then trims surrounding
    /// whitespace.
    /// </summary>
    private static string SanitizeFileName(string value)
    {
        foreach (var ch in Path.GetInvalidFileNameChars()) value = value.Replace(ch, '_');
        return value.Trim();
    }

    /// <summary>
    /// Brackets an identifier and doubles each closing bracket, so a]b becomes [a]]b].
    /// </summary>
    private static string QuoteName(string name) => "[" + name.Replace("]", "]]") + "]";
    /// <summary>
    /// Doubles single quotes for use inside an N'...' literal; the caller adds the surrounding
    /// quotes.
    /// </summary>
    private static string EscapeSqlLiteral(string value) => value.Replace("'", "''");

    private sealed record BackupManifest(
        string Application,
        string BackupType,
        string DatabaseName,
        string ServerName,
        DateTime CreatedAtUtc,
        string Reason,
        string BakFileName,
        string Notes);


    /// <summary>
    /// HasIdentity decides whether WriteTableData wraps the table's inserts in IDENTITY_INSERT
    /// ON/OFF.
    /// </summary>
    private sealed record SqlTableInfo(string SchemaName, string TableName, bool HasIdentity);
    /// <summary>
    /// SqlType is the server type name; ToSqlLiteral lowercases it before checking for binary
    /// types.
    /// </summary>
    private sealed record SqlColumnInfo(string Name, string SqlType, bool IsIdentity);
    /// <summary>
    /// Type holds the FILELISTONLY file-type letter, where L marks a log file and anything else is
    /// placed as data.
    /// </summary>
    private sealed record BackupFileLogicalInfo(string LogicalName, string Type);
}

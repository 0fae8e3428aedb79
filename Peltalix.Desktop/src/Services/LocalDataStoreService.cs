/*
 * Stores lists of model objects in SQL Server, one table per logical file name, with columns
 * derived by reflection from each type's public read/write properties. Loads read rows, rebuild
 * each object by a JSON round trip, and then drop duplicates using per-file key rules. Saves run
 * the same deduplication, stage the list in a temporary table, and sync the real table by delete,
 * update and insert inside one transaction under an sp_getapplock lock. Schema work (database
 * check, table creation, added columns, indexes, and a one-time import of legacy JSON) is guarded
 * by static sets. Those sets are keyed by connection string and shared by every instance under one
 * static lock, so each step runs once per process after it succeeds. The constructor must succeed
 * first: it resolves the connection string and verifies that the database exists, and it throws if
 * either is missing.
 */
using System.Data;
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;

namespace Peltalix.Desktop.Services;

public sealed class LocalDataStoreService
{
    /// <summary>
    /// Timeout for the SELECTs that load whole or filtered tables; the write commands use their own
    /// timeouts of 30 to 120 seconds.
    /// </summary>
    private const int DefaultReadCommandTimeoutSeconds = 180;
    private const bool EnableFullAuditSnapshots = false;

    /// <summary>
    /// Used for every JSON round trip here: the per-row dictionaries built on load, complex
    /// property values written as text, and legacy JSON imports. The load dictionaries are keyed by
    /// the exact CLR property names, so the default case-sensitive name matching still binds each
    /// value to its property.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    /// <summary>
    /// One lock for all schema and migration work across all instances. The sets below are read
    /// without it as a fast path and written only inside it, giving the double-checked pattern each
    /// *Once method follows.
    /// </summary>
    private static readonly object SchemaLock = new();
    /// <summary>
    /// Connection strings whose target database has been checked to exist and has the
    /// SchemaVersions table.
    /// </summary>
    private static readonly HashSet<string> EnsuredDatabases = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keys of the form connection|table|type full name, plus one connection|__audit_archive key
    /// per connection string for the audit and archive tables.
    /// </summary>
    private static readonly HashSet<string> EnsuredTables = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keys of the form connection|table|file name for which a legacy JSON import has run, whether
    /// or not it found anything to import.
    /// </summary>
    private static readonly HashSet<string> MigratedTables = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keys of the form connection|perf|table for tables whose index pass has finished, even if
    /// some single indexes could not be created.
    /// </summary>
    private static readonly HashSet<string> EnsuredPerformanceIndexes = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Folder where legacy .json files are looked for when an empty table is first loaded.
    /// </summary>
    private readonly string _dataFolder;
    private readonly string _connectionString;

    public string DataFolderPath => _dataFolder;

    /// <summary>
    /// The order matters: the folders must exist before DataFolder is read, ResolveConnectionString
    /// throws when no connection is configured, and EnsureDatabaseOnce throws when the named
    /// database is missing, so a constructed instance always points at an existing database.
    /// </summary>
    public LocalDataStoreService()
    {
        AppPathsService.EnsureRequiredFolders();
        _dataFolder = AppPathsService.DataFolder;
        _connectionString = ResolveConnectionString();
        EnsureDatabaseOnce();
    }

    /// <summary>
    /// Opens its own connection, makes sure the table and its indexes exist, imports legacy JSON
    /// once if the table is empty, then reads every row in the order from GetOrderByExpression.
    /// Each row becomes a dictionary of property name to value, which is serialized and
    /// deserialized into T, so System.Text.Json does the typing and nested JSON columns come back
    /// as objects. Any failure, including schema or migration errors, is rethrown as an
    /// InvalidOperationException carrying an Arabic message with the server and database.
    /// </summary>
    public List<T> LoadList<T>(string fileName)
    {
        try
        {
            using var connection = new SqlConnection(_connectionString);
            connection.Open();

            var tableName = GetTableName(fileName);
            EnsureTableOnce<T>(connection, tableName);
            TryMigrateLegacyJsonOnce<T>(connection, tableName, fileName);

            using var command = connection.CreateCommand();
            command.CommandText = $"SELECT * FROM {QuoteName(tableName)} ORDER BY {GetOrderByExpression(connection, tableName)}";
            command.CommandTimeout = DefaultReadCommandTimeoutSeconds;

            using var reader = command.ExecuteReader();
            var result = new List<T>();
            var properties = GetSerializableProperties(typeof(T));
            var propertyMap = properties.ToDictionary(p => p.Name, StringComparer.OrdinalIgnoreCase);

            while (reader.Read())
            {
                var item = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);

                foreach (var property in properties)
                {
                    // Columns missing from the table and NULL values are left out of the
                    // dictionary, so those properties keep whatever default T's constructor or
                    // initializers give. HasColumn scans every column each time, so 20 properties
                    // over 1,000 rows make 20,000 scans.
                    if (!HasColumn(reader, property.Name) || reader[property.Name] == DBNull.Value)
                        continue;

                    item[property.Name] = ConvertDbValueForJson(reader[property.Name], property.PropertyType);
                }

                // The round trip turns raw database values into typed properties without per-type
                // mapping code; a value the JSON converter cannot bind to the property type makes
                // Deserialize throw, and the whole load fails through the catch below.
                var json = JsonSerializer.Serialize(item, JsonOptions);
                var row = JsonSerializer.Deserialize<T>(json, JsonOptions);
                if (row is not null)
                {
                    result.Add(row);
                }
            }

            // Duplicates stored earlier are dropped on every read, so the caller never sees two
            // rows that share a deduplication key.
            return DeduplicateLoadedList(fileName, result);
        }
        catch (Exception ex)
        {
            // The original exception stays as InnerException; the message names fileName rather
            // than the table name.
            throw new InvalidOperationException(BuildSqlConnectionFailureMessage(fileName, ex), ex);
        }
    }

    /// <summary>
    /// Lists of zero or one item are returned as they are. Customers and suppliers are grouped by
    /// party key and the most complete record of each group is kept; every other file keeps the
    /// most complete item for each stable key. The output is not in loaded order: for example, two
    /// items with Code 001, one with 5 filled properties and one with 3, leave only the 5-property
    /// item, and the other kept items follow the completeness sort.
    /// </summary>
    private static List<T> DeduplicateLoadedList<T>(string fileName, List<T> items)
    {
        if (items.Count <= 1)
            return items;

        // Trimmed and lowercased so that a name such as " Customers.JSON" still selects the party
        // rules.
        var normalizedFileName = (fileName ?? string.Empty).Trim().ToLowerInvariant();
        var sanitizeCurrentFile = normalizedFileName is "customers.json" or "suppliers.json";
        if (sanitizeCurrentFile)
        {
            // GroupBy yields groups in order of each key's first appearance. Within a group the
            // highest party score wins, with ties settled by ArabicName and then AccountCode under
            // the default string ordering.
            return items
                .GroupBy(item => BuildPartyDeduplicationKey(fileName, item), StringComparer.OrdinalIgnoreCase)
                .Select(group => group
                    .OrderByDescending(CalculatePartyCompletenessScore)
                    .ThenBy(item => GetStringProperty(item, "ArabicName"))
                    .ThenBy(item => GetStringProperty(item, "AccountCode"))
                    .First())
                .ToList();
        }

        var result = new List<T>();
        var seenKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Sorting first means seenKeys admits the most complete item for each key, and later, less
        // complete items with the same key are dropped. Key comparison ignores case, so codes "a1"
        // and "A1" collide.
        foreach (var item in items
                     .OrderByDescending(CalculateGenericCompletenessScore)
                     .ThenBy(item => GetStringProperty(item, "ArabicName"))
                     .ThenBy(item => GetStringProperty(item, "Code")))
        {
            var key = BuildStableDeduplicationKey(fileName, item);
            // An empty key means none of the identifying fields are filled; such items are kept
            // without any merging, so any number of them can pass through.
            if (string.IsNullOrWhiteSpace(key))
            {
                result.Add(item);
                continue;
            }

            if (seenKeys.Add(key))
            {
                result.Add(item);
            }
        }

        return result;
    }

    /// <summary>
    /// Picks the first filled field in the order TaxNumber, TaxCard, normalized ArabicName,
    /// SearchCode, AccountCode, Id, and tags it with its field name so values from different fields
    /// never collide. Example: TaxNumber " 12 34 5 " gives "customers.json:tax:12345". Two records
    /// with that tax number merge even if their names differ.
    /// </summary>
    private static string BuildPartyDeduplicationKey<T>(string fileName, T item)
    {
        var normalizedFileName = (fileName ?? string.Empty).Trim().ToLowerInvariant();
        var taxNumber = GetStringProperty(item, "TaxNumber");
        if (!string.IsNullOrWhiteSpace(taxNumber))
            return $"{normalizedFileName}:tax:{NormalizeIdentifier(taxNumber)}";

        var taxCard = GetStringProperty(item, "TaxCard");
        if (!string.IsNullOrWhiteSpace(taxCard))
            return $"{normalizedFileName}:taxcard:{NormalizeIdentifier(taxCard)}";

        var arabicName = NormalizeArabicIdentity(GetStringProperty(item, "ArabicName"));
        if (!string.IsNullOrWhiteSpace(arabicName))
            return $"{normalizedFileName}:name:{arabicName}";

        var searchCode = GetStringProperty(item, "SearchCode");
        if (!string.IsNullOrWhiteSpace(searchCode))
            return $"{normalizedFileName}:search:{NormalizeIdentifier(searchCode)}";

        var accountCode = GetStringProperty(item, "AccountCode");
        if (!string.IsNullOrWhiteSpace(accountCode))
            return $"{normalizedFileName}:account:{NormalizeIdentifier(accountCode)}";

        var id = GetStringProperty(item, "Id");
        // With no usable field, a fresh GUID makes the item its own group, so it is always kept.
        return string.IsNullOrWhiteSpace(id) ? Guid.NewGuid().ToString("N") : $"{normalizedFileName}:id:{id}";
    }

    /// <summary>
    /// Fixed weights for the fields that identify a party are added to the generic count of filled
    /// properties. Example: TaxNumber plus Phone scores 1,050 plus the count, while TaxCard,
    /// CommercialRegister and AccountCode together score 900 plus the count, so the first record
    /// wins unless the count differs by more than 150.
    /// </summary>
    private static int CalculatePartyCompletenessScore<T>(T item)
    {
        var score = 0;
        if (!string.IsNullOrWhiteSpace(GetStringProperty(item, "TaxNumber"))) score += 1_000;
        if (!string.IsNullOrWhiteSpace(GetStringProperty(item, "TaxCard"))) score += 400;
        if (!string.IsNullOrWhiteSpace(GetStringProperty(item, "CommercialRegister"))) score += 300;
        if (!string.IsNullOrWhiteSpace(GetStringProperty(item, "AccountCode"))) score += 200;
        if (!string.IsNullOrWhiteSpace(GetStringProperty(item, "SearchCode"))) score += 100;
        if (!string.IsNullOrWhiteSpace(GetStringProperty(item, "Phone"))) score += 50;
        if (!string.IsNullOrWhiteSpace(GetStringProperty(item, "Address"))) score += 25;
        if (!string.IsNullOrWhiteSpace(GetStringProperty(item, "TradeName"))) score += 25;
        return score + CalculateGenericCompletenessScore(item);
    }

    /// <summary>
    /// Counts serializable properties whose ToString is not blank. Non-nullable value types always
    /// count, because 0 prints as "0" and false as "False", so only strings, nullables and
    /// reference values can lower the score.
    /// </summary>
    private static int CalculateGenericCompletenessScore<T>(T item)
    {
        return GetSerializableProperties(typeof(T)).Count(property =>
            !string.IsNullOrWhiteSpace(property.GetValue(item)?.ToString()));
    }

    /// <summary>
    /// Removes every whitespace character, including inner ones, and lowercases with the invariant
    /// culture: "AB 12\t3" becomes "ab123".
    /// </summary>
    private static string NormalizeIdentifier(string value)
        => Regex.Replace(value ?? string.Empty, @"\s+", string.Empty).Trim().ToLowerInvariant();

    /// <summary>
    /// Builds a comparison form of a name: it strips diacritics, folds letter variants, turns
    /// punctuation and symbols into spaces, collapses spaces and lowercases. Example: "  Al-Noor
    /// Co. " becomes "al noor co". Blank or null input gives an empty string, which callers treat
    /// as no name.
    /// </summary>
    internal static string NormalizeArabicIdentity(string value)
    {
        var cleaned = (value ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(cleaned))
            return string.Empty;

        // Removes the Arabic combining marks in U+064B to U+065F and the superscript alef U+0670,
        // so vowelled and unvowelled spellings compare equal.
        cleaned = Regex.Replace(cleaned, @"[\u064B-\u065F\u0670]", string.Empty);
        // Folds hamza-bearing alef forms to bare alef, alef maqsura and hamza on ya to ya, hamza
        // on waw to waw, and ta marbuta to ha; tatweel becomes a space and is then absorbed by the
        // collapse below.
        cleaned = cleaned
            .Replace('أ', 'ا')
            .Replace('إ', 'ا')
            .Replace('آ', 'ا')
            .Replace('ى', 'ي')
            .Replace('ئ', 'ي')
            .Replace('ؤ', 'و')
            .Replace('ة', 'ه')
            .Replace('ـ', ' ');
        // Any run of characters that are not letters or decimal digits becomes one space, so "A/B"
        // and "A - B" both end as "a b".
        cleaned = Regex.Replace(cleaned, @"[^\p{L}\p{Nd}]+", " ");
        cleaned = Regex.Replace(cleaned, @"\s+", " ").Trim();
        return cleaned.ToLowerInvariant();
    }

    /// <summary>
    /// Applies per-file rules first; when a rule's fields are empty it falls through to the generic
    /// Code, then Id, then raw ArabicName. An empty result means the item has no key and is kept as
    /// is.
    /// </summary>
    private static string BuildStableDeduplicationKey<T>(string fileName, T item)
    {
        var normalizedFileName = (fileName ?? string.Empty).Trim().ToLowerInvariant();
        var supportsAggressiveLegacyCleanup = normalizedFileName switch
        {
            "sales-invoices.json" or "purchase-invoices.json" or "sales-returns.json" or "purchase-returns.json" => true,
            _ => false
        };

        // Invoices and returns key on Id first, else on VoucherCode, EntryCode and the movement
        // day, so two copies of one voucher line collapse even when their Ids are missing.
        if (supportsAggressiveLegacyCleanup)
        {
            var legacyId = GetStringProperty(item, "Id");
            if (!string.IsNullOrWhiteSpace(legacyId))
                return $"{normalizedFileName}:id:{legacyId}";

            // Example: VoucherCode "V1", no EntryCode and a MovementDate give "V1||" followed by
            // the date as yyyy-MM-dd.
            var voucherKey = JoinKey(
                GetStringProperty(item, "VoucherCode"),
                GetStringProperty(item, "EntryCode"),
                GetDateProperty(item, "MovementDate"));

            // The separators are removed before the blank test, because a key with all parts empty
            // is still the non-blank "||".
            if (!string.IsNullOrWhiteSpace(voucherKey.Replace("|", string.Empty)))
                return $"{normalizedFileName}:voucher:{voucherKey}";
        }

        // Daily journals key on Id, else on voucher, entry, voucher type and day, with no label
        // between the file name and the joined parts.
        if (normalizedFileName == "daily-journals.json")
        {
            var legacyId = GetStringProperty(item, "Id");
            if (!string.IsNullOrWhiteSpace(legacyId))
                return $"{normalizedFileName}:id:{legacyId}";

            var fullKey = JoinKey(
                GetStringProperty(item, "VoucherCode"),
                GetStringProperty(item, "EntryCode"),
                GetStringProperty(item, "VoucherType"),
                GetDateProperty(item, "MovementDate"));

            if (!string.IsNullOrWhiteSpace(fullKey.Replace("|", string.Empty)))
                return $"{normalizedFileName}:{fullKey}";
        }

        // General journal lines have no Id rule: the key joins every descriptive field, including
        // Debit and Credit as text, so only lines identical in all of them collapse. Debit
        // 150.5000 is written "150.5", so it equals a line stored as 150.50.
        if (normalizedFileName == "general-journal.json")
        {
            var generalJournalKey = JoinKey(
                GetStringProperty(item, "VoucherCode"),
                GetStringProperty(item, "EntryCode"),
                GetStringProperty(item, "VoucherType"),
                GetStringProperty(item, "AccountId"),
                GetStringProperty(item, "AccountCode"),
                GetDateProperty(item, "MovementDate"),
                GetDecimalProperty(item, "Debit"),
                GetDecimalProperty(item, "Credit"),
                GetStringProperty(item, "Statement"));

            if (!string.IsNullOrWhiteSpace(generalJournalKey.Replace("|", string.Empty)))
                return $"{normalizedFileName}:{generalJournalKey}";
        }

        // Accounts with the same normalized Arabic name under the same parent and with the same
        // type merge even when their Ids differ; Id is used only when the name is blank.
        if (normalizedFileName == "chart-of-accounts.json")
        {
            var parentId = GetStringProperty(item, "ParentId");
            var accountType = GetStringProperty(item, "AccountType");
            var arabicName = NormalizeArabicIdentity(GetStringProperty(item, "ArabicName"));

            if (!string.IsNullOrWhiteSpace(arabicName))
                return $"{normalizedFileName}:parent:{parentId}:type:{accountType}:name:{arabicName}";

            var legacyId = GetStringProperty(item, "Id");
            if (!string.IsNullOrWhiteSpace(legacyId))
                return $"{normalizedFileName}:id:{legacyId}";
        }

        if (normalizedFileName is "customers.json" or "suppliers.json")
        {
            var accountCode = GetStringProperty(item, "AccountCode");
            if (!string.IsNullOrWhiteSpace(accountCode))
                return $"{normalizedFileName}:account:{accountCode}";

            var searchCode = GetStringProperty(item, "SearchCode");
            if (!string.IsNullOrWhiteSpace(searchCode))
                return $"{normalizedFileName}:search:{searchCode}";
        }

        // A variant value is identified by its variant and code together, so the same code under
        // two variants stays as two rows.
        if (normalizedFileName == "item-variant-values.json")
        {
            var variantId = GetStringProperty(item, "VariantId");
            var variantCode = GetStringProperty(item, "Code");
            if (!string.IsNullOrWhiteSpace(variantId) && !string.IsNullOrWhiteSpace(variantCode))
                return $"{normalizedFileName}:variant:{variantId}:code:{variantCode}";

            var legacyId = GetStringProperty(item, "Id");
            if (!string.IsNullOrWhiteSpace(legacyId))
                return $"{normalizedFileName}:id:{legacyId}";
        }

        // For these lookup lists the normalized Arabic name comes first, so the same store or tax
        // entered twice with different spacing or hamza forms collapses to one.
        if (normalizedFileName is "stores.json" or "cashbanks.json" or "taxes.json" or "expense-types.json" or "delivery-apps.json")
        {
            var arabicName = NormalizeArabicIdentity(GetStringProperty(item, "ArabicName"));
            if (!string.IsNullOrWhiteSpace(arabicName))
                return $"{normalizedFileName}:name:{arabicName}";

            var legacyAccountCode = GetStringProperty(item, "AccountCode");
            if (!string.IsNullOrWhiteSpace(legacyAccountCode))
                return $"{normalizedFileName}:account:{NormalizeIdentifier(legacyAccountCode)}";
        }

        // The generic keys use raw trimmed values; case is ignored later by the case-insensitive
        // key set.
        var code = GetStringProperty(item, "Code");
        if (!string.IsNullOrWhiteSpace(code))
            return $"{normalizedFileName}:code:{code}";

        var id = GetStringProperty(item, "Id");
        if (!string.IsNullOrWhiteSpace(id))
            return $"{normalizedFileName}:id:{id}";

        var name = GetStringProperty(item, "ArabicName");
        return string.IsNullOrWhiteSpace(name) ? string.Empty : $"{normalizedFileName}:name:{name}";
    }

    /// <summary>
    /// Null parts become empty, each part is trimmed, and parts are joined with "|", so a key
    /// always has one separator fewer than it has parts.
    /// </summary>
    private static string JoinKey(params string[] values)
        => string.Join("|", values.Select(value => (value ?? string.Empty).Trim()));

    /// <summary>
    /// Looks the property up on the static type T, ignoring case; a missing property or null value
    /// gives an empty string, so a rule whose fields T lacks just falls through.
    /// </summary>
    private static string GetStringProperty<T>(T item, string propertyName)
    {
        var property = typeof(T).GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
        return property?.GetValue(item)?.ToString()?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// DateTime values, including a boxed DateTime? with a value, keep only the day, so two entries
    /// differing only in time share a key; other types fall back to trimmed ToString.
    /// </summary>
    private static string GetDateProperty<T>(T item, string propertyName)
    {
        var property = typeof(T).GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
        var value = property?.GetValue(item);
        return value is DateTime dateTime
            ? dateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            : value?.ToString()?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Decimals are written with at most four decimals and no trailing zeros: 10.00 gives "10" and
    /// 2.50001 gives "2.5", so scale differences do not split keys.
    /// </summary>
    private static string GetDecimalProperty<T>(T item, string propertyName)
    {
        var property = typeof(T).GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
        var value = property?.GetValue(item);
        return value is decimal decimalValue
            ? decimalValue.ToString("0.####", CultureInfo.InvariantCulture)
            : value?.ToString()?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Shows only the server and database when the connection string parses; otherwise the whole
    /// connection string text is shown in the message.
    /// </summary>
    private string BuildSqlConnectionFailureMessage(string fileName, Exception exception)
    {
        var serverInfo = _connectionString;
        try
        {
            var builder = new SqlConnectionStringBuilder(_connectionString);
            serverInfo = $"Server={builder.DataSource}; Database={builder.InitialCatalog}";
        }
        catch
        {
        }

        return $"تعذر قراءة بيانات {fileName} من قاعدة SQL Server الحالية. تأكد أن الجهاز الفرعي مربوط بقاعدة بيانات الجهاز الرئيسي من شاشة إعدادات قاعدة البيانات، وأن SQL Server وخدمة الشبكة يعملان على الجهاز الرئيسي. الاتصال الحالي: {serverInfo}. التفاصيل: {exception.Message}";
    }

    /// <summary>
    /// Takes an exclusive sp_getapplock lock owned by the transaction, so commit or rollback
    /// releases it with no separate release call. A negative return code, or no return value at all
    /// (read as -999), throws a TimeoutException with an Arabic message.
    /// </summary>
    private static void AcquireApplicationWriteLock(SqlConnection connection, SqlTransaction transaction, string resourceName, int lockTimeoutMilliseconds = 15_000)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = @"EXEC @result = sp_getapplock
    @Resource = @resource,
    @LockMode = 'Exclusive',
    @LockOwner = 'Transaction',
    @LockTimeout = @lockTimeout";
        command.Parameters.Add(new SqlParameter("@resource", SqlDbType.NVarChar, 255) { Value = resourceName });
        command.Parameters.Add(new SqlParameter("@lockTimeout", SqlDbType.Int) { Value = lockTimeoutMilliseconds });
        var resultParameter = command.Parameters.Add("@result", SqlDbType.Int);
        resultParameter.Direction = ParameterDirection.Output;
        command.ExecuteNonQuery();

        var lockResult = resultParameter.Value is int value ? value : -999;
        if (lockResult < 0)
        {
            throw new TimeoutException("تعذر قفل قاعدة البيانات مؤقتًا لمنع التكرار. حاول الحفظ مرة أخرى بعد ثوانٍ.");
        }
    }

    /// <summary>
    /// Rewrites stored text in every dbo text column outside the audit and archive tables, inside
    /// one serializable transaction. For each pair it sets exact matches to the new value, and for
    /// old values of at least 8 characters it also replaces occurrences inside longer text.
    /// Example: {"OldCo Ltd" to "NewCo Ltd"} changes exact cells and JSON cells containing it,
    /// while "ABC" to "XYZ" changes exact cells only. Pairs run in dictionary order, so a later
    /// pair sees the results of earlier ones.
    /// </summary>
    public void ReplaceExactTextValuesEverywhere(IReadOnlyDictionary<string, string> replacements)
    {
        if (replacements.Count == 0)
            return;

        using var connection = new SqlConnection(_connectionString);
        connection.Open();

        using var transaction = connection.BeginTransaction(IsolationLevel.Serializable);
        try
        {
            // Exclusive for the whole transaction; a concurrent call waits up to the default 15
            // seconds and then fails with TimeoutException.
            AcquireApplicationWriteLock(connection, transaction, "Peltalix.Desktop.GlobalWriteLock");

            var textColumns = ReadTextColumns(connection, transaction);

            foreach (var replacement in replacements)
            {
                var oldValue = (replacement.Key ?? string.Empty).Trim();
                var newValue = (replacement.Value ?? string.Empty).Trim();
                // Blank pairs, and pairs whose values differ only in case, are skipped; all values
                // are trimmed before they are compared or written.
                if (string.IsNullOrWhiteSpace(oldValue) || string.IsNullOrWhiteSpace(newValue) || string.Equals(oldValue, newValue, StringComparison.OrdinalIgnoreCase))
                    continue;

                foreach (var (tableName, columnName) in textColumns)
                {
                    using var updateCommand = connection.CreateCommand();
                    updateCommand.Transaction = transaction;
                    updateCommand.CommandText =
                        $"UPDATE {QuoteName(tableName)} SET {QuoteName(columnName)} = @newValue WHERE {QuoteName(columnName)} = @oldValue";
                    updateCommand.Parameters.Add(new SqlParameter("@oldValue", SqlDbType.NVarChar, -1) { Value = oldValue });
                    updateCommand.Parameters.Add(new SqlParameter("@newValue", SqlDbType.NVarChar, -1) { Value = newValue });
                    updateCommand.ExecuteNonQuery();

                    // Values shorter than 8 characters get exact-cell replacement only; for
                    // example "12" is not replaced inside "3120".
                    if (oldValue.Length >= 8)
                    {
                        using var replaceCommand = connection.CreateCommand();
                        replaceCommand.Transaction = transaction;
                        replaceCommand.CommandText =
                            $"UPDATE {QuoteName(tableName)} SET {QuoteName(columnName)} = REPLACE({QuoteName(columnName)}, @oldValue, @newValue) WHERE {QuoteName(columnName)} LIKE @likeValue";
                        replaceCommand.Parameters.Add(new SqlParameter("@oldValue", SqlDbType.NVarChar, -1) { Value = oldValue });
                        replaceCommand.Parameters.Add(new SqlParameter("@newValue", SqlDbType.NVarChar, -1) { Value = newValue });
                        replaceCommand.Parameters.Add(new SqlParameter("@likeValue", SqlDbType.NVarChar, -1) { Value = $"%{oldValue}%" });
                        replaceCommand.ExecuteNonQuery();
                    }
                }
            }

            transaction.Commit();
        }
        catch
        {
            // A failure in any table undoes every replacement made so far, so the database never
            // holds a partly renamed value.
            transaction.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Tells whether an exact text is stored in any dbo string column, apart from the audit and
    /// JSON-archive tables and the tables of excludedFileNames. A column that holds a list or an
    /// object as JSON counts when the text is one of its string values.
    /// </summary>
    public bool ExactTextValueExistsAnywhere(string value, params string[] excludedFileNames)
    {
        using var connection = new SqlConnection(_connectionString);
        connection.Open();

        var excludedTables = excludedFileNames.Select(GetTableName).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The JSON form of the value has its LIKE wildcards bracketed, so they match only
        // themselves.
        var jsonValue = JsonSerializer.Serialize(value, JsonOptions).Replace("[", "[[]").Replace("%", "[%]").Replace("_", "[_]");
        // One query per table ORs an exact test and a LIKE test for each of its text columns; TOP
        // 1 stops at the first hit, and the method returns as soon as any table matches. Tables
        // are searched in the order INFORMATION_SCHEMA returns their columns.
        foreach (var table in ReadTextColumns(connection, null).Where(column => !excludedTables.Contains(column.TableName)).GroupBy(column => column.TableName))
        {
            using var command = connection.CreateCommand();
            command.CommandText = $"SELECT TOP 1 1 FROM {QuoteName(table.Key)} WHERE "
                + string.Join(" OR ", table.Select(column => $"{QuoteName(column.ColumnName)} = @value OR {QuoteName(column.ColumnName)} LIKE @likeValue"));
            command.CommandTimeout = DefaultReadCommandTimeoutSeconds;
            command.Parameters.Add(new SqlParameter("@value", SqlDbType.NVarChar, -1) { Value = value });
            // The pattern wraps the value's JSON string form, quotes included. Example: "Cairo"
            // gives %"Cairo"%, which matches a column holding ["Cairo","Giza"] but not one holding
            // "Cairo East". Non-ASCII text is escaped by the default encoder, the same way complex
            // values are written by ConvertValueForDb.
            command.Parameters.Add(new SqlParameter("@likeValue", SqlDbType.NVarChar, -1) { Value = $"%{jsonValue}%" });
            if (command.ExecuteScalar() is not null)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Lists every dbo string column, apart from the audit and JSON-archive tables.
    /// </summary>
    private static List<(string TableName, string ColumnName)> ReadTextColumns(SqlConnection connection, SqlTransaction? transaction)
    {
        var textColumns = new List<(string TableName, string ColumnName)>();
        using var columnCommand = connection.CreateCommand();
        columnCommand.Transaction = transaction;
        // Includes every dbo table with a char or varchar type column, such as SchemaVersions, not
        // only tables created by this class; datetime and numeric columns are never searched.
        columnCommand.CommandText = @"
SELECT TABLE_NAME, COLUMN_NAME
FROM INFORMATION_SCHEMA.COLUMNS
WHERE TABLE_SCHEMA = 'dbo'
  AND DATA_TYPE IN ('nvarchar','varchar','nchar','char')
  AND TABLE_NAME NOT IN ('DataSaveAudit', 'AppJsonDocuments')";

        using var reader = columnCommand.ExecuteReader();
        while (reader.Read())
        {
            textColumns.Add((reader.GetString(0), reader.GetString(1)));
        }

        return textColumns;
    }

    /// <summary>
    /// Makes the table match the list: the list is deduplicated, staged in a temporary table, then
    /// rows missing from it are deleted, changed rows updated and new rows inserted, all in one
    /// transaction under the table's lock. Example: the table holds Ids 1, 2 and 3 and the list
    /// holds 2, 3 (changed) and 4, so 1 is deleted, 3 updated, 4 inserted and 2 left alone. Kept
    /// rows keep their __RowOrder, so their load order stays the same and inserted rows sort after
    /// them.
    /// </summary>
    public void SaveList<T>(string fileName, List<T> items)
    {
        // A null list counts as empty and so clears the table; deduplicating first means the
        // stored rows match what a later load returns.
        items = DeduplicateLoadedList(fileName, items ?? new List<T>());

        using var connection = new SqlConnection(_connectionString);
        connection.Open();

        var tableName = GetTableName(fileName);
        EnsureTableOnce<T>(connection, tableName);
        EnsureAuditAndArchiveTablesOnce(connection);

        var properties = GetSerializableProperties(typeof(T));
        // When no candidate key is filled for every item, all properties act as the key. Then
        // nothing is left to update, so a changed row fails to match, is deleted, and is inserted
        // again with a new __RowOrder and fresh timestamps.
        var keyProperties = ResolveSyncKeyProperties(fileName, items, properties);
        if (keyProperties.Count == 0)
            keyProperties = properties.ToList();

        // Writers to the same table wait up to 5 seconds for its lock; writers to other tables
        // take different lock names and do not wait on it.
        using var transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted);
        try
        {
            AcquireApplicationWriteLock(connection, transaction, BuildTableWriteLockName(tableName), 5000);
            // The audit row is written inside the transaction before any change, so a failed save
            // leaves no audit row.
            WriteSaveAudit(connection, transaction, fileName, tableName, string.Empty, string.Empty, items.Count);

            // An empty list removes every row; the identity counter of __RowOrder is not reset, so
            // later rows keep numbering from where it stood.
            if (items.Count == 0)
            {
                using var deleteAllCommand = connection.CreateCommand();
                deleteAllCommand.Transaction = transaction;
                deleteAllCommand.CommandText = $"DELETE FROM {QuoteName(tableName)}";
                deleteAllCommand.CommandTimeout = 60;
                deleteAllCommand.ExecuteNonQuery();
                transaction.Commit();
                return;
            }

            // A '#' table is local to this session and disappears when the session ends. SELECT
            // TOP (0) INTO copies the real table's column types, including columns narrowed to
            // NVARCHAR(450), so staged values convert exactly as they would in the real table.
            var stagingTableName = $"#PeltalixSync_{Guid.NewGuid():N}";
            using (var stagingCommand = connection.CreateCommand())
            {
                stagingCommand.Transaction = transaction;
                var stagingColumns = string.Join(", ", properties.Select(property => QuoteName(property.Name)));
                stagingCommand.CommandText = $"SELECT TOP (0) {stagingColumns} INTO {QuoteName(stagingTableName)} FROM {QuoteName(tableName)};";
                stagingCommand.CommandTimeout = 30;
                stagingCommand.ExecuteNonQuery();
            }

            // Temporary tables live in tempdb, so the staging name must not get the dbo prefix.
            BulkInsertItems(connection, transaction, stagingTableName, items, destinationIsTemporaryTable: true);

            // Example for an Id key: ((T.[Id] = S.[Id]) OR (T.[Id] IS NULL AND S.[Id] IS NULL)),
            // with one such group per key column joined by AND.
            var joinPredicate = BuildNullSafeJoinPredicate("T", "S", keyProperties);
            var nonKeyProperties = properties
                .Where(property => !keyProperties.Any(key => key.Name.Equals(property.Name, StringComparison.OrdinalIgnoreCase)))
                .ToList();

            // Runs before the insert, so under all-property keys an edited row is first removed
            // and then inserted in its new form.
            using (var deleteMissingCommand = connection.CreateCommand())
            {
                deleteMissingCommand.Transaction = transaction;
                deleteMissingCommand.CommandText = $@"
DELETE T
FROM {QuoteName(tableName)} AS T
WHERE NOT EXISTS
(
    SELECT 1 FROM {QuoteName(stagingTableName)} AS S WHERE {joinPredicate}
);";
                deleteMissingCommand.CommandTimeout = 60;
                deleteMissingCommand.ExecuteNonQuery();
            }

            // Rows whose non-key values are all equal are skipped, so unchanged rows are not
            // rewritten; CreatedAtUtc and UpdatedAtUtc are never set here.
            if (nonKeyProperties.Count > 0)
            {
                var updateSetClause = string.Join(", ", nonKeyProperties.Select(property => $"T.{QuoteName(property.Name)} = S.{QuoteName(property.Name)}"));
                var differencePredicate = BuildDifferencePredicate("T", "S", nonKeyProperties);

                using var updateCommand = connection.CreateCommand();
                updateCommand.Transaction = transaction;
                updateCommand.CommandText = $@"
UPDATE T
SET {updateSetClause}
FROM {QuoteName(tableName)} AS T
INNER JOIN {QuoteName(stagingTableName)} AS S ON {joinPredicate}
WHERE {differencePredicate};";
                updateCommand.CommandTimeout = 60;
                updateCommand.ExecuteNonQuery();
            }

            var insertColumns = string.Join(", ", properties.Select(property => QuoteName(property.Name)));
            var selectColumns = string.Join(", ", properties.Select(property => $"S.{QuoteName(property.Name)}"));

            // Inserts only staging rows with no matching table row; __RowOrder and both timestamps
            // come from the table's identity and defaults.
            using (var insertMissingCommand = connection.CreateCommand())
            {
                insertMissingCommand.Transaction = transaction;
                insertMissingCommand.CommandText = $@"
INSERT INTO {QuoteName(tableName)} ({insertColumns})
SELECT {selectColumns}
FROM {QuoteName(stagingTableName)} AS S
WHERE NOT EXISTS
(
    SELECT 1 FROM {QuoteName(tableName)} AS T WHERE {joinPredicate}
);";
                insertMissingCommand.CommandTimeout = 60;
                insertMissingCommand.ExecuteNonQuery();
            }

            transaction.Commit();
        }
        catch
        {
            transaction.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Chooses the columns that identify a row, taking the first candidate that is filled for every
    /// item: Id alone, then VariantId with Code, then Code, then the listed fields one at a time.
    /// Example: if one item has a blank Id but all have Code, Code is the key. An int Id of 0
    /// counts as filled, since it prints "0". An empty list passes every test, so Id is chosen
    /// whenever T has one.
    /// </summary>
    private static List<PropertyInfo> ResolveSyncKeyProperties<T>(string fileName, List<T> items, IReadOnlyList<PropertyInfo> properties)
    {
        PropertyInfo? FindAllNonEmpty(string name)
        {
            var property = properties.FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            return property is not null && items.All(item =>
            {
                var value = property.GetValue(item);
                return value is not null && !string.IsNullOrWhiteSpace(value.ToString());
            }) ? property : null;
        }

        var idProperty = FindAllNonEmpty("Id");
        if (idProperty is not null)
            return [idProperty];

        var variantId = FindAllNonEmpty("VariantId");
        var code = FindAllNonEmpty("Code");
        if (variantId is not null && code is not null)
            return [variantId, code];

        if (code is not null)
            return [code];

        foreach (var candidateName in new[] { "UnitId", "ItemId", "AccountId", "UserId", "PermissionId", "Name", "ArabicName" })
        {
            var candidate = FindAllNonEmpty(candidateName);
            if (candidate is not null)
                return [candidate];
        }

        return [];
    }

    /// <summary>
    /// Joins rows whose key columns are equal or both NULL, because SQL equality alone never
    /// matches NULL to NULL.
    /// </summary>
    private static string BuildNullSafeJoinPredicate(string leftAlias, string rightAlias, IEnumerable<PropertyInfo> keyProperties)
    {
        return string.Join(" AND ",
            keyProperties.Select(property =>
                $"(({leftAlias}.{QuoteName(property.Name)} = {rightAlias}.{QuoteName(property.Name)}) " +
                $"OR ({leftAlias}.{QuoteName(property.Name)} IS NULL AND {rightAlias}.{QuoteName(property.Name)} IS NULL))"));
    }

    /// <summary>
    /// The plain &lt;&gt; is unknown when either side is NULL, so the two IS NULL tests make a
    /// value changed to or from NULL count as a difference. Comparisons follow column collation, so
    /// a case-only edit is not seen under a case-insensitive collation.
    /// </summary>
    private static string BuildDifferencePredicate(string leftAlias, string rightAlias, IEnumerable<PropertyInfo> properties)
    {
        return string.Join(" OR ",
            properties.Select(property =>
                $"(({leftAlias}.{QuoteName(property.Name)} <> {rightAlias}.{QuoteName(property.Name)}) " +
                $"OR ({leftAlias}.{QuoteName(property.Name)} IS NULL AND {rightAlias}.{QuoteName(property.Name)} IS NOT NULL) " +
                $"OR ({leftAlias}.{QuoteName(property.Name)} IS NOT NULL AND {rightAlias}.{QuoteName(property.Name)} IS NULL))"));
    }

    /// <summary>
    /// Each table has its own lock resource: a fixed prefix followed by the table name.
    /// </summary>
    private static string BuildTableWriteLockName(string tableName) => $"Peltalix.Table.{tableName}";

    /// <summary>
    /// Copies items through a DataTable whose column types come from GetDataTableColumnType and
    /// whose values come from ConvertValueForDb, so nulls become DBNull, complex values JSON text
    /// and enums integers. Columns are mapped by name, so the table's column order does not matter,
    /// and unmapped identity and default columns are filled by the server. Batches hold at most
    /// 1,000 rows: 2,500 items are sent as 1,000, 1,000 and 500, all within the caller's
    /// transaction.
    /// </summary>
    private static void BulkInsertItems<T>(SqlConnection connection, SqlTransaction transaction, string tableName, List<T> items, bool destinationIsTemporaryTable = false)
    {
        if (items.Count == 0)
            return;

        var properties = GetSerializableProperties(typeof(T));
        var table = new DataTable();

        foreach (var property in properties)
        {
            table.Columns.Add(property.Name, GetDataTableColumnType(property.PropertyType));
        }

        foreach (var item in items)
        {
            var row = table.NewRow();
            foreach (var property in properties)
            {
                var value = property.GetValue(item);
                row[property.Name] = ConvertValueForDb(value, property.PropertyType);
            }
            table.Rows.Add(row);
        }

        using var bulk = new SqlBulkCopy(connection, SqlBulkCopyOptions.CheckConstraints, transaction)
        {
            DestinationTableName = destinationIsTemporaryTable ? QuoteName(tableName) : $"dbo.{QuoteName(tableName)}",
            BatchSize = Math.Min(Math.Max(items.Count, 1), 1000),
            BulkCopyTimeout = 120
        };

        foreach (var property in properties)
        {
            bulk.ColumnMappings.Add(property.Name, property.Name);
        }

        bulk.WriteToServer(table);
    }

    /// <summary>
    /// Inserts rows as they are, with no deduplication, key check, audit row or legacy import;
    /// appending an item whose Id already exists adds a second row, which later loads collapse.
    /// Null or empty input returns before a connection is opened.
    /// </summary>
    public void AppendItems<T>(string fileName, IEnumerable<T> newItems)
    {
        var items = (newItems is null ? null : newItems.ToList()) ?? [];
        if (items.Count == 0) return;

        using var connection = new SqlConnection(_connectionString);
        connection.Open();

        var tableName = GetTableName(fileName);
        EnsureTableOnce<T>(connection, tableName);

        using var transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted);
        try
        {
            AcquireApplicationWriteLock(connection, transaction, BuildTableWriteLockName(tableName), 5000);
            BulkInsertItems(connection, transaction, tableName, items);
            transaction.Commit();
        }
        catch
        {
            transaction.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Wraps one item in an array so it shares AppendItems' lock and transaction handling.
    /// </summary>
    public void AppendItem<T>(string fileName, T item) => AppendItems(fileName, new[] { item });

    /// <summary>
    /// Returns the largest value in the column that converts to BIGINT, plus one, zero-padded to at
    /// least length digits. Example: values "000041", "A7" and "12" give 42 and, at length 6,
    /// "000042"; an empty table gives "000001". A filter applies only when both filterColumn and
    /// filterValue are non-blank, and it compares the column to the value as text.
    /// </summary>
    public string GetNextNumericCode<T>(string fileName, string columnName, int length = 6, string? filterColumn = null, string? filterValue = null)
    {
        var property = typeof(T).GetProperty(columnName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase)
            ?? throw new ArgumentException($"Unknown column '{columnName}'.");

        using var connection = new SqlConnection(_connectionString);
        connection.Open();

        var tableName = GetTableName(fileName);
        EnsureTableOnce<T>(connection, tableName);
        using var command = connection.CreateCommand();
        var filterClause = string.Empty;
        if (!string.IsNullOrWhiteSpace(filterColumn) && !string.IsNullOrWhiteSpace(filterValue))
        {
            filterClause = $" WHERE {QuoteName(filterColumn)} = @filter";
            command.Parameters.Add(new SqlParameter("@filter", SqlDbType.NVarChar, 450) { Value = filterValue });
        }
        command.CommandText = $"SELECT ISNULL(MAX(TRY_CONVERT(BIGINT, {QuoteName(property.Name)})), 0) + 1 FROM {QuoteName(tableName)}{filterClause}";
        command.CommandTimeout = 30;
        // MAX over no rows gives NULL, so ISNULL makes the result 1; the scalar is therefore never
        // null in practice.
        var next = Convert.ToInt64(command.ExecuteScalar() ?? 1, CultureInfo.InvariantCulture);
        return next.ToString("D" + length.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Returns the account running balance directly from SQL without loading
    /// every journal row into application memory.
    /// </summary>
    public decimal GetAccountBalance(string fileName, string accountId)
    {
        if (string.IsNullOrWhiteSpace(accountId)) return 0m;
        using var connection = new SqlConnection(_connectionString);
        connection.Open();
        var tableName = GetTableName(fileName);
        EnsureTableOnce<Peltalix.Desktop.Models.GeneralJournalRowRecord>(connection, tableName);
        using var command = connection.CreateCommand();
        // NULL debits or credits count as 0 and no matching rows give 0. Example: debits 500 and
        // 200 with a credit of 150 give 550. The table is ensured with the general journal row
        // shape whatever fileName names.
        command.CommandText = $"SELECT COALESCE(SUM(COALESCE([Debit],0)-COALESCE([Credit],0)),0) FROM {QuoteName(tableName)} WHERE [AccountId]=@id";
        command.Parameters.Add(new SqlParameter("@id", SqlDbType.NVarChar, 450) { Value = accountId });
        command.CommandTimeout = 30;
        return Convert.ToDecimal(command.ExecuteScalar() ?? 0m, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Runs the synchronous save on the thread pool; the token only prevents a start that has not
    /// begun and does not stop a save in progress.
    /// </summary>
    public Task SaveListAsync<T>(string fileName, List<T> items, CancellationToken cancellationToken = default)
        => Task.Run(() => SaveList(fileName, items), cancellationToken);

    public Task<List<T>> LoadListAsync<T>(string fileName, CancellationToken cancellationToken = default)
        => Task.Run(() => LoadList<T>(fileName), cancellationToken);

    /// <summary>
    /// Updates the row matching the item's key and inserts it when nothing matched. Keys are
    /// resolved from this one item, so its own filled fields decide them; with no filled key it
    /// throws rather than guess. Example: Id "7" present updates the row with Id 7, and absent
    /// inserts a new row with all properties.
    /// </summary>
    public void UpsertItem<T>(string fileName, T item)
    {
        using var connection = new SqlConnection(_connectionString);
        connection.Open();

        var tableName = GetTableName(fileName);
        EnsureTableOnce<T>(connection, tableName);

        var properties = GetSerializableProperties(typeof(T));
        var keys = ResolveSyncKeyProperties(fileName, new List<T> { item }, properties);
        if (keys.Count == 0)
            throw new InvalidOperationException($"لا يوجد مفتاح ثابت لتحديث {typeof(T).Name} بدون إعادة تحميل الجدول.");

        using var transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted);
        try
        {
            AcquireApplicationWriteLock(connection, transaction, BuildTableWriteLockName(tableName), 5000);
            // Plain equality is enough here because the chosen keys are non-empty for the item;
            // parameters are @k0, @k1 and so on for keys and @v0 onward for values.
            var whereClause = string.Join(" AND ", keys.Select((property, index) => $"{QuoteName(property.Name)} = @k{index}"));
            var nonKeyProperties = properties
                .Where(property => !keys.Any(key => key.Name.Equals(property.Name, StringComparison.OrdinalIgnoreCase)))
                .ToList();
            var updateSet = string.Join(", ", nonKeyProperties.Select((property, index) => $"{QuoteName(property.Name)} = @v{index}"));

            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandTimeout = 30;
            // When every property is a key there is nothing to set, so a count of matching rows
            // decides whether to insert.
            command.CommandText = nonKeyProperties.Count == 0
                ? $"SELECT COUNT(1) FROM {QuoteName(tableName)} WHERE {whereClause}"
                : $"UPDATE {QuoteName(tableName)} SET {updateSet} WHERE {whereClause}; SELECT @@ROWCOUNT;";

            for (var i = 0; i < keys.Count; i++)
                AddTypedParameter(command, "@k" + i, keys[i], keys[i].GetValue(item));
            for (var i = 0; i < nonKeyProperties.Count; i++)
                AddTypedParameter(command, "@v" + i, nonKeyProperties[i], nonKeyProperties[i].GetValue(item));

            // @@ROWCOUNT counts rows the WHERE matched even when their values did not change, so
            // an unchanged row is not inserted again.
            var changed = Convert.ToInt32(command.ExecuteScalar() ?? 0, CultureInfo.InvariantCulture);
            if (changed == 0)
            {
                using var insert = connection.CreateCommand();
                insert.Transaction = transaction;
                insert.CommandTimeout = 30;
                var columns = string.Join(", ", properties.Select(property => QuoteName(property.Name)));
                var values = string.Join(", ", properties.Select((_, index) => "@p" + index));
                insert.CommandText = $"INSERT INTO {QuoteName(tableName)} ({columns}) VALUES ({values})";
                for (var i = 0; i < properties.Count; i++)
                    AddTypedParameter(insert, "@p" + i, properties[i], properties[i].GetValue(item));
                insert.ExecuteNonQuery();
            }

            transaction.Commit();
        }
        catch
        {
            transaction.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Deletes every row matching the item's key and reports whether any was removed. It returns
    /// false without opening a transaction when the item has no filled key.
    /// </summary>
    public bool DeleteItem<T>(string fileName, T item)
    {
        using var connection = new SqlConnection(_connectionString);
        connection.Open();
        var tableName = GetTableName(fileName);
        EnsureTableOnce<T>(connection, tableName);
        var properties = GetSerializableProperties(typeof(T));
        var keys = ResolveSyncKeyProperties(fileName, new List<T> { item }, properties);
        if (keys.Count == 0) return false;
        using var transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted);
        try
        {
            AcquireApplicationWriteLock(connection, transaction, BuildTableWriteLockName(tableName), 5000);
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandTimeout = 30;
            command.CommandText = $"DELETE FROM {QuoteName(tableName)} WHERE " + string.Join(" AND ", keys.Select((p, i) => $"{QuoteName(p.Name)} = @k{i}"));
            for (var i = 0; i < keys.Count; i++) AddTypedParameter(command, "@k" + i, keys[i], keys[i].GetValue(item));
            var changed = command.ExecuteNonQuery(); transaction.Commit(); return changed > 0;
        }
        catch { transaction.Rollback(); throw; }
    }

    /// <summary>
    /// String, JSON and other text parameters get size -1 (MAX), so long values are not cut; the
    /// parameter type comes from the property type and the value from ConvertValueForDb.
    /// </summary>
    private static void AddTypedParameter(SqlCommand command, string name, PropertyInfo property, object? value)
    {
        var parameter = command.Parameters.Add(name, GetSqlDbType(property.PropertyType));
        if (parameter.SqlDbType == SqlDbType.NVarChar) parameter.Size = -1;
        parameter.Value = ConvertValueForDb(value, property.PropertyType);
    }

    /// <summary>
    /// Works on codes already in memory: non-numeric codes count as 0 and an empty list gives 1.
    /// Example: "0007", "X" and "12" give 13 and, at length 4, "0013".
    /// </summary>
    public static string NextCode(IEnumerable<string> existingCodes, int length = 4)
    {
        var numeric = existingCodes
            .Select(code => int.TryParse(code, out var value) ? value : 0)
            .DefaultIfEmpty(0)
            .Max();

        return (numeric + 1).ToString($"D{length}");
    }

    /// <summary>
    /// An environment variable takes precedence over saved settings; when neither has a value it
    /// throws with an Arabic message asking the user to connect a database.
    /// </summary>
    private static string ResolveConnectionString()
    {
        var explicitConnection = Environment.GetEnvironmentVariable("PELTALIX_SQL_CONNECTION_STRING");
        if (!string.IsNullOrWhiteSpace(explicitConnection))
        {
            return explicitConnection;
        }

        var settings = new AppSettingsService().Load();
        if (!string.IsNullOrWhiteSpace(settings.SqlServerConnectionString))
        {
            return settings.SqlServerConnectionString;
        }

        throw new InvalidOperationException("لم يتم ربط البرنامج بقاعدة بيانات. افتح شاشة الاتصال بقاعدة البيانات، ثم اختار قاعدة موجودة أو أنشئ قاعدة جديدة من الزر المخصص لذلك.");
    }

    /// <summary>
    /// Requires a database name, checks through master that the database exists and never creates
    /// it, then creates SchemaVersions and its version 1 row in the target database if they are
    /// missing. Both statements only create when absent, so rerunning them is harmless.
    /// </summary>
    private void EnsureDatabase()
    {
        var builder = new SqlConnectionStringBuilder(_connectionString);
        if (string.IsNullOrWhiteSpace(builder.InitialCatalog))
        {
            throw new InvalidOperationException("اتصال قاعدة البيانات لا يحتوي على اسم قاعدة. اختار قاعدة البيانات من شاشة الاتصال أولًا.");
        }

        var databaseName = builder.InitialCatalog;
        var masterBuilder = new SqlConnectionStringBuilder(builder.ConnectionString)
        {
            InitialCatalog = "master"
        };

        using (var masterConnection = new SqlConnection(masterBuilder.ConnectionString))
        {
            masterConnection.Open();

            using var existsCommand = masterConnection.CreateCommand();
            existsCommand.CommandText = @"SELECT CASE WHEN DB_ID(@databaseName) IS NULL THEN 0 ELSE 1 END";
            existsCommand.Parameters.AddWithValue("@databaseName", databaseName);
            var exists = Convert.ToInt32(existsCommand.ExecuteScalar(), CultureInfo.InvariantCulture) == 1;
            if (!exists)
            {
                throw new InvalidOperationException($"قاعدة البيانات '{databaseName}' غير موجودة على السيرفر '{builder.DataSource}'. لن يقوم البرنامج بإنشاء قاعدة جديدة تلقائيًا. أنشئ/جهز القاعدة من شاشة الاتصال ثم احفظ الربط.");
            }
        }

        using var connection = new SqlConnection(builder.ConnectionString);
        connection.Open();

        using var command = connection.CreateCommand();
        command.CommandText = @"
IF OBJECT_ID(N'dbo.SchemaVersions', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.SchemaVersions
    (
        VersionNumber INT NOT NULL CONSTRAINT PK_SchemaVersions PRIMARY KEY,
        Description NVARCHAR(300) NOT NULL,
        AppliedAtUtc DATETIME2(0) NOT NULL CONSTRAINT DF_SchemaVersions_AppliedAtUtc DEFAULT SYSUTCDATETIME()
    );
END
IF NOT EXISTS (SELECT 1 FROM dbo.SchemaVersions WHERE VersionNumber = 1)
BEGIN
    INSERT INTO dbo.SchemaVersions (VersionNumber, Description) VALUES (1, N'Real SQL tables storage enabled');
END";
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Keyed by the exact connection string text, so two differently written strings for the same
    /// database are each checked once. If EnsureDatabase throws, nothing is recorded and the next
    /// construction checks again.
    /// </summary>
    private void EnsureDatabaseOnce()
    {
        var key = _connectionString;
        if (EnsuredDatabases.Contains(key))
            return;

        lock (SchemaLock)
        {
            if (EnsuredDatabases.Contains(key))
                return;

            EnsureDatabase();
            EnsuredDatabases.Add(key);
        }
    }

    /// <summary>
    /// The key includes the type's full name, so a second type mapped to the same table still gets
    /// its missing columns added. Schema work runs under SchemaLock, so two threads never create
    /// the same table at once.
    /// </summary>
    private void EnsureTableOnce<T>(SqlConnection connection, string tableName)
    {
        var key = _connectionString + "|" + tableName + "|" + typeof(T).FullName;
        if (EnsuredTables.Contains(key))
            return;

        lock (SchemaLock)
        {
            if (EnsuredTables.Contains(key))
                return;

            EnsureTable<T>(connection, tableName);
            EnsurePerformanceIndexes(connection, tableName);
            EnsuredTables.Add(key);
        }
    }

    /// <summary>
    /// Called only by SaveList; it creates the audit and archive tables once per connection string.
    /// </summary>
    private void EnsureAuditAndArchiveTablesOnce(SqlConnection connection)
    {
        var key = _connectionString + "|__audit_archive";
        if (EnsuredTables.Contains(key))
            return;

        lock (SchemaLock)
        {
            if (EnsuredTables.Contains(key))
                return;

            EnsureAuditTable(connection);
            EnsureLegacyArchiveTable(connection);
            EnsuredTables.Add(key);
        }
    }


    /// <summary>
    /// SaveList, called during the import, takes SchemaLock again through EnsureTableOnce; a
    /// Monitor lock can be re-entered by the thread holding it, so this does not deadlock. Failures
    /// swallowed inside the import still mark the key, while a thrown error leaves it unmarked for
    /// the next load.
    /// </summary>
    private void TryMigrateLegacyJsonOnce<T>(SqlConnection connection, string tableName, string fileName)
    {
        var key = _connectionString + "|" + tableName + "|" + fileName;
        if (MigratedTables.Contains(key))
            return;

        lock (SchemaLock)
        {
            if (MigratedTables.Contains(key))
                return;

            TryMigrateLegacyJson<T>(connection, tableName, fileName);
            MigratedTables.Add(key);
        }
    }

    /// <summary>
    /// Imports only into an empty table. It reads the archived JSON for the file first and falls
    /// back to the .json file in the data folder, then saves the items through SaveList, which
    /// deduplicates, audits and syncs them. Unreadable JSON is ignored and the table stays empty.
    /// </summary>
    private void TryMigrateLegacyJson<T>(SqlConnection connection, string tableName, string fileName)
    {
        if (TableHasRows(connection, tableName))
            return;

        string? json = null;
        try
        {
            using var command = connection.CreateCommand();
            command.CommandText = @"
IF OBJECT_ID(N'dbo.AppJsonDocuments', N'U') IS NOT NULL
    SELECT JsonContent FROM dbo.AppJsonDocuments WHERE FileName = @FileName";
            command.Parameters.Add(new SqlParameter("@FileName", SqlDbType.NVarChar, 260) { Value = fileName });
            // The scalar is null both when the archive table does not exist, since the IF then
            // returns no result set, and when it has no row for the file.
            json = command.ExecuteScalar() as string;
        }
        catch
        {
            // Old JSON archive table may not exist yet. The .json file itself can still migrate.
        }

        if (string.IsNullOrWhiteSpace(json))
        {
            var filePath = GetFilePath(fileName);
            if (File.Exists(filePath))
            {
                json = File.ReadAllText(filePath);
            }
        }

        if (string.IsNullOrWhiteSpace(json))
            return;

        try
        {
            var items = JsonSerializer.Deserialize<List<T>>(json, JsonOptions) ?? new List<T>();
            if (items.Count > 0)
            {
                SaveList(fileName, items);
            }
        }
        catch
        {
            // Ignore a broken old JSON file during migration; new SQL data is not blocked.
        }
    }

    /// <summary>
    /// Creates the audit table if absent; each save adds one row with the row count, the Windows
    /// user and a UTC timestamp from the column default.
    /// </summary>
    private static void EnsureAuditTable(SqlConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText = @"
IF OBJECT_ID(N'dbo.DataSaveAudit', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.DataSaveAudit
    (
        AuditId BIGINT IDENTITY(1,1) NOT NULL CONSTRAINT PK_DataSaveAudit PRIMARY KEY,
        FileName NVARCHAR(260) NOT NULL,
        TableName NVARCHAR(128) NOT NULL,
        NewRowsCount INT NOT NULL,
        OldJsonSnapshot NVARCHAR(MAX) NULL,
        NewJsonSnapshot NVARCHAR(MAX) NULL,
        SavedBy NVARCHAR(200) NULL,
        SavedAtUtc DATETIME2(0) NOT NULL CONSTRAINT DF_DataSaveAudit_SavedAtUtc DEFAULT SYSUTCDATETIME()
    );
END";
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Creates the archive table if absent: one JSON document per file name, which is its primary
    /// key.
    /// </summary>
    private static void EnsureLegacyArchiveTable(SqlConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText = @"
IF OBJECT_ID(N'dbo.AppJsonDocuments', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.AppJsonDocuments
    (
        FileName NVARCHAR(260) NOT NULL CONSTRAINT PK_AppJsonDocuments PRIMARY KEY,
        JsonContent NVARCHAR(MAX) NOT NULL,
        CreatedAtUtc DATETIME2(0) NOT NULL CONSTRAINT DF_AppJsonDocuments_CreatedAtUtc DEFAULT SYSUTCDATETIME(),
        UpdatedAtUtc DATETIME2(0) NOT NULL CONSTRAINT DF_AppJsonDocuments_UpdatedAtUtc DEFAULT SYSUTCDATETIME()
    );
END";
        command.ExecuteNonQuery();
    }

    private static string ReadTableAsJson(SqlConnection connection, string tableName)
    {
        try
        {
            using var command = connection.CreateCommand();
            command.CommandText = $"SELECT * FROM {QuoteName(tableName)} ORDER BY {GetOrderByExpression(connection, tableName)} FOR JSON PATH";
            return command.ExecuteScalar() as string ?? "[]";
        }
        catch
        {
            return "[]";
        }
    }

    /// <summary>
    /// Adds one audit row inside the caller's transaction; an empty old snapshot is stored as NULL
    /// and the new snapshot column is always NULL.
    /// </summary>
    private static void WriteSaveAudit(SqlConnection connection, SqlTransaction transaction, string fileName, string tableName, string oldJsonSnapshot, string newJsonSnapshot, int newRowsCount)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = @"
INSERT INTO dbo.DataSaveAudit (FileName, TableName, NewRowsCount, OldJsonSnapshot, NewJsonSnapshot, SavedBy)
VALUES (@FileName, @TableName, @NewRowsCount, @OldJsonSnapshot, @NewJsonSnapshot, @SavedBy)";
        command.Parameters.Add(new SqlParameter("@FileName", SqlDbType.NVarChar, 260) { Value = fileName });
        command.Parameters.Add(new SqlParameter("@TableName", SqlDbType.NVarChar, 128) { Value = tableName });
        command.Parameters.Add(new SqlParameter("@NewRowsCount", SqlDbType.Int) { Value = newRowsCount });
        command.Parameters.Add(new SqlParameter("@OldJsonSnapshot", SqlDbType.NVarChar, -1) { Value = string.IsNullOrEmpty(oldJsonSnapshot) ? DBNull.Value : oldJsonSnapshot });
        command.Parameters.Add(new SqlParameter("@NewJsonSnapshot", SqlDbType.NVarChar, -1) { Value = DBNull.Value });
        command.Parameters.Add(new SqlParameter("@SavedBy", SqlDbType.NVarChar, 200) { Value = Environment.UserName ?? string.Empty });
        command.ExecuteNonQuery();
    }

    private static void UpdateLegacyJsonArchive(SqlConnection connection, SqlTransaction transaction, string fileName, string jsonContent)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = @"
MERGE dbo.AppJsonDocuments AS target
USING (SELECT @FileName AS FileName, @JsonContent AS JsonContent) AS source
ON target.FileName = source.FileName
WHEN MATCHED THEN
    UPDATE SET JsonContent = source.JsonContent, UpdatedAtUtc = SYSUTCDATETIME()
WHEN NOT MATCHED THEN
    INSERT (FileName, JsonContent) VALUES (source.FileName, source.JsonContent);";
        command.Parameters.Add(new SqlParameter("@FileName", SqlDbType.NVarChar, 260) { Value = fileName });
        command.Parameters.Add(new SqlParameter("@JsonContent", SqlDbType.NVarChar, -1) { Value = jsonContent });
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// TOP (1) makes the check cost the same for any table size.
    /// </summary>
    private static bool TableHasRows(SqlConnection connection, string tableName)
    {
        using var command = connection.CreateCommand();
        command.CommandText = $"SELECT TOP (1) 1 FROM {QuoteName(tableName)}";
        return command.ExecuteScalar() is not null;
    }

    /// <summary>
    /// Trims values, drops blanks and duplicates ignoring case, and returns an empty list without a
    /// query when nothing is left. Values are sent in batches of 800 parameters, below SQL Server's
    /// limit of 2,100 per command: 2,000 values make queries of 800, 800 and 400. Rows are ordered
    /// within each batch only, then deduplicated together. An unknown column throws
    /// ArgumentException before the try, so it is not wrapped.
    /// </summary>
    public List<T> LoadListWhereIn<T>(string fileName, string columnName, IEnumerable<string> values)
    {
        var normalizedValues = values
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (normalizedValues.Count == 0)
            return [];

        var property = typeof(T).GetProperty(columnName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase)
            ?? throw new ArgumentException($"Unknown column '{columnName}' for {typeof(T).Name}.", nameof(columnName));

        try
        {
            using var connection = new SqlConnection(_connectionString);
            connection.Open();

            var tableName = GetTableName(fileName);
            EnsureTableOnce<T>(connection, tableName);
            TryMigrateLegacyJsonOnce<T>(connection, tableName, fileName);

            var result = new List<T>();
            const int batchSize = 800;

            for (var offset = 0; offset < normalizedValues.Count; offset += batchSize)
            {
                var batch = normalizedValues.Skip(offset).Take(batchSize).ToList();
                using var command = connection.CreateCommand();
                var parameters = new List<string>(batch.Count);

                for (var i = 0; i < batch.Count; i++)
                {
                    var parameterName = "@p" + i.ToString(CultureInfo.InvariantCulture);
                    parameters.Add(parameterName);
                    // Every value is sent as NVARCHAR(450), matching the narrowed width of indexed
                    // ID columns; other column types are compared after SQL Server's implicit
                    // conversion.
                    command.Parameters.Add(new SqlParameter(parameterName, SqlDbType.NVarChar, 450) { Value = batch[i] });
                }

                command.CommandText = $"SELECT * FROM {QuoteName(tableName)} WHERE {QuoteName(property.Name)} IN ({string.Join(",", parameters)}) ORDER BY {GetOrderByExpression(connection, tableName)}";
                command.CommandTimeout = DefaultReadCommandTimeoutSeconds;

                using var reader = command.ExecuteReader();
                result.AddRange(ReadItemsFromReader<T>(reader));
            }

            return DeduplicateLoadedList(fileName, result);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(BuildSqlConnectionFailureMessage(fileName, ex), ex);
        }
    }

    /// <summary>
    /// A blank value is dropped by LoadListWhereIn, so it returns an empty list instead of matching
    /// empty cells.
    /// </summary>
    public List<T> LoadListWhereEquals<T>(string fileName, string columnName, string value)
        => LoadListWhereIn<T>(fileName, columnName, [value]);

    /// <summary>
    /// Unlike LoadListWhereIn, the parameter is typed from the property, so numbers, dates and
    /// booleans compare natively. A null value becomes DBNull, and "= NULL" matches no rows, so
    /// null returns an empty list.
    /// </summary>
    public List<T> LoadListWhereValue<T>(string fileName, string columnName, object? value)
    {
        var property = typeof(T).GetProperty(columnName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase)
            ?? throw new ArgumentException($"Unknown column '{columnName}' for {typeof(T).Name}.", nameof(columnName));

        try
        {
            using var connection = new SqlConnection(_connectionString);
            connection.Open();

            var tableName = GetTableName(fileName);
            EnsureTableOnce<T>(connection, tableName);
            TryMigrateLegacyJsonOnce<T>(connection, tableName, fileName);

            using var command = connection.CreateCommand();
            command.CommandText = $"SELECT * FROM {QuoteName(tableName)} WHERE {QuoteName(property.Name)} = @value ORDER BY {GetOrderByExpression(connection, tableName)}";
            command.CommandTimeout = DefaultReadCommandTimeoutSeconds;
            var parameter = command.Parameters.Add("@value", GetSqlDbType(property.PropertyType));
            if (parameter.SqlDbType == SqlDbType.NVarChar)
                parameter.Size = 450;
            parameter.Value = ConvertValueForDb(value, property.PropertyType);

            using var reader = command.ExecuteReader();
            return DeduplicateLoadedList(fileName, ReadItemsFromReader<T>(reader));
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(BuildSqlConnectionFailureMessage(fileName, ex), ex);
        }
    }

    /// <summary>
    /// Builds objects the same way LoadList does: a dictionary of non-NULL columns that exist, then
    /// a JSON round trip into T.
    /// </summary>
    private static List<T> ReadItemsFromReader<T>(SqlDataReader reader)
    {
        var result = new List<T>();
        var properties = GetSerializableProperties(typeof(T));

        while (reader.Read())
        {
            var item = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);

            foreach (var property in properties)
            {
                if (!HasColumn(reader, property.Name) || reader[property.Name] == DBNull.Value)
                    continue;

                item[property.Name] = ConvertDbValueForJson(reader[property.Name], property.PropertyType);
            }

            var json = JsonSerializer.Serialize(item, JsonOptions);
            var row = JsonSerializer.Deserialize<T>(json, JsonOptions);
            if (row is not null)
            {
                result.Add(row);
            }
        }

        return result;
    }

    /// <summary>
    /// Runs inside EnsureTableOnce, so it already holds SchemaLock. ID-like text columns of MAX
    /// width are first narrowed to NVARCHAR(450), because MAX types cannot be index keys and 450
    /// characters fit the key size limit. A column whose data cannot be narrowed is skipped without
    /// an index, and the table is still marked as done.
    /// </summary>
    private void EnsurePerformanceIndexes(SqlConnection connection, string tableName)
    {
        var key = _connectionString + "|perf|" + tableName;
        if (EnsuredPerformanceIndexes.Contains(key))
            return;

        lock (SchemaLock)
        {
            if (EnsuredPerformanceIndexes.Contains(key))
                return;

            var candidateColumns = new[]
            {
                "Id", "AccountId", "AccountCode", "DailyJournalId", "VoucherCode", "EntryCode",
                "CustomerId", "SupplierId", "EmployeeId", "ProductId", "ItemId", "WarehouseId",
                "CashId", "CostCenterId", "Barcode", "Code", "SearchCode"
            };

            foreach (var columnName in candidateColumns)
            {
                if (!ColumnExists(connection, tableName, columnName))
                    continue;

                try
                {
                    using var alterCommand = connection.CreateCommand();
                    alterCommand.CommandTimeout = 120;
                    // The condition matches both NVARCHAR(MAX) and VARCHAR(MAX), so a VARCHAR(MAX)
                    // column also becomes NVARCHAR(450).
                    alterCommand.CommandText = $@"
IF EXISTS (
    SELECT 1 FROM sys.columns c
    JOIN sys.types t ON c.user_type_id = t.user_type_id
    WHERE c.object_id = OBJECT_ID(N'dbo.{tableName.Replace("'", "''")}')
      AND c.name = @columnName AND t.name IN (N'nvarchar',N'varchar') AND c.max_length = -1
)
BEGIN
    ALTER TABLE {QuoteName(tableName)} ALTER COLUMN {QuoteName(columnName)} NVARCHAR(450) NULL;
END";
                    alterCommand.Parameters.Add(new SqlParameter("@columnName", SqlDbType.NVarChar, 128) { Value = columnName });
                    alterCommand.ExecuteNonQuery();
                }
                catch
                {
                    continue;
                }

                TryCreateIndex(connection, tableName, columnName);
            }

            // Date and flag columns already have indexable types, so they are indexed without any
            // narrowing.
            foreach (var columnName in new[] { "MovementDate", "EntryDate", "CreatedAtUtc", "UpdatedAtUtc", "IsCancelled", "IsActive" })
            {
                if (ColumnExists(connection, tableName, columnName))
                {
                    TryCreateIndex(connection, tableName, columnName);
                }
            }

            EnsuredPerformanceIndexes.Add(key);
        }
    }

    /// <summary>
    /// Creates a single-column index named IX_&lt;table&gt;_&lt;column&gt;, with every character
    /// outside A-Z, a-z, 0-9 and underscore turned into an underscore; for example table
    /// SalesInvoices and column VoucherCode give IX_SalesInvoices_VoucherCode. An existing index of
    /// that name is left as it is, and any error is swallowed.
    /// </summary>
    private static void TryCreateIndex(SqlConnection connection, string tableName, string columnName)
    {
        try
        {
            var indexName = Regex.Replace("IX_" + tableName + "_" + columnName, "[^A-Za-z0-9_]", "_");
            using var indexCommand = connection.CreateCommand();
            indexCommand.CommandTimeout = 120;
            indexCommand.CommandText = $@"
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID(N'dbo.{tableName.Replace("'", "''")}') AND name = @indexName)
BEGIN
    CREATE INDEX {QuoteName(indexName)} ON {QuoteName(tableName)} ({QuoteName(columnName)});
END";
            indexCommand.Parameters.Add(new SqlParameter("@indexName", SqlDbType.NVarChar, 128) { Value = indexName });
            indexCommand.ExecuteNonQuery();
        }
        catch
        {
            // Do not block application startup on legacy schemas that cannot accept this index immediately.
        }
    }

    /// <summary>
    /// Uses the first existing column in a fixed order; tables created by EnsureTable always have
    /// __RowOrder, so their rows come back in insertion order. "(SELECT 0)" is a valid ORDER BY
    /// with no real ordering. Each call can run up to five catalog queries.
    /// </summary>
    private static string GetOrderByExpression(SqlConnection connection, string tableName)
    {
        if (ColumnExists(connection, tableName, "__RowOrder")) return "[__RowOrder]";
        if (ColumnExists(connection, tableName, "Id")) return "[Id]";
        if (ColumnExists(connection, tableName, "UserName")) return "[UserName]";
        if (ColumnExists(connection, tableName, "Code")) return "[Code]";
        if (ColumnExists(connection, tableName, "Name")) return "[Name]";
        return "(SELECT 0)";
    }

    /// <summary>
    /// Looks only in the dbo schema; name matching follows the database collation.
    /// </summary>
    private static bool ColumnExists(SqlConnection connection, string tableName, string columnName)
    {
        using var command = connection.CreateCommand();
        command.CommandText = @"
SELECT 1
FROM sys.columns c
INNER JOIN sys.objects o ON c.object_id = o.object_id
INNER JOIN sys.schemas s ON o.schema_id = s.schema_id
WHERE s.name = N'dbo' AND o.name = @TableName AND c.name = @ColumnName";
        command.Parameters.Add(new SqlParameter("@TableName", SqlDbType.NVarChar, 128) { Value = tableName });
        command.Parameters.Add(new SqlParameter("@ColumnName", SqlDbType.NVarChar, 128) { Value = columnName });
        return command.ExecuteScalar() is not null;
    }

    /// <summary>
    /// Creates the table when it is missing, with an identity __RowOrder primary key, one nullable
    /// column per property and two UTC timestamp columns. Then it adds a column for each property
    /// added to T later. Existing columns are never altered or dropped, so changing a property's
    /// type leaves the old column type in place.
    /// </summary>
    private static void EnsureTable<T>(SqlConnection connection, string tableName)
    {
        var properties = GetSerializableProperties(typeof(T));

        using var createCommand = connection.CreateCommand();
        var columns = properties.Select(p => QuoteName(p.Name) + " " + GetSqlDefinition(p.PropertyType) + " NULL");

        createCommand.CommandText = $@"
IF OBJECT_ID(N'dbo.{tableName.Replace("'", "''")}', N'U') IS NULL
BEGIN
    CREATE TABLE {QuoteName(tableName)}
    (
        [__RowOrder] INT IDENTITY(1,1) NOT NULL CONSTRAINT {QuoteName("PK_" + tableName)} PRIMARY KEY,
        {string.Join(",\n        ", columns)},
        [CreatedAtUtc] DATETIME2(0) NOT NULL CONSTRAINT {QuoteName("DF_" + tableName + "_CreatedAtUtc")} DEFAULT SYSUTCDATETIME(),
        [UpdatedAtUtc] DATETIME2(0) NOT NULL CONSTRAINT {QuoteName("DF_" + tableName + "_UpdatedAtUtc")} DEFAULT SYSUTCDATETIME()
    );
END";
        createCommand.ExecuteNonQuery();

        foreach (var property in properties)
        {
            using var addCommand = connection.CreateCommand();
            addCommand.CommandText = $@"
IF COL_LENGTH(N'dbo.{tableName.Replace("'", "''")}', N'{property.Name.Replace("'", "''")}') IS NULL
BEGIN
    ALTER TABLE {QuoteName(tableName)} ADD {QuoteName(property.Name)} {GetSqlDefinition(property.PropertyType)} NULL;
END";
            addCommand.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// The property set drives the table's columns, staging, bulk copy, JSON loading and
    /// completeness scores: public instance properties that can be read and written and are not
    /// indexers. Id comes first, then the rest in metadata order, so a new settable property
    /// becomes a column on the next run.
    /// </summary>
    private static List<PropertyInfo> GetSerializableProperties(Type type)
    {
        return type
            .GetProperties(BindingFlags.Instance | BindingFlags.Public)
            .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0)
            .OrderBy(p => p.Name == "Id" ? 0 : 1)
            .ThenBy(p => p.MetadataToken)
            .ToList();
    }

    /// <summary>
    /// Drops the directory and extension, splits on non-alphanumeric characters and capitalizes the
    /// first letter of each part. Example: "chart-of-accounts.json" gives "ChartOfAccounts".
    /// "sales_invoices.json" and "sales-invoices.json" both give "SalesInvoices", and a name with
    /// no letters or digits gives "DataRows".
    /// </summary>
    private static string GetTableName(string fileName)
    {
        var raw = Path.GetFileNameWithoutExtension(fileName);
        var parts = Regex.Split(raw, @"[^A-Za-z0-9]+")
            .Where(part => !string.IsNullOrWhiteSpace(part))
            .Select(part => char.ToUpperInvariant(part[0]) + part[1..]);

        var result = string.Concat(parts);
        return string.IsNullOrWhiteSpace(result) ? "DataRows" : result;
    }

    /// <summary>
    /// Brackets an identifier and doubles any closing bracket: "a]b" becomes "[a]]b]".
    /// </summary>
    private static string QuoteName(string identifier)
    {
        return "[" + identifier.Replace("]", "]]") + "]";
    }

    /// <summary>
    /// Scalar types map to their own SQL columns; every other type, such as lists and nested
    /// classes, is stored as JSON text. DateOnly and TimeOnly are matched by full name.
    /// </summary>
    private static bool IsSimpleType(Type type)
    {
        type = Nullable.GetUnderlyingType(type) ?? type;
        return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) || type == typeof(DateTime) || type == typeof(DateTimeOffset) || type == typeof(Guid) || type.FullName == "System.DateOnly" || type.FullName == "System.TimeOnly";
    }

    /// <summary>
    /// Parameter types mirror the column types from GetSqlDefinition; text, DateOnly, TimeOnly and
    /// JSON values all go as NVarChar.
    /// </summary>
    private static SqlDbType GetSqlDbType(Type type)
    {
        type = Nullable.GetUnderlyingType(type) ?? type;

        if (type == typeof(int) || type.IsEnum) return SqlDbType.Int;
        if (type == typeof(long)) return SqlDbType.BigInt;
        if (type == typeof(short)) return SqlDbType.SmallInt;
        if (type == typeof(byte)) return SqlDbType.TinyInt;
        if (type == typeof(bool)) return SqlDbType.Bit;
        if (type == typeof(decimal)) return SqlDbType.Decimal;
        if (type == typeof(double)) return SqlDbType.Float;
        if (type == typeof(float)) return SqlDbType.Real;
        if (type == typeof(DateTime)) return SqlDbType.DateTime2;
        if (type == typeof(DateTimeOffset)) return SqlDbType.DateTimeOffset;
        if (type == typeof(Guid)) return SqlDbType.UniqueIdentifier;
        return SqlDbType.NVarChar;
    }

    /// <summary>
    /// Column type for a property. Example: a decimal becomes DECIMAL(18,4), so 1.23456 is stored
    /// with four decimals, and enums become INT by their numeric value. Non-scalar types and
    /// scalars with no entry here fall to NVARCHAR(MAX).
    /// </summary>
    private static string GetSqlDefinition(Type type)
    {
        type = Nullable.GetUnderlyingType(type) ?? type;

        if (!IsSimpleType(type)) return "NVARCHAR(MAX)";
        if (type == typeof(int) || type.IsEnum) return "INT";
        if (type == typeof(long)) return "BIGINT";
        if (type == typeof(short)) return "SMALLINT";
        if (type == typeof(byte)) return "TINYINT";
        if (type == typeof(bool)) return "BIT";
        if (type == typeof(decimal)) return "DECIMAL(18,4)";
        if (type == typeof(double)) return "FLOAT";
        if (type == typeof(float)) return "REAL";
        if (type == typeof(DateTime)) return "DATETIME2(0)";
        if (type == typeof(DateTimeOffset)) return "DATETIMEOFFSET(0)";
        if (type == typeof(Guid)) return "UNIQUEIDENTIFIER";
        return "NVARCHAR(MAX)";
    }

    /// <summary>
    /// The DataTable column type must accept what ConvertValueForDb returns: int for enums, text
    /// for DateOnly, TimeOnly and JSON, and the type itself for other scalars.
    /// </summary>
    private static Type GetDataTableColumnType(Type type)
    {
        type = Nullable.GetUnderlyingType(type) ?? type;

        if (!IsSimpleType(type)) return typeof(string);
        if (type.IsEnum) return typeof(int);
        if (type.FullName is "System.DateOnly" or "System.TimeOnly") return typeof(string);
        if (type == typeof(Guid)) return typeof(Guid);
        if (type == typeof(DateTimeOffset)) return typeof(DateTimeOffset);
        return type;
    }

    /// <summary>
    /// Examples: null gives DBNull, a list gives its indented JSON text, an enum gives its int
    /// value, a DateOnly gives its ISO "O" text, and other scalars pass through unchanged.
    /// </summary>
    private static object ConvertValueForDb(object? value, Type propertyType)
    {
        if (value is null)
        {
            return DBNull.Value;
        }

        var type = Nullable.GetUnderlyingType(propertyType) ?? propertyType;

        if (!IsSimpleType(type))
        {
            return JsonSerializer.Serialize(value, JsonOptions);
        }

        if (type.IsEnum)
        {
            return Convert.ToInt32(value, CultureInfo.InvariantCulture);
        }

        if (type.FullName is "System.DateOnly" or "System.TimeOnly")
        {
            return (value as IFormattable)?.ToString("O", CultureInfo.InvariantCulture) ?? value.ToString() ?? string.Empty;
        }

        return value;
    }

    /// <summary>
    /// Text from JSON columns is parsed into a JsonElement, so re-serializing the row dictionary
    /// embeds the structure instead of a quoted string. Blank or unparsable text gives null, and
    /// that property keeps its default.
    /// </summary>
    private static object? ConvertDbValueForJson(object value, Type propertyType)
    {
        if (value == DBNull.Value)
        {
            return null;
        }

        var type = Nullable.GetUnderlyingType(propertyType) ?? propertyType;

        if (!IsSimpleType(type))
        {
            var json = Convert.ToString(value, CultureInfo.InvariantCulture);
            if (string.IsNullOrWhiteSpace(json))
                return null;

            try
            {
                return JsonSerializer.Deserialize<JsonElement>(json, (JsonSerializerOptions?)null);
            }
            catch
            {
                return null;
            }
        }

        if (type == typeof(DateTime) && value is DateTime dt) return dt;
        if (type == typeof(DateTimeOffset) && value is DateTimeOffset dto) return dto;
        if (type == typeof(Guid) && value is Guid guid) return guid;

        return value;
    }

    /// <summary>
    /// Linear, case-insensitive scan over the reader's columns; a property with no column is
    /// skipped on load.
    /// </summary>
    private static bool HasColumn(IDataRecord reader, string columnName)
    {
        for (var i = 0; i < reader.FieldCount; i++)
        {
            if (string.Equals(reader.GetName(i), columnName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Files sit directly in the data folder under their logical file name.
    /// </summary>
    private string GetFilePath(string fileName)
    {
        return Path.Combine(_dataFolder, fileName);
    }
}

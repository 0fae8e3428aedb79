/*
 * Posts a device id and an activation code as form fields and turns the JSON reply into an
 * ApiActivationResult. ValidateSerialAsync rejects replies in a fixed order: an empty body, a root
 * that is not an object, a failed HTTP status, ok=false, and a status of 404 in the body. After
 * that it reads the activation type, expiry, modules, connection password and backup interval
 * through lenient private readers that accept strings, numbers or booleans for the same field. A
 * reply with an expiry date, or with type "expiry", gives activation state 2, and any other
 * accepted reply gives state 1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Peltalix.Desktop.Services
{
    public sealed class ActivationApiService
    {
        private const string Endpoint = "https://activation.example/api/activate.php";

        /// <summary>
        /// There is no try/catch, so network errors, cancellation and bodies that are not JSON
        /// (JsonDocument.Parse throws) reach the caller as exceptions rather than as Invalid
        /// results.
        /// </summary>
        public async Task<ApiActivationResult> ValidateSerialAsync(string deviceId, string serial, CancellationToken cancellationToken = default)
        {
            using var client = new HttpClient();
            using var content = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["device_id"] = deviceId,
                ["activation_code"] = serial,
            });

            using var response = await client.PostAsync(Endpoint, content, cancellationToken);
            var json = await response.Content.ReadAsStringAsync(cancellationToken);
            // The body is read before the status is checked so that error replies can still supply
            // a message.
            if (string.IsNullOrWhiteSpace(json))
                return ApiActivationResult.Invalid("empty");

            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;

            // For example, a root that is a JSON array or string returns "invalid".
            if (root.ValueKind != JsonValueKind.Object)
                return ApiActivationResult.Invalid("invalid");

            if (!response.IsSuccessStatusCode)
            {
                var reason = ReadString(root, "message")
                    ?? ReadString(root, "msg")
                    ?? "invalid";
                return ApiActivationResult.Invalid(reason);
            }

            // Only an "ok" that is present and reads as false rejects the reply; a missing or
            // unreadable "ok" lets the checks continue.
            if (TryReadBool(root, "ok", out var ok) && !ok)
            {
                var reason = ReadString(root, "message")
                    ?? ReadString(root, "msg")
                    ?? "invalid";
                return ApiActivationResult.Invalid(reason);
            }

            // This catches a 404 reported inside the body of a successful HTTP reply, and only
            // "msg" is consulted here, unlike the two checks above.
            if (TryReadInt(root, "status", out var statusValue) && statusValue == 404)
            {
                var reason = ReadString(root, "msg") ?? "invalid";
                return ApiActivationResult.Invalid(reason);
            }

            var activationType = ReadString(root, "activation_type")
                ?? ReadString(root, "type")
                ?? string.Empty;
            var expiryUtc = TryExtractExpiry(root);
            var modules = TryExtractModules(root);
            var connectionPassword = ReadString(root, "connection_password") ?? string.Empty;

            // A missing, non-integer, zero or negative value falls back to 288; for example, -5
            // becomes 288, the same default Invalid uses.
            if (!TryReadInt(root, "backup_interval_hours", out var hours) || hours <= 0)
                hours = 288;

            // An expiry date alone is enough to give state 2, even when the type says something
            // else; the type comparison ignores case.
            if (string.Equals(activationType, "expiry", StringComparison.OrdinalIgnoreCase) || expiryUtc.HasValue)
            {
                return ApiActivationResult.Success(2, expiryUtc, modules, connectionPassword, hours);
            }

            return ApiActivationResult.Success(1, null, modules, connectionPassword, hours);
        }

        /// <summary>
        /// Tries each name in order and returns the first value that parses, skipping blank or
        /// unparseable ones; only the date part is kept and it is marked as UTC.
        /// </summary>
        private static DateTime? TryExtractExpiry(JsonElement root)
        {
            var names = new[] { "expiry_date", "expire_date", "expiration_date", "end_date", "date_end", "expires_at", "expiry", "endDate", "expireDate" };
            foreach (var name in names)
            {
                var raw = ReadString(root, name);
                if (string.IsNullOrWhiteSpace(raw))
                    continue;

                if (DateTime.TryParse(raw, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out var parsed))
                    return DateTime.SpecifyKind(parsed.Date, DateTimeKind.Utc);
            }

            return null;
        }

        /// <summary>
        /// Accepts either a JSON array or a string that holds a JSON array; any other shape, or a
        /// missing property, gives an empty list.
        /// </summary>
        private static List<string> TryExtractModules(JsonElement root)
        {
            var modules = new List<string>();
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("modules", out var element))
                return modules;

            if (element.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in element.EnumerateArray())
                {
                    // Non-string items keep their raw JSON text, so 5 becomes "5".
                    var value = item.ValueKind == JsonValueKind.String ? item.GetString() : item.ToString();
                    if (!string.IsNullOrWhiteSpace(value))
                        modules.Add(value.Trim());
                }
            }
            else if (element.ValueKind == JsonValueKind.String)
            {
                // If the nested text is malformed, the exception is swallowed and the list stays
                // empty.
                try
                {
                    using var nested = JsonDocument.Parse(element.GetString() ?? "[]");
                    if (nested.RootElement.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var item in nested.RootElement.EnumerateArray())
                        {
                            var value = item.ValueKind == JsonValueKind.String ? item.GetString() : item.ToString();
                            if (!string.IsNullOrWhiteSpace(value))
                                modules.Add(value.Trim());
                        }
                    }
                }
                catch
                {
                }
            }

            // Entries are trimmed and blanks dropped, and duplicates are removed ignoring case, so
            // "Sales" and " sales " yield one entry.
            return modules.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Returns null only when the root is not an object or the property is absent; objects and
        /// arrays come back as raw JSON text, and a JSON null gives an empty string, which ends a
        /// ?? fallback chain.
        /// </summary>
        private static string? ReadString(JsonElement root, string propertyName)
        {
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty(propertyName, out var element))
                return null;

            return element.ValueKind switch
            {
                JsonValueKind.String => element.GetString(),
                JsonValueKind.Number => element.ToString(),
                JsonValueKind.True => "true",
                JsonValueKind.False => "false",
                _ => element.ToString(),
            };
        }

        /// <summary>
        /// A number must be integral and fit in Int32 (12.5 fails), and a string is parsed with
        /// int.TryParse under the current culture; on failure, value is 0.
        /// </summary>
        private static bool TryReadInt(JsonElement root, string propertyName, out int value)
        {
            value = 0;
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty(propertyName, out var element))
                return false;

            if (element.ValueKind == JsonValueKind.Number)
                return element.TryGetInt32(out value);

            if (element.ValueKind == JsonValueKind.String)
                return int.TryParse(element.GetString(), out value);

            return false;
        }

        /// <summary>
        /// Accepts JSON true or false, an integer where nonzero means true, or a string that
        /// bool.TryParse accepts such as "True"; the string "1" is rejected.
        /// </summary>
        private static bool TryReadBool(JsonElement root, string propertyName, out bool value)
        {
            value = false;
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty(propertyName, out var element))
                return false;

            if (element.ValueKind == JsonValueKind.True)
            {
                value = true;
                return true;
            }

            if (element.ValueKind == JsonValueKind.False)
            {
                value = false;
                return true;
            }

            if (element.ValueKind == JsonValueKind.Number && element.TryGetInt32(out var number))
            {
                value = number != 0;
                return true;
            }

            if (element.ValueKind == JsonValueKind.String && bool.TryParse(element.GetString(), out var parsed))
            {
                value = parsed;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Invalid fills state 0, no expiry, an empty module list, an empty password and 288 hours,
        /// so callers can read every field without null checks; Message is empty on success.
        /// </summary>
        public readonly record struct ApiActivationResult(
            bool Succeeded,
            int ActivationState,
            DateTime? ExpiryUtc,
            IReadOnlyList<string> Modules,
            string ConnectionPassword,
            int BackupIntervalHours,
            string Message)
        {
            public static ApiActivationResult Success(int activationState, DateTime? expiryUtc, IReadOnlyList<string> modules, string connectionPassword, int backupIntervalHours)
                => new ApiActivationResult(true, activationState, expiryUtc, modules, connectionPassword, backupIntervalHours, string.Empty);

            public static ApiActivationResult Invalid(string message)
                => new ApiActivationResult(false, 0, null, Array.Empty<string>(), string.Empty, 288, message);
        }
    }
}

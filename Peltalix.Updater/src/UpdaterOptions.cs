/*
 * Holds the updater's command-line settings. Parse builds them from name-value pairs such as --zip
 * followed by a path, leaving any missing value empty and the process id at 0.
 */
using System;

namespace Peltalix.Updater;

public sealed class UpdaterOptions
{
    public string ZipPath { get; init; } = string.Empty;
    public string AppDirectory { get; init; } = string.Empty;
    public string ExePath { get; init; } = string.Empty;
    public string Version { get; init; } = string.Empty;
    public int ProcessId { get; init; }

    public static UpdaterOptions Parse(string[] args)
    {
        string Get(string name)
        {
            // Stops one short of the end, so a name given as the last argument, with no value
            // after it, counts as missing.
            for (var i = 0; i < args.Length - 1; i++)
            {
                if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase))
                    return args[i + 1];
            }

            return string.Empty;
        }

        var pidText = Get("--pid");

        return new UpdaterOptions
        {
            ProcessId = int.TryParse(pidText, out var pid) ? pid : 0,
            ZipPath = Get("--zip"),
            AppDirectory = Get("--app"),
            ExePath = Get("--exe"),
            Version = Get("--version")
        };
    }
}

using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace Peltalix.Desktop.Services
{
    /// <summary>
    /// The device ID shown for activation: a hash of the machine's Windows installation id (the
    /// MachineGuid value), falling back to the machine name, so it stays the same across starts.
    /// </summary>
    public sealed class HardwareIdService
    {
        public string GetHardwareId()
        {
            var source = ReadMachineGuid();
            if (string.IsNullOrWhiteSpace(source))
                source = Environment.MachineName;

            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(source.Trim().ToUpperInvariant()));
            var hex = Convert.ToHexString(hash, 0, 8);
            return string.Join("-", hex[..4], hex[4..8], hex[8..12], hex[12..16]);
        }

        private static string ReadMachineGuid()
        {
            try
            {
                if (!OperatingSystem.IsWindows())
                    return string.Empty;

                using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                return key?.GetValue("MachineGuid")?.ToString() ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }
    }
}

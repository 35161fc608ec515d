using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Selmelia.Utilities
{
    /// <summary>
    /// Identifies this machine for licence binding and reports. Ids are SHA-256 hashes (32 upper
    /// hex characters) of machine properties, so no raw hardware data leaves the machine.
    /// </summary>
    public static class MachineIdentifier
    {
        /// <summary>
        /// The current id: the OS installation id together with the machine name.
        /// </summary>
        public static string GetMachineId()
        {
            return HashId("MID2", GetOsInstallationId(), Environment.MachineName);
        }

        /// <summary>
        /// The current id first, then the ids built from each property alone, so a licence still
        /// matches when one of the properties has changed.
        /// </summary>
        public static string[] GetAllMachineIds()
        {
            return new[]
                {
                    GetMachineId(),
                    HashId("MID2", GetOsInstallationId()),
                    HashId("MID2", Environment.MachineName)
                }
                .Distinct(StringComparer.Ordinal)
                .ToArray();
        }

        /// <summary>
        /// The id of the earlier scheme: machine name and user name.
        /// </summary>
        public static string GetLegacyMachineId()
        {
            return HashId("MID1", Environment.MachineName, Environment.UserName);
        }

        public static string[] GetLegacyCompatibilityMachineIds()
        {
            return new[]
                {
                    GetLegacyMachineId(),
                    HashId("MID1", Environment.MachineName)
                }
                .Distinct(StringComparer.Ordinal)
                .ToArray();
        }

        private static string GetOsInstallationId()
        {
            try
            {
                if (OperatingSystem.IsWindows())
                {
                    using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                    return key?.GetValue("MachineGuid") as string ?? string.Empty;
                }

                if (File.Exists("/etc/machine-id"))
                {
                    return File.ReadAllText("/etc/machine-id").Trim();
                }
            }
            catch (Exception)
            {
                // An unreadable source leaves that part of the id empty.
            }

            return string.Empty;
        }

        private static string HashId(string scheme, params string[] parts)
        {
            var text = scheme + "|" + string.Join("|", parts.Select(p => p ?? string.Empty));
            byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(text));
            return Convert.ToHexString(hash, 0, 16);
        }
    }
}

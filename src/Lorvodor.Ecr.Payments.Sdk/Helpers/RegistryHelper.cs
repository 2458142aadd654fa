using System;
using Microsoft.Win32;

namespace Lorvodor.Ecr.Payments.Sdk.Helpers
{
    /// <summary>
    ///     Registry Utils for ESC application
    /// </summary>
    public static class RegistryHelper
    {
        /// <summary>EcrSequenceNumber version ECR PIS storno number</summary>
        private const string EcrSequenceNumber = "EcrSequenceNumber";

        /// <summary>The registry path</summary>
        private const string RegistryPath = "SOFTWARE\\Elsania\\Esc\\";

        /// <summary>PbzEcrSequenceNumber version PBZ preauth confirmation/VOID number</summary>
        private const string PbzEcrSequenceNumber = "PbzEcrSequenceNumber";

        /// <summary>ESC Version key</summary>
        private const string VersionClient = "VersionClient";

        #region Public methods

        /// <summary>
        ///     Gets the Ecr sequence number key.
        /// </summary>
        public static int? GetEcrSequenceNumber(string ecrTid)
        {
            // The value name carries the terminal id, so each terminal keeps its own counter, e.g.
            // EcrSequenceNumber_T1 for "T1".
            return ReadRegistryKey($"{EcrSequenceNumber}_{ecrTid}").TryToInteger();
        }

        /// <summary>
        ///     Writes the ECR sequence number key.
        /// </summary>
        /// <param name="number">The number.</param>
        public static bool WriteEcrSequenceNumber(int number, string ecrTid)
        {
            // Written as a string because ReadRegistryKey returns only string values; the name
            // must match the one built in GetEcrSequenceNumber.
            return WriteRegistryKey($"{EcrSequenceNumber}_{ecrTid}", number.ToString());
        }

        /// <summary>
        ///     Gets the esc client version
        /// </summary>
        public static string GetClientVersion()
        {
            return ReadRegistryKey(VersionClient);
        }

        /// <summary>
        ///     Read string value from registry
        /// </summary>
        public static string ReadRegistryKey(string key, string prefixPath = RegistryPath)
        {
            // A missing path gives null here, and a value stored under a non-string registry type
            // also reads as null, not as an error.
            var registrySubKeys = Registry.LocalMachine.OpenSubKey(prefixPath);
            return registrySubKeys?.GetValue(key) as string;
        }

        /// <summary>
        ///     Write or update registry key
        /// </summary>
        /// <param name="key">Registry Key</param>
        /// <param name="value">Value to write</param>
        public static bool WriteRegistryKey(string key, string value, string prefixPath = RegistryPath)
        {
            // The path is only opened, never created, so a missing key returns false; a null value
            // is stored as an empty string.
            var registrySubKeys = Registry.LocalMachine.OpenSubKey(prefixPath, true);
            if (registrySubKeys != null)
            {
                registrySubKeys.SetValue(key, value ?? string.Empty);
                return true;
            }

            return false;
        }

        public static int? GetPbzEcrSequenceNumber(string EcrTid)
        {
            // This counter is kept apart from the EcrSequenceNumber one under its own name prefix,
            // again per terminal id.
            return ReadRegistryKey($"{PbzEcrSequenceNumber}_{EcrTid}").TryToInteger();
        }


        public static bool WritePbzEcrSequenceNumber(int number, string EcrTid)
        {
            return WriteRegistryKey($"{PbzEcrSequenceNumber}_{EcrTid}", number.ToString());
        }

        #endregion
    }
}

/*
 * Reports the assembly version that App compares with the update feed, and a SHA-256 fingerprint
 * of the running program's file.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;

namespace ElriZa.Helpers
{
    public static class AppVersion
    {
        public static string GetVersion()
        {
            return Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        /// <summary>
        /// SHA-256 файла запущенной программы в шестнадцатеричном виде
        /// </summary>
        public static string GetSHA256Program()
        {
            // GetEntryAssembly can be null when the code is not started from a managed executable,
            // so the executing assembly is used instead.
            var path = (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).Location;

            using var sha256 = SHA256.Create();
            using var stream = File.OpenRead(path);

            // Each byte becomes two hex digits; for example, 0xAB, 0x01 gives "AB-01", which
            // becomes "ab01". The 32-byte hash gives 64 characters.
            return BitConverter.ToString(sha256.ComputeHash(stream)).Replace("-", string.Empty).ToLowerInvariant();
        }
    }
}

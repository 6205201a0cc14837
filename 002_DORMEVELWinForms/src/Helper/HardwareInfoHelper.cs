/*
 * Builds a per-machine agent id from hardware identifiers. It reads BIOS, baseboard, CPU and disk
 * values through WMI, adds the first usable MAC address and the machine name, joins them with '|'
 * and hashes the result. Any lookup that fails or finds nothing adds an empty string, so an id is
 * still produced.
 */
using System;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;

namespace DORMEVEL.WinForms.Helper
{
    public static class HardwareInfoHelper
    {
        public static string GetBiosSerial()
        {
            return QueryWmi("Win32_BIOS", "SerialNumber");
        }

        public static string GetCpuId()
        {
            return QueryWmi("Win32_Processor", "ProcessorId");
        }

        public static string GetDiskSerial()
        {
            return QueryWmi("Win32_PhysicalMedia", "SerialNumber");
        }

        public static string GetBaseBoardSerial()
        {
            return QueryWmi("Win32_BaseBoard", "SerialNumber");
        }

        public static string GetMacAddress()
        {
            try
            {
                // Takes the first interface that is up, is not loopback and has a 6-byte address.
                // It returns that address as 12 hex digits with no separators, or "" if there is
                // none or an error occurs.
                return NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == OperationalStatus.Up
                             && n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                             && n.GetPhysicalAddress().GetAddressBytes().Length == 6)
                    .Select(n => n.GetPhysicalAddress().ToString())
                    .FirstOrDefault() ?? "";
            }
            catch { return ""; }
        }

        public static string GenerateAgentId()
        {
            var components = new[]
            {
                GetBiosSerial(),
                GetBaseBoardSerial(),
                GetCpuId(),
                GetDiskSerial(),
                GetMacAddress(),
                Environment.MachineName
            };

            // Order and separator are part of the id, and empty parts keep their place. For
            // example, a missing disk serial gives "bios|board|cpu||mac|name". Changing either the
            // order or the separator changes every machine's id.
            string raw = string.Join("|", components);
            return ComputeSha256(raw);
        }

        private static string QueryWmi(string className, string property)
        {
            try
            {
                using var searcher = new ManagementObjectSearcher($"SELECT {property} FROM {className}");
                foreach (ManagementObject obj in searcher.Get())
                {
                    var val = obj[property]?.ToString()?.Trim();
                    // Skips blank and placeholder values, compared in lower case. For example,
                    // "Default string" is rejected and the next instance is tried.
                    if (!string.IsNullOrEmpty(val) && !val.ToLower().Contains("to be filled") && !val.ToLower().Contains("default"))
                        return val;
                }
            }
            catch { }
            return "";
        }

        private static string ComputeSha256(string input)
        {
            using var sha256 = SHA256.Create();
            byte[] hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(input));
            // BitConverter gives "AB-CD-…", so removing the dashes leaves 64 uppercase hex
            // characters.
            return BitConverter.ToString(hash).Replace("-", "");
        }
    }
}

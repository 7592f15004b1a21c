/*
 * Collects machine facts for licence data: a local IPv4 address, the running assembly version, and
 * registry values for processor, domain and browser version. It also computes a SHA-256
 * fingerprint over machine identifiers. The registry readers use Microsoft.Win32.Registry with
 * Windows key paths.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace Gartetix.GartetixX.Tools
{
    public static class SystemTools
    {
        public static string GetLocalIPAddress()
        {
            // Takes the first non-loopback IPv4 unicast address in interface order, including
            // interfaces that are down. Returns null when there is none.
            return NetworkInterface.GetAllNetworkInterfaces()
                .SelectMany(s => s.GetIPProperties().UnicastAddresses)
                .Select(s => s.Address)
                .FirstOrDefault(s => s.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(s))?.ToString();
        }

        public static Version GetRunningVersion()
        {
            // The entry assembly can be null, for example when called from unmanaged code, so the
            // executing assembly is the fallback.
            return (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version;
        }

        public static string GetProcessorName()
        {
            return ReadRegistryValue(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString");
        }

        public static string GetWorkGroup()
        {
            return ReadRegistryValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "Domain");
        }

        public static string GetIEVersion()
        {
            return ReadRegistryValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Internet Explorer", "svcVersion");
        }

        private static string ReadRegistryValue(string aKeyName, string aValueName)
        {
            // GetValue returns string.Empty when the value is missing and null when the key is
            // missing. Convert.ToString turns null into an empty string.
            return Convert.ToString(Registry.GetValue(aKeyName, aValueName, string.Empty));
        }
    }

    public static class FingerPrint
    {
        /// <summary>Stabiler Hash der Kennungen dieses Rechners.</summary>
        public static string Value()
        {
            // The fields are joined with '|', so changing any of them changes the hash; a new OS
            // version string after an update is enough.
            var lIdentifiers = string.Join("|", Environment.MachineName, Environment.ProcessorCount, Environment.Is64BitOperatingSystem, Environment.OSVersion, SystemTools.GetProcessorName());
            using (var lSha = SHA256.Create())
            {
                // BitConverter writes pairs such as AB-01; removing the dashes leaves 64 uppercase
                // hex digits.
                return BitConverter.ToString(lSha.ComputeHash(Encoding.UTF8.GetBytes(lIdentifiers))).Replace("-", string.Empty);
            }
        }
    }
}

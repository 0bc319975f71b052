// Plain stand-in for the Crestron control processor's SDK (Crestron.SimplSharp), which exists only on
// the processor. It holds only the members that SOLNOTEC calls, so the library builds and runs here.
using System;
using System.Linq;
using System.Net.NetworkInformation;

namespace Crestron.SimplSharp
{
    /// <summary>
    /// The processor's error log; here each line goes to standard error.
    /// </summary>
    public static class ErrorLog
    {
        public static void Warn(string message)
        {
            Console.Error.WriteLine("Warning: " + message);
        }

        public static void Exception(string message, Exception ex)
        {
            Console.Error.WriteLine("Exception: " + message + ": " + ex);
        }
    }

    public static class CrestronEthernetHelper
    {
        public enum ETHERNET_PARAMETER_TO_GET
        {
            GET_MAC_ADDRESS,
        }

        /// <summary>
        /// The MAC address of this machine's adapter number adapter (loopback left out), as six hex
        /// pairs joined by dots; empty where there is none.
        /// </summary>
        public static string GetEthernetParameter(ETHERNET_PARAMETER_TO_GET parameter, short adapter)
        {
            var macs = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(n => n.GetPhysicalAddress().GetAddressBytes())
                .Where(b => b.Length == 6)
                .ToList();
            if (adapter < 0 || adapter >= macs.Count)
            {
                return string.Empty;
            }
            return string.Join(".", macs[adapter].Select(b => b.ToString("x2")));
        }
    }
}

namespace Crestron.SimplSharp.CrestronIO
{
    public static class Directory
    {
        /// <summary>
        /// The processor's file-system root: the folder named by CRESTRON_ROOT, else "/".
        /// </summary>
        public static string GetApplicationRootDirectory()
        {
            string root = Environment.GetEnvironmentVariable("CRESTRON_ROOT");
            return string.IsNullOrEmpty(root) ? "/" : root;
        }
    }
}

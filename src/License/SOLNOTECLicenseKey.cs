/*
 * Derives license key strings from a name and the controller's MAC address. MAC returns the
 * uppercase MAC of adapter 0, or empty on failure. getKey hashes the name with the MAC as salt,
 * then formats the hex digest as dash-separated groups.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Crestron.SimplSharp;

namespace SOLNOTEC.License
{
    public static class SOLNOTECLicenseKey
    {
        public static Action<string> onConsole;
        public static Action<string, Exception> onException;

        public static string MAC()
        {
            onConsole?.Invoke("SOLNOTECLicense.MAC");
            try { return CrestronEthernetHelper.GetEthernetParameter(CrestronEthernetHelper.ETHERNET_PARAMETER_TO_GET.GET_MAC_ADDRESS, 0).ToUpper(); }
            catch (Exception ex) { onException?.Invoke("SOLNOTECLicense.MAC: exception", ex); return string.Empty; }
        }

        public static string getKey(string dll, string mac)
        {
            onConsole?.Invoke($"SOLNOTECLicense.getKey({dll})");
            // Errors are reported and give an empty key instead of an exception.
            try { return getDigest(getDigest(dll, mac)); }
            catch (Exception ex) { onException?.Invoke("SOLNOTECLicense.getKey: exception", ex); }
            return string.Empty;
        }

        private static string getDigest(string text, string salt)
        {
            onConsole?.Invoke($"SOLNOTECLicense.getDigest(two,{text})");
            // Both parts are uppercased around a fixed word, encoded as UTF-16 little-endian,
            // hashed with MD5 and written as 32 lowercase hex characters.
            string source = text.ToUpper() + "Radiant" + salt.ToUpper();
            var encoder = Encoding.Unicode.GetEncoder();
            byte[] bytes = new byte[source.Length * 2];
            encoder.GetBytes(source.ToCharArray(), 0, source.Length, bytes, 0, true);

            using (var md5 = new MD5CryptoServiceProvider())
            {
                byte[] hash = md5.ComputeHash(bytes);
                var builder = new StringBuilder();
                foreach (byte b in hash)
                    builder.Append(b.ToString("x2"));
                return builder.ToString();
            }
        }

        /// <summary>
        /// Takes the first 28 characters in seven groups of four joined by dashes, e.g.
        /// "0123456789abcdef0123456789abcdef" gives "0123-4567-89ab-cdef-0123-4567-89ab"; the input
        /// needs at least 28 characters.
        /// </summary>
        private static string getDigest(string text)
        {
            onConsole?.Invoke("SOLNOTECLicense.getDigest(one)");
            var builder = new StringBuilder();
            for (int i = 0; i < 28; i += 4)
            {
                int j = 0;
                for (j = i; j < 4 + i; j++)
                    builder.Append(text[j]);
                if (j == 28)
                    break;
                builder.Append('-');
            }
            return builder.ToString();
        }
    }
}

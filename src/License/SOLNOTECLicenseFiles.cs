/*
 * Static helpers for the flag files that record licensing and debug state under NVRAM folders.
 * Entry names join a normalized key, a SKU and an optional id and version with '~', and parse
 * splits a name back into those parts; list parses every file in a folder. fileKey, fileId and
 * fileVersion limit name parts to a small set of characters and lengths. Each method that touches
 * files goes through SOLNOTECFile and reports exceptions through onException instead of throwing.
 */
using SOLNOTEC.Support;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Crestron.SimplSharp;

namespace SOLNOTEC.License
{
    public static class SOLNOTECLicenseFiles
    {
        public static Action<string> onConsole;
        public static Action<string, Exception> onException;

        public static void ensureDirs()
        {
            onConsole?.Invoke("SOLNOTECLicense.ensureDirs");
            try
            {
                SOLNOTECFile.EnsureDirectory(@"\NVRAM\libflags");
                SOLNOTECFile.EnsureDirectory(@"\NVRAM\developerflag");
                SOLNOTECFile.EnsureDirectory(@"\NVRAM\debugflags");
            }
            catch (Exception ex)
            {
                onException?.Invoke("SOLNOTECLicense.ensureDirs: exception", ex);
            }
        }

        public static void clearFolder(string folder)
        {
            onConsole?.Invoke($"SOLNOTECLicense.clearFolder({folder})");
            try
            {
                foreach (var name in SOLNOTECFile.List(folder, "*"))
                    delete(folder, name);
            }
            catch (Exception ex)
            {
                onException?.Invoke("SOLNOTECLicense.clearFolder: exception", ex);
            }
        }

        /// <summary>
        /// E.g. key "ab-12", SKU "Drv", id "x1", version "1.2" gives "AB-12~Drv~x1~1.2". With no
        /// version the id is appended alone, and with a version but no id the empty slot stays, as
        /// in "AB-12~Drv~~1.2", so parse still finds the version in the fourth part.
        /// </summary>
        public static string entryName(string sku, string key, string id = "", string version = "")
        {
            onConsole?.Invoke($"SOLNOTECLicense.entryName({sku},{id},{version})");
            var k = $"{fileKey(key)}{'~'}{sku}";
            var i = fileId(id);
            var v = fileVersion(version);

            if (v != string.Empty)
                return $"{k}{'~'}{i}{'~'}{v}";
            if (i != string.Empty)
                return $"{k}{'~'}{i}";
            return k;
        }

        /// <summary>
        /// Keeps digits and dots, up to 16 characters, e.g. "v1.2.3-beta" gives "1.2.3".
        /// </summary>
        public static string fileVersion(string version)
        {
            onConsole?.Invoke("SOLNOTECLicense.fileVersion");
            var result = string.Empty;
            foreach (var c in (version ?? string.Empty).Trim())
            {
                if (result.Length == 16)
                    break;
                if ((c >= '0' && c <= '9') || c == '.')
                    result += c;
            }
            return result;
        }

        /// <summary>
        /// Keeps ASCII letters and digits only, up to 32 characters.
        /// </summary>
        public static string fileId(string id)
        {
            onConsole?.Invoke("SOLNOTECLicense.fileId");
            var result = string.Empty;
            foreach (var c in (id ?? string.Empty).Trim())
            {
                if (result.Length == 32)
                    break;
                if ((c >= '0' && c <= '9') || (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z'))
                    result += c;
            }
            return result;
        }

        /// <summary>
        /// The key is uppercased and allowed only hex digits and '-' up to 64 characters; anything
        /// else becomes "0000-0000", e.g. "abc-12" gives "ABC-12" and "XYZ" gives "0000-0000",
        /// while an empty key stays empty.
        /// </summary>
        public static string fileKey(string key)
        {
            onConsole?.Invoke("SOLNOTECLicense.fileKey");
            var value = (key ?? string.Empty).Trim().ToUpper();
            if (value.Length > 64)
                return "0000-0000";
            foreach (var c in value)
            {
                if (c != '-' && (c < '0' || c > '9') && (c < 'A' || c > 'F'))
                    return "0000-0000";
            }
            return value;
        }

        public static string siteName(string key)
        {
            onConsole?.Invoke("SOLNOTECLicense.siteName");
            return entryName(@"C4-Op-SOLNOTEC", key);
        }

        public static void writeFlag(string folder, string name)
        {
            onConsole?.Invoke($"SOLNOTECLicense.writeFlag({folder},{name})");
            write(folder, name);
        }

        /// <summary>
        /// An existing file is left as it is; otherwise an empty file is written atomically.
        /// </summary>
        private static void write(string folder, string name)
        {
            onConsole?.Invoke($"SOLNOTECLicense.write({folder},{name})");
            try
            {
                if (SOLNOTECFile.Exists(folder, name))
                    return;
                SOLNOTECFile.WriteAtomic(folder, name, string.Empty);
            }
            catch (Exception ex)
            {
                onException?.Invoke("SOLNOTECLicense.write: exception", ex);
            }
        }

        public static void delete(string folder, string name)
        {
            onConsole?.Invoke($"SOLNOTECLicense.delete({folder},{name})");
            try
            {
                SOLNOTECFile.Delete(folder, name);
            }
            catch (Exception ex)
            {
                onException?.Invoke("SOLNOTECLicense.delete: exception", ex);
            }
        }

        /// <summary>
        /// Two to four '~' parts make an entry, read as key, SKU, id and version, e.g. "AB~Drv"
        /// gives key "AB" and SKU "Drv". Any other name is not an entry and keeps the whole name as
        /// its SKU.
        /// </summary>
        public static SkuKey parse(string name)
        {
            onConsole?.Invoke($"SOLNOTECLicense.parse({name})");
            var parts = (name ?? string.Empty).Split('~');
            var isEntry = parts.Length >= 2 && parts.Length <= 4;
            return new SkuKey
            {
                sku = isEntry ? parts[1] : (name ?? string.Empty),
                key = isEntry ? parts[0] : string.Empty,
                id = isEntry && parts.Length >= 3 ? parts[2] : string.Empty,
                version = isEntry && parts.Length == 4 ? parts[3] : string.Empty,
                isEntry = isEntry
            };
        }

        public static List<SkuKey> list(string folder)
        {
            onConsole?.Invoke($"SOLNOTECLicense.list({folder})");
            var result = new List<SkuKey>();
            try
            {
                foreach (var name in SOLNOTECFile.List(folder, "*"))
                    result.Add(parse(name));
            }
            catch (Exception ex)
            {
                onException?.Invoke("SOLNOTECLicense.list: exception", ex);
            }
            return result;
        }

        /// <summary>
        /// Looks for an embedded resource ending in the assembly name plus ".txt" and returns the
        /// first "Version = 1.2.3" style line found; empty when none matches or reading fails.
        /// </summary>
        public static string driverVersion(System.Reflection.Assembly assembly)
        {
            onConsole?.Invoke("SOLNOTECLicense.driverVersion");
            try
            {
                var suffix = assembly.GetName().Name + ".txt";
                foreach (var resource in assembly.GetManifestResourceNames())
                {
                    if (!resource.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                        continue;
                    using (var stream = assembly.GetManifestResourceStream(resource))
                    using (var reader = new StreamReader(stream))
                    {
                        var text = reader.ReadToEnd();
                        var match = Regex.Match(text, @"^Version\s*=\s*([0-9.]+)", RegexOptions.Multiline);
                        if (match.Success)
                            return match.Groups[1].Value;
                    }
                }
            }
            catch (Exception ex)
            {
                onException?.Invoke("SOLNOTECLicense.driverVersion: exception", ex);
            }
            return string.Empty;
        }

        public static bool isDevelopment()
        {
            onConsole?.Invoke("SOLNOTECLicense.isDevelopment");
            try
            {
                // Development mode is on whenever a file named flag.txt is in libflags.
                return SOLNOTECFile.Exists(@"NVRAM/libflags", "flag.txt");
            }
            catch (Exception ex)
            {
                onException?.Invoke("SOLNOTECLicense.isDevelopment: exception", ex);
            }
            return false;
        }

        /// <summary>
        /// Either a file named for the SKU or the shared "C4-Solnotec" file turns the flag on.
        /// </summary>
        public static bool flagExists(string folder, string sku)
        {
            onConsole?.Invoke($"SOLNOTECLicense.flagExists({folder},{sku})");
            try
            {
                if (SOLNOTECFile.Exists(folder, sku))
                    return true;
                if (SOLNOTECFile.Exists(folder, "C4-Solnotec"))
                    return true;
            }
            catch (Exception ex)
            {
                onException?.Invoke("SOLNOTECLicense.flagExists: exception", ex);
            }
            return false;
        }
    }
}

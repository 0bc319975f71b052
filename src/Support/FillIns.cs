/*
 * Loads optional key/value settings from a JSON file in the extensions folder, named after the
 * calling assembly plus an optional paired suffix, and serves them by key with a caller-supplied
 * fallback. The constructor does all file work once, and getParameter only reads the in-memory
 * dictionary. A missing file or a failed read leaves the dictionary empty, so every lookup returns
 * its fallback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Reflection;

using Crestron.SimplSharp;
using Newtonsoft.Json;

namespace SOLNOTEC.Support
{
    public class FillInEntry
    {
        private string _key;
        private string _value;

        public FillInEntry()
        {
        }

        public string key
        {
            get
            {
                return _key;
            }
            set
            {
                _key = value;
            }
        }

        public string value
        {
            get
            {
                return _value;
            }
            set
            {
                _value = value;
            }
        }
    }

    public class FillIns
    {
        /// <summary>
        /// Keys compare ignoring case, so keys in the file that differ only in case count as
        /// duplicates.
        /// </summary>
        private readonly Dictionary<string, string> entries = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public FillIns(Assembly sender, string paired = "")
        {
            string filePath = string.Empty;

            try
            {
                string appName = sender.GetName().Name;
                // For assembly App and paired A the file is extensions/App~A.json; with no paired
                // value it is extensions/App.json.
                string suffix = string.IsNullOrEmpty(paired) ? string.Empty : "~" + paired;
                filePath = "/user/Data/ThirdParty/SOLNOTEC/extensions/" + appName + suffix + ".json";

                if (!File.Exists(filePath))
                {
                    return;
                }

                // This local list shadows the field, which is reached as this.entries below.
                var entries = JsonConvert.DeserializeObject<List<FillInEntry>>(File.ReadAllText(filePath));
                if (entries == null)
                {
                    return;
                }

                foreach (var entry in entries)
                {
                    string key = entry?.key?.Trim();
                    if (string.IsNullOrEmpty(key))
                    {
                        continue;
                    }

                    if (this.entries.ContainsKey(key))
                    {
                        ErrorLog.Warn("while reading '" + filePath + "': duplicate key '" + key + "'; later value wins.");
                    }

                    // A later duplicate overwrites the earlier value; a null value is stored, and
                    // getParameter treats it as absent.
                    this.entries[key] = entry.value?.Trim();
                }
            }
            catch (Exception ex)
            {
                // Here entries is the field again, emptied so that a failure partway through the
                // file leaves no partial settings.
                entries.Clear();
                ErrorLog.Exception("while reading '" + filePath + "'", ex);
            }

        }

        /// <summary>
        /// Returns the configured value for the given key, or <paramref name="useInstead"/>
        /// if the key is not present (or its value is null).
        /// </summary>
        public string getParameter(string key, string useInstead = "")
        {
            if (key == null)
            {
                return useInstead;
            }

            string value;
            // The key is trimmed to match the trimmed keys the constructor stored.
            if (!entries.TryGetValue(key.Trim(), out value) || value == null)
            {
                return useInstead;
            }

            return value;
        }
    }
}

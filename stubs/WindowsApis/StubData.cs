// Stands in for Windows: the data that the stand-ins for PackageManager, WMI's StdRegProv and the
// registry's HKEY_USERS answer from, read from the JSON file named by WINSTOREAPPS_DATA
// (by default the sample-data.json built next to the program).
// {
//   "userSubkeys": [ "S-1-5-21-...", "S-1-5-21-..._Classes", ... ],
//   "packages": { "<user SID>": [ { "fullName": "...", "version": "1.2.3.4", "installLocation": "..." } ] },
//   "registry": { "<key path under HKEY_USERS>": { "<value name>": "<string value>" } }
// }
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace WindowsHostStandIn
{
    internal sealed class StubData
    {
        public List<string> userSubkeys { get; set; } = new List<string>();
        public Dictionary<string, List<StubPackage>> packages { get; set; } = new Dictionary<string, List<StubPackage>>();
        public Dictionary<string, Dictionary<string, string>> registry { get; set; } = new Dictionary<string, Dictionary<string, string>>();

        /// <summary>
        /// Read anew on every call; each stand-in object reads it once, so the next run of Main sees
        /// a changed file or variable. Without the variable the sample-data.json built next to the program is read.
        /// </summary>
        public static StubData Load()
        {
            string path = Environment.GetEnvironmentVariable("WINSTOREAPPS_DATA");
            if (string.IsNullOrEmpty(path))
                path = Path.Combine(AppContext.BaseDirectory, "sample-data.json");
            return JsonSerializer.Deserialize<StubData>(File.ReadAllText(path)) ?? new StubData();
        }

        /// <summary>
        /// Names of the keys one level below keyPath, as the registry lists them, or null when no
        /// key of that path exists. Key paths compare without regard to case.
        /// </summary>
        public string[] ChildKeys(string keyPath)
        {
            string path = keyPath.TrimEnd('\\');
            string prefix = path + "\\";
            bool exists = false;
            var children = new List<string>();
            foreach (string key in registry.Keys)
            {
                if (key.Equals(path, StringComparison.OrdinalIgnoreCase))
                    exists = true;
                else if (key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    exists = true;
                    string child = key.Substring(prefix.Length).Split('\\')[0];
                    if (!children.Contains(child, StringComparer.OrdinalIgnoreCase))
                        children.Add(child);
                }
            }
            return exists ? children.ToArray() : null;
        }

        /// <summary>
        /// The named string value of a key, or null when the key or the value is absent.
        /// </summary>
        public string StringValue(string keyPath, string valueName)
        {
            var key = registry.FirstOrDefault(k => k.Key.Equals(keyPath, StringComparison.OrdinalIgnoreCase)).Value;
            if (key == null)
                return null;
            var value = key.FirstOrDefault(v => v.Key.Equals(valueName, StringComparison.OrdinalIgnoreCase));
            return value.Key == null ? null : value.Value;
        }
    }

    internal sealed class StubPackage
    {
        public string fullName { get; set; }
        public string version { get; set; }
        public string installLocation { get; set; }
    }
}

// Stand-in for Plugin.Settings (Xam.Plugins.Settings, not served here): a real store of the values set,
// kept as key:value lines in a file under HOME, as the app's shared preferences are kept on the device.
using System;
using System.Collections.Generic;
using System.IO;

namespace Plugin.Settings.Abstractions
{
    /// <summary>
    /// Only the bool read and write are declared in this stub, while the plugin's ISettings also
    /// has overloads for other value types and members that remove, clear and check keys.
    /// </summary>
    public interface ISettings
    {
        bool GetValueOrDefault(string key, bool defaultValue, string fileName = null);
        bool AddOrUpdateValue(string key, bool value, string fileName = null);
    }
}

namespace Plugin.Settings
{
    using Plugin.Settings.Abstractions;

    public static class CrossSettings
    {
        public static ISettings Current { get; } = new FileSettings();
    }

    class FileSettings : ISettings
    {
        static string PathOf(string fileName)
        {
            string folder = Path.Combine(Environment.GetEnvironmentVariable("HOME") ?? Path.GetTempPath(), "shared_prefs");
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, (fileName ?? "settings") + ".txt");
        }

        static Dictionary<string, string> Read(string fileName)
        {
            Dictionary<string, string> values = new Dictionary<string, string>();
            string path = PathOf(fileName);
            if (File.Exists(path))
            {
                foreach (string line in File.ReadAllLines(path))
                {
                    int colon = line.IndexOf(':');
                    if (colon > 0)
                        values[line.Substring(0, colon)] = line.Substring(colon + 1);
                }
            }
            return values;
        }

        public bool GetValueOrDefault(string key, bool defaultValue, string fileName = null)
        {
            string text;
            bool value;
            if (Read(fileName).TryGetValue(key, out text) && bool.TryParse(text, out value))
                return value;
            return defaultValue;
        }

        public bool AddOrUpdateValue(string key, bool value, string fileName = null)
        {
            Dictionary<string, string> values = Read(fileName);
            values[key] = value.ToString();
            List<string> lines = new List<string>();
            foreach (KeyValuePair<string, string> pair in values)
                lines.Add(pair.Key + ":" + pair.Value);
            File.WriteAllLines(PathOf(fileName), lines);
            return true;
        }
    }
}

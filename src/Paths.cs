/*
 * Fixes where the tool keeps its files, all in one folder under the user's roaming application
 * data, and stores settings there as key=value lines. Every settings read and write goes back to
 * the file, so there is no cached state to keep in step.
 */
using System;
using System.IO;
using System.Linq;

namespace FreeDesktop
{
    static class Paths
    {
        public static readonly string AppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        public static readonly string LocalAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        public static readonly string ConfigDir = Path.Combine(AppData, "FreeDesktop");
        public static readonly string ConfigFile = Path.Combine(ConfigDir, "profiles.txt");
        public static readonly string SettingsFile = Path.Combine(ConfigDir, "settings.txt");
        public static readonly string LogFile = Path.Combine(ConfigDir, "log.txt");
    }

    static class Settings
    {
        /// <summary>
        /// Splits each line at its first '=', so "a=b=c" gives key a and value "b=c". A line with
        /// no '=' or an empty key is skipped, keys ignore case, and a later duplicate wins. A read
        /// error leaves the result empty.
        /// </summary>
        static System.Collections.Generic.Dictionary<string, string> Load()
        {
            var result = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (File.Exists(Paths.SettingsFile))
                {
                    foreach (var line in File.ReadAllLines(Paths.SettingsFile))
                    {
                        int at = line.IndexOf('=');
                        if (at > 0) result[line.Substring(0, at)] = line.Substring(at + 1);
                    }
                }
            }
            catch (Exception) { }
            return result;
        }

        public static string Get(string key, string fallback)
        {
            var all = Load();
            string value;
            return all.TryGetValue(key, out value) ? value : fallback;
        }

        /// <summary>
        /// Rewrites the whole file from a fresh Load, so other keys survive but skipped lines are
        /// dropped.
        /// </summary>
        public static void Set(string key, string value)
        {
            var all = Load();
            all[key] = value;
            Directory.CreateDirectory(Paths.ConfigDir);
            File.WriteAllLines(Paths.SettingsFile, all.Select(kv => kv.Key + "=" + kv.Value).ToArray());
        }

        public static bool Tabs
        {
            // Any stored value except "0", including a missing key, reads as on.
            get { return Get("tabs", "1") != "0"; }
            set { Set("tabs", value ? "1" : "0"); }
        }
    }
}

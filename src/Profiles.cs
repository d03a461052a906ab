/*
 * Keeps the profile list: one implicit Main profile per install plus the saved ones from the
 * shared config file, which Load reads and Save rewrites whole. On the very first run Load adopts
 * old Claude Desktop 2 folders instead. Check must approve a name before Add picks a free private
 * folder, appends the profile and saves at once. Find and ByKey match case-insensitively, so names
 * differing only in case count as one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace FreeDesktop
{
    // Profiles live in profiles.txt, one shared file for every app, one line per profile:
    //   app id <TAB> profile name <TAB> private directory
    // The “Main” profiles are never written here.
    internal static class Profiles
    {
        /// <summary>
        /// One to 32 characters, the first a letter or digit, the rest letters, digits, space,
        /// underscore or hyphen: "Work 2" passes, " Work" fails. Tabs and quotes can never appear.
        /// </summary>
        private static readonly Regex ValidName = new Regex("^[A-Za-z0-9][A-Za-z0-9 _-]{0,31}$");

        public static List<Profile> Load(List<Install> installs)
        {
            var list = new List<Profile>();
            foreach (Install i in installs)
                list.Add(new Profile { App = i.App, Name = "Main", IsMain = true });

            var found = new List<Profile>();
            if (File.Exists(Paths.ConfigFile))
            {
                foreach (string line in File.ReadAllLines(Paths.ConfigFile))
                {
                    // Two-field lines use the older layout without an app id and are read as
                    // Claude profiles. Lines with an unknown app id or an empty field are dropped,
                    // and the next Save leaves them out.
                    string[] f = line.Split('\t');
                    if (f.Length == 2 && f[0].Length > 0 && f[1].Length > 0)
                        found.Add(new Profile { App = Apps.Claude, Name = f[0], Dir = f[1] });
                    else if (f.Length == 3 && Apps.ById(f[0]) != null && f[1].Length > 0 && f[2].Length > 0)
                        found.Add(new Profile { App = Apps.ById(f[0]), Name = f[1], Dir = f[2] });
                }
            }
            else
            {
                // First run for this tool: adopt existing Claude Desktop 2 folders so nothing just vanishes.
                foreach (string d in Directory.GetDirectories(Paths.AppData, "ClaudeZwei-*"))
                {
                    // "ClaudeZwei-Work" gives "Work"; folders whose remainder breaks the name rule
                    // are left alone.
                    string n = Path.GetFileName(d).Substring("ClaudeZwei-".Length);
                    if (ValidName.IsMatch(n))
                        found.Add(new Profile { App = Apps.Claude, Name = n, Dir = d });
                }
                // The file is written even when nothing was found, so later runs take the read
                // branch and adoption happens once.
                Save(found);
            }
            // Main profiles come first, then the saved ones in file order.
            list.AddRange(found);
            return list;
        }

        public static void Save(IEnumerable<Profile> list)
        {
            Directory.CreateDirectory(Paths.ConfigDir);
            // The whole file is overwritten. Main profiles are filtered out. The name rule bars
            // tabs, so the three fields stay separable.
            File.WriteAllLines(Paths.ConfigFile,
                list.Where(p => !p.IsMain).Select(p => p.App.Id + "\t" + p.Name + "\t" + p.Dir).ToArray());
        }

        public static Profile Find(List<Profile> list, AppDef app, string name)
        {
            return list.FirstOrDefault(p => p.App == app && string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public static Profile ByKey(List<Profile> list, string key)
        {
            return list.FirstOrDefault(p => string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase));
        }

        public static string Check(List<Profile> list, AppDef app, string name)
        {
            if (!ValidName.IsMatch(name))
                return "Use 1 to 32 letters, digits, spaces, - or _, starting with a letter or digit.";
            // "Main" is reserved in any letter case for every app.
            if (string.Equals(name, "Main", StringComparison.OrdinalIgnoreCase) || Find(list, app, name) != null)
                return "A " + app.Title + " profile with this name already exists.";
            return null;
        }

        // <appdata>\<prefix><Name> for the first of a name, <appdata>\<prefix><Name>-2 and up after that.
        public static Profile Add(List<Profile> list, AppDef app, string name)
        {
            // Runs of spaces become one hyphen: "My  Work" gives "My-Work". If that folder exists or
            // a listed profile has it, "My-Work-2", "My-Work-3" and so on are tried until one is free.
            string clean = Regex.Replace(name.Trim(), "[ ]+", "-");
            string dir = Path.Combine(Paths.AppData, app.DirPrefix + clean);
            Func<string, bool> taken = d => Directory.Exists(d) || list.Any(x => x.Dir != null
                && string.Equals(Launcher.Normalize(x.Dir), Launcher.Normalize(d), StringComparison.OrdinalIgnoreCase));
            for (int n = 2; taken(dir); n++)
                dir = Path.Combine(Paths.AppData, app.DirPrefix + clean + "-" + n);
            var p = new Profile { App = app, Name = name.Trim(), Dir = dir };
            list.Add(p);
            Save(list);
            return p;
        }
    }
}

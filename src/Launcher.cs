/*
 * Locates each app's newest usable install, starts copies with their own profile folder, finds
 * which copies are running, and ends them or deletes their data. Find reads the per-user package
 * repository in the registry and falls back to classic installs under local app data; every other
 * method takes the resulting Install. Start and OpenUrl build their process through StartInfo,
 * which adds the profile folder argument and per-profile environment folders for non-main
 * profiles. Running keys each copy by app id and normalized profile folder, the same form Close
 * uses to match folders. DeleteData and DeleteFolders remove folders, retrying while files are
 * still held open.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace FreeDesktop {
    static class Launcher {
        /// <summary>
        /// Per-user registry key whose subkeys are full package names; each may carry a
        /// PackageRootFolder value pointing at the install.
        /// </summary>
        const string PackageRepo = @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages";

        /// <summary>
        /// Matches a command line holding a .js, .cjs or .mjs argument, optionally followed by a
        /// quote, at a word end; Running uses it to leave such processes out of the running copies.
        /// </summary>
        static readonly Regex NodeScript = new Regex(@"\.[cm]?js""?(\s|$)", RegexOptions.IgnoreCase);

        /// <summary>
        /// Apps without a usable install are left out, so the list can be empty.
        /// </summary>
        public static List<Install> FindAll() {
            List<Install> found = new List<Install>();
            foreach (AppDef app in Apps.All) {
                Install i = Find(app);
                if (i != null) found.Add(i);
            }
            return found;
        }

        public static Install Find(AppDef app) {
            Install best = null;
            Version bestVersion = null;
            if (app.PackageName != null) {
                using (RegistryKey repo = Registry.CurrentUser.OpenSubKey(PackageRepo)) {
                    if (repo != null) {
                        foreach (string key in repo.GetSubKeyNames()) {
                            string[] parts = key.Split('_');           /* name_version_arch_resource_publisher */
                            if (parts.Length != 5) continue;
                            if (!string.Equals(parts[0], app.PackageName, StringComparison.OrdinalIgnoreCase)) continue;
                            Version v;
                            if (!Version.TryParse(parts[1], out v)) continue;
                            string root = null;
                            using (RegistryKey k = repo.OpenSubKey(key)) {
                                if (k != null) root = k.GetValue("PackageRootFolder") as string;
                            }
                            // Without a recorded root the default package folder under Program
                            // Files is assumed; the File.Exists check below still drops the key if
                            // that path holds no executable.
                            if (string.IsNullOrEmpty(root))
                                root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                                                    "WindowsApps", key);
                            string exe = Path.Combine(root, app.PackageExe);
                            if (!File.Exists(exe)) continue;
                            // Only a strictly higher version replaces the current best, so among
                            // equal versions the first key listed wins.
                            if (bestVersion == null || v > bestVersion) {
                                bestVersion = v;
                                best = new Install { App = app, Exe = exe, Root = root, FamilyName = parts[0] + "_" + parts[4] };
                            }
                        }
                    }
                }
            }
            if (best != null) return best;

            // Classic paths are tried in the order listed, and their FamilyName stays null, which
            // the rest of the code uses to tell them from Store installs.
            foreach (string rel in app.ClassicExes) {
                string exe = Path.Combine(Paths.LocalAppData, rel);
                if (File.Exists(exe)) return new Install { App = app, Exe = exe, Root = Path.GetDirectoryName(exe), FamilyName = null };
            }
            return null;
        }

        /// <summary>
        /// The main profile starts the usual way, with no profile folder argument: Store installs
        /// through their app id via explorer, classic ones directly.
        /// </summary>
        public static void Start(Install c, Profile p) {
            if (p.IsMain) {
                if (c.FamilyName != null)
                    Process.Start("explorer.exe", "shell:AppsFolder\\" + c.FamilyName + "!" + c.App.PackageAppId);
                else
                    Process.Start(c.Exe);
                return;
            }
            Directory.CreateDirectory(p.Dir);
            // On Store installs of apps that need it, an empty marker file named after the
            // lowercased family name is created in the profile's LocalCache copy; an existing
            // marker is left as it is.
            if (c.App.NeedsMarker && c.FamilyName != null) {
                string shadow = PackageCopy(c, p.Dir);
                string marker = Path.Combine(shadow, ".user-data-back." + c.FamilyName.ToLowerInvariant());
                if (!File.Exists(marker)) {
                    Directory.CreateDirectory(shadow);
                    File.WriteAllBytes(marker, new byte[0]);
                }
            }
            Process.Start(StartInfo(c, p, ""));
        }

        public static void OpenUrl(Install c, Profile p, string url) {
            // Quotes in the URL are percent-encoded so it stays one quoted argument; a null URL
            // gives an empty quoted argument.
            string quoted = url == null ? null : url.Replace("\"", "%22");
            Process.Start(StartInfo(c, p, "\"" + quoted + "\""));
        }

        static ProcessStartInfo StartInfo(Install c, Profile p, string extra) {
            // Non-main profiles get a quoted --user-data-dir argument ahead of any extra text;
            // Trim drops the trailing space when extra is empty.
            string args = p.IsMain ? extra : ("--user-data-dir=\"" + p.Dir + "\" " + extra).Trim();
            ProcessStartInfo psi = new ProcessStartInfo(c.Exe, args);
            // UseShellExecute must be false for the environment changes below to reach the child
            // process.
            psi.UseShellExecute = false;
            psi.WorkingDirectory = Path.GetDirectoryName(c.Exe);
            // These variables are removed so any value inherited from this process's environment
            // is not passed on to the app.
            psi.EnvironmentVariables.Remove("ELECTRON_RUN_AS_NODE");
            psi.EnvironmentVariables.Remove("CHROME_CRASHPAD_PIPE_NAME");
            UseProfileFolders(c, p, psi);
            return psi;
        }

        /// <summary>
        /// Only non-main profiles get their own folders: codex-home for apps flagged OwnCodexHome,
        /// and data, config, state and cache folders for the XDG variables; each folder is created
        /// before its variable points at it.
        /// </summary>
        public static void UseProfileFolders(Install c, Profile p, ProcessStartInfo psi) {
            if (c.App.OwnCodexHome && !p.IsMain) {
                string home = CodexHome(p);
                Directory.CreateDirectory(home);
                psi.EnvironmentVariables["CODEX_HOME"] = home;
            }
            if (c.App.OwnXdgHome && !p.IsMain) {
                foreach (string kind in new[] { "DATA", "CONFIG", "STATE", "CACHE" }) {
                    string dir = Path.Combine(p.Dir, kind.ToLowerInvariant());
                    Directory.CreateDirectory(dir);
                    psi.EnvironmentVariables["XDG_" + kind + "_HOME"] = dir;
                }
            }
        }

        public static string CodexHome(Profile p) {
            return Path.Combine(p.Dir, "codex-home");
        }

        /// <summary>
        /// Maps a profile folder to a folder of the same last name under the package's LocalCache
        /// Roaming; it needs a non-null FamilyName. Example: C:\p\work maps to
        /// ...\LocalCache\Roaming\work.
        /// </summary>
        public static string PackageCopy(Install c, string dir) {
            return Path.Combine(Paths.LocalAppData, "Packages", c.FamilyName,
                                "LocalCache", "Roaming", Path.GetFileName(dir));
        }

        /// <summary>
        /// Same mapping as PackageCopy, under LocalCache Local instead.
        /// </summary>
        public static string LocalCopy(Install c, string dir) {
            return Path.Combine(Paths.LocalAppData, "Packages", c.FamilyName,
                                "LocalCache", "Local", Path.GetFileName(dir));
        }

        /// <summary>
        /// Overload for callers that need only the process ids.
        /// </summary>
        public static Dictionary<string, int> Running(List<Install> installs) {
            Dictionary<string, long> memory;
            return Running(installs, out memory);
        }

        /// <summary>
        /// Returns the main process id of each running copy keyed as app id, a bar, and the
        /// normalized profile folder, with an empty folder part for copies started without
        /// --user-data-dir; memory gets private bytes per key. One WMI query supplies every
        /// process, so parent links and memory are known for all of them.
        /// </summary>
        public static Dictionary<string, int> Running(List<Install> installs, out Dictionary<string, long> memory) {
            Dictionary<string, int> result = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            memory = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            // With no installs the WMI query is skipped and both dictionaries stay empty.
            if (installs.Count == 0) return result;

            List<Tuple<uint, uint, string, string>> procs = new List<Tuple<uint, uint, string, string>>();
            Dictionary<uint, uint> parents = new Dictionary<uint, uint>();
            Dictionary<uint, long> own = new Dictionary<uint, long>();
            using (var s = new ManagementObjectSearcher(
                    "SELECT ProcessId, ParentProcessId, Name, ExecutablePath, CommandLine, PrivatePageCount FROM Win32_Process"))
            using (var all = s.Get()) {
                foreach (ManagementObject m in all) {
                    using (m) {
                        uint pid = (uint)m["ProcessId"];
                        uint parent = (uint)m["ParentProcessId"];
                        // Parent and memory are recorded for every process before the name filter,
                        // as the memory walk below needs the whole tree.
                        parents[pid] = parent;
                        object priv = m["PrivatePageCount"];
                        own[pid] = priv == null ? 0 : Convert.ToInt64(priv);
                        string name = m["Name"] as string;
                        if (name == null) continue;
                        if (!installs.Any(i => string.Equals(i.App.ProcessName, name, StringComparison.OrdinalIgnoreCase))) continue;
                        string exe = m["ExecutablePath"] as string;
                        string args = m["CommandLine"] as string;
                        // Processes whose path or command line WMI does not return are dropped, as
                        // both are needed to match an install and a profile.
                        if (exe == null || args == null) continue;
                        procs.Add(Tuple.Create(pid, parent, exe, args));
                    }
                }
            }
            foreach (Install c in installs) {
                // A process belongs to an install when its executable sits under the install root
                // and has the app's process name.
                List<Tuple<uint, uint, string, string>> mine = procs.Where(t =>
                         t.Item3.StartsWith(c.Root, StringComparison.OrdinalIgnoreCase)
                         && string.Equals(Path.GetFileName(t.Item3), c.App.ProcessName, StringComparison.OrdinalIgnoreCase)).ToList();
                HashSet<uint> pids = new HashSet<uint>(mine.Select(t => t.Item1));
                foreach (var t in mine) {
                    if (pids.Contains(t.Item2)) continue;            /* its own renderer or GPU process */
                    // Helper processes carry a --type= argument; only the process that started a
                    // copy is kept.
                    if (t.Item4.Contains("--type=")) continue;
                    if (NodeScript.IsMatch(t.Item4)) continue;
                    if (HasExited(t.Item1)) continue;                /* died between the query and GetProcessById */
                    // Takes the quoted or unquoted --user-data-dir value; normalizing it makes the
                    // key comparable with Normalize applied to a profile folder.
                    Match m = Regex.Match(t.Item4, @"--user-data-dir=(?:""([^""]+)""|(\S+))");
                    string key = c.App.Id + "|" + (m.Success ? Normalize(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value) : "");
                    // If two matching processes give the same key, the first one listed is kept.
                    if (!result.ContainsKey(key)) result.Add(key, (int)t.Item1);
                }
            }
            /* private bytes per main process, counting the processes below it */
            Dictionary<uint, string> ownerOfPid = result.ToDictionary(kv => (uint)kv.Value, kv => kv.Key);
            // Each process is charged to its nearest ancestor that is a copy's main process,
            // walking at most 16 levels. Example: renderer 300 under 200 under main process 100
            // adds its bytes to 100's key; a process with no such ancestor is not counted.
            foreach (var o in own) {
                uint pid = o.Key;
                for (int depth = 0; depth < 16; depth++) {
                    string key;
                    if (ownerOfPid.TryGetValue(pid, out key)) {
                        long total;
                        memory.TryGetValue(key, out total);
                        memory[key] = total + o.Value;
                        break;
                    }
                    uint parent;
                    // The walk stops at an unknown parent, a process listing itself as parent, or
                    // parent id 0.
                    if (!parents.TryGetValue(pid, out parent) || parent == pid || parent == 0) break;
                    pid = parent;
                }
            }
            return result;
        }

        /// <summary>
        /// Any failure to open the process counts as exited, so callers treat it as gone.
        /// </summary>
        static bool HasExited(uint id) {
            try {
                using (Process p = Process.GetProcessById((int)id)) return p.HasExited;
            } catch (Exception) { return true; }
        }

        /* Ends one running copy: its whole process tree, then anything still using its folder */
        public static void Close(int mainId, string dir) {
            // With a null folder only the main process is checked; otherwise any process whose
            // command line names the folder is also ended, and rounds repeat until nothing is left
            // or the rounds run out.
            KillTree(mainId);
            // The lookahead requires a quote, backslash, space or end after the folder, so C:\p\a
            // does not match a command line naming C:\p\ab.
            Regex inFolder = dir == null ? null :
                new Regex(Regex.Escape(Normalize(dir)) + @"(?=[""\\\s]|$)", RegexOptions.IgnoreCase);
            for (int i = 0; i < 40; i++) {                  /* about 20s */
                List<uint> left = new List<uint>();
                if (!HasExited((uint)mainId)) left.Add((uint)mainId);
                if (inFolder != null) left.AddRange(ProcessesMatching(inFolder));
                if (left.Count == 0) return;
                // Distinct avoids ending the main id twice when its own command line also names
                // the folder.
                foreach (uint id in left.Distinct()) KillTree((int)id);
                System.Threading.Thread.Sleep(500);
            }
        }

        /// <summary>
        /// taskkill forcibly ends the process and its children; its output is read to the end and
        /// the wait is capped at 10 seconds.
        /// </summary>
        static void KillTree(int id) {
            ProcessStartInfo psi = new ProcessStartInfo("taskkill.exe", "/PID " + id + " /T /F");
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            using (Process k = Process.Start(psi)) {
                k.StandardOutput.ReadToEnd();
                k.StandardError.ReadToEnd();
                k.WaitForExit(10000);
            }
        }

        static List<uint> ProcessesMatching(Regex commandLine) {
            List<uint> found = new List<uint>();
            // The current process is excluded so it never ends itself when its own command line
            // names the folder.
            uint own = (uint)Process.GetCurrentProcess().Id;
            using (var s = new ManagementObjectSearcher("SELECT ProcessId, CommandLine FROM Win32_Process"))
            using (var all = s.Get()) {
                foreach (ManagementObject m in all) {
                    using (m) {
                        string line = m["CommandLine"] as string;
                        uint id = (uint)m["ProcessId"];
                        if (line != null && id != own && commandLine.IsMatch(line) && !HasExited(id)) found.Add(id);
                    }
                }
            }
            return found;
        }

        /// <summary>
        /// Full path without trailing backslashes, so C:\p\work\ and C:\p\work compare equal; if
        /// GetFullPath throws, only the backslashes are trimmed.
        /// </summary>
        public static string Normalize(string dir) {
            try { return Path.GetFullPath(dir).TrimEnd('\\'); }
            catch (Exception) { return dir.TrimEnd('\\'); }
        }

        static void DeleteTree(string dir) {
            /* Directory.Delete refuses read-only files */
            foreach (string f in Directory.GetFiles(dir)) {
                FileAttributes a = File.GetAttributes(f);
                // Read-only is cleared only on ordinary files; links are deleted as they are.
                if ((a & FileAttributes.ReparsePoint) == 0 && (a & FileAttributes.ReadOnly) != 0)
                    File.SetAttributes(f, a & ~FileAttributes.ReadOnly);
                File.Delete(f);
            }
            foreach (string d in Directory.GetDirectories(dir)) {
                // A linked folder is removed as a link without descending into it, so nothing
                // outside the tree is deleted.
                if ((File.GetAttributes(d) & FileAttributes.ReparsePoint) != 0) Directory.Delete(d, false);
                else DeleteTree(d);
            }
            // The folder itself may be read-only and is cleared before the final non-recursive
            // delete.
            FileAttributes own = File.GetAttributes(dir);
            if ((own & FileAttributes.ReadOnly) != 0) File.SetAttributes(dir, own & ~FileAttributes.ReadOnly);
            Directory.Delete(dir, false);
        }

        /* Removes the profile folder and, on Store installs, its copies under LocalCache */
        public static List<string> DeleteData(Install c, Profile p) {
            // A null install removes only the profile folder; the returned list names the folders
            // that could not be removed.
            List<string> dirs = new List<string> { p.Dir };
            if (c != null && c.FamilyName != null) {
                dirs.Add(PackageCopy(c, p.Dir));
                dirs.Add(LocalCopy(c, p.Dir));
            }
            return DeleteFolders(dirs);
        }

        /// <summary>
        /// Missing folders are skipped without error; each failed entry is the path as passed in,
        /// without the long-path prefix.
        /// </summary>
        public static List<string> DeleteFolders(IEnumerable<string> dirs) {
            List<string> failed = new List<string>();
            foreach (string plain in dirs) {
                /* the \\?\ prefix stops .NET from rewriting the path and refusing names Windows itself accepts,
                   such as anything ending in a dot */
                string dir = @"\\?\" + Path.GetFullPath(plain);
                int tries = 1;
                /* retried while the folder still exists, as files held open by other processes can keep it */
                while (Directory.Exists(dir)) {
                    try { DeleteTree(dir); }
                    catch (Exception) {
                        // After the fifteenth failed attempt, with 14 seconds of waiting behind
                        // it, the folder is reported as failed and the remaining folders are still
                        // tried.
                        if (tries == 15) { failed.Add(plain); break; }
                        System.Threading.Thread.Sleep(1000);
                    }
                    tries++;
                }
            }
            return failed;
        }
    }
}

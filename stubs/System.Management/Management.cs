/*
 * Stand-in for WMI's System.Management off Windows, where the framework's throws. It answers only
 * "SELECT ... FROM Win32_Process", from /proc: each live process as a ManagementObject whose
 * indexer gives ProcessId, ParentProcessId, Name, ExecutablePath, CommandLine and PrivatePageCount,
 * all read when the query runs; a process that ends meanwhile is not listed. Only the members the
 * program calls are here.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace System.Management {
    public class ManagementObjectSearcher : IDisposable {
        readonly string query;

        public ManagementObjectSearcher(string query) { this.query = query; }

        public ManagementObjectCollection Get() {
            if (!Regex.IsMatch(query, @"\bFROM\s+Win32_Process\s*$", RegexOptions.IgnoreCase))
                throw new NotSupportedException("only Win32_Process is answered here: " + query);
            var all = new List<ManagementObject>();
            foreach (string dir in Directory.GetDirectories("/proc")) {
                uint pid;
                ManagementObject process = uint.TryParse(Path.GetFileName(dir), out pid) ? ManagementObject.Of(pid) : null;
                if (process != null) all.Add(process);
            }
            return new ManagementObjectCollection(all);
        }

        public void Dispose() { }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable {
        readonly List<ManagementObject> items;

        internal ManagementObjectCollection(List<ManagementObject> items) { this.items = items; }

        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }

        public void Dispose() { }
    }

    public class ManagementObject : IDisposable {
        readonly Dictionary<string, object> values;

        ManagementObject(Dictionary<string, object> values) { this.values = values; }

        // What /proc says now, or null for a process that has gone or goes while it is read.
        internal static ManagementObject Of(uint pid) {
            Func<string, string> proc = name => "/proc/" + pid + "/" + name;
            try {
                // The fields after the name, which sits in brackets and may hold spaces.
                string stat = File.ReadAllText(proc("stat"));
                string target = Link(proc("exe"));
                string exe = target == null ? null : Regex.Replace(target, @" \(deleted\)$", "");
                string[] args = File.ReadAllText(proc("cmdline")).TrimEnd('\0').Split('\0');
                // The process's own anonymous memory, as Windows counts private bytes.
                Match m = Regex.Match(File.ReadAllText(proc("status")), @"^RssAnon:\s+(\d+) kB", RegexOptions.Multiline);
                var values = new Dictionary<string, object> {
                    { "ProcessId", pid },
                    { "ParentProcessId", uint.Parse(stat.Substring(stat.LastIndexOf(')') + 2).Split(' ')[1]) },
                    { "Name", exe != null ? Path.GetFileName(exe) : File.ReadAllText(proc("comm")).Trim() },
                    { "ExecutablePath", exe },
                    { "CommandLine", args.Length == 1 && args[0].Length == 0 ? null : string.Join(" ", args.Select(Quote)) },
                    { "PrivatePageCount", m.Success ? ulong.Parse(m.Groups[1].Value) * 1024 : (object)null },
                };
                return File.Exists(proc("stat")) ? new ManagementObject(values) : null;
            } catch (Exception) { return null; }
        }

        public object this[string property] {
            get {
                object value;
                if (values.TryGetValue(property, out value)) return value;
                throw new ManagementException("Not found: " + property);
            }
        }

        // An argument with white space is quoted as Windows would show it: --a="b c" or "b c".
        static string Quote(string arg) {
            if (arg.Length > 0 && !arg.Any(char.IsWhiteSpace)) return arg;
            Match option = Regex.Match(arg, @"^(--?[\w-]+=)(.*)$");
            return option.Success ? option.Groups[1].Value + "\"" + option.Groups[2].Value + "\"" : "\"" + arg + "\"";
        }

        static string Link(string path) {
            var buffer = new byte[4096];
            int n = readlink(path, buffer, buffer.Length);
            return n <= 0 ? null : Encoding.UTF8.GetString(buffer, 0, n);
        }

        [System.Runtime.InteropServices.DllImport("libc", SetLastError = true)]
        static extern int readlink(string path, byte[] buffer, int size);

        public void Dispose() { }
    }

    public class ManagementException : Exception {
        public ManagementException(string message) : base(message) { }
    }
}

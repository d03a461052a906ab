/*
 * Stand-in for WMI's System.Management off Windows, where the framework's throws. It answers only
 * "SELECT ... FROM Win32_Process", from /proc: each live process as a ManagementObject whose
 * indexer gives ProcessId, ParentProcessId, Name, ExecutablePath, CommandLine and PrivatePageCount,
 * read when asked. Only the members the program calls are here.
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
                if (uint.TryParse(Path.GetFileName(dir), out pid)) all.Add(new ManagementObject(pid));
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
        readonly uint pid;

        internal ManagementObject(uint pid) { this.pid = pid; }

        string Proc(string name) { return "/proc/" + pid + "/" + name; }

        // What /proc says, or null for a process that has gone or may not be read.
        public object this[string property] {
            get {
                try {
                    switch (property) {
                        case "ProcessId": return pid;
                        case "ParentProcessId":
                            // The fields after the name, which sits in brackets and may hold spaces.
                            string stat = File.ReadAllText(Proc("stat"));
                            return uint.Parse(stat.Substring(stat.LastIndexOf(')') + 2).Split(' ')[1]);
                        case "Name":
                            string exe = (string)this["ExecutablePath"];
                            return exe != null ? Path.GetFileName(exe) : File.ReadAllText(Proc("comm")).Trim();
                        case "ExecutablePath":
                            string target = Link(Proc("exe"));
                            return target == null ? null : Regex.Replace(target, @" \(deleted\)$", "");
                        case "CommandLine":
                            string[] args = File.ReadAllText(Proc("cmdline")).TrimEnd('\0').Split('\0');
                            return args.Length == 1 && args[0].Length == 0 ? null : string.Join(" ", args.Select(Quote));
                        case "PrivatePageCount":
                            // The process's own anonymous memory, as Windows counts private bytes.
                            Match m = Regex.Match(File.ReadAllText(Proc("status")), @"^RssAnon:\s+(\d+) kB", RegexOptions.Multiline);
                            return m.Success ? ulong.Parse(m.Groups[1].Value) * 1024 : (object)null;
                    }
                } catch (Exception) { return null; }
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

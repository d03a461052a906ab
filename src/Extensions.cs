/*
 * Finds, compiles and runs the extensions. Each is a folder under "extensions" in the settings
 * folder, named by its id, with an extension.json and top-level .cs files. StartAll compiles each
 * enabled one with the framework's C# compiler and calls the public Start(Api) of its first class
 * that has one; a failure leaves that extension stopped with its Error set, and the window goes on.
 * Turned-off ids are kept in the settings file. Events of the window reach every running
 * extension's Api, and the tab-menu items extensions add are kept here per Api.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.CSharp;

namespace FreeDesktop {
    internal static class Extensions {
        /// <summary>
        /// Failures after which an extension is stopped and the person told.
        /// </summary>
        const int MaxFailures = 3;
        public static bool SafeMode;
        public static readonly string Dir = Path.Combine(Paths.ConfigDir, "extensions");
        /// <summary>
        /// The installed extensions as the last Load found them, by name.
        /// </summary>
        public static readonly List<ExtensionEntry> All = new List<ExtensionEntry>();
        static readonly List<Tuple<Api, string, Action<TabInfo>>> menuItems = new List<Tuple<Api, string, Action<TabInfo>>>();
        /// <summary>
        /// Tells the Extensions page that a state changed; set by the page.
        /// </summary>
        public static Action Changed;

        public static Dictionary<string, object> Manifest(string dir) {
            string file = Path.Combine(dir, "extension.json");
            try {
                if (File.Exists(file)) {
                    var m = new JavaScriptSerializer().DeserializeObject(File.ReadAllText(file)) as Dictionary<string, object>;
                    if (m != null) return m;
                }
            } catch (Exception ex) { Program.Log("Unreadable " + file + ": " + ex.Message); }
            return new Dictionary<string, object>();
        }

        public static void WriteManifest(string dir, Dictionary<string, object> manifest) {
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "extension.json"), new JavaScriptSerializer().Serialize(manifest), new UTF8Encoding(false));
        }

        static string Text(Dictionary<string, object> m, string key) {
            object v;
            return m.TryGetValue(key, out v) && v != null ? v.ToString() : null;
        }

        /// <summary>
        /// Reads the manifest into the entry again; a missing name shows the id.
        /// </summary>
        public static void Read(ExtensionEntry e) {
            var m = Manifest(e.Dir);
            e.Name = Text(m, "name") ?? e.Id;
            e.Description = Text(m, "description") ?? "";
            e.Version = Text(m, "version") ?? "";
            e.Author = Text(m, "author") ?? "";
            e.Source = Text(m, "source");
        }

        /// <summary>
        /// Adds the folders not known yet and forgets those that are gone; running ones are kept.
        /// </summary>
        public static void Load() {
            var dirs = Directory.Exists(Dir) ? Directory.GetDirectories(Dir) : new string[0];
            All.RemoveAll(e => !e.Running && !dirs.Contains(e.Dir));
            foreach (string d in dirs) {
                if (All.Any(e => e.Dir == d)) continue;
                var entry = new ExtensionEntry { Id = Path.GetFileName(d), Dir = d };
                Read(entry);
                All.Add(entry);
            }
            All.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase));
        }

        public static List<string> OffList() {
            return Settings.Get("extensions-off", "").Split(',').Where(s => s.Length > 0).ToList();
        }

        // Turning one on or off starts or stops it at once.
        public static void SetEnabled(ExtensionEntry e, bool on) {
            var off = OffList();
            off.Remove(e.Id);
            if (!on) off.Add(e.Id);
            Settings.Set("extensions-off", string.Join(",", off));
            if (on) Start(e); else Stop(e);
        }

        public static void StartAll() {
            Load();
            if (SafeMode) { Program.Log("Safe mode: no extension started."); return; }
            foreach (var e in All.ToList()) if (e.Enabled && !e.Running) Start(e);
        }

        public static void StopAll() {
            foreach (var e in All) Stop(e);
        }

        public static bool Start(ExtensionEntry e) {
            if (e.Running) return true;
            e.Error = null;
            e.Failures = 0;
            try {
                Type type = Compile(e).GetTypes().FirstOrDefault(t => t.IsClass && t.IsPublic && !t.IsAbstract && EntryOf(t) != null);
                if (type == null) throw new InvalidOperationException("no public class has a public void Start(Api api).");
                e.Instance = Activator.CreateInstance(type);
                e.Api = new Api(e);
                e.Running = true;
                EntryOf(type).Invoke(e.Instance, new object[] { e.Api });
                Program.Log("Extension " + e.Id + " started.");
            } catch (Exception ex) {
                if (ex is TargetInvocationException && ex.InnerException != null) ex = ex.InnerException;
                Stop(e);
                e.Error = ex.Message;
                Program.Log("Extension " + e.Id + " did not start: " + ex.Message);
            }
            Notify();
            return e.Running;
        }

        public static void Stop(ExtensionEntry e) {
            if (e.Api != null) e.Api.Undo();
            e.Api = null;
            e.Instance = null;
            if (!e.Running) return;
            e.Running = false;
            Program.Log("Extension " + e.Id + " stopped.");
            Notify();
        }

        static MethodInfo EntryOf(Type t) {
            MethodInfo m = t.GetMethod("Start", BindingFlags.Public | BindingFlags.Instance, null, new[] { typeof(Api) }, null);
            return m != null && m.ReturnType == typeof(void) ? m : null;
        }

        static Assembly Compile(ExtensionEntry e) {
            string[] files = Directory.GetFiles(e.Dir, "*.cs").OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToArray();
            if (files.Length == 0) throw new InvalidOperationException("the folder has no .cs file.");
            var options = new CompilerParameters(new[] {
                "System.dll", "System.Core.dll", "System.Drawing.dll", "System.Windows.Forms.dll", typeof(Api).Assembly.Location
            }) { GenerateInMemory = true, GenerateExecutable = false };
            using (var compiler = new CSharpCodeProvider()) {
                CompilerResults result = compiler.CompileAssemblyFromFile(options, files);
                var errors = result.Errors.Cast<CompilerError>().Where(x => !x.IsWarning).ToList();
                if (errors.Count > 0)
                    throw new InvalidOperationException(string.Join("\n", errors.Take(5).Select(x =>
                        Path.GetFileName(x.FileName) + "(" + x.Line + "): " + x.ErrorText)));
                return result.CompiledAssembly;
            }
        }

        // An extension's code threw: after repeated failures it is stopped and the person told.
        public static void Failed(ExtensionEntry e, Exception ex) {
            e.Failures++;
            e.Error = ex.Message;
            Program.Log("[" + e.Id + "] " + ex);
            if (e.Failures >= MaxFailures && e.Running) {
                Stop(e);
                if (MainForm.Current != null) {
                    MainForm.Current.ShowNotice(e.Name + " was stopped after repeated errors: " + ex.Message);
                    MainForm.Current.ShowExtensions();
                }
            }
            Notify();
        }

        static void Notify() { if (Changed != null) Changed(); }

        static IEnumerable<Api> Running() {
            return All.Where(e => e.Running && e.Api != null).Select(e => e.Api).ToList();
        }

        public static void ProfileChanged(ProfileInfo p, bool started) {
            foreach (var api in Running()) api.RaiseProfile(p, started);
        }

        public static void TabOpened(TabInfo t) {
            foreach (var api in Running()) api.RaiseTab(t, true);
        }

        public static void TabSelected(TabInfo t) {
            foreach (var api in Running()) api.RaiseTab(t, false);
        }

        public static void AddTabMenuItem(Api api, string text, Action<TabInfo> click) {
            menuItems.Add(Tuple.Create(api, text, click));
        }

        public static void RemoveTabMenuItems(Api api) {
            menuItems.RemoveAll(x => x.Item1 == api);
        }

        public static List<KeyValuePair<string, Action<TabInfo>>> TabMenuItems() {
            return menuItems.Where(x => !x.Item1.Stopped)
                .Select(x => new KeyValuePair<string, Action<TabInfo>>(x.Item2, x.Item3)).ToList();
        }
    }
}

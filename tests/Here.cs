/*
 * What the tests share: a settings and data folder of their own (set before the program first
 * reads its paths), the stand-ins laid there by stubs/lay.sh, and one UI thread with a message
 * loop on which every window of the tests is made and used.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FreeDesktop.Tests {
    static class Here {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "freedesktop-tests-" + Process.GetCurrentProcess().Id);
        public static readonly string Repo;
        static Control anchor;

        static Here() {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
            Environment.SetEnvironmentVariable("PATH", Path.Combine(Root, "data", "FreeDesktop stand-ins", "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs", "lay.sh"))) dir = Path.GetDirectoryName(dir);
            Repo = dir;
            Shell(Path.Combine(Repo, "stubs", "lay.sh") + " \"" + AppDomain.CurrentDomain.BaseDirectory + "\"");
            // The thread may not touch this class's statics while this constructor runs.
            var ready = new ManualResetEvent(false);
            Control made = null;
            var thread = new Thread(() => {
                made = new Control();
                made.CreateControl();
                ready.Set();
                Application.Run();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.WaitOne();
            anchor = made;
        }

        public static string Config { get { return Path.Combine(Root, "config", "FreeDesktop"); } }

        public static string Shell(string command) {
            var psi = new ProcessStartInfo("/bin/bash", "-c '" + command.Replace("'", "'\\''") + "'") {
                UseShellExecute = false, RedirectStandardOutput = true
            };
            using (var p = Process.Start(psi)) {
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                Assert.True(p.ExitCode == 0, command + " failed: " + output);
                return output;
            }
        }

        // Runs on the UI thread and hands back what it returns, or its exception.
        public static T Ui<T>(Func<T> work) {
            T result = default(T);
            Exception error = null;
            anchor.Invoke((MethodInvoker)delegate { try { result = work(); } catch (Exception e) { error = e; } });
            if (error != null) throw new Exception(error.Message, error);
            return result;
        }

        public static void Ui(Action work) { Ui(() => { work(); return 0; }); }

        // Waits, with the UI thread free to work, until the condition holds on it.
        public static void Until(Func<bool> condition, int seconds = 30) {
            for (DateTime end = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < end; Thread.Sleep(50))
                if (Ui(condition)) return;
            Assert.Fail("timed out");
        }

        // An extension folder with the given code.
        public static string Extension(string id, string code, string manifest = null) {
            string dir = Path.Combine(Extensions.Dir, id);
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "extension.json"), manifest ?? "{\"name\":\"" + id + "\",\"version\":\"1.0.0\"}");
            File.WriteAllText(Path.Combine(dir, "Main.cs"), "using System; using System.Windows.Forms; using FreeDesktop;\n" + code);
            return dir;
        }

        // Clicks the button of that text in the next dialog that shows one.
        public static void Answer(string button) {
            ThreadPool.QueueUserWorkItem(delegate {
                for (int i = 0; i < 600; i++, Thread.Sleep(50)) {
                    bool done = Ui(() => {
                        foreach (Form f in Application.OpenForms.Cast<Form>().ToList()) {
                            if (f is MainForm || f is TopBar || !f.Visible) continue;
                            var b = Find<Button>(f, x => x.Text.Replace("&", "") == button);
                            if (b != null) { b.PerformClick(); return true; }
                        }
                        return false;
                    });
                    if (done) return;
                }
            });
        }

        // Clicks the item of that text in the open tab menu; Mono keeps every tool strip in ToolStripManager.
        public static void Menu(string item) {
            Ui(() => ((List<WeakReference>)typeof(ToolStripManager).GetField("toolstrips", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null))
                .Select(r => r.Target).OfType<ContextMenuStrip>().Where(m => m.Visible)
                .SelectMany(m => m.Items.Cast<ToolStripItem>()).First(i => i.Text == item).PerformClick());
        }

        public static T Find<T>(Control root, Func<T, bool> match) where T : Control {
            foreach (Control c in root.Controls) {
                T hit = c as T;
                if (hit != null && match(hit)) return hit;
                hit = Find(c, match);
                if (hit != null) return hit;
            }
            return null;
        }
    }

    // The manager window as the program opens it, with the stand-in apps installed.
    sealed class Window : IDisposable {
        public readonly MainForm Form;
        public readonly TopBar Bar;
        public readonly List<Install> Installs;

        public Window() {
            Installs = Launcher.FindAll();
            Form = Here.Ui(() => { var f = new MainForm(Installs); f.Show(); return f; });
            Bar = Here.Ui(() => Form.OwnedForms.OfType<TopBar>().Single());
        }

        // Brings up the Extensions tab, as a click on it does, and hands its page; on the UI thread.
        public ExtensionsPage ShowExtensions() {
            Bar.Selected = Bar.Items.First(t => t.Text == "Extensions");
            return Here.Find<ExtensionsPage>(Form, p => true);
        }

        // On the Profiles tab, selects the profile row of that text and presses the button of that text.
        public void Click(string row, string button) {
            Here.Ui(() => {
                Bar.Selected = Bar.Items.First(t => t.Text == "Profiles");
                foreach (ListViewItem r in Here.Find<ListView>(Form, l => true).Items) r.Selected = r.Text == row;
                Here.Find<Button>(Form, b => b.Text == button).PerformClick();
            });
        }

        // Raises one of the bar's events, as a click on the bar does.
        public void Raise(string name, params object[] args) {
            Here.Ui(() => ((Delegate)typeof(TopBar).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Bar)).DynamicInvoke(args));
        }

        // Status, memory or data folder of a profile row.
        public string Cell(string row, int column) {
            return Here.Ui(() => Here.Find<ListView>(Form, l => true).Items.Cast<ListViewItem>().Single(r => r.Text == row).SubItems[column].Text);
        }

        public string Notice { get { return Here.Ui(() => Here.Find<Label>(Form, l => l.ForeColor == System.Drawing.Color.FromArgb(0, 102, 204)).Text); } }

        // Closes the window and forgets the extensions and settings it was given.
        public void Dispose() {
            Here.Ui(() => { Form.Close(); Form.Dispose(); });
            // The stand-in apps it started are ended.
            Here.Shell("pkill -9 -f \"^" + Here.Root + "\" || true");
            Extensions.All.Clear();
            if (Directory.Exists(Extensions.Dir)) Directory.Delete(Extensions.Dir, true);
            File.Delete(Paths.SettingsFile);
            File.Delete(Paths.ConfigFile);
        }
    }
}

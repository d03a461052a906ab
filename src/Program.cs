/*
 * Decides from the command line between three paths: handing a sign-in link to a running manager
 * or straight to the app, starting one profile from a shortcut, or opening the single tabbed
 * manager window. A named local mutex marks the running manager. A second instance finds that
 * manager's window by scanning processes with its own name, then either sends it the link text or
 * brings it forward. StartProfile serves both the shortcut path and the window, and when an app
 * allows one window at a time it first closes that app's other open profiles.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Diagnostics;
using System.Threading;
using System.Collections.Generic;

namespace FreeDesktop {
    static class Program {
        const string ManagerMutex = @"Local\FreeDesktop.Manager";

        public static void Error(string text) {
            MessageBox.Show(text, "FreeDesktop", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        public static void Log(string text) {
            try {
                Directory.CreateDirectory(Paths.ConfigDir);
                FileInfo file = new FileInfo(Paths.LogFile);
                // Once the log passes 256 KiB it is deleted and started afresh, so it stays near
                // that size; any failure is swallowed so logging can never break the caller.
                if (file.Exists && file.Length > 256 * 1024) file.Delete();
                File.AppendAllText(Paths.LogFile,
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + text + Environment.NewLine);
            } catch { }
        }

        static bool ManagerRunning() {
            Mutex existing;
            // Only tests whether the mutex exists; opening it takes no ownership, so the handle is
            // disposed at once.
            if (!Mutex.TryOpenExisting(ManagerMutex, out existing)) return false;
            existing.Dispose();
            return true;
        }

        static IntPtr ManagerWindow() {
            Process mine = Process.GetCurrentProcess();
            foreach (Process p in Process.GetProcessesByName(mine.ProcessName)) {
                using (p) {
                    // The own process is skipped because it may already have a window; another
                    // instance that has no main window yet is skipped too, giving IntPtr.Zero.
                    if (p.Id != mine.Id && p.MainWindowHandle != IntPtr.Zero) return p.MainWindowHandle;
                }
            }
            return IntPtr.Zero;
        }

        public static bool StartProfile(Install c, Profile p, IWin32Window owner) {
            try {
                if (c.App.OneAtATime) {
                    var running = Launcher.Running(new List<Install> { c });
                    // Keys are compared ignoring case, and the entry whose key equals p.Key is
                    // left alone, so asking for an already open profile does not prompt.
                    var others = running.Where(kv => !string.Equals(kv.Key, p.Key, StringComparison.OrdinalIgnoreCase)).ToList();
                    if (others.Count > 0) {
                        DialogResult answer = MessageBox.Show(owner,
                            c.App.Title + " has one window for all profiles. Close the open " + c.App.Title
                            + " profile and open \"" + p.Display + "\"?",
                            "FreeDesktop", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                        if (answer != DialogResult.Yes) return false;
                        // Each key is "<app id>|<data folder>".
                        foreach (var kv in others) {
                            // A key "opencode|C:\p\x" gives the folder "C:\p\x"; a key ending in
                            // '|' gives an empty folder, which is passed as null.
                            string dir = kv.Key.Substring(kv.Key.IndexOf('|') + 1);
                            Launcher.Close(kv.Value, dir.Length > 0 ? dir : null);
                        }
                    }
                }
                Launcher.Start(c, p);
                return true;
            } catch (Exception ex) {
                Error("Could not start " + p.Display + ": " + ex.Message);
                return false;
            }
        }

        static int OpenUrl(List<Install> installs, string url) {
            if (!Relay.IsLink(url)) {
                Error("Not a Claude link: " + url);
                return 1;
            }
            IntPtr manager = ManagerWindow();
            // If no manager window exists or it refuses the text, the link goes straight to the
            // app below.
            if (manager != IntPtr.Zero && Native.SendText(manager, url)) return 0;

            // The first install whose app has RelaySignIn set receives the link.
            Install c = installs.FirstOrDefault(i => i.App.RelaySignIn);
            if (c == null) { Error("Claude is not installed."); return 1; }
            Relay.Keep(c, false);
            // A fresh main Profile is built here rather than loaded, so this path needs no saved
            // profiles.
            Launcher.OpenUrl(c, new Profile { App = c.App, Name = "Main", IsMain = true }, url);
            Log("Link given to the main Claude (FreeDesktop was not open).");
            return 0;
        }

        [STAThread]
        static int Main(string[] args) {
            Native.AllowMixedDpiHosting();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            var installs = Launcher.FindAll();
            if (installs.Count == 0) {
                Error("Neither Claude Desktop, ChatGPT for Windows nor Antigravity was found. Install one of them and try again.");
                return 1;
            }

            // Checked before safe mode and before the mutex, so handling a link never opens a
            // window; it needs exactly two arguments.
            if (args.Length == 2 && args[0] == "--open-url") return OpenUrl(installs, args[1]);
            // Holding Shift while FreeDesktop starts keeps every extension from
            // running, so a bad one cannot keep the window from opening.
            Extensions.SafeMode = args.Contains("--safe-mode") || (Control.ModifierKeys & Keys.Shift) != 0;

            if (args.Length >= 2 && args[0] == "--start") {
                // --start <id> <name>; with no id it means Claude.
                AppDef app = args.Length == 3 ? Apps.ById(args[1]) : Apps.Claude;
                // The name is always the last argument: "--start Main" uses Apps.Claude, "--start
                // x Work" looks up id x; any count other than three also falls back to
                // Apps.Claude.
                string wanted = args[args.Length - 1];
                // Matches by reference, so the install must hold the very AppDef instance that
                // Apps returned.
                Install c = app == null ? null : installs.FirstOrDefault(i => i.App == app);
                if (c == null) {
                    Error((app == null ? args[1] : app.Title) + " is not installed.");
                    return 1;
                }
                var profiles = Profiles.Load(installs);
                // First throws if the app has no main profile; for other names Profiles.Find's
                // null is reported below.
                Profile p = wanted == "Main"
                    ? profiles.First(x => x.IsMain && x.App == app)
                    : Profiles.Find(profiles, app, wanted);
                if (p == null) {
                    Error("There is no " + app.Title + " profile \"" + wanted + "\". Open FreeDesktop to create it.");
                    return 1;
                }
                if (!StartProfile(c, p, null)) return 1;
                // When tabs are on and no manager holds the mutex, this executable is started
                // again with no arguments to open the manager.
                if (Settings.Tabs && !ManagerRunning()) Process.Start(Application.ExecutablePath);
                return 0;
            }

            bool first;
            // The mutex is requested with initial ownership; first is false when another manager
            // already holds it, and disposing it after Application.Run releases it.
            using (var manager = new Mutex(true, ManagerMutex, out first)) {
                if (!first) {
                    IntPtr existing = ManagerWindow();
                    if (existing != IntPtr.Zero) {
                        Native.ShowWindow(existing, Native.SW_RESTORE);
                        Native.SetForegroundWindow(existing);
                    }
                    // Returns 0 even when no window was found to bring forward.
                    return 0;
                }
                // UI-thread exceptions become a message box instead of ending the process; other
                // threads' exceptions cannot be stopped, so that handler only asks the window to
                // shut down.
                Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
                Application.ThreadException += (s, e) => Error(e.Exception.Message);
                AppDomain.CurrentDomain.UnhandledException += (s, e) => {
                    if (MainForm.Current != null) {
                        try { MainForm.Current.Shutdown(); } catch { }
                    }
                };
                Application.Run(new MainForm(installs));
            }
            return 0;
        }
    }
}

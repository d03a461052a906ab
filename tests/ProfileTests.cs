/*
 * Runs profile management end to end. Profiles are added through Profiles.Add against the installs
 * Launcher finds, a Window is opened on them, and buttons are pressed on its profile rows. The
 * effects are checked in the logs the started apps write into their profile folders, in /proc, in
 * the settings and config file, in the registry, and in what the built program does when started
 * from the command line. A dialog that a click opens is answered by Here.Answer, queued just
 * before that click. Tests run one at a time, and Window.Dispose clears the extensions, settings
 * and config between them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace FreeDesktop.Tests {
    public class ProfileTests {
        /// <summary>
        /// Reading Here.Repo makes the shared test setup run before any profile is added.
        /// </summary>
        public ProfileTests() { Assert.NotNull(Here.Repo); }

        /// <summary>
        /// Loads the saved profiles against freshly found installs on every call, so each Add sees
        /// the profiles added before it.
        /// </summary>
        static Profile Add(AppDef app, string name) {
            return Profiles.Add(Profiles.Load(Launcher.FindAll()), app, name);
        }

        /// <summary>
        /// Gives an empty string until the app has written its log, so Until can poll before the
        /// process is up.
        /// </summary>
        static string Log(string dir) {
            string file = Path.Combine(dir, "stand-in.log");
            return File.Exists(file) ? File.ReadAllText(file) : "";
        }

        /// <summary>
        /// Checks the Linux /proc entry of that pid.
        /// </summary>
        static bool Alive(int pid) { return File.Exists("/proc/" + pid + "/exe") && Directory.Exists("/proc/" + pid + "/fd"); }

        [Fact]
        public void A_started_profile_shows_running_with_its_memory_tells_extensions_and_closes_with_its_tree() {
            Profile work = Add(Apps.ChatGpt, "Work");
            // The watcher extension stores the profile names it gets from ProfileStarted and
            // ProfileStopped under ext.watcher.started and ext.watcher.stopped, which the test
            // reads back through Settings.
            Here.Extension("watcher", "public class Watcher { public void Start(Api api) {" +
                " api.ProfileStarted += p => api.Set(\"started\", p.Name); api.ProfileStopped += p => api.Set(\"stopped\", p.Name); } }");
            using (var w = new Window()) {
                // Waits until the extension runs, so the started event is not missed.
                Here.Until(() => Extensions.All.Any(e => e.Running));
                w.Click("Work", "Start");
                // Column 2 is the status and column 3 the memory; the pattern accepts 20 to 29 MB.
                Here.Until(() => w.Cell("Work", 2) == "Running", 60);
                Assert.Matches(@"^2\d MB$", w.Cell("Work", 3));
                string log = Log(work.Dir);
                Assert.Contains("[--user-data-dir=" + work.Dir + "]", log);
                Assert.Contains("CODEX_HOME=" + Launcher.CodexHome(work), log);
                Here.Until(() => Settings.Get("ext.watcher.started", null) == "Work", 60);

                // Running maps profile keys to pids. The pid is taken before Close, so that it can
                // be checked as gone afterwards.
                int pid = Launcher.Running(w.Installs)[work.Key];
                Here.Answer("Yes");
                w.Click("Work", "Close");
                Here.Until(() => w.Cell("Work", 2) == "-" && w.Notice == "ChatGPT · Work is closed.", 60);
                Assert.False(Alive(pid));
                Assert.Equal("Work", Settings.Get("ext.watcher.stopped", null));

                // Remove ends a running profile and tells extensions so too.
                Settings.Set("ext.watcher.stopped", "");
                // The stopped key was blanked above, so only Remove can set it to Work again.
                w.Click("Work", "Start");
                Here.Until(() => w.Cell("Work", 2) == "Running", 60);
                Here.Answer("Yes");
                w.Click("Work", "Remove...");
                Here.Until(() => w.Notice == "ChatGPT · Work is removed.", 60);
                Assert.Equal("Work", Settings.Get("ext.watcher.stopped", null));
            }
        }

        [Fact]
        public void Starting_a_second_opencode_profile_asks_and_closes_the_open_one() {
            Profile one = Add(Apps.OpenCode, "One"), two = Add(Apps.OpenCode, "Two");
            using (var w = new Window()) {
                w.Click("One", "Start");
                Here.Until(() => Launcher.Running(w.Installs).ContainsKey(one.Key));
                // An OpenCode profile is started with XDG_CONFIG_HOME pointing at its own config
                // folder.
                Assert.Contains("XDG_CONFIG_HOME=" + Path.Combine(one.Dir, "config"), Log(one.Dir));
                Here.Answer("Yes");
                w.Click("Two", "Start");
                // Read with no wait, so closing One and starting Two must both be done by the time
                // the click's UI call returns.
                var running = Launcher.Running(w.Installs);
                Assert.False(running.ContainsKey(one.Key));
                Assert.True(running.ContainsKey(two.Key));
            }
        }

        [Fact]
        public void Export_zips_numbered_folders_counting_unreadable_files_and_clear_and_remove_delete_the_folders() {
            Profile keep = Add(Apps.Antigravity, "Keep"), gone = Add(Apps.Antigravity, "Gone");
            // A Claude profile whose folder name would be Gone's gets a folder of its own.
            Profile twin = Add(Apps.Claude, "Antigravity-Gone");
            // Claude's "Antigravity-Gone" would give the same folder name as Antigravity's Gone,
            // so the folders must differ.
            Assert.NotEqual(gone.Dir, twin.Dir);
            var installs = Launcher.FindAll();
            Install c = installs.Single(i => i.App == Apps.Antigravity);
            foreach (Profile p in new[] { keep, gone }) {
                Directory.CreateDirectory(Path.Combine(p.Dir, "Local Storage"));
                File.WriteAllText(Path.Combine(p.Dir, "Local Storage", "chat.txt"), "hello");
            }
            // A link to a missing target, the one file in Keep's folder that cannot be read.
            Here.Shell("ln -s /nowhere \"" + Path.Combine(keep.Dir, "broken") + "\"");
            string zip = Path.Combine(Here.Root, "export.zip");
            // Export returns the number of files it could not read, 1 here for the broken link.
            // The zip holds only the readable file, under a folder numbered 1.
            Assert.Equal(1, AppFiles.Export(AppFiles.Folders(c, keep), zip));
            using (var archive = ZipFile.OpenRead(zip))
                Assert.Equal(new[] { "1-FreeDesktop-Antigravity-Keep/Local Storage/chat.txt" }, archive.Entries.Select(e => e.FullName));

            using (var w = new Window()) {
                Here.Answer("Yes");
                w.Click("Keep", "Clear data...");
                Here.Until(() => w.Notice.StartsWith("All local data of Antigravity · Keep cleared."));
                Assert.False(Directory.Exists(keep.Dir));

                // Gone is started first, so Remove must also end its process.
                w.Click("Gone", "Start");
                Here.Until(() => Launcher.Running(installs).ContainsKey(gone.Key));
                Here.Answer("Yes");
                w.Click("Gone", "Remove...");
                Here.Until(() => w.Notice == "Antigravity · Gone is removed.", 60);
                Assert.False(Directory.Exists(gone.Dir));
                Assert.False(Launcher.Running(installs).ContainsKey(gone.Key));
                // The config file keeps one tab-separated line per remaining profile: app id, name
                // and folder. Gone's line is dropped, and the twin keeps its own folder.
                Assert.Equal(new[] { "antigravity\tKeep\t" + keep.Dir, "claude\tAntigravity-Gone\t" + twin.Dir }, File.ReadAllLines(Paths.ConfigFile));
            }
        }

        [Fact]
        public void Open_data_folder_and_update_apps_by_the_button_and_the_daily_timer_use_the_windows_tools() {
            Profile p = Add(Apps.Claude, "Folder");
            string bin = Path.Combine(Here.Root, "data", "FreeDesktop stand-ins");
            // Deleted first, so the wait sees only the write this click causes.
            File.Delete(Path.Combine(bin, "explorer.log"));
            using (var w = new Window()) {
                w.Click("Folder", "Open data folder");
                Here.Until(() => File.Exists(Path.Combine(bin, "explorer.log")));
                Assert.Equal(p.Dir, File.ReadAllText(Path.Combine(bin, "explorer.log")).Trim());

                File.Delete(Path.Combine(bin, "winget.log"));
                w.Click("Folder", "Update apps");
                Here.Until(() => w.Notice.StartsWith("Claude: "));
                // One notice part per app in this order: ChatGPT through the Microsoft Store, the
                // other three through winget.
                Assert.Equal("Claude: updated or already up to date · ChatGPT: updated by the Microsoft Store · Antigravity: updated or already up to date · OpenCode: updated or already up to date", w.Notice);
                Assert.Contains("upgrade --id Anthropic.Claude --exact", File.ReadAllText(Path.Combine(bin, "winget.log")));

                // The daily round skips while the last one is under 20 hours old.
                File.Delete(Path.Combine(bin, "winget.log"));
                // RunUpdates is private, so the daily round is started by reflection with false as
                // its argument.
                var daily = typeof(MainForm).GetMethod("RunUpdates", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                Here.Ui(() => daily.Invoke(w.Form, new object[] { false }));
                // Half a second for a round to write its log. No log means it skipped, since the
                // button's round just ran.
                System.Threading.Thread.Sleep(500);
                Assert.False(File.Exists(Path.Combine(bin, "winget.log")));
                // Moves update-last back a day, past the 20 hours, in invariant yyyy-MM-dd HH:mm
                // form, so the next call runs.
                Settings.Set("update-last", DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture));
                Here.Ui(() => daily.Invoke(w.Form, new object[] { false }));
                // Three winget lines, one for each app the notice shows as updated through winget.
                Here.Until(() => File.Exists(Path.Combine(bin, "winget.log")) && File.ReadAllLines(Path.Combine(bin, "winget.log")).Length == 3);
            }
        }
    
        /// <summary>
        /// Runs the built program under mono with the given arguments, asserts that it exits within
        /// 60 seconds, and hands back its exit code.
        /// </summary>
        static int Program(string args) {
            var psi = new ProcessStartInfo("mono", "\"" + typeof(MainForm).Assembly.Location + "\" " + args) { UseShellExecute = false };
            using (var p = Process.Start(psi)) { Assert.True(p.WaitForExit(60000)); return p.ExitCode; }
        }

        [Fact]
        public void Start_from_the_command_line_opens_the_profile_and_the_window_and_a_link_goes_to_the_main_claude() {
            Profile p = Add(Apps.Claude, "Shortcut");
            Assert.Equal(0, Program("--start claude Shortcut"));
            Here.Until(() => Log(p.Dir).Contains("[--user-data-dir=" + p.Dir + "]"));
            // With tabs on, the window is started too.
            Here.Until(() => Here.Shell("pgrep -f 'FreeDesktop.exe$' || true").Trim().Length > 0);
            // Ends the window program and every process started from the test folder, since no
            // Window is here to do it.
            Here.Shell("pkill -f 'FreeDesktop.exe$'; pkill -9 -f \"^" + Here.Root + "\" || true");

            Assert.Equal(0, Program("--open-url claude://login/done"));
            Here.Until(() => Log(Path.Combine(Here.Root, "config", "claude")).Contains("[claude://login/done]"));
            File.Delete(Paths.ConfigFile);
        }

        [Fact]
        public void Claude_links_point_at_the_program_while_a_claude_profile_exists_and_back_at_claude_when_the_window_closes() {
            const string command = @"Software\Classes\claude\shell\open\command";
            // Reads the default value of the claude link's open command under the current user.
            Func<string> link = () => { using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(command)) return (string)key.GetValue(""); };
            // Makes sure the key exists so the link can be read; its earlier value is put back in
            // finally.
            Microsoft.Win32.Registry.CurrentUser.CreateSubKey(command).Dispose();
            string before = link();
            try {
                Add(Apps.Claude, "Linked");
                string claude;
                using (var w = new Window()) {
                    // While the window is open and a Claude profile exists, the link runs the
                    // program with --open-url.
                    Assert.Contains("--open-url \"%1\"", link());
                    claude = w.Installs[0].Exe;
                }
                // After the window closes, the link points at the Claude exe of the first install,
                // with "%1" as its argument.
                Assert.Equal("\"" + claude + "\" \"%1\"", link());
            } finally {
                using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(command, true)) key.SetValue("", before ?? "");
            }
        }

        // Puts a file of the main profile in place for the test, keeping one that is there.
        static IDisposable Main(string file, string text) {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            if (File.Exists(file)) File.Move(file, file + ".kept");
            File.WriteAllText(file, text);
            // Disposing deletes the test file, then moves any kept file back into its place.
            return new Undo(() => { File.Delete(file); if (File.Exists(file + ".kept")) File.Move(file + ".kept", file); });
        }

        sealed class Undo : IDisposable {
            readonly Action undo;
            public Undo(Action undo) { this.undo = undo; }
            public void Dispose() { undo(); }
        }

        [Fact]
        public void Mcp_servers_are_copied_from_main_for_each_kind_also_when_a_profile_is_created() {
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // One main config per kind: Claude JSON under mcpServers, OpenCode JSON under mcp, and
            // Codex TOML with a server, its env sub-table and an unrelated table.
            using (Main(Path.Combine(Here.Root, "config", "Claude", "claude_desktop_config.json"), "{\"mcpServers\":{\"files\":{\"command\":\"x\"}}}"))
            using (Main(Path.Combine(home, ".config", "opencode", "opencode.json"), "{\"mcp\":{\"search\":{\"type\":\"local\"}}}"))
            using (Main(Path.Combine(home, ".codex", "config.toml"), "model = \"x\"\n[mcp_servers.docs]\ncommand = \"d\"\n[mcp_servers.docs.env]\nA = \"1\"\n[other]\nb = 2\n")) {
                Profile code = Add(Apps.OpenCode, "Code"), codex = Add(Apps.ChatGpt, "Codex");
                using (var w = new Window()) {
                    // A new Claude profile, as a person makes it; the shortcut fails here (no Windows shell).
                    ThreadPool(() => Here.Ui(() => {
                        // Polls until the new-profile dialog shows, then chooses Claude, types the
                        // name Made and presses Create.
                        var dialog = System.Windows.Forms.Application.OpenForms.OfType<NameDialog>().FirstOrDefault();
                        if (dialog == null) return false;
                        Here.Find<System.Windows.Forms.RadioButton>(dialog, r => r.Text == "Claude").Checked = true;
                        Here.Find<System.Windows.Forms.TextBox>(dialog, t => true).Text = "Made";
                        // Queued before Create, so the message that follows the creation gets its
                        // OK pressed.
                        Here.Answer("OK");
                        Here.Find<System.Windows.Forms.Button>(dialog, b => b.Text == "Create").PerformClick();
                        return true;
                    }));
                    // The dialog is answered while this click runs, so the notice is already set
                    // when Click returns.
                    w.Click("Main (normal Claude)", "New profile...");
                    Assert.Equal("1 MCP server(s) copied from the main Claude profile to \"Made\".", w.Notice);
                    // The new profile's Claude config lives in config/FreeDesktop-Made and now
                    // holds the files server.
                    Assert.Contains("\"files\":{\"command\":\"x\"}", File.ReadAllText(Path.Combine(Here.Root, "config", "FreeDesktop-Made", "claude_desktop_config.json")));

                    w.Click("Code", "Copy MCP from main");
                    Assert.StartsWith("1 MCP server(s) copied to \"Code\".", w.Notice);
                    Assert.Contains("\"search\"", File.ReadAllText(Path.Combine(code.Dir, "config", "opencode", "opencode.json")));

                    w.Click("Codex", "Copy MCP from main");
                    Assert.StartsWith("1 MCP server(s) copied to \"Codex\".", w.Notice);
                    // Only the mcp_servers tables, sub-tables included, are copied into the
                    // profile's Codex config.
                    string toml = File.ReadAllText(Path.Combine(Launcher.CodexHome(codex), "config.toml"));
                    Assert.Contains("[mcp_servers.docs]", toml);
                    Assert.Contains("[mcp_servers.docs.env]", toml);
                    Assert.DoesNotContain("[other]", toml);
                    // A second copy finds nothing new and says so.
                    w.Click("Codex", "Copy MCP from main");
                    Assert.StartsWith("\"Codex\" already has every MCP server of the main profile.", w.Notice);
                }
            }
        }

        // Tries the work every 50 ms on a worker thread until it says it is done.
        static void ThreadPool(Func<bool> work) {
            // Tries up to 600 times, about 30 seconds, and stops at the first try that returns
            // true.
            System.Threading.ThreadPool.QueueUserWorkItem(delegate {
                for (int i = 0; i < 600 && !work(); i++) System.Threading.Thread.Sleep(50);
            });
        }
    }
}

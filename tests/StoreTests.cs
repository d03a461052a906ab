/*
 * Tests publishing, exporting, installing and updating extensions against a local store server
 * process. StoreServer starts one such process per test class, writes its account tokens and can
 * list extensions directly in the store's main branch. Each test signs in with one of those
 * tokens, drives the extensions page or the Store dialog on the UI thread, and then checks the
 * page's log, the files in the store's repositories and the loaded extension entries. The
 * constructor of StoreTests points the store-api and store-repo settings at this server before
 * every test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

namespace FreeDesktop.Tests {
    // The store stand-in, with the accounts store-owner (may push) and alice.
    public sealed class StoreServer : IDisposable {
        /// <summary>
        /// Everything the server keeps lives under this folder: the accounts file and the repos
        /// tree that Main and the publish tests read.
        /// </summary>
        public readonly string Dir = Path.Combine(Here.Root, "store");
        public readonly int Port;
        readonly Process server;

        /// <summary>
        /// Binding a listener to port 0 lets the system pick a free port, which is read back and
        /// released before the server is started on it.
        /// </summary>
        public StoreServer() {
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            Port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            Directory.CreateDirectory(Dir);
            // Each line pairs a sign-in token with an account name; SignIn later passes one of
            // these tokens.
            File.WriteAllText(Path.Combine(Dir, "accounts"), "owner-token store-owner\nalice-token alice\n");
            // The server gets the data folder, the port and the owner/repo name as arguments; its
            // output is redirected so the constructor can read it.
            server = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "stubs", "store.exe")
                + "\" \"" + Dir + "\" " + Port + " store-owner/freedesktop") { UseShellExecute = false, RedirectStandardOutput = true });
            // Blocks until the server writes its first line of output, so the constructor returns
            // only after that.
            server.StandardOutput.ReadLine();
        }

        /// <summary>
        /// Example: Main("extensions/index.json") gives
        /// Dir/repos/store-owner/freedesktop/branches/main/extensions/index.json.
        /// </summary>
        public string Main(string path) { return Path.Combine(Dir, "repos", "store-owner", "freedesktop", "branches", "main", path); }

        // Lists an extension in the store, as a publish would have.
        public void Offer(string id, string name, string version, string author, string code) {
            // Needs extensions/index.json to exist already with an "extensions" array; otherwise
            // the read or the casts below throw.
            Directory.CreateDirectory(Main("extensions/" + id));
            File.WriteAllText(Main("extensions/" + id + "/Main.cs"), "using System.Windows.Forms; using FreeDesktop;\n" + code);
            var js = new JavaScriptSerializer();
            var index = (Dictionary<string, object>)js.DeserializeObject(File.ReadAllText(Main("extensions/index.json")));
            // Drops any entry with the same id, so offering an id twice leaves a single entry with
            // the newest values.
            var all = ((object[])index["extensions"]).Cast<Dictionary<string, object>>().Where(x => (string)x["id"] != id).ToList();
            all.Add(new Dictionary<string, object> { { "id", id }, { "name", name }, { "description", "About " + name }, { "author", author },
                { "version", version }, { "files", new[] { "Main.cs" } } });
            index["extensions"] = all;
            File.WriteAllText(Main("extensions/index.json"), js.Serialize(index));
        }

        /// <summary>
        /// Kills the process started in the constructor.
        /// </summary>
        public void Dispose() { server.Kill(); }
    }

    /// <summary>
    /// The fixture is created once and shared by every test in this class, so all tests use the
    /// same server and store folder.
    /// </summary>
    public class StoreTests : IClassFixture<StoreServer> {
        readonly StoreServer store;

        public StoreTests(StoreServer store) {
            this.store = store;
            // Settings are set again for each test instance, aimed at the shared server's port.
            Settings.Set("store-api", "http://127.0.0.1:" + store.Port + "/");
            Settings.Set("store-repo", "store-owner/freedesktop");
        }

        static void SignIn(string token) {
            // Pipes the token into the auth login of the command-line client under ~/.local/bin;
            // the accounts file decides whether this is store-owner or alice.
            Here.Shell("echo " + token + " | ~/.local/bin/gh.exe auth login --with-token");
        }

        static ExtensionsPage Page(Window w, string select) {
            // Waits until the extension with this id has been loaded, then, on the UI thread,
            // opens and fills the page and selects only the row whose entry has that id.
            Here.Until(() => Extensions.All.Any(e => e.Id == select));
            return Here.Ui(() => {
                var page = w.ShowExtensions();
                page.Fill();
                foreach (ListViewItem row in Here.Find<ListView>(page, l => true).Items) row.Selected = ((ExtensionEntry)row.Tag).Id == select;
                return page;
            });
        }

        static string Publish(ExtensionsPage page) {
            // After clicking, the test waits until Publish is enabled again and then returns the
            // multiline box's text, which the tests read as the publish log.
            Here.Ui(() => Here.Find<Button>(page, b => b.Text == "Publish").PerformClick());
            Here.Until(() => Here.Find<Button>(page, b => b.Text == "Publish").Enabled);
            return Here.Ui(() => Here.Find<TextBox>(page, t => t.Multiline).Text);
        }

        /// <summary>
        /// The {0} marker is swapped with string.Replace; string.Format would throw here because
        /// the class body's braces are not format items.
        /// </summary>
        const string Code = "public class Ext { public void Start(Api api) { api.AddPage(\"{0}\", new Label()); } }";

        [Fact]
        public void Publishing_with_push_rights_lands_on_the_default_branch_and_marks_the_copy_from_the_store() {
            // The manifest's author is the local user name, yet the index must record store-owner,
            // the signed-in account.
            SignIn("owner-token");
            string dir = Here.Extension("clock", Code.Replace("{0}", "Clock"), "{\"name\":\"Clock\",\"version\":\"1.0.0\",\"author\":\"" + Environment.UserName + "\"}");
            using (var w = new Window()) {
                string output = Publish(Page(w, "clock"));
                Assert.Contains("Signed in to GitHub as store-owner, who can publish to the store directly.", output);
                Assert.Contains("Published \"Clock\" 1.0.0.", output);
                // The pushed Main.cs must match the local file byte for byte, on the main branch
                // itself.
                Assert.Equal(File.ReadAllText(Path.Combine(dir, "Main.cs")), File.ReadAllText(store.Main("extensions/clock/Main.cs")));
                Assert.Contains("\"author\": \"store-owner\"", File.ReadAllText(store.Main("extensions/index.json")));
                // Only this path sets Source to "store" on the local copy.
                Assert.Equal("store", Extensions.All.Single().Source);
            }
        }

        [Fact]
        public void Publishing_without_push_rights_sends_a_pull_request_from_a_fork() {
            // alice has no push rights, so the publish goes through a copy of the store under
            // alice's account.
            SignIn("alice-token");
            Here.Extension("timer", Code.Replace("{0}", "Timer"), "{\"name\":\"Timer\",\"version\":\"2.0.0\"}");
            using (var w = new Window()) {
                string output = Publish(Page(w, "timer"));
                Assert.Contains("Making a copy of the store for alice...", output);
                Assert.Contains("Sent \"Timer\" 2.0.0 to the store's owner: http://127.0.0.1:" + store.Port + "/store-owner/freedesktop/pull/", output);
                // The branch name is built from the id and the version with dots turned into
                // dashes, followed by a suffix matched by the wildcard; exactly one such branch
                // must exist.
                string branch = Directory.GetDirectories(Path.Combine(store.Dir, "repos", "alice", "freedesktop", "branches"), "extension-timer-2-0-0-*").Single();
                Assert.True(File.Exists(Path.Combine(branch, "extensions", "timer", "Main.cs")));
                // Nothing reaches the owner's main branch, and the local entry keeps a null
                // Source.
                Assert.False(File.Exists(store.Main("extensions/timer/Main.cs")));
                Assert.Null(Extensions.All.Single().Source);
            }
        }

        [Fact]
        public void Publishing_another_authors_id_without_push_rights_is_refused() {
            // The store already holds weather by store-owner; alice's local extension reuses that
            // id under another name.
            store.Offer("weather", "Weather", "1.0.0", "store-owner", Code.Replace("{0}", "Weather"));
            SignIn("alice-token");
            Here.Extension("weather", Code.Replace("{0}", "Mine"), "{\"name\":\"My weather\",\"version\":\"1.0.0\"}");
            using (var w = new Window()) {
                string output = Publish(Page(w, "weather"));
                Assert.Contains("Could not publish: the store already has an extension \"Weather\" by store-owner under the id weather.", output);
            }
        }

        [Fact]
        public void Export_zips_the_manifest_and_the_code_only() {
            // Besides Main.cs and extension.json, a text file and a .backup folder are added;
            // neither may end up in the zip.
            string dir = Here.Extension("notes", Code.Replace("{0}", "Notes"));
            File.WriteAllText(Path.Combine(dir, "notes.txt"), "not code");
            Directory.CreateDirectory(Path.Combine(dir, ".backup"));
            File.WriteAllText(Path.Combine(dir, ".backup", "Old.cs"), "old");
            Extensions.Load();
            string zip = Path.Combine(Here.Root, "notes.zip");
            ExtensionsPage.Export(Extensions.All.Single(e => e.Id == "notes"), zip);
            using (var archive = ZipFile.OpenRead(zip))
                Assert.Equal(new[] { "Main.cs", "extension.json" }, archive.Entries.Select(e => e.FullName).OrderBy(n => n, StringComparer.Ordinal));
            // Clears the shared list and the extensions folder so later tests start without this
            // extension.
            Extensions.All.Clear();
            Directory.Delete(Extensions.Dir, true);
        }

        // In the Store dialog: the Here column of the row, after pressing the button on it, and what the dialog said.
        static string InStore(Window w, string name, string button, out string said) {
            string here = null, result = null;
            // A pool thread looks for a visible form titled Store up to 600 times, 50 ms apart,
            // and stops once it has read the row's column 3 and pressed the button.
            ThreadPool.QueueUserWorkItem(delegate {
                for (int i = 0; i < 600 && here == null; i++, Thread.Sleep(50)) Here.Ui(() => {
                    Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "Store" && f.Visible);
                    if (dialog == null) return;
                    var row = Here.Find<ListView>(dialog, l => true).Items.Cast<ListViewItem>().First(r => r.Text == name);
                    row.Selected = true;
                    // The column is read before the click, so it shows the state that the button
                    // acts on.
                    string before = row.SubItems[3].Text;
                    Here.Find<Button>(dialog, b => b.Text == button).PerformClick();
                    // The dialog's label holds the message after the click; then the worker closes
                    // the dialog itself.
                    result = Here.Find<Label>(dialog, l => true).Text;
                    here = before;
                    dialog.Close();
                });
            });
            Here.Ui(() => {
                // The Store dialog is opened from the Extensions page; said and here are read once
                // this call has returned.
                Here.Find<Button>(w.ShowExtensions(), b => b.Text == "Store...").PerformClick();
            });
            said = result;
            return here;
        }

        [Fact]
        public void Install_from_the_store_fetches_the_files_and_starts_it() {
            store.Offer("hello", "Hello", "1.0.0", "store-owner", Code.Replace("{0}", "Hello page"));
            using (var w = new Window()) {
                string said;
                // An empty Here column means the extension is not installed yet.
                Assert.Equal("", InStore(w, "Hello", "Install", out said));
                Assert.Equal("Hello 1.0.0 is installed and running.", said);
                var entry = Extensions.All.Single();
                Assert.True(entry.Running);
                Assert.Equal("store", entry.Source);
                Assert.Equal("About Hello", entry.Description);
                // The page the extension adds on Start appears as a tab, which shows that it is
                // running.
                Assert.Contains(Here.Ui(() => w.Bar.Items.ToList()), t => t.Text == "Hello page");
            }
        }

        [Fact]
        public void A_store_extension_with_a_newer_version_in_the_store_is_updated() {
            store.Offer("greet", "Greet", "1.1.0", "store-owner", Code.Replace("{0}", "Greet 1.1"));
            // The local copy is marked as coming from the store at 1.0.0, and the store offers
            // 1.1.0.
            Here.Extension("greet", Code.Replace("{0}", "Greet 1.0"), "{\"name\":\"Greet\",\"version\":\"1.0.0\",\"source\":\"store\"}");
            using (var w = new Window()) {
                Here.Until(() => w.Bar.Items.Any(t => t.Text == "Greet 1.0"));
                // The Here column offers the update before the click; afterwards the 1.0 tab is
                // gone and only the 1.1 page is on the bar.
                Assert.Equal("update to 1.1.0", InStore(w, "Greet", "Update", out _));
                var entry = Extensions.All.Single();
                Assert.Equal("1.1.0", entry.Version);
                Assert.True(entry.Running);
                Assert.Equal(new[] { "Profiles", "Extensions", "Greet 1.1" }, Here.Ui(() => w.Bar.Items.Select(t => t.Text).ToList()));
            }
        }
    }
}

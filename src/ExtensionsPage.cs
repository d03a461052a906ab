/*
 * The Extensions tab: lists the installed extensions with their state, shows the selected one's
 * description, version, author and error, and turns it on or off. A coding agent that Agents.Find
 * found makes a new extension or changes the selected one from the person's words, its output
 * shown as it comes; a change keeps the files before it in .backup, so Undo change can put them
 * back. The selected extension can be published to the store or exported as a zip file, and the
 * Store lists the store's catalog to install from, or to update an installed store extension when
 * the store has a newer version. Newer compares version texts part by part as numbers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace FreeDesktop {
    /// <summary>
    /// Holds no extension data of its own: Fill redraws the rows from Extensions.All, and the
    /// constructor leaves the list empty until Fill is called.
    /// </summary>
    internal sealed class ExtensionsPage : Panel {
        readonly ListView list;
        readonly Label details;
        readonly Button toggle, make, change, undo, cancel, publish, export, store;
        readonly ComboBox agents;
        readonly TextBox output;
        /// <summary>
        /// Non-null from a successful Agents.Run until Finished runs on the UI thread; while set,
        /// ShowDetails keeps every command that changes files disabled and enables Cancel.
        /// </summary>
        Process agent;      // the coding agent at work, or null
        /// <summary>
        /// True from the start of Publish until its result is posted back; it blocks the same
        /// commands as a working agent, so a folder is not changed while it is being published.
        /// </summary>
        bool publishing;

        /// <summary>
        /// How an extension is built here, given to the agent after the person's words.
        /// </summary>
        const string Guide =
            "This folder is an extension of FreeDesktop, a Windows program that runs several profiles of desktop AI apps " +
            "(Claude, ChatGPT, Antigravity, OpenCode) and shows their windows as tabs. Work only in this folder.\n" +
            "- extension.json holds \"name\", \"description\", \"version\" and \"author\"; keep it valid JSON and fill in the description.\n" +
            "- The code is every .cs file at the top of the folder, compiled together with the .NET Framework's C# compiler " +
            "(C# 5: no string interpolation, no => members) against System, System.Core, System.Drawing, System.Windows.Forms " +
            "and FreeDesktop (namespace FreeDesktop).\n" +
            "- The first public class with a public void Start(Api api) is created and Start is called once; all work goes through api.\n" +
            "- Api: Id, Folder, Window (the main Form), Profiles and SelectedProfile (ProfileInfo: App, AppTitle, Name, IsMain, " +
            "Running, MemoryBytes, DataFolder, Key), Tabs and SelectedTab (TabInfo: Title, App, ProfileName, Handle, Selected); " +
            "events ProfileStarted, ProfileStopped (Action<ProfileInfo>), TabOpened, TabSelected (Action<TabInfo>); " +
            "bool StartProfile(string app, string name), void SelectTab(TabInfo tab), bool SendText(TabInfo tab, string text, bool pressEnter), " +
            "void Notice(string text), void Log(string text), int Scale(int pixels), string Get(string key, string fallback), " +
            "void Set(string key, string value), void AddPage(string title, Control content), void ShowPage(Control content), " +
            "void AddBarButton(string text, string tooltip, Action click), void AddProfileButton(string text, Action<ProfileInfo> click), " +
            "void AddTabMenuItem(string text, Action<TabInfo> click), void Every(int milliseconds, Action tick), void OnStop(Action cleanup).\n" +
            "- Everything added through api goes away by itself when the extension stops; use OnStop for anything else.";

        /// <summary>
        /// The installs and profiles are used only to find the coding agents for the combo box.
        /// </summary>
        public ExtensionsPage(List<Install> installs, List<Profile> profiles) {
            Dock = DockStyle.Fill;

            list = new ListView {
                View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false,
                Dock = DockStyle.Fill
            };
            list.Columns.Add("Extension", Ui.S(220));
            list.Columns.Add("State", Ui.S(260));
            // Each change of selection refreshes the buttons and the details; Fill also raises
            // this while it selects rows.
            list.SelectedIndexChanged += delegate { ShowDetails(); };

            var buttons = Ui.ButtonColumn();
            toggle = Command("Turn off", Toggle);
            make = Command("New extension...", MakeNew);
            change = Command("Change...", Change);
            undo = Command("Undo change", Undo);
            // Cancel is enabled only while agent is set, so the agent passed here is the one at
            // work.
            cancel = Command("Cancel", delegate { Agents.Kill(agent); });
            agents = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = Ui.S(150), Margin = Ui.P(0, 0, 0, 6) };
            // The first agent found is selected; with none, the combo box stays empty and
            // ShowDetails keeps New extension and Change disabled, since both need a selected
            // agent.
            foreach (Agent a in Agents.Find(installs, profiles)) agents.Items.Add(a);
            if (agents.Items.Count > 0) agents.SelectedIndex = 0;
            var agentsText = new Label {
                AutoSize = true, MaximumSize = new Size(Ui.S(150), 0),
                Text = agents.Items.Count > 0 ? "Coding agent:"
                    : "No coding agent found. FreeDesktop looks for Claude Code (claude.exe), Codex (codex.exe, or the one that comes with ChatGPT) and OpenCode (opencode.exe, or the one that comes with OpenCode)."
            };
            publish = Command("Publish", Publish);
            export = Command("Export...", Export);
            store = Command("Store...", ShowStore);
            agentsText.Margin = Ui.P(0, 8, 0, 2);
            // The controls go into the column in the order of this array.
            buttons.Controls.AddRange(new Control[] { toggle, store, publish, export, agentsText, agents, make, change, undo, cancel });

            output = new TextBox {
                Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Bottom,
                Height = Ui.S(140), Visible = false
            };

            details = new Label { Dock = DockStyle.Bottom, AutoSize = true, Padding = Ui.P(0, 10, 0, 0) };
            var where = new Label {
                Dock = DockStyle.Bottom, AutoSize = true, Padding = Ui.P(0, 10, 0, 0), ForeColor = SystemColors.GrayText,
                Text = "Each extension is a folder in " + Extensions.Dir + ". Hold Shift while FreeDesktop starts to run none of them."
            };
            // A MaximumSize width of 0 means no limit, so the labels would never wrap; the limit
            // is therefore kept at least Ui.S(100), however narrow the page gets.
            Resize += delegate {
                Size limit = new Size(Math.Max(Ui.S(100), ClientSize.Width - Padding.Horizontal), 0);
                details.MaximumSize = limit;
                where.MaximumSize = limit;
            };
            // Docking is laid out from the last added control back, so where takes the very
            // bottom, details sits above it, output above those, and list, added first, fills only
            // what the others leave.
            Controls.Add(list);
            Controls.Add(buttons);
            Controls.Add(output);
            Controls.Add(details);
            Controls.Add(where);
            // Start, Stop and Failed call this through Notify, and the rebuild is posted with
            // BeginInvoke so it runs on the UI thread; before the handle exists the notice is
            // dropped. Assigning replaces any earlier handler, so only the latest page is told.
            Extensions.Changed = delegate { if (IsHandleCreated) BeginInvoke((MethodInvoker)Fill); };
        }

        Button Command(string text, Action click) {
            Button b = new Button { Text = text, AutoSize = true, MinimumSize = Ui.S(150, 30), Margin = Ui.P(0, 0, 0, 6) };
            b.Click += delegate { click(); };
            return b;
        }

        ExtensionEntry Selected {
            // MultiSelect is off, so this is the one selected entry or null.
            get { return list.SelectedItems.Count == 1 ? (ExtensionEntry)list.SelectedItems[0].Tag : null; }
        }

        /// <summary>
        /// The checks are ordered: a running extension shows Running even with an old error, an off
        /// one shows Off over any error, and of an error only the text before the first line break
        /// is shown, since Compile joins up to five compiler errors with line breaks.
        /// </summary>
        static string State(ExtensionEntry e) {
            if (e.Running) return "Running";
            if (!e.Enabled) return "Off";
            if (e.Error != null) return "Failed: " + e.Error.Split('\n')[0];
            return Extensions.SafeMode ? "Not started (safe mode)" : "Not running";
        }

        // Rebuilds the list, keeping the selected extension by id.
        public void Fill() {
            // The id is read before Clear, which drops the selection.
            string keep = Selected != null ? Selected.Id : null;
            list.BeginUpdate();
            list.Items.Clear();
            foreach (ExtensionEntry e in Extensions.All) {
                var row = new ListViewItem(e.Name) { Tag = e };
                row.SubItems.Add(State(e));
                list.Items.Add(row);
                // Entries are matched by id, so the same extension stays selected after the rows
                // are rebuilt.
                if (e.Id == keep) row.Selected = true;
            }
            // When the kept id is gone, or nothing was selected, the first row is taken instead.
            if (list.SelectedItems.Count == 0 && list.Items.Count > 0) list.Items[0].Selected = true;
            list.EndUpdate();
            // Called again at the end so buttons and details are right even when the selection did
            // not change, as with an empty list.
            ShowDetails();
        }

        void ShowDetails() {
            ExtensionEntry e = Selected;
            // Export stays enabled while busy and is not tied to idle below.
            bool idle = agent == null && !publishing;
            toggle.Enabled = e != null && idle;
            make.Enabled = agents.SelectedItem != null && idle;
            change.Enabled = agents.SelectedItem != null && e != null && idle;
            undo.Enabled = e != null && e.HasBackup && idle;
            cancel.Enabled = agent != null;
            publish.Enabled = e != null && idle;
            export.Enabled = e != null;
            toggle.Text = e != null && !e.Enabled ? "Turn on" : "Turn off";
            // With nothing selected the details are blank, or say no extension exists when the
            // list is empty.
            if (e == null) { details.Text = Extensions.All.Count == 0 ? "No extension is installed." : ""; return; }
            // Read fills Version, Author and Description with "" when the manifest lacks them, so
            // these Length checks do not meet null for entries that Load has read.
            details.Text = e.Name + (e.Version.Length > 0 ? " " + e.Version : "") + (e.Author.Length > 0 ? " by " + e.Author : "")
                + (e.Description.Length > 0 ? "\n" + e.Description : "")
                + (e.Error != null ? "\n\nError: " + e.Error : "");
        }

        void Toggle() {
            ExtensionEntry e = Selected;
            if (e == null) return;
            // SetEnabled records the id in the off list and starts or stops the extension at once;
            // Fill then shows the new state.
            Extensions.SetEnabled(e, !e.Enabled);
            Fill();
        }

        // ------------------------------------------------------ sharing

        // Publish talks to the store for a while, so it runs off the UI thread; its lines come as they are said.
        void Publish() {
            ExtensionEntry e = Selected;
            if (e == null) return;
            output.Clear();
            output.Visible = true;
            Say("Publishing " + e.Name + "...");
            // Set before ShowDetails so the commands are already disabled when the work begins.
            publishing = true;
            ShowDetails();
            System.Threading.ThreadPool.QueueUserWorkItem(delegate {
                string result;
                // Each progress line is posted to the UI thread through Later; posts run in the
                // order they were made, so the lines show in the order they come.
                try { result = Publisher.Publish(e, line => Later(() => Say(line))); }
                catch (Exception ex) { result = "Could not publish: " + ex.Message; }
                // The final result is posted after every line, then the manifest is read again so
                // the list shows it as it is after publishing.
                Later(() => {
                    publishing = false;
                    Say(result);
                    Extensions.Read(e);
                    Fill();
                });
            });
        }

        void Export() {
            ExtensionEntry e = Selected;
            if (e == null) return;
            // The default file name is the extension id, e.g. clock-tab.zip.
            using (SaveFileDialog save = new SaveFileDialog { Filter = "ZIP archive|*.zip", FileName = e.Id + ".zip" }) {
                if (save.ShowDialog(this) != DialogResult.OK) return;
                try {
                    Export(e, save.FileName);
                    output.Visible = true;
                    Say(e.Name + " is exported to " + save.FileName + ".");
                } catch (Exception ex) { Program.Error("Export failed: " + ex.Message); }
            }
        }

        // A zip of extension.json and the top-level .cs files: what it takes to run it elsewhere.
        public static void Export(ExtensionEntry e, string zip) {
            // ZipFile.Open in Create mode fails when the file exists, so a file the person chose
            // to overwrite is removed first.
            if (File.Exists(zip)) File.Delete(zip);
            // Directory.GetFiles lists only the top level, so the .backup folder is not exported.
            using (ZipArchive archive = ZipFile.Open(zip, ZipArchiveMode.Create))
                foreach (string f in Directory.GetFiles(e.Dir).Where(f => f.EndsWith(".cs") || Path.GetFileName(f) == "extension.json"))
                    archive.CreateEntryFromFile(f, Path.GetFileName(f));
        }

        void ShowStore() {
            using (Form dialog = new Form {
                Text = "Store", AutoScaleMode = AutoScaleMode.None, Font = Font, StartPosition = FormStartPosition.CenterParent,
                ShowInTaskbar = false, MinimizeBox = false, Size = Ui.S(640, 420), Padding = Ui.P(12)
            }) {
                var items = new ListView { View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false, Dock = DockStyle.Fill };
                items.Columns.Add("Extension", Ui.S(180));
                items.Columns.Add("Version", Ui.S(70));
                items.Columns.Add("Author", Ui.S(110));
                items.Columns.Add("Here", Ui.S(150));
                var about = new Label { Dock = DockStyle.Bottom, AutoSize = true, MaximumSize = new Size(Ui.S(600), 0), Padding = Ui.P(0, 8, 0, 0) };
                var row = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Bottom, Padding = Ui.P(0, 8, 0, 0) };
                Button close = new Button { Text = "Close", DialogResult = DialogResult.Cancel, AutoSize = true };
                Button install = new Button { Text = "Install", AutoSize = true, Enabled = false };
                Button update = new Button { Text = "Update", AutoSize = true, Enabled = false };
                row.Controls.AddRange(new Control[] { close, update, install });
                dialog.Controls.Add(items);
                dialog.Controls.Add(about);
                dialog.Controls.Add(row);
                dialog.CancelButton = close;

                // Declared before it is assigned so get can call it; it is set below, before the
                // dialog opens and any button can be clicked.
                Action fill = null;
                Func<StoreItem> picked = () => items.SelectedItems.Count == 1 ? (StoreItem)items.SelectedItems[0].Tag : null;
                // An installed extension is matched to a store item by id, i.e. by folder name.
                Func<StoreItem, ExtensionEntry> local = x => Extensions.All.FirstOrDefault(e => e.Id == x.Id);
                // Update is offered for a copy from the store that the store has a newer version of.
                Func<StoreItem, bool> newer = x => local(x) != null && local(x).Source == "store" && Newer(x.Version, local(x).Version);
                items.SelectedIndexChanged += delegate {
                    StoreItem x = picked();
                    // Install is for items not installed at all; an installed one can only be
                    // updated, and only when newer allows it.
                    install.Enabled = x != null && local(x) == null;
                    update.Enabled = x != null && newer(x);
                    about.Text = x == null ? "" : x.Name + " " + x.Version + " by " + x.Author + "\n" + x.Description;
                };
                // The result stays on screen after the list is filled again, which selects the item.
                Action<StoreItem> get = x => {
                    string result;
                    try {
                        ExtensionEntry old = local(x);
                        // The installed copy is stopped before the store copy is installed over
                        // it; Reload then reads and starts the folder again.
                        if (old != null) Extensions.Stop(old);
                        string dir = Publisher.Install(x);
                        Reload(dir);
                        // First throws when Load found no entry for the folder; the catch turns
                        // that into the message shown.
                        ExtensionEntry e = Extensions.All.First(y => y.Dir == dir);
                        result = e.Name + " " + e.Version + (e.Running ? " is installed and running." : " is installed but not running: " + e.Error);
                    } catch (Exception ex) { result = "Could not install " + x.Name + ": " + ex.Message; }
                    // Rebuilding the list refreshes the Here column to the new version.
                    fill();
                    about.Text = result;
                };
                install.Click += delegate { if (picked() != null) get(picked()); };
                update.Click += delegate { if (picked() != null) get(picked()); };
                fill = delegate {
                    // The picked id is read before Clear, so the same item is selected again
                    // afterwards.
                    string keep = picked() != null ? picked().Id : null;
                    items.Items.Clear();
                    try {
                        foreach (StoreItem x in Publisher.Catalog()) {
                            var item = new ListViewItem(x.Name) { Tag = x };
                            item.SubItems.Add(x.Version);
                            item.SubItems.Add(x.Author);
                            // The Here column is empty when not installed, "update to 1.3" when
                            // the store's 1.3 is newer than a store copy, and otherwise
                            // "installed" with the local version.
                            item.SubItems.Add(local(x) == null ? "" : newer(x) ? "update to " + x.Version : "installed " + local(x).Version);
                            items.Items.Add(item);
                            if (x.Id == keep) item.Selected = true;
                        }
                        if (items.Items.Count == 0) about.Text = "The store has no extension yet.";
                    } catch (Exception ex) { about.Text = "Could not read the store: " + ex.Message; }
                };
                // The catalog is read on the UI thread, so the dialog opens only after it has been
                // read or has failed.
                fill();
                dialog.ShowDialog(this);
            }
        }

        // ------------------------------------------------------ coding agent

        void MakeNew() {
            // The answer is the name and the words, both trimmed; null when cancelled.
            string[] asked = Ask("New extension", true);
            if (asked == null) return;
            // The id comes from the name: "Clock Tab" gives clock-tab, then clock-tab-2 if that is taken.
            string id = Regex.Replace(asked[0].ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');
            // A name with no letters or digits, such as "!!!", gives an empty id, so it becomes
            // "extension".
            if (id.Length == 0) id = "extension";
            string dir = Path.Combine(Extensions.Dir, id);
            // The suffix starts at 2 and counts up until a folder name is free: clock-tab,
            // clock-tab-2, clock-tab-3.
            for (int n = 2; Directory.Exists(dir); n++) dir = Path.Combine(Extensions.Dir, id + "-" + n);
            // The manifest is written before the agent runs, creating the folder so the agent
            // works in it and Load later reads the given name; the description is left for the
            // agent, as the Guide asks.
            Extensions.WriteManifest(dir, new Dictionary<string, object> {
                { "name", asked[0] }, { "version", "1.0.0" }, { "author", Environment.UserName } });
            // The person's words come first, then the Guide.
            RunAgent(dir, asked[1] + "\n\n" + Guide, true);
        }

        void Change() {
            ExtensionEntry e = Selected;
            if (e == null) return;
            string[] asked = Ask("Change " + e.Name, false);
            if (asked == null) return;
            // The files before the change are kept, replacing an older backup.
            string backup = Path.Combine(e.Dir, ".backup");
            // Only one backup is kept, so only the latest change can be undone.
            if (Directory.Exists(backup)) Directory.Delete(backup, true);
            Directory.CreateDirectory(backup);
            // Only top-level files are copied, so .backup, being a folder, is not copied into
            // itself.
            foreach (string f in Directory.GetFiles(e.Dir)) File.Copy(f, Path.Combine(backup, Path.GetFileName(f)));
            RunAgent(e.Dir, asked[1] + "\n\n" + Guide, false);
        }

        void Undo() {
            ExtensionEntry e = Selected;
            if (e == null || !e.HasBackup) return;
            // Stopped before its files are replaced; Reload below starts it again if it is
            // enabled.
            Extensions.Stop(e);
            string backup = Path.Combine(e.Dir, ".backup");
            // This deletes every top-level file, including ones the change added, while .backup,
            // being a folder, stays to copy from.
            foreach (string f in Directory.GetFiles(e.Dir)) File.Delete(f);
            foreach (string f in Directory.GetFiles(backup)) File.Copy(f, Path.Combine(e.Dir, Path.GetFileName(f)));
            // The backup is deleted once its files are back in place.
            Directory.Delete(backup, true);
            Reload(e.Dir);
            Say("The change to " + e.Name + " is undone.");
        }

        // A new extension (fresh) that the agent does not finish goes again; a changed one keeps its files.
        void RunAgent(string dir, string prompt, bool fresh) {
            Agent a = agents.SelectedItem as Agent;
            // Without a selected agent nothing happens; for a fresh extension the folder with its
            // manifest stays.
            if (a == null) return;
            output.Clear();
            output.Visible = true;
            Say(a.Title + " is at work in " + dir + "...");
            try {
                // Lines and the end come on other threads.
                agent = Agents.Run(a, dir, prompt, line => Later(() => Say(line)), code => Later(() => Finished(dir, code, fresh)));
            } catch (Exception ex) {
                Say("Could not start " + a.Title + ": " + ex.Message);
                // When the agent cannot start, a fresh folder is removed so no extension with only
                // a manifest is left; a changed one keeps its files and its backup.
                if (fresh) Directory.Delete(dir, true);
            }
            // Disables the commands while the agent works, or re-enables them when it did not
            // start.
            ShowDetails();
        }

        void Finished(string dir, int code, bool fresh) {
            agent = null;
            Say(code == 0 ? "Done. The extension is loaded again." : "The agent ended with exit code " + code + "; nothing was loaded.");
            // On a non-zero exit a changed extension keeps whatever files the agent left, and its
            // running copy keeps the code it was compiled from; Undo can restore the backup.
            if (code == 0) Reload(dir);
            else if (fresh && Directory.Exists(dir)) Directory.Delete(dir, true);
            ShowDetails();
        }

        // Stops it, reads its manifest and code afresh and starts it, so the change is live.
        void Reload(string dir) {
            // Load comes first so a newly made folder gets an entry; if the folder is gone, e is
            // null and nothing more is done.
            Extensions.Load();
            ExtensionEntry e = Extensions.All.FirstOrDefault(x => x.Dir == dir);
            if (e == null) return;
            Extensions.Stop(e);
            Extensions.Read(e);
            // Start compiles the folder's files anew; an extension in the off list, or any in safe
            // mode, stays stopped.
            if (e.Enabled && !Extensions.SafeMode) Extensions.Start(e);
            Fill();
            // Fill kept the earlier selection, so the reloaded extension is selected here by
            // reference.
            foreach (ListViewItem row in list.Items) row.Selected = row.Tag == e;
        }

        void Say(string line) {
            // A multiline TextBox breaks lines only at "\r\n" (Environment.NewLine), so a bare
            // "\n" is replaced.
            output.AppendText(line.Replace("\n", Environment.NewLine) + Environment.NewLine);
        }

        /// <summary>
        /// Used by callbacks from other threads; when the page has no handle or is disposed, the
        /// work is dropped.
        /// </summary>
        void Later(Action work) {
            try { if (IsHandleCreated && !IsDisposed) BeginInvoke((MethodInvoker)delegate { work(); }); }
            catch (InvalidOperationException) { }
        }

        // The person's words, with a name for a new extension; null when cancelled.
        string[] Ask(string title, bool withName) {
            using (Form dialog = new Form {
                Text = title, AutoScaleMode = AutoScaleMode.None, Font = Font, FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false, StartPosition = FormStartPosition.CenterParent,
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = Ui.P(12)
            }) {
                var layout = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, Dock = DockStyle.Fill };
                TextBox name = new TextBox { Width = Ui.S(400) };
                TextBox words = new TextBox { Width = Ui.S(400), Height = Ui.S(120), Multiline = true, AcceptsReturn = true, ScrollBars = ScrollBars.Vertical };
                if (withName) {
                    layout.Controls.Add(new Label { Text = "Name:", AutoSize = true });
                    layout.Controls.Add(name);
                }
                layout.Controls.Add(new Label { Text = withName ? "What should it do?" : "What should change?", AutoSize = true });
                layout.Controls.Add(words);
                var row = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Fill };
                Button cancelButton = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
                Button ok = new Button { Text = "Run agent", AutoSize = true };
                // The OK button has no DialogResult of its own, so the dialog stays open until the
                // words, and the name when asked, are not blank.
                ok.Click += delegate {
                    if ((!withName || name.Text.Trim().Length > 0) && words.Text.Trim().Length > 0) dialog.DialogResult = DialogResult.OK;
                };
                row.Controls.Add(cancelButton);
                row.Controls.Add(ok);
                layout.Controls.Add(row);
                dialog.Controls.Add(layout);
                dialog.CancelButton = cancelButton;
                if (dialog.ShowDialog(this) != DialogResult.OK) return null;
                // The name is "" when none was asked; Change uses only the words.
                return new[] { name.Text.Trim(), words.Text.Trim() };
            }
        }

        /// <summary>
        /// Whether version text a is newer than b, comparing the dot-separated parts as numbers, a
        /// missing part counting as 0: "1.10" is newer than "1.9", and "1.2" equals "1.2.0".
        /// </summary>
        public static bool Newer(string a, string b) {
            // "1.10" against "1.9" gives parts [1,10] and [1,9]; at index 1, 10 > 9, so it is
            // newer.
            int[] x = Parts(a), y = Parts(b);
            for (int i = 0; i < Math.Max(x.Length, y.Length); i++) {
                int l = i < x.Length ? x[i] : 0, r = i < y.Length ? y[i] : 0;
                if (l != r) return l > r;
            }
            // Equal versions are not newer, so the store offers no update for the same version.
            return false;
        }

        /// <summary>
        /// Each part counts by its leading digits: null gives [0], "2.0-beta" gives [2,0], "v2"
        /// gives [0], and digits too long for an int fail TryParse and count as 0.
        /// </summary>
        static int[] Parts(string v) {
            return (v ?? "").Split('.').Select(p => {
                int n;
                string digits = new string(p.Trim().TakeWhile(char.IsDigit).ToArray());
                return int.TryParse(digits, out n) ? n : 0;
            }).ToArray();
        }
    }
}

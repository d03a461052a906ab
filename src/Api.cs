/*
 * One Api object per extension mediates all its access to the window. Every registration, such as
 * pages, bar and profile buttons, timers and cleanup callbacks, records an undo action, and every
 * call into extension code passes through Guard. Once Undo runs, Stopped silences late callbacks
 * and the added items are removed in reverse order. Window state is reached through
 * MainForm.Current at call time, so the form must exist.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;

namespace FreeDesktop {
    // FreeDesktop's part of the contract with an extension. Everything an
    // extension does goes through here, so it cannot reach into the window's
    // fields.
    public sealed class Api {
        internal readonly ExtensionEntry Owner;
        internal bool Stopped;
        /// <summary>
        /// Run last-in-first-out by Undo.
        /// </summary>
        readonly List<Action> undo = new List<Action>();
        /// <summary>
        /// Lets ShowPage find a tab by its content; an unknown control is ignored.
        /// </summary>
        readonly Dictionary<Control, TabItem> pages = new Dictionary<Control, TabItem>();

        internal Api(ExtensionEntry owner) { Owner = owner; }

        public string Id { get { return Owner.Id; } }
        public string Folder { get { return Owner.Dir; } }
        public Form Window { get { return MainForm.Current; } }
        public IList<ProfileInfo> Profiles { get { return MainForm.Current.ProfileInfos(); } }
        public ProfileInfo SelectedProfile { get { return MainForm.Current.SelectedProfile; } }
        public IList<TabInfo> Tabs { get { return MainForm.Current.TabInfos(); } }
        public TabInfo SelectedTab { get { return Tabs.FirstOrDefault(t => t.Selected); } }

        public event Action<ProfileInfo> ProfileStarted;
        public event Action<ProfileInfo> ProfileStopped;
        public event Action<TabInfo> TabOpened;
        public event Action<TabInfo> TabSelected;

        public bool StartProfile(string app, string name) { return MainForm.Current.StartProfile(app, name); }
        public void SelectTab(TabInfo tab) { MainForm.Current.SelectTab(tab); }
        public bool SendText(TabInfo tab, string text, bool pressEnter) { return MainForm.Current.SendText(tab, text, pressEnter); }
        public void Notice(string text) { MainForm.Current.ShowNotice(Owner.Name + ": " + text); }
        public void Log(string text) { Program.Log("[" + Id + "] " + text); }
        public int Scale(int pixels) { return Ui.S(pixels); }

        public string Get(string key, string fallback) {
            // Keys get an "ext.<Id>." prefix, so extensions cannot read or overwrite each other's
            // settings.
            string value = Settings.Get("ext." + Id + "." + key, null);
            // Reverses Set's escaping: a stored backslash-n becomes a newline, backslash-r a
            // carriage return, and two backslashes one; other backslash pairs stay as they are.
            if (value != null)
                return Regex.Replace(value, @"\\([\\nr])",
                    m => m.Groups[1].Value == "n" ? "\n" : m.Groups[1].Value == "r" ? "\r" : "\\");
            return fallback;
        }

        public void Set(string key, string value) {
            Settings.Set("ext." + Id + "." + key,
                (value ?? "").Replace("\\", "\\\\").Replace("\r", "\\r").Replace("\n", "\\n"));
        }

        public void AddPage(string title, Control content) {
            TabItem tab = MainForm.Current.AddPage(title, Color.FromArgb(139, 125, 255), content);
            pages[content] = tab;
            undo.Add(() => MainForm.Current.RemovePage(tab));
        }

        public void ShowPage(Control content) {
            TabItem tab;
            if (pages.TryGetValue(content, out tab)) MainForm.Current.ShowPage(tab);
        }

        public void AddBarButton(string text, string tooltip, Action click) {
            BarButton button = new BarButton { Text = text, Tip = tooltip, Click = Guard(click) };
            MainForm.Current.AddBarButton(button);
            undo.Add(() => MainForm.Current.RemoveBarButton(button));
        }

        public void AddProfileButton(string text, Action<ProfileInfo> click) {
            // The handler receives whichever profile is selected at the moment of the click.
            Button button = MainForm.Current.AddProfileButton(text, Guard(() => click(MainForm.Current.SelectedProfile)));
            undo.Add(() => MainForm.Current.RemoveProfileButton(button));
        }

        public void AddTabMenuItem(string text, Action<TabInfo> click) {
            // These items are tracked by Extensions and removed in Undo through
            // RemoveTabMenuItems, not through the undo list.
            Extensions.AddTabMenuItem(this, text, t => Guard(() => click(t))());
        }

        public void Every(int milliseconds, Action tick) {
            // Intervals below 50 ms are raised to 50, so Every(10, tick) fires every 50 ms; ticks
            // arrive through the window's message loop.
            var timer = new System.Windows.Forms.Timer { Interval = Math.Max(50, milliseconds) };
            Action safe = Guard(tick);
            timer.Tick += (s, e) => safe();
            timer.Start();
            undo.Add(() => { timer.Stop(); timer.Dispose(); });
        }

        public void OnStop(Action cleanup) { undo.Add(cleanup); }

        internal void RaiseProfile(ProfileInfo p, bool started) {
            Action<ProfileInfo> handler = started ? ProfileStarted : ProfileStopped;
            // A null profile drops the event silently.
            if (handler != null && p != null) Guard(() => handler(p))();
        }

        internal void RaiseTab(TabInfo t, bool opened) {
            Action<TabInfo> handler = opened ? TabOpened : TabSelected;
            if (handler != null) Guard(() => handler(t))();
        }

        internal Action Guard(Action work) {
            return () => {
                // Stopped is read at call time, so wrappers made before Undo become no-ops
                // afterwards; exceptions go to Extensions.Failed with the owner.
                if (Stopped) return;
                try { work(); } catch (Exception ex) { Extensions.Failed(Owner, ex); }
            };
        }

        internal void Undo() {
            // Set first so a tick or callback fired during cleanup does nothing; a failing cleanup
            // is logged and the rest still run.
            Stopped = true;
            for (int i = undo.Count - 1; i >= 0; i--) {
                try { undo[i](); } catch (Exception ex) { Program.Log("[" + Id + "] cleanup: " + ex.Message); }
            }
            undo.Clear();
            pages.Clear();
            Extensions.RemoveTabMenuItems(this);
        }
    }
}

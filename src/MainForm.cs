/*
 * Lists the sign-in profiles with their running state and memory use, and runs the profile
 * commands. Slow commands go through Background, so their result lands back on the UI thread. A
 * thread-pool timer polls Launcher.Running, and the UI thread swaps in the running, memory and
 * pidToKey maps. Scan uses those maps to recognise app windows of our profiles and re-parents them
 * into hostPanel as tabs. Keep, on a 200 ms timer, then holds every hosted window in its parked,
 * shown or app-hidden state and in the place Slot computes, alone or in a grid. WinEvent hooks, a
 * low-level mouse watch and a separate tab bar window driven by UpdateBar handle moves, pane drags
 * and focus, and the public members near the end give extensions a view of profiles and tabs and
 * ways to act on them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Timer = System.Windows.Forms.Timer;

namespace FreeDesktop {
  // The window that lists the profiles and does the work on them.
  internal sealed class MainForm : Form {
    /// <summary>
    /// Id of the F11 hot key: registered on Activated, unregistered on Deactivate and matched in
    /// WndProc.
    /// </summary>
    const int FullScreenKey = 1;

    /// <summary>
    /// Win32 window-long indexes and style bits. Adopt and Keep use them to make an app window a
    /// frameless child of hostPanel, Release uses them to undo that, and SetFullScreen uses them to
    /// strip this form's caption and frame.
    /// </summary>
    const int GWL_STYLE = -16, GWL_EXSTYLE = -20;
    const long WS_POPUP = 0x80000000L, WS_OVERLAPPEDWINDOW = 0x00CF0000L, WS_CAPTION = 0x00C00000L,
      WS_THICKFRAME = 0x00040000L, WS_CHILD = 0x40000000L, WS_VISIBLE = 0x10000000L,
      WS_CLIPSIBLINGS = 0x04000000L, WS_EX_APPWINDOW = 0x00040000L;
    /// <summary>
    /// ShowWindow commands and SetWindowPos flags used by the window moves below.
    /// </summary>
    const int SW_HIDE = 0, SW_SHOWNA = 8, SW_RESTORE = 9;
    const uint SWP_NOSIZE = 0x1, SWP_NOMOVE = 0x2, SWP_NOZORDER = 0x4, SWP_NOACTIVATE = 0x10, SWP_FRAMECHANGED = 0x20;
    /// <summary>
    /// WinEvent ids hooked in Load and told apart in WinEvent.
    /// </summary>
    const uint EVENT_SYSTEM_FOREGROUND = 3, EVENT_SYSTEM_MOVESIZESTART = 10;
    /// <summary>
    /// WM_HOTKEY and WM_COPYDATA arrive in WndProc. WM_NCLBUTTONDOWN with HTCAPTION is sent to this
    /// form to start a move of the whole window.
    /// </summary>
    const int WM_CLOSE = 0x10, WM_CANCELMODE = 0x1F, WM_COPYDATA = 0x4A, WM_NCLBUTTONDOWN = 0xA1, WM_HOTKEY = 0x312;
    const int HTCAPTION = 2, VK_LBUTTON = 1;
    const uint VK_F11 = 0x7A;

    /// <summary>
    /// Set by the constructor to the form last built, so code outside the form can reach it.
    /// </summary>
    public static MainForm Current;
    readonly List<Install> installs;
    readonly List<Profile> profiles;
    readonly TopBar tabs;
    readonly TabItem profilesTab;
    readonly Panel profilesPage;
    readonly TabItem extensionsTab;
    ExtensionsPage extensionsPage;
    readonly List<TabItem> pages;               // Profiles, Extensions, and what extensions add
    FlowLayoutPanel profileButtons;             // the Profiles page buttons; extensions add theirs here
    readonly HostPanel hostPanel;

    readonly ListView list;
    readonly Button start, shortcut, folder, remove, close, mcp, export, clear, update;
    readonly CheckBox autoUpdate;
    readonly Timer updateTimer;
    /// <summary>
    /// Bytes in use per profile key, from the last poll. Each pass replaces the whole map; a close
    /// only removes its own key.
    /// </summary>
    Dictionary<string, long> memory = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// 0 or 1, switched with Interlocked.Exchange, so the hourly timer and the button cannot start
    /// two rounds. The worker resets it before reporting.
    /// </summary>
    int updating;    // an update round is running; one at a time
    readonly CheckBox combine;
    readonly Label notice, hint;
    readonly System.Threading.Timer poll;
    readonly Timer keepTimer, scanTimer, relayTimer;
    readonly List<Hosted> hosted = new List<Hosted>();
    /// <summary>
    /// Windows Scan must not adopt again: ones given back through the tab menu, and ones whose
    /// re-parenting failed. Scan prunes handles that no longer exist, and SetCombine(false) empties
    /// the set.
    /// </summary>
    readonly HashSet<IntPtr> released = new HashSet<IntPtr>();
    /// <summary>
    /// Cache of IsAppProcess answers per process id. Poll clears it on every pass, so a reused id
    /// is looked up again.
    /// </summary>
    readonly Dictionary<uint, bool> appProcess = new Dictionary<uint, bool>();
    readonly Dictionary<string, string> lastActive = new Dictionary<string, string>();   // app -> profile, for sign-in links
    readonly Native.WinEventProc onWinEvent;
    readonly List<IntPtr> hooks = new List<IntPtr>();

    /// <summary>
    /// Profile key to the process id the last poll recorded for it. Each pass replaces the map.
    /// </summary>
    Dictionary<string, int> running = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Reverse of running, used by Scan and WinEvent to map a window's process to its profile. It
    /// holds one process id per profile: the one running holds.
    /// </summary>
    Dictionary<int, string> pidToKey = new Dictionary<int, string>();
    readonly Timer barTimer, focusCheck, dragTimer;
    readonly MouseWatch mouse;                    // low-level watch of the mouse buttons
    IntPtr self;                                  // our window, for recognising our own clicks
    /// <summary>
    /// Loading tabs for profiles started while tabs are on. Each one stays until its window is
    /// adopted, the tab is closed, or 300 s pass.
    /// </summary>
    readonly List<Pending> pendingStarts = new List<Pending>();
    /// <summary>
    /// A counter, since several Background jobs may overlap. Close, Export, Clear and Remove stay
    /// disabled until the count is back at zero.
    /// </summary>
    int working;        // background jobs that are running
    /// <summary>
    /// focusTarget is the pane EnsureFocus checks. paneDrag is the pane being dragged, and
    /// paneDropTarget is the pane it currently hovers over.
    /// </summary>
    Hosted focusTarget, paneDrag, paneDropTarget;
    /// <summary>
    /// polled: a poll has reached the UI. swept: Scan has taken in the windows present at start-up.
    /// placed: PlaceOver has run once. fromClick: a tab change came from a click in a pane and must
    /// not move focus. menuOpen keeps the bar up. barWanted: the bar is called or within its 600 ms
    /// grace.
    /// </summary>
    bool polled, swept, placed, sideBySide, fullScreen, fromClick, menuOpen, barWanted;
    DateTime barSeen;
    Rectangle windowBounds;
    bool windowWasMaximized;
    long windowStyle;
    /// <summary>
    /// polling is Poll's Interlocked guard. pollEvery mirrors the period last given to poll, which
    /// starts at 4000 ms.
    /// </summary>
    int polling, pollEvery = 4000;
    /// <summary>
    /// Names given to Safe whose error was already logged, so each kind is logged once per run.
    /// </summary>
    readonly HashSet<string> failedOnce = new HashSet<string>();

    Hosted pressedPane, lastPressPane;       // where a press landed, and what a recent press was on
    /// <summary>
    /// Time of the last press inside this form, read by ClickedRecently.
    /// </summary>
    DateTime lastPress;

    /// <summary>
    /// Builds the Profiles page, the hidden host panel and the tab bar, then wires the timers.
    /// Hooks, the mouse watch and most timers start only in Load, once a window handle exists.
    /// </summary>
    public MainForm(List<Install> installs) {
      Current = this;
      this.installs = installs;
      profiles = Profiles.Load(installs);

      AutoScaleMode = AutoScaleMode.None;
      Text = "FreeDesktop";
      Font = new Font("Segoe UI", 9F);
      ClientSize = Ui.S(780, 440);
      MinimumSize = Ui.S(640, 380);
      StartPosition = FormStartPosition.CenterScreen;
      // An unreadable icon leaves Icon unset, and the tab bar is then built without an image.
      try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch (Exception) { }

      tabs = new TopBar(Icon != null ? Icon.ToBitmap() : null);
      profilesTab = new TabItem { Text = "Profiles", Accent = Color.FromArgb(120, 120, 120) };
      profilesPage = new Panel();
      extensionsTab = new TabItem { Text = "Extensions", Accent = Color.FromArgb(139, 125, 255) };
      pages = new List<TabItem>();
      hostPanel = new HostPanel();

      list = new ListView();
      list.View = View.Details;
      list.FullRowSelect = true;
      list.MultiSelect = false;
      list.HideSelection = false;
      list.Dock = DockStyle.Fill;
      list.Columns.Add("Profile", Ui.S(150));
      list.Columns.Add("App", Ui.S(90));
      list.Columns.Add("Status", Ui.S(80));
      list.Columns.Add("Memory", Ui.S(80), HorizontalAlignment.Right);
      list.Columns.Add("Data folder", Ui.S(250));
      // A selection change re-evaluates which buttons apply. A double-click does the same as
      // Start.
      list.SelectedIndexChanged += delegate { UpdateButtons(); };
      list.DoubleClick += delegate { StartSelected(); };

      var buttons = Ui.ButtonColumn();
      Button add = MakeButton("New profile...", delegate { AddProfile(); });
      start = MakeButton("Start", delegate { StartSelected(); });
      shortcut = MakeButton("Create shortcut", delegate { CreateShortcut(); });
      folder = MakeButton("Open data folder", delegate { OpenFolder(); });
      remove = MakeButton("Remove...", delegate { RemoveSelected(); });
      close = MakeButton("Close", delegate { CloseSelected(); });
      mcp = MakeButton("Copy MCP from main", delegate { CopyMcp(); });
      export = MakeButton("Export data...", delegate { ExportSelected(); });
      clear = MakeButton("Clear data...", delegate { ClearSelected(); });
      update = MakeButton("Update apps", delegate { RunUpdates(asked: true); });
      // The order here is the order on screen, top to bottom. Buttons added through
      // AddProfileButton come after Update apps.
      buttons.Controls.AddRange(new Control[] { start, close, add, shortcut, folder, mcp, export, clear, remove, update });
      profileButtons = buttons;

      autoUpdate = new CheckBox();
      autoUpdate.Text = "Install app updates automatically (once a day, apps that are not open)";
      autoUpdate.AutoSize = true;
      autoUpdate.Dock = DockStyle.Bottom;
      autoUpdate.Padding = Ui.P(0, 4, 0, 0);
      // Only a stored "0" turns auto-update off, so a setting that was never written counts as on.
      autoUpdate.Checked = Settings.Get("auto-update", "1") != "0";
      autoUpdate.CheckedChanged += delegate { Settings.Set("auto-update", autoUpdate.Checked ? "1" : "0"); };

      combine = new CheckBox();
      combine.Text = "Show open app windows as tabs in this window";
      combine.AutoSize = true; combine.Dock = DockStyle.Bottom; combine.Padding = Ui.P(0, 10, 0, 0);
      combine.Checked = Settings.Tabs;
      combine.CheckedChanged += delegate { SetCombine(combine.Checked); };

      notice = new Label { Dock = DockStyle.Bottom, AutoSize = true, Padding = Ui.P(0, 8, 0, 0), ForeColor = Color.FromArgb(0, 102, 204) };
      hint = new Label { Dock = DockStyle.Bottom, AutoSize = true, Padding = Ui.P(0, 10, 0, 0), ForeColor = SystemColors.GrayText };
      // Wrapping labels need a maximum width before they grow in height. The width follows the
      // page's inner width and never drops below Ui.S(100).
      Action fillHints = delegate {
        Size limit = new Size(Math.Max(Ui.S(100), profilesPage.ClientSize.Width - profilesPage.Padding.Horizontal), 0);
        hint.MaximumSize = limit;
        notice.MaximumSize = limit;
      };
      profilesPage.Dock = DockStyle.Fill;
      // The top padding leaves room for the tab bar. The bar is a separate owned window laid over
      // the top of the client area by PlaceBar, not a docked control.
      profilesPage.Padding = new Padding(Ui.S(12), tabs.Height + Ui.S(12), Ui.S(12), Ui.S(12));
      profilesPage.Controls.Add(list);
      profilesPage.Controls.Add(buttons);
      profilesPage.Controls.Add(hint);
      profilesPage.Controls.Add(notice);
      profilesPage.Controls.Add(combine);
      profilesPage.Controls.Add(autoUpdate);

      hostPanel.Dock = DockStyle.Fill;
      hostPanel.BackColor = Color.FromArgb(17, 18, 20);
      hostPanel.Visible = false;
      // Resizing the host area refits every displayed window. Parked and app-hidden windows are
      // fitted when they show again.
      hostPanel.Resize += delegate {
        foreach (Hosted w in hosted.Where(h => !h.HiddenByUs && !h.AppHidden)) Fit(w);
      };
      // Side by side is restored from the "split" setting that SetSideBySide writes.
      sideBySide = Settings.Get("split", "0") == "1";
      tabs.SideBySide = sideBySide;
      tabs.SideBySideClicked += delegate { SetSideBySide(!sideBySide); };
      tabs.FullScreenClicked += delegate { SetFullScreen(!fullScreen); };

      extensionsPage = new ExtensionsPage(installs, profiles);
      // Extension pages share the Profiles padding, so their content also starts below the tab
      // bar.
      extensionsPage.Padding = profilesPage.Padding;

      // All three areas fill the form. ShowSelected decides by visibility which one is seen.
      Controls.Add(profilesPage);
      Controls.Add(extensionsPage);
      Controls.Add(hostPanel);

      profilesTab.Page = profilesPage;
      extensionsTab.Page = extensionsPage;
      pages.Add(profilesTab);
      pages.Add(extensionsTab);
      tabs.Add(profilesTab);
      tabs.Add(extensionsTab);
      tabs.Selected = profilesTab;
      // Any selection change in the bar, by a click or by code setting tabs.Selected, runs
      // ShowSelected.
      tabs.SelectionChanged += delegate { ShowSelected(); };
      tabs.MenuRequested += TabMenu;
      profilesPage.Resize += delegate { fillHints(); };
      fillHints();

      // Fill needs the list and buttons in place. The first row is then selected so the buttons
      // have something to act on.
      Fill();
      if (list.Items.Count > 0) list.Items[0].Selected = true;

      // Kept in a field because native code keeps calling it through the hooks; a delegate passed
      // only inline could be collected while still in use.
      onWinEvent = OnWinEvent;
      // UI-thread timers: Keep every 200 ms, Scan every second, KeepRelay every 2 s, the bar every
      // 30 ms (Pace changes this), the focus check 120 ms after a click, and drag polling every 15
      // ms. Each tick runs inside Safe, so an error is logged once and the timer keeps going.
      keepTimer = new Timer { Interval = 200 }; keepTimer.Tick += delegate { Safe("tabs", Keep); };
      scanTimer = new Timer { Interval = 1000 }; scanTimer.Tick += delegate { Safe("scan", Scan); };
      relayTimer = new Timer { Interval = 2000 }; relayTimer.Tick += delegate { Safe("links", KeepRelay); };
      barTimer = new Timer { Interval = 30 }; barTimer.Tick += delegate { Safe("bar", UpdateBar); };
      focusCheck = new Timer { Interval = 120 }; focusCheck.Tick += delegate { Safe("focus", EnsureFocus); };
      dragTimer = new Timer { Interval = 15 }; dragTimer.Tick += delegate { Safe("drag", () => DragTick()); };
      // MouseWatch reports presses to OnPress, and a far move with the button held to OnDrag.
      mouse = new MouseWatch(OnPress, OnDrag);
      tabs.Reordered += delegate { Relayout(); };

      Load += delegate {
        // Foreground changes feed lastActive. Move/size starts let WinEvent stop hosted windows
        // from moving themselves.
        hooks.Add(Native.SetWinEventHook(EVENT_SYSTEM_FOREGROUND, EVENT_SYSTEM_FOREGROUND, IntPtr.Zero, onWinEvent, 0, 0, 2));
        hooks.Add(Native.SetWinEventHook(EVENT_SYSTEM_MOVESIZESTART, EVENT_SYSTEM_MOVESIZESTART, IntPtr.Zero, onWinEvent, 0, 0, 2));
        // Handle is read here on the UI thread and stored, so OnPress only compares against a
        // saved value.
        self = Handle;
        mouse.Start();
        SystemEvents.DisplaySettingsChanged += OnDisplayChanged;
        tabs.Owner = this;
        PlaceBar();
        tabs.Show();
        barTimer.Start(); keepTimer.Start(); scanTimer.Start(); relayTimer.Start();
        // Called once right away, so the relay state does not wait for the first 2 s tick.
        KeepRelay();
        // The other pages and their data folders don't belong behind the window's first paint.
        BeginInvoke((MethodInvoker)delegate {
          Safe("extensions", Extensions.StartAll);
          extensionsPage.Fill();
        });
      };
      // F11 toggles full screen while this window is active.
      Activated += delegate { FocusSelected(); Native.RegisterHotKey(Handle, FullScreenKey, 0, VK_F11); };
      Deactivate += delegate { Native.UnregisterHotKey(Handle, FullScreenKey); };
      Move += delegate { PlaceBar(); };
      Resize += delegate { PlaceBar(); };
      FormClosing += delegate { Shutdown(); };
      // Runs Poll on a thread-pool thread at once and then every 4 s; PacePoll changes the period
      // later. A pass that ends before the handle exists is dropped by Poll's IsHandleCreated
      // check.
      poll = new System.Threading.Timer(delegate { Poll(); }, null, 0, 4000);
      updateTimer = new Timer { Interval = 60000 };   // first check one minute after the start
      // After the first tick the timer fires hourly. RunUpdates itself skips when auto-update is
      // off or the last round was under 20 hours ago.
      updateTimer.Tick += delegate { updateTimer.Interval = 3600000; RunUpdates(asked: false); };
      updateTimer.Start();
    }

    /// <summary>
    /// Every button, built-in or added by an extension, gets the same minimum size and spacing. The
    /// overload below styles a button that already exists.
    /// </summary>
    Button MakeButton(string text, EventHandler click) {
      Button b = new Button();
      MakeButton(b, text, click);
      return b;
    }

    void MakeButton(Button b, string text, EventHandler click) {
      b.Text = text;
      b.AutoSize = true;
      b.MinimumSize = Ui.S(150, 30);
      b.Padding = Ui.P(6, 0, 6, 0);
      b.Margin = Ui.P(0, 0, 0, 6);
      b.Click += click;
    }

    /// <summary>
    /// Null unless exactly one row is selected. MultiSelect is off, so null means nothing is
    /// selected.
    /// </summary>
    Profile Selected {
      get { return list.SelectedItems.Count == 1 ? (Profile)list.SelectedItems[0].Tag : null; }
    }

    // The window behind the visible tab, to change what is arranged with it.
    Hosted SelectedWindow { get { return tabs.Selected == null ? null : tabs.Selected.Window; } }

    /// <summary>
    /// The install whose app matches the profile's, or null when that app is not installed here.
    /// Every command that needs to run the app returns early on null.
    /// </summary>
    Install InstallOf(Profile p) {
      return installs.FirstOrDefault(i => i.App == p.App);
    }

    /// <summary>
    /// "Not installed" takes priority over the running check. Otherwise it shows "Running" when the
    /// last poll saw the key, else "-".
    /// </summary>
    string Status(Profile p) {
      if (InstallOf(p) == null) return "Not installed";
      return running.ContainsKey(p.Key) ? "Running" : "-";
    }

    /// <summary>
    /// Rebuilds every row, ordered by the app's position in Apps.All with each app's main profile
    /// first. The previous selection is matched by reference, so a profile removed in the meantime
    /// leaves no row selected.
    /// </summary>
    void Fill() {
      Profile keep = Selected;
      list.BeginUpdate();
      list.Items.Clear();
      foreach (Profile p in profiles.OrderBy(p => Array.IndexOf(Apps.All, p.App)).ThenBy(p => p.IsMain ? 0 : 1)) {
        ListViewItem row = new ListViewItem(p.IsMain ? "Main (normal " + p.App.Title + ")" : p.Name);
        row.SubItems.Add(p.App.Title);
        row.SubItems.Add(Status(p));
        row.SubItems.Add(Memory(p));
        row.SubItems.Add(p.IsMain ? "default" : p.Dir);
        row.Tag = p;
        list.Items.Add(row);
        if (p == keep) row.Selected = true;
      }
      list.EndUpdate();
      UpdateButtons();
    }

    /// <summary>
    /// Empty when the last poll had no positive figure. Below 1 GiB the bytes are shifted down 20
    /// bits: 524,288,000 gives "500 MB". From 1 GiB on one decimal is shown: 1,610,612,736 gives
    /// "1.5 GB".
    /// </summary>
    string Memory(Profile p) {
      long b;
      if (!memory.TryGetValue(p.Key, out b) || b <= 0) return "";
      if (b < 1024L * 1024 * 1024) return (b >> 20) + " MB";
      return (b / 1073741824.0).ToString("0.0") + " GB";
    }

    /// <summary>
    /// Each command is enabled only where it can act. Close needs a running profile. Close, Export,
    /// Clear and Remove wait until no Background job runs. The main profile gets no shortcut,
    /// folder, MCP copy or removal. Update waits for the running round.
    /// </summary>
    void UpdateButtons() {
      Profile selected = Selected;
      bool installed = selected != null && InstallOf(selected) != null;
      bool busy = selected != null && running.ContainsKey(selected.Key);
      bool idle = working == 0;
      close.Enabled = busy && idle;
      mcp.Enabled = installed && !selected.IsMain && selected.App.McpFile != null;
      export.Enabled = installed && idle;
      clear.Enabled = installed && idle;
      update.Enabled = updating == 0;
      start.Enabled = installed;
      shortcut.Enabled = installed && !selected.IsMain;
      folder.Enabled = selected != null && !selected.IsMain;
      remove.Enabled = selected != null && !selected.IsMain && idle;

      // With nothing selected, the hint comes from the first install's app.
      AppDef app = selected != null ? selected.App : installs[0].App;
      hint.Text = app.SignIn;
    }

    // ------------------------------------------------------- what's running

    void Poll() {
      // One pass at a time, so slow passes don't queue up.
      if (Interlocked.Exchange(ref polling, 1) == 1) return;
      // Launcher.Running is queried on this worker thread. Only the swap into the form's fields
      // runs on the UI thread through BeginInvoke, so the UI never sees half-updated maps.
      try {
        Dictionary<string, long> mem;
        Dictionary<string, int> now = Launcher.Running(installs, out mem);
        if (IsHandleCreated) BeginInvoke((MethodInvoker)delegate {
          // The opened and closed keys are the difference between the old and the new running
          // maps, computed before the swap.
          List<string> openedNow = now.Keys.Where(k => !running.ContainsKey(k)).ToList();
          List<string> closedNow = running.Keys.Where(k => !now.ContainsKey(k)).ToList();
          bool firstPass = !polled;   // already-open apps reported at start-up are not events here
          running = now;
          memory = mem;
          // Rebuilt with every pass, so a window of a process that went away is no longer matched.
          pidToKey = now.ToDictionary(kv => kv.Value, kv => kv.Key);
          // Process ids from the last pass may have been reused, so the IsAppProcess cache starts
          // over.
          appProcess.Clear();
          polled = true;
          RefreshStatus();
          // Extensions hear about opens and closes only from the second pass on. On the first
          // pass, every profile already running would otherwise look newly opened.
          if (!firstPass) {
            foreach (string key in openedNow) Extensions.ProfileChanged(InfoOf(Profiles.ByKey(profiles, key)), true);
            foreach (string key in closedNow) Extensions.ProfileChanged(InfoOf(Profiles.ByKey(profiles, key)), false);
          }
        });
      } catch (Exception) {
      } finally {
        // Released in every case, including when the query throws, so the next tick can run.
        Interlocked.Exchange(ref polling, 0);
      }
    }

    /// <summary>
    /// Updates only the Status and Memory cells in place. This is cheaper than Fill and keeps row
    /// order and selection.
    /// </summary>
    void RefreshStatus() {
      foreach (ListViewItem row in list.Items) {
        row.SubItems[2].Text = Status((Profile)row.Tag);
        row.SubItems[3].Text = Memory((Profile)row.Tag);
      }
      UpdateButtons();
    }

    // ---------------------------------------------- work that takes a while

    // Runs a job in the background so the window stays open, and says right away what it is doing.
    void Background(string notice, Action work, Action<Exception> done) {
      // working is raised on the UI thread before the job is queued and lowered through Later, so
      // UpdateButtons always sees a consistent count. done receives null on success, or the
      // exception work threw.
      Notice(notice);
      working++;
      UpdateButtons();
      ThreadPool.QueueUserWorkItem(delegate {
        Exception error = null;
        try { work(); } catch (Exception e) { error = e; }
        // If the form has closed before the job ends, Later drops the callback and done never
        // runs.
        Later(delegate { working--; UpdateButtons(); done(error); });
      });
    }

    /// <summary>
    /// Shows the text under the list and writes it to the program log.
    /// </summary>
    void Notice(string text) {
      notice.Text = text;
      Program.Log(text);
    }

    // ---------------------------------------------------------- commands

    void StartSelected() {
      Profile p = Selected;
      Install c = p == null ? null : InstallOf(p);
      if (c == null) return;
      // A profile whose window is already a tab is brought to that tab instead of starting again.
      // A window the app has hidden does not count.
      Hosted already = hosted.FirstOrDefault(h => h.Profile == p && !h.AppHidden);
      if (already != null) { tabs.Selected = already.Tab; return; }   // a second window never shows
      // Remembered as its app's last active profile, so a sign-in link arriving during the start
      // is routed to it.
      lastActive[p.App.Id] = p.Key;
      // The loading tab or notice appears only when Program.StartProfile reports a start.
      if (Program.StartProfile(c, p, this)) ShowStarting(p);
    }

    // A profile started with its own window shows a loading page right away; started into the tab,
    // the page is put back with the window's own name once the window is there.
    void ShowStarting(Profile p) {
      // With tabs off there is no loading page, only a notice.
      if (!combine.Checked) { Notice("Starting " + p.Display + "..."); return; }
      // At most one pending tab per profile: a second start just selects the existing one.
      Pending pend = pendingStarts.FirstOrDefault(x => x.Profile == p);
      if (pend == null) {
        LoadingView v = new LoadingView {
          Dock = DockStyle.Fill, Visible = false, Accent = p.App.Accent,
          Title = "Starting " + p.Display, Detail = "Its window appears here in a moment."
        };
        // Added to the form, not the host panel, and shown or hidden like the other pages through
        // its tab's Page.
        Controls.Add(v);
        v.BringToFront();
        pend = new Pending { Profile = p, View = v, Since = DateTime.UtcNow };
        pend.Tab = new TabItem {
          Text = p.Display, Accent = p.App.Accent, Page = v, Waiting = true
        };
        pendingStarts.Add(pend);
        pages.Add(pend.Tab);
        tabs.Add(pend.Tab);
      }
      tabs.Selected = pend.Tab;
    }

    /// <summary>
    /// A selected pending tab first gives the selection to Profiles, so the bar never points at a
    /// removed tab. The loading view belongs only to this tab and is disposed with it.
    /// </summary>
    void RemovePending(Pending w) {
      pendingStarts.Remove(w);
      pages.Remove(w.Tab);
      if (tabs.Selected == w.Tab) tabs.Selected = profilesTab;
      tabs.Remove(w.Tab);
      Controls.Remove(w.View);
      w.View.Dispose();
    }

    void KeepPending() {
      foreach (Pending w in pendingStarts.ToList()) {
        // Age thresholds: after 10 s the detail explains a first start, after 45 s it suggests
        // closing the tab, and at 300 s the tab goes away by itself. A tab 60 s old shows the 45 s
        // text.
        double age = (DateTime.UtcNow - w.Since).TotalSeconds;
        if (age > 300) { RemovePending(w); continue; }    // gone: started but no window arrived
        string appName = w.Profile.App.Title;
        w.View.Detail = age > 45 ? "This takes longer than usual. If " + appName + " opened outside FreeDesktop or shows an error, close this tab (right-click it)."
          : age > 10 ? "The first start of a profile takes longer: " + appName + " sets itself up."
          : "Its window appears here in a moment.";
      }
    }

    // Whether the window's process started less than a minute ago.
    static bool StartedRecently(IntPtr h) {
      // Any failure, such as a process that has ended or a start time that cannot be read, counts
      // as not recent.
      try {
        uint pid;
        Native.GetWindowThreadProcessId(h, out pid);
        using (Process process = Process.GetProcessById((int)pid)) {
          return (DateTime.Now - process.StartTime).TotalSeconds < 60;
        }
      } catch (Exception) { return false; }
    }

    // Added after adopting: the window starts blank and paints itself a moment later.
    void Cover(Hosted x) {
      // The cover lives in the host panel over the window's slot and stays hidden until PlaceCover
      // decides. CoverSince starts CheckCover's 15 s limit.
      LoadingView v = new LoadingView {
        Visible = false, Accent = x.Profile.App.Accent,
        Title = "Loading " + x.Profile.Display, Detail = ""
      };
      hostPanel.Controls.Add(v);
      x.Cover = v;
      x.CoverSince = DateTime.UtcNow;
      PlaceCover(x);
    }

    // Where the window's cover belongs: over the tab while it is on top, away while it is
    // somewhere else, also for a window that never shows on top.
    void PlaceCover(Hosted x) {
      if (x.Cover == null) return;
      // Shown only while the window itself is meant to be visible, still hosted and tabbed. A
      // parked or app-hidden window keeps its cover, but hidden.
      bool wanted = !x.HiddenByUs && !x.AppHidden && x.Tab != null && hosted.Contains(x);
      if (wanted) { x.Cover.Bounds = Slot(x); x.Cover.BringToFront(); }
      x.Cover.Visible = wanted;
    }

    /// <summary>
    /// Removes and disposes the cover; does nothing when there is none.
    /// </summary>
    void Uncover(Hosted x) {
      if (x.Cover == null) return;
      hostPanel.Controls.Remove(x.Cover);
      x.Cover.Dispose();
      x.Cover = null;
    }

    // Polled while the cover is up; the cover counts as content on its own, so it needs checking.
    void CheckCover(Hosted x) {
      if (x.Cover == null) return;
      // Whatever the window shows, the cover goes after 15 s.
      if ((DateTime.UtcNow - x.CoverSince).TotalSeconds > 15) { Uncover(x); return; }
      // Checks run at most every 400 ms, one at a time through Checking, and never while the
      // window is parked.
      if (x.Checking || x.HiddenByUs || (DateTime.UtcNow - x.LastCheck).TotalMilliseconds < 400) return;
      x.Checking = true;
      x.LastCheck = DateTime.UtcNow;
      IntPtr h = x.Hwnd;
      // Native.HasContent runs on a worker thread. The result and the Checking reset come back
      // through Later; a throw counts as not ready, and a later tick retries.
      ThreadPool.QueueUserWorkItem(delegate {
        bool ready = false;
        try { ready = Native.HasContent(h); } catch (Exception) { }
        Later(delegate { x.Checking = false; if (ready) Uncover(x); });
      });
    }

    void AddProfile() {
      // The dialog opens on the selected profile's app, or the first install's app. Profiles.Check
      // is handed to the dialog to judge an app and name before OK is accepted.
      AppDef app = Selected != null ? Selected.App : installs[0].App;
      using (NameDialog dialog = new NameDialog(installs.Select(i => i.App), app, (a, n) => Profiles.Check(profiles, a, n))) {
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        Profile p = Profiles.Add(profiles, dialog.App, dialog.Value);
        // Shortcut and MCP failures are reported but do not undo the new profile.
        try { Shortcuts.Create(p); } catch (Exception e) { Program.Error("Profile created, but the shortcut failed: " + e.Message); }
        try {
          int copied = Mcp.CopyFromMain(InstallOf(p), p);
          if (copied > 0) Notice(copied + " MCP server(s) copied from the main " + p.App.Title + " profile to \"" + p.Name + "\".");
        } catch (Exception e) { Notice("MCP servers could not be copied: " + e.Message); }
        // After Fill, the new profile's row is selected by reference.
        Fill();
        foreach (ListViewItem row in list.Items) row.Selected = row.Tag == p;
      }
    }

    void CreateShortcut() {
      Profile p = Selected;
      if (p == null || p.IsMain) return;
      try {
        Shortcuts.Create(p);
        MessageBox.Show(this, "Shortcut \"" + Path.GetFileNameWithoutExtension(Shortcuts.FileName(p)) +
          "\" is on your desktop and in the Start menu.", "FreeDesktop", MessageBoxButtons.OK, MessageBoxIcon.Information);
      } catch (Exception e) {
        Program.Error("Could not create the shortcut: " + e.Message);
      }
    }

    void OpenFolder() {
      Profile p = Selected;
      if (p == null || p.IsMain) return;
      Install install = InstallOf(p);
      string folderToOpen = p.Dir;
      // For an install with a FamilyName, the folder Launcher.PackageCopy derives from p.Dir is
      // opened when it exists; otherwise p.Dir itself is opened.
      if (install != null && install.FamilyName != null && Directory.Exists(Launcher.PackageCopy(install, p.Dir))) {
        folderToOpen = Launcher.PackageCopy(install, p.Dir);
      }
      // Created first, so Explorer can open it even for a profile that has never run.
      Directory.CreateDirectory(folderToOpen);
      Process.Start("explorer.exe", "\"" + folderToOpen + "\"");
    }

    void CloseSelected() {
      Profile p = Selected;
      int mainId;
      // mainId is the process id from the last poll. A profile not seen running has nothing to
      // close.
      if (p == null || !running.TryGetValue(p.Key, out mainId)) return;
      if (MessageBox.Show(this, "Close " + p.Display + "? It ends with everything it started; a draft not sent yet may be lost.",
        "FreeDesktop", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
      // For the main profile no data folder is passed to Launcher.Close, only the process id.
      string dir = p.IsMain ? null : p.Dir;
      Background("Closing " + p.Display + "...", () => Launcher.Close(mainId, dir), delegate(Exception e) {
        // Taken out of the list now, so the buttons follow without waiting for the next check;
        // extensions hear of it here, since that check then sees no change.
        memory.Remove(p.Key);
        if (running.Remove(p.Key) && e == null) Extensions.ProfileChanged(InfoOf(p), false);
        RefreshStatus();
        Notice(e == null ? p.Display + " is closed." : "Could not close " + p.Display + ": " + e.Message);
      });
    }

    void CopyMcp() {
      Profile p = Selected;
      if (p == null || p.IsMain) return;
      try {
        int copied = Mcp.CopyFromMain(InstallOf(p), p);
        // CopyFromMain's result: below zero the main profile has no servers, zero means nothing
        // was missing, and above zero is the count copied. A running profile is told to restart.
        string result = copied < 0 ? "The main " + p.App.Title + " profile has no MCP servers configured."
          : copied == 0 ? "\"" + p.Name + "\" already has every MCP server of the main profile."
          : copied + " MCP server(s) copied to \"" + p.Name + "\"." + (running.ContainsKey(p.Key) ? " Restart the profile to load them." : "");
        Notice(result + " Connectors of your account come with the sign-in.");
      } catch (Exception e) {
        Program.Error("Could not copy the MCP servers: " + e.Message);
      }
    }

    // Asks to close a running profile first, so its files are not in use.
    bool AskToClose(Profile p, string what) {
      // A profile that is not running needs no question, and the answer is true.
      if (!running.ContainsKey(p.Key)) return true;
      return MessageBox.Show(this, p.Display + " is open. Close it to " + what + "?",
        "FreeDesktop", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
    }

    // Final check, on the background thread right before the folders are touched.
    void CloseFor(Install c, Profile p, bool asked) {
      int id;
      // Launcher.Running is asked again for this install only, because the poll's map may be
      // seconds old.
      if (!Launcher.Running(new List<Install> { c }).TryGetValue(p.Key, out id)) return;
      // asked records whether the profile was running when the person answered. If it was not, but
      // it runs now, nobody agreed to close it, so the job fails with this message instead.
      if (!asked) throw new InvalidOperationException(p.Display + " was opened in the meantime. Close it and try again.");
      Launcher.Close(id, p.IsMain ? null : p.Dir);
    }

    void ExportSelected() {
      Profile p = Selected;
      Install c = p == null ? null : InstallOf(p);
      if (c == null) return;
      // An empty folder list means there is nothing on this PC to export.
      List<string> folders = AppFiles.Folders(c, p);
      if (folders.Count == 0) { Notice(p.Display + " has no data on this PC yet."); return; }
      // The suggested name uses the display name with " · " turned into " - ", plus today's date
      // in yyyy-MM-dd form.
      using (SaveFileDialog save = new SaveFileDialog {
        Filter = "ZIP archive|*.zip",
        FileName = "FreeDesktop " + p.Display.Replace(" · ", " - ") + " " + DateTime.Now.ToString("yyyy-MM-dd") + ".zip"
      }) {
        if (save.ShowDialog(this) != DialogResult.OK) return;
        // Captured before the close question, so CloseFor can tell whether closing a running
        // profile was agreed to.
        bool asked = running.ContainsKey(p.Key);
        if (!AskToClose(p, "export its data")) return;
        string file = save.FileName;
        int skipped = 0;
        Background("Exporting the data of " + p.Display + "...", delegate {
          CloseFor(c, p, asked);
          // Export returns how many files it skipped as locked, and the notice shows that count.
          skipped = AppFiles.Export(folders, file);
        }, delegate(Exception e) {
          if (e != null) { Program.Error("Export failed: " + e.Message); return; }
          Notice("Data of " + p.Display + " exported to " + file + (skipped > 0 ? " (" + skipped + " locked file(s) skipped)." : "."));
        });
      }
    }

    void ClearSelected() {
      Profile p = Selected;
      Install c = p == null ? null : InstallOf(p);
      if (c == null) return;
      List<string> folders = AppFiles.Folders(c, p);
      if (folders.Count == 0) { Notice(p.Display + " has no data on this PC."); return; }
      // The confirmation lists every folder to be deleted, and No is the default button.
      DialogResult ask = MessageBox.Show(this,
        "Clear all data of " + p.Display + " on this PC? Its sign-in, settings, MCP servers and the chats, memory and history it keeps locally are deleted:" +
        "\n\n" + string.Join("\n", folders) +
        "\n\nWhat is stored in your account online stays there. Export the data first if you may want it back.",
        "FreeDesktop", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
      if (ask != DialogResult.Yes) return;
      bool asked = running.ContainsKey(p.Key);
      if (!AskToClose(p, "clear its data")) return;
      List<string> failed = null;
      Background("Clearing the data of " + p.Display + "...", delegate {
        CloseFor(c, p, asked);
        // DeleteFolders returns the folders it could not delete. A non-empty list is shown as an
        // error instead of the success notice.
        failed = Launcher.DeleteFolders(folders);
      }, delegate(Exception e) {
        if (e != null) { Program.Error("Could not clear the data: " + e.Message); return; }
        if (failed.Count > 0) {
          Program.Error("These could not be deleted:\n" + string.Join("\n", failed));
          return;
        }
        Notice("All local data of " + p.Display + " cleared. It starts like a new install.");
      });
    }

    void RunUpdates(bool asked) {
      // An automatic round needs the box checked and at least 20 hours since "update-last", read
      // in the invariant culture it is written in. A missing or unreadable value lets the round
      // run. A round the person asked for skips both checks.
      if (!asked) {
        if (!autoUpdate.Checked) return;
        DateTime last;
        if (DateTime.TryParse(Settings.Get("update-last", ""), System.Globalization.CultureInfo.InvariantCulture,
          System.Globalization.DateTimeStyles.None, out last) && (DateTime.Now - last).TotalHours < 20) return;
      }
      if (Interlocked.Exchange(ref updating, 1) == 1) return;   // one round at a time
      UpdateButtons();
      // The apps with an open profile: the part of each running key before '|', the same part
      // WinEvent uses as the app key. Updater.Run receives this set.
      HashSet<string> open = new HashSet<string>(running.Keys.Select(k => k.Substring(0, k.IndexOf('|'))));
      if (asked) Notice("Updating the apps that are not open...");
      ThreadPool.QueueUserWorkItem(delegate {
        List<string> lines;
        try { lines = Updater.Run(installs, open); }
        catch (Exception e) { lines = new List<string> { "Updates failed: " + e.Message }; }
        // The time is stored even after a failed round, so the hourly timer does not retry it for
        // another 20 hours.
        try { Settings.Set("update-last", DateTime.Now.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture)); } catch (Exception) { }
        // Released before the result is posted, so a new round may start as soon as the notice
        // appears.
        Interlocked.Exchange(ref updating, 0);
        if (IsHandleCreated) BeginInvoke((MethodInvoker)delegate {
          // Each line from Updater.Run becomes part of one notice, joined with " · ".
          Notice(string.Join(" · ", lines));
          UpdateButtons();
        });
      });
    }

    void RemoveSelected() {
      Profile p = Selected;
      if (p == null || p.IsMain) return;
      // busy only chooses the question text. The background job checks again whether the app is
      // running.
      bool busy = running.ContainsKey(p.Key);
      string ask = busy
        ? "\"" + p.Name + "\" (" + p.App.Title + ") is open. Close it and remove the profile?"
        : "Remove the " + p.App.Title + " profile \"" + p.Name + "\"?";
      DialogResult result = MessageBox.Show(this, ask + "\n\nIts sign-in, settings and local data on this PC are deleted. " +
        "Chats stored in your account stay in the account.", "FreeDesktop",
        MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
      if (result != DialogResult.Yes) return;
      // Its windows go away first, so their places are not left unmanaged.
      foreach (Hosted h in hosted.Where(h => h.Profile == p).ToList()) Drop(h);
      // Loading tabs of the profile are closed too.
      foreach (Pending w in pendingStarts.Where(x => x.Profile == p).ToList()) RemovePending(w);
      Install c = InstallOf(p);
      List<string> failed = new List<string>();
      // The job asks Launcher.Running again and closes the profile before DeleteData. With no
      // install there is nothing to close or delete.
      bool closed = false;
      Background("Removing " + p.Display + "...", delegate {
        if (c != null) {
          int mainId;
          if (Launcher.Running(new List<Install> { c }).TryGetValue(p.Key, out mainId)) { Launcher.Close(mainId, p.Dir); closed = true; }
          failed = Launcher.DeleteData(c, p);
        }
      }, delegate(Exception e) {
        // Removed in any case; the list entry goes, the folders with it.
        try { Shortcuts.Delete(p); } catch (Exception) { }
        profiles.Remove(p);
        Profiles.Save(profiles);
        // Taken out of running at once, so the rebuilt list does not wait for the next poll;
        // extensions hear of a profile that this ended here, since that poll then sees no change.
        if (running.Remove(p.Key) && closed) Extensions.ProfileChanged(InfoOf(p), false);
        Fill();
        if (e != null) Program.Error("The profile is removed, but its data could not be deleted: " + e.Message);
        else if (failed.Count > 0) Program.Error("The profile is removed, but these could not be deleted:\n" + string.Join("\n", failed));
        else Notice(p.Display + " is removed.");
      });
    }

    // ------------------------------------------------------------- tabs

    // Turning this off lets the windows go back to their own places and taskbar buttons.
    void SetCombine(bool on) {
      Settings.Tabs = on;
      if (on) { swept = false; return; }       // the next scan takes the windows in again
      // Every hosted window is given back. Clearing released afterwards lets a later turn-on take
      // any of them in again.
      foreach (Hosted h in hosted.ToList()) Release(h);
      released.Clear();
    }

    // Whether a process runs one of the apps - a window of that process may be one of ours.
    bool IsAppProcess(uint pid) {
      bool isApp;
      // Compares the process name plus ".exe" with each install's app ProcessName, ignoring case.
      // A process that cannot be opened counts as not an app.
      if (appProcess.TryGetValue(pid, out isApp)) return isApp;
      try {
        using (Process p = Process.GetProcessById((int)pid)) {
          isApp = installs.Any(i => string.Equals(p.ProcessName + ".exe", i.App.ProcessName, StringComparison.OrdinalIgnoreCase));
        }
      } catch (Exception) { isApp = false; }
      appProcess[pid] = isApp;
      return isApp;
    }

    // Takes app windows that were created by one of our sessions into the window.
    void Scan() {
      if (!combine.Checked) return;
      // Entries whose window no longer exists are dropped, since a handle value can be reused.
      released.RemoveWhere(h => !Native.IsWindow(h));
      bool asked = false;
      foreach (IntPtr h in Native.TopLevelWindows()) {
        // Skipped here: windows given back or refused, windows already hosted, and windows
        // Native.IsAppWindow rejects.
        if (released.Contains(h) || hosted.Any(x => x.Hwnd == h) || !Native.IsAppWindow(h)) continue;
        uint pid;
        Native.GetWindowThreadProcessId(h, out pid);
        string key;
        // A window of an app process unknown to the last poll suggests a profile has just started.
        // One extra Poll is queued after the loop, and Poll's Interlocked guard keeps it from
        // overlapping the timer's pass.
        if (!pidToKey.TryGetValue((int)pid, out key)) { if (IsAppProcess(pid)) asked = true; continue; }
        Profile p = Profiles.ByKey(profiles, key);
        // Windows found before the first sweep are adopted parked; later ones come to the front.
        if (p != null) Adopt(h, p, bringToFront: swept);
      }
      if (polled) swept = true;   // the start-up state is taken in, not shown all at once
      if (asked) ThreadPool.QueueUserWorkItem(delegate { Poll(); });
    }

    void Adopt(IntPtr h, Profile p, bool bringToFront) {
      // Done before Bounds is read below, so the saved bounds are the normal size, not the
      // minimised or maximised one.
      if (Native.IsIconic(h) || Native.IsZoomed(h)) Native.ShowWindow(h, SW_RESTORE);   // restored to its own size
      // The original style and extended style are kept in Hosted, so Release can put them back.
      Hosted x = new Hosted {
        Hwnd = h, Profile = p, Bounds = Native.Bounds(h),
        Style = Native.GetLong(h, GWL_STYLE), ExStyle = Native.GetLong(h, GWL_EXSTYLE)
      };
      // Clearing the popup and overlapped-window bits removes caption and frame. WS_CHILD with
      // WS_CLIPSIBLINGS makes the window a child that does not paint over its siblings. Dropping
      // WS_EX_APPWINDOW removes its taskbar button.
      Native.SetLong(h, GWL_STYLE, (x.Style & ~(WS_POPUP | WS_OVERLAPPEDWINDOW)) | WS_CHILD | WS_CLIPSIBLINGS);
      Native.SetLong(h, GWL_EXSTYLE, x.ExStyle & ~WS_EX_APPWINDOW);
      // When SetParent fails, the styles are restored and the handle goes into released, so Scan
      // does not retry it every second.
      if (Native.SetParent(h, hostPanel.Handle) == IntPtr.Zero) {
        Program.Log("Could not take " + p.Display + " into a tab (error " + Marshal.GetLastWin32Error() + ")");
        Native.SetLong(h, GWL_STYLE, x.Style);
        Native.SetLong(h, GWL_EXSTYLE, x.ExStyle);
        released.Add(h);
        return;
      }
      // Only the first adopted window decides where this form is placed.
      if (!placed) PlaceOver(x.Bounds);
      hosted.Add(x);
      AddTab(x);
      Pending pend = pendingStarts.FirstOrDefault(w => w.Profile == p);
      // A pending tab of the same profile is replaced by the real one at the same position, and
      // its selection carries over.
      if (pend != null) {
        int at = tabs.Items.IndexOf(pend.Tab);
        if (tabs.Selected == pend.Tab) { tabs.Selected = x.Tab; bringToFront = true; }
        RemovePending(pend);
        if (at >= 0) tabs.MoveTo(x.Tab, at);
      }
      // A cover is added when a loading page was waiting or the process started under a minute
      // ago, since such windows paint a moment after adoption.
      if (pend != null || StartedRecently(h)) Cover(x);
      if (bringToFront) {
        tabs.Selected = x.Tab;
        BringForward();
      } else {
        x.HiddenByUs = true;    // parked: re-parenting does not hide a window on its own
        Native.ShowWindow(h, SW_HIDE);
      }
    }

    // Holds the window where its frame was, at full size, so that it fits the screen.
    void PlaceOver(Rectangle window) {
      placed = true;
      // Skipped when this form is minimised or maximised, or when the window is narrower than 300.
      if (WindowState != FormWindowState.Normal || window.Width < 300) return;
      // shift minus Left/Top is the frame's left and top thickness. Take a 1000 x 700 app window
      // at (200, 100), and a frame 8 left and 31 top, 16 and 39 in total. The form goes to (192,
      // 69) at least 1016 x 739, so its client area lands where the app was.
      Point shift = PointToScreen(Point.Empty);
      int borderX = Width - ClientSize.Width, borderY = Height - ClientSize.Height;
      Rectangle target = new Rectangle(window.X - (shift.X - Left), window.Y - (shift.Y - Top),
        Math.Max(Width, window.Width + borderX), Math.Max(Height, window.Height + borderY));
      // Then clamped to the working area of the window's screen: size first, then position, so the
      // whole form fits.
      Rectangle work = Screen.FromRectangle(window).WorkingArea;
      target.Width = Math.Min(target.Width, work.Width);
      target.Height = Math.Min(target.Height, work.Height);
      target.X = Math.Max(work.Left, Math.Min(target.X, work.Right - target.Width));
      target.Y = Math.Max(work.Top, Math.Min(target.Y, work.Bottom - target.Height));
      Bounds = target;
    }

    void AddTab(Hosted x) {
      // Counts the other tabbed windows of the same profile. The second window is titled with "
      // (2)", the third with " (3)".
      int sibling = hosted.Count(h => h != x && h.Profile == x.Profile && h.Tab != null);
      x.Tab = new TabItem {
        Text = x.Profile.Display + (sibling > 0 ? " (" + (sibling + 1) + ")" : ""),
        Accent = x.Profile.App.Accent, Window = x
      };
      tabs.Add(x.Tab);
      // Extensions are told about each new tab, also when a window the app had hidden comes back.
      Extensions.TabOpened(InfoOf(x));
    }

    void RemoveTab(Hosted x) {
      if (x.Tab == null) return;
      TabItem t = x.Tab;
      x.Tab = null;            // so the tab going does not take the window with it
      tabs.Remove(t);
      Relayout();              // the grid and its frame close up at once
    }

    /// <summary>
    /// Forgets a window without touching it: the list entry, tab and cover go.
    /// </summary>
    void Drop(Hosted x) {
      hosted.Remove(x);
      RemoveTab(x);
      Uncover(x);
    }

    // Gives a window back to its own visible place, measured from where it had been shown on its own.
    void Release(Hosted x) {
      IntPtr h = x.Hwnd;
      // Only a window that still exists and is still our child is moved; otherwise it is just
      // dropped.
      if (Native.IsWindow(h) && Native.ParentOf(h) == hostPanel.Handle) {
        // A window displayed at this moment keeps its current on-screen slot. A parked one returns
        // to the bounds saved at adoption. Either result passes through Native.OnScreen.
        bool wasShown = !x.HiddenByUs && hostPanel.Visible && WindowState != FormWindowState.Minimized;
        Rectangle onScreen = Native.OnScreen(wasShown ? hostPanel.RectangleToScreen(Slot(x)) : x.Bounds);
        long style = Native.GetLong(h, GWL_STYLE);
        Native.SetParent(h, IntPtr.Zero);
        // The saved style comes back except WS_VISIBLE, which keeps its current value, so a window
        // the app had hidden stays hidden.
        Native.SetLong(h, GWL_STYLE, (x.Style & ~WS_VISIBLE) | (style & WS_VISIBLE));
        Native.SetLong(h, GWL_EXSTYLE, x.ExStyle);
        Native.SetWindowPos(h, IntPtr.Zero, onScreen.X, onScreen.Y, onScreen.Width, onScreen.Height,
          SWP_FRAMECHANGED | SWP_NOZORDER | SWP_NOACTIVATE);
        // A parked window was hidden by us, so it is shown again without activation.
        if (x.HiddenByUs) Native.ShowWindow(h, SW_SHOWNA);
      }
      Drop(x);
    }

    // ---------------------------------------------------- side by side

    // Only means something while a tab is showing.
    bool SideBySide {
      get { return sideBySide && SelectedWindow != null; }
    }

    void SetSideBySide(bool on) {
      sideBySide = on;
      tabs.SideBySide = on;
      Settings.Set("split", on ? "1" : "0");
      if (on && SelectedWindow == null) {
        TabItem first = tabs.Items.FirstOrDefault(t => t.Window != null);
        if (first != null) { tabs.Selected = first; return; }   // the selection change lays them out
      }
      // Every displayed window is then refitted, since its slot has changed.
      ShowSelected();
      foreach (Hosted w in hosted.Where(h => !h.HiddenByUs && !h.AppHidden)) Fit(w);
    }

    // The windows that have their place at this moment.
    List<Hosted> ShownWindows() {
      // Tab order, without windows the app has hidden. A window's index here is its cell in the
      // grid.
      return tabs.Items.Where(t => t.Window != null && !t.Window.AppHidden).Select(t => t.Window).ToList();
    }

    // Where a window belongs: its own place when it stands alone, otherwise in the grid.
    Rectangle Slot(Hosted x) {
      Size size = hostPanel.ClientSize;
      Rectangle alone = new Rectangle(Point.Empty, size);
      if (!SideBySide) return alone;
      List<Hosted> shown = ShownWindows();
      int at = shown.IndexOf(x), count = shown.Count;
      if (at < 0 || count < 2) return alone;
      // Up to three windows share one row. From four on, the columns are the rounded-up square
      // root and the rows follow: 4 windows give 2 x 2; 5 give 3 columns, 2 rows. A short last row
      // splits its width among its own cells.
      int columns = count <= 3 ? count : (int)Math.Ceiling(Math.Sqrt(count));
      int rows = (count + columns - 1) / columns;
      int row = at / columns, column = at % columns;
      int gap = Ui.S(8), margin = Ui.S(4);
      int inRow = Math.Min(columns, count - row * columns);
      // Take a 1000 x 600 area with gap 8 and margin 4, and the fifth of five windows (at 4). That
      // gives row 1, column 1 and inRow 2. Width is (1000 - 8 - 8) / 2 = 492 and height is (600 -
      // 8 - 8) / 2 = 292, so the cell is (504, 304, 492, 292).
      int width = (size.Width - 2 * margin - gap * (inRow - 1)) / inRow;
      int height = (size.Height - 2 * margin - gap * (rows - 1)) / rows;
      return new Rectangle(margin + column * (width + gap), margin + row * (height + gap), width, height);
    }

    void ShowSelected() {
      Hosted sel = SelectedWindow;
      bool both = SideBySide;
      // Every window except the selected one is shown when side by side and tabbed, and parked
      // otherwise. App-hidden windows are left alone.
      foreach (Hosted w in hosted) {
        if (w == sel || w.AppHidden) continue;
        bool wanted = both && w.Tab != null;
        if (wanted && w.HiddenByUs) {
          w.HiddenByUs = false;
          Fit(w);
          Native.ShowWindow(w.Hwnd, SW_SHOWNA);
        } else if (!wanted && !w.HiddenByUs) {
          w.HiddenByUs = true;
          Native.ShowWindow(w.Hwnd, SW_HIDE);
          PlaceCover(w);
        }
      }
      // The host panel is visible only while a window tab is selected. Otherwise the selected
      // tab's page shows, or the Profiles page when nothing is selected.
      hostPanel.Visible = sel != null;
      Control show = sel == null && tabs.Selected != null ? tabs.Selected.Page : null;
      foreach (TabItem t in pages) if (t.Page != null)
        t.Page.Visible = t.Page == show || (show == null && sel == null && t == profilesTab);
      if (sel != null) {
        sel.HiddenByUs = false;
        Fit(sel);
        Native.ShowWindow(sel.Hwnd, SW_SHOWNA);
        // Showing a profile also makes it the target for its app's sign-in links.
        lastActive[sel.Profile.App.Id] = sel.Profile.Key;
        // A selection made by a click in a pane leaves focus to that click, and ClickedInto checks
        // it later.
        if (!fromClick) FocusSelected();
        Extensions.TabSelected(InfoOf(sel));
      }
      // The frame marks the selected cell only in the grid.
      hostPanel.Frame = both && sel != null ? Slot(sel) : Rectangle.Empty;
      hostPanel.FrameColor = sel != null ? sel.Profile.App.Accent : Color.Empty;
      hostPanel.Invalidate();
      Text = sel == null ? "FreeDesktop" : tabs.Selected.Text + " - FreeDesktop";
    }

    // While a tab shows, its window should be the one receiving keys and clicks.
    void FocusSelected() {
      Hosted sel = SelectedWindow;
      if (sel != null && Native.IsWindow(sel.Hwnd)) Native.SetFocus(sel.Hwnd);
    }

    // Puts a window in its place when it is not there, and its cover with it.
    void Fit(Hosted x) {
      Rectangle area = Slot(x);
      // An empty slot, as when the host panel has no size, leaves the window where it is.
      if (area.Width < 1 || area.Height < 1) return;
      Rectangle target = hostPanel.RectangleToScreen(area);
      // Compared in screen coordinates, but moved with panel coordinates because the window is the
      // panel's child. Only a window out of place is moved, so the 200 ms Keep tick does not
      // resize windows needlessly.
      if (Native.Bounds(x.Hwnd) != target)
        Native.SetWindowPos(x.Hwnd, IntPtr.Zero, area.X, area.Y, area.Width, area.Height,
          SWP_NOZORDER | SWP_NOACTIVATE);
      if (x.Cover != null && (x.Cover.Bounds != area || !x.Cover.Visible)) PlaceCover(x);
    }

    void BringForward() {
      if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
      Activate();
      Native.SetForegroundWindow(Handle);
    }

    // While we are not the ones receiving input, a slow pace is enough.
    void PacePoll() {
      // Fast polling (4 s) only while this form is active, not minimised, and showing a page
      // rather than a window; otherwise 15 s.
      bool wanted = WindowState != FormWindowState.Minimized && ActiveForm == this && SelectedWindow == null;
      int every = wanted ? 4000 : 15000;
      if (every == pollEvery) return;
      pollEvery = every;
      // On the switch to fast the due time is 0, so a poll runs at once.
      poll.Change(wanted ? 0 : every, every);
    }

    // Catches a window that showed up without one of our signals in between, and keeps the
    // hosted windows in the state and place they belong in.
    void Keep() {
      PacePoll();
      KeepPending();
      foreach (Hosted x in hosted.ToList()) {
        if (x.Cover != null) CheckCover(x);
        IntPtr h = x.Hwnd;
        // A window that was destroyed, or re-parented elsewhere, is forgotten.
        if (!Native.IsWindow(h) || Native.ParentOf(h) != hostPanel.Handle) { Drop(x); continue; }
        long style = Native.GetLong(h, GWL_STYLE);
        bool shown = (style & WS_VISIBLE) != 0;
        // An app may put its frame or top-level style back. The child style is forced again, and
        // the frame is refreshed without moving the window.
        if ((style & WS_CHILD) == 0 || (style & (WS_POPUP | WS_OVERLAPPEDWINDOW)) != 0) {
          Native.SetLong(h, GWL_STYLE, (style & ~(WS_POPUP | WS_OVERLAPPEDWINDOW)) | WS_CHILD | WS_CLIPSIBLINGS);
          Native.SetWindowPos(h, IntPtr.Zero, 0, 0, 0, 0,
            SWP_FRAMECHANGED | SWP_NOZORDER | SWP_NOACTIVATE | SWP_NOMOVE | SWP_NOSIZE);
        }
        if (x.AppHidden) {
          // Made visible again by whatever started it: back up front, taken over again.
          if (shown) { x.AppHidden = false; AddTab(x); tabs.Selected = x.Tab; BringForward(); }
        } else if (x.HiddenByUs) {
          if (shown) {
            // Someone shows one of our parked windows again on its own. If it has the keyboard,
            // it is shown for real; otherwise it is hidden again.
            if (HostedOf(Native.FocusOf(h)) == x) { tabs.Selected = x.Tab; BringForward(); }
            else Native.ShowWindow(h, SW_HIDE);
          }
        } else if (!shown) {
          // Its window closed or was hidden: its tab goes until it comes back.
          x.AppHidden = true;
          RemoveTab(x);
          PlaceCover(x);
        } else {
          if (Native.IsIconic(h)) {
            // The taskbar or a keyboard shortcut: bring it up where it belongs.
            Native.ShowWindow(h, SW_RESTORE);
            if (ClickedRecently(x)) WindowState = FormWindowState.Minimized;   // the person did minimise it
          } else if (Native.IsZoomed(h)) {
            // A maximised window is restored to fit the container; a click on it maximises this window instead.
            Native.ShowWindow(h, SW_RESTORE);
            if (ClickedRecently(x) && !fullScreen) WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;
          }
          Fit(x);   // also shrinks what an app asked to grow into
        }
      }
    }

    // The hosted window owning a window, or nothing.
    Hosted HostedOf(IntPtr hwnd) {
      IntPtr w = hwnd;
      // Walks up at most 32 parents. The hosted window is the ancestor whose parent is the host
      // panel; the result is null when the chain ends first.
      for (int depth = 0; depth < 32 && w != IntPtr.Zero; depth++) {
        IntPtr parent = Native.ParentOf(w);
        if (parent == hostPanel.Handle) return hosted.FirstOrDefault(x => x.Hwnd == w);
        w = parent;
      }
      return null;
    }

    // One broken window or one failed move must not take the tab bar down with it.
    void Safe(string what, Action work) {
      try { work(); } catch (Exception e) {
        // HashSet.Add returns false for a name already seen, so each kind of error is logged once
        // per run while the work keeps running.
        if (failedOnce.Add(what)) Program.Log("Error in " + what + ": " + e);
      }
    }

    // ------------------------------------------------ moving / resizing

    // Notes which profile is in front, and stops a hosted window from starting its own move or resize.
    void OnWinEvent(IntPtr hook, uint evt, IntPtr hwnd, int idObject, int idChild, uint thread, uint time) {
      Safe("window events", () => WinEvent(evt, hwnd, idObject));
    }

    void WinEvent(uint evt, IntPtr hwnd, int idObject) {
      // Only events about a window itself count, not events about its child objects.
      if (idObject != 0) return;
      if (evt == EVENT_SYSTEM_FOREGROUND) {
        uint pid;
        Native.GetWindowThreadProcessId(hwnd, out pid);
        string key;
        // The key's part before '|' indexes lastActive, matching what the rest of the form writes
        // with App.Id.
        if (pidToKey.TryGetValue((int)pid, out key)) lastActive[key.Substring(0, key.IndexOf('|'))] = key;
        return;
      }
      Hosted x = hosted.FirstOrDefault(h => h.Hwnd == hwnd);
      if (evt != EVENT_SYSTEM_MOVESIZESTART || x == null) return;
      Rectangle frame = Native.Bounds(hwnd);
      Point cursor = Cursor.Position;
      // The frame shrunk by 8 scaled pixels on each side. A cursor outside it is on the border,
      // meaning the app began a resize.
      frame.Inflate(-Ui.S(8), -Ui.S(8));
      bool resize = !frame.Contains(cursor);
      BeginInvoke((MethodInvoker)delegate {
        // Cancel-mode and releasing capture end the app's own move or size loop. What follows
        // depends on whether the button is still down.
        Native.PostMessage(hwnd, WM_CANCELMODE, IntPtr.Zero, IntPtr.Zero);
        Native.ReleaseCapture();
        bool pressed = (Native.GetAsyncKeyState(VK_LBUTTON) & 0x8000) != 0;
        // A move with the button down, in a grid of two or more panes, starts a pane drag unless
        // one is already running.
        if (!resize && pressed && SideBySide && ShownWindows().Count > 1) { if (paneDrag == null) BeginPaneDrag(x); }
        else if (!resize) {
          // A drag on the app's own title area moves this window instead.
          if (pressed && !fullScreen) Native.SendMessage(Handle, WM_NCLBUTTONDOWN, new IntPtr(HTCAPTION), IntPtr.Zero);
        }
        // In every case the window is snapped back to its slot.
        Fit(x);
      });
    }

    // Whether the person pressed on this window a moment ago.
    bool ClickedRecently(Hosted x) { return x == lastPressPane && (DateTime.UtcNow - lastPress).TotalSeconds < 2; }

    // A press was seen somewhere: whether it is in our window; the processing goes to the
    // window's own thread.
    void OnPress(Point at, int releases) {
      // The root-window check is made when the press is seen. The handling then runs on the UI
      // thread through Later, carrying the press time.
      bool ours = Native.RootAt(at) == self;
      DateTime when = DateTime.UtcNow;
      Later(delegate { Pressed(at, ours, releases, when); });
    }

    // The mouse has moved far while the left button is still down.
    void OnDrag() { Later(DragStarted); }

    /// <summary>
    /// Posts work to the UI thread wrapped in Safe. The work is dropped when the handle does not
    /// exist yet, or no longer does.
    /// </summary>
    void Later(Action work) {
      MethodInvoker safe = delegate { Safe("later", work); };
      try { if (IsHandleCreated && !IsDisposed) BeginInvoke(safe); }
      catch (InvalidOperationException) { }          // closed in the meantime
    }

    void Pressed(Point at, bool ours, int releases, DateTime when) {
      // Any earlier armed press is cleared first.
      pressedPane = null;
      mouse.Disarm();
      if (!ours) { lastPressPane = null; return; }     // another window - not ours at all
      lastPress = when;
      lastPressPane = PaneAt(at);
      Hosted x = lastPressPane;
      if (!SideBySide || paneDrag != null || x == null) return;
      // Within 40 scaled pixels of a pane's top, the press arms the mouse watch with a 12 pixel
      // move threshold. DragStarted runs if the mouse goes that far.
      if (at.Y - Cell(x).Top < Ui.S(40)) {
        // A press near the top of a pane may start moving it.
        pressedPane = x;
        mouse.Arm(at, releases, Ui.S(12));
      }
      // Every press in a pane of the grid selects that pane.
      ClickedInto(x);
    }

    // The mouse moved far: a press near the top of a pane begins moving it, if the button is still down.
    void DragStarted() {
      Hosted x = pressedPane;
      pressedPane = null;
      // Continues only if a press is still pending, no drag is running and the pane is still
      // hosted. A button already released also ends it.
      if (x == null || paneDrag != null || !hosted.Contains(x)) return;
      if ((Native.GetAsyncKeyState(VK_LBUTTON) & 0x8000) == 0) return;
      // The app is told to cancel whatever the press began in it before the pane is dragged.
      Native.PostMessage(x.Hwnd, WM_CANCELMODE, IntPtr.Zero, IntPtr.Zero);
      BeginPaneDrag(x);
    }

    // Which displayed window is under a point on the screen, if any.
    Hosted PaneAt(Point screen) {
      // Null while no window is shown. Otherwise the first displayed hosted window whose screen
      // cell holds the point.
      if (!hostPanel.Visible) return null;
      return hosted.FirstOrDefault(h => h.Tab != null && !h.HiddenByUs && !h.AppHidden && Cell(h).Contains(screen));
    }

    Rectangle Cell(Hosted h) { return hostPanel.RectangleToScreen(Slot(h)); }

    // A press in a pane selects its tab and gives it the keyboard.
    void ClickedInto(Hosted x) {
      if (x.Tab == null || !hosted.Contains(x)) return;
      if (x.Tab != tabs.Selected) {      // selecting returns the keyboard to the main window
        fromClick = true;
        // fromClick is set only around the selection, so ShowSelected leaves focus alone. finally
        // resets it even if the selection throws.
        try { tabs.Selected = x.Tab; } finally { fromClick = false; }
      }
      // A click does not always give the window the keyboard; checked again a moment later.
      focusCheck.Stop();
      focusTarget = x;
      focusCheck.Start();
    }

    // Gives the keyboard to the clicked window if it did not get it.
    void EnsureFocus() {
      focusCheck.Stop();
      Hosted x = focusTarget;
      focusTarget = null;
      if (x == null || !hosted.Contains(x) || !Native.IsWindow(x.Hwnd)) return;
      // Focus is set only when it is not already in the window or one of its children.
      if (HostedOf(Native.FocusOf(x.Hwnd)) != x) Native.SetFocus(x.Hwnd);
    }

    // A pane is being dragged to a new place; the window shows a frame for where it would go while
    // the button is down, and the change only happens where the button is let go - or not at all.
    // Polled for its whole duration rather than per mouse-move.
    void BeginPaneDrag(Hosted x) { paneDrag = x; paneDropTarget = null; dragTimer.Start(); }

    void DragTick() {
      Hosted x = paneDrag;
      if (x == null || !hosted.Contains(x)) { EndPaneDrag(); return; }
      Hosted over = PaneAt(Cursor.Position);
      if (over == x) over = null;
      // On button release, a drop on another pane swaps the two. A drop anywhere else changes
      // nothing.
      if ((Native.GetAsyncKeyState(VK_LBUTTON) & 0x8000) == 0) {
        if (over != null) Swap(x, over);
        EndPaneDrag();
        return;
      }
      // The drop frame is redrawn only when the hovered pane changes.
      if (over != paneDropTarget) {
        paneDropTarget = over;
        hostPanel.Drop = over != null ? Slot(over) : Rectangle.Empty;
        hostPanel.Invalidate();
      }
    }

    void EndPaneDrag() {
      dragTimer.Stop();
      paneDrag = null;
      paneDropTarget = null;
      hostPanel.Drop = Rectangle.Empty;
      hostPanel.Invalidate();
    }

    void Swap(Hosted a, Hosted b) {
      if (a.Tab == null || b.Tab == null) return;
      // Each tab goes to the other's index: for tabs at 2 and 5, a moves to 5 and b to 2. The grid
      // follows tab order.
      int ia = tabs.Items.IndexOf(a.Tab), ib = tabs.Items.IndexOf(b.Tab);
      tabs.MoveTo(a.Tab, ib);
      tabs.MoveTo(b.Tab, ia);
      Relayout();
    }

    // The arrangement changed without anything having moved a window: put them all back.
    void Relayout() {
      foreach (Hosted w in hosted.Where(h => !h.HiddenByUs && !h.AppHidden)) Fit(w);
      Hosted sel = SelectedWindow;
      hostPanel.Frame = SideBySide && sel != null ? Slot(sel) : Rectangle.Empty;
      hostPanel.Invalidate();
    }

    // A window's own tab menu.
    void TabMenu(TabItem t, Point at) {
      Hosted x = t.Window;
      ContextMenuStrip menu = new ContextMenuStrip();
      // A tab without a window is a pending start, and its only item closes the loading tab.
      if (x == null) {
        Pending w = pendingStarts.FirstOrDefault(p => p.Tab == t);
        if (w == null) { menu.Dispose(); return; }
        menu.Items.Add("Close this tab", null, delegate { RemovePending(w); });
        menuOpen = true;
        // menuOpen keeps the tab bar up while the menu is open. The menu is disposed after its
        // Closed handler has returned.
        menu.Closed += delegate { menuOpen = false; BeginInvoke((MethodInvoker)menu.Dispose); };
        menu.Show(tabs, at);
        return;
      }
      // Marking the handle released keeps Scan from taking the window back in.
      menu.Items.Add("Open as separate window", null, delegate { released.Add(x.Hwnd); Release(x); });
      // The app is asked to close through WM_CLOSE, and Keep notices when the window is gone.
      menu.Items.Add("Close window", null, delegate { Native.PostMessage(x.Hwnd, WM_CLOSE, IntPtr.Zero, IntPtr.Zero); });
      var items = Extensions.TabMenuItems();
      if (items.Count > 0) menu.Items.Add(new ToolStripSeparator());
      foreach (var item in items) {
        // Each extension item is handed a fresh TabInfo of this window when clicked.
        menu.Items.Add(item.Key, null, delegate { item.Value(InfoOf(x)); });
      }
      menuOpen = true;
      menu.Closed += delegate { menuOpen = false; BeginInvoke((MethodInvoker)menu.Dispose); };
      menu.Show(tabs, at);
    }

    protected override void OnHandleCreated(EventArgs e) {
      base.OnHandleCreated(e);
      Native.UseDarkTitleBar(Handle);
    }

    // Keeps the tab bar on the window, above the area the app windows show in.
    // Fitted while the window moves, so it never sits in the air.
    void PlaceBar() {
      if (!IsHandleCreated || tabs == null) return;
      Rectangle wanted = RectangleToScreen(ClientRectangle);
      // The bar spans the top edge of the client area in screen coordinates, at its own height.
      tabs.Bounds = new Rectangle(wanted.X, wanted.Y, wanted.Width, tabs.Height);
    }

    // Brings the tab bar up where the window is, and fades it away again when the area above the
    // content is wanted - including while a tab window holds the screen on its own.
    void UpdateBar() {
      if (WindowState == FormWindowState.Minimized) {
        if (tabs.Visible) tabs.Hide();
        // While minimised the bar stays hidden and the timer slows to 250 ms.
        Pace(250);
        return;
      }
      Point cursor = Cursor.Position;
      Rectangle all = RectangleToScreen(ClientRectangle);
      bool foreground = Native.GetForegroundWindow() == Handle;
      // In full screen the trigger starts at the client top. Otherwise it starts at the frame's
      // top, so hovering the title bar also calls the bar.
      int top = fullScreen ? all.Top : Top;
      // trigger is a 6 pixel strip that calls the bar. reach, the bar's height plus 12, keeps the
      // bar up while the cursor stays inside it.
      Rectangle trigger = Rectangle.FromLTRB(all.Left, top, all.Right, all.Top + Ui.S(6));
      Rectangle reach = Rectangle.FromLTRB(all.Left, top, all.Right, all.Top + tabs.Height + Ui.S(12));
      bool alone = SelectedWindow == null;   // no tab showing: the page's own
      bool here = alone || menuOpen || (foreground && (trigger.Contains(cursor) || (barWanted && reach.Contains(cursor))));
      if (here) barSeen = DateTime.UtcNow;
      // The bar stays wanted for 600 ms after the last moment it was called.
      barWanted = here || (DateTime.UtcNow - barSeen).TotalMilliseconds < 600;
      if (barWanted && !tabs.Visible) {
        PlaceBar();
        tabs.Opacity = alone ? 1 : 0;     // a shift on a tab showing is a fade, not a pop
        tabs.Show();
      }
      if (!tabs.Visible) { Pace(60); return; }
      double target = barWanted ? 1 : 0;
      // With a window showing, opacity moves 0.25 per tick, so a fade from 0 to 1 takes four 30 ms
      // ticks. With a page showing it jumps straight to the target.
      double next = alone ? target : tabs.Opacity + Math.Sign(target - tabs.Opacity) * 0.25;
      tabs.Opacity = Math.Max(0, Math.Min(1, next));
      if (tabs.Opacity <= 0) tabs.Hide();
      // 30 ms while fading, 60 ms otherwise.
      Pace(tabs.Visible && tabs.Opacity > 0 && tabs.Opacity < 1 ? 30 : 60);
    }

    void Pace(int interval) {
      if (barTimer.Interval != interval) barTimer.Interval = interval;
    }

    // Hides the window's frame to cover the screen. The window's own size is kept for returning.
    void SetFullScreen(bool on) {
      if (on == fullScreen) return;
      if (on) {
        // Maximised state is left first, so Bounds records the normal size to come back to.
        windowWasMaximized = WindowState == FormWindowState.Maximized;
        if (WindowState != FormWindowState.Normal) WindowState = FormWindowState.Normal;
        windowBounds = Bounds;
        windowStyle = Native.GetLong(Handle, GWL_STYLE);
        Rectangle screen = Screen.FromHandle(Handle).Bounds;
        // Caption and sizing frame are removed from the style, then the form covers the whole
        // bounds of its screen.
        Native.SetLong(Handle, GWL_STYLE, windowStyle & ~(WS_CAPTION | WS_THICKFRAME));
        Native.SetWindowPos(Handle, IntPtr.Zero, screen.X, screen.Y, screen.Width, screen.Height,
          SWP_FRAMECHANGED | SWP_NOZORDER);
      } else {
        Native.SetLong(Handle, GWL_STYLE, windowStyle);
        // Returning restores the saved style and bounds, passed through Native.OnScreen, and
        // maximises again if the form was maximised before.
        Rectangle back = Native.OnScreen(windowBounds);
        Native.SetWindowPos(Handle, IntPtr.Zero, back.X, back.Y, back.Width, back.Height,
          SWP_FRAMECHANGED | SWP_NOZORDER);
        if (windowWasMaximized) WindowState = FormWindowState.Maximized;
      }
      fullScreen = on;
      tabs.FullScreen = on;
      PlaceBar();
      foreach (Hosted w in hosted.Where(h => !h.HiddenByUs && !h.AppHidden)) Fit(w);
      // The grid frame depends on the new size, so ShowSelected redraws it.
      if (SideBySide) ShowSelected();
    }

    // A cable going, a scaling change: the window and its child areas are back on screen.
    void OnDisplayChanged(object sender, EventArgs e) {
      // The work runs on the UI thread through Later. A full-screen form re-covers its screen, and
      // a normal one is moved back on screen when it fell off.
      Later(delegate {
        if (fullScreen) {
          Rectangle screen = Screen.FromHandle(Handle).Bounds;
          Native.SetWindowPos(Handle, IntPtr.Zero, screen.X, screen.Y, screen.Width, screen.Height,
            SWP_NOZORDER | SWP_NOACTIVATE);
        } else if (WindowState == FormWindowState.Normal) {
          Rectangle onScreen = Native.OnScreen(Bounds);
          if (onScreen != Bounds) Bounds = onScreen;
        }
        PlaceBar();
        Relayout();
      });
    }

    void KeepRelay() {
      // Acts on the first install whose app has RelaySignIn. Relay.Keep is told whether that app
      // has any non-main profile.
      Install claude = installs.FirstOrDefault(i => i.App.RelaySignIn);
      if (claude != null) Relay.Keep(claude, profiles.Any(p => p.App == claude.App && !p.IsMain));
    }

    // A sign-in link given to the Claude in front, or else to the main one.
    void RouteLink(string url) {
      Install claude = installs.FirstOrDefault(i => i.App.RelaySignIn);
      if (claude == null) return;
      string key;
      // The link goes to the app's last active profile. A non-main one that is no longer running
      // falls back to the main profile.
      Profile p = lastActive.TryGetValue(claude.App.Id, out key) ? Profiles.ByKey(profiles, key) : null;
      if (p == null || (!p.IsMain && !running.ContainsKey(p.Key)))
        p = profiles.First(x => x.App == claude.App && x.IsMain);
      try {
        Launcher.OpenUrl(claude, p, url);
        Notice("Sign-in link sent to " + p.Display + ".");
      } catch (Exception e) { Program.Error("Could not pass the link to " + p.Display + ": " + e.Message); }
    }

    protected override void WndProc(ref Message m) {
      // F11 arrives here as the hot key registered on Activated.
      if (m.Msg == WM_HOTKEY && m.WParam == (IntPtr)FullScreenKey) {
        SetFullScreen(!fullScreen);
        return;
      }
      if (m.Msg == WM_COPYDATA) {
        // Copied text is handled only when Relay.IsLink accepts it. A result of 1 tells the sender
        // it was taken, and routing runs after the message has returned.
        string url = Native.ReadText(m.LParam);
        if (Relay.IsLink(url)) {
          m.Result = (IntPtr)1;
          BeginInvoke((MethodInvoker)delegate { RouteLink(url); });
          return;
        }
      }
      base.WndProc(ref m);
    }

    // ------------------------------------------------- extensions interface

    public ProfileInfo InfoOf(Profile p) {
      // Snapshot for extensions: null for a null profile, memory 0 when none is recorded, and the
      // name "Main" for the main profile.
      if (p == null) return null;
      long b;
      memory.TryGetValue(p.Key, out b);
      return new ProfileInfo {
        App = p.App.Id, AppTitle = p.App.Title, Name = p.IsMain ? "Main" : p.Name, IsMain = p.IsMain,
        DataFolder = p.Dir, Running = running.ContainsKey(p.Key), MemoryBytes = b, Key = p.Key
      };
    }

    /// <summary>
    /// The title falls back to the profile's display name when the window has no tab.
    /// </summary>
    public TabInfo InfoOf(Hosted x) {
      return new TabInfo {
        Title = x.Tab != null ? x.Tab.Text : x.Profile.Display, App = x.Profile.App.Id, ProfileName = x.Profile.IsMain ? "Main" : x.Profile.Name,
        Handle = x.Hwnd, Selected = SelectedWindow == x, Window = x
      };
    }

    public List<ProfileInfo> ProfileInfos() { return profiles.Select(p => InfoOf(p)).ToList(); }

    /// <summary>
    /// Tab order, limited to tabs whose window is still hosted.
    /// </summary>
    public List<TabInfo> TabInfos() {
      return tabs.Items.Where(t => t.Window != null && hosted.Contains(t.Window)).Select(t => InfoOf(t.Window)).ToList();
    }

    public ProfileInfo SelectedProfile { get { return InfoOf(Selected); } }

    /// <summary>
    /// Looks up the app by id and the profile by name, with "Main" meaning the main profile.
    /// Returns false when either or the install is missing, or the start fails. Returns true at
    /// once, with no loading tab, when the profile already runs.
    /// </summary>
    public bool StartProfile(string app, string name) {
      AppDef a = Apps.ById(app);
      Profile p = a == null ? null : (name == "Main" ? profiles.FirstOrDefault(x => x.IsMain && x.App == a) : Profiles.Find(profiles, a, name));
      Install c = p == null ? null : InstallOf(p);
      if (c == null) return false;
      if (running.ContainsKey(p.Key)) return true;      // already open
      lastActive[p.App.Id] = p.Key;
      if (!Program.StartProfile(c, p, this)) return false;
      ShowStarting(p);
      return true;
    }

    /// <summary>
    /// Ignored unless the window is still hosted and still has a tab.
    /// </summary>
    public void SelectTab(TabInfo t) {
      if (t != null && t.Window != null && t.Window.Tab != null && hosted.Contains(t.Window))
        tabs.Selected = t.Window.Tab;
    }

    // Types into a tab by bringing it up and pasting. Returns false when the keyboard could not
    // be given to the window.
    public bool SendText(TabInfo t, string text, bool enter) {
      // Refuses tabs whose window is gone, untabbed or no longer hosted.
      if (t == null || t.Window == null || t.Window.Tab == null || !hosted.Contains(t.Window)
        || !Native.IsWindow(t.Window.Hwnd)) return false;
      if (WindowState == FormWindowState.Minimized) Native.ShowWindow(Handle, SW_RESTORE);
      tabs.Selected = t.Window.Tab;
      Activate();
      Native.SetForegroundWindow(Handle);
      // DoEvents lets the selection and activation take effect before the foreground is checked.
      Application.DoEvents();
      if (Native.GetForegroundWindow() != Handle) return false;
      // Focus goes to the window, and 120 ms later the foreground is checked again.
      Native.SetFocus(t.Window.Hwnd);
      Thread.Sleep(120);
      if (Native.GetForegroundWindow() != Handle) return false;
      // The clipboard is put back afterwards.
      IDataObject before = null;
      // The clipboard is read first; a failure leaves nothing to put back.
      try { before = Clipboard.GetDataObject(); } catch (Exception) { }
      try {
        Clipboard.SetText(text);
        // Nothing else may have taken the keyboard in between, otherwise the paste would go there.
        if (Native.GetForegroundWindow() != Handle) return false;
        SendKeys.SendWait("^v");
        // Gives the paste time to arrive before Enter.
        Thread.Sleep(150);
        if (enter && Native.GetForegroundWindow() == Handle) SendKeys.SendWait("{ENTER}");
        Thread.Sleep(100);
      } finally {
        // The old content is put back 800 ms later by a one-shot timer that disposes itself,
        // giving the target time to read the pasted text.
        Timer later = new Timer { Interval = 800 };
        later.Tick += delegate {
          later.Dispose();
          try { if (before != null) Clipboard.SetDataObject(before, true); } catch (Exception) { }
        };
        later.Start();
      }
      return true;
    }

    public void ShowNotice(string text) { Notice(text); }

    // Extensions' own content pages.
    public TabItem AddPage(string title, Color accent, Control content) {
      // The content fills a hidden panel with the Profiles padding. ShowSelected makes it visible
      // once its tab is selected.
      Panel host = new Panel { Dock = DockStyle.Fill, Visible = false, Padding = profilesPage.Padding };
      content.Dock = DockStyle.Fill;
      host.Controls.Add(content);
      Controls.Add(host);
      host.BringToFront();
      TabItem t = new TabItem { Text = title, Accent = accent, Page = host };
      pages.Add(t);
      tabs.AddPage(t);
      return t;
    }

    public void RemovePage(TabItem t) {
      // Only tabs listed in pages are removed. A selected one first gives the selection to
      // Profiles.
      if (!pages.Remove(t)) return;
      if (tabs.Selected == t) tabs.Selected = profilesTab;
      tabs.Remove(t);
      Controls.Remove(t.Page);
      t.Page.Dispose();
    }

    public void ShowPage(TabItem t) { if (pages.Contains(t)) tabs.Selected = t; }
    public void ShowExtensions() { tabs.Selected = extensionsTab; }

    public void AddBarButton(BarButton b) { tabs.AddButton(b); }
    public void RemoveBarButton(BarButton b) { tabs.RemoveButton(b); }

    // A button on the Profiles page for an action on the selected profile.
    public Button AddProfileButton(string text, Action click) {
      // Styled like the built-in buttons and appended below them in the same panel.
      Button b = MakeButton(text, delegate { click(); });
      profileButtons.Controls.Add(b);
      return b;
    }

    public void RemoveProfileButton(Button b) {
      profileButtons.Controls.Remove(b);
      b.Dispose();
    }

    /// <summary>
    /// Runs from FormClosing. Extensions stop first, then the hooks, timers, mouse watch and poll,
    /// so nothing moves windows while they are given back. A failure on one window does not stop
    /// the others, and the relay is switched off last.
    /// </summary>
    public void Shutdown() {
      try { Extensions.StopAll(); } catch (Exception) { }
      foreach (IntPtr h in hooks) Native.UnhookWinEvent(h);
      hooks.Clear();
      keepTimer.Stop(); scanTimer.Stop(); relayTimer.Stop(); barTimer.Stop(); updateTimer.Stop(); focusCheck.Stop(); dragTimer.Stop();
      mouse.Stop();
      SystemEvents.DisplaySettingsChanged -= OnDisplayChanged;
      poll.Dispose();
      foreach (Hosted x in hosted.ToList()) {
        try { Release(x); } catch (Exception) { }
      }
      Install claude = installs.FirstOrDefault(i => i.App.RelaySignIn);
      if (claude != null) Relay.Keep(claude, false);
    }
  }
}

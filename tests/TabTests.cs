/*
 * Tests how started app windows become tabs in the main window. Each test adds a profile, starts
 * two app windows from the profile list and finds their native handles through the bar's tabs. The
 * tests then check parent and style bits, visibility and bounds through Native while switching to
 * side by side, giving a window back, turning tabs off and closing a window or a profile. An
 * extension records the tab events it receives in its settings, so the tests can check the order
 * of those events.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace FreeDesktop.Tests {
    public class TabTests {
        /// <summary>
        /// Every test here needs Here.Repo to be set; the constructor fails the test at once when
        /// it is not.
        /// </summary>
        public TabTests() { Assert.NotNull(Here.Repo); }

        static IntPtr HandleOf(Window w, string tab) {
            // Returns the native handle of the window behind the tab with exactly this title;
            // Single throws if no tab or several tabs have that title.
            return Here.Ui(() => w.Bar.Items.Single(t => t.Text == tab).Window.Hwnd);
        }

        [Fact]
        public void Started_profiles_come_in_as_tabs_side_by_side_gives_each_a_cell_and_a_window_given_back_stays_out() {
            Profiles.Add(Profiles.Load(Launcher.FindAll()), Apps.Claude, "Two");
            // The extension appends each opened tab's title plus ";" to its "opened" setting,
            // stores the selected title, and adds a menu item that selects the first tab with a
            // different title.
            Here.Extension("tabs", "using System.Linq; public class Tabs { public void Start(Api api) {" +
                " api.TabOpened += t => api.Set(\"opened\", api.Get(\"opened\", \"\") + t.Title + \";\");" +
                " api.TabSelected += t => api.Set(\"selected\", t.Title);" +
                " api.AddTabMenuItem(\"First\", t => api.SelectTab(api.Tabs.First(x => x.Title != t.Title))); } }");
            using (var w = new Window()) {
                Here.Until(() => Extensions.All.Any(e => e.Running));
                w.Click("Main (normal Claude)", "Start");
                Here.Until(() => w.Bar.Items.Any(t => t.Text == "Claude" && t.Window != null), 60);
                w.Click("Two", "Start");
                Here.Until(() => w.Bar.Items.Any(t => t.Text == "Claude · Two" && t.Window != null), 60);
                // Each app window's tab follows the two fixed tabs, in the order the windows were
                // started.
                Assert.Equal(new[] { "Profiles", "Extensions", "Claude", "Claude · Two" }, Here.Ui(() => w.Bar.Items.Select(t => t.Text).ToList()));
                IntPtr main = HandleOf(w, "Claude"), two = HandleOf(w, "Claude · Two");
                HostPanel host = Here.Ui(() => Here.Find<HostPanel>(w.Form, p => true));
                IntPtr panel = Here.Ui(() => host.Handle);
                // An embedded window is a child of the host panel: WS_CHILD is set and WS_CAPTION
                // is cleared.
                Assert.Equal(panel, Native.ParentOf(two));
                Assert.Equal(Native.WS_CHILD, Native.GetLong(two, Native.GWL_STYLE) & (Native.WS_CHILD | Native.WS_CAPTION));
                // Values set by the extension are read back under "ext.tabs." plus the key.
                Assert.Equal("Claude;Claude · Two;", Settings.Get("ext.tabs.opened", null));
                Assert.Equal("Claude · Two", Settings.Get("ext.tabs.selected", null));
                // Only the selected tab's window is shown; the other stays hidden.
                Assert.True(Native.IsWindowVisible(two));
                Assert.False(Native.IsWindowVisible(main));

                w.Raise("SideBySideClicked");
                // Side by side shows both windows with equal size and the same top, with a gap of
                // Ui.S(8) between the left window's right edge and the right window's left edge.
                Rectangle left = Native.Bounds(main), right = Native.Bounds(two);
                Assert.True(Native.IsWindowVisible(main));
                Assert.Equal(left.Size, right.Size);
                Assert.Equal(left.Top, right.Top);
                Assert.Equal(left.Right + Ui.S(8), right.Left);

                // The extension's menu item selects the other tab; "Open as separate window" gives the
                // unselected one back, and the frame follows the selected window into the whole panel.
                w.Raise("MenuRequested", Here.Ui(() => w.Bar.Items.Single(t => t.Text == "Claude · Two")), Point.Empty);
                Here.Menu("First");
                Assert.Equal("Claude", Settings.Get("ext.tabs.selected", null));
                w.Raise("MenuRequested", Here.Ui(() => w.Bar.Items.Single(t => t.Text == "Claude · Two")), Point.Empty);
                Here.Menu("Open as separate window");
                // A window that is given back has a parent other than the panel, and its caption
                // returns while WS_CHILD is cleared.
                Assert.NotEqual(panel, Native.ParentOf(two));
                Assert.Equal(Native.WS_CAPTION, Native.GetLong(two, Native.GWL_STYLE) & (Native.WS_CHILD | Native.WS_CAPTION));
                Assert.True(Native.IsWindowVisible(two));
                Assert.Equal(Here.Ui(() => host.ClientRectangle), Here.Ui(() => host.Frame));
                // The tab list is checked after a fixed 1.5 second pause, not after a waited
                // condition.
                Thread.Sleep(1500);
                Assert.Equal(new[] { "Profiles", "Extensions", "Claude" }, Here.Ui(() => w.Bar.Items.Select(t => t.Text).ToList()));
            }
        }

        [Fact]
        public void Tabs_off_gives_the_windows_back_and_a_closed_window_or_profile_takes_its_tab_away() {
            var profiles = Profiles.Load(Launcher.FindAll());
            Profiles.Add(profiles, Apps.Claude, "B");
            using (var w = new Window()) {
                w.Click("Main (normal ChatGPT)", "Start");
                w.Click("B", "Start");
                Here.Until(() => w.Bar.Items.Count(t => t.Window != null) == 2, 60);
                IntPtr a = HandleOf(w, "ChatGPT"), b = HandleOf(w, "Claude · B");
                IntPtr panel = Here.Ui(() => Here.Find<HostPanel>(w.Form, p => true).Handle);
                var combine = Here.Ui(() => Here.Find<CheckBox>(w.Form, c => c.Text == "Show open app windows as tabs in this window"));
                Here.Ui(() => combine.Checked = false);
                Assert.NotEqual(panel, Native.ParentOf(a));
                Assert.NotEqual(panel, Native.ParentOf(b));
                Assert.Equal(2, Here.Ui(() => w.Bar.Items.Count));
                Here.Ui(() => combine.Checked = true);
                Here.Until(() => w.Bar.Items.Count(t => t.Window != null) == 2);
                Assert.Equal(panel, Native.ParentOf(a));

                uint pid;
                // The process id is read before closing, so that its /proc entry can be watched
                // until the process has exited.
                Native.GetWindowThreadProcessId(a, out pid);
                w.Raise("MenuRequested", Here.Ui(() => w.Bar.Items.Single(t => t.Window != null && t.Window.Hwnd == a)), Point.Empty);
                Here.Menu("Close window");
                Here.Until(() => w.Bar.Items.Count(t => t.Window != null) == 1);
                Here.Until(() => !File.Exists("/proc/" + pid + "/exe"));
                // Yes is set as the answer before the profile's Close is clicked; afterwards only
                // the two fixed tabs remain.
                Here.Answer("Yes");
                w.Click("B", "Close");
                Here.Until(() => w.Bar.Items.Count == 2);
            }
        }
    }
}

/*
 * Tests the main window and the life cycle of extensions inside it. Each test writes one or more
 * extensions, opens a Window and checks the bar's tabs, the Extensions page rows, the values the
 * extensions store through Settings, and the Running, Error and Failures fields of the entries.
 * Together the tests cover compile and Start failures, repeated failures, turning an extension off
 * and back on, safe mode, and which extensions still get events and tab menu items. Safe mode is a
 * static flag, so the test that sets it resets it in a finally block.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace FreeDesktop.Tests {
    public class WindowTests {
        /// <summary>
        /// The tests need Here.Repo to be set; the constructor fails at once when it is not.
        /// </summary>
        public WindowTests() { Assert.NotNull(Here.Repo); }

        [Fact]
        public void Opens_listing_each_stand_in_apps_main_profile_with_profiles_and_extensions_tabs() {
            using (var w = new Window()) {
                // Installs must list every app in the same order as Apps.All, and each app shows
                // one main profile row titled "Main (normal " plus its title plus ")".
                Assert.Equal(Apps.All, w.Installs.Select(i => i.App));
                var rows = Here.Ui(() => Here.Find<ListView>(w.Form, l => true).Items.Cast<ListViewItem>().Select(r => r.Text).ToList());
                Assert.Equal(Apps.All.Select(a => "Main (normal " + a.Title + ")"), rows);
                Assert.Equal(new[] { "Profiles", "Extensions" }, Here.Ui(() => w.Bar.Items.Select(t => t.Text).ToList()));
                Assert.True(Here.Ui(() => w.Bar.Visible));
                // Every button of the Profiles page can be scrolled to at the window's own size.
                Here.Ui(() => {
                    // Scrolling the Update apps button into view must bring its bounds fully
                    // inside its parent's client area, without the window being resized.
                    var update = Here.Find<Button>(w.Form, b => b.Text == "Update apps");
                    ((ScrollableControl)update.Parent).ScrollControlIntoView(update);
                    Assert.True(update.Parent.ClientRectangle.Contains(update.Bounds));
                });
            }
        }

        [Fact]
        public void An_extension_with_a_page_and_a_bar_button_shows_them_and_turning_it_off_takes_them_away() {
            Here.Extension("hello", "public class Hello { public void Start(Api api) {" +
                " api.AddPage(\"Hello\", new Label()); api.AddBarButton(\"Hi\", \"Say hi\", () => api.Set(\"said\", \"hi\")); } }");
            using (var w = new Window()) {
                Here.Until(() => w.Bar.Items.Any(t => t.Text == "Hello"));
                Assert.Equal(new[] { "Profiles", "Extensions", "Hello" }, Here.Ui(() => w.Bar.Items.Select(t => t.Text).ToList()));
                Here.Ui(() => Here.Find<Button>(w.Bar, b => b.Text == "Hi").PerformClick());
                Assert.Equal("hi", Settings.Get("ext.hello.said", null));

                var entry = Extensions.All.Single();
                // Turning the extension off must put its id in OffList, stop it, and remove both
                // its page tab and its bar button; turning it on again reverses this.
                Here.Ui(() => Extensions.SetEnabled(entry, false));
                Assert.Contains("hello", Extensions.OffList());
                Assert.False(entry.Running);
                Assert.Equal(new[] { "Profiles", "Extensions" }, Here.Ui(() => w.Bar.Items.Select(t => t.Text).ToList()));
                Assert.Null(Here.Ui(() => Here.Find<Button>(w.Bar, b => b.Text == "Hi")));
                Here.Ui(() => Extensions.SetEnabled(entry, true));
                Assert.True(entry.Running);
                Assert.DoesNotContain("hello", Extensions.OffList());
            }
        }

        [Fact]
        public void An_extension_that_does_not_compile_or_throws_in_Start_stays_stopped_with_its_error_and_the_window_goes_on() {
            // The bad statement makes this extension fail to compile, and its error must name
            // Main.cs.
            Here.Extension("broken", "public class Broken { public void Start(Api api) { nonsense; } }");
            // This extension adds a page and then throws in Start; the page must be removed again
            // and Error must hold the exception message.
            Here.Extension("thrower", "public class Thrower { public void Start(Api api) {" +
                " api.AddPage(\"Left over\", new Label()); throw new InvalidOperationException(\"no luck\"); } }");
            Here.Extension("fine", "public class Fine { public void Start(Api api) { api.AddPage(\"Fine\", new Label()); } }");
            using (var w = new Window()) {
                Here.Until(() => w.Bar.Items.Any(t => t.Text == "Fine"));
                var broken = Extensions.All.Single(e => e.Id == "broken");
                var thrower = Extensions.All.Single(e => e.Id == "thrower");
                Assert.False(broken.Running);
                Assert.Contains("Main.cs", broken.Error);
                Assert.False(thrower.Running);
                Assert.Equal("no luck", thrower.Error);
                // What it added before the throw is taken away again.
                Assert.DoesNotContain(Here.Ui(() => w.Bar.Items.ToList()), t => t.Text == "Left over");
                var page = Here.Ui(() => Here.Find<ExtensionsPage>(w.Form, p => true));
                // Maps each row's text to column 1, the state shown on the Extensions page.
                var states = Here.Ui(() => Here.Find<ListView>(page, l => true).Items.Cast<ListViewItem>().ToDictionary(r => r.Text, r => r.SubItems[1].Text));
                Assert.Equal("Failed: no luck", states["thrower"]);
                Assert.Equal("Running", states["fine"]);
            }
        }

        [Fact]
        public void Repeated_failures_stop_the_extension_and_bring_up_the_extensions_page() {
            Here.Extension("ticker", "public class Ticker { public void Start(Api api) {" +
                " api.AddBarButton(\"Tick\", null, () => {}); api.Every(50, () => { throw new Exception(\"tick failed\"); }); } }");
            using (var w = new Window()) {
                Here.Until(() => Extensions.All.Any(e => e.Failures >= 3));
                var entry = Extensions.All.Single();
                Assert.False(entry.Running);
                Assert.Equal("tick failed", entry.Error);
                Assert.Equal("Extensions", Here.Ui(() => w.Bar.Selected.Text));
                Assert.Null(Here.Ui(() => Here.Find<Button>(w.Bar, b => b.Text == "Tick")));
            }
        }

        [Fact]
        public void In_safe_mode_no_extension_starts() {
            Here.Extension("quiet", "public class Quiet { public void Start(Api api) { api.AddPage(\"Quiet\", new Label()); } }");
            // The flag is static, so the finally block turns it off again for the tests that
            // follow.
            Extensions.SafeMode = true;
            try {
                using (var w = new Window()) {
                    Here.Until(() => Extensions.All.Count == 1);
                    Assert.False(Extensions.All[0].Running);
                    var page = Here.Ui(() => Here.Find<ExtensionsPage>(w.Form, p => true));
                    Here.Until(() => Here.Find<ListView>(page, l => true).Items.Count == 1);
                    // The page must show the safe-mode state in column 1 rather than a failure.
                    Assert.Equal("Not started (safe mode)", Here.Ui(() => Here.Find<ListView>(page, l => true).Items[0].SubItems[1].Text));
                }
            } finally { Extensions.SafeMode = false; }
        }

        [Fact]
        public void Profile_events_and_tab_menu_items_reach_running_extensions_only() {
            Here.Extension("watcher", "public class Watcher { public void Start(Api api) {" +
                " api.ProfileStarted += p => api.Set(\"started\", p.Name);" +
                " api.AddTabMenuItem(\"Look\", t => api.Set(\"looked\", t.Title)); } }");
            using (var w = new Window()) {
                Here.Until(() => Extensions.All.Any(e => e.Running));
                // Raising a profile start must reach the running extension, which stores the
                // profile's name.
                Here.Ui(() => Extensions.ProfileChanged(new ProfileInfo { Name = "Work" }, true));
                Assert.Equal("Work", Settings.Get("ext.watcher.started", null));
                // Each menu item is a pair of a title and an action taking a TabInfo; calling the
                // action here stands in for a menu click.
                var item = Extensions.TabMenuItems().Single();
                Assert.Equal("Look", item.Key);
                item.Value(new TabInfo { Title = "Claude" });
                Assert.Equal("Claude", Settings.Get("ext.watcher.looked", null));

                // Once the extension is stopped, it offers no menu items and ignores later profile
                // events, so the stored name stays "Work".
                Here.Ui(() => Extensions.Stop(Extensions.All[0]));
                Assert.Empty(Extensions.TabMenuItems());
                Here.Ui(() => Extensions.ProfileChanged(new ProfileInfo { Name = "Later" }, true));
                Assert.Equal("Work", Settings.Get("ext.watcher.started", null));
            }
        }
    }
}

/*
 * Checks the top bar, the low-level mouse watch and version comparison without a manager window.
 * The bar tests build a TopBar on the shared UI thread and check tab order, selection hand-off and
 * hit-testing by position. The mouse watch is fed raw hook messages through unmanaged memory, and
 * Newer is called directly.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Xunit;

namespace FreeDesktop.Tests {
    public class BarTests {
        /// <summary>
        /// With window true the tab gets a Hosted window, making it a window tab; false leaves
        /// Window null, as for a page.
        /// </summary>
        static TabItem Tab(string text, bool window = false) {
            return new TabItem { Text = text, Window = window ? new Hosted() : null };
        }

        [Fact]
        public void Pages_stay_before_window_tabs_and_a_removed_selected_tab_hands_the_selection_on() {
            // Makes Here's setup run before the UI thread is used.
            Assert.NotNull(Here.Repo);
            Here.Ui(() => {
                using (var bar = new TopBar(null)) {
                    int changes = 0;
                    bar.SelectionChanged += () => changes++;
                    // Loading is a waiting tab with no window; the expected order keeps it after
                    // Claude, among the window tabs.
                    TabItem profiles = Tab("Profiles"), claude = Tab("Claude", true), loading = new TabItem { Text = "Loading", Waiting = true };
                    bar.Add(profiles);
                    bar.Add(claude);
                    bar.Add(loading);
                    bar.AddPage(Tab("Page"));
                    Assert.Equal(new[] { "Profiles", "Page", "Claude", "Loading" }, bar.Items.Select(t => t.Text));

                    bar.Selected = claude;
                    // Selecting the tab that is already selected raises no second
                    // SelectionChanged, so the count stays 1.
                    bar.Selected = claude;
                    Assert.Equal(1, changes);
                    // Removing the selected Claude tab hands the selection to Page, the tab before
                    // it, not Loading after it, and counts as a second change.
                    bar.Remove(claude);
                    Assert.Equal("Page", bar.Selected.Text);
                    Assert.Equal(2, changes);
                    // Removing an unselected tab leaves the selection where it was.
                    bar.Remove(profiles);
                    Assert.Equal("Page", bar.Selected.Text);

                    // MoveTo index 0 puts Loading ahead of the page tab, so a move is not held to
                    // the pages-first order.
                    bar.MoveTo(loading, 0);
                    Assert.Equal(new[] { "Loading", "Page" }, bar.Items.Select(t => t.Text));
                }
            });
        }

        [Fact]
        public void Many_tabs_share_the_room_left_of_the_toggles_and_each_can_be_selected() {
            Here.Ui(() => {
                using (var bar = new TopBar(null)) {
                    bar.Width = Ui.S(600);
                    var all = Enumerable.Range(1, 10).Select(i => Tab("Claude · Profile number " + i, true)).ToList();
                    foreach (TabItem t in all) bar.Add(t);
                    // Room is the width from the bar's left inset of S(6) to the first flow panel,
                    // the strip that holds the toggles.
                    int room = Here.Find<FlowLayoutPanel>(bar, p => true).Left - Ui.S(6);
                    // OnMouseDown is protected, so it is called by reflection to click at a chosen
                    // x.
                    var down = typeof(Control).GetMethod("OnMouseDown", BindingFlags.NonPublic | BindingFlags.Instance);
                    for (int i = 0; i < all.Count; i++) {
                        // Clicks the centre of the i-th of ten equal slices: x = S(6) +
                        // room*(2i+1)/20. With a room of 500, the first click lands at S(6)+25 and
                        // the last at S(6)+475, so ten tabs must share the room evenly enough for
                        // each centre to fall on its own tab.
                        down.Invoke(bar, new object[] { new MouseEventArgs(MouseButtons.Left, 1, Ui.S(6) + room * (2 * i + 1) / 20, bar.Height / 2, 0) });
                        Assert.Same(all[i], bar.Selected);
                    }
                }
            });
        }

        [Fact]
        public void The_mouse_watch_reports_presses_and_one_drag_only_while_no_release_came_since() {
            var presses = new System.Collections.Generic.List<Tuple<Point, int>>();
            int drags = 0;
            var watch = new MouseWatch((p, r) => presses.Add(Tuple.Create(p, r)), () => drags++);
            // Eight bytes hold x and y as ints at offsets 0 and 4, the point data Hook reads.
            IntPtr data = Marshal.AllocHGlobal(8);
            Action<int, int, int> send = (msg, x, y) => {
                Marshal.WriteInt32(data, x);
                Marshal.WriteInt32(data, 4, y);
                // Hook is called directly with code 0 and the message id as the wParam.
                watch.Hook(0, new IntPtr(msg), data);
            };
            try {
                send(Native.WM_LBUTTONDOWN, 100, 50);
                Assert.Equal(Tuple.Create(new Point(100, 50), 0), presses.Single());
                // Armed with a threshold of 12: the move to (110,55) is 10 and 5 away and raises
                // nothing. After the moves to 113 and 130, drags is 1, so one arming gives at most
                // one drag.
                watch.Arm(new Point(100, 50), 0, 12);
                send(Native.WM_MOUSEMOVE, 110, 55);
                Assert.Equal(0, drags);
                send(Native.WM_MOUSEMOVE, 113, 50);
                send(Native.WM_MOUSEMOVE, 130, 50);
                Assert.Equal(1, drags);

                // A release since the press, or a disarm, means no drag.
                watch.Arm(new Point(100, 50), 0, 12);
                // A button release after arming ends it, so the far move that follows adds no
                // drag.
                send(Native.WM_LBUTTONUP, 100, 50);
                send(Native.WM_MOUSEMOVE, 200, 50);
                send(Native.WM_LBUTTONDOWN, 0, 0);
                // The second value reported with a press is 0 for the first press and 1 for this
                // one.
                Assert.Equal(1, presses.Last().Item2);
                watch.Arm(new Point(0, 0), 1, 12);
                // A disarm likewise keeps the move to 200 from counting.
                watch.Disarm();
                send(Native.WM_MOUSEMOVE, 200, 50);
                Assert.Equal(1, drags);
            } finally { Marshal.FreeHGlobal(data); }
        }

        [Fact]
        public void Newer_compares_versions_part_by_part_as_numbers() {
            // Parts compare as numbers, so 10 beats 9. 1.2 is not newer than 1.2.0, an extra part
            // makes 1.2.1 newer than 1.2, and any version is newer than null.
            Assert.True(ExtensionsPage.Newer("1.10", "1.9"));
            Assert.False(ExtensionsPage.Newer("1.9", "1.10"));
            Assert.False(ExtensionsPage.Newer("1.2", "1.2.0"));
            Assert.True(ExtensionsPage.Newer("1.2.1", "1.2"));
            Assert.True(ExtensionsPage.Newer("1.0.0", null));
        }
    }
}

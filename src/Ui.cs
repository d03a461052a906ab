/*
 * Ui turns 96-DPI layout numbers into pixels for the screen DPI, read once. NameDialog turns off
 * WinForms auto-scaling and sizes itself only through Ui. It shows one radio button per app, a
 * name box and an error label. Create passes the chosen app and trimmed name to the caller's check
 * function and closes with OK only when that returns null. Otherwise the dialog shows the message
 * and stays open. Callers read App and Value after OK.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace FreeDesktop
{
    // 96 DPI equivalents, scaled to whatever DPI the session is running at.
    internal static class Ui
    {
        private static readonly float Scale = ReadScale();

        private static float ReadScale()
        {
            try
            {
                // A zero window handle gives the screen; at 144 DPI Scale is 1.5. On any failure
                // Scale is 1, which means no scaling.
                using (Graphics g = Graphics.FromHwnd(IntPtr.Zero))
                    return g.DpiX / 96f;
            }
            catch (Exception)
            {
                return 1f;
            }
        }

        /// <summary>
        /// At Scale 1.5, S(12) is 18 and S(5) rounds 7.5 to 8.
        /// </summary>
        public static int S(int v) { return (int)Math.Round(v * Scale); }
        public static Size S(int w, int h) { return new Size(S(w), S(h)); }
        public static Padding P(int all) { return new Padding(S(all)); }
        public static Padding P(int l, int t, int r, int b) { return new Padding(S(l), S(t), S(r), S(b)); }

        /// <summary>
        /// The button column at the right of a page. It scrolls when the page is short, and keeps
        /// room for its vertical bar, so the buttons stay whole and no horizontal bar shows.
        /// </summary>
        public static FlowLayoutPanel ButtonColumn()
        {
            var column = new FlowLayoutPanel {
                FlowDirection = FlowDirection.TopDown, Dock = DockStyle.Right,
                Padding = P(8, 0, 0, 0), WrapContents = false, AutoScroll = true
            };
            column.Layout += delegate { column.Width = column.PreferredSize.Width + SystemInformation.VerticalScrollBarWidth; };
            return column;
        }
    }

    // New profile: name plus which app runs in it.
    internal sealed class NameDialog : Form
    {
        private readonly TextBox box = new TextBox();
        private readonly Label error = new Label();
        private readonly System.Collections.Generic.List<RadioButton> choices = new System.Collections.Generic.List<RadioButton>();
        private readonly Func<AppDef, string, string> check;

        public string Value { get { return box.Text.Trim(); } }
        /// <summary>
        /// Relies on one button being checked, which the constructor ensures.
        /// </summary>
        public AppDef App { get { return (AppDef)choices.First(r => r.Checked).Tag; } }

        public NameDialog(System.Collections.Generic.IEnumerable<AppDef> apps, AppDef preselect, Func<AppDef, string, string> check)
        {
            // Turned off so WinForms does not scale a second time on top of Ui.
            AutoScaleMode = AutoScaleMode.None;
            this.check = check;
            Text = "New profile"; Font = new Font("Segoe UI", 9F);
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            ShowInTaskbar = false; StartPosition = FormStartPosition.CenterParent;
            AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Padding = Ui.P(12);

            TableLayoutPanel layout = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, Dock = DockStyle.Fill };
            layout.Controls.Add(new Label { Text = "App:", AutoSize = true });
            FlowLayoutPanel row = new FlowLayoutPanel { AutoSize = true, Margin = Ui.P(0, 0, 0, 8) };
            foreach (AppDef a in apps)
            {
                // The preselected app is matched by reference.
                RadioButton r = new RadioButton { Text = a.Title, Tag = a, AutoSize = true, Checked = a == preselect, Margin = Ui.P(0, 0, 16, 0) };
                choices.Add(r); row.Controls.Add(r);
            }
            // When preselect is null or not among the apps, the first app is chosen.
            if (!choices.Any(r => r.Checked)) choices[0].Checked = true;
            layout.Controls.Add(row);
            layout.Controls.Add(new Label { Text = "Name of the profile, for example Work or Private:", AutoSize = true });
            box.Width = Ui.S(320);
            layout.Controls.Add(box);
            error.AutoSize = true; error.ForeColor = Color.Firebrick;
            // A fixed width with height 0 makes the auto-sized label wrap long messages instead of
            // widening the dialog.
            error.MaximumSize = new Size(Ui.S(320), 0);
            layout.Controls.Add(error);
            FlowLayoutPanel buttons = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Fill,
                Margin = Ui.P(0, 8, 0, 0)
            };
            Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
            // No DialogResult here, so a click does not close the dialog by itself; the handler
            // decides.
            Button ok = new Button { Text = "Create", AutoSize = true };
            ok.Click += delegate
            {
                string err = this.check(App, Value);
                if (err == null) { DialogResult = DialogResult.OK; Close(); }
                else error.Text = err;
            };
            // Right-to-left flow puts Cancel at the far right with Create to its left.
            buttons.Controls.Add(cancel); buttons.Controls.Add(ok);
            layout.Controls.Add(buttons);
            Controls.Add(layout);
            // Enter runs the same check as clicking Create; Esc cancels.
            AcceptButton = ok;
            CancelButton = cancel;
        }
    }
}

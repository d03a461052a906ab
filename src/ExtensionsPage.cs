/*
 * The Extensions tab: lists the installed extensions with their state, shows the selected one's
 * description, version, author and error, and turns it on or off. Newer compares version texts
 * part by part as numbers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace FreeDesktop {
    internal sealed class ExtensionsPage : Panel {
        readonly List<Install> installs;
        readonly List<Profile> profiles;
        readonly ListView list;
        readonly Label details;
        readonly Button toggle;

        public ExtensionsPage(List<Install> installs, List<Profile> profiles) {
            this.installs = installs;
            this.profiles = profiles;
            Dock = DockStyle.Fill;

            list = new ListView {
                View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false,
                Dock = DockStyle.Fill
            };
            list.Columns.Add("Extension", Ui.S(220));
            list.Columns.Add("State", Ui.S(260));
            list.SelectedIndexChanged += delegate { ShowDetails(); };

            var buttons = new FlowLayoutPanel {
                FlowDirection = FlowDirection.TopDown, Dock = DockStyle.Right, AutoSize = true,
                Padding = Ui.P(8, 0, 0, 0), WrapContents = false
            };
            toggle = new Button { Text = "Turn off", AutoSize = true, MinimumSize = Ui.S(150, 30), Margin = Ui.P(0, 0, 0, 6) };
            toggle.Click += delegate { Toggle(); };
            buttons.Controls.Add(toggle);

            details = new Label { Dock = DockStyle.Bottom, AutoSize = true, Padding = Ui.P(0, 10, 0, 0) };
            var where = new Label {
                Dock = DockStyle.Bottom, AutoSize = true, Padding = Ui.P(0, 10, 0, 0), ForeColor = SystemColors.GrayText,
                Text = "Each extension is a folder in " + Extensions.Dir + ". Hold Shift while FreeDesktop starts to run none of them."
            };
            Resize += delegate {
                Size limit = new Size(Math.Max(Ui.S(100), ClientSize.Width - Padding.Horizontal), 0);
                details.MaximumSize = limit;
                where.MaximumSize = limit;
            };
            Controls.Add(list);
            Controls.Add(buttons);
            Controls.Add(details);
            Controls.Add(where);
            Extensions.Changed = delegate { if (IsHandleCreated) BeginInvoke((MethodInvoker)Fill); };
        }

        ExtensionEntry Selected {
            get { return list.SelectedItems.Count == 1 ? (ExtensionEntry)list.SelectedItems[0].Tag : null; }
        }

        static string State(ExtensionEntry e) {
            if (e.Running) return "Running";
            if (!e.Enabled) return "Off";
            if (e.Error != null) return "Failed: " + e.Error.Split('\n')[0];
            return Extensions.SafeMode ? "Not started (safe mode)" : "Not running";
        }

        // Rebuilds the list, keeping the selected extension by id.
        public void Fill() {
            string keep = Selected != null ? Selected.Id : null;
            list.BeginUpdate();
            list.Items.Clear();
            foreach (ExtensionEntry e in Extensions.All) {
                var row = new ListViewItem(e.Name) { Tag = e };
                row.SubItems.Add(State(e));
                list.Items.Add(row);
                if (e.Id == keep) row.Selected = true;
            }
            if (list.SelectedItems.Count == 0 && list.Items.Count > 0) list.Items[0].Selected = true;
            list.EndUpdate();
            ShowDetails();
        }

        void ShowDetails() {
            ExtensionEntry e = Selected;
            toggle.Enabled = e != null;
            toggle.Text = e != null && !e.Enabled ? "Turn on" : "Turn off";
            if (e == null) { details.Text = Extensions.All.Count == 0 ? "No extension is installed." : ""; return; }
            details.Text = e.Name + (e.Version.Length > 0 ? " " + e.Version : "") + (e.Author.Length > 0 ? " by " + e.Author : "")
                + (e.Description.Length > 0 ? "\n" + e.Description : "")
                + (e.Error != null ? "\n\nError: " + e.Error : "");
        }

        void Toggle() {
            ExtensionEntry e = Selected;
            if (e == null) return;
            Extensions.SetEnabled(e, !e.Enabled);
            Fill();
        }

        /// <summary>
        /// Whether version text a is newer than b, comparing the dot-separated parts as numbers, a
        /// missing part counting as 0: "1.10" is newer than "1.9", and "1.2" equals "1.2.0".
        /// </summary>
        public static bool Newer(string a, string b) {
            int[] x = Parts(a), y = Parts(b);
            for (int i = 0; i < Math.Max(x.Length, y.Length); i++) {
                int l = i < x.Length ? x[i] : 0, r = i < y.Length ? y[i] : 0;
                if (l != r) return l > r;
            }
            return false;
        }

        static int[] Parts(string v) {
            return (v ?? "").Split('.').Select(p => {
                int n;
                string digits = new string(p.Trim().TakeWhile(char.IsDigit).ToArray());
                return int.TryParse(digits, out n) ? n : 0;
            }).ToArray();
        }
    }
}

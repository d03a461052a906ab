/*
 * The tab strip: a borderless window owned by the main form and laid over its top. It paints one
 * tab per TabItem in Items order, keeps the selection and raises SelectionChanged on every change,
 * by a click or by code. A right-click asks for a tab's menu, and dragging a tab along the bar
 * moves it. At its right sit the extensions' buttons and the side-by-side and full-screen toggles.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace FreeDesktop {
    internal sealed class TopBar : Form {
        readonly List<TabItem> items = new List<TabItem>();
        readonly List<Rectangle> cells = new List<Rectangle>();
        readonly Dictionary<BarButton, Button> buttons = new Dictionary<BarButton, Button>();
        readonly Image icon;
        readonly FlowLayoutPanel right;
        readonly CheckBox split, full;
        readonly ToolTip tips = new ToolTip();
        TabItem selected, dragged;
        int pressX;
        bool moved;

        public event Action SelectionChanged, Reordered, SideBySideClicked, FullScreenClicked;
        public event Action<TabItem, Point> MenuRequested;

        public TopBar(Image icon) {
            this.icon = icon;
            AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            Font = new Font("Segoe UI", 9F);
            BackColor = Color.FromArgb(32, 33, 36);
            ForeColor = Color.FromArgb(230, 230, 232);
            DoubleBuffered = true;
            Height = Ui.S(34);

            right = new FlowLayoutPanel {
                Dock = DockStyle.Right, AutoSize = true, WrapContents = false, Padding = Ui.P(0, 4, 4, 0),
                BackColor = BackColor
            };
            split = Toggle("Side by side", "Show the open tabs side by side", () => SideBySideClicked);
            full = Toggle("Full screen", "Fill the screen (F11)", () => FullScreenClicked);
            right.Controls.Add(split);
            right.Controls.Add(full);
            Controls.Add(right);
        }

        CheckBox Toggle(string text, string tip, Func<Action> raise) {
            // The bar's owner decides the state; a click only asks for the change.
            CheckBox box = new CheckBox {
                Text = text, Appearance = Appearance.Button, AutoCheck = false, AutoSize = true,
                FlatStyle = FlatStyle.Flat, Margin = Ui.P(2, 0, 2, 0), TabStop = false
            };
            box.FlatAppearance.CheckedBackColor = Color.FromArgb(88, 80, 160);
            tips.SetToolTip(box, tip);
            box.Click += delegate { Action a = raise(); if (a != null) a(); };
            return box;
        }

        // Shown without taking the focus from the main window.
        protected override bool ShowWithoutActivation { get { return true; } }

        public IList<TabItem> Items { get { return items.AsReadOnly(); } }

        public bool SideBySide { get { return split.Checked; } set { split.Checked = value; } }
        public bool FullScreen { get { return full.Checked; } set { full.Checked = value; } }

        public TabItem Selected {
            get { return selected; }
            set {
                if (value == selected) return;
                selected = value;
                Invalidate();
                if (SelectionChanged != null) SelectionChanged();
            }
        }

        // Window and loading tabs go at the end.
        public void Add(TabItem t) {
            items.Add(t);
            Invalidate();
        }

        // Pages stay together with the other page tabs, after the last of them.
        public void AddPage(TabItem t) {
            int last = items.FindLastIndex(x => x.Window == null && !x.Waiting);
            items.Insert(last + 1, t);
            Invalidate();
        }

        public void Remove(TabItem t) {
            int at = items.IndexOf(t);
            if (at < 0) return;
            items.RemoveAt(at);
            if (dragged == t) dragged = null;
            // A removed selected tab hands the selection to its left neighbour, or the first tab.
            if (selected == t) Selected = items.Count == 0 ? null : items[Math.Max(0, at - 1)];
            Invalidate();
        }

        public void MoveTo(TabItem t, int index) {
            if (!items.Remove(t)) return;
            items.Insert(Math.Max(0, Math.Min(index, items.Count)), t);
            Invalidate();
        }

        public void AddButton(BarButton b) {
            Button button = new Button {
                Text = b.Text, AutoSize = true, FlatStyle = FlatStyle.Flat, Margin = Ui.P(2, 0, 2, 0), TabStop = false
            };
            tips.SetToolTip(button, b.Tip ?? "");
            button.Click += delegate { if (b.Click != null) b.Click(); };
            buttons[b] = button;
            right.Controls.Add(button);
            // The extensions' buttons come before the two toggles.
            right.Controls.SetChildIndex(button, right.Controls.Count - 3);
            Invalidate();
        }

        public void RemoveButton(BarButton b) {
            Button button;
            if (!buttons.TryGetValue(b, out button)) return;
            buttons.Remove(b);
            right.Controls.Remove(button);
            button.Dispose();
            Invalidate();
        }

        // The place of each tab, left to right after the icon, in Items order. Tabs that do not
        // fit left of the buttons share that room evenly.
        void Measure(Graphics g) {
            cells.Clear();
            int x = icon != null ? Ui.S(36) : Ui.S(6);
            List<int> widths = items.Select(t => Math.Max(Ui.S(80), Math.Min(Ui.S(220), (int)g.MeasureString(t.Text ?? "", Font).Width + Ui.S(30)))).ToList();
            int room = right.Left - x - Ui.S(2) * items.Count;
            if (widths.Sum() > room) widths = widths.Select(w => Math.Max(1, room / items.Count)).ToList();
            foreach (int width in widths) {
                cells.Add(new Rectangle(x, Ui.S(4), width, Height - Ui.S(4)));
                x += width + Ui.S(2);
            }
        }

        TabItem TabAt(Point p) {
            using (Graphics g = CreateGraphics()) Measure(g);
            for (int i = 0; i < cells.Count; i++) if (cells[i].Contains(p)) return items[i];
            return null;
        }

        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            Measure(g);
            if (icon != null) g.DrawImage(icon, new Rectangle(Ui.S(8), (Height - Ui.S(20)) / 2, Ui.S(20), Ui.S(20)));
            using (Brush text = new SolidBrush(ForeColor))
            using (Brush current = new SolidBrush(Color.FromArgb(58, 60, 66)))
            using (StringFormat format = new StringFormat { LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap }) {
                for (int i = 0; i < items.Count; i++) {
                    TabItem t = items[i];
                    Rectangle r = cells[i];
                    if (t == selected) g.FillRectangle(current, r);
                    // The accent shows as a dot before the text; a loading tab's dot is hollow.
                    Rectangle dot = new Rectangle(r.X + Ui.S(8), r.Y + (r.Height - Ui.S(8)) / 2, Ui.S(8), Ui.S(8));
                    if (t.Waiting) using (Pen pen = new Pen(t.Accent, Ui.S(2))) g.DrawEllipse(pen, dot);
                    else using (Brush accent = new SolidBrush(t.Accent)) g.FillEllipse(accent, dot);
                    if (t == selected) using (Brush accent = new SolidBrush(t.Accent)) g.FillRectangle(accent, r.X, r.Bottom - Ui.S(2), r.Width, Ui.S(2));
                    g.DrawString(t.Text ?? "", Font, text, Rectangle.FromLTRB(dot.Right + Ui.S(6), r.Y, r.Right - Ui.S(4), r.Bottom), format);
                }
            }
        }

        protected override void OnMouseDown(MouseEventArgs e) {
            base.OnMouseDown(e);
            TabItem t = TabAt(e.Location);
            if (t == null || e.Button != MouseButtons.Left) return;
            dragged = t;
            pressX = e.X;
            moved = false;
            Selected = t;
        }

        protected override void OnMouseMove(MouseEventArgs e) {
            base.OnMouseMove(e);
            if (dragged == null || (MouseButtons & MouseButtons.Left) == 0) return;
            if (!moved && Math.Abs(e.X - pressX) < Ui.S(8)) return;
            moved = true;
            // The dragged tab takes the place of the tab under the cursor.
            TabItem over = TabAt(new Point(e.X, Height / 2));
            if (over != null && over != dragged) MoveTo(dragged, items.IndexOf(over));
        }

        protected override void OnMouseUp(MouseEventArgs e) {
            base.OnMouseUp(e);
            if (e.Button == MouseButtons.Right) {
                TabItem t = TabAt(e.Location);
                if (t != null && MenuRequested != null) MenuRequested(t, e.Location);
                return;
            }
            bool reordered = dragged != null && moved;
            dragged = null;
            moved = false;
            if (reordered && Reordered != null) Reordered();
        }
    }
}

/*
 * The two painted areas of the window: LoadingView says what is loading in a tab, and HostPanel is
 * the area the app windows are re-parented into, with the frame of the selected cell and the cell a
 * dragged pane would land on.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace FreeDesktop {
    // A page that shows a title and a line of detail in the app's colour while a window loads.
    internal sealed class LoadingView : Control {
        string title = "", detail = "";
        public Color Accent = Color.Gray;

        public LoadingView() {
            DoubleBuffered = true;
            ResizeRedraw = true;
            BackColor = Color.FromArgb(17, 18, 20);
        }

        public string Title { get { return title; } set { title = value ?? ""; Invalidate(); } }

        /// <summary>
        /// Repaints only on a change, as KeepPending sets it on every tick.
        /// </summary>
        public string Detail {
            get { return detail; }
            set { if ((value ?? "") != detail) { detail = value ?? ""; Invalidate(); } }
        }

        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            using (Font big = new Font("Segoe UI", 14F))
            using (Font small = new Font("Segoe UI", 9F))
            using (Brush accent = new SolidBrush(Accent))
            using (StringFormat centre = new StringFormat { Alignment = StringAlignment.Center }) {
                int middle = ClientSize.Height / 2;
                Rectangle top = new Rectangle(Ui.S(16), middle - Ui.S(40), Math.Max(1, ClientSize.Width - Ui.S(32)), Ui.S(36));
                Rectangle below = new Rectangle(top.X, middle, top.Width, Ui.S(60));
                e.Graphics.DrawString(title, big, accent, top, centre);
                e.Graphics.DrawString(detail, small, accent, below, centre);
            }
        }
    }

    // Holds the app windows; Frame marks the selected cell and Drop where a dragged pane would go.
    internal sealed class HostPanel : Panel {
        public Rectangle Frame, Drop;
        public Color FrameColor;

        public HostPanel() { DoubleBuffered = true; }

        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            // An empty rectangle paints nothing.
            if (!Frame.IsEmpty && FrameColor != Color.Empty)
                using (Pen pen = new Pen(FrameColor, Ui.S(2))) e.Graphics.DrawRectangle(pen, Outline(Frame));
            if (!Drop.IsEmpty) {
                using (Brush fill = new SolidBrush(Color.FromArgb(60, Color.White))) e.Graphics.FillRectangle(fill, Drop);
                using (Pen pen = new Pen(Color.White, Ui.S(2)) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash })
                    e.Graphics.DrawRectangle(pen, Outline(Drop));
            }
        }

        // Just outside the cell, so the line shows in the gap around the window.
        static Rectangle Outline(Rectangle cell) {
            Rectangle r = cell;
            r.Inflate(Ui.S(2), Ui.S(2));
            return r;
        }
    }
}

/*
 * Plain data holders for the tabs of app windows: one window taken into a tab, and one loading tab
 * of a profile being started. MainForm fills and reads them.
 */
using System;
using System.Drawing;

namespace FreeDesktop {
    // One app window taken into a tab.
    internal sealed class Hosted {
        public IntPtr Hwnd;
        public Profile Profile;
        /// <summary>
        /// Its own frame when it was adopted, and its original styles, so Release can put them back.
        /// </summary>
        public Rectangle Bounds;
        public long Style, ExStyle;
        public TabItem Tab;
        public bool HiddenByUs, AppHidden;
        public LoadingView Cover;
        public DateTime CoverSince, LastCheck;
        public bool Checking;
    }

    // A loading tab of a profile being started, until its window arrives.
    internal sealed class Pending {
        public Profile Profile;
        public LoadingView View;
        public TabItem Tab;
        public DateTime Since;
    }
}

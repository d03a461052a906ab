/*
 * Plain data holders for the main window: one page of the tab strip and one button of the tab bar,
 * filled in and read elsewhere.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace FreeDesktop
{
    // One page of the tab strip.
    internal sealed class TabItem
    {
        public string Text;
        public Color Accent;
        public Hosted Window;
        public Control Page;
        public bool Waiting;
    }

    // One button of the tab bar.
    internal sealed class BarButton
    {
        public string Text;
        public string Tip;
        /// <summary>
        /// Runs when the button is pressed.
        /// </summary>
        public Action Click;
    }
}

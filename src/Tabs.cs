/*
 * Plain data snapshots of profiles and tabs handed to extensions; Window is internal, so only this
 * assembly reaches the hosted window behind a tab.
 */
using System;

namespace FreeDesktop {
    public sealed class ProfileInfo {
        public string App;
        public string AppTitle;
        public string Name;
        public bool IsMain;
        public bool Running;
        public long MemoryBytes;
        public string DataFolder;
        public string Key;
    }

    public sealed class TabInfo {
        public string Title;
        public string App;
        public string ProfileName;
        public IntPtr Handle;
        public bool Selected;
        internal Hosted Window;
    }
}

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace FreeDesktop
{
    // Everything that differs between the supported apps is data, not code: where the installed app is
    // found, how its processes show up (packaged apps are hosted by their MSIX package, classic apps
    // by their own process), how much of the app to copy for a new profile, where its MCP servers are
    // configured, and how its window is won back.
    sealed class AppDef
    {
        /// <summary>
        /// Package fields stay null in entries that only have classic installs, and ClassicExes is
        /// an empty array rather than null where there is no classic install.
        /// </summary>
        public string Id, Title, PackageName, PackageAppId, PackageExe;
        public string[] ClassicExes;
        public string ProcessName;
        public bool NeedsMarker;        // the process whose command line must carry the profile marker
        public bool OwnCodexHome;       // passes the profile folder to the app as its CODEX_HOME
        public bool RelaySignIn;        // routes the app's login links into the window that asked for them
        /// <summary>
        /// The DirPrefix FreeDesktop- is also the start of every other DirPrefix, so a folder named
        /// FreeDesktop-OpenCode-x starts with two of them.
        /// </summary>
        public string DirPrefix, SignIn, WingetId;
        public Color Accent;            // contrasting colour of the sidebar entries
        public string[] MainData;       // what the official app is signed into
        public string McpFile;          // where its MCP servers are configured
        /// <summary>
        /// One of claude, codex or opencode, naming the format of McpFile; both stay null in the
        /// entry without an MCP file. McpFile may hold several candidate paths separated by '|'.
        /// </summary>
        public string McpKind;
        public bool OwnXdgHome;         // keeps its settings under XDG_CONFIG_HOME (Electron)
        public bool OneAtATime;         // a single-instance app: extra profiles ask before taking over
    }

    static class Apps
    {
        /// <summary>
        /// Matches Id ignoring case and returns the first hit, or null for an unknown or null id,
        /// so a stored id read back must be checked for null.
        /// </summary>
        public static AppDef ById(string id)
        {
            return All.FirstOrDefault(a => string.Equals(a.Id, id, StringComparison.OrdinalIgnoreCase));
        }

        public static readonly AppDef Claude = new AppDef
        {
            Id = "claude", Title = "Claude", Accent = Color.FromArgb(217, 119, 87),
            PackageName = "Claude", PackageAppId = "Claude", PackageExe = @"app\Claude.exe",
            ClassicExes = new[] { @"AnthropicClaude\claude.exe" },
            ProcessName = "Claude.exe", NeedsMarker = true, RelaySignIn = true,
            DirPrefix = "FreeDesktop-", WingetId = "Anthropic.Claude",
            // The package's own config, else the Roaming folder of a classic install.
            MainData = new[] { @"%PKG%\Claude", @"%PKGLOCAL%\Claude", @"%APPDATA%\Claude" },
            McpFile = @"%PKG%\Claude\claude_desktop_config.json|%APPDATA%\Claude\claude_desktop_config.json",
            McpKind = "claude",
            SignIn = "Claude: sign in as usual, also with Google. While FreeDesktop is open, the sign-in returns to the Claude window you used last, so sign in to one profile at a time.",
        };

        /// <summary>
        /// Package-only: ClassicExes is empty, and OwnCodexHome gives each profile folder as its
        /// config home. Its McpFile sits inside the last MainData folder, %USERPROFILE%\.codex.
        /// </summary>
        public static readonly AppDef ChatGpt = new AppDef
        {
            Id = "chatgpt", Title = "ChatGPT", Accent = Color.FromArgb(16, 163, 127),
            PackageName = "OpenAI.Codex", PackageAppId = "App", PackageExe = @"app\ChatGPT.exe",
            ClassicExes = new string[0],
            ProcessName = "ChatGPT.exe", OwnCodexHome = true,
            DirPrefix = "FreeDesktop-ChatGPT-",
            MainData = new[] { @"%PKG%\Codex", @"%PKGLOCAL%\Codex", @"%USERPROFILE%\.codex" },
            McpFile = @"%USERPROFILE%\.codex\config.toml", McpKind = "codex",
            SignIn = "ChatGPT: sign in as usual, also with Google. The sign-in returns to the window that started it. Sign in to one profile at a time.",
        };

        /// <summary>
        /// No package fields, so the two ClassicExes, which differ only in letter case, are its
        /// only install locations. It sets no McpFile or McpKind.
        /// </summary>
        public static readonly AppDef Antigravity = new AppDef
        {
            Id = "antigravity", Title = "Antigravity", Accent = Color.FromArgb(66, 133, 244),
            ClassicExes = new[] { @"Programs\antigravity\Antigravity.exe", @"Programs\Antigravity\Antigravity.exe" },
            ProcessName = "Antigravity.exe",
            DirPrefix = "FreeDesktop-Antigravity-", WingetId = "Google.Antigravity",
            MainData = new[] { @"%APPDATA%\Antigravity", @"%USERPROFILE%\.gemini\antigravity" },
            SignIn = "Antigravity: every profile has its own window, settings and extensions. Antigravity itself keeps one Google sign-in and one set of agent conversations (%USERPROFILE%\\.gemini) for all of them, so all Antigravity profiles use the account signed in last.",
        };

        // OpenCode is the one Electron app here with xdg-basedir support, so a copy kept under the
        // profile folder is the only thing it reads: providers, keys, sessions, agents, config.
        public static readonly AppDef OpenCode = new AppDef
        {
            Id = "opencode", Title = "OpenCode", Accent = Color.FromArgb(190, 190, 196),
            ClassicExes = new[] { @"Programs\@opencodedesktop\OpenCode.exe" },
            ProcessName = "OpenCode.exe", OwnXdgHome = true, OneAtATime = true,
            DirPrefix = "FreeDesktop-OpenCode-", WingetId = "SST.OpenCodeDesktop",
            MainData = new[] { @"%APPDATA%\ai.opencode.desktop", @"%USERPROFILE%\.local\share\opencode", @"%USERPROFILE%\.config\opencode" },
            McpFile = @"%USERPROFILE%\.config\opencode\opencode.json", McpKind = "opencode",
            SignIn = "OpenCode: every profile keeps its own providers, sign-ins and sessions. OpenCode has one window for all profiles, so starting another OpenCode profile closes the open one (after asking).",
        };

        /// <summary>
        /// Static fields initialise in textual order, so All must stay below the four entries it
        /// lists; moved above them it would hold four nulls. ById returns the first match in this
        /// order.
        /// </summary>
        public static readonly AppDef[] All = new[] { Claude, ChatGpt, Antigravity, OpenCode };
    }

    // An installed copy of one app, whatever kind of setup it is.
    sealed class Install
    {
        public AppDef App;
        public string Exe, Root;
        public string FamilyName;       // the MSIX package's family name; null for classic installs
    }

    sealed class Profile
    {
        public AppDef App;
        public string Name, Dir;
        public bool IsMain;

        /// <summary>
        /// The main profile's key ignores Dir, giving for example "claude|"; any other is the app
        /// id, a bar and Launcher.Normalize of its folder, so two profiles whose folders normalise
        /// alike share one key.
        /// </summary>
        public string Key { get { return App.Id + "|" + (IsMain ? "" : Launcher.Normalize(Dir)); } }
        /// <summary>
        /// A profile named Work shows as the title, a middle dot and Work; the main profile shows
        /// the title alone.
        /// </summary>
        public string Display { get { return IsMain ? App.Title : App.Title + " · " + Name; } }
    }

    static class Native
    {
        public const int GWL_STYLE = -16, GWL_EXSTYLE = -20;
        public const long WS_CHILD = 0x40000000L, WS_POPUP = 0x80000000L, WS_VISIBLE = 0x10000000L, WS_CLIPSIBLINGS = 0x04000000L;
        public const long WS_CAPTION = 0xC00000L, WS_SYSMENU = 0x80000L, WS_THICKFRAME = 0x40000L, WS_MINIMIZEBOX = 0x20000L, WS_MAXIMIZEBOX = 0x10000L;
        public const long WS_EX_TOOLWINDOW = 0x80L, WS_EX_APPWINDOW = 0x40000L;
        /// <summary>
        /// A top-level popup with every frame part: caption, system menu, sizing border and both
        /// caption buttons.
        /// </summary>
        public const long FrameStyles = WS_POPUP | WS_CAPTION | WS_SYSMENU | WS_THICKFRAME | WS_MINIMIZEBOX | WS_MAXIMIZEBOX;
        public const int SW_HIDE = 0, SW_SHOWNA = 8, SW_RESTORE = 9;
        public const uint SWP_NOSIZE = 0x0001, SWP_NOMOVE = 0x0002, SWP_NOZORDER = 0x0004, SWP_NOACTIVATE = 0x0010, SWP_FRAMECHANGED = 0x0020;
        public const int WM_CLOSE = 0x0010, WM_CANCELMODE = 0x001F, WM_COPYDATA = 0x004A;
        public const int WM_NCLBUTTONDOWN = 0x00A1, HTCAPTION = 2;
        public delegate void WinEventProc(IntPtr hook, uint evt, IntPtr hwnd, int idObject, int idChild, uint thread, uint time);
        public const uint EVENT_SYSTEM_FOREGROUND = 0x0003, EVENT_SYSTEM_CAPTURESTART = 0x0008, EVENT_SYSTEM_MOVESIZESTART = 0x000A, EVENT_OBJECT_FOCUS = 0x8005;
        public const int WM_HOTKEY = 0x0312;
        public const int WM_MOUSEMOVE = 0x0200, WM_LBUTTONDOWN = 0x0201, WM_LBUTTONUP = 0x0202, VK_LBUTTON = 0x01;
        /// <summary>
        /// IsAppWindow uses it to drop every window that has an owner.
        /// </summary>
        const uint GW_OWNER = 4;
        /// <summary>
        /// Tags WM_COPYDATA messages sent by SendText; ReadText returns null for any other tag, so
        /// other senders' copy data is ignored.
        /// </summary>
        const int CopyDataId = 0x46442101;

        [DllImport("user32.dll", EntryPoint = "SetWindowsHookEx", SetLastError = true)] static extern IntPtr SetWindowsHookEx(int id, MouseHookProc proc, IntPtr module, uint thread);
        [DllImport("user32.dll", EntryPoint = "UnhookWindowsHookEx")] public static extern bool UnhookWindowsHookEx(IntPtr hook);
        [DllImport("user32.dll", EntryPoint = "CallNextHookEx")] public static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr message, IntPtr data);
        [DllImport("kernel32.dll", EntryPoint = "GetModuleHandle", CharSet = CharSet.Unicode)] static extern IntPtr GetModuleHandle(string name);
        [DllImport("user32.dll", EntryPoint = "GetAsyncKeyState")] public static extern short GetAsyncKeyState(int key);
        [DllImport("user32.dll", EntryPoint = "GetGUIThreadInfo")] static extern bool GetGUIThreadInfo(uint thread, ref GUITHREADINFO info);
        [DllImport("kernel32.dll", EntryPoint = "GetCurrentThreadId")] public static extern uint GetCurrentThreadId();
        [DllImport("user32.dll", EntryPoint = "PostThreadMessage")] public static extern bool PostThreadMessage(uint thread, int msg, IntPtr w, IntPtr l);
        [DllImport("user32.dll", EntryPoint = "GetMessage")] static extern int GetMessage(out MSG msg, IntPtr hwnd, uint min, uint max);
        [DllImport("user32.dll", EntryPoint = "TranslateMessage")] static extern bool TranslateMessage(ref MSG msg);
        [DllImport("user32.dll", EntryPoint = "DispatchMessage")] static extern IntPtr DispatchMessage(ref MSG msg);
        [DllImport("user32.dll", EntryPoint = "PrintWindow")] static extern bool PrintWindow(IntPtr hwnd, IntPtr dc, uint flags);
        [DllImport("user32.dll", EntryPoint = "WindowFromPoint")] static extern IntPtr WindowFromPoint(POINT p);
        delegate bool EnumProc(IntPtr hwnd, IntPtr lParam);
        [DllImport("user32.dll", EntryPoint = "EnumWindows")] static extern bool EnumWindows(EnumProc proc, IntPtr lParam);
        [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")] public static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint pid);
        [DllImport("user32.dll", EntryPoint = "IsWindow")] public static extern bool IsWindow(IntPtr hwnd);
        [DllImport("user32.dll", EntryPoint = "IsWindowVisible")] public static extern bool IsWindowVisible(IntPtr hwnd);
        [DllImport("user32.dll", EntryPoint = "IsIconic")] public static extern bool IsIconic(IntPtr hwnd);
        [DllImport("user32.dll", EntryPoint = "IsZoomed")] public static extern bool IsZoomed(IntPtr hwnd);
        [DllImport("user32.dll", EntryPoint = "GetWindow")] static extern IntPtr GetWindow(IntPtr hwnd, uint cmd);
        [DllImport("user32.dll", EntryPoint = "GetAncestor")] static extern IntPtr GetAncestor(IntPtr hwnd, uint flags);
        [DllImport("user32.dll", EntryPoint = "SetParent", SetLastError = true)] public static extern IntPtr SetParent(IntPtr child, IntPtr parent);
        [DllImport("user32.dll", EntryPoint = "GetClassName", CharSet = CharSet.Unicode)] static extern int GetClassName(IntPtr hwnd, StringBuilder name, int max);
        [DllImport("user32.dll", EntryPoint = "GetWindowRect")] public static extern bool GetWindowRect(IntPtr hwnd, out RECT rect);
        [DllImport("user32.dll", EntryPoint = "SetWindowPos")] public static extern bool SetWindowPos(IntPtr hwnd, IntPtr after, int x, int y, int cx, int cy, uint flags);
        [DllImport("user32.dll", EntryPoint = "ShowWindow")] public static extern bool ShowWindow(IntPtr hwnd, int cmd);
        [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")] public static extern bool SetForegroundWindow(IntPtr hwnd);
        [DllImport("user32.dll", EntryPoint = "GetForegroundWindow")] public static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll", EntryPoint = "RegisterHotKey")] public static extern bool RegisterHotKey(IntPtr hwnd, int id, uint modifiers, uint key);
        [DllImport("user32.dll", EntryPoint = "UnregisterHotKey")] public static extern bool UnregisterHotKey(IntPtr hwnd, int id);
        [DllImport("user32.dll", EntryPoint = "SetFocus")] public static extern IntPtr SetFocus(IntPtr hwnd);
        [DllImport("user32.dll", EntryPoint = "ReleaseCapture")] public static extern bool ReleaseCapture();
        [DllImport("user32.dll", EntryPoint = "PostMessage")] public static extern bool PostMessage(IntPtr hwnd, int msg, IntPtr w, IntPtr l);
        [DllImport("user32.dll", EntryPoint = "SendMessage")] public static extern IntPtr SendMessage(IntPtr hwnd, int msg, IntPtr w, IntPtr l);
        [DllImport("user32.dll", EntryPoint = "SendMessageTimeout")] static extern IntPtr SendMessageTimeout(IntPtr hwnd, int msg, IntPtr w, IntPtr l, uint flags, uint timeout, out IntPtr result);
        [DllImport("user32.dll", EntryPoint = "SetWinEventHook")] public static extern IntPtr SetWinEventHook(uint min, uint max, IntPtr module, WinEventProc proc, uint pid, uint thread, uint flags);
        [DllImport("user32.dll", EntryPoint = "UnhookWinEvent")] public static extern bool UnhookWinEvent(IntPtr hook);
        [DllImport("user32.dll", EntryPoint = "SetThreadDpiHostingBehavior")] static extern IntPtr SetThreadDpiHostingBehavior(IntPtr value);
        [DllImport("dwmapi.dll", EntryPoint = "DwmGetWindowAttribute")]
        static extern int DwmGetWindowAttribute(IntPtr hwnd, int attr, out int value, int size);
        [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")] static extern IntPtr GetWindowLongPtr64(IntPtr hwnd, int index);
        [DllImport("user32.dll", EntryPoint = "GetWindowLongW")] static extern int GetWindowLong32(IntPtr hwnd, int index);
        [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")] static extern IntPtr SetWindowLongPtr64(IntPtr hwnd, int index, IntPtr value);
        [DllImport("user32.dll", EntryPoint = "SetWindowLongW")] static extern int SetWindowLong32(IntPtr hwnd, int index, int value);
        [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
        static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

        // GetMessage on a posted message with no window returns it to any loop on the thread, so a
        // loop living inside one also pumps what the listener thread posts at it.
        public static void MessageLoop()
        {
            MSG msg;
            // GetMessage returns 0 on WM_QUIT and -1 on error; the > 0 test ends the loop on both
            // instead of spinning on an error.
            while (GetMessage(out msg, IntPtr.Zero, 0, 0) > 0)
            {
                TranslateMessage(ref msg);
                DispatchMessage(ref msg);
            }
        }

        /// <summary>
        /// Tells a window that has painted something apart from one still blank. It renders the
        /// window with PrintWindow into a bitmap of its own size and samples that, returning false
        /// under 64 pixels on a side or when rendering fails.
        /// </summary>
        public static bool HasContent(IntPtr hwnd)
        {
            var rect = Bounds(hwnd);
            if (rect.Width < 64 || rect.Height < 64) return false;
            using (var bmp = new Bitmap(rect.Width, rect.Height, System.Drawing.Imaging.PixelFormat.Format32bppRgb))
            {
                using (var gfx = Graphics.FromImage(bmp))
                {
                    IntPtr dc = gfx.GetHdc();
                    try { if (!PrintWindow(hwnd, dc, 2)) return false; }
                    finally { gfx.ReleaseHdc(dc); }
                }
                // The bitmap is read only after the inner using has released the DC and disposed
                // the Graphics. A 15 by 15 grid at the inner sixteenths skips the edges: for an
                // 800 pixel wide window x runs 50, 100 up to 750. Each colour keeps the top four
                // bits per channel, so (200, 100, 50) becomes 0xC63 and near shades fall together.
                var colours = new HashSet<int>();
                for (int x = 1; x < 16; x++)
                    for (int y = 1; y < 16; y++)
                    {
                        var pixel = bmp.GetPixel(rect.Width * x / 16, rect.Height * y / 16);
                        colours.Add((pixel.R >> 4) << 8 | (pixel.G >> 4) << 4 | (pixel.B >> 4));
                    }
                // More than two coarse colours counts as content; a plain background with one
                // other shade still reads as blank.
                return colours.Count > 2;
            }
        }

        // A saved geometry missing every screen would carry the window away for good, so such a
        // window is recentred when no attached screen's working area shows at least 120 by 60 pixels
        // of it. Anything half-reachable is left alone.
        public static Rectangle OnScreen(Rectangle r)
        {
            foreach (var screen in Screen.AllScreens)
            {
                var overlap = Rectangle.Intersect(screen.WorkingArea, r);
                if (overlap.Width >= 120 && overlap.Height >= 60) return r;
            }
            // Centres on the primary working area, shrunk to fit: a 1600 by 1000 window with a
            // 1920 by 1040 area at 0,0 lands at 160,20, while a 2500 pixel wide one is cut to 1920
            // and placed at x 0.
            var area = Screen.PrimaryScreen.WorkingArea;
            int width = Math.Min(r.Width, area.Width), height = Math.Min(r.Height, area.Height);
            return new Rectangle(area.Left + (area.Width - width) / 2, area.Top + (area.Height - height) / 2, width, height);
        }

        /// <summary>
        /// Installs the hook for all threads (thread 0) with this process's module handle and
        /// returns a handle, zero on failure, for UnhookWindowsHookEx. The caller must keep the
        /// delegate referenced while hooked, since unmanaged code holds only a pointer to it.
        /// </summary>
        public static IntPtr SetMouseHook(MouseHookProc proc)
        {
            return SetWindowsHookEx(14, proc, GetModuleHandle(null), 0);
        }

        // The top-level window under a screen point.
        public static IntPtr RootAt(Point at)
        {
            return GetAncestor(WindowFromPoint(new POINT { X = at.X, Y = at.Y }), 2);
        }

        /// <summary>
        /// Reads the first two 32-bit values at data as screen x and y; data is only readable
        /// during the hook callback that received it.
        /// </summary>
        public static Point HookPoint(IntPtr data)
        {
            return new Point(Marshal.ReadInt32(data), Marshal.ReadInt32(data, 4));
        }

        // The window that holds the keyboard focus on the thread owning the given window.
        public static IntPtr FocusOf(IntPtr hwnd)
        {
            uint thread;
            var info = new GUITHREADINFO { cbSize = Marshal.SizeOf(typeof(GUITHREADINFO)) };
            if (!GetGUIThreadInfo(GetWindowThreadProcessId(hwnd, out thread), ref info)) return IntPtr.Zero;
            return info.hwndFocus;
        }

        public static IntPtr ParentOf(IntPtr hwnd)
        {
            return GetAncestor(hwnd, 1);
        }

        /// <summary>
        /// The result is masked to 32 bits so both paths agree: GetWindowLongW returns WS_POPUP,
        /// 0x80000000, as the negative int -2147483648, which the mask turns back into 0x80000000
        /// for the flag tests.
        /// </summary>
        public static long GetLong(IntPtr hwnd, int index)
        {
            // On 32-bit Windows the call is plain GetWindowLongW; only 64-bit windows expose the Long
            // Ptr entry points, which IntPtr.Size == 8 selects here.
            return (IntPtr.Size == 8 ? GetWindowLongPtr64(hwnd, index).ToInt64() : GetWindowLong32(hwnd, index)) & 0xFFFFFFFFL;
        }

        /// <summary>
        /// On 32-bit the cast wraps values above int.MaxValue to negatives, 0x80000000 to
        /// -2147483648, which keeps the same bit pattern.
        /// </summary>
        public static void SetLong(IntPtr hwnd, int index, long value)
        {
            if (IntPtr.Size == 8) SetWindowLongPtr64(hwnd, index, new IntPtr(value));
            else SetWindowLong32(hwnd, index, (int)value);
        }

        /// <summary>
        /// EnumWindows calls the lambda synchronously, so the delegate needs no life beyond the
        /// call. The list is a snapshot; any handle in it may be destroyed before it is used.
        /// </summary>
        public static List<IntPtr> TopLevelWindows()
        {
            var found = new List<IntPtr>();
            EnumWindows((h, l) => { found.Add(h); return true; }, IntPtr.Zero);
            return found;
        }

        /// <summary>
        /// Names longer than 255 characters come back cut short; on failure the result is empty,
        /// which IsAppWindow's prefix test rejects.
        /// </summary>
        public static string ClassName(IntPtr hwnd)
        {
            var sb = new StringBuilder(256);
            GetClassName(hwnd, sb, sb.Capacity);
            return sb.ToString();
        }

        /// <summary>
        /// Rectangle.Empty on failure, so HasContent's size check turns a vanished window into
        /// false.
        /// </summary>
        public static Rectangle Bounds(IntPtr hwnd)
        {
            RECT r;
            return GetWindowRect(hwnd, out r) ? r.ToRectangle() : Rectangle.Empty;
        }

        // Cloaked windows exist but are not shown on screen.
        static bool IsCloaked(IntPtr hwnd)
        {
            // A failed DWM query counts as not cloaked, and the catch covers a missing dwmapi
            // entry point.
            try
            {
                int cloaked;
                return DwmGetWindowAttribute(hwnd, 14, out cloaked, 4) == 0 && cloaked != 0;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Picks main app windows, cheapest tests first: visible, unowned, not a tool window, not a
        /// child, with a caption or sizing border, of a Chrome_WidgetWin_ class, at least 300 by
        /// 200 pixels and not cloaked. A 250 by 400 window fails on width.
        /// </summary>
        public static bool IsAppWindow(IntPtr hwnd)
        {
            if (!IsWindowVisible(hwnd) || GetWindow(hwnd, GW_OWNER) != IntPtr.Zero) return false;
            if ((GetLong(hwnd, GWL_EXSTYLE) & WS_EX_TOOLWINDOW) != 0) return false;
            long style = GetLong(hwnd, GWL_STYLE);
            if ((style & WS_CHILD) != 0 || (style & (WS_CAPTION | WS_THICKFRAME)) == 0) return false;
            if (!ClassName(hwnd).StartsWith("Chrome_WidgetWin_", StringComparison.Ordinal)) return false;
            var rect = Bounds(hwnd);
            return rect.Width >= 300 && rect.Height >= 200 && !IsCloaked(hwnd);
        }

        public static void UseDarkTitleBar(IntPtr hwnd)
        {
            // DWM errors come back as an HRESULT and are ignored; the catch only covers a missing
            // dwmapi.
            try { int on = 1; DwmSetWindowAttribute(hwnd, 20, ref on, 4); } catch (Exception) { }
        }

        // Lets this thread's windows host windows that run at a different DPI awareness.
        public static void AllowMixedDpiHosting()
        {
            // It applies to windows the thread creates afterwards, so it belongs before host
            // windows are made; the catch covers Windows builds without the function.
            try { SetThreadDpiHostingBehavior(new IntPtr(1)); } catch (Exception) { }
        }

        /// <summary>
        /// Sends text to another instance's window as WM_COPYDATA and reports whether it was
        /// accepted. "abc" goes as 8 bytes, three UTF-16 characters and a NUL, tagged with
        /// CopyDataId so ReadText takes it.
        /// </summary>
        public static bool SendText(IntPtr hwnd, string text)
        {
            var data = Encoding.Unicode.GetBytes(text + "\0");
            IntPtr buffer = Marshal.AllocHGlobal(data.Length), carrier = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(COPYDATASTRUCT)));
            try
            {
                Marshal.Copy(data, 0, buffer, data.Length);
                Marshal.StructureToPtr(new COPYDATASTRUCT { dwData = new IntPtr(CopyDataId), cbData = data.Length, lpData = buffer }, carrier, false);
                // 2 = SMTO_ABORTIFHUNG: never hang on a window that has stopped answering.
                IntPtr result;
                IntPtr reply = SendMessageTimeout(hwnd, WM_COPYDATA, IntPtr.Zero, carrier, 2, 5000, out result);
                // Success needs both a completed send and the receiver returning 1; a window that
                // ignores the message, returns 0, hangs or takes over 5000 ms counts as failure.
                // The buffers are freed only after the send has returned.
                return reply != IntPtr.Zero && result == new IntPtr(1);
            }
            finally { Marshal.FreeHGlobal(carrier); Marshal.FreeHGlobal(buffer); }
        }

        /// <summary>
        /// Counterpart of SendText, usable only while handling WM_COPYDATA, when lParam points at
        /// the sent data. Returns null for another tag, under 2 bytes or over 65536 bytes;
        /// otherwise the 8 bytes of "abc" plus NUL read as 4 characters and trim to "abc".
        /// </summary>
        public static string ReadText(IntPtr lParam)
        {
            var carrier = (COPYDATASTRUCT)Marshal.PtrToStructure(lParam, typeof(COPYDATASTRUCT));
            if (carrier.dwData != new IntPtr(CopyDataId) || carrier.cbData < 2 || carrier.cbData > 1 << 16) return null;
            return Marshal.PtrToStringUni(carrier.lpData, carrier.cbData / 2).TrimEnd('\0');
        }

        public struct RECT
        {
            public int Left, Top, Right, Bottom;
            /// <summary>
            /// FromLTRB turns edges into a size: Left 10 and Right 810 give Width 800.
            /// </summary>
            public Rectangle ToRectangle() { return Rectangle.FromLTRB(Left, Top, Right, Bottom); }
        }

        struct COPYDATASTRUCT { public IntPtr dwData; public int cbData; public IntPtr lpData; }
        public delegate IntPtr MouseHookProc(int code, IntPtr message, IntPtr data);
        struct POINT { public int X; public int Y; }
        /// <summary>
        /// Field order must match the native MSG that GetMessage fills; x and y are its cursor
        /// point.
        /// </summary>
        struct MSG { public IntPtr hwnd; public uint message; public IntPtr wParam; public IntPtr lParam; public uint time; public int x, y; }
        struct GUITHREADINFO { public int cbSize, flags; public IntPtr hwndActive, hwndFocus, hwndCapture, hwndMenuOwner, hwndMoveSize, hwndCaret; public RECT rcCaret; }
    }

    static class Relay
    {
        // The class under claude:// is not a public contract, so the relay stores the one shape it
        // produces itself: the FreeDesktop launcher on the command line, the original URL last.
        const string CommandKey = @"Software\Classes\claude\shell\open\command";
        static readonly System.Text.RegularExpressions.Regex ClaudeLink =
            new System.Text.RegularExpressions.Regex("^claude://[^\\s\"]*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        public static bool IsLink(string url)
        {
            return url != null && ClaudeLink.IsMatch(url);
        }

        static string Ours()
        {
            // The shell replaces %1 with the link, so this instance starts with --open-url and the
            // link as separate arguments.
            return "\"" + Application.ExecutablePath + "\" --open-url \"%1\"";
        }

        // Points claude:// links at this launcher while wanted, and hands them back to Claude otherwise.
        public static void Keep(Install claude, bool wanted)
        {
            try
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(CommandKey, true))
                {
                    if (key == null) return;
                    string current = (key.GetValue("") as string) ?? "";
                    // Any command carrying --open-url is taken as ours.
                    bool ours = current.IndexOf("--open-url", StringComparison.OrdinalIgnoreCase) >= 0;
                    // With wanted set, any other command is replaced, even one that has --open-url
                    // but names another path. Without it, only a command carrying --open-url is
                    // restored to the app's Exe with the link as its one argument; any other
                    // command stays.
                    if (wanted && !string.Equals(current, Ours(), StringComparison.OrdinalIgnoreCase))
                        key.SetValue("", Ours());
                    else if (!wanted && ours)
                        key.SetValue("", "\"" + claude.Exe + "\" \"%1\"");
                }
            }
            catch (Exception) { }
        }

    }
}

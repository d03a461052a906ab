/*
 * A low-level mouse hook on a thread of its own, which runs a message loop so the hook is called.
 * Every left press is reported with the count of releases seen so far; once armed for a press, the
 * first move farther than the given distance, while no release has come since, is reported as the
 * start of a drag. Stop unhooks and ends the thread's loop.
 */
using System;
using System.Drawing;
using System.Threading;

namespace FreeDesktop {
    internal sealed class MouseWatch {
        const int WM_QUIT = 0x12;
        readonly Action<Point, int> onPress;
        readonly Action onDrag;
        /// <summary>
        /// Kept in a field: native code holds only a pointer to the delegate while hooked.
        /// </summary>
        readonly Native.MouseHookProc proc;
        readonly object gate = new object();
        Thread thread;
        uint threadId;
        IntPtr hook;
        int releases;
        /// <summary>
        /// The armed press: where it was, the releases seen when it came, and how far is far.
        /// </summary>
        bool armed;
        Point armedAt;
        int armedReleases, armedDistance;

        public MouseWatch(Action<Point, int> onPress, Action onDrag) {
            this.onPress = onPress;
            this.onDrag = onDrag;
            proc = Hook;
        }

        public void Start() {
            if (thread != null) return;
            var ready = new ManualResetEvent(false);
            thread = new Thread(() => {
                threadId = Native.GetCurrentThreadId();
                hook = Native.SetMouseHook(proc);
                ready.Set();
                Native.MessageLoop();
            }) { IsBackground = true, Name = "mouse watch" };
            thread.Start();
            ready.WaitOne();
        }

        public void Stop() {
            if (thread == null) return;
            if (hook != IntPtr.Zero) Native.UnhookWindowsHookEx(hook);
            hook = IntPtr.Zero;
            Native.PostThreadMessage(threadId, WM_QUIT, IntPtr.Zero, IntPtr.Zero);
            thread = null;
        }

        public void Arm(Point at, int releasesThen, int distance) {
            lock (gate) { armed = true; armedAt = at; armedReleases = releasesThen; armedDistance = distance; }
        }

        public void Disarm() {
            lock (gate) armed = false;
        }

        internal IntPtr Hook(int code, IntPtr message, IntPtr data) {
            if (code >= 0) {
                int msg = message.ToInt32();
                if (msg == Native.WM_LBUTTONDOWN) {
                    int seen;
                    lock (gate) seen = releases;
                    onPress(Native.HookPoint(data), seen);
                } else if (msg == Native.WM_LBUTTONUP) {
                    lock (gate) releases++;
                } else if (msg == Native.WM_MOUSEMOVE) {
                    bool far = false;
                    Point at = Native.HookPoint(data);
                    lock (gate) {
                        if (armed && releases == armedReleases
                            && Math.Max(Math.Abs(at.X - armedAt.X), Math.Abs(at.Y - armedAt.Y)) > armedDistance) {
                            armed = false;
                            far = true;
                        }
                    }
                    if (far) onDrag();
                }
            }
            return Native.CallNextHookEx(hook, code, message, data);
        }
    }
}

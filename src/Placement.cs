using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace ZalbeRio {
    // Where a window goes and putting it there.
    internal static class Placement {
        static readonly uint OwnPid = (uint)Process.GetCurrentProcess().Id;
        [StructLayout(LayoutKind.Sequential)] struct POINT { public int X, Y; }
        [DllImport("user32.dll")] static extern IntPtr WindowFromPoint(POINT p);
        [DllImport("user32.dll")] static extern bool IsWindow(IntPtr h);
        [DllImport("user32.dll", SetLastError = true)] static extern bool GetWindowRect(IntPtr h, out Native.RECT r);
        [DllImport("user32.dll", SetLastError = true)] static extern bool SetWindowPos(IntPtr h, IntPtr after, int x, int y, int w, int hh, uint flags);
        [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr h, int cmd);
        [DllImport("user32.dll", EntryPoint = "SendMessageTimeoutW")]
        static extern IntPtr SendMessageTimeout(IntPtr h, uint msg, IntPtr w, IntPtr l, uint flags, uint ms, out IntPtr result);

        const int SW_MAXIMIZE = 3, SW_RESTORE = 9;
        const uint SWP_NOZORDER = 0x4, SWP_NOACTIVATE = 0x10, SWP_NOOWNERZORDER = 0x200;
        const uint GA_ROOT = 2, SMTO_ABORTIFHUNG = 2;
        const int DWMWA_EXTENDED_FRAME_BOUNDS = 9, GWL_STYLE = -16, WS_CAPTION = 0x00C00000;

        // The desktop and the taskbar
        public static bool IsShell(string cls) {
            return cls == "Progman" || cls == "WorkerW" || cls == "Shell_TrayWnd" || cls == "Shell_SecondaryTrayWnd";
        }

        // The top-level window under the cursor
        public static IntPtr Hovered() {
            var p = Cursor.Position;
            var h = WindowFromPoint(new POINT { X = p.X, Y = p.Y });
            return h == IntPtr.Zero ? h : Native.GetAncestor(h, GA_ROOT);
        }

        // Why this window can't be moved, or null
        public static string Refuse(IntPtr target) {
            if (target == IntPtr.Zero) return "no window under the cursor";
            var cls = Native.ClassOf(target);
            if (cls == "Progman" || cls == "WorkerW") return "that is the desktop";
            if (IsShell(cls)) return "that is the taskbar";
            return null;
        }

        // Gone or hung, or null
        public static string Busy(IntPtr target) {
            if (!IsWindow(target)) return "the window is gone";
            IntPtr r;
            if (SendMessageTimeout(target, 0 /* WM_NULL */, IntPtr.Zero, IntPtr.Zero, SMTO_ABORTIFHUNG, 500, out r) == IntPtr.Zero)
                return "the window is not responding";
            return null;
        }

        // Someone else's window in front covering its whole monitor, with no title bar
        public static bool FullscreenInFront() {
            var h = Native.GetForegroundWindow();
            if (h == IntPtr.Zero || IsShell(Native.ClassOf(h))) return false;
            uint pid; Native.GetWindowThreadProcessId(h, out pid);
            if (pid == OwnPid) return false;
            if ((Native.GetWindowLong(h, GWL_STYLE) & WS_CAPTION) == WS_CAPTION) return false;
            Native.RECT r;
            if (!GetWindowRect(h, out r)) return false;
            var b = Screen.FromRectangle(Rectangle.FromLTRB(r.L, r.T, r.R, r.B)).Bounds;
            return r.L <= b.Left && r.T <= b.Top && r.R >= b.Right && r.B >= b.Bottom;
        }

        // A zone in pixels; neighbouring zones share their edges. The anchor is the whole area.
        public static Rectangle TargetRect(Variant v, Rectangle area) {
            if (v.W == 0) return area;
            return Rectangle.FromLTRB(area.Left + (int)Math.Round(v.X * area.Width), area.Top + (int)Math.Round(v.Y * area.Height),
                area.Left + (int)Math.Round((v.X + v.W) * area.Width), area.Top + (int)Math.Round((v.Y + v.H) * area.Height));
        }

        // What shows of the window: its rectangle without the invisible resize borders
        public static Rectangle VisibleFrame(IntPtr h) {
            Native.RECT r;
            if (Native.DwmGetWindowAttribute(h, DWMWA_EXTENDED_FRAME_BOUNDS, out r, Marshal.SizeOf(typeof(Native.RECT))) != 0
                && !GetWindowRect(h, out r)) return Rectangle.Empty;
            return Rectangle.FromLTRB(r.L, r.T, r.R, r.B);
        }

        // Puts the window in the zone; null or what went wrong
        public static string Apply(IntPtr target, Variant v, Screen screen) {
            var area = screen.WorkingArea;
            bool zoomed = Native.IsZoomed(target);
            if (v.W == 0) {
                if (zoomed && ScreenOf(target).DeviceName == screen.DeviceName) return null;
                if (zoomed || Native.IsIconic(target)) ShowWindow(target, SW_RESTORE);
                var err = Place(target, RestoreRect(area));
                ShowWindow(target, SW_MAXIMIZE);
                return err;
            }
            if (zoomed || Native.IsIconic(target)) ShowWindow(target, SW_RESTORE);
            return Place(target, TargetRect(v, area));
        }

        // Maximizes, or restores to the restore size centred on its monitor
        public static string ToggleMax(IntPtr target) {
            if (!Native.IsZoomed(target)) {
                ShowWindow(target, SW_MAXIMIZE);
                return "maximized";
            }
            var area = ScreenOf(target).WorkingArea;
            ShowWindow(target, SW_RESTORE);
            var want = RestoreRect(area);
            var err = Place(target, want);
            return err != null ? "restore failed: " + err : "restored to " + want.Width + " x " + want.Height;
        }

        // The same place and size on the next monitor, in the order Capture numbers them
        public static string ToNextMonitor(IntPtr target) {
            var mons = Capture.Monitors();
            if (mons.Count < 2) return "nowhere: there is one monitor";
            var from = ScreenOf(target);
            int i = mons.FindIndex(m => m.Key.DeviceName == from.DeviceName);
            int n = (i + 1) % mons.Count;
            bool zoomed = Native.IsZoomed(target);
            if (zoomed || Native.IsIconic(target)) ShowWindow(target, SW_RESTORE);
            Rectangle a = from.WorkingArea, b = mons[n].Key.WorkingArea, f = VisibleFrame(target);
            var want = Rectangle.FromLTRB(b.Left + Scale(f.Left - a.Left, a.Width, b.Width), b.Top + Scale(f.Top - a.Top, a.Height, b.Height),
                b.Left + Scale(f.Right - a.Left, a.Width, b.Width), b.Top + Scale(f.Bottom - a.Top, a.Height, b.Height));
            var err = Place(target, want);
            if (zoomed) ShowWindow(target, SW_MAXIMIZE);
            return err != null ? "failed: " + err : "to monitor " + (n + 1);
        }

        static int Scale(int v, int from, int to) { return (int)Math.Round((double)v * to / from); }

        static Screen ScreenOf(IntPtr h) { return Screen.FromRectangle(VisibleFrame(h)); }

        // The restore size, centred in the area
        static Rectangle RestoreRect(Rectangle area) {
            double fw = Entitlement.IsPro ? Settings.RestoreW : Settings.DefaultRestoreW;
            double fh = Entitlement.IsPro ? Settings.RestoreH : Settings.DefaultRestoreH;
            int w = (int)Math.Round(area.Width * fw), h = (int)Math.Round(area.Height * fh);
            return new Rectangle(area.Left + (area.Width - w) / 2, area.Top + (area.Height - h) / 2, w, h);
        }

        // Sets the window's rectangle so its visible frame is the one wanted. Crossing to a
        // monitor of another scale changes the borders, so they are measured again once there.
        static string Place(IntPtr h, Rectangle want) {
            for (int pass = 0; pass < 2; pass++) {
                Native.RECT r;
                if (!GetWindowRect(h, out r)) return "the window is gone";
                var f = VisibleFrame(h);
                int l = f.Left - r.L, t = f.Top - r.T, rr = r.R - f.Right, b = r.B - f.Bottom;
                if (!SetWindowPos(h, IntPtr.Zero, want.X - l, want.Y - t, want.Width + l + rr, want.Height + t + b,
                        SWP_NOZORDER | SWP_NOACTIVATE | SWP_NOOWNERZORDER))
                    return "Windows refused the move (error " + Marshal.GetLastWin32Error() + ")";
                if (VisibleFrame(h) == want) break;
            }
            return null;
        }
    }

    // Runs the moves one after another on a thread of its own, so a hung window
    // never blocks the display thread.
    internal static class Mover {
        static readonly BlockingCollection<Action> moves = new BlockingCollection<Action>();

        static Mover() {
            new Thread(() => {
                foreach (var a in moves.GetConsumingEnumerable()) {
                    try { a(); } catch (Exception e) { Log.Write("mover: " + e); }
                }
            }) { IsBackground = true, Name = "mover" }.Start();
        }

        public static void Run(Action a) { moves.Add(a); }
    }
}

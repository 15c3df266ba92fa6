using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ZalbeRio {
    internal class WinBox {
        public string Title; public double X, Y, W, H; public int Z;
        public WinBox(string t, double x, double y, double w, double h) { Title = t; X = x; Y = y; W = w; H = h; }
        public WinBox Like(double x, double y, double w, double h) { return new WinBox(Title, x, y, w, h) { Z = Z }; }
        public double R { get { return X + W; } }
        public double B { get { return Y + H; } }
    }

    internal static class Capture {
        static readonly uint OwnPid = (uint)Process.GetCurrentProcess().Id;
        delegate bool EnumProc(IntPtr h, IntPtr l);
        [DllImport("user32.dll")] static extern bool EnumWindows(EnumProc fn, IntPtr l);
        [DllImport("user32.dll")] static extern IntPtr GetWindow(IntPtr h, uint cmd);

        const int DWMWA_CLOAKED = 14, GWL_EXSTYLE = -20;
        const int WS_EX_TOOLWINDOW = 0x80, WS_EX_APPWINDOW = 0x40000, WS_EX_NOACTIVATE = 0x08000000, WS_EX_TRANSPARENT = 0x20;
        const uint GW_OWNER = 4;

        // A window this small is an icon in practice
        const double MinWindow = 0.06;
        // Most of what a window shows has to be visible for it to count - otherwise it is a background
        const double MinVisible = 0.40;
        const double Merge = 0.015;

        // Lines this close to the grid are put on it
        const double SnapTo = 0.03;

        // A cut with nothing over a wide span either side of it is filling a gap, not halving a window
        const double BigGap = 0.12;

        // The zones the windows on a screen make, frontmost first
        public static SplitTree Build(List<WinBox> frontToBack, out List<WinBox> used) {
            var ws = frontToBack.Select(Clip).Where(w => w != null && w.W >= MinWindow && w.H >= MinWindow).ToList();
            for (int k = 0; k < ws.Count; k++) ws[k].Z = k;
            used = Visible(ws);
            if (used.Count == 0) return null;
            var snapped = SnapEdges(used);
            var t = new SplitTree(Part(0, 0, 1, 1, snapped, 0));
            t.Normalize();
            // A zone too small to hold a window is never an improvement on it not being there
            while (t.Count > 1 && t.Smallest() < SplitTree.MinZone - 1e-9) {
                var vs = t.Variants();
                int k = 0;
                for (int j = 1; j < vs.Count; j++) if (Math.Min(vs[j].W, vs[j].H) < Math.Min(vs[k].W, vs[k].H)) k = j;
                t.Remove(k);
            }
            return t;
        }

        static WinBox Clip(WinBox w) {
            var x = Math.Max(0, w.X); var y = Math.Max(0, w.Y);
            var r = Math.Min(1, w.R); var b = Math.Min(1, w.B);
            return r <= x || b <= y ? null : w.Like(x, y, r - x, b - y);
        }

        // A window entirely hidden behind others is not a zone
        static List<WinBox> Visible(List<WinBox> ws) {
            const int N = 96, M = 54;
            var owned = new bool[N, M];
            var keep = new List<WinBox>();
            foreach (var w in ws) {
                int area = 0, extra = 0;
                for (int i = 0; i < N; i++) for (int j = 0; j < M; j++) {
                    double x = (i + 0.5) / N, y = (j + 0.5) / M;
                    if (x < w.X || x >= w.R || y < w.Y || y >= w.B) continue;
                    area++;
                    if (!owned[i, j]) { extra++; owned[i, j] = true; }
                }
                if (area > 0 && (double)extra / area >= MinVisible) keep.Add(w);
            }
            return keep;
        }

        // Edges landing close together are the same edge drawn by different windows
        static List<WinBox> SnapEdges(List<WinBox> ws) {
            var gx = Lines(ws.SelectMany(w => new double[] { w.X, w.R }));
            var gy = Lines(ws.SelectMany(w => new double[] { w.Y, w.B }));
            var r = new List<WinBox>();
            foreach (var w in ws) {
                double x0 = gx(w.X), x1 = gx(w.R), y0 = gy(w.Y), y1 = gy(w.B);
                if (x1 - x0 > 1e-9 && y1 - y0 > 1e-9) r.Add(w.Like(x0, y0, x1 - x0, y1 - y0));
            }
            return r;
        }

        static Func<double, double> Lines(IEnumerable<double> edges) {
            var vs = edges.OrderBy(v => v).ToList();
            var map = new Dictionary<double, double>();
            int i = 0;
            while (i < vs.Count) {
                int j = i; while (j + 1 < vs.Count && vs[j + 1] - vs[i] <= Merge) j++;
                double c = Snap(vs.Skip(i).Take(j - i + 1).Average());
                for (int k = i; k <= j; k++) map[vs[k]] = c;
                i = j + 1;
            }
            return v => map[v];
        }

        // The grid that is already there, when a line is within reach of it
        public static double Snap(double v) {
            double best = double.NaN, bd = SnapTo;
            for (int k = 0; k <= 24; k++) {
                double g = k / 24.0;
                if ((k % 2 != 0) && (k % 3 != 0)) continue;
                if (Math.Abs(g - v) <= bd) { bd = Math.Abs(g - v); best = g; }
            }
            return double.IsNaN(best) ? Math.Round(v * 200) / 200 : best;
        }

        // Splits the area in two along the window edge that cuts through the
        // least of the windows in it, and goes on the same way in each half
        static SplitNode Part(double x, double y, double w, double h, List<WinBox> ws, int depth) {
            if (ws.Count == 0 || depth > 24) return SplitNode.Zone();
            double best = double.MaxValue;
            bool bestStacked = false;
            double bestCut = 0;

            bool[] directions = { false, true };
            for (int d = 0; d < directions.Length; d++) {
                var stacked = directions[d];
                double lo = stacked ? y : x, len = stacked ? h : w;
                foreach (var c in ws.SelectMany(b => stacked ? new[] { b.Y, b.B } : new[] { b.X, b.R }).Distinct()
                                     .Where(c => c - lo >= SplitTree.MinZone - 1e-9 && lo + len - c >= SplitTree.MinZone - 1e-9)) {
                    double waste = 0;
                    bool firstOwned = false, secondOwned = false, firstReached = false, secondReached = false;
                    foreach (var b in ws) {
                        double a = stacked ? b.Y : b.X, z = stacked ? b.B : b.R, span = stacked ? b.W : b.H;
                        if (a < c - 1e-9 && z > c + 1e-9) waste += Math.Min(c - a, z - c) * span * (1 + 0.5 / (1 + b.Z));
                        if (Math.Min(z, c) - a >= z - Math.Max(a, c)) firstOwned = true; else secondOwned = true;
                        // A side no window belongs to is only kept as a gap of its own when it is wide and clear
                        if (a < c - Merge) firstReached = true;
                        if (z > c + Merge) secondReached = true;
                    }
                    if (!firstOwned && (firstReached || c - lo < BigGap)) continue;
                    if (!secondOwned && (secondReached || lo + len - c < BigGap)) continue;
                    // A lone window takes the half holding it most, since that
                    // is a fit however small the gap beside it
                    if (ws.Count == 1) waste = -Math.Max(c - lo, lo + len - c);
                    if (waste < best - 1e-12) { best = waste; bestStacked = stacked; bestCut = c; }
                }
            }
            if (best == double.MaxValue) return SplitNode.Zone();
            var a0 = new List<WinBox>(); var a1 = new List<WinBox>();
            foreach (var b in ws) {
                double lo = bestStacked ? b.Y : b.X, hi = bestStacked ? b.B : b.R;
                bool first = Math.Min(hi, bestCut) - lo >= hi - Math.Max(lo, bestCut);
                var cut = first ? Trim(b, bestStacked, lo, Math.Min(hi, bestCut)) : Trim(b, bestStacked, Math.Max(lo, bestCut), hi);
                if (cut != null) (first ? a0 : a1).Add(cut);
            }
            double o = bestStacked ? y : x, s = bestStacked ? h : w;
            double f = (bestCut - o) / s;
            var node = new SplitNode { Stacked = bestStacked, Kids = new List<SplitNode>(), Sizes = new List<double> { f, 1 - f } };
            if (bestStacked) {
                node.Kids.Add(Part(x, y, w, bestCut - y, a0, depth + 1));
                node.Kids.Add(Part(x, bestCut, w, y + h - bestCut, a1, depth + 1));
            } else {
                node.Kids.Add(Part(x, y, bestCut - x, h, a0, depth + 1));
                node.Kids.Add(Part(bestCut, y, x + w - bestCut, h, a1, depth + 1));
            }
            return node;
        }

        // The part of a window on one side of the cut
        static WinBox Trim(WinBox b, bool stacked, double a0, double a1) {
            if (a1 - a0 < 1e-9) return null;
            return stacked ? b.Like(b.X, a0, b.W, a1 - a0) : b.Like(a0, b.Y, a1 - a0, b.H);
        }

        // =========================================================
        // What is on the desk right now
        // =========================================================

        // The windows on a screen, at their current size and place, as fractions
        // of its work area, frontmost first as EnumWindows gives them
        public static List<WinBox> Scan(Screen s) {
            var wa = s.WorkingArea;
            var raw = new List<WinBox>();
            EnumWindows((h, l) => {
                try {
                    if (!Native.IsWindowVisible(h) || Native.IsIconic(h)) return true;
                    int cloaked;
                    if (Native.DwmGetWindowAttribute(h, DWMWA_CLOAKED, out cloaked, sizeof(int)) == 0 && cloaked != 0) return true;
                    int ex = Native.GetWindowLong(h, GWL_EXSTYLE);
                    if ((ex & WS_EX_TOOLWINDOW) != 0 && (ex & WS_EX_APPWINDOW) == 0) return true;
                    if ((ex & WS_EX_NOACTIVATE) != 0 || (ex & WS_EX_TRANSPARENT) != 0) return true;
                    if (GetWindow(h, GW_OWNER) != IntPtr.Zero && (ex & WS_EX_APPWINDOW) == 0) return true;
                    uint pid; Native.GetWindowThreadProcessId(h, out pid);
                    if (pid == OwnPid) return true;
                    if (Placement.IsShell(Native.ClassOf(h))) return true;
                    var t = Native.Title(h);
                    if (string.IsNullOrEmpty(t)) return true;
                    if (Screen.FromHandle(h).DeviceName != s.DeviceName) return true;
                    // A maximised window's rectangle still counts its taskbar, so it has to be filled from the
                    // area it is actually in or a window maximised to a zone reads as smaller than it is
                    Rectangle vis = Native.IsZoomed(h) ? wa : Placement.VisibleFrame(h);
                    raw.Add(new WinBox(t, (double)(vis.Left - wa.Left) / wa.Width, (double)(vis.Top - wa.Top) / wa.Height,
                        (double)vis.Width / wa.Width, (double)vis.Height / wa.Height));
                } catch { }
                return true;
            }, IntPtr.Zero);
            return raw;
        }

        public static SplitTree Of(Screen s, out string note) {
            List<WinBox> used;
            var t = Build(Scan(s), out used);
            var names = used.Select(w => Short(w.Title)).ToList();
            note = t == null ? null : "From " + used.Count + (used.Count == 1 ? " window: " : " windows: ") + string.Join(", ", names.Take(5)) + (names.Count > 5 ? ", ..." : "");
            return t;
        }

        static string Short(string title) {
            var segs = title.Split(new[] { " - ", " | ", " — ", " – " }, StringSplitOptions.RemoveEmptyEntries);
            var s = segs.Length > 0 ? segs[segs.Length - 1].Trim() : title;
            return s.Length <= 24 ? s : s.Substring(0, 23) + "…";
        }

        // Screens numbered the way the desk reads them, with their resolution
        public static List<KeyValuePair<Screen, string>> Monitors() {
            int i = 1;
            return Screen.AllScreens.OrderBy(x => x.Bounds.Left).ThenBy(x => x.Bounds.Top)
                .Select(x => new KeyValuePair<Screen, string>(x, (i++) + "   " + MonitorNames.Of(x) + (x.Primary ? "  (main)" : "") + "   " + x.Bounds.Width + " x " + x.Bounds.Height)).ToList();
        }

        public static List<string> Report() {
            var lines = new List<string>();
            foreach (var m in Monitors()) {
                lines.Add("monitor " + m.Value + "  work area " + m.Key.WorkingArea);
                var raw = Scan(m.Key);
                foreach (var w in raw) lines.Add(string.Format(CultureInfo.InvariantCulture,
                    "  window {0:0.000} {1:0.000} {2:0.000} {3:0.000}  {4}", w.X, w.Y, w.W, w.H, w.Title));
                List<WinBox> used;
                var t = Build(raw, out used);
                lines.Add("  used " + used.Count + ": " + string.Join(" | ", used.Select(u => u.Title)));
                lines.Add("  layout " + (t == null ? "(none)" : t.ToString() + "  =  " + string.Join(", ", t.Variants().Select(v => v.Name))));
            }
            return lines;
        }

        public static string NextName() {
            var taken = new HashSet<string>(CustomLayouts.All.Select(l => l.Name));
            for (int n = 1; ; n++) {
                var c = n == 1 ? "Captured" : "Captured " + n;
                if (!taken.Contains(c)) return c;
            }
        }
    }
}

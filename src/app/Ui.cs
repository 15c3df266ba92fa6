using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ZalbeRio
{
    // The dark look: the palette, the fonts in pixels and the small drawing helpers every window shares.
    internal static class Ui
    {
        public static readonly Color Bg = Color.FromArgb(27, 28, 34);
        public static readonly Color Side = Color.FromArgb(21, 22, 27);
        public static readonly Color Card = Color.FromArgb(35, 37, 45);
        public static readonly Color CardEdge = Color.FromArgb(50, 53, 64);
        public static readonly Color Hover = Color.FromArgb(45, 48, 58);
        public static readonly Color Press = Color.FromArgb(57, 61, 73);
        public static readonly Color Text = Color.FromArgb(237, 238, 242);
        public static readonly Color Dim = Color.FromArgb(163, 167, 180);
        public static readonly Color Faint = Color.FromArgb(112, 117, 130);
        public static readonly Color Accent = Color.FromArgb(76, 141, 255);
        public static readonly Color AccentHi = Color.FromArgb(125, 173, 255);
        public static readonly Color AccentSoft = Color.FromArgb(30, 44, 74);
        public static readonly Color OnAccent = Color.White;
        public static readonly Color Good = Color.FromArgb(72, 196, 124);
        public static readonly Color Bad = Color.FromArgb(240, 98, 110);
        public static readonly Color Warn = Color.FromArgb(242, 178, 76);

        [DllImport("user32.dll")] private static extern IntPtr MonitorFromPoint(Point pt, uint flags);
        [DllImport("shcore.dll")] private static extern int GetDpiForMonitor(IntPtr monitor, int type, out uint dpiX, out uint dpiY);
        [DllImport("dwmapi.dll")] private static extern int DwmSetWindowAttribute(IntPtr h, int attr, ref int value, int size);

        // The UI font, size in pixels (callers scale by K and dispose it).
        public static Font F(float size, bool bold = false)
        {
            return new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel);
        }

        // The symbol font the page glyphs come from.
        public static Font Icon(float size)
        {
            return new Font("Segoe MDL2 Assets", size, FontStyle.Regular, GraphicsUnit.Pixel);
        }

        public static void Draw(Graphics g, string text, Font font, Color color, Rectangle r, TextFormatFlags flags)
        {
            TextRenderer.DrawText(g, text, font, r, color, flags);
        }

        public static GraphicsPath Round(RectangleF r, float radius)
        {
            var p = new GraphicsPath();
            float d = Math.Min(radius * 2, Math.Min(r.Width, r.Height));
            if (d <= 0) { p.AddRectangle(r); return p; }
            p.AddArc(r.X, r.Y, d, d, 180, 90);
            p.AddArc(r.Right - d, r.Y, d, d, 270, 90);
            p.AddArc(r.Right - d, r.Bottom - d, d, d, 0, 90);
            p.AddArc(r.X, r.Bottom - d, d, d, 90, 90);
            p.CloseFigure();
            return p;
        }

        public static void Smooth(Graphics g)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
        }

        // a at t = 0, b at t = 1.
        public static Color Mix(Color a, Color b, float t)
        {
            return Color.FromArgb(
                (int)Math.Round(a.A + (b.A - a.A) * t), (int)Math.Round(a.R + (b.R - a.R) * t),
                (int)Math.Round(a.G + (b.G - a.G) * t), (int)Math.Round(a.B + (b.B - a.B) * t));
        }

        // The scale of the monitor at p (its DPI over 96); 1 where it can't be read.
        public static float ScaleAt(Point p)
        {
            try
            {
                uint x, y;
                IntPtr mon = MonitorFromPoint(p, 2); // MONITOR_DEFAULTTONEAREST
                if (mon != IntPtr.Zero && GetDpiForMonitor(mon, 0, out x, out y) == 0 && x > 0) return x / 96f;
            }
            catch { }
            return 1f;
        }

        // A dark caption in the given colour; quiet where DWM refuses or is missing.
        public static void DarkTitle(IntPtr handle, Color color)
        {
            try
            {
                int on = 1, bgr = color.R | color.G << 8 | color.B << 16;
                DwmSetWindowAttribute(handle, 20, ref on, 4);   // DWMWA_USE_IMMERSIVE_DARK_MODE
                DwmSetWindowAttribute(handle, 35, ref bgr, 4);  // DWMWA_CAPTION_COLOR
            }
            catch { }
        }
    }

    // The zone colours the overlay, the editor's canvas and the miniatures share.
    internal static class Theme
    {
        public static readonly Color Accent = Ui.Accent;
        public static readonly Color HotEdge = Ui.AccentHi;
        public static readonly Color ZoneEdge = Color.FromArgb(150, 190, 198, 215);
        public static readonly Color PillBg = Color.FromArgb(225, 30, 32, 40);

        public static Color A(int alpha, Color c) { return Color.FromArgb(alpha, c); }

        public static GraphicsPath Rounded(RectangleF r, float radius) { return Ui.Round(r, radius); }
    }
}

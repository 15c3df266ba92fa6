using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace ZalbeRio
{
    /// <summary>
    /// One monitor's zones while the trigger is held: a window over the whole
    /// screen that stays on top, never takes the focus and lets clicks through.
    /// Made, painted, shown and freed on the stage thread only.
    /// </summary>
    internal class ZoneOverlay : Form
    {
        internal const int WS_EX_TOPMOST = 0x8, WS_EX_TRANSPARENT = 0x20, WS_EX_TOOLWINDOW = 0x80,
                           WS_EX_LAYERED = 0x80000, WS_EX_NOACTIVATE = 0x08000000;

        public readonly Screen Screen;
        Bitmap surface;                                   // the last Paint, kept until FreeSurface

        public ZoneOverlay(Screen s)
        {
            Screen = s;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            AutoScaleMode = AutoScaleMode.None;
            BackColor = Ui.Bg;
            Opacity = 0.8;                                // the windows below show through
            Bounds = s.Bounds;
            CreateHandle();                               // ready before the first press
        }

        protected override CreateParams CreateParams
        {
            get
            {
                var cp = base.CreateParams;
                cp.ExStyle |= WS_EX_TRANSPARENT | WS_EX_LAYERED | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW | WS_EX_TOPMOST;
                return cp;
            }
        }

        protected override bool ShowWithoutActivation { get { return true; } }

        /// <summary>Draws the monitor's current layout, the hot zone lit; on the monitor
        /// under the cursor also the layout strip.</summary>
        public new void Paint(int hotZone, bool here)
        {
            Rectangle b = Screen.Bounds, area = Screen.WorkingArea;
            float k = Ui.ScaleAt(new Point(b.X + b.Width / 2, b.Y + b.Height / 2));
            if (surface == null || surface.Size != b.Size)
            {
                FreeSurface();
                surface = new Bitmap(b.Width, b.Height, PixelFormat.Format32bppRgb);
            }
            var layout = LayoutStore.Layout(Screen);
            using (var g = Graphics.FromImage(surface))
            using (Font name = Ui.F(16 * k, true))
            {
                g.Clear(BackColor);
                Ui.Smooth(g);
                for (int i = 0; i < layout.Zones.Count; i++)
                    Zone(g, layout.Zones[i], Local(Placement.TargetRect(layout.Zones[i], area)), i == hotZone, name, k);
                if (here && Settings.ShowStrip) Strip(g, layout, Local(area), k);
            }
            Invalidate();
            if (Visible) Update();
        }

        // screen coordinates to the window's own
        Rectangle Local(Rectangle r) { r.Offset(-Screen.Bounds.X, -Screen.Bounds.Y); return r; }

        void Zone(Graphics g, Variant v, Rectangle r, bool hot, Font f, float k)
        {
            RectangleF z = RectangleF.Inflate(r, -6 * k, -6 * k);
            using (GraphicsPath shape = Theme.Rounded(z, 12 * k))
            using (SolidBrush wash = new SolidBrush(hot ? Theme.A(120, Theme.Accent) : Theme.A(18, Color.White)))
            using (Pen edge = new Pen(hot ? Theme.HotEdge : Theme.ZoneEdge, (hot ? 3f : 2f) * k))
            {
                g.FillPath(wash, shape);
                g.DrawPath(edge, shape);
            }
            Size sz = TextRenderer.MeasureText(v.Name, f);
            RectangleF pill = new RectangleF(z.X + z.Width / 2 - sz.Width / 2 - 16 * k, z.Y + z.Height / 2 - sz.Height / 2 - 8 * k,
                                             sz.Width + 32 * k, sz.Height + 16 * k);
            if (pill.Width > z.Width - 8 * k || pill.Height > z.Height - 8 * k) return;   // no room for the name
            using (GraphicsPath p = Ui.Round(pill, pill.Height / 2))
            using (SolidBrush bg = new SolidBrush(hot ? Theme.Accent : Theme.PillBg))
                g.FillPath(bg, p);
            Ui.Draw(g, v.Name, f, hot ? Ui.OnAccent : Ui.Text, Rectangle.Round(pill),
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }

        // The monitor's wheel in miniature along the top of the work area, the current layout marked.
        void Strip(Graphics g, ZoneLayout current, Rectangle area, float k)
        {
            var wheel = LayoutStore.Wheel(Screen);
            if (wheel.Count == 0) return;
            bool portrait = ZoneLayouts.Portrait(Screen);
            float cw = (portrait ? 40 : 68) * k, ch = (portrait ? 56 : 46) * k, pad = 10 * k;
            float fit = Math.Min(1f, (area.Width - 40 * k) / (wheel.Count * cw + 2 * pad));   // a long wheel gets smaller cells
            float kk = k * fit;
            cw *= fit; ch *= fit;
            using (Font f = Ui.F(13 * k, true))
            {
                float label = f.Height + 8 * k;
                float w = wheel.Count * cw + 2 * pad, h = ch + 2 * pad + label;
                RectangleF bar = new RectangleF(area.X + (area.Width - w) / 2, area.Y + 12 * k, w, h);
                using (GraphicsPath p = Ui.Round(bar, 12 * k))
                using (SolidBrush fill = new SolidBrush(Ui.Card))
                using (Pen edge = new Pen(Ui.CardEdge, 1.2f * k))
                {
                    g.FillPath(fill, p);
                    g.DrawPath(edge, p);
                }
                for (int i = 0; i < wheel.Count; i++)
                {
                    RectangleF cell = new RectangleF(bar.X + pad + i * cw, bar.Y + pad, cw, ch);
                    bool cur = wheel[i] == current;
                    if (cur)
                        using (GraphicsPath p = Ui.Round(RectangleF.Inflate(cell, -2 * kk, -2 * kk), 8 * kk))
                        using (SolidBrush fill = new SolidBrush(Ui.AccentSoft))
                        using (Pen edge = new Pen(Ui.Accent, 1.6f * kk))
                        {
                            g.FillPath(fill, p);
                            g.DrawPath(edge, p);
                        }
                    LayoutPreview.Draw(g, wheel[i], cell, portrait, cur ? Ui.AccentHi : Ui.Dim, kk);
                }
                Ui.Draw(g, current.Name, f, Ui.Text,
                    Rectangle.Round(new RectangleF(bar.X, bar.Bottom - label - 4 * k, bar.Width, label)),
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            }
        }

        protected override void OnPaintBackground(PaintEventArgs e) { }

        protected override void OnPaint(PaintEventArgs e)
        {
            if (surface != null) e.Graphics.DrawImageUnscaled(surface, 0, 0);
            else e.Graphics.Clear(BackColor);
        }

        /// <summary>Lets the painted picture go; the next Paint makes a new one.</summary>
        public void FreeSurface()
        {
            if (surface == null) return;
            surface.Dispose();
            surface = null;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) FreeSurface();
            base.Dispose(disposing);
        }
    }

    /// <summary>A short note in the middle of the cursor's monitor that goes by itself.
    /// Shown on the stage thread.</summary>
    internal static class Osd
    {
        static Note note;
        static Timer timer;

        public static void Show(string text, int ms)
        {
            if (note == null)
            {
                note = new Note();
                timer = new Timer();
                timer.Tick += (a, b) => { timer.Stop(); note.Hide(); };
            }
            note.Say(text);
            timer.Stop();
            timer.Interval = Math.Max(1, ms);
            timer.Start();
        }

        class Note : Form
        {
            float k = 1;

            public Note()
            {
                FormBorderStyle = FormBorderStyle.None;
                ShowInTaskbar = false;
                StartPosition = FormStartPosition.Manual;
                AutoScaleMode = AutoScaleMode.None;
                BackColor = Ui.Card;
                Opacity = 0.95;
            }

            protected override CreateParams CreateParams
            {
                get
                {
                    var cp = base.CreateParams;
                    cp.ExStyle |= ZoneOverlay.WS_EX_TRANSPARENT | ZoneOverlay.WS_EX_LAYERED | ZoneOverlay.WS_EX_NOACTIVATE
                                | ZoneOverlay.WS_EX_TOOLWINDOW | ZoneOverlay.WS_EX_TOPMOST;
                    return cp;
                }
            }

            protected override bool ShowWithoutActivation { get { return true; } }

            public void Say(string text)
            {
                Text = text;
                Point at = Cursor.Position;
                k = Ui.ScaleAt(at);
                Rectangle area = Screen.FromPoint(at).WorkingArea;
                Size sz;
                using (Font f = Ui.F(15 * k, true)) sz = TextRenderer.MeasureText(text, f);
                Size size = new Size(sz.Width + (int)(48 * k), sz.Height + (int)(28 * k));
                Bounds = new Rectangle(area.X + (area.Width - size.Width) / 2, area.Y + (area.Height - size.Height) / 2,
                                       size.Width, size.Height);
                Invalidate();
                if (!Visible) Show();
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.Clear(BackColor);
                using (Pen edge = new Pen(Ui.Accent, 2 * k))
                    g.DrawRectangle(edge, k, k, Width - 2 * k, Height - 2 * k);
                using (Font f = Ui.F(15 * k, true))
                    Ui.Draw(g, Text, f, Ui.Text, ClientRectangle, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
        }
    }
}

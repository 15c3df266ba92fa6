/*
 * Draws a monitor's zone layout scaled into the control and turns mouse gestures into edits on the
 * `SplitTree`. Every position is converted between control pixels and 0..1 fractions of the drawn
 * monitor rectangle `Mon`, and `Snap` pulls those fractions onto candidate lines. Pressing on a
 * divider drags it through `MoveDivider`; releasing the left button over a zone splits it at the
 * proposed cut; a right click opens a menu to split or delete. Each change to the tree is wrapped
 * in `Editing` and `Edited` events. `OnPaint` recomputes the split proposal from the stored mouse
 * position on every repaint.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ZalbeRio
{
    // The interactive monitor preview: the zones, hover highlight, shared dividers and the
    // split gestures. Used by the settings window and by the full monitor view.
    internal class SplitCanvas : UiControl
    {
        /// <summary>
        /// Smallest share each side of a new cut must keep, as a fraction of the whole monitor; on
        /// a 1920 px wide monitor 0.04 is about 77 px.
        /// </summary>
        private const double MinShare = 0.04;

        /// <summary>
        /// Must be assigned before the control paints or sees the mouse, since every hit test and
        /// paint step reads it.
        /// </summary>
        public SplitTree Tree;
        /// <summary>
        /// Sets the aspect ratio of the drawn monitor and converts zone fractions into the pixel
        /// sizes shown in each zone.
        /// </summary>
        public Size Pixels;          // the monitor's working area, for display sizes
        public bool Stacked;         // current split direction; Shift flips it per gesture

        /// <summary>
        /// (-1,-1) lies outside `Mon` (which starts at 2K padding), so it yields no zone and no
        /// divider.
        /// </summary>
        private Point mouse = new Point(-1, -1);
        /// <summary>
        /// `hotDiv` is the divider under the cursor while not dragging; `drag` is the divider held
        /// by the left button, non-null from mouse down to mouse up.
        /// </summary>
        private Divider hotDiv, drag;
        /// <summary>
        /// One menu is reused for every right click; its items are rebuilt each time and it is
        /// disposed with the control.
        /// </summary>
        private readonly ContextMenuStrip menu = new ContextMenuStrip
        { Renderer = new DarkMenuRenderer(), ShowImageMargin = false };

        /// <summary>
        /// `Editing` fires before every change to `Tree` and `Edited` after it, for drags, click
        /// splits and menu actions alike.
        /// </summary>
        public event EventHandler Editing, Edited;

        public SplitCanvas(float k) : base(k)
        {
            Cursor = Cursors.Cross;
            menu.Font = Ui.F(13f * k, false);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) menu.Dispose();
            base.Dispose(disposing);
        }

        private RectangleF Mon
        {
            get
            {
                // Largest rectangle with the monitor's aspect ratio that fits inside the control
                // minus 2K padding, centred. Example at K=1, control 400x300, `Pixels` 1920x1080:
                // aw=396, ah=296, sc=min(0.20625, 0.274)=0.20625, giving 396x222.75 at (2,
                // 38.625).
                float pad = 2f * K;
                float aw = Width - pad * 2, ah = Height - pad * 2;
                float sc = Math.Min(aw / Pixels.Width, ah / Pixels.Height);
                return new RectangleF(pad + (aw - Pixels.Width * sc) / 2,
                                      pad + (ah - Pixels.Height * sc) / 2,
                                      Pixels.Width * sc, Pixels.Height * sc);
            }
        }

        private RectangleF ZoneRect(int i)
        {
            // The box is read as x, y, width, height in monitor fractions and mapped into control
            // pixels.
            double[] b = Tree.ZoneBox(i);
            RectangleF m = Mon;
            return new RectangleF(m.X + (float)b[0] * m.Width, m.Y + (float)b[1] * m.Height,
                                  (float)b[2] * m.Width, (float)b[3] * m.Height);
        }

        /// <summary>
        /// Inverse of the `Mon` mapping; points outside `Mon` give values below 0 or above 1.
        /// </summary>
        private double FracX(float x) { RectangleF m = Mon; return (x - m.X) / m.Width; }
        private double FracY(float y) { RectangleF m = Mon; return (y - m.Y) / m.Height; }

        private int ZoneUnder(Point p)
        {
            if (!Mon.Contains(p)) return -1;
            // The fractions are capped just below 1 so rounding at the right or bottom edge cannot
            // ask `ZoneAt` for position 1.0.
            return Tree.ZoneAt(Math.Min(0.999999, FracX(p.X)), Math.Min(0.999999, FracY(p.Y)));
        }

        private Divider DividerUnder(Point p)
        {
            RectangleF m = Mon;
            // The first divider in `Tree.Dividers()` order whose line is within 6 scaled pixels
            // across and whose span covers the point along wins.
            float hit = 6 * K;
            foreach (Divider d in Tree.Dividers())
            {
                // For a vertical divider `Pos` is an x fraction and `From`/`To` a y range; for a
                // horizontal one the axes swap.
                float pos = d.Vertical ? m.X + (float)d.Pos * m.Width : m.Y + (float)d.Pos * m.Height;
                float from = d.Vertical ? m.Y + (float)d.From * m.Height : m.X + (float)d.From * m.Width;
                float to = d.Vertical ? m.Y + (float)d.To * m.Height : m.X + (float)d.To * m.Width;
                float along = d.Vertical ? p.Y : p.X;
                if (Math.Abs((d.Vertical ? p.X : p.Y) - pos) <= hit && along >= from && along <= to) return d;
            }
            return null;
        }

        // Alt: free, in steps of 1/200; otherwise the nearest nice fraction, an existing
        // divider or a middle line. 10 scaled pixels pull a position in.
        private double Snap(double at, bool vertical, double[] zone, Divider except)
        {
            // Alt rounds to 0.005: 0.4137 becomes 82.74, rounds to 83, returns 0.415.
            if ((ModifierKeys & Keys.Alt) != 0) return Math.Round(at * 200) / 200;
            var cands = new List<double>();
            for (int i = 1; i < 12; i++) cands.Add(i / 12.0);   // twelfths: thirds, quarters, sixths
            for (int i = 1; i < 8; i += 2) cands.Add(i / 8.0);  // odd eighths
            // Dividers of the same orientation add their positions, except the one being dragged
            // and any entry with the same `Node` and index `I` as it.
            foreach (Divider d in Tree.Dividers())
                if (d.Vertical == vertical && !ReferenceEquals(d, except)
                    && (except == null || !ReferenceEquals(d.Node, except.Node) || d.I != except.I))
                    cands.Add(d.Pos);
            // A zone box is passed only when proposing a split; it adds the zone's own half,
            // thirds and quarters along the cut axis.
            if (zone != null)
            {
                double o = vertical ? zone[0] : zone[1], len = vertical ? zone[2] : zone[3];
                foreach (double f in new[] { 0.5, 1.0 / 3, 2.0 / 3, 0.25, 0.75 }) cands.Add(o + len * f);
            }
            // `pull` is 10 scaled pixels as a fraction of the monitor's width or height; the
            // nearest candidate strictly inside it wins, otherwise `at` is returned unchanged.
            // With `Mon.Width` 396 at K=1, pull is about 0.025, so 0.32 snaps to 1/3.
            double pull = 10f * K / (vertical ? Mon.Width : Mon.Height);
            double best = at, bestd = pull;
            foreach (double c in cands)
                if (Math.Abs(c - at) < bestd) { bestd = Math.Abs(c - at); best = c; }
            return best;
        }

        // The current split direction, flipped while Shift is held.
        private bool SplitWay { get { return Stacked ^ ((ModifierKeys & Keys.Shift) != 0); } }

        /// <summary>
        /// Finds the zone under `p`, the split direction and the snapped cut, and returns true only
        /// when both resulting parts keep at least `MinShare`.
        /// </summary>
        private bool Proposed(Point p, out int zone, out bool stacked, out double at)
        {
            zone = ZoneUnder(p);
            stacked = SplitWay;
            at = 0;
            if (zone < 0) return false;
            double[] z = Tree.ZoneBox(zone);
            // A stacked split is a horizontal line, so it uses y and snaps against horizontal
            // dividers (`vertical` false).
            at = Snap(stacked ? FracY(p.Y) : FracX(p.X), !stacked, z, null);
            double o = stacked ? z[1] : z[0], len = stacked ? z[3] : z[2];
            // The 1e-9 slack lets a cut that lands exactly `MinShare` from an edge pass despite
            // floating-point error.
            return at - o >= MinShare - 1e-9 && o + len - at >= MinShare - 1e-9;
        }

        public void ShowHover(double fx, double fy)
        {
            RectangleF m = Mon;
            // Lets a caller drive the hover highlight from monitor fractions instead of real mouse
            // events; the cursor shape is left alone.
            mouse = new Point((int)(m.X + fx * m.Width), (int)(m.Y + fy * m.Height));
            hotDiv = DividerUnder(mouse);
            Invalidate();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            mouse = e.Location;
            if (drag != null)
            {
                // While dragging, snapping skips the dragged divider and uses no zone candidates;
                // `Tree` receives the snapped fraction.
                double at = Snap(drag.Vertical ? FracX(e.X) : FracY(e.Y), drag.Vertical, null, drag);
                Tree.MoveDivider(drag, at);
            }
            else
            {
                hotDiv = DividerUnder(e.Location);
                // Resize arrows over a divider show that pressing drags it; the cross means a
                // click would split.
                Cursor = hotDiv != null ? (hotDiv.Vertical ? Cursors.VSplit : Cursors.HSplit) : Cursors.Cross;
            }
            Invalidate();
            base.OnMouseMove(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            // During a drag `Capture` keeps mouse events coming, so hover state is kept until the
            // button is released.
            if (drag == null) { mouse = new Point(-1, -1); hotDiv = null; }
            base.OnMouseLeave(e);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // Taking focus lets Shift key events reach this control, so the preview can flip
            // direction.
            Focus();
            // Only a left press on a divider starts a drag; a left click elsewhere splits on
            // release instead.
            if (e.Button == MouseButtons.Left && hotDiv != null)
            {
                Fire(Editing);
                drag = hotDiv;
                Capture = true;
            }
            base.OnMouseDown(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            if (drag != null)
            {
                drag = null;
                Capture = false;
                // The divider has moved, so the hover is recomputed at the release point.
                hotDiv = DividerUnder(e.Location);
                Fire(Edited);
                Invalidate();
            }
            else if (e.Button == MouseButtons.Left)
            {
                int z; bool st; double at;
                // The split is rechecked at the release point with the modifier keys held at that
                // moment.
                if (Proposed(e.Location, out z, out st, out at)) { Fire(Editing); Tree.Split(z, st, at); Fire(Edited); Invalidate(); }
            }
            else if (e.Button == MouseButtons.Right)
                ShowMenu(e.Location);
            base.OnMouseUp(e);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Shift changes `SplitWay`, which `OnPaint` reads, so a repaint flips the dashed
            // preview without the mouse moving.
            if (e.KeyCode == Keys.ShiftKey) Invalidate();
            base.OnKeyDown(e);
        }

        protected override void OnKeyUp(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.ShiftKey) Invalidate();
            base.OnKeyUp(e);
        }

        private void Fire(EventHandler h) { if (h != null) h(this, EventArgs.Empty); }

        // Right-click menu: split the zone here or delete it.
        private void ShowMenu(Point p)
        {
            int z = ZoneUnder(p);
            // `z` and `b` are captured by the item handlers below and used when an item is
            // clicked.
            if (z < 0) return;
            double[] b = Tree.ZoneBox(z);

            menu.Items.Clear();

            // Each split item is disabled if either part would fall below `MinShare`; its click
            // splits at the position snapped when the menu opened, not when the item is clicked.
            Action<string, bool, double> asSplit = (text, stacked, at) =>
            {
                ToolStripItem it = menu.Items.Add(text);
                double o = stacked ? b[1] : b[0], len = stacked ? b[3] : b[2];
                it.Enabled = at - o >= MinShare && o + len - at >= MinShare;
                it.Click += delegate { Fire(Editing); Tree.Split(z, stacked, at); Fire(Edited); Invalidate(); };
            };
            // Side by side means a vertical cut, so it uses x and snaps against vertical dividers.
            asSplit("Split side by side here", false, Snap(FracX(p.X), true, b, null));
            asSplit("Split stacked here", true, Snap(FracY(p.Y), false, b, null));
            menu.Items.Add(new ToolStripSeparator());
            ToolStripItem del = menu.Items.Add("Delete this zone");
            // The last remaining zone cannot be deleted.
            del.Enabled = Tree.Count > 1;
            del.Click += delegate { Fire(Editing); Tree.Remove(z); Fire(Edited); Invalidate(); };

            menu.Show(this, p);
        }

        // ---- the picture: monitor, zones, highlight, sizes near the cursor ----
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            Ui.Smooth(g);

            RectangleF mon = Mon;
            // The rounded frame path is built twice, once for the fill and once for the edge.
            using (GraphicsPath frame = Ui.Round(mon, 8 * K))
            using (SolidBrush fill = new SolidBrush(Color.FromArgb(15, 16, 21)))
                g.FillPath(fill, frame);
            using (GraphicsPath frame = Ui.Round(mon, 8 * K))
            using (Pen edge = new Pen(Ui.CardEdge))
                g.DrawPath(edge, frame);

            int zone = -1; bool stacked = false; double at = 0;
            // A split is proposed only while neither dragging nor hovering a divider; otherwise
            // the plain zone under the mouse is highlighted, and during a drag or divider hover no
            // zone is.
            bool propose = drag == null && hotDiv == null && Proposed(mouse, out zone, out stacked, out at);
            if (!propose) { zone = (drag == null && hotDiv == null) ? ZoneUnder(mouse) : -1; stacked = false; at = 0; }

            // The variants are indexed like the zones, so entry i is drawn in `ZoneRect(i)`.
            List<Variant> variants = Tree.Variants();
            using (Font badge = Ui.F(14f * K, true))
            using (Font sub = Ui.F(12f * K, false))
            {
                for (int i = 0; i < variants.Count; i++)
                {
                    // Each zone is inset by 4K so neighbouring zones show a gap.
                    RectangleF r = RectangleF.Inflate(ZoneRect(i), -4 * K, -4 * K);
                    bool hot = i == zone;
                    using (GraphicsPath shape = Theme.Rounded(r, 9 * K))
                    using (SolidBrush wash = new SolidBrush(hot ? Theme.A(46, Theme.Accent) : Color.FromArgb(10, 255, 255, 255)))
                    using (Pen outline = new Pen(hot ? Theme.HotEdge : Theme.ZoneEdge, hot ? 2.4f * K : 1.6f * K))
                    {
                        g.FillPath(wash, shape);
                        g.DrawPath(outline, shape);
                    }

                    Variant v = variants[i];
                    // Example: `v.W` 0.5 on a 1920 px wide monitor shows 960 as the width.
                    string size = ((int)Math.Round(v.W * Pixels.Width)) + " x " + ((int)Math.Round(v.H * Pixels.Height)) + " px";
                    Size nameSz = TextRenderer.MeasureText(v.Name, badge);
                    // The full badge with the size line needs the name plus 28 px to fit and the
                    // zone to be 64 px tall; otherwise the name alone is drawn in the small font
                    // if the zone is at least 40x24, else nothing.
                    if (nameSz.Width + S(28) <= r.Width && r.Height >= S(64))
                    {
                        // The pill is centred but raised by 8K so the size line fits beneath it.
                        RectangleF plate = new RectangleF(r.X + r.Width / 2 - nameSz.Width / 2 - 12 * K,
                                                          r.Y + r.Height / 2 - nameSz.Height / 2 - 6 * K - 8 * K,
                                                          nameSz.Width + 24 * K, nameSz.Height + 12 * K);
                        using (GraphicsPath pill = Ui.Round(plate, plate.Height / 2))
                        using (SolidBrush bg = new SolidBrush(Theme.PillBg))
                        {
                            g.FillPath(bg, pill);
                            Ui.Draw(g, v.Name, badge, Ui.Text, Rectangle.Round(plate),
                                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                            Ui.Draw(g, size, sub, Ui.Dim, new Rectangle((int)r.X, (int)plate.Bottom + S(4), (int)r.Width, S(18)),
                                TextFormatFlags.HorizontalCenter);
                        }
                    }
                    else if (r.Width >= S(40) && r.Height >= S(24))
                        Ui.Draw(g, v.Name, sub, Ui.Text, Rectangle.Round(r),
                            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
                }

                using (Font live = Ui.F(12f * K, true))
                {
                    if (propose) // dashed cut + "frac | frac" in the zone being bisected
                    {
                        RectangleF z = ZoneRect(zone);
                        double[] zb = Tree.ZoneBox(zone);
                        // `zo` and `zl` are the zone's start and length along the cut axis.
                        double zo = stacked ? zb[1] : zb[0], zl = stacked ? zb[3] : zb[2];
                        using (Pen dashed = new Pen(Ui.AccentHi, 2f * K) { DashStyle = DashStyle.Dash })
                        {
                            if (stacked) { float y = mon.Y + (float)at * mon.Height; g.DrawLine(dashed, z.X + 8 * K, y, z.Right - 8 * K, y); }
                            else { float x = mon.X + (float)at * mon.Width; g.DrawLine(dashed, x, z.Y + 8 * K, x, z.Bottom - 8 * K); }
                        }
                        // The label shares are relative to the zone: a zone from 0 to 0.5 cut at
                        // 0.25 shows (0.25)/0.5 and (0.25)/0.5, i.e. 0.5 on each side.
                        Label(g, live, SplitTree.Share((at - zo) / zl) + (stacked ? " / " : " | ")
                               + SplitTree.Share((zo + zl - at) / zl), mouse);
                    }

                    // A divider being dragged takes precedence over a hovered one.
                    Divider sel = drag ?? hotDiv;
                    if (sel != null)
                    {
                        float np = sel.Vertical ? mon.X + (float)sel.Pos * mon.Width : mon.Y + (float)sel.Pos * mon.Height;
                        float fa = sel.Vertical ? mon.Y + (float)sel.From * mon.Height : mon.X + (float)sel.From * mon.Width;
                        float fb = sel.Vertical ? mon.Y + (float)sel.To * mon.Height : mon.X + (float)sel.To * mon.Width;
                        // A thin bar along the divider, trimmed by 6K at each end, with a 38K grip
                        // centred on its span.
                        using (GraphicsPath shown = Ui.Round(sel.Vertical
                            ? new RectangleF(np - 2 * K, fa + 6 * K, 4 * K, fb - fa - 12 * K)
                            : new RectangleF(fa + 6 * K, np - 2 * K, fb - fa - 12 * K, 4 * K), 2 * K))
                        using (SolidBrush c = new SolidBrush(Theme.A(150, Ui.Accent)))
                            g.FillPath(c, shown);
                        using (GraphicsPath grip = Ui.Round(sel.Vertical
                            ? new RectangleF(np - 5 * K, (fa + fb) / 2 - 19 * K, 10 * K, 38 * K)
                            : new RectangleF((fa + fb) / 2 - 19 * K, np - 5 * K, 38 * K, 10 * K), 5 * K))
                        using (SolidBrush c = new SolidBrush(Ui.Accent))
                            g.FillPath(c, grip);

                        if (drag != null)
                        {
                            // During a drag the two sizes either side of the divider are scaled by
                            // `Tree.Extent` before formatting.
                            double ext = Tree.Extent(sel);
                            string pair = SplitTree.Share(sel.Node.Sizes[sel.I] * ext) + (sel.Vertical ? " | " : " / ")
                                        + SplitTree.Share(sel.Node.Sizes[sel.I + 1] * ext);
                            Label(g, live, pair, Point.Round(sel.Vertical
                                ? new PointF(np, (fa + fb) / 2 - 30 * K) : new PointF((fa + fb) / 2 + 30 * K, np)));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Places an accent pill 14K below and right of `near`, flipping to the left or above when
        /// it would pass within 2 px of the right or bottom edge.
        /// </summary>
        private void Label(Graphics g, Font f, string text, Point near)
        {
            Size sz = TextRenderer.MeasureText(text, f);
            RectangleF r = new RectangleF(near.X + 14 * K, near.Y + 14 * K, sz.Width + 14 * K, sz.Height + 6 * K);
            if (r.Right > Width - 2) r.X = near.X - r.Width - 10 * K;
            if (r.Bottom > Height - 2) r.Y = near.Y - r.Height - 10 * K;
            using (GraphicsPath pill = Ui.Round(r, 6 * K))
            using (SolidBrush bg = new SolidBrush(Ui.Accent))
                g.FillPath(bg, pill);
            Ui.Draw(g, text, f, Ui.OnAccent, Rectangle.Round(r), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }
}

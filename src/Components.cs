/*
 * Draws three reusable pieces of the settings UI. LayoutPreview sketches a layout's zones inside a
 * small screen box; ChipGrid passes it each layout, the line colour and the scale. NavItem is a
 * fixed-size sidebar row that paints its icon and label from Selected and the hover state.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ZalbeRio {
    // A layout in miniature: the screen outline with each zone's box; a zone without width fills the whole screen.
    static class LayoutPreview {
        public static void Draw(Graphics g, ZoneLayout l, RectangleF area, bool portrait, Color line, float k) {
            // The box has a fixed size that depends only on orientation and scale: 56 by 34 for
            // landscape, 30 by 44 for portrait. It is centred in area whatever area's own
            // proportions are.
            float bw = portrait ? 30 * k : 56 * k, bh = portrait ? 44 * k : 34 * k;
            RectangleF body = new RectangleF(area.X + (area.Width - bw) / 2, area.Y + (area.Height - bh) / 2, bw, bh);
            using(Pen pen = new Pen(line, 1.3f * k)) {
                g.DrawRectangle(pen, body.X, body.Y, body.Width, body.Height);
                foreach(Variant z in l.Zones) {
                    // A zero-width zone is drawn as a shaded fill inset by 2 units, not as a box.
                    if(z.W == 0) {
                        using(SolidBrush fill = new SolidBrush(Theme.A(90, line)))
                            g.FillRectangle(fill, body.X + 2 * k, body.Y + 2 * k, body.Width - 4 * k, body.Height - 4 * k);
                        continue;
                    }
                    // Zone coordinates are fractions of the screen box. For example, X = 0.5 and W
                    // = 0.5 give the right half.
                    g.DrawRectangle(pen, body.X + (float)(z.X * body.Width), body.Y + (float)(z.Y * body.Height),
                        (float)(z.W * body.Width), (float)(z.H * body.Height));
                }
            }
        }
    }
    // Sidebar section row: icon and label, a shaded back on hover or when selected, and an accent bar at the left edge when selected.
    class NavItem : UiControl {
        /// <summary>
        /// Not read anywhere in this class; it is exposed for callers to identify the row.
        /// </summary>
        public readonly string Key;
        public readonly string Glyph;
        public bool Selected;
        public NavItem(float k, string key, string glyph, string text) : base(k) {
            Key = key;
            Glyph = glyph;
            Text = text;
            BackColor = Ui.Side;
            Cursor = Cursors.Hand;
            Font = Ui.F(14 * k, true);
            Size = new Size(S(196), S(38));
            AccessibleName = text;
            AccessibleRole = AccessibleRole.PageTab;
        }
        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            Ui.Smooth(g);
            RectangleF r = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            // Selected takes precedence over hover, so hovering a selected row doesn't change its
            // fill.
            if(Selected || hover) using(GraphicsPath rr = Ui.Round(r, 8 * K))
                using(SolidBrush b = new SolidBrush(Selected ? Ui.Hover : Ui.Mix(Ui.Side, Ui.Hover, 0.6f)))
                    g.FillPath(b, rr);
            if(Selected) using(GraphicsPath bar = Ui.Round(new RectangleF(1, Height / 2f - 8 * K, 3 * K, 16 * K), 1.5f * K))
                using(SolidBrush ac = new SolidBrush(Ui.Accent)) g.FillPath(ac, bar);
            using(Font ic = Ui.Icon(15 * K))
                Ui.Draw(g, Glyph, ic, Selected ? Ui.Accent : Ui.Dim, new Rectangle(S(12), 0, S(22), Height), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            // The label starts at S(44), right of the icon column that spans S(12) to S(34).
            Ui.Draw(g, Text, Font, Selected ? Ui.Text : Ui.Dim, new Rectangle(S(44), 0, Width - S(48), Height), TextFormatFlags.VerticalCenter);
        }
    }
}

/*
 * Shows a screen's layouts as a grid of fixed-size chips and turns clicks and drags on them into
 * changes to that screen's wheel or its active layout in LayoutStore. Reload rebuilds the items
 * list from the stores, and then the height, hover state and painting follow from it. Chip and
 * Button map an item's index to its rectangles; At maps a point back to an index, and the mouse
 * handlers and OnPaint both rely on these. A drag is tracked through dragFrom, dropAt and
 * dragging, from mouse down to mouse up, and nothing is saved until the drop. Every change to the
 * wheel goes through Save, which stores the ids and raises Changed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace ZalbeRio {
    // The grid of layout chips for one screen. In the library view a "+" tile starts a new layout and a capture tile records the
    // screen's windows, followed by the custom and the built-in layouts. Left click applies a layout; the corner button adds it to or
    // removes it from the screen's own wheel; right click raises Menu. In WheelMode the grid shows the screen's own wheel, which can be
    // reordered by dragging.
    class ChipGrid : UiControl {
        /// <summary>
        /// Shared sentinel that OnMouseClick and OnPaint recognise by reference. It has no zones,
        /// so it never needs a preview.
        /// </summary>
        public readonly static ZoneLayout CaptureTile = new ZoneLayout("Capture my windows", new Variant[0]) {Id = "capture"};
        public readonly bool WheelMode;    // Shows the screen's own wheel, reorderable by dragging
        private Screen screen;
        private List<ZoneLayout> items = new List<ZoneLayout>();
        /// <summary>
        /// Index of the chip under the cursor, or -1. hotButton tells whether the cursor is also on
        /// that chip's corner button.
        /// </summary>
        private int hot = -1;
        private bool hotButton;
        private Point downAt;
        private bool dragging;
        /// <summary>
        /// Index of the chip pressed in WheelMode, or -1. dropAt is the insertion index from 0 to
        /// items.Count, and -1 until the drag has moved past the threshold.
        /// </summary>
        private int dragFrom = -1;
        private int dropAt = -1;
        const int CW = 104;
        const int CH = 86;
        const int Gap = 10;
        public event EventHandler Changed;
        public event EventHandler NewLayout;
        public event EventHandler CaptureLayout;
        public event Action<ZoneLayout, Point> Menu;
        public event EventHandler LockedPicked;
        public ChipGrid(float k, Screen s, int width, bool wheel)
            : base(k) {
            WheelMode = wheel;
            Cursor = Cursors.Hand;
            Width = width;
            SetScreen(s);
        }
        public void SetScreen(Screen s) {
            screen = s;
            Reload();
        }
        public void Reload() {
            bool portrait = ZoneLayouts.Portrait(screen);
            // A screen without a wheel of its own gets an empty list here, and OnPaint then draws
            // the placeholder instead of chips.
            if(WheelMode) items = LayoutStore.OwnWheel(screen)
                ? LayoutStore.Wheel(screen) : new List<ZoneLayout>();
            else {
                // The null entry stands for the "+" tile. It and CaptureTile always take the first
                // two places in the library.
                items = new List<ZoneLayout> {null, CaptureTile};
                items.AddRange(CustomLayouts.For(portrait));
                items.AddRange(ZoneLayouts.For(portrait));
            }
            // Clear the hover index so it can't point past the end of a shorter list.
            hot = -1;
            Height = RowsHeight();
            Invalidate();
        }
        /// <summary>
        /// At least one, so an empty wheel still reserves one row for the placeholder.
        /// </summary>
        int Count { get { return Math.Max(1, items.Count); } }
        /// <summary>
        /// Columns that fit, counting a gap after each chip except the last. For example, with S as
        /// identity and Width 460: (460+10)/(104+10) = 4.
        /// </summary>
        int PerRow { get { return Math.Max(1, (Width + S(Gap)) / (S(CW) + S(Gap))); } }
        int RowsHeight() {
            // Ceiling of Count over PerRow, times the row pitch, without the trailing gap plus a
            // 2-pixel margin. For example, 10 items in 4 columns give 3 rows: 3*96-10+2 = 280.
            return (Count + PerRow - 1) / PerRow * (S(CH) + S(Gap)) - S(Gap) + S(2);
        }
        Rectangle Chip(int i) {
            // Row-major placement. With 4 per row, item 5 sits in column 1 of row 1, at (114, 96).
            return new Rectangle(i % PerRow * (S(CW) + S(Gap)),
                i / PerRow * (S(CH) + S(Gap)), S(CW), S(CH));
        }
        Rectangle Button(int i) {
            Rectangle c = Chip(i);
            return new Rectangle(c.Right - S(24), c.Y + S(5), S(19), S(19));
        }
        int At(Point p) {
            for(int i = 0; i < items.Count; i++) if(Chip(i).Contains(p)) return i;
            return -1;
        }
        List<string> WheelIds() {
            return LayoutStore.Wheel(screen).Select(l => l.Id).ToList();
        }
        /// <summary>
        /// Every change to the wheel ends here, so listeners hear about each one.
        /// </summary>
        void Save(List<string> ids) { LayoutStore.SetShownWheel(screen, ids); Fire(); }
        /// <summary>
        /// A screen with no wheel of its own counts every layout as outside the wheel, even though
        /// Wheel may still return a list.
        /// </summary>
        bool InWheel(ZoneLayout l) { return LayoutStore.OwnWheel(screen) && LayoutStore.Wheel(screen).Contains(l); }
        // Without a wheel of its own the screen's current layout starts the list, the added one goes after it.
        void AddToWheel(ZoneLayout l) {
            List<string> ids = LayoutStore.OwnWheel(screen)
                ? WheelIds() : new List<string> {LayoutStore.Layout(screen).Id};
            if(!ids.Contains(l.Id)) ids.Add(l.Id);
            Save(ids);
        }
        // Never below one, so the screen always has a wheel of its own.
        void RemoveFromWheel(ZoneLayout l) {
            List<string> ids = WheelIds();
            ids.Remove(l.Id);
            // Removing the only entry leaves the wheel unchanged and raises no Changed.
            if(ids.Count == 0) return;
            Save(ids);
        }
        public void Toggle(ZoneLayout l) {
            // Chooses add or remove from the stored wheel, not from the items shown.
            if(InWheel(l)) RemoveFromWheel(l); else AddToWheel(l);
        }
        /// <summary>
        /// Copying to a local keeps a handler removed between the check and the call from causing a
        /// null invocation.
        /// </summary>
        void Fire() { var h = Changed; if(h != null) h(this, EventArgs.Empty); }
        protected override void OnMouseMove(MouseEventArgs e) {
            // Dragging (own lists only): a drop marker following the gap under the cursor, nothing recomputed until then
            if(dragFrom >= 0 && e.Button == MouseButtons.Left) {
                // The drag only starts once the cursor has moved more than S(6) in Manhattan
                // distance from the press. Smaller moves still count as a click.
                if(!dragging && (Math.Abs(e.X - downAt.X) + Math.Abs(e.Y - downAt.Y)) > S(6)) dragging = true;
                if(dragging) {
                    // Default is the end of the list, which applies when no chip on or below the
                    // cursor's row lies right of the cursor.
                    int at = items.Count;
                    for(int i = 0; i < items.Count; i++) {
                        Rectangle r = Chip(i);
                        // Skip rows above the cursor, and chips past the first column of rows
                        // below it. Only a row's first chip can catch a cursor sitting in the gap
                        // above that row.
                        if(e.Y >= r.Bottom || (e.Y < r.Y && i % PerRow > 0)) continue;
                        // The first chip whose middle is right of the cursor becomes the insertion
                        // point, so the drop goes before it.
                        if(e.X < r.X + r.Width / 2) { at = i; break; }
                    }
                    if(at != dropAt) { dropAt = at; Invalidate(); }
                    // While dragging, hover tracking and the base handler are skipped, so the
                    // hover state stays frozen.
                    return;
                }
            }
            int h = At(e.Location);
            // The button only counts as hot inside a chip that is itself under the cursor.
            bool hb = h >= 0 && Button(h).Contains(e.Location);
            if(h != hot || hb != hotButton) {
                hot = h;
                hotButton = hb;
                Invalidate();
            }
            base.OnMouseMove(e);
        }
        protected override void OnMouseLeave(EventArgs e) {
            hot = -1;
            hotButton = false;
            base.OnMouseLeave(e);
        }
        protected override void OnMouseDown(MouseEventArgs e) {
            if(WheelMode && e.Button == MouseButtons.Left) {
                // May be -1 when the press lands outside every chip; then no drag can begin.
                dragFrom = At(e.Location);
                downAt = e.Location;
                dragging = false;
                dropAt = -1;
            }
            base.OnMouseDown(e);
        }
        protected override void OnMouseUp(MouseEventArgs e) {
            if(dragging) {
                // A drop past the dragged chip moves one place back once the chip is taken out
                List<string> ids = items.Select(l => l.Id).ToList();
                string id = ids[dragFrom];
                // For example, in A B C D, dragging B (1) to before D (dropAt 3) gives to = 2.
                // After removal that is A C D, and inserting gives A C B D.
                int to = dropAt > dragFrom ? dropAt - 1 : dropAt;
                ids.RemoveAt(dragFrom);
                // Clamped to the shortened list, so a drop at the end appends.
                ids.Insert(Math.Max(0, Math.Min(ids.Count, to)), id);
                dragFrom = -1;
                dragging = false;
                dropAt = -1;
                Save(ids);
                base.OnMouseUp(e);
                return;
            }
            // A press that never became a drag still has to clear dragFrom, or the next move with
            // the left button held would count from a stale chip.
            dragFrom = -1;
            base.OnMouseUp(e);
        }
        protected override void OnMouseClick(MouseEventArgs e) {
            if(dragging) return;    // A DRAG ended here: reordering is not an application
            int h = At(e.Location);
            // Clicks between or below chips go straight to the base handler.
            if(h < 0) { base.OnMouseClick(e); return; }
            ZoneLayout l = items[h];
            if(e.Button == MouseButtons.Right) {
                // The "+" tile and the capture tile never raise Menu.
                if(l != null && l != CaptureTile && Menu != null) Menu(l, e.Location);
                return;
            }
            if(l == null) {
                if(NewLayout != null) NewLayout(this, e);
                return;
            }
            if(l == CaptureTile) {
                if(CaptureLayout != null) CaptureLayout(this, e);
                return;
            }
            // Locked layouts can't be applied or added. Their corner spot shows a badge rather
            // than a button.
            if(!ZoneLayouts.Usable(l)) {
                if(LockedPicked != null) LockedPicked(this, e);
                return;
            }
            // In WheelMode the button always removes. In the library it toggles membership, so the
            // same spot can add or remove.
            if(Button(h).Contains(e.Location) && (!WheelMode || items.Count > 1)) {
                // One-tile wheel has no button: removing its last tile would leave nothing
                if(WheelMode) RemoveFromWheel(l); else Toggle(l);
                return;
            }
            // A plain click on a usable chip makes it the screen's layout, then raises Changed.
            LayoutStore.Use(screen, l);
            Fire();
            base.OnMouseClick(e);
        }
        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            Ui.Smooth(g);
            bool portrait = ZoneLayouts.Portrait(screen);
            ZoneLayout current = LayoutStore.Layout(screen);
            // Null when the screen has no wheel of its own. It is used below to number library
            // chips by their wheel position.
            List<ZoneLayout> own = LayoutStore.OwnWheel(screen) ? LayoutStore.Wheel(screen) : null;
            using(Font nameF = Ui.F(12 * K, true), usageF = Ui.F(10 * K, true), hintF = Ui.F(12 * K, false)) {
                if(WheelMode && items.Count == 0) {
                    // The screen has no list of its own: the library in order
                    using(GraphicsPath outline = Ui.Round(new RectangleF(0.5f, 0.5f, Width - 1.5f, S(CH) - 1), 9 * K))
                    using(Pen dash = new Pen(Ui.CardEdge, 1.4f * K)) { dash.DashStyle = DashStyle.Dash; g.DrawPath(dash, outline); }
                    using(Font title = Ui.F(14 * K, true)) Ui.Draw(g, "Every layout, in library order", title, Ui.Text,
                        new Rectangle(0, S(20), Width, S(22)), TextFormatFlags.HorizontalCenter);
                    Ui.Draw(g, "Press + on a layout below to give this monitor a shorter list of its own.", hintF, Ui.Dim,
                        new Rectangle(0, S(46), Width, S(20)), TextFormatFlags.HorizontalCenter);
                    return;
                }
                for(int i = 0; i < items.Count; i++) {
                    Rectangle r = Chip(i);
                    ZoneLayout l = items[i];
                    RectangleF p = new RectangleF(r.X + 0.5f, r.Y + 0.5f, r.Width - 1, r.Height - 1);
                    // With a drag under way no chip shows hover, so hover colours and the corner
                    // button stay off.
                    bool hov = i == hot && !dragging;    // Holding still while some other tile is on the move
                    if(l == null || l == CaptureTile) {
                        using(GraphicsPath rr = Ui.Round(p, 9 * K))
                        using(SolidBrush fill = new SolidBrush(hov ? Ui.Hover : BackColor)) g.FillPath(fill, rr);
                        using(GraphicsPath rr = Ui.Round(p, 9 * K))
                        using(Pen edge = new Pen(hov ? Ui.Accent : Ui.CardEdge, 1.4f * K)) {
                            // Dashed rim is the "this one reaches beyond your layouts" mark: both chips on this strip lead somewhere else
                            edge.DashStyle = DashStyle.Dash;
                            g.DrawPath(edge, rr);
                        }
                        if(l == null) using(Font plus = Ui.F(28 * K, false))
                            Ui.Draw(g, "+", plus, Ui.Accent,
                                new Rectangle(r.X, r.Y + S(10), r.Width, S(36)), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                        else using(Font ic = Ui.Icon(22 * K))
                            Ui.Draw(g, "\uE722", ic, Ui.Accent,
                                new Rectangle(r.X, r.Y + S(10), r.Width, S(36)), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                        Ui.Draw(g, l == null ? "New layout" : "Capture windows", nameF, Ui.Accent,
                            new Rectangle(r.X + S(2), r.Bottom - S(30), r.Width - S(4), S(22)),
                            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                        continue;
                    }
                    // gone marks the chip being dragged; it is drawn faint in place until the
                    // drop.
                    bool locked = !ZoneLayouts.Usable(l), cur = l == current, gone = dragging && i == dragFrom;
                    // Wheel position shown as a number from 1. In the library it is -1 for layouts
                    // outside the own wheel, and those may show a badge instead.
                    int n = WheelMode ? i : own == null ? -1 : own.IndexOf(l);
                    using(GraphicsPath rr = Ui.Round(p, 9 * K))
                    using(SolidBrush fill = new SolidBrush(cur ? Ui.AccentSoft : hov ? Ui.Hover : Ui.Bg)) g.FillPath(fill, rr);
                    using(GraphicsPath rr = Ui.Round(p, 9 * K))
                    using(Pen edge = new Pen(cur ? Ui.Accent : Ui.CardEdge, cur ? 1.6f * K : 1f)) g.DrawPath(edge, rr);
                    Color ln = locked || gone ? Ui.Faint : cur ? Ui.AccentHi : Ui.Dim;
                    LayoutPreview.Draw(g, l, new RectangleF(r.X, r.Y + 13 * K, r.Width, 44 * K), portrait, ln, K);
                    Ui.Draw(g, l.Name, nameF, locked || gone ? Ui.Faint : cur ? Ui.AccentHi : Ui.Text,
                        new Rectangle(r.X + S(4), r.Bottom - S(28), r.Width - S(8), S(22)),
                        TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                    if(n >= 0) Ui.Draw(g, (n + 1).ToString(), usageF, WheelMode ? Ui.Faint : Ui.Accent,
                        new Rectangle(r.X + S(7), r.Y + S(3), S(20), S(14)), TextFormatFlags.Default);
                    else if(l.Custom) using(Font cf = Ui.F(9 * K, true)) Badge(g, "YOURS", cf,
                        new RectangleF(r.X + 5 * K, r.Y + 4 * K, 36 * K, 13 * K));
                    if(locked) Badge(g, "PRO", usageF, new RectangleF(r.Right - 36 * K, r.Y + 6 * K, 30 * K, 16 * K));
                    else if(hov && (!WheelMode || items.Count > 1)) {
                        // Minus for layouts already in the wheel, plus for the rest. In WheelMode
                        // every button removes and shows ×.
                        bool remove = WheelMode || n >= 0;
                        Rectangle b = Button(i);
                        using(SolidBrush pip = new SolidBrush(remove
                                ? (hotButton ? Ui.Press : Ui.Card) : (hotButton ? Ui.AccentHi : Ui.Accent)))
                            g.FillEllipse(pip, b);
                        using(Font sign = Ui.F(13 * K, true)) Ui.Draw(g, remove ? (WheelMode ? "×" : "−") : "+", sign,
                            remove ? Ui.Dim : Ui.OnAccent, b, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                    }
                }
                if(dragging && dropAt >= 0) {
                    // The insertion point, whichever end of a row it falls on
                    Rectangle r = dropAt < items.Count ? Chip(dropAt) : Chip(items.Count - 1);
                    float x = dropAt < items.Count ? r.X - S(Gap) / 2f - 1.5f * K : r.Right + S(Gap) / 2f - 1.5f * K;
                    using(GraphicsPath b = Ui.Round(new RectangleF(x, r.Y + 4 * K, 3 * K, r.Height - 8 * K), 1.5f * K))
                    using(SolidBrush d = new SolidBrush(Ui.Accent)) g.FillPath(d, b);
                }
            }
        }
        /// <summary>
        /// Pill-shaped label used for the custom and locked markers, with accent text centred on a
        /// card fill.
        /// </summary>
        void Badge(Graphics g, string text, Font f, RectangleF r) {
            using(GraphicsPath s = Ui.Round(r, 7 * K))
            using(SolidBrush fill = new SolidBrush(Ui.Card)) g.FillPath(fill, s);
            Ui.Draw(g, text, f, Ui.Accent, Rectangle.Round(r), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }
    // A miniature screen with the restored window's share of it (W by H) centred in it.
    class RestorePreview : UiControl {
        /// <summary>
        /// Fractions of the screen's width and height. For example, W = 0.6 leaves 0.2 of the
        /// area's width free on each side.
        /// </summary>
        public double W = Settings.DefaultRestoreW, H = Settings.DefaultRestoreH;
        public RestorePreview(float k) : base(k) {
            Size = new Size(S(150), S(92));
        }
        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            Ui.Smooth(g);
            // Inset by one pixel and shrunk by three, so the rounded outline stays inside the
            // control.
            RectangleF outer = new RectangleF(1, 1, Width - 3, Height - 3);
            using(GraphicsPath r = Ui.Round(outer, 6 * K))
            using(SolidBrush fill = new SolidBrush(Ui.Bg)) g.FillPath(fill, r);
            using(GraphicsPath r = Ui.Round(outer, 6 * K))
            using(Pen edge = new Pen(Ui.CardEdge)) g.DrawPath(edge, r);
            RectangleF area = RectangleF.Inflate(outer, -5 * K, -5 * K);
            RectangleF rest = new RectangleF(area.X + (float)((1 - W) / 2 * area.Width),
                area.Y + (float)((1 - H) / 2 * area.Height), (float)(W * area.Width), (float)(H * area.Height));
            using(GraphicsPath r = Ui.Round(rest, 4 * K))
            using(SolidBrush fill = new SolidBrush(Enabled ? Ui.AccentSoft : Ui.Hover)) g.FillPath(fill, r);
            using(GraphicsPath r = Ui.Round(rest, 4 * K))
            using(Pen edge = new Pen(Enabled ? Ui.Accent : Ui.Faint, 1.4f * K)) g.DrawPath(edge, r);
        }
    }
}

/*
 * Provides the dialog that builds or edits a zone layout for one monitor, plus a small picker that
 * draws every monitor with its current layout. The editor's tree starts as a single zone, as a
 * layout that is edited in place or copied, or as a captured arrangement of windows. Build wires
 * the top bar, the canvas and the bottom bar to that tree. Each canvas Editing event snapshots the
 * tree as a string for Undo. Save stores the layout through CustomLayouts and, when its
 * orientation matches the monitor, adds it to the wheel and applies it. MonitorMap recomputes its
 * hit boxes on every paint and raises SelectedChanged when a different monitor is clicked.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace ZalbeRio
{
    /// <summary>Make or edit a layout for one monitor.</summary>
    internal class LayoutEditor : UiWindow
    {
        private readonly Screen screen;
        /// <summary>
        /// Save reads this to choose between updating the stored layout by its Id and adding a new
        /// one.
        /// </summary>
        private readonly ZoneLayout editing; // non-null only when editing an existing layout
        /// <summary>
        /// Reset and Undo replace this object outright, so each of them hands the new tree to the
        /// canvas again.
        /// </summary>
        private SplitTree tree;
        private string name;
        /// <summary>
        /// The orientation the layout is saved with; it may differ from the monitor's own, which
        /// rotates the diagram and stops Save from applying the layout to this monitor.
        /// </summary>
        private bool portrait;
        /// <summary>
        /// The split direction for clicks on the canvas; it starts false and is not saved with the
        /// layout.
        /// </summary>
        private bool stacked;
        /// <summary>
        /// Set only by the capture constructor; when non-null the bottom bar shows it above the
        /// usage tip.
        /// </summary>
        private readonly string note;

        private SplitCanvas canvas;
        private UiButton undoBtn;
        private UiTextBox nameField;
        /// <summary>
        /// Tree snapshots as strings, oldest first; Push caps it at 100 entries.
        /// </summary>
        private readonly List<string> undo = new List<string>();

        /// <summary>The layout that was saved; null if the dialog was cancelled.</summary>
        public ZoneLayout Saved;

        /// <summary>
        /// With no source the tree is a single zone under the next free default name. A custom
        /// source contributes its Clone; a built-in one is converted from its zone variants, with a
        /// single zone when FromVariants returns null. Unless editExisting is set, the name gets "
        /// copy" through CustomLayouts.Clean and editing stays null, so Save adds a new layout.
        /// </summary>
        public LayoutEditor(Screen screen, ZoneLayout source, bool editExisting) : base(editExisting ? "Edit layout" : "New layout", 960, 640)
        {
            this.screen = screen;
            portrait = source != null ? source.Portrait : ZoneLayouts.Portrait(screen);
            if (source == null) { tree = SplitTree.Single(); name = NextName(); }
            else
            {
                tree = source.Custom ? source.Tree.Clone() : SplitTree.FromVariants(source.Zones) ?? SplitTree.Single();
                name = editExisting ? source.Name : CustomLayouts.Clean(source.Name + " copy");
            }
            editing = editExisting ? source : null;
            KeyPreview = true;
            ShowInTaskbar = false;
            MinimizeBox = false;
        }

        /// <summary>
        /// Used for captured arrangements: the tree is taken as given, orientation comes from the
        /// monitor, and editing stays null, so Save always adds a new layout.
        /// </summary>
        private LayoutEditor(Screen screen, SplitTree captured, string name, string note) : base("New layout from your windows", 960, 640)
        {
            this.screen = screen;
            this.note = note;
            this.name = name;
            portrait = ZoneLayouts.Portrait(screen);
            tree = captured;
            KeyPreview = true;
            ShowInTaskbar = false;
            MinimizeBox = false;
        }

        /// <summary>The Capture button: what is on the monitor right now, editable and nameable before it is saved. Returns false if there was nothing to catch.</summary>
        public static bool CaptureAndEdit(Screen s, IWin32Window owner, Action<string> say)
        {
            // Capture.Of returns null when there is nothing to capture; otherwise note describes
            // the capture and is shown in the bottom bar. With no owner the dialog goes in the
            // taskbar and on top so it is not hidden behind other windows. The result is true only
            // when Save closed it with OK.
            string note;
            SplitTree t = ZalbeRio.Capture.Of(s, out note);
            if (t == null) { say("No app windows to capture on that monitor. Arrange some there first."); return false; }
            Log.Write("capture: " + s.DeviceName + " " + note + " -> " + t);
            using (var form = new LayoutEditor(s, t, ZalbeRio.Capture.NextName(), note))
            {
                if (owner == null) { form.ShowInTaskbar = true; form.TopMost = true; }
                return form.ShowDialog(owner) == DialogResult.OK;
            }
        }

        /// <summary>
        /// Tries "My layout", then "My layout 2", "My layout 3" and so on; with the first two taken
        /// it returns "My layout 3".
        /// </summary>
        private static string NextName()
        {
            var taken = new HashSet<string>(CustomLayouts.All.Select(l => l.Name));
            for (int i = 1; ; i++)
            {
                string n = i == 1 ? "My layout" : "My layout " + i;
                if (!taken.Contains(n)) return n;
            }
        }

        private Size Pixels
        {
            get
            {
                // Example: a 1920x1040 working area on a landscape monitor with Portrait chosen
                // gives 1040x1920.
                Rectangle w = screen.WorkingArea;
                // the diagram follows the Portrait toggle, not the monitor - a portrait layout on a
                // landscape screen draws rotated so its first zone is still at the top
                return portrait == ZoneLayouts.Portrait(screen) ? w.Size : new Size(w.Height, w.Width);
            }
        }

        /// <summary>
        /// Controls are placed right to left from Reset: Undo sits left of Reset, the split toggle
        /// left of Undo, and its label 92 scaled pixels left of that. The top bar handlers use
        /// canvas, which is assigned further down but before any click can arrive.
        /// </summary>
        protected override void Build()
        {
            // the top bar: name, orientation, reset
            var top = new Panel { Bounds = new Rectangle(0, 0, ClientSize.Width, S(64)), BackColor = Ui.Side };
            top.Paint += delegate(object o, PaintEventArgs e) { using (var pen = new Pen(Ui.CardEdge)) e.Graphics.DrawLine(pen, 0, top.Height - 1, top.Width, top.Height - 1); };
            Controls.Add(top);

            var nameBox = new UiTextBox(K, S(230)) { Location = new Point(S(20), S(14)), BackColor = Ui.Side };
            nameBox.Box.Text = name;
            nameBox.Box.MaxLength = 40;       // layout names stay menu-sized
            nameBox.Box.BackColor = Ui.Bg;
            nameBox.Box.TextChanged += delegate { name = nameBox.Box.Text; };
            nameBox.Box.AccessibleName = "Layout name";
            top.Controls.Add(nameBox);

            var orient = new Segmented(K, new[] { "Landscape", "Portrait" }) { Selected = portrait ? 1 : 0, BackColor = Ui.Side };
            orient.Location = new Point(nameBox.Right + S(12), S(14));
            // Only the diagram's proportions change here; the tree itself is untouched and no undo
            // entry is pushed.
            orient.Changed += delegate { portrait = orient.Selected == 1; canvas.Pixels = Pixels; canvas.Invalidate(); };
            top.Controls.Add(orient);

            var reset = new UiButton(K, "Reset", ButtonKind.Secondary) { BackColor = Ui.Side };
            reset.Location = new Point(top.Width - S(20) - reset.Width, S(15));
            // Resetting a tree that is already a single zone returns early, so no empty undo step
            // is pushed.
            reset.Click += delegate { if (tree.Count == 1) return; Push(); tree = SplitTree.Single(); canvas.Tree = tree; canvas.Invalidate(); };
            top.Controls.Add(reset);

            undoBtn = new UiButton(K, "Undo", ButtonKind.Secondary) { BackColor = Ui.Side, Enabled = undo.Count > 0 };
            undoBtn.Location = new Point(reset.Left - S(8) - undoBtn.Width, S(15));
            undoBtn.Click += delegate { Undo(); };
            top.Controls.Add(undoBtn);

            // split direction
            var split = new Segmented(K, new[] { "Side by side", "Stacked" }) { Selected = stacked ? 1 : 0, BackColor = Ui.Side };
            split.Location = new Point(undoBtn.Left - S(16) - split.Width, S(14));
            split.Changed += delegate { stacked = split.Selected == 1; canvas.Stacked = stacked; canvas.Invalidate(); };
            top.Controls.Add(split);
            top.Controls.Add(new UiLabel("Click splits", Ui.F(13 * K, true), Ui.Dim, Ui.Side) { Location = new Point(split.Left - S(92), S(24)) });

            // the thing itself
            canvas = new SplitCanvas(K) { Tree = tree, Pixels = Pixels, Stacked = stacked, BackColor = Ui.Bg, Bounds = new Rectangle(S(20), top.Bottom + S(16), ClientSize.Width - S(40), ClientSize.Height - top.Bottom - S(16) - S(80)) };
            // Each edit on the canvas snapshots the current tree first, which is the state Undo
            // brings back.
            canvas.Editing += delegate { Push(); };
            Controls.Add(canvas);

            // bottom: how to use it, save and cancel
            var bottom = new Panel { Bounds = new Rectangle(0, ClientSize.Height - S(64), ClientSize.Width, S(64)), BackColor = Ui.Side };
            bottom.Paint += delegate(object o, PaintEventArgs e) { using (var pen = new Pen(Ui.CardEdge)) e.Graphics.DrawLine(pen, 0, 0, bottom.Width, 0); };
            Controls.Add(bottom);

            var save = new UiButton(K, "Save", ButtonKind.Primary) { BackColor = Ui.Side };
            save.Location = new Point(bottom.Width - S(20) - save.Width, S(15));
            save.Click += delegate { Save(); };
            bottom.Controls.Add(save);

            var cancel = new UiButton(K, "Cancel", ButtonKind.Secondary) { BackColor = Ui.Side };
            cancel.Location = new Point(save.Left - S(8) - cancel.Width, S(15));
            cancel.Click += delegate { Close(); };
            bottom.Controls.Add(cancel);

            const string dot = "  ·  ";
            var tip = new UiLabel("Click a zone to split it (Shift: the other way)" + dot + "drag a divider to resize (Alt: no snapping)" + dot + "right-click a zone to delete it" + dot + "Ctrl+Z undoes", Ui.F(12 * K, false), Ui.Faint, Ui.Side).Wrap(cancel.Left - S(40));
            if (note != null)
            {
                var said = new UiLabel(note + ". Adjust it if you like, then Save.", Ui.F(12.5f * K, true), Ui.AccentHi, Ui.Side).Wrap(cancel.Left - S(40));
                // Centres the two labels and their 2-pixel gap in the bar: with a 64-high bar, a
                // 20-high note and an 18-high tip, y = (64 − 20 − 18 − 2) / 2 = 12.
                int y = (bottom.Height - said.Height - tip.Height - S(2)) / 2;
                said.Location = new Point(S(20), y);
                tip.Location = new Point(S(20), said.Bottom + S(2));
                bottom.Controls.Add(said);
            }
            else tip.Location = new Point(S(20), (bottom.Height - tip.Height) / 2);
            bottom.Controls.Add(tip);

            nameField = nameBox;
            CancelButton = null; // Esc is handled in OnKeyDown
        }

        protected override void OnShown(EventArgs e)
        {
            // The caret goes to the end of the name while the canvas takes focus, so arrows and
            // clicks go to the diagram first.
            base.OnShown(e);
            // caret at the end - the place you would type the rest of a default name
            nameField.Box.SelectionStart = nameField.Box.TextLength;
            nameField.Box.SelectionLength = 0;
            canvas.Focus();
        }

        private void Push()
        {
            // The tree is stored as its string form and rebuilt by SplitTree.Parse on Undo. At the
            // 101st entry the oldest is dropped, leaving at most 100 steps.
            undo.Add(tree.ToString());
            if (undo.Count > 100) undo.RemoveAt(0);
            // The null check lets Push run even before Build has created the button.
            if (undoBtn != null) undoBtn.Enabled = true;
        }

        private void Undo()
        {
            if (undo.Count == 0) return;
            // If Parse returns null the current tree stays, but the entry is still removed so the
            // next Undo moves past it.
            tree = SplitTree.Parse(undo[undo.Count - 1]) ?? tree;
            undo.RemoveAt(undo.Count - 1);
            canvas.Tree = tree;
            canvas.Invalidate();
            undoBtn.Enabled = undo.Count > 0;
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // KeyPreview routes this to the form even while the name box has focus, and the key is
            // marked handled and suppressed so it goes no further.
            if (e.KeyCode == Keys.Z && e.Control) { Undo(); e.Handled = true; e.SuppressKeyPress = true; return; }
            // Closing without a DialogResult leaves Saved null and makes ShowDialog report a
            // cancel.
            if (e.KeyCode == Keys.Escape) { Close(); return; }
            if (e.KeyCode == Keys.ShiftKey && canvas != null) canvas.Invalidate(); // the hint names the modifier live
            base.OnKeyDown(e);
        }

        protected override void OnKeyUp(KeyEventArgs e)
        {
            // Releasing Shift repaints too, so the split hint returns to its plain direction.
            if (e.KeyCode == Keys.ShiftKey && canvas != null) canvas.Invalidate();
            base.OnKeyUp(e);
        }

        private void Save()
        {
            // Update keeps the original Id and takes the new name, orientation and tree.
            Saved = editing != null
                ? CustomLayouts.Update(editing.Id, name, portrait, tree)
                : CustomLayouts.Add(name, portrait, tree);
            // what you build is what you snap to: if this monitor already has a wheel, the new preset
            // joins it and the wheel turns to it; otherwise it is just chosen outright
            if (portrait == ZoneLayouts.Portrait(screen))
            {
                if (LayoutStore.OwnWheel(screen))
                {
                    var ids = LayoutStore.Wheel(screen).Select(l => l.Id).ToList();
                    // The Id is added only when absent, so saving an edited layout twice does not
                    // duplicate it in the wheel.
                    if (!ids.Contains(Saved.Id)) { ids.Add(Saved.Id); LayoutStore.SetShownWheel(screen, ids); }
                }
                // When the orientations differ, the layout is saved but not applied to this
                // monitor.
                LayoutStore.Use(screen, Saved);
            }
            DialogResult = DialogResult.OK;
            Close();
        }

        internal static LayoutEditor CreateOffscreenCaptured(Screen s, SplitTree t, string note)
        {
            // Shown modelessly at −30000,−30000 so it is built and painted out of sight; the
            // caller receives the open form and must close it.
            var form = new LayoutEditor(s, t, "Captured", note) { Location = new Point(-30000, -30000) };
            form.Show();
            return form;
        }

        internal static LayoutEditor CreateOffscreen(Screen s, ZoneLayout source, double hx, double hy)
        {
            // Only custom sources are edited in place; a built-in one opens as a copy. ShowHover
            // comes after Show because canvas is assigned only in Build.
            var form = new LayoutEditor(s, source, source != null && source.Custom) { Location = new Point(-30000, -30000) };
            form.Show();
            form.canvas.ShowHover(hx, hy);
            return form;
        }
    }

    /// <summary>Small depictions of monitors, for picking the one a layout applies to: arrangement and
    /// size in pixels, the main one marked and numbered 1-2-3 by position.</summary>
    internal class MonitorMap : UiControl
    {
        public event EventHandler SelectedChanged;
        /// <summary>
        /// Starts at the primary screen; all comparisons with it use DeviceName.
        /// </summary>
        public Screen Selected;

        // hot is the one under the pointer
        private string hot;
        /// <summary>
        /// Keyed by DeviceName and rebuilt on every paint, so mouse handlers hit-test against the
        /// last painted geometry and find nothing before the first paint.
        /// </summary>
        private readonly Dictionary<string, RectangleF> boxes = new Dictionary<string, RectangleF>();

        public MonitorMap(float k) : base(k)
        {
            // this whole widget is the target
            Cursor = Cursors.Hand;
            Selected = Screen.PrimaryScreen;
        }

        /// <summary>
        /// Fits the bounding box of all monitors into the control at one scale with a padded
        /// margin, centres it, then insets each box by gap. Example: two 1920x1080 monitors side by
        /// side in a 400x200 control with K = 1 span 3840x1080, so scale = min(372/3840, 172/1080)
        /// ≈ 0.0969, ox = 14, oy ≈ 47.7.
        /// </summary>
        private void PlaceBoxes()
        {
            boxes.Clear();
            Screen[] all = Screen.AllScreens;
            int x0 = all.Min(s => s.Bounds.Left), y0 = all.Min(s => s.Bounds.Top);
            int x1 = all.Max(s => s.Bounds.Right), y1 = all.Max(s => s.Bounds.Bottom);
            float pad = 14 * K, label = 0;
            float scale = Math.Min((Width - 2 * pad) / (x1 - x0), (Height - 2 * pad - label) / (y1 - y0));
            float ox = (Width - (x1 - x0) * scale) / 2, oy = (Height - label - (y1 - y0) * scale) / 2;
            float gap = 3 * K; // keep adjacent monitors visibly separate
            foreach (Screen s in all)
                boxes[s.DeviceName] = new RectangleF(
                    ox + (s.Bounds.Left - x0) * scale + gap, oy + (s.Bounds.Top - y0) * scale + gap,
                    s.Bounds.Width * scale - 2 * gap, s.Bounds.Height * scale - 2 * gap);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            string next = null;
            // If boxes overlapped the last match would win; the gap inset keeps adjacent monitors
            // apart.
            foreach (var kv in boxes) if (kv.Value.Contains(e.Location)) next = kv.Key;
            // Repaints only when the monitor under the pointer changes.
            if (next != hot) { hot = next; Invalidate(); }
            base.OnMouseMove(e);
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            // Clicking the already selected monitor does nothing, so SelectedChanged fires only on
            // a real change.
            foreach (Screen s in Screen.AllScreens)
                if (boxes.ContainsKey(s.DeviceName) && boxes[s.DeviceName].Contains(e.Location) && s.DeviceName != Selected.DeviceName)
                {
                    Selected = s; Invalidate();
                    if (SelectedChanged != null) SelectedChanged(this, e);
                }
            base.OnMouseClick(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            Ui.Smooth(g);
            PlaceBoxes();
            int n = 1;
            // number by position, left to right then top to bottom
            foreach (Screen s in Screen.AllScreens.OrderBy(x => x.Bounds.Left).ThenBy(x => x.Bounds.Top))
            {
                RectangleF r = boxes[s.DeviceName];
                bool sel = s.DeviceName == Selected.DeviceName;
                bool hovered = s.DeviceName == hot;
                using (GraphicsPath path = Ui.Round(r, 8 * K))
                using (var fill = new SolidBrush(sel ? Ui.Mix(Ui.Bg, Ui.AccentSoft, 0.85f) : hovered ? Ui.Hover : Ui.Bg))
                { g.FillPath(fill, path); }
                using (GraphicsPath path = Ui.Round(r, 8 * K))
                using (var border = new Pen(sel ? Ui.Accent : Ui.CardEdge, sel ? 2 * K : 1))
                { g.DrawPath(border, path); }
                // the monitor's current layout
                ZoneLayout lay = LayoutStore.Layout(s);
                RectangleF inner = RectangleF.Inflate(r, -6 * K, -6 * K);
                using (var zone = new Pen(sel ? Ui.Accent : Ui.Faint, 1.3f * K))
                    foreach (Variant v in lay.Zones)
                        if (v.W == 0) g.DrawRectangle(zone, inner.X, inner.Y, inner.Width, inner.Height);
                        else g.DrawRectangle(zone, inner.X + (float)(v.X * inner.Width), inner.Y + (float)(v.Y * inner.Height),
                            (float)(v.W * inner.Width), (float)(v.H * inner.Height));
                // number and "main" share a badge at the centre
                string label = (n++).ToString() + (s.Primary ? "  main" : "");
                using (Font f = Ui.F(12 * K, true))
                {
                    Size sz = TextRenderer.MeasureText(label, f);
                    // The badge pads the text by 8K each side and 3K top and bottom, and its
                    // corner radius of half its height makes it a pill.
                    RectangleF bounds = new RectangleF(r.X + r.Width / 2 - sz.Width / 2 - 8 * K, r.Y + r.Height / 2 - sz.Height / 2 - 3 * K,
                        sz.Width + 16 * K, sz.Height + 6 * K);
                    using (GraphicsPath path = Ui.Round(bounds, bounds.Height / 2))
                    using (var fill = new SolidBrush(sel ? Ui.Accent : Ui.Card))
                    { g.FillPath(fill, path); }
                    Ui.Draw(g, label, f, sel ? Ui.OnAccent : Ui.Dim, Rectangle.Round(bounds), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                }
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ZalbeRio
{
    // The base of the painted controls: the scale K, S(v) for scaled sizes, and whether the pointer is over it.
    internal class UiControl : Control
    {
        public readonly float K;
        protected bool hover;

        public UiControl(float k)
        {
            K = k;
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            SetStyle(ControlStyles.StandardDoubleClick, false);   // a quick second click is a click too
        }

        protected int S(float v) { return (int)Math.Round(v * K); }

        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }

        protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }
    }

    // Text sized to itself; wrapped at Wrap's width or MaximumSize's, whichever is narrower.
    internal class UiLabel : Control
    {
        private int wrap;

        public UiLabel(string text, Font font, Color color, Color back)
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            SetStyle(ControlStyles.Selectable, false);
            TabStop = false;
            Font = font;
            ForeColor = color;
            BackColor = back;
            Text = text;
            Reflow();
        }

        public UiLabel Wrap(int width)
        {
            wrap = width;
            Reflow();
            return this;
        }

        public override Size MaximumSize
        {
            get { return base.MaximumSize; }
            set { base.MaximumSize = value; Reflow(); }
        }

        private int WrapWidth
        {
            get { return MaximumSize.Width > 0 && (wrap == 0 || MaximumSize.Width < wrap) ? MaximumSize.Width : wrap; }
        }

        private TextFormatFlags Flags
        {
            get { return TextFormatFlags.NoPrefix | (WrapWidth > 0 ? TextFormatFlags.WordBreak : 0); }
        }

        // Measures the text again (also done on every change of Text or Font).
        public void Reflow()
        {
            int w = WrapWidth;
            // an empty label still takes a line, as the labels placed under it expect
            Size sz = TextRenderer.MeasureText(Text.Length > 0 ? Text : " ", Font, new Size(w > 0 ? w : int.MaxValue, int.MaxValue), Flags);
            // a wrapped label keeps the whole width, so drawing breaks the lines where measuring did;
            // two pixels more keep the last line's descenders where a measure comes out tight
            Size = new Size(w > 0 ? w : Text.Length > 0 ? sz.Width : 0, sz.Height + 2);
        }

        protected override void OnTextChanged(EventArgs e) { Reflow(); Invalidate(); base.OnTextChanged(e); }

        protected override void OnFontChanged(EventArgs e) { Reflow(); base.OnFontChanged(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(BackColor);
            Ui.Draw(e.Graphics, Text, Font, ForeColor, ClientRectangle, Flags);
        }
    }

    // A rounded button: Primary is filled with the accent, Secondary is a card with an edge, Ghost is text only.
    internal class UiButton : UiControl
    {
        private readonly ButtonKind kind;
        private bool down;

        public UiButton(float k, string text, ButtonKind kind) : base(k)
        {
            this.kind = kind;
            Text = text;
            Font = Ui.F(13.5f * k, true);
            Cursor = Cursors.Hand;
            AccessibleName = text;
            AccessibleRole = AccessibleRole.PushButton;
            Size = new Size(Measure(), S(34));
        }

        // The width the text wants, with the padding.
        public int Measure()
        {
            return TextRenderer.MeasureText(Text, Font, Size.Empty, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix).Width
                + S(kind == ButtonKind.Ghost ? 24 : 36);
        }

        protected override void OnMouseDown(MouseEventArgs e) { down = e.Button == MouseButtons.Left; Invalidate(); base.OnMouseDown(e); }

        protected override void OnMouseUp(MouseEventArgs e) { down = false; Invalidate(); base.OnMouseUp(e); }

        protected override void OnEnabledChanged(EventArgs e) { hover = down = false; Invalidate(); base.OnEnabledChanged(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            Ui.Smooth(g);
            Color fill = Color.Empty, edge = Color.Empty, text;
            if (kind == ButtonKind.Primary)
            {
                fill = !Enabled ? Ui.Mix(BackColor, Ui.Accent, 0.35f)
                     : down ? Ui.Mix(Ui.Accent, Color.Black, 0.15f) : hover ? Ui.Mix(Ui.Accent, Color.White, 0.12f) : Ui.Accent;
                text = Enabled ? Ui.OnAccent : Ui.Mix(BackColor, Ui.OnAccent, 0.45f);
            }
            else if (kind == ButtonKind.Secondary)
            {
                fill = !Enabled ? Ui.Card : down ? Ui.Press : hover ? Ui.Hover : Ui.Card;
                edge = Ui.CardEdge;
                text = Enabled ? Ui.Text : Ui.Faint;
            }
            else
            {
                if (Enabled && (hover || down)) fill = down ? Ui.Press : Ui.Hover;
                text = !Enabled ? Ui.Faint : hover ? Ui.AccentHi : Ui.Accent;
            }
            RectangleF r = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            if (!fill.IsEmpty)
                using (GraphicsPath p = Ui.Round(r, 8 * K))
                using (SolidBrush b = new SolidBrush(fill)) g.FillPath(b, p);
            if (!edge.IsEmpty)
                using (GraphicsPath p = Ui.Round(r, 8 * K))
                using (Pen pen = new Pen(edge)) g.DrawPath(pen, p);
            Ui.Draw(g, Text, Font, text, ClientRectangle, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter |
                TextFormatFlags.SingleLine | TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
        }
    }

    // The rounded card the pages stack; its children sit on BackColor (the card colour).
    internal class CardPanel : DoubleBufferedPanel
    {
        private readonly float k;

        public CardPanel(float k)
        {
            this.k = k;
            BackColor = Ui.Card;
            SetStyle(ControlStyles.ResizeRedraw, true);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Parent != null ? Parent.BackColor : Ui.Bg);
            Ui.Smooth(g);
            using (GraphicsPath p = Ui.Round(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), 12 * k))
            using (SolidBrush b = new SolidBrush(BackColor))
            using (Pen pen = new Pen(Ui.CardEdge))
            {
                g.FillPath(b, p);
                g.DrawPath(pen, p);
            }
            base.OnPaint(e);
        }
    }

    // The trigger as keycaps ("Ctrl" + "Alt"); while listening, Placeholder in a dashed box instead.
    internal class KeyCaps : UiControl
    {
        public string[] Caps = new string[0];
        public string Placeholder = "";
        private bool listening;

        public KeyCaps(float k) : base(k)
        {
            Height = S(52);
        }

        public void SetListening(bool on)
        {
            listening = on;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            Ui.Smooth(g);
            float h = Math.Min(Height - 6 * K, 44 * K), top = (Height - h) / 2;
            if (listening)
            {
                RectangleF r = new RectangleF(1, top, Width - 3, h);
                using (GraphicsPath p = Ui.Round(r, 8 * K))
                using (SolidBrush b = new SolidBrush(Ui.AccentSoft))
                using (Pen pen = new Pen(Ui.Accent, 1.4f * K) { DashStyle = DashStyle.Dash })
                {
                    g.FillPath(b, p);
                    g.DrawPath(pen, p);
                }
                using (Font f = Ui.F(15 * K, true))
                    Ui.Draw(g, Placeholder, f, Ui.AccentHi, Rectangle.Round(RectangleF.Inflate(r, -16 * K, 0)),
                        TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
                return;
            }
            const TextFormatFlags center = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter |
                TextFormatFlags.SingleLine | TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix;
            float x = 1;
            using (Font f = Ui.F(16 * K, true))
            using (Font plus = Ui.F(18 * K))
                for (int i = 0; i < Caps.Length; i++)
                {
                    if (i > 0)
                    {
                        Ui.Draw(g, "+", plus, Ui.Dim, Rectangle.Round(new RectangleF(x, top, 28 * K, h)), center);
                        x += 28 * K;
                    }
                    float w = TextRenderer.MeasureText(Caps[i], f, Size.Empty, TextFormatFlags.NoPadding).Width + 36 * K;
                    RectangleF cap = new RectangleF(x, top, w, h - 1);
                    RectangleF face = new RectangleF(x, top, w, h - 4 * K);
                    // a darker lip under the face makes it a key
                    using (GraphicsPath p = Ui.Round(cap, 8 * K))
                    using (SolidBrush b = new SolidBrush(Ui.Mix(Ui.Press, Color.Black, 0.4f))) g.FillPath(b, p);
                    using (GraphicsPath p = Ui.Round(face, 8 * K))
                    using (SolidBrush b = new SolidBrush(Ui.Press))
                    using (Pen pen = new Pen(Ui.Mix(Ui.Press, Color.White, 0.12f)))
                    {
                        g.FillPath(b, p);
                        g.DrawPath(pen, p);
                    }
                    Ui.Draw(g, Caps[i], f, Ui.Text, Rectangle.Round(face), center);
                    x += w;
                }
        }
    }

    // A row of choices, one selected; Disabled ones can't be picked. Sizes its width from the items.
    internal class Segmented : UiControl
    {
        public readonly HashSet<int> Disabled = new HashSet<int>();
        public event EventHandler Changed;
        private readonly string[] items;
        private readonly int[] edges;
        private int selected, hot = -1;

        public Segmented(float k, string[] items) : base(k)
        {
            this.items = items;
            Font = Ui.F(13 * k, true);
            Cursor = Cursors.Hand;
            edges = new int[items.Length + 1];
            int x = S(3);
            for (int i = 0; i < items.Length; i++)
            {
                edges[i] = x;
                x += TextRenderer.MeasureText(items[i], Font, Size.Empty, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix).Width + S(28);
            }
            edges[items.Length] = x;
            Size = new Size(x + S(3), S(36));
        }

        public int Selected
        {
            get { return selected; }
            set { selected = value; Invalidate(); }
        }

        private Rectangle Seg(int i) { return new Rectangle(edges[i], S(3), edges[i + 1] - edges[i], Height - S(6)); }

        private int At(Point p)
        {
            for (int i = 0; i < items.Length; i++) if (Seg(i).Contains(p)) return i;
            return -1;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            int h = At(e.Location);
            if (h != hot) { hot = h; Invalidate(); }
            base.OnMouseMove(e);
        }

        protected override void OnMouseLeave(EventArgs e) { hot = -1; base.OnMouseLeave(e); }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            int i = At(e.Location);
            if (e.Button == MouseButtons.Left && i >= 0 && i != selected && !Disabled.Contains(i))
            {
                Selected = i;
                if (Changed != null) Changed(this, e);
            }
            base.OnMouseClick(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            Ui.Smooth(g);
            RectangleF all = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            using (GraphicsPath p = Ui.Round(all, 9 * K))
            using (SolidBrush b = new SolidBrush(Ui.Mix(BackColor, Color.Black, 0.3f)))
            using (Pen pen = new Pen(Ui.CardEdge))
            {
                g.FillPath(b, p);
                g.DrawPath(pen, p);
            }
            for (int i = 0; i < items.Length; i++)
            {
                Rectangle r = Seg(i);
                bool off = Disabled.Contains(i), sel = i == selected;
                if (sel || (i == hot && !off))
                    using (GraphicsPath p = Ui.Round(r, 7 * K))
                    using (SolidBrush b = new SolidBrush(sel ? Ui.Accent : Ui.Hover)) g.FillPath(b, p);
                Ui.Draw(g, items[i], Font, sel ? Ui.OnAccent : off ? Ui.Faint : i == hot ? Ui.Text : Ui.Dim, r,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine |
                    TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);
            }
        }
    }

    // An on/off switch; a click flips it and raises Changed.
    internal class Toggle : UiControl
    {
        public event EventHandler Changed;
        private bool on;

        public Toggle(float k, bool on) : base(k)
        {
            this.on = on;
            Cursor = Cursors.Hand;
            AccessibleRole = AccessibleRole.CheckButton;
            Size = new Size(S(44), S(24));
        }

        public bool On
        {
            get { return on; }
            set { on = value; Invalidate(); }
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                On = !on;
                if (Changed != null) Changed(this, e);
            }
            base.OnMouseClick(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            Ui.Smooth(g);
            RectangleF r = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            Color track = on ? (hover ? Ui.Mix(Ui.Accent, Color.White, 0.12f) : Ui.Accent) : (hover ? Ui.Mix(Ui.Press, Color.White, 0.08f) : Ui.Press);
            Color knob = on ? Ui.OnAccent : Ui.Dim;
            if (!Enabled) { track = Ui.Mix(BackColor, track, 0.45f); knob = Ui.Mix(BackColor, knob, 0.45f); }
            using (GraphicsPath p = Ui.Round(r, r.Height / 2))
            using (SolidBrush b = new SolidBrush(track)) g.FillPath(b, p);
            float d = r.Height - 6 * K;
            using (SolidBrush b = new SolidBrush(knob))
                g.FillEllipse(b, on ? r.Right - 3 * K - d : r.X + 3 * K, r.Y + 3 * K, d, d);
        }
    }

    // A horizontal slider from min to max: Changed while dragging, Committed on release; Format shows the value at the right.
    internal class Slider : UiControl
    {
        public Func<int, string> Format;
        public event EventHandler Changed, Committed;
        private readonly int min, max;
        private int value;
        private bool dragging;

        public Slider(float k, int min, int max, int value) : base(k)
        {
            this.min = min;
            this.max = max;
            Value = value;
            Cursor = Cursors.Hand;
            Size = new Size(S(300), S(28));
        }

        public int Value
        {
            get { return value; }
            set { this.value = Math.Max(min, Math.Min(max, value)); Invalidate(); }
        }

        // The track's ends; the value's text takes the room at the right.
        private float X0 { get { return 9 * K; } }
        private float X1 { get { return Width - 9 * K - (Format != null ? 56 * K : 0); } }

        private void Follow(int x)
        {
            int v = min + (int)Math.Round((x - X0) / Math.Max(1, X1 - X0) * (max - min));
            v = Math.Max(min, Math.Min(max, v));
            if (v == value) return;
            Value = v;
            if (Changed != null) Changed(this, EventArgs.Empty);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left) { dragging = true; Follow(e.X); }
            base.OnMouseDown(e);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (dragging) Follow(e.X);
            base.OnMouseMove(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            if (dragging)
            {
                dragging = false;
                Invalidate();
                if (Committed != null) Committed(this, EventArgs.Empty);
            }
            base.OnMouseUp(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            Ui.Smooth(g);
            float cy = Height / 2f, x = X0 + (X1 - X0) * (value - min) / Math.Max(1, max - min);
            Color fill = Enabled ? Ui.Accent : Ui.Faint;
            using (GraphicsPath p = Ui.Round(new RectangleF(X0, cy - 2 * K, X1 - X0, 4 * K), 2 * K))
            using (SolidBrush b = new SolidBrush(Ui.Press)) g.FillPath(b, p);
            using (GraphicsPath p = Ui.Round(new RectangleF(X0, cy - 2 * K, x - X0, 4 * K), 2 * K))
            using (SolidBrush b = new SolidBrush(fill)) g.FillPath(b, p);
            float r = (hover || dragging) && Enabled ? 9 * K : 8 * K;
            using (SolidBrush b = new SolidBrush(Enabled ? Ui.Text : Ui.Faint))
                g.FillEllipse(b, x - r, cy - r, 2 * r, 2 * r);
            using (Pen pen = new Pen(fill, 2 * K))
                g.DrawEllipse(pen, x - r, cy - r, 2 * r, 2 * r);
            if (Format != null)
                using (Font f = Ui.F(13.5f * K, true))
                    Ui.Draw(g, Format(value), f, Enabled ? Ui.Text : Ui.Faint,
                        new Rectangle((int)X1 + S(9), 0, Width - (int)X1 - S(9), Height),
                        TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
        }
    }

    // A text field: the TextBox Box inside a rounded, bordered box lit while it has the focus.
    internal class UiTextBox : UiControl
    {
        public readonly TextBox Box;

        public UiTextBox(float k, int width) : base(k)
        {
            Size = new Size(width, S(36));
            Cursor = Cursors.IBeam;
            Box = new TextBox
            {
                BorderStyle = BorderStyle.None,
                BackColor = Ui.Bg,
                ForeColor = Ui.Text,
                Font = Ui.F(14 * k)
            };
            Box.Bounds = new Rectangle(S(12), (Height - Box.Height) / 2, width - S(24), Box.Height);
            Box.GotFocus += delegate { Invalidate(); };
            Box.LostFocus += delegate { Invalidate(); };
            Box.BackColorChanged += delegate { Invalidate(); };
            Controls.Add(Box);
        }

        protected override void OnClick(EventArgs e) { Box.Focus(); base.OnClick(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            Ui.Smooth(g);
            bool lit = Box.Focused;
            using (GraphicsPath p = Ui.Round(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), 8 * K))
            using (SolidBrush b = new SolidBrush(Box.BackColor))
            using (Pen pen = new Pen(lit ? Ui.Accent : hover ? Ui.Faint : Ui.CardEdge, lit ? 1.4f * K : 1f))
            {
                g.FillPath(b, p);
                g.DrawPath(pen, p);
            }
        }
    }
}

/*
 * Provides a fixed-size form whose client size is a base size times the scale `K`, and whose
 * children are all recreated through the `Build` override. `Rebuild` disposes every existing child
 * and calls `Build`; it runs once the handle exists, on a size change and on a DPI change, so
 * subclasses create their controls in `Build`, not in the constructor. `UiConfirm` uses this for a
 * modal dialog whose `Ask` returns true only when the confirm button was pressed.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ZalbeRio
{
    // Card window in the dark theme with the application icon.
    // The scale is taken from the cursor's monitor before the window opens,
    // corrected once the handle exists, and followed on DPI changes.
    internal class UiWindow : Form
    {
        private const int WM_DPICHANGED = 0x02E0;

        protected float K;
        /// <summary>
        /// `baseSize` is the unscaled client size; `builtFor` is the client size of the last
        /// `Build`; `rebuildQueued` allows only one pending rebuild.
        /// </summary>
        private readonly Size baseSize;
        private Size builtFor;
        private bool rebuildQueued;

        public UiWindow(string title, int w, int h)
        {
            Text = title;
            BackColor = Ui.Bg;
            ForeColor = Ui.Text;
            AutoScaleMode = AutoScaleMode.None; // size the window exactly ourselves
            StartPosition = FormStartPosition.Manual;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            baseSize = new Size(w, h);

            Point at = Cursor.Position;
            K = Ui.ScaleAt(at);
            // Example: 440x190 at K=1.5 gives a 660x285 client area.
            ClientSize = new Size((int)(w * K), (int)(h * K));
            Rectangle area = Screen.FromPoint(at).WorkingArea;
            Location = new Point(area.Left + (area.Width - Width) / 2,
                                 area.Top + (area.Height - Height) / 2);
            try { Icon = AppIcon.Get(32); } catch { }
            DoubleBuffered = true;
        }

        /// <summary>
        /// `S` scales and rounds a layout value: S(24) at K=1.25 is 30.
        /// </summary>
        protected int S(float v) { return (int)Math.Round(v * K); }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Ui.DarkTitle(Handle, Ui.Bg);
            // Correct the scale to the monitor the window actually landed on.
            float scale = Native.GetDpiForWindow(Handle) / 96f;
            // A zero result is ignored, and differences within 0.01 keep the size already set.
            if (scale > 0 && Math.Abs(scale - K) > 0.01f)
            {
                K = scale;
                ClientSize = new Size(S(baseSize.Width), S(baseSize.Height));
            }
            // First `Build` happens here, since the constructor does not call it.
            Rebuild();
        }

        protected virtual void Build() { }

        protected void Rebuild()
        {
            rebuildQueued = false;
            builtFor = ClientSize;
            SuspendLayout();
            var was = new System.Collections.Generic.List<Control>();
            // The children are copied out first so each can be disposed after `Controls` is
            // cleared.
            foreach (Control c in Controls) was.Add(c);
            Controls.Clear();
            foreach (Control c in was) c.Dispose();
            Build();
            ResumeLayout();
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            // Resizes are coalesced into one deferred rebuild and skipped before the handle
            // exists, when nothing changed, or while minimized.
            if (!IsHandleCreated || rebuildQueued || ClientSize == builtFor
                || WindowState == FormWindowState.Minimized) return;
            rebuildQueued = true;
            BeginInvoke(new Action(Rebuild));
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_DPICHANGED)
            {
                // The low word of `WParam` is the new DPI and `LParam` points to the suggested
                // window rectangle, which is applied before rebuilding.
                K = (m.WParam.ToInt32() & 0xFFFF) / 96f;
                var r = (Native.RECT)Marshal.PtrToStructure(m.LParam, typeof(Native.RECT));
                Bounds = Rectangle.FromLTRB(r.L, r.T, r.R, r.B);
                Rebuild();
                return;
            }
            base.WndProc(ref m);
        }
    }

    // A confirmation dialog: two buttons, Escape cancels.
    internal class UiConfirm : UiWindow
    {
        private readonly string title;
        private readonly string body;
        private readonly string yes;

        private UiConfirm(string title, string body, string yes) : base(Product.Name, 440, 190)
        {
            this.title = title;
            this.body = body;
            this.yes = yes;
            ShowInTaskbar = false;
            MinimizeBox = false;
            KeyPreview = true;
            // Escape closes without setting OK, so `Ask` returns false, the same as Cancel.
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) Close(); };
        }

        protected override void Build()
        {
            Controls.Add(new UiLabel(title, Ui.F(17f * K, true), Ui.Text, Ui.Bg)
            { Location = new Point(S(24), S(22)) });
            Controls.Add(new UiLabel(body, Ui.F(13.5f * K, false), Ui.Dim, Ui.Bg)
            { Location = new Point(S(24), S(56)) }.Wrap(ClientSize.Width - S(48)));

            var yesBtn = new UiButton(K, yes, ButtonKind.Primary) { BackColor = Ui.Bg };
            // Confirm sits 24 scaled pixels from the bottom-right corner, with Cancel 8 to its
            // left.
            yesBtn.Location = new Point(ClientSize.Width - S(24) - yesBtn.Width,
                                        ClientSize.Height - S(24) - yesBtn.Height);
            yesBtn.Click += (s, e) => { DialogResult = DialogResult.OK; Close(); };
            var noBtn = new UiButton(K, "Cancel", ButtonKind.Secondary) { BackColor = Ui.Bg };
            noBtn.Location = new Point(yesBtn.Left - S(8) - noBtn.Width, yesBtn.Top);
            noBtn.Click += (s, e) => Close();
            Controls.Add(yesBtn);
            Controls.Add(noBtn);
        }

        public static bool Ask(IWin32Window owner, string title, string body, string yes)
        {
            using (var d = new UiConfirm(title, body, yes))
                return d.ShowDialog(owner) == DialogResult.OK;
        }
    }
}

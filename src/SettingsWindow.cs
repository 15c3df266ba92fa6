/*
 * Builds and runs the app's single settings window. It has a fixed sidebar with page buttons, a
 * tier label and a pause toggle, next to a scrolling content panel that is rebuilt from scratch
 * whenever the page, the license tier, the input status or the trigger changes. Each page method
 * lays out its controls top-down with a shared running y coordinate: Card places a card at y and
 * Fit sizes it and moves y past it, so each card goes Card, fill, Fit in that order. Events from
 * Entitlement, Input, LayoutStore, Haptics and trigger capture are queued onto the window's thread
 * with BeginInvoke before they touch controls. The layouts page stores its own relayout closure in
 * layoutsRefresh, so layout changes made elsewhere can redraw it without a full rebuild.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace ZalbeRio
{
    // The settings window: the button with quick picks and recording, a list of
    // monitors (click one to edit its layouts), behaviour with a live restore
    // preview, haptics, and what is in and out of Pro.
    class SettingsWindow : UiWindow
    {
        /// <summary>
        /// The one live window: Open reuses it until it is disposed, and the FormClosed handler
        /// sets it back to null.
        /// </summary>
        public static SettingsWindow Instance;

        /// <summary>
        /// Opened by the Buy Pro button; whether it is empty also decides that button's label and
        /// whether it is enabled.
        /// </summary>
        const string CheckoutUrl = "https://buy.polar.sh/YOUR_CHECKOUT_LINK_ID";
        /// <summary>
        /// Opened by the Find my key button on the license page.
        /// </summary>
        const string PortalUrl = "https://polar.sh/example-software/portal";

        /// <summary>
        /// Shows the window, creating it if needed, optionally on a page key from Pages, then
        /// activates it and asks Windows to put it in the foreground.
        /// </summary>
        public static void Open(string page = null)
        {
            if (Instance == null || Instance.IsDisposed)
            {
                Instance = new SettingsWindow();
                // Set straight on the field rather than through Go, because Go walks side.Controls
                // and side only exists once Build has run.
                if (page != null) Instance.page = page;
                Instance.Show();
            }
            else
            {
                // An existing window changes page through Go, which also moves the sidebar
                // highlight and rebuilds the content.
                if (page != null) Instance.Go(page);
                if (Instance.WindowState == FormWindowState.Minimized)
                    Instance.WindowState = FormWindowState.Normal;
                Instance.Show();
            }
            Instance.Activate();
            Native.SetForegroundWindow(Instance.Handle);
        }

        // A settings window placed off screen, used to render pages.
        internal static SettingsWindow CreateOffscreen()
        {
            // Coordinates far outside any desktop and no taskbar button keep it out of sight,
            // while Show still gives it a handle and real layout for RenderWholePage to draw.
            var w = new SettingsWindow { Location = new Point(-30000, -30000), ShowInTaskbar = false };
            w.Show();
            return w;
        }

        /// <summary>
        /// Each entry holds a page key, an icon glyph and a sidebar label; the key is what Go,
        /// NavItem.Key and BuildPage's switch compare against.
        /// </summary>
        static readonly string[][] Pages =
        {
            new[] { "trigger",  "\uE962", "Button" },     // mouse
            new[] { "layouts",  "\uE80A", "Layouts" },    // grid
            new[] { "behavior", "\uE713", "Behavior" },   // gear
            new[] { "haptics",  "\uE877", "Haptics" },    // haptics
            new[] { "license",  "\uE8D7", "License" },    // certificate
            new[] { "about",    "\uE946", "About" }       // info
        };

        /// <summary>
        /// Key of the page being shown; the window starts on the button page.
        /// </summary>
        string page = "trigger";
        Panel side, content;
        UiLabel tierLabel;
        Toggle pauseToggle;
        /// <summary>
        /// Usable card width: the content panel less 32 on each side and the width of a vertical
        /// scrollbar, set once in Build.
        /// </summary>
        int contentW;
        /// <summary>
        /// Running layout cursor for the page being built; Header, Card and Fit read and advance
        /// it.
        /// </summary>
        int y;
        /// <summary>
        /// True while Input is waiting for a new trigger; a rebuild or closing the window cancels
        /// that capture.
        /// </summary>
        bool capturing;
        KeyCaps caps;
        /// <summary>
        /// Set by the layouts page; LayoutMenu reads its selected screen.
        /// </summary>
        MonitorMap map;
        /// <summary>
        /// Status line on the haptics page, replaced each time that page is built; the detection
        /// callback writes through this field.
        /// </summary>
        UiLabel hapticStatus;

        // Redraws the layouts page when a layout changes elsewhere.
        Action layoutsRefresh;

        /// <summary>
        /// Subscribes to static events for the window's lifetime. FormClosed removes the same
        /// handlers so the closed window is no longer reachable from them, cancels an unfinished
        /// capture, and clears Instance so the next Open builds a new window.
        /// </summary>
        SettingsWindow() : base(Product.Name, 900, 640)
        {
            Entitlement.Changed += OnTierChanged;
            Input.StatusChanged += OnTierChanged;
            LayoutStore.LayoutChanged += OnLayoutChanged;
            FormClosed += (s, e) =>
            {
                Entitlement.Changed -= OnTierChanged;
                Input.StatusChanged -= OnTierChanged;
                LayoutStore.LayoutChanged -= OnLayoutChanged;
                if (capturing) Input.CancelCapture();
                Instance = null;
            };
        }

        /// <summary>
        /// Queued with BeginInvoke so the sidebar and page rebuild on the window's thread whatever
        /// thread raised the event; before a handle exists, or after disposal, the change is
        /// dropped.
        /// </summary>
        void OnTierChanged()
        {
            if (IsHandleCreated && !IsDisposed)
                BeginInvoke((Action)(() => { RefreshSide(); BuildPage(); }));
        }

        void OnLayoutChanged()
        {
            // Ignored unless the layouts page is showing.
            if (!IsHandleCreated || IsDisposed || page != "layouts") return;
            // The page is checked again inside the queued call because the user may switch pages
            // before it runs, and BuildPage sets layoutsRefresh back to null on every rebuild.
            BeginInvoke((Action)(() => { if (layoutsRefresh != null && page == "layouts") layoutsRefresh(); }));
        }

        /// <summary>
        /// Marks as selected only the NavItem whose Key equals p and repaints each item, then
        /// rebuilds the content; an unknown key selects no item, and BuildPage falls back to the
        /// About page.
        /// </summary>
        public void Go(string p)
        {
            page = p;
            foreach (Control c in side.Controls)
                if (c is NavItem n) { n.Selected = n.Key == p; n.Invalidate(); }
            BuildPage();
        }

        /// <summary>
        /// Creates the sidebar and the content panel once, then fills the sidebar and the first
        /// page; later page changes only replace the content panel's children.
        /// </summary>
        protected override void Build()
        {
            side = new DoubleBufferedPanel
            {
                Bounds = new Rectangle(0, 0, S(224f), ClientSize.Height),
                BackColor = Ui.Side
            };
            // Draws a one-pixel edge down the sidebar's right side.
            side.Paint += (s, e) =>
            {
                using (var pen = new Pen(Ui.CardEdge))
                    e.Graphics.DrawLine(pen, side.Width - 1, 0, side.Width - 1, side.Height);
            };
            Controls.Add(side);

            // Takes the 48 icon when S(32f) comes out above 32, otherwise the 32 one.
            var pic = new PictureBox
            {
                Image = AppIcon.Get(S(32f) > 32 ? 48 : 32).ToBitmap(),
                SizeMode = PictureBoxSizeMode.Zoom,
                Bounds = new Rectangle(S(18f), S(20f), S(32f), S(32f)),
                BackColor = Ui.Side
            };
            side.Controls.Add(pic);
            side.Controls.Add(new UiLabel(Product.Name, Ui.F(18f * K, true), Ui.Text, Ui.Side)
            {
                Location = new Point(S(58f), S(18f))
            });
            tierLabel = new UiLabel("", Ui.F(12f * K, true), Ui.Accent, Ui.Side)
            {
                Location = new Point(S(59f), S(42f))
            };
            side.Controls.Add(tierLabel);

            // Nav items start below the name and tier label and stack 42 apart.
            int ny = S(84f);
            foreach (var item in Pages)
            {
                var nav = new NavItem(K, item[0], item[1], item[2])
                {
                    Location = new Point(S(14f), ny),
                    Selected = item[0] == page
                };
                // Each item sends its own Key to Go.
                nav.Click += (s, e) => Go(((NavItem)s).Key);
                side.Controls.Add(nav);
                ny += S(42f);
            }

            // Pause: snapping off without quitting.
            side.Controls.Add(new UiLabel("Snapping", Ui.F(14f * K, true), Ui.Text, Ui.Side)
            {
                Location = new Point(S(22f), ClientSize.Height - S(64f))
            });
            side.Controls.Add(new UiLabel("Turn off to pause", Ui.F(12f * K), Ui.Faint, Ui.Side)
            {
                Location = new Point(S(22f), ClientSize.Height - S(42f))
            });
            // The toggle is on while snapping runs, the opposite of Input.Paused, so both the
            // initial value and the handler invert.
            pauseToggle = new Toggle(K, !Input.Paused)
            {
                Location = new Point(S(160f), ClientSize.Height - S(58f)),
                // Sits on the side panel's underside strip: an inherited (transparent)
                // BackColor would paint the content's background over the panel instead.
                BackColor = Ui.Side
            };
            pauseToggle.Changed += (s, e) => AppHost.SetPaused(!pauseToggle.On);
            side.Controls.Add(pauseToggle);

            content = new DoubleBufferedPanel
            {
                Bounds = new Rectangle(S(224f), 0, ClientSize.Width - S(224f), ClientSize.Height),
                BackColor = Ui.Bg,
                AutoScroll = true
            };
            Controls.Add(content);
            // Taking the scrollbar width off up front keeps card widths the same whether or not
            // the content panel shows a scrollbar.
            contentW = content.Width - S(64f) - SystemInformation.VerticalScrollBarWidth;

            // RefreshSide fills in the tier label; BuildPage then draws the page named in page.
            RefreshSide();
            BuildPage();
        }

        /// <summary>The whole of the current page as one image.</summary>
        internal Bitmap RenderWholePage()
        {
            // Scrolls to the top first so the children's positions are unshifted, then takes the
            // lowest child bottom plus 30. BuildPage always adds a spacer panel, so Max has at
            // least one child to read. Turning AutoScroll off and growing the panel to that height
            // lets DrawToBitmap capture the whole page; the panel stays that way afterwards.
            content.AutoScrollPosition = new Point(0, 0);
            int height = content.Controls.Cast<Control>().Max(c => c.Bottom) + S(30f);
            content.AutoScroll = false;
            content.Height = height;
            var bmp = new Bitmap(content.Width, height);
            content.DrawToBitmap(bmp, new Rectangle(0, 0, bmp.Width, bmp.Height));
            return bmp;
        }

        public void RefreshSide()
        {
            // Returns early until Build has made the tier label.
            if (tierLabel == null || tierLabel.IsDisposed) return;
            tierLabel.Text = Entitlement.Describe();
            // The tier text uses the warning colour only when the tier is Expired.
            tierLabel.ForeColor = Entitlement.Tier == Tier.Expired ? Ui.Warn : Ui.Accent;
            if (pauseToggle != null) pauseToggle.On = !Input.Paused;
        }

        // ---------------- pages ----------------

        void BuildPage()
        {
            // Does nothing until Build has created the content panel.
            if (content == null) return;
            // Leaving or rebuilding the trigger page removes its key caps and button, so a running
            // capture is cancelled first.
            if (capturing) { Input.CancelCapture(); capturing = false; }

            // Remove the page's existing controls first.
            content.SuspendLayout();
            // Clear only detaches the controls, so they are copied out first and then disposed one
            // by one.
            var old = content.Controls.Cast<Control>().ToList();
            content.Controls.Clear();
            foreach (var c in old) c.Dispose();

            // The layouts page sets this again when it is the page being built; other pages leave
            // it null, so OnLayoutChanged does nothing for them.
            layoutsRefresh = null;
            // Resetting the scroll before placing controls makes the new locations count from the
            // top of the page.
            content.AutoScrollPosition = new Point(0, 0);
            // Every page starts 30 from the top.
            y = S(30f);

            switch (page)
            {
                case "trigger":  PageTrigger();  break;
                case "layouts":  PageLayouts();  break;
                case "behavior": PageBehavior(); break;
                case "haptics":  PageHaptics();  break;
                case "license":  PageLicense();  break;
                // Any key not listed shows About.
                default:         PageAbout();    break;
            }
            // Make sure the scroll range covers the last card even after wrapping.
            content.Controls.Add(new Panel { Bounds = new Rectangle(0, y, 1, S(24f)), BackColor = Ui.Bg });
            content.ResumeLayout();
        }

        // Shared helpers for laying a page out.
        void Header(string title, string sub)
        {
            // The title takes 40. With no subtitle y moves another 10; otherwise it moves by the
            // wrapped subtitle's height plus 18, so a two-line subtitle pushes the first card
            // further down.
            content.Controls.Add(new UiLabel(title, Ui.F(26f * K, true), Ui.Text, Ui.Bg)
            {
                Location = new Point(S(32f), y)
            });
            y += S(40f);
            if (sub == null) y += S(10f);
            if (sub != null)
            {
                var s = new UiLabel(sub, Ui.F(14f * K), Ui.Dim, Ui.Bg) { Location = new Point(S(33f), y) };
                content.Controls.Add(s.Wrap(contentW));
                y += s.Height + S(18f);
            }
        }

        CardPanel Card()
        {
            // Starts at the current y with the shared width; its height is only set by Fit, which
            // must run before the next Card or the two cards would start at the same y.
            var c = new CardPanel(K) { Location = new Point(S(32f), y), Width = contentW };
            content.Controls.Add(c);
            return c;
        }

        void Fit(CardPanel c, int innerBottom)
        {
            // Example: a last child ending at 120 gives a 140-tall card and moves y by 154,
            // leaving a 14 gap before the next card.
            c.Height = innerBottom + S(20f);
            y += c.Height + S(14f);
        }

        UiLabel Add(Control parent, string text, Font f, Color c, int x, int yy, int wrap = 0)
        {
            // Takes the parent's BackColor so the label blends into the card or page behind it;
            // wrap 0 leaves it unwrapped.
            var l = new UiLabel(text, f, c, parent.BackColor) { Location = new Point(x, yy) };
            if (wrap > 0) l.Wrap(wrap);
            parent.Controls.Add(l);
            return l;
        }

        /// <summary>A settings row: title + description on the left, a control on the right.
        /// Returns the bottom Y of the row.</summary>
        int Row(CardPanel card, int top, string title, string desc, Control right)
        {
            // The text width is the card less 22 padding on each side and, when there is a
            // right-hand control, less its width and a 24 gap, so the description wraps before it
            // reaches that control.
            int textW = card.Width - S(44f) - (right != null ? right.Width + S(24f) : 0);
            var t = Add(card, title, Ui.F(15f * K, true), Ui.Text, S(22f), top);
            int bottom = t.Bottom;
            // Without a description the row ends at the title's bottom.
            if (desc != null)
                bottom = Add(card, desc, Ui.F(13f * K), Ui.Dim, S(22f), t.Bottom + S(2f), textW).Bottom;
            if (right != null)
            {
                // Forced to the card colour, whatever the caller set.
                right.BackColor = Ui.Card;
                // Right-aligned with 22 padding and centred on the text block. Example: text from
                // 20 to 70 and a 24-tall toggle give an offset of (50-24)/2 = 13, so the toggle's
                // top is 33. A control taller than the text sits at the row's top instead, and the
                // row's bottom grows to match it.
                right.Location = new Point(card.Width - S(22f) - right.Width,
                    top + Math.Max(0, (bottom - top - right.Height) / 2));
                card.Controls.Add(right);
                bottom = Math.Max(bottom, right.Bottom);
            }
            return bottom;
        }

        void Divider(CardPanel card, int yy)
        {
            // A one-pixel line inset by 22 on both sides, matching the row text.
            card.Controls.Add(new Panel
            {
                Bounds = new Rectangle(S(22f), yy, card.Width - S(44f), 1),
                BackColor = Ui.CardEdge
            });
        }

        /// <summary>
        /// Clicking the note goes to the license page; it is returned so callers can end the card
        /// at its Bottom.
        /// </summary>
        UiLabel ProNote(Control parent, int x, int yy)
        {
            var n = Add(parent, "Pro feature. Your trial or a license unlocks it.",
                Ui.F(12.5f * K, true), Ui.Accent, x, yy);
            n.Cursor = Cursors.Hand;
            n.Click += (s, e) => Go("license");
            return n;
        }

        // 1. The button
        void PageTrigger()
        {
            Header("Your button", "Hold it, point at a zone on any monitor, and let go. The window under the cursor lands there.");
            var t = Settings.Trigger;
            var card = Card();

            Add(card, "HOLD THIS TO SNAP", Ui.F(11.5f * K, true), Ui.Faint, S(22f), S(18f));
            // Shows the current trigger as key caps; StartCapture later switches it into listening
            // mode.
            caps = new KeyCaps(K) { Location = new Point(S(22f), S(40f)), Width = card.Width - S(44f), Caps = t.Caps(), BackColor = Ui.Card };
            card.Controls.Add(caps);

            // Each optional line below moves ny down by its height plus 10, so the button sits
            // under whatever text is shown.
            int ny = Add(card, ModeText(t), Ui.F(13.5f * K), Ui.Dim, S(22f), caps.Bottom + S(8f), card.Width - S(44f)).Bottom + S(10f);
            // Input's status is shown in the warning colour only when it is not empty.
            if (Input.Status.Length > 0)
                ny = Add(card, Input.Status, Ui.F(13f * K, true), Ui.Warn, S(22f), ny, card.Width - S(44f)).Bottom + S(10f);

            // Kept in a field so StartCapture's callback can put a capture error here; it stays
            // hidden until then.
            captureMsg = Add(card, "", Ui.F(13f * K, true), Ui.Bad, S(22f), ny, card.Width - S(44f));
            captureMsg.Visible = false;
            ny = captureMsg.Bottom + S(4f);

            var learn = new UiButton(K, "Change button", ButtonKind.Primary)
            {
                Location = new Point(S(22f), ny + S(8f)),
                BackColor = Ui.Card
            };
            learn.Click += (s, e) => StartCapture(learn);
            card.Controls.Add(learn);

            // Quick picks
            Divider(card, learn.Bottom + S(18f));
            int py = learn.Bottom + S(32f);
            Add(card, "QUICK PICKS", Ui.F(11.5f * K, true), Ui.Faint, S(22f), py + S(8f));
            // Chips start at 122 to leave the label's column free. When the next chip would cross
            // the card's right padding, it wraps to a new row 38 lower and back at 122.
            int px = S(122f);
            foreach (var p in new[] {
                Tuple.Create("Back button",    TriggerSpec.MouseButton(1)),
                Tuple.Create("Forward button", TriggerSpec.MouseButton(2)),
                Tuple.Create("F13",            TriggerSpec.Key(TriggerSpec.VK_F13, 0)),
                Tuple.Create("Right Ctrl",     TriggerSpec.Key(Vk.RCONTROL, 0)),
                Tuple.Create("Alt",            TriggerSpec.Key(0, TriggerSpec.MOD_ALT)),
                Tuple.Create("Caps Lock",      TriggerSpec.Key(Vk.CAPITAL, 0))})
            {
                // The chip for the current trigger is drawn as primary and gets no click handler,
                // so picking it again does nothing.
                bool selected = t.SameAs(p.Item2);
                var b = new UiButton(K, p.Item1, selected ? ButtonKind.Primary : ButtonKind.Secondary)
                {
                    BackColor = Ui.Card,
                    Font = Ui.F(12.5f * K, true)
                };
                // Each chip is 10 narrower than its measured width and 30 tall.
                b.Size = new Size(b.Measure() - S(10f), S(30f));
                if (px + b.Width > card.Width - S(22f)) { px = S(122f); py += S(38f); }
                b.Location = new Point(px, py);
                if (!selected) b.Click += (s, e) => SetTrigger(p.Item2);
                card.Controls.Add(b);
                px = b.Right + S(8f);
            }
            // The card ends 30 below the top of the last chip row, which is the chip height.
            Fit(card, py + S(30f));

            // A quick tap
            card = Card();
            // Segment indexes are cast to and from TapAction, so their order must match the enum's
            // numeric values; index 2 is the pass-through choice.
            var seg = new Segmented(K, new[] { "Maximize / restore", "Next monitor", t.PassThroughLabel });
            if (!t.CanPassThrough) seg.Disabled.Add(2);
            // A stored pass-through setting that the trigger cannot carry out is shown as Maximize
            // instead of selecting a disabled segment; the stored value only changes when the user
            // picks a segment.
            var safeTap = Settings.Tap == TapAction.PassThrough && !t.CanPassThrough ? TapAction.Maximize : Settings.Tap;
            seg.Selected = (int)safeTap;
            // Every change is saved at once.
            seg.Changed += (s, e) => { Settings.Tap = (TapAction)seg.Selected; Settings.Save(); };
            int tapBottom = Row(card, S(20f), "A quick tap",
                "Tap without moving: maximize (tap again to restore to a centred window), throw the window to the next monitor, or let the button do what it normally does.", null);
            seg.Location = new Point(S(22f), tapBottom + S(14f));
            seg.BackColor = Ui.Card;
            card.Controls.Add(seg);
            Fit(card, seg.Bottom);

            // While holding
            card = Card();
            Add(card, "WHILE YOU HOLD", Ui.F(11.5f * K, true), Ui.Faint, S(22f), S(18f));
            int hy = S(44f);
            // Each hint's bold name sits in a left column and its wrapped text starts at 190, so a
            // long text pushes the next hint down.
            foreach (var h in new[] {
                new[] { "Point", "Every monitor shows its zones. The one under the cursor lights up." },
                new[] { "Let go", "The window drops into that zone." },
                new[] { "Scroll", "Switch the monitor's layout. Remembered per monitor." + (Entitlement.IsPro ? "" : "  (Pro)") },
                new[] { "Middle-click", "Throw the window to the next monitor, same size and place." },
                new[] { "Right-click or Esc", "Cancel. Nothing moves." }})
            {
                Add(card, h[0], Ui.F(13.5f * K, true), Ui.Text, S(22f), hy);
                hy = Add(card, h[1], Ui.F(13.5f * K), Ui.Dim, S(190f), hy, card.Width - S(212f)).Bottom + S(8f);
            }
            // Taking off 4 trims part of the 8 gap left after the last hint.
            Fit(card, hy - S(4f));

            // Gesture / extra buttons guidance
            card = Card();
            int gy = Row(card, S(20f), "A button that is not Back or Forward?",
                "Gesture buttons (like the MX Master's thumb button) and extra buttons need one step in your mouse's own app: make the button send a keyboard shortcut you never use. F13 is ideal if the app offers it; otherwise something like Ctrl + Alt + F12. Choose to hold the key while the button is held. Then press Change button here and press the mouse button.", null);

            var mouseApps = new Segmented(K, new[] { "Logi Options+", "G HUB", "Razer Synapse", "X-Mouse Button Control" })
            {
                Location = new Point(S(22f), gy + S(14f)),
                BackColor = Ui.Card
            };
            card.Controls.Add(mouseApps);
            var stepsLabel = Add(card, Steps(0), Ui.F(13.5f * K), Ui.Text, S(22f), mouseApps.Bottom + S(14f), card.Width - S(44f));
            // This is the page's last card, so it can grow or shrink on the fly without moving
            // anything else; after a change the card ends 20 below the new steps text.
            mouseApps.Changed += (s, e) => { stepsLabel.Text = Steps(mouseApps.Selected); stepsLabel.Reflow(); card.Height = stepsLabel.Bottom + S(20f); };
            Fit(card, stepsLabel.Bottom + S(30f));
        }

        /// <summary>
        /// Describes how the chosen trigger behaves. Mouse triggers say Back for button 1 and
        /// Forward for any other button; modifier-only keys and Caps Lock have their own text; any
        /// other key is described as a hotkey.
        /// </summary>
        static string ModeText(TriggerSpec t)
        {
            if (t.Kind == TriggerKind.Mouse)
                return "Caught straight from the mouse, no mouse software needed. A tap no longer goes "
                    + (t.Button == 1 ? "Back" : "Forward") + " unless you choose that below.";
            if (t.IsModifierOnly)
                return "Hold the key on its own, point, let go. Pressing another key while holding it (a shortcut like Ctrl+C) cancels, so your shortcuts keep working.";
            if (t.Vk == Vk.CAPITAL)
                return "Hold Caps Lock, point, let go. Caps Lock no longer toggles on a hold.";
            return "A hotkey. Press it from the keyboard, or map a mouse button to it in your mouse's app (see below).";
        }

        /// <summary>
        /// Step-by-step text for the selected segment of the mouse-app picker; any index past 2
        /// gets the last set.
        /// </summary>
        static string Steps(int app)
        {
            switch (app)
            {
                case 0: return "1.  Open Logi Options+ and pick your mouse.\n2.  Click the button (MX Master: the gesture button under your thumb).\n3.  Choose Keyboard shortcut and record the shortcut.\n4.  Here: Change button, then press the mouse button.";
                case 1: return "1.  Open G HUB and pick your mouse.\n2.  Assignments > Keys: drag a key (or a recorded keystroke) onto the button.\n3.  Here: Change button, then press the mouse button.";
                case 2: return "1.  Open Razer Synapse > your mouse > Customize.\n2.  Click the button, choose Keyboard Function and press the shortcut.\n3.  Here: Change button, then press the mouse button.";
                default: return "1.  In X-Mouse Button Control pick the button.\n2.  Choose Simulated Keys and enter the key (for F13 type {F13}), with the \"while pressed\" option.\n3.  Here: Change button, then press the mouse button.";
            }
        }

        UiLabel captureMsg;

        void StartCapture(UiButton b)
        {
            // A second click while a capture is running is ignored.
            if (capturing) return;
            capturing = true;
            caps.Placeholder = "Press the button or key you want (Esc to cancel)";
            caps.SetListening(true);
            captureMsg.Visible = false;
            b.Enabled = false;

            // The callback checks for a live handle before using BeginInvoke, since the window may
            // have closed while waiting; the queued block runs on the window's thread and checks
            // IsDisposed again.
            Input.BeginCapture(r =>
            {
                if (!IsHandleCreated || IsDisposed) return;
                BeginInvoke((Action)(() =>
                {
                    capturing = false;
                    if (IsDisposed) return;
                    // A cancelled capture rebuilds the page, which puts the key caps and the
                    // button back in their normal state.
                    if (r.Cancelled) { BuildPage(); return; }
                    // An error keeps the old trigger and shows the message under the key caps,
                    // with the button enabled again.
                    if (r.Error != null)
                    {
                        caps.SetListening(false);
                        b.Enabled = true;
                        captureMsg.Text = r.Error;
                        captureMsg.Reflow();
                        captureMsg.Visible = true;
                        return;
                    }
                    SetTrigger(r.Spec);
                }));
            });
        }

        /// <summary>
        /// Saves the trigger, applies it to input, refreshes the tray, then rebuilds the page.
        /// </summary>
        void SetTrigger(TriggerSpec t)
        {
            // What to give a bare tap depends on what the button CAN do: tapping a
            // hold key or Caps Lock has no previous button to pass through to.
            bool willChange = t.CanPassThrough != Settings.Trigger.CanPassThrough ||
                              t.IsModifierOnly != Settings.Trigger.IsModifierOnly;
            // willChange only compares what the two triggers can do, so switching between two
            // triggers with the same abilities keeps the user's tap choice.
            Settings.Trigger = t;
            if (willChange) Settings.Tap = t.DefaultTap;
            Settings.Save();
            Input.Apply(t);
            AppHost.RefreshTray();
            // A one-shot timer: its first tick stops and disposes it, and skips the rebuild if the
            // window has closed by then. The delay also keeps the quick-pick button that called
            // this from being disposed inside its own Click handler.
            var tm = new Timer { Interval = 150 };
            tm.Tick += (s, e) => { tm.Stop(); tm.Dispose(); if (!IsDisposed) BuildPage(); };
            tm.Start();
        }

        // 2. Layouts
        void PageLayouts()
        {
            Header("Layouts", "Pick the zones each monitor shows. While holding, scroll to switch between the layouts in its wheel" + (Entitlement.IsPro ? "." : " (Pro)."));
            var card = Card();

            // Monitor picker, within the card's inner width.
            map = new MonitorMap(K) { Location = new Point(S(12f), S(12f)), Size = new Size(card.Width - S(24f), S(200f)), BackColor = Ui.Card };
            card.Controls.Add(map);

            var monName = Add(card, "", Ui.F(15f * K, true), Ui.Text, S(22f), map.Bottom + S(8f));
            var monInfo = Add(card, "", Ui.F(13f * K), Ui.Dim, S(22f), monName.Bottom + S(2f));
            Fit(card, monInfo.Bottom);

            // ---- what the selected monitor can choose from ----
            var wheelCard = Card();
            // Inner width for both chip grids: the card less 22 on each side.
            int inner = wheelCard.Width - S(44f);

            Add(wheelCard, "IN THE WHEEL", Ui.F(11.5f * K, true), Ui.Faint, S(22f), S(18f));
            // Placed at x 0 for now; place() moves it to the right edge once its width is known.
            var wheelHint = Add(wheelCard, "scroll order on this monitor  ·  drag to reorder", Ui.F(12f * K), Ui.Faint, 0, S(18f));
            var useAll = new UiButton(K, "Use every layout", ButtonKind.Ghost) { BackColor = Ui.Card };
            useAll.Height = S(26f);
            wheelCard.Controls.Add(useAll);
            var wheel = new ChipGrid(K, map.Selected, inner, true) { Location = new Point(S(22f), S(42f)), BackColor = Ui.Card };
            wheelCard.Controls.Add(wheel);

            // Created at top 0; place() sets the real positions of everything below the wheel
            // grid.
            var libLabel = Add(wheelCard, "LIBRARY", Ui.F(11.5f * K, true), Ui.Faint, S(22f), 0);
            var libHint = Add(wheelCard, "click to use now  ·  + adds to the wheel  ·  right-click for more", Ui.F(12f * K), Ui.Faint, 0, 0);
            var lib = new ChipGrid(K, map.Selected, inner, false) { Location = new Point(S(22f), 0), BackColor = Ui.Card };
            wheelCard.Controls.Add(lib);

            var keptIn = Add(wheelCard, "Your layouts are kept in %LOCALAPPDATA%\\" + Product.Name + " and survive updates.",
                Ui.F(12f * K), Ui.Faint, S(22f), 0);
            var export = new UiButton(K, "Export...", ButtonKind.Secondary) { BackColor = Ui.Card };
            var import = new UiButton(K, "Import...", ButtonKind.Secondary) { BackColor = Ui.Card };
            wheelCard.Controls.Add(export);
            wheelCard.Controls.Add(import);

            var status = Add(wheelCard, "", Ui.F(12.5f * K, true), Ui.Good, S(22f), 0);

            UiLabel note = null;
            // Only shown without Pro; the layout counts come from ZoneLayouts when the page is
            // built.
            if (!Entitlement.IsPro)
            {
                note = Add(wheelCard, "Your 7-day trial has ended, so snapping is off. Get Pro to keep snapping with all "
                    + ZoneLayouts.For(false).Count + " landscape and " + ZoneLayouts.For(true).Count + " portrait layouts, and your own.",
                    Ui.F(13f * K, true), Ui.Accent, S(22f), 0, inner);
                note.Cursor = Cursors.Hand;
                note.Click += (s, e) => Go("license");
            }

            // Stacks the card's lower half under the current heights of the two grids, which
            // change after reloads and reorders. It sets the card height from whichever of the
            // status or the buttons ends lower, plus the note. Every handler that can change a
            // grid, the status text or the selected screen calls it again.
            Action place = () =>
            {
                wheelHint.Left = wheelCard.Width - S(22f) - wheelHint.Width;
                // When the monitor has its own wheel, the Use every layout button shows; otherwise
                // the drag hint takes that corner.
                bool own = LayoutStore.OwnWheel(map.Selected);
                useAll.Visible = own;
                wheelHint.Visible = !own;
                useAll.Location = new Point(wheelCard.Width - S(22f) - useAll.Width, S(12f));

                libLabel.Top = wheel.Bottom + S(22f);
                libHint.Location = new Point(wheelCard.Width - S(22f) - libHint.Width, libLabel.Top);
                lib.Top = libLabel.Bottom + S(10f);

                keptIn.Top = lib.Bottom + S(22f);
                import.Location = new Point(wheelCard.Width - S(22f) - import.Width, lib.Bottom + S(14f));
                export.Location = new Point(import.Left - S(8f) - export.Width, import.Top);
                keptIn.MaximumSize = new Size(export.Left - S(36f), 0);   // can't stretch under the buttons

                status.Top = import.Bottom + S(8f);
                // An empty status takes no space, so the card then ends at the buttons.
                int end = status.Text.Length > 0 ? status.Bottom : import.Bottom;
                if (note != null) { note.Top = end + S(14f); end = note.Bottom; }
                wheelCard.Height = end + S(20f);
            };

            Action describe = () =>
            {
                var sel = map.Selected;
                // The monitor's name, with "(main)" for the primary one, then its size,
                // orientation and current layout name, such as "2560 x 1440,  landscape,  layout:
                // " followed by the name.
                monName.Text = MonitorNames.Of(sel) + (sel.Primary ? "  (main)" : "");
                monInfo.Text = sel.Bounds.Width + " x " + sel.Bounds.Height + ",  "
                    + (ZoneLayouts.Portrait(sel) ? "portrait" : "landscape")
                    + ",  layout: " + LayoutStore.Layout(sel).Name;
            };

            // Full redraw after the data changes; place runs last because it depends on the grids'
            // reloaded heights.
            Action refresh = () =>
            {
                wheel.Reload();
                lib.Reload();
                map.Invalidate();
                describe();
                place();
            };
            // Handed to OnLayoutChanged so changes made elsewhere reach this page; the next
            // BuildPage clears it.
            layoutsRefresh = refresh;

            describe();
            place();

            // Switching monitor points both grids at the new screen, then relabels and relays out
            // without reloading the grids.
            map.SelectedChanged += (s, e) => { wheel.SetScreen(map.Selected); lib.SetScreen(map.Selected); describe(); place(); };

            foreach (var strip in new[] { wheel, lib })
            {
                strip.Changed += (s, e) => refresh();
                strip.LockedPicked += (s, e) => Go("license");
                // Opens the editor with no source layout and refreshes only if it closed with OK.
                strip.NewLayout += (s, e) => { if (OpenEditor(map.Selected, null, false)) refresh(); };
                strip.CaptureLayout += (s, e) =>
                {
                    status.Text = "";
                    place();
                    // Clears the old status, then gives CaptureAndEdit a callback that shows its
                    // progress messages in the dim colour; refreshes only when it returns true.
                    if (LayoutEditor.CaptureAndEdit(map.Selected, this, msg => { status.ForeColor = Ui.Dim; status.Text = msg; place(); })) refresh();
                };
                // The menu gets the library grid so its wheel item can toggle the layout through
                // it.
                strip.Menu += (l, at) => LayoutMenu(strip, at, l, lib, refresh);
            }

            // Gives SetWheel a null wheel for the selected monitor and refreshes; the button only
            // shows while LayoutStore.OwnWheel is true for that monitor.
            useAll.Click += (s, e) => { LayoutStore.SetWheel(map.Selected, null); refresh(); };

            export.Click += (s, e) =>
            {
                // With no custom layouts there is nothing to write, so no dialog opens.
                if (CustomLayouts.All.Count == 0)
                {
                    status.ForeColor = Ui.Dim;
                    status.Text = "You have no layouts of your own to export yet.";
                    place();
                    return;
                }
                using (var d = new SaveFileDialog
                {
                    Filter = Product.Name + " layouts (*.thumbtile-layouts)|*.thumbtile-layouts",
                    FileName = Product.Name + " layouts.thumbtile-layouts"
                })
                {
                    // A cancelled dialog returns before place(), leaving the status unchanged.
                    if (d.ShowDialog(this) != DialogResult.OK) return;
                    try
                    {
                        // A failure shows up as a red status line with the exception's message
                        // instead of being thrown.
                        CustomLayouts.Export(d.FileName);
                        status.ForeColor = Ui.Good;
                        status.Text = "Exported " + CustomLayouts.All.Count
                            + (CustomLayouts.All.Count == 1 ? " layout." : " layouts.");
                    }
                    catch (Exception ex) { status.ForeColor = Ui.Bad; status.Text = "Could not export: " + ex.Message; }
                }
                place();
            };

            import.Click += (s, e) =>
            {
                using (var d = new OpenFileDialog
                {
                    Filter = Product.Name + " layouts (*.thumbtile-layouts)|*.thumbtile-layouts|All files (*.*)|*.*"
                })
                {
                    if (d.ShowDialog(this) != DialogResult.OK) return;
                    try
                    {
                        // Import's count: negative means the file held no layouts, zero means
                        // every one was already present, otherwise it is the number added; 1 gives
                        // "Added 1 layout."
                        int added = CustomLayouts.Import(d.FileName);
                        status.ForeColor = added < 0 ? Ui.Bad : Ui.Good;
                        status.Text = added < 0 ? "That file has no " + Product.Name + " layouts in it."
                            : added == 0 ? "You already have every layout in that file."
                            : "Added " + added + (added == 1 ? " layout." : " layouts.");
                    }
                    catch (Exception ex) { status.ForeColor = Ui.Bad; status.Text = "Could not import: " + ex.Message; }
                }
                // Runs after any confirmed dialog, even a failed import, to reload the grids and
                // place the status line.
                refresh();
            };
        }

        /// <summary>
        /// Modal editor, disposed after it closes. It returns true only for OK, which callers take
        /// as the cue to refresh. Callers pass a null source for a new layout, and a source with
        /// editExisting false to duplicate it.
        /// </summary>
        bool OpenEditor(Screen s, ZoneLayout source, bool editExisting)
        {
            using (var ed = new LayoutEditor(s, source, editExisting))
                return ed.ShowDialog(this) == DialogResult.OK;
        }

        /// <summary>
        /// Builds a one-off context menu for layout l on the selected monitor; each action that
        /// changes data ends with refresh.
        /// </summary>
        void LayoutMenu(Control owner, Point at, ZoneLayout l, ChipGrid lib, Action refresh)
        {
            // Read once, so every item acts on the monitor that was selected when the menu opened.
            var sel = map.Selected;
            var menu = new ContextMenuStrip { Renderer = new DarkMenuRenderer(), ShowImageMargin = false, Font = Ui.F(13f * K) };
            bool usable = ZoneLayouts.Usable(l);

            var use = menu.Items.Add("Use on this monitor");
            // Disabled for layouts ZoneLayouts marks unusable and for the one this monitor already
            // uses.
            use.Enabled = usable && LayoutStore.Layout(sel) != l;
            use.Click += (s, e) => { LayoutStore.Use(sel, l); refresh(); };

            // A layout only counts as in the wheel when the monitor has its own wheel.
            bool inWheel = LayoutStore.OwnWheel(sel) && LayoutStore.Wheel(sel).Contains(l);
            var w = menu.Items.Add(inWheel ? "Remove from the wheel" : "Add to the wheel");
            // Removal is blocked while the layout is the wheel's only entry, so this menu never
            // empties a monitor's own wheel.
            w.Enabled = usable && (!inWheel || LayoutStore.Wheel(sel).Count > 1);
            w.Click += (s, e) => { lib.Toggle(l); refresh(); };

            menu.Items.Add(new ToolStripSeparator());
            // Only custom layouts can be edited in place or deleted; every layout can be
            // duplicated.
            if (l.Custom)
                menu.Items.Add("Edit...").Click += (s, e) => { if (OpenEditor(sel, l, true)) refresh(); };
            menu.Items.Add("Duplicate and edit...").Click += (s, e) => { if (OpenEditor(sel, l, false)) refresh(); };
            if (l.Custom)
            {
                menu.Items.Add(new ToolStripSeparator());
                var del = menu.Items.Add("Delete");
                del.ForeColor = Ui.Bad;
                del.Click += (s, e) =>
                {
                    // Deletes only after the user confirms.
                    if (UiConfirm.Ask(this, "Delete \"" + l.Name + "\"?",
                        "It leaves every monitor's wheel. A monitor using it now goes to the first layout in its wheel.", "Delete"))
                    { CustomLayouts.Delete(l.Id); refresh(); }
                };
            }
            // Disposal is queued rather than done inside Closed, so the menu is not disposed in
            // the middle of its own close handling.
            menu.Closed += (s, e) => BeginInvoke((Action)menu.Dispose);
            menu.Show(owner, at);
        }

        // 3. Behavior
        void PageBehavior()
        {
            Header("Behavior", null);
            var card = Card();

            // This toggle reads and writes the startup link directly, not Settings.
            var login = new Toggle(K, StartupLink.Enabled);
            login.Changed += (s, e) => StartupLink.Set(login.On);
            int loginBottom = Row(card, S(20f), "Start when I sign in",
                "Recommended. " + Product.Name + " waits quietly in the tray.", login);
            Divider(card, loginBottom + S(14f));

            var strip = new Toggle(K, Settings.ShowStrip);
            strip.Changed += (s, e) => { Settings.ShowStrip = strip.On; Settings.Save(); };
            // Each later row starts 28 below the previous row's bottom and its divider 14 below,
            // so every divider sits halfway between two rows.
            int stripBottom = Row(card, loginBottom + S(28f), "Show the layout strip while holding",
                "The bar at the top of the monitor you point at, with every layout and which one is on.", strip);
            Divider(card, stripBottom + S(14f));
            var upd = new Toggle(K, Settings.CheckUpdates);
            upd.Changed += (s, e) =>
            {
                Settings.CheckUpdates = upd.On; Settings.Save();
                if (upd.On) Updates.CheckLater(0, true);
            };
            int updBottom = Row(card, stripBottom + S(28f), "Check for updates",
                "Once a day, asks vendor.example for the latest version. A new one downloads, is checked against its Example Software signature, and installs while you are away (or on one click if Windows has to ask first). Nothing about you is sent.", upd);
            Fit(card, updBottom);

            // Restore size
            card = Card();
            bool pro = Entitlement.IsPro;
            // Without Pro, the preview, sliders and Reset are built disabled but still show the
            // stored sizes.
            var preview = new RestorePreview(K) { W = Settings.RestoreW, H = Settings.RestoreH, Enabled = pro };
            int rt = Row(card, S(20f), "Restore size",
                "A tap on a maximized window brings it back to this size, centred on the same monitor.", preview) + S(16f);

            Add(card, "Width", Ui.F(13.5f * K, true), Ui.Dim, S(22f), rt + S(5f));
            // The sliders use whole percent from 40 to 100, while Settings stores fractions, so
            // 0.76 shows as 76 and 76 saves back as 0.76. Rounding before the cast stops a product
            // like 75.9999 from truncating to 75.
            var sw = new Slider(K, 40, 100, (int)Math.Round(Settings.RestoreW * 100))
            { Location = new Point(S(100f), rt), Width = S(320f), Enabled = pro, Format = v => v + "%", BackColor = Ui.Card };
            card.Controls.Add(sw);
            Add(card, "Height", Ui.F(13.5f * K, true), Ui.Dim, S(22f), rt + S(43f));
            var sh = new Slider(K, 40, 100, (int)Math.Round(Settings.RestoreH * 100))
            { Location = new Point(S(100f), rt + S(38f)), Width = S(320f), Enabled = pro, Format = v => v + "%", BackColor = Ui.Card };
            card.Controls.Add(sh);

            // changed only updates and repaints the preview; commit writes both sizes to Settings,
            // so saving happens on a slider's Committed event and not on every Changed.
            EventHandler changed = (s, e) => { preview.W = sw.Value / 100d; preview.H = sh.Value / 100d; preview.Invalidate(); };
            EventHandler commit = (s, e) => { Settings.RestoreW = sw.Value / 100d; Settings.RestoreH = sh.Value / 100d; Settings.Save(); };
            sw.Changed += changed; sh.Changed += changed;
            sw.Committed += commit; sh.Committed += commit;

            var reset = new UiButton(K, "Reset", ButtonKind.Ghost) { Location = new Point(S(440f), rt + S(18f)), Enabled = pro, BackColor = Ui.Card };
            reset.Click += (s, e) =>
            {
                // Sets 76% and 88%, then calls both handlers directly so the preview and Settings
                // follow the new values, and repaints the sliders.
                sw.Value = 76; sh.Value = 88;
                changed(null, null); commit(null, null);
                sw.Invalidate(); sh.Invalidate();
            };
            card.Controls.Add(reset);

            // Leaves room under the two slider rows; without Pro the Pro note is added and the
            // card ends at its bottom.
            int cy = rt + S(70f);
            if (!pro) cy = ProNote(card, S(22f), cy + S(8f)).Bottom;
            Fit(card, cy);

            // Game mode - nothing to configure: detection is automatic.
            card = Card();
            Row(card, S(20f), "Games and fullscreen apps",
                "While a fullscreen game or video is in front, " + Product.Name + " stands down completely: "
                + "its input hooks are released and your buttons behave normally.", null);
            // The card height comes from its lowest child, since the Row result is not kept here.
            Fit(card, card.Controls.Cast<Control>().Max(c => c.Bottom));
        }

        // 4. Haptics (MX Master 4)
        void PageHaptics()
        {
            Header("Haptics", "On the Logitech MX Master 4 you feel every zone: one soft pulse when you press, one for each zone you move onto (on any monitor), and one crisp click when the window lands.");
            bool pro = Entitlement.IsPro;

            var card = Card();
            // The first text comes from Haptics.Present when the page is built; the detection
            // started below updates it.
            hapticStatus = Add(card, Haptics.Present ? "MX Master 4 connected" : "Looking for an MX Master 4...",
                Ui.F(15f * K, true), Haptics.Present ? Ui.Good : Ui.Dim, S(22f), S(20f));
            var detail = Add(card, "Haptics are an MX Master 4 bonus. Everything else works with any mouse.",
                Ui.F(13f * K), Ui.Dim, S(22f), hapticStatus.Bottom + S(2f), card.Width - S(200f));

            var detect = new UiButton(K, "Detect again", ButtonKind.Secondary) { BackColor = Ui.Card };
            detect.Location = new Point(card.Width - S(22f) - detect.Width, S(22f));
            // Resets the status to searching and starts a new detection; the DetectDone handler
            // fills in the result.
            detect.Click += (s, e) => { hapticStatus.Text = "Looking for an MX Master 4..."; hapticStatus.ForeColor = Ui.Dim; Haptics.Detect(); };
            card.Controls.Add(detect);
            Fit(card, detail.Bottom);

            // Unsubscribes itself once the page's status label is gone.
            var status = hapticStatus;
            // Declared as null first so the lambda can refer to itself when it unsubscribes. It
            // keeps this build's label in status; once a later rebuild has disposed that label,
            // the next DetectDone removes the handler instead of touching the page.
            Action onDetect = null;
            onDetect = () =>
            {
                if (status.IsDisposed)
                {
                    Haptics.DetectDone -= onDetect;
                    return;
                }
                BeginInvoke((Action)(() =>
                {
                    // The queued update writes through the field, which by then may belong to a
                    // newer build of the page, and skips it if that label is disposed.
                    if (hapticStatus.IsDisposed) return;
                    hapticStatus.Text = Haptics.Present ? "MX Master 4 connected"
                        : "No MX Master 4 found (asleep? move it and detect again)";
                    hapticStatus.ForeColor = Haptics.Present ? Ui.Good : Ui.Dim;
                }));
            };
            // Subscribed before Detect starts, so a detection that finishes right away still
            // reaches the handler.
            Haptics.DetectDone += onDetect;
            Haptics.Detect();

            card = Card();
            var on = new Toggle(K, Settings.HapticsOn) { Enabled = pro };
            on.Changed += (s, e) => { Settings.HapticsOn = on.On; Settings.Save(); };
            int t = Row(card, S(20f), "Feel every zone", "Plays through the mouse's own haptic motor. Turns off by itself on other mice.", on);
            Divider(card, t + S(14f));

            Add(card, "Strength", Ui.F(15f * K, true), Ui.Text, S(22f), t + S(30f));
            // Strength runs from 30 to 100 and is saved only when the slider reports Committed.
            var lvl = new Slider(K, 30, 100, Settings.HapticLevel)
            { Location = new Point(S(22f), t + S(58f)), Width = S(380f), Enabled = pro, BackColor = Ui.Card };
            lvl.Committed += (s, e) => { Settings.HapticLevel = lvl.Value; Settings.Save(); };
            card.Controls.Add(lvl);

            var test = new UiButton(K, "Test", ButtonKind.Secondary) { Location = new Point(S(430f), t + S(55f)), Enabled = pro, BackColor = Ui.Card };
            test.Click += (s, e) => Haptics.TestSequence();
            card.Controls.Add(test);

            var hapticNote = Add(card, "While you hold, the mouse's haptic level is raised to this and put back when you let go. If you switched haptics off in Logi Options+, it stays off.",
                Ui.F(13f * K), Ui.Dim, S(22f), lvl.Bottom + S(12f), card.Width - S(44f));
            int cy = hapticNote.Bottom;
            if (!pro) cy = ProNote(card, S(22f), cy + S(10f)).Bottom;
            Fit(card, cy);
        }

        // 5. License
        void PageLicense()
        {
            Header("License", null);
            var tier = Entitlement.Tier;

            var card = Card();
            // Pro and Trial get their own heading and line; any other tier is treated as ended and
            // shown in the warning colour.
            string head = tier == Tier.Pro ? "Pro" : tier == Tier.Trial ? "Pro trial" : "Trial ended";
            Add(card, head, Ui.F(24f * K, true), tier == Tier.Expired ? Ui.Warn : Ui.Accent, S(22f), S(18f));
            string line = tier == Tier.Pro ? "Thanks for buying " + Product.Name + ". Every feature is on, on this PC."
                        : tier == Tier.Trial ? Entitlement.TrialDaysLeft + " of 7 days left. Everything is unlocked; after that, Pro keeps it snapping."
                        : "Your 7-day trial has ended. Get Pro to keep snapping: one purchase, every feature, 3 PCs.";
            int ly = Add(card, line, Ui.F(14f * K), Ui.Dim, S(22f), S(56f), card.Width - S(44f)).Bottom;
            if (tier == Tier.Trial)
            {
                // The trial bar only appears during a trial, under the wrapped line.
                var bar = new TrialBar(K) { Location = new Point(S(22f), ly + S(14f)), Width = card.Width - S(44f), BackColor = Ui.Card };
                card.Controls.Add(bar);
                ly = bar.Bottom;
            }
            Fit(card, ly);

            // What is in Pro
            card = Card();
            // Two columns: Pro items at 22 and free items half the inner width further right.
            int half = (card.Width - S(44f)) / 2;
            Add(card, tier == Tier.Pro ? "Everything is on" : "Pro: every feature, one purchase", Ui.F(15f * K, true), Ui.Accent, S(22f), S(20f));
            var pros = new[] { "All " + ZoneLayouts.For(false).Count + " + " + ZoneLayouts.For(true).Count + " layouts + your own", "Scroll to switch layouts", "MX Master 4 haptics", "Custom restore size" };
            var free = new[] { "Tap to maximize / restore", "Throw to the next monitor", "Every monitor", "Admin windows" };
            int fy = S(52f);
            // The loop walks pros by index and reads free at the same index, so both arrays must
            // stay the same length; each has four entries.
            for (int i = 0; i < pros.Length; i++)
            {
                Add(card, "✓  " + pros[i], Ui.F(13.5f * K), Ui.Text, S(22f), fy);
                Add(card, "✓  " + free[i], Ui.F(13.5f * K), Ui.Text, S(22f) + half, fy);
                fy += S(26f);
            }
            Fit(card, fy);

            // Key
            card = Card();
            // A licensed PC gets the masked key and a remove button; otherwise the activation form
            // is built.
            if (Entitlement.Licensed)
            {
                // The tag "(test key)" is added when ActivationId is "dev".
                int txt = Row(card, S(20f), "License key", Mask(Settings.LicenseKey)
                    + (Settings.ActivationId == "dev" ? "  (test key)" : ""), null);
                var deact = new UiButton(K, "Remove from this PC", ButtonKind.Secondary)
                { Location = new Point(S(22f), txt + S(14f)), BackColor = Ui.Card };
                var msg = Add(card, "", Ui.F(13f * K, true), Ui.Bad, deact.Right + S(16f), txt + S(22f));
                // The button is disabled while the request runs. The window can close during the
                // await, so IsDisposed is checked before touching controls. On success the page is
                // rebuilt, showing whichever form Entitlement.Licensed now calls for.
                deact.Click += async (s, e) =>
                {
                    deact.Enabled = false;
                    var err = await License.Deactivate();
                    if (IsDisposed) return;
                    if (err != null) { msg.Text = err; deact.Enabled = true; } else BuildPage();
                };
                card.Controls.Add(deact);
                Fit(card, deact.Bottom);
            }
            else
            {
                int rowY = Row(card, S(20f), "Have a key?", "Your key is in your customer portal: Find my key below, or Access purchase in your receipt email. One purchase covers 3 PCs.", null);

                // The text box leaves 140 for the Activate button, which starts 12 to its right
                // and stretches to the card's right padding.
                var box = new UiTextBox(K, card.Width - S(44f) - S(140f)) { Location = new Point(S(22f), rowY + S(14f)) };
                card.Controls.Add(box);
                var act = new UiButton(K, "Activate", ButtonKind.Primary)
                { Location = new Point(box.Right + S(12f), rowY + S(15f)), BackColor = Ui.Card };
                act.Width = card.Width - S(22f) - act.Left;
                card.Controls.Add(act);
                var msg = Add(card, "", Ui.F(13f * K, true), Ui.Bad, S(22f), box.Bottom + S(10f), card.Width - S(44f));

                // Shared by the button and the Enter key; it disables Activate and shows a
                // progress message while License.Activate runs.
                Func<System.Threading.Tasks.Task> activate = async () =>
                {
                    act.Enabled = false;
                    msg.ForeColor = Ui.Dim;
                    msg.Text = "Activating...";
                    msg.Reflow();
                    var err = await License.Activate(box.Box.Text);
                    if (IsDisposed) return;
                    // Success rebuilds the page. Failure re-enables the button and shows the
                    // error, growing the card when the wrapped message runs past it but never
                    // shrinking it.
                    if (err == null) BuildPage();
                    else { act.Enabled = true; msg.ForeColor = Ui.Bad; msg.Text = err; msg.Reflow(); card.Height = Math.Max(card.Height, msg.Bottom + S(20f)); }
                };
                act.Click += async (s, e) => await activate();
                // Enter starts activation; SuppressKeyPress keeps that key press from reaching the
                // text box.
                box.Box.KeyDown += async (s, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; await activate(); } };

                bool expired = tier == Tier.Expired;
                // The button is primary when the trial has ended and a ghost button otherwise,
                // with the ghost placed at 10 instead of 22.
                var buy = new UiButton(K, CheckoutUrl.Length > 0 ? "Buy Pro" : "Buy Pro (store opens at launch)",
                    expired ? ButtonKind.Primary : ButtonKind.Ghost)
                {
                    Location = new Point(expired ? S(22f) : S(10f), box.Bottom + S(40f)),
                    Enabled = CheckoutUrl.Length > 0,
                    BackColor = Ui.Card
                };
                // A failure to open the link is ignored.
                buy.Click += (s, e) => { try { System.Diagnostics.Process.Start(CheckoutUrl); } catch { } };
                card.Controls.Add(buy);

                var find = new UiButton(K, "Find my key", ButtonKind.Ghost)
                { Location = new Point(buy.Right + S(expired ? 10 : 4), buy.Top), BackColor = Ui.Card };
                find.Click += (s, e) => { try { System.Diagnostics.Process.Start(PortalUrl); } catch { } };
                card.Controls.Add(find);

                Fit(card, buy.Bottom);
            }
        }

        /// <summary>
        /// Keys over 8 characters keep their first 6 and last 4 with at least 4 stars between, so a
        /// 20-character key gives 6 + 10 stars + 4 = 20 characters; shorter keys come back
        /// unchanged.
        /// </summary>
        static string Mask(string key)
        {
            if (key.Length > 8) return key.Substring(0, 6) + new string('*', Math.Max(4, key.Length - 10)) + key.Substring(key.Length - 4);
            return key;
        }

        // 6. About
        void PageAbout()
        {
            Header("About", null);

            var card = Card();
            var pic = new PictureBox
            {
                Image = AppIcon.Get(64).ToBitmap(),
                SizeMode = PictureBoxSizeMode.Zoom,
                Bounds = new Rectangle(S(22f), S(22f), S(56f), S(56f)),
                BackColor = Ui.Card
            };
            card.Controls.Add(pic);
            Add(card, Product.Name, Ui.F(22f * K, true), Ui.Text, S(94f), S(22f));
            Add(card, "Version " + Product.DisplayVersion + "  ·  Example Software", Ui.F(13.5f * K), Ui.Dim, S(95f), S(56f));

            // Native.HasUIAccess decides both the text and colour of the admin-windows line.
            bool ua = Native.HasUIAccess;
            var uaLabel = Add(card, ua ? "Admin windows: supported" : "Admin windows: not available in this copy (use the installed app)",
                Ui.F(13f * K, true), ua ? Ui.Good : Ui.Warn, S(22f), S(96f));
            // ny follows the lowest item so far, for the card's height.
            int ny = Add(card, "Input: " + Input.HookState, Ui.F(12.5f * K), Ui.Faint, S(22f), uaLabel.Bottom + S(4f)).Bottom;
            // The update block only appears when Updates.Available is set; its label and button
            // text depend on whether Updates.Ready is set, and the button calls Install(false)
            // either way.
            if (Updates.Available != null)
            {
                bool ready = Updates.Ready != null;
                var head = Add(card, (ready ? "Update ready: " : "Update available: ") + Product.Name + " " + Updates.Available,
                    Ui.F(14f * K, true), Ui.Accent, S(22f), ny + S(14f));
                var b = new UiButton(K, ready ? "Install now" : "Download", ButtonKind.Primary) { BackColor = Ui.Card };
                b.Location = new Point(card.Width - S(22f) - b.Width, head.Top - S(6f));
                b.Click += (s, e) => Updates.Install(false);
                card.Controls.Add(b);
                // The button starts 6 above the heading and may be taller, so the card ends at
                // whichever of the two ends lower.
                ny = Math.Max(head.Bottom, b.Bottom);
            }
            Fit(card, ny);

            // Diagnostics
            card = Card();
            var copy = new UiButton(K, "Copy diagnostics", ButtonKind.Secondary) { Location = new Point(S(22f), S(20f)), BackColor = Ui.Card };
            var copied = Add(card, "", Ui.F(13f * K, true), Ui.Good, 0, S(28f));
            // On failure the exception's message appears in the same label instead of "Copied".
            copy.Click += (s, e) => { try { Clipboard.SetText(Diagnostics.Build()); copied.Text = "Copied"; } catch (Exception ex) { copied.Text = ex.Message; } };
            card.Controls.Add(copy);
            var folder = new UiButton(K, "Open log folder", ButtonKind.Secondary) { Location = new Point(copy.Right + S(10f), S(20f)), BackColor = Ui.Card };
            // The path is quoted so a folder name with spaces reaches explorer as one argument.
            folder.Click += (s, e) => { try { System.Diagnostics.Process.Start("explorer.exe", "\"" + Product.DataDir + "\""); } catch { } };
            card.Controls.Add(folder);
            var wiz = new UiButton(K, "Run setup again", ButtonKind.Secondary) { Location = new Point(folder.Right + S(10f), S(20f)), BackColor = Ui.Card };
            wiz.Click += (s, e) => AppHost.ShowWizard();
            card.Controls.Add(wiz);
            // Placed after the last button once all three widths are known.
            copied.Left = wiz.Right + S(16f);
            var expl = Add(card, "Diagnostics are plain text: version, monitors, your settings (license key masked) and the last log lines. Nothing is sent anywhere.",
                Ui.F(12.5f * K), Ui.Faint, S(22f), copy.Bottom + S(14f), card.Width - S(44f));
            Fit(card, expl.Bottom);

            card = Card();
            var note = Add(card, "Works with any mouse, or a key you hold. No extra software. Haptics on the Logitech MX Master 4. " + Product.Name + " is not affiliated with or endorsed by Logitech.\n\n"
                + "No account, no telemetry. The only network calls are license activation, a once-a-day version check (Behavior) and, during the free trial, an anonymous one-way code for this PC so the trial is one per PC. It cannot identify you. "
                + "Your settings live in " + Product.DataDir + ".\n\nhttps://vendor.example/thumbtile",
                Ui.F(13f * K), Ui.Dim, S(22f), S(20f), card.Width - S(44f));
            Fit(card, note.Bottom);
        }

        // ---------------- the trial bar ----------------

        class TrialBar : UiControl
        {
            /// <summary>
            /// Fixed at 8 tall; the license page sets its width.
            /// </summary>
            public TrialBar(float k) : base(k) { Height = S(8f); }

            protected override void OnPaint(PaintEventArgs e)
            {
                var g = e.Graphics;
                g.Clear(BackColor);
                Ui.Smooth(g);
                var all = new RectangleF(0, 0, Width - 1, Height - 1);
                // The grey track is drawn first; a radius of half the height gives round ends.
                using (var p = Ui.Round(all, all.Height / 2)) using (var o = new SolidBrush(Ui.Hover)) g.FillPath(o, p);

                // Fraction of the seven days left, so 3 days fill 3/7 ≈ 0.43 of the width; zero or
                // less leaves only the track.
                float f = Entitlement.TrialDaysLeft / 7f;
                if (f <= 0) return;
                // The fill is at least as wide as it is tall, so a small fraction still draws a
                // full round cap.
                using (var p = Ui.Round(new RectangleF(0, 0, Math.Max(all.Height, all.Width * f), all.Height), all.Height / 2))
                using (var o = new SolidBrush(Ui.Accent)) g.FillPath(o, p);
            }
        }
    }
}

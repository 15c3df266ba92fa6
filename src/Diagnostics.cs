/*
 * Builds a plain-text diagnostics report and runs a four-step setup wizard that picks, saves and
 * tests the trigger. Diagnostics.Build reads product, OS, entitlement, trial, trigger, input,
 * haptics and per-monitor layout state, then appends the last 40 log lines. WizardWindow keeps its
 * state in fields such as step, chosen, capturing, seen, placedOk and tappedOk. Each change
 * rebuilds the whole body panel through BuildStep. Capture callbacks and session result lines are
 * marshalled onto the window's thread with BeginInvoke before they touch those fields. The trigger
 * is saved only by Commit, when step 1 is left with "Use this button", and SetupDone is set only
 * by Finish.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace ZalbeRio {
    static class Diagnostics {
        /// <summary>
        /// Each AppendLine adds one report line. The header uses the local clock, while the trial
        /// timestamps are stored as UTC ticks and get a "Z" suffix.
        /// </summary>
        public static string Build() {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(Product.Name + " " + Product.Version + " diagnostics, " +
                          DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            sb.AppendLine("Windows " + Environment.OSVersion.Version +
                          (Environment.Is64BitOperatingSystem ? " x64" : " x86") +
                          ", .NET " + Environment.Version);
            sb.AppendLine("exe: " + Application.ExecutablePath);
            sb.AppendLine("UIAccess: " + Native.HasUIAccess.ToString() +
                          ", elevated: " + Native.IsElevated.ToString());
            // The key suffix reads "test" when ActivationId is "dev" and "activated" otherwise.
            // The simulated-days part appears only when the value is nonzero; for example, 3 gives
            // ", simulated +3 days".
            sb.AppendLine("tier: " + Entitlement.Describe() +
                          (Entitlement.Licensed ? " (key " +
                              (Settings.ActivationId == "dev" ? "test" : "activated") + ")" : "") +
                          (Entitlement.SimulatedDays != 0
                              ? ", simulated +" + Entitlement.SimulatedDays + " days" : ""));
            // A non-null device code must have at least 8 characters, because only its first 8 are
            // shown before "...".
            string device = TrialServer.Device();
            long cachedMachineFirst = Entitlement.MachineFirst();
            // FirstRunTicks is formatted even when it is 0, which prints 0001-01-01 00:00:00Z. The
            // install marker and the server check fall back to "none" and "never" when their ticks
            // are not positive.
            sb.AppendLine("trial: first run " +
                          new DateTime(Settings.FirstRunTicks,
                              DateTimeKind.Utc).ToString("yyyy-MM-dd HH:mm:ss") + "Z" +
                          ", install marker " +
                          (cachedMachineFirst > 0
                              ? new DateTime(cachedMachineFirst, DateTimeKind.Utc)
                                    .ToString("yyyy-MM-dd HH:mm:ss") + "Z" : "none") +
                          ", device code " + (device == null ? "none" : device.Substring(0, 8) + "...") +
                          ", server checked " +
                          (Settings.TrialCheckedTicks > 0
                              ? new DateTime(Settings.TrialCheckedTicks,
                                  DateTimeKind.Utc).ToString("yyyy-MM-dd HH:mm") + "Z" : "never"));
            // Input.Status must be non-null, since its Length decides whether the STATUS suffix is
            // added.
            sb.AppendLine("trigger: " + Settings.Trigger.Describe() + " [" +
                          Settings.Trigger.Serialize() + "], tap: " + Settings.Tap +
                          (Input.Status.Length == 0 ? "" : ", STATUS: " + Input.Status));
            sb.AppendLine("input: " + Input.HookState + (Input.Paused ? ", PAUSED" : ""));
            sb.AppendLine("haptics: present=" + Haptics.Present + ", on=" + Settings.HapticsOn +
                          ", level=" + Settings.HapticLevel);
            // The restore fractions are truncated to whole percent by the int cast, so 0.755
            // prints as 75%.
            sb.AppendLine("restore size: " + (int)(Settings.RestoreW * 100) + "% x " +
                          (int)(Settings.RestoreH * 100) + "%, start at login: " +
                          StartupLink.Enabled.ToString());
            // One line per screen. The wheel shows comma-joined layout ids only when that screen
            // has its own wheel; otherwise it shows "all".
            foreach (Screen s in Screen.AllScreens) {
                sb.AppendLine("monitor " + s.DeviceName + " '" + MonitorNames.Of(s) + "' " + s.Bounds +
                    (s.Primary ? " primary" : "") +
                    ", layout " + LayoutStore.Layout(s).Name + " (" + LayoutStore.Layout(s).Id + ")" +
                    ", wheel " + (LayoutStore.OwnWheel(s)
                        ? string.Join(",", LayoutStore.Wheel(s).ConvertAll(l => l.Id))
                        : "all"));
            }
            sb.AppendLine("custom layouts: " + CustomLayouts.All.Count);
            sb.AppendLine("--- log ---");
            foreach (string l in Log.Tail(40)) sb.AppendLine(l);
            return sb.ToString();
        }
    }

    // Setup wizard; completion is stored in Settings.SetupDone.
    // Step 0 welcome, 1 choose + capture, 2 try it, 3 done.
    class WizardWindow : UiWindow {
        /// <summary>
        /// Step index. BuildStep sends any value above 2 to Done.
        /// </summary>
        int step;
        /// <summary>
        /// Starts as the saved trigger and is only written back to Settings by Commit.
        /// </summary>
        TriggerSpec chosen;
        /// <summary>
        /// True while an Input capture is armed. Every path that leaves step 1 or replaces the
        /// choice cancels the capture first, so no capture stays armed behind the window.
        /// </summary>
        bool capturing;
        /// <summary>
        /// Set by OnResult during step 2 and reset by Commit, so each newly committed trigger must
        /// be tested again.
        /// </summary>
        bool placedOk, tappedOk;
        bool showHelp;
        /// <summary>
        /// Text of a failed capture, shown in red on step 1. It is cleared by a preset, by "Try
        /// another", by a successful capture and by a cancelled one.
        /// </summary>
        string captureError;
        DoubleBufferedPanel body;
        Action<string> onResult;
        KeyCaps caps;          // step 1's keycap display
        bool seen;             // step 1: a trigger has been captured
        bool relisten;         // step 1: re-arm when focus returns (fullscreen capture attempt)
        UiLabel lastLine, placeMark, tapMark;   // step 2 live refresh
        /// <summary>
        /// Last result text and colour for step 2. They survive rebuilds, because lastLine is
        /// recreated on every BuildStep. While lastText is null, Try computes a default line
        /// instead.
        /// </summary>
        string lastText;
        Color lastColor;

        /// <summary>
        /// The result handler is kept in a field so the same delegate can be removed on close. It
        /// checks the handle first because BeginInvoke needs a created handle.
        /// </summary>
        public WizardWindow() : base(Product.Name + " setup", 680, 540) {
            chosen = Settings.Trigger;
            onResult = delegate(string line) {
                if (IsHandleCreated && !IsDisposed)
                    BeginInvoke(new Action(delegate { OnResult(line); }));
            };
            Session.Result += onResult;
            // Focus returning from a fullscreen capture attempt: re-arm.
            Activated += delegate { if (relisten && step == 1 && !capturing) { relisten = false; BuildStep(); } };
            // On close the window unsubscribes and cancels any pending capture. If setup was never
            // finished, it posts a tray reminder.
            FormClosed += delegate {
                Session.Result -= onResult;
                if (capturing) Input.CancelCapture();
                if (!Settings.SetupDone)
                    AppHost.Notify("Setup is not finished", "Open " + Product.Name +
                        " from the tray icon to finish it. Until then it listens for F13.");
            };
        }

        /// <summary>
        /// Entry point for jumping to a step. Setting seen for step 1 or later treats the current
        /// chosen trigger as already picked. GoStep(1) therefore shows "Got it" and an enabled "Use
        /// this button" instead of arming a new capture.
        /// </summary>
        internal void GoStep(int s) {
            if (capturing) Input.CancelCapture();
            capturing = false;
            seen = s >= 1;
            step = s;
            BuildStep();
        }

        /// <summary>
        /// The body panel fills the client area, and every step's controls are placed in it so
        /// BuildStep can replace them all at once.
        /// </summary>
        protected override void Build() {
            body = new DoubleBufferedPanel();
            body.Bounds = new Rectangle(0, 0, ClientSize.Width, ClientSize.Height);
            body.BackColor = Ui.Bg;
            Controls.Add(body);
            BuildStep();
        }

        void BuildStep() {
            // Dispose the outgoing step's controls so they don't pin handles.
            List<Control> old = new List<Control>(body.Controls.Cast<Control>());
            body.Controls.Clear();
            foreach (Control c in old) c.Dispose();
            // Progress dots.
            for (int i = 0; i < 4; i++) {
                Panel dot = new Panel();
                dot.Bounds = new Rectangle(S(40) + i * S(30), S(30), S(22), S(5));
                dot.BackColor = i <= step ? Ui.Accent : Ui.Hover;
                body.Controls.Add(dot);
            }
            switch (step) {
                case 0: Welcome(); break;
                case 1: Choose(); break;
                case 2: Try(); break;
                default: Done(); break;
            }
        }

        /// <summary>
        /// Content width, leaving a margin of S(40) on each side.
        /// </summary>
        int W { get { return ClientSize.Width - S(80); } }

        /// <summary>
        /// Wraps the label to wrap pixels when wrap is positive. The label is returned so callers
        /// can stack the next item below its Bottom.
        /// </summary>
        UiLabel Add(string text, Font f, Color c, int x, int y, int wrap = 0) {
            UiLabel l = new UiLabel(text, f, c, Ui.Bg);
            l.Location = new Point(x, y);
            if (wrap > 0) l.Wrap(wrap);
            body.Controls.Add(l);
            return l;
        }

        /// <summary>
        /// Right-hand buttons sit S(40) from the right edge and left-hand buttons sit at S(32).
        /// Both sit S(64) above the bottom edge.
        /// </summary>
        UiButton Footer(string text, ButtonKind kind, bool right, EventHandler click) {
            UiButton b = new UiButton(K, text, kind);
            b.BackColor = Ui.Bg;
            b.Location = right
                ? new Point(ClientSize.Width - S(40) - b.Width, ClientSize.Height - S(64))
                : new Point(S(32), ClientSize.Height - S(64));
            b.Click += click;
            body.Controls.Add(b);
            return b;
        }

        void Welcome() {
            PictureBox logo = new PictureBox();
            // The bitmap is disposed together with the picture box, which BuildStep disposes on
            // the next rebuild.
            Bitmap art = AppIcon.Get(128).ToBitmap();
            logo.Image = art;
            logo.Disposed += (s, e) => art.Dispose();
            logo.SizeMode = PictureBoxSizeMode.Zoom;
            logo.Bounds = new Rectangle(S(40), S(66), S(72), S(72));
            logo.BackColor = Ui.Bg;
            body.Controls.Add(logo);
            Add("Hold. Point. Release.", Ui.F(30 * K, true), Ui.Text, S(38), S(152));
            Add(Product.Name + " turns a mouse button (or a key) into a window manager. Hold it and every monitor shows its zones. " +
                "Point at one, let go, and the window under your cursor lands there. Tap it to maximize.",
                Ui.F(15 * K, false), Ui.Dim, S(40), S(200), W);
            int y = S(290);
            // One checkmark row per feature, each S(32) below the previous one.
            foreach (string f in new string[] {
                "Works with any mouse, or a key you hold. No extra software.",
                "Every monitor, landscape or portrait, any arrangement.",
                "On the MX Master 4 you feel every zone through the mouse." }) {
                Add("✓", Ui.F(15 * K, true), Ui.Accent, S(40), y);
                Add(f, Ui.F(14.5f * K, false), Ui.Text, S(66), y, W - S(30));
                y += S(32);
            }
            // Moves straight to step 1 without touching seen. On a first run seen is false, so
            // Choose starts listening at once.
            Footer("Get started", ButtonKind.Primary, true, delegate { step = 1; BuildStep(); });
        }

        /// <summary>
        /// Lays out step 1 top-down, carrying the running y through each block.
        /// </summary>
        void Choose() {
            Add("Press the button you want to use", Ui.F(26 * K, true), Ui.Text, S(38), S(60));
            UiLabel sub = Add("Press it once, now. A thumb button works straight away. So does a keyboard key you can hold.",
                Ui.F(14.5f * K, false), Ui.Dim, S(40), S(102), W);

            caps = new KeyCaps(K);
            caps.Location = new Point(S(40), sub.Bottom + S(16));
            caps.Width = W; caps.Height = S(72);
            caps.BackColor = Ui.Bg;
            caps.Caps = chosen.Caps();
            body.Controls.Add(caps);
            int y = caps.Bottom + S(12);

            // The error and the "Got it" line never show together, because "Got it" requires
            // captureError to be null.
            if (captureError != null) {
                y = Add(captureError, Ui.F(13.5f * K, true), Ui.Bad, S(40), y, W).Bottom + S(10);
            }
            if (!capturing && chosen != null && captureError == null && step == 1 && seen) {
                y = Add("Got it: " + chosen.Describe() + ". " + ShortMode(chosen),
                    Ui.F(14 * K, true), Ui.Good, S(40), y, W).Bottom + S(10);
            }
            y += S(4);

            Add("No spare button? Hold a key instead:", Ui.F(13.5f * K, false), Ui.Dim, S(40), y + S(8));
            // Each preset pairs with the label at the same index in names, so the two arrays must
            // keep the same length and order.
            TriggerSpec[] presets = {
                TriggerSpec.Key(Vk.RCONTROL, 0),
                TriggerSpec.Key(0, TriggerSpec.MOD_ALT),
                TriggerSpec.Key(Vk.CAPITAL, 0),
                TriggerSpec.Key(0, TriggerSpec.MOD_CTRL | TriggerSpec.MOD_ALT) };
            string[] names = { "Right Ctrl", "Alt", "Caps Lock", "Ctrl + Alt" };
            int px = S(300);
            for (int i = 0; i < presets.Length; i++) {
                UiButton b = new UiButton(K, names[i], ButtonKind.Secondary);
                b.BackColor = Ui.Bg;
                b.Size = new Size(b.Measure() - S(8), S(32));
                // When a button would pass the right content edge (S(40) + W), the row wraps back
                // to x = S(300), one row of S(40) lower.
                if (px + b.Width > S(40) + W) { px = S(300); y += S(40); }
                b.Location = new Point(px, y);
                // The preset is copied into a local so each click delegate captures its own value.
                // The delegates run after the loop, when i equals presets.Length.
                TriggerSpec t = presets[i];
                // Picking a preset cancels any capture, marks the choice as seen and clears the
                // error. The rebuild then shows "Got it" and "Try another".
                b.Click += delegate {
                    if (capturing) Input.CancelCapture();
                    capturing = false; chosen = t; seen = true; captureError = null;
                    BuildStep();
                };
                body.Controls.Add(b);
                px = b.Right + S(8);
            }
            y += S(48);

            UiButton help = new UiButton(K, showHelp ? "Hide mouse app steps"
                : "My button needs my mouse's app (MX gesture button, extra buttons)", ButtonKind.Ghost);
            help.Location = new Point(S(30), y);
            help.BackColor = Ui.Bg;
            // showHelp persists across rebuilds, so the help block stays open until it is toggled
            // off.
            help.Click += delegate { showHelp = !showHelp; BuildStep(); };
            body.Controls.Add(help);
            y = help.Bottom + S(6);
            if (showHelp) {
                UiLabel l = Add("Make the button send a keyboard shortcut you never use (F13 if offered, " +
                    "or Ctrl + Alt + F12), held while the button is held. Then press the button here.",
                    Ui.F(13.5f * K, false), Ui.Dim, S(40), y, W);
                Segmented apps = new Segmented(K, new string[] { "Logi Options+", "G HUB", "Razer Synapse", "X-Mouse" });
                apps.Location = new Point(S(40), l.Bottom + S(10));
                apps.BackColor = Ui.Bg;
                body.Controls.Add(apps);
                UiLabel steps = Add(SettingsSteps(0), Ui.F(13 * K, false), Ui.Text, S(40), apps.Bottom + S(8), W);
                // Switching the app tab updates the steps text in place without a rebuild. Reflow
                // re-wraps the label to its new text.
                apps.Changed += delegate { steps.Text = SettingsSteps(apps.Selected); steps.Reflow(); };
            }

            Footer("Back", ButtonKind.Ghost, false, delegate {
                if (capturing) Input.CancelCapture();
                capturing = false; step = 0; BuildStep();
            });
            // Commit runs before step changes to 2, so the test step works with the saved and
            // applied trigger.
            UiButton next = Footer("Use this button", ButtonKind.Primary, true, delegate {
                if (capturing) Input.CancelCapture();
                capturing = false; Commit(); step = 2; BuildStep();
            });
            // "Use this button" stays disabled until a trigger has been captured or picked.
            next.Enabled = seen;

            // If a capture is already armed (a rebuild during capture), only the listening visuals
            // are restored. If nothing is seen yet, a new capture is armed. Otherwise a "Try
            // another" button is placed left of "Use this button".
            if (capturing) {
                caps.Placeholder = "Waiting for your button or key...";
                caps.SetListening(true);
            } else if (!seen) {
                Listen();
            } else if (!capturing && seen) {
                UiButton again = new UiButton(K, "Try another", ButtonKind.Secondary);
                again.BackColor = Ui.Bg;
                again.Location = new Point(next.Left - S(10) - again.Width, next.Top);
                // Clearing seen makes the rebuild call Listen again.
                again.Click += delegate { seen = false; captureError = null; BuildStep(); };
                body.Controls.Add(again);
            }
        }

        /// <summary>
        /// The index follows the order of the Segmented labels in Choose. Any index above 2 falls
        /// through to the X-Mouse text.
        /// </summary>
        static string SettingsSteps(int i) {
            switch (i) {
                case 0: return "Logi Options+: pick your mouse > click the button > Keyboard shortcut > record it.";
                case 1: return "G HUB: your mouse > Assignments > Keys > drag the key onto the button.";
                case 2: return "Synapse: your mouse > Customize > click the button > Keyboard Function.";
                default: return "X-Mouse Button Control: the button > Simulated Keys > {F13}, \"while pressed\".";
            }
        }

        /// <summary>
        /// Checked in order: mouse triggers first, then modifier-only, then Caps Lock, then
        /// everything else.
        /// </summary>
        static string ShortMode(TriggerSpec t) {
            if (t.Kind == TriggerKind.Mouse) return "Read straight from the mouse.";
            if (t.IsModifierOnly) return "Hold it on its own; shortcuts that use it still work.";
            if (t.Vk == Vk.CAPITAL) return "Holding it no longer toggles caps.";
            return "A hotkey from your keyboard or mouse app.";
        }

        /// <summary>
        /// capturing is set before BeginCapture, so a rebuild during capture does not arm a second
        /// one.
        /// </summary>
        void Listen() {
            capturing = true;
            caps.Placeholder = "Waiting for your button or key...";
            caps.SetListening(true);
            Input.BeginCapture(delegate(CaptureResult r) {
                // Returns early when there is no handle to marshal onto. Inside the marshalled
                // call, capturing is cleared first, then the result is dropped if the window
                // closed or left step 1.
                if (!IsHandleCreated || IsDisposed) return;
                BeginInvoke(new Action(delegate {
                    capturing = false;
                    if (IsDisposed || step != 1) return;
                    if (r.Cancelled) {
                        captureError = null;
                        // A fullscreen cancel defers the rebuild until focus returns (see
                        // Activated). Any other cancel rebuilds now, which re-arms capture if
                        // nothing is seen.
                        if (r.Fullscreen) relisten = true; else BuildStep();
                    } else if (r.Error != null) {
                        // Clearing seen lets the rebuild show the error and arm a fresh capture
                        // together.
                        captureError = r.Error;
                        seen = false;
                        BuildStep();
                    } else {
                        chosen = r.Spec;
                        seen = true;
                        captureError = null;
                        BuildStep();
                    }
                }));
            });
        }

        /// <summary>
        /// Tap is reset to the trigger's default when pass-through ability or modifier-only status
        /// differs from the saved trigger, or when setup was never finished. For example, moving
        /// from a trigger whose CanPassThrough is true to one where it is false resets Tap. The
        /// trigger is then saved and applied, the tray is refreshed and the test marks are cleared.
        /// </summary>
        void Commit() {
            bool altered = chosen.CanPassThrough != Settings.Trigger.CanPassThrough ||
                           chosen.IsModifierOnly != Settings.Trigger.IsModifierOnly;
            Settings.Trigger = chosen;
            if (altered || !Settings.SetupDone) Settings.Tap = chosen.DefaultTap;
            Settings.Save();
            Input.Apply(chosen);
            AppHost.RefreshTray();
            placedOk = tappedOk = false;
        }

        void Try() {
            Add("Try it", Ui.F(26 * K, true), Ui.Text, S(38), S(60));
            UiLabel sub = Add("Hold " + Article(chosen) + " over any window (this one works), " +
                "move onto a zone and let go. Then tap it quickly.", Ui.F(14.5f * K, false), Ui.Dim, S(40), S(102), W);
            CardPanel card = new CardPanel(K);
            card.Location = new Point(S(40), sub.Bottom + S(20));
            card.Size = new Size(W, S(150));
            body.Controls.Add(card);
            placeMark = new UiLabel((placedOk ? "✓  " : "○  ") + "Hold, point, release",
                Ui.F(16 * K, true), placedOk ? Ui.Good : Ui.Dim, Ui.Card);
            placeMark.Location = new Point(S(22), S(20));
            tapMark = new UiLabel((tappedOk ? "✓  " : "○  ") + "Tap to maximize / restore",
                Ui.F(16 * K, true), tappedOk ? Ui.Good : Ui.Dim, Ui.Card);
            tapMark.Location = new Point(S(22), S(56));
            // Priority for the status line: the last result, then the expired-trial notice, then
            // the input status, then the waiting prompt. The warning colour is used for the
            // expired and status cases.
            string line = lastText ?? (Entitlement.Expired
                ? "The 7-day trial on this PC has ended, so snapping is off. Get Pro to keep snapping."
                : (Input.Status.Length > 0 ? Input.Status : "Waiting for your first press..."));
            Color lc = lastText != null ? lastColor
                : (Entitlement.Expired || Input.Status.Length > 0 ? Ui.Warn : Ui.Faint);
            lastLine = new UiLabel(line, Ui.F(13 * K, false), lc, Ui.Card);
            lastLine.Location = new Point(S(22), S(98));
            lastLine.Wrap(W - S(44));
            card.Controls.Add(placeMark);
            card.Controls.Add(tapMark);
            card.Controls.Add(lastLine);
            Add("Nothing happens? Make sure the button is set to hold its key in your mouse's app, " +
                "then go Back and press it again.", Ui.F(13 * K, false), Ui.Faint, S(40), card.Bottom + S(16), W);
            // Back returns to step 1 with seen set, so the committed trigger shows as chosen and
            // no capture is armed.
            Footer("Back", ButtonKind.Ghost, false, delegate { step = 1; seen = true; BuildStep(); });
            // Once either test has passed, the right button becomes a primary "Continue".
            Footer(placedOk || tappedOk ? "Continue" : "Skip the test",
                placedOk || tappedOk ? ButtonKind.Primary : ButtonKind.Ghost,
                true, delegate { step = 3; BuildStep(); });
        }

        /// <summary>
        /// Mouse triggers get "the " in front of their description; keys are named as they are.
        /// </summary>
        static string Article(TriggerSpec t) {
            return t.Kind == TriggerKind.Mouse ? "the " + t.Describe() : t.Describe();
        }

        /// <summary>
        /// Results outside step 2 are dropped, not stored. A line starting "RESULT ok - tap" counts
        /// as a tap. Any other "RESULT ok - " line counts as a move unless it contains "thrown". A
        /// hypothetical "RESULT ok - tap" is shown as "Last: tap" in the normal colour, while a
        /// hypothetical "RESULT none" is shown as "none" in the warning colour.
        /// </summary>
        void OnResult(string line) {
            if (step != 2) return;
            bool moved = line.StartsWith("RESULT ok - ") && !line.StartsWith("RESULT ok - tap") && !line.Contains("thrown");
            bool tapped = line.StartsWith("RESULT ok - tap");
            if (moved) placedOk = true;
            if (tapped) tappedOk = true;
            string txt = line.Replace("RESULT ok - ", "").Replace("RESULT ", "");
            // A line containing "released without moving" is replaced by a hint, whatever its
            // prefix.
            lastText = (line.Contains("released without moving")
                ? "That was a hold without moving. Hold, move onto a zone, then let go."
                : ((moved || tapped) ? "Last: " : "") + txt);
            lastColor = (moved || tapped) ? Ui.Text : Ui.Warn;
            BuildStep();
        }

        void Done() {
            Add("You're set", Ui.F(26 * K, true), Ui.Text, S(38), S(60));
            UiLabel sub = Add(Product.Name + " waits in the tray (the arrow by the clock). Click its icon any time for layouts, haptics and settings.",
                Ui.F(14.5f * K, false), Ui.Dim, S(40), S(102), W);
            CardPanel card = new CardPanel(K);
            card.Location = new Point(S(40), sub.Bottom + S(22));
            card.Size = new Size(W, S(84));
            body.Controls.Add(card);
            UiLabel a = new UiLabel("Start when I sign in", Ui.F(15 * K, true), Ui.Text, Ui.Card);
            a.Location = new Point(S(22), S(18));
            UiLabel b = new UiLabel("Recommended, so your button always works.", Ui.F(13 * K, false), Ui.Dim, Ui.Card);
            b.Location = new Point(S(22), S(44));
            // The start-at-login toggle starts on, and its value is only applied when Finish is
            // clicked.
            Toggle login = new Toggle(K, true);
            login.BackColor = Ui.Card;
            login.Location = new Point(card.Width - S(22) - login.Width, S(30));
            card.Controls.Add(a); card.Controls.Add(b); card.Controls.Add(login);
            Add(Entitlement.Expired
                ? "The 7-day trial on this PC has ended. Get Pro (License in the tray menu) to keep snapping."
                : "Your 7-day free trial: everything unlocked. After that, Pro keeps it snapping.",
                Ui.F(13.5f * K, false), Ui.Dim, S(40), card.Bottom + S(20), W);
            Footer("Back", ButtonKind.Ghost, false, delegate { step = 2; BuildStep(); });
            // Finish applies the login choice, marks setup done, saves, logs and notifies before
            // closing. Because SetupDone is set first, the FormClosed handler skips the
            // unfinished-setup reminder.
            Footer("Finish", ButtonKind.Primary, true, delegate {
                StartupLink.Set(login.On);
                Settings.SetupDone = true;
                Settings.Save();
                Log.Write("setup: finished (" + Settings.Trigger.Describe() + ", start at login " + login.On.ToString() + ")");
                AppHost.Notify(Product.Name + " is running", "Hold " + Article(Settings.Trigger) + " to snap. Settings are in the tray icon.");
                Close();
            });
        }
    }
}

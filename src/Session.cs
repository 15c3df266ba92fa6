using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ZalbeRio
{
    // One input gesture: from the instant the trigger goes down until something finishes it.
    // A drag shows the zones while the trigger is held and places the window in the zone
    // under the cursor; a short, still press runs the trigger's tap action instead.
    internal class Session
    {
        public static int Active;
        public static volatile Session Current;

        // The window that was in front when the trigger went down; a cancelled gesture
        // that had shown its zones hands the focus back to it.
        public static IntPtr PressForeground;

        public readonly TriggerSpec Trigger;
        readonly IntPtr target;
        readonly IntPtr pressForeground;
        readonly Func<bool> held;
        readonly ConcurrentQueue<KeyValuePair<SessionInput, int>> inputs = new ConcurrentQueue<KeyValuePair<SessionInput, int>>();
        readonly DateTime started = DateTime.UtcNow;

        System.Windows.Forms.Timer tick;
        bool fineTimer;
        readonly Point startPos;
        bool done;
        Screen hotScreen;
        int hotZone = -1;
        Point lastPos;
        DateTime lastMove = DateTime.UtcNow;
        bool layoutChanged;
        bool escWas;
        bool wheelHinted;
        bool released;
        double movedMax;
        int shownAtMs = -1;
        public volatile bool Shown;   // zones are on screen
        public volatile bool Grabbing;   // the zones are up and the gesture has not ended yet

        const int TapMs = 280;      // a press this short is a tap
        const int TapMove = 60;       // ... if it never moved this far
        const int MoveTol = 12;       // a release after moving this far places the window
        const int ShowMs = 150;

        // When the zones appear, fixed for the whole session: a lone modifier waits longer and
        // never shows them by moving; a trigger whose tap passes through waits a full tap.
        readonly int showAfterMs, showMove;

        // Nudge the moment the trigger is recognised instead of when the zones appear, unless
        // the trigger is a lone modifier or its tap passes through.
        readonly bool pulseAtPress;

        public static event Action<string> Result;   // one line per gesture, for the log and the window

        public static void Begin(IntPtr target, Func<bool> held, TriggerSpec trigger)
        {
            if (target != IntPtr.Zero) target = Native.GetAncestor(target, 2 /* GA_ROOT */);

            var refused = Placement.Refuse(target);
            if (refused != null)
            {
                if (trigger.Kind == TriggerKind.Mouse || trigger.Vk == TriggerSpec.VK_CAPITAL)
                    Input.PassThrough(trigger);
                Report("RESULT skipped - " + refused, "");
                return;
            }

            var s = new Session(target, held, trigger);
            System.Threading.Interlocked.Increment(ref Active);
            Current = s;
            if (s.pulseAtPress)
            {
                Haptics.Boost();
                Haptics.Press();
            }
            Stage.Post(s.Start);
        }

        Session(IntPtr target, Func<bool> held, TriggerSpec trigger)
        {
            this.target = target;
            this.held = held;
            Trigger = trigger;
            pressForeground = PressForeground;
            startPos = Cursor.Position;
            lastPos = startPos;
            bool modifierOnly = trigger.IsModifierOnly;
            bool passesThrough = TapFor(trigger) == TapAction.PassThrough;
            showAfterMs = modifierOnly ? KeyHoldShowMs : (passesThrough ? TapMs : ShowMs);
            showMove = modifierOnly ? int.MaxValue : TapMove;
            pulseAtPress = !modifierOnly && !passesThrough;
        }

        // The tap action for THIS gesture. A trigger that cannot be passed through
        // maximizes instead, even when the stored setting says pass-through.
        static TapAction TapFor(TriggerSpec t)
        {
            var tap = Settings.Tap;
            return tap == TapAction.PassThrough && !t.CanPassThrough ? TapAction.Maximize : tap;
        }

        // A lone modifier held this long on its own is taken as a drag.
        const int KeyHoldShowMs = 550;

        // Called from the input hook's worker thread -- never does layout work there.
        public void Send(SessionInput i, int arg)
        {
            inputs.Enqueue(new KeyValuePair<SessionInput, int>(i, arg));
            Stage.Post(Poll);
        }

        void Start()
        {
            try
            {
                Stage.Busy();
                Stage.SyncScreens();
                Native.timeBeginPeriod(1);   // keep the UI thread's timer at 1 ms for this gesture
                fineTimer = true;
                escWas = Native.Down(0x1B);
                tick = new System.Windows.Forms.Timer { Interval = 8 };
                tick.Tick += (a, b) => Poll();
                tick.Start();
                if (pulseAtPress) PaintAll(Cursor.Position);   // painted early, so Show() only has to show
                Poll();
            }
            catch (Exception ex)
            {
                Log.Write("session: " + ex);
                Finish("cancelled - error");
            }
        }

        double Elapsed { get { return (DateTime.UtcNow - started).TotalMilliseconds; } }

        // The time since the trigger went down, and when the zones appeared, for the log.
        string Took() { return ", " + ((int)Elapsed) + " ms" + (Shown ? ", zones at " + shownAtMs + " ms" : ", zones not shown"); }

        void PaintAll(Point p)
        {
            hotScreen = Screen.FromPoint(p);
            hotZone = ZoneAt(hotScreen, p);
            Stage.Overlay(hotScreen);   // this monitor's overlay exists before the others are painted
            foreach (var ov in Stage.Overlays)
            {
                bool here = ov.Screen.DeviceName == hotScreen.DeviceName;
                ov.Paint(here ? hotZone : -1, here);
            }
        }

        void Show()
        {
            if (Shown) return;
            PaintAll(Cursor.Position);
            foreach (var ov in Stage.Overlays) ov.Show();
            Shown = true;
            Grabbing = true;
            // A chord still holds its modifier(s) when the zones appear. Mask them so the
            // chord's OWN last release cannot reach the window underneath and pop its menu.
            Input.MaskModifierRelease(Trigger);
            shownAtMs = (int)Elapsed;
            // A trigger that did not nudge at press time nudges now.
            if (!pulseAtPress)
            {
                Haptics.Boost();
                Haptics.Press();
            }
        }

        // The zone under the point, clamped to the monitor's work area; the first zone when
        // none contains it.
        static int ZoneAt(Screen s, Point p)
        {
            var zones = LayoutStore.Layout(s).Zones;
            var area = s.WorkingArea;
            p = new Point(Math.Max(area.Left, Math.Min(area.Right - 1, p.X)), Math.Max(area.Top, Math.Min(area.Bottom - 1, p.Y)));
            for (int i = 0; i < zones.Count; i++)
                if (Placement.TargetRect(zones[i], area).Contains(p)) return i;
            return 0;
        }

        void Poll()
        {
            if (done) return;
            try { Step(); }
            catch (Exception ex) { Log.Write("session: " + ex); Finish("cancelled - error"); }
        }

        void Step()
        {
            var p = Cursor.Position;
            double dist = Math.Sqrt(Math.Pow(p.X - startPos.X, 2) + Math.Pow(p.Y - startPos.Y, 2));
            if (dist > movedMax) movedMax = dist;
            if (p != lastPos) { lastPos = p; lastMove = DateTime.UtcNow; }

            KeyValuePair<SessionInput, int> ev;
            while (inputs.TryDequeue(out ev))
            {
                switch (ev.Key)
                {
                    case SessionInput.Abort:
                        Finish("aborted - a shortcut, a click, or a fullscreen app came to the front");
                        return;
                    case SessionInput.LeftDown:
                        if (Shown) { Place("left click"); return; }
                        break;
                    case SessionInput.RightDown:
                        if (Shown) { Finish("cancelled - right click"); return; }
                        break;
                    case SessionInput.MiddleDown:
                        if (Shown) { Throw("middle click"); return; }
                        break;
                    case SessionInput.Wheel:
                        if (Shown) Wheel(ev.Value);
                        break;
                    case SessionInput.Release:
                        released = true;
                        break;
                }
            }

            if (released || !held())
            {
                // Short and still: the trigger's own tap action.
                if (Elapsed < TapMs && movedMax < TapMove)
                {
                    Tap();
                    return;
                }
                if (Shown)
                {
                    // A scroll that changed the layout places the window even without moving.
                    if (movedMax >= MoveTol || layoutChanged) { Place("released"); return; }
                }
                else if (movedMax >= MoveTol && !Trigger.IsModifierOnly) { Place("flick"); return; }
                Finish("cancelled - released without moving");
                return;
            }

            if (!Shown)
            {
                if (Elapsed >= showAfterMs || movedMax >= showMove) Show();
                else return;
            }

            // Which zone the cursor is above, and on which monitor.
            var s = Screen.FromPoint(p);
            int z = ZoneAt(s, p);
            if (s.DeviceName != hotScreen.DeviceName)
            {
                Stage.Overlay(hotScreen).Paint(-1, false);
                hotScreen = s; hotZone = z;
                var ov = Stage.Overlay(s);
                ov.Paint(z, true);
                ov.Show();   // a monitor that gained its first zone may have nothing on screen
                Haptics.Zone();
            }
            else if (z != hotZone)
            {
                hotZone = z;
                Stage.Overlay(s).Paint(z, true);
                Haptics.Zone();   // one nudge per zone
            }

            bool esc = Native.Down(0x1B);
            if (esc && !escWas) { Finish("cancelled - Esc"); return; }
            escWas = esc;

            if ((DateTime.UtcNow - lastMove).TotalSeconds > 20) { Finish("cancelled - idle"); return; }
        }

        // Scroll steps through the layouts of the monitor under the cursor -- one notch, one
        // layout -- so a window can be placed under any of them without leaving the drag.
        void Wheel(int delta)
        {
            lastMove = DateTime.UtcNow;   // scrolling is the user at work, never a reason to idle out
            if (!Entitlement.IsPro)
            {
                if (!wheelHinted)
                {
                    wheelHinted = true;
                    Osd.Show("Scroll to switch layouts is a Pro feature", 1500);
                }
                return;
            }
            var here = Screen.FromPoint(Cursor.Position);
            LayoutStore.Use(here, LayoutStore.Step(here, delta));
            layoutChanged = true;
            if (here.DeviceName != hotScreen.DeviceName) Stage.Overlay(hotScreen).Paint(-1, false);
            hotScreen = here;
            hotZone = ZoneAt(here, Cursor.Position);
            var ov = Stage.Overlay(here);
            ov.Paint(hotZone, true);
            ov.Show();
            Haptics.Layout();
        }

        void Tap()
        {
            var tap = TapFor(Trigger);
            var took = Took();
            if (tap == TapAction.PassThrough)
            {
                End();
                if (Trigger.Kind == TriggerKind.Mouse || Trigger.Vk == TriggerSpec.VK_CAPITAL)
                    Input.PassThrough(Trigger);
                Report("RESULT ok - tap: passed through (" + Trigger.PassThroughLabel + ")", took);
                return;
            }
            Haptics.Release();
            End();
            var target = this.target;
            Mover.Run(() =>
            {
                var why = Placement.Busy(target);
                if (why != null) { Report("RESULT skipped - " + why, took); return; }
                Report("RESULT ok - tap: " +
                    (tap == TapAction.NextMonitor ? "next monitor " + Placement.ToNextMonitor(target)
                                                  : Placement.ToggleMax(target)),
                    took);
            });
        }

        void Throw(string how)
        {
            if (done) return;
            var took = Took();
            Haptics.Release();
            End();
            var target = this.target;
            Mover.Run(() =>
            {
                var why = Placement.Busy(target);
                if (why != null) { Report("RESULT skipped - " + why, took); return; }
                Report("RESULT ok - thrown " + Placement.ToNextMonitor(target) + " (" + how + ")", took);
            });
        }

        void Place(string how)
        {
            if (done) return;
            var s = hotScreen;
            var z = hotZone;
            if (!Shown) { var p = Cursor.Position; s = Screen.FromPoint(p); z = ZoneAt(s, p); }
            // The zone is decided here, before the move is handed to another thread.
            var layout = LayoutStore.Layout(s);
            var v = layout.Zones[Math.Max(0, Math.Min(layout.Zones.Count - 1, z))];
            var took = Took();
            Haptics.Release();
            End();
            var target = this.target;
            Mover.Run(() =>   // the move itself runs on the mover's thread
            {
                var why = Placement.Busy(target);
                if (why != null) { Report("RESULT skipped - " + why, took); return; }
                var err = Placement.Apply(target, v, s);
                if (err == null) Report("RESULT ok - " + v.Name + " (" + layout.Name + ") on " + s.DeviceName + " (" + how + ")", took);
                else Report("RESULT error - " + err + (Native.HasUIAccess ? "" : " (an admin window can only be moved by the installed, signed app)"), took);
            });
        }

        void Finish(string how)
        {
            if (done) return;
            bool wasShown = Shown;
            var took = Took();
            End();
            if (wasShown) Native.SetForegroundWindow(pressForeground != IntPtr.Zero ? pressForeground : target);
            Report("RESULT " + how, took);
        }

        void End()
        {
            if (done) return;
            done = true;
            Grabbing = false;
            if (tick != null) { tick.Stop(); tick.Dispose(); tick = null; }
            Stage.HideAll();               // no zone lingers or stays clickable
            if (fineTimer) { Native.timeEndPeriod(1); fineTimer = false; }
            Haptics.Restore();
            if (ReferenceEquals(Current, this)) Current = null;
            System.Threading.Interlocked.Decrement(ref Active);
            Input.SessionChanged();
            Stage.Quiet();
        }

        static void Report(string line, string took)
        {
            Log.Write(line + (took.Length > 0 ? "  [" + took.Substring(2) + "]" : ""));
            var r = Result;
            if (r != null) r(line);
        }
    }
}

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace ZalbeRio
{
    internal static class Input
    {
        // Created on the input thread: hook procs are delegates into this
        // process, so they want a regular .NET thread with a message pump.
        private static Thread thread;
        private static HostWindow win;
        private static readonly ManualResetEvent ready = new ManualResetEvent(false);
        private const int WM_WORK = 0x8001;
        private static readonly ConcurrentQueue<Action> work = new ConcurrentQueue<Action>();

        private static IntPtr mouseHook, keyHook, fgHook;
        private static Native.HookProc mouseProc, keyProc;
        private static Native.WinEventProc fgProc;
        private static System.Windows.Forms.Timer guardTimer;
        private static bool hotkeyRegistered;

        public static volatile bool Paused;
        // A fullscreen app holds the keyboard and mouse for itself, and
        // WH_KEYBOARD_LL is allowed to wait on our hook; Windows removes hooks
        // whose thread can't reply in time. While one is in front everything
        // comes out and stays out.
        private static volatile bool suspended;
        public static volatile bool TriggerHeld;
        public static event Action StatusChanged;
        public static string Status = "";

        // --- The trigger ------------------------------------------------------
        private static TriggerSpec trigger = TriggerSpec.Default;
        private static readonly bool[] keyDown = new bool[256];
        private static readonly bool[] swallowUp = new bool[3];     // pending button ups, 0=left 1=right 2=middle
        private static readonly long[] swallowUpAt = new long[3];
        private static bool swallowedTriggerDown;                   // owed the matching up of Caps Lock / a mouse button
        // True while a modifier-combo hold is armed.
        private static bool armed;

        // Capture-a-key mode: while set, any key that gets pressed is reported
        // here instead of being acted on.
        private static volatile Action<CaptureResult> capture;
        private static readonly HashSet<int> captureKeys = new HashSet<int>();
        private static readonly HashSet<int> captureUp = new HashSet<int>();
        private static int captureMainVk;
        private static uint captureMods;

        private static readonly uint OwnPid = (uint)Process.GetCurrentProcess().Id;

        [DllImport("user32.dll", EntryPoint = "PostMessage")]
        private static extern bool PostMessage(IntPtr h, int msg, IntPtr w, IntPtr l);

        // A hidden window that only pumps: its WndProc is where the hotkey messages and the
        // queued captures land on the input thread.
        private class HostWindow : NativeWindow
        {
            public HostWindow()
            {
                CreateParams cp = new CreateParams();
                cp.Caption = Product.Name + " input";
                cp.Parent = new IntPtr(-3);   // message-only
                CreateHandle(cp);
            }

            protected override void WndProc(ref Message m)
            {
                if (m.Msg == WM_WORK)
                {
                    Action a;
                    while (work.TryDequeue(out a))
                    {
                        try { a(); }
                        catch (Exception e) { Log.Write("input: " + e); }
                    }
                }
                else if (m.Msg == 0x0312 && m.WParam.ToInt32() == 1)
                {
                    int vk = trigger.Vk;
                    OnPress(() => Native.Down(vk));
                }
                else base.WndProc(ref m);
            }
        }

        public static void Start()
        {
            thread = new Thread(Loop);
            thread.IsBackground = true;
            thread.Name = "input";
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.WaitOne(3000);
        }

        private static void Loop()
        {
            win = new HostWindow();

            mouseProc = MouseCb;
            keyProc = KeyCb;
            fgProc = ForegroundCb;
            fgHook = Native.SetWinEventHook(Native.EVENT_SYSTEM_FOREGROUND, Native.EVENT_SYSTEM_FOREGROUND,
                IntPtr.Zero, fgProc, 0, 0, Native.WINEVENT_OUTOFCONTEXT | Native.WINEVENT_SKIPOWNPROCESS);
            guardTimer = new System.Windows.Forms.Timer();
            guardTimer.Interval = 2000;
            guardTimer.Tick += (sender, e) => CheckGuard();

            ready.Set();
            Application.Run();
        }

        public static void Post(Action a)
        {
            work.Enqueue(a);
            if (win != null) PostMessage(win.Handle, WM_WORK, IntPtr.Zero, IntPtr.Zero);
        }

        // --- Applying the chosen trigger --------------------------------------

        // Caps Lock can't be a RegisterHotKey modifier (it's a toggle Windows
        // holds for itself) and a lone modifier can't be one either, so both
        // ride the keyboard hook; everything else becomes a hotkey of its own.
        public static void Apply(TriggerSpec t)
        {
            Post(() =>
            {
                if (hotkeyRegistered) { Native.UnregisterHotKey(win.Handle, 1); hotkeyRegistered = false; }
                trigger = t;
                armed = false;
                TriggerHeld = false;
                swallowedTriggerDown = false;
                string failed = "";
                // RegisterHotKey returns FALSE when another app (or Windows
                // itself) already owns the combo; silently pretending it's on
                // is a trigger that looks armed in Settings and never fires.
                if (t.UsesHotkey)
                {
                    if (Native.RegisterHotKey(win.Handle, 1, t.Mods | Native.MOD_NOREPEAT, (uint)t.Vk)) hotkeyRegistered = true;
                    else
                    {
                        failed = t.Describe() + " is already used by another app or by Windows. Pick another key, or close the app that owns it.";
                        Log.Write("trigger: RegisterHotKey(" + t.Describe() + ") failed, error " + Marshal.GetLastWin32Error());
                    }
                }
                Log.Write("trigger: " + t.Describe() + (t.Kind == TriggerKind.Mouse ? " (mouse hook)" : t.UsesKeyHook ? " (keyboard hook)" : " (hotkey)") + (failed == "" ? "" : " - NOT ACTIVE"));
                SetStatus(failed);
                CheckGuard();
                RefreshHooks();
            });
        }

        private static void SetStatus(string s)
        {
            Status = s;
            if (StatusChanged != null) StatusChanged();
        }

        // A swallowed button still owes its up for a while (three seconds at
        // most), and so does a swallowed thumb-button press.
        private static bool PendingUps()
        {
            long now = DateTime.UtcNow.Ticks;
            long window = 30000000;
            for (int i = 0; i < 3; i++)
                if (swallowUp[i] && now - swallowUpAt[i] < window) return true;
            return swallowedTriggerDown && trigger.Kind == TriggerKind.Mouse;
        }

        // Hooks only while something needs them: a capture, owed button ups,
        // a live session or a trigger that rides them.
        private static void RefreshHooks()
        {
            bool capturing = capture != null;
            bool sessioned = Session.Current != null;
            bool ups = PendingUps();
            bool wantMouse = capturing || ups || (!suspended && (trigger.Kind == TriggerKind.Mouse || sessioned));
            bool wantKey = capturing || (swallowedTriggerDown && trigger.UsesKeyHook) || (!suspended && trigger.UsesKeyHook);
            IntPtr mod = Native.GetModuleHandle(null);

            if (wantMouse && mouseHook == IntPtr.Zero)
            {
                mouseHook = Native.SetWindowsHookEx(Native.WH_MOUSE_LL, mouseProc, mod, 0);
                if (mouseHook == IntPtr.Zero) Log.Write("hook: mouse hook failed, error " + Marshal.GetLastWin32Error());
            }
            else if (!wantMouse && mouseHook != IntPtr.Zero)
            {
                Native.UnhookWindowsHookEx(mouseHook);
                mouseHook = IntPtr.Zero;
                Array.Clear(swallowUp, 0, swallowUp.Length);
            }
            if (wantKey && keyHook == IntPtr.Zero)
            {
                // A key held down across the change must not leave us thinking
                // it's still down, or the first release of a re-armed trigger
                // goes missing and the hold never ends.
                Array.Clear(keyDown, 0, keyDown.Length);
                keyHook = Native.SetWindowsHookEx(Native.WH_KEYBOARD_LL, keyProc, mod, 0);
                if (keyHook == IntPtr.Zero) Log.Write("hook: keyboard hook failed, error " + Marshal.GetLastWin32Error());
            }
            else if (!wantKey && keyHook != IntPtr.Zero)
            {
                Native.UnhookWindowsHookEx(keyHook);
                keyHook = IntPtr.Zero;
            }

            guardTimer.Enabled = trigger.Kind == TriggerKind.Mouse || trigger.UsesKeyHook;
        }

        public static string HookState
        {
            get { return "mouse hook " + (mouseHook != IntPtr.Zero ? "on" : "off") + ", keyboard hook " + (keyHook != IntPtr.Zero ? "on" : "off") + (suspended ? ", stood down (fullscreen app in front)" : ""); }
        }

        // The hooks come off while a fullscreen app is in front: low-level
        // hooks are subject to a timeout and Windows removes ours.
        private static void ForegroundCb(IntPtr hook, uint ev, IntPtr hwnd, int obj, int child, uint tid, uint time)
        {
            CheckGuard();
        }
        private static void CheckGuard()
        {
            bool fs = Placement.FullscreenInFront();
            if (capture != null)
            {
                if (fs) EndCapture(new CaptureResult { Cancelled = true, Fullscreen = true });
                return;
            }
            if (fs == suspended) return;
            suspended = fs;
            if (fs)
            {
                Session s = Session.Current;
                if (s != null) s.Send(SessionInput.Abort, 0);
                armed = false;
            }
            Log.Write(fs ? "guard: fullscreen app in front - hooks released" : "guard: fullscreen app gone - listening again");
            RefreshHooks();
        }

        // A session started or ended. Ending one while the hold is still
        // alive means the mouse hook has to come back for the release travel.
        public static void SessionChanged() { Post(RefreshHooks); }

        // --- Starting and ending a session (input thread) ---------------------

        private static void OnPress(Func<bool> held)
        {
            if (Paused || Session.Active > 0) return;
            if (trigger.IsModifierOnly && !armed) return;
            if (Entitlement.Expired) { TrialEnded(held); return; }
            if (Placement.FullscreenInFront())
            {
                Log.Write("RESULT skipped - fullscreen app in front");
                return;
            }
            // Remember who had focus: our own overlay pulls focus to itself the
            // instant it shows, so the release could no longer find it.
            Session.PressForeground = Native.GetForegroundWindow();
            Session.Begin(Placement.Hovered(), held, trigger);
            if (trigger.UsesHotkey) Haptics.FreePointer();
            RefreshHooks();
        }

        private static void Released()
        {
            Session s = Session.Current;
            if (s != null) s.Send(SessionInput.Release, 0);
        }

        // A press once the trial has ended shows the upsell instead of
        // starting a session.
        private static System.Threading.Timer expiredHold;
        private static long expiredDownAt;

        private static void TrialEnded(Func<bool> held)
        {
            if (!trigger.IsModifierOnly)
            {
                AppHost.ShowTrialEnded();
                return;
            }
            // A modifier combo only counts once it is still held after 550ms;
            // a timer does the waiting so the key hook never blocks.
            if (expiredHold != null) expiredHold.Dispose();
            expiredHold = new System.Threading.Timer(delegate
            {
                if (held()) AppHost.ShowTrialEnded();
            }, null, 550, Timeout.Infinite);
        }

        // Only a press held for 400ms or more counts as a hold while expired.
        private static bool ExpiredLongHold()
        {
            if (expiredDownAt == 0) return false;
            bool long_ = DateTime.UtcNow.Ticks - expiredDownAt >= 4000000;   // 400ms
            expiredDownAt = 0;
            return long_;
        }

        // --- The mouse hook ----------------------------------------------------

        // Runs inside Windows' input path on the input thread: everything it
        // does is either bookkeeping or a message down to the session thread,
        // because a WH_MOUSE_LL callback that takes too long gets the hook
        // removed outright.
        private static IntPtr MouseCb(int code, IntPtr wp, IntPtr lp)
        {
            int msg = (int)wp;
            if (code < 0 || msg == Native.WM_MOUSEMOVE) return Native.CallNextHookEx(mouseHook, code, wp, lp);
            Native.MSLLHOOKSTRUCT info = (Native.MSLLHOOKSTRUCT)Marshal.PtrToStructure(lp, typeof(Native.MSLLHOOKSTRUCT));
            if (info.extra == Native.InjectTag) return Native.CallNextHookEx(mouseHook, code, wp, lp);

            if (msg == Native.WM_XBUTTONDOWN || msg == Native.WM_XBUTTONUP)
            {
                int which = (int)(info.mouseData >> 16);    // 1 = XBUTTON1, 2 = XBUTTON2
                if (capture != null && OwnWindowInFront())
                {
                    if (msg == Native.WM_XBUTTONDOWN) EndCapture(new CaptureResult { Spec = TriggerSpec.MouseButton(which) });
                    return (IntPtr)1;
                }
                if (trigger.Kind == TriggerKind.Mouse && which == trigger.Button)
                {
                    if (msg == Native.WM_XBUTTONDOWN)
                    {
                        // A fullscreen app gets its button back.
                        if (Paused || suspended || Session.Active > 0 || Placement.FullscreenInFront()) { swallowedTriggerDown = false; return Native.CallNextHookEx(mouseHook, code, wp, lp); }
                        // Expired: the button passes through, and a long hold
                        // shows the upsell on release.
                        if (Entitlement.Expired) { swallowedTriggerDown = false; expiredDownAt = DateTime.UtcNow.Ticks; return Native.CallNextHookEx(mouseHook, code, wp, lp); }
                        swallowedTriggerDown = true;
                        TriggerHeld = true;
                        Post(() => OnPress(() => TriggerHeld));
                        return (IntPtr)1;
                    }
                    if (swallowedTriggerDown)
                    {
                        swallowedTriggerDown = false;
                        TriggerHeld = false;
                        Released();
                        Post(RefreshHooks);
                        return (IntPtr)1;
                    }
                    // A press passed through while expired shows the upsell
                    // if it was held long enough.
                    if (ExpiredLongHold()) Post(AppHost.ShowTrialEnded);
                }
                return Native.CallNextHookEx(mouseHook, code, wp, lp);
            }

            int btn = msg == Native.WM_LBUTTONDOWN || msg == Native.WM_LBUTTONUP ? 0
                : msg == Native.WM_RBUTTONDOWN || msg == Native.WM_RBUTTONUP ? 1
                : msg == Native.WM_MBUTTONDOWN || msg == Native.WM_MBUTTONUP ? 2 : -1;
            bool up = msg == Native.WM_LBUTTONUP || msg == Native.WM_RBUTTONUP || msg == Native.WM_MBUTTONUP;
            Session s = Session.Current;

            // The up side of a button press we swallowed.
            if (btn >= 0 && up && swallowUp[btn])
            {
                swallowUp[btn] = false;
                Post(RefreshHooks);
                return (IntPtr)1;
            }

            if (s != null)
            {
                // The wheel is only captured while the session grabs the mouse.
                if (msg == Native.WM_MOUSEWHEEL && s.Grabbing)
                {
                    s.Send(SessionInput.Wheel, (short)(info.mouseData >> 16));
                    return (IntPtr)1;
                }
                if ((msg == Native.WM_MOUSEWHEEL || msg == Native.WM_MOUSEHWHEEL) && !s.Shown && s.Trigger.IsModifierOnly)
                {
                    // e.g. Ctrl + wheel is a zoom, not a hold
                    s.Send(SessionInput.Abort, 0);
                }
                if (msg == Native.WM_MOUSEHWHEEL && s.Grabbing) return (IntPtr)1;
                if (btn >= 0 && !up)
                {
                    if (s.Grabbing)
                    {
                        swallowUp[btn] = true;
                        swallowUpAt[btn] = DateTime.UtcNow.Ticks;
                        s.Send(btn == 0 ? SessionInput.LeftDown : btn == 1 ? SessionInput.RightDown : SessionInput.MiddleDown, 0);
                        return (IntPtr)1;
                    }
                    if (s.Trigger.IsModifierOnly) s.Send(SessionInput.Abort, 0);    // Shift+click may be selecting text
                }
            }
            return Native.CallNextHookEx(mouseHook, code, wp, lp);
        }

        // --- The keyboard hook -------------------------------------------------

        // Three jobs, in order: feed a capture, act as the trigger while it's
        // Caps Lock or a lone modifier, or - most commonly - do nothing at all.
        private static IntPtr KeyCb(int code, IntPtr wp, IntPtr lp)
        {
            if (code < 0) return Native.CallNextHookEx(keyHook, code, wp, lp);
            Native.KBDLLHOOKSTRUCT info = (Native.KBDLLHOOKSTRUCT)Marshal.PtrToStructure(lp, typeof(Native.KBDLLHOOKSTRUCT));
            if (info.extra == Native.InjectTag) return Native.CallNextHookEx(keyHook, code, wp, lp);

            int msg = (int)wp;
            int vk = (int)info.vkCode & 0xFF;
            bool down = msg == Native.WM_KEYDOWN || msg == Native.WM_SYSKEYDOWN;
            bool was = keyDown[vk];
            keyDown[vk] = down;

            // Capture mode: report the key and take it away from the app.
            if (capture != null)
            {
                if (down)
                {
                    if (captureKeys.Contains(vk)) return (IntPtr)1;     // key repeat, already counted
                    if (!OwnWindowInFront()) return Native.CallNextHookEx(keyHook, code, wp, lp);   // someone else's shortcut is theirs to press
                    CaptureDown(vk);
                }
                else
                {
                    if (!captureKeys.Contains(vk)) return Native.CallNextHookEx(keyHook, code, wp, lp);
                    CaptureUp(vk);
                }
                return (IntPtr)1;
            }

            TriggerSpec t = trigger;

            // Caps Lock alone as the key.
            if (t.UsesKeyHook && !t.IsModifierOnly)
            {
                // Only Caps Lock matters here.
                if (vk != TriggerSpec.VK_CAPITAL) return Native.CallNextHookEx(keyHook, code, wp, lp);
                if (down)
                {
                    if (was)
                    {
                        // Auto-repeat while held: swallowed if the press was.
                        if (!swallowedTriggerDown) return Native.CallNextHookEx(keyHook, code, wp, lp);
                        return (IntPtr)1;
                    }
                    if (Paused || suspended || Session.Active > 0 || Placement.FullscreenInFront())
                    {
                        swallowedTriggerDown = false;
                        return Native.CallNextHookEx(keyHook, code, wp, lp);
                    }
                    if (Entitlement.Expired) { swallowedTriggerDown = false; expiredDownAt = DateTime.UtcNow.Ticks; return Native.CallNextHookEx(keyHook, code, wp, lp); }
                    swallowedTriggerDown = true;
                    TriggerHeld = true;
                    Post(() => OnPress(() => TriggerHeld));
                    return (IntPtr)1;    // swallowed, so Caps Lock doesn't toggle
                }
                if (swallowedTriggerDown)
                {
                    swallowedTriggerDown = false;
                    TriggerHeld = false;
                    Released();
                    Post(RefreshHooks);
                    return (IntPtr)1;
                }
                // The release of a press that passed through.
                if (ExpiredLongHold()) Post(AppHost.ShowTrialEnded);
                return Native.CallNextHookEx(keyHook, code, wp, lp);
            }

            if (t.IsModifierOnly)
            {
                if (down && !was)
                {
                    if (armed)
                    {
                        // While the hold is open, any other key is the app's
                        // shortcut (Ctrl + C while copying has to mean copy),
                        // and the trigger closes rather than firing mid-chord.
                        if (!IsTriggerKey(t, vk))
                        {
                            armed = false;
                            TriggerHeld = false;
                            Session s = Session.Current;
                            if (s != null) s.Send(SessionInput.Abort, 0);
                        }
                    }
                    else if (!Paused && !suspended && Session.Active == 0 && MatchesExactly(t, vk) && !Placement.FullscreenInFront())
                    {
                        armed = true;
                        TriggerHeld = true;
                        Post(() => OnPress(() => TriggerHeld));
                    }
                }
                else if (!down && armed && IsTriggerKey(t, vk))
                {
                    armed = false;
                    TriggerHeld = false;
                    Released();
                }
            }
            return Native.CallNextHookEx(keyHook, code, wp, lp);
        }

        // --- Matching modifier combos ------------------------------------------

        // Which member of the chord a key is. 0 = not a member (Caps Lock, a
        // letter...), which closes the hold the moment it's down.
        private static uint GroupOf(int vk)
        {
            switch (vk)
            {
                case 0xA4: case 0xA5: case 0x12: return TriggerSpec.MOD_ALT;
                case 0xA2: case 0xA3: case 0x11: return TriggerSpec.MOD_CTRL;
                case 0xA0: case 0xA1: case 0x10: return TriggerSpec.MOD_SHIFT;
                case 0x5B: case 0x5C: return TriggerSpec.MOD_WIN;
            }
            return 0;
        }

        // A key that went down while the hold was armed is only its own key if
        // we would have armed on it ourselves - otherwise it's the beginning
        // of a shortcut for the app underneath.
        private static bool IsTriggerKey(TriggerSpec t, int vk)
        {
            return t.Vk == 0 ? (GroupOf(vk) & t.Mods) != 0 : vk == t.Vk;
        }

        // Exactly these keys, and nothing else. A key still flagged down whose
        // release we missed (it happens across a fast tap) is checked against
        // the OS before it's allowed to sit in the way forever.
        private static bool MatchesExactly(TriggerSpec t, int current)
        {
            uint groups = 0;
            for (int vk = 1; vk < 256; vk++)
            {
                if (!keyDown[vk]) continue;
                if (vk != current && !Native.Down(vk))
                {
                    keyDown[vk] = false;
                    continue;
                }
                if (t.Vk != 0)
                {
                    if (vk != t.Vk) return false;
                }
                else
                {
                    uint g = GroupOf(vk);
                    if (g == 0 || (g & t.Mods) == 0) return false;
                    groups |= g;
                }
            }
            return t.Vk != 0 ? keyDown[t.Vk] : groups == t.Mods;
        }

        // Telling Windows a modifier went up without a shortcut making of it:
        // sending any real key in between stops a lone Alt release opening the
        // window menu and a lone Win release opening Start. No-op for anything else.
        public static void MaskModifierRelease(TriggerSpec t)
        {
            if (!t.IsModifierOnly) return;
            if ((t.Mods & (TriggerSpec.MOD_ALT | TriggerSpec.MOD_WIN)) == 0 && t.Vk != 0xA4 && t.Vk != 0xA5 && t.Vk != 0x5B && t.Vk != 0x5C) return;
            Native.SendKey(0xE8, false);
            Native.SendKey(0xE8, true);
        }

        // A tap that should reach whatever is underneath once its timing says
        // it wasn't a hold: the real thing only ever reaches Windows when
        // nothing else happens, so it has to be put back as close to one click
        // as possible (a down with nothing moving before the up takes as a
        // click, never as a drag).
        public static void PassThrough(TriggerSpec t)
        {
            if (t.Kind == TriggerKind.Mouse)
            {
                uint button = (uint)t.Button;
                Native.SendMouse(Native.MOUSEEVENTF_XDOWN, button);
                Native.SendMouse(Native.MOUSEEVENTF_XUP, button);
            }
            else if (t.Vk == TriggerSpec.VK_CAPITAL)
            {
                Native.SendKey(TriggerSpec.VK_CAPITAL, false);
                Native.SendKey(TriggerSpec.VK_CAPITAL, true);
            }
        }

        // --- Capture -----------------------------------------------------------

        public static void BeginCapture(Action<CaptureResult> done)
        {
            Post(() =>
            {
                captureKeys.Clear();
                captureUp.Clear();
                captureMainVk = 0;
                captureMods = 0;
                capture = done;
                // Keys already down don't count: only keys pressed from here
                // on make up the chord.
                Array.Clear(keyDown, 0, keyDown.Length);
                // The trigger has to have hooks for capture to see anything at
                // all, and a hotkey would fire on whatever combo got pressed.
                if (hotkeyRegistered) { Native.UnregisterHotKey(win.Handle, 1); hotkeyRegistered = false; }
                suspended = false;
                RefreshHooks();
            });
        }

        public static void CancelCapture()
        {
            Post(() => { if (capture != null) EndCapture(new CaptureResult { Cancelled = true }); });
        }

        private static void EndCapture(CaptureResult r)
        {
            Action<CaptureResult> cb = capture;
            capture = null;
            Apply(trigger);     // restore the previous (or just-accepted) trigger's hooks
            if (cb != null) ThreadPool.QueueUserWorkItem(_ => { try { cb(r); } catch (Exception e) { Log.Write("capture: callback failed (" + e.Message + ")"); } });
        }

        private static void CaptureDown(int vk)
        {
            if (vk == 0x1B && captureKeys.Count == 0) { EndCapture(new CaptureResult { Cancelled = true }); return; }
            if (GroupOf(vk) == 0)
            {
                // A real key takes the modifiers still held down with it.
                captureMainVk = vk;
                captureMods = 0;
                foreach (int k in captureKeys) if (!captureUp.Contains(k)) captureMods |= GroupOf(k);
            }
            captureKeys.Add(vk);
        }

        private static void CaptureUp(int vk)
        {
            captureUp.Add(vk);
            if (captureUp.Count < captureKeys.Count) return;

            CaptureResult r = new CaptureResult();
            if (captureMainVk != 0)
            {
                if (captureMods == 0 && !TriggerSpec.SafeAlone(captureMainVk))
                    r.Error = TriggerSpec.KeyName(captureMainVk) + " is used for typing. Hold Ctrl or Alt with it, or pick an F-key, Caps Lock or Right Ctrl.";
                else
                    r.Spec = TriggerSpec.Key(captureMainVk, captureMods);
            }
            else
            {
                uint groups = 0;
                int last = 0;
                foreach (int k in captureKeys) { groups |= GroupOf(k); last = k; }
                if ((groups & TriggerSpec.MOD_WIN) != 0)
                    r.Error = "The Windows key opens Start, so it cannot be a hold key. Try Right Ctrl, Caps Lock or Ctrl + Alt.";
                else if (captureKeys.Count == 1 && groups == TriggerSpec.MOD_SHIFT)
                    r.Error = "Shift alone is used for typing capitals. Try Right Ctrl, Caps Lock or Ctrl + Alt.";
                else if (captureKeys.Count == 1) r.Spec = TriggerSpec.Key(last, 0);
                else r.Spec = TriggerSpec.Key(0, groups);
            }
            EndCapture(r);
        }

        private static bool OwnWindowInFront()
        {
            uint pid;
            Native.GetWindowThreadProcessId(Native.GetForegroundWindow(), out pid);
            return pid == OwnPid;
        }

        public static void Stop()
        {
            Post(() =>
            {
                if (hotkeyRegistered) Native.UnregisterHotKey(win.Handle, 1);
                if (mouseHook != IntPtr.Zero) Native.UnhookWindowsHookEx(mouseHook);
                if (keyHook != IntPtr.Zero) Native.UnhookWindowsHookEx(keyHook);
                if (fgHook != IntPtr.Zero) Native.UnhookWinEvent(fgHook);
                mouseHook = keyHook = fgHook = IntPtr.Zero;
                Application.ExitThread();
            });
        }
    }

}

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace ZalbeRio
{
    /// <summary>
    /// The one display thread and its windows.
    /// </summary>
    internal static class Stage
    {
        static Thread thread;
        static readonly ManualResetEvent ready = new ManualResetEvent(false);
        /// <summary>
        /// overlays is a plain Dictionary with no lock; other threads reach it through Post.
        /// </summary>
        static readonly ConcurrentQueue<Action> work = new ConcurrentQueue<Action>();
        static readonly Dictionary<string, ZoneOverlay> overlays = new Dictionary<string, ZoneOverlay>();
        static Host host;

        public static void Start()
        {
            // Background so it never keeps the process alive; Windows Forms windows need STA.
            thread = new Thread(Loop) { IsBackground = true, Name = "stage" };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // Waits at most 3 s; if Loop is late, host may still be null and Post only queues.
            ready.WaitOne(3000);
        }

        /// <summary>
        /// WM_APP + 1, in the range for private messages.
        /// </summary>
        const int WM_WORK = 0x8001;

        static void Loop()
        {
            host = new Host();
            // Created on this thread so Tick runs here, beside the overlays it frees.
            idle = new System.Windows.Forms.Timer { Interval = FreeAfterMs };
            // a surface nobody has touched for a while is let go
            idle.Tick += (a, b) => { idle.Stop(); foreach (var o in overlays.Values) o.FreeSurface(); };
            // A failed first sync is logged and ready is still set, so Start does not wait the
            // full 3 s.
            try { SyncScreens(); }
            catch (Exception ex) { Log.Write("stage: " + ex.Message); }
            ready.Set();
            Application.Run();
        }

        [DllImport("user32.dll")] static extern bool PostMessage(IntPtr h, int msg, IntPtr w, IntPtr l);

        /// <summary>Run work on the display thread. Safe from any thread.</summary>
        public static void Post(Action a)
        {
            work.Enqueue(a);
            // Before host exists the action is only queued; it runs when a later Post reaches the
            // window.
            if (host != null) PostMessage(host.Handle, WM_WORK, IntPtr.Zero, IntPtr.Zero);
        }

        /// <summary>
        /// Bring the overlay windows in line with the monitors, creating
        /// overlays for new ones and dropping ones that are gone.
        /// </summary>
        public static void SyncScreens()
        {
            var screens = Screen.AllScreens;
            // Any change in names, bounds or working areas rebuilds every overlay; an unchanged
            // set returns at once.
            var sig = string.Join(";", screens.Select(s => s.DeviceName + s.Bounds + s.WorkingArea));
            if (sig == screenSet) return;
            foreach (var o in overlays.Values) o.Dispose();
            overlays.Clear();
            foreach (var s in screens) overlays[LayoutStore.Key(s)] = new ZoneOverlay(s);
            screenSet = sig;
        }

        public static IEnumerable<ZoneOverlay> Overlays { get { return overlays.Values; } }

        /// <summary>Each screen's own overlay.</summary>
        public static ZoneOverlay Overlay(Screen s)
        {
            ZoneOverlay o;
            if (!overlays.TryGetValue(LayoutStore.Key(s), out o))
            {
                o = new ZoneOverlay(s);
                overlays[LayoutStore.Key(s)] = o;
                // The signature no longer describes overlays, so the next SyncScreens rebuilds.
                screenSet = null;
            }
            return o;
        }

        public static void HideAll() { foreach (var o in overlays.Values) o.Hide(); }
        static string screenSet;

        // while there is work to do there is nothing to reclaim
        public static void Busy() { idle.Stop(); }
        /// <summary>
        /// Stop then Start restarts the full two-minute countdown.
        /// </summary>
        public static void Quiet() { idle.Stop(); idle.Start(); }

        // surfaces are freed after two minutes without use
        const int FreeAfterMs = 120000;
        static System.Windows.Forms.Timer idle;

        /// <summary>
        /// The message window of the display thread: keeps it alive and runs
        /// the queued work.
        /// </summary>
        class Host : NativeWindow
        {
            public Host()
            {
                CreateHandle(new CreateParams { Caption = Product.Name + " stage", Parent = new IntPtr(-3) }); // message-only
            }

            protected override void WndProc(ref Message m)
            {
                if (m.Msg == WM_WORK)
                {
                    Action a;
                    // One message drains the whole queue; a failing action is logged and the rest
                    // still run.
                    while (Stage.work.TryDequeue(out a))
                        try { a(); }
                        catch (Exception ex) { Log.Write("stage: " + ex); }
                    return;
                }
                base.WndProc(ref m);
            }
        }
    }
}

using System;
using System.IO;
using System.Threading;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace ZalbeRio {
    // The vibration while a window is pushed to a zone, written straight to
    // the mouse over its HID++ collection.
    //
    // Everything here is device work - finding the HID collection, resolving
    // the feature index, reading and raising the level - so it runs on its own
    // thread and nothing that happens on it can stall a mouse event or a drag.
    internal static class Haptics {
        const byte Soft = 0x03, Crisp = 0x02;
        const int OpPlay = 0, OpBoost = 1, OpRestore = 2, OpPointer = 3, OpRestoreSaved = 4, OpDetect = 5, OpRestoreNow = 6;

        // A raised level is put back this long after the last gesture
        const int RestoreAfterMs = 1500;

        // The control id of the Actions button
        const byte ActionsCidHi = 0x00, ActionsCidLo = 0x53;

        // A tick that waited in the queue longer than this is a gesture already
        // over, so it is dropped rather than played late
        const int LateMs = 200;

        static string CachePath { get { return Product.DataFile("haptic-device.txt"); } }
        static string RestorePath { get { return Product.DataFile("haptic-restore.txt"); } }
        static string path; static byte dev, feat, reprog;
        static FileStream fs;
        static Thread worker;
        static bool boosted;

        // One queue, so the tick and the boost that are asked for in the same
        // instant are written in the order they were asked for
        static readonly BlockingCollection<long> queue = new BlockingCollection<long>(new ConcurrentQueue<long>());
        public static event Action DetectDone;
        // Whether a mouse answered the last time one was looked for
        public static volatile bool Present;
        public static bool Guest;

        public static bool Enabled { get { return Entitlement.IsPro && Settings.HapticsOn; } }

        static DateTime last = DateTime.MinValue;
        static void Enqueue(int op, byte arg) { queue.TryAdd((long)Environment.TickCount << 16 | (op << 8) | arg); }

        public static void Start() {
            if (worker != null) return;
            worker = new Thread(Run) { IsBackground = true, Name = "haptics" };
            worker.Start();
            if (!Guest && File.Exists(RestorePath)) Enqueue(OpRestoreSaved, 0);
        }

        public static void Press() { Play(Soft, true); }
        public static void Zone() { Play(Soft, false); }
        public static void Layout() { Play(Crisp, false); }
        public static void Release() { Play(Crisp, true); }

        // Never blocks the caller; ticks closer than 35 ms or behind a long
        // queue are skipped unless they must play
        static void Play(byte form, bool always) {
            if (!Enabled) return;
            if (!always && ((DateTime.UtcNow - last).TotalMilliseconds < 35 || queue.Count > 6)) return;
            last = DateTime.UtcNow;
            Enqueue(OpPlay, form);
        }
        static volatile bool boostQueued;
        public static void Boost() { if (Enabled && Settings.HapticLevel > 0) { boostQueued = true; Enqueue(OpBoost, 0); } }
        public static void Restore() {
            if (boostQueued) { boostQueued = false; Enqueue(OpRestore, 0); }
        }

        // Puts the level back at once rather than after the idle wait
        public static void RestoreNow() {
            boostQueued = false;
            Enqueue(OpRestoreNow, 0);
        }

        // Clears RAW_XY on the Actions button so the cursor moves while it is held
        public static void FreePointer() { Enqueue(OpPointer, 0); }

        // Looks for the mouse again now rather than after the back-off
        public static void Detect() {
            nextDiscovery = DateTime.MinValue;
            missLogged = false;
            Enqueue(OpDetect, 0);
        }

        // Both ticks played in turn with the level raised, so they can be felt
        public static void TestSequence() {
            if (!Enabled) return;
            ThreadPool.QueueUserWorkItem(_ => {
                RestoreNow();
                Boost();
                Thread.Sleep(300);
                foreach (var form in new byte[] { Soft, Soft, Soft, Crisp, Crisp }) {
                    Play(form, true);
                    Thread.Sleep(450);
                }
                Restore();
            });
        }

        // A level left raised by an earlier run that ended without putting it back
        public static void RestoreSavedNow() {
            try {
                if (!File.Exists(RestorePath)) return;
                int level;
                if (!int.TryParse(File.ReadAllText(RestorePath).Trim(), out level)) { File.Delete(RestorePath); return; }
                Open();
                if (fs != null) { Send(42, 1, (byte)level); Log.Write("haptics: restored saved level " + level); }
                File.Delete(RestorePath);
            } catch (Exception e) { Log.Write("haptics: restore failed (" + e.Message + ")"); }
            finally { Close(); }
        }

        static void Run() {
            // A restore waits until this moment, so a quick run of gestures
            // keeps the level raised between them
            DateTime idleSince = DateTime.MaxValue;
            while (true) {
                long item;
                int wait = idleSince == DateTime.MaxValue ? -1 : (int)Math.Max(0,
                    Math.Ceiling((idleSince - DateTime.UtcNow).TotalMilliseconds));
                if (!queue.TryTake(out item, wait)) {
                    idleSince = DateTime.MaxValue;
                    Do(OpRestoreNow, 0);
                    continue;
                }
                int op = (int)((item >> 8) & 0xFF); byte arg = (byte)(item & 0xFF);
                if (op == OpPlay && Environment.TickCount - (int)(item >> 16) > LateMs) continue;
                if (op == OpRestore) idleSince = DateTime.UtcNow.AddMilliseconds(RestoreAfterMs);
                else { if (op == OpBoost || op == OpRestoreNow) idleSince = DateTime.MaxValue; Do(op, arg); }
            }
        }

        static void Do(int op, byte arg) {
            for (int attempt = 0; attempt < 2; attempt++) {
                try {
                    if (fs == null) Open();
                    if (op == OpDetect) { if (DetectDone != null) DetectDone(); break; }
                    if (fs == null) break;
                    // A guest mouse only plays ticks and has its pointer flag cleared
                    if (Guest && op != OpPlay && op != OpPointer) break;
                    if (op == OpPlay) Send(0x4A, arg, 0);
                    else if (op == OpBoost) DoBoost();
                    else if (op == OpRestoreNow) {
                        if (boostedTo >= 0 && savedLevel >= 0) Send(0x2A, 1, (byte)savedLevel);
                        boostedTo = -1; boosted = false;
                        try { File.Delete(RestorePath); } catch { }
                    }
                    else if (op == OpRestoreSaved) {       // boot: a previous run died while a level was held
                        int saved;
                        if (int.TryParse(File.ReadAllText(RestorePath).Trim(), out saved)) { Send(0x2A, 1, (byte)saved); Log.Write("haptics: restored level " + saved + " left raised by an earlier run"); }
                        File.Delete(RestorePath);
                    }
                    else if (op == OpPointer) ClearRawXY();
                    break;
                } catch (Exception e) {
                    // Unplugging and turning the mouse off are the same to the
                    // write; drop the connection and try again
                    Log.Write("haptics: write failed (" + e.Message + ") - rediscovering");
                    Close();
                    try { File.Delete(CachePath);
                    } catch { }
                    path = null; reprog = 0;
                }
            }
        }

        // The level the mouse had before it was raised, put back by the restore
        static int savedEnabled = -1, savedLevel = -1;
        static int boostedTo = -1;
        static void DoBoost() {
            if (boosted || boostedTo >= 0) return;
            // A level saved on disk by an earlier run is the one to go back to
            int remembered;
            if (File.Exists(RestorePath) && int.TryParse(File.ReadAllText(RestorePath).Trim(), out remembered)) {
                savedEnabled = 1; savedLevel = remembered;
                Send(0x2A, 1, (byte)Math.Max(remembered, Settings.HapticLevel));
                boostedTo = Math.Max(remembered, Settings.HapticLevel);
                boosted = true;
                return;
            }
            byte[] cur = Hid.Ask(path, new byte[] { 0x11, dev, feat, 0x1A }, 150);
            if (cur == null) { boosted = true; return; }
            savedEnabled = cur[4] & 0x01; savedLevel = cur[5];
            int wanted = Settings.HapticLevel;
            if (savedEnabled == 1 && savedLevel < wanted) {
                try { Product.EnsureDataDir(); File.WriteAllText(RestorePath, savedLevel.ToString()); } catch { }
                Send(0x2A, 1, (byte)wanted);
                boostedTo = wanted;
            }
            boosted = true;
        }

        static void ClearRawXY() {
            if (reprog == 0) {
                byte[] r = Hid.Ask(path, new byte[] { 0x11, dev, 0, 0x0A, 0x1B, 0x04 }, 350);
                if (r == null) throw new IOException("no answer resolving 0x1B04");
                if (r[4] == 0) return;          // not fitted, so there is no RAW_XY to clear either
                reprog = r[4];
            }
            byte[] g = Hid.Ask(path, new byte[] { 0x11, dev, reprog, 0x2A, ActionsCidHi, ActionsCidLo }, 350);
            if (g == null) return;
            int flags = g[6];
            if ((flags & 0x10) == 0) return;
            var set = new byte[20];
            set[0] = 0x11; set[1] = dev; set[2] = reprog; set[3] = 0x3A; set[4] = ActionsCidHi; set[5] = ActionsCidLo;
            set[6] = (byte)(0x22 | (flags & 0x01)); set[7] = 0; set[8] = ActionsCidLo;
            fs.Write(set, 0, set.Length); fs.Flush();
            Log.Write("pointer: Actions button had RAW_XY (flags 0x" + flags.ToString("X2") +
                ") - cleared so the cursor moves while it is held");
        }

        static void Send(byte fn, byte p0, byte p1) {
            var buf = new byte[20];
            buf[0] = 0x11; buf[1] = dev; buf[2] = feat; buf[3] = fn; buf[4] = p0; buf[5] = p1;
            fs.Write(buf, 0, buf.Length); fs.Flush();
        }

        static void Open() {
            if (path == null) {
                try {
                    var parts = File.ReadAllText(CachePath).Split('|');
                    path = parts[0]; dev = byte.Parse(parts[1]); feat = byte.Parse(parts[2]);
                } catch { path = null; }
            }
            if (path == null && !Discover()) { Present = false; return; }
            var h = Hid.Open(path);
            if (h == null) { path = null; try { File.Delete(CachePath); } catch { } Present = false; return; }
            fs = new FileStream(h, FileAccess.ReadWrite, 20, false); Present = true;
        }
        static void Close() { try { if (fs != null) fs.Dispose(); } catch { } fs = null; }

        static DateTime nextDiscovery = DateTime.MinValue;
        static bool Discover() {
            if (DateTime.UtcNow < nextDiscovery) return false;
            foreach (var col in Hid.LongCollections(0x046D)) {
                foreach (byte d in col.Value ? new byte[] { 0xFF } : new byte[] { 0x02, 1, 3, 4, 5, 6, 0xFF }) {
                    byte[] r = Hid.Ask(col.Key, new byte[] { 0x11, d, 0, 0x0A, 0x19, 0xB0 }, 350);
                    if (r == null || r.Length <= 4 || r[2] != 0 || r[4] == 0) continue;
                    path = col.Key; dev = d; feat = r[4];
                    try {
                        Product.EnsureDataDir();
                        File.WriteAllText(CachePath, col.Key + "|" + d + "|" + feat);
                    } catch { }
                    Log.Write("haptics: MX Master 4 found (device 0x" + d.ToString("X2") + ", feature 0x" + feat.ToString("X2") + ", " + (col.Value ? "Bluetooth" : "receiver") + ")");
                    return true;
                }
            }
            if (!missLogged) { missLogged = true; Log.Write("haptics: no MX Master 4 found; Logitech HID collections: " + Hid.LastScan); }
            nextDiscovery = DateTime.UtcNow.AddSeconds(60);
            return false;
        }
        static bool missLogged;
    }
}

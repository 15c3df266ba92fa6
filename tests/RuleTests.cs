using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace ZalbeRio.Tests
{
    // The rules the jobs rest on, one group each.
    public class RuleTests
    {
        [Fact]
        public void SettingsFileRoundTripAndClamps()
        {
            using (var d = new Fresh())
            {
                Settings.Trigger = TriggerSpec.Key(0x7C, TriggerSpec.MOD_CTRL);
                Settings.Tap = TapAction.NextMonitor;
                Settings.RestoreW = 0.5; Settings.RestoreH = 0.625;
                Settings.HapticsOn = false; Settings.HapticLevel = 40; Settings.ShowStrip = false; Settings.SetupDone = true;
                Settings.FirstRunTicks = 111; Settings.LastSeenTicks = 222; Settings.TrialCheckedTicks = 333;
                Settings.LicenseKey = "K-1"; Settings.ActivationId = "a1"; Settings.LicenseCheckedTicks = 444;
                Settings.CheckUpdates = false; Settings.UpdateCheckedTicks = 555;
                Settings.UpdatePending = "2.0.0"; Settings.UpdateTried = "1.9.0"; Settings.UpdateTriedTicks = 666;
                Settings.Save();
                var ini = d.At("settings.ini");
                var saved = File.ReadAllText(ini);

                Product.DataDir = Fresh.Temp();   // the defaults, then the file again
                Settings.Load();
                Settings.Trigger = TriggerSpec.Default;
                Settings.Tap = TapAction.Maximize;
                Assert.True(Settings.CheckUpdates && Settings.LicenseKey == "");
                Product.DataDir = d.Dir;
                Settings.Load();
                Assert.Equal(0.625, Settings.RestoreH);
                Settings.Save();
                Assert.Equal(saved, File.ReadAllText(ini));

                File.WriteAllText(ini, "haptic_level=150\nrestore_w=0.1\nrestore_h=7\ntap=5\ntrigger=mouse:3\n");
                Settings.Load();
                Assert.Equal(100, Settings.HapticLevel);
                Assert.Equal(0.3, Settings.RestoreW);
                Assert.Equal(1.0, Settings.RestoreH);
                Assert.Equal(TapAction.NextMonitor, Settings.Tap);   // out of range: kept
                Assert.Equal("key:124:2", Settings.Trigger.Serialize());
                File.WriteAllText(ini, "haptic_level=-4\n");
                Settings.Load();
                Assert.Equal(0, Settings.HapticLevel);
            }
        }

        [Fact]
        public void TriggerSpecParseSerializeAndItsMechanism()
        {
            // stored form -> what it rides, whether a tap can pass through, the tap it starts with
            var cases = new Dictionary<string, string>
            {
                { "mouse:2", "mouse hook, pass, Maximize" },
                { "key:124:0", "hotkey, -, Maximize" },           // F13
                { "key:20:2", "hotkey, -, Maximize" },            // Ctrl + Caps Lock
                { "key:20:0", "key hook, pass, Maximize" },       // Caps Lock alone
                { "key:163:0", "key hook, pass, PassThrough" },   // Right Ctrl alone
                { "key:0:3", "key hook, pass, PassThrough" },     // Ctrl + Alt
            };
            foreach (var c in cases)
            {
                var t = TriggerSpec.Parse(c.Key);
                Assert.Equal(c.Key, t.Serialize());
                Assert.Equal(c.Value, (t.UsesHotkey ? "hotkey" : t.UsesKeyHook ? "key hook" : "mouse hook")
                    + (t.CanPassThrough ? ", pass, " : ", -, ") + t.DefaultTap);
            }
            foreach (var bad in new[] { "mouse:3", "key:0:0", "key:x:0", "pen:1", "" }) Assert.Null(TriggerSpec.Parse(bad));
        }

        [Fact]
        public void EntitlementTiersAndTheClocksHighWaterMark()
        {
            using (new Fresh())
            {
                Assert.Equal("Pro trial, 7 days left", Entitlement.Describe());
                Entitlement.SimulatedDays = 6.5;
                Assert.Equal("Pro trial, 1 day left", Entitlement.Describe());
                Entitlement.SimulatedDays = 7;
                Assert.Equal("Trial ended", Entitlement.Describe());
                Assert.False(Entitlement.IsPro);
                // a key and an activation make it Pro; a key alone or a "dev" activation does not
                Settings.LicenseKey = "K-1";
                Assert.True(Entitlement.Expired);
                Settings.ActivationId = "dev";
                Assert.True(Entitlement.Expired);
                Settings.ActivationId = "act-1";
                Assert.Equal(Tier.Pro, Entitlement.Tier);
                Settings.LicenseKey = Settings.ActivationId = "";
                Entitlement.SimulatedDays = 0;

                // the clock set back: now is never before the latest time seen
                Settings.LastSeenTicks = DateTime.UtcNow.AddDays(8).Ticks;
                Assert.True(Entitlement.Now.Ticks >= Settings.LastSeenTicks);
                Assert.True(Entitlement.Expired);
                Settings.LastSeenTicks = 0;

                // the settings file cleared: the registry still knows the first run
                Entitlement.Remember(DateTime.UtcNow.AddDays(-9).Ticks, DateTime.UtcNow.Ticks);
                Settings.FirstRunTicks = Settings.LastSeenTicks = 0;
                Entitlement.InitFirstRun();
                Assert.True(Entitlement.Expired);
            }
        }

        [Fact]
        public async Task TrialServerFloorAndTheEarlierDateRule()
        {
            using (new Fresh())
            using (var srv = new Server("--seen old-device=2026-09-20T00:00:00Z"))
            {
                srv.PointAtMe();
                var first = Settings.FirstRunTicks;
                // older than the day the server started: not an honest answer
                TrialServer.DeviceOverride = "old-device";
                var said = await TrialServer.Check();
                Assert.StartsWith("server first run 2026-09-20", said);
                Assert.Equal(first, Settings.FirstRunTicks);
                Assert.True(Settings.LastSeenTicks > 0 && Settings.TrialCheckedTicks > 0);   // the server's clock seen

                // only an earlier date than this PC knows is taken
                TrialServer.DeviceOverride = "new-device";
                await TrialServer.Check();   // the server first sees it now
                var fiveDaysAgo = DateTime.UtcNow.AddDays(-5).Ticks;
                Settings.FirstRunTicks = fiveDaysAgo;
                said = await TrialServer.Check();
                Assert.DoesNotContain("taken", said);
                Assert.Equal(fiveDaysAgo, Settings.FirstRunTicks);
                Assert.Equal(2, Entitlement.TrialDaysLeft);
            }
        }

        [Fact]
        public void PlacementTargetRectAndTheRestoreRectangle()
        {
            var area = new Rectangle(100, 50, 1000, 800);
            Assert.Equal(new Rectangle(600, 50, 500, 800), Placement.TargetRect(new Variant("right", 0.5, 0, 0.5, 1), area));
            Assert.Equal(area, Placement.TargetRect(new Variant("anchor", 0, 0, 0, 0), area));
            var thirds = ZoneLayouts.Find("L1").Zones.Select(v => Placement.TargetRect(v, area)).ToList();
            Assert.Equal(new[] { 100, 433, 767, 1100 }, new[] { thirds[0].Left, thirds[1].Left, thirds[2].Left, thirds[2].Right });
            Assert.True(thirds[0].Right == thirds[1].Left && thirds[1].Right == thirds[2].Left);

            using (var d = new Fresh())
            {
                File.WriteAllText(d.At("desk.txt"), "0x3001\tNotes\tNotepad\t10\t10\t300\t200\tnormal\n");
                Environment.SetEnvironmentVariable("WIN32_DESK", d.At("desk.txt"));
                try
                {
                    var h = new IntPtr(0x3001);
                    var a = Screen.PrimaryScreen.WorkingArea;
                    Func<int, int, string> restored = (w, hh) => "restored to " + w + " x " + hh;
                    Settings.RestoreW = 0.5; Settings.RestoreH = 0.25;
                    Assert.Equal("maximized", Placement.ToggleMax(h));
                    Assert.Equal(restored(a.Width / 2, a.Height / 4), Placement.ToggleMax(h));
                    Assert.Contains(string.Join("\t", a.Left + (a.Width - a.Width / 2) / 2, a.Top + (a.Height - a.Height / 4) / 2, a.Width / 2, a.Height / 4),
                        File.ReadAllText(d.At("desk.txt")));
                    Entitlement.SimulatedDays = 8;   // not Pro: the default size
                    Placement.ToggleMax(h);
                    Assert.Equal(restored((int)Math.Round(a.Width * 0.76), (int)Math.Round(a.Height * 0.88)), Placement.ToggleMax(h));
                }
                finally { Environment.SetEnvironmentVariable("WIN32_DESK", null); }
            }
        }

        // What a capture of these keys (pressed in order, let go in order) comes back with.
        static string Captured(params int[] keys)
        {
            Func<string, FieldInfo> f = n => typeof(Input).GetField(n, BindingFlags.NonPublic | BindingFlags.Static);
            ((HashSet<int>)f("captureKeys").GetValue(null)).Clear();
            ((HashSet<int>)f("captureUp").GetValue(null)).Clear();
            f("captureMainVk").SetValue(null, 0);
            f("captureMods").SetValue(null, 0u);
            CaptureResult got = null;
            var done = new ManualResetEventSlim();
            f("capture").SetValue(null, new Action<CaptureResult>(r => { got = r; done.Set(); }));
            foreach (var k in keys) UiTest.Call(typeof(Input), "CaptureDown", k);
            foreach (var k in keys) UiTest.Call(typeof(Input), "CaptureUp", k);
            Assert.True(done.Wait(5000));
            return got.Error ?? got.Spec.Serialize();
        }

        [Fact]
        public void CaptureRefusesTypingKeysTheWinKeyAndShiftAlone()
        {
            Assert.Equal("A is used for typing. Hold Ctrl or Alt with it, or pick an F-key, Caps Lock or Right Ctrl.", Captured(0x41));
            Assert.Equal("The Windows key opens Start, so it cannot be a hold key. Try Right Ctrl, Caps Lock or Ctrl + Alt.", Captured(0xA2, 0x5B));
            Assert.Equal("Shift alone is used for typing capitals. Try Right Ctrl, Caps Lock or Ctrl + Alt.", Captured(0xA0));
            Assert.Equal("key:65:2", Captured(0xA2, 0x41));   // Ctrl + A
            Assert.Equal("key:124:0", Captured(0x7C));        // F13
            Assert.Equal("key:163:0", Captured(0xA3));        // Right Ctrl
            Assert.Equal("key:0:3", Captured(0xA4, 0xA2));    // Alt + Ctrl
        }
    }
}

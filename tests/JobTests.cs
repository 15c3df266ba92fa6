using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using static ZalbeRio.Tests.UiTest;

namespace ZalbeRio.Tests
{
    // One test per job (GAPS.md J1-J18; J17 is in LayoutTests), through the program's own code.
    public class JobTests
    {
        const string Note = "0x1001|Notes - Editor|Notepad|100|100|600|400|normal\n";

        static Rectangle Area { get { return Screen.PrimaryScreen.WorkingArea; } }

        static string DeskLine(Run r) { return File.ReadAllLines(r.Desk)[0]; }

        static string Rect(Rectangle b) { return "\t" + b.X + "\t" + b.Y + "\t" + b.Width + "\t" + b.Height + "\t"; }

        [Fact]
        public void J1_FirstStartOpensSetupThenSettingsAndBackgroundOpensNothing()
        {
            using (var r = new Run(""))
                r.Wait(() => Run.Shown("Thumbtile setup"), "a first start shows no setup wizard");
            using (var r = new Run("", "setup_done=1"))
                r.Wait(() => Run.Shown("Thumbtile"), "a start after setup shows no Settings");
            using (var r = new Run("--background", "setup_done=1"))
            {
                r.Wait(() => r.Log.Contains("start: Thumbtile ") && r.Win32Log.Contains("hotkey: register"), "no start, or F13 not registered");
                Thread.Sleep(1500);
                Assert.False(Run.Shown("Thumbtile") || Run.Shown("Thumbtile setup"), "--background opened a window");
            }
        }

        [Fact]
        public void J2_PauseAndResumeGreyTheTrayIcon()
        {
            using (var d = new Fresh())
            {
                AppHost.SetPaused(true);
                Assert.True(Input.Paused);
                using (var live = AppIcon.Tray(false).ToBitmap())
                using (var grey = AppIcon.Tray(true).ToBitmap())
                {
                    bool colour = false;
                    for (int y = 0; y < live.Height; y++)
                        for (int x = 0; x < live.Width; x++)
                        {
                            Color c = grey.GetPixel(x, y), l = live.GetPixel(x, y);
                            Assert.True(c.R == c.G && c.G == c.B && c.A == l.A * 3 / 5, "paused icon not grey at " + x + "," + y);
                            colour |= l.A > 0 && (l.R != l.G || l.G != l.B);
                        }
                    Assert.True(colour, "the live icon has no colour to lose");
                }
                AppHost.SetPaused(false);
                Assert.False(Input.Paused);
                Assert.Contains("resumed", d.Log);
            }
        }

        [Fact]
        public void J3_WizardQuickPickAndFinishStoreTheTrigger()
        {
            using (new Fresh())
            {
                var w = new WizardWindow();
                w.Show();
                w.GoStep(1);
                Click(Find<UiButton>(w, "Right Ctrl"));
                Click(Find<UiButton>(w, "Use this button"));
                Click(Find<UiButton>(w, "Skip the test"));
                Assert.False(Settings.SetupDone);
                Click(Find<UiButton>(w, "Finish"));
                Settings.Load();
                Assert.True(Settings.SetupDone);
                Assert.Equal("key:163:0", Settings.Trigger.Serialize());
                Assert.Equal(TapAction.PassThrough, Settings.Tap);   // a lone modifier's tap passes through
            }
        }

        [Fact]
        public void J4_ButtonPageQuickPickAndTapAction()
        {
            using (new Fresh())
            {
                var w = SettingsWindow.CreateOffscreen();
                w.Go("trigger");
                var tap = All(w).OfType<Segmented>().First();
                Assert.Contains(2, tap.Disabled);   // F13 has nothing to pass through
                Click(Find<UiButton>(w, "Back button"));
                Assert.Equal("mouse:1", Settings.Trigger.Serialize());
                Assert.True(Until(() => tap.IsDisposed));   // the page is built again for the new button
                tap = All(w).OfType<Segmented>().First();
                ClickAt(tap, new Point(tap.Width - 10, tap.Height / 2));
                Settings.Load();
                Assert.Equal("mouse:1", Settings.Trigger.Serialize());
                Assert.Equal(TapAction.PassThrough, Settings.Tap);
            }
        }

        [Fact]
        public void J5_LayoutsPageLibraryWheelAndUseEvery()
        {
            using (new Fresh())
            {
                var s = Screen.PrimaryScreen;
                var w = SettingsWindow.CreateOffscreen();
                w.Go("layouts");
                var lib = All(w).OfType<ChipGrid>().First(g => !g.WheelMode);
                Func<int, Rectangle> chip = i => (Rectangle)Call(lib, "Chip", i), plus = i => (Rectangle)Call(lib, "Button", i);
                // the library: new, capture, then the built-ins (no layouts of your own yet)
                var l3 = ZoneLayouts.Find("L3");
                ClickAt(lib, Center(chip(2 + 3)));
                Assert.Same(l3, LayoutStore.Layout(s));
                ClickAt(lib, Center(plus(2 + 4)));
                Assert.True(LayoutStore.OwnWheel(s));
                Assert.Equal(new[] { "L3", "L4" }, LayoutStore.Wheel(s).Select(l => l.Id));
                LayoutStore.Reload();   // kept in the data folder
                Assert.Same(l3, LayoutStore.Layout(s));
                Click(Find<UiButton>(w, "Use every layout"));
                Assert.False(LayoutStore.OwnWheel(s));
            }
        }

        static Point Center(Rectangle r) { return new Point(r.X + r.Width / 2, r.Y + r.Height / 2); }

        static void Split(SplitCanvas c, double fx)
        {
            Raise(c, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, (int)(c.Width * fx), c.Height / 2, 0));
        }

        [Fact]
        public void J6_EditorSplitsUndoesNamesAndSaves()
        {
            using (new Fresh())
            {
                var s = Screen.PrimaryScreen;
                var ed = LayoutEditor.CreateOffscreen(s, null, 0.5, 0.5);
                var canvas = All(ed).OfType<SplitCanvas>().First();
                Split(canvas, 0.4);
                Split(canvas, 0.6);
                Assert.Equal(3, canvas.Tree.Count);
                Click(Find<UiButton>(ed, "Undo"));
                All(ed).OfType<UiTextBox>().First().Box.Text = "Two of mine";
                Click(Find<UiButton>(ed, "Save"));
                CustomLayouts.Reload();
                var saved = CustomLayouts.All.Single();
                Assert.Equal("Two of mine", saved.Name);
                Assert.Equal(2, saved.Zones.Count);
                Assert.Equal(saved.Id, LayoutStore.Layout(s).Id);
            }
        }

        [Fact]
        public void J7_CaptureTurnsTheWindowsIntoALayout()
        {
            using (var d = new Fresh())
            {
                var s = Screen.PrimaryScreen;
                var a = s.WorkingArea;
                File.WriteAllText(d.At("desk.txt"), string.Format("0x2001\tMail - Inbox\tMail\t{0}\t{1}\t{2}\t{3}\tnormal\n0x2002\tweb - Browser\tWeb\t{4}\t{1}\t{5}\t{3}\tnormal\n",
                    a.Left, a.Top, a.Width / 2, a.Height, a.Left + a.Width / 2, a.Width - a.Width / 2));
                Environment.SetEnvironmentVariable("WIN32_DESK", d.At("desk.txt"));
                try
                {
                    string note;
                    var tree = Capture.Of(s, out note);
                    Assert.Equal(2, tree.Count);
                    Assert.Equal("From 2 windows: Inbox, Browser", note);
                    var ed = LayoutEditor.CreateOffscreenCaptured(s, tree, note);
                    Click(Find<UiButton>(ed, "Save"));
                    var saved = CustomLayouts.All.Single();
                    Assert.Equal(new[] { 0.0, 0.5 }, saved.Zones.Select(z => Math.Round(z.X, 2)));
                }
                finally { Environment.SetEnvironmentVariable("WIN32_DESK", null); }
            }
        }

        [Fact]
        public void J8_BehaviorPageStartAndStripTogglesAreKept()
        {
            using (new Fresh())
            {
                var w = SettingsWindow.CreateOffscreen();
                w.Go("behavior");
                var card = Find<UiLabel>(w, "Show the layout strip while holding").Parent;
                var login = card.Controls.OfType<Toggle>().First();
                ClickAt(login, new Point(5, 5));
                Assert.True(StartupLink.Enabled);
                Assert.Contains("--background", File.ReadAllText(StartupLink.LinkPath));
                ClickAt(login, new Point(5, 5));
                Assert.False(File.Exists(StartupLink.LinkPath));
                ClickAt(card.Controls.OfType<Toggle>().ElementAt(1), new Point(5, 5));
                Settings.ShowStrip = true;
                Settings.Load();
                Assert.False(Settings.ShowStrip);
            }
        }

        [Fact]
        public void J9_HapticsPageFindsTheMouseAndTestPlays()
        {
            using (var d = new Fresh())
            {
                Environment.SetEnvironmentVariable("WIN32_LOG", d.At("win32.log"));
                try
                {
                    // the mouse was last found on its receiver, and is on Bluetooth now
                    File.WriteAllText(d.At("haptic-device.txt"), @"\\?\hid#vid_046d&pid_c548&mi_02&col02#8&2b3c4d5e&0&0002#{4d1e55b2-f16f-11cf-88cb-001111000030}|2|11");
                    Haptics.Start();
                    var w = SettingsWindow.CreateOffscreen();
                    w.Go("haptics");
                    Assert.True(Until(() => All(w).Any(c => c.Text.StartsWith("No MX Master 4 found"))), "the old path answered");
                    Click(Find<UiButton>(w, "Detect again"));
                    Assert.True(Until(() => All(w).Any(c => c.Text == "MX Master 4 connected")), "no MX Master 4 found");
                    Assert.True(Haptics.Present);
                    Click(Find<UiButton>(w, "Test"));
                    Assert.True(Until(() => File.Exists(d.At("win32.log")) && File.ReadAllText(d.At("win32.log")).Contains("play form 0x02")),
                        "the test played nothing");
                    Assert.Contains("play form 0x03", File.ReadAllText(d.At("win32.log")));
                }
                finally { Environment.SetEnvironmentVariable("WIN32_LOG", null); }
            }
        }

        [Fact]
        public void J10_LicensePageAsksForAKeyAndShowsTheRefusal()
        {
            using (new Fresh())
            using (var srv = new Server())
            {
                srv.PointAtMe();
                var w = SettingsWindow.CreateOffscreen();
                w.Go("license");
                var act = Find<UiButton>(w, "Activate");
                Click(act);
                Assert.True(Until(() => All(w).Any(c => c.Text == "Paste your license key first, then press Activate.")));
                All(w).OfType<UiTextBox>().First().Box.Text = "TT-1234-5678";
                Click(act);
                Assert.True(Until(() => All(w).Any(c => c.Text.StartsWith("This key is not valid."))), "no refusal shown");
                Assert.Equal("", Settings.LicenseKey);
                Assert.Equal(Tier.Trial, Entitlement.Tier);
            }
        }

        [Fact]
        public void J11_DiagnosticsNameEachMonitorAndTheVersion()
        {
            using (new Fresh())
            {
                var w = SettingsWindow.CreateOffscreen();
                w.Go("about");
                Assert.Contains(All(w), c => c.Text.StartsWith("Version " + Product.DisplayVersion));
                Click(Find<UiButton>(w, "Copy diagnostics"));
                Assert.Contains(All(w), c => c.Text == "Copied");
                var text = Clipboard.GetText();
                Assert.Contains("Thumbtile " + Product.Version, text);
                foreach (var s in Screen.AllScreens) Assert.Contains("monitor " + s.DeviceName + " ", text);
            }
        }

        [Fact]
        public void J12_HoldDragReleaseMovesTheWindowIntoTheZone()
        {
            var feed = "move 300 300;xdown 1;sleep 100;move 700 300;sleep 200;move " + (Area.Right - 100) + " 400;sleep 400;xup 1";
            using (var r = new Run("--background", "trigger=mouse:1;setup_done=1", Note, feed))
            {
                var right = Placement.TargetRect(ZoneLayouts.Find("L0").Zones[1], Area);
                r.Wait(() => DeskLine(r).Contains(Rect(right) + "normal"), "the window did not land in the right half");
                r.Wait(() => r.Log.Contains("RESULT ok - Right ½ (Halves)"), "no result line");
            }
        }

        [Fact]
        public void J13_TapMaximizesAndTapAgainRestores()
        {
            var feed = "move 300 300;xdown 1;sleep 50;xup 1;sleep 1500;xdown 1;sleep 50;xup 1";
            using (var r = new Run("--background", "trigger=mouse:1;setup_done=1", Note, feed))
            {
                r.Wait(() => DeskLine(r).Contains("\tmax\t"), "the tap did not maximize");
                r.Wait(() => r.Log.Contains("RESULT ok - tap: restored"), "the second tap did not restore");
                Assert.EndsWith("\tnormal", DeskLine(r));
            }
        }

        [Fact]
        public void J14_WhileHoldingRightClickCancelsWheelSwitchesMiddleThrows()
        {
            const string hold = "move 300 300;xdown 1;sleep 100;move 330 300;sleep 300;";
            var feed = hold + "down right;up right;sleep 100;xup 1;sleep 1000;"
                + hold + "wheel -120;sleep 200;xup 1;sleep 1000;"
                + hold + "middle;sleep 200;xup 1";
            using (var r = new Run("--background", "trigger=mouse:1;setup_done=1", Note, feed, null,
                "-screen 0 1280x800x24 -screen 1 800x1280x24 +xinerama"))
            {
                r.Wait(() => r.Log.Contains("RESULT ok - thrown"), "middle click threw nothing");
                var results = r.Log.Split('\n').Where(l => l.Contains("RESULT")).ToArray();
                Assert.Equal(3, results.Length);
                Assert.Contains("RESULT cancelled - right click", results[0]);
                Assert.Contains("(Thirds)", results[1]);   // the wheel's next layout after Halves
                Assert.Contains("RESULT ok - thrown to monitor 2 (middle click)", results[2]);
                Assert.True(int.Parse(DeskLine(r).Split('\t')[6]) > 800, "not on the portrait monitor: " + DeskLine(r));

                // a fullscreen window comes to the front: the guard stands the hooks down, and a hold moves nothing
                var before = File.ReadAllText(r.Desk);
                File.WriteAllText(r.Desk, "0x3001\tGame\tGame\t0\t0\t1280\t800\tfull\n" + before);
                r.Wait(() => r.Log.Contains("guard: fullscreen app in front - hooks released"), "the guard did not stand down");
                File.AppendAllText(r.Feed, hold.Replace(";", "\n") + "xup 1\n");
                Thread.Sleep(2500);
                Assert.Equal(3, r.Log.Split('\n').Count(l => l.Contains("RESULT")));
                Assert.EndsWith(before, File.ReadAllText(r.Desk));
            }
        }

        [Fact]
        public async System.Threading.Tasks.Task J15_TheTrialServersEarlierDateEndsTheTrialAndAPressShowsTheUpsell()
        {
            var tenDaysAgo = DateTime.UtcNow.AddDays(-10).ToString("yyyy-MM-ddTHH:mm:ssZ");
            using (var d = new Fresh())
            using (var srv = new Server("--seen j15-device=" + tenDaysAgo))
            {
                srv.PointAtMe();
                TrialServer.DeviceOverride = "j15-device";
                Settings.Trigger = TriggerSpec.MouseButton(1);
                Settings.SetupDone = true;
                Assert.Equal(Tier.Trial, Entitlement.Tier);
                Assert.Contains("(earlier than this PC knew: taken)", await TrialServer.Check());
                Assert.True(Entitlement.Expired);
                // the program starts from what was saved, and a long press gets the License page
                using (var r = new Run("--background", File.ReadAllText(d.At("settings.ini")), Note, "move 300 300;xdown 1;sleep 600;xup 1", srv))
                {
                    r.Wait(() => Run.Shown("Thumbtile"), "the press did not show the License page");
                    Assert.Contains("Trial ended", r.Log);
                    Assert.DoesNotContain("RESULT", r.Log);
                    Assert.Equal(Note.Replace("|", "\t").Trim(), DeskLine(r));
                }
            }
        }

        [Fact]
        public void J16_UpdateDownloadsAndChecksTheSignature()
        {
            using (var d = new Fresh())
            using (var srv = new Server("--version 9.9.9"))
            {
                srv.PointAtMe();
                // signed by a certificate made for the run, one this PC does not trust yet: refused
                Updates.CheckLater(0, true);
                Assert.True(Until(() => d.Log.Contains("9.9.9 refused: no valid signature"), 20000), d.Log);
                Assert.Null(Updates.Ready);
                srv.Trust();
                Updates.CheckLater(0, true);
                Assert.True(Until(() => Updates.Ready != null, 20000), d.Log);
                Assert.Equal("9.9.9", Updates.Available);
                Assert.True(File.Exists(Updates.Ready));
                var w = SettingsWindow.CreateOffscreen();
                w.Go("about");
                Assert.Contains(All(w), c => c.Text == "Update ready: Thumbtile 9.9.9");
                w.Close();

                // the served installer is changed after it was signed: refused
                var served = Path.Combine(srv.State, "Thumbtile-Setup-9.9.9.exe");
                var bytes = File.ReadAllBytes(served);
                bytes[0x50] ^= 0xFF;
                File.WriteAllBytes(served, bytes);
                File.Delete(Updates.Ready);
                Updates.Ready = Updates.Available = null;
                Settings.UpdatePending = "";
                Updates.CheckLater(0, true);
                Assert.True(Until(() => d.Log.Contains("9.9.9 refused: changed since it was signed"), 20000),
                    d.Log);
                Assert.Null(Updates.Ready);
            }
        }

        [Fact]
        public void J18_RenderWritesEveryPageAsPng()
        {
            var dir = Fresh.Temp();
            var desk = "0x2001|Mail - Inbox|Mail|0|0|600|700|normal\n0x2002|Web|Web|600|0|600|700|normal\n";
            using (var r = new Run("--render " + dir, "setup_done=1", desk, "", null, "-screen 0 1280x1024x24"))
            {
                r.Wait(() => r.P.HasExited, "--render did not end", 60000);
                Assert.True(r.P.ExitCode == 0, r.Output);
            }
            var names = new[] { "trigger", "layouts", "behavior", "haptics", "license", "about" }.Select(p => "settings-" + p)
                .Concat(new[] { "setup-0", "setup-1", "setup-2", "setup-3", "editor", "editor-captured" });
            foreach (var n in names)
                using (var png = Image.FromFile(Path.Combine(dir, n + ".png")))
                    Assert.True(png.Width >= 600 && png.Height >= 300, n + " is " + png.Size);
            Fresh.Gone(dir);
        }
    }
}

using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ZalbeRio
{
    // The program: its start, the tray icon and the UI thread everything else posts to.
    internal static class AppHost
    {
        private static Control ui;            // created on the UI thread, for posting to it
        private static NotifyIcon tray;
        private static ToolStripMenuItem pauseItem;
        private static WizardWindow wizard;

        [STAThread]
        private static int Main(string[] args)
        {
            if (args.Length >= 2 && args[0] == "--selftest") return SelfTest.Layouts(args[1]);

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Settings.Load();
            Entitlement.InitFirstRun();
            if (args.Length >= 2 && args[0] == "--render") { Render(args[1]); return 0; }

            ui = new Control();
            ui.CreateControl();
            Log.Write("start: " + Product.Name + " " + Product.Version + ", " + Entitlement.Describe());
            Stage.Start();
            Input.Start();
            Input.Apply(Settings.Trigger);
            Haptics.Start();
            TrialServer.CheckLater(10, true, TrialChecked);
            Updates.CheckLater(60, false);
            SystemEvents.DisplaySettingsChanged += (s, e) => MonitorNames.Refresh();
            // while it runs: the clock's high-water mark moves on, and the daily asks come round
            var hourly = new Timer { Interval = 3600 * 1000, Enabled = true };
            hourly.Tick += (s, e) =>
            {
                Entitlement.Touch();
                TrialServer.CheckLater(0, true, TrialChecked);
                Updates.CheckLater(0, false);
                // a downloaded update installs while the user is away (ten minutes without input)
                if (Updates.Ready != null && Native.IdleMs >= 600 * 1000) Updates.Install(true);
            };

            tray = new NotifyIcon { Text = Product.Name, ContextMenuStrip = Menu() };
            tray.MouseClick += (s, e) => { if (e.Button == MouseButtons.Left) OpenMain(); };
            RefreshTray();
            tray.Visible = true;

            if (!Settings.SetupDone) ShowWizard();
            else if (!args.Contains("--background")) SettingsWindow.Open();
            Application.Run();
            return 0;
        }

        private static void TrialChecked()
        {
            Entitlement.RaiseChanged();
            RefreshTray();
        }

        private static ContextMenuStrip Menu()
        {
            var menu = new ContextMenuStrip { Renderer = new DarkMenuRenderer(), ShowImageMargin = false, ShowCheckMargin = true, Font = Ui.F(13f) };
            menu.Items.Add("Settings", null, (s, e) => SettingsWindow.Open());
            menu.Items.Add("Layouts", null, (s, e) => SettingsWindow.Open("layouts"));
            menu.Items.Add("License", null, (s, e) => SettingsWindow.Open("license"));
            menu.Items.Add(new ToolStripSeparator());
            pauseItem = new ToolStripMenuItem("Pause snapping", null, (s, e) => SetPaused(!Input.Paused));
            menu.Items.Add(pauseItem);
            menu.Items.Add("Quit", null, (s, e) => Quit());
            return menu;
        }

        // Setup comes first until it is finished.
        private static void OpenMain()
        {
            if (!Settings.SetupDone) ShowWizard();
            else SettingsWindow.Open();
        }

        private static void OnUi(Action a)
        {
            if (ui == null) return;
            if (ui.InvokeRequired) ui.BeginInvoke(a);
            else a();
        }

        /// <summary>A press after the trial: the License page and a note. Safe from any thread.</summary>
        public static void ShowTrialEnded()
        {
            OnUi(() =>
            {
                SettingsWindow.Open("license");
                Notify("Your trial has ended", "Get " + Product.Name + " Pro to keep snapping.");
            });
        }

        public static void Notify(string title, string text)
        {
            OnUi(() => { if (tray != null) tray.ShowBalloonTip(5000, title, text, ToolTipIcon.None); });
        }

        public static void RefreshTray()
        {
            OnUi(() =>
            {
                if (tray == null) return;
                var was = tray.Icon;
                tray.Icon = AppIcon.Tray(Input.Paused);
                if (was != null) was.Dispose();
                string tip = Product.Name + (Input.Paused ? " (paused)" : "") + "\n" + Settings.Trigger.Describe() + "\n" + Entitlement.Describe();
                tray.Text = tip.Length > 63 ? tip.Substring(0, 63) : tip;   // the longest tip Windows takes
                pauseItem.Checked = Input.Paused;
            });
        }

        public static void SetPaused(bool paused)
        {
            Input.Paused = paused;
            Log.Write(paused ? "paused" : "resumed");
            RefreshTray();
            OnUi(() => { if (SettingsWindow.Instance != null) SettingsWindow.Instance.RefreshSide(); });
        }

        public static void ShowWizard()
        {
            OnUi(() =>
            {
                if (wizard == null || wizard.IsDisposed)
                {
                    wizard = new WizardWindow();
                    wizard.FormClosed += (s, e) => wizard = null;
                    wizard.Show();
                }
                wizard.Activate();
            });
        }

        public static void Quit()
        {
            Input.Stop();
            Haptics.RestoreSavedNow();
            tray.Visible = false;
            tray.Dispose();
            // the overlays let go of their surfaces on their own thread before GDI+ goes down with the program
            var gone = new System.Threading.ManualResetEvent(false);
            Stage.Post(() => { foreach (var o in Stage.Overlays) o.Dispose(); gone.Set(); });
            gone.WaitOne(2000);
            Application.Exit();
        }

        // --render: every Settings page, the setup steps and the layout editor as PNG files.
        private static void Render(string dir)
        {
            Directory.CreateDirectory(dir);
            Screen s = Screen.PrimaryScreen;
            var settings = SettingsWindow.CreateOffscreen();
            foreach (var page in new[] { "trigger", "layouts", "behavior", "haptics", "license", "about" })
            {
                settings.Go(page);
                Application.DoEvents();
                using (var bmp = settings.RenderWholePage()) bmp.Save(Path.Combine(dir, "settings-" + page + ".png"), ImageFormat.Png);
            }
            settings.Close();

            var wiz = new WizardWindow { Location = new Point(-30000, -30000), ShowInTaskbar = false };
            wiz.Show();
            for (int i = 0; i < 4; i++)
            {
                wiz.GoStep(i);
                Save(wiz, Path.Combine(dir, "setup-" + i + ".png"));
            }
            wiz.Close();

            var ed = LayoutEditor.CreateOffscreen(s, ZoneLayouts.For(ZoneLayouts.Portrait(s))[1], 0.3, 0.5);
            Save(ed, Path.Combine(dir, "editor.png"));
            ed.Close();
            string note;
            var captured = Capture.Of(s, out note);
            if (captured == null) return;   // no windows on the monitor, nothing to show
            ed = LayoutEditor.CreateOffscreenCaptured(s, captured, note);
            Save(ed, Path.Combine(dir, "editor-captured.png"));
            ed.Close();
        }

        private static void Save(Form f, string path)
        {
            Application.DoEvents();
            using (var bmp = new Bitmap(f.Width, f.Height))
            {
                f.DrawToBitmap(bmp, new Rectangle(0, 0, bmp.Width, bmp.Height));
                bmp.Save(path, ImageFormat.Png);
            }
        }
    }
}

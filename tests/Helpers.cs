using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

// The program is all statics: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalbeRio.Tests
{
    // An in-process test's own data folder, default settings and a trial on its first day;
    // the trial's registry key is cleared before and after.
    class Fresh : IDisposable
    {
        public static readonly string Root = Up(Path.GetDirectoryName(typeof(Fresh).Assembly.Location));
        public readonly string Dir = Temp();

        static string Up(string d) { return File.Exists(Path.Combine(d, "stubs", "run")) ? d : Up(Path.GetDirectoryName(d.TrimEnd('/'))); }

        public static string Temp()
        {
            var d = Path.Combine(Path.GetTempPath(), "tt-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(d);
            return d;
        }

        public static void Gone(string dir)
        {
            try { Directory.Delete(dir, true); } catch (IOException) { }
        }

        public Fresh()
        {
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Thumbtile", false);
            Product.DataDir = Dir;
            File.Delete(StartupLink.LinkPath);   // no startup shortcut yet
            Settings.Load();   // an empty folder: the defaults
            Settings.Trigger = TriggerSpec.Default;
            Settings.Tap = TapAction.Maximize;
            Settings.FirstRunTicks = DateTime.UtcNow.Ticks;
            Entitlement.SimulatedDays = 0;
            TrialServer.DeviceOverride = null;
            Input.Paused = false;
            Updates.Available = Updates.Ready = null;
            LayoutStore.Reload();
            CustomLayouts.Reload();
        }

        public string At(string name) { return Path.Combine(Dir, name); }

        public string Log { get { return string.Join("\n", Server.Lines(At("log.txt"))); } }

        public void Dispose()
        {
            foreach (Form f in Application.OpenForms.Cast<Form>().ToList()) f.Dispose();
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Thumbtile", false);
            Gone(Dir);
        }
    }

    // Finding and using the controls of a real window.
    static class UiTest
    {
        public static IEnumerable<Control> All(Control c)
        {
            foreach (Control k in c.Controls)
            {
                yield return k;
                foreach (var d in All(k)) yield return d;
            }
        }

        public static T Find<T>(Control root, string text) where T : Control
        {
            return All(root).OfType<T>().First(c => c.Text == text);
        }

        public static void Click(Control c) { Raise(c, "OnClick", EventArgs.Empty); }

        public static void ClickAt(Control c, System.Drawing.Point p, MouseButtons b = MouseButtons.Left)
        {
            Raise(c, "OnMouseClick", new MouseEventArgs(b, 1, p.X, p.Y, 0));
        }

        public static void Raise(Control c, string on, EventArgs e)
        {
            typeof(Control).GetMethod(on, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(c, new object[] { e });
        }

        public static object Call(object o, string method, params object[] args)
        {
            var t = o as Type ?? o.GetType();
            return t.GetMethod(method, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
                .Invoke(o is Type ? null : o, args);
        }

        // Pumps the UI thread until the condition holds or the time is up.
        public static bool Until(Func<bool> ok, int ms = 10000)
        {
            var end = DateTime.UtcNow.AddMilliseconds(ms);
            while (!ok())
            {
                if (DateTime.UtcNow > end) return false;
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return true;
        }
    }

    // The server stand-ins (stubs/servers.py) on a free loopback port, with a state of their own.
    class Server : IDisposable
    {
        public readonly string State = Fresh.Temp(), Base;
        readonly Process p;

        public Server(string args = "")
        {
            var said = Path.Combine(State, "said.txt");
            p = Sh("exec python3 '" + Fresh.Root + "/stubs/servers.py' --state '" + State + "' " + args + " >'" + said + "' 2>&1");
            string line = null;
            Assert.True(UiTest.Until(() => (line = Lines(said).FirstOrDefault(l => l.StartsWith("listening on "))) != null, 60000),
                "servers.py did not start: " + string.Join("\n", Lines(said)));
            Base = "http://" + line.Substring("listening on ".Length);
        }

        // This PC trusts the certificate the update server signs with, as Windows trusts the
        // vendor's: it goes into the user's trusted roots until the server goes.
        public void Trust()
        {
            signer = new X509Certificate2(Path.Combine(State, "signer.cer"));
            using (var roots = new X509Store(StoreName.Root, StoreLocation.CurrentUser)) { roots.Open(OpenFlags.ReadWrite); roots.Add(signer); }
        }
        X509Certificate2 signer;

        public void PointAtMe()
        {
            TrialServer.Url = Base + "/trial";
            License.Url = Base + "/license";
            Updates.Url = Base + "/update";
        }

        public static string[] Lines(string f)
        {
            try { using (var s = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) return new StreamReader(s).ReadToEnd().Split('\n'); }
            catch (IOException) { return new string[0]; }
        }

        public static Process Sh(string script, Dictionary<string, string> env = null)
        {
            var psi = new ProcessStartInfo("setsid", "sh -c \"" + script.Replace("\"", "\\\"") + "\"") { UseShellExecute = false };
            if (env != null)
                foreach (var kv in env)
                    if (kv.Value == null) psi.EnvironmentVariables.Remove(kv.Key);
                    else psi.EnvironmentVariables[kv.Key] = kv.Value;
            return Process.Start(psi);
        }

        // The whole process group: stubs/run stops what it started on TERM.
        public static void Stop(Process p)
        {
            if (p.HasExited) return;
            Kill("-TERM", p.Id);
            if (!p.WaitForExit(10000)) Kill("-KILL", p.Id);
        }

        static void Kill(string sig, int group)
        {
            Process.Start(new ProcessStartInfo("kill", sig + " -- -" + group) { UseShellExecute = false }).WaitForExit();
        }

        public void Dispose()
        {
            if (signer != null)
                using (var roots = new X509Store(StoreName.Root, StoreLocation.CurrentUser)) { roots.Open(OpenFlags.ReadWrite); roots.Remove(signer); }
            Stop(p);
            Fresh.Gone(State);
        }
    }

    // The built program run through the Windows stand-in (stubs/run), as a new user starts it:
    // a HOME of its own (Mono keeps the data folder and the registry there), a desk, a feed
    // and the stand-in's log in it, and the servers of the test.
    class Run : IDisposable
    {
        public readonly string Home = Fresh.Temp();
        public readonly Process P;
        readonly Server own;

        public string Data { get { return Path.Combine(Home, ".local/share/Thumbtile"); } }
        public string Desk { get { return Path.Combine(Home, "desk.txt"); } }
        public string Feed { get { return Path.Combine(Home, "feed.txt"); } }
        public string Log { get { return string.Join("\n", Server.Lines(Path.Combine(Data, "log.txt"))); } }
        public string Win32Log { get { return string.Join("\n", Server.Lines(Path.Combine(Home, "win32.log"))); } }
        public string Output { get { return string.Join("\n", Server.Lines(Path.Combine(Home, "out.txt"))); } }

        // settings: settings.ini lines, or null for a first start; desk: desk lines; feed: after a 3 s wait
        public Run(string args, string settings = null, string desk = "", string feed = "", Server server = null, string xvfb = null)
        {
            Directory.CreateDirectory(Data);
            if (settings != null) File.WriteAllText(Path.Combine(Data, "settings.ini"), settings.Replace(";", "\n") + "\n");
            File.WriteAllText(Desk, desk.Replace("|", "\t"));
            File.WriteAllText(Feed, "sleep 3000\n" + feed.Replace(";", "\n") + "\n");
            if (server == null) server = own = new Server();
            var env = new Dictionary<string, string>
            {
                { "HOME", Home }, { "WIN32_DESK", Desk }, { "WIN32_FEED", Feed },
                { "WIN32_LOG", Path.Combine(Home, "win32.log") },
                { "THUMBTILE_TRIAL_URL", server.Base + "/trial" }, { "THUMBTILE_LICENSE_URL", server.Base + "/license" },
                { "THUMBTILE_UPDATE_URL", server.Base + "/update" },
            };
            if (xvfb != null) { env["DISPLAY"] = null; env["XVFB_ARGS"] = xvfb; }
            P = Server.Sh("exec '" + Fresh.Root + "/stubs/run' " + args + " >'" + Home + "/out.txt' 2>&1", env);
        }

        public void Wait(Func<bool> ok, string what, int ms = 30000)
        {
            Assert.True(UiTest.Until(ok, ms), what + "\n--- log.txt:\n" + Log + "\n--- win32.log:\n" + Win32Log
                + "\n--- desk:\n" + string.Join("\n", Server.Lines(Desk)) + "\n--- output:\n" + Output);
        }

        // Whether a window of that title is on the screen (the display the run shares with the tests).
        public static bool Shown(string title)
        {
            var x = new ProcessStartInfo("xwininfo", "-name \"" + title + "\"") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var p = Process.Start(x))
            {
                var o = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return o.Contains("Map State: IsViewable");
            }
        }

        public void Dispose()
        {
            Server.Stop(P);
            if (own != null) own.Dispose();
            Fresh.Gone(Home);
        }
    }
}

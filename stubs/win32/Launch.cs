// Stands in for Windows starting Thumbtile.exe: under Mono it gives the program its own
// command line (so Application.ExecutablePath is Thumbtile.exe), gives WinForms the
// message-only parent Windows has (HWND_MESSAGE) and the machine id Windows keeps
// (MachineGuid), points the server URLs at the ones named in the environment, then
// runs the program's own Main and ends the process with it.
//   mono Launch.exe path/to/Thumbtile.exe [arguments...]
using System;
using System.Collections;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;

static class Launch
{
    // The hidden window that stands under HWND_MESSAGE for the whole run.
    static NativeWindow parent;

    [STAThread]
    static int Main(string[] args)
    {
        var exe = Assembly.LoadFrom(args[0]);
        args[0] = exe.Location;
        mono_runtime_set_main_args(args.Length, args);
        MessageParent();
        MachineGuid();
        PointAt(exe, "ZalbeRio.TrialServer", "THUMBTILE_TRIAL_URL");
        PointAt(exe, "ZalbeRio.License", "THUMBTILE_LICENSE_URL");
        PointAt(exe, "ZalbeRio.Updates", "THUMBTILE_UPDATE_URL");

        var main = exe.GetType("ZalbeRio.AppHost", true).GetMethod("Main", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        var rest = new string[args.Length - 1];
        Array.Copy(args, 1, rest, 0, rest.Length);
        int rc;
        try { rc = (int)main.Invoke(null, new object[] { rest }); }
        catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
        // Windows ends a process's other threads where they stand; Mono's teardown would
        // free the code that its background threads are still running
        Console.Out.Flush();
        Console.Error.Flush();
        _exit(rc);
        return rc;
    }

    [DllImport("libc")] static extern void _exit(int status);
    [DllImport("__Internal")] static extern int mono_runtime_set_main_args(int argc, string[] argv);

    // Mono can't create a window under HWND_MESSAGE (-3): a hidden window of
    // its own is entered under that handle in WinForms' table of windows, so
    // CreateParams.Parent = -3 makes a child of it that is never shown.
    static void MessageParent()
    {
        parent = new NativeWindow();
        parent.CreateHandle(new CreateParams { Caption = "HWND_MESSAGE" });
        var windows = (Hashtable)typeof(Control).Assembly.GetType("System.Windows.Forms.Hwnd", true)
            .GetField("windows", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
        lock (windows) windows[new IntPtr(-3)] = windows[parent.Handle];
    }

    // Windows names every installation with a GUID; Mono's registry starts without one.
    static void MachineGuid()
    {
        try
        {
            using (var k = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                if (k.GetValue("MachineGuid") == null) k.SetValue("MachineGuid", Guid.NewGuid().ToString());
        }
        catch { }   // a registry this user may not write: the program runs without a machine id
    }

    // For win32.c, which keeps the window in front: the top-level X window of the form
    // behind a handle when that form takes the front on showing, else 0 (the zone
    // overlays and the note are shown without activation; a menu is no form).
    static IntPtr Front(IntPtr handle)
    {
        const BindingFlags any = BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        var type = typeof(Control).Assembly.GetType("System.Windows.Forms.Hwnd", true);
        var hwnd = type.GetMethod("ObjectFromHandle", any).Invoke(null, new object[] { handle });
        var form = hwnd == null ? null : Control.FromHandle((IntPtr)type.GetProperty("Handle", any).GetValue(hwnd)) as Form;
        if (form == null || (bool)typeof(Form).GetProperty("ShowWithoutActivation", any).GetValue(form)) return IntPtr.Zero;
        return (IntPtr)type.GetField("whole_window", any).GetValue(hwnd);
    }

    static void PointAt(Assembly exe, string type, string variable)
    {
        var url = Environment.GetEnvironmentVariable(variable);
        if (string.IsNullOrEmpty(url)) return;
        exe.GetType(type, true).GetField("Url", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).SetValue(null, url);
    }
}

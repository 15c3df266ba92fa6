/*
 * Turns starting with Windows on or off by creating or deleting a shortcut in the current user's
 * Startup folder. Enabled only checks whether that file exists. The shortcut is built through the
 * shell's COM link object: its target, arguments, working directory and description are set, and
 * then it is saved through IPersistFile. Errors are logged, never thrown.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace ZalbeRio
{
    // START WITH WINDOWS = one shortcut in shell:startup.
    //
    //   No registry value: deleting the shortcut is all it takes to turn it off.
    //   --background: start quietly.
    static partial class StartupLink
    {
        /// <summary>
        /// SpecialFolder.Startup is the per-user folder, so this affects only the current account.
        /// </summary>
        public static string LinkPath
            { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup), Product.Name + ".lnk"); } }

        /// <summary>
        /// Any file with this name counts, wherever it points.
        /// </summary>
        public static bool Enabled { get { return File.Exists(LinkPath); } }

        /// <summary>
        /// Set(true) writes the shortcut again each time, pointing it at wherever the executable
        /// runs from now.
        /// </summary>
        public static void Set(bool on)
        {
            try
            {
                if (!on)
                {
                    if (File.Exists(LinkPath)) File.Delete(LinkPath);
                    Log.Write("startup: shortcut removed");
                    return;
                }
                var link = (IShellLinkW)new ShellLink();
                link.SetPath(Application.ExecutablePath);
                link.SetArguments("--background");
                // The working directory is the executable's folder, so relative paths resolve
                // there when the program starts at logon.
                link.SetWorkingDirectory(Path.GetDirectoryName(Application.ExecutablePath));
                link.SetDescription(Product.Name);
                ((System.Runtime.InteropServices.ComTypes.IPersistFile)link).Save(LinkPath, true);
                Log.Write("startup: shortcut created -> " + Application.ExecutablePath);
            }
            catch (Exception e) { Log.Write("startup: " + e.Message); }
        }

        /// <summary>
        /// Creating this class with new activates the COM object, which is then cast to IShellLinkW
        /// and IPersistFile.
        /// </summary>
        [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
        class ShellLink { }   // the shell's CLSID_ShellLink

        /// <summary>
        /// With an IUnknown-based interface, each method's position is its vtable slot. The
        /// declarations must keep the native order, even where a method is not called here, or
        /// calls land on the wrong method.
        /// </summary>
        [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("000214F9-0000-0000-C000-000000000046")]
        interface IShellLinkW
        {
            void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder f, int n, IntPtr fd, uint flags);
            void GetIDList(out IntPtr p);
            void SetIDList(IntPtr p);
            void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder s, int n);
            void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string s);
            void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder s, int n);
            void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string s);
            void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder s, int n);
            void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string s);
            void GetHotkey(out short k); void SetHotkey(short k);
            void GetShowCmd(out int c); void SetShowCmd(int c);
            void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder s, int n, out int i);
            void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string s, int i);
            void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string s, uint r);
            void Resolve(IntPtr h, uint flags);
            void SetPath([MarshalAs(UnmanagedType.LPWStr)] string s);
        }
    }
}

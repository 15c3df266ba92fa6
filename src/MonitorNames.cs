/*
 * Maps each GDI display device name (such as \\.\DISPLAY2) to the friendly monitor name that
 * Windows reports through the display-configuration API. Of loads the map on first use and keeps
 * it until Refresh clears it. Load reads the active display paths and asks for the source and
 * target name of each path. Any screen the map has no name for is called "Display N" instead.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ZalbeRio
{
    // Monitor names: the name Windows knows each screen by ("Samsung zuid",
    // "LG noord", "Benq midden"), not GDI's "\\.\DISPLAY2" which is meaningless
    // to the person standing at the desk. When the panel doesn't identify
    // itself, the name falls back to "Display N".
    //
    // The names are cached; Refresh() after hot-plug is the caller's job.
    static class MonitorNames
    {
        /// <summary>
        /// Keys compare case-insensitively, so a Screen.DeviceName in a different case still finds
        /// its entry. Null means the map is not loaded yet.
        /// </summary>
        static Dictionary<string, string> cache;   // \\.\DISPLAYn -> friendly name

        /// <summary>
        /// The next call to Of reloads the map.
        /// </summary>
        public static void Refresh() { cache = null; }

        /// <summary>
        /// For example, "\\.\DISPLAY2" with no entry in the map, or with an empty one, becomes
        /// "Display 2".
        /// </summary>
        public static string Of(Screen s)
        {
            if (cache == null) cache = Load();
            string name;
            if (cache.TryGetValue(s.DeviceName, out name) && !string.IsNullOrEmpty(name)) return name;
            return "Display " + s.DeviceName.Replace("\\\\.\\DISPLAY", "");
        }

        /// <summary>
        /// Never throws. If a call fails or throws, it returns the names collected so far, which
        /// may be none, and every screen then falls back to "Display N".
        /// </summary>
        static Dictionary<string, string> Load()
        {
            var m = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                uint np, nm;
                // First asks how many path and mode records there are, so the arrays passed next
                // are large enough. A nonzero return is an error code.
                if (GetDisplayConfigBufferSizes(QDC_ONLY_ACTIVE_PATHS, out np, out nm) != 0) return m;
                var paths = new PATH[np]; var modes = new MODE[nm];
                // QueryDisplayConfig fills both arrays and writes back the counts it actually
                // used. The loop below reads np after this call.
                if (QueryDisplayConfig(QDC_ONLY_ACTIVE_PATHS, ref np, paths, ref nm, modes, IntPtr.Zero) != 0) return m;
                // A path links one source (the GDI device) to one target (the panel). In clone
                // mode several paths can share a source; the last one named wins in m.
                for (int i = 0; i < np; i++)
                {
                    var src = new SOURCE_NAME();
                    // Each request starts with a header that gives the request type, the full
                    // struct size, and the adapter and id taken from the path.
                    src.H.Type = DISPLAYCONFIG_DEVICE_INFO_GET_SOURCE_NAME;
                    src.H.Size = (uint)Marshal.SizeOf(typeof(SOURCE_NAME));
                    src.H.Adapter = paths[i].SrcAdapter; src.H.Id = paths[i].SrcId;

                    var tgt = new TARGET_NAME();
                    tgt.H.Type = DISPLAYCONFIG_DEVICE_INFO_GET_TARGET_NAME;
                    tgt.H.Size = (uint)Marshal.SizeOf(typeof(TARGET_NAME));
                    tgt.H.Adapter = paths[i].TgtAdapter; tgt.H.Id = paths[i].TgtId;

                    // A path is recorded only if both lookups succeed and the panel reports a
                    // non-empty name.
                    if (DisplayConfigGetDeviceInfo(ref src) == 0 && DisplayConfigGetDeviceInfo(ref tgt) == 0
                        && !string.IsNullOrEmpty(tgt.Friendly))
                        m[src.Gdi] = tgt.Friendly;
                }
            }
            catch { }
            return m;
        }

        // ---------------- Win32 display-config (user32, Vista+) ----------------

        const uint QDC_ONLY_ACTIVE_PATHS = 2;
        const uint DISPLAYCONFIG_DEVICE_INFO_GET_SOURCE_NAME = 1;
        const uint DISPLAYCONFIG_DEVICE_INFO_GET_TARGET_NAME = 2;

        [StructLayout(LayoutKind.Sequential)] struct LUID { public uint Low; public int High; }
        /// <summary>
        /// Explicit offsets read the adapter LUID and id fields of the source and target straight
        /// out of the native record.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 72)] struct PATH
        {   // DISPLAYCONFIG_PATH_INFO: only the ids are read, the size keeps the stride
            [FieldOffset(0)] public LUID SrcAdapter; [FieldOffset(8)] public uint SrcId;
            [FieldOffset(20)] public LUID TgtAdapter; [FieldOffset(28)] public uint TgtId;
        }
        /// <summary>
        /// Only its 64-byte size matters here, because it sets the array stride QueryDisplayConfig
        /// writes into.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Size = 64)] struct MODE { public uint Type; }
        /// <summary>
        /// Common request header: request type, struct size, adapter LUID, source or target id.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] struct HEADER { public uint Type, Size; public LUID Adapter; public uint Id; }
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct SOURCE_NAME { public HEADER H; [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string Gdi; }
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct TARGET_NAME
        {
            /// <summary>
            /// The fixed-size strings after the numeric fields must sit at their native offsets, so
            /// these fields keep their order even though only Friendly is read.
            /// </summary>
            public HEADER H; public uint Flags, Tech; public ushort Mfr, Product; public uint Connector;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string Friendly;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string Path;
        }

        [DllImport("user32.dll")] static extern int GetDisplayConfigBufferSizes(uint flags, out uint paths, out uint modes);
        [DllImport("user32.dll")] static extern int QueryDisplayConfig(uint flags, ref uint np, [Out] PATH[] p, ref uint nm, [Out] MODE[] m, IntPtr topo);
        [DllImport("user32.dll")] static extern int DisplayConfigGetDeviceInfo(ref SOURCE_NAME r);
        [DllImport("user32.dll")] static extern int DisplayConfigGetDeviceInfo(ref TARGET_NAME r);
    }
}

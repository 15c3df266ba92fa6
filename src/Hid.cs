using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;

namespace ZalbeRio {
    // The HID collections of a vendor and a HID++ question-and-answer over one of them.
    internal static class Hid {
        [StructLayout(LayoutKind.Sequential)]
        struct SP_DEVICE_INTERFACE_DATA { public int cbSize; public Guid InterfaceClassGuid; public int Flags; public IntPtr Reserved; }

        [StructLayout(LayoutKind.Sequential)]
        struct HIDD_ATTRIBUTES { public int Size; public ushort VendorID, ProductID, VersionNumber; }

        [StructLayout(LayoutKind.Sequential)]
        struct HIDP_CAPS {
            public ushort Usage, UsagePage, InputReportByteLength, OutputReportByteLength, FeatureReportByteLength;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)] public ushort[] Reserved;
            public ushort NumberLinkCollectionNodes, NumberInputButtonCaps, NumberInputValueCaps, NumberInputDataIndices,
                NumberOutputButtonCaps, NumberOutputValueCaps, NumberOutputDataIndices,
                NumberFeatureButtonCaps, NumberFeatureValueCaps, NumberFeatureDataIndices;
        }

        [DllImport("hid.dll")] static extern void HidD_GetHidGuid(out Guid g);
        [DllImport("hid.dll")] static extern bool HidD_GetAttributes(SafeFileHandle h, ref HIDD_ATTRIBUTES a);
        [DllImport("hid.dll")] static extern bool HidD_GetPreparsedData(SafeFileHandle h, out IntPtr data);
        [DllImport("hid.dll")] static extern bool HidD_FreePreparsedData(IntPtr data);
        [DllImport("hid.dll")] static extern int HidP_GetCaps(IntPtr data, out HIDP_CAPS caps);
        [DllImport("setupapi.dll", EntryPoint = "SetupDiGetClassDevsW", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr SetupDiGetClassDevs(ref Guid g, string enumerator, IntPtr parent, uint flags);
        [DllImport("setupapi.dll", SetLastError = true)]
        static extern bool SetupDiEnumDeviceInterfaces(IntPtr set, IntPtr info, ref Guid g, uint index, ref SP_DEVICE_INTERFACE_DATA data);
        [DllImport("setupapi.dll", EntryPoint = "SetupDiGetDeviceInterfaceDetailW", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool SetupDiGetDeviceInterfaceDetail(IntPtr set, ref SP_DEVICE_INTERFACE_DATA data, IntPtr detail, int size, out int needed, IntPtr info);
        [DllImport("setupapi.dll")] static extern bool SetupDiDestroyDeviceInfoList(IntPtr set);
        [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern SafeFileHandle CreateFile(string path, uint access, uint share, IntPtr sec, uint creation, uint flags, IntPtr template);
        [DllImport("kernel32.dll")] static extern bool CancelIoEx(SafeFileHandle h, IntPtr overlapped);

        const uint DIGCF_PRESENT = 0x2, DIGCF_DEVICEINTERFACE = 0x10;
        const uint GENERIC_READ = 0x80000000, GENERIC_WRITE = 0x40000000, FILE_SHARE_READ = 1, FILE_SHARE_WRITE = 2, OPEN_EXISTING = 3;
        const int HIDP_STATUS_SUCCESS = 0x00110000;
        const int Long = 20;   // report 0x11: id, device, feature, function|swid, 16 bytes

        // What the last scan saw, for the log
        public static string LastScan = "(not scanned)";

        // The vendor's HID++ long-report collections: path, and whether it is a Bluetooth device
        // (true) or behind a receiver (false)
        public static List<KeyValuePair<string, bool>> LongCollections(int vendorId) {
            var found = new List<KeyValuePair<string, bool>>();
            var seen = new List<string>();
            int all = 0;
            Guid g; HidD_GetHidGuid(out g);
            IntPtr set = SetupDiGetClassDevs(ref g, null, IntPtr.Zero, DIGCF_PRESENT | DIGCF_DEVICEINTERFACE);
            if (set == new IntPtr(-1)) { LastScan = "no HID device list (error " + Marshal.GetLastWin32Error() + ")"; return found; }
            try {
                var data = new SP_DEVICE_INTERFACE_DATA { cbSize = Marshal.SizeOf(typeof(SP_DEVICE_INTERFACE_DATA)) };
                for (uint i = 0; SetupDiEnumDeviceInterfaces(set, IntPtr.Zero, ref g, i, ref data); i++) {
                    all++;
                    var path = PathOf(set, ref data);
                    if (path == null) continue;
                    using (var h = CreateFile(path, 0, FILE_SHARE_READ | FILE_SHARE_WRITE, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero)) {
                        if (h.IsInvalid) continue;
                        var a = new HIDD_ATTRIBUTES { Size = Marshal.SizeOf(typeof(HIDD_ATTRIBUTES)) };
                        if (!HidD_GetAttributes(h, ref a) || a.VendorID != vendorId) continue;
                        IntPtr pre;
                        if (!HidD_GetPreparsedData(h, out pre)) continue;
                        HIDP_CAPS caps;
                        int st = HidP_GetCaps(pre, out caps);
                        HidD_FreePreparsedData(pre);
                        if (st != HIDP_STATUS_SUCCESS) continue;
                        bool bt = IsBluetooth(path);
                        bool isLong = (caps.UsagePage == 0xFF00 || caps.UsagePage == 0xFF43) && caps.OutputReportByteLength == Long;
                        seen.Add(a.ProductID.ToString("X4") + " " + caps.UsagePage.ToString("X4") + ":" + caps.Usage.ToString("X4") +
                            " out " + caps.OutputReportByteLength + (bt ? " bt" : "") + (isLong ? " (long)" : ""));
                        if (isLong) found.Add(new KeyValuePair<string, bool>(path, bt));
                    }
                }
            } finally { SetupDiDestroyDeviceInfoList(set); }
            LastScan = (seen.Count == 0 ? "none" : string.Join(", ", seen)) + " (" + all + " HID collections in all)";
            return found;
        }

        static string PathOf(IntPtr set, ref SP_DEVICE_INTERFACE_DATA data) {
            int needed;
            SetupDiGetDeviceInterfaceDetail(set, ref data, IntPtr.Zero, 0, out needed, IntPtr.Zero);
            if (needed <= 4) return null;
            IntPtr buf = Marshal.AllocHGlobal(needed);
            try {
                Marshal.WriteInt32(buf, IntPtr.Size == 8 ? 8 : 6);   // cbSize of SP_DEVICE_INTERFACE_DETAIL_DATA_W
                if (!SetupDiGetDeviceInterfaceDetail(set, ref data, buf, needed, out needed, IntPtr.Zero)) return null;
                return Marshal.PtrToStringUni(buf + 4);
            } finally { Marshal.FreeHGlobal(buf); }
        }

        // The Bluetooth HID services (classic and low energy) and the Bluetooth stack name the path
        static bool IsBluetooth(string path) {
            var p = path.ToLowerInvariant();
            return p.Contains("{00001124-0000-1000-8000-00805f9b34fb}") || p.Contains("{00001812-0000-1000-8000-00805f9b34fb}") || p.Contains("bth");
        }

        // The collection opened for reading and writing, or null
        public static SafeFileHandle Open(string path) {
            var h = CreateFile(path, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);
            if (!h.IsInvalid) return h;
            h.Dispose();
            return null;
        }

        // Writes the request as a long report and returns the first answer from the same device,
        // feature and function within the time; null on an error answer, a timeout or a failure
        public static byte[] Ask(string path, byte[] request, int timeoutMs) {
            var h = Open(path);
            if (h == null) return null;
            try {
                using (var fs = new FileStream(h, FileAccess.ReadWrite, Long, false)) {
                    var req = new byte[Long];
                    Array.Copy(request, req, Math.Min(request.Length, Long));
                    fs.Write(req, 0, Long); fs.Flush();
                    bool over = false;
                    // A read of a HID handle waits for a report, so it runs aside while the time runs here
                    var read = Task.Run(() => {
                        var r = new byte[Long];
                        while (!over) {
                            if (fs.Read(r, 0, Long) < 5) return null;
                            if (r[1] != req[1]) continue;
                            if (r[2] == req[2] && (r[3] >> 4) == (req[3] >> 4)) return r;
                            if (r[2] == 0xFF && r[3] == req[2] && (r[4] >> 4) == (req[3] >> 4)) return null;   // HID++ error
                        }
                        return null;
                    });
                    if (read.Wait(timeoutMs)) return read.Result;
                    over = true;
                    CancelIoEx(h, IntPtr.Zero);
                    return null;
                }
            } catch { return null; }
        }
    }
}

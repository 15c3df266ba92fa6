/*
 * Loads the application icon embedded in the assembly under the resource name "App.ico" and
 * derives the tray icon from it. For the paused state `Tray` greys and fades each pixel, then
 * copies an `Icon` from a GDI handle before releasing that handle.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ZalbeRio
{
    internal static class AppIcon
    {
        [DllImport("user32.dll")] private static extern bool DestroyIcon(IntPtr h);

        // The icon embedded in this assembly.
        public static Icon Get(int size)
        {
            using (var s = typeof(AppIcon).Assembly.GetManifestResourceStream("App.ico"))
                return new Icon(s, size, size);
        }

        // The tray icon: the system's small-icon size, greyed and faded when paused.
        public static Icon Tray(bool paused)
        {
            var size = SystemInformation.SmallIconSize;
            using (var small = Get(size.Width))
            using (var bmp = small.ToBitmap())
            {
                if (paused)
                    for (int y = 0; y < bmp.Height; y++)
                        for (int x = 0; x < bmp.Width; x++)
                        {
                            Color c = bmp.GetPixel(x, y);
                            // Weighted grey of 0.30 R, 0.59 G, 0.11 B; alpha is cut to 3/5, so 255
                            // becomes 153.
                            int lum = (int)(c.R * 0.30 + c.G * 0.59 + c.B * 0.11);
                            bmp.SetPixel(x, y, Color.FromArgb(c.A * 3 / 5, lum, lum, lum));
                        }
                IntPtr h = bmp.GetHicon();
                // The icon is cloned so it no longer depends on handle `h`, which is destroyed on
                // the next line.
                var icon = (Icon)Icon.FromHandle(h).Clone();
                DestroyIcon(h);
                return icon;
            }
        }
    }
}

/*
 * Keeps the app's settings in static fields and moves them to and from a settings.ini of key=value
 * lines in the data folder. Load reads every line into a case-insensitive map, then sets each
 * field through small parsers that fall back to a default when a key is missing or unreadable.
 * Trigger and Tap are the exceptions: they keep their current values unless a valid entry is
 * found. Save writes every field back under a lock by way of a temporary file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace ZalbeRio
{
    internal static class Settings
    {
        public static TriggerSpec Trigger = TriggerSpec.Default;
        public static TapAction Tap = TapAction.Maximize;
        public const double DefaultRestoreW = 0.76;   // the restore size when the window cannot be read
        public const double DefaultRestoreH = 0.88;
        public static double RestoreW = DefaultRestoreW;
        public static double RestoreH = DefaultRestoreH;
        public static bool HapticsOn = true;
        /// <summary>
        /// Load clamps this to 0..100, so "haptic_level=250" reads as 100.
        /// </summary>
        public static int HapticLevel = 85;   // 0..100
        public static bool ShowStrip = true;
        public static bool SetupDone = false;
        public static long FirstRunTicks = 0;
        public static long LastSeenTicks = 0;     // the clock's high-water mark
        public static long TrialCheckedTicks = 0;
        public static string LicenseKey = "";
        public static string ActivationId = "";
        public static long LicenseCheckedTicks = 0;
        public static bool CheckUpdates = true;
        public static long UpdateCheckedTicks = 0;
        public static string UpdatePending = "";
        public static string UpdateTried = "";     // the version an attempt was last made for
        public static long UpdateTriedTicks = 0;   // when that attempt was made

        static string FilePath { get { return Product.DataFile("settings.ini"); } }

        public static void Load()
        {
            // Keys match regardless of case, and a key that appears twice keeps its last value.
            var kv = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Any read failure, such as a missing file, leaves the map empty, so each field below
            // takes its default except Trigger and Tap.
            try
            {
                foreach (var l in File.ReadAllLines(FilePath))
                {
                    // The line is split at the first '=', so a value may itself hold '=';
                    // "trigger=a=b" gives key "trigger" and value "a=b". A line with no '=' or
                    // starting with '=' is skipped.
                    int i = l.IndexOf('=');
                    if (i > 0 && !l.StartsWith("#")) kv[l.Substring(0, i).Trim()] = l.Substring(i + 1).Trim();
                }
            }
            catch { }

            string s;
            if (kv.TryGetValue("trigger", out s))
            {
                var t = TriggerSpec.Parse(s);
                if (t != null) Trigger = t;
            }

            int t0;
            // Only 0, 1 or 2 become a TapAction; "tap=5" or "tap=x" leaves Tap as it was.
            if (kv.TryGetValue("tap", out s) && int.TryParse(s, out t0) && t0 >= 0 && t0 <= 2) Tap = (TapAction)t0;
            HapticLevel = Math.Max(0, Math.Min(100, Int(kv, "haptic_level", 85)));
            RestoreW = Frac(kv, "restore_w", DefaultRestoreW);
            RestoreH = Frac(kv, "restore_h", DefaultRestoreH);
            HapticsOn = Bool(kv, "haptics", true);
            ShowStrip = Bool(kv, "show_strip", true);
            SetupDone = Bool(kv, "setup_done", false);
            FirstRunTicks = Long(kv, "first_run", 0);
            LastSeenTicks = Long(kv, "last_seen", 0);
            TrialCheckedTicks = Long(kv, "trial_checked", 0);
            LicenseKey = kv.TryGetValue("license_key", out s) ? s : "";
            ActivationId = kv.TryGetValue("activation_id", out s) ? s : "";
            LicenseCheckedTicks = Long(kv, "license_checked", 0);
            CheckUpdates = Bool(kv, "check_updates", true);
            UpdateCheckedTicks = Long(kv, "update_checked", 0);
            UpdatePending = kv.TryGetValue("update_pending", out s) ? s : "";
            UpdateTried = kv.TryGetValue("update_tried", out s) ? s : "";
            UpdateTriedTicks = Long(kv, "update_tried_at", 0);
        }

        /// <summary>
        /// Serialises Save so two callers never write the same temporary file at once.
        /// </summary>
        static readonly object gate = new object();

        public static void Save()
        {
            lock (gate)
            {
                var sb = new List<string>
                {
                    "# " + Product.Name + " settings. Safe to edit while the app is closed.",
                    "trigger=" + Trigger.Serialize(),
                    "tap=" + (int)Tap,
                    "restore_w=" + RestoreW.ToString("0.###", CultureInfo.InvariantCulture),
                    "restore_h=" + RestoreH.ToString("0.###", CultureInfo.InvariantCulture),
                    "haptics=" + (HapticsOn ? 1 : 0),
                    "haptic_level=" + HapticLevel,
                    "show_strip=" + (ShowStrip ? 1 : 0),
                    "setup_done=" + (SetupDone ? 1 : 0),
                    "first_run=" + FirstRunTicks,
                    "last_seen=" + LastSeenTicks,
                    "trial_checked=" + TrialCheckedTicks,
                    "license_key=" + LicenseKey,
                    "activation_id=" + ActivationId,
                    "license_checked=" + LicenseCheckedTicks,
                    "check_updates=" + (CheckUpdates ? 1 : 0),
                    "update_checked=" + UpdateCheckedTicks,
                    "update_pending=" + UpdatePending,
                    "update_tried=" + UpdateTried,
                    "update_tried_at=" + UpdateTriedTicks,
                };
                try
                {
                    Product.EnsureDataDir();
                    // Writing to a side file first means a failed write leaves the existing
                    // settings file untouched.
                    var tmp = FilePath + ".tmp";
                    File.WriteAllLines(tmp, sb);
                    // File.Replace needs the destination to exist, so the very first save moves
                    // the temporary file into place instead.
                    if (File.Exists(FilePath)) File.Replace(tmp, FilePath, null);   // atomic
                    else File.Move(tmp, FilePath);
                }
                catch (Exception ex) { Log.Write("settings: save failed (" + ex.Message + ")"); }
            }
        }

        /// <summary>
        /// Parses with the invariant culture, matching the "0.###" format Save uses, and clamps to
        /// 0.3..1.0. For example, "1.5" reads as 1.0 and "0.1" as 0.3.
        /// </summary>
        static double Frac(Dictionary<string, string> d, string k, double def)
        {
            double v; string s;
            if (d.TryGetValue(k, out s) && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                return Math.Max(0.3, Math.Min(1.0, v));
            return def;
        }
        static bool Bool(Dictionary<string, string> d, string k, bool def)
        {
            // The default applies only when the key is absent. A present key counts as true only
            // for "1" or "true" in any case, so "haptics=yes" reads as false.
            string s; if (!d.TryGetValue(k, out s)) return def;
            return s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase);
        }
        static int Int(Dictionary<string, string> d, string k, int def)
        {
            // Returns the default when the key is missing or not an integer. Range checks are left
            // to the caller, as HapticLevel's load shows.
            string s; int v; return d.TryGetValue(k, out s) && int.TryParse(s, out v) ? v : def;
        }
        static long Long(Dictionary<string, string> d, string k, long def)
        {
            string s; long v; return d.TryGetValue(k, out s) && long.TryParse(s, out v) ? v : def;
        }
    }
}

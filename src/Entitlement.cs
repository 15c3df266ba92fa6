using System;
using Microsoft.Win32;

namespace ZalbeRio
{
    /// <summary>Everything that decides what this copy is allowed to do, kept in one place
    /// so nothing else grows its own opinion about the trial. "Now" is never earlier than
    /// the latest time this copy has seen, so setting the clock back does not restart the trial.</summary>
    internal static class Entitlement
    {
        public const int TrialDays = 7;
        private const string RegKey = @"Software\" ;

        /// <summary>Test only: pretend the trial is older by this many days.</summary>
        public static double SimulatedDays;

        public static DateTime Now
        {
            get
            {
                var t = DateTime.UtcNow;
                // Clamped to the latest time seen. If the clock reads day 3 and LastSeen is day 5,
                // Now is day 5.
                t = new DateTime(Math.Max(t.Ticks, Settings.LastSeenTicks), DateTimeKind.Utc);
                // Added after the clamp, so the simulated offset always moves Now forward.
                return t.AddDays(SimulatedDays);
            }
        }

        /// <summary>Licensed when a key and an activation are stored; a developer activation
        /// counts only while developer keys are enabled.</summary>
        public static bool Licensed
        {
            get { return !string.IsNullOrEmpty(Settings.LicenseKey) && !string.IsNullOrEmpty(Settings.ActivationId)
                   && (Settings.ActivationId != "dev" || License.DevKeysEnabled); }
        }

        /// <summary>
        /// While FirstRunTicks is 0 this is year 1, so the elapsed time is huge and the trial reads
        /// as over until InitFirstRun stamps it.
        /// </summary>
        public static DateTime FirstRun { get { return new DateTime(Settings.FirstRunTicks, DateTimeKind.Utc); } }

        public static int TrialDaysLeft
        {
            get
            {
                var elapsed = (Now - FirstRun).TotalDays;
                // Ceiling counts a started day as a whole one. 0.2 days elapsed gives 7 left, 6.0
                // gives 1, and 7.5 gives ceiling(-0.5) = 0.
                return Math.Max(0, (int)Math.Ceiling(TrialDays - elapsed));
            }
        }

        public static Tier Tier
        {
            get
            {
                if (Licensed) return Tier.Pro;
                return TrialDaysLeft > 0 ? Tier.Trial : Tier.Expired;
            }
        }

        /// <summary>
        /// True during the trial as well as when licensed.
        /// </summary>
        public static bool IsPro { get { return Tier != Tier.Expired; } }
        public static bool Expired { get { return Tier == Tier.Expired; } }

        public static string Describe()
        {
            switch (Tier)
            {
                case Tier.Pro: return "Pro";
                case Tier.Trial: return "Pro trial, " + TrialDaysLeft + " day" + (TrialDaysLeft == 1 ? "" : "s") + " left";
                default: return "Trial ended";
            }
        }

        /// <summary>Raised when what this copy may do has changed.</summary>
        public static event Action Changed;
        /// <summary>
        /// Copied first, so an unsubscribe between the test and the call cannot leave a null.
        /// </summary>
        public static void RaiseChanged() { var c = Changed; if (c != null) c(); }

        /// <summary>Where this copy stands on its own, before the network is asked.</summary>
        public static void InitFirstRun()
        {
            long reg = 0, regSeen = 0;
            try
            {
                using (var k = Registry.CurrentUser.OpenSubKey(RegKey + Product.Name))
                {
                    if (k != null)
                    {
                        reg = ReadLong(k, "FirstRun");
                        regSeen = ReadLong(k, "LastSeen");
                    }
                }
            }
            catch { }
            // The earliest first run known to any of the stores wins.
            long first = Earliest(Settings.FirstRunTicks, reg, MachineFirst());
            // No store has a date, so this run is the first.
            if (first == 0) first = DateTime.UtcNow.Ticks;
            Remember(first, Math.Max(Math.Max(Settings.LastSeenTicks, regSeen), DateTime.UtcNow.Ticks));
        }

        /// <summary>Stamps now: first meeting only if there had never been one, last seen always.</summary>
        public static void Touch()
        {
            Remember(Settings.FirstRunTicks, Math.Max(Settings.LastSeenTicks, DateTime.UtcNow.Ticks));
        }

        /// <summary>Writes a date to every place it lives, taking the earlier of first and the
        /// later of last-seen.</summary>
        public static void Remember(long first, long seen)
        {
            // Earliest ignores zero, so first can only move earlier and a 0 keeps the stored
            // value. seen can only move later.
            first = Earliest(first, Settings.FirstRunTicks);
            seen = Math.Max(seen, Settings.LastSeenTicks);
            // Settings is saved only when one of the two dates moved.
            if (first != Settings.FirstRunTicks || seen != Settings.LastSeenTicks)
            {
                Settings.FirstRunTicks = first;
                Settings.LastSeenTicks = seen;
                Settings.Save();
            }
            try
            {
                using (var k = Registry.CurrentUser.CreateSubKey(RegKey + Product.Name))
                {
                    if (ReadLong(k, "FirstRun") != first) k.SetValue("FirstRun", first.ToString());
                    // LastSeen in the registry only moves forward. FirstRun is rewritten whenever
                    // it differs.
                    if (ReadLong(k, "LastSeen") < seen) k.SetValue("LastSeen", seen.ToString());
                }
            }
            catch { }
        }

        /// <summary>The date the installer wrote under the machine's key, the earliest of
        /// either registry view.</summary>
        public static long MachineFirst()
        {
            long first = 0;
            // Both views are read, because a 32-bit process sees the redirected view. The earlier
            // date wins.
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                try
                {
                    using (var hk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                     using (var k = hk.OpenSubKey(RegKey + Product.Name))
                     {
                         var v = k == null ? null : k.GetValue("FirstInstall") as string;
                         DateTime t;
                         // A string with no zone is read as UTC, and one with an offset is
                         // converted to UTC.
                         if (v != null && DateTime.TryParse(v, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out t))
                             first = Earliest(first, t.Ticks);
                     }
                }
                catch { }
            }
            return first;
        }

        /// <summary>The earliest of any that are set, 0 if none are.</summary>
        public static long Earliest(params long[] v)
        {
            long first = 0;
            // Zero and negative values count as not set.
            foreach (var t in v) if (t > 0 && (first == 0 || t < first)) first = t;
            return first;
        }

        private static long ReadLong(RegistryKey k, string name)
        {
            long v;
            var s = k.GetValue(name);
            // Values are stored as strings by SetValue(ToString), so they are parsed back.
            // Anything unreadable counts as 0.
            return s != null && long.TryParse(s.ToString(), out v) ? v : 0;
        }
    }
}

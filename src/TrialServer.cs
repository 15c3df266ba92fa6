using System;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace ZalbeRio
{
    /// <summary>Asks the trial server when this device first ran the app, so clearing the local
    /// record does not restart the trial. The registry and the settings file stand while the
    /// server cannot be reached.</summary>
    internal static class TrialServer
    {
        /// <summary>Tests only: pin the device id so a run never registers a device.</summary>
        public static string DeviceOverride;

        public static string Url = "https://dalvoria.com/api/trial";

        // A shared client: one per ask leaks a socket each.
        private static readonly HttpClient http = MakeClient();
        private static HttpClient MakeClient()
        {
            return new HttpClient { Timeout = TimeSpan.FromSeconds(5), DefaultRequestHeaders = { ExpectContinue = false } }; // Expect: 100-continue off
        }

        // Nobody asked before the 1st of October 2026, so no honest answer is older than that.
        private static readonly DateTime Floor = new DateTime(2026, 10, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>A hash of the machine's id, so the id itself is never sent.</summary>
        public static string Device()
        {
            // Lower-cased to match the lowercase hex of the hashed form.
            if (!string.IsNullOrEmpty(DeviceOverride)) return DeviceOverride.ToLowerInvariant();
            try
            {
                using (var hk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var k = hk.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    var guid = k == null ? null : k.GetValue("MachineGuid") as string;
                    // With no MachineGuid, Check does not ask at all.
                    if (string.IsNullOrEmpty(guid)) return null;
                    // The guid is hashed with a fixed prefix, so the result is not a plain hash of
                    // the guid. It is 64 lowercase hex characters.
                    using (var sha = SHA256.Create())
                        return BitConverter.ToString(sha.ComputeHash(
                            Encoding.UTF8.GetBytes("thumbtile-trial-v1|" + guid))).Replace("-", "").ToLowerInvariant();
                }
            }
            catch { return null; }
        }

        /// <summary>Asks once and records an earlier first run or a later time seen.
        /// Returns a line for the log.</summary>
        public static async Task<string> Check()
        {
            // A licensed copy never sends anything.
            if (Entitlement.Licensed) return "licensed - not asked";
            var dev = Device();
            if (dev == null) return "no machine id - local clock stands";
            try
            {
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; // Framework defaults to TLS 1.0, which the site refuses
                // "v" drops anything after '+', so "1.2.0+abc" is sent as "1.2.0".
                var body = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(new System.Collections.Generic.Dictionary<string, object>
                {
                    { "app", "thumbtile" }, { "device", dev },
                    { "v", Product.Version.Split('+')[0] },
                    { "localFirst", new DateTime(Settings.FirstRunTicks, DateTimeKind.Utc)
                                        .ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture) }
                });
                using (var resp = await http.PostAsync(Url, new StringContent(body, Encoding.UTF8, "application/json")).ConfigureAwait(false))
                {
                    if (resp.StatusCode != HttpStatusCode.OK)
                        return "answer " + (int)resp.StatusCode + " - local clock stands";
                    var text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                    var j = new System.Web.Script.Serialization.JavaScriptSerializer();
                    var a = j.Deserialize<System.Collections.Generic.Dictionary<string, object>>(text);
                    DateTime first, now;
                    if (!Date(a, "first", out first) || !Date(a, "now", out now))
                        return "unreadable answer - local clock stands";
                    // The server's first run is taken only if it is not before Floor and is
                    // earlier than the local one, so it can only move the first run earlier.
                    bool took = first >= Floor && first.Ticks < Settings.FirstRunTicks;
                    // The server's now is taken only if it is not before Floor and less than 400
                    // days ahead of the local clock. Otherwise 0 is passed, which Remember
                    // ignores.
                    bool seen = now >= Floor && now < DateTime.UtcNow.AddDays(400);
                    Entitlement.Remember(took ? first.Ticks : Settings.FirstRunTicks, seen ? now.Ticks : 0);
                    // Stamped only after a readable answer, so a failed ask is retried at the next
                    // stale check.
                    Settings.TrialCheckedTicks = DateTime.UtcNow.Ticks;
                    Settings.Save();
                    return "server first run " + first.ToString("yyyy-MM-dd HH:mm") + "Z"
                        + (took ? " (earlier than this PC knew: taken)" : "") + " -> " + Entitlement.Describe();
                }
            }
            catch (Exception ex) { return "no answer (" + ex.GetBaseException().Message + ") - local clock stands"; }
        }

        private static bool Date(System.Collections.Generic.Dictionary<string, object> d, string key, out DateTime t)
        {
            t = default(DateTime);
            object v;
            // Both values must be JSON strings. Numbers are rejected.
            return d != null && d.TryGetValue(key, out v) && v is string
                && DateTime.TryParse((string)v, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out t);
        }

        /// <summary>Asks after a delay, unless licensed or already expired. With onlyIfStale it
        /// asks only when the last answer is a day old or more.</summary>
        public static void CheckLater(int delaySeconds, bool onlyIfStale, Action done)
        {
            Task.Run(async () =>
            {
                await Task.Delay(TimeSpan.FromSeconds(delaySeconds)).ConfigureAwait(false);
                // Remember only moves first run earlier and last seen later, so an answer cannot
                // add days to an expired trial.
                if (Entitlement.Licensed || Entitlement.Expired) return;
                // A TrialCheckedTicks of 0 is years ago, so a copy that has never been checked
                // counts as stale.
                if (onlyIfStale && (DateTime.UtcNow - new DateTime(Settings.TrialCheckedTicks, DateTimeKind.Utc)).TotalHours < 24) return;
                var seen = await Check().ConfigureAwait(false);
                Log.Write("trial: " + seen);
                // done runs on a thread-pool thread, not the UI thread.
                if (done != null) done();
            });
        }
    }
}

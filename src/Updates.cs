using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace ZalbeRio
{
    /// <summary>The daily version check: a newer installer is downloaded into the data folder,
    /// kept only when Example Software signed it, and run on request.</summary>
    internal static class Updates
    {
        /// <summary>GET answers {version, url}: the newest version and its installer's address.</summary>
        public static string Url = "https://vendor.example/api/thumbtile/update";

        // A shared client: one per ask leaks a socket each.
        private static readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(5), DefaultRequestHeaders = { ExpectContinue = false } };

        /// <summary>A newer version the server offers, or null.</summary>
        public static string Available;
        /// <summary>Its installer, downloaded and checked, or null.</summary>
        public static string Ready;
        private static Uri from;   // where Available's installer is
        private static Task<string> loading;   // the check's download, which Install waits for rather than start a second

        /// <summary>After the delay: takes up an installer downloaded before, then, when checking
        /// is on and (force or the last check is a day old), asks the server.</summary>
        public static void CheckLater(int delaySeconds, bool force)
        {
            Task.Run(async () =>
            {
                await Task.Delay(TimeSpan.FromSeconds(delaySeconds)).ConfigureAwait(false);
                if (Ready == null && Settings.UpdatePending.Length > 0) Log.Write("update: " + TakeUp());
                if (!Settings.CheckUpdates) return;
                if (!force && (DateTime.UtcNow - new DateTime(Settings.UpdateCheckedTicks, DateTimeKind.Utc)).TotalHours < 24) return;
                Log.Write("update: " + await Check().ConfigureAwait(false));
            });
        }

        /// <summary>Runs the installer (downloading it first when needed) and quits. Quiet passes
        /// /quiet and skips a version already tried within a day. Call it on the UI thread.</summary>
        public static async void Install(bool quiet)
        {
            var version = Available;
            if (version == null) return;
            if (quiet && Settings.UpdateTried == version
                && (DateTime.UtcNow - new DateTime(Settings.UpdateTriedTicks, DateTimeKind.Utc)).TotalHours < 24)
            {
                Log.Write("update: " + version + " was tried within a day - not again");
                return;
            }
            if (Ready == null)
            {
                var got = from == null ? version + " has no installer address"
                    : await (loading != null && !loading.IsCompleted ? loading : Download(version, from));
                Log.Write("update: " + got);
                if (Ready == null)
                {
                    if (!quiet) AppHost.Notify("Update not installed", Product.Name + " " + got + ".");
                    return;
                }
            }
            Settings.UpdateTried = version;
            Settings.UpdateTriedTicks = DateTime.UtcNow.Ticks;
            Settings.Save();
            try
            {
                Process.Start(new ProcessStartInfo(Ready, quiet ? "/quiet" : "") { UseShellExecute = true });
                Log.Write("update: installer for " + version + " started");
                AppHost.Quit();
            }
            catch (Exception ex)
            {
                Log.Write("update: installer did not start (" + ex.Message + ")");
                if (!quiet) AppHost.Notify("Update not installed", "The installer did not start: " + ex.Message);
            }
        }

        private static Version Parse(string v)
        {
            Version p;
            return v != null && Version.TryParse(v.Split('+')[0], out p) ? p : null;
        }

        private static bool Newer(string v) { var p = Parse(v); return p != null && p > Parse(Product.Version); }

        private static string FileFor(string version) { return Product.DataFile(Product.Name + "-" + version + ".exe"); }

        /// <summary>An installer kept from an earlier run: Ready again if still newer and signed,
        /// else dropped. Returns a line for the log.</summary>
        private static string TakeUp()
        {
            var v = Settings.UpdatePending;
            var file = FileFor(v);
            var bad = !Newer(v) ? "installed" : !File.Exists(file) ? "missing" : Unsigned(file);
            if (bad == null)
            {
                Ready = file;
                Available = v;
                return v + " ready from before";
            }
            try { File.Delete(file); } catch { }
            Settings.UpdatePending = "";
            Settings.Save();
            return v + " dropped (" + bad + ")";
        }

        /// <summary>Asks once; a newer version is downloaded. Returns a line for the log.</summary>
        private static async Task<string> Check()
        {
            try
            {
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; // Framework defaults to TLS 1.0, which the site refuses
                using (var resp = await http.GetAsync(Url).ConfigureAwait(false))
                {
                    if (resp.StatusCode != HttpStatusCode.OK) return "answer " + (int)resp.StatusCode;
                    var a = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(await resp.Content.ReadAsStringAsync().ConfigureAwait(false));
                    object v, u;
                    if (a == null || !a.TryGetValue("version", out v) || Parse(v as string) == null) return "unreadable answer";
                    Settings.UpdateCheckedTicks = DateTime.UtcNow.Ticks;
                    Settings.Save();
                    var version = (string)v;
                    if (!Newer(version)) return "up to date (newest " + version + ")";
                    if (!a.TryGetValue("url", out u) || !(u is string)) return version + " offered without an installer address";
                    Available = version;
                    from = new Uri(new Uri(Url), (string)u);
                    return await (loading = Download(version, from)).ConfigureAwait(false);
                }
            }
            catch (Exception ex) { return "no answer (" + ex.GetBaseException().Message + ")"; }
        }

        /// <summary>Fetches the installer and keeps it only when its signature holds.</summary>
        private static async Task<string> Download(string version, Uri url)
        {
            var file = FileFor(version);
            var part = file + ".part";
            try
            {
                Product.EnsureDataDir();
                // the 5 s timeout covers the answer's start; the body may take longer
                using (var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
                {
                    if (resp.StatusCode != HttpStatusCode.OK) return version + " download answered " + (int)resp.StatusCode;
                    using (var f = File.Create(part)) await resp.Content.CopyToAsync(f).ConfigureAwait(false);
                }
                var bad = Unsigned(part);
                if (bad != null)
                {
                    File.Delete(part);
                    return version + " refused: " + bad;
                }
                File.Delete(file);
                File.Move(part, file);
                Ready = file;
                Settings.UpdatePending = version;
                Settings.Save();
                return version + " downloaded and signed by Example Software";
            }
            catch (Exception ex)
            {
                try { File.Delete(part); } catch { }
                return version + " download failed (" + ex.GetBaseException().Message + ")";
            }
        }

        /// <summary>Null when Example Software signed the file (Authenticode, SHA-256) with a
        /// certificate this PC trusts and it is unchanged since; else why not.
        /// X509Certificate.CreateFromSignedFile only reads the certificate, so the signature,
        /// its chain and the file's hash are checked here.</summary>
        private static string Unsigned(string path)
        {
            try
            {
                var d = File.ReadAllBytes(path);
                int opt = BitConverter.ToInt32(d, 0x3C) + 24;                              // the optional header
                int dir = opt + (BitConverter.ToUInt16(d, opt) == 0x20b ? 112 : 96) + 4 * 8; // its certificate table entry
                int at = BitConverter.ToInt32(d, dir), size = BitConverter.ToInt32(d, dir + 4);
                if (at <= dir || size <= 8 || (long)at + size != d.Length) return "not signed";
                var cms = new SignedCms();
                cms.Decode(d.Skip(at + 8).Take(BitConverter.ToInt32(d, at) - 8).ToArray());
                cms.CheckSignature(false);  // the signer's key signed what the file says of itself, and a root this PC trusts vouches for it
                var who = cms.SignerInfos[0].Certificate;
                if (!who.Subject.Split(',').Select(p => p.Trim()).Any(p => p == "CN=Example Software" || p == "O=Example Software"))
                    return "signed by " + who.Subject;
                // that ends with the file's hash: all of it but the checksum, the table entry and the table
                var c = cms.ContentInfo.Content;
                using (var sha = SHA256.Create())
                {
                    sha.TransformBlock(d, 0, opt + 64, null, 0);
                    sha.TransformBlock(d, opt + 68, dir - opt - 68, null, 0);
                    sha.TransformFinalBlock(d, dir + 8, at - dir - 8);
                    if (c.Length < 34 || c[c.Length - 34] != 4 || c[c.Length - 33] != 32) return "not signed with SHA-256";
                    if (!sha.Hash.SequenceEqual(c.Skip(c.Length - 32))) return "changed since it was signed";
                }
                return null;
            }
            catch (Exception ex) { return "no valid signature (" + ex.Message + ")"; }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace ZalbeRio
{
    /// <summary>Activates a key for this PC through the license server, and removes it again.
    /// Only the server makes a copy Pro: there are no keys it does not know.</summary>
    internal static class License
    {
        /// <summary>Developer keys ("dev" activations) never count.</summary>
        public const bool DevKeysEnabled = false;

        public static string Url = "https://dalvoria.com/api/license";

        // A shared client: one per ask leaks a socket each.
        private static readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(5), DefaultRequestHeaders = { ExpectContinue = false } };

        /// <summary>Null when the key is active on this PC, else a sentence for the user.</summary>
        public static async Task<string> Activate(string key)
        {
            key = (key ?? "").Trim();
            if (key.Length == 0) return "Paste your license key first, then press Activate.";
            var r = await Ask("activate", key, "");
            if (r.Ok && !string.IsNullOrEmpty(r.ActivationId) && !r.Revoked)
            {
                Store(key, r.ActivationId, "activated");
                return null;
            }
            Log.Write("license: activation refused (" + Reason(r) + ")");
            return Reason(r);
        }

        /// <summary>Releases this PC's activation. Null when done, else a sentence for the user.</summary>
        public static async Task<string> Deactivate()
        {
            var r = await Ask("deactivate", Settings.LicenseKey, Settings.ActivationId);
            // a revoked activation is gone from the server already
            if (!r.Ok && !r.Revoked)
            {
                Log.Write("license: removal refused (" + Reason(r) + ")");
                return Reason(r);
            }
            Store("", "", "removed from this PC");
            return null;
        }

        // Keeps what the server said and tells whoever shows the tier.
        private static void Store(string key, string activationId, string what)
        {
            Settings.LicenseKey = key;
            Settings.ActivationId = activationId;
            Settings.LicenseCheckedTicks = DateTime.UtcNow.Ticks;
            Settings.Save();
            Log.Write("license: " + what);
            Entitlement.RaiseChanged();
            AppHost.RefreshTray();
        }

        private static string Reason(LicenseResult r)
        {
            if (r.NetworkError) return "Could not reach the license server. Check your connection and try again.";
            if (!string.IsNullOrEmpty(r.Error)) return r.Error;
            if (r.Revoked) return "This key has been revoked.";
            return "The license server did not accept this key.";
        }

        /// <summary>POSTs {app, action, key, device, activationId, label}; the answer is
        /// {ok, activationId, error, revoked}.</summary>
        private static async Task<LicenseResult> Ask(string action, string key, string activationId)
        {
            try
            {
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; // Framework defaults to TLS 1.0, which the site refuses
                var j = new JavaScriptSerializer();
                var body = j.Serialize(new Dictionary<string, object>
                {
                    { "app", "thumbtile" }, { "action", action }, { "key", key },
                    { "device", TrialServer.Device() ?? "" }, { "activationId", activationId },
                    { "label", Environment.MachineName }
                });
                using (var resp = await http.PostAsync(Url, new StringContent(body, Encoding.UTF8, "application/json")).ConfigureAwait(false))
                {
                    var text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                    Dictionary<string, object> a = null;
                    try { a = j.Deserialize<Dictionary<string, object>>(text); } catch { }
                    if (a == null)
                        return new LicenseResult { NetworkError = resp.StatusCode != HttpStatusCode.OK,
                                                   Error = "The license server gave an answer this version cannot read." };
                    object v;
                    return new LicenseResult
                    {
                        Ok = a.TryGetValue("ok", out v) && v is bool && (bool)v,
                        Revoked = a.TryGetValue("revoked", out v) && v is bool && (bool)v,
                        ActivationId = a.TryGetValue("activationId", out v) ? v as string : null,
                        Error = a.TryGetValue("error", out v) ? v as string : null
                    };
                }
            }
            catch (Exception ex)
            {
                Log.Write("license: no answer (" + ex.GetBaseException().Message + ")");
                return new LicenseResult { NetworkError = true };
            }
        }
    }
}

/*
 * Downloads the update manifest, checks its RSA signature and turns its JSON into a Manifest with
 * release history. Fetch sends a conditional GET using the ETag kept in static fields, reuses the
 * cached body and signature on a 304, and otherwise downloads both fresh. Only bodies that pass
 * verification are parsed, and only a freshly verified response that carried an ETag updates the
 * cache. Client supplies the HttpClient with timeout, no-cache and user-agent settings.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace LandaTix
{
    // Sunucudaki manifest'ten en yeni sürümü sorar.
    static class Updater
    {
        // ETag önbelleği: 304 gelirse son doğrulanmış gövde ve imza kullanılır.
        static string cachedTag, cachedSig;
        /// <summary>
        /// Body and signature are written together only after a successful verification, so a
        /// cached body always comes with its own signature.
        /// </summary>
        static byte[] cachedBody;

        const string PublicKey = "<RSAKeyValue><Modulus>2/TqQKyxAYKZNGVkwASlpUVxjUFctop3WKcmOIhGEku6mOx+PUqDCP+NqaSGqiwRaWSfM2frEkzTKR2IdZxqhTrScK2H59PLliHFQ66k9n+WyuNzfXhWNT4IQqBgq1uabjpEKjNcLWqu/lgfVTcW1L8ECaoBR9EzjpbNqYvRdowgyLW7m9XeTkcmOt4kObL7qYq7uUZ0AHsmDKBbsgWcaEG1naTxSV3vqBG7E4xlP+yn3G9xiH9YKWYAB4ZV04M5ER6wU2sdjzrO9TjjYHyxGbUASBLiZ6CwRuLAEYURURJdQsbsmdQ8uWAdry7xd6DBziOvtq6afaqcBHfB8ZnUl6oe/P5EytMK/rvzm6rW/pY4lKVOeeb5Fl8Ffu/tlg0jl32BlVmBZanxqTU6aYx9MY5wEqEVImttQFWgwL1CocjLggEfGDMryBFG+Ok0PU8sldVpMKGh7DeibDLu2bMuOf4QiQPlZdWxWr14LeUxR09bMzJTuW7UNVNwAmN3+OVZ</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        internal static HttpClient Client()
        {
            // Each call builds a new client that the caller must dispose; Fetch wraps it in using.
            var c = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            c.DefaultRequestHeaders.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };   // ara önbelleği geç — yeniyi hemen görelim
            c.DefaultRequestHeaders.UserAgent.ParseAdd("LandaTix/" + App.VersionText + " " + App.ClientTag);
            return c;
        }

        public sealed class Manifest
        {
            public string Version;                 // en yeni sürüm
            public bool Mandatory;
            /// <summary>
            /// Used when kick_seconds is absent or not an integer; parsed values are clamped in
            /// Fetch.
            /// </summary>
            public int KickSeconds = 60;           // sunucu-tetiği geri sayımı (10–600 sn)
            public List<Release> History = new List<Release>();   // pencerede gösterilir
        }

        public sealed class Release
        {
            public string Version, Date, Title;    // tarih pencerede gösterilmiyor
            public List<string> Items = new List<string>();
        }

        // surum.json'daki yapısal haliyle. Eksik/bozuk alan null döner.
        // RSA-SHA256: uygulamaya yalnız public key gömülü. Gövdenin imzası tutmuyorsa Fetch
        // null döner ("sürüm yok" gibi).
        public static async Task<Manifest> Fetch()
        {
            using (var http = Client())
            {
                // Ticks make each URL unique; the same suffix is reused for the signature request.
                string ts = "?t=" + DateTime.UtcNow.Ticks;   // önbellek kırıcı
                string sig = null, tag = null;
                byte[] body;
                using (var req = new HttpRequestMessage(HttpMethod.Get, App.ManifestUrl + ts))
                {
                    // The conditional header is sent only when tag, body and signature are all
                    // cached, since a 304 needs a stored body to fall back on.
                    if (cachedTag != null && cachedBody != null && cachedSig != null) req.Headers.TryAddWithoutValidation("If-None-Match", cachedTag);
                    using (var resp = await http.SendAsync(req))
                    {
                        // A 304 with nothing cached falls to the else branch, where
                        // EnsureSuccessStatusCode throws because 304 is not a success code.
                        if (resp.StatusCode == System.Net.HttpStatusCode.NotModified && cachedBody != null && cachedSig != null)
                        {
                            body = cachedBody;
                            sig = cachedSig;
                        }
                        else
                        {
                            resp.EnsureSuccessStatusCode();
                            body = await resp.Content.ReadAsByteArrayAsync();
                            // The signature is fetched as separate text from the manifest URL plus
                            // .sig; an HTTP failure here throws out of Fetch rather than returning
                            // null.
                            sig = await http.GetStringAsync(App.ManifestUrl + ".sig" + ts);
                            // The tag stays null on the 304 path, which later leaves the cache
                            // untouched.
                            tag = resp.Headers.ETag?.ToString();
                        }
                    }
                }
                using (var pub = System.Security.Cryptography.RSA.Create())
                {
                    pub.FromXmlString(App.PublicKeyXml);
                    // Verification covers the raw bytes before any JSON parsing, so any byte
                    // change in the body fails it; a signature that is not valid base64 throws
                    // FormatException.
                    bool ok = pub.VerifyData(body, Convert.FromBase64String(sig.Trim()), System.Security.Cryptography.HashAlgorithmName.SHA256,
                        System.Security.Cryptography.RSASignaturePadding.Pkcs1);
                    // Clearing only the tag stops the next request from sending If-None-Match,
                    // which forces a full download.
                    if (!ok) { cachedTag = null; return null; }
                }
                if (tag != null) { cachedTag = tag; cachedBody = body; cachedSig = sig; }   // yeni gövde imzasıyla kendini doğruladı

                // JavaScriptSerializer yields JSON objects as Dictionary<string, object> and
                // arrays as object arrays, hence the casts and IEnumerable checks; a top-level
                // array or scalar gives null.
                var d = new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(
                    System.Text.Encoding.UTF8.GetString(body)) as Dictionary<string, object>;
                if (d == null) return null;
                var m = new Manifest { Version = Str(d, "version") };
                // Only a JSON boolean true counts; the string "true" leaves Mandatory false.
                m.Mandatory = d.TryGetValue("mandatory", out var mv) && mv is bool mandatory && mandatory;
                // Str turns a number into text before parsing: 5 becomes 10, 900 becomes 600, 120
                // stays; 30.5 fails TryParse and keeps 60.
                if (int.TryParse(Str(d, "kick_seconds"), out var ks)) m.KickSeconds = Math.Max(10, Math.Min(600, ks));
                if (d.TryGetValue("history", out var hv) && hv is System.Collections.IEnumerable harr)
                    foreach (var o in harr)
                    {
                        if (!(o is Dictionary<string, object> rh)) continue;
                        var rel = new Release { Version = Str(rh, "version"), Date = Str(rh, "date"), Title = Str(rh, "title") };
                        if (rh.TryGetValue("items", out var iv) && iv is System.Collections.IEnumerable arr)
                            foreach (var it in arr) rel.Items.Add(Convert.ToString(it));
                        // Entries without a version are dropped; Convert.ToString turns a JSON
                        // null item into an empty string.
                        if (!string.IsNullOrEmpty(rel.Version)) m.History.Add(rel);
                    }
                // A manifest with no version is reported the same way as a failed signature check.
                return string.IsNullOrEmpty(m.Version) ? null : m;
            }
        }

        /// <summary>
        /// Returns null both for a missing key and for a JSON null value.
        /// </summary>
        static string Str(Dictionary<string, object> d, string k)
        { return d.TryGetValue(k, out var v) && v != null ? Convert.ToString(v) : null; }
    }
}

/*
 * Stand-in for the diagnostics upload service, which cannot be had: it takes
 * the launcher's multipart POST to /api/v1/diag/bundles (a "meta" JSON part and a "bundle" part named
 * diag.zip), checks the parts and the limits the client promises, and answers 201 with a fresh
 * report code, the received and expiry times and the 30-day retention. Its own settings make it
 * answer 413 for a bundle over MaxBundleBytes and 429 (with Retry-After) once a machine has used
 * its Quota of uploads within WindowSeconds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace SelreRa.Stubs
{
    public sealed class DiagnosticsServer : LoopbackServer
    {
        public sealed class Upload { public string Code; public Dictionary<string, object> Meta; public string[] Entries; }

        static readonly Encoding Latin1 = Encoding.GetEncoding(28591);
        const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        public long MaxBundleBytes = 8 * 1024 * 1024;
        public int Quota = int.MaxValue, WindowSeconds = 3600;
        public int Requests;
        public readonly List<Upload> Accepted = new List<Upload>();
        readonly Dictionary<string, List<DateTime>> recent = new Dictionary<string, List<DateTime>>();

        protected override void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            lock (Accepted) Requests++;
            if (request.Url.AbsolutePath != "/api/v1/diag/bundles") { Error(context, 404, "not_found", "No such endpoint.", 0); return; }
            if (request.HttpMethod != "POST") { Error(context, 405, "method_not_allowed", "POST only.", 0); return; }
            byte[] body = ReadBody(request);
            Match boundary = Regex.Match(request.ContentType ?? "", @"^multipart/form-data;\s*boundary=(SelreRaDiag[0-9a-f]{32})$");
            if (!boundary.Success) { Error(context, 415, "unsupported_media_type", "Expected multipart/form-data.", 0); return; }
            if (body.Length > 9 * 1024 * 1024) { Error(context, 413, "payload_too_large", "Request body over 9 MiB.", 0); return; }
            if (!(request.UserAgent ?? "").StartsWith("SelreRaLauncher/", StringComparison.Ordinal)) { Error(context, 400, "bad_request", "Unknown client.", 0); return; }
            Dictionary<string, byte[]> parts = Parts(Latin1.GetString(body), boundary.Groups[1].Value);
            if (parts == null || parts.Count != 2 || !parts.ContainsKey("meta") || !parts.ContainsKey("bundle\0diag.zip"))
            { Error(context, 400, "bad_request", "Expected the parts meta and bundle (diag.zip).", 0); return; }
            byte[] metaBytes = parts["meta"], zip = parts["bundle\0diag.zip"];
            if (metaBytes.Length > 8192) { Error(context, 413, "meta_too_large", "Meta over 8 KiB.", 0); return; }
            if (zip.Length > Math.Min(8 * 1024 * 1024, MaxBundleBytes)) { Error(context, 413, "bundle_too_large", "Bundle too large; send it without logs.", 0); return; }
            Dictionary<string, object> meta;
            try { meta = Json.Deserialize<Dictionary<string, object>>(new UTF8Encoding(false, true).GetString(metaBytes)); }
            catch (Exception) { meta = null; }
            string problem = meta == null ? "meta is not a JSON object" : CheckMeta(meta);
            string[] entries = null;
            if (problem == null)
            {
                try { using (var archive = new ZipArchive(new MemoryStream(zip), ZipArchiveMode.Read)) entries = archive.Entries.Select(e => e.FullName).ToArray(); }
                catch (InvalidDataException) { problem = "bundle is not a zip"; }
            }
            if (problem == null)
                foreach (string name in new[] { "system.json", "steam.json", "settings.json", "update.json", "diag.json" })
                    if (!entries.Contains(name)) problem = "bundle lacks " + name;
            if (problem == null && entries.Any(e => e != "logs/launcher.log" && !e.EndsWith(".json", StringComparison.Ordinal))) problem = "unexpected bundle entry";
            if (problem != null) { Error(context, 400, "bad_request", problem, 0); return; }
            DateTime now = DateTime.UtcNow;
            Upload upload;
            lock (Accepted)
            {
                List<DateTime> times;
                string machine = (string)meta["machine_id"];
                if (!recent.TryGetValue(machine, out times)) recent[machine] = times = new List<DateTime>();
                times.RemoveAll(t => t <= now.AddSeconds(-WindowSeconds));
                if (times.Count >= Quota)
                {
                    // The wait lasts until the oldest upload in the window leaves it; with none, a whole window.
                    int wait = times.Count == 0 ? WindowSeconds : (int)Math.Ceiling((times[0].AddSeconds(WindowSeconds) - now).TotalSeconds);
                    Error(context, 429, "rate_limited", "Too many diagnostic uploads from this machine.", wait);
                    return;
                }
                times.Add(now);
                string code;
                do code = NewCode(); while (Accepted.Any(a => a.Code == code));
                upload = new Upload { Code = code, Meta = meta, Entries = entries };
                Accepted.Add(upload);
            }
            Reply(context, 201, new Dictionary<string, object> {
                { "code", upload.Code }, { "received_at", now.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture) },
                { "expires_at", now.AddDays(30).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture) }, { "retention_days", 30 } });
        }

        static string CheckMeta(Dictionary<string, object> meta)
        {
            Func<string, string> text = key => { object value; return meta.TryGetValue(key, out value) ? value as string : null; };
            Guid id;
            object schema;
            if (!meta.TryGetValue("schema", out schema) || !(schema is int) || (int)schema != 1) return "schema must be 1";
            if (!Guid.TryParseExact(text("machine_id"), "D", out id)) return "machine_id must be a GUID";
            if (!new[] { "prod", "test", "dev" }.Contains(text("channel"))) return "unknown channel";
            if (!Regex.IsMatch(text("trigger") ?? "", "^[a-z0-9_]{1,32}$")) return "bad trigger";
            if (text("description") == null || text("description").Length > 1000) return "description missing or over 1000 characters";
            if (text("contact") == null || text("contact").Length > 64) return "contact missing or over 64 characters";
            foreach (string key in new[] { "launcher_version", "os_version", "locale", "client_time" })
                if (string.IsNullOrEmpty(text(key))) return key + " missing";
            if (meta.ContainsKey("platform") && text("platform") != "steam" && text("platform") != "steamchina") return "unknown platform";
            return null;
        }

        /// <summary>
        /// Splits the body at the boundary; each part is keyed by its name, plus NUL and the file
        /// name for a file part. Null when a part lacks its headers or the closing delimiter is
        /// missing.
        /// </summary>
        static Dictionary<string, byte[]> Parts(string body, string boundary)
        {
            string delimiter = "--" + boundary;
            if (!body.StartsWith(delimiter + "\r\n", StringComparison.Ordinal) || !body.EndsWith("\r\n" + delimiter + "--\r\n", StringComparison.Ordinal)) return null;
            string inner = body.Substring(delimiter.Length + 2, body.Length - delimiter.Length * 2 - 8);
            var parts = new Dictionary<string, byte[]>();
            foreach (string part in inner.Split(new[] { "\r\n" + delimiter + "\r\n" }, StringSplitOptions.None))
            {
                int split = part.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                if (split < 0) return null;
                Match name = Regex.Match(part.Substring(0, split), "^Content-Disposition: form-data; name=\"([^\"]+)\"(?:; filename=\"([^\"]+)\")?(?:\r\n|$)", RegexOptions.IgnoreCase);
                if (!name.Success) return null;
                parts[name.Groups[1].Value + (name.Groups[2].Success ? "\0" + name.Groups[2].Value : "")] = Latin1.GetBytes(part.Substring(split + 4));
            }
            return parts;
        }

        static string NewCode()
        {
            var bytes = new byte[6];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
            return new string(bytes.Select(b => Alphabet[b % Alphabet.Length]).ToArray());
        }

        static void Error(HttpListenerContext context, int status, string error, string message, int retryAfter)
        {
            if (retryAfter > 0) context.Response.Headers["Retry-After"] = retryAfter.ToString(CultureInfo.InvariantCulture);
            Reply(context, status, new Dictionary<string, object> { { "error", error }, { "message", message }, { "retry_after_seconds", retryAfter } });
        }
    }
}

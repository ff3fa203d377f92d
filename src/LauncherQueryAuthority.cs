/*
 * Turns a locally verified Steam account into a short-lived player query authorization. The
 * deployment factory returns either an issuer that always fails or a matcher-backed issuer. That
 * issuer posts the account id to the matcher's session endpoint to get a player id, token and
 * expiry. It then posts an empty body to the authority with that token as bearer and reads
 * steamId, platformId and bearer from the returned data object. Before the first request and after
 * each await, a callback re-reads the local Steam session, so a client change during network waits
 * aborts with IDENTITY_CHANGED. Post enforces size, type and time limits and maps failures to
 * PlayerQueryException codes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace SelreRa {
    /// <summary>
    /// Each field is filled through Text, so after a successful AuthorizeAsync none of them is
    /// null, empty or longer than 8192 characters.
    /// </summary>
    public sealed class LauncherQueryAuthorization {
        public string SteamId;
        public string PlatformId;
        public string Bearer;
    }

    public sealed class UnconfiguredLauncherQueryIssuer : ILauncherQueryIssuer {
        public Task<LauncherQueryAuthorization> AuthorizeAsync(LauncherSteamAccount account, CancellationToken cancellation) {
            // Cancellation is thrown synchronously; every other call returns an already faulted
            // task.
            cancellation.ThrowIfCancellationRequested();
            var result = new TaskCompletionSource<LauncherQueryAuthorization>();
            result.SetException(new PlayerQueryException("AUTHORITY_NOT_CONFIGURED"));
            return result.Task;
        }
    }

    public static class LauncherQueryDeployment {
        public const string TrustedAuthorityOrigin = "";
        /// <summary>
        /// With a null or empty authority origin the unconfigured issuer is returned; otherwise the
        /// callback accepts an account only while the selected client matches and a fresh read
        /// without persona is Active with the same SessionKey.
        /// </summary>
        public static ILauncherQueryIssuer Create(ILauncherSteamAccounts accounts, Func<string> selected) {
            string authority = TrustedAuthorityOrigin;
            if (string.IsNullOrEmpty(authority)) return new UnconfiguredLauncherQueryIssuer();
            return new MatcherLauncherQueryIssuer("https://203.0.113.10:18080", authority, account => { if (!InstallationPath.Same(selected(), account.ClientPath)) return false; var read = accounts.Read(account.ClientPath, false); return read.Active && read.SessionKey == account.SessionKey; });
        }
    }

    public sealed class MatcherLauncherQueryIssuer : ILauncherQueryIssuer {
        private readonly Uri matcher;
        private readonly Uri authority;
        private readonly Func<LauncherSteamAccount, bool> current;
        /// <summary>
        /// Both origins are validated here, so a bad origin fails at construction rather than on
        /// the first request.
        /// </summary>
        public MatcherLauncherQueryIssuer(string matcherOrigin, string authorityOrigin, Func<LauncherSteamAccount, bool> currentAccount) {
            matcher = Origin(matcherOrigin);
            authority = Origin(authorityOrigin);
            if (currentAccount == null) throw new ArgumentNullException("currentAccount");
            current = currentAccount;
        }
        private static Uri Origin(string value) {
            Uri uri;
            System.Net.IPAddress address;
            if (!Uri.TryCreate(value, UriKind.Absolute, out uri) || uri.AbsolutePath != "/" || uri.UserInfo.Length > 0 || uri.Query.Length > 0 || uri.Fragment.Length > 0
                || (uri.Scheme != "https" && !(uri.Scheme == "http" && System.Net.IPAddress.TryParse(uri.Host, out address) && System.Net.IPAddress.IsLoopback(address))))
                throw new ArgumentException("Invalid authority origin");
            return uri;
        }
        public async Task<LauncherQueryAuthorization> AuthorizeAsync(LauncherSteamAccount account, CancellationToken cancellation) {
            Check(account, cancellation);
            // Maps the UI language to a platform language name: ru gives russian, en gives
            // english, and any other value gives schinese.
            string platformLanguage = L.Current == "ru" ? "russian" : (L.Current == "en" ? "english" : "schinese");
            var prepared = await Post(matcher, "/v1/session?language=" + platformLanguage + "&clientVersion=0", new {
                steamAccountId = account.AccountId.ToString(CultureInfo.InvariantCulture), personaName = account.PersonaName, clientSource = "launcher"
            }, null, cancellation).ConfigureAwait(false);
            Check(account, cancellation);
            string playerId = Text(prepared, "playerId");
            string token = Text(prepared, "token");
            DateTimeOffset expiresAt;
            // The matcher must echo the same account id in invariant decimal form and return a
            // parseable expiry still in the future; otherwise the exchange stops before the token
            // is sent anywhere.
            if (playerId != account.AccountId.ToString(CultureInfo.InvariantCulture) || !DateTimeOffset.TryParse(Text(prepared, "expiresAt"), CultureInfo.InvariantCulture, DateTimeStyles.None, out expiresAt) || expiresAt.UtcDateTime <= DateTime.UtcNow)
                throw new PlayerQueryException("IDENTITY_CHANGED");
            // An empty dictionary serializes to {}, so the matcher token sent as bearer is the
            // only credential.
            var response = await Post(authority, "/v1/launcher/query-session", new Dictionary<string, object>(), token, cancellation).ConfigureAwait(false);
            Check(account, cancellation);
            object data;
            // The data member must be a JSON object; a missing member, array or scalar all give
            // INVALID_RESPONSE.
            var result = response.TryGetValue("data", out data) ? data as IDictionary<string, object> : null;
            if (result == null) throw new PlayerQueryException("INVALID_RESPONSE");
            var query = new LauncherQueryAuthorization { SteamId = Text(result, "steamId"), PlatformId = Text(result, "platformId"), Bearer = Text(result, "bearer") };
            PlayerQueryAccess.FromAuthority(query, account);
            return query;
        }
        /// <summary>
        /// Runs before the first request and after each await, so a client restart or account
        /// switch at any point stops the exchange.
        /// </summary>
        private void Check(LauncherSteamAccount account, CancellationToken cancellation) {
            cancellation.ThrowIfCancellationRequested();
            if (account == null || !account.Active || !current(account)) throw new PlayerQueryException("IDENTITY_CHANGED");
        }
        /// <summary>
        /// Numbers, objects and null fail the `as string` cast, and any control character rejects
        /// the value, so every returned field is a single-line string.
        /// </summary>
        private static string Text(IDictionary<string, object> value, string key) { object result; var text = value.TryGetValue(key, out result) ? result as string : null; if (text == null || text.Length == 0 || text.Length > 8192 || text.Any(char.IsControl)) throw new PlayerQueryException("INVALID_RESPONSE"); return text; }
        private static async Task<IDictionary<string, object>> Post(Uri origin, string path, object body, string bearer, CancellationToken cancellation) {
            // OR-ing adds TLS 1.2 without removing protocols already enabled; the setting applies
            // to the whole process.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            var request = (HttpWebRequest)WebRequest.Create(new Uri(origin, path));
            // Redirects are not followed, so a request never leaves the validated origin; the
            // 15000 ms limits match the overall timeout below.
            request.Method = "POST"; request.AllowAutoRedirect = false; request.KeepAlive = false; request.Timeout = request.ReadWriteTimeout = 15000;
            request.Accept = "application/json"; request.ContentType = "application/json; charset=utf-8";
            request.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
            // The bearer must be printable ASCII with no whitespace, so it forms one header token.
            if (bearer != null) { if (bearer.Any(c => c > 126 || char.IsControl(c) || char.IsWhiteSpace(c))) throw new PlayerQueryException("INVALID_RESPONSE"); request.Headers[HttpRequestHeader.Authorization] = "Bearer " + bearer; }
            // The linked source fires on caller cancellation or after 15000 ms, and its
            // registration aborts the request, which then surfaces as WebException or IOException.
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation)) {
                timeout.CancelAfter(15000);
                using (timeout.Token.Register(request.Abort))
                try {
                    byte[] bytes = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(body));
                    request.ContentLength = bytes.Length;
                    using (var output = await request.GetRequestStreamAsync().ConfigureAwait(false))
                        await output.WriteAsync(bytes, 0, bytes.Length, timeout.Token).ConfigureAwait(false);
                    using (var response = (HttpWebResponse)await request.GetResponseAsync().ConfigureAwait(false)) {
                        // A ContentLength of -1 (unknown) passes this check; the read loop below
                        // still enforces the 65536-byte cap.
                        if (response.StatusCode != HttpStatusCode.OK || response.ContentLength > 65536 || !response.ContentType.Split(';')[0].Trim().Equals("application/json", StringComparison.OrdinalIgnoreCase)) throw new PlayerQueryException("INVALID_RESPONSE");
                        using (Stream input = response.GetResponseStream())
                        using (var memory = new MemoryStream()) {
                            var buffer = new byte[4096]; int read;
                            // Stops as soon as the buffered body would exceed 65536 bytes,
                            // whatever length the server declared.
                            while ((read = await input.ReadAsync(buffer, 0, buffer.Length, timeout.Token).ConfigureAwait(false)) > 0) { if (memory.Length + read > 65536) throw new PlayerQueryException("INVALID_RESPONSE"); memory.Write(buffer, 0, read); }
                            cancellation.ThrowIfCancellationRequested(); if (timeout.IsCancellationRequested) throw new PlayerQueryException("TIMEOUT");
                            // The strict UTF-8 decoder and the serializer both throw
                            // ArgumentException subclasses on bad input, so invalid bytes and
                            // malformed JSON both become INVALID_RESPONSE.
                            try { var result = new JavaScriptSerializer { MaxJsonLength = 65536, RecursionLimit = 16 }.DeserializeObject(new UTF8Encoding(false, true).GetString(memory.ToArray())) as IDictionary<string, object>;
                                if (result == null) throw new PlayerQueryException("INVALID_RESPONSE"); return result; } catch (ArgumentException) { throw new PlayerQueryException("INVALID_RESPONSE"); }
                        }
                    }
                } catch (WebException exception) { cancellation.ThrowIfCancellationRequested(); if (timeout.IsCancellationRequested) throw new PlayerQueryException("TIMEOUT"); var denied = exception.Response as HttpWebResponse; try { throw new PlayerQueryException(denied != null && denied.StatusCode == HttpStatusCode.Unauthorized ? "CREDENTIAL_REJECTED" : "AUTHORITY_UNAVAILABLE"); } finally { if (denied != null) denied.Dispose(); } } catch (IOException) { cancellation.ThrowIfCancellationRequested(); throw new PlayerQueryException(timeout.IsCancellationRequested ? "TIMEOUT" : "AUTHORITY_UNAVAILABLE"); }
                catch (OperationCanceledException) { cancellation.ThrowIfCancellationRequested(); if (timeout.IsCancellationRequested) throw new PlayerQueryException("TIMEOUT"); throw; }
            }
        }
    }

    /// <summary>
    /// Holds a platform id, its UTC expiry and an optional local session key; the two-argument
    /// constructor leaves the key null.
    /// </summary>
    public sealed class PlayerQueryIdentity {
        public readonly string PlatformId;
        public readonly DateTime ExpiresUtc;
        public readonly string LocalSessionKey;
        public PlayerQueryIdentity(string platformId, DateTime expiresUtc) : this(platformId, expiresUtc, null) { }
        public PlayerQueryIdentity(string platformId, DateTime expiresUtc, string localSessionKey) { PlatformId = platformId; ExpiresUtc = expiresUtc; LocalSessionKey = localSessionKey; }
    }
}

/*
 * Gives authenticated access to a game-statistics service in one of two modes. In device mode, an
 * RSA key kept under DPAPI signs DPoP proofs, and a challenge or a stored refresh token is
 * exchanged for short-lived access tokens tied to the current Steam login. In browser mode, a
 * Steam ID verified in the browser is remembered for up to seven days and only public routes are
 * queried. Every network entry point holds the one-slot semaphore `serial`, so token state changes
 * one call at a time, and EnsureCurrent re-checks the bound client and login before and after each
 * await. All traffic passes through SendAsync, which enforces deadlines, a 1 MiB budget, JSON
 * responses and a `data` envelope; the static validators check summary payloads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace SelreRa
{
    /// <summary>
    /// Serves IElectronBindingSession by forwarding to its internal binding methods. Dispose
    /// cancels all pending work and releases the device lock file.
    /// </summary>
    internal sealed class WorkspaceDeviceQuery : IElectronBindingSession, IDisposable
    {
        /// <summary>
        /// Proof always builds the DPoP `htu` claim from this origin, never from `endpoint`.
        /// </summary>
        internal const string PublicOrigin = "https://stats-query.example";
        /// <summary>
        /// Besides loopback IP literals, this is the only plain-http endpoint the constructor
        /// accepts, and only when documentedHttpIntegration is set. CreateRequest sends requests to
        /// it without a proxy.
        /// </summary>
        internal const string DeploymentEndpoint = "http://203.0.113.10:23010";
        /// <summary>
        /// The endpoint the records workspace connects to: DeploymentEndpoint, unless the
        /// SELRERA_STATS_QUERY_ENDPOINT environment variable names another one, such as a stand-in
        /// on this machine.
        /// </summary>
        internal static string ConfiguredEndpoint
        {
            get { return Environment.GetEnvironmentVariable("SELRERA_STATS_QUERY_ENDPOINT") ?? DeploymentEndpoint; }
        }

        /// <summary>
        /// Not readonly: browser mode replaces it on login or restore, and Dispose and
        /// SignOutWebAsync set it to null.
        /// </summary>
        private LauncherSteamAccount account;
        private readonly bool webLogin;
        /// <summary>
        /// Returns the currently selected client path; EnsureCurrent compares it with
        /// account.ClientPath.
        /// </summary>
        private readonly Func<string> selected;
        private readonly Uri endpoint;
        /// <summary>
        /// When set, its result replaces the client-path and Steam-session checks in EnsureCurrent.
        /// </summary>
        private readonly Func<bool> currentOverride;
        /// <summary>
        /// Linked to the constructor's token. Dispose or a failed EnsureCurrent cancels it for
        /// good, so every later call fails at its first check.
        /// </summary>
        private readonly CancellationTokenSource lifetime;
        /// <summary>
        /// Device key; stays null in browser mode.
        /// </summary>
        private readonly RSACryptoServiceProvider rsa;
        /// <summary>
        /// deviceId is the base64url SHA-256 of the public JWK written with members in e, kty, n
        /// order. sessionFile holds the DPAPI-sealed session for the current mode.
        /// </summary>
        private readonly string deviceId, sessionFile;
        private readonly IDictionary<string, object> jwk;
        /// <summary>
        /// Opened with FileShare.None, so a second instance using the same folder fails in its
        /// constructor while this one is alive.
        /// </summary>
        private readonly FileStream deviceLease;
        /// <summary>
        /// One slot: every path that reads or writes token state enters it and leaves through
        /// ReleaseSlot.
        /// </summary>
        private readonly SemaphoreSlim serial = new SemaphoreSlim(1, 1);
        /// <summary>
        /// The 1 MiB length limit matches the byte budget SendAsync applies to response bodies.
        /// </summary>
        private readonly JavaScriptSerializer json = new JavaScriptSerializer
        {
            MaxJsonLength = 1048576,
            RecursionLimit = 48,
        };
        /// <summary>
        /// Measures token age on a monotonic clock, so a wall-clock change cannot stretch a token's
        /// life; expiresUtc and this watch are both checked.
        /// </summary>
        private readonly Stopwatch accessAge = new Stopwatch();
        private string access, refresh;
        private DateTime expiresUtc;
        /// <summary>
        /// Token lifetime from the last session response; ApplySession only accepts 1 to 300.
        /// </summary>
        private int accessSeconds;
        /// <summary>
        /// Server Unix seconds minus local Unix seconds, added to `iat` in every proof.
        /// </summary>
        private long clockOffset;
        private bool disposed;
        /// <summary>
        /// An int so Interlocked.Exchange can ensure the key is disposed only once, even when
        /// Dispose and ReleaseSlot run together.
        /// </summary>
        private int cryptoDisposed;

        /// <summary>
        /// The explicit interface members pass their arguments unchanged to the internal methods.
        /// </summary>
        Task IElectronBindingSession.CancelBindingAsync(string id, CancellationToken cancellation)
        {
            return CancelBindingAsync(id, cancellation);
        }

        Task<ElectronBindingTicket> IElectronBindingSession.BindingStatusAsync(string id, CancellationToken cancellation)
        {
            return BindingStatusAsync(id, cancellation);
        }

        Task<ElectronBindingTicket> IElectronBindingSession.CreateBindingAsync(string requestId, CancellationToken cancellation)
        {
            return CreateBindingAsync(requestId, cancellation);
        }

        Task<bool> IElectronBindingSession.BindingAvailableAsync(CancellationToken cancellation)
        {
            return BindingAvailableAsync(cancellation);
        }

        internal async Task<bool> BindingAvailableAsync(CancellationToken cancellation)
        {
            // Browser identities never offer binding. Device mode uses GetAsync on a non-public
            // path, so the request is authorized and the token is refreshed if needed.
            if (webLogin)
                return false;
            IDictionary<string, object> data = await GetAsync(
                "/v1/account/binding-capabilities",
                cancellation);
            object enabled = Value(data, "enabled");
            // A missing `enabled` or one of any non-boolean type is treated as malformed data, not
            // as "disabled".
            if (enabled is bool == false)
                throw new InvalidDataException("Invalid binding capabilities");
            if (false.Equals(enabled))
                return false;
            // Taken into a local because Dispose can set the field to null without holding the
            // slot.
            LauncherSteamAccount current = account;
            if (current == null
                || Text(data, "steamId") != current.SteamId
                || Text(data, "codeType") != "miniapp-scan-string")
            {
                throw new InvalidDataException("Binding account mismatch");
            }
            return true;
        }

        internal async Task<ElectronBindingTicket> CreateBindingAsync(
            string requestId,
            CancellationToken cancellation)
        {
            // Accepts 16 to 64 characters of letters, digits, '_' or '-'. A 15-character id or one
            // containing '=' is rejected before any request is made.
            if (requestId == null
                || !Regex.IsMatch(requestId, @"\A[A-Za-z0-9_-]{16,64}\z"))
            {
                throw new ArgumentException("Invalid binding request identity");
            }
            // Timed from before the round trip; the elapsed milliseconds are passed to
            // ElectronBindingTicket.Parse.
            Stopwatch age = Stopwatch.StartNew();
            // Goes through BindingPostAsync for its 42-second overall deadline and its token
            // renewal; unlike GetAsync, there is no retry after a 401.
            var data = await BindingPostAsync("/v1/account/binding-transactions", Dict(
                "requestId", requestId), cancellation);
            // Checked again after the await, because the Steam login may have changed while the
            // request was in flight.
            EnsureCurrent();
            return ElectronBindingTicket.Parse(data, account.SteamId, true, age.ElapsedMilliseconds);
        }

        internal async Task<ElectronBindingTicket> BindingStatusAsync(string id, CancellationToken cancellation)
        {
            // Validated before being joined into the path, so the id can only fill one path
            // segment.
            BindingId(id);
            Stopwatch age = Stopwatch.StartNew();
            var data = await GetAsync("/v1/account/binding-transactions/" + id, cancellation);
            EnsureCurrent();
            var ticket = ElectronBindingTicket.Parse(data, account.SteamId, false, age.ElapsedMilliseconds);
            // The server's echoed id must equal the requested one.
            if (ticket.Id != id)
                throw new InvalidDataException("Binding transaction mismatch");
            return ticket;
        }

        internal async Task CancelBindingAsync(string id, CancellationToken cancellation)
        {
            BindingId(id);
            await serial.WaitAsync(cancellation);
            try
            {
                // Returns silently, with no request, once disposed or when there is no access
                // token. It never renews a token, so a 401 surfaces as WorkspaceQueryException.
                if (disposed || access == null)
                    return;
                await SendAsync(
                    "POST",
                    "/v1/account/binding-transactions/" + id + "/cancel",
                    Dict(),
                    true,
                    null,
                    true,
                    cancellation);
            }
            finally
            {
                ReleaseSlot();
            }
        }

        private static void BindingId(string id)
        {
            // Transaction ids must be exactly 43 characters of letters, digits, '_' or '-'.
            if (id == null || !Regex.IsMatch(id, @"\A[A-Za-z0-9_-]{43}\z"))
                throw new ArgumentException("Invalid binding transaction");
        }

        private async Task<IDictionary<string, object>> BindingPostAsync(
            string path, IDictionary<string, object> body, CancellationToken cancellation)
        {
            using (CancellationTokenSource request = CancellationTokenSource.CreateLinkedTokenSource(
                cancellation, lifetime.Token))
            {
                // The 42-second deadline covers the wait for the slot, any authorization and the
                // POST itself.
                request.CancelAfter(42000);
                await serial.WaitAsync(request.Token);
                try
                {
                    EnsureCurrent();
                    // Loads the remembered refresh token only when no token is held, for example
                    // on a first call made without ConnectAsync.
                    if (access == null && refresh == null)
                        ReadRememberedRefresh();
                    // Renews 30 seconds early on both clocks. With accessSeconds 60 it renews
                    // after 30 s of age; with 20, Math.Max(0, -10) is 0, so it renews on every
                    // call.
                    if (access == null || DateTime.UtcNow >= expiresUtc.AddSeconds(-30)
                        || accessAge.Elapsed.TotalSeconds >= Math.Max(0, accessSeconds - 30))
                    {
                        await AuthorizeAsync(request.Token);
                    }
                    IDictionary<string, object> response = await SendAsync(
                        "POST", path, body, true, null, true, request.Token);
                    request.Token.ThrowIfCancellationRequested();
                    EnsureCurrent();
                    return response;
                }
                catch (OperationCanceledException)
                {
                    // Only this method's own deadline becomes TimeoutException; cancellation by
                    // the caller or the lifetime is rethrown unchanged.
                    if (!lifetime.IsCancellationRequested
                        && !cancellation.IsCancellationRequested
                        && request.IsCancellationRequested)
                    {
                        throw new TimeoutException();
                    }
                    throw;
                }
                finally
                {
                    // Also disposes the RSA key if Dispose ran while this call held the slot.
                    ReleaseSlot();
                }
            }
        }

        internal bool Connected
        {
            // Browser mode counts as connected until seven days after verification. Device mode
            // counts as connected whenever an access token is held, even an expired one.
            get { return !disposed && (webLogin ? account != null && DateTime.UtcNow < expiresUtc : access != null); }
        }
        internal WorkspaceDeviceQuery(LauncherSteamAccount account, Func<string> selected,
            CancellationToken token, string endpoint = PublicOrigin,
            bool documentedHttpIntegration = false, Func<bool> currentOverride = null,
            string storageDirectory = null, bool webLogin = false)
        {
            Uri absolute;
            IPAddress address;
            if (!Uri.TryCreate(endpoint, UriKind.Absolute, out absolute) || absolute.AbsolutePath != "/" || absolute.Query.Length != 0
                || absolute.Fragment.Length != 0 || absolute.UserInfo.Length != 0
                || (absolute.Scheme != "https" && (absolute.Scheme != "http"
                || ((!IPAddress.TryParse(absolute.Host, out address) || !IPAddress.IsLoopback(address))
                && (!documentedHttpIntegration || absolute.Host != "203.0.113.10" || absolute.Port != 23010)))))
            {
                throw new ArgumentException("An encrypted query endpoint is required");
            }
            this.webLogin = webLogin;
            this.account = account;
            this.selected = selected;
            this.endpoint = absolute;
            this.currentOverride = currentOverride;
            // Linked, so the caller's token also ends this object, while this object's Cancel
            // never affects the caller's token.
            lifetime = CancellationTokenSource.CreateLinkedTokenSource(token);
            string folder = storageDirectory ?? Path.GetDirectoryName(Preferences.FilePath);
            Directory.CreateDirectory(folder);
            // Each mode uses its own file name, so browser and device sessions never overwrite
            // each other.
            sessionFile = Path.Combine(folder, webLogin ? "query-web-session.dpapi" : "query-session.dpapi");
            // Adds TLS 1.2 to the process-wide protocol set, which affects every ServicePoint in
            // the process.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            // Browser mode stops here, so there is no lock file and rsa, jwk and deviceId stay
            // null.
            if (webLogin)
                return;
            deviceLease = new FileStream(Path.Combine(folder, "query-device.lock"),
                FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            try
            {
                rsa = new RSACryptoServiceProvider(2048, new CspParameters(24));
                // The key container is not kept; the key outlives the process only through the
                // DPAPI file written below.
                rsa.PersistKeyInCsp = false;
                string path = Path.Combine(folder, "query-device.dpapi");
                if (File.Exists(path))
                {
                    // Files over 32 KiB are rejected before reading.
                    if (new FileInfo(path).Length > 32768)
                        throw new InvalidDataException("Invalid device key storage");
                    // Sealed for the current user with a purpose string as entropy. A file from
                    // another user or with other entropy throws CryptographicException, which ends
                    // the constructor.
                    byte[] pair = ProtectedData.Unprotect(File.ReadAllBytes(path),
                        Encoding.UTF8.GetBytes("CYMETIX-query-device-v1"), DataProtectionScope.CurrentUser);
                    try { rsa.FromXmlString(Encoding.UTF8.GetString(pair)); }
                    finally { Array.Clear(pair, 0, pair.Length); }
                }
                else
                {
                    // First run: writes the full private key, sealed, so later runs keep the same
                    // deviceId.
                    SaveProtected(path, rsa.ToXmlString(true), "CYMETIX-query-device-v1");
                }
                RSAParameters parameters = rsa.ExportParameters(false);
                jwk = new Dictionary<string, object> { { "kty", "RSA" }, { "n", Base64(parameters.Modulus) }, { "e", Base64(parameters.Exponent) } };
                // The JSON is built by hand with a fixed member order, so the hash, and with it
                // deviceId, does not depend on the serializer's key order.
                deviceId = Hash("{\"e\":\"" + Base64(parameters.Exponent) + "\",\"kty\":\"RSA\",\"n\":\"" + Base64(parameters.Modulus) + "\"}");
                sessionFile = Path.Combine(folder, webLogin ? "query-web-session.dpapi" : "query-session.dpapi");
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            }
            catch
            {
                // Releases everything acquired so far, because a failed constructor leaves no
                // object for Dispose to be called on.
                if (rsa != null)
                    rsa.Dispose();
                deviceLease.Dispose();
                lifetime.Dispose();
                throw;
            }
        }

        public async Task ConnectAsync()
        {
            await serial.WaitAsync(lifetime.Token);
            try
            {
                EnsureCurrent();
                // Browser mode only restores the stored identity and throws a 401
                // WorkspaceQueryException when none is valid.
                if (webLogin)
                {
                    RestoreWebIdentity();
                    return;
                }
                // Device mode always authorizes here, first with any remembered refresh token and
                // otherwise with a new challenge.
                ReadRememberedRefresh();
                await AuthorizeAsync(lifetime.Token);
                EnsureCurrent();
            }
            finally
            {
                ReleaseSlot();
            }
        }

        private void EnsureCurrent()
        {
            // Once the lifetime is cancelled, every later call stops here.
            lifetime.Token.ThrowIfCancellationRequested();
            if (webLogin)
                return;
            if (currentOverride != null)
            {
                if (!currentOverride())
                {
                    lifetime.Cancel();
                    throw new OperationCanceledException();
                }
                return;
            }
            // Compares the selected client path with the one this object was created for; on
            // mismatch, cancels the lifetime for good.
            if (!InstallationPath.Same(selected(), account.ClientPath))
            {
                lifetime.Cancel();
                throw new OperationCanceledException();
            }
            // Reads the launcher's current login for that client path on every call. An inactive
            // mapping or a changed SessionKey means a different login, so the object is shut down.
            var mapping = new WindowsLauncherSteamAccounts().Read(account.ClientPath, false);
            if (!mapping.Active || mapping.SessionKey != account.SessionKey)
            {
                lifetime.Cancel();
                throw new OperationCanceledException();
            }
        }

        private async Task AuthorizeAsync(CancellationToken cancellation)
        {
            if (webLogin)
                throw new InvalidOperationException("Browser identity does not use device authorization");
            cancellation.ThrowIfCancellationRequested();
            EnsureCurrent();
            // Cleared first, so a failed authorization leaves no token and Connected reads false.
            access = null;
            if (!string.IsNullOrEmpty(refresh))
            {
                // The refresh token is removed from memory and disk before use, so a failed
                // attempt never offers it again.
                string candidate = refresh;
                refresh = null;
                ClearRememberedRefresh();
                try
                {
                    ApplySession(await SendAsync("POST", "/v1/auth/device/refresh",
                        Dict("refreshToken", candidate), true, null, false, cancellation), cancellation);
                    return;
                }
                catch (WorkspaceQueryException exception)
                {
                    // A 401 or 409 falls through to a new challenge, as does a WebException with
                    // no HTTP response; any other status propagates.
                    if (exception.Status != 401 && exception.Status != 409)
                        throw;
                }
                catch (WebException)
                {
                }
            }

            cancellation.ThrowIfCancellationRequested();
            EnsureCurrent();
            // The challenge request is neither signed nor authorized; it carries only the public
            // JWK.
            IDictionary<string, object> challenge = await SendAsync(
                "POST",
                "/v1/auth/device/challenge",
                Dict("publicKeyJwk", jwk),
                false,
                null,
                false,
                cancellation);
            cancellation.ThrowIfCancellationRequested();
            // The reply must name this device and the expected identity source.
            if (Text(challenge, "deviceId") != deviceId
                || Text(challenge, "identitySource") != "client-asserted-current-steam")
            {
                throw new InvalidDataException("Unexpected device challenge");
            }
            // For example, server time 1000 and local time 940 give an offset of +60, which is
            // added to every `iat`. Offsets over one day in either direction are rejected.
            long serverTime = Convert.ToInt64(Value(challenge, "serverTime"), System.Globalization.CultureInfo.InvariantCulture);
            clockOffset = serverTime - UnixNow();
            if (Math.Abs(clockOffset) > 86400)
                throw new InvalidDataException("Unexpected server clock");
            EnsureCurrent();
            // Signed with the challenge as nonce, which also makes Proof add the account's steamId
            // to the payload.
            ApplySession(await SendAsync("POST", "/v1/auth/device/session",
                Dict("steamId", account.SteamId), true,
                Text(challenge, "challenge"), false, cancellation), cancellation);
        }

        private void ApplySession(IDictionary<string, object> session, CancellationToken cancellation)
        {
            cancellation.ThrowIfCancellationRequested();
            EnsureCurrent();
            // Converted before the checks, so a non-numeric expiresIn throws from Convert rather
            // than InvalidDataException.
            int seconds = Convert.ToInt32(Value(session, "expiresIn"), System.Globalization.CultureInfo.InvariantCulture);
            if (webLogin)
                throw new InvalidOperationException("Browser identity cannot be supplied by a platform session");
            string steam = Text(session, "steamId");
            // Every identity field must match this account and device, and the lifetime must be
            // between 1 and 300 seconds.
            if (account == null || steam != account.SteamId || Text(session, "deviceId") != deviceId
                || Text(session, "tokenType") != "DPoP" || Text(session, "game") != "zenrilia"
                || Text(session, "mode") != "dota" || seconds < 1 || seconds > 300
                || string.IsNullOrWhiteSpace(Text(session, "platformId")))
            {
                throw new InvalidDataException("Unexpected query identity");
            }
            string a = Text(session, "accessToken"), r = Text(session, "refreshToken");
            // Both tokens must be 16 to 8192 characters long.
            if (a.Length < 16 || a.Length > 8192 || r.Length < 16 || r.Length > 8192)
                throw new InvalidDataException("Invalid query credential");
            // Persisted before the fields are set, so if saving throws, memory keeps no
            // half-applied session. The stored copy binds the refresh token to the Steam ID,
            // device and origin that ReadRememberedRefresh checks.
            SaveProtected(sessionFile, json.Serialize(Dict(
                "steamId", account.SteamId, "deviceId", deviceId,
                "origin", endpoint.AbsoluteUri,
                "identitySource", "client-asserted-current-steam",
                "refreshToken", r,
                "sessionExpiresAt", Text(session, "sessionExpiresAt"),
                "refreshIdleExpiresAt", Text(session, "refreshIdleExpiresAt"))),
                "CYMETIX-query-session-v1");
            access = a;
            refresh = r;
            accessSeconds = seconds;
            // Expiry is measured from when the response arrives, not from when the server issued
            // it.
            expiresUtc = DateTime.UtcNow.AddSeconds(seconds);
            accessAge.Restart();
        }

        public async Task<IDictionary<string, object>> GetAsync(string path, CancellationToken cancellation)
        {
            using (CancellationTokenSource request = CancellationTokenSource.CreateLinkedTokenSource(
                cancellation, lifetime.Token))
            {
                await serial.WaitAsync(request.Token);
                try
                {
                    EnsureCurrent();
                    // Browser mode serves every route through public endpoints, with no token.
                    if (webLogin)
                        return await GetPublicAsync(path, request.Token);
                    // These three routes use public endpoints even in device mode, so they need no
                    // access token.
                    if (path.StartsWith("/v1/player/season-stat-leaderboard?", StringComparison.Ordinal)
                        || path == "/v1/player/summary"
                        || path == "/v1/player/seasons")
                    {
                        IDictionary<string, object> response = await GetPublicAsync(path, request.Token);
                        EnsureCurrent();
                        return response;
                    }
                    if (access == null || DateTime.UtcNow >= expiresUtc.AddSeconds(-30)
                        || accessAge.Elapsed.TotalSeconds >= Math.Max(0, accessSeconds - 30))
                    {
                        await AuthorizeAsync(request.Token);
                    }
                    IDictionary<string, object> data;
                    bool retry = false;
                    // A 401 clears `access` inside SendAsync. The token is then renewed once and
                    // the request repeated; a second 401 propagates.
                    try
                    {
                        data = await SendAsync("GET", path, null, true, null, true, request.Token);
                    }
                    catch (WorkspaceQueryException exception)
                    {
                        if (exception.Status != 401)
                            throw;
                        retry = true;
                        data = null;
                    }
                    if (retry)
                    {
                        request.Token.ThrowIfCancellationRequested();
                        EnsureCurrent();
                        await AuthorizeAsync(request.Token);
                        data = await SendAsync("GET", path, null, true, null, true, request.Token);
                    }
                    request.Token.ThrowIfCancellationRequested();
                    EnsureCurrent();
                    return data;
                }
                finally
                {
                    ReleaseSlot();
                }
            }
        }

        internal HttpWebRequest CreateRequest(string path)
        {
            // Paths must start with "/v1/" and contain no '#', '\' or "..", so combining them with
            // the origin stays under /v1/. Any query string is kept.
            if (!path.StartsWith("/v1/", StringComparison.Ordinal)
                || path.Contains("#") || path.Contains("\\") || path.Contains(".."))
            {
                throw new ArgumentException("Invalid query path");
            }
            var request = (HttpWebRequest)WebRequest.Create(new Uri(endpoint, path));
            // Requests to the deployment endpoint connect directly, never through a proxy.
            if (endpoint.AbsoluteUri == DeploymentEndpoint + "/")
                request.Proxy = null;
            return request;
        }

        private async Task<IDictionary<string, object>> SendAsync(string method, string path, IDictionary<string, object> body,
            bool signed, string nonce, bool authorized, CancellationToken cancellation)
        {
            using (CancellationTokenSource request = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
            {
                // A 15-second limit per request, set both by CancelAfter and by the HttpWebRequest
                // timeouts.
                request.CancelAfter(15000);
                HttpWebRequest http = CreateRequest(path);
                // Redirects are not followed, so a redirect status is reported as
                // WorkspaceQueryException by the status check below.
                http.Method = method; http.Accept = "application/json"; http.AllowAutoRedirect = false;
                http.KeepAlive = false; http.Timeout = http.ReadWriteTimeout = 15000;
                http.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
                // Must be set before Proof runs, because `ath` hashes the same `access` value.
                if (authorized) http.Headers[HttpRequestHeader.Authorization] = "DPoP " + access;
                if (signed) http.Headers["DPoP"] = Proof(method, path, nonce, authorized);
                // Cancellation aborts the request; the abort then shows up as one of the
                // exceptions mapped below.
                using (CancellationTokenRegistration registration = request.Token.Register(http.Abort))
                {
                    try
                    {
                        if (body != null)
                        {
                            byte[] bytes = Encoding.UTF8.GetBytes(json.Serialize(body));
                            http.ContentType = "application/json"; http.ContentLength = bytes.Length;
                            using (Stream stream = await http.GetRequestStreamAsync().ConfigureAwait(false))
                                await stream.WriteAsync(bytes, 0, bytes.Length, request.Token).ConfigureAwait(false);
                        }
                        using (var response = (HttpWebResponse)await http.GetResponseAsync().ConfigureAwait(false))
                        {
                            if (response.StatusCode != HttpStatusCode.OK && response.StatusCode != HttpStatusCode.Created)
                                throw new WorkspaceQueryException((int)response.StatusCode, path.StartsWith("/v1/auth/", StringComparison.Ordinal));
                            // The response must declare a JSON content type. A declared length
                            // over 1 MiB is refused at once; an unknown length (-1) is caught by
                            // the streaming check.
                            if (!(response.ContentType ?? "").StartsWith("application/json", StringComparison.OrdinalIgnoreCase) || response.ContentLength > 1048576)
                                throw new InvalidDataException("Invalid query response");
                            using (var saved = new MemoryStream())
                            using (Stream input = response.GetResponseStream())
                            {
                                var chunk = new byte[8192]; int read;
                                while ((read = await input.ReadAsync(chunk, 0, chunk.Length, request.Token).ConfigureAwait(false)) != 0)
                                {
                                    // Running total: 1,044,480 bytes already saved plus an
                                    // 8192-byte read makes 1,052,672, which is over 1,048,576, so
                                    // it throws.
                                    if (saved.Length + read > 1048576) throw new InvalidDataException("Query response exceeds budget");
                                    saved.Write(chunk, 0, read);
                                }
                                // The strict decoder throws on invalid UTF-8. The body must be a
                                // JSON object whose `data` member is itself an object.
                                var data = json.DeserializeObject(new UTF8Encoding(false, true).GetString(saved.ToArray())) as IDictionary<string, object>;
                                var result = Value(data, "data") as IDictionary<string, object>;
                                if (result == null) throw new InvalidDataException("Missing query data");
                                return result;
                            }
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // The caller's cancellation is rethrown as is; this method's own 15-second
                        // deadline becomes TimeoutException.
                        cancellation.ThrowIfCancellationRequested();
                        if (request.IsCancellationRequested) throw new TimeoutException();
                        throw;
                    }
                    catch (IOException)
                    {
                        cancellation.ThrowIfCancellationRequested();
                        if (request.IsCancellationRequested) throw new TimeoutException();
                        throw;
                    }
                    catch (ObjectDisposedException)
                    {
                        cancellation.ThrowIfCancellationRequested();
                        if (request.IsCancellationRequested) throw new TimeoutException();
                        throw;
                    }
                    catch (WebException exception)
                    {
                        cancellation.ThrowIfCancellationRequested();
                        // Error statuses arrive as WebException. Without an HTTP response, for
                        // example on a connection failure, the original exception is rethrown.
                        if (request.IsCancellationRequested || exception.Status == WebExceptionStatus.Timeout) throw new TimeoutException();
                        var response = exception.Response as HttpWebResponse;
                        if (response == null) throw;
                        int status;
                        using (response) status = (int)response.StatusCode;
                        // A 401 drops the access token, so Connected reads false and the next
                        // GetAsync authorizes again. This runs while the caller holds `serial`.
                        if (status == 401)
                            access = null;
                        throw new WorkspaceQueryException(status, path.StartsWith("/v1/auth/device/", StringComparison.Ordinal));
                    }
                }
            }
        }

        private string Proof(string method, string path, string nonce, bool authorized)
        {
            // Builds a compact JWS signed with RS256: the header carries the public JWK. The
            // payload carries a random 24-byte jti, the clock-adjusted iat, the method and the URL
            // without its query.
            byte[] random = new byte[24];
            using (RandomNumberGenerator generator = RandomNumberGenerator.Create()) generator.GetBytes(random);
            var headerValue = Dict("typ", "dpop+jwt", "alg", "RS256", "jwk", jwk);
            // Drops the query: for "/v1/player/history?page=2", htu is PublicOrigin +
            // "/v1/player/history".
            var payload = Dict("jti", Base64(random), "iat", UnixNow() + clockOffset, "htm", method, "htu", PublicOrigin + path.Split('?')[0]);
            if (nonce != null) { payload.Add("nonce", nonce); payload.Add("steamId", account.SteamId); }
            // `ath` is the base64url SHA-256 of the current access token, tying the proof to that
            // token.
            if (authorized) payload.Add("ath", Hash(access));
            string signing = Base64(Encoding.UTF8.GetBytes(json.Serialize(headerValue))) + "." + Base64(Encoding.UTF8.GetBytes(json.Serialize(payload)));
            return signing + "." + Base64(rsa.SignData(Encoding.UTF8.GetBytes(signing), CryptoConfig.MapNameToOID("SHA256")));
        }

        private void ReadRememberedRefresh()
        {
            // Loads only when Steam ID, device and origin match and both stored expiries are still
            // in the future; otherwise `refresh` is left unchanged. A missing field reads as "",
            // which fails the match.
            if (webLogin || !File.Exists(sessionFile) || new FileInfo(sessionFile).Length > 32768) return;
            try
            {
                byte[] saved = ProtectedData.Unprotect(File.ReadAllBytes(sessionFile),
                    Encoding.UTF8.GetBytes("CYMETIX-query-session-v1"), DataProtectionScope.CurrentUser);
                try
                {
                    // Unreadable, foreign or malformed files are ignored by the catches below and
                    // left in place.
                    var data = json.DeserializeObject(Encoding.UTF8.GetString(saved)) as IDictionary<string, object>;
                    DateTimeOffset sessionExpiry, idleExpiry;
                    if (Text(data, "steamId") == account.SteamId && Text(data, "deviceId") == deviceId
                        && Text(data, "origin") == endpoint.AbsoluteUri
                        && DateTimeOffset.TryParse(Text(data, "sessionExpiresAt"),
                            System.Globalization.CultureInfo.InvariantCulture,
                            System.Globalization.DateTimeStyles.None, out sessionExpiry)
                        && sessionExpiry > DateTimeOffset.UtcNow
                        && DateTimeOffset.TryParse(Text(data, "refreshIdleExpiresAt"),
                            System.Globalization.CultureInfo.InvariantCulture,
                            System.Globalization.DateTimeStyles.None, out idleExpiry)
                        && idleExpiry > DateTimeOffset.UtcNow)
                    {
                        refresh = Text(data, "refreshToken");
                    }
                }
                finally { Array.Clear(saved, 0, saved.Length); }
            }
            catch (System.Security.Cryptography.CryptographicException) { }
            catch (ArgumentException) { }
            catch (InvalidOperationException) { }
        }

        private void ClearRememberedRefresh()
        {
            // In browser mode sessionFile is the browser identity file, so SignOutWebAsync uses
            // this to forget the identity.
            if (File.Exists(sessionFile)) File.Delete(sessionFile);
        }

        private static void SaveProtected(string path, string value, string purpose)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value), sealedBytes;
            // Seals with DPAPI for the current user, using the purpose string as entropy, then
            // clears the plaintext bytes.
            try { sealedBytes = ProtectedData.Protect(bytes, Encoding.UTF8.GetBytes(purpose), DataProtectionScope.CurrentUser); }
            finally { Array.Clear(bytes, 0, bytes.Length); }
            // Writes to a unique temporary file, then replaces or moves it into place, so readers
            // see the old file or the new one, never a partial write. If replacing fails, the
            // finally block removes the leftover temporary file.
            string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try {
                File.WriteAllBytes(temporary, sealedBytes);
                if (File.Exists(path)) File.Replace(temporary, path, null);
                else File.Move(temporary, path);
            } finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
        /// <summary>
        /// Base64url without padding: bytes FB FF give standard "+/8=", which becomes "-_8".
        /// </summary>
        private static string Base64(byte[] value) { return Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }
        private static string Hash(string value)
        {
            using (SHA256 sha = SHA256.Create()) return Base64(sha.ComputeHash(Encoding.UTF8.GetBytes(value)));
        }
        /// <summary>
        /// Whole seconds since the Unix epoch, with the fraction truncated.
        /// </summary>
        private static long UnixNow() { return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds; }
        /// <summary>
        /// Returns null for a null dictionary or a missing key. Text turns missing or non-string
        /// values into "", so required-field comparisons fail instead of throwing.
        /// </summary>
        private static object Value(IDictionary<string, object> data, string key) { object value; return data == null || !data.TryGetValue(key, out value) ? null : value; }
        private static string Text(IDictionary<string, object> data, string key) { return Value(data, key) as string ?? ""; }
        private static IDictionary<string, object> Dict(params object[] values)
        {
            var result = new Dictionary<string, object>();
            // Arguments alternate key, value. A duplicate key throws ArgumentException, and an odd
            // count runs past the array.
            for (int i = 0; i < values.Length; i += 2) result.Add((string)values[i], values[i + 1]);
            return result;
        }
        private void ReleaseSlot()
        {
            // If Dispose ran while this call held the slot, the holder disposes the key before
            // releasing, so the key is never disposed during a signature.
            if (disposed) DisposeCrypto();
            serial.Release();
        }

        private void DisposeCrypto()
        {
            if (Interlocked.Exchange(ref cryptoDisposed, 1) == 0 && rsa != null)
                rsa.Dispose();
        }

        public void Dispose()
        {
            // Does not wait for running calls. Cancelling the lifetime ends their waits and
            // requests, and whichever call still holds the slot disposes the key in ReleaseSlot.
            if (disposed)
                return;
            disposed = true;
            lifetime.Cancel();
            access = refresh = null;
            account = null;
            if (deviceLease != null)
                deviceLease.Dispose();
            // If the slot is free, the key is disposed at once; the slot is released again so
            // later waiters still fail on the cancelled lifetime.
            if (serial.Wait(0))
            {
                DisposeCrypto();
                serial.Release();
            }
        }

        internal LauncherSteamAccount WebAccount
        {
            // Non-null only in browser mode, and only while the verified identity is less than
            // seven days old.
            get { return webLogin && Connected ? account : null; }
        }

        internal bool IsWebLogin
        {
            get { return webLogin; }
        }

        internal static bool HasWebSession
        {
            // Always looks in the preferences folder, not in a custom storageDirectory. Either the
            // identity file or its marker counts.
            get { return File.Exists(WebSessionPath) || File.Exists(WebSessionPath + ".selected"); }
        }

        private static string WebSessionPath
        {
            get { return Path.Combine(Path.GetDirectoryName(Preferences.FilePath), "query-web-session.dpapi"); }
        }

        internal static void ForgetWebSession()
        {
            if (File.Exists(WebSessionPath)) File.Delete(WebSessionPath);
            if (File.Exists(WebSessionPath + ".selected")) File.Delete(WebSessionPath + ".selected");
        }

        internal async Task LoginInBrowserAsync(
            Action<Uri> openBrowser, CancellationToken cancellation,
            string returnToApplication = null)
        {
            // Browser login holds the slot for the whole browser round trip, so other calls wait
            // until it finishes.
            if (!webLogin)
                throw new InvalidOperationException();
            using (CancellationTokenSource request =
                CancellationTokenSource.CreateLinkedTokenSource(cancellation, lifetime.Token))
            {
                await serial.WaitAsync(request.Token);
                try
                {
                    string steamId = await SteamBrowserIdentity.LoginAsync(openBrowser, request.Token,
                        returnToApplication);
                    request.Token.ThrowIfCancellationRequested();
                    // The verification time is taken locally, once the browser flow returns.
                    RememberWebIdentity(steamId, DateTime.UtcNow);
                }
                finally { ReleaseSlot(); }
            }
        }

        internal void RememberWebIdentity(string id, DateTime verified)
        {
            lifetime.Token.ThrowIfCancellationRequested();
            // The verification time may be at most 2 minutes ahead and must be under 7 days old;
            // for example, one from 8 days ago throws.
            if (!webLogin || !SteamBrowserIdentity.ValidSteamId(id) || verified > DateTime.UtcNow.AddMinutes(2)
                || verified <= DateTime.UtcNow.AddDays(-7))
            {
                throw new InvalidDataException();
            }
            // Sealed with a purpose string different from the device session's, so neither reader
            // can unseal the other's file. The `.selected` marker is written only after the
            // identity file.
            SaveProtected(sessionFile, json.Serialize(Dict(
                "version", 1, "source", "steam-openid-local", "steamId", id,
                "verifiedAt", verified.ToUniversalTime().ToString("o", System.Globalization.CultureInfo.InvariantCulture))),
                "CYMETIX-local-steam-openid-v1");
            File.WriteAllText(sessionFile + ".selected", "1");
            SetWebIdentity(id, verified);
        }

        private void SetWebIdentity(string id, DateTime verified)
        {
            account = new LauncherSteamAccount
            {
                State = "web_authenticated", SteamId = id,
                AccountId = (uint)(ulong.Parse(id, System.Globalization.CultureInfo.InvariantCulture) - 76561197960265728UL),
                SessionKey = "steam-openid-local:" + verified.ToString("o", System.Globalization.CultureInfo.InvariantCulture)
            };
            // Connected and WebAccount both turn false seven days after verification.
            expiresUtc = verified.AddDays(7);
        }

        private void RestoreWebIdentity()
        {
            // Cleared first, so any failure below ends with the 401 at the end.
            account = null;
            if (File.Exists(sessionFile) && new FileInfo(sessionFile).Length <= 32768)
            {
                try
                {
                    byte[] saved = ProtectedData.Unprotect(File.ReadAllBytes(sessionFile),
                        Encoding.UTF8.GetBytes("CYMETIX-local-steam-openid-v1"), DataProtectionScope.CurrentUser);
                    try
                    {
                        var data = json.DeserializeObject(Encoding.UTF8.GetString(saved)) as IDictionary<string, object>;
                        DateTime verified;
                        // The same bounds as RememberWebIdentity apply. verifiedAt must round-trip
                        // as UTC, which the "o" text written from a UTC value does.
                        if (Text(data, "source") == "steam-openid-local"
                            && Convert.ToInt32(Value(data, "version"),
                                System.Globalization.CultureInfo.InvariantCulture) == 1
                            && SteamBrowserIdentity.ValidSteamId(Text(data, "steamId"))
                            && DateTime.TryParse(Text(data, "verifiedAt"),
                                System.Globalization.CultureInfo.InvariantCulture,
                                System.Globalization.DateTimeStyles.RoundtripKind, out verified)
                            && verified.Kind == DateTimeKind.Utc
                            && verified <= DateTime.UtcNow.AddMinutes(2)
                            && verified > DateTime.UtcNow.AddDays(-7))
                        {
                            SetWebIdentity(Text(data, "steamId"), verified);
                        }
                    }
                    finally { Array.Clear(saved, 0, saved.Length); }
                }
                catch (System.Security.Cryptography.CryptographicException) { }
                catch (ArgumentException) { }
                catch (InvalidOperationException) { }
                catch (FormatException) { }
            }
            if (account == null)
                throw new WorkspaceQueryException(401, true);
        }

        internal async Task SignOutWebAsync()
        {
            // Does nothing in device mode. The lifetime is not cancelled, so the user can log in
            // again on the same object.
            if (!webLogin)
                return;
            await serial.WaitAsync(lifetime.Token);
            try
            {
                account = null;
                ClearRememberedRefresh();
                if (File.Exists(sessionFile + ".selected")) File.Delete(sessionFile + ".selected");
            }
            finally { ReleaseSlot(); }
        }

        private static double? SummaryNumber(IDictionary<string, object> data, string key, bool nullable)
        {
            object value;
            // The key must be present. null is allowed only when nullable is set, and other values
            // must be numeric types the serializer produces, so strings and booleans fail.
            if (!data.TryGetValue(key, out value))
                throw new InvalidOperationException("INVALID_QUERY_RESPONSE");
            if (value == null && nullable)
                return null;
            if (!(value is int) && !(value is long) && !(value is decimal)
                && !(value is double) && !(value is float))
            {
                throw new InvalidOperationException("INVALID_QUERY_RESPONSE");
            }
            double number = Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture);
            // NaN and infinities are rejected as well.
            if (double.IsNaN(number) || double.IsInfinity(number))
                throw new InvalidOperationException("INVALID_QUERY_RESPONSE");
            return number;
        }

        internal static void ValidateQueryFreshness(IDictionary<string, object> data)
        {
            object freshnessValue;
            // Freshness is optional. When present, it must be an object with a `lastSyncedAt` key
            // whose value is null or a string.
            if (!data.TryGetValue("freshness", out freshnessValue))
                return;
            var freshness = freshnessValue as IDictionary<string, object>;
            object lastSyncedAt;
            if (freshness == null || !freshness.TryGetValue("lastSyncedAt", out lastSyncedAt)
                || (lastSyncedAt != null && !(lastSyncedAt is string)))
            {
                throw new InvalidOperationException("INVALID_QUERY_RESPONSE");
            }
        }

        internal static void ValidateLadderSummary(IDictionary<string, object> data)
        {
            if (data == null || !(Value(data, "steamId") is string))
                throw new InvalidOperationException("INVALID_QUERY_RESPONSE");
            foreach (string key in new[] { "seasonScore", "matches", "wins", "losses" })
            {
                double? number = SummaryNumber(data, key, true);
                // Counts must be null or whole numbers from 0 up to the largest integer a double
                // holds exactly; for example, 3.5 or -1 fail.
                if (number.HasValue && (number.Value < 0 || number.Value > 9007199254740991.0
                    || Math.Truncate(number.Value) != number.Value))
                {
                    throw new InvalidOperationException("INVALID_QUERY_RESPONSE");
                }
            }
            double? winRate = SummaryNumber(data, "winRate", true);
            // winRate must be a fraction: 0.55 passes, 55 fails.
            if ((winRate.HasValue && winRate.Value < 0) || (winRate.HasValue && winRate.Value > 1))
                throw new InvalidOperationException("INVALID_QUERY_RESPONSE");
            ValidateQueryFreshness(data);
        }

        internal static void ValidateStatisticsSummary(IDictionary<string, object> totals)
        {
            if (totals == null)
                throw new InvalidOperationException("INVALID_QUERY_RESPONSE");
            // These five counters must be present, non-null numbers, but their range is not
            // checked.
            foreach (string key in new[] { "matches", "wins", "losses", "unknown", "pending" })
                SummaryNumber(totals, key, false);
            // winRate is optional here and may be null or any finite number.
            if (totals.ContainsKey("winRate"))
                SummaryNumber(totals, "winRate", true);
            ValidateQueryFreshness(totals);
            object syncValue;
            // sync is optional. When present, it must be an object with a boolean `stale`.
            if (!totals.TryGetValue("sync", out syncValue))
                return;
            var sync = syncValue as IDictionary<string, object>;
            if (sync == null || !(Value(sync, "stale") is bool))
                throw new InvalidOperationException("INVALID_QUERY_RESPONSE");
        }

        private async Task<IDictionary<string, object>> GetPublicAsync(string path, CancellationToken token)
        {
            // Public routes still need a connected identity, because player routes are filled in
            // with its Steam ID.
            if (!Connected)
                throw new WorkspaceQueryException(401, true);
            string route = path.Split('?')[0], publicRoute;
            var query = path.Contains("?") ? path.Substring(path.IndexOf('?') + 1) : "";
            // Substring(3) drops "/v1", so "/v1/player/history" maps to
            // "/v1/public/player/history?steamId=" plus the account's Steam ID.
            if (route == "/v1/player/history" || route == "/v1/player/win-rate" || route == "/v1/player/summary")
                publicRoute = "/v1/public" + route.Substring(3) + "?steamId"
                    + "=" + account.SteamId;
            else if (route == "/v1/player/seasons")
                publicRoute = "/v1/public/seasons?";
            else if (route == "/v1/player/stat-leaderboard"
                || route == "/v1/player/season-stat-leaderboard"
                || route == "/v1/player/leaderboard" || route == "/v1/zenrilia/heroes"
                || route == "/v1/zenrilia/abilities")
                publicRoute = "/v1/public" + route.Substring(3) + "?";
            else if (System.Text.RegularExpressions.Regex.IsMatch(
                route, @"^/v1/player/history/[1-9][0-9]*/battle$"))
                publicRoute = "/v1/public/battles/" + route.Split('/')[4] + "?";
            else
                throw new WorkspaceQueryException(501);
            // Joins with "&" unless the route ends in "?". For example, a history request with
            // query "page=2" becomes "...steamId=<id>&game=zenrilia&mode=dota&page=2".
            publicRoute += (publicRoute.EndsWith("?", StringComparison.Ordinal) ? "" : "&")
                + "game=zenrilia&mode=dota" + (query.Length == 0 ? "" : "&" + query);
            // Public requests are sent unsigned and without a token.
            IDictionary<string, object> data = await SendAsync("GET", publicRoute, null, false,
                null, false, token);
            token.ThrowIfCancellationRequested();
            // Dispose can clear `account` during the await, so the identity is checked again.
            if (!Connected)
                throw new WorkspaceQueryException(401, true);
            // A summary must be about this account's Steam ID.
            if (route == "/v1/player/summary" && Text(data, "steamId") != account.SteamId)
                throw new InvalidOperationException("INVALID_QUERY_RESPONSE");
            // Marks each battle player with `isSelf` by comparing Steam IDs, changing the returned
            // dictionaries in place.
            if (publicRoute.StartsWith("/v1/public/battles/", StringComparison.Ordinal)) {
                var players = Value(data, "players") as object[];
                if (players != null) {
                    foreach (var value in players) {
                        var player = value as IDictionary<string, object>;
                        if (player != null)
                            player["isSelf"] = Text(player, "steamId") == account.SteamId;
                    }
                }
            }
            return data;
        }

    }
}

/*
 * Wraps every call to the matchmaking HTTP service: sign-in and session install, region and server
 * lists, lobby, chat, rooms, party, friend activity, long-poll sync and match reads. Public and
 * internal methods validate their arguments and build a path, then call SendAsync. SendAsync
 * records the current epoch and runs SendCoreAsync on the thread pool, which issues one
 * HttpWebRequest and turns the JSON reply into a MatcherReply or a MatcherRequestException. The
 * bearer token, the epoch counter and the lifetime token source are shared state guarded by gate.
 * ClearSession, Dispose and a replacing session install bump the epoch and cancel the lifetime, so
 * requests from an older session fail as cancelled.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace SelreRa {

/// <summary>
/// The instance owns a lifetime CancellationTokenSource, so it must be disposed; after Dispose
/// every call that reaches SendAsync or ClearSession throws ObjectDisposedException.
/// </summary>
public sealed class MatcherClient : IDisposable {
 public const string ProductionEndpoint = "http://203.0.113.10:8080";
 public const string TestEndpoint = "http://203.0.113.11:18080";
 const string SteamTicketPath = "/v1/session/steam/ticket";
 /// <summary>
 /// Reads an embedded text resource on every access and returns its trimmed contents; it falls back
 /// to ProductionEndpoint when the resource is absent or holds only whitespace.
 /// </summary>
 internal static string LauncherEndpoint {
  get {
   using (Stream stream = typeof(MatcherClient).Assembly.GetManifestResourceStream("SelreRa.PartyMatcherOrigin.txt")) {
    if (stream == null) return ProductionEndpoint;
    using (StreamReader reader = new StreamReader(stream)) {
     string endpoint = reader.ReadToEnd().Trim();
     return endpoint.Length == 0 ? ProductionEndpoint : endpoint;
    }
   }
  }
 }
 /// <summary>
 /// Scheme, host and an explicit port with no trailing slash, since the constructor only accepts
 /// origins whose path is "/".
 /// </summary>
 internal string Endpoint { get { return origin.GetLeftPart(System.UriPartial.Authority); } }
 internal string Map { get; private set; }
 internal string WorkshopId { get; private set; }
 internal const int MaxSyncCursorLength = 4096;
 internal const int MaxFriendBatch = 300;
 readonly Uri origin;
 readonly object gate = new object();
 readonly string scope;
 /// <summary>
 /// Linked into every request; ClearSession, Dispose and a replacing InstallSession cancel it,
 /// aborting all requests in flight, and a fresh source replaces it except after Dispose.
 /// </summary>
 CancellationTokenSource lifetime = new CancellationTokenSource();
 string bearer;
 /// <summary>
 /// Bumped on every session reset; a request or reply whose recorded epoch differs is discarded as
 /// cancelled.
 /// </summary>
 int epoch;
 bool disposed;
 /// <summary>
 /// An empty value means the zone parameter is left off lobby, region, server and sync paths.
 /// </summary>
 internal string Zone = "";
 /// <summary>
 /// For example "?workshopId=123&amp;map=arena" becomes "?workshopId=123&amp;map=arena&amp;zone=eu"
 /// when Zone is "eu".
 /// </summary>
 string LobbyScope { get { return scope + (string.IsNullOrEmpty(Zone) ? "" : "&zone=" + Uri.EscapeDataString(Zone)); } }
 internal bool SupportsSteamPartyLogin { get { return origin.Scheme == Uri.UriSchemeHttps; } }
 readonly int requestTimeout;

 /// <summary>
 /// Accepts only a bare http or https origin, a nonzero decimal workshop id with no sign or spaces,
 /// a map of 1 to 64 non-control characters, and a timeout from 50 to 25000 ms; anything else
 /// throws ArgumentException.
 /// </summary>
 public MatcherClient(string endpoint, string workshopId, string map, int timeoutMilliseconds = 12000) {
  Uri parsed;
  ulong parsedWorkshopId;
  if (!Uri.TryCreate(endpoint, UriKind.Absolute, out parsed) ||
      (parsed.Scheme != "http" && parsed.Scheme != "https") ||
      !string.IsNullOrEmpty(parsed.UserInfo) ||
      parsed.AbsolutePath != "/" ||
      !string.IsNullOrEmpty(parsed.Query) ||
      !string.IsNullOrEmpty(parsed.Fragment) ||
      !ulong.TryParse(workshopId, NumberStyles.None, CultureInfo.InvariantCulture, out parsedWorkshopId) ||
      parsedWorkshopId == 0 ||
      string.IsNullOrWhiteSpace(map) ||
      map.Length > 64 ||
      map.Any(char.IsControl) ||
      timeoutMilliseconds < 50 ||
      timeoutMilliseconds > 25000)
   throw new ArgumentException("Invalid Matcher environment");
  origin = parsed;
  WorkshopId = workshopId;
  Map = map;
  requestTimeout = timeoutMilliseconds;
  scope = "?workshopId=" + Uri.EscapeDataString(workshopId) + "&map=" + Uri.EscapeDataString(map);
  /* Party login sends a privileged Steam exchange ticket, so its endpoint
     must have TLS. */
  if (origin.Scheme == Uri.UriSchemeHttps) {
   SecurityProtocolType protocols = ServicePointManager.SecurityProtocol;
   // A value of 0 is SystemDefault and is left alone; otherwise TLS 1.2 is added to the
   // process-wide setting, which affects every ServicePoint in the process.
   if (protocols != 0 && (protocols & SecurityProtocolType.Tls12) == 0)
    ServicePointManager.SecurityProtocol = protocols | SecurityProtocolType.Tls12;
  }
 }

 /// <summary>
 /// Signs in with the plain session endpoint, which needs no bearer; clientVersion 0 is omitted
 /// from the query.
 /// </summary>
 public async Task<MatcherIdentity> AuthenticateAsync(uint accountId, string persona, string language, int clientVersion, CancellationToken cancellation) {
  if (accountId == 0 || persona == null || persona.Length > 64 || persona.Any(char.IsControl) || clientVersion < 0 || clientVersion > 999999999)
   throw new ArgumentException("Invalid local Matcher identity");
  // Resetting first bumps the epoch before SendAsync records it, so the reply's epoch matches and
  // InstallSession accepts it unless another reset happens meanwhile.
  ClearSession();
  string id = accountId.ToString(CultureInfo.InvariantCulture);
  var body = new Dictionary<string, object>();
  body.Add("steamAccountId", id);
  body.Add("personaName", persona);
  body.Add("clientSource", "launcher");
  MatcherReply reply = await SendAsync("POST", SessionPath("/v1/session", SessionLanguage(language), clientVersion), body, false, requestTimeout, cancellation).ConfigureAwait(false);
  // No replace here because ClearSession already retired the old lifetime.
  return InstallSession(reply, id, false);
 }

 static string SessionLanguage(string language) {
  // Any value other than "ru" or "en", including null, maps to "schinese".
  return language == "ru" ? "russian" : (language == "en" ? "english" : "schinese");
 }

 static string SessionPath(string path, string locale, int clientVersion) {
  // For example ("/v1/session", "english", 42) gives
  // "/v1/session?language=english&clientVersion=42", and clientVersion 0 gives
  // "/v1/session?language=english".
  return path + "?language=" + locale + (clientVersion > 0 ? "&clientVersion=" + clientVersion.ToString(CultureInfo.InvariantCulture) : "");
 }

 /// <summary>
 /// Asks the service, without a bearer, which Steam ID the ticket should be issued for; the answer
 /// must be a plain decimal and pass SteamPartyTicketWorker.IsGameServerSteamId, or
 /// INVALID_RESPONSE is thrown.
 /// </summary>
 internal async Task<ulong> SteamPartyVerifierAsync(CancellationToken cancellation) {
  RequirePartyHttps();
  MatcherReply reply = await SendAsync("GET", SteamTicketPath, null, false, requestTimeout, cancellation).ConfigureAwait(false);
  ulong steamId;
  if (!ulong.TryParse(Text(reply.Data, "steamId"), NumberStyles.None, CultureInfo.InvariantCulture, out steamId) ||
      !SteamPartyTicketWorker.IsGameServerSteamId(steamId))
   throw new MatcherRequestException("INVALID_RESPONSE", 200, false, 0, null);
  return steamId;
 }

 /// <summary>
 /// Only posts the ticket and returns the raw reply; the caller must pass that reply to
 /// UseVerifiedSession to make it the active session.
 /// </summary>
 internal Task<MatcherReply> VerifySteamPartyTicketAsync(string account, string persona, string language, int clientVersion, bool steamChina, byte[] ticket, CancellationToken cancellation) {
  RequirePartyHttps();
  if (!ValidSteamAccountId(account) || persona == null || persona.Length > 64 || persona.Any(char.IsControl) || clientVersion < 0 || clientVersion > 999999999)
   throw new ArgumentException("Invalid local Matcher identity");
  if (ticket == null || ticket.Length == 0 || ticket.Length > SteamPartyTicketWorker.MaximumTicketBytes)
   throw new ArgumentException("Invalid Steam session ticket.");
  string locale = SessionLanguage(language);
  // Base64 grows the ticket by a third, so a 2048-byte ticket becomes 2732 characters of the JSON
  // body, which SendCoreAsync still caps at 4096 bytes.
  var body = new Dictionary<string, object> { { "steamAccountId", account }, { "personaName", persona }, { "ticket", Convert.ToBase64String(ticket) }, { "clientSource", "launcher" }, { "language", locale } };
  string path = SessionPath(SteamTicketPath, locale, clientVersion) + "&steamPlatform=" + (steamChina ? "steamchina" : "steam");
  return SendAsync("POST", path, body, false, requestTimeout, cancellation);
 }

 /// <summary>
 /// Installs with replace set, which cancels every request still running under the previous
 /// session.
 /// </summary>
 internal MatcherIdentity UseVerifiedSession(MatcherReply reply, string account) {
  RequirePartyHttps();
  return InstallSession(reply, account, true);
 }

 void RequirePartyHttps() {
  if (!SupportsSteamPartyLogin) throw new InvalidOperationException("Verified Steam sessions require HTTPS.");
 }

 /// <summary>
 /// The reply is rejected as INVALID_RESPONSE unless playerId equals the local account, the token
 /// has 8 to 512 characters without spaces or control characters, the name has at most 128
 /// non-control characters and expiresAt parses to a future UTC time.
 /// </summary>
 MatcherIdentity InstallSession(MatcherReply reply, string account, bool replace) {
  string token = Text(reply.Data, "token");
  string playerId = Text(reply.Data, "playerId");
  string name = Text(reply.Data, "name");
  DateTime expires;
  if (playerId != account || token.Length < 8 || token.Length > 512 || token.Any(c => char.IsControl(c) || char.IsWhiteSpace(c)) ||
      name.Length > 128 || name.Any(char.IsControl) || !DateTime.TryParse(Text(reply.Data, "expiresAt"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out expires) ||
      expires <= DateTime.UtcNow)
   throw new MatcherRequestException("INVALID_RESPONSE", 200, false, 0, null);
  CancellationTokenSource retired = null;
  lock (gate) {
   // A different epoch means the session was cleared, replaced or disposed while this reply was in
   // flight, so it must not overwrite the newer state.
   if (disposed || reply.Epoch != epoch) throw new OperationCanceledException();
   if (replace) {
    // Swapping the source and bumping the epoch together under the lock means no request can link
    // to the old lifetime after this point.
    retired = lifetime;
    lifetime = new CancellationTokenSource();
    epoch++;
   }
   bearer = token;
  }
  // Cancelling outside the lock keeps registered abort callbacks from running while gate is held.
  if (retired != null) { retired.Cancel(); retired.Dispose(); }
  return new MatcherIdentity { PlayerId = playerId, Name = name, ExpiresUtc = expires };
 }

 /// <summary>
 /// A null zone falls back to Zone, while an empty string explicitly drops the zone parameter.
 /// </summary>
 public Task<MatcherReply> RegionsAsync(CancellationToken cancellation, string zone = null) { string z = zone ?? Zone; return SendAsync("GET", "/v1/regions" + (string.IsNullOrEmpty(z) ? "" : "?zone=" + Uri.EscapeDataString(z)), null, true, requestTimeout, cancellation); }
 public Task<MatcherReply> ServersAsync(CancellationToken cancellation, string zone = null) { string z = zone ?? Zone; return SendAsync("GET", "/v1/servers" + (string.IsNullOrEmpty(z) ? "" : "?zone=" + Uri.EscapeDataString(z)), null, true, requestTimeout, cancellation); }
 public Task<MatcherReply> ReportPingsAsync(IDictionary<string, object> pings, CancellationToken cancellation) { return SendAsync("POST", "/v1/lobby/pings" + LobbyScope, new Dictionary<string, object> { { "pings", pings } }, true, requestTimeout, cancellation); }
 public Task<MatcherReply> CreateNetworkProbeAsync(IDictionary<string, object> body, string zone, CancellationToken cancellation) { return SendAsync("POST", "/v1/lobby/network-probe-sessions" + scope + (string.IsNullOrEmpty(zone) ? "" : "&zone=" + Uri.EscapeDataString(zone)), body, true, requestTimeout, cancellation); }
 /// <summary>
 /// Uses a fixed 2000 ms timeout instead of the configured one.
 /// </summary>
 public Task<MatcherReply> CancelNetworkProbeAsync(string id, string zone, string reason, CancellationToken cancellation) { return SendAsync("POST", "/v1/lobby/network-probe-sessions/" + Uri.EscapeDataString(id) + "/cancel" + scope + (string.IsNullOrEmpty(zone) ? "" : "&zone=" + Uri.EscapeDataString(zone)), new Dictionary<string, object> { { "reason", reason } }, true, 2000, cancellation); }
 /// <summary>
 /// Runs three GETs against a URL whose path must be exactly "/ping" and returns the fastest time
 /// in milliseconds; any bad URL, non-204 status, attempt of 2000 ms or more, or network failure
 /// yields null.
 /// </summary>
 public static Task<int?> MeasureHttpAsync(string url, CancellationToken cancellation) {
  return Task.Run<int?>(async () => {
   Uri uri;
   if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) || uri.UserInfo.Length > 0 || uri.AbsolutePath != "/ping" || uri.Query.Length > 0 || uri.Fragment.Length > 0)
    return null;
   const int PingTimeoutMilliseconds = 2000;
   const int MaximumResponseMilliseconds = 2000;
   // Starting value above any accepted time, so the first successful attempt always replaces it;
   // attempts of 40, 25 and 31 ms return 25.
   int best = 10000;
   for (int attempt = 0; attempt < 3; attempt++) {
    using (CancellationTokenSource attemptLifetime = CancellationTokenSource.CreateLinkedTokenSource(cancellation)) {
     attemptLifetime.CancelAfter(PingTimeoutMilliseconds);
     HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
     request.Proxy = null;
     request.AllowAutoRedirect = false;
     request.Method = "GET";
     Stopwatch timer = Stopwatch.StartNew();
     // Aborting the request is how the per-attempt 2000 ms limit and the caller's cancellation
     // stop a pending response.
     using (attemptLifetime.Token.Register(request.Abort)) {
      try {
       using (HttpWebResponse response = (HttpWebResponse)await Task.Factory.FromAsync<WebResponse>(request.BeginGetResponse, request.EndGetResponse, null).ConfigureAwait(false)) {
        int elapsed = (int)timer.ElapsedMilliseconds;
        if (response.StatusCode != HttpStatusCode.NoContent || elapsed >= MaximumResponseMilliseconds)
         return null;
        best = Math.Min(best, elapsed);
       }
      } catch (WebException exception) {
       if (exception.Response != null) exception.Response.Close();
       // Caller cancellation surfaces as an exception, while an attempt's own timeout or a refused
       // connection returns null.
       cancellation.ThrowIfCancellationRequested();
       return null;
      }
     }
    }
   }
   return best;
  }, cancellation);
 }
 /// <summary>
 /// The round-trip comparison rejects forms such as "007" or "+7", which parse but would not print
 /// back unchanged.
 /// </summary>
 static bool ValidSteamAccountId(string value) { uint id; return uint.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out id) && id != 0 && value == id.ToString(CultureInfo.InvariantCulture); }

 /// <summary>
 /// Sends 1 to MaxFriendBatch canonical decimal account IDs; matchmaking mode uses the lobby path
 /// with its zone, otherwise the active-players path without a zone.
 /// </summary>
 internal Task<MatcherReply> FriendActivityAsync(string[] ids, bool matchmaking, CancellationToken cancellation) {
  if (ids == null || ids.Length == 0 || ids.Length > MaxFriendBatch || ids.Any(id => !ValidSteamAccountId(id))) throw new ArgumentException("Invalid friend account IDs");
  string path = matchmaking ? "/v1/lobby/matchmaking/friends" + LobbyScope : "/v1/active-players/friends" + scope;
  return SendAsync("POST", path, new Dictionary<string, object> { { "playerIds", ids } }, true, requestTimeout, cancellation);
 }

 public Task<MatcherReply> ActivePlayersAsync(CancellationToken cancellation) { return SendAsync("GET", "/v1/active-players" + scope, null, true, requestTimeout, cancellation); }
 public Task<MatcherReply> ReadAnnouncementAsync(int version, CancellationToken cancellation) { return SendAsync("POST", "/v1/lobby/announcement/read" + LobbyScope, new Dictionary<string, object> { { "version", version } }, true, requestTimeout, cancellation); }

 internal static int ChatLength(string text) {
  /* Counts code points: a surrogate pair counts once, while
     String.Length reports two UTF-16 units. */
  int length = 0;
  for (int i = 0; i < text.Length; ++i) {
   if (char.IsHighSurrogate(text[i]) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1])) ++i;
   ++length;
  }
  return length;
 }
 public Task<MatcherReply> ChatAsync(string text, CancellationToken cancellation) {
  // The limit is 100 code points, and ASCII control characters including tab and newline are
  // refused.
  if (string.IsNullOrWhiteSpace(text) || ChatLength(text) > 100 || Regex.IsMatch(text, "[\\x00-\\x1f\\x7f]")) throw new ArgumentException("Invalid lobby message");
  return SendAsync("POST", "/v1/lobby/chat" + LobbyScope, new Dictionary<string, object> { { "text", text } }, true, requestTimeout, cancellation);
 }
 public Task<MatcherReply> RoomsAsync(CancellationToken cancellation) { return SendAsync("GET", "/v1/lobby/rooms" + LobbyScope, null, true, requestTimeout, cancellation); }
 public Task<MatcherReply> MeAsync(CancellationToken cancellation) { return SendAsync("GET", "/v1/players/me", null, true, requestTimeout, cancellation); }
 /// <summary>
 /// Long-polls lobby changes; an empty or null cursor asks from the beginning, and waitSeconds from
 /// 0 to 20 is passed to the server as "wait".
 /// </summary>
 public Task<MatcherReply> SyncAsync(string cursor, int waitSeconds, CancellationToken cancellation, string zone = null) {
  if ((cursor != null && (cursor.Length > MaxSyncCursorLength || cursor.Any(char.IsControl))) || waitSeconds < 0 || waitSeconds > 20) throw new ArgumentException("Invalid synchronization cursor");
  string syncZone = zone ?? Zone;
  string path = "/v1/lobby/sync" + scope + (string.IsNullOrEmpty(syncZone) ? "" : "&zone=" + Uri.EscapeDataString(syncZone)) + "&wait=" + waitSeconds;
  if (!string.IsNullOrEmpty(cursor)) path += "&cursor=" + Uri.EscapeDataString(cursor);
  // A waiting poll gets 25000 ms so the request outlives the 20-second server wait; a zero wait
  // uses the normal timeout.
  return SendAsync("GET", path, null, true, waitSeconds == 0 ? requestTimeout : 25000, cancellation);
 }
 internal Task<MatcherReply> StartConnectionTestAsync(CancellationToken cancellation) {
  return SendAsync("POST", "/v1/lobby/connection-test" + LobbyScope, null, true, requestTimeout, cancellation);
 }
 internal Task<MatcherReply> ConnectionObservationAsync(string match, bool attempted, CancellationToken cancellation) {
  // "." and ".." are refused because escaping leaves dots unchanged and Uri would treat them as
  // dot segments and rewrite the path.
  if (string.IsNullOrWhiteSpace(match) || match.Length > 128 || match.Any(char.IsControl) || match == "." || match == "..") throw new ArgumentException("Invalid match identity");
  // The timeout is the smaller of the configured value and 4000 ms.
  return SendAsync("POST", "/v1/matches/" + Uri.EscapeDataString(match) + "/connection-observation", new Dictionary<string, object> { { "attempted", attempted } }, true, Math.Min(requestTimeout, 4000), cancellation);
 }
 public Task<MatcherReply> QuickMatchAsync(CancellationToken cancellation) { return SendAsync("POST", "/v1/lobby/quick-match" + LobbyScope, null, true, requestTimeout, cancellation); }
 public Task<MatcherReply> RoomCommandAsync(int number, string command, IDictionary<string, object> body, CancellationToken cancellation) {
  // Room numbers start at 1 and only the listed command names reach the path, so the command never
  // needs escaping.
  if (number < 1 || !new[] { "join", "leave", "settings", "start", "cancel-queue", "kick", "ready", "move" }.Contains(command)) throw new ArgumentException("Invalid room command");
  return SendAsync("POST", "/v1/lobby/rooms/" + number.ToString(CultureInfo.InvariantCulture) + "/" + command + LobbyScope, body, true, requestTimeout, cancellation);
 }
 public Task<MatcherReply> MatchAsync(string id, CancellationToken cancellation) {
  if (string.IsNullOrWhiteSpace(id) || id.Length > 128 || id.Any(char.IsControl)) throw new ArgumentException("Invalid match identity");
  return SendAsync("GET", "/v1/matches/" + Uri.EscapeDataString(id), null, true, requestTimeout, cancellation);
 }
 /// <summary>
 /// Besides the usual reply checks, rereads the epoch after parsing so a status belonging to a
 /// cleared or replaced session is never returned.
 /// </summary>
 internal async Task<MatcherPlayerConnectionStatus> ReadMatchConnectionAsync(string matchId, CancellationToken cancellation) {
  if (string.IsNullOrWhiteSpace(matchId) || matchId.Length > 128 || matchId.Any(char.IsControl) || matchId == "." || matchId == "..") throw new ArgumentException("Invalid match identity");
  MatcherReply reply = await SendAsync("GET", "/v1/matches/" + Uri.EscapeDataString(matchId) + "/connection", null, true, requestTimeout, cancellation).ConfigureAwait(false);
  MatcherPlayerConnectionStatus result = MatcherPlayerConnectionStatus.Parse(reply, matchId);
  cancellation.ThrowIfCancellationRequested();
  lock (gate) {
   if (disposed || reply.Epoch != epoch) throw new OperationCanceledException();
  }
  return result;
 }
 public Task<MatcherReply> AbandonMatchAsync(string id, CancellationToken cancellation) {
  if (string.IsNullOrWhiteSpace(id) || id.Length > 128 || id.Any(char.IsControl)) throw new ArgumentException("Invalid match identity");
  return SendAsync("POST", "/v1/matches/" + Uri.EscapeDataString(id) + "/abandon", null, true, requestTimeout, cancellation);
 }
 /// <summary>
 /// The action is appended without escaping or validation, so callers must pass a fixed path
 /// segment.
 /// </summary>
 internal Task<MatcherReply> PartyAsync(string action, IDictionary<string, object> body, CancellationToken cancellation) {
  return SendAsync("POST", "/v1/lobby/party/" + action + LobbyScope, body, true, requestTimeout, cancellation);
 }
 /// <summary>
 /// Drops the bearer and cancels all requests in flight; later authenticated calls fail with
 /// UNAUTHENTICATED until a new session is installed.
 /// </summary>
 public void ClearSession() {
  CancellationTokenSource retired;
  lock (gate) { if (disposed) throw new ObjectDisposedException("MatcherClient"); epoch++; bearer = null; retired = lifetime; lifetime = new CancellationTokenSource(); }
  retired.Cancel(); retired.Dispose();
 }
 /// <summary>
 /// Records the epoch at call time so a reset between this call and the start of the pooled work
 /// cancels the request instead of sending it under a newer session.
 /// </summary>
 Task<MatcherReply> SendAsync(string method, string path, IDictionary<string, object> body, bool authenticated, int timeout, CancellationToken cancellation) {
  int queuedEpoch;
  lock (gate) { if (disposed) throw new ObjectDisposedException("MatcherClient"); queuedEpoch = epoch; }
  return Task.Run(() => SendCoreAsync(method, path, body, authenticated, timeout, cancellation, queuedEpoch), cancellation);
 }

 /// <summary>
 /// The lock captures bearer, epoch and a token linked to both the caller's token and the current
 /// lifetime in one consistent snapshot.
 /// </summary>
 async Task<MatcherReply> SendCoreAsync(string method, string path, IDictionary<string, object> body, bool authenticated, int timeout, CancellationToken cancellation, int queuedEpoch) {
  string authorization;
  int requestEpoch;
  CancellationTokenSource linkedLifetime;
  lock (gate) {
   if (disposed) throw new ObjectDisposedException("MatcherClient");
   if (epoch != queuedEpoch) throw new OperationCanceledException();
   authorization = bearer;
   requestEpoch = epoch;
   // Fails locally with a 401-style exception instead of sending a request that has no bearer.
   if (authenticated && string.IsNullOrEmpty(authorization)) throw new MatcherRequestException("UNAUTHENTICATED", 401, false, 0, null);
   linkedLifetime = CancellationTokenSource.CreateLinkedTokenSource(cancellation, lifetime.Token);
  }
  using (CancellationTokenSource requestLifetime = linkedLifetime) {
   bool mutating = method != "GET";
   // Feeds the uncertain flag of failures: a mutating request that may have reached the server
   // cannot be assumed to have had no effect.
   bool requestMayHaveReachedServer = false;
   requestLifetime.CancelAfter(timeout);
   HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri(origin, path));
   request.Method = method;
   request.AllowAutoRedirect = false;
   // Only the ticket POST carries "?" after this path, because it is always built through
   // SessionPath.
   if (mutating && path.StartsWith(SteamTicketPath + "?", StringComparison.Ordinal)) {
    /* The Steam ticket exchange is privileged: its body is neither buffered
        nor sent over a kept-alive connection. */
    request.AllowWriteStreamBuffering = false;
    request.KeepAlive = false;
   }
   request.Proxy = null;
   request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
   request.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
   // ServicePoint settings are shared by every request to the same host, so these values apply to
   // the whole connection pool.
   request.ServicePoint.Expect100Continue = false;
  request.ServicePoint.ConnectionLimit = 8;
  request.Timeout = timeout;
  request.ReadWriteTimeout = timeout;
  request.Accept = "application/json";
  request.UserAgent = "CYMETIX-Launcher/1";
   if (authenticated) request.Headers[HttpRequestHeader.Authorization] = "Bearer " + authorization;
   // Cancellation, whether caller, lifetime or timeout, aborts the request, which surfaces below
   // as a WebException, IOException or ObjectDisposedException.
   using (requestLifetime.Token.Register(request.Abort))
    try {
     requestLifetime.Token.ThrowIfCancellationRequested();
     if (mutating) {
      // A null body serializes as "{}"; UTF-8 is written without a byte order mark.
      byte[] payload = new System.Text.UTF8Encoding(false).GetBytes(new JavaScriptSerializer().Serialize(body ?? new Dictionary<string, object>()));
      if (payload.Length > 4096) throw new ArgumentException("Matcher request exceeds 4 KiB");
      request.ContentType = "application/json; charset=utf-8";
      request.ContentLength = payload.Length;
      // Set before the connection is opened, since from here a partly sent body may already be
      // processed.
      requestMayHaveReachedServer = true;
      using (Stream writer = await Task.Factory.FromAsync<Stream>(request.BeginGetRequestStream, request.EndGetRequestStream, null).ConfigureAwait(false))
       await writer.WriteAsync(payload, 0, payload.Length, requestLifetime.Token).ConfigureAwait(false);
     }
     requestMayHaveReachedServer = true;
     HttpWebResponse response;
     try {
      response = (HttpWebResponse)await Task.Factory.FromAsync<WebResponse>(request.BeginGetResponse, request.EndGetResponse, null).ConfigureAwait(false);
     } catch (WebException exception) {
      // Error statuses arrive as a WebException carrying the response; those are read like any
      // reply, and only failures with no response are rethrown.
      response = exception.Response as HttpWebResponse;
      if (response == null) throw;
     }
     using (response) {
      int status = (int)response.StatusCode;
      /* Only mutating requests are logged. */
      if (mutating) Log.Info("lobby", "http_result", method + " " + new Uri(origin, path).AbsolutePath + "; status=" + status);
      // A declared length above 1 MiB is refused before reading; the loop below enforces the same
      // cap for chunked or unknown lengths.
      if (response.ContentLength > 1048576) throw new MatcherRequestException("INVALID_RESPONSE", status, mutating, 0, null);
      byte[] chunk = new byte[8192];
      using (MemoryStream raw = new MemoryStream())
      using (Stream stream = response.GetResponseStream())
      {
      int read;
      while ((read = await stream.ReadAsync(chunk, 0, chunk.Length, requestLifetime.Token).ConfigureAwait(false)) > 0) {
       if (raw.Length + read > 1048576) throw new MatcherRequestException("INVALID_RESPONSE", status, mutating, 0, null);
       raw.Write(chunk, 0, read);
      }
      requestLifetime.Token.ThrowIfCancellationRequested();
      // A body shorter or longer than the declared Content-Length is treated as a transport
      // failure, not as bad JSON.
      if (response.ContentLength >= 0 && raw.Length != response.ContentLength) throw TransportFailure(cancellation, requestEpoch, false, mutating && requestMayHaveReachedServer);
      // This decoder throws on invalid byte sequences, and that DecoderFallbackException is turned
      // into INVALID_RESPONSE further down.
      string json = new UTF8Encoding(false, true).GetString(raw.ToArray()).TrimStart('\uFEFF');
      /* HTTP 204 is valid without a body. */
      IDictionary<string, object> values;
      try {
       // The top level must be a JSON object; an array or scalar makes values null and is refused
       // just below, while a 204 yields an empty dictionary.
       values = status == 204 ? new Dictionary<string, object>() : (new JavaScriptSerializer { MaxJsonLength = 1048576, RecursionLimit = 64 }.DeserializeObject(json) as IDictionary<string, object>);
      } catch (ArgumentException) {
       Log.Info("lobby", "invalid_json", "status=" + status + "; type=" + response.ContentType + "; chars=" + json.Length);
       throw new MatcherRequestException("INVALID_RESPONSE", status, mutating, 0, null);
      }
      if (values == null) { Log.Info("lobby", "invalid_json_object", "status=" + status + "; type=" + response.ContentType + "; chars=" + json.Length); throw new MatcherRequestException("INVALID_RESPONSE", status, mutating, 0, null); }
      requestLifetime.Token.ThrowIfCancellationRequested();
      // A reply finished after a reset is dropped even when it arrived successfully.
      lock (gate) { if (disposed || requestEpoch != epoch) throw new OperationCanceledException(); }
      // Any status below 200 or at 300 and above becomes a MatcherRequestException built from the
      // body's "error" object when present.
      if (status < 200 || status >= 300) {
       object errorValue;
       IDictionary<string, object> error = values.TryGetValue("error", out errorValue) ? errorValue as IDictionary<string, object> : null;
       string code = error == null ? "HTTP_" + status : Text(error, "code");
       // Only codes of 1 to 64 characters from A-Z, 0-9 and underscore are kept, so "rate-limited"
       // from a 429 becomes "HTTP_429".
       if (code.Length == 0 || code.Length > 64 || code.Any(c => (c < 'A' || c > 'Z') && (c < '0' || c > '9') && c != '_')) code = "HTTP_" + status;
       int delay = 0;
       object value;
       // retryAfterSeconds is honoured only as a whole number from 0 to 86400; strings, decimals
       // and other values leave the delay at 0.
       if (error != null && error.TryGetValue("retryAfterSeconds", out value) && (value is int || value is long) && Convert.ToInt64(value, CultureInfo.InvariantCulture) >= 0 && Convert.ToInt64(value, CultureInfo.InvariantCulture) <= 86400)
        delay = Convert.ToInt32(value, CultureInfo.InvariantCulture);
       // Only a 5xx on a mutating request is marked uncertain, since the server may have applied
       // it before failing.
       throw new MatcherRequestException(code, status, status >= 500 && mutating, delay, error == null ? "" : Text(error, "message"));
      }
      DateTime parsedServerTime;
      // ServerTimeUtc comes from the HTTP Date header and is null when that header is missing or
      // unparsable.
      return new MatcherReply {
      Data = values,
      Epoch = requestEpoch,
      ServerTimeUtc = DateTime.TryParse(response.Headers[HttpResponseHeader.Date], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out parsedServerTime) ? parsedServerTime : (DateTime?)null
     };
      }
     }
    } catch (System.Text.DecoderFallbackException) {
     throw new MatcherRequestException("INVALID_RESPONSE", 0, mutating && requestMayHaveReachedServer, 0, null);
    } catch (OperationCanceledException) {
     // The caller's own cancellation and a reset propagate as OperationCanceledException; only the
     // request's own timeout becomes TIMEOUT.
     if (cancellation.IsCancellationRequested) throw;
     bool retired;
     lock (gate) retired = disposed || requestEpoch != epoch;
     if (retired) throw;
     throw new MatcherRequestException("TIMEOUT", 0, mutating && requestMayHaveReachedServer, 0, null);
    } catch (WebException exception) {
     // A WebException counts as a timeout when the linked token fired or the request reported its
     // own timeout; otherwise it is NETWORK.
     throw TransportFailure(cancellation, requestEpoch, requestLifetime.IsCancellationRequested || exception.Status == WebExceptionStatus.Timeout, mutating && requestMayHaveReachedServer);
    } catch (IOException) {
     throw TransportFailure(cancellation, requestEpoch, requestLifetime.IsCancellationRequested, mutating && requestMayHaveReachedServer);
    } catch (ObjectDisposedException) {
     throw TransportFailure(cancellation, requestEpoch, requestLifetime.IsCancellationRequested, mutating && requestMayHaveReachedServer);
    }
  }
 }

 /// <summary>
 /// Chooses, in priority order, caller cancellation, then a reset or disposal, then a TIMEOUT or
 /// NETWORK MatcherRequestException with no status and no delay.
 /// </summary>
 Exception TransportFailure(CancellationToken cancellation, int requestEpoch, bool timedOut, bool uncertain) {
  /* A caller's cancellation always propagates as such. */
  if (cancellation.IsCancellationRequested) return new OperationCanceledException(cancellation);
  lock (gate) if (disposed || requestEpoch != epoch) return new OperationCanceledException();
  return new MatcherRequestException(timedOut ? "TIMEOUT" : "NETWORK", 0, uncertain, 0, null);
 }

 /// <summary>
 /// Returns "" for a missing field and for values that are not strings, so callers compare lengths
 /// without null checks.
 /// </summary>
 static string Text(IDictionary<string, object> fields, string name) {
  object value;
  return fields.TryGetValue(name, out value) ? value as string ?? "" : "";
 }

 /// <summary>
 /// Idempotent; the epoch bump makes any reply still in flight fail as cancelled, and later calls
 /// throw ObjectDisposedException.
 /// </summary>
 public void Dispose() {
  CancellationTokenSource disposedLifetime;
  lock (gate) { if (disposed) return; disposed = true; epoch++; bearer = null; disposedLifetime = lifetime; }
  disposedLifetime.Cancel(); disposedLifetime.Dispose();
 }
}
}

/*
 * Reads one signed-in player's statistics from a fixed HTTPS origin, and from plain HTTP only on a
 * loopback IP. Each public query method builds a path and passes it to ReadAsync, which checks the
 * grant, enforces a concurrency cap, a timeout and a size limit, and returns the reply's "data"
 * object. The caller then validates every field through small helpers that throw INVALID_RESPONSE
 * on any missing, mistyped or out-of-range value, and checks cross-field totals and cursor order.
 * A final EnsureGrant after parsing means a result is never returned if the credential lapsed or
 * the identity changed during the request.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SelreRa
{
    /// <summary>
    /// Instances share one grant and one lifetime token, so Invalidate or Dispose makes every
    /// current and later call fail with CREDENTIAL_UNAVAILABLE.
    /// </summary>
    public sealed class PlayerQueryClient : IDisposable
    {
        public const string DocumentedTestEndpoint = "https://query-service.example";
        /// <summary>
        /// Holds only scheme, host and port; the constructor rejects any path other than "/", and
        /// every request path is resolved against it.
        /// </summary>
        private readonly Uri origin;
        private readonly PlayerQueryGrant grant;
        /// <summary>
        /// Queried on every EnsureGrant; the result is compared by reference with grant.Account, so
        /// an equal but distinct identity object counts as a change.
        /// </summary>
        private readonly Func<PlayerQueryIdentity> currentAccount;
        /// <summary>
        /// Optional check; when it returns false, the client is permanently invalidated.
        /// </summary>
        private readonly Func<bool> localIdentityCurrent;
        private readonly int timeout;
        /// <summary>
        /// Time left on the grant at construction; compared with the age stopwatch so the grant
        /// also lapses after that much monotonic time, whatever later happens to the wall clock.
        /// </summary>
        private readonly TimeSpan remaining;
        private readonly Stopwatch age = Stopwatch.StartNew();
        /// <summary>
        /// Two slots; ReadAsync takes one with Wait(0), so a third concurrent query fails at once
        /// with BUSY instead of queueing.
        /// </summary>
        private readonly SemaphoreSlim slots = new SemaphoreSlim(2, 2);
        /// <summary>
        /// Cancelled once by Invalidate; it is linked into every request's token, so an in-flight
        /// request is aborted.
        /// </summary>
        private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
        /// <summary>
        /// 0 while usable, 1 after Invalidate; written with Interlocked and read with VolatileRead
        /// so all threads see the change.
        /// </summary>
        private int invalidated;

        public PlayerQueryIdentity BoundAccount { get { return grant.Account; } }
        public bool IsDemo { get { return false; } }
        public bool IsSynthetic { get { return true; } }
        public bool CredentialValid
        {
            // Calls the full EnsureGrant, so reading this property can itself invalidate the
            // client when localIdentityCurrent reports false.
            get { try { EnsureGrant(); return true; } catch (PlayerQueryException) { return false; } }
        }

        public PlayerQueryClient(string endpoint, PlayerQueryGrant grant, Func<PlayerQueryIdentity> currentAccount, int timeoutMilliseconds = 15000, Func<bool> localIdentityCurrent = null)
        {
            // Uri.Host keeps the brackets of an IPv6 literal, so the next line trims them before
            // parsing; a host name such as localhost never parses as an address and so never
            // counts as loopback.
            Uri candidate; System.Net.IPAddress parsedHost; bool parsed = Uri.TryCreate(endpoint, UriKind.Absolute, out candidate);
            bool loopback = parsed && System.Net.IPAddress.TryParse(candidate.Host.Trim('[',']'), out parsedHost) && System.Net.IPAddress.IsLoopback(parsedHost);
            // The timeout must lie in 50..15000 milliseconds; for example, 20000 is rejected here
            // rather than clamped.
            if (!parsed || (candidate.Scheme != "https" && !(candidate.Scheme == "http" && loopback)) || candidate.AbsolutePath != "/" || candidate.UserInfo.Length != 0 || candidate.Query.Length != 0 || candidate.Fragment.Length != 0 || grant == null || currentAccount == null || timeoutMilliseconds < 50 || timeoutMilliseconds > 15000)
                throw new ArgumentException("Invalid query environment");
            origin = candidate; this.grant = grant; this.currentAccount = currentAccount; timeout = timeoutMilliseconds; this.localIdentityCurrent = localIdentityCurrent;
            // ServicePointManager is process-wide, so OR-ing in TLS 1.2 adds it for every
            // connection in the process without removing protocols already enabled.
            System.Net.ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            remaining = grant.ExpiresUtc - DateTime.UtcNow;
            // Validates at once, so constructing with an expired grant or a mismatched account
            // throws PlayerQueryException.
            EnsureGrant();
        }

        private void EnsureGrant()
        {
            // Checked first, so an invalidated client always reports CREDENTIAL_UNAVAILABLE even
            // if the other checks would also fail.
            if (Thread.VolatileRead(ref invalidated)!=0) throw new PlayerQueryException("CREDENTIAL_UNAVAILABLE", 0, 0);
            if (localIdentityCurrent != null && !localIdentityCurrent()) { Invalidate(); throw new PlayerQueryException("IDENTITY_CHANGED", 0, 0); }
            // Unlike the local identity check, a mismatch here only throws and does not
            // invalidate, so queries work again if currentAccount returns the bound account.
            if (!ReferenceEquals(grant.Account, currentAccount())) throw new PlayerQueryException("IDENTITY_CHANGED", 0, 0);
            // Allows an issue time up to 30 seconds in the future for clock skew; the grant, the
            // account and the elapsed-time budget must all still be live.
            if (grant.IssuedUtc > DateTime.UtcNow.AddSeconds(30) || grant.ExpiresUtc <= DateTime.UtcNow || grant.Account.ExpiresUtc <= DateTime.UtcNow || age.Elapsed >= remaining) throw new PlayerQueryException("CREDENTIAL_EXPIRED", 0, 0);
        }
        /// <summary>
        /// Exchange makes only the first caller cancel the lifetime token; later calls do nothing.
        /// </summary>
        public void Invalidate() { if (Interlocked.Exchange(ref invalidated,1)==0) lifetime.Cancel(); }
        public void Dispose() { Invalidate(); }
        /// <summary>
        /// Returns the validated "data" object of a 200 JSON reply. Caller cancellation surfaces as
        /// OperationCanceledException, and every other failure surfaces as PlayerQueryException.
        /// </summary>
        private async Task<IDictionary<string, object>> ReadAsync(string path, CancellationToken cancellation)
        {
            cancellation.ThrowIfCancellationRequested(); EnsureGrant();
            // The slot is taken only after the grant check and is always released in the finally
            // below.
            if (!slots.Wait(0)) throw new PlayerQueryException("BUSY", 0, 0);
            try
            {
                // Cancelled by the caller, by Invalidate or by the timer, and each of these aborts
                // the request through the registration below.
                using (var scope = CancellationTokenSource.CreateLinkedTokenSource(cancellation, lifetime.Token)) {
                scope.CancelAfter(timeout);
                var request = (HttpWebRequest)WebRequest.Create(new Uri(origin, path));
                request.Method = "GET"; request.Accept = "application/json";
                request.Headers[HttpRequestHeader.Authorization] = "Bearer " + grant.Bearer;
                // Redirects are not followed, so a 3xx reaches the status mapping as
                // REDIRECT_REJECTED; caching and connection reuse are disabled.
                request.AllowAutoRedirect = false; request.KeepAlive = false; request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
                request.Timeout = timeout; request.ReadWriteTimeout = timeout;
                using (scope.Token.Register(request.Abort))
                {
                    HttpWebResponse response;
                    // A WebException without a response is a transport failure. Caller
                    // cancellation and grant problems are reported first; because Invalidate sets
                    // the flag before cancelling, TIMEOUT then remains only for the timer having
                    // fired.
                    try { response = (HttpWebResponse)(await request.GetResponseAsync().ConfigureAwait(false)); }
                    catch (WebException error) { response = error.Response as HttpWebResponse; if (response==null){ cancellation.ThrowIfCancellationRequested(); EnsureGrant(); throw new PlayerQueryException(scope.IsCancellationRequested ? "TIMEOUT" : "NETWORK_UNAVAILABLE", 0, 0);} }
                    using (response)
                    {
                        // Rechecked after the wait, so a grant that lapsed or was invalidated
                        // while the request was in flight is not followed by parsing.
                        cancellation.ThrowIfCancellationRequested(); EnsureGrant();
                        var status=(int)response.StatusCode;
                        // A 401 also invalidates the client. Only 429 carries a retry delay; for
                        // example, 403 becomes REQUEST_REJECTED and 503 SERVICE_UNAVAILABLE.
                        if (status != 200) { var delay=status==429?RetrySeconds(response):0; if(status==401) Invalidate(); throw new PlayerQueryException(status==401?"CREDENTIAL_REJECTED":status==404?"PLAYER_NOT_FOUND":status==429?"RATE_LIMITED":status>=300&&status<400?"REDIRECT_REJECTED":status==400?"INVALID_QUERY":status>=500?"SERVICE_UNAVAILABLE":"REQUEST_REJECTED", status, delay); }
                        // Parameters are dropped, so "application/json; charset=utf-8" compares as
                        // application/json.
                        var mediaType = (response.ContentType ?? "").Split(';')[0].Trim();
                        // ContentLength is -1 when the server sends no length; that passes here,
                        // and the same 1 MiB cap is enforced while reading.
                        if (!string.Equals(mediaType, "application/json", StringComparison.OrdinalIgnoreCase) || response.ContentLength > 1048576) throw new PlayerQueryException("INVALID_RESPONSE", status, 0);
                        var buffer = new byte[8192];
                        using (var stream=response.GetResponseStream())
                        using (var output=new MemoryStream())
                        {
                            int count;
                            while (true)
                            {
                                // Read failures and token cancellation are mapped the same way as
                                // request failures: caller cancellation, then grant state, then
                                // TIMEOUT or NETWORK_UNAVAILABLE.
                                try { count=await stream.ReadAsync(buffer,0,buffer.Length,scope.Token).ConfigureAwait(false); }
                                catch (Exception transferError) when (transferError is IOException || transferError is WebException || transferError is OperationCanceledException)
                                { cancellation.ThrowIfCancellationRequested(); EnsureGrant(); throw new PlayerQueryException(scope.IsCancellationRequested ? "TIMEOUT" : "NETWORK_UNAVAILABLE", 0, 0); }
                                if (count==0) break;
                                // Checked before writing; with 1048000 bytes already buffered, a
                                // further 8192-byte read exceeds 1048576 and the reply is
                                // rejected.
                                if (output.Length+count>1048576) throw new PlayerQueryException("INVALID_RESPONSE", status, 0); output.Write(buffer,0,count);
                            }
                            // The scope can be cancelled after the last read completed, so an
                            // expired timer still yields TIMEOUT here.
                            cancellation.ThrowIfCancellationRequested(); EnsureGrant(); if (scope.IsCancellationRequested) throw new PlayerQueryException("TIMEOUT", 0, 0);
                            try
                            {
                                // The throwing decoder rejects invalid UTF-8; its exception
                                // derives from ArgumentException and is mapped to INVALID_RESPONSE
                                // below.
                                var text = (new UTF8Encoding(false,true)).GetString(output.ToArray());
                                var serializer = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 1048576, RecursionLimit = 48 };
                                // A root that is not a JSON object gives null here, which
                                // ObjectField rejects as INVALID_RESPONSE.
                                var result = serializer.DeserializeObject(text) as IDictionary<string, object>;
                                var data = ObjectField(result, "data");
                                // A data object carrying a "status" key is treated as malformed
                                // rather than returned.
                                if (data.ContainsKey("status")) throw new PlayerQueryException("INVALID_RESPONSE", status, 0);
                                return data;
                            }
                            catch (PlayerQueryException) { throw; }
                            catch (Exception parseError) when (parseError is ArgumentException || parseError is InvalidOperationException) { throw new PlayerQueryException("INVALID_RESPONSE", status, 0); }
                        }
                    }
                }
                }
            }
            finally { slots.Release(); }
        }
        /// <summary>
        /// Maps Retry-After to whole seconds capped at 3600. "120" gives 120, a digit string too
        /// large for ulong gives 3600, and an HTTP date 90.2 seconds after the response's Date
        /// header rounds up to 91. Any other or missing value gives 2.
        /// </summary>
        private static int RetrySeconds(HttpWebResponse response) { string value=(response.Headers[HttpResponseHeader.RetryAfter]??"").Trim(); ulong seconds; if(value.Length>0 && value.All(c=>c>='0'&&c<='9')) { if(!ulong.TryParse(value,NumberStyles.None,CultureInfo.InvariantCulture,out seconds)) return 3600; return (int)Math.Min(3600,seconds); } DateTime retryAt, serverAt; if (DateTime.TryParse(value,CultureInfo.InvariantCulture,DateTimeStyles.AssumeUniversal|DateTimeStyles.AdjustToUniversal,out retryAt) && DateTime.TryParse(response.Headers[HttpResponseHeader.Date],CultureInfo.InvariantCulture,DateTimeStyles.AssumeUniversal|DateTimeStyles.AdjustToUniversal,out serverAt)) return (int)Math.Max(0,Math.Min(3600,Math.Ceiling((retryAt-serverAt).TotalSeconds))); return 2; }
        /// <summary>
        /// A present key with a null value returns null, while an absent key throws, so callers can
        /// require a key yet still allow null.
        /// </summary>
        private static object Field(IDictionary<string, object> data, string key) { object value; if (data==null || !data.TryGetValue(key,out value)) throw Invalid(); return value; }
        private static IDictionary<string, object> ObjectField(IDictionary<string, object> data, string key) { var value=Field(data,key) as IDictionary<string, object>; if(value==null) throw Invalid(); return value; }
        private static PlayerQueryException Invalid() { return new PlayerQueryException("INVALID_RESPONSE", 200, 0); }
        /// <summary>
        /// Only integral JSON numbers pass; a value such as 3.0 that deserializes as decimal is
        /// rejected, as is anything below minimum or above int.MaxValue.
        /// </summary>
        private static int Integer(object value, int minimum=0) { if(!(value is int) && !(value is long)) throw Invalid(); long r=Convert.ToInt64(value,CultureInfo.InvariantCulture); if(r<minimum || r>int.MaxValue) throw Invalid(); return (int)r; }
        /// <summary>
        /// Rejects non-strings, text longer than maximum and any control character, including
        /// newlines and tabs.
        /// </summary>
        private static string Text(object value, int maximum=256) { var text=value as string; if(text==null || text.Length>maximum || text.Any(char.IsControl)) throw Invalid(); return text; }
        /// <summary>
        /// Accepts any numeric JSON value but rejects magnitudes above 10^15; conversion overflow
        /// is reported as INVALID_RESPONSE.
        /// </summary>
        private static decimal Number(object value) { if(!(value is int) && !(value is long) && !(value is decimal) && !(value is double)) throw Invalid(); try { decimal result=Convert.ToDecimal(value,CultureInfo.InvariantCulture); if(Math.Abs(result)>1000000000000000m) throw Invalid(); return result; } catch(OverflowException) { throw Invalid(); } }
        /// <summary>
        /// Requires a full ISO-8601 date-time with seconds and an explicit Z or offset, so a
        /// local-time value is rejected. A value ending in "+02:00" is returned two hours earlier
        /// as UTC.
        /// </summary>
        private static DateTime Timestamp(object value) { var text=Text(value,64); DateTimeOffset moment; if(!System.Text.RegularExpressions.Regex.IsMatch(text,@"^\d{4}-\d{2}-\d{2}T\d{2}:\d{2}:\d{2}(?:\.\d{1,7})?(?:Z|[+-]\d{2}:\d{2})$") || !DateTimeOffset.TryParse(text,CultureInfo.InvariantCulture,DateTimeStyles.None,out moment)) throw Invalid(); return moment.UtcDateTime; }
        /// <summary>
        /// Only "primary" and "query" are accepted, and only "query" requires and parses the
        /// sibling "sync" object.
        /// </summary>
        private static QueryFreshness Freshness(IDictionary<string, object> data) { var freshness=ObjectField(data,"freshness"); var source=Text(Field(freshness,"source"),256); if(source!="primary" && source!="query") throw Invalid(); return new QueryFreshness { Source=source, QueriedUtc=Timestamp(Field(freshness,"queriedAt")), Sync=source=="query" ? SyncInfo(data) : null }; }
        /// <summary>
        /// Callers pass the requested page size as limit, so a server that returns more rows than
        /// asked is rejected.
        /// </summary>
        private static object[] Items(IDictionary<string, object> data, int limit) { var items=Field(data,"items") as object[]; if(items==null || items.Length>limit) throw Invalid(); return items; }
        private static IDictionary<string, object> ObjectValue(object value) { var result=value as IDictionary<string, object>; if(result==null) throw Invalid(); return result; }
        /// <summary>
        /// Up to 64 entries, each of which must pass Text with its default 256-character limit.
        /// </summary>
        private static string[] Strings(object value) { var items=value as object[]; if(items==null || items.Length>64) throw Invalid(); return items.Select(v=>Text(v)).ToArray(); }
        /// <summary>
        /// An absent key and an explicit null both give null; any other value must pass Text.
        /// </summary>
        private static string OptionalText(IDictionary<string, object> data, string key) { object value; return data.TryGetValue(key,out value) && value!=null ? Text(value) : null; }
        /// <summary>
        /// Allows values from 1 through maximum; 0 or a negative limit throws before any request is
        /// made.
        /// </summary>
        private static void Limit(int value,int maximum) { if(value<1 || value>maximum) throw new ArgumentOutOfRangeException("limit"); }
        public async Task<PlayerQueryWinRate> WinRateAsync(CancellationToken cancellation)
        {
            var data = await ReadAsync("/v1/player/win-rate", cancellation).ConfigureAwait(false);
            // Each counter must be a non-negative integer within int range.
            var result = new PlayerQueryWinRate { Matches=Integer(Field(data,"matches")), Wins=Integer(Field(data,"wins")), Losses=Integer(Field(data,"losses")), Unknown=Integer(Field(data,"unknown")), Pending=Integer(Field(data,"pending")), Freshness=Freshness(data) };
            var rateValue = Field(data,"winRate"); result.WinRate = rateValue==null ? (decimal?)null : Number(rateValue);
            // The sum is widened to long so that wins and losses near int.MaxValue cannot
            // overflow.
            var determined = (long)result.Wins + result.Losses;
            // wins+losses+unknown must equal matches and pending cannot exceed unknown. With no
            // pending games and a non-zero determined count, winRate must be within 0.000001 of
            // wins/(wins+losses), so 3 wins and 1 loss need 0.75. Otherwise winRate must be null.
            if (determined+result.Unknown != result.Matches || result.Pending>result.Unknown || (result.Pending<=0 && determined!=0 && (!result.WinRate.HasValue || result.WinRate<0 || result.WinRate>1 || Math.Abs(result.WinRate.Value - (decimal)result.Wins/determined)>0.000001m)) || ((result.Pending>0 || determined==0) && result.WinRate.HasValue)) throw Invalid();
            // Rechecked after parsing so data is not returned to a caller whose grant lapsed
            // meanwhile.
            EnsureGrant(); return result;
        }
        /// <summary>
        /// Rows are ordered by descending score and then descending player id; the before cursor,
        /// when given, resumes strictly after that position.
        /// </summary>
        public async Task<PlayerQueryLeaderboardPage> LeaderboardAsync(int limit, PlayerQueryLeaderboardCursor before, CancellationToken cancellation)
        {
            Limit(limit,200); string path="/v1/player/leaderboard?limit="+limit.ToString(CultureInfo.InvariantCulture);
            if (before!=null) path += "&beforeScore="+before.BeforeScore.ToString(CultureInfo.InvariantCulture)+"&beforeId="+before.BeforeId.ToString(CultureInfo.InvariantCulture);
            var data=await ReadAsync(path,cancellation).ConfigureAwait(false);
            var result = new PlayerQueryLeaderboardPage { Freshness=Freshness(data) };
            var ids=new HashSet<int>(); var entries=new List<PlayerQueryLeaderboardEntry>(); var previous=before;
            // Each row needs a unique positive playerId and must come strictly after the previous
            // row, or after the request cursor for the first row; for example (500,9) followed by
            // (500,7) is accepted but the reverse is not.
            foreach(var v in Items(data,limit)) { var o=ObjectValue(v); var entry=new PlayerQueryLeaderboardEntry{PlayerId=Integer(Field(o,"playerId"),1),SeasonScore=Integer(Field(o,"seasonScore")),Nickname=Text(Field(o,"nickname"),128)}; var cursor=new PlayerQueryLeaderboardCursor(entry.SeasonScore,entry.PlayerId); if(!ids.Add(entry.PlayerId) || (previous!=null && !After(cursor,previous)) ) throw Invalid(); previous=cursor; entries.Add(entry); }
            // The next cursor must lie strictly past the request cursor and not before the last
            // row; with a last row of (500,7), a cursor of (500,7) or (400,3) is accepted and
            // (600,1) is rejected.
            var next=Field(data,"nextCursor"); if(next!=null) { var o=ObjectValue(next); result.NextCursor=new PlayerQueryLeaderboardCursor(Integer(Field(o,"beforeScore")),Integer(Field(o,"beforeId"),1)); if((before!=null && !After(result.NextCursor,before)) || (entries.Count>0 && After(previous,result.NextCursor))) throw Invalid(); }
            result.Items=entries.ToArray(); EnsureGrant(); return result;
        }
        /// <summary>
        /// True when next sorts later in descending order: a lower score, or an equal score with a
        /// lower id.
        /// </summary>
        private static bool After(PlayerQueryLeaderboardCursor next, PlayerQueryLeaderboardCursor previous) { return next.BeforeScore<previous.BeforeScore || (next.BeforeScore==previous.BeforeScore && next.BeforeId<previous.BeforeId); }
        /// <summary>
        /// Pages run by strictly descending reportId, and beforeId, when given, must be at least 1.
        /// </summary>
        public async Task<PlayerQueryHistoryPage> HistoryAsync(int limit, int? beforeId, CancellationToken cancellation)
        {
            Limit(limit,50); if(beforeId.HasValue && beforeId.Value<1) throw new ArgumentOutOfRangeException("beforeId");
            var path="/v1/player/history?limit="+limit.ToString(CultureInfo.InvariantCulture); if(beforeId.HasValue) path+="&beforeId="+beforeId.Value.ToString(CultureInfo.InvariantCulture);
            var data=await ReadAsync(path,cancellation).ConfigureAwait(false); var result=new PlayerQueryHistoryPage{Freshness=Freshness(data)}; var items=new List<PlayerQueryRecord>(); var previousId=beforeId;
            // Every row must belong to grant.PlatformId through its steamId field. outcome must be
            // null, -1, 0 or 1, and isWinner must be false for 0, true for 1 and null otherwise.
            foreach(var v in Items(data,limit)) { var o=ObjectValue(v); var id=Integer(Field(o,"reportId"),1); if((previousId.HasValue && id>=previousId.Value) || Text(Field(o,"steamId"),255)!=grant.PlatformId) throw Invalid(); previousId=id; var outcomeRaw=Field(o,"outcome"); var winner=Field(o,"isWinner"); int? outcome=outcomeRaw==null?(int?)null:Integer(outcomeRaw,-1); if((outcome.HasValue && outcome.Value>1) || (outcome==0 && !(winner is bool && !(bool)winner)) || (outcome==1 && !(winner is bool && (bool)winner)) || ((outcome==null || outcome==-1) && winner!=null)) throw Invalid(); var matchRaw=Field(o,"matchId");
            // A null outcome maps to Pending and -1 to Unknown. The winner variable is reused
            // below as the out target for seasonScore after its own check has finished.
            var record = new PlayerQueryRecord {
                    ReportId=id,
                    Outcome=!outcome.HasValue ? PlayerQueryOutcome.Pending : outcome.Value==-1 ? PlayerQueryOutcome.Unknown : outcome==1 ? PlayerQueryOutcome.Win : PlayerQueryOutcome.Loss,
                    MatchId=MatchText(matchRaw), CreatedUtc=Timestamp(Field(o,"createdAt")),
                    Team=Number(Field(o,"team")), Kills=Number(Field(o,"kills")), Deaths=Number(Field(o,"deaths")),
                    Assists=Number(Field(o,"assists")), Golds=Number(Field(o,"golds")), Heroes=Strings(Field(o,"heroes")), Designations=Strings(Field(o,"designations")),
                    MoneyCostTotal=Number(Field(o,"moneyCostTotal")),
                    SeasonScore = o.TryGetValue("seasonScore",out winner) && winner!=null ? Number(winner) : (decimal?)null,
                    StartTime=OptionalText(o,"startTime"), EndTime=OptionalText(o,"endTime")
                };
            // Counters and the cost total must be non-negative; at most 1000 cost entries are
            // allowed, each with a non-negative cost and a text reason.
            var entriesValue=Field(o,"moneyCostEntries") as object[]; if (entriesValue==null || entriesValue.Length>1000 || record.Kills<0 || record.Deaths<0 || record.Assists<0 || record.Golds<0 || record.MoneyCostTotal<0) throw Invalid(); record.MoneyCostEntries=entriesValue.Select(v=>{var cost=ObjectValue(v);var c=Number(Field(cost,"cost"));if(c<0)throw Invalid();return new PlayerQueryCost{Reason=Text(Field(cost,"reason")),Cost=c};}).ToArray(); items.Add(record); }
            // nextBeforeId must lie below the request's beforeId and must not exceed the last
            // row's id; after rows 90 and 80, a value of 80 or less is accepted.
            var next=Field(data,"nextBeforeId"); result.NextBeforeId=next==null?(int?)null:Integer(next,1); if(result.NextBeforeId.HasValue && ((beforeId.HasValue && result.NextBeforeId>=beforeId) || (items.Count>0 && result.NextBeforeId>previousId))) throw Invalid(); result.Items=items.ToArray(); EnsureGrant(); return result;
        }
        /// <summary>
        /// Normalises a match id to text: null stays null, strings must pass Text, integers are
        /// printed in invariant form, and any other type is rejected.
        /// </summary>
        private static string MatchText(object value)
        {
            if (value == null) return null;
            if (value is string) return Text(value);
            if (value is int || value is long) return Convert.ToInt64(value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
            throw Invalid();
        }
        /// <summary>
        /// Coins accepts any numeric value within Number's bound, including negatives and
        /// fractions.
        /// </summary>
        public async Task<PlayerQueryBalance> BalanceAsync(CancellationToken cancellation)
        {
            var data=await ReadAsync("/v1/player/balance",cancellation).ConfigureAwait(false);
            var result=new PlayerQueryBalance{PlayerId=Integer(Field(data,"playerId"),1),Coins=Number(Field(data,"balance")),UpdatedUtc=Timestamp(Field(data,"updatedAt")), Freshness=Freshness(data)};
            EnsureGrant();
            return result;
        }
        /// <summary>
        /// Uses the same descending-id paging rules as HistoryAsync.
        /// </summary>
        public async Task<PlayerQueryRechargePage> RechargesAsync(int limit,int? beforeId,CancellationToken cancellation)
        {
            Limit(limit,50);
            if (beforeId.HasValue && beforeId.Value < 1) throw new ArgumentOutOfRangeException("beforeId");
            string path = "/v1/player/recharges?limit="+limit.ToString(CultureInfo.InvariantCulture);
            if (beforeId.HasValue) path += "&beforeId="+beforeId.Value.ToString(CultureInfo.InvariantCulture);
            var data=await ReadAsync(path,cancellation).ConfigureAwait(false);
            var result=new PlayerQueryRechargePage{Freshness=Freshness(data)}; var items=new List<PlayerQueryRecharge>(); var previousId=beforeId;
            foreach (var value in Items(data,limit))
            {
                var row=ObjectValue(value);
                var id=Integer(Field(row,"id"),1);
                // Each id must be strictly below the previous one, and the first must also be
                // below the request's beforeId.
                if (previousId.HasValue && id>=previousId.Value) throw Invalid();
                previousId=id;
                // The source may be null or exactly RECHARGE_ORDER; any other text is rejected.
                var sourceValue=Field(row,"source"); var source=sourceValue==null?null:Text(sourceValue,64); if(source!=null && source!="RECHARGE_ORDER") throw Invalid();
                items.Add(new PlayerQueryRecharge {
                    Id=id, AmountMinor=Number(Field(row,"amount")), ShellCoins=Number(Field(row,"shellCoinNumber")),
                    OrderId=Text(Field(row,"orderId"),512), Source=source, RechargedUtc=Timestamp(Field(row,"rechargeTime"))
                });
            }
            var next=Field(data,"nextBeforeId");
            result.NextBeforeId=next==null?(int?)null:Integer(next,1);
            // When rows exist, previousId has been set by the loop, so reading its Value cannot
            // fail here.
            if (result.NextBeforeId.HasValue && ((beforeId.HasValue && result.NextBeforeId.Value>=beforeId.Value) || (items.Count>0 && result.NextBeforeId.Value>previousId.Value))) throw Invalid();
            result.Items=items.ToArray(); EnsureGrant(); return result;
        }
        /// <summary>
        /// Heroes and abilities share one parser and differ only in path, identifier key and row
        /// cap.
        /// </summary>
        public Task<ZenriliaStatisticsSnapshot> HeroesAsync(ZenriliaStatisticsRange range, CancellationToken cancellation) { return StatisticsAsync(ZenriliaStatisticsKind.Heroes, range, cancellation); }
        public Task<ZenriliaStatisticsSnapshot> AbilitiesAsync(ZenriliaStatisticsRange range, CancellationToken cancellation) { return StatisticsAsync(ZenriliaStatisticsKind.Abilities, range, cancellation); }
        private async Task<ZenriliaStatisticsSnapshot> StatisticsAsync(ZenriliaStatisticsKind kind, ZenriliaStatisticsRange range, CancellationToken cancellation)
        {
            if (range == null) throw new ArgumentNullException("range");
            var identifierField = kind == ZenriliaStatisticsKind.Heroes ? "hero" : "ability";
            // The range's date strings are appended to the query as given.
            var path = "/v1/zenrilia/" + (kind == ZenriliaStatisticsKind.Heroes ? "heroes" : "abilities") + "?startDate=" + range.StartDate + "&endDate=" + range.EndDate;
            var data = await ReadAsync(path, cancellation).ConfigureAwait(false);
            // The reply must echo both dates exactly, so data for a different range is rejected.
            if (Text(Field(data,"startDate"),10) != range.StartDate || Text(Field(data,"endDate"),10) != range.EndDate) throw Invalid();
            var snapshot = new ZenriliaStatisticsSnapshot { Kind=kind, Range=range, Participants=Count(Field(data,"participants")) };
            var seen = new HashSet<string>(StringComparer.Ordinal); var result = new List<ZenriliaStatisticsEntry>();
            // The row cap is 1000 for heroes and 2048 for abilities.
            foreach (var value in Items(data,kind==ZenriliaStatisticsKind.Heroes?1000:2048))
            {
                var row = ObjectValue(value);
                var entry = new ZenriliaStatisticsEntry { Identifier=Text(Field(row,identifierField),256), Appearances=Count(Field(row,"appearances")), Wins=Count(Field(row,"wins")), Valid=Count(Field(row,"valid")) };
                // Identifiers must be non-empty and unique by ordinal comparison, and wins ≤ valid
                // ≤ appearances ≤ participants must hold.
                if (entry.Identifier.Length==0 || !seen.Add(entry.Identifier) || entry.Wins>entry.Valid || entry.Valid>entry.Appearances || entry.Appearances>snapshot.Participants) throw Invalid();
                // Rates are checked against the counts; for example, 3 appearances among 12
                // participants require a pickRate within 0.000001 of 0.25.
                entry.WinRate=Proportion(Field(row,"winRate"),entry.Wins,entry.Valid); entry.PickRate=Proportion(Field(row,"pickRate"),entry.Appearances,snapshot.Participants); result.Add(entry);
            }
            snapshot.Sync=SyncInfo(data); snapshot.Items=result.ToArray(); EnsureGrant(); return snapshot;
        }
        /// <summary>
        /// Accepts only integral JSON values that are zero or greater, with the full long range.
        /// </summary>
        private static long Count(object value) { if(!(value is int) && !(value is long)) throw Invalid(); long result=Convert.ToInt64(value,CultureInfo.InvariantCulture); if(result<0) throw Invalid(); return result; }
        /// <summary>
        /// A space-separated timestamp without an offset is read as UTC and moved eight hours
        /// earlier; any other form must pass the strict ISO rule in Timestamp.
        /// </summary>
        private static DateTime SyncTimestamp(object value) { var text=Text(value,64); DateTime result; if(DateTime.TryParseExact(text,new[]{"yyyy-MM-dd HH:mm:ss.FFFFFFF","yyyy-MM-dd HH:mm:ss"},CultureInfo.InvariantCulture,DateTimeStyles.None,out result)) return DateTime.SpecifyKind(result,DateTimeKind.Utc).AddHours(-8); return Timestamp(value); }
        /// <summary>
        /// stale must be a real boolean, generation must be non-empty and the refresh interval must
        /// be at least 1 millisecond.
        /// </summary>
        private static ZenriliaStatisticsSync SyncInfo(IDictionary<string, object> data) { var sync=ObjectField(data,"sync"); var stale=Field(sync,"stale"); var generation=Text(Field(sync,"generation"),256); if(!(stale is bool) || generation.Length==0) throw Invalid(); return new ZenriliaStatisticsSync { LastCompletedUtc=SyncTimestamp(Field(sync,"lastCompletedAt")), SourceReadStartedUtc=SyncTimestamp(Field(sync,"sourceReadStartedAt")), Generation=generation, IsStale=(bool)stale, RefreshIntervalMilliseconds=Integer(Field(sync,"refreshIntervalMs"),1) }; }
        /// <summary>
        /// Checks a reported rate against numerator/denominator and returns it.
        /// </summary>
        private static decimal? Proportion(object value, long numerator, long denominator)
        {
            // A zero denominator requires a null rate and yields null; otherwise the rate must be
            // present, lie in [0,1] and be within 0.000001 of the exact ratio.
            if (denominator == 0) { if (value != null) throw Invalid(); return null; }
            if (value == null) throw Invalid(); decimal result=Number(value); if (result<0 || result>1 || Math.Abs(result-(decimal)numerator/denominator) > 0.000001m) throw Invalid(); return result;
        }
    }
}

/*
 * Builds JSON POST bodies for the commerce API, stamps them with the signed-in player's identity,
 * and sends them through HttpWebRequest under a per-call timeout linked to the client's
 * cancellation token. Post and OrderStatus both go through PostCore. PostCore checks the path
 * against an allow-list, marks the call as a read or a write, runs Send on the thread pool, then
 * reads the identity again and rejects results that arrive after the session changed. Send reports
 * a failed write as unconfirmed once its body may have reached the server. PlayerMembershipInfo is
 * a separate read path that takes any valid SteamID.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace SelreRa
{
    /// <summary>
    /// All three fields are set only in the constructors, so every call on an instance uses the
    /// same identity provider, token and endpoint root.
    /// </summary>
    public sealed class NativeCommerceClient
    {
        public const string Base = "https://launcher-platform.example/api/client";
        /// <summary>
        /// PostCore calls this once before and once after each request and compares the two
        /// SessionKey values.
        /// </summary>
        private readonly Func<Task<LauncherSteamAccount>> identity;
        private readonly CancellationToken cancellation;
        private readonly string endpoint;
        /// <summary>
        /// The SELRERA_COMMERCE_URL setting points the store at a commerce service on this machine
        /// (plain http on loopback, such as the stand-in); without it Base is used.
        /// </summary>
        public NativeCommerceClient(Func<Task<LauncherSteamAccount>> identity, CancellationToken cancellation)
            : this(identity, cancellation, new Uri(Environment.GetEnvironmentVariable("SELRERA_COMMERCE_URL") ?? Base)) { }
        internal NativeCommerceClient(Func<Task<LauncherSteamAccount>> identity, CancellationToken cancellation, Uri endpointUri)
        {
            this.identity = identity; this.cancellation = cancellation;
            // Accepts Base exactly; any other address must be plain http on loopback.
            if (endpointUri == null || !endpointUri.IsAbsoluteUri || endpointUri.AbsoluteUri != Base && (!endpointUri.IsLoopback || endpointUri.Scheme != "http" || endpointUri.UserInfo.Length > 0 || endpointUri.Query.Length > 0 || endpointUri.Fragment.Length > 0))
                throw new ArgumentException("Expected a loopback commerce endpoint");
            endpoint = endpointUri.AbsoluteUri.TrimEnd('/');
        }
        internal Uri OrderImage(string type, string id)
        {
            // The channel is concatenated into the query unescaped, so only the two literals are
            // accepted, while the order id is escaped.
            if (type != "wechat" && type != "alipay") throw new ArgumentException("Unknown payment channel");
            return new Uri(endpoint + "/orders/image?type=" + type + "&orderId=" + Uri.EscapeDataString(id));
        }
        internal bool IsOrderImage(Uri uri)
        {
            var root = new Uri(endpoint);
            // Matches scheme, authority and exact path against the configured endpoint and ignores
            // the query. With Base, only a path ending in "/api/client/orders/image" passes.
            return uri != null && uri.IsAbsoluteUri && uri.Scheme == root.Scheme && uri.Authority == root.Authority && uri.AbsolutePath == root.AbsolutePath.TrimEnd('/') + "/orders/image";
        }
        public Task<IDictionary<string, object>> Post(string path, IDictionary<string, object> fields = null) { return PostCore(path, fields, 12000); }
        internal Task<IDictionary<string, object>> OrderStatus(string id, int timeoutMilliseconds)
        {
            // Status polls are limited to 1–2000 ms, far shorter than the 12000 ms used by Post.
            if (timeoutMilliseconds < 1 || timeoutMilliseconds > 2000) throw new ArgumentOutOfRangeException("timeoutMilliseconds");
            return PostCore("/orders/status", new Dictionary<string, object> { { "orderId", id } }, timeoutMilliseconds);
        }
        private async Task<IDictionary<string, object>> PostCore(string path, IDictionary<string, object> fields, int timeoutMilliseconds)
        {
            if (!Allowed(path)) throw new ArgumentException("Unknown commerce operation");
            // The five fixed keys are added first. A caller field that reuses any of them throws,
            // so the request cannot claim a different player or game.
            var identity = await this.identity(); var p = new Dictionary<string, object>
            {
                { "steam-id", identity.SteamId }, { "dota-id", identity.AccountId.ToString(CultureInfo.InvariantCulture) }, { "game", "zenrilia" }, { "mode", "dota" }, { "matchId", "0" }
            }; if (fields != null) foreach (var pair in fields) { if (p.ContainsKey(pair.Key)) throw new ArgumentException("Cannot replace commerce identity"); p.Add(pair.Key, pair.Value); }
            // The same serialized bytes are both signed and sent. Any allowed path outside this
            // read list counts as a write, for example "/orders" or "/battle-pass/abc/claim", and
            // this only changes how failures are reported.
            var b = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(p)); var write = !new[] { "/info", "/recharge", "/product", "/battle-pass", "/battle-pass/seasons", "/battle-pass/daily-tasks", "/orders/status", "/first-purchase-gift/status" }.Contains(path);
            var r = await Task.Run(() => Send(path, b, write, timeoutMilliseconds), cancellation);
            var identity2 = await this.identity();
            // The check runs after the response, so a write the server already applied is still
            // discarded with this exception if the session key changed meanwhile.
            if (identity2.SessionKey != identity.SessionKey) throw new InvalidOperationException(L.T("当前 Steam 账号或登录会话已变化，已停止本次启动。请确认主页账号后重新启动。"));
            // A "data" envelope is unwrapped when present. If "data" holds a non-object such as an
            // array or null, the result is null and InvalidDataException is thrown.
            object data; var result = r.TryGetValue("data", out data) ? data as IDictionary<string, object> : r; if (result == null) throw new InvalidDataException(L.T("服务端返回的数据格式无效。")); return result;
        }
        internal async Task<IDictionary<string, object>> PlayerMembershipInfo(string steamId)
        {
            if (PublicSteamAvatars.ValidSteamId(steamId) == null) throw new ArgumentException("Invalid membership SteamID");
            // No dota-id is sent. This path skips Allowed and the session check and uses an 8000
            // ms timeout.
            var p = new Dictionary<string, object> { { "steam-id", steamId }, { "game", "zenrilia" }, { "mode", "dota" }, { "matchId", "0" } };
            var body = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(p));
            var r = await Task.Run(() => Send("/info", body, false, 8000), cancellation).ConfigureAwait(false);
            object data;
            var result = r.TryGetValue("data", out data) ? data as IDictionary<string, object> : r;
            if (result == null) throw new InvalidDataException("Invalid membership response");
            return result;
        }
        private static bool Allowed(string path)
        {
            // Any other path must match the per-item claim pattern. \A and \z anchor the whole
            // string, so "/battle-pass/x/claim/more" fails and the id segment is limited to 1–64
            // letters, digits, underscores or hyphens.
            return new[]{"/info","/recharge","/product","/orders","/orders/status","/voucher/redeem","/reward/daily-free-shell-coin",
                "/battle-pass","/battle-pass/seasons","/battle-pass/claim-all","/battle-pass/bundle/bonus","/battle-pass/level-coupons/use","/battle-pass/daily-tasks",
                "/first-purchase-gift/status","/first-purchase-gift/orders","/first-purchase-gift/claim"}.Contains(path) || Regex.IsMatch(path, @"\A/battle-pass/[a-zA-Z0-9_-]{1,64}/claim\z");
        }
        private async Task<IDictionary<string, object>> Send(string path, byte[] bytes, bool write, int timeoutMilliseconds)
        {
            using (var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
            {
                cts.CancelAfter(timeoutMilliseconds);
                // This becomes true once the request stream is obtained. From then on the server
                // may have the body, so a failed write is reported as unconfirmed instead of as a
                // network error.
                var committed = false;
                var request = (HttpWebRequest)WebRequest.Create(endpoint + path);
                // With redirects off, a 3xx reply reaches the status check below as a non-2xx
                // error.
                request.Proxy = null; request.Method = "POST"; request.AllowAutoRedirect = false;
                request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                request.ServicePoint.Expect100Continue = false; request.ServicePoint.ConnectionLimit = 4;
                request.ContentType = "application/json; charset=utf-8"; request.Accept = "application/json"; request.ContentLength = bytes.Length;
                // Paths in this list go unsigned. Every other path carries a dota-signature header
                // computed by CommerceHash.Hex over the exact body bytes.
                if (!new[]{"/recharge","/product","/orders","/voucher/redeem","/first-purchase-gift/status","/first-purchase-gift/orders","/first-purchase-gift/claim"}.Contains(path)) request.Headers["dota-signature"] = CommerceHash.Hex(bytes);
                HttpWebResponse response;
                // A timeout or outer cancellation aborts the request, so pending Begin/End calls
                // fail with WebException, which the catch blocks map.
                using(cts.Token.Register(request.Abort))
                {
                    try
                    {
                        using (var stream = await Task.Factory.FromAsync(request.BeginGetRequestStream, request.EndGetRequestStream, null))
                        {
                            committed = true;
                            await stream.WriteAsync(bytes, 0, bytes.Length, cts.Token);
                        }
                        try { response = (HttpWebResponse)await Task.Factory.FromAsync(request.BeginGetResponse, request.EndGetResponse, null); }
                        catch (WebException ex) { response = ex.Response as HttpWebResponse; if (response == null) throw; }
                        using (response)
                        {
                            string raw;
                            try { raw = await Read(response, cts.Token); }
                            catch (Exception ex) { if (ex is OperationCanceledException || ex is WebException) throw; cancellation.ThrowIfCancellationRequested(); throw new NativeCommerceException(L.T(write ? "请求结果尚未确认，请查询订单或刷新账户；不要重复提交。" : "网络连接失败，请重试。"), (int)response.StatusCode, write); }
                            IDictionary<string, object> data;
                            try { data = new JavaScriptSerializer(){ MaxJsonLength = 2097152, RecursionLimit = 64 }.DeserializeObject(raw) as IDictionary<string, object>; }
                            catch(ArgumentException) { throw new NativeCommerceException(L.T(write ? "请求结果尚未确认，请查询订单或刷新账户；不要重复提交。" : "服务端返回的数据格式无效。"), (int)response.StatusCode, write); }
                            var status = (int)response.StatusCode;
                            Log.Info("commerce", "http_result", path + "; status=" + status);
                            // The message is the first non-empty value of message, errorMessage or
                            // msg, then error.message, then a generic text. Only a 5xx write is
                            // flagged unconfirmed. A write answered 503 with {"msg":"busy"} throws
                            // "busy (HTTP 503)" with that flag set.
                            if (status < 200 || status >= 300) { var m = new[]{"message","errorMessage","msg"}.Select(k => CommerceData.Text(data, k)).FirstOrDefault(v => v.Length > 0) ?? CommerceData.Text(CommerceData.Object(data, "error"), "message"); if (m.Length == 0) m = L.T("请求未完成，请稍后重试。"); throw new NativeCommerceException(m + " (HTTP " + status + ")", status, write && status >= 500); }
                            // A JSON array or scalar deserializes to null data.
                            if (data == null) throw new NativeCommerceException(L.T("服务端返回的数据格式无效。"), status, write); return data;
                        }
                    }
                    catch (OperationCanceledException) { cancellation.ThrowIfCancellationRequested(); throw new NativeCommerceException(L.T(write && committed ? "请求结果尚未确认，请查询订单或刷新账户；不要重复提交。" : "网络连接失败，请重试。"), 0, write && committed); }
                    catch (WebException) { cancellation.ThrowIfCancellationRequested(); throw new NativeCommerceException(L.T(write && committed ? "请求结果尚未确认，请查询订单或刷新账户；不要重复提交。" : "网络连接失败，请重试。"), 0, write && committed); }
                }
            }
        }
        internal static async Task<string> Read(HttpWebResponse response, CancellationToken token)
        {
            // Reads in 8192-byte chunks and throws before the total exceeds 2097152 bytes, the
            // same limit as MaxJsonLength. The strict UTF8Encoding throws on invalid bytes, and a
            // leading BOM is stripped after decoding.
            using (var memory = new MemoryStream()) using (var stream = response.GetResponseStream()) { var b = new byte[8192]; int n; while ((n = await stream.ReadAsync(b, 0, b.Length, token)) > 0) { if (memory.Length + n > 2097152) throw new InvalidDataException("Commerce response too large"); memory.Write(b, 0, n); } return new UTF8Encoding(false, true).GetString(memory.ToArray()).TrimStart('\uFEFF'); }
        }
    }
}

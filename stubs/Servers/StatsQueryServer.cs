/*
 * Stand-in for the stats-query service that the WPF records workspace reads through
 * WorkspaceDeviceQuery (device sign-in with DPoP proofs, player records, ladders, hero and ability
 * statistics, wallet, QR account binding, and the public routes of browser mode). It runs on
 * 127.0.0.1 only and computes every reply from the player data it is given with Load: a JSON
 * object {players:[{steamId, nickname, seasonScore, balance, recharges:[{id, amount, ...}]}],
 * matches:[{reportId, endedAt, winner, durationSeconds, players:[{steamId, team, heroes,
 * abilities, designations, kills, ...}]}], seasons:[{code, name, status}]}. From the command line
 * the data is read from the file named by the environment variable SELRERA_STATS_DATA.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace SelreRa.Stubs
{
    public sealed class StatsQueryServer : LoopbackServer
    {
        const string Origin = "https://stats-query.example";
        sealed class Token { public string SteamId, Device; public DateTime Expires; }
        sealed class Binding { public string Id, SteamId, RequestId, Status; public DateTime Expires; }

        readonly object gate = new object();
        readonly Dictionary<string, IDictionary<string, object>> players = new Dictionary<string, IDictionary<string, object>>();
        readonly List<IDictionary<string, object>> matches = new List<IDictionary<string, object>>();
        List<object> seasons = new List<object> { new Dictionary<string, object> { { "code", "S1" }, { "name", "S1" }, { "status", "ONGOING" } } };
        readonly Dictionary<string, string> challenges = new Dictionary<string, string>();
        readonly Dictionary<string, Token> access = new Dictionary<string, Token>(), refresh = new Dictionary<string, Token>();
        readonly HashSet<string> seenProofs = new HashSet<string>();
        readonly Dictionary<string, Binding> bindings = new Dictionary<string, Binding>();

        /// <summary>Every request as "METHOD /path?query", in arrival order.</summary>
        public readonly ConcurrentQueue<string> Requests = new ConcurrentQueue<string>();
        public int AccessSeconds = 300;
        public int BindingSeconds = 120;
        /// <summary>When set, every signed data request is refused with 401, as for an account the service no longer serves.</summary>
        public bool RefuseData;

        public StatsQueryServer()
        {
            string file = Environment.GetEnvironmentVariable("SELRERA_STATS_DATA");
            if (!string.IsNullOrEmpty(file)) Load(File.ReadAllText(file));
        }

        public StatsQueryServer Load(string json)
        {
            var data = (IDictionary<string, object>)Json.DeserializeObject(json);
            lock (gate)
            {
                foreach (var player in List(data, "players")) players[Text(player, "steamId")] = player;
                matches.AddRange(List(data, "matches"));
                if (data.ContainsKey("seasons")) seasons = List(data, "seasons").Cast<object>().ToList();
            }
            return this;
        }

        /// <summary>Drops every access token, as the service does when it revokes them; refresh tokens stay valid.</summary>
        public void RevokeAccessTokens() { lock (gate) access.Clear(); }

        /// <summary>The phone side of binding: marks the player's pending transactions bound.</summary>
        public void MarkBound(string steamId)
        {
            lock (gate)
                foreach (var binding in bindings.Values.Where(b => b.SteamId == steamId && StatusOf(b) == "pending")) binding.Status = "bound";
        }

        protected override void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string path = request.Url.AbsolutePath;
            Requests.Enqueue(request.HttpMethod + " " + request.Url.PathAndQuery);
            lock (gate)
            {
                object reply;
                int status = 200;
                try
                {
                    if (path.StartsWith("/v1/auth/device/", StringComparison.Ordinal)) reply = Device(request, path);
                    else if (path.StartsWith("/v1/public/", StringComparison.Ordinal)) reply = Public(request, path);
                    else
                    {
                        Token token = Authorize(request, path);
                        reply = path.StartsWith("/v1/account/", StringComparison.Ordinal)
                            ? BindingRoute(request, path, token.SteamId, ref status)
                            : Data(path.Substring(3), request, token.SteamId, true);
                    }
                }
                catch (Refusal refusal) { Reply(context, refusal.Status, new Dictionary<string, object> { { "error", refusal.Message } }); return; }
                Reply(context, status, new Dictionary<string, object> { { "data", reply } });
            }
        }

        sealed class Refusal : Exception { public readonly int Status; public Refusal(int status, string code) : base(code) { Status = status; } }

        object Device(HttpListenerRequest request, string path)
        {
            if (request.HttpMethod != "POST") throw new Refusal(405, "METHOD");
            var body = ReadJson(request);
            if (path == "/v1/auth/device/challenge")
            {
                var jwk = body.ContainsKey("publicKeyJwk") ? body["publicKeyJwk"] as IDictionary<string, object> : null;
                if (jwk == null || Text(jwk, "kty") != "RSA") throw new Refusal(400, "INVALID_JWK");
                string device = Thumbprint(jwk), challenge = Random();
                challenges[device] = challenge;
                return D("deviceId", device, "identitySource", "client-asserted-current-steam", "serverTime", (long)(DateTime.UtcNow - Epoch).TotalSeconds, "challenge", challenge);
            }
            string thumb;
            var proof = Proof(request, path, null, out thumb);
            if (path == "/v1/auth/device/session")
            {
                string steamId = Text(body, "steamId"), expected;
                if (!challenges.TryGetValue(thumb, out expected) || Text(proof, "nonce") != expected || Text(proof, "steamId") != steamId
                    || !Regex.IsMatch(steamId, @"\A7656119[0-9]{10}\z"))
                    throw new Refusal(401, "CHALLENGE_REJECTED");
                challenges.Remove(thumb);
                return Session(steamId, thumb);
            }
            if (path == "/v1/auth/device/refresh")
            {
                Token old;
                string presented = Text(body, "refreshToken");
                if (!refresh.TryGetValue(presented, out old) || old.Device != thumb || old.Expires <= DateTime.UtcNow)
                    throw new Refusal(401, "REFRESH_REJECTED");
                refresh.Remove(presented);
                return Session(old.SteamId, thumb);
            }
            throw new Refusal(404, "NOT_FOUND");
        }

        object Session(string steamId, string device)
        {
            string a = Random(), r = Random();
            DateTime now = DateTime.UtcNow;
            access[a] = new Token { SteamId = steamId, Device = device, Expires = now.AddSeconds(AccessSeconds) };
            refresh[r] = new Token { SteamId = steamId, Device = device, Expires = now.AddDays(7) };
            return D("expiresIn", AccessSeconds, "steamId", steamId, "deviceId", device, "tokenType", "DPoP", "game", "zenrilia", "mode", "dota",
                "platformId", steamId, "accessToken", a, "refreshToken", r, "sessionExpiresAt", Iso(now.AddDays(30)), "refreshIdleExpiresAt", Iso(now.AddDays(7)));
        }

        Token Authorize(HttpListenerRequest request, string path)
        {
            string header = request.Headers["Authorization"] ?? "";
            Token token;
            if (RefuseData || !header.StartsWith("DPoP ", StringComparison.Ordinal) || !access.TryGetValue(header.Substring(5), out token) || token.Expires <= DateTime.UtcNow)
                throw new Refusal(401, "TOKEN_REJECTED");
            string thumb;
            Proof(request, path, header.Substring(5), out thumb);
            if (thumb != token.Device) throw new Refusal(401, "PROOF_KEY_MISMATCH");
            return token;
        }

        /// <summary>Checks the DPoP proof: an RS256 JWS over its own public key, for this method and URL, fresh, used once, and tied to the access token when one is sent.</summary>
        IDictionary<string, object> Proof(HttpListenerRequest request, string path, string accessToken, out string thumb)
        {
            string[] parts = (request.Headers["DPoP"] ?? "").Split('.');
            if (parts.Length != 3) throw new Refusal(401, "PROOF_REQUIRED");
            var head = Json.DeserializeObject(Encoding.UTF8.GetString(Unbase64(parts[0]))) as IDictionary<string, object>;
            var payload = Json.DeserializeObject(Encoding.UTF8.GetString(Unbase64(parts[1]))) as IDictionary<string, object>;
            var jwk = head == null ? null : head["jwk"] as IDictionary<string, object>;
            if (jwk == null || payload == null || Text(head, "typ") != "dpop+jwt" || Text(head, "alg") != "RS256") throw new Refusal(401, "PROOF_INVALID");
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.ImportParameters(new RSAParameters { Modulus = Unbase64(Text(jwk, "n")), Exponent = Unbase64(Text(jwk, "e")) });
                if (!rsa.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), "SHA256", Unbase64(parts[2]))) throw new Refusal(401, "PROOF_SIGNATURE");
            }
            long iat = Convert.ToInt64(payload.ContainsKey("iat") ? payload["iat"] : 0, CultureInfo.InvariantCulture);
            if (Text(payload, "htm") != request.HttpMethod || Text(payload, "htu") != Origin + path
                || Math.Abs(iat - (long)(DateTime.UtcNow - Epoch).TotalSeconds) > 300 || !seenProofs.Add(Text(payload, "jti"))
                || (accessToken != null && Text(payload, "ath") != Hash(accessToken)))
                throw new Refusal(401, "PROOF_REJECTED");
            thumb = Thumbprint(jwk);
            return payload;
        }

        object Public(HttpListenerRequest request, string path)
        {
            var query = request.QueryString;
            if (query["game"] != "zenrilia" || query["mode"] != "dota") throw new Refusal(400, "INVALID_QUERY");
            if (path.StartsWith("/v1/public/player/", StringComparison.Ordinal))
                return Data(path.Substring(10), request, query["steamId"], false);
            if (path == "/v1/public/seasons") return Data("/player/seasons", request, null, false);
            if (path.StartsWith("/v1/public/battles/", StringComparison.Ordinal))
                return Battle(Match(path.Substring(19)), null);
            return Data(path.Substring(10), request, null, false);
        }

        /// <summary>The data routes, shared by the signed and the public forms; route is the path after "/v1" or "/v1/public".</summary>
        object Data(string route, HttpListenerRequest request, string steamId, bool signed)
        {
            var query = request.QueryString;
            if (steamId != null && !players.ContainsKey(steamId) && !matches.Any(m => Seat(m, steamId) != null)) throw new Refusal(404, "PLAYER_NOT_FOUND");
            var mine = steamId == null ? new List<IDictionary<string, object>>() : matches.Where(m => Seat(m, steamId) != null).OrderByDescending(m => Num(m, "reportId")).ToList();
            var battle = Regex.Match(route, @"\A/player/history/([1-9][0-9]*)/battle\z");
            if (battle.Success && signed)
            {
                var match = mine.FirstOrDefault(m => Num(m, "reportId").ToString(CultureInfo.InvariantCulture) == battle.Groups[1].Value);
                if (match == null) throw new Refusal(404, "REPORT_NOT_FOUND");
                return Battle(match, steamId);
            }
            switch (route)
            {
                case "/player/history":
                    return Page(mine.Select(m => History(m, steamId)), "reportId", query, 20);
                case "/player/win-rate":
                case "/player/summary":
                    {
                        int wins = mine.Count(m => Outcome(m, steamId) == 1), losses = mine.Count(m => Outcome(m, steamId) == 0);
                        var result = D("matches", mine.Count, "wins", wins, "losses", losses, "unknown", mine.Count - wins - losses, "pending", 0, "winRate", wins + losses == 0 ? null : (object)((double)wins / (wins + losses)), "freshness", Freshness());
                        if (route == "/player/summary") { result["steamId"] = steamId; result["seasonScore"] = Player(steamId).ContainsKey("seasonScore") ? Player(steamId)["seasonScore"] : null; }
                        return result;
                    }
                case "/player/seasons":
                    {
                        var ongoing = seasons.OfType<IDictionary<string, object>>().FirstOrDefault(s => Text(s, "status") == "ONGOING");
                        return D("items", seasons.ToArray(), "current", ongoing == null ? null : ongoing["code"], "freshness", Freshness());
                    }
                case "/player/leaderboard":
                    return Board(p => Num(p, "seasonScore"), query, null);
                case "/player/season-stat-leaderboard":
                    {
                        string metric = query["metric"] ?? "matches";
                        return Board(p => matches.Where(m => Seat(m, Text(p, "steamId")) != null).Sum(m => metric == "wins" ? (Outcome(m, Text(p, "steamId")) == 1 ? 1 : 0)
                            : metric == "matches" ? 1 : Num(Seat(m, Text(p, "steamId")), metric)), query, D("metric", metric));
                    }
                case "/player/stat-leaderboard":
                    return Board(p => matches.Select(m => Seat(m, Text(p, "steamId"))).Where(s => s != null)
                        .Sum(s => Strings(s, "designations").Count(d => d == query["designation"])), query, D("metric", "designations", "designation", query["designation"]));
                case "/zenrilia/heroes":
                case "/zenrilia/abilities":
                    return Usage(route.EndsWith("abilities") ? "abilities" : "heroes", query["startDate"], query["endDate"]);
                case "/player/balance":
                    if (signed) return D("playerId", steamId, "balance", Player(steamId).ContainsKey("balance") ? Player(steamId)["balance"] : 0, "updatedAt", Iso(DateTime.UtcNow), "freshness", Freshness());
                    break;
                case "/player/recharges":
                    if (signed) return Page(List(Player(steamId), "recharges").OrderByDescending(r => Num(r, "id")), "id", query, 20);
                    break;
            }
            throw new Refusal(404, "NOT_FOUND");
        }

        object BindingRoute(HttpListenerRequest request, string path, string steamId, ref int status)
        {
            if (path == "/v1/account/binding-capabilities")
                return D("enabled", true, "steamId", steamId, "codeType", "miniapp-scan-string");
            if (path == "/v1/account/binding-transactions" && request.HttpMethod == "POST")
            {
                string requestId = Text(ReadJson(request), "requestId");
                if (!Regex.IsMatch(requestId, @"\A[A-Za-z0-9_-]{16,64}\z")) throw new Refusal(400, "INVALID_REQUEST_ID");
                var binding = bindings.Values.FirstOrDefault(b => b.SteamId == steamId && b.RequestId == requestId);
                if (binding == null)
                {
                    binding = new Binding { Id = Random(), SteamId = steamId, RequestId = requestId, Status = "pending", Expires = DateTime.UtcNow.AddSeconds(BindingSeconds) };
                    bindings[binding.Id] = binding;
                    status = 201;
                }
                return Ticket(binding, true);
            }
            var item = Regex.Match(path, @"\A/v1/account/binding-transactions/([A-Za-z0-9_-]{43})(/cancel)?\z");
            Binding found;
            if (!item.Success || !bindings.TryGetValue(item.Groups[1].Value, out found) || found.SteamId != steamId) throw new Refusal(404, "NOT_FOUND");
            if (item.Groups[2].Success && request.HttpMethod == "POST" && StatusOf(found) == "pending") found.Status = "cancelled";
            return Ticket(found, false);
        }

        string StatusOf(Binding binding) { return binding.Status == "pending" && DateTime.UtcNow >= binding.Expires ? "expired" : binding.Status; }

        object Ticket(Binding binding, bool withCode)
        {
            string status = StatusOf(binding);
            var ticket = D("transactionId", binding.Id, "steamId", binding.SteamId, "status", status, "identitySource", "client-asserted-current-steam",
                "serverTime", Iso(DateTime.UtcNow), "expiresAt", Iso(binding.Expires), "pollAfterSeconds", 2);
            if (withCode && status == "pending") ticket["qrPayload"] = "dota66:bind:v1:" + binding.Id + "." + Random();
            return ticket;
        }

        IDictionary<string, object> History(IDictionary<string, object> match, string steamId)
        {
            var seat = Seat(match, steamId);
            int? outcome = Outcome(match, steamId);
            var item = D("reportId", match["reportId"], "matchId", Value(match, "matchId"), "steamId", steamId, "team", Value(seat, "team"),
                "outcome", outcome, "isWinner", outcome == 1, "createdAt", Value(match, "endedAt"), "durationSeconds", Value(match, "durationSeconds"));
            foreach (string key in new[] { "heroes", "kills", "deaths", "assists", "gold", "designations", "eloDelta" })
                if (seat.ContainsKey(key)) item[key] = seat[key];
            return item;
        }

        object Battle(IDictionary<string, object> match, string steamId)
        {
            if (match == null) throw new Refusal(404, "REPORT_NOT_FOUND");
            var copy = new Dictionary<string, object>(match);
            copy["players"] = List(match, "players").Select(p =>
            {
                var player = new Dictionary<string, object>(p);
                if (steamId != null) player["isSelf"] = Text(p, "steamId") == steamId;
                return (object)player;
            }).ToArray();
            copy["freshness"] = Freshness();
            return copy;
        }

        IDictionary<string, object> Match(string id)
        {
            return matches.FirstOrDefault(m => Num(m, "reportId").ToString(CultureInfo.InvariantCulture) == id);
        }

        /// <summary>
        /// One page of a board. Players are numbered by their place in the data (or their own
        /// playerId). The score board pages by beforeScore and beforeId, or by afterRank once its
        /// season is FINAL; the statistic boards (echo set) page with an opaque cursor and give
        /// their totals as digit strings.
        /// </summary>
        object Board(Func<IDictionary<string, object>, long> score, System.Collections.Specialized.NameValueCollection query, Dictionary<string, object> echo)
        {
            var all = players.Values.ToList();
            var rows = all.Select((p, i) => new { Player = p, Id = p.ContainsKey("playerId") ? Num(p, "playerId") : i + 1, Score = score(p) })
                .OrderByDescending(r => r.Score).ThenBy(r => r.Id)
                .Select((r, i) => (IDictionary<string, object>)D("rank", i + 1, "playerId", r.Id, "steamId", Text(r.Player, "steamId"),
                    "dotaId", (long)(ulong.Parse(Text(r.Player, "steamId"), CultureInfo.InvariantCulture) - 76561197960265728UL),
                    "nickname", Text(r.Player, "nickname"), "seasonScore", r.Score, "total", r.Score.ToString(CultureInfo.InvariantCulture))).ToList();
            bool designation = echo != null && echo.ContainsKey("designation");
            var season = designation ? null : seasons.OfType<IDictionary<string, object>>().FirstOrDefault(s => Text(s, "code") == (query["season"] ?? ""))
                ?? seasons.OfType<IDictionary<string, object>>().FirstOrDefault(s => Text(s, "status") == "ONGOING");
            bool final = echo == null && season != null && Text(season, "status") == "FINAL";
            int skip = 0;
            long beforeScore;
            if (echo != null && query["cursor"] != null && !int.TryParse(query["cursor"], NumberStyles.None, CultureInfo.InvariantCulture, out skip)) throw new Refusal(400, "INVALID_CURSOR");
            if (query["afterRank"] != null) skip = int.Parse(query["afterRank"], CultureInfo.InvariantCulture);
            else if (long.TryParse(query["beforeScore"], NumberStyles.Integer, CultureInfo.InvariantCulture, out beforeScore))
            {
                long beforeId = Num(D("id", query["beforeId"]), "id");
                skip = rows.TakeWhile(r => (long)r["seasonScore"] > beforeScore || (long)r["seasonScore"] == beforeScore && (long)r["playerId"] <= beforeId).Count();
            }
            int limit = Limit(query, 50);
            var items = rows.Skip(skip).Take(limit).ToArray();
            bool more = rows.Count > skip + limit;
            object next = !more ? null : echo != null ? (object)(skip + limit).ToString(CultureInfo.InvariantCulture)
                : final ? D("afterRank", skip + limit) : D("beforeScore", items.Last()["seasonScore"], "beforeId", items.Last()["playerId"]);
            var result = D("items", items, "nextCursor", next, "freshness", Freshness());
            if (season != null) result["season"] = season;
            if (echo != null) foreach (var pair in echo) result[pair.Key] = pair.Value;
            return result;
        }

        object Usage(string kind, string startDate, string endDate)
        {
            DateTime start, end;
            if (!DateTime.TryParseExact(startDate ?? "", "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out start)
                || !DateTime.TryParseExact(endDate ?? "", "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out end) || end < start)
                throw new Refusal(400, "INVALID_QUERY");
            var seats = matches.Where(m =>
            {
                DateTime ended;
                return DateTime.TryParse(Text(m, "endedAt"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out ended) && ended.Date >= start && ended.Date <= end;
            }).SelectMany(m => List(m, "players").Select(p => new { Seat = p, Win = Outcome(m, Text(p, "steamId")) })).ToList();
            var items = seats.SelectMany(s => Strings(s.Seat, kind).Distinct().Select(name => new { Name = name, s.Win }))
                .GroupBy(x => x.Name).Select(g =>
                {
                    int valid = g.Count(x => x.Win != null), wins = g.Count(x => x.Win == 1);
                    return (object)D(kind == "heroes" ? "hero" : "ability", g.Key, "appearances", g.Count(), "wins", wins, "valid", valid,
                        "winRate", valid == 0 ? null : (object)((double)wins / valid), "pickRate", (double)g.Count() / seats.Count);
                }).ToArray();
            string now = Iso(DateTime.UtcNow);
            return D("startDate", startDate, "endDate", endDate, "participants", seats.Count, "items", items,
                "sync", D("stale", false, "generation", 1, "lastCompletedAt", now, "sourceReadStartedAt", now, "refreshIntervalMs", 60000));
        }

        object Page(IEnumerable<IDictionary<string, object>> ordered, string key, System.Collections.Specialized.NameValueCollection query, int fallback)
        {
            long before;
            var rows = long.TryParse(query["beforeId"], NumberStyles.None, CultureInfo.InvariantCulture, out before) ? ordered.Where(r => Num(r, key) < before).ToList() : ordered.ToList();
            int limit = Limit(query, fallback);
            var items = rows.Take(limit).ToArray();
            return D("items", items, "nextBeforeId", rows.Count > limit ? items.Last()[key] : null, "freshness", Freshness());
        }

        static int Limit(System.Collections.Specialized.NameValueCollection query, int fallback)
        {
            int limit;
            if (query["limit"] == null) return fallback;
            if (!int.TryParse(query["limit"], NumberStyles.None, CultureInfo.InvariantCulture, out limit) || limit < 1 || limit > 200) throw new Refusal(400, "INVALID_QUERY");
            return limit;
        }

        IDictionary<string, object> Player(string steamId)
        {
            IDictionary<string, object> player;
            return players.TryGetValue(steamId ?? "", out player) ? player : new Dictionary<string, object>();
        }

        static IDictionary<string, object> Seat(IDictionary<string, object> match, string steamId)
        {
            return List(match, "players").FirstOrDefault(p => Text(p, "steamId") == steamId);
        }

        /// <summary>1 when the player's team is the winner, 0 when the other team won, null while the match has no winner.</summary>
        static int? Outcome(IDictionary<string, object> match, string steamId)
        {
            var seat = Seat(match, steamId);
            if (seat == null || Value(match, "winner") == null) return null;
            return Num(match, "winner") == Num(seat, "team") ? 1 : 0;
        }

        static object Freshness() { string now = Iso(DateTime.UtcNow); return D("lastSyncedAt", now, "queriedAt", now, "source", "query"); }
        static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        static string Iso(DateTime value) { return value.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture); }
        static object Value(IDictionary<string, object> data, string key) { object value; return data != null && data.TryGetValue(key, out value) ? value : null; }
        static long Num(IDictionary<string, object> data, string key) { long n; return long.TryParse(Text(data, key), NumberStyles.Integer, CultureInfo.InvariantCulture, out n) ? n : 0; }
        static IEnumerable<string> Strings(IDictionary<string, object> data, string key) { return (Value(data, key) as object[] ?? new object[0]).Select(v => Convert.ToString(v, CultureInfo.InvariantCulture)); }
        static List<IDictionary<string, object>> List(IDictionary<string, object> data, string key) { return (Value(data, key) as object[] ?? new object[0]).OfType<IDictionary<string, object>>().ToList(); }
        static Dictionary<string, object> D(params object[] values) { var result = new Dictionary<string, object>(); for (int i = 0; i < values.Length; i += 2) result[(string)values[i]] = values[i + 1]; return result; }
        static string Base64(byte[] value) { return Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }
        static byte[] Unbase64(string value) { string s = value.Replace('-', '+').Replace('_', '/'); return Convert.FromBase64String(s + new string('=', (4 - s.Length % 4) % 4)); }
        static string Hash(string value) { using (var sha = SHA256.Create()) return Base64(sha.ComputeHash(Encoding.UTF8.GetBytes(value))); }
        static string Thumbprint(IDictionary<string, object> jwk) { return Hash("{\"e\":\"" + Text(jwk, "e") + "\",\"kty\":\"RSA\",\"n\":\"" + Text(jwk, "n") + "\"}"); }
        static string Random() { var bytes = new byte[32]; using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes); return Base64(bytes); }
    }
}

/*
 * Exercises WorkspaceDeviceQuery and its helpers against a StatsQueryServer loaded with two
 * players and 25 matches, and against a SteamOpenIdServer for browser sign-in. Device-mode queries
 * carry a ready LauncherSteamAccount and use access and refresh tokens, while web-mode queries
 * carry no account and are expected to reach only the server's public routes. The binding test
 * watches ElectronBindingFlow snapshots through a blocking queue, and the parsing tests check
 * ElectronBindingTicket and SteamBrowserIdentity with no server involved. Each test gets its own
 * server and temporary folder, both released in Dispose.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using SelreRa.Stubs;
using Xunit;

namespace SelreRa.Tests
{
    public class RecordsTests : IDisposable
    {
        /// <summary>
        /// Self is the signed-in player; Other is the opponent in every match and the id swapped
        /// into the tampered OpenID answer.
        /// </summary>
        const string Self = "76561198000000001", Other = "76561198000000002";
        readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        readonly StatsQueryServer server = new StatsQueryServer();

        public RecordsTests()
        {
            // 25 matches of the player against one opponent; the odd ones are won.
            string matches = string.Join(",", Enumerable.Range(1, 25).Select(i => "{reportId:" + i + ",endedAt:'2026-12-01T10:00:00Z',durationSeconds:1800,winner:" + (i % 2 == 1 ? 2 : 3)
                + ",players:[{steamId:'" + Self + "',team:2,heroes:['npc_dota_hero_axe']},{steamId:'" + Other + "',team:3,heroes:['npc_dota_hero_lina']}]}"));
            // Self has seasonScore 1200 and balance 30, Other has seasonScore 900 and no balance;
            // matches are the 25 built above with reportIds 1 to 25.
            server.Load("{players:[{steamId:'" + Self + "',nickname:'Self',seasonScore:1200,balance:30},{steamId:'" + Other + "',nickname:'Other',seasonScore:900}],matches:[" + matches + "]}");
            server.Start();
        }

        public void Dispose()
        {
            server.Dispose();
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }

        /// <summary>
        /// web chooses the browser session: no account and true as the last argument; otherwise a
        /// ready account for Self with a session key. The server address and folder are passed in
        /// both cases.
        /// </summary>
        WorkspaceDeviceQuery Query(bool web = false)
        {
            var account = web ? null : new LauncherSteamAccount { State = "ready", AccountId = 39734273, SteamId = Self, SessionKey = "session" };
            return new WorkspaceDeviceQuery(account, () => "", CancellationToken.None, server.BaseAddress.AbsoluteUri, false, () => true, folder, web);
        }

        [Fact]
        public async Task DeviceSignsInAndReadsHistoryPageAndItsNextPage()
        {
            using (var query = Query())
            {
                await query.ConnectAsync();
                // The first page holds 20 items, reportIds 25 down to 6; its nextBeforeId fed back
                // as beforeId returns 5 down to 1, and the second page's nextBeforeId is null.
                var first = await query.GetAsync("/v1/player/history?limit=20", CancellationToken.None);
                var next = await query.GetAsync("/v1/player/history?limit=20&beforeId=" + first["nextBeforeId"], CancellationToken.None);
                Assert.Equal(Enumerable.Range(1, 25).Reverse(), ((object[])first["items"]).Concat((object[])next["items"]).Select(item => (int)((IDictionary<string, object>)item)["reportId"]));
                Assert.Null(next["nextBeforeId"]);
                Assert.True(query.Connected);
            }
        }

        [Fact]
        public async Task RefusedAccessTokenIsRenewedOnceWithTheRefreshToken()
        {
            using (var query = Query())
            {
                await query.ConnectAsync();
                // Revoking tokens makes the next data request be refused; the query renews through
                // the refresh route once and retries, while the device challenge count stays at
                // one.
                server.RevokeAccessTokens();
                var rate = await query.GetAsync("/v1/player/win-rate", CancellationToken.None);
                // Odd reportIds are wins for Self's team: 1 to 25 has 13 odd and 12 even numbers.
                Assert.Equal(new object[] { 25, 13, 12 }, new[] { rate["matches"], rate["wins"], rate["losses"] });
                Assert.Equal(1, server.Requests.Count(r => r.StartsWith("POST /v1/auth/device/refresh")));
                Assert.Equal(1, server.Requests.Count(r => r.StartsWith("POST /v1/auth/device/challenge")));
                // A token refused again after its renewal is not renewed a second time.
                server.RefuseData = true;
                // RefuseData makes data routes refuse even the renewed token; the query renews
                // once more, so the refresh count becomes 2, and then surfaces the 401 instead of
                // renewing again.
                Assert.Equal(401, (await Assert.ThrowsAsync<WorkspaceQueryException>(() => query.GetAsync("/v1/player/win-rate", CancellationToken.None))).Status);
                Assert.Equal(2, server.Requests.Count(r => r.StartsWith("POST /v1/auth/device/refresh")));
            }
        }

        [Fact]
        public async Task BrowserSessionReadsOnlyPublicRoutes()
        {
            using (var query = Query(web: true))
            {
                // With no account there is no sign-in, so the Steam id and time are recorded
                // directly.
                query.RememberWebIdentity(Self, DateTime.UtcNow);
                var page = await query.GetAsync("/v1/player/history?limit=20", CancellationToken.None);
                var battle = await query.GetAsync("/v1/player/history/25/battle", CancellationToken.None);
                // Balance is refused with status 501, and the last check confirms every request
                // the server recorded was a GET under /v1/public/.
                var refused = await Assert.ThrowsAsync<WorkspaceQueryException>(() => query.GetAsync("/v1/player/balance", CancellationToken.None));
                Assert.Equal(20, ((object[])page["items"]).Length);
                // Battle 25 lists Self first, flagged isSelf, then Other, flagged false.
                Assert.Equal(new object[] { true, false }, ((object[])battle["players"]).Select(p => ((IDictionary<string, object>)p)["isSelf"]));
                Assert.Equal(501, refused.Status);
                Assert.All(server.Requests, r => Assert.StartsWith("GET /v1/public/", r));
            }
        }

        [Fact]
        public async Task BindingFlowShowsQrThenEndsBoundOrExpired()
        {
            using (var query = Query())
            {
                // Receives every snapshot the flow reports; Until drains it in order, discarding
                // states other than the one awaited.
                var seen = new BlockingCollection<ElectronBindingSnapshot>();
                using (var flow = new ElectronBindingFlow(query, seen.Add))
                {
                    // StartAsync keeps running while the test reacts to snapshots and is awaited
                    // only after a final state has been seen.
                    Task run = flow.StartAsync();
                    var ready = await Until(seen, ElectronBindingState.Ready);
                    // The QR image must begin with the four-byte PNG file header.
                    Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, ready.QrPng.Take(4));
                    // Marking Self bound on the server is what lets the flow reach Bound.
                    server.MarkBound(Self);
                    await Until(seen, ElectronBindingState.Bound);
                    await run;
                    // A three-second binding lifetime makes the second attempt go from Ready to
                    // Expired without being bound.
                    server.BindingSeconds = 3;
                    run = flow.StartAsync();
                    await Until(seen, ElectronBindingState.Ready);
                    await Until(seen, ElectronBindingState.Expired);
                    await run;
                }
            }
        }

        /// <summary>
        /// Waits on a pool thread for the first snapshot in the wanted state, throwing a
        /// TimeoutException named after that state when none arrives within 20 seconds; snapshots
        /// taken before it are consumed and unavailable to later calls.
        /// </summary>
        static Task<ElectronBindingSnapshot> Until(BlockingCollection<ElectronBindingSnapshot> seen, ElectronBindingState state)
        {
            return Task.Run(() =>
            {
                ElectronBindingSnapshot snapshot;
                while (seen.TryTake(out snapshot, 20000)) if (snapshot.State == state) return snapshot;
                throw new TimeoutException(state.ToString());
            });
        }

        [Fact]
        public async Task BrowserSignInAtTheProviderStandInTakesItsSignedReturnRefusesAChangedIdAndReadsHistory()
        {
            using (var provider = new SteamOpenIdServer { SteamId = Self })
            using (var query = Query(web: true))
            {
                provider.Start();
                // Points the sign-in at the local provider's login address; finally clears the
                // variable again.
                Environment.SetEnvironmentVariable("SELRERA_STEAM_OPENID_URL", provider.Login);
                try
                {
                    Task<int[]> browser = null;
                    // LoginInBrowserAsync hands the sign-in URI to this callback, which plays the
                    // browser on another thread and keeps its task in browser so its status codes
                    // can be awaited after sign-in completes.
                    await query.LoginInBrowserAsync(uri => browser = Task.Run(() =>
                    {
                        // The browser follows the provider's page back to the launcher, first with the claimed id changed after signing.
                        var login = (HttpWebRequest)WebRequest.Create(uri);
                        // Redirects stay off so the provider's Location header, the return to the
                        // launcher's callback, can be read.
                        login.AllowAutoRedirect = false;
                        string back;
                        using (var response = login.GetResponse()) back = response.Headers["Location"];
                        var answer = SteamBrowserIdentity.Parse(new Uri(back).Query);
                        var changed = new Dictionary<string, string>(answer);
                        // Both identity fields get Other's id while every other field stays as
                        // signed, so the launcher must reject the answer.
                        changed["openid.identity"] = changed["openid.claimed_id"] = "https://steamcommunity.com/openid/id/" + Other;
                        string callback = back.Substring(0, back.IndexOf('?'));
                        // Tampered answer first, then the original: the expected codes are 403
                        // then 200, and the accepted answer signs in Self, which the history check
                        // below relies on.
                        return new[] { Visit(callback, changed), Visit(callback, answer) };
                    }), CancellationToken.None);
                    Assert.Equal(new[] { 403, 200 }, await browser);
                    var page = await query.GetAsync("/v1/player/history?limit=20", CancellationToken.None);
                    Assert.All((object[])page["items"], item => Assert.Equal(Self, ((IDictionary<string, object>)item)["steamId"]));
                }
                finally { Environment.SetEnvironmentVariable("SELRERA_STEAM_OPENID_URL", null); }
            }
        }

        [Fact]
        public void QueryCatalogNamesDemoHeroesItemsAndHonorsFromItsResources()
        {
            // Honor names are looked up by a key such as MVP, while the honor description uses a
            // lowercase hyphenated key such as damage-king.
            Assert.Equal(new[] { "Lina", "Black King Bar", "MVP", "Damage King" }, new[] { QueryGameCatalog.Name("heroes", "npc_dota_hero_lina"),
                QueryGameCatalog.Name("items", "item_black_king_bar"), QueryGameCatalog.Name("honors", "MVP"), QueryGameCatalog.HonorDescription("damage-king") });
        }

        [Fact]
        public void BindingTicketRefusesForeignQrPayloadLongLifetimeAndCodeInStatusReply()
        {
            // Two 43-character ids; a payload names this transaction's id first, then a dot and
            // another id, and expiresAt is serverTime plus the given seconds.
            string id = new string('A', 43), other = new string('B', 43), now = DateTime.UtcNow.ToString("o");
            Func<string, int, IDictionary<string, object>> reply = (payload, seconds) => new Dictionary<string, object> { { "transactionId", id }, { "steamId", Self }, { "status", "pending" },
                { "identitySource", "client-asserted-current-steam" }, { "serverTime", now }, { "expiresAt", DateTime.Parse(now).ToUniversalTime().AddSeconds(seconds).ToString("o") }, { "pollAfterSeconds", 2 }, { "qrPayload", payload } };
            // Accepted: own id first with a 90-second lifetime. Refused in turn: the ids swapped,
            // a 121-second lifetime, and false as the last argument with otherwise valid data.
            Assert.Equal(id, ElectronBindingTicket.Parse(reply("dota66:bind:v1:" + id + "." + other, 90), Self, true).Id);
            Assert.Throws<InvalidDataException>(() => ElectronBindingTicket.Parse(reply("dota66:bind:v1:" + other + "." + id, 90), Self, true));
            Assert.Throws<InvalidDataException>(() => ElectronBindingTicket.Parse(reply("dota66:bind:v1:" + id + "." + other, 121), Self, true));
            Assert.Throws<InvalidDataException>(() => ElectronBindingTicket.Parse(reply("dota66:bind:v1:" + id + "." + other, 90), Self, false));
        }

        [Fact]
        public void SteamAnswerWithForeignReturnOrStaleNonceIsRefused()
        {
            // Callback ending in a 43-character path segment; nonce times below are offsets from
            // started.
            string callback = "http://127.0.0.1:5000/steam/" + new string('x', 43);
            DateTime started = DateTime.UtcNow;
            // A nonce 90 seconds before the start is accepted and yields Self; a return_to with
            // one extra character, or a nonce 150 seconds before the start, is refused.
            Assert.Equal(Self, SteamBrowserIdentity.Validate(Answer(callback, started.AddSeconds(-90)), callback, started));
            Assert.Throws<InvalidDataException>(() => SteamBrowserIdentity.Validate(Answer(callback + "x", started), callback, started));
            Assert.Throws<InvalidDataException>(() => SteamBrowserIdentity.Validate(Answer(callback, started.AddSeconds(-150)), callback, started));
        }

        /// <summary>A positive OpenID answer for Self to returnTo, its nonce stamped at signed.</summary>
        static Dictionary<string, string> Answer(string returnTo, DateTime signed)
        {
            // The nonce is the UTC time to the second in the form yyyy-MM-ddTHH:mm:ssZ followed by
            // the suffix n1, and openid.signed lists the fields present here.
            return new Dictionary<string, string>
            {
                { "openid.ns", "http://specs.openid.net/auth/2.0" }, { "openid.mode", "id_res" }, { "openid.op_endpoint", SteamBrowserIdentity.Provider },
                { "openid.claimed_id", "https://steamcommunity.com/openid/id/" + Self }, { "openid.identity", "https://steamcommunity.com/openid/id/" + Self },
                { "openid.return_to", returnTo }, { "openid.response_nonce", signed.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'") + "n1" }, { "openid.assoc_handle", "1" },
                { "openid.signed", "signed,op_endpoint,claimed_id,identity,return_to,response_nonce,assoc_handle" }, { "openid.sig", "s" },
            };
        }

        /// <summary>
        /// Sends the fields as a query to callback and returns the HTTP status; error statuses
        /// arrive as a WebException carrying the response, which is unwrapped so a 403 is returned
        /// rather than thrown, and failures without a response still throw. KeepAlive is off so
        /// each visit opens its own connection.
        /// </summary>
        static int Visit(string callback, IDictionary<string, string> fields)
        {
            var request = (HttpWebRequest)WebRequest.Create(callback + "?" + SteamBrowserIdentity.Form(fields));
            request.KeepAlive = false;
            try { using (var response = (HttpWebResponse)request.GetResponse()) return (int)response.StatusCode; }
            catch (WebException failure) when (failure.Response != null) { using (var response = (HttpWebResponse)failure.Response) return (int)response.StatusCode; }
        }
    }
}

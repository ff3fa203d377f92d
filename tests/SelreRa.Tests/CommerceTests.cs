/*
 * Exercises the native commerce client over HTTP against a server started in the constructor and
 * disposed after each test. The client's account callback returns one ready account with a fixed
 * session key. Two servers defined here stand between the client and that server, or in its place:
 * one alters the request body on the way and one answers in a non-UTF-8 encoding. A theory pins
 * the commerce hash helper to fixed digests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SelreRa.Stubs;
using Xunit;

namespace SelreRa.Tests
{
    public class CommerceTests : IDisposable
    {
        /// <summary>
        /// The steam id is derived from account 42 so it agrees with AccountId; every client here
        /// built on Player reports this one session.
        /// </summary>
        static readonly LauncherSteamAccount Player = new LauncherSteamAccount { State = "ready", AccountId = 42, SteamId = LauncherSteamAccount.SteamIdFromAccount(42), SessionKey = "session-42" };
        /// <summary>
        /// The second dictionary gives the "/recharge" path a single item, "shell-60" priced 600,
        /// which is the product the order tests request.
        /// </summary>
        readonly CommerceServer server = new CommerceServer(
            new Dictionary<string, object>(),
            new Dictionary<string, object> { { "/recharge", new Dictionary<string, object> { { "items", new object[] { new Dictionary<string, object> { { "id", "shell-60" }, { "price", 600 } } } } } } });
        readonly NativeCommerceClient client;

        public CommerceTests()
        {
            server.Start();
            client = new NativeCommerceClient(() => Task.FromResult(Player), CancellationToken.None, server.BaseAddress);
        }
        public void Dispose() { server.Dispose(); }

        [Fact]
        public async Task ResultIsRefusedWhenTheSessionChangesMidCall()
        {
            int calls = 0;
            // The test relies on Post reading the account at least twice: the first read returns
            // Player and later reads return the same account and steam id with session key
            // "session-43", so Post must throw InvalidOperationException instead of returning a
            // result.
            var changing = new NativeCommerceClient(() => Task.FromResult(++calls == 1 ? Player : new LauncherSteamAccount { State = "ready", AccountId = 42, SteamId = Player.SteamId, SessionKey = "session-43" }), CancellationToken.None, server.BaseAddress);
            await Assert.ThrowsAsync<InvalidOperationException>(() => changing.Post("/info"));
        }

        [Fact]
        public void UnknownPaymentChannelIsRefused()
        {
            // An unrecognised channel name throws ArgumentException, while "alipay" is accepted in
            // the next test.
            Assert.Throws<ArgumentException>(() => client.OrderImage("paypal", "WX00000001"));
        }

        [Fact]
        public void OrderImageAddressIsOnlyTheClientsOwn()
        {
            // IsOrderImage accepts an address the client built itself but rejects one with the
            // same path and query on another host.
            Assert.True(client.IsOrderImage(client.OrderImage("alipay", "ALI00000001")));
            Assert.False(client.IsOrderImage(new Uri("https://launcher-platform.example/api/client/orders/image?type=alipay&orderId=ALI00000001")));
        }

        [Fact]
        public async Task OrderCarriesBothQrCodesAndStaysUnpaid()
        {
            // The reply's "orders" object holds one entry per channel, so both the alipay and the
            // wechat entries are read from this single order.
            var orders = CommerceData.Object(await client.Post("/orders", new Dictionary<string, object> { { "productId", "shell-60" } }), "orders");
            Assert.NotEmpty(CommerceData.Text(CommerceData.Object(orders, "alipay"), "qrCode"));
            var id = CommerceData.Text(CommerceData.Object(orders, "wechat"), "orderId");
            // Status is polled with the wechat order id; a newly created order must still report
            // "PADDING", the unpaid status here.
            Assert.Equal("PADDING", CommerceData.Text(await client.OrderStatus(id, 2000), "status"));
        }

        // Changes the body on its way to the stand-in and keeps the client's dota-signature header.
        sealed class TamperingRelay : LoopbackServer
        {
            public Uri Target;
            protected override void Handle(HttpListenerContext context)
            {
                // Only AbsolutePath is kept, so the forwarded request drops any query string and
                // goes to the same path on Target.
                var request = (HttpWebRequest)WebRequest.Create(new Uri(Target, context.Request.Url.AbsolutePath));
                // A null Proxy sends the forwarded request straight to the target address.
                request.Method = "POST"; request.Proxy = null;
                request.Headers["dota-signature"] = context.Request.Headers["dota-signature"];
                // Changing one letter of "zenrilia" leaves the copied signature header unchanged,
                // so it no longer matches the body the server receives.
                var body = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(ReadBody(context.Request)).Replace("zenrilia", "zenriliA"));
                using (var stream = request.GetRequestStream()) stream.Write(body, 0, body.Length);
                HttpWebResponse response;
                // A non-success status throws WebException, whose Response still carries the
                // status and body, so the server's refusal is passed back as it came.
                try { response = (HttpWebResponse)request.GetResponse(); } catch (WebException ex) { response = (HttpWebResponse)ex.Response; }
                // Relays the target's status code and body text to the client unchanged.
                using (response) using (var reader = new StreamReader(response.GetResponseStream())) Reply(context, (int)response.StatusCode, reader.ReadToEnd());
            }
        }

        [Fact]
        public async Task WrongSignatureIsRefusedWithTheServerMessage()
        {
            using (var relay = new TamperingRelay { Target = server.BaseAddress })
            {
                relay.Start();
                var tampered = new NativeCommerceClient(() => Task.FromResult(Player), CancellationToken.None, relay.BaseAddress);
                var error = await Assert.ThrowsAsync<NativeCommerceException>(() => tampered.Post("/info"));
                // The expected message joins the server's text with the HTTP status in
                // parentheses.
                Assert.Equal("签名校验失败 (HTTP 401)", error.Message);
            }
        }

        // Answers in GBK rather than UTF-8, after taking the request as a server that applied it would.
        sealed class GbkServer : LoopbackServer
        {
            protected override void Handle(HttpListenerContext context)
            {
                ReadBody(context.Request);
                var body = Encoding.ASCII.GetBytes("{\"msg\":\"??\"}");
                // Bytes 8 and 9 are the two '?' inside the msg value's quotes; the replacements do
                // not form a valid UTF-8 sequence.
                body[8] = 0xD6; body[9] = 0xD0;
                Reply(context, 200, body);
            }
        }

        [Fact]
        public async Task AnOrderWhoseReplyCannotBeReadIsReportedUnconfirmed()
        {
            using (var gbk = new GbkServer())
            {
                gbk.Start();
                var orders = new NativeCommerceClient(() => Task.FromResult(Player), CancellationToken.None, gbk.BaseAddress);
                var error = await Assert.ThrowsAsync<NativeCommerceException>(() => orders.Post("/orders", new Dictionary<string, object> { { "productId", "shell-60" } }));
                // The order's reply cannot be read, so the client cannot tell whether the order
                // was created, and the exception must carry OutcomeUnknown.
                Assert.True(error.OutcomeUnknown);
            }
        }

        /// <summary>
        /// Each expected value is 128 hex characters, a 512-bit digest of the input's ASCII bytes.
        /// </summary>
        [Theory]
        [InlineData("", "a69f73cca23a9ac5c8b567dc185a756e97c982164fe25859e0d1dcc1475c80a615b2123af1f5f94c11e3e9402c3ac558f500199d95b6d3e301758586281dcd26")]
        [InlineData("abc", "b751850b1a57168a5693cd924b6b096e08f621827444f70d884f5d0240d2712e10e116e9192af3c91a7ec57647e3934057340b4cf408d5a56592f8274eec53f0")]
        [InlineData("71", "070faf98d2a8fddf8ed886408744dc06456096c2e045f26f3c7b010530e6bbb3db535a54d636856f4e0e1e982461cb9a7e8e57ff8895cff1619af9f0e486e28c")]
        [InlineData("144", "446cd4d7ba19510dcc776b21045bc68d424b5b840e14685e149bb238b5f473c0356b69e04f0f5785eefce20ff09e678b080d8aac64568c5edf001cd32b2ed7a8")]
        public void CommerceHashIsSha3_512(string input, string expected)
        {
            // "71" and "144" stand for that many 'a's: the padding bytes meeting in one byte, and two full blocks.
            int count;
            // TryParse fails for "" and "abc", so those hash as written, while "71" and "144"
            // become 71 and 144 bytes of 'a'.
            var text = int.TryParse(input, out count) ? new string('a', count) : input;
            Assert.Equal(expected, CommerceHash.Hex(Encoding.ASCII.GetBytes(text)));
        }
    }
}

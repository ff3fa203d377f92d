/*
 * Stand-in for the commerce (store) server that NativeCommerceClient talks to, on 127.0.0.1 only.
 * It is not a billing service: it serves the account and catalog it is given (from the command line,
 * the JSON file named by the environment variable SELRERA_COMMERCE_DATA: {"account": <the /info
 * reply>, "catalog": {<read path>: <its reply>}}), creates orders with a WeChat and an Alipay QR code
 * for the products in its catalog only (a row's id, productId or levelProductId), with the row's
 * price left to pay (it applies no voucher) and a recharge row's coins, and reports every order
 * unpaid: nothing marks one paid. Paths the client signs must carry a dota-signature header equal to
 * the SHA3-512 of the exact body; a wrong one is refused with a message.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Org.BouncyCastle.Crypto.Digests;
using QRCoder;

namespace SelreRa.Stubs
{
    public sealed class CommerceServer : LoopbackServer
    {
        static readonly string[] Unsigned = { "/recharge", "/product", "/orders", "/voucher/redeem", "/first-purchase-gift/status", "/first-purchase-gift/orders", "/first-purchase-gift/claim" };
        static readonly string[] Reads = { "/recharge", "/product", "/battle-pass/seasons", "/battle-pass/daily-tasks", "/first-purchase-gift/status" };
        readonly IDictionary<string, object> account;
        readonly IDictionary<string, object> catalog;
        // Order id of either rail -> the purchase it belongs to.
        readonly ConcurrentDictionary<string, Order> orders = new ConcurrentDictionary<string, Order>();
        int next;

        sealed class Order { public string SteamId, Wechat, Alipay; }

        public CommerceServer()
        {
            string file = Environment.GetEnvironmentVariable("SELRERA_COMMERCE_DATA");
            var data = string.IsNullOrEmpty(file) ? null : (IDictionary<string, object>)Json.DeserializeObject(File.ReadAllText(file));
            account = Object(data, "account"); catalog = Object(data, "catalog");
        }

        /// <summary>account is the /info reply; catalog maps a read path ("/recharge", "/product",
        /// "/battle-pass/seasons", "/battle-pass", …) to its reply.</summary>
        public CommerceServer(IDictionary<string, object> account, IDictionary<string, object> catalog)
        {
            this.account = account;
            this.catalog = catalog;
        }

        protected override void Handle(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath;
            if (path.StartsWith("/api/client/", StringComparison.Ordinal)) path = path.Substring("/api/client".Length);
            if (context.Request.HttpMethod == "GET" && path == "/orders/image") { Image(context); return; }
            if (context.Request.HttpMethod != "POST") { Refuse(context, 405, "POST only"); return; }
            byte[] body = ReadBody(context.Request);
            if (!Unsigned.Contains(path) && context.Request.Headers["dota-signature"] != Sha3(body)) { Refuse(context, 401, "签名校验失败"); return; }
            var request = Json.Deserialize<Dictionary<string, object>>(System.Text.Encoding.UTF8.GetString(body));
            string steamId = Text(request, "steam-id");
            if (steamId.Length == 0) { Refuse(context, 400, "缺少 steam-id"); return; }
            if (path == "/info") { Reply(context, 200, new Dictionary<string, object> { { "data", account } }); return; }
            if (Reads.Contains(path)) { Reply(context, 200, new Dictionary<string, object> { { "data", Catalog(path) } }); return; }
            if (path == "/battle-pass")
            {
                // The reply names the season asked for; the client rejects one for another season.
                var pass = new Dictionary<string, object>(Catalog(path)) { ["season"] = Text(request, "season") };
                Reply(context, 200, new Dictionary<string, object> { { "data", pass } });
                return;
            }
            if (path == "/orders") { Create(context, steamId, Text(request, "productId") + Text(request, "rechargeId"), false); return; }
            if (path == "/first-purchase-gift/orders") { Create(context, steamId, "first-purchase-gift", true); return; }
            if (path == "/orders/status")
            {
                Order order;
                if (!orders.TryGetValue(Text(request, "orderId"), out order) || order.SteamId != steamId) { Refuse(context, 404, "订单不存在"); return; }
                Reply(context, 200, new Dictionary<string, object> { { "data", new Dictionary<string, object> { { "status", "PADDING" }, { "message", "等待支付" } } } });
                return;
            }
            // Vouchers, daily coins and pass rewards: the stand-in keeps no ledger to grant them from.
            Refuse(context, 409, "暂无可领取或兑换的内容");
        }

        // A gift order carries its QR codes as base64 PNG images; other orders carry the payment links.
        void Create(HttpListenerContext context, string steamId, string productId, bool gift)
        {
            if (productId.Length == 0) { Refuse(context, 400, "缺少 productId"); return; }
            if (!gift && Row(productId) == null) { Refuse(context, 404, "商品不存在"); return; }
            int n = Interlocked.Increment(ref next);
            var order = new Order { SteamId = steamId, Wechat = "WX" + n.ToString("D8"), Alipay = "ALI" + n.ToString("D8") };
            orders[order.Wechat] = order; orders[order.Alipay] = order;
            var row = gift ? null : Row(productId);
            // The stand-in applies no voucher: the whole price remains to be paid.
            decimal price = gift ? Cents(Catalog("/first-purchase-gift/status"), "priceCents") : new[] { "price", "rmbPrice", "priceCents" }.Select(key => Cents(row, key)).FirstOrDefault(cents => cents > 0);
            var data = new Dictionary<string, object> {
                { "productId", productId }, { "priceCents", price }, { "remainingAmountCents", price }, { "voucherUsedAmountCents", 0 },
                { "expiresAt", DateTime.UtcNow.AddMinutes(15).ToString("o") },
                { "orders", new Dictionary<string, object> {
                    { "wechat", new Dictionary<string, object> { { "orderId", order.Wechat }, { "qrCode", Code("wechat", order.Wechat, gift) } } },
                    { "alipay", new Dictionary<string, object> { { "orderId", order.Alipay }, { "qrCode", Code("alipay", order.Alipay, gift) } } } } } };
            if (Text(row, "shellCoinNumber").Length > 0) data["recharge"] = new Dictionary<string, object> { { "shellCoinNumber", row["shellCoinNumber"] } };
            Reply(context, 200, new Dictionary<string, object> { { "data", data } });
        }

        // The catalog row whose id, productId or levelProductId matches; null when the catalog has none.
        IDictionary<string, object> Row(string productId)
        {
            return catalog.Values.OfType<IDictionary<string, object>>().SelectMany(c => c.Values.OfType<object[]>()).SelectMany(rows => rows)
                .OfType<IDictionary<string, object>>().FirstOrDefault(r => new[] { "id", "productId", "levelProductId" }.Any(key => Text(r, key) == productId));
        }

        static decimal Cents(IDictionary<string, object> row, string key)
        {
            decimal cents;
            return decimal.TryParse(Text(row, key), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out cents) ? cents : 0;
        }

        static string Code(string type, string id, bool gift)
        {
            string link = type == "wechat" ? "weixin://wxpay/bizpayurl?pr=" + id : "https://qr.alipay.com/" + id;
            return gift ? Convert.ToBase64String(Png(link)) : link;
        }

        static byte[] Png(string text)
        {
            using (var generator = new QRCodeGenerator())
            using (var data = generator.CreateQrCode(text, QRCodeGenerator.ECCLevel.M))
                return new PngByteQRCode(data).GetGraphic(8);
        }

        void Image(HttpListenerContext context)
        {
            Order order;
            string type = context.Request.QueryString["type"], id = context.Request.QueryString["orderId"] ?? "";
            if (!orders.TryGetValue(id, out order) || (type == "wechat" ? order.Wechat : type == "alipay" ? order.Alipay : null) != id) { Refuse(context, 404, "订单不存在"); return; }
            Reply(context, 200, Png(Code(type, id, false)), "image/png");
        }

        IDictionary<string, object> Catalog(string path) { return Object(catalog, path); }

        // A JSON object's field that is itself an object; an empty one when missing.
        static IDictionary<string, object> Object(IDictionary<string, object> data, string key)
        {
            object value;
            return data != null && data.TryGetValue(key, out value) && value is IDictionary<string, object> ? (IDictionary<string, object>)value : new Dictionary<string, object>();
        }

        static void Refuse(HttpListenerContext context, int status, string message)
        {
            Reply(context, status, new Dictionary<string, object> { { "message", message } });
        }

        static string Sha3(byte[] body)
        {
            var digest = new Sha3Digest(512);
            digest.BlockUpdate(body, 0, body.Length);
            var hash = new byte[64];
            digest.DoFinal(hash, 0);
            return string.Concat(hash.Select(b => b.ToString("x2")));
        }
    }
}

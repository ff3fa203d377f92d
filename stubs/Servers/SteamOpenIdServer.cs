/*
 * Stand-in for Steam's OpenID 2.0 sign-in (SteamBrowserIdentity), on 127.0.0.1 only, at
 * /openid/login. Its login page (GET, openid.mode=checkid_setup) sends the browser back to
 * openid.return_to with a positive id_res assertion for the Steam ID it is given (SteamId, from
 * the environment variable SELRERA_OPENID_STEAMID when started by hand), signed with HMAC-SHA256
 * under a key made at start-up. check_authentication (POST) answers is_valid:true only for an
 * assertion whose signed fields it signed unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace SelreRa.Stubs
{
    public sealed class SteamOpenIdServer : LoopbackServer
    {
        const string Namespace = "http://specs.openid.net/auth/2.0";
        readonly byte[] key = new byte[32];
        public string SteamId = Environment.GetEnvironmentVariable("SELRERA_OPENID_STEAMID");

        public SteamOpenIdServer() { using (var random = RandomNumberGenerator.Create()) random.GetBytes(key); }

        /// <summary>The provider's address, which the launcher's SELRERA_STEAM_OPENID_URL names.</summary>
        public string Login { get { return BaseAddress.AbsoluteUri + "openid/login"; } }

        protected override void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            if (request.Url.AbsolutePath != "/openid/login") { Reply(context, 404, "not found", "text/plain"); return; }
            var fields = Fields(request.HttpMethod == "POST" ? Encoding.UTF8.GetString(ReadBody(request)) : request.Url.Query.TrimStart('?'));
            string mode = Field(fields, "mode"), returnTo = Field(fields, "return_to");
            if (request.HttpMethod == "POST" && mode == "check_authentication")
            {
                Reply(context, 200, "ns:" + Namespace + "\nis_valid:" + (Field(fields, "sig").Length > 0 && Field(fields, "sig") == Sign(fields) ? "true" : "false") + "\n", "text/plain; charset=utf-8");
                return;
            }
            Uri back;
            if (request.HttpMethod != "GET" || mode != "checkid_setup" || Field(fields, "ns") != Namespace
                || !Uri.TryCreate(returnTo, UriKind.Absolute, out back) || !returnTo.StartsWith(Field(fields, "realm"), StringComparison.Ordinal))
            { Reply(context, 400, "invalid OpenID request", "text/plain"); return; }
            ulong id;
            if (!ulong.TryParse(SteamId, out id)) { Reply(context, 400, "no Steam ID to sign in (SELRERA_OPENID_STEAMID)", "text/plain"); return; }
            string identity = "https://steamcommunity.com/openid/id/" + id;
            var answer = new Dictionary<string, string>
            {
                { "openid.ns", Namespace }, { "openid.mode", "id_res" }, { "openid.op_endpoint", Login }, { "openid.claimed_id", identity }, { "openid.identity", identity },
                { "openid.return_to", returnTo }, { "openid.response_nonce", DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'") + Guid.NewGuid().ToString("N") },
                { "openid.assoc_handle", "stand-in" }, { "openid.signed", "signed,op_endpoint,claimed_id,identity,return_to,response_nonce,assoc_handle" },
            };
            answer["openid.sig"] = Sign(answer);
            context.Response.Redirect(returnTo + (back.Query.Length > 0 ? "&" : "?") + string.Join("&", answer.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value))));
            context.Response.Close();
        }

        /// <summary>HMAC-SHA256 over the key-value form ("name:value\n") of the fields openid.signed lists, in its order.</summary>
        string Sign(IDictionary<string, string> fields)
        {
            string text = string.Concat(Field(fields, "signed").Split(',').Select(name => name + ":" + Field(fields, name) + "\n"));
            using (var hmac = new HMACSHA256(key)) return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(text)));
        }

        static string Field(IDictionary<string, string> fields, string name) { string value; return fields.TryGetValue("openid." + name, out value) ? value : ""; }

        static Dictionary<string, string> Fields(string form)
        {
            var fields = new Dictionary<string, string>();
            foreach (string pair in form.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int at = pair.IndexOf('=');
                if (at > 0) fields[Uri.UnescapeDataString(pair.Substring(0, at).Replace('+', ' '))] = Uri.UnescapeDataString(pair.Substring(at + 1).Replace('+', ' '));
            }
            return fields;
        }
    }
}

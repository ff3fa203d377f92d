/*
 * Signs in a Steam account through OpenID 2.0 by opening the Steam login page with a return
 * address on a random loopback port, then serving that callback itself with a small hand-written
 * HTTP reader. LoginAsync builds the callback and the request form with Form and waits for browser
 * connections. For each connection it reads the request head, parses the query with Parse and
 * checks the assertion locally with Validate. It then asks the provider to confirm the assertion
 * through the verify delegate, which is VerifyAsync with VerifiedResponse by default. A
 * five-minute overall limit and a twenty-second per-connection limit are linked cancellation
 * tokens that close the socket or listener, so pending awaits stop. The first connection that
 * passes both checks ends the loop and returns the SteamID64, with either a result page or a
 * redirect to the application.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace SelreRa
{
    /// <summary>Authenticates a Steam account through one short-lived localhost OpenID browser attempt.</summary>
    internal static class SteamBrowserIdentity
    {
        /// <summary>
        /// The login page and the verification endpoint are the same address, and Validate requires
        /// the returned op_endpoint to match it exactly.
        /// </summary>
        internal const string Provider = "https://steamcommunity.com/openid/login";
        /// <summary>
        /// The provider a run uses in Provider's place: Provider, unless the SELRERA_STEAM_OPENID_URL
        /// setting points at one on this machine (plain http on loopback, such as the stand-in).
        /// </summary>
        internal static string Endpoint { get { return Program.Setting("SELRERA_STEAM_OPENID_URL", Provider).AbsoluteUri; } }
        private const string Namespace = "http://specs.openid.net/auth/2.0";

        /// <summary>
        /// Accepts exactly 17 ASCII digits whose value is strictly above the lower constant and at
        /// most the upper one. Null, signs, spaces and 18-digit strings fail; "76561197960265728"
        /// itself fails because the lower bound is exclusive.
        /// </summary>
        internal static bool ValidSteamId(string value)
        {
            ulong steamId;
            return value != null && value.Length == 17 && value.All(c => c >= '0' && c <= '9') &&
                ulong.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out steamId) &&
                steamId > 76561197960265728UL && steamId <= 76561202255233023UL;
        }

        /// <summary>
        /// Percent-encodes each key and value with Uri.EscapeDataString, so spaces become %20 and
        /// not '+', and joins the pairs with '&amp;' in dictionary enumeration order. It builds
        /// both the browser query and the verification POST body.
        /// </summary>
        internal static string Form(IDictionary<string, string> fields)
        {
            return string.Join("&", fields.Select(p =>
                Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value)));
        }

        /// <summary>
        /// A strict parser: any malformed input throws InvalidDataException, which LoginAsync
        /// treats as a failed attempt and answers with 400. Input longer than 16 KiB is refused
        /// before any splitting.
        /// </summary>
        internal static Dictionary<string, string> Parse(string query)
        {
            if (query.Length > 16 * 1024) throw new InvalidDataException();
            var parsed = new Dictionary<string, string>(StringComparer.Ordinal);
            // An empty query, "" or "?", yields one empty pair that fails the separator check, so
            // a callback without parameters is rejected.
            foreach (string pair in query.TrimStart('?').Split('&'))
            {
                int separator = pair.IndexOf('=');
                // A result below 1 rejects both a missing '=' and an empty key. "a=" gives an
                // empty value, and "a=b=c" gives the value "b=c".
                if (separator < 1) throw new InvalidDataException();
                // '+' is turned into a space before unescaping, so a literal plus survives only
                // when it is sent as %2B.
                string key = Uri.UnescapeDataString(pair.Substring(0, separator).Replace('+', ' '));
                string value = Uri.UnescapeDataString(pair.Substring(separator + 1).Replace('+', ' '));
                // Repeated keys are refused, so no field can carry two values, and a 33rd pair
                // throws.
                if (parsed.ContainsKey(key) || parsed.Count >= 32) throw new InvalidDataException();
                parsed.Add(key, value);
            }
            return parsed;
        }

        /// <summary>
        /// Absent fields come back as "", so every comparison against a required value fails
        /// instead of throwing.
        /// </summary>
        private static string Get(IDictionary<string, string> fields, string key)
        {
            string value;
            return fields.TryGetValue("openid." + key, out value) ? value : "";
        }

        /// <summary>
        /// Checks the positive assertion locally and returns the SteamID64 string, or throws
        /// InvalidDataException. The signature itself is not checked here; the verify step sends it
        /// back to the provider.
        /// </summary>
        internal static string Validate(IDictionary<string, string> fields, string callback, DateTime started)
        {
            // return_to must equal the full callback including its random path segment, which ties
            // the reply to this one attempt.
            if (Get(fields, "ns") != Namespace || Get(fields, "mode") != "id_res" ||
                Get(fields, "op_endpoint") != Endpoint || Get(fields, "return_to") != callback ||
                Get(fields, "identity") != Get(fields, "claimed_id") ||
                !Get(fields, "identity").StartsWith("https://steamcommunity.com/openid/id/", StringComparison.Ordinal))
                throw new InvalidDataException();

            // The ID is whatever follows the prefix, so a trailing slash or any extra character
            // makes it fail ValidSteamId.
            string steamId = Get(fields, "identity").Substring(
                "https://steamcommunity.com/openid/id/".Length);
            if (!ValidSteamId(steamId)) throw new InvalidDataException();

            // The nonce must start with a 20-character UTC timestamp and carry at least one more
            // character after it.
            string nonce = Get(fields, "response_nonce");
            DateTime signedAt;
            // The signing time must lie between 120 seconds before the attempt started and 120
            // seconds after now. For example, with a start at 10:00:00 a nonce stamped 09:58:30
            // passes and one stamped 09:57:59 fails.
            if (nonce.Length <= 20 || !DateTime.TryParseExact(nonce.Substring(0, 20),
                    "yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out signedAt) ||
                signedAt < started.AddSeconds(-120) || signedAt > DateTime.UtcNow.AddSeconds(120))
                throw new InvalidDataException();

            // "signed" is a comma-separated list of names without the "openid." prefix. All six
            // listed names must be in it so that the provider's signature covers them.
            var signed = new HashSet<string>(Get(fields, "signed").Split(','), StringComparer.Ordinal);
            if (new[] { "op_endpoint", "claimed_id", "identity", "return_to", "response_nonce", "assoc_handle" }
                    .Any(s => !signed.Contains(s)) || Get(fields, "assoc_handle").Length == 0 ||
                Get(fields, "sig").Length == 0)
                throw new InvalidDataException();
            return steamId;
        }

        /// <summary>
        /// Reads the key-value reply and returns true only when there is exactly one is_valid line
        /// and it reads "is_valid:true". Both LF and CRLF line endings are accepted; a duplicate
        /// line or "is_valid:false" gives false.
        /// </summary>
        internal static bool VerifiedResponse(string response)
        {
            string[] lines = response.Split('\n').Select(l => l.TrimEnd('\r')).Where(
                l => l.StartsWith("is_valid:", StringComparison.Ordinal)).ToArray();
            return lines.Length == 1 && lines[0] == "is_valid:true";
        }

        /// <summary>
        /// Performs check_authentication by echoing every openid.* field back with the mode
        /// changed, and drops other keys. It returns true only when the provider confirms the
        /// assertion.
        /// </summary>
        private static async Task<bool> VerifyAsync(
            IDictionary<string, string> fields, CancellationToken token)
        {
            var verify = fields.Where(
                p => p.Key.StartsWith("openid.", StringComparison.Ordinal)).ToDictionary(
                p => p.Key, p => p.Value);
            verify["openid.mode"] = "check_authentication";
            // Use the provider-dependent 2.0 verification path with explicit
            // client-controlled timeouts and no automatic redirects.
            var request = (HttpWebRequest)WebRequest.Create(Endpoint);
            request.Method = "POST";
            request.AllowAutoRedirect = false;
            request.KeepAlive = false;
            // Both socket timeouts are 15 seconds, the same as the linked token below.
            request.Timeout = request.ReadWriteTimeout = 15000;
            request.ContentType = "application/x-www-form-urlencoded";
            var body = Encoding.UTF8.GetBytes(Form(verify));
            request.ContentLength = body.Length;
            using (var linked = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                // The HttpWebRequest async calls do not observe the token, so aborting the request
                // on cancellation is what makes them stop with a WebException.
                linked.CancelAfter(15000);
                using (linked.Token.Register(request.Abort))
                {
                    try
                    {
                        using (Stream stream = await request.GetRequestStreamAsync().ConfigureAwait(false))
                            await stream.WriteAsync(body, 0, body.Length, linked.Token).ConfigureAwait(false);
                        using (var response = (HttpWebResponse)await request
                            .GetResponseAsync().ConfigureAwait(false))
                        {
                            // ContentLength is -1 when the server sends no length, which passes
                            // here; the read loop then enforces the same 4096-byte cap.
                            if (response.StatusCode != HttpStatusCode.OK || response.ContentLength > 4096)
                                return false;
                            using (Stream stream = response.GetResponseStream())
                            using (var output = new MemoryStream())
                            {
                                var buffer = new byte[1024];
                                int read;
                                while ((read = await stream.ReadAsync(
                                    buffer, 0, buffer.Length, linked.Token).ConfigureAwait(false)) > 0)
                                {
                                    // This exception leaves VerifyAsync, and LoginAsync counts it
                                    // as a rejected attempt.
                                    if (output.Length + read > 4096) throw new InvalidDataException();
                                    output.Write(buffer, 0, read);
                                }
                                // The strict UTF8Encoding throws on invalid bytes instead of
                                // substituting characters.
                                return VerifiedResponse(
                                    new UTF8Encoding(false, true).GetString(output.ToArray()));
                            }
                        }
                    }
                    catch (WebException)
                    {
                        // An abort is translated: caller cancellation becomes
                        // OperationCanceledException, the 15-second limit becomes
                        // TimeoutException, and any other web failure is rethrown.
                        token.ThrowIfCancellationRequested();
                        if (linked.IsCancellationRequested) throw new TimeoutException();
                        throw;
                    }
                }
            }
        }

        /// <summary>Opens the browser and returns the verified SteamID64.</summary>
        internal static Task<string> LoginAsync(Action<Uri> openBrowser, CancellationToken token)
        { return LoginAsync(openBrowser, token, VerifyAsync); }

        /// <summary>
        /// Same as the default overload, but on success the browser is redirected to
        /// returnToApplication instead of receiving a result page.
        /// </summary>
        internal static Task<string> LoginAsync(
            Action<Uri> openBrowser, CancellationToken token, string returnToApplication)
        { return LoginAsync(openBrowser, token, VerifyAsync, returnToApplication); }

        /// <summary>
        /// verify and prepareCallback can be replaced. prepareCallback receives the chosen port and
        /// must return a callback in the same prefix-plus-43-character format.
        /// </summary>
        internal static async Task<string> LoginAsync(
            Action<Uri> openBrowser, CancellationToken token,
            Func<IDictionary<string, string>, CancellationToken, Task<bool>> verify,
            string returnToApplication = null,
            Func<int, CancellationToken, Task<string>> prepareCallback = null)
        {
            token.ThrowIfCancellationRequested();
            int expectedReturnPort = 0;
            string expectedReturnHost = null;
            // The destination is checked before any socket opens or the browser starts, so an
            // invalid one fails at once with ArgumentException.
            if (returnToApplication != null &&
                !SteamBrowserReturn.ValidDestination(returnToApplication,
                    out expectedReturnPort, out expectedReturnHost))
                throw new ArgumentException("Invalid application return");
            // Port 0 lets the system pick a free port, and the listener binds to loopback only.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Server.ExclusiveAddressUse = true;
            using (var lifetime = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                // 300000 ms gives the whole sign-in five minutes.
                lifetime.CancelAfter(300000);
                listener.Start(8);
                // Stopping the listener on cancellation makes a pending AcceptTcpClientAsync fail,
                // and the outer catch turns that failure into a timeout or cancellation.
                using (lifetime.Token.Register(listener.Stop))
                {
                    try
                    {
                        try
                        {
                            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                            string localhost = "http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture) + "/";
                            string callback;
                            if (prepareCallback != null)
                                callback = await prepareCallback(port, lifetime.Token).ConfigureAwait(false);
                            else
                            {
                                // 32 random bytes give 43 base64url characters once the padding is
                                // trimmed, which is exactly what the regex below requires.
                                byte[] secret = new byte[32];
                                using (RandomNumberGenerator random = RandomNumberGenerator.Create())
                                    random.GetBytes(secret);
                                callback = localhost + "steam/" +
                                    Convert.ToBase64String(secret).TrimEnd('=').Replace('+', '-').Replace('/', '_');
                            }
                            string callbackPrefix = localhost + "steam/";
                            // The same format check also covers a callback that comes from
                            // prepareCallback.
                            if (callback == null || !callback.StartsWith(callbackPrefix, StringComparison.Ordinal) ||
                                !Regex.IsMatch(callback.Substring(callbackPrefix.Length),
                                    "\\A[A-Za-z0-9_-]{43}\\z"))
                                throw new InvalidDataException("Invalid Steam callback binding.");
                            // Recorded before the browser opens; Validate uses it as the start of
                            // the nonce window.
                            DateTime started = DateTime.UtcNow;
                            // identifier_select lets the user choose the account on the Steam
                            // page.
                            var form = new Dictionary<string, string>
                            {
                                {"openid.ns", Namespace},
                                {"openid.mode", "checkid_setup"},
                                {"openid.return_to", callback},
                                {"openid.realm", localhost},
                                {"openid.identity", "http://specs.openid.net/auth/2.0/identifier_select"},
                                {"openid.claimed_id", "http://specs.openid.net/auth/2.0/identifier_select"}
                            };
                            openBrowser(new Uri(Endpoint + "?" + Form(form)));
                            // Stray connections, such as extra browser requests, get an error
                            // reply and the loop keeps waiting; only a verified callback returns.
                            while (true)
                            {
                                lifetime.Token.ThrowIfCancellationRequested();
                                TcpClient client = await listener.AcceptTcpClientAsync().ConfigureAwait(false);
                                using (client)
                                using (var attempt = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token))
                                {
                                    // Each connection gets 20 seconds; cancelling closes the
                                    // client, so a blocked read fails.
                                    attempt.CancelAfter(20000);
                                    using (attempt.Token.Register(client.Close))
                                    {
                                        string verified = null;
                                        int replyStatus = 400;
                                        try
                                        {
                                            NetworkStream stream = client.GetStream();
                                            var buffer = new StringBuilder();
                                            var one = new byte[1];
                                            // Reads one byte at a time so nothing past the blank
                                            // line is consumed, and stops at 16384 characters. End
                                            // of stream or a non-ASCII byte throws.
                                            while (buffer.Length < 16384 && !buffer.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal))
                                            {
                                                int read = await stream.ReadAsync(one, 0, 1, attempt.Token).ConfigureAwait(false);
                                                if (read == 0 || one[0] > 127) throw new InvalidDataException();
                                                buffer.Append((char)one[0]);
                                            }
                                            string[] parts = buffer.ToString().Split(new[] { "\r\n" }, StringSplitOptions.None);
                                            string[] requestLine = parts[0].Split(' ');
                                            string[] hosts = parts.Where(l => l.StartsWith("Host:",
                                                StringComparison.OrdinalIgnoreCase)).ToArray();
                                            if (!buffer.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal) ||
                                                requestLine.Length != 3 || requestLine[0] != "GET" ||
                                                requestLine[2] != "HTTP/1.1" ||
                                                !requestLine[1].StartsWith("/steam/", StringComparison.Ordinal) ||
                                                requestLine[1].Contains("#") || hosts.Length != 1 ||
                                                hosts[0].Substring(5).Trim() != new Uri(localhost).Authority)
                                                throw new InvalidDataException();
                                            Uri requested;
                                            // Rebuilds the absolute URL and requires its path to
                                            // equal the callback, which rejects any other secret
                                            // segment.
                                            if (!Uri.TryCreate(localhost.TrimEnd('/') + requestLine[1],
                                                UriKind.Absolute, out requested) ||
                                                requested.GetLeftPart(UriPartial.Path) != callback)
                                                throw new InvalidDataException();
                                            var fields = Parse(requested.Query);
                                            // A cancel reply gets a 200 page, and the
                                            // OperationCanceledException passes every inner catch,
                                            // so the whole sign-in ends as cancelled.
                                            if (Get(fields, "mode") == "cancel")
                                            {
                                                await ReplyAsync(stream, 200,
                                                    L.T("已取消 Steam 网页登录。"), attempt.Token).ConfigureAwait(false);
                                                throw new OperationCanceledException();
                                            }
                                            verified = Validate(fields, callback, started);
                                            // A provider denial is answered with 403. Exceptions
                                            // from verify other than InvalidDataException, such as
                                            // TimeoutException, end the sign-in.
                                            if (!await verify(fields, attempt.Token).ConfigureAwait(false))
                                            { verified = null; replyStatus = 403; }
                                            attempt.Token.ThrowIfCancellationRequested();
                                            lifetime.Token.ThrowIfCancellationRequested();
                                        }
                                        catch (InvalidDataException) { verified = null; }
                                        catch (IOException)
                                        { lifetime.Token.ThrowIfCancellationRequested(); continue; }
                                        catch (ObjectDisposedException)
                                        { lifetime.Token.ThrowIfCancellationRequested(); continue; }
                                        catch (OperationCanceledException)
                                        {
                                            if (!attempt.IsCancellationRequested || lifetime.IsCancellationRequested) throw;
                                            continue;
                                        }
                                        // Reached after success or InvalidDataException; an
                                        // earlier IOException or ObjectDisposedException moves on
                                        // to the next connection without any reply.
                                        try
                                        {
                                            // The redirect is sent only on success; failures
                                            // always get a result page, even when an application
                                            // return was given.
                                            if (verified != null && returnToApplication != null)
                                                await RedirectAsync(client.GetStream(),
                                                    returnToApplication, attempt.Token).ConfigureAwait(false);
                                            else
                                                await ReplyAsync(client.GetStream(), verified != null ? 200 : replyStatus,
                                                    L.T(verified != null ?
                                                        "登录成功，请返回 DOTA66。" : "登录验证失败，请返回客户端重试。"),
                                                    attempt.Token).ConfigureAwait(false);
                                        }
                                        catch (IOException) { } catch (ObjectDisposedException) { }
                                        catch (OperationCanceledException)
                                        {
                                            if (!attempt.IsCancellationRequested || lifetime.IsCancellationRequested) throw;
                                        }
                                        // Checked after the reply, so an overall timeout that
                                        // fires during the reply wins over a verified result.
                                        lifetime.Token.ThrowIfCancellationRequested();
                                        if (verified != null) return verified;
                                    }
                                }
                            }
                        }
                        catch (Exception)
                        {
                            // Caller cancellation is rethrown as cancellation, the five-minute
                            // limit becomes TimeoutException, and any other error propagates
                            // unchanged.
                            token.ThrowIfCancellationRequested();
                            if (lifetime.IsCancellationRequested) throw new TimeoutException();
                            throw;
                        }
                    }
                    finally
                    {
                        // Runs on every exit path, so the port is released whether the sign-in
                        // succeeds, fails or is cancelled.
                        listener.Stop();
                    }
                }
            }
        }

        /// <summary>
        /// Sends a bare 302 with an empty body and Connection: close; the destination is inserted
        /// as given after the earlier ValidDestination check.
        /// </summary>
        private static async Task RedirectAsync(Stream stream, string destination, CancellationToken token)
        {
            byte[] response = Encoding.ASCII.GetBytes(
                "HTTP/1.1 302 Found\r\nLocation: " + destination +
                "\r\nContent-Length: 0\r\nCache-Control: no-store\r\nReferrer-Policy: no-referrer\r\nConnection: close\r\n\r\n");
            await stream.WriteAsync(response, 0, response.Length, token).ConfigureAwait(false);
        }

        /// <summary>
        /// Builds a minimal HTML page with the message HTML-encoded. Content-Length counts UTF-8
        /// bytes, not characters, and the reason phrase is always "Result" whatever the status.
        /// </summary>
        private static async Task ReplyAsync(
            Stream stream, int status, string message, CancellationToken token)
        {
            byte[] body = Encoding.UTF8.GetBytes(
                "<!doctype html><html><meta charset=\"utf-8\"><title>DOTA66</title><p>" +
                WebUtility.HtmlEncode(message) + "</p></html>");
            byte[] header = Encoding.ASCII.GetBytes("HTTP/1.1 " + status +
                " Result\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: " + body.Length +
                "\r\nCache-Control: no-store\r\nReferrer-Policy: no-referrer\r\nContent-Security-Policy: default-src 'none'; frame-ancestors 'none'\r\n" +
                "Connection: close\r\n\r\n");
            // The header and body go out as two writes on the same stream, and the connection is
            // closed by the caller's using block.
            await stream.WriteAsync(header, 0, header.Length, token).ConfigureAwait(false);
            await stream.WriteAsync(body, 0, body.Length, token).ConfigureAwait(false);
        }
    }
}

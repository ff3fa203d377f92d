/*
 * One exchange with the self-update server as IUpdateTransport carries it: the request names the
 * address and, for a resumed download, the byte offset and how many bytes to take; the response
 * carries the status, the body, the full length of the resource and any Retry-After delay.
 * HttpUpdateTransport sends it as an HTTP GET with a Range header.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;

namespace SelreRa
{
    public sealed class UpdateRequest { public Uri Address; public long Offset; public int MaximumBytes; }
    /// <summary>
    /// Length is the whole resource's size when the server states it, otherwise -1;
    /// RetryAfterSeconds is 0 when the reply has no Retry-After.
    /// </summary>
    public sealed class UpdateResponse { public int Status; public byte[] Body; public long Length = -1; public int RetryAfterSeconds; }
    public sealed class HttpUpdateTransport : IUpdateTransport
    {
        /// <summary>
        /// Only https addresses, or plain http on loopback, are fetched. A body longer than
        /// MaximumBytes is refused, and an error status still returns its status and body.
        /// </summary>
        public UpdateResponse Send(UpdateRequest request, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            if (request.Address.Scheme != Uri.UriSchemeHttps && (!request.Address.IsLoopback || request.Address.Scheme != Uri.UriSchemeHttp)) throw new SelfUpdateError("MANIFEST_INVALID", "Unexpected update address.");
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            var web = (HttpWebRequest)WebRequest.Create(request.Address);
            web.UserAgent = "SelreRaLauncher/" + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version; web.Timeout = 15000; web.ReadWriteTimeout = 15000;
            web.AddRange(request.Offset, request.Offset + request.MaximumBytes - 1);
            using (token.Register(web.Abort))
            {
                HttpWebResponse response;
                try { response = (HttpWebResponse)web.GetResponse(); }
                catch (WebException ex) { token.ThrowIfCancellationRequested(); response = ex.Response as HttpWebResponse; if (response == null) throw; }
                using (response) using (var memory = new MemoryStream()) using (Stream stream = response.GetResponseStream())
                {
                    byte[] chunk = new byte[16384]; int bytes;
                    while ((bytes = stream.Read(chunk, 0, chunk.Length)) > 0)
                    {
                        token.ThrowIfCancellationRequested();
                        if (memory.Length + bytes > request.MaximumBytes) throw new IOException("Update response is too large.");
                        memory.Write(chunk, 0, bytes);
                    }
                    // Content-Range "bytes 0-1023/4096" states the whole length for a partial reply.
                    string range = response.Headers["Content-Range"]; long length = -1;
                    if (range != null && range.Contains("/")) long.TryParse(range.Substring(range.LastIndexOf('/') + 1), out length);
                    else if (response.StatusCode == HttpStatusCode.OK) length = response.ContentLength;
                    return new UpdateResponse { Status = (int)response.StatusCode, Body = memory.ToArray(), Length = length < 0 ? -1 : length, RetryAfterSeconds = HttpDiagnosticTransport.RetrySeconds(response.Headers["Retry-After"]) };
                }
            }
        }
    }
}

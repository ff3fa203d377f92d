/*
 * Stand-in servers' shared part: an HttpListener on 127.0.0.1 at a free port that hands each request
 * to the server's Handle, and small helpers to read and answer JSON.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace SelreRa.Stubs
{
    public abstract class LoopbackServer : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        protected static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        public Uri BaseAddress { get; private set; }

        public LoopbackServer Start(int port = 0)
        {
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start(); port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
            }
            BaseAddress = new Uri("http://127.0.0.1:" + port + "/");
            listener.Prefixes.Add(BaseAddress.AbsoluteUri);
            listener.Start();
            Task.Run(Loop);
            return this;
        }

        async Task Loop()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => Serve(context));
            }
        }

        void Serve(HttpListenerContext context)
        {
            try { Handle(context); }
            catch (Exception ex)
            {
                try { Reply(context, 500, new Dictionary<string, object> { { "error", "STUB_FAILURE" }, { "message", ex.Message } }); } catch (Exception) { }
            }
        }

        protected abstract void Handle(HttpListenerContext context);

        protected static byte[] ReadBody(HttpListenerRequest request)
        {
            using (var memory = new MemoryStream()) { request.InputStream.CopyTo(memory); return memory.ToArray(); }
        }

        protected static Dictionary<string, object> ReadJson(HttpListenerRequest request)
        {
            string text = Encoding.UTF8.GetString(ReadBody(request));
            return text.Trim().Length == 0 ? new Dictionary<string, object>() : Json.Deserialize<Dictionary<string, object>>(text);
        }

        /// <summary>A field of a JSON object as invariant text; "" when the object, the field or its value is missing.</summary>
        protected static string Text(IDictionary<string, object> data, string key)
        {
            object value;
            return data != null && data.TryGetValue(key, out value) && value != null ? Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) : "";
        }

        protected static void Reply(HttpListenerContext context, int status, object body, string contentType = "application/json; charset=utf-8")
        {
            byte[] bytes = body == null ? new byte[0] : body as byte[] ?? Encoding.UTF8.GetBytes(body as string ?? Json.Serialize(body));
            context.Response.StatusCode = status;
            context.Response.ContentType = contentType;
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        public void Dispose()
        {
            try { listener.Stop(); listener.Close(); } catch (ObjectDisposedException) { }
        }
    }
}

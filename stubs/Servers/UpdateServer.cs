/*
 * Stand-in for the launcher's self-update server (the real one cannot be had), on 127.0.0.1 only.
 * It publishes one release file it is given: GET /manifest answers a signed manifest envelope for
 * it, and GET /files/<name> the file itself, honouring a "bytes=a-b" Range. The release's version
 * is the file's own file version, its hash and size are taken when the file is given, and the
 * manifest is signed with an RSA key made for this stand-in, whose public half (PublicKey, key id
 * "stand-in") a test deployment trusts. Sequence is the publisher's manifest number.
 * From the command line the release file is named by SELRERA_UPDATE_RELEASE and the minimum
 * framework by SELRERA_UPDATE_MIN_FRAMEWORK, and the public key is printed as the launcher's
 * SELRERA_UPDATE_KEY setting takes it: "SELRERA_UPDATE_KEY=stand-in:<RSAKeyValue>...".
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace SelreRa.Stubs
{
    public sealed class UpdateServer : LoopbackServer
    {
        readonly RSACryptoServiceProvider key = new RSACryptoServiceProvider(2048);
        readonly string file, hash; readonly long size; readonly Version version;
        public int Sequence = 1;
        /// <summary>The release's MinimumFramework; Mono keeps no registry record of the framework, so a run under it needs 0.</summary>
        public int MinimumFramework = 528040;
        public string PublicKey { get { return key.ToXmlString(false); } }
        public UpdateServer() : this(Environment.GetEnvironmentVariable("SELRERA_UPDATE_RELEASE"))
        {
            MinimumFramework = int.Parse(Environment.GetEnvironmentVariable("SELRERA_UPDATE_MIN_FRAMEWORK") ?? "528040");
            Console.WriteLine("SELRERA_UPDATE_KEY=stand-in:" + PublicKey);
        }
        public UpdateServer(string releaseFile)
        {
            file = releaseFile; if (file == null) return;
            using (var sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(file))).Replace("-", "").ToLowerInvariant();
            size = new FileInfo(file).Length;
            FileVersionInfo info = FileVersionInfo.GetVersionInfo(file);
            version = new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart);
        }

        protected override void Handle(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath;
            if (context.Request.HttpMethod != "GET") Reply(context, 405, null);
            else if (path == "/manifest") Reply(context, 200, Envelope());
            else if (file != null && path == "/files/" + Path.GetFileName(file)) Serve(context, File.ReadAllBytes(file));
            else Reply(context, 404, null);
        }

        byte[] Envelope()
        {
            object latest = file == null ? null : new Dictionary<string, object> {
                { "Version", version.ToString() }, { "Identity", version + "-" + hash.Substring(0, 12) }, { "Hash", hash }, { "Size", size },
                { "Urls", new[] { "files/" + Path.GetFileName(file) } }, { "Priority", "normal" }, { "PublishedUtc", File.GetLastWriteTimeUtc(file).ToString("yyyy-MM-ddTHH:mm:ssZ") },
                { "MinimumWindows", "6.1" }, { "MinimumFramework", MinimumFramework }, { "MinimumProtocol", 1 },
                { "Notes", new Dictionary<string, object> { { "zh", new Dictionary<string, string> { { "Title", "版本 " + version }, { "Body", "- 启动器更新" } } } } } };
            byte[] manifest = Encoding.UTF8.GetBytes(Json.Serialize(new Dictionary<string, object> { { "Sequence", Sequence }, { "ExpiresUtc", DateTime.UtcNow.AddHours(1).ToString("yyyy-MM-ddTHH:mm:ssZ") }, { "Latest", latest } }));
            byte[] signature = key.SignData(manifest, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            return Encoding.UTF8.GetBytes(Json.Serialize(new Dictionary<string, string> { { "Key", "stand-in" }, { "Manifest", Convert.ToBase64String(manifest) }, { "Signature", Convert.ToBase64String(signature) } }));
        }

        /// <summary>A Range "bytes=a-b" gets 206 with Content-Range; otherwise the whole file.</summary>
        static void Serve(HttpListenerContext context, byte[] data)
        {
            string range = context.Request.Headers["Range"];
            if (range == null || !range.StartsWith("bytes=")) { Reply(context, 200, data, "application/octet-stream"); return; }
            string[] bounds = range.Substring(6).Split('-');
            long from = long.Parse(bounds[0]), to = bounds[1].Length == 0 ? data.Length - 1 : Math.Min(long.Parse(bounds[1]), data.Length - 1);
            if (from >= data.Length) { context.Response.Headers["Content-Range"] = "bytes */" + data.Length; Reply(context, 416, null); return; }
            byte[] part = new byte[to - from + 1]; Array.Copy(data, from, part, 0, part.Length);
            context.Response.Headers["Content-Range"] = "bytes " + from + "-" + to + "/" + data.Length;
            Reply(context, 206, part, "application/octet-stream");
        }
    }
}

/*
 * Turns a binding payload into PNG bytes for a QR image, using a QRCoder assembly stored
 * gzip-compressed as an embedded resource and loaded into memory on first use. Png checks its
 * inputs, EnsureLibrary loads the assembly once under a lock, and only then does Encode touch
 * QRCoder types.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using QRCoder;

namespace SelreRa {
    /// <summary>Small embedded QRCoder bridge dedicated to binding codes only.</summary>
    internal static class BindingQrEncoder {
        static Assembly library;
        static readonly object gate = new object();
        internal static byte[] Png(string payload, int pixelsPerModule = 4) {
            // Only strings made of the cymetix:bind:v1: prefix and two 43-character segments of
            // letters, digits, '_' or '-', joined by a dot, pass; \A and \z forbid any text before
            // or after.
            if(payload == null || !Regex.IsMatch(payload, @"\Adota66:bind:v1:[A-Za-z0-9_-]{43}\.[A-Za-z0-9_-]{43}\z")) throw new ArgumentException("Invalid binding QR payload");
            if(pixelsPerModule < 2 || pixelsPerModule > 8) throw new ArgumentOutOfRangeException("pixelsPerModule");
            EnsureLibrary();
            return Encode(payload, pixelsPerModule);
        }
        static void EnsureLibrary() {
            lock(gate) {
                if(library != null) return;
                using(Stream s = typeof(BindingQrEncoder).Assembly.GetManifestResourceStream("SelreRa.QRCoder.dll.gz"))
                using(MemoryStream bytes = new MemoryStream()) {
                    if(s == null) throw new InvalidOperationException("QR library resource missing");
                    using(GZipStream gzip = new GZipStream(s, CompressionMode.Decompress)) gzip.CopyTo(bytes);
                    library = Assembly.Load(bytes.ToArray());
                }
                // Added once, after the load, so later lookups of QRCoder by name receive the
                // in-memory assembly instead of a file search.
                AppDomain.CurrentDomain.AssemblyResolve += delegate(object sender, ResolveEventArgs args) {
                    return new AssemblyName(args.Name).Name == "QRCoder" ? library : null;
                };
            }
        }
        /// <summary>
        /// Kept out of line so QRCoder types are resolved only when Encode itself is compiled,
        /// which happens after EnsureLibrary has run.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static byte[] Encode(string payload, int pixelsPerModule) {
            using(QRCodeGenerator generator = new QRCodeGenerator())
            using(QRCodeData data = generator.CreateQrCode(payload, QRCodeGenerator.ECCLevel.Q))
            using(PngByteQRCode code = new PngByteQRCode(data)) return code.GetGraphic(pixelsPerModule);
        }
    }
}

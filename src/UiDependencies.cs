/*
 * Decompresses the gzip-packed HandyControl library embedded in this assembly, loads it from bytes
 * once, and answers later requests for that assembly name with it, so HandyControl types and pack
 * URIs can be used.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;

namespace SelreRa {
    internal static class UiDependencies {
        private static Assembly handy;
        internal static void Ensure() {
            if (handy != null) return;
            using (Stream raw = typeof(UiDependencies).Assembly.GetManifestResourceStream("SelreRa.HandyControl.dll.gz"))
            using (MemoryStream memory = new MemoryStream()) {
                if (raw == null) throw new InvalidOperationException("UI library resource missing.");
                using (GZipStream gz = new GZipStream(raw, CompressionMode.Decompress)) gz.CopyTo(memory);
                handy = Assembly.Load(memory.ToArray());
            }
            // Byte-loaded assemblies are not found by normal probing, so this handler serves them;
            // other names return null. Because of the early return, it is registered only after
            // the first successful load.
            AppDomain.CurrentDomain.AssemblyResolve += delegate(object sender, ResolveEventArgs args) {
                return new AssemblyName(args.Name).Name == "HandyControl" ? handy : null;
            };
        }
    }
}

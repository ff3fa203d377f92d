/*
 * The page that runs the UDP network probe: the probe URL opened in an app window of the
 * installed Edge runtime. FindRuntime gives null where no runtime is installed.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace SelreRa {
    sealed class NativeProbePage : IDisposable {
        readonly Process process;
        internal static string FindRuntime() {
            foreach (var root in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) }) {
                if (string.IsNullOrEmpty(root)) continue;
                var path = Path.Combine(root, "Microsoft", "Edge", "Application", "msedge.exe");
                if (File.Exists(path)) return path;
            }
            return null;
        }
        internal NativeProbePage(string runtime, string url) {
            process = Process.Start(new ProcessStartInfo(runtime, "--app=\"" + url + "\"") { UseShellExecute = false });
        }
        internal bool Finished { get { return process == null || process.HasExited; } }
        public void Dispose() {
            try { if (!Finished) process.Kill(); } catch (InvalidOperationException) { }
            if (process != null) process.Dispose();
        }
    }
}

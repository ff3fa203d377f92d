/*
 * Compares installation paths the way Windows resolves them. Canonical makes a path absolute and,
 * when the file or folder exists, asks Windows for its final path, so short 8.3 names, junctions,
 * symbolic links and mapped drives resolve to one spelling. Same compares two canonical paths
 * ignoring case.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace SelreRa {
    public static class InstallationPath {
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern SafeFileHandle CreateFile(string name, uint access, FileShare share, IntPtr security, FileMode mode, uint flags, IntPtr template);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern uint GetFinalPathNameByHandle(SafeFileHandle file, StringBuilder path, uint length, uint flags);

        /// <summary>
        /// A path that does not exist, or that Windows cannot open, keeps its absolute form.
        /// Trailing separators are dropped except on a drive root.
        /// </summary>
        public static string Canonical(string path) {
            string full = Path.GetFullPath(path);
            if (Environment.OSVersion.Platform == PlatformID.Win32NT && (File.Exists(full) || Directory.Exists(full))) {
                // No access rights are asked for; backup semantics lets a folder be opened too.
                using (SafeFileHandle handle = CreateFile(full, 0, FileShare.ReadWrite | FileShare.Delete, IntPtr.Zero, FileMode.Open, 0x02000000, IntPtr.Zero)) {
                    if (!handle.IsInvalid) {
                        var final = new StringBuilder(1024);
                        uint length = GetFinalPathNameByHandle(handle, final, (uint)final.Capacity, 0);
                        if (length > 0 && length < final.Capacity) {
                            string resolved = final.ToString();
                            if (resolved.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase)) full = @"\\" + resolved.Substring(8);
                            else if (resolved.StartsWith(@"\\?\", StringComparison.Ordinal)) full = resolved.Substring(4);
                        }
                    }
                }
            }
            string trimmed = full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return trimmed.Length == 0 || trimmed.EndsWith(":", StringComparison.Ordinal) ? full : trimmed;
        }
        /// <summary>
        /// An empty or invalid path is never the same as anything.
        /// </summary>
        public static bool Same(string first, string second) {
            if (string.IsNullOrWhiteSpace(first) || string.IsNullOrWhiteSpace(second)) return false;
            try { return string.Equals(Canonical(first), Canonical(second), StringComparison.OrdinalIgnoreCase); }
            catch (Exception ex) {
                if (ex is ArgumentException || ex is NotSupportedException || ex is IOException || ex is UnauthorizedAccessException || ex is System.Security.SecurityException) return false;
                throw;
            }
        }
    }
}

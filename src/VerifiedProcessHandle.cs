/*
 * A handle to one process, held open while its identity is read, so the process id cannot be
 * reused by another process in between. It reads the full image path, the creation time as a
 * FILETIME value, whether the process still runs, which Windows session it belongs to and its
 * integrity level. Open and every read throw Win32Exception when Windows refuses. Mono has no
 * kernel32: off Windows the process is read through System.Diagnostics.Process instead.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace SelreRa {
    internal sealed class VerifiedProcessHandle : IDisposable {
        const uint QueryLimitedInformation = 0x1000, Synchronize = 0x00100000, Terminate = 0x0001;
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern SafeProcessHandle OpenProcess(uint access, bool inherit, int processId);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool QueryFullProcessImageName(SafeProcessHandle process, int flags, StringBuilder path, ref int length);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool GetProcessTimes(SafeProcessHandle process, out long creation, out long exit, out long kernel, out long user);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern uint WaitForSingleObject(SafeProcessHandle handle, uint milliseconds);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool ProcessIdToSessionId(int processId, out int sessionId);

        readonly SafeProcessHandle handle;
        readonly int id;
        readonly Process managed;
        VerifiedProcessHandle(SafeProcessHandle handle, int id, Process managed = null) { this.handle = handle; this.id = id; this.managed = managed; }
        /// <summary>
        /// Read access only, plus the right to end the process when write is true. A process that
        /// no longer exists fails with Win32 error 87.
        /// </summary>
        internal static VerifiedProcessHandle Open(int processId, bool write) {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return new VerifiedProcessHandle(null, processId, Process.GetProcessById(processId));
            SafeProcessHandle process = OpenProcess(QueryLimitedInformation | Synchronize | (write ? Terminate : 0), false, processId);
            if (process.IsInvalid) { int error = Marshal.GetLastWin32Error(); process.Dispose(); throw new Win32Exception(error); }
            return new VerifiedProcessHandle(process, processId);
        }
        internal string ImagePath {
            get {
                // Mono runs an .exe as "mono [options] <file.exe> [arguments]": the image is the
                // first argument naming an .exe, else the program itself.
                if (managed != null) { string[] arguments = File.ReadAllText("/proc/" + id + "/cmdline").Split('\0'); return Array.Find(arguments, a => a.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) ?? arguments[0]; }
                var path = new StringBuilder(32768); int length = path.Capacity;
                if (!QueryFullProcessImageName(handle, 0, path, ref length)) throw new Win32Exception(Marshal.GetLastWin32Error());
                return path.ToString(0, length);
            }
        }
        internal long CreationTime {
            get {
                if (managed != null) return managed.StartTime.ToFileTimeUtc();
                long creation, exit, kernel, user;
                if (!GetProcessTimes(handle, out creation, out exit, out kernel, out user)) throw new Win32Exception(Marshal.GetLastWin32Error());
                return creation;
            }
        }
        /// <summary>
        /// A process handle is signalled once the process has exited; 258 is WAIT_TIMEOUT.
        /// </summary>
        internal bool IsAlive {
            get {
                if (managed != null) { managed.Refresh(); return !managed.HasExited; }
                uint state = WaitForSingleObject(handle, 0);
                if (state == 0xFFFFFFFF) throw new Win32Exception(Marshal.GetLastWin32Error());
                return state == 258;
            }
        }
        internal bool IsInSession(int sessionId) {
            if (managed != null) return managed.SessionId == sessionId;
            int actual;
            if (!ProcessIdToSessionId(id, out actual)) throw new Win32Exception(Marshal.GetLastWin32Error());
            return actual == sessionId;
        }
        internal int IntegrityLevel { get { return ProcessSecurity.Integrity(handle.DangerousGetHandle()); } }
        public void Dispose() { if (managed != null) managed.Dispose(); else handle.Dispose(); }
    }
}

/*
 * Initialize runs once per process: it reads the installed framework's release number from the
 * registry and, if that is high enough, turns off three WPF compatibility switches through
 * reflection on AppContext. EnterModern and ForWindow return disposable scopes that change the
 * calling thread's DPI awareness and put the earlier context back on Dispose, so they belong in
 * using blocks around window creation. Initialize must run before EnterModern, or EnterModern
 * passes zero and changes nothing. Scale reports a window's DPI relative to 96.
 */
using System;
using System.Runtime.InteropServices;

namespace SelreRa
{
    /// <summary>
    /// Per-thread DPI awareness for the Win32 workspace surface. Creating the native
    /// window in the modern context makes it opt into per-monitor scaling.
    /// </summary>
    internal sealed class WorkspaceDpi : IDisposable
    {
        /// <summary>
        /// Set before the probe runs, so later calls return at once even if the probe throws.
        /// </summary>
        private static bool initialized;
        /// <summary>
        /// True only when the release check passed and a public static SetSwitch was found.
        /// </summary>
        private static bool modern;
        /// <summary>
        /// Holds the context that SetThreadDpiAwarenessContext returned; it stays zero when no
        /// change was made, and Dispose then does nothing.
        /// </summary>
        private readonly IntPtr previous;

        private WorkspaceDpi(IntPtr context)
        {
            // A zero context leaves the thread's awareness untouched.
            if (context == IntPtr.Zero) return;
            try
            {
                previous = SetThreadDpiAwarenessContext(context);
            }
            catch (EntryPointNotFoundException)
            {
                // Windows 7 predates Win32 per-monitor awareness.
                return;
            }
        }

        internal static void Initialize()
        {
            if (initialized) return;
            initialized = true;
            using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
            {
                // GetValue defaults to 0, so a missing key and a missing value both leave modern
                // false.
                modern = key != null && Convert.ToInt32(key.GetValue("Release", 0)) >= 528040;
            }
            if (!modern) return;

            // These need .NET Framework 4.8 and run before any WPF resources load.
            var appContext = typeof(object).Assembly.GetType("System.AppContext");
            var setSwitch = appContext == null ? null : appContext.GetMethod(
                "SetSwitch", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
            // Without AppContext.SetSwitch the switches cannot be set, so modern scaling is turned
            // off.
            if (setSwitch == null)
            {
                modern = false;
                return;
            }
            setSwitch.Invoke(null, new object[] { "Switch.System.Windows.DoNotScaleForDpiChanges", false });
            setSwitch.Invoke(null, new object[] { "Switch.System.Windows.DoNotUsePresentationDpiCapabilityTier2OrGreater", false });
            setSwitch.Invoke(null, new object[] { "Switch.MS.Internal.DoNotApplyLayoutRoundingToMarginsAndBorderThickness", false });
        }

        internal static WorkspaceDpi EnterModern()
        {
            return new WorkspaceDpi(modern ? new IntPtr(-4) : IntPtr.Zero);
        }

        internal static WorkspaceDpi ForWindow(IntPtr hwnd)
        {
            // Enters the same awareness context the given window was created with, so code here
            // matches that window's scaling.
            try { return new WorkspaceDpi(GetWindowDpiAwarenessContext(hwnd)); }
            catch (EntryPointNotFoundException) { return new WorkspaceDpi(IntPtr.Zero); }
        }

        internal static double Scale(IntPtr hwnd)
        {
            try
            {
                uint value = GetDpiForWindow(hwnd);
                // For example, 144 DPI gives 1.5; a zero result falls through to the desktop DPI.
                if (value > 0) return value / 96.0;
            }
            catch (EntryPointNotFoundException) { }
            // Uses the horizontal DPI of a desktop Graphics, disposed after the read.
            using (var graphics = System.Drawing.Graphics.FromHwnd(IntPtr.Zero)) return graphics.DpiX / 96.0;
        }

        public void Dispose()
        {
            if (previous != IntPtr.Zero) SetThreadDpiAwarenessContext(previous);
        }

        [DllImport("user32.dll")]
        private static extern IntPtr SetThreadDpiAwarenessContext(IntPtr context);
        [DllImport("user32.dll")]
        private static extern IntPtr GetWindowDpiAwarenessContext(IntPtr hwnd);
        [DllImport("user32.dll")]
        private static extern uint GetDpiForWindow(IntPtr hwnd);
    }
}

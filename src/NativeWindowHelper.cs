/*
 * Lets a borderless window be moved: Drag hands the current left-button press to Windows as a
 * press on the caption, so the system runs its usual move loop.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SelreRa
{
    public static class NativeWindowHelper
    {
        [DllImport("user32.dll")] static extern bool ReleaseCapture();
        [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr window, int message, IntPtr w, IntPtr l);

        public static void Drag(Form form)
        {
            ReleaseCapture();
            SendMessage(form.Handle, 0xA1, (IntPtr)2, IntPtr.Zero);
        }
    }
}

/*
 * Opens Windows Explorer with a file selected, as after an export.
 */
using System.Diagnostics;

namespace SelreRa
{
    public static class Explorer
    {
        public static void Reveal(string path)
        {
            using (Process.Start("explorer.exe", "/select,\"" + path + "\"")) { }
        }
    }
}

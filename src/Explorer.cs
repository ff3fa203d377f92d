/*
 * Opens Windows Explorer on a file or folder, with the item selected.
 */
using System.Diagnostics;

namespace SelreRa
{
    public static class Explorer
    {
        public static void Reveal(string path)
        {
            Process.Start("explorer.exe", "/select,\"" + path + "\"");
        }
    }
}

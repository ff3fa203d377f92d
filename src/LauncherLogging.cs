/*
 * Where the launcher keeps its logs: the folder of the shared diagnostic log, which the export
 * buttons fall back to showing when an export fails.
 */
namespace SelreRa
{
    public static class LauncherLogging
    {
        public static string RootDirectory { get { return Log.Current.DirectoryPath; } }
    }
}

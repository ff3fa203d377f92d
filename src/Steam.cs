/*
 * Reads what a chosen Steam or Steam China client has installed. The client is known by its file
 * name, steam.exe or steamchina.exe. Libraries lists the client folder and every library folder
 * named in steamapps/libraryfolders.vdf. Inspect finds the first library whose
 * appmanifest_570.acf describes Dota 2 and fills an Installation from that manifest, the game
 * folder and the workshop content folder of the map item.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SelreRa {
    public static class Steam {
        const string DotaAppId = "570";
        /// <summary>
        /// True for a path whose file name is steam.exe or steamchina.exe, ignoring case; the file
        /// itself is not checked.
        /// </summary>
        public static bool IsClientExecutable(string path) {
            if (string.IsNullOrWhiteSpace(path)) return false;
            string name = Path.GetFileName(path);
            return string.Equals(name, "steam.exe", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "steamchina.exe", StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// The URL scheme the client registers: steamchina for steamchina.exe, steam otherwise.
        /// </summary>
        public static string ClientScheme(string client) {
            return string.Equals(Path.GetFileName(client ?? ""), "steamchina.exe", StringComparison.OrdinalIgnoreCase) ? "steamchina" : "steam";
        }
        /// <summary>
        /// The client folder first, then each rooted library path from libraryfolders.vdf in file
        /// order, without repeats. Both the current layout ("0" { "path" "…" }) and the older one
        /// ("1" "…") are read. A missing file gives the client folder alone; an unreadable or
        /// malformed file throws.
        /// </summary>
        public static List<string> Libraries(string steamDirectory) {
            var roots = new List<string> { Path.GetFullPath(steamDirectory) };
            string file = Path.Combine(steamDirectory, "steamapps", "libraryfolders.vdf");
            if (!File.Exists(file)) return roots;
            Kv root = Kv.Parse(File.ReadAllText(file));
            Kv folders = root.Find("libraryfolders");
            if (folders == null) return roots;
            foreach (Kv entry in folders.Children) {
                if (entry.Key.Length == 0 || !entry.Key.All(char.IsDigit)) continue;
                string path = entry.Value ?? entry.Get("path");
                if (string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path)) continue;
                path = Path.GetFullPath(path);
                if (!roots.Any(known => InstallationPath.Same(known, path))) roots.Add(path);
            }
            return roots;
        }
        public static Installation Inspect(string steamExe) {
            return InspectForWorkshop(steamExe, new Installation().WorkshopId);
        }
        /// <summary>
        /// SteamExe stays empty when the client file does not exist. The first library holding
        /// appmanifest_570.acf is the game's library; its workshop folder is set even before the
        /// item is downloaded, and WorkshopPresent tells whether the item folder exists. When the
        /// library list cannot be read, only the client folder is searched and Warning says so.
        /// </summary>
        public static Installation InspectForWorkshop(string steamExe, string workshopId) {
            var result = new Installation { WorkshopId = workshopId };
            if (string.IsNullOrWhiteSpace(steamExe) || !File.Exists(steamExe)) { result.SelectionReason = "client_not_found"; return result; }
            result.SteamExe = Path.GetFullPath(steamExe);
            string clientDirectory = Path.GetDirectoryName(result.SteamExe);
            List<string> libraries;
            try { libraries = Libraries(clientDirectory); }
            catch (Exception ex) {
                if (!(ex is IOException || ex is UnauthorizedAccessException || ex is FormatException || ex is ArgumentException)) throw;
                Log.Write("Steam 库列表读取失败: " + ex.Message);
                result.Warning = "无法读取 Steam 库列表，只检查了客户端所在目录。";
                libraries = new List<string> { clientDirectory };
            }
            foreach (string library in libraries) {
                string manifest = Path.Combine(library, "steamapps", "appmanifest_" + DotaAppId + ".acf");
                if (!File.Exists(manifest)) continue;
                Kv app = Kv.Parse(File.ReadAllText(manifest)).Find("AppState");
                if (app == null || app.Get("appid") != DotaAppId) continue;
                int flags;
                result.DotaDirectory = Path.Combine(library, "steamapps", "common", app.Get("installdir") ?? "dota 2 beta");
                result.DotaBuildId = app.Get("buildid") ?? "";
                result.DotaStateFlags = int.TryParse(app.Get("StateFlags"), out flags) ? flags : 0;
                result.DotaPresent = File.Exists(Path.Combine(result.DotaDirectory, "game", "bin", "win64", "dota2.exe"));
                // Steam's app state bits: 2 update required, 256 update running, 512 update
                // paused, 1024 update started.
                result.DotaUpdatePending = (result.DotaStateFlags & (2 | 256 | 512 | 1024)) != 0;
                result.WorkshopDirectory = Path.Combine(library, "steamapps", "workshop", "content", DotaAppId, workshopId);
                result.WorkshopPresent = Directory.Exists(result.WorkshopDirectory);
                result.SelectionReason = "library=" + library;
                return result;
            }
            result.SelectionReason = "dota_not_found";
            return result;
        }
        /// <summary>
        /// Opens a web address or a steam:// link with the program the shell registers for it.
        /// </summary>
        public static void Open(string target) {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(target) { UseShellExecute = true });
        }
        /// <summary>
        /// The hinted client when it names an existing steam.exe or steamchina.exe, otherwise the
        /// client Steam records in the registry, otherwise "".
        /// </summary>
        public static string FindExe(string hint) {
            if (IsClientExecutable(hint) && File.Exists(hint)) return Path.GetFullPath(hint);
            string registered = Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamExe", null) as string;
            return IsClientExecutable(registered) && File.Exists(registered) ? Path.GetFullPath(registered) : "";
        }
    }
}

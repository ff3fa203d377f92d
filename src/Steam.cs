/*
 * Reads what a chosen Steam or Steam China client has installed. The client is known by its file
 * name, steam.exe or steamchina.exe. Libraries lists the client folder and every library folder
 * named in steamapps/libraryfolders.vdf. Inspect finds the first library whose
 * appmanifest_570.acf describes Dota 2 and fills an Installation from that manifest, the game
 * folder and the workshop content folder of the map item. The other members find, validate,
 * start and show the client, start the game with the map, deliver a match connection and tell
 * which client and game processes run.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;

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
            KeyValues root = KeyValues.Parse(File.ReadAllText(file));
            KeyValues folders = root.Find("libraryfolders");
            if (folders == null) return roots;
            foreach (KeyValues entry in folders.Children) {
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
                KeyValues app = KeyValues.Parse(File.ReadAllText(manifest)).Find("AppState");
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
        /// The registry roots where the two clients record their folder and executable.
        /// </summary>
        static readonly string[] ClientKeys = { "Software\\Valve\\Steam", "Software\\Valve\\SteamChina", "Software\\Valve\\Steam China" };
        public static string ClientName(string client) {
            return ClientScheme(client) == "steamchina" ? "蒸汽平台" : "Steam";
        }
        /// <summary>
        /// Trims blanks and the quotes a pasted path often carries.
        /// </summary>
        public static string NormalizePath(string text) {
            return (text ?? "").Trim().Trim('"').Trim();
        }
        /// <summary>
        /// "" when the path is usable or blank (blank means detect automatically), otherwise the
        /// message to show.
        /// </summary>
        public static string SelectedClientPathError(string path) {
            if (string.IsNullOrWhiteSpace(path)) return "";
            if (!Path.IsPathRooted(path) || !IsClientExecutable(path)) return "请选择 steam.exe 或 steamchina.exe 的完整路径。";
            if (!File.Exists(path)) return "所选客户端不存在，请重新选择 steam.exe 或 steamchina.exe。";
            return "";
        }
        /// <summary>
        /// The full path of an existing client executable, or an InvalidOperationException.
        /// </summary>
        public static string ValidateSelectedClient(string path) {
            if (string.IsNullOrWhiteSpace(path)) throw new InvalidOperationException("未找到 Steam 或蒸汽平台客户端，请在设置中选择 steam.exe 或 steamchina.exe。");
            string error = SelectedClientPathError(path);
            if (error != "") throw new InvalidOperationException(error);
            return Path.GetFullPath(path);
        }
        /// <summary>
        /// The executables a client's registry values point to: SteamExe itself, then both client
        /// names in SteamPath. Blank and relative values are skipped.
        /// </summary>
        public static List<string> InstallationCandidates(string steamPath, string steamExe) {
            var candidates = new List<string>();
            if (!string.IsNullOrWhiteSpace(steamExe) && Path.IsPathRooted(steamExe)) candidates.Add(steamExe);
            if (!string.IsNullOrWhiteSpace(steamPath) && Path.IsPathRooted(steamPath)) {
                candidates.Add(Path.Combine(steamPath, "steam.exe"));
                candidates.Add(Path.Combine(steamPath, "steamchina.exe"));
            }
            return candidates;
        }
        /// <summary>
        /// A chosen path is kept when it is valid and "" returned when it is not; with none chosen,
        /// the first existing client the registry names is used, or "".
        /// </summary>
        public static string FindExe(string manual) {
            manual = NormalizePath(manual);
            if (manual.Length > 0) return SelectedClientPathError(manual) == "" ? Path.GetFullPath(manual) : "";
            foreach (string root in ClientKeys) using (RegistryKey key = Registry.CurrentUser.OpenSubKey(root)) {
                if (key == null) continue;
                foreach (string candidate in InstallationCandidates(Convert.ToString(key.GetValue("SteamPath")), Convert.ToString(key.GetValue("SteamExe"))))
                    if (IsClientExecutable(candidate) && File.Exists(candidate)) return Path.GetFullPath(candidate);
            }
            return "";
        }
        public static bool DotaRunning() {
            return new WindowsGameProcesses("", false).LiveIds().Length > 0;
        }
        /// <summary>
        /// Image paths of the running steam and steamchina processes; a process that ends or
        /// refuses access while it is read is left out.
        /// </summary>
        public static string[] RunningClientPaths() {
            var paths = new List<string>();
            foreach (string name in new[] { "steam", "steamchina" })
                foreach (Process process in Process.GetProcessesByName(name)) using (process) {
                    try { using (VerifiedProcessHandle handle = VerifiedProcessHandle.Open(process.Id, false)) if (handle.IsAlive) paths.Add(handle.ImagePath); }
                    catch (Win32Exception) { }
                }
            return paths.ToArray();
        }
        public static bool ClientRunning(string steamExe) {
            return RunningClientPaths().Any(path => InstallationPath.Same(path, steamExe));
        }
        /// <summary>
        /// A direct start of the client; silent keeps a starting client in the tray.
        /// </summary>
        public static ProcessStartInfo ClientStartInfo(string steamExe, bool silent) {
            return new ProcessStartInfo(steamExe, silent ? "-silent" : "") { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(steamExe) };
        }
        static void StartClient(string steamExe, string arguments) {
            steamExe = ValidateSelectedClient(steamExe);
            ProcessStartInfo start = ClientStartInfo(steamExe, false);
            start.Arguments = arguments;
            using (ProcessLaunchPolicy.Start<Process>(start, true, Process.Start)) { }
        }
        /// <summary>
        /// Starts the selected client in the tray unless it already runs.
        /// </summary>
        public static void EnsureClient(string steamExe) {
            steamExe = ValidateSelectedClient(steamExe);
            if (ClientRunning(steamExe)) return;
            Log.Info("client", "client_started", "client=" + steamExe);
            using (ProcessLaunchPolicy.Start<Process>(ClientStartInfo(steamExe, true), true, Process.Start)) { }
        }
        /// <summary>
        /// Starting the client again brings the running one to the front.
        /// </summary>
        public static void ShowClient(string steamExe) { StartClient(steamExe, ""); }
        public static void OpenDownloads(string steamExe) { OpenClientPage(steamExe, "open/downloads"); }
        /// <summary>
        /// Hands the client its own link, such as steam://nav/games/details/570.
        /// </summary>
        public static void OpenClientPage(string steamExe, string page) {
            StartClient(steamExe, ClientScheme(steamExe) + "://" + page);
        }
        /// <summary>
        /// Opens a web page or file in its default program.
        /// </summary>
        public static void Open(string target) {
            using (Process.Start(new ProcessStartInfo(target) { UseShellExecute = true })) { }
        }
        /// <summary>
        /// The client arguments that start Dota 2 with the map: with the control configuration
        /// executed, or with the console enabled when that configuration was not written.
        /// </summary>
        internal static string LaunchArguments(bool withControl, bool wtf) {
            string arguments = withControl ? Game.Arguments : Game.ArgumentsWithoutControl;
            return wtf ? arguments.Replace(Game.MapCommand, Game.WtfMapCommand) : arguments;
        }
        /// <summary>
        /// check runs before the start and before any shell retry, so a changed map or a game
        /// that appeared in between stops the launch.
        /// </summary>
        public static void Launch(string steamExe, bool withControl, bool wtf, Action check) {
            steamExe = ValidateSelectedClient(steamExe);
            check();
            ProcessStartInfo start = ClientStartInfo(steamExe, false);
            start.Arguments = LaunchArguments(withControl, wtf);
            Log.Info("client", "map_launch_requested", "client=" + steamExe + "; arguments=" + start.Arguments);
            using (ProcessLaunchPolicy.Start<Process>(start, true, Process.Start, check, true)) { }
        }
        /// <summary>
        /// The connect link goes through the shell only when the scheme's registered handler is
        /// the selected client; otherwise, or when the shell refuses, the client gets the link
        /// directly.
        /// </summary>
        public static void LaunchMatch(string steamExe, MatcherConnection connection, Action check, CancellationToken token, bool requestElevation) {
            steamExe = ValidateSelectedClient(steamExe);
            string scheme = ClientScheme(steamExe), uri = connection.ClientUri(scheme == "steamchina");
            ProcessStartInfo client = ClientStartInfo(steamExe, false);
            client.Arguments = uri;
            MatchConnectionDelivery.Send<Process>(new ProcessStartInfo(uri) { UseShellExecute = true }, client, Process.Start, check, token, delegate {
                string handler;
                return MatchConnectionDelivery.ReadProtocolAssociation(scheme, out handler) == 0 && InstallationPath.Same(handler, steamExe);
            }, requestElevation);
        }
        /// <summary>
        /// The client keeps one signed-in account; the selected client is brought to the front so
        /// the user switches the account there.
        /// </summary>
        public static void SwitchFixedClientAccount(LauncherSteamAccount account, string clientPath) {
            Log.Info("client", "account_switch_requested", "client=" + clientPath + "; account=" + (account == null ? 0 : account.AccountId));
            ShowClient(clientPath);
        }
    }
}

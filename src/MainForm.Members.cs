/*
 * The main window's members that its own handlers, the WPF launcher surface and the records
 * workspace call and that no other MainForm file holds. Each hands the work to the member or class
 * that already does it: inspection, saving, the lobby and map-folder opener, the map download and
 * repair, the launch workflow and the self-update start-up record.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace SelreRa
{
    public sealed partial class MainForm : ChromeForm
    {
        /// <summary>
        /// The backing field of ShellChanged; RefreshPresentation raises it after every redraw.
        /// </summary>
        Action presentationChanged;
        /// <summary>
        /// UploadLaunchFailure uploads at most once per launcher run; nothing sets
        /// postLaunchAutoUploaded, so only the first flag decides.
        /// </summary>
        bool autoDiagnosticUploaded, postLaunchAutoUploaded;

        /// <summary>
        /// Runs once, on the first Shown: the client inspection and the news read go together, and
        /// once both are done the start-up of this launcher version is reported healthy to the
        /// self-updater, which also queues its clean-up.
        /// </summary>
        async Task RunStartupAsync()
        {
            await Task.WhenAll(InspectClientAsync(true), RefreshNews(false));
            if (IsDisposed) return;
            try { new SelfUpdateInstaller(UpdateDeployment.Current).Healthy(Program.UpdateStart); }
            catch (Exception ex) { Log.Write("Self-update health: " + ex.Message); }
        }

        /// <summary>The "重新检测" button: an inspection that also checks the client's link protocol.</summary>
        Task InspectAsync() { return InspectClientAsync(true); }

        /// <summary>
        /// The shell's save: the path and option go through SaveClientSettingsAsync, which saves
        /// and inspects again. A save that did not take throws its message, so ShellSave puts the
        /// old path back.
        /// </summary>
        async Task InspectAsync(string path, bool explicitProtocolCheck, bool minimizeAfter)
        {
            if (!await SaveClientSettingsAsync(path, minimizeAfter))
                throw new InvalidOperationException(pathError ? pathErrorMessage : L.T("等待客户端检测完成后再保存。"));
        }

        void Status(string text) { status = text; RefreshPresentation(); }

        /// <summary>
        /// The shell's order of targets (map folder, party features, a named map, the store) mapped
        /// onto OpenLobbyAsync's.
        /// </summary>
        Task OpenLobbyOrMapFolderAsync(bool openMapFolder, bool social = false, string map = null, bool store = false)
        {
            return OpenLobbyAsync(social, openMapFolder, map, store);
        }

        /// <summary>
        /// Download reports reach the form only while this download is its operation. The final
        /// "complete" report shows the re-check with an indefinite bar.
        /// </summary>
        void ReportDownloadProgress(CancellationTokenSource download, OperationProgress p)
        {
            if (operation != download || closing || IsDisposed) return;
            phase = p.Phase == "download" ? "正在更新地图" : "正在检查地图更新";
            status = p.Phase == "complete" ? "正在复核地图最新版本…" : p.DisplayMessage;
            percent = p.Phase == "complete" ? -1 : p.Percent;
            RefreshPresentation();
        }

        /// <summary>
        /// Without confirmRepair, runs the update-only launch workflow; otherwise a repair. Either
        /// way the installation is validated again and a map that is still not local fails.
        /// </summary>
        Installation InstallMissingMap(LauncherOperations operations, IProgress<OperationProgress> progress, Action confirmRepair, CancellationToken token)
        {
            if (confirmRepair == null)
            {
                operations.SetUpdateOnly();
                var session = new LaunchSession();
                session.Move(LaunchState.Preparing);
                LaunchWorkflow.Run(operations, session, token, progress, true);
            }
            else operations.Repair(token, progress, confirmRepair);
            Installation loaded = ValidateLaunch();
            if (!WorkshopCheckPolicy.HasLocalMap(loaded))
                throw new InvalidOperationException("Steam 更新结束后仍未找到完整地图，已停止启动。请检查下载后重试。");
            return loaded;
        }

        /// <summary>
        /// The launch phase text for a workflow report, in the wording HandleLaunchFailure reads
        /// to choose the recovery action.
        /// </summary>
        static string LaunchPhase(string code)
        {
            switch (code)
            {
                case "connect": return "正在连接 Steam";
                case "login": return "等待客户端登录";
                case "download": return "正在更新地图";
                case "launch": case "engine": return "正在进入游戏";
                default: return "正在检查地图更新";
            }
        }

        /// <summary>
        /// The lobby surface's map update: refused unless the launcher is idle, the session open
        /// on this map and the account still selected; the game must be installed and not running.
        /// </summary>
        async Task<bool> RepairDismissedMap(FixedLobbySession session, string map, LauncherSteamAccount account)
        {
            if (closing || IsDisposed || UpdaterApplying || busy || inspecting || waitingForGame || protocolPreparing || fixedLobbyOpening
                || session.IsClosed || session.Map != map || !InstallationPath.Same(SelectedClientPath(), account.ClientPath)) return false;
            var state = await Task.Run(delegate { return new { Installation = Steam.Inspect(account.ClientPath), GameRunning = Steam.DotaRunning() }; });
            if (session.IsClosed || state.GameRunning || !state.Installation.DotaPresent || !InstallationPath.Same(SelectedClientPath(), account.ClientPath)) return false;
            return await DownloadMissingMapAsync(state.Installation, account, null, session.Cancellation) != null;
        }

        /// <summary>
        /// The records workspace claims the game page while it draws a launch result, through the
        /// guard the lobby and map operations share; the claim fails while the launcher works.
        /// </summary>
        internal Task<bool> TryClaimGameLaunchAsync()
        {
            if (closing || busy || inspecting || waitingForGame || fixedLobbyOpening || UpdaterApplying) return Task.FromResult(false);
            fixedLobbyOpening = true;
            return Task.FromResult(true);
        }

        internal void ReleaseGameLaunchClaim() { fixedLobbyOpening = false; RefreshPresentation(); }

        /// <summary>
        /// "本机开图": launches the game with this map on this machine. False when the map is
        /// unknown or the launcher cannot start a launch now.
        /// </summary>
        internal bool EnableMap(string map)
        {
            if ((map != "dota" && map != "wtf") || !ShellSnapshot().CanConfigure || preview) return false;
            LaunchAsync(map == "wtf");
            return true;
        }

        /// <summary>
        /// "更新本机地图": brings the map up to date and, when that ended without a failure,
        /// shows the given text as the status.
        /// </summary>
        internal async Task PrepareAllMaps(string done)
        {
            await UpdateLocalGameMap();
            if (IsDisposed || failed) return;
            status = done;
            RefreshPresentation();
        }

        /// <summary>The workspace's notes after a language switch: the same path as the shell's "notes" command.</summary>
        internal void ShowNotes() { ShellCommand("notes"); }
    }
}

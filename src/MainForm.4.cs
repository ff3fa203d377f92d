/*
 * Runs the launcher's main form: it checks the local game setup, refreshes workshop news, starts
 * or reuses Dota 2 with a current map, handles recovery and diagnostics, and paints both the full
 * and the compact layouts. Control moves through a small set of shared flags (busy,
 * waitingForGame, running, inspecting, failed) together with status, phase and percent. The entry
 * points check these flags before they start, and the paint methods read them to pick colours,
 * text and progress bars. Each state change is followed by UpdatePresentation or
 * RefreshPresentation, so the screen always shows the latest values. Run is the long path: resolve
 * the installation, detect or close Dota, connect to Steam, download the map, launch, then watch
 * the process.
 */
namespace SelreRa;

using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Linq;

public sealed partial class MainForm : ChromeForm {
    /// <summary>
    /// Holds the map chosen for the next fixed-lobby launch. OpenFixedLobby reads it once and
    /// clears it, so a later launch never reuses a stale choice.
    /// </summary>
    internal string SelectedLobbyMap { get; set; }

    private async Task CheckNews() {
        // During the first StartupNewsDelay after startup, the fetch waits for the remaining time.
        // Example: if the delay is D and D/4 has already passed, it waits 3D/4 while showing the
        // refreshing state.
        var deferred = startupNow.Elapsed < StartupNewsDelay;
        if (deferred) {
            refreshingNews = true;
            UpdatePresentation();
            // The wait uses newsLifetime's token, so disposing the form cancels it, and the
            // OperationCanceledException ends this method.
            await Task.Delay(StartupNewsDelay - startupNow.Elapsed, newsLifetime.Token);
        }
        // The checking indicator is set again only when there are no cached notes; a refresh on
        // top of existing news keeps showing the cached state.
        if (news == null) refreshingNews = true;
        UpdatePresentation();
        var result = await NotesApi.CurrentAsync(newsLifetime.Token);
        refreshingNews = false;
        // The form may have been disposed or cancelled during the await. Touching fields or
        // painting after that would act on a dead form.
        if (newsLifetime.IsCancellationRequested || IsDisposed) return;
        news = result;
        // A null Notes means the catalog could not be read. The status tells the user this does
        // not block launching, and the local-version check below is skipped.
        if (result.Notes == null) status = L.T("工坊公告暂时离线，不影响启动。");
        UpdatePresentation();
        if (result.Notes == null) return;
        try {
            // An empty path is passed when no workshop folder was detected, so Read still returns
            // a version object that can be compared below.
            var local = LocalWorkshopVersion.Read(
                installation.WorkshopPresent ? installation.Workshop : "");
            localVersion = local.WithCatalogIdentity(result.Notes);
            // The local map is stale if either its download version or its file size differs from
            // the catalog. In that case the cached map is deleted and the installation is marked
            // as having no workshop map, so Run will download it again.
            if (result.Notes.DownloadVersionMismatch(local.WorkshopUpdated) ||
                result.Notes.MapArtifactMismatch(local.Size)) {
                localVersion = local.MarkMismatched(result.Notes);
                new LocalWorkshopCache().Delete(installation.Workshop);
                installation.WorkshopPresent = false;
                // The stale-map hint replaces the status only when the launcher is idle on the
                // home page, so it never overwrites launch progress, an error, or the settings
                // view.
                if (!busy && !waitingForGame && !running && !compact &&
                    !settingsPage && !failed) {
                    status = L.T("检测到旧工坊图，请启动游戏进行更新。");
                }
            }
            UpdatePresentation();
        }
        catch (OperationCanceledException) { return; }
        catch (Exception x) {
            Log.Write("Background local-version refresh failed: " + x.Message);
        }
        // The second fetch is skipped only when the change notes are already present, current, and
        // were not reported as unavailable.
        if (result.Notes.HasChanges && result.Notes.ChangesCurrent &&
            !result.ChangesUnavailable) {
            return;
        }
        // The two flags ask for file and map details only when the catalog actually has a file id
        // and a map download URL, judged by whether those strings are non-empty.
        var fetched = await NotesApi.FetchAsync(
            result.Notes, result.Notes.FileId.Length > 0,
            result.Notes.MapDownloadUrl.Length > 0, newsLifetime.Token);
        if (newsLifetime.IsCancellationRequested || IsDisposed) return;
        news = fetched;
        UpdatePresentation();
    }

    private string SelectedClientPath() {
        // Lookup order: a saved preference (normalized) first, then the path found during
        // installation resolution, then Steam.FindExe with an empty hint. The first non-empty
        // source wins.
        if (!string.IsNullOrWhiteSpace(preferences.SteamExe)) return Steam.NormalizePath(preferences.SteamExe);
        if (!string.IsNullOrEmpty(installation.SteamExe)) return installation.SteamExe;
        return Steam.FindExe("");
    }

    /// <summary>
    /// This is async void, so every exception is caught here and logged. An exception escaping an
    /// async void method would be raised on the UI synchronization context.
    /// </summary>
    private async void RefreshQueryClient(LauncherSteamAccount observedAccount = null) {
        try {
            // An account passed in by the caller skips detection. If no account is available, or
            // the script host is gone, nothing is sent.
            var account = observedAccount ??
                await new LauncherSteamAccountDetector().DetectAsync();
            if (script == null || script.IsDisposed || account == null) return;
            script.InvokeScript("setQueryClient",
                account.SteamId64, account.AccountName, false);
        }
        catch (Exception x) {
            Log.Write("Launcher account detection failed: " + x.Message);
        }
    }

    private Task Inspect() { return InspectClientAsync(false); }

    private async Task InspectClientAsync(bool explicitProtocolCheck) {
        // Inspection never runs during a launch or while waiting for the game, because replacing
        // installation then would change the paths Run is using.
        if (busy || waitingForGame) return;
        // On the settings page the unsaved text box value is inspected; elsewhere the saved
        // preference is used.
        var requestedPath = settingsPage
            ? Steam.NormalizePath(steamPath.Text) : preferences.SteamExe;
        // Path errors are cleared only outside the settings page, so a validation message stays
        // visible while the user edits the path.
        if (!settingsPage) {
            pathError = false;
            pathErrorMessage = "";
        }
        failed = false;
        inspecting = true;
        status = L.T("正在检查本机游戏环境…");
        UpdatePresentation();
        // The news refresh starts alongside the installation lookup; it is not awaited here.
        CheckNews();
        try {
            // The result replaces the shared installation that SelectedClientPath, the environment
            // panel and CheckNews read.
            installation = await Installation.ResolveAsync(requestedPath);
            inspecting = false;
            if (IsDisposed) return;
            if (!installation.DotaPresent) {
                SetError(L.T("未在 Steam 资料库中找到 DOTA 2。请确认 Dota 2（AppID 570）已安装并完成更新。"));
                return;
            }
            // A missing workshop map is not an error here: the status says the map will be
            // installed on launch. While the game is running it counts as detected.
            status = installation.WorkshopPresent || running
                ? L.T("已检测") : L.T("启动时将安装 SelreRa 地图");
            phase = L.T("正在检查");
            failed = false;
            recoveryAction = RecoveryAction.None;
            UpdatePresentation();
        }
        catch (Exception x) {
            inspecting = false;
            if (IsDisposed) return;
            SetError(x.Message + "\n" + x.StackTrace);
        }
    }

    private async Task SaveSettings(bool returnToLauncher = true) {
        try {
            // IOException while saving is retried with a linear backoff: 100 ms, 200 ms, up to
            // 1500 ms, for 15 retries and about 12 s in total. On the sixteenth attempt the
            // exception filter no longer matches, so the error reaches the outer catch and
            // SetError.
            for (int attempt = 0; ; attempt++) {
                try {
                    // Only the path text and an AutoDiagnostics value of true are written; every
                    // other preference field keeps its default in the saved object.
                    new Preferences {
                        SteamExe = steamPath.Text,
                        AutoDiagnostics = true
                    }.Save();
                    pathError = false;
                    pathErrorMessage = "";
                    status = returnToLauncher
                        ? L.T("设置已保存") : L.T("请选择客户端路径");
                    UpdatePresentation();
                    if (returnToLauncher) await ShowLauncher();
                    return;
                }
                catch (IOException) when (attempt < 15) {
                    await Task.Delay(100 * (attempt + 1));
                }
            }
        } catch (Exception x) {
            SetError(x.Message);
        }
    }

    private Task Run() { return Run(false); }

    internal async Task Run(bool wtfMap) {
        // Every blocking state is checked so two launches, or a launch during an update or an
        // inspection, can never overlap.
        if (busy || running || waitingForGame || UpdaterApplying || inspecting) return;
        try {
            failed = false;
            recoveryAction = RecoveryAction.None;
            // This token is what the cancel button cancels and what the later checks poll. The
            // finally block disposes it only when Run is not handing off to game polling.
            operation = new CancellationTokenSource();
            busy = true;
            status = L.T("正在准备 Dota 2"); phase = L.T("正在准备 Dota 2"); percent = -1;
            UpdatePresentation();

            // The installation is resolved again because the game or map may have changed since
            // the last inspection.
            var install = await Installation.ResolveAsync(preferences.SteamExe);
            installation = install;
            if (!install.DotaPresent) {
                SetError(L.T("游戏文件状态已变化，请重新检查。"), RecoveryAction.Refresh);
                return;
            }
            // A missing map clears localVersion and deletes any leftover cache, so the download
            // below starts clean.
            if (!install.WorkshopPresent) {
                localVersion = null;
                new LocalWorkshopCache().Delete(install.Workshop);
            }

            RunningDotaProcess process = null;
            try {
                process = await Task.Run(() => Dota.Detect(install.DotaDirectory));
            }
            catch (Exception x) {
                // A defective running-game probe must not permanently brick the
                // launcher. Treat it as absent, log the cause, and try once.
                Log.Write(L.T("Dota process detection failed; opening a new launch. ") +
                    x.Message);
                process = null;
            }
            GameInstance activeGame = null;
            // A running Dota that maps to a GameInstance is reused. A running Dota without one
            // must be closed before a new launch.
            if (process != null) {
                try { activeGame = GameInstance.FindForDota(process); }
                catch (Exception x) {
                    activeGame = null;
                    Log.Write("Unable to inspect running game: " + x.Message);
                }
            }
            bool reuseRunningGame = activeGame != null;
            if (!reuseRunningGame && process != null) {
                // Declining the close prompt ends the launch with an error instead of starting a
                // second Dota.
                bool close = await ownedDotaClose.AskAsync(DialogOwner);
                if (!close) {
                    SetError(L.T("未结束现有 Dota 2，已取消本次连接。"));
                    return;
                }
                busy = false;
                status = L.T("正在结束 Dota 2"); phase = L.T("正在结束 Dota 2");
                percent = -1;
                UpdatePresentation();
                bool closed = false;
                try {
                    // Dota.Close runs on the thread pool and gets 30 as its limit. A false result
                    // or an exception both end the launch with the Retry recovery action.
                    closed = await Task.Run(() => Dota.Close(install.DotaDirectory, 30));
                }
                catch (Exception x) {
                    SetError(L.T("无法结束 Dota 2：") + x.Message,
                        RecoveryAction.Retry);
                    return;
                }
                if (!closed) {
                    SetError(L.T("无法结束现有 Dota 2，已取消本次连接。"), RecoveryAction.Retry);
                    return;
                }
                if (ownedDotaClose != null) ownedDotaClose.GameExited();
                busy = true; status = phase;
                UpdatePresentation();
                if (operation != null && operation.IsCancellationRequested) return;
            }
            if (cancel.Visible) cancel.Text = L.T("取消");
            status = L.T("正在连接 Steam");
            phase = L.T("正在连接 Steam");
            // The map flow is published before connecting, and the inner finally block clears it
            // again whatever the download or launch outcome.
            FixedLobbyLaunch.Publish(MapFlowForLaunch(wtfMap));
            Task<SteamClientConnection> connection = SteamClient.ConnectAsync(
                SelectedClientPath(), installation.SteamExe, acceptDetectedClient: true);
            // If Steam connects within 800 ms, no waiting-for-login state is shown. Otherwise the
            // loop checks about every 500 ms (250 ms of delay plus a 250 ms race) and leaves early
            // if the records window is closing.
            var ready = await Task.WhenAny(connection, Task.Delay(800));
            if (ready != connection) {
                if (ownedDotaClose != null)
                    ownedDotaClose.SetStartupStep(StartupStep.SteamClientLogin);
                waitingForGame = true;
                status = L.T("正在等待 Steam 客户端登录…");
                phase = status;
                UpdatePresentation();
                while (ready != connection) {
                    if (recordsWindow != null && recordsWindow.IsClosing) return;
                    await Task.Delay(250);
                    if (recordsWindow != null && recordsWindow.IsClosing) return;
                    ready = await Task.WhenAny(connection, Task.Delay(250));
                }
                waitingForGame = false;
            }
            // The connection is disposed after the map download and the launch request, before the
            // launcher waits for the process.
            using (var steam = await connection) {
                if (operation != null && operation.IsCancellationRequested) return;
                if (ownedDotaClose != null)
                    ownedDotaClose.SetStartupStep(StartupStep.SteamClientReady);
                if (!install.WorkshopPresent) {
                    status = L.T("正在安装 SelreRa 地图"); phase = status;
                } else {
                    status = L.T("正在更新地图"); phase = status;
                }
                percent = 0;
                notesOperation = new CancellationTokenSource();
                try {
                    await steam.WaitForReadyAsync(operation.Token);
                    UpdatePresentation();
                    // The linked token lets either the whole operation or just notesOperation
                    // cancel the map download.
                    var token = CancellationTokenSource.CreateLinkedTokenSource(
                        operation.Token, notesOperation.Token);
                    // Without cached news, a NotesResult with null Notes is passed in. The map is
                    // downloaded through steam.DownloadUpdatedMapAsync, with Sha256File.Section
                    // passed to FetchAsync.
                    news = await NotesApi.FetchAsync(news ?? new NotesResult { Notes = null },
                        true, true, token.Token, Sha256File.Section,
                        steam.DownloadUpdatedMapAsync);
                    // localVersion is re-read after the download so the environment panel shows
                    // the map that is now installed.
                    localVersion = LocalWorkshopVersion.Read(install.Workshop, news.Notes);
                    if (ownedDotaClose != null)
                        ownedDotaClose.MapReady();
                    status = L.T("正在进入游戏");
                    phase = L.T("正在进入游戏");
                    percent = 100;
                    UpdatePresentation();
                    await steam.LaunchDotaAsync(install.DotaDirectory);
                }
                finally {
                    notesOperation = null;
                    FixedLobbyLaunch.Clear();
                }
            }
            // Waits 5 s after the launch request, then checks cancellation again before the
            // waiting state starts.
            await Task.Delay(5000);
            if (operation != null && operation.IsCancellationRequested) return;
            busy = false;
            waitingForGame = true;
            // No Dota was running before, so the launcher waits for a new process.
            // Dota.WaitForStart gets 180 as its limit and is polled like the Steam login, leaving
            // early if the records window closes.
            if (process == null) {
                var task = Task.Run(() => Dota.WaitForStart(
                    install.DotaDirectory, 180,
                    ownedDotaClose == null ? (ProcessStartRequest)null : ownedDotaClose.BindStarted));
                var started = await Task.WhenAny(task, Task.Delay(1000));
                while (started != task) {
                    if (recordsWindow != null && recordsWindow.IsClosing) return;
                    await Task.Delay(250);
                    if (recordsWindow != null && recordsWindow.IsClosing) return;
                    started = await Task.WhenAny(task, Task.Delay(250));
                }
                waitingForGame = false;
                if (ownedDotaClose != null) ownedDotaClose.SubmitEvidence();
                // A null result means no Dota process appeared. The running state is cleared only
                // when recoverDotaClose is unset; otherwise the crash-recovery view may be shown
                // first, and both paths end with a timeout error.
                if (task.Result == null) {
                    if (recoverDotaClose == null) {
                        running = false;
                        community67Title.SetRunning(false);
                    }
                    else if (ownedDotaClose != null && ownedDotaClose.CrashRecoveryReady &&
                        recoverDotaClose != null) {
                        if (recordsWindow != null && !recordsWindow.IsDisposed) {
                            recordsWindow.ShowDotaCloseHandling(recoverDotaClose);
                            await recoverDotaClose.ObserveCrashRecoveryAsync();
                        }
                    }
                    SetError(L.T("等待 Dota 2 启动超时。请确认游戏是否弹出了 Steam 认证或登录界面；关闭游戏后再重试。"), RecoveryAction.Retry);
                    return;
                }
                process = task.Result;
                GameInstance replacementInstance;
                try {
                    // The new process is bound to the records window when one exists, or else
                    // watched through dotaProcess. Failing to inspect it is logged and the process
                    // is still bound.
                    replacementInstance = GameInstance.FindForDota(process);
                }
                catch (Exception x) {
                    replacementInstance = null;
                    Log.Write("Unable to inspect replacement Dota instance: " +
                        x.Message);
                }
                if (recordsWindow != null)
                    recordsWindow.BindDotaInstance(process, replacementInstance);
                else
                    dotaProcess.Observe(process);
                if (ownedDotaClose != null) ownedDotaClose.SetStartupStep(StartupStep.DotaStarted);
                status = L.T("Dota 2 已启动"); phase = status;
                UpdatePresentation();
                // Blocks until the launched Dota exits, then clears the running state and releases
                // the process from dotaProcess.
                process.WaitForExit();
                running = false;
                if (ownedDotaClose != null) ownedDotaClose.LocalGameExited();
                community67Title.LocalGameExited();
                dotaProcess.Clear(process);
                UpdatePresentation();
                return;
            }
            // This path runs when a Dota was already running before the launch. It binds that
            // detected process only if it was closed rather than reused, and skips observing it
            // again if dotaProcess already holds it.
            if (!reuseRunningGame && process != null) {
                GameInstance replacementInstance;
                try { replacementInstance = GameInstance.FindForDota(process); }
                catch (Exception x) {
                    replacementInstance = null;
                    Log.Write("Unable to inspect reset Dota instance: " + x.Message);
                }
                if (recordsWindow != null)
                    recordsWindow.BindDotaInstance(process, replacementInstance);
                else if (dotaProcess.Process != process)
                    dotaProcess.Observe(process);
            }
            running = true; community67Title.SetRunning(true);
            if (ownedDotaClose != null) {
                // The launch is bound only once per LaunchId, so repeated calls for the same
                // launch do not reset its state.
                if (ownedDotaClose.Current == null || ownedDotaClose.Current.LaunchId != launch.LaunchId) {
                    ownedDotaClose.Bind(launch, process, reuseRunningGame, ownsRunningGame: !reuseRunningGame,
                        dotaAlreadyRunning: reuseRunningGame);
                    // A bootstrap failure is stored at once as a crashed session record for this
                    // process and launch, timestamped in Unix milliseconds.
                    if (launch.BootstrapFailure != null) {
                        recoveredRecord = new RunningGameRecord(
                            installation.DotaDirectory, process.Id, process.StartTimeUtc,
                            process.Handle, launch.LaunchId, "crashed",
                            Evidence.ExperimentalToggleFailure,
                            launch.BootstrapFailure, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                        new SessionRecordStore().Save(recoveredRecord);
                    }
                }
                ownedDotaClose.MapReady();
                ownedDotaClose.DetectionReady();
            }
            if (operation != null && operation.IsCancellationRequested) return;
            // PollGame takes over while waitingForGame stays set. That is also why the finally
            // block keeps operation alive in this case.
            PollGame();
        }
        catch (OperationCanceledException) {
            // Cancellation is not a failure: all flags return to idle and the status reads as
            // cancelled, with no recovery action.
            failed = false; busy = false; waitingForGame = false; running = false;
            status = L.T("连接已取消"); phase = L.T("连接已取消");
            recoveryAction = RecoveryAction.None;
            community67Title.SetRunning(false);
            UpdatePresentation();
        }
        catch (Exception x) { SetError(x.Message + "\n" + x.StackTrace); }
        finally {
            // Startup evidence is submitted according to the end state, which is labelled
            // waiting_for_game, failed or idle.
            if (ownedDotaClose != null && StartupEvidenceSink.ShouldSubmitListener(
                waitingForGame ? "waiting_for_game" : failed ? "failed" : "idle"))
                ownedDotaClose.SubmitEvidence();
            if (!waitingForGame && !running) community67Title.SetRunning(false);
            // The busy flag, the cancel label and the operation token are torn down only when Run
            // is not handing off to PollGame or the game wait, because those still observe
            // operation.
            if (!waitingForGame) {
                if (busy) busy = false;
                if (cancel.Visible) cancel.Text = L.T("取消");
                if (operation != null) { operation.Dispose(); operation = null; }
                UpdatePresentation(); RefreshPresentation();
            }
        }
    }

    private async void PollGame() {
        // Checks every 3 s and stops early on cancellation. The loop ends only when other code
        // clears waitingForGame.
        while (waitingForGame) {
            await Task.Delay(3000);
            if (operation != null && operation.IsCancellationRequested) return;
        }
        running = false;
        community67Title.SetRunning(false);
        if (news != null) {
            // The map version is re-read after the game ends so the environment panel reflects any
            // change. A failure is only logged.
            try { localVersion = LocalWorkshopVersion.Read(installation.Workshop, news.Notes); }
            catch (Exception x) { Log.Write("Final map refresh failed: " + x.Message); }
        }
        UpdatePresentation();
    }

    private void SetError(string message, RecoveryAction recovery = RecoveryAction.Retry) {
        // Every error becomes the footer status and is logged. The recovery action defaults to
        // Retry unless the caller picks another.
        failed = true; status = message; recoveryAction = recovery;
        Log.Write(message);
        UpdateButtons();
        RefreshPresentation();
    }

    private void Recover() {
        // Recovery only acts on a failed, idle launcher. Retry and Refresh actions have no handler
        // here, so the method does nothing for them.
        if (!failed || busy || waitingForGame || UpdaterApplying || inspecting) return;
        if (recoveryAction == RecoveryAction.Settings) {
            ShowSettings(true);
            steamPath.Focus();
            return;
        }
        if (recoveryAction == RecoveryAction.Client) {
            try {
                // If ane is set it is called with the selected client path. Otherwise the client
                // is shown through Steam unless the form is in preview mode. A failure switches
                // recovery to Settings so the user can fix the path.
                if (ane != null) {
                    ane(SelectedClientPath());
                } else if (!preview) Steam.ShowClient(SelectedClientPath());
            } catch (Exception x) { SetError(x.Message, RecoveryAction.Settings); }
        }
    }

    private void OpenExternal(string target) {
        try {
            // If anf is set the target is passed to it. Otherwise Steam.Open is used unless the
            // form is in preview mode.
            if (anf != null) anf(target);
            else if (!preview) Steam.Open(target);
        }
        catch (Exception x) { SetError(x.Message); }
    }

    /// <summary>
    /// Opens the target. Failures are surfaced in the footer.
    /// </summary>
    private void Open(string target) {
        // Unlike OpenExternal, this calls Steam.Open directly, including in preview mode.
        try { Steam.Open(target); }
        catch (Exception x) { SetError(x.Message); }
    }

    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e);
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        // All coordinates below are design units scaled uniformly by unit. The full layout spans
        // about 1018 by 720 of them.
        g.ScaleTransform(unit, unit);

        if (compact) { PaintCompact(g); return; }

        Theme.CardBox(g, new RectangleF(0, 0, 195, 720), Theme.Sidebar, 18);
        // The sidebar card has rounded corners of radius 18. Filling the strip from x 175 to 195
        // covers its right-hand corners so that edge meets the divider at x 195 squarely.
        using (Brush r = new SolidBrush(Theme.Sidebar)) g.FillRectangle(r, 175, 0, 20, 720);
        using (Pen p = new Pen(Theme.Border)) {
            g.DrawLine(p, 195, 20, 195, 700);
            g.DrawLine(p, 220, 57, 1018, 57);
        }
        DrawMark(g, 44, 56, 19, Theme.Gold);
        Theme.TextAt(g, "CYMETIX", 23, Theme.Gold, new RectangleF(78, 35, 110, 32), true);
        Theme.TextAt(g, "对战平台", 10, Theme.Muted, new RectangleF(28, 94, 155, 22));
        Theme.TextAt(g, "DOTA 2  /  CUSTOM GAME", 10, Theme.Muted, new RectangleF(235, 23, 310, 20));
        Theme.TextAt(g, "YOUR BUILD.\nYOUR LEGEND.", 14, Theme.Muted, new RectangleF(27, 488, 150, 53), true);
        Theme.TextAt(g, "技能自由组合\n每一局，都有新可能。", 11, Theme.Muted, new RectangleF(27, 551, 151, 48));
        Theme.TextAt(g, "CYMETIX  ·  v" + UpdateMessages.DisplayVersion(
            System.Reflection.Assembly.GetExecutingAssembly().GetName().Version),
            10, Theme.Muted, new RectangleF(27, 678, 157, 20));

        if (settingsPage) PaintSettings(g);
        else PaintHome(g);

        Theme.CardBox(g, new RectangleF(240, 646, 742, 52), Color.FromArgb(21, 26, 35), 10);
        // Status colours: red when failed, gold while busy or waiting, mint when idle. The status
        // line narrows from 706 to 590 when failed.
        Theme.StatusLine(g, status, failed ? Theme.Error : busy || waitingForGame ? Theme.Gold : Theme.Mint,
            failed ? Theme.Error : busy || waitingForGame ? Theme.Text : Theme.Muted,
            new RectangleF(255, 657, failed ? 590 : 706, 30), 6, 19);
        if (busy || waitingForGame) {
            Theme.CardBox(g, new RectangleF(255, 690, 710, 2), Theme.Border, 1);
            // Progress bar width: 710 × percent / 100 with a minimum of 3, or 71 (a tenth of the
            // bar) when percent is negative. Example: 50% gives 355, and 0% gives 3.
            float w = percent >= 0 ? Math.Max(3, 710 * percent / 100f) : 71;
            Theme.CardBox(g, new RectangleF(255, 690, w, 2), Theme.Mint, 1);
        }
        if (preview) Theme.TextAt(g, "界面预览", 9, Theme.Muted, new RectangleF(933, 698, 79, 16));
    }

    private void PaintHome(Graphics g) {
        Theme.TextAt(g, "游戏主页", 23, Theme.Text, new RectangleF(239, 79, 430, 40), true);
        Theme.TextAt(g, "欢迎回来，准备好创造你的下一套传奇组合。", 12, Theme.Muted, new RectangleF(240, 123, 650, 25));

        RectangleF hero = new RectangleF(240, 161, 742, 237);
        using (GraphicsPath card = Theme.Round(hero, 18)) {
            using (LinearGradientBrush b = new LinearGradientBrush(hero,
                Color.FromArgb(37, 39, 43), Color.FromArgb(29, 41, 44), 20)) g.FillPath(b, card);
        }
        DrawHero(g);
        Theme.CardBox(g, hero, Color.FromArgb(175, 30, 36, 41), 18);
        PaintHeroNotes(g, hero);
        // The badge shows the current phase during a launch, a red not-finished label after a
        // failure, and a fixed label otherwise.
        Theme.CardBox(g, new RectangleF(263, 183, 165, 25), failed ? Color.FromArgb(56, 36, 38) : Color.FromArgb(57, 50, 39), 12);
        Theme.TextAt(g, failed ? "启动未完成" : busy || waitingForGame ? phase : "DOTA 2  游廊", 11,
            failed ? Theme.Error : Theme.Gold, new RectangleF(279, 186, 143, 20), true);
        Theme.TextAt(g, "SelreRa", 43, Theme.Text, new RectangleF(260, 218, 453, 65), true);
        // The tagline is drawn only when neither the recover nor the cancel button is visible.
        if (!recover.Visible && !cancel.Visible)
            Theme.TextAt(g, failed ? "操作未完成，请查看下方提示。"
                : running ? "游戏正在运行" : "不被英雄定义，让技能成为你的主场。", 13,
                failed ? Theme.Error : Theme.Muted, new RectangleF(263, 278, 310, 27));
        Theme.TextAt(g, LaunchConsequence, 12, running ? Theme.Gold : Theme.Muted,
            new RectangleF(264, 374, 690, 23));

        Theme.CardBox(g, new RectangleF(240, 415, 491, 132), Theme.Card, 14);
        PaintEnvironment(g);
        Theme.CardBox(g, new RectangleF(747, 415, 235, 132), Theme.Card, 14);
        PaintSteps(g);

        Theme.TextAt(g, "快捷工具", 12, Theme.Muted, new RectangleF(240, 558, 500, 20));
        // The diagnostics note is hidden whenever the diagnostic badge is visible.
        if (!diagnosticBadge.Visible) {
            Theme.TextAt(g, "启动失败将上传脱敏诊断 · 保留 30 天", 11, Theme.Muted,
                new RectangleF(410, 558, 560, 22));
        }
    }

    private void PaintCompact(Graphics g) {
        using (Brush r = new SolidBrush(Theme.Sidebar)) g.FillRectangle(r, 0, 0, 126, 540);
        using (Pen p = new Pen(Theme.Border)) {
            g.DrawLine(p, 126, 14, 126, 526);
            g.DrawLine(p, 144, 54, 760, 54);
        }
        DrawMark(g, 20, 35, 12, Theme.Gold);
        Theme.TextAt(g, "CYMETIX", 16, Theme.Gold, new RectangleF(40, 22, 82, 29), true);
        Theme.TextAt(g, "DOTA 2  /  CUSTOM GAME", 11, Theme.Muted, new RectangleF(144, 20, 172, 22));
        Theme.TextAt(g, "v" + UpdateMessages.DisplayVersion(
            System.Reflection.Assembly.GetExecutingAssembly().GetName().Version),
            11, Theme.Muted, new RectangleF(17, 505, 100, 22));
        Theme.TextAt(g, settingsPage ? "启动设置" : "游戏主页", 22, Theme.Text, new RectangleF(144, 62, 440, 37), true);

        if (settingsPage) { PaintCompactSettings(g); }
        else {
            RectangleF hero = new RectangleF(144, 108, 616, 186);
            Theme.CardBox(g, hero, Color.FromArgb(30, 38, 42), 16);
            // The compact hero clips DrawHero to the rounded card and restores the graphics state
            // right away, so later drawing is not clipped.
            GraphicsState s = g.Save();
            using (GraphicsPath path = Theme.Round(hero, 16)) g.SetClip(path);
            DrawHero(g);
            g.Restore(s);
            PaintHeroNotes(g, hero);
            Theme.TextAt(g, "SelreRa", 32, Theme.Text, new RectangleF(160, 124, 292, 47), true);
            Theme.TextAt(g, failed ? "操作未完成，请查看下方提示。"
                : running ? "游戏正在运行" : "不被英雄定义，让技能成为你的主场。", 12,
                failed ? Theme.Error : Theme.Muted, new RectangleF(162, 174, 290, 26));
            Theme.TextAt(g, LaunchConsequence, 12, running ? Theme.Gold : Theme.Muted,
                new RectangleF(162, 266, 580, 25));
            Theme.CardBox(g, new RectangleF(144, 308, 616, 92), Theme.Card, 14);
            PaintEnvironment(g);
            Theme.TextAt(g, "快捷工具", 12, Theme.Muted, new RectangleF(144, 408, 100, 22));
            if (!diagnosticBadge.Visible) Theme.TextAt(g, "失败时自动上传诊断 · 30 天", 11, Theme.Muted, new RectangleF(340, 408, 420, 22));
        }
        Theme.CardBox(g, new RectangleF(144, 493, 616, 34), Color.FromArgb(21, 26, 35), 10);
        Theme.StatusLine(g, status, failed ? Theme.Error : busy || waitingForGame ? Theme.Gold : Theme.Mint,
            failed ? Theme.Error : Theme.Muted, new RectangleF(156, 497, failed ? 475 : 592, 26), 6, 17);
        if (busy || waitingForGame) {
            Theme.CardBox(g, new RectangleF(156, 525, 592, 2), Theme.Border, 1);
            // Same progress rule as the full layout, on a 592-unit bar: the indeterminate width is
            // 59, and the minimum while progressing is 3.
            Theme.CardBox(g, new RectangleF(156, 525, percent >= 0 ? Math.Max(3, 592 * percent / 100f) : 59, 2), Theme.Mint, 1);
        }
    }

    private void PaintCompactSettings(Graphics g) {
        Theme.CardBox(g, new RectangleF(144, 108, 616, 204), Theme.Card, 14);
        Theme.TextAt(g, "客户端路径", 14, Theme.Text, new RectangleF(160, 120, 580, 25), true);
        using (Pen p = new Pen(Theme.Border)) g.DrawLine(p, 160, 185, 594, 185);
        Theme.TextAt(g, pathError ? pathErrorMessage : "留空自动检测；仅检测失败时手动选择客户端。", 12, pathError ? Theme.Error : Theme.Muted, new RectangleF(162, 191, 580, 35));
        Theme.TextAt(g, "启动前确认地图为最新版；版本一致时无需重复下载。", 11, Theme.Muted,
            new RectangleF(162, 270, 580, 36));
        Theme.CardBox(g, new RectangleF(144, 324, 616, 114), Theme.Card, 14);
        Theme.TextAt(g, "日志与诊断", 14, Theme.Text, new RectangleF(160, 332, 580, 25), true);
        Theme.TextAt(g, "失败时自动上传脱敏诊断；保留 30 天，日志最多 1 MB。", 11, Theme.Muted,
            new RectangleF(160, 359, 584, 34));
    }

    private void PaintSteps(Graphics g) {
        Theme.TextAt(g, "一键启动流程", 13, Theme.Text, new RectangleF(767, 433, 195, 24), true);
        // Phases compared against these literal strings count as preflight and highlight step 0.
        bool preflight = phase == "准备启动" || phase == "正在准备 Dota 2"
            || phase == "正在结束 Dota 2" || phase == "正在连接 Steam"
            || phase == "等待客户端登录";
        // Step highlight: 2 while entering the game or waiting for it, 0 in preflight, 1 for any
        // other busy phase, and -1 (nothing lit) when idle.
        int active = phase == "正在进入游戏" || waitingForGame ? 2 : preflight ? 0 : busy ? 1 : -1;
        // The first step's label changes to the closing-Dota text while an existing game is being
        // closed.
        string[] items = { phase == "正在结束 Dota 2" ? "正在结束 Dota 2" : "检查 / 复用游戏", "检查并更新地图", "进入 SelreRa" };
        for (int i = 0; i < items.Length; i++) {
            int top = 469 + i * 24; Color c = active == i ? Theme.Mint : Theme.Muted;
            Theme.TextAt(g, (i + 1).ToString("D2"), 10, c, new RectangleF(768, top, 28, 20), true, true, true);
            Theme.TextAt(g, items[i], 11, c, new RectangleF(799, top, 170, 20), active == i, true, true);
        }
    }

    private void PaintEnvironment(Graphics g) {
        Theme.TextAt(g, "游戏环境", 13, Theme.Text,
            compact ? new RectangleF(162, 315, 220, 22) : new RectangleF(260, 433, 220, 22), true);
        // The client counts as installed exactly when the resolved SteamExe is non-empty. Dota
        // shows as good while running even if it is not detected as installed.
        DrawEnvironment(g, Steam.ClientName(installation.SteamExe), installation.SteamExe != "" ? "客户端已安装" : "未找到客户端", installation.SteamExe != "", compact ? 162 : 262);
        DrawEnvironment(g, "Dota 2", running ? "运行中" : installation.DotaPresent ? "已安装" : "未安装", installation.DotaPresent || running, compact ? 361 : 421);
        string map = MapState();
        // The map is ready when it is present and either no news has loaded yet or the local
        // version does not need an update for the current notes.
        bool mapReady = installation.WorkshopPresent && (news == null || !localVersion.NeedsUpdate(news.Notes));
        DrawEnvironment(g, "SelreRa", map, mapReady, compact ? 560 : 572);
    }

    // One shared environment renderer keeps compact and full layouts identical
    // except for the absolute centres supplied by PaintEnvironment.
    private void DrawEnvironment(Graphics g, string name, string text, bool good, int x) {
        Theme.TextAt(g, name, 11, Theme.Muted, new RectangleF(x, compact ? 341 : 470, 180, 20));
        // Good states use a mint marker, others gold. The compact layout uses lower rows and wider
        // status boxes (188 against 153).
        Theme.StatusLine(g, text, good ? Theme.Mint : Theme.Gold, Theme.Text,
            new RectangleF(x, compact ? 365 : 499, compact ? 188 : 153, 28), 5, 13);
    }

    private void PaintHeroNotes(Graphics g, RectangleF hero) {
        GraphicsState saved = g.Save();
        using (GraphicsPath clip = Theme.Round(hero, 18)) g.SetClip(clip);
        // The notes panel covers the right 58% of the hero card, starting at 42% of its width. The
        // bottom 65 units fade to near-opaque so the text stays readable over the artwork.
        RectangleF panel = new RectangleF(hero.X + hero.Width * .42f, hero.Y,
            hero.Width * .58f, hero.Height);
        using (LinearGradientBrush fill = new LinearGradientBrush(panel,
            Color.FromArgb(240, 30, 38, 42), Color.FromArgb(205, 30, 38, 42), 0f))
            g.FillRectangle(fill, panel);
        RectangleF notes = new RectangleF(panel.X, hero.Bottom - 65f, panel.Width, 65);
        using (LinearGradientBrush fade = new LinearGradientBrush(notes,
            Color.FromArgb(0, 30, 38, 42), Color.FromArgb(245, 30, 38, 42), 90))
            g.FillRectangle(fade, notes);

        WorkshopNotes current = news == null ? null : news.Notes;
        // The header shows the local update date as MM.dd and then a sync state. The checking
        // state takes priority over offline, and offline over change notes that are unavailable.
        string state = current == null ? "STEAM WORKSHOP"
            : "工坊更新 " + WorkshopNotes.LocalDate(current.UpdatedUnix).ToString("MM.dd") + "  ·  " +
            (refreshingNews ? "正在检查" : news.Offline ? "离线缓存"
            : news.ChangesUnavailable ? "说明已同步" : "已同步");
        // The compact header drops the prefix and the notes-unavailable case, leaving date plus
        // checking, offline or synced.
        if (compact && current != null) {
            state = WorkshopNotes.LocalDate(current.UpdatedUnix).ToString("MM.dd") + " · " +
                (refreshingNews ? L.T("正在检查") : news.Offline ? L.T("离线缓存") : L.T("已同步"));
        }
        Theme.TextAt(g, state, 11, Theme.Muted,
            compact ? new RectangleF(464, 124, 150, 22)
                    : new RectangleF(595, 190, 238, 22));
        Theme.TextAt(g, "公告与公开说明", compact ? 13 : 15, Theme.Text,
            compact ? new RectangleF(464, 151, 278, 25)
                    : new RectangleF(595, 222, 348, 26), true);
        // Without notes, the copy shows a syncing message while refreshing and a fallback message
        // otherwise. With notes, it gets a summary whose second argument is true only when the
        // change notes are current and available.
        string copy = current == null
            ? refreshingNews ? "正在同步最新说明…" : "暂时无法读取，可前往工坊查看原文。"
            : NotesText.CardSummary(
                current, current.ChangesCurrent && !news.ChangesUnavailable);
        string important = current == null ? "" :
            NotesText.Important(NotesText.FromBbCode(current.Description));
        // The compact layout shows the important line, in gold, in place of the summary. The full
        // layout shrinks the summary box from 105 to 66 to fit the important line drawn below it.
        string primary = compact && important != "" ? important : copy;
        Theme.TextAt(g, primary, 13,
            compact && important != "" ? Theme.Gold : Color.FromArgb(193, 204, 215),
            compact ? new RectangleF(464, 180, 278, 46)
                    : new RectangleF(595, 254, 354,
                        important == "" ? 105 : 66),
            false, current == null);
        // The important line is added only when the summary does not already contain it, so it is
        // never shown twice.
        if (!compact && important != "" && !copy.Contains(important)) {
            Theme.TextAt(g, important, 12, Theme.Gold,
                new RectangleF(595, 335, 354, 37), false, false);
        }
        g.Restore(saved);
    }

    private static void DrawMark(Graphics g, float x, float y, float r, Color color) {
        using (Pen pen = new Pen(color, 1.6f)) {
            // Draws a diamond with its points at distance r from the centre, plus a slash from (x
            // − r/3, y + r/2) to (x + r/3, y − r/2).
            g.DrawPolygon(pen, new[] { new PointF(x, y - r), new PointF(x + r, y),
                new PointF(x, y + r), new PointF(x - r, y) });
            g.DrawLine(pen, x - r / 3, y + r / 2, x + r / 3, y - r / 2);
        }
    }

    private void DrawHero(Graphics g) {
        float cx = compact ? 661 : 861, cy = compact ? 198 : 260;
        // Six stacked ellipses at alpha 5 have radii from 93 (i = 6) down to 53 (i = 1). The
        // overlaps build a glow that gets denser toward the centre.
        for (int i = 6; i > 0; i--) using (Brush b = new SolidBrush(Color.FromArgb(5, Theme.Mint))) g.FillEllipse(b, cx - 45 - i * 8, cy - 45 - i * 8, 90 + i * 16, 90 + i * 16);
        using (Pen p = new Pen(Color.FromArgb(62, Theme.Mint), 1)) { g.DrawEllipse(p, cx - 75, cy - 75, 150, 150); g.DrawEllipse(p, cx - 88, cy - 88, 176, 176); }
        using (Pen p = new Pen(Color.FromArgb(134, Theme.Gold), 2)) { g.DrawArc(p, cx - 88, cy - 88, 176, 176, 195, 55); g.DrawArc(p, cx - 75, cy - 75, 150, 150, 22, 73); }
        DrawMark(g, cx, cy, 51, Theme.Gold); DrawMark(g, cx, cy, 37, Theme.Mint);
        for (int i = 0; i < 4; i++) {
            // Four small tiles sit at 45°, 135°, 225° and 315°, 98 units from the centre,
            // alternating gold and mint marks.
            double a = i * Math.PI / 2 + Math.PI / 4;
            float x = cx + (float)Math.Cos(a) * 98, y = cy + (float)Math.Sin(a) * 98;
            Theme.CardBox(g, new RectangleF(x - 17, y - 17, 34, 34), Color.FromArgb(30, 40, 43), 8);
            DrawMark(g, x, y, 8, i % 2 == 0 ? Theme.Gold : Theme.Mint);
        }
    }

    private void PaintSettings(Graphics g) {
        Theme.TextAt(g, "启动设置", 23, Theme.Text, new RectangleF(239, 79, 600, 40), true);
        Theme.TextAt(g, "按照你的习惯，准备好每一次启动。", 12, Theme.Muted, new RectangleF(240, 124, 680, 24));
        Theme.CardBox(g, new RectangleF(240, 175, 742, 237), Theme.Card, 16);
        Theme.TextAt(g, "客户端路径", 14, Theme.Text, new RectangleF(261, 196, 600, 26), true);
        using (Pen p = new Pen(Theme.Border)) g.DrawLine(p, 262, 282, 794, 282);
        Theme.TextAt(g, pathError ? pathErrorMessage : "留空自动检测；仅检测失败时手动选择客户端。", 12, pathError ? Theme.Error : Theme.Muted, new RectangleF(262, 291, 698, 35));
        Theme.TextAt(g, "启动前确认地图为最新版；版本一致时无需重复下载。", 11, Theme.Muted,
            new RectangleF(262, 370, 698, 26));

        Theme.CardBox(g, new RectangleF(240, 426, 742, 165), Theme.Card, 16);
        Theme.TextAt(g, "日志与诊断", 15, Theme.Text, new RectangleF(262, 444, 650, 27), true);
        // The diagnostics text follows the AutoDiagnostics preference, which SaveSettings always
        // stores as true.
        Theme.TextAt(g, preferences.AutoDiagnostics
            ? "启动失败会自动上传一次脱敏诊断，保留 30 天。"
            : "出现问题时可手动上传脱敏日志。",
            11, Theme.Muted, new RectangleF(262, 476, 698, 24));
        Theme.TextAt(g, "日志总量最多 1 MB；报告码可发到 QQ 群 123456789。",
            11, Theme.Muted, new RectangleF(262, 502, 698, 24));
    }
    protected override void Dispose(bool disposing) {
        if (disposing) {
            // Cancelling newsLifetime and operation lets any pending CheckNews or Run awaits end
            // through their cancellation paths instead of working on a disposed form.
            shellControllerClosed = true;
            if (recordsWindow != null) recordsWindow.Close();
            L.Changed -= LanguageChanged;
            timer.Dispose();
            newsTimer.Dispose();
            newsLifetime.Cancel();
            if (operation != null) operation.Cancel();
            if (updatePanel != null) updatePanel.Dispose();
            if (updater != null) updater.Dispose();
            if (diagnosticPanel != null) diagnosticPanel.Dispose();
            if (diagnostics != null) {
                // The Changed handler is removed before disposal so diagnostics cannot call back
                // into this form.
                diagnostics.Changed -= UpdateDiagnosticUi;
                diagnostics.Dispose();
            }
        }
        base.Dispose(disposing);
        if (disposing) {
            // The cached fonts are disposed only after base.Dispose has disposed the child
            // controls that may still use them.
            foreach (Font font in controlFonts.Values) font.Dispose();
            controlFonts.Clear();
        }
    }

    async Task CheckClientProtocolAsync(string selected, int revision, bool explicitCheck) {
        if (string.IsNullOrWhiteSpace(selected)) return;
        // One prompt instance is created lazily and kept in websitePrompt for later checks.
        var prompt = websitePrompt ?? new SteamProtocolPrompt();
        websitePrompt = prompt;
        // The probe is started before the registration query is awaited, so the two run at the
        // same time.
        var availability = prompt.ProbeAsync();
        var current = await prompt.HasRegisteredClientAsync();
        if (availability != null) await availability;
        var server = await SteamProtocolOwner.ReadListenerAsync();
        // The evidence combines the selected path, whether a client is already registered, whether
        // no listener process is present (no listener, or a process id of zero or less), and
        // whether a registration draft can be resolved from the Steam roots.
        var evidence = new SteamProtocolEvidence(selected, current,
            server == null || server.Value.ProcessId <= 0,
            ProtocolRegistrationDraft.Resolve(installation == null ? new string[0] :
                installation.SteamRoots.ToArray()) != null);
        var ownership = SteamProtocolPreflight.Evaluate(evidence);
        // If the page revision changed during the awaits, this result is stale and is dropped
        // without touching any state.
        if (pageRevision != revision) return;
        protocolAvailable = ownership.Writable;
        // Without write access, every protocol-present field is cleared. A message is shown only
        // when ownership could not be determined at all.
        if (!ownership.Writable) {
            protocolPresent = false;
            protocolPresentKnown = false;
            protocolSourcePath = "";
            if (ownership.Unavailable) {
                await prompt.ShowMessageAsync(shellEnabled ? recordsWindow : null,
                    L.T("无法确认 Steam 客户端链接的当前归属。为保护配置，本次不会重新注册。"));
            }
            return;
        }
        // Registration that is writable but not applicable counts as already present and owned, so
        // nothing is registered.
        if (!ownership.Applicable) {
            protocolPresent = true;
            protocolOwned = true;
            protocolPresentKnown = true;
            protocolPrompted = false;
            return;
        }
        bool registered;
        try { registered = await prompt.RegisterAsync(); }
        catch (Exception x) { Log.Write("Steam client-link registration failed: " + x.Message); return; }
        // The revision is checked again after the awaited registration, and a false result leaves
        // the state untouched.
        if (pageRevision != revision || !registered) return;
        protocolPresent = true;
        protocolOwned = true;
        protocolPresentKnown = true;
        protocolPrompted = false;
        // The restart hint appears only when the user asked for the check.
        if (explicitCheck) {
            await prompt.ShowMessageAsync(shellEnabled ? recordsWindow : null,
                L.T("已配置 Steam 客户端链接，请重启客户端后再次检测。"));
        }
    }

    Task<bool> ProtocolPromptAsync(string title, string message, string accept, string cancel) {
        // The themed prompt is used when the shell window is available. Otherwise a MessageBox is
        // shown.
        if (shellEnabled && recordsWindow != null && !recordsWindow.IsDisposed)
            return SteamProtocolPrompt.ShowAsync(recordsWindow.ContentRoot,
                title, message, accept, cancel);
        var result = MessageBox.Show(DialogOwner, message, title,
            cancel == null ? MessageBoxButtons.OK : MessageBoxButtons.YesNo,
            MessageBoxIcon.Information,
            cancel == null ? MessageBoxDefaultButton.Button1 : MessageBoxDefaultButton.Button2);
        // A null cancel label shows a single OK button, and the result is always true. Otherwise
        // Yes/No is shown with No as the default, and only Yes returns true.
        return Task.FromResult(cancel == null || result == DialogResult.Yes);
    }

    internal async void OpenFixedLobby() {
        // Uses the same busy guards as Run, so a lobby launch cannot overlap another launch.
        if (busy || running || waitingForGame || UpdaterApplying || inspecting) return;
        ErrorRetryController retry = null;
        // A retry clears the failure and the map choice, brings the lobby surface forward, and
        // starts a plain Run without waiting for it.
        retry = new ErrorRetryController(delegate {
            failed = false; busy = false; SelectedLobbyMap = null;
            CurrentRecordsWorkspace().Activate(RecordsWorkspaceSurface.Lobby);
            Task ignored = Run(); ignored.GetHashCode();
        });
        RecordsWorkspaceForm workspace = recordsWindow;
        // The selected map is captured and the property cleared before the async work, so the
        // retry delegate and later calls never see this choice again.
        string selectedMap = SelectedLobbyMap;
        SelectedLobbyMap = null;
        workspace.DiagnosticsButton.Visibility = System.Windows.Visibility.Collapsed;
        await workspace.RunLobbyLaunchAsync(async delegate {
            await OpenFixedLobbyAsync(selectedMap);
            return true;
        }, retry);
    }
}

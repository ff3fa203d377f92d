/*
 * Drives one launch attempt from the account check to the game start. Prepare confirms the Steam
 * account on every call, but only once per instance does it select the installation and ready a
 * game-control object, either reusing, restarting or cold-preparing Dota 2. UpdateMap proves
 * online that the workshop map is current, and when it is not, it updates or repairs the map
 * through a helper worker process or an independent download. Launch consumes that proof,
 * re-checks the files, and then either submits a match connection or starts the game. The proof is
 * the pair verifiedManifest and verifiedFingerprint, and because mapVerified is cleared by each
 * Launch, a successful Update must come before every Launch.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace SelreRa {
    /// <summary>
    /// Keeps per-attempt state across Prepare, Update or Repair, Launch and Stop, so one instance
    /// serves one attempt; prepared and ReusingGame are never reset to false by Prepare itself.
    /// </summary>
    public sealed class LauncherOperations : ILauncherOperations, ILaunchPreparation {
        /// <summary>
        /// steamExe is the selected client passed to every Steam and installation call; executable
        /// is both the process that Stop shuts down and the program started as the map worker in
        /// UpdateCore.
        /// </summary>
        readonly string steamExe, executable;
        /// <summary>
        /// The delegates below are the replaceable pieces; the shorter constructors fill in the
        /// online check, the default policy, the native session and the SteamCmdWorkshop download.
        /// </summary>
        readonly Func<Installation, IGameLaunchControl> controlFactory;
        readonly Func<Installation, CancellationToken, WorkshopVersionCheck> verifyCurrent;
        readonly Func<WorkshopCheckPolicy> policyFactory;
        readonly Func<Installation, IGameLaunchControl, IWorkshopGameSession> sessionFactory;
        readonly Func<string, CancellationToken, IProgress<OperationProgress>, Action, string> independentDownload;
        /// <summary>
        /// Replaced on each UpdateMap pass and set to null at its start, so CheckSession only
        /// checks a session created by the current update.
        /// </summary>
        IWorkshopGameSession gameSession;
        readonly LaunchAccountGuard accountGuard;
        IGameLaunchControl control;
        /// <summary>
        /// Set once the one-time part of Prepare finishes; later Prepare calls still re-confirm the
        /// account but skip installation selection and game handling.
        /// </summary>
        bool prepared;
        /// <summary>
        /// Set only when UpdateMap proves the map; Launch clears it before doing anything else, so
        /// every Launch needs a fresh proof.
        /// </summary>
        bool mapVerified;
        /// <summary>
        /// In update-only mode Prepare never touches a running game, and UpdateMap treats the game
        /// as owned by the user.
        /// </summary>
        bool updateOnly;
        Action requireIdleForMapUpdate;
        /// <summary>
        /// Fingerprint of the installed map taken at proof time; ValidateMapProof compares it with
        /// a fresh fingerprint just before launching.
        /// </summary>
        string verifiedFingerprint;
        /// <summary>
        /// Manifest returned by the online check; the installed map must still match it when
        /// ValidateMapProof runs.
        /// </summary>
        string verifiedManifest;
        /// <summary>
        /// When set, a launch becomes a match submission, and every read of it must return a
        /// connection or the step fails with "Match connection unavailable".
        /// </summary>
        Func<CancellationToken, MatcherConnection> matchConnection;
        Action<MatcherConnection> observeMatchDelivery;
        Action checkMatchDelivery;
        Func<MatcherConnection, Action, CancellationToken, bool> tryMatchFallback;
        internal bool LaunchWtf { get; set; }
        /// <summary>
        /// Returns the guard's snapshot as it stands, which may change after ConfirmAccount runs.
        /// </summary>
        public LauncherSteamAccount LaunchAccount { get { return accountGuard.Snapshot; } }
        public void ConfirmAccount(CancellationToken token, IProgress<OperationProgress> progress) {
            // Validates the client and the Dota 2 install before the account prompt, so a missing
            // game fails before any account work starts.
            ValidateLaunch(steamExe);
            accountGuard.Prepare(token, progress);
        }

        /// <summary>
        /// Used between steps as a tripwire: it throws if the confirmed account changed and, once a
        /// workshop session exists, it also throws if that session is no longer valid.
        /// </summary>
        void CheckSession() {
            accountGuard.Check();
            if (gameSession != null) gameSession.Check();
        }

        /// <summary>
        /// Reports whether a game process is running; it says nothing about whether a control
        /// channel to the game is usable.
        /// </summary>
        bool GamePresent() { return Steam.DotaRunning(); }

        public void SetUpdateOnly() {
            updateOnly = true;
        }
        /// <summary>
        /// requireIdle is called again at each guarded point of Prepare and UpdateMap, so it must
        /// be safe to call repeatedly and should throw to stop the operation.
        /// </summary>
        public void SetUpdateOnly(Action requireIdle) {
            updateOnly = true;
            requireIdleForMapUpdate = requireIdle;
        }
        public void SetMatchConnection(Func<CancellationToken, MatcherConnection> provider) {
            matchConnection = provider;
        }
        /// <summary>
        /// Besides the provider, it registers hooks that Launch uses: observe sees the connection
        /// before submission, check runs inside the content guard, and fallback may submit the
        /// match instead of Steam.LaunchMatch.
        /// </summary>
        internal void SetMatchConnection(Func<CancellationToken, MatcherConnection> provider, Action<MatcherConnection> observe, Action check, Func<MatcherConnection, Action, CancellationToken, bool> fallback) {
            SetMatchConnection(provider);
            observeMatchDelivery = observe;
            checkMatchDelivery = check;
            tryMatchFallback = fallback;
        }
        public bool ReusingGame { get; private set; }
        public bool MatchConnectionSubmitted { get; private set; }
        public bool UnconfirmedMatchSubmitted {
            // Returns false when control is not a RunningGameControl, and also before Prepare has
            // created one.
            get { RunningGameControl game = control as RunningGameControl; return game != null && game.UnconfirmedMatchSubmitted; }
        }

        /// <summary>
        /// Each overload fills in one more default and forwards to the next, ending at the full
        /// constructor.
        /// </summary>
        public LauncherOperations(string steam, string launcher, ILauncherSteamAccounts accounts = null, LauncherSteamAccount displayedAccount = null):this(steam,launcher,
            i=>new RunningGameControl(i),accounts,displayedAccount){}
        public LauncherOperations(string steam,string launcher,Func<Installation,IGameLaunchControl> factory,ILauncherSteamAccounts accounts = null,LauncherSteamAccount displayedAccount = null):this(steam,launcher,factory,StrictWorkshopVersion.CheckOnline,accounts,displayedAccount){}
        public LauncherOperations(string steam,string launcher,Func<Installation,IGameLaunchControl> factory,Func<Installation,CancellationToken,WorkshopVersionCheck> verifier,ILauncherSteamAccounts accounts = null,LauncherSteamAccount displayedAccount = null):this(steam,launcher,factory,verifier,()=>new WorkshopCheckPolicy(),accounts,displayedAccount){}
        public LauncherOperations(string steam,string launcher,Func<Installation,IGameLaunchControl> factory,Func<Installation,CancellationToken,WorkshopVersionCheck> verifier,Func<WorkshopCheckPolicy> policy,ILauncherSteamAccounts accounts = null,LauncherSteamAccount displayedAccount = null):this(steam,launcher,factory,verifier,policy,(i,channel)=>new WorkshopGameSession(i,channel),accounts,displayedAccount){}
        public LauncherOperations(string steam,string launcher,Func<Installation,IGameLaunchControl> factory,Func<Installation,CancellationToken,WorkshopVersionCheck> verifier,Func<WorkshopCheckPolicy> policy,Func<Installation,IGameLaunchControl,IWorkshopGameSession> sessions,ILauncherSteamAccounts accounts = null,LauncherSteamAccount displayedAccount = null):this(steam,launcher,factory,verifier,policy,sessions,(manifest,token,progress,check)=>new SteamCmdWorkshop().Download(manifest,token,progress,check),accounts,displayedAccount){}
        public LauncherOperations(string steam,string launcher,Func<Installation,IGameLaunchControl> factory,
            Func<Installation,CancellationToken,WorkshopVersionCheck> verifier,Func<WorkshopCheckPolicy> policy,
            Func<Installation,IGameLaunchControl,IWorkshopGameSession> sessions,
            Func<string,CancellationToken,IProgress<OperationProgress>,Action,string> downloader,
            ILauncherSteamAccounts accounts = null,LauncherSteamAccount displayedAccount = null) {
            steamExe=steam;
            executable=launcher;
            controlFactory=factory;
            verifyCurrent=verifier;
            policyFactory=policy;
            sessionFactory=sessions;
            independentDownload=downloader;
            // The guard's callback starts and shows the Steam client, presumably so the user can
            // sign in or switch accounts there.
            accountGuard = new LaunchAccountGuard(steam,
                accounts ?? new WindowsLauncherSteamAccounts(), displayedAccount,
                delegate {
                    Steam.EnsureClient(steam);
                    Steam.ShowClient(steam);
                });
        }

        /// <summary>
        /// The order matters: cancellation, then account confirmation, then, on the first call
        /// only, match connection, installation, control object and game handling, with the account
        /// re-checked before each state change.
        /// </summary>
        public void Prepare(CancellationToken token, IProgress<OperationProgress> progress) {
            token.ThrowIfCancellationRequested();
            ConfirmAccount(token, progress);
            if(prepared) return;
            MatcherConnection matcher = null;
            if(!updateOnly && matchConnection != null) {
                // The connection is fetched before the installation is inspected, so a missing
                // connection fails before any game or control work begins.
                matcher = matchConnection(token);
                if(matcher == null) throw new InvalidOperationException("Match connection unavailable.");
                accountGuard.Check();
            }
            Installation installation=ValidateLaunch(steamExe);
            Log.Info("installation","selected","client="+steamExe+"; dota="+installation.DotaDirectory+"; workshop="+installation.WorkshopDirectory+"; reason="+installation.SelectionReason);
            // A new control object is created only on the first Prepare; later updates and
            // launches use this same instance.
            control=controlFactory(installation);
            RunningGameControl running=control as RunningGameControl;
            if(running!=null) running.LaunchWtf=LaunchWtf;
            if(matcher != null) {
                // Never reuse, close, or restart a running Dota session from automatic
                // matchmaking. The later submission proves whether the UI is in an
                // eligible lobby; otherwise Steam correctly remains startup-only.
                accountGuard.Check();
                // Match mode returns here without reuse, restart or cold preparation, so
                // ReusingGame stays false and Launch goes straight to the match path.
                prepared=true;
                return;
            }
            if(updateOnly) {
                // Update-only mode only requires the caller's idle condition; it neither reuses
                // nor prepares the game.
                if(requireIdleForMapUpdate != null) requireIdleForMapUpdate();
                accountGuard.Check();
                prepared=true;
                return;
            }
            // Reuse happens only when a live probe of the running game succeeds; otherwise a
            // running game has to be restarted before control can be prepared cold.
            if(GameControlPreparation.TryReuse(control,token,progress,matcher != null)) {
                ReusingGame=true;
                Log.Info("launch","reuse_running_game","Live command-free probe confirmed the hidden channel.");
            } else {
                if(GamePresent()) {
                    if(updateOnly) throw new InvalidOperationException("Dota 2 控制通道尚未就绪，已停止开图。请等待主菜单后重试。");
                    if(matcher != null && running != null && running.CanPrepareUnloggedMatch) {
                        accountGuard.Check();
                        running.PrepareUnloggedMatch(token);
                        ReusingGame=true;
                        prepared=true;
                        return;
                    }
                    if(matcher != null) {
                        Log.Info("launch","automatic_match_restart_blocked","An unconfirmed control channel cannot authorize terminating the running game.");
                        throw new InvalidOperationException(L.T("Dota 2 已在运行，自动入局不会关闭游戏。请在大厅返回对局。"));
                    }
                    // A restart is allowed only when the control object reports that it needs
                    // initialization; any other running game is left alone and the launch stops.
                    if(running==null || !running.NeedsInitialization) throw new InvalidOperationException("Dota 2 控制通道尚未就绪，已停止开图。请等待主菜单后重试。");
                    accountGuard.Check();
                    running.PrepareRestart(token);
                    progress.Report(new OperationProgress("check",-1,"首次准备游戏控制通道 · 需要重启 Dota 2…"));
                    Log.Info("launch","control_initialization_restart","No usable saved control binding; restarting once before any map command.");
                    // Stop is reached here only without a match provider, since match mode
                    // returned earlier, so its match-connection restriction does not apply.
                    Stop(token,progress);
                }
                accountGuard.Check();
                // The cold path prepares control for a game that is not running, either because
                // none was found or because it was just stopped above.
                control.PrepareCold(token);
            }
            accountGuard.Check();
            prepared=true;
        }
        /// <summary>
        /// Launch consumes the map proof, re-validates the files against it, and then takes one of
        /// three routes: submitting a match, launching through the running game, or starting the
        /// game via Steam.
        /// </summary>
        public void Launch(CancellationToken token,IProgress<OperationProgress> progress){
            Prepare(token,progress);
            token.ThrowIfCancellationRequested();
            if(!mapVerified) throw new InvalidOperationException("地图版本未确认或文件已变化，已停止启动。请重新检查更新。");
            // Clearing the flag before any launch attempt means a failed or successful Launch both
            // require a new Update before the next try.
            mapVerified=false;
            MatcherConnection matcher = matchConnection==null?null:matchConnection(token);
            if(matchConnection!=null && matcher==null) throw new InvalidOperationException("Match connection unavailable.");
            if(matcher!=null) {
                if(observeMatchDelivery!=null) observeMatchDelivery(matcher);
                progress.Report(new OperationProgress("launch",-1,"正在通过客户端进入对局…"));
                // The content guard bundles the delivery check with the map proof; it runs once
                // before submission and is handed to the fallback and to Steam.LaunchMatch.
                Action contentGuard=delegate {
                    if(checkMatchDelivery!=null) checkMatchDelivery();
                    ValidateMapProof();
                };
                contentGuard();
                // When the fallback reports success, Steam.LaunchMatch is skipped; either route
                // marks the connection as submitted.
                if(tryMatchFallback!=null && tryMatchFallback(matcher,contentGuard,token)){MatchConnectionSubmitted=true;return;}
                Steam.LaunchMatch(steamExe,matcher,contentGuard,token,false);
                MatchConnectionSubmitted=true;
                return;
            }
            RunningGameControl runningControl=control as RunningGameControl;
            ValidateMapProof();
            progress.Report(new OperationProgress("launch",-1,"正在进入游戏 · 启动 SelreRa…"));
            // A game reused in Prepare, or one marked reusable by the update session, receives the
            // map command directly without a Steam launch.
            if(ReusingGame){
                CheckSession();
                control.LaunchRunning(token);
                return;
            }
            // If a game started after Prepare, it is used only when a new live probe succeeds;
            // otherwise the launch stops rather than starting a second instance.
            if(GamePresent()) {
                if(GameControlPreparation.TryReuse(control,token,progress)) {
                    ValidateMapProof();
                    ReusingGame=true;
                    CheckSession();
                    control.LaunchRunning(token);
                } else {
                    throw new InvalidOperationException("Dota 2 控制通道尚未就绪，已停止开图。请等待主菜单后重试。");
                }
                return;
            }
            token.ThrowIfCancellationRequested();
            CheckSession();
            // Hub arguments are quoted unless the control is a RunningGameControl that reports
            // ColdWithoutConfiguration; for example, a non-RunningGameControl factory always gets
            // quoting.
            bool quoteHubArguments=runningControl==null || !runningControl.ColdWithoutConfiguration;
            try {
                // The callback re-checks cancellation and the map proof, and refuses if a game has
                // appeared in the meantime.
                Steam.Launch(steamExe,quoteHubArguments,LaunchWtf,delegate{
                    token.ThrowIfCancellationRequested();
                    ValidateMapProof();
                    if(GamePresent()) throw new InvalidOperationException("Dota 2 已启动，请等待主菜单后重试。");
                });
            } catch(OperationCanceledException) {
                throw;
            } catch(Exception exception) {
                Log.Error("client","map_launch_failed","Client rejected map launch request.",exception);
                throw;
            }
        }

        /// <summary>
        /// Three things must hold for the proof to be valid: the local map exists, the installed
        /// manifest matches the verified one, and the fingerprint taken now equals the one recorded
        /// when the map was proven.
        /// </summary>
        void ValidateMapProof() {
            CheckSession();
            Installation current=ValidateLaunch(steamExe);
            if(!WorkshopCheckPolicy.HasLocalMap(steamExe) || !StrictWorkshopVersion.Matches(current,verifiedManifest) || verifiedFingerprint!=StrictWorkshopVersion.TryFingerprint(current))
                throw new InvalidOperationException("地图版本未确认或文件已变化，已停止启动。请重新检查更新。");
        }
        /// <summary>
        /// When a match provider is set, Stop closes the game only if the current connection
        /// explicitly allows restarting a running game.
        /// </summary>
        public void Stop(CancellationToken token,IProgress<OperationProgress> progress){
            accountGuard.Check();
            if(matchConnection!=null) {
                MatcherConnection matcher=matchConnection(token);
                if(matcher==null || !matcher.AllowRunningGameRestart) throw new InvalidOperationException(L.T("Dota 2 已在运行，自动入局不会关闭游戏。请在大厅返回对局。"));
            }
            // Failures other than cancellation are logged and rethrown, so the caller never
            // proceeds believing the game has stopped.
            try{
                // A controlled restart may close the local game, but never the user's
                // independent Steam lobby, party, or account session.
                GameProcessGuard.EnsureStopped(executable,token,progress,true);
            } catch(OperationCanceledException) {
                throw;
            } catch(Exception exception) {
                Log.Error("process","dota_stop_failed","Unable to confirm Dota 2 has stopped.",exception);
                throw;
            }
        }
        /// <summary>
        /// Quotes one argument so that standard Windows command-line parsing recovers it exactly:
        /// backslashes are doubled only before a quote or the closing quote. For example, a\"b
        /// becomes "a\\\"b", and C:\dir\ becomes "C:\dir\\".
        /// </summary>
        public static string QuoteArgument(string value){
            StringBuilder quoted=new StringBuilder("\"");
            int pendingBackslashes=0;
            foreach(char character in value){
                if(character=='\\') pendingBackslashes++;
                else{
                    // A run of n backslashes before a quote becomes 2n+1, so each one stays
                    // literal and the quote is escaped; elsewhere the run is copied unchanged.
                    if(character=='"') quoted.Append('\\',pendingBackslashes*2+1);
                    else quoted.Append('\\',pendingBackslashes);
                    quoted.Append(character);
                    pendingBackslashes=0;
                }
            }
            // Trailing backslashes are doubled so that the closing quote is not escaped.
            quoted.Append('\\',pendingBackslashes*2);
            quoted.Append('"');
            return quoted.ToString();
        }
        /// <summary>
        /// Requires steam_api64.dll under the Dota 2 directory at game\bin\win64 and returns its
        /// path; UpdateCore passes this path to the worker.
        /// </summary>
        public static string ValidateUpdate(string steamExe){
            Installation installation=ValidateLaunch(steamExe);
            string steamApiPath=Path.Combine(installation.DotaDirectory,"game","bin","win64","steam_api64.dll");
            if(!File.Exists(steamApiPath)) throw new FileNotFoundException("Dota 2 的 Steam 接口文件缺失，请在 Steam 中验证游戏文件完整性。",steamApiPath);
            return steamApiPath;
        }
        /// <summary>
        /// A worker may load only the SDK from the selected installation; the full paths are
        /// compared without regard to case, and a relative or blank path is rejected.
        /// </summary>
        public static string ValidateWorkerLibrary(string dll,string steamExe){
            if(string.IsNullOrWhiteSpace(dll) || !Path.IsPathRooted(dll)) throw new InvalidOperationException("Worker SDK path must be absolute.");
            string expected=Path.GetFullPath(ValidateUpdate(steamExe));
            if(!string.Equals(Path.GetFullPath(dll),expected,StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Worker SDK must belong to the selected Dota 2 installation.");
            return expected;
        }
        public static Installation ValidateLaunch(string steamExe){
            // The client path is validated and normalized before inspection, so the log and the
            // installation refer to the same client.
            steamExe=Steam.ValidateSelectedClient(steamExe);
            Installation installation=Steam.Inspect(steamExe);
            if(!installation.DotaPresent){
                // When Dota 2 is missing, the library folders that were searched are logged.
                Log.Info("installation","dota_not_found","client="+steamExe+"; libraries="+string.Join(";",Steam.Libraries(Path.GetDirectoryName(steamExe)).ToArray()));
                throw new InvalidOperationException("未在当前 Steam 或蒸汽平台的游戏库中找到 Dota 2，请确认安装位置后重试。");
            }
            return installation;
        }
        /// <summary>
        /// A repair must happen before any Prepare, since it relies on update-only mode with
        /// confirmIdentity as the guard. confirmIdentity also forces a reinstall even when the map
        /// is current.
        /// </summary>
        public void Repair(CancellationToken token, IProgress<OperationProgress> progress, Action confirmIdentity) {
            if(confirmIdentity==null) throw new ArgumentNullException("confirmIdentity");
            if(prepared) throw new InvalidOperationException();
            SetUpdateOnly(confirmIdentity);
            try { UpdateMap(token,progress,confirmIdentity); }
            finally { mapVerified=false; }
        }
        public void Update(CancellationToken token, IProgress<OperationProgress> progress) {
            UpdateMap(token,progress,null);
        }

        /// <summary>
        /// Loops until the map is proven: it checks online, returns early if the map is already
        /// current, waits for a natural game exit when updates are deferred, and otherwise runs a
        /// time-limited update through the session and worker, followed by a second online check.
        /// confirmRepair selects the independent reinstall.
        /// </summary>
        void UpdateMap(CancellationToken token,IProgress<OperationProgress> progress,Action confirmRepair) {
            mapVerified=false;
            gameSession=null;
            Prepare(token,progress);
            // Deferred mode comes from SetUpdateOnly with no idle action; it waits for the game to
            // exit by itself instead of controlling it.
            bool deferredWhileRunning=updateOnly && requireIdleForMapUpdate==null;
            // In update-only or match mode the running game belongs to the user, so the session is
            // not required to take game control unless this is a repair.
            bool usesRunningGame=updateOnly || matchConnection!=null;
            for(;;) {
            token.ThrowIfCancellationRequested();
            progress.Report(new OperationProgress("check",-1,"正在在线确认地图最新版本…"));
            Installation preflight=ValidateLaunch(steamExe);
            // The fingerprint is taken before the online check, so a file change during the
            // network call can be detected below.
            string preflightFingerprint=StrictWorkshopVersion.TryFingerprint(preflight);
            WorkshopVersionCheck online=verifyCurrent(preflight,token);
            accountGuard.Check();
            if(online==null || !StrictWorkshopVersion.ValidManifest(online.Manifest))
                throw new InvalidOperationException("暂时无法获取地图最新版本，已停止启动。请重试；若仍失败，请上传诊断日志。");
            verifiedManifest=online.Manifest;
            if(confirmRepair==null && online.IsCurrent && WorkshopCheckPolicy.HasLocalMap(steamExe) &&
                (online.VerifiedFingerprint!=null?online.VerifiedFingerprint==preflightFingerprint:StrictWorkshopVersion.Matches(preflight,online.Manifest))) {
                token.ThrowIfCancellationRequested();
                // The strict fingerprint must equal the earlier tentative one; if it differs, or
                // the tentative one was unavailable, the files are treated as having changed.
                verifiedFingerprint=StrictWorkshopVersion.Fingerprint(preflight);
                if(preflightFingerprint!=verifiedFingerprint) throw new InvalidOperationException("检查期间地图文件发生变化，请等待下载完成后重试。");
                accountGuard.Check();
                mapVerified=true;
                progress.Report(new OperationProgress("complete",100,"地图已是最新版 · 正在准备进入游戏…"));
                // This early return skips the final checks after the loop, because the proof has
                // already been established here.
                return;
            }
            if(deferredWhileRunning && GamePresent()) {
                // The wait happens outside the update timeout, so a long game session does not use
                // up the update time; after it, the loop repeats the online check because the map
                // may have changed.
                WaitForAutomaticUpdateIdle(token,progress);
                ReusingGame=false;
                continue;
            }
            WorkshopCheckPolicy policy=policyFactory();
            ValidateUpdate(steamExe);
            // The linked source cancels on either the caller's token or the policy's total time
            // limit; the catch below distinguishes between the two.
            using(CancellationTokenSource updateTimeout=CancellationTokenSource.CreateLinkedTokenSource(token)) {
                updateTimeout.CancelAfter(policy.TotalMilliseconds);
                try {
                    // The session gets the control object from Prepare; for the native session,
                    // the flags are set before its own Prepare runs.
                    gameSession=sessionFactory(preflight,control);
                    WorkshopGameSession native=gameSession as WorkshopGameSession;
                    if(native!=null) {
                        native.BackgroundUpdateOnly=deferredWhileRunning;
                        native.RequireGameControl=!usesRunningGame || confirmRepair!=null;
                    }
                    accountGuard.Check();
                    try { gameSession.Prepare(updateTimeout.Token,progress); }
                    catch(AutomaticMapUpdateDeferredException) {
                        if(!deferredWhileRunning) throw;
                        // The user may reuse the exiting session; never inject a map load.
                        gameSession=null;
                        ReusingGame=false;
                        continue;
                    }
                    accountGuard.Check();
                    if(usesRunningGame) {
                        // A private Steam client update proves no map was loaded. If the
                        // native backend was already open, it can then close the game
                        // after refusal, install, refresh, and verify the workshop map.
                        // A game that just proved control, however, remains eligible for
                        // one idle check after import rather than being restarted.
                        ReusingGame=native!=null && native.HasCapturedGame;
                        if(requireIdleForMapUpdate!=null) requireIdleForMapUpdate();
                        if(matchConnection!=null) {
                            if(matchConnection(updateTimeout.Token)==null) throw new InvalidOperationException("Match connection unavailable.");
                            accountGuard.Check();
                        }
                        // Only a repair on a captured game asks the control to ready the map
                        // update; a plain update in this mode leaves the game alone.
                        if(confirmRepair!=null && ReusingGame) ((IWorkshopMapControl)control).PrepareMapUpdate(updateTimeout.Token,progress);
                        // Workshop files that are still held open block the update with
                        // LobbyMapInUseException rather than being overwritten.
                        if(!WorkshopImport.FilesReleased(WorkshopImport.DirectoryFor(preflight))) throw new LobbyMapInUseException();
                    } else if(ReusingGame && control is IWorkshopMapControl) ((IWorkshopMapControl)control).PrepareMapUpdate(updateTimeout.Token,progress);
                    if(confirmRepair!=null) {
                        progress.Report(new OperationProgress("download",-1,"正在校验并重新安装地图…"));
                        // The download callback re-checks the session and the identity while
                        // downloading, and both are checked again afterwards before the files are
                        // imported.
                        string repaired=independentDownload(online.Manifest,updateTimeout.Token,progress,delegate {
                            CheckSession();
                            confirmRepair();
                        });
                        updateTimeout.Token.ThrowIfCancellationRequested();
                        CheckSession();
                        confirmRepair();
                        // An empty result means the download did not pass verification, so nothing
                        // is imported.
                        if(string.IsNullOrEmpty(repaired)) throw new InvalidOperationException("地图文件校验失败，已停止安装。");
                        // A non-null stage makes UpdateCore run the import worker on the
                        // downloaded files instead of the client-update worker.
                        UpdateCore(updateTimeout.Token,progress,policy,online.Manifest,repaired);
                    } else {
                        try { UpdateCore(updateTimeout.Token,progress,policy,online.Manifest,null); }
                        catch(WorkshopClientUnavailableException unavailable) {
                            // Preserve native single-writer order: never inject a map load or
                            // restart the game while either downloader may own workshop files.
                            updateTimeout.Token.ThrowIfCancellationRequested();
                            // The flag is set by the failed worker's cleanup; a second download
                            // must not start while that process may still hold workshop files.
                            if(policy.WorkerNotReleased) throw new InvalidOperationException("地图检查工作进程尚未退出，请稍后重试。");
                            CheckSession();
                            Log.Info("workshop","independent_route_selected",unavailable.Message);
                            progress.Report(new OperationProgress("download",-1,"Steam 未开始下载 · 正在切换独立地图下载…"));
                            string independent=independentDownload(online.Manifest,updateTimeout.Token,progress,delegate {
                                CheckSession();
                            });
                            updateTimeout.Token.ThrowIfCancellationRequested();
                            CheckSession();
                            // The policy is requested from the factory again rather than reusing
                            // the one that observed the failed worker.
                            UpdateCore(updateTimeout.Token,progress,policyFactory(),online.Manifest,independent);
                        }
                    }
                    CheckSession();
                    progress.Report(new OperationProgress("check",-1,"正在复核地图最新版本…"));
                    WorkshopVersionCheck autoCheck=verifyCurrent(ValidateLaunch(steamExe),updateTimeout.Token);
                    CheckSession();
                    // The re-check must return the same manifest as the first check, and the
                    // installed files must match it; a newer version published mid-update fails
                    // here.
                    if(autoCheck==null || !StrictWorkshopVersion.ValidManifest(autoCheck.Manifest) || autoCheck.Manifest!=online.Manifest || !StrictWorkshopVersion.Matches(ValidateLaunch(steamExe),autoCheck.Manifest))
                        throw new InvalidOperationException("地图版本在更新期间发生变化或尚未安装完成，已停止启动。请重新检查更新。");
                    // The session decides whether the game can be reused for Launch; break leaves
                    // the loop, and the final checks follow.
                    ReusingGame=gameSession.Ready(updateTimeout.Token,progress);
                    break;
                } catch(OperationCanceledException) {
                    // If the caller cancelled, this rethrows as cancellation; any other
                    // cancellation came from the policy timeout and is reported as a timeout.
                    token.ThrowIfCancellationRequested();
                    throw new TimeoutException("地图准备超过 30 分钟，已停止启动。请检查客户端下载后重试。");
                }
            }
        }
            token.ThrowIfCancellationRequested();
            if(!WorkshopCheckPolicy.HasLocalMap(steamExe))
                throw new InvalidOperationException("Steam 更新结束后仍未找到完整地图，已停止启动。请检查下载后重试。");
            Installation current=ValidateLaunch(steamExe);
            // verifiedFingerprint now holds the worker's proof from UpdateCore; the fingerprint
            // computed here must equal it, or the files changed after the worker finished.
            string fingerprint=StrictWorkshopVersion.Fingerprint(current);
            if(verifiedFingerprint!=fingerprint){
                Log.Info("workshop","final_proof_changed","verified="+verifiedFingerprint+"; current="+fingerprint+"; target="+verifiedManifest+"; installed="+StrictWorkshopVersion.InstalledManifest(current));
                throw new InvalidOperationException("检查期间地图文件发生变化，请等待下载完成后重试。");
            }
            CheckSession();
            mapVerified=true;
        }

        /// <summary>
        /// Polls every 500 ms until no game process remains, re-checking the account each time;
        /// WaitOne returns true only on cancellation, which then throws at once.
        /// </summary>
        void WaitForAutomaticUpdateIdle(CancellationToken token,IProgress<OperationProgress> progress){
            Log.Info("workshop","automatic_update_deferred","Waiting for natural game exit; no game control input is permitted.");
            progress.Report(new OperationProgress("check",-1,"Dota 2 正在运行，退出游戏后会自动更新地图。"));
            while(GamePresent()) {
                token.ThrowIfCancellationRequested();
                accountGuard.Check();
                if(token.WaitHandle.WaitOne(500)) token.ThrowIfCancellationRequested();
            }
            token.ThrowIfCancellationRequested();
            accountGuard.Check();
            Log.Info("workshop","automatic_update_resumed","Game exited naturally; refreshing online map proof.");
        }

        /// <summary>
        /// Runs the worker as a child process and turns its output into progress, its proof and its
        /// failure. The process is killed on cancellation, timeout or error, and must exit within 3
        /// seconds before any map work continues.
        /// </summary>
        void UpdateCore(CancellationToken token, IProgress<OperationProgress> progress,WorkshopCheckPolicy policy,string targetManifest,string stage){
            token.ThrowIfCancellationRequested();
            string steamApiPath=ValidateUpdate(steamExe);
            progress.Report(new OperationProgress("connect",-1,"正在连接 Steam，首次使用请完成 Steam 登录…"));
            token.ThrowIfCancellationRequested();
            Steam.EnsureClient(steamExe);
            CheckSession();
            token.ThrowIfCancellationRequested();
            progress.Report(new OperationProgress("check",-1,"正在检查地图更新…"));
            int parentProcessId;
            // The worker receives the launcher's process id as an argument, alongside the SDK
            // path, the client, the target manifest and any staged download.
            using(Process currentProcess=Process.GetCurrentProcess()) parentProcessId=currentProcess.Id;
            // The two worker modes differ in flag and in the optional final stage argument; every
            // path argument goes through QuoteArgument.
            ProcessStartInfo startInfo=new ProcessStartInfo(executable,(stage==null?"--update-worker ":"--import-workshop-worker ")+QuoteArgument(steamApiPath)+" "+parentProcessId.ToString(CultureInfo.InvariantCulture)+" "+QuoteArgument(steamExe)+" "+QuoteArgument(targetManifest)+(stage==null?"":" "+QuoteArgument(stage))){
                UseShellExecute=false,
                CreateNoWindow=true,
                RedirectStandardOutput=true,
                RedirectStandardError=true,
                StandardOutputEncoding=Encoding.UTF8,
                StandardErrorEncoding=Encoding.UTF8,
                WorkingDirectory=Preferences.DataDirectory
            };
            // The data directory is the working directory, so it is created before the worker
            // starts.
            Directory.CreateDirectory(Preferences.DataDirectory);
            // The helper child inherits at most an installed game's AppID.
            startInfo.EnvironmentVariables["SteamAppId"]="570";
            startInfo.EnvironmentVariables["SteamGameId"]="570";
            bool complete=false;
            bool clientUnavailable=false;
            string failure="";
            string proof="";
            int loginRequested=0;
            // This timestamp changes only when a new phase appears; CheckExpired receives the
            // seconds since that change as well as the total time.
            long progressAt=Stopwatch.GetTimestamp();
            string previousPhase="";
            using(Process worker=new Process{StartInfo=startInfo}) {
                // This handler runs on a thread-pool thread; timestamps and the login flag cross
                // threads through Interlocked, and the other flags are read only after the process
                // has fully exited.
                worker.OutputDataReceived+=delegate(object sender,DataReceivedEventArgs args){
                    // Lines that do not decode as progress are logged as SDK output, and blank
                    // lines are dropped.
                    OperationProgress update=OperationProgress.Decode(args.Data);
                    if(update==null){
                        if(!string.IsNullOrWhiteSpace(args.Data)) Log.Write("Steam SDK: "+args.Data);
                        return;
                    }
                    // The verified line carries the proof and is neither shown as progress nor
                    // given to the policy.
                    if(update.Phase=="verified") {proof=update.Message;return;}
                    // This message is recorded as a failure, and UpdateCore raises it as
                    // WorkshopClientUnavailableException only for the client route.
                    if(update.Phase=="client_download_unavailable") {clientUnavailable=true;failure=update.Message;return;}
                    if(update.Phase=="complete") complete=true;
                    if(update.Phase=="error") {failure=update.Message;return;}
                    // Repeated messages in the same phase update the display but do not reset the
                    // inactivity timer.
                    if(update.Phase!=previousPhase) {
                        previousPhase=update.Phase;
                        Interlocked.Exchange(ref progressAt,Stopwatch.GetTimestamp());
                        Log.Info("workshop","worker_phase","phase="+update.Phase+"; "+update.Message);
                    }
                    // The flag is cleared with Exchange in the wait loop, so the client is shown
                    // once per login report.
                    if(update.Phase=="login") Interlocked.Exchange(ref loginRequested,1);
                    policy.Observe(update);
                    progress.Report(update);
                };
                worker.ErrorDataReceived+=delegate(object sender,DataReceivedEventArgs args){
                    if(args.Data!=null) Log.Write("Steam SDK: "+args.Data);
                };
                ProcessLaunchPolicy.Start(startInfo,false,info=>worker.Start());
                Stopwatch timeout=Stopwatch.StartNew();
                worker.BeginOutputReadLine();
                worker.BeginErrorReadLine();
                // On cancellation the worker is killed; an already exited process or a denied kill
                // is ignored, and the finally block handles the exit.
                using(CancellationTokenRegistration registration=token.Register(delegate{
                    try{if(!worker.HasExited) worker.Kill();}catch(InvalidOperationException){}catch(System.ComponentModel.Win32Exception){}
                })) {
                    try{
                        while(!worker.WaitForExit(250)){
                            token.ThrowIfCancellationRequested();
                            CheckSession();
                            if(Interlocked.Exchange(ref loginRequested,0)!=0) Steam.ShowClient(steamExe);
                            // The inactivity time converts timestamp ticks to seconds; for
                            // example, a difference of 25,000,000 ticks at a frequency of
                            // 10,000,000 gives 2.5 seconds.
                            if(policy.CheckExpired(timeout.Elapsed.TotalSeconds,(double)(Stopwatch.GetTimestamp()-Interlocked.Read(ref progressAt))/Stopwatch.Frequency)){
                                Log.Info("workshop","worker_timeout","phase="+previousPhase+"; elapsedSeconds="+timeout.Elapsed.TotalSeconds.ToString("F1",CultureInfo.InvariantCulture));
                                throw new TimeoutException("地图版本检查或更新超时，已停止启动。请检查客户端登录、网络和下载后重试。");
                            }
                        }
                        // The parameterless WaitForExit also waits for the redirected output
                        // handlers to finish, so complete, proof and failure are final when they
                        // are read.
                        worker.WaitForExit();
                        token.ThrowIfCancellationRequested();
                        CheckSession();
                        if(clientUnavailable && stage==null) throw new WorkshopClientUnavailableException(failure);
                        // Success requires exit code 0, a complete phase, a proof of exactly 64
                        // characters and no failure message; the worker's own message is preferred
                        // in the error.
                        if(worker.ExitCode!=0 || !complete || proof.Length!=64 || failure!="")
                            throw new InvalidOperationException(failure!=""?failure:"Steam 地图更新未完成（代码 "+worker.ExitCode+"）。请查看日志，确认 Steam 已登录且 Dota 2 安装完整。");
                    } finally {
                        try{
                            if(!worker.HasExited) worker.Kill();
                            // Close the opened app and its map handles before the parent refresh.
                            if(worker.WaitForExit(3000)) worker.WaitForExit();
                            else policy.WorkerNotReleased=true;
                        }catch(InvalidOperationException){policy.WorkerNotReleased=true;}
                        catch(System.ComponentModel.Win32Exception){policy.WorkerNotReleased=true;}
                    }
                }
                // This runs only after a successful wait, because exceptions from the try block
                // propagate past it; callers check the same flag after failures.
                if(policy.WorkerNotReleased) throw new InvalidOperationException("地图检查工作进程尚未退出，请稍后重试。");
                // The proof becomes the expected fingerprint, which UpdateMap checks against the
                // installed files after the second online check.
                verifiedFingerprint=proof;
            }
            Log.Info("workshop","worker_released","SDK helper exited before any map command.");
        }

    }
}

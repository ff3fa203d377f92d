/*
 * Coordinates workshop map updates with the game session. Prepare validates the client and
 * captures any running game. With no game, it waits for the client's running flag to clear so the
 * update ends before launch; with a game, it checks it and, if RequireGameControl is set, waits
 * for the control channel. Check runs between steps and fails when the captured game exits or a
 * game appears where none was captured. GameControlPreparation polls a launch control until reuse
 * succeeds, probes run out or time expires, retrying while the game window is still pending.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
namespace SelreRa {
    /// <summary>
    /// Each deferral reason has its own type so callers can tell them apart by catching it.
    /// </summary>
    sealed class AutomaticMapUpdateDeferredException : InvalidOperationException { }
    sealed class ActiveMatchMapUpdateDeferredException : InvalidOperationException {
        public ActiveMatchMapUpdateDeferredException() : base(L.T("当前对局尚未结束")) { }}
    sealed class LobbyMapInUseException : InvalidOperationException {
        public LobbyMapInUseException() : base(L.T("地图文件正在使用，请返回 Dota 2 主菜单后重试。")) { }}
    public sealed class WorkshopGameSession : IWorkshopGameSession {
        readonly Func<IGameControlInput> find; readonly Action validateClient; readonly Func<bool> appBusy; readonly IGameLaunchControl control; readonly int releaseMilliseconds, readyMilliseconds;
        IGameControlInput game;
        internal bool BackgroundUpdateOnly;
        internal bool RequireGameControl=true;
        internal bool HasCapturedGame { get { return game!=null; } }
        /// <summary>
        /// Both timeouts are in milliseconds.
        /// </summary>
        public WorkshopGameSession(Func<IGameControlInput> finder, Action validate, Func<bool> busy, IGameLaunchControl channel, int releaseTimeout, int readyTimeout) {
            find=finder; validateClient=validate; appBusy=busy; control=channel; releaseMilliseconds=releaseTimeout; readyMilliseconds=readyTimeout; }
        /// <summary>
        /// The session of the selected installation's game: 60 seconds for the client to release
        /// it, 90 for the control channel.
        /// </summary>
        public WorkshopGameSession(Installation installation, IGameLaunchControl channel) : this(() => WindowsGameControlInput.Find(installation), () => LauncherOperations.ValidateLaunch(installation.SteamExe), () => AppBusy(installation.SteamExe), channel, 60000, 90000) { }
        /// <summary>
        /// Checks three registry roots, but a root counts only if one of its install candidates
        /// matches selectedSteam by full path, ignoring case. Busy means its app subkey has Running
        /// equal to "1".
        /// </summary>
        static bool AppBusy(string selectedSteam) {
            foreach(string root in new[]{"Software\\Valve\\Steam","Software\\Valve\\SteamChina","Software\\Valve\\Steam China"}) using(RegistryKey key=Registry.CurrentUser.OpenSubKey(root)) {
                if(key==null) continue;
                if(!Steam.InstallationCandidates(Convert.ToString(key.GetValue("SteamPath")),Convert.ToString(key.GetValue("SteamExe"))).Any(path=>string.Equals(Path.GetFullPath(path),Path.GetFullPath(selectedSteam),StringComparison.OrdinalIgnoreCase))) continue;
                using(RegistryKey app=key.OpenSubKey("Apps\\570")) if(app!=null && Convert.ToString(app.GetValue("Running"),CultureInfo.InvariantCulture)=="1") return true; }
            return false; }
        /// <summary>
        /// Waits 250 ms but returns early and throws once the token is cancelled.
        /// </summary>
        static void Pause(CancellationToken token) { if(token.WaitHandle.WaitOne(250)) token.ThrowIfCancellationRequested(); }
        public void Prepare(CancellationToken token, IProgress<OperationProgress> progress) {
            token.ThrowIfCancellationRequested(); validateClient(); game=find();
            // Background-only updates never proceed while a game is running.
            if(game!=null && BackgroundUpdateOnly) throw new AutomaticMapUpdateDeferredException();
            if(game!=null) { Check(); if(RequireGameControl) WaitForChannel(token,progress,"正在等待 Dota 2 游戏就绪…"); return; }
            WaitForRelease(token,progress); Log.Info("workshop","cold_update_prepared","Map update will finish before Dota 2 is started."); }
        void WaitForRelease(CancellationToken token, IProgress<OperationProgress> progress) { progress.Report(new OperationProgress("check",-1,"正在等待客户端释放游戏会话…"));
            Stopwatch elapsed=Stopwatch.StartNew();
            // Check runs on every pass, so a game that starts during the wait aborts it; the
            // timeout is measured from the start of the wait.
            while(appBusy()) { token.ThrowIfCancellationRequested(); Check(); if(elapsed.ElapsedMilliseconds>=releaseMilliseconds) throw new TimeoutException("客户端仍在释放 Dota 2 会话，请稍后重试。"); Pause(token); }
            token.ThrowIfCancellationRequested(); Check(); }
        public void Check() {
            // With no captured game, finding one now means the session changed; otherwise the
            // captured game must still be alive.
            validateClient(); if((game==null)?find()!=null:!game.IsAlive) throw new InvalidOperationException("更新期间 Dota 2 已退出或会话已变化，已停止开图。请重新点击启动。"); }
        /// <summary>
        /// True only with a captured game whose control is ready or not required; false means the
        /// cold path after the client has released.
        /// </summary>
        public bool Ready(CancellationToken token, IProgress<OperationProgress> progress) { Check(); if(game!=null) return !RequireGameControl || WaitForChannel(token,progress,"地图检查完成 · 正在等待游戏就绪…"); WaitForRelease(token,progress); return false; }
        bool WaitForChannel(CancellationToken token, IProgress<OperationProgress> progress, string message) { progress.Report(new OperationProgress("engine",-1,message)); Stopwatch elapsed=Stopwatch.StartNew();
            do { token.ThrowIfCancellationRequested(); Check();
                // A false result breaks out straight to the timeout throw. Only
                // GameWindowPendingException is swallowed and retried until readyMilliseconds runs
                // out.
                try { if(control.TryReuse(token)) { Check(); return true; } break; } catch(InvalidOperationException ex) when(ex is GameWindowPendingException) {}
                Pause(token); } while(elapsed.ElapsedMilliseconds<readyMilliseconds); throw new TimeoutException("Dota 2 控制通道尚未就绪，已停止开图。请等待主菜单后重试。"); }
    }
    public sealed class GameWindowPendingException : InvalidOperationException { public GameWindowPendingException() : base("暂时无法找到 Dota 2 窗口，请等待游戏进入主菜单后重试。") { } }
    public static class GameControlPreparation {
        public static bool TryReuse(IGameLaunchControl control, CancellationToken token, IProgress<OperationProgress> progress) { return TryReuse(control,token,progress,false); }
        internal static bool TryReuse(IGameLaunchControl control, CancellationToken token, IProgress<OperationProgress> progress, bool singleProbe) {
            // singleProbe sets MatchPreparation and allows one probe instead of three, within a
            // 90-second limit.
            RunningGameControl running=control as RunningGameControl; if(running!=null) running.MatchPreparation=singleProbe;
            Stopwatch clock=Stopwatch.StartNew();
            return TryReuse(control,token,progress,()=>clock.ElapsedMilliseconds,()=>{ if(token.WaitHandle.WaitOne(250)) token.ThrowIfCancellationRequested(); },90000,singleProbe?1:3); }
        /// <summary>
        /// The clock and pause are passed in so the timing can be driven from outside.
        /// </summary>
        public static bool TryReuse(IGameLaunchControl control, CancellationToken token, IProgress<OperationProgress> progress, Func<long> milliseconds, Action pause, int timeout, int probeLimit=3) {
            long start=milliseconds(); bool waitingForWindow=false;
            int probes=0; RunningGameControl running=control as RunningGameControl;
            IGameControlInput preparationInput=null;
            while(true) {
                token.ThrowIfCancellationRequested();
                try {
                    // Once captured, the preparation input must keep the same identity before and
                    // after every attempt.
                    if(preparationInput!=null) running.CheckPreparationIdentity(preparationInput);
                    bool reused=control.TryReuse(token);
                    if(running!=null) {
                        if(preparationInput==null) preparationInput=running.PreparationInput;
                        if(preparationInput!=null) running.CheckPreparationIdentity(preparationInput);
                    }
                    // Returns on success, on a control that is not a RunningGameControl, when the
                    // probe cannot become ready, or at the probe limit. With the limit at 3, the
                    // first two failures retry and the third returns false.
                    if(reused || running==null || !running.ProbeMayBecomeReady || ++probes>=probeLimit) return reused;
                    if(milliseconds()-start>=timeout) return false;
                    progress.Report(new OperationProgress("engine",-1,"正在等待 Dota 2 控制通道响应…"));
                    Log.Info("launch","control_probe_retry","attempt="+(probes+1)+"; commandFree=True");
                    pause(); } catch(GameWindowPendingException) {
                    // While the window is pending, the timeout throws instead of returning false,
                    // and the waiting message is reported only once.
                    if(running!=null && preparationInput==null) preparationInput=running.PreparationInput;
                    if(!waitingForWindow){progress.Report(new OperationProgress("engine",-1,"正在等待 Dota 2 游戏窗口就绪…"));waitingForWindow=true;}
                    if(milliseconds()-start>=timeout) throw new TimeoutException("等待 Dota 2 游戏窗口超时，已保留游戏。请等待主菜单后重试。");
                    pause(); } } }
    }
}

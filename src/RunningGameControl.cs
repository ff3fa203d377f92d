/*
 * Controls Dota 2 of one installation through its console. PrepareCold writes
 * selrera_control.cfg into the game's cfg folder, which the launch arguments execute; it enables
 * the console and binds it to F10. A running game is reused only when a command-free request
 * typed into its console (an echoed receipt name) shows up in the game's console log; the map
 * command, and "disconnect" before a map update, are sent and confirmed the same way.
 */
using System;
using System.IO;
using System.Threading;

namespace SelreRa {
    sealed class RunningGameControl : IGameLaunchControl, IWorkshopMapControl {
        const int ConsoleKey = 0x79;
        const string ControlBody = "con_enable 1\nbind \"F10\" \"toggleconsole\"\n";
        readonly Installation installation;
        bool needsInitialization, unlogged;
        internal bool LaunchWtf { get; set; }
        /// <summary>
        /// Set for a match: one probe, and a game without a console log may take an unconfirmed
        /// connection.
        /// </summary>
        internal bool MatchPreparation { get; set; }
        /// <summary>
        /// The game found by the last probe; GameControlPreparation keeps it across retries.
        /// </summary>
        internal IGameControlInput PreparationInput { get; private set; }
        /// <summary>
        /// True after a probe that reached the game's console but saw no receipt yet, as while the
        /// game is still loading.
        /// </summary>
        internal bool ProbeMayBecomeReady { get; private set; }
        internal bool ColdWithoutConfiguration { get; private set; }
        internal bool UnconfirmedMatchSubmitted { get; private set; }
        /// <summary>
        /// The running game has no usable channel: no owned configuration, or no console log
        /// because it was not started with the launch arguments.
        /// </summary>
        internal bool NeedsInitialization { get { return needsInitialization; } }
        internal bool CanPrepareUnloggedMatch { get { return MatchPreparation && unlogged && PreparationInput != null; } }
        public RunningGameControl(Installation installation) { this.installation = installation; }

        string GameFolder { get { return Path.Combine(installation.DotaDirectory, "game", "dota"); } }
        string ConfigurationFile { get { return Path.Combine(GameFolder, "cfg", "selrera_control.cfg"); } }
        string ConsoleLog { get { return Path.Combine(GameFolder, "console.log"); } }

        bool Configured() {
            try { return File.Exists(ConfigurationFile) && OwnedControlConfiguration.HasMarker(File.ReadAllText(ConfigurationFile)); }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }
        public bool TryReuse(CancellationToken token) {
            ProbeMayBecomeReady = false;
            IGameControlInput game = WindowsGameControlInput.Find(installation);
            PreparationInput = game;
            if (game == null) return false;
            unlogged = ((IGameControlLogState)game).MissingReceiptLog(ConsoleLog);
            needsInitialization = !Configured() || unlogged;
            if (needsInitialization) return false;
            ((WindowsGameControlInput)game).EnsureWindow();
            if (Send(game, null, token)) return true;
            ProbeMayBecomeReady = game.IsAlive;
            return false;
        }
        internal void CheckPreparationIdentity(IGameControlInput expected) {
            var now = WindowsGameControlInput.Find(installation) as WindowsGameControlInput;
            if (!((WindowsGameControlInput)expected).SameProcess(now)) throw new InvalidOperationException("Dota 2 进程已变化，请重新点击启动。");
        }
        /// <summary>
        /// A configuration that cannot be written (a same-named file of the user's, or no
        /// rights) leaves the launch to the arguments that enable the console instead.
        /// </summary>
        public void PrepareCold(CancellationToken token) {
            try {
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigurationFile));
                OwnedControlConfiguration.Write(ConfigurationFile, ControlBody, token);
                ColdWithoutConfiguration = false;
            } catch (Exception error) {
                if (!(error is IOException || error is UnauthorizedAccessException)) throw;
                Log.Error("launch", "control_configuration_unavailable", "Launching without the control configuration.", error);
                ColdWithoutConfiguration = true;
            }
        }
        /// <summary>
        /// Writes the configuration before the running game is stopped, so the restarted game
        /// loads it.
        /// </summary>
        internal void PrepareRestart(CancellationToken token) {
            OwnedControlConfiguration.Write(ConfigurationFile, ControlBody, token);
        }
        /// <summary>
        /// The game without a console log keeps its window; what it is sent next cannot be
        /// confirmed.
        /// </summary>
        internal void PrepareUnloggedMatch(CancellationToken token) {
            token.ThrowIfCancellationRequested();
            ((WindowsGameControlInput)PreparationInput).EnsureWindow();
        }
        public void LaunchRunning(CancellationToken token) {
            IGameControlInput game = PreparationInput ?? WindowsGameControlInput.Find(installation);
            if (game == null) throw new InvalidOperationException("更新期间 Dota 2 已退出或会话已变化，已停止开图。请重新点击启动。");
            if (!Send(game, LaunchWtf ? Game.WtfMapCommand : Game.MapCommand, token))
                throw new InvalidOperationException("Dota 2 未确认开图请求，请在游戏中查看地图加载情况后重试。");
        }
        /// <summary>
        /// Leaves any loaded map, then waits up to 30 seconds for the game to release the map
        /// files.
        /// </summary>
        public void PrepareMapUpdate(CancellationToken token, IProgress<OperationProgress> progress) {
            IGameControlInput game = PreparationInput ?? WindowsGameControlInput.Find(installation);
            if (game == null) return;
            progress.Report(new OperationProgress("check", -1, "正在退出当前地图以便更新…"));
            if (!Send(game, "disconnect", token)) throw new InvalidOperationException("Dota 2 未确认退出地图，请返回主菜单后重试。");
            string directory = WorkshopImport.DirectoryFor(installation);
            for (int waited = 0; !WorkshopImport.FilesReleased(directory); waited += 250) {
                if (waited >= 30000) throw new LobbyMapInUseException();
                if (token.WaitHandle.WaitOne(250)) token.ThrowIfCancellationRequested();
            }
        }
        /// <summary>
        /// Types the request with a fresh receipt name and waits for that name in the console log,
        /// 5 seconds (2 for a match probe). A game without a log is sent to unconfirmed.
        /// </summary>
        bool Send(IGameControlInput game, string command, CancellationToken token) {
            string receipt = "selrera_receipt_" + Guid.NewGuid().ToString("N") + ".cfg";
            ((IGameConsoleInput)game).ExecuteRequest(ConsoleKey, command, receipt, token);
            if (unlogged) { UnconfirmedMatchSubmitted = command != null; return true; }
            string echoed = Path.GetFileNameWithoutExtension(receipt);
            for (int waited = 0; waited < (MatchPreparation ? 2000 : 5000); waited += 250) {
                if (LogContains(echoed)) return true;
                if (token.WaitHandle.WaitOne(250)) token.ThrowIfCancellationRequested();
            }
            return LogContains(echoed);
        }
        bool LogContains(string text) {
            try {
                using (var stream = new FileStream(ConsoleLog, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) {
                    // Only the last 64 KiB can hold a line just written.
                    if (stream.Length > 65536) stream.Position = stream.Length - 65536;
                    using (var reader = new StreamReader(stream)) return reader.ReadToEnd().Contains(text);
                }
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }
    }
}

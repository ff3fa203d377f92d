/*
 * The running Dota 2 processes (dota2.exe) of this machine, and the ways to end them: directly, or,
 * when Windows refuses because the game runs with higher rights, once through an elevated taskkill
 * that the user confirms.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace SelreRa {
    sealed class WindowsGameProcesses : IGameProcessSource {
        /// <summary>
        /// launcher is the program asking (logged with an elevated stop); elevated allows that
        /// stop at all.
        /// </summary>
        readonly string launcher;
        readonly bool elevated;
        public WindowsGameProcesses(string launcher, bool elevated) { this.launcher = launcher; this.elevated = elevated; }
        public int[] LiveIds() {
            Process[] found = Process.GetProcessesByName("dota2");
            try { return found.Select(process => process.Id).OrderBy(id => id).ToArray(); }
            finally { foreach (Process process in found) process.Dispose(); }
        }
        /// <summary>
        /// A process that has already ended is not an error; a refusal throws Win32Exception.
        /// </summary>
        public void Kill(int id) {
            try { using (Process process = Process.GetProcessById(id)) process.Kill(); }
            catch (ArgumentException) { }
            catch (InvalidOperationException) { }
        }
        public void ElevatedStop(CancellationToken token, IProgress<OperationProgress> progress) {
            if (!elevated) throw new InvalidOperationException("Dota 2 以更高权限运行，启动器无法关闭它。请手动退出游戏后重试。");
            token.ThrowIfCancellationRequested();
            progress.Report(new OperationProgress("check", -1, "需要管理员权限关闭 Dota 2，请在系统提示中确认…"));
            Log.Info("process", "elevated_game_stop", "launcher=" + launcher);
            try {
                using (Process stop = Process.Start(new ProcessStartInfo("taskkill.exe", "/F /IM dota2.exe") { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden })) {
                    while (stop != null && !stop.WaitForExit(250)) token.ThrowIfCancellationRequested();
                }
            } catch (Win32Exception error) {
                if (error.NativeErrorCode == 1223) throw new OperationCanceledException();
                throw;
            }
        }
    }

    static class GameProcessGuard {
        /// <summary>
        /// Ends every Dota 2 process and waits until none is left, for at most 30 seconds. Only the
        /// game is touched, never the client. A refused kill asks once for the elevated stop when
        /// allowElevation is set.
        /// </summary>
        public static void EnsureStopped(string launcher, CancellationToken token, IProgress<OperationProgress> progress, bool allowElevation) {
            IGameProcessSource games = new WindowsGameProcesses(launcher, allowElevation);
            progress.Report(new OperationProgress("check", -1, "正在关闭 Dota 2…"));
            Stopwatch clock = Stopwatch.StartNew();
            bool escalated = false;
            for (;;) {
                token.ThrowIfCancellationRequested();
                int[] live = games.LiveIds();
                if (live.Length == 0) { Log.Info("process", "dota_stopped", "seconds=" + (int)clock.Elapsed.TotalSeconds); return; }
                foreach (int id in live) {
                    try { games.Kill(id); }
                    catch (Win32Exception error) {
                        if (error.NativeErrorCode != 5 || escalated) throw;
                        escalated = true;
                        games.ElevatedStop(token, progress);
                    }
                }
                if (clock.Elapsed.TotalSeconds >= 30) throw new TimeoutException("Dota 2 未能在 30 秒内退出，请手动关闭游戏后重试。");
                if (token.WaitHandle.WaitOne(500)) token.ThrowIfCancellationRequested();
            }
        }
    }
}

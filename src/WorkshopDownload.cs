/*
 * Keeps one Workshop item current before play. WorkshopAccountGuard records the logged-on account
 * when it is created and throws on a later Check if that account has changed. WorkshopCallReader
 * turns a finished native call into a managed struct, and SteamQueryCompleted.IsFresh accepts only
 * a matching, successful, single-item, uncached answer. WorkshopDownload requests the update and
 * loops until the pump reports completion or a time limit throws. WorkshopInstallationSync then
 * polls until the item reports current. Both loops get native access, time and waiting only
 * through delegates, and MapDownloadProgress keeps the byte and speed state between passes.
 */
using System;
using System.Runtime.InteropServices;
using System.Globalization;
using System.Threading;

namespace SelreRa
{
    /// <summary>
    /// Completion data of a Workshop item query. Only an uncached answer for the expected query
    /// handle that succeeded and returned exactly one item is accepted.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    public struct SteamQueryCompleted
    {
        public ulong Handle;
        public int Result;
        public uint Returned;
        public uint Total;
        [MarshalAs(UnmanagedType.I1)] public bool Cached;
        /// <summary>
        /// SizeConst gives the array a fixed 256 bytes, so Marshal.SizeOf counts them and the
        /// native buffer matches the struct's full size.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
        public byte[] Cursor;

        /// <summary>
        /// Each condition alone rejects an answer: for example, two returned items or a cached
        /// answer fails even when the handle and result match.
        /// </summary>
        public bool IsFresh(ulong query) => Handle == query && Result == 1 && Returned == 1u && !Cached;
    }

    /// <summary>
    /// Pure matching rule for Steam's global download-completion callback: other games and unrelated
    /// Workshop items completed in the same session must not abort this launcher's active update.
    /// </summary>
    public static class WorkshopCompletion
    {
        /// <summary>
        /// Parsed once when the type is initialized, using the invariant culture so the value does
        /// not depend on the machine's locale.
        /// </summary>
        public static readonly ulong Item = ulong.Parse(Game.WorkshopId, CultureInfo.InvariantCulture);

        /// <summary>
        /// Both fields must match; a completion for this item under another app, or for another
        /// item under this app, is ignored.
        /// </summary>
        public static bool IsTarget(SteamDownloadResult result) => result.App == 570 && result.Item == Item;

        /// <summary>
        /// Requires the installed flag and no remaining download or update work.
        /// </summary>
        public static bool Ready(uint state) => (state & 4u) != 0u && (state & (8u | 16u | 32u | 64u)) == 0u;
    }

    /// <summary>
    /// Remembers the account that was logged on when the guard was created. Each check proves that
    /// the same account is still logged on before the update continues.
    /// </summary>
    public sealed class WorkshopAccountGuard
    {
        private readonly Func<bool> loggedOn;
        private readonly Func<ulong> account;
        private readonly ulong expected;

        /// <summary>
        /// The identity is read once here, and Check runs at once, so construction throws if nobody
        /// is logged on or the account reads as zero.
        /// </summary>
        public WorkshopAccountGuard(Func<bool> online, Func<ulong> identity)
        {
            loggedOn = online;
            account = identity;
            expected = identity();
            Check();
        }

        public void Check()
        {
            // An expected value of zero always fails, so a guard built without an account can
            // never pass a later check.
            if (!loggedOn() || expected == 0 || account() != expected)
                throw new InvalidOperationException("客户端账号已退出或切换，已停止地图更新。请重新登录后点击启动。");
        }
    }

    /// <summary>
    /// Retrieves completed Steam API call results through the supplied native completion and result functions.
    /// </summary>
    public sealed class WorkshopCallReader
    {
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public delegate bool IsCompleted(
            IntPtr utils,
            ulong call,
            [MarshalAs(UnmanagedType.I1)] out bool failed);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public delegate bool GetResult(
            IntPtr utils,
            ulong call,
            IntPtr data,
            int size,
            int expected,
            [MarshalAs(UnmanagedType.I1)] out bool failed);

        private readonly IntPtr utils;
        private readonly IsCompleted completed;
        private readonly GetResult read;

        public WorkshopCallReader(IntPtr api, IsCompleted probe, GetResult result)
        {
            utils = api;
            completed = probe;
            read = result;
        }

        /// <summary>
        /// Returns false while the call is still pending. Throws if the call failed or its result
        /// cannot be read, so true always means result holds the copied data. The callback value is
        /// passed to the native reader as the expected result type.
        /// </summary>
        public bool TryRead<T>(ulong call, int callback, out T result) where T : struct
        {
            result = default(T);
            bool failed;
            if (!completed(utils, call, out failed)) return false;
            if (failed) throw new InvalidOperationException("未能在线确认地图最新版本，已停止启动。请检查客户端网络后重试。");

            // The buffer size comes from the managed layout, and the finally block frees it even
            // when the read throws.
            int size = Marshal.SizeOf(typeof(T));
            IntPtr data = Marshal.AllocHGlobal(size);
            try
            {
                if (!read(utils, call, data, size, callback, out failed) || failed)
                    throw new InvalidOperationException("地图更新请求的响应无效，已停止启动。请重试；若仍失败，请上传诊断日志。");
                result = (T)Marshal.PtrToStructure(data, typeof(T));
                Log.Info("workshop", "api_call_result", "callback=" + callback + "; bytes=" + size);
                return true;
            }
            finally
            {
                Marshal.FreeHGlobal(data);
            }
        }
    }

    /// <summary>
    /// Carries the item state flags and, when available, the downloaded and total byte counts.
    /// </summary>
    public sealed class WorkshopDownloadSnapshot
    {
        public uint State;
        public bool Available;
        public ulong Bytes;
        public ulong Total;
    }

    /// <summary>
    /// Owns the public progress text and display speed. The speed is sampled at most once per second
    /// and restarts when the byte count goes backward or the total size changes.
    /// </summary>
    public sealed class MapDownloadProgress
    {
        private ulong previous;
        private ulong total;
        private double sampledAt = -1, speed = -1;

        public void Reset()
        {
            sampledAt = -1;
            speed = -1;
        }

        public OperationProgress Observe(ulong bytes, ulong size, double seconds)
        {
            // Any of these restarts sampling and clears the speed. For example, a total that
            // changes from 10 MB to 12 MB resets the baseline, so no rate is computed across the
            // change.
            if (sampledAt < 0 || size != total || bytes < previous || seconds < sampledAt)
            {
                previous = bytes;
                total = size;
                sampledAt = seconds;
                speed = -1;
            }
            else if (seconds - sampledAt >= 1)
            {
                // The reset check above guarantees bytes >= previous here. Example: 1048576 bytes
                // at 10.0 s and 3145728 bytes at 11.0 s give 2097152 B/s, shown as 2.00 MB/s.
                speed = (bytes - previous) / (seconds - sampledAt);
                previous = bytes;
                sampledAt = seconds;
            }
            string rate = speed < 0 ? L.T("测速中…") : (speed / 1048576.0).ToString("F2", L.Culture) + " MB/s";
            // The percentage is capped at 99, and a zero size gives -1. Example: 50 MB of 200 MB
            // gives 25.
            return new OperationProgress("download", size == 0 ? -1 : (int)Math.Min(99, bytes / (double)size * 100.0),
                L.F("正在更新地图 · {0} / {1} MB · {2}", (bytes / 1048576.0).ToString("F1", L.Culture),
                    (size / 1048576.0).ToString("F1", L.Culture), rate));
        }
    }

    /// <summary>
    /// Owns the Steam update request and wall-clock policy independently of P/Invoke so it can be
    /// tested deterministically.
    /// </summary>
    public static class WorkshopDownload
    {
        /// <summary>
        /// The caller supplies every side effect. Downloads are resumed before the first request,
        /// and a rejected request throws before any polling starts.
        /// </summary>
        public static void Run(
            Action resume,
            Func<bool> request,
            Func<int?> pump,
            Func<WorkshopDownloadSnapshot> read,
            Action<OperationProgress> report,
            Func<double> seconds,
            Action pause)
        {
            resume();
            if (!request())
                throw new WorkshopClientUnavailableException("Steam 没有接受地图更新请求，请确认已登录。");
            Log.Info("workshop", "download_requested", "accepted=True; highPriority=True; downloadsResumed=True");

            // Three clocks: start drives the overall and no-start limits, lastProgress drives the
            // stall limit, and lastState paces the periodic log.
            double start = seconds(), lastProgress = start, lastState = start;
            // Highest byte count seen in the current segment. Progress counts only when the count
            // rises above it, so repeated or falling counts do not delay the stall limit.
            ulong baseline = 0, segmentTotal = 0;
            // Starts at a value chosen so the first pass always logs.
            uint lastObserved = uint.MaxValue;
            bool installStarted = false, resumed = false;
            var progress = new MapDownloadProgress();
            while (true)
            {
                // A non-null value ends the loop: 1 returns normally, and any other code throws
                // with that code in the message.
                int? result = pump();
                if (result != null)
                {
                    Log.Info("workshop", "download_callback", "result=" + result.Value);
                    if (result.Value != 1)
                        throw new WorkshopClientUnavailableException("Steam 地图更新失败（代码 " + result.Value + "）。请检查下载、磁盘空间和网络。");
                    return;
                }
                double now = seconds();
                WorkshopDownloadSnapshot current = read();
                bool downloading = (current.State & 16u) != 0;
                bool validSegment = current.Available && current.Total > 0 && current.Bytes <= current.Total;
                // The first time the downloading flag appears, the download counts as started,
                // even before any bytes arrive.
                if (downloading && !installStarted)
                {
                    installStarted = true;
                    lastProgress = now;
                }
                // A new total starts a new segment, so its byte count is measured from zero.
                if (validSegment && current.Total != segmentTotal)
                {
                    segmentTotal = current.Total;
                    baseline = 0;
                }
                // Rising bytes count only while transfer is pending (flag set or bytes below
                // total). Once bytes equal total without the flag, progress stops counting here.
                if (validSegment && (downloading || current.Bytes < current.Total) && current.Bytes > baseline)
                {
                    baseline = current.Bytes;
                    installStarted = true;
                    lastProgress = now;
                }
                // Logs when the state changes, and otherwise at least every 15 seconds, so a long
                // wait still leaves regular entries.
                if (lastObserved != current.State || now - lastState >= 15)
                {
                    Log.Info("workshop", "download_observed",
                        "state=" + current.State + "; info=" + current.Available + "; bytes=" + current.Bytes +
                        "; total=" + current.Total + "; elapsedSeconds=" + (int)(now - start));
                    lastObserved = current.State;
                    lastState = now;
                }
                // Timeline when nothing starts: the single retry fires at 10 s, the no-start error
                // at 15 s, and the overall limit at 1800 s. After a start, 120 s without new bytes
                // throws.
                if (now - start >= 1800) throw new TimeoutException("地图更新超时，请检查 Steam 下载页面后重试。");
                if (!installStarted && now - start >= 15)
                    throw new WorkshopClientUnavailableException("Steam 未开始下载地图。");
                if (installStarted && now - lastProgress >= 120)
                    throw new WorkshopClientUnavailableException("地图下载连续 2 分钟没有进展，已停止启动。请检查客户端下载、网络连接和磁盘空间后重试。");
                // Runs at most once, tracked by resumed, and repeats the opening
                // resume-then-request order. A rejected retry throws the same error as the first
                // request.
                if (!installStarted && !downloading && !resumed && now - start >= 10)
                {
                    resumed = true;
                    resume();
                    if (!request())
                        throw new WorkshopClientUnavailableException("Steam 没有接受地图更新请求，请确认已登录。");
                    Log.Info("workshop", "download_retried", "No transfer observed; resumed downloads and retried once.");
                }
                // Invalid or finished segments reset the speed sampler, so stale timing is not
                // carried into the next valid segment.
                if (validSegment && (downloading || current.Bytes < current.Total))
                    report(progress.Observe(current.Bytes, current.Total, now));
                else
                {
                    progress.Reset();
                    report(new OperationProgress("download", -1,
                        downloading ? "正在下载地图 · 等待 Steam 返回进度…" :
                        installStarted && (current.State & 32u) == 0 ? "正在更新地图 · 等待 Steam 完成安装…" :
                        "正在请求 Steam 下载地图…"));
                }
                // Waits between passes; the loop never ends without the pump's result or an
                // exception.
                pause();
            }
        }
    }

    /// <summary>
    /// After a completed download, waits up to 60 seconds for the local installation to become current,
    /// logging diagnostics when they change and retrying once after 15 seconds.
    /// </summary>
    public static class WorkshopInstallationSync
    {
        /// <summary>
        /// Returns true as soon as current() holds, and false once 60 seconds pass. The token is
        /// checked around every external call.
        /// </summary>
        public static bool Run(
            Func<bool> current,
            Action pump,
            Action retry,
            Func<string> diagnostic,
            Action<OperationProgress> report,
            Func<double> seconds,
            Action pause,
            CancellationToken token)
        {
            // lastDiagnostic starts at -10, so the first pass at elapsed 0 already meets the
            // 5-second gap and collects a diagnostic.
            double start = seconds(), lastDiagnostic = -10;
            bool retried = false;
            string lastObserved = null;
            for (; ; )
            {
                token.ThrowIfCancellationRequested();
                pump();
                token.ThrowIfCancellationRequested();
                if (current()) return true;
                double elapsed = seconds() - start;
                if (elapsed - lastDiagnostic >= 5)
                {
                    string observation = diagnostic();
                    // Unchanged observations are not logged again until 60 seconds, when a pass
                    // that collects a diagnostic logs it even if unchanged.
                    if (observation != lastObserved || elapsed >= 60)
                    {
                        Log.Info("workshop", "installation_sync_pending",
                            "elapsedSeconds=" + (int)elapsed + "; " + observation);
                        lastObserved = observation;
                    }
                    lastDiagnostic = elapsed;
                }
                // This check comes after the diagnostic block, so a pass at or past 60 seconds can
                // still log before returning false.
                if (elapsed >= 60) return false;
                report(new OperationProgress("check", -1, "地图已下载 · 正在确认客户端安装状态…"));
                // On the pass that retries, retry replaces the pause. Every other pass pauses.
                if (!retried && elapsed >= 15) { retried = true; token.ThrowIfCancellationRequested(); retry(); token.ThrowIfCancellationRequested(); }
                else pause();
            }
        }
    }
}

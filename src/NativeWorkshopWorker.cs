/*
 * Loads the Steam API library from a path checked against the chosen client, waits until that
 * client is logged on, and then drives one workshop item toward the target manifest using Steam's
 * manual callback dispatch. Run refreshes the item's metadata, subscribes when needed, requests a
 * download and polls until the files on disk match the manifest, then checks the install folder
 * for a non-empty VPK. Import first copies a staged download into place while Steam downloads are
 * suspended, then takes the same path. Every Steam wait goes through Pump, which also checks that
 * the parent process is alive and, once login is confirmed, that the account is unchanged.
 * Progress and errors reach the parent as encoded lines on standard output, and Execute and
 * ExecuteImport turn the outcome into an exit code.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace SelreRa {
    /// <summary>
    /// Owns the loaded library handle and the Steam session. Initialize must run before any other
    /// instance member that calls into Steam, because every delegate and interface pointer below is
    /// set there.
    /// </summary>
    public sealed class NativeWorkshopWorker : IDisposable {
        /// <summary>
        /// Signatures for flat Steam API exports, bound by name in Bind. Bool results and arguments
        /// are marshaled as a single byte.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.I1)] delegate bool InitOld();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int InitFlat(IntPtr error);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate void Empty();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int Pipe();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate IntPtr Interface();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate ulong SteamId(IntPtr user);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate void PipeCall(int pipe);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.I1)] delegate bool NextCallback(int pipe, out SteamCallbackMessage message);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.I1)] delegate bool LoggedOn(IntPtr user);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate ulong Subscribe(IntPtr ugc, ulong item);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.I1)] delegate bool Download(IntPtr ugc, ulong item, [MarshalAs(UnmanagedType.I1)] bool priority);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate void SuspendDownloads(IntPtr ugc, [MarshalAs(UnmanagedType.I1)] bool suspend);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate uint State(IntPtr ugc, ulong item);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.I1)] delegate bool DownloadInfo(IntPtr ugc, ulong item, out ulong downloaded, out ulong total);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate ulong CreateQuery(IntPtr ugc, [In] ulong[] items, uint count);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.I1)] delegate bool AllowCache(IntPtr ugc, ulong query, uint age);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate ulong SendQuery(IntPtr ugc, ulong query);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.I1)] delegate bool ReleaseQuery(IntPtr ugc, ulong query);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.I1)] delegate bool InstallInfo(IntPtr ugc, ulong item, out ulong size, IntPtr folder, uint capacity, out uint timestamp);
        /// <summary>
        /// module is nonzero from the constructor on; ugc and utils stay zero until Initialize
        /// finds an exported interface version that returns a non-null pointer.
        /// </summary>
        IntPtr module, ugc, utils;
        Empty shutdown, manualInit; Pipe getPipe; PipeCall runFrame, freeCallback; NextCallback nextCallback; WorkshopCallReader calls;
        Subscribe subscribe; Download download; SuspendDownloads suspendDownloads; State state; DownloadInfo downloadInfo; InstallInfo installInfo;
        readonly string selectedSteam, targetManifest;
        /// <summary>
        /// Set by the init call inside the login wait. It stops a later probe from initializing
        /// twice, and Dispose calls SteamAPI_Shutdown only when it is true.
        /// </summary>
        bool initialized;
        /// <summary>
        /// Rate state for the download progress line; reset whenever no byte counts are available,
        /// so a later download starts its rate from scratch.
        /// </summary>
        readonly MapDownloadProgress activeProgress = new MapDownloadProgress();
        readonly Stopwatch progressClock = Stopwatch.StartNew();
        readonly WorkerOwner owner;
        /// <summary>
        /// Null until login is confirmed, so EnsureParent checks only the parent process during the
        /// login wait itself.
        /// </summary>
        WorkshopAccountGuard accountGuard;
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)] static extern IntPtr LoadLibraryEx(string path, IntPtr file, uint flags);
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi)] static extern IntPtr GetProcAddress(IntPtr module, string name);
        [DllImport("kernel32.dll")] static extern bool FreeLibrary(IntPtr module);
        /// <summary>
        /// The manifest and library path are validated before anything is loaded. If any step
        /// throws, the parent watcher is disposed here, because the caller's using block never
        /// receives the object.
        /// </summary>
        public NativeWorkshopWorker(string dll, int parent, string steamExe, string manifest) {
            selectedSteam = steamExe; targetManifest = manifest; owner = new WorkerOwner(parent);
            try {
                if (!StrictWorkshopVersion.ValidManifest(manifest)) throw new InvalidOperationException("暂时无法获取地图最新版本，已停止启动。请重试；若仍失败，请上传诊断日志。");
                string safe = LauncherOperations.ValidateWorkerLibrary(dll, steamExe);
                owner.EnsureAlive();
                module = LoadLibraryEx(safe, IntPtr.Zero, 0x0900);
                // The error code comes from LoadLibraryEx, whose import declares SetLastError.
                if (module == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error(), "无法加载 Dota 2 的 Steam 接口，请验证游戏文件完整性。");
            } catch { owner.Dispose(); throw; }
        }
        /// <summary>
        /// Resolves an export by name and wraps it as a delegate. A missing export throws the
        /// version-incompatible error, so each Bind also acts as a capability check.
        /// RefreshMetadata binds its exports again on every call.
        /// </summary>
        T Bind<T>(string name) where T : class { IntPtr p = GetProcAddress(module, name); if (p == IntPtr.Zero) throw new InvalidOperationException("Steam 接口版本不兼容（" + name + "），请更新 Dota 2。"); return Marshal.GetDelegateForFunctionPointer(p, typeof(T)) as T; }
        /// <summary>
        /// Writes one encoded progress line and flushes it so the parent sees it at once. Callers
        /// pass -1 as the percent when no figure is known.
        /// </summary>
        static void Report(string phase, int percent, string text) { Console.WriteLine(new OperationProgress(phase, percent, text).Encode()); Console.Out.Flush(); }
        void EnsureParent() { owner.EnsureAlive(); if (accountGuard != null) accountGuard.Check(); }
        void Initialize() {
            // The dispatch exports are bound first because Pump needs them during the login wait.
            shutdown = Bind<Empty>("SteamAPI_Shutdown"); manualInit = Bind<Empty>("SteamAPI_ManualDispatch_Init"); getPipe = Bind<Pipe>("SteamAPI_GetHSteamPipe");
            runFrame = Bind<PipeCall>("SteamAPI_ManualDispatch_RunFrame"); freeCallback = Bind<PipeCall>("SteamAPI_ManualDispatch_FreeLastCallback"); nextCallback = Bind<NextCallback>("SteamAPI_ManualDispatch_GetNextCallback");
            // Prefers SteamAPI_InitFlat when exported; it succeeds on 0 and can write a message
            // into the error buffer. Otherwise it uses InitSafe if exported, else Init.
            bool flat = GetProcAddress(module, "SteamAPI_InitFlat") != IntPtr.Zero;
            InitFlat init = flat ? Bind<InitFlat>("SteamAPI_InitFlat") : null; InitOld old = flat ? null : Bind<InitOld>(GetProcAddress(module, "SteamAPI_InitSafe") != IntPtr.Zero ? "SteamAPI_InitSafe" : "SteamAPI_Init");
            // The buffer is zeroed so the log line in the catch reads an empty message when init
            // never wrote one.
            IntPtr error = Marshal.AllocHGlobal(1024); Marshal.WriteByte(error, 0);
            try {
                Stopwatch wait = Stopwatch.StartNew();
                IntPtr user = IntPtr.Zero; LoggedOn loggedOn = null;
                // Each probe retries init until it succeeds. After success it switches on manual
                // dispatch once and finds the user interface, and from then on the probe only
                // pumps and asks whether the user is logged on. Login is confirmed when the probe
                // returns true.
                SteamConnectionWait.Run(delegate {
                    if (!initialized) {
                        Marshal.WriteByte(error, 0);
                        initialized = flat ? init(error) == 0 : old();
                        if (!initialized) return false;
                        manualInit();
                        // Probes interface versions from 40 down to 10, for example
                        // SteamAPI_SteamUser_v023. The first exported version that returns a
                        // non-null pointer wins.
                        for (int v = 40; v >= 10; v--) { string name = "SteamAPI_SteamUser_v" + v.ToString("D3", CultureInfo.InvariantCulture); if (GetProcAddress(module, name) == IntPtr.Zero) continue; user = Bind<Interface>(name)(); if (user != IntPtr.Zero) break; }
                        if (user == IntPtr.Zero) throw new InvalidOperationException("未能取得客户端登录状态接口，请更新 Steam 或蒸汽平台及 Dota 2。");
                        loggedOn = Bind<LoggedOn>("SteamAPI_ISteamUser_BLoggedOn");
                    }
                    // Drains and frees any pending callbacks on every probe, so the queue does not
                    // build up while waiting for login.
                    Pump(delegate { }, null);
                    return loggedOn(user);
                }, delegate { Report("login", -1, "等待客户端登录或连接网络 · 已请求打开登录窗口…"); }, EnsureParent,
                   delegate { return wait.Elapsed.TotalSeconds; }, delegate { Thread.Sleep(500); }, CancellationToken.None);
                var identity = Bind<SteamId>("SteamAPI_ISteamUser_GetSteamID");
                // The guard captures the logged-on and SteamID closures. From here on,
                // EnsureParent also runs its Check.
                accountGuard = new WorkshopAccountGuard(delegate { return loggedOn(user); }, delegate { return identity(user); });
                Log.Info("workshop", "sdk_connected", "Logged-in client session pinned; acquiring UGC interface.");
            } catch { Log.Write("Steam init: " + (Marshal.PtrToStringAnsi(error) ?? "")); throw; }
            finally { Marshal.FreeHGlobal(error); }
            // Same descending probe for the UGC interface. The utils probe below goes down to
            // version 1.
            for (int v = 40; v >= 10; v--) { string name = "SteamAPI_SteamUGC_v" + v.ToString("D3", CultureInfo.InvariantCulture); if (GetProcAddress(module, name) == IntPtr.Zero) continue; ugc = Bind<Interface>(name)(); if (ugc != IntPtr.Zero) break; }
            if (ugc == IntPtr.Zero) throw new InvalidOperationException("未能取得 Steam 工坊接口，请更新 Steam 和 Dota 2。");
            for (int v = 40; v >= 1; v--) { string name = "SteamAPI_SteamUtils_v" + v.ToString("D3", CultureInfo.InvariantCulture); if (GetProcAddress(module, name) == IntPtr.Zero) continue; utils = Bind<Interface>(name)(); if (utils != IntPtr.Zero) break; }
            if (utils == IntPtr.Zero) throw new InvalidOperationException("未能取得 Steam 工坊接口，请更新 Steam 和 Dota 2。");
            // Call results are read by polling IsAPICallCompleted and GetAPICallResult through
            // this reader rather than through dispatched callbacks.
            calls = new WorkshopCallReader(utils, Bind<WorkshopCallReader.IsCompleted>("SteamAPI_ISteamUtils_IsAPICallCompleted"), Bind<WorkshopCallReader.GetResult>("SteamAPI_ISteamUtils_GetAPICallResult"));
            subscribe = Bind<Subscribe>("SteamAPI_ISteamUGC_SubscribeItem"); download = Bind<Download>("SteamAPI_ISteamUGC_DownloadItem");
            suspendDownloads = Bind<SuspendDownloads>("SteamAPI_ISteamUGC_SuspendDownloads"); state = Bind<State>("SteamAPI_ISteamUGC_GetItemState");
            downloadInfo = Bind<DownloadInfo>("SteamAPI_ISteamUGC_GetItemDownloadInfo"); installInfo = Bind<InstallInfo>("SteamAPI_ISteamUGC_GetItemInstallInfo");
            Log.Info("workshop", "target_manifest", "manifest=" + targetManifest + "; source=parent_online_check");
        }
        /// <summary>
        /// RunFrame is called first, then the optional poll, then the queue is drained. Each
        /// message is freed in finally even when the action throws, because manual dispatch needs
        /// FreeLastCallback before the next GetNextCallback. Exceptions from poll or action
        /// propagate to the caller.
        /// </summary>
        void Pump(Action<SteamCallbackMessage> action, Action poll) {
            EnsureParent();
            int pipe = getPipe(); runFrame(pipe); if (poll != null) poll();
            SteamCallbackMessage msg;
            while (nextCallback(pipe, out msg)) {
                // Only callback ids 3400 to 3410 are logged; every message still reaches the
                // action.
                try { if (msg.Callback >= 3400 && msg.Callback <= 3410) Log.Info("workshop", "ugc_callback_received", "callback=" + msg.Callback + "; size=" + msg.Size); action(msg); }
                finally { freeCallback(pipe); }
            }
        }
        /// <summary>
        /// When either bit of mask 48 is set in the item state and 0 &lt; bytes &lt; total, for
        /// example 50 of 200, a rated percentage is reported. If those counts are missing, it
        /// reports an indeterminate download line. With neither bit set it only resets the rate
        /// state.
        /// </summary>
        void ReportActiveDownload() {
            if ((state(ugc, WorkshopCompletion.Item) & 48) != 0) {
                ulong bytes, total;
                if (downloadInfo(ugc, WorkshopCompletion.Item, out bytes, out total) && total > 0 && bytes < total) {
                    OperationProgress p = activeProgress.Observe(bytes, total, progressClock.Elapsed.TotalSeconds);
                    Report(p.Phase, p.Percent, p.Message); return;
                }
                activeProgress.Reset(); Report("download", -1, "正在更新地图 · 等待 Steam 完成下载…"); return;
            }
            activeProgress.Reset();
        }
        /// <summary>
        /// True only once the call has completed and its result was read for the given callback id.
        /// False means keep polling.
        /// </summary>
        bool ReadCall<T>(ulong call, int callback, out T result) where T : struct {
            EnsureParent();
            return calls.TryRead(call, callback, out result);
        }
        /// <summary>
        /// Requires the item state to pass WorkshopCompletion.Ready and the installation to match
        /// the manifest. I/O, access and format errors count as not latest instead of failing the
        /// run.
        /// </summary>
        bool InstalledLatest(string manifest) {
            if (!WorkshopCompletion.Ready(state(ugc, WorkshopCompletion.Item))) return false;
            try { return StrictWorkshopVersion.Matches(Steam.Inspect(selectedSteam), manifest); }
            catch (IOException) { return false; } catch (UnauthorizedAccessException) { return false; } catch (FormatException) { return false; }
        }
        public void Run() {
            Report("connect", -1, "正在连接 Steam 工坊…"); Initialize(); CompleteUpdate(false);
        }
        /// <summary>
        /// Requests details for the single target item with a cache age of 0, so Steam must not
        /// answer from its cache. It then polls for up to 30 seconds, every 100 ms, for callback
        /// 3401 on this call. A result that is not fresh for this query handle fails at once.
        /// </summary>
        void RefreshMetadata() {
            ulong query = Bind<CreateQuery>("SteamAPI_ISteamUGC_CreateQueryUGCDetailsRequest")(ugc, new[] { WorkshopCompletion.Item }, 1);
            // Handles of 0 or ulong.MaxValue are rejected before the try, so ReleaseQuery only
            // ever gets a handle that was created.
            if (query == 0 || query == ulong.MaxValue) throw new IOException("客户端地图状态同步失败，已停止开图。请稍后重试或上传诊断日志。");
            try {
                if (!Bind<AllowCache>("SteamAPI_ISteamUGC_SetAllowCachedResponse")(ugc, query, 0))
                    throw new IOException("客户端地图状态同步失败，已停止开图。请稍后重试或上传诊断日志。");
                ulong call = Bind<SendQuery>("SteamAPI_ISteamUGC_SendQueryUGCRequest")(ugc, query);
                if (call == 0) throw new IOException("客户端地图状态同步失败，已停止开图。请稍后重试或上传诊断日志。");
                bool done = false; Stopwatch wait = Stopwatch.StartNew();
                while (!done && wait.Elapsed.TotalSeconds < 30) {
                    Pump(delegate { }, delegate {
                        SteamQueryCompleted r; if (!ReadCall(call, 3401, out r)) return;
                        if (!r.IsFresh(query)) throw new IOException("客户端地图状态同步失败，已停止开图。请稍后重试或上传诊断日志。");
                        done = true;
                    });
                    if (!done) Thread.Sleep(100);
                }
                if (!done) throw new TimeoutException("客户端地图状态同步失败，已停止开图。请稍后重试或上传诊断日志。");
                Log.Info("workshop", "client_metadata_refreshed", "Fresh target metadata received; manifest authority remains the online target.");
            } finally { Bind<ReleaseQuery>("SteamAPI_ISteamUGC_ReleaseQueryUGCRequest")(ugc, query); }
        }
        /// <summary>
        /// Always refreshes metadata first. It subscribes when bit 1 of the state is clear or the
        /// files are stale, downloads and syncs when needed, then verifies the install folder and
        /// the fingerprint.
        /// </summary>
        void CompleteUpdate(bool imported) {
            RefreshMetadata();
            ReportActiveDownload();
            // An item that is subscribed but stale is subscribed again, not only an unsubscribed
            // one.
            if ((state(ugc, WorkshopCompletion.Item) & 1) == 0 || !InstalledLatest(targetManifest)) {
                Report("subscribe", -1, "正在确认 SelreRa 工坊订阅…");
                ulong handle = subscribe(ugc, WorkshopCompletion.Item); if (handle == 0) throw new InvalidOperationException("Steam 没有接受订阅请求，请确认已登录且处于在线状态。");
                bool subscribed = false; Stopwatch wait = Stopwatch.StartNew();
                // Waits up to 60 seconds, polling every 250 ms and showing download progress
                // meanwhile. The subscribe result must name the target item and carry code 1, or
                // the run fails.
                while (!subscribed && wait.Elapsed.TotalSeconds < 60) {
                    ReportActiveDownload();
                    Pump(delegate { }, delegate {
                        SteamSubscribeResult result; subscribed = ReadCall(handle, 1313, out result);
                        if (subscribed && (result.Item != WorkshopCompletion.Item || result.Result != 1)) throw new InvalidOperationException("工坊订阅失败（Steam 代码 " + result.Result + "）。");
                    });
                    if (!subscribed) Thread.Sleep(250);
                }
                if (!subscribed) throw new TimeoutException("工坊订阅超时，请检查 Steam 网络后重试。");
            }
            Report("check", -1, "正在检查地图更新 · 向 Steam 确认最新版…");
            string latest = targetManifest;
            bool installed = InstalledLatest(latest);
            // An import always goes through the download and sync pass, even when the files on
            // disk already match.
            if (imported || !installed) {
                DownloadTarget(); Stopwatch sync = Stopwatch.StartNew();
                // The retry step refreshes metadata and requests the download again. Progress from
                // the sync is passed to the parent unchanged.
                WorkshopInstallationSync.Run(
                    delegate { return InstalledLatest(latest); },
                    delegate { Pump(delegate { }, null); },
                    delegate { RefreshMetadata(); DownloadTarget(); },
                    InstallationDiagnostic,
                    delegate(OperationProgress progress) { Report(progress.Phase, progress.Percent, progress.Message); },
                    delegate { return sync.Elapsed.TotalSeconds; }, delegate { Thread.Sleep(250); }, CancellationToken.None);
            }
            // After an import the failure is an IOException, reported as a general error.
            // Otherwise WorkshopClientUnavailableException is thrown, which Execute maps to exit
            // code 4.
            if (!InstalledLatest(latest)) {
                Log.Info("workshop", "installation_sync_failed", InstallationDiagnostic());
                if (imported) throw new IOException("地图文件已更新，但客户端尚未确认安装版本，已停止开图。请等待客户端下载完成后重试，仍失败可上传日志。");
                throw new WorkshopClientUnavailableException("地图尚未更新到最新版本，已停止启动。请等待客户端下载完成后重试。");
            }
            // Steam writes the install path as NUL-terminated UTF-8 into this 4096-byte buffer. A
            // path with no terminator inside the buffer is rejected.
            IntPtr folder = Marshal.AllocHGlobal(4096);
            try {
                ulong size; uint timestamp;
                if (!installInfo(ugc, WorkshopCompletion.Item, out size, folder, 4096, out timestamp)) throw new InvalidOperationException("Steam 无法确认地图安装目录，请重试。");
                int n = 0; while (n < 4096 && Marshal.ReadByte(folder, n) != 0) n++; if (n == 4096) throw new InvalidOperationException("地图安装路径无效。");
                byte[] raw = new byte[n]; Marshal.Copy(folder, raw, 0, n);
                string path = Encoding.UTF8.GetString(raw);
                Installation installation = Steam.Inspect(selectedSteam);
                // The reported folder must be the installation's workshop directory, must exist
                // and must hold at least one non-empty top-level .vpk file.
                if (!InstallationPath.Same(path, installation.WorkshopDirectory) || !Directory.Exists(path) || !Directory.EnumerateFiles(path, "*.vpk", SearchOption.TopDirectoryOnly).Any(file => new FileInfo(file).Length > 0))
                    throw new InvalidOperationException("Steam 已完成下载，但未找到地图 VPK，请验证游戏文件后重试。");
                Log.Write("Steam UGC verified: " + path + " timestamp=" + timestamp + " bytes=" + size);
                EnsureParent();
                // The fingerprint is taken before and after a repeat of the latest check. Any
                // difference means the files changed during verification.
                string final = StrictWorkshopVersion.Fingerprint(installation);
                if (!InstalledLatest(latest) || final != StrictWorkshopVersion.Fingerprint(installation))
                    throw new InvalidOperationException("检查期间地图文件发生变化，请等待下载完成后重试。");
                EnsureParent();
                // The verified line carries the fingerprint as its message, ahead of the final
                // complete line.
                Report("verified", 100, final);
                Report("complete", 100, "地图已是最新版 · 正在准备进入游戏…");
            } finally { Marshal.FreeHGlobal(folder); }
        }
        /// <summary>
        /// Drains callbacks queued before the request with an empty action, so the completion check
        /// below only sees messages from later frames.
        /// </summary>
        void DownloadTarget() {
            Pump(delegate { }, null);
            Stopwatch wait = Stopwatch.StartNew();
            WorkshopDownload.Run(
                delegate { suspendDownloads(ugc, false); },
                delegate { return download(ugc, WorkshopCompletion.Item, true); },
                delegate {
                    // Stays null when no target result arrives in this pump. The first result is
                    // kept, and any later result other than 1 replaces it: results 1 then 2 give
                    // 2, while 2 then 1 stays 2.
                    int? completed = null;
                    Pump(delegate(SteamCallbackMessage message) {
                        // Messages smaller than the result struct are skipped before marshaling.
                        if (message.Callback != 3406 || message.Size < Marshal.SizeOf(typeof(SteamDownloadResult))) return;
                        SteamDownloadResult result = (SteamDownloadResult)Marshal.PtrToStructure(message.Data, typeof(SteamDownloadResult));
                        if (!WorkshopCompletion.IsTarget(result)) return;
                        if (!completed.HasValue || result.Result != 1) completed = result.Result;
                    }, null);
                    return completed;
                },
                delegate {
                    ulong bytes, total; bool available = downloadInfo(ugc, WorkshopCompletion.Item, out bytes, out total);
                    return new WorkshopDownloadSnapshot{ State = state(ugc, WorkshopCompletion.Item), Available = available, Bytes = bytes, Total = total };
                },
                delegate(OperationProgress progress) { Report(progress.Phase, progress.Percent, progress.Message); },
                delegate { return wait.Elapsed.TotalSeconds; }, delegate { Thread.Sleep(500); }
            );
        }
        /// <summary>
        /// Builds one log line with the state, the target and installed manifests, the client
        /// match, the path and the receipt check. Only I/O, access and format errors are turned
        /// into their type name; any other exception propagates. proofMatches is true when no
        /// receipt exists.
        /// </summary>
        string InstallationDiagnostic() {
            Installation installation = Steam.Inspect(selectedSteam);
            string match;
            try { match = StrictWorkshopVersion.ClientMismatch(installation, targetManifest); }
            catch (Exception exception) {
                if (!(exception is IOException || exception is UnauthorizedAccessException || exception is FormatException)) throw;
                match = exception.GetType().Name;
            }
            return "state=" + state(ugc, WorkshopCompletion.Item) + "; target=" + targetManifest +
                "; installed=" + StrictWorkshopVersion.InstalledManifest(installation) +
                "; clientMatches=" + match +
                "; path=" + installation.WorkshopDirectory +
                "; proofMatches=" + (!WorkshopImport.HasReceipt(installation) || WorkshopImport.Matches(installation, targetManifest));
        }
        /// <summary>
        /// The stage must be exactly the SteamCMD workshop directory, compared case-insensitively
        /// after trimming trailing backslashes.
        /// </summary>
        public void Import(string stage) {
            string expectedStage = new SteamCmdWorkshop().DirectoryPath;
            string actualStage = Path.GetFullPath(stage).TrimEnd('\\');
            if (!string.Equals(actualStage, expectedStage.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Invalid independent download staging directory.");
            Report("connect", -1, "正在连接 Steam 工坊…"); Initialize();
            // Steam is initialized and the current map files must be released before the stage is
            // validated.
            if (!WorkshopImport.FilesReleased(Steam.Inspect(selectedSteam).WorkshopDirectory))
                throw new IOException("无法确认当前地图已退出，已保留 Dota 2 并停止更新。请返回主菜单后重试。");
            WorkshopImport.ValidateStage(stage, targetManifest, CancellationToken.None);
            Report("download", -1, "下载完成 · 正在校验并安装地图…");
            // Downloads are suspended for the whole copy and always resumed in finally, even when
            // the install fails.
            suspendDownloads(ugc, true);
            try {
                Stopwatch quiet = Stopwatch.StartNew();
                // Pumps for at least 500 ms and until bit 16 of the state clears. Once more than
                // 10 seconds have passed, it throws.
                do { Pump(delegate { }, null); Thread.Sleep(250); if (quiet.Elapsed.TotalSeconds > 10) throw new IOException("客户端仍在写入地图文件，已停止安装。请稍后重试。"); }
                while (quiet.ElapsedMilliseconds < 500 || (state(ugc, WorkshopCompletion.Item) & 16) != 0);
                // checkedAt starts at -1000, so the first call does a full check. Later calls
                // within 250 ms of the last full check only run EnsureParent.
                Stopwatch guardWait = Stopwatch.StartNew(); long checkedAt = -1000;
                Action verifyQuiet = delegate {
                    EnsureParent();
                    if (guardWait.ElapsedMilliseconds - checkedAt < 250) return;
                    checkedAt = guardWait.ElapsedMilliseconds;
                    LauncherOperations.ValidateLaunch(selectedSteam);
                    if (!WorkshopImport.FilesReleased(Steam.Inspect(selectedSteam).WorkshopDirectory) || (state(ugc, WorkshopCompletion.Item) & 16) != 0)
                        throw new IOException("客户端或游戏正在使用地图文件，已停止安装。请稍后重试。");
                };
                verifyQuiet();
                // The same check is passed into Install and also runs before it, after it and
                // after the manifest match.
                WorkshopImport.Install(stage, Steam.Inspect(selectedSteam), targetManifest, CancellationToken.None, verifyQuiet);
                verifyQuiet();
                Installation imported = Steam.Inspect(selectedSteam);
                if (!WorkshopImport.Matches(imported, targetManifest)) throw new IOException("地图文件校验失败，已停止安装。");
                verifyQuiet();
                Log.Info("workshop", "independent_installed", "manifest=" + targetManifest + "; source=SteamCMD; Steam ACF preserved");
            } finally { suspendDownloads(ugc, false); }
            // Hands over to the normal update path with imported set, so a download and sync pass
            // always follows.
            Report("check", -1, "地图文件已安装 · 正在同步 Steam 安装状态…"); CompleteUpdate(true);
        }
        /// <summary>
        /// The library is freed and the parent watcher disposed even when shutdown throws.
        /// </summary>
        public void Dispose() {
            try { if (initialized) { shutdown(); initialized = false; } }
            finally { if (module != IntPtr.Zero) { FreeLibrary(module); module = IntPtr.Zero; } owner.Dispose(); }
        }
        /// <summary>
        /// Standard output is replaced with a BOM-less, auto-flushing UTF-8 writer so the parent
        /// can read the progress lines. Exit codes: 0 for success, 2 for cancellation, 4 when the
        /// client has not finished the download, 1 for any other error after an error line.
        /// </summary>
        public static int Execute(string dll, int parent, string steamExe, string manifest) {
            try {
                Console.SetOut(new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true });
                using (var worker = new NativeWorkshopWorker(dll, parent, steamExe, manifest)) worker.Run();
                return 0;
            } catch (OperationCanceledException) { return 2; }
            catch (WorkshopClientUnavailableException ex) { Log.Write(ex.ToString()); Report("client_download_unavailable", -1, ex.Message); return 4; }
            catch (Exception ex) { Log.Write(ex.ToString()); Report("error", -1, ex.Message); return 1; }
        }
        /// <summary>
        /// Same output setup and codes as Execute, except there is no code 4: every failure other
        /// than cancellation returns 1.
        /// </summary>
        public static int ExecuteImport(string dll, int parent, string steamExe, string manifest, string stage) {
            try {
                Console.SetOut(new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true });
                using (var worker = new NativeWorkshopWorker(dll, parent, steamExe, manifest)) worker.Import(stage);
                return 0;
            } catch (OperationCanceledException) { return 2; }
            catch (Exception ex) { Log.Write(ex.ToString()); Report("error", -1, ex.Message); return 1; }
        }
    }
}

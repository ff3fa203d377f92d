/*
 * Runs the map launch and its follow-up checks on this form. LaunchAsync re-detects the client,
 * stops if the client has vanished or changed, and runs the launch operations on a worker thread.
 * Their progress reports feed a per-launch LaunchSession. When a game is already running the
 * launch is marked started at once; otherwise waitingForGame is set and the repeated PollGameAsync
 * resolves the wait from the Dota process. CheckProtocolAsync inspects the client's URL
 * association and offers a repair, dropping its work whenever settingsRevision moves. The busy,
 * waitingForGame, pollingGame and protocolPreparing flags are shared by these methods and block
 * re-entry.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using HandyControl.Controls;
using QRCoder;
using Button = System.Windows.Forms.Button;
using NumericUpDown = System.Windows.Forms.NumericUpDown;

namespace SelreRa {
	public sealed partial class MainForm : ChromeForm {
		async Task LaunchAsync(bool wtfMap = false) {
			if (preview) return;
			// Only one launch runs at a time, and none starts while a previous one is still
			// waiting for the game or an update is applying.
			if (busy || inspecting || waitingForGame || UpdaterApplying) return;
			// The account shown in the records window is captured before any await, so later
			// changes to that window do not affect this launch.
			LauncherSteamAccount launchAccount = recordsWindow == null || recordsWindow.IsDisposed ? null : recordsWindow.DisplayedLaunchAccount;
			ClearLaunchResult();
			LaunchResultGame = wtfMap ? "wtf" : "dota";
			launchAttemptId = Guid.NewGuid().ToString("N");
			launchFailurePhase = null;
			bool startedGame = false;
			launchSession = new LaunchSession();
			// The session is held in a local so a callback from an older launch can tell it is
			// stale through IsCurrent and change nothing.
			var session = launchSession;
			session.Move(LaunchState.Preparing);
			busy = true;
			failed = false;
			percent = -1;
			phase = "准备启动";
			status = "正在检查启动环境…";
			operation = new CancellationTokenSource();
			UpdateButtons();
			// Progress<T> posts its callbacks to the context captured here, so the lambda runs on
			// the UI thread while the operations run on a worker.
			var progress = new System.Progress<OperationProgress>(p => {
				if (session != launchSession) return;
				// LaunchWorkflow moves the session itself; a negative percent is indeterminate.
				percent = p.Percent;
				phase = LaunchPhase(p.Phase);
				status = p.DisplayMessage;
			});
			try {
				var token = operation.Token;
				string requestedClient = preferences.SteamExe;
				// The previously verified path is read before re-detection so that a client switch
				// between clicks is caught below.
				string verifiedClient = installation.SteamExe;
				installation = await Task.Run(() => Installation.Detect(requestedClient));
				token.ThrowIfCancellationRequested();
				// A configured path that no longer resolves gives an empty SteamExe rather than an
				// exception, so it is checked explicitly.
				if (!String.IsNullOrWhiteSpace(requestedClient) && installation.SteamExe == "") {
					RefreshRecordsLaunchAccount(null);
					throw new InvalidOperationException("所选客户端路径已失效，请重新选择 steam.exe 或 steamchina.exe，或清空设置以自动检测。");
				}
				if (!String.IsNullOrEmpty(verifiedClient) && !InstallationPath.Same(verifiedClient, installation.SteamExe)) {
					RefreshRecordsLaunchAccount(null);
					throw new InvalidOperationException("当前客户端已切换，请重新点击启动以检查对应地图版本。");
				}
				Log.Write("Launch attempt: version=" + System.Windows.Forms.Application.ProductVersion + " executable=" + System.Windows.Forms.Application.ExecutablePath
					+ " Steam=" + installation.SteamExe + " liveDotaPids=" + String.Join(",", new WindowsGameProcesses(System.Windows.Forms.Application.ExecutablePath, false).LiveIds()));
				var ops = new LauncherOperations(installation.SteamExe, System.Windows.Forms.Application.ExecutablePath, null, launchAccount);
				ops.LaunchWtf = wtfMap;
				await Task.Run(() => LaunchWorkflow.Run(ops, session, token, progress));
				token.ThrowIfCancellationRequested();
				// The form can be disposed while a worker task is awaited, so each resume checks
				// before touching the UI.
				if (IsDisposed) return;
				RefreshRecordsLaunchAccount(ops.LaunchAccount);
				// When the request went to a game that was already running there is no process
				// start to wait for, so the launch is reported as done now.
				if (ops.ReusingGame) {
					session.Move(LaunchState.Started);
					waitingForGame = false;
					status = "开图请求已执行，请在 Dota 2 中查看地图加载情况。";
					phase = "正在进入游戏";
					percent = -1;
					RecordLaunchResult("开图请求已执行", status, false, null);
					if (preferences.MinimizeAfterLaunch) MinimizeLauncher();
				} else {
					waitingForGame = true;
					// PollGameAsync reads this stopwatch to measure how long the game start has
					// taken.
					launchWaitClock = Stopwatch.StartNew();
					launchWaitNotice = false;
					status = "正在进入游戏 · 等待 Dota 2 启动并加载 SelreRa…";
					phase = "正在进入游戏";
					percent = -1;
				}
				startedGame = true;
			} catch (OperationCanceledException) {
				// The state can already be Cancelled if the user's cancel moved it, and moving it
				// again is skipped.
				if (session.State != LaunchState.Cancelled) session.Move(LaunchState.Cancelled);
				if (!IsDisposed) { status = "已取消启动。Steam 已开始的下载可能会继续。"; phase = "已取消"; percent = -1; RecordLaunchResult("已取消", status, false, null); }
			} catch (Exception ex) {
				// These failures are recognised by their exact message text and reset the query
				// client's account.
				if (ex.Message == "当前 Steam 账号或登录会话已变化，已停止本次启动。请确认主页账号后重新启动。"
					|| ex.Message == "暂时无法确认所选客户端的当前账号，已停止启动。请确认 Steam 已登录后重试。") RefreshRecordsLaunchAccount(null);
				HandleLaunchFailure(ex);
			} finally {
				busy = false;
				if (operation != null) operation.Dispose();
				operation = null;
				if (!IsDisposed) {
					UpdateButtons();
					// A close requested during the launch is deferred until here, after the busy
					// flag is cleared.
					if (closing) Close();
				}
			}
			// The post-launch refresh runs only after a successful start; a detection error is
			// logged and the news still refreshes.
			if (startedGame && !IsDisposed && !closing) {
				try {
					Installation latest = await Task.Run(() => Installation.Detect(preferences.SteamExe));
					if (!IsDisposed) { installation = latest; RefreshPresentation(); }
				} catch (Exception ex) { Log.Write("启动后安装状态检测: " + ex.Message); }
				await RefreshNews(true);
			}
		}

		async void PollGameAsync() {
			// pollingGame stops overlapping polls when a tick arrives before the previous await
			// has finished.
			if (preview || IsDisposed || pollingGame) return;
			pollingGame = true;
			try {
				bool current = await Task.Run(() => Steam.DotaRunning());
				if (IsDisposed || shellControllerClosed) return;
				bool before = running, render = false;
				running = current;
				// The UI is redrawn only when something visible changed: the running flag here, or
				// the branches below.
				render = before != running;
				var outcome = GameStartOutcome.Waiting;
				if (!busy && waitingForGame) {
					double elapsed = launchWaitClock == null ? 0 : launchWaitClock.Elapsed.TotalSeconds;
					bool foreground = running && WindowsGameControlInput.Find(installation) != null;
					// For the first 30 seconds progress is assumed; after that the wait continues
					// only while the selected client process is still running.
					bool progressMarker = elapsed < 30 || Steam.ClientRunning(installation.SteamExe);
					outcome = GameStartObservation.Poll(elapsed, foreground, progressMarker, CancellationToken.None);
					// The longer-wait notice is shown once per launch, at the first poll past 30
					// seconds.
					if (outcome == GameStartOutcome.Waiting && elapsed >= 30 && !launchWaitNotice) {
						launchWaitNotice = true;
						render = true;
						status = "正在等待客户端启动 Dota 2，请完成登录、游戏更新或确认弹窗。可取消等待。";
						Log.Info("launch", "game_start_client_wait", "Selected client is running; waiting up to 300 seconds without resending the launch request.");
					}
				}
				if (!busy && waitingForGame && outcome == GameStartOutcome.Started) {
					launchSession.Move(LaunchState.Started);
					waitingForGame = false;
					render = true;
					status = "Dota 2 已启动，游戏过程中关闭启动器不影响游玩。";
					phase = "游戏已启动";
					RecordLaunchResult("已检测到 Dota 2 启动", status, false, null);
					if (preferences.MinimizeAfterLaunch) MinimizeLauncher();
				} else if (!busy && waitingForGame && (outcome == GameStartOutcome.TimedOut || outcome == GameStartOutcome.ClientExited)) {
					HandleGameStartTimeout(outcome == GameStartOutcome.ClientExited);
					render = true;
				} else if (!busy && !waitingForGame && before && !running && launchSession.State == LaunchState.Started) {
					launchSession.Move(LaunchState.Idle);
					render = true;
					phase = "等待操作";
					status = "Dota 2 已退出，点击启动可重新进入地图。";
				}
				if (render) UpdateButtons();
			} catch (Exception ex) {
				if (IsDisposed || shellControllerClosed) return;
				Log.Error("launch", "process_poll_failed", "Unable to inspect Dota 2 process.", ex);
				// A poll error fails the launch only while a start is being awaited; otherwise it
				// is only logged.
				if (!busy && waitingForGame) {
					launchFailurePhase = phase;
					waitingForGame = false;
					launchSession.Move(LaunchState.Failed);
					phase = "启动未完成";
					SetError(ex.Message, RecoveryAction.Retry);
					RecordLaunchResult("启动未完成", status, true, launchFailurePhase);
					UploadLaunchFailure();
					UpdateButtons();
				}
			} finally { pollingGame = false; }
		}

		/// <summary>
		/// revision is compared with settingsRevision after each await, so a settings change made
		/// meanwhile abandons the check.
		/// </summary>
		async Task CheckProtocolAsync(string selected, int revision, bool explicitCheck) {
			if (String.IsNullOrEmpty(selected) || preview || closing || IsDisposed) return;
			SteamProtocolState state;
			try { state = await Task.Run(() => SteamProtocolRegistration.Inspect(selected)); }
			catch (Exception ex) { Log.Error("client", "protocol_inspection_unavailable", "Unable to inspect the selected client's URL association.", ex); return; }
			if (closing || IsDisposed || revision != settingsRevision || !state.NeedsRepair) return;
			// Automatic checks prompt at most once per client path; an explicit check always
			// prompts. The path is recorded before the prompt, so a declined repair is not offered
			// again automatically.
			if (!explicitCheck && protocolPrompted.Contains(state.Client)) return;
			protocolPrompted.Add(state.Client);
			protocolPreparing = true;
			UpdateButtons();
			try {
				bool repair = await ProtocolPromptAsync(L.T("修复客户端启动关联"),
					L.F("检测到 {0} 的启动关联缺失或已失效，可能无法通过客户端进入对局。是否修复为以下客户端？", L.T(Steam.ClientName(selected))) + "\n\n" + state.Client + "\n\n" +
					L.T("仅修改当前 Windows 用户的协议注册，并备份原有记录。"), L.T("修复关联"), L.T("暂不修复"));
				if (!repair || closing || IsDisposed || revision != settingsRevision) return;
				bool ok;
				try {
					// The re-inspection callback throws OperationCanceledException when the form
					// closes or the settings change, and the catch below ends the repair silently.
					ok = await Task.Run(() => SteamProtocolRegistration.Repair(state, true,
						() => { if (closing || IsDisposed || revision != settingsRevision) throw new OperationCanceledException(); return SteamProtocolRegistration.Inspect(selected); },
						SteamProtocolRegistration.RegisterApproved));
				} catch (OperationCanceledException) { return; }
				catch (Exception ex) { Log.Error("client", "protocol_registration_failed", "Client protocol preparation failed.", ex); ok = false; }
				if (closing || IsDisposed || revision != settingsRevision) return;
				if (ok) await ProtocolPromptAsync(L.T("客户端启动关联已就绪"), L.T("已重新检查 Windows 启动关联，可以继续进入大厅。"), L.T("继续"), null);
				else {
					// A repair that did not verify offers the Windows default-apps settings
					// instead.
					bool openSettings = await ProtocolPromptAsync(L.T("客户端启动关联尚未就绪"), L.T("Windows 尚未确认有效关联。你可以打开默认应用设置，为对应协议选择 Steam 或蒸汽平台，然后点击“重新检测”。当前仍可通过客户端程序尝试进入对局。"), L.T("打开默认应用设置"), L.T("稍后处理"));
					if (openSettings && !closing && !IsDisposed) SteamProtocolRegistration.OpenDefaultApps();
				}
			} finally {
				// protocolPreparing is cleared on every exit path, including an early return, so
				// the buttons unlock.
				protocolPreparing = false;
				if (!IsDisposed) UpdateButtons();
			}
		}

		async void FixedLobbyClickAsync() {
			// Falls back to "dota" when no lobby map is selected.
			await OpenFixedLobby(SelectedLobbyMap ?? "dota");
		}
		async void ViewLobbyClickAsync() {
			await OpenLobbyOrMapFolderAsync(true, false, null, false);
		}
	}
}

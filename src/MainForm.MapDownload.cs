/*
 * Runs the map download, map repair and lobby match delivery flows for the main form, and the
 * hand-off to the records workspace, including its client picker and settings save. Download and
 * delivery share the form's operation, busy, installation, phase and status fields. Each sets them
 * before awaiting work and clears them in a finally block, then refreshes the buttons and finishes
 * a close requested meanwhile. UpdateLocalGameMap and RepairLocalGameMap both use fixedLobbyOpening
 * as a reentrancy guard and funnel into DownloadMissingMapAsync. Several steps compare the
 * selected client path or settingsRevision with an earlier snapshot and stop if it changed.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SelreRa {
	public sealed partial class MainForm : ChromeForm {
		/// <summary>
		/// Returns the ready Installation, or null on cancellation, on failure or when the form
		/// closed meanwhile. Errors other than cancellation are logged and shown, not rethrown. The
		/// linked source is stored in operation, so cancelling it stops the work independently of
		/// the caller's token.
		/// </summary>
		private async Task<Installation> DownloadMissingMapAsync(Installation missingMap, LauncherSteamAccount account, Action confirmRepair, CancellationToken cancellation) {
			using (CancellationTokenSource download = CancellationTokenSource.CreateLinkedTokenSource(cancellation, CancellationToken.None)) {
				CancellationToken token = download.Token;
				operation = download;
				busy = true;
				installation = missingMap;
				failed = false;
				ClearLaunchResult();
				LaunchResultGame = "dota";
				phase = "正在检查地图更新";
				status = "正在在线确认地图最新版本…";
				percent = -1;
				try {
					try {
						UpdateButtons();
						// Progress<T> captures the UI synchronization context at construction, so
						// ReportDownloadProgress runs on the UI thread even though
						// InstallMissingMap runs on the thread pool.
						Progress<OperationProgress> progress = new Progress<OperationProgress>(value => ReportDownloadProgress(download, value));
						LauncherOperations operations = new LauncherOperations(account.ClientPath, Application.ExecutablePath, null, account);
						Installation ready = await Task.Run(() => InstallMissingMap(operations, progress, confirmRepair, token));
						// Checked after the await, so a cancel that lands as the worker finishes
						// takes the cancelled path instead of reporting ready.
						token.ThrowIfCancellationRequested();
						if (closing || IsDisposed) return null;
						installation = ready;
						phase = status = "地图已就绪";
						return ready;
					} catch (OperationCanceledException) {
						if (!closing && !IsDisposed) {
							phase = "已取消";
							status = "已取消地图下载。Steam 已开始的下载可能会继续。";
							RecordLaunchResult(phase, status, false, null);
						}
					} catch (Exception exception) {
						// confirmRepair is null only on the first install from
						// UpdateLocalGameMap, so the log code tells a first install from a
						// repair.
						Log.Error("workshop", confirmRepair == null ? "initial_install_failed" : "repair_failed", "Map installation failed.", exception);
						if (!closing && !IsDisposed) {
							SetError(exception.Message, RecoveryAction.Retry);
							RecordLaunchResult("地图下载未完成", status, true, phase);
						}
					}
				} finally {
					operation = null;
					busy = false;
					if (!IsDisposed) {
						UpdateButtons();
						// If closing became true while the download ran, the form closes now that
						// busy and operation are cleared.
						if (closing) Close();
					}
				}
				return null;
			}
		}

		/// <summary>
		/// Returns false when an automatic dispatch is no longer allowed. It throws when the form
		/// is closing or updating, or when another operation is running. Delivery errors propagate
		/// to the caller; only cleanup happens here.
		/// </summary>
		private async Task<bool> DeliverMatchConnectionAsync(FixedLobbySession session, string match, bool automatic) {
			if (closing || IsDisposed || UpdaterApplying) throw new OperationCanceledException();
			if (automatic && !session.CanDispatchAutomatically(match)) {
				return false;
			}
			if (busy || inspecting || waitingForGame) {
				Log.Info("lobby", "match_delivery_busy", "The launcher is busy before connection dispatch."); throw new MatchConnectionBusyException();
			}
			using (CancellationTokenSource dispatch = CancellationTokenSource.CreateLinkedTokenSource(session.Cancellation)) {
				CancellationToken cancellation = dispatch.Token;
				operation = dispatch;
				busy = true;
				try {
					UpdateButtons();
					// The check callback re-tests cancellation, automatic permission and that the
					// selected Steam client still matches the session account, throwing to abort
					// delivery.
					await session.DeliverConnectionAsync(match, () => {
						cancellation.ThrowIfCancellationRequested();
						if (automatic && !session.CanDispatchAutomatically(match)) throw new OperationCanceledException();
						if (!InstallationPath.Same(SelectedClientPath(), session.Account.ClientPath)) throw new InvalidOperationException(L.T("当前 Steam 账号或登录会话已变化，已停止本次启动。请确认主页账号后重新启动。"));
					}, (exe, target, check, token) => {
						// Uses the dispatch token rather than the token argument, so cancelling
						// operation also stops the launch.
						Steam.LaunchMatch(exe, target, check, cancellation, !automatic);
					});
					return true;
				} finally {
					operation = null;
					busy = false;
					if (!IsDisposed) {
						UpdateButtons();
						if (closing) Close();
					}
				}
			}
		}

		internal async Task UpdateLocalGameMap() {
			if (preview || !ShellSnapshot().CanConfigure || fixedLobbyOpening) return;
			fixedLobbyOpening = true;
			try {
				try {
					string selected = SelectedClientPath();
					Installation inspected = await Task.Run(() => Steam.Inspect(selected));
					LauncherSteamAccount account = await Task.Run(() => new WindowsLauncherSteamAccounts().Read(selected, true));
					// Selection and state are re-checked after the awaits because the user may
					// have changed them while Inspect and Read ran.
					if (!ShellSnapshot().CanConfigure || closing || IsDisposed) return;
					if (!InstallationPath.Same(SelectedClientPath(), selected))
						throw new InvalidOperationException(L.T("当前 Steam 账号或登录会话已变化，已停止本次启动。请确认主页账号后重新启动。"));
					if (!account.Active) throw new InvalidOperationException(L.T("请先登录所选 Steam 客户端。"));
					if (!inspected.DotaPresent) throw new InvalidOperationException(L.T("请先在 Steam 中安装 Dota 2，再启动地图。"));
					// Download failures are handled inside the callee. This catch covers the
					// precondition checks and the Inspect or Read calls.
					await DownloadMissingMapAsync(inspected, account, null, default(CancellationToken));
				} catch (Exception exception) {
					if (!closing && !IsDisposed) SetError(exception.Message, RecoveryAction.Retry);
				}
			} finally {
				fixedLobbyOpening = false;
				if (!closing && !IsDisposed) RefreshPresentation();
			}
		}

		internal async Task RepairLocalGameMap(LauncherSteamAccount confirmed, string map) {
			if (preview || fixedLobbyOpening || !ShellSnapshot().CanConfigure) return;
			// A null selected map counts as "dota". Repair proceeds only if the map, the repair
			// account and the client path all still match what was confirmed.
			if (map != (SelectedLobbyMap ?? "dota") || !SameRepairAccount(confirmed, RepairAccount) || !InstallationPath.Same(confirmed.ClientPath, SelectedClientPath())) {
				MapRepairResult = L.T("当前 Steam 账号或登录会话已变化，已停止本次启动。请确认主页账号后重新启动。");
				RefreshPresentation(); return;
			}
			fixedLobbyOpening = RepairingMap = true;
			MapRepairResult = "";
			int revision = settingsRevision;
			try {
				await DownloadMissingMapAsync(installation, confirmed, () => {
					// Volatile.Read is used because this callback is handed to InstallMissingMap
					// on a pool thread. A settings save since the snapshot aborts the repair,
					// which is logged as repair_failed.
					if (Volatile.Read(ref settingsRevision) != revision) throw new InvalidOperationException("当前 Steam 账号或登录会话已变化，已停止本次启动。请确认主页账号后重新启动。");
				}, default(CancellationToken));
				// Shows whatever status the download left, whether success, cancellation or
				// failure.
				MapRepairResult = L.T(status);
			} finally {
				fixedLobbyOpening = RepairingMap = false;
				if (!closing && !IsDisposed) RefreshPresentation();
			}
		}

		internal async Task<NotesResult> RefreshLibraryNews() {
			if (!preview) await RefreshNews(true);
			return news;
		}

		private void OpenRecordsWorkspace(bool? queryIntegration) {
			try {
				recordsWindow = new RecordsWorkspaceForm(SelectedClientPath, preview, queryIntegration, () => {
					if (ShellSnapshot().CanConfigure) {
						ShowSettings(true);
						((RecordsWorkspace)recordsWindow.ContentRoot).SelectClientSettings();
					}
				}, () => { ShowShell(false); });
				recordsWindow.AttachLauncher(this);
				recordsWindow.Closing += (sender, args) => {
					// Unless shellControllerClosed is set, closing the workspace is cancelled and
					// retried asynchronously. The main form closes only once
					// CanLeaveSettingsAsync(true) agrees.
					if (shellControllerClosed) { return; }
					args.Cancel = true;
					BeginInvoke(new Action(async () => {
						if (recordsWindow == null || recordsWindow.IsDisposed) return;
						if (await ((RecordsWorkspace)recordsWindow.ContentRoot).CanLeaveSettingsAsync(true)) Close();
					}));
				};
				recordsWindow.Show(); Hide();
			} catch (Exception exception) { Log.Error("shell", "initialization_failed", "The modern shell could not be initialized.", exception); shellControllerClosed = true; if (recordsWindow != null) { recordsWindow.Dispose(); recordsWindow = null; } shellControllerClosed = false; shellEnabled = false; Text = L.T("DOTA66对战平台"); Opacity = 1; ShowInTaskbar = true; Show(); }
		}

		private async Task<string> PickClientPathAsync(string current) {
			if (!ShellSnapshot().CanConfigure) return current;
			if (recordsWindow == null || recordsWindow.IsDisposed) return current;
			string picked = await recordsWindow.PickFileAsync(string.IsNullOrWhiteSpace(current) ? SelectedClientPath() : current, false, null);
			// Returns current when the picker yields null. A blank current starts the picker at
			// the selected client path.
			return picked ?? current;
		}

		private async Task<bool> SaveClientSettingsAsync(string path, bool minimizeAfter) {
			if (!ShellSnapshot().CanConfigure) return false;
			int revision = settingsRevision; steamPath.Text = path; autoMinimize.Checked = minimizeAfter;
			await SaveSettingsAsync(false);
			// The values are written into the form's controls first. The result is true only if
			// settingsRevision moved during SaveSettingsAsync.
			return settingsRevision != revision;
		}
	}
}

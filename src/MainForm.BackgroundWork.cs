/*
 * Runs the launcher window's background work: loading release notes and the local workshop map
 * version, re-checking the game client, saving settings and exporting logs. Each async method uses
 * its own flag (refreshingNews, inspecting, exportingLogs) to block overlapping runs, and checks
 * IsDisposed after every await because the form may close while work runs on a worker thread.
 * settingsRevision ties saving to inspection: a save increments it, and an inspection that started
 * under an older revision discards its result. RefreshLocalVersion feeds RefreshNews when the map
 * fingerprint changes or the five-minute timer runs out.
 */
using System;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SelreRa
{
    public sealed partial class MainForm : ChromeForm
    {
        private async Task RefreshNews(bool force)
        {
            if (refreshingNews)
            {
                // A forced request that arrives during a refresh is remembered and replayed once
                // at the end, while an unforced one is simply dropped.
                if (force) queuedNewsRefresh = true;
                return;
            }
            // Once newsLifetime is cancelled, no new fetch starts.
            if (IsDisposed || newsLifetime.IsCancellationRequested) return;
            refreshingNews = true;
            RefreshPresentation();
            try
            {
                // The read goes through the notes cache and carries the lifetime token, so
                // cancellation surfaces as OperationCanceledException, which is ignored below.
                NotesResult loaded = await NotesApi.CurrentAsync(newsLifetime.Token, force);
                LocalWorkshopVersion localLoaded = await Task.Run(ReadLocalWorkshopVersion);
                // If the form closed during either await, the stored notes and version stay as
                // they were.
                if (IsDisposed) return;
                news = loaded;
                localVersion = localLoaded;
                // Only a successful load pushes the next periodic check five minutes out. After a
                // failure the earlier notes are kept but flagged Offline, and nextNewsCheck is
                // left as it was, so the next RefreshLocalVersion call tries again.
                nextNewsCheck = DateTime.UtcNow.AddMinutes(5);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { Log.Write("公开说明: " + ex.Message); if (news != null) news.Offline = true; }
            finally
            {
                refreshingNews = false;
                if (!IsDisposed)
                {
                    // Notes stay readable whenever any set has loaded, including an offline copy.
                    readNotes.Enabled = news != null && news.Notes != null;
                    RefreshPresentation();
                }
            }
            // The replay runs after finally has cleared refreshingNews, so the re-entry guard does
            // not reject it.
            if (queuedNewsRefresh && !IsDisposed)
            {
                queuedNewsRefresh = false;
                await RefreshNews(true);
            }
        }

        private async Task RefreshLocalVersion()
        {
            // Skipped while a notes refresh is running, because that refresh already reloads the
            // local version, and also when fixedLobby defers background map checks.
            if (IsDisposed || refreshingNews || (fixedLobby != null && fixedLobby.DefersBackgroundMapCheck)) return;
            try
            {
                LocalWorkshopVersion loaded = await Task.Run(ReadLocalWorkshopVersion);
                if (IsDisposed) return;
                // A changed fingerprint triggers Inspect and a forced notes refresh. An unchanged
                // one refreshes notes only once nextNewsCheck is due.
                bool changed = loaded.Fingerprint != localVersion.Fingerprint;
                localVersion = loaded;
                if (changed) await Inspect();
                if (changed || DateTime.UtcNow >= nextNewsCheck) await RefreshNews(changed);
            }
            catch (Exception ex) { Log.Write("地图版本检查: " + ex.Message); }
        }

        /// <summary>
        /// An exception escaping an async void method is rethrown on the UI context, so every
        /// failure is caught and logged here.
        /// </summary>
        private async void RefreshRecordsLaunchAccount(LauncherSteamAccount observedAccount)
        {
            if (recordsWindow == null || recordsWindow.IsDisposed) return;
            try { await recordsWindow.RefreshLaunchAccountAsync(observedAccount); }
            catch (Exception ex) { Log.Error("query", "client_revalidation_failed", "Selected client query refresh failed.", ex); }
        }

        private async Task InspectClientAsync(bool explicitProtocolCheck)
        {
            // Does nothing while a launch, another inspection, a wait for the game or an update is
            // in progress.
            if (busy || inspecting || waitingForGame || UpdaterApplying) return;
            inspecting = true;
            int startRevision = settingsRevision;
            UpdateButtons();
            try
            {
                string manual = preferences.SteamExe;
                string previous = installation.SteamExe;
                // A save during the background search increments the revision, so this stale
                // result is dropped instead of overwriting newer settings.
                int revision = settingsRevision;
                Installation found = await Task.Run(delegate { return Steam.Inspect(Steam.FindExe(manual)); });
                if (IsDisposed || revision != settingsRevision) return;
                installation = found;
                running = Steam.DotaRunning();
                failed = false;
                // A detected path that differs from a previous non-empty one resets the query
                // client.
                if (!String.IsNullOrEmpty(previous) && !InstallationPath.Same(previous, found.SteamExe)) RefreshRecordsLaunchAccount(null);
                if (IsDisposed || revision != settingsRevision) return;
                // A manually chosen path that no longer resolves sends the user to Settings
                // instead of silently falling back to auto-detection.
                if (!String.IsNullOrWhiteSpace(manual) && found.SteamExe == "")
                {
                    SetError("所选客户端路径已失效，请重新选择 steam.exe 或 steamchina.exe，或清空设置以自动检测。", RecoveryAction.Settings);
                    return;
                }
                await CheckProtocolAsync(found.SteamExe, revision, explicitProtocolCheck);
                // Status is chosen in this order: installation warning, missing client, missing
                // Dota 2, game already running, ready prompt.
                if (!closing && !IsDisposed && revision == settingsRevision)
                    status = found.Warning != "" ? found.Warning : found.SteamExe == "" ? "尚未找到客户端，请安装 Steam 或蒸汽平台，或在设置中选择其程序。" : !found.DotaPresent ? "请先在 Steam 中安装 Dota 2，再启动地图。" : running ? "Dota 2 正在运行，点击启动即可进入地图。" : "点击启动将检查地图更新并确认游戏状态。";
            }
            catch (Exception ex) { if (!IsDisposed) SetError(ex.Message, RecoveryAction.Retry); }
            finally
            {
                inspecting = false;
                if (!IsDisposed) UpdateButtons();
            }
            // A save during this run was skipped by the guard above, so inspect again for it.
            if (!IsDisposed && !closing && startRevision != settingsRevision) await InspectClientAsync(true);
        }

        private async Task SaveSettingsAsync(bool returnToLauncher)
        {
            // The path is validated before anything is written; a bad path leaves preferences
            // unchanged and returns focus to the text box.
            string sourcePath = Steam.NormalizePath(steamPath.Text);
            pathErrorMessage = Steam.SelectedClientPathError(sourcePath);
            if (pathErrorMessage != "")
            {
                pathError = true;
                SetError(pathErrorMessage, RecoveryAction.Settings);
                steamPath.Focus();
                return;
            }
            try
            {
                // Only the path and the minimize option come from the form. UpdateBeforeLaunch is
                // always true, and the other options are copied from the current preferences.
                Preferences next = new Preferences { SteamExe = sourcePath, Language = preferences.Language, UpdateBeforeLaunch = true, MinimizeAfterLaunch = autoMinimize.Checked, ReduceMotion = preferences.ReduceMotion, AutoDiagnostics = preferences.AutoDiagnostics, AutoReconnect = preferences.AutoReconnect };
                // The comparison ignores case, so changing only the letter case of the path does
                // not count as a client change.
                bool clientChanged = !String.Equals(preferences.SteamExe, next.SteamExe, StringComparison.OrdinalIgnoreCase);
                // The file is written before the in-memory preferences are updated, so a failed
                // write leaves both unchanged.
                next.Save(Preferences.FilePath);
                preferences.SteamExe = next.SteamExe;
                preferences.UpdateBeforeLaunch = next.UpdateBeforeLaunch;
                preferences.MinimizeAfterLaunch = next.MinimizeAfterLaunch;
                settingsRevision++;
                // Clearing the installation keeps data from the old client off screen until the
                // re-inspection below finishes.
                if (clientChanged) installation = new Installation();
                if (clientChanged) RefreshRecordsLaunchAccount(null);
                if (returnToLauncher) ShowSettings(false);
                await InspectClientAsync(true);
            }
            catch (Exception ex) { SetError(ex.Message, RecoveryAction.Retry); }
        }

        private async Task ExportDiagnosticsAsync()
        {
            if (exportingLogs || UpdaterApplying) return;
            exportingLogs = true;
            logs.Enabled = exportDiagnostics.Enabled = false;
            RefreshPresentation();
            try
            {
                string destination;
                // When the shell window is available its own picker is used, and a null path from
                // it means the user cancelled.
                if (shellEnabled && recordsWindow != null && !recordsWindow.IsDisposed)
                    destination = await recordsWindow.PickFileAsync(
                        Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                        true,
                        "SelreRa-logs-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".txt");
                else
                    using (SaveFileDialog dialog = new SaveFileDialog())
                    {
                        dialog.Title = L.T("导出运行日志");
                        dialog.Filter = L.T("日志文件 (*.txt)") + "|*.txt";
                        dialog.FileName = "SelreRa-logs-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".txt";
                        dialog.DefaultExt = "txt";
                        dialog.AddExtension = true;
                        dialog.OverwritePrompt = true;
                        // The dialog belongs to the diagnostic panel when that panel is visible
                        // and to DialogOwner otherwise. Cancelling returns through finally, which
                        // re-enables the buttons.
                        if (dialog.ShowDialog(diagnosticPanel != null && !diagnosticPanel.IsDisposed && diagnosticPanel.Visible ? (IWin32Window)diagnosticPanel : DialogOwner) != DialogResult.OK) return;
                        destination = dialog.FileName;
                    }
                if (destination == null) return;
                Log.Info("diagnostics", "export_requested", "User requested a diagnostic snapshot.");
                // The export runs on a worker thread, so the UI stays responsive while the file is
                // written.
                await Task.Run(delegate { Log.Current.Export(destination); });
                if (!IsDisposed) ShowExportResult("日志已导出。可将文件发送给开发者排查问题。");
            }
            catch (Exception ex)
            {
                Log.Error("diagnostics", "export_failed", "Unable to export diagnostics.", ex);
                if (!IsDisposed) ShowExportResult("日志导出失败，请选择可写的目录后重试。");
            }
            finally
            {
                // Runs after success, cancellation and failure alike, so the export buttons are
                // always re-enabled.
                exportingLogs = false;
                if (!IsDisposed)
                {
                    logs.Enabled = exportDiagnostics.Enabled = true;
                    RefreshPresentation();
                }
            }
        }
    }
}

/*
 * Opens the lobby, party or store view for the client account that is currently selected, and
 * keeps that view's map and game state current. OpenLobbyAsync waits for other work to finish,
 * inspects the installation off the UI thread, and confirms the account twice. It downloads the
 * map when needed, then reuses the current FixedLobbySurface or builds a new one through
 * CreateLobbySurface. That surface gets callbacks that check map freshness, update the map, and
 * poll for pending game updates. Map downloads go through DownloadMissingMapAsync, which reports
 * progress to the form and rejects a result that still has no local map. After each await, every
 * path checks closing, disposal and whether the selected client path has changed, because any of
 * these can change while it waits.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace SelreRa
{
    public sealed partial class MainForm : ChromeForm
    {
        /// <summary>
        /// Stops early on any error and shows no message. Only InvalidOperationException messages
        /// reach the user. Other failures, including the OperationCanceledException thrown below,
        /// are logged and replaced with a generic alert, or in folder mode shown through SetError.
        /// </summary>
        private async Task OpenLobbyAsync(bool socialOnly, bool openMapFolder = false, string map = null, bool storeOnly = false)
        {
            if (closing || UpdaterApplying || preview || fixedLobbyOpening || protocolPreparing) return;
            if (!openMapFolder && recordsWindow != null && !recordsWindow.IsDisposed)
            {
                var workspace = (RecordsWorkspace)recordsWindow.ContentRoot;
                // The records window may refuse to leave unsaved settings, so the open is
                // abandoned before any state is touched.
                if (!await workspace.CanLeaveSettingsAsync(false)) return;
            }
            // The settings prompt awaited, so the guards are checked again.
            if (closing || fixedLobbyOpening || protocolPreparing) return;
            // An explicit map wins. Otherwise the live lobby's map is used, or the selected map,
            // or "dota" when neither exists.
            map = map ?? (fixedLobby == null || fixedLobby.IsClosed ? SelectedLobbyMap ?? "dota" : fixedLobby.Map);
            Func<FixedLobbySurface, Task> openRecord = surface =>
            {
                // The store view is awaited. Party and lobby views are shown synchronously and
                // return a completed task, so every branch fits Func<FixedLobbySurface, Task>.
                if (storeOnly) return recordsWindow.ShowStoreAsync(surface);
                if (socialOnly) recordsWindow.ShowPartySocial(surface);
                else recordsWindow.ShowLobby(surface);
                return Task.FromResult(false);
            };
            // A closed lobby is released here so the reuse test below cannot match it. Folder mode
            // leaves it alone because it builds no surface.
            if (!openMapFolder && fixedLobby != null && fixedLobby.IsClosed)
            {
                fixedLobby.Dispose();
                fixedLobby = null;
            }
            bool reuseCurrent = fixedLobby != null && fixedLobby.Map == map;
            // Fast path: while other work is busy, an open lobby on the same map is shown as it
            // is, with no inspection or account check.
            if (!openMapFolder && reuseCurrent && busy && !storeOnly && !fixedLobby.PartyInboxOnly)
            {
                await openRecord(fixedLobby);
                return;
            }
            // This flag makes other callers of OpenLobbyAsync and CreatePartyInboxAsync return
            // at once until the finally block clears it.
            fixedLobbyOpening = true;
            try
            {
                // Polls at most 300 times, every 100 ms, about 30 seconds, and then gives up if
                // the form is still busy.
                for (int wait = 0; wait < 300 && (busy || inspecting || waitingForGame) && !closing; wait++)
                    await Task.Delay(100);
                if (closing || IsDisposed || busy || inspecting || waitingForGame || UpdaterApplying) return;
                string selected = SelectedClientPath();
                var loaded = await Task.Run(delegate
                {
                    Installation inspected = Steam.Inspect(selected);
                    return new
                    {
                        Installation = inspected,
                        Available = WorkshopCheckPolicy.HasLocalMap(inspected)
                    };
                });
                if (closing || IsDisposed || UpdaterApplying) return;
                // The selection is compared before and after the background inspection, so a
                // launch never uses data from a client that was switched away.
                if (!string.Equals(SelectedClientPath(), selected, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException(L.T("当前 Steam 账号或登录会话已变化，已停止本次启动。请确认主页账号后重新启动。"));
                Installation lobbyInstallation = loaded.Installation;
                if (fixedLobby != null && !fixedLobby.IsClosed)
                    fixedLobby.PartyDotaMissing = !lobbyInstallation.DotaPresent;
                if (openMapFolder && loaded.Available)
                {
                    Open(lobbyInstallation.WorkshopDirectory);
                    return;
                }
                if (openMapFolder && !lobbyInstallation.DotaPresent)
                {
                    SetError(String.IsNullOrEmpty(lobbyInstallation.SteamExe)
                        ? "尚未找到客户端，请安装 Steam 或蒸汽平台，或在设置中选择其程序。"
                        : "请先在 Steam 中安装 Dota 2，再启动地图。", RecoveryAction.Retry);
                    return;
                }
                // A download is only attempted for a plain lobby open when the game is installed
                // but the map is not. It also needs a folder request or a session workshop id
                // equal to the literal shown.
                bool needsMapDownload = !storeOnly && !socialOnly && lobbyInstallation.DotaPresent && !loaded.Available &&
                    (openMapFolder || FixedLobbySession.LauncherWorkshopId == Game.WorkshopId);
                // The account is read with true here, where CreatePartyInboxAsync passes false.
                LauncherSteamAccount lobbyAccount = await Task.Run(() => lobbyAccounts.Read(selected, true));
                if (IsDisposed || closing || busy || inspecting || waitingForGame || UpdaterApplying) return;
                if (!lobbyAccount.Active) throw new InvalidOperationException(L.T("请先登录所选 Steam 客户端。"));
                if (!InstallationPath.Same(SelectedClientPath(), lobbyAccount.ClientPath))
                    throw new InvalidOperationException(L.T("当前 Steam 账号或登录会话已变化，已停止本次启动。请确认主页账号后重新启动。"));
                if (needsMapDownload)
                {
                    lobbyInstallation = await DownloadMissingMapAsync(lobbyInstallation, lobbyAccount, null, default(CancellationToken));
                    // A null installation means the download ended without a result, so the open
                    // stops quietly.
                    if (lobbyInstallation == null || closing || IsDisposed) return;
                }
                if (openMapFolder)
                {
                    Open(lobbyInstallation.WorkshopDirectory);
                    return;
                }
                // A cancellation is thrown instead of returning, so this path also goes through
                // the catch block.
                if (closing || IsDisposed || UpdaterApplying || !InstallationPath.Same(SelectedClientPath(), lobbyAccount.ClientPath))
                    throw new OperationCanceledException();
                // A lobby for the same account and map is only brought forward. One for another
                // map blocks a switch while its previous switch is still running.
                if (fixedLobby != null && !fixedLobby.IsClosed && fixedLobby.MatchesAccount(lobbyAccount))
                {
                    if (fixedLobby.Map == map)
                    {
                        await openRecord(fixedLobby);
                        return;
                    }
                    if (fixedLobby.SwitchInProgress)
                        throw new InvalidOperationException(L.T("正在处理上一项操作，请稍候。"));
                }
                FixedLobbySurface replacement = CreateLobbySurface(selected, lobbyAccount, map, lobbyInstallation);
                replacement.PartyInboxOnly = socialOnly || storeOnly;
                try
                {
                    // The view is adopted as the current lobby only if it is still open and was
                    // given a parent during openRecord.
                    await openRecord(replacement);
                    if (!replacement.IsClosed && replacement.Parent != null)
                    {
                        fixedLobby = replacement;
                        SelectedLobbyMap = map;
                    }
                }
                finally
                {
                    // A surface that never got a parent belongs to nothing else, so it is disposed
                    // even if openRecord threw.
                    if (replacement.Parent == null) replacement.Dispose();
                }
            }
            catch (Exception ex) {
                if (closing || IsDisposed) return;
                if (openMapFolder) SetError(ex.Message, RecoveryAction.Retry);
                else {
                    Log.Error("lobby", "open_failed", "Could not open lobby.", ex);
                    BorderlessAlert.ShowError(ex is InvalidOperationException ? ex.Message : L.T("大厅暂不可用，请检查客户端登录后重试。"));
                }
            } finally {
                fixedLobbyOpening = false;
            }
        }
        /// <summary>
        /// Builds a lobby surface for an account that is already known, without prompting. It
        /// returns null if the form is busy or closing, if the selected client differs from the
        /// account's, or if the account read again no longer matches.
        /// </summary>
        internal async Task<FixedLobbySurface> CreatePartyInboxAsync(LauncherSteamAccount account, string map)
        {
            if (closing || IsDisposed || preview || fixedLobbyOpening || UpdaterApplying) return null;
            string selected = SelectedClientPath();
            if (!InstallationPath.Same(selected, account.ClientPath)) return null;
            Installation inspected = await Task.Run(delegate
            {
                if (!SameRepairAccount(account, lobbyAccounts.Read(selected, false))) return null;
                return Steam.Inspect(selected);
            });
            if (inspected == null || closing || IsDisposed || fixedLobbyOpening || UpdaterApplying || !InstallationPath.Same(selected, SelectedClientPath())) return null;
            return CreateLobbySurface(selected, account, map, inspected);
        }

    }
}

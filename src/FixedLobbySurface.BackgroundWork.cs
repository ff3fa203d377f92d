/*
 * Runs a lobby surface's background work and user actions. A throttled lobby map update re-checks
 * map freshness after a successful update and retries the session once the map is current. Sync
 * start-up runs only once. A wrapper runs a lobby action and turns its outcome into notice text.
 * After each await the code checks stopped, so no UI work happens after shutdown. The
 * lobbyMapUpdating flag and session.Busy stop a second map update or action from overlapping one
 * that is already running.
 */
using System;
using System.Net.Sockets;
using HandyControl.Controls;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Controls;
using System.Windows.Threading;
using Window = System.Windows.Window;
using Button = System.Windows.Controls.Button;
using ContextMenu = System.Windows.Controls.ContextMenu;
using MenuItem = System.Windows.Controls.MenuItem;
using VerticalAlignment = System.Windows.VerticalAlignment;
using MessageBox = System.Windows.MessageBox;
using System.Security.Principal;
using System.IO.Compression;
using Microsoft.Win32;
using Application = System.Windows.Forms.Application;

namespace SelreRa
{
    public sealed partial class FixedLobbySurface : UserControl, IDisposable
    {
        /// <summary>
        /// Returns at once unless the surface is live, visible, outside party inbox mode, holds an
        /// outdated map with no update running, and CanUpdateLobbyMap allows an update. Passing
        /// requested as true skips only the one-minute time check. Because the method is async
        /// void, every failure is caught inside it.
        /// </summary>
        private async void TryUpdateLobbyMap(bool requested)
        {
            if (stopped || !IsVisible || PartyInboxOnly || !lobbyMapOutdated || lobbyMapUpdating
                || UpdateLobbyMapAsync == null || CanUpdateLobbyMap == null || !CanUpdateLobbyMap()
                || !requested && DateTime.UtcNow < nextLobbyMapAttempt)
            {
                return;
            }

            lobbyMapUpdating = true;
            // The next attempt time is set before the await, so it holds even if this attempt
            // fails. An attempt that starts at time t blocks unrequested calls until t plus one
            // minute.
            nextLobbyMapAttempt = DateTime.UtcNow.AddMinutes(1d);
            UpdateMapVersionStatus();
            try
            {
                try
                {
                    // Freshness is checked again only when the update reports true. The session is
                    // retried only when the map is then Current and the session does not defer the
                    // check.
                    bool updated = await UpdateLobbyMapAsync();
                    if (updated && !stopped)
                    {
                        await session.CheckMapFreshnessAsync();
                        if (!stopped && session.MapFreshness == LobbyMapFreshness.Current && !session.DefersMapCheck)
                        {
                            await session.RetryAsync();
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    // A cancellation ends the update silently. Any other failure is logged, and it
                    // is reported only while the surface is still running.
                    Log.Error("workshop", "lobby_map_update_failed", "Lobby map update was interrupted.", ex);
                    if (!stopped)
                    {
                        ReportReplicaError(L.T("地图下载未完成"));
                    }
                }
            }
            finally
            {
                // The finally block clears the flag on every path, including cancellation, so a
                // later call can start a new update. The status and the view are refreshed only
                // while the surface is live.
                lobbyMapUpdating = false;
                if (!stopped)
                {
                    UpdateMapVersionStatus();
                    Render();
                }
            }
        }

        private async void BeginSync()
        {
            if (syncStarted || IsClosed)
            {
                return;
            }

            // The flag is set before the first await, so a second call made while sync is starting
            // returns early. The response probe is skipped in party inbox mode.
            syncStarted = true;
            timer.Start();
            if (!PartyInboxOnly)
            {
                StartResponseProbe();
            }
            await WatchLoopAsync();
        }

        /// <summary>
        /// Runs one lobby action and turns its result into notice text. A user action is followed
        /// by a reconnect. With automaticRefresh set, the call is treated as a background refresh
        /// and quieter error handling applies.
        /// </summary>
        private async Task Act(Func<Task> action, bool renderPending = false, bool automaticRefresh = false)
        {
            if (stopped)
            {
                return;
            }

            serverErrorText = null;
            if (session.Busy)
            {
                notice.Text = L.T("正在处理上一项操作，请稍候。");
                return;
            }

            try
            {
                // The action is started before the optional Render, so the render can show the
                // pending state the action has just set.
                Task pending = action();
                if (renderPending)
                {
                    Render();
                }
                await pending;
                // If a background refresh finishes while another action or a zone change is in
                // progress, the notice that operation set is kept.
                if (stopped || automaticRefresh && (session.Busy || session.ChangingZone))
                {
                    return;
                }

                notice.Text = "";
                Render();
                if (!automaticRefresh)
                {
                    await OnConnect(true);
                }
            }
            catch (OperationCanceledException)
            {
                if (stopped)
                {
                    return;
                }

                // When the session is closed, the controls are disabled and the timer is stopped,
                // so the user must reopen the lobby. If the session is still open, the
                // cancellation is shown as a reconnect.
                if (session.IsClosed)
                {
                    notice.Text = L.T("操作已取消或账号已变化，请重新打开大厅。");
                    rooms.IsEnabled = compose.IsEnabled = reconnect.IsEnabled = false;
                    UpdateMapVersionStatus();
                    timer.Stop();
                    UpdatePartySocial();
                }
                else
                {
                    notice.Text = L.T("正在重新连接大厅…");
                }
            }
            catch (Exception ex)
            {
                if (stopped)
                {
                    return;
                }

                MatcherRequestException requestError = ex as MatcherRequestException;
                // A network error or timeout during a background refresh shows only the
                // reconnecting notice and is not reported.
                if (automaticRefresh && requestError != null
                    && (requestError.Code == "NETWORK" || requestError.Code == "TIMEOUT"))
                {
                    notice.Text = L.T("正在重新连接大厅…");
                }
                else if (requestError != null && requestError.Code == "LEAVE_COOLDOWN")
                {
                    notice.Text = "";
                }
                else
                {
                    // Notice text is chosen in a fixed order: connection test required (only when
                    // the write outcome is known), client outdated, party error, server message,
                    // local invalid operation, then a generic fallback.
                    string partyError = FixedLobbyCopy.PartyRequestError(requestError);
                    if (requestError != null && !requestError.WriteOutcomeUnknown && requestError.Code == "CONNECTION_TEST_REQUIRED")
                    {
                        notice.Text = FixedLobbyCopy.T("TEXT_MATCH_CONNECTION_REQUIRED");
                    }
                    else if (requestError != null && requestError.Code == "CLIENT_OUTDATED")
                    {
                        notice.Text = LobbyMapJoinNotice();
                        if (session.MapFreshnessProbe != null)
                        {
                            RefreshMap();
                        }
                    }
                    else if (partyError != null)
                    {
                        notice.Text = partyError;
                    }
                    else if (requestError != null && requestError.ServerMessage.Length > 0)
                    {
                        notice.Text = requestError.ServerMessage;
                    }
                    else if (ex is InvalidOperationException)
                    {
                        notice.Text = ex.Message;
                    }
                    else
                    {
                        // For a request error with code X, the text ends with " (X)". When the
                        // write outcome is unknown, the text warns against submitting again.
                        notice.Text = L.T(requestError != null && requestError.WriteOutcomeUnknown
                                ? "请求结果尚未确认，请刷新大厅；不要重复提交。"
                                : "大厅操作未完成，请刷新后重试。")
                            + (requestError == null ? "" : " (" + requestError.Code + ")");
                    }

                    // In party inbox mode, errors from background refreshes are shown in the
                    // notice but not reported.
                    if (!PartyInboxOnly || !automaticRefresh)
                    {
                        ReportReplicaError(notice.Text);
                    }
                }

                // Every non-cancellation failure is logged, even the quiet ones. Errors that are
                // not request errors are tagged "local".
                Log.Error("lobby", "request_failed", requestError == null ? "local" : requestError.Code, ex);
                Render();
            }
        }
    }
}

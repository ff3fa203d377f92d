/*
 * Polls the lobby, watches whether the player has entered the current match, and hands match joins
 * to the game client. The watch loop runs session.WatchAsync through Act and spaces rounds by a
 * failure count, a sync cursor and the zone count. Entry observation reads the player's connection
 * state for the current unfinished match at most every ten seconds, then updates the session and
 * the awaiting-entry flag, and can minimize the window. OnConnect sends a match id to connect,
 * allows one attempt at a time through the connecting flag, and reports each outcome through
 * session.CompleteConnect. Fields such as entryMatch, nextEntryPoll, entryState, nonBlockingMatch
 * and submittedAt tie these paths together.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Microsoft.Win32;
using HandyControl.Themes;
using Color = System.Windows.Media.Color;
using Size = System.Windows.Size;
using UserControl = System.Windows.Controls.UserControl;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using Clipboard = System.Windows.Clipboard;
using FormsPoint = System.Drawing.Point;
using FormsSize = System.Drawing.Size;

namespace SelreRa
{
    public sealed partial class FixedLobbySurface : UserControl, IDisposable
    {
        /// <summary>
        /// Because this is async void, errors end here: cancellation is ignored silently, and any
        /// other failure is logged by exception type name only.
        /// </summary>
        private async void RefreshMap()
        {
            try { await session.CheckMapFreshnessAsync(); }
            catch (OperationCanceledException) { }
            catch (Exception e) { Log.Info("lobby", "map_recheck_failed", e.GetType().Name); }
        }

        private async Task WatchLoopAsync()
        {
            // The token is captured once, so the catch filter tests the same token that Task.Delay
            // was given.
            CancellationToken cancel = session.Cancellation;
            int failures = 0;
            try
            {
            while (!stopped && timer.IsEnabled && !session.IsClosed)
            {
                int delay = 100;
                if (!session.Busy && !session.ChangingZone && session.RetrySeconds == 0)
                {
                    Stopwatch round = Stopwatch.StartNew();
                    await Act(session.WatchAsync, session.Snapshot == null, true);
                    // The failure count grows while the session reports Uncertain and is capped at
                    // 7 in party-inbox-only mode and 3 otherwise. Any round that is not uncertain
                    // resets it to zero.
                    failures = session.Uncertain ? Math.Min(failures + 1, PartyInboxOnly ? 7 : 3) : 0;
                    // Backoff doubles: 1, 2 and 3 failures give 1000, 2000 and 4000 ms, and 7
                    // gives 64000, which is clamped to 60000. With no failures the wait is 3000 ms
                    // without a sync cursor. With several zones it is the rest of a one-second
                    // round: a 300 ms round waits 700 ms, never less than 100.
                    if (failures > 0) delay = Math.Min(60000, 1000 << (failures - 1));
                    else if (!session.HasSyncCursor) delay = 3000;
                    else if (session.Snapshot.Remote.Zones.Length > 1 && round.ElapsedMilliseconds < 1000)
                        delay = (int)Math.Max(100L, 1000L - round.ElapsedMilliseconds);
                }
                else if (session.RetrySeconds > 0) delay = 1000;
                if (stopped || cancel.IsCancellationRequested) break;
                Task pace = Task.Delay(delay, cancel);
                // During party-inbox-only backoff the wait is published through passiveRetryWait,
                // so completing that source ends it early. The loop then continues without
                // awaiting pace again.
                if (PartyInboxOnly && failures>0 && session.RetrySeconds == 0)
                {
                    TaskCompletionSource<bool> passiveStop = new TaskCompletionSource<bool>();
                    passiveRetryWait = passiveStop;
                    await Task.WhenAny(pace, passiveStop.Task);
                    passiveRetryWait = null;
                    // If the control left party-inbox-only mode during the wait, backoff starts
                    // again from zero.
                    if (!PartyInboxOnly) failures = 0;
                    continue;
                }
                await pace;
            }
            }
            catch(OperationCanceledException) when(cancel.IsCancellationRequested) { }
        }

        private async Task ObserveEntryAsync()
        {
            // readingEntry keeps overlapping calls from issuing a second read while one is still
            // pending.
            if (PartyInboxOnly || stopped || readingEntry || session.IsClosed || !session.HasUnfinishedMatch) return;
            string match = session.Snapshot.Remote.MatchId;
            long now = Stopwatch.GetTimestamp();
            // A repeat poll of the same match inside the ten-second window returns at once. A new
            // match id, or nextEntryPoll set to 0 by OnConnect, forces an immediate read.
            if (match == entryMatch && now < nextEntryPoll) return;
            ResetEntryMatch(match);
            nextEntryPoll = now + 10L * Stopwatch.Frequency;
            readingEntry = true;
            // The state stays Unknown unless the status is known and shows either an active match
            // or Ended or Abandoned. Caught failures also leave it Unknown.
            MatcherPlayerConnectionState connectionState = MatcherPlayerConnectionState.Unknown;
            try
            {
                MatcherPlayerConnectionStatus status = await session.ReadMatchEntryAsync(match);
                if (status != null && status.Known && (status.HasActiveMatch || status.ConnectionState == MatcherPlayerConnectionState.Ended
                    || status.ConnectionState == MatcherPlayerConnectionState.Abandoned)) connectionState = status.ConnectionState;
            }
            catch(OperationCanceledException) { }
            catch (MatcherRequestException e)
            {
                // A server retry-after can only push the next poll later. For example, a 30-second
                // retry-after outlasts the 10-second window.
                if(e.RetryAfterSeconds>0 && entryMatch==match)nextEntryPoll=Math.Max(nextEntryPoll,Stopwatch.GetTimestamp()+e.RetryAfterSeconds*Stopwatch.Frequency);
                Log.Info("lobby", "match_entry_status_unavailable", "HTTP " + e.Status.ToString(CultureInfo.InvariantCulture));
            }
            catch (InvalidOperationException) { }
            finally
            {
                // Cleared in finally so that a failed read does not block later observations.
                readingEntry = false;
            }
            // Checked again after the await: if the match finished or changed, or entryMatch moved
            // on meanwhile, the result is stale and is dropped.
            if (stopped || session.IsClosed || !session.HasUnfinishedMatch || session.Snapshot.Remote.MatchId != match || entryMatch != match) return;
            bool entryChanged=entryState!=connectionState; entryState = connectionState;
            session.ObserveMatchConnection(match, connectionState);
            // A settled state, or a closed entry, ends the awaiting-entry flag that a successful
            // handoff set.
            if (connectionState == MatcherPlayerConnectionState.Connected
                || connectionState == MatcherPlayerConnectionState.Disconnected
                || connectionState == MatcherPlayerConnectionState.NotJoined
                || EntryClosed)
                desktopSessionAwaitingEntry = false;
            // Once the player is connected or entry is closed, automatic reconnects for this match
            // are suppressed.
            if (connectionState == MatcherPlayerConnectionState.Connected || EntryClosed) session.SuppressAutoConnect(match);
            // Minimizes at most once per match, only for a match this control sent a connect for,
            // and only when the control is visible and its window is active.
            if (!minimizedForCurrentMatch && submittedAt.HasValue && nonBlockingMatch == match
                && (connectionState == MatcherPlayerConnectionState.Connected || connectionState == MatcherPlayerConnectionState.Loading))
            {
                minimizedForCurrentMatch = true;
                Window window = Window.GetWindow(this);
                if (IsVisible && window != null && window.IsActive) window.WindowState = System.Windows.WindowState.Minimized;
            }
            // Re-renders only when the observed state actually changed.
            if (entryChanged) Render();
        }

        /// <summary>
        /// Fire-and-forget wrapper, started from OnConnect's finally after an accepted handoff.
        /// </summary>
        private async void QueueEntryObservation()
        {
            await ObserveEntryAsync();
        }

        /// <summary>
        /// Returns true to stop an automatic retry in these cases: no status, the match is no
        /// longer current, or a known status shows the player connected in an active match, or the
        /// match Ended or was Abandoned. A retryable request error returns false, so the retry
        /// continues; other errors reach OnConnect's catch.
        /// </summary>
        private async Task<bool> StopRetryForPlayerStatusAsync(string id)
        {
            try
            {
                MatcherPlayerConnectionStatus status = await session.ReadMatchEntryAsync(id);
                if (status == null || stopped || !session.HasUnfinishedMatch || session.Snapshot.Remote.MatchId != id) return true;
                // Only an observed in-match or closed-match status may stop a retry;
                // an unknown status keeps the automatic reconnect intent.
                if (!status.Known || (!status.HasActiveMatch || !status.Connected)
                    && status.ConnectionState != MatcherPlayerConnectionState.Abandoned
                    && status.ConnectionState != MatcherPlayerConnectionState.Ended) return false;
                entryState = status.ConnectionState; session.SuppressAutoConnect(id); return true;
            }
            catch (MatcherRequestException e) when (MatchConnectionDelivery.CanRetry(e)) { }
            return false;
        }

        private async Task OnConnect(bool automatic)
        {
            if (PartyInboxOnly || stopped || session.Snapshot == null)return;
            // Only one handoff runs at a time. A manual click during one gets a progress message,
            // and an automatic trigger is simply dropped.
            if (connecting)
            {
                if (!automatic) ReportLaunchProgress(L.T("正在进入游戏，请稍候再试。"));
                return;
            }
            ResetEntryMatch(session.HasUnfinishedMatch ? session.Snapshot.Remote.MatchId : null);
            // Only a manual connect needs CanReturnMatch; both kinds stop when entry is closed.
            if (EntryClosed || !automatic && !session.CanReturnMatch) return;
            // An automatic connect takes the queued id from the session. A manual one uses the
            // current match and must also be accepted by BeginManualConnect.
            string id = automatic ? session.TakeAutoConnect() : session.Snapshot.Remote.MatchId;
            if (string.IsNullOrEmpty(id) || !automatic && !session.BeginManualConnect(id)) return;
            desktopSessionAwaitingEntry = false;
            connecting = true; connectionFailed = false; match.Text = L.T("正在通过客户端进入对局…"); Render();
            bool accepted = false;
            try
            {
                if (automatic && session.IsReconnecting(id))
                {
                    // Avoid a second automatic handoff while the client is still
                    // reconnecting; continue only after an observed disconnect.
                    MatcherPlayerConnectionStatus status = await session.ReadMatchEntryAsync(id);
                    if (status == null || !status.Known || !status.HasActiveMatch || status.ConnectionState != MatcherPlayerConnectionState.Disconnected)
                    {
                        // Reports the attempt as not accepted and clears the status text; the
                        // finally still resets connecting and re-renders.
                        session.CompleteConnect(id, false, false);
                        match.Text = "";
                        return;
                    }
                }
                // Before an automatic retry, the player's status is checked. If it shows the
                // player already in the match or the match closed, the handoff is skipped.
                if(automatic && session.IsAutomaticConnectionRetry(id)&&await StopRetryForPlayerStatusAsync(id))
                {
                    session.CompleteConnect(id,false,false);nonBlockingMatch=id;return;
                }
                accepted = await connect(id, automatic);
                session.CompleteConnect(id, accepted);
                // Every return still passes through finally, which clears connecting, re-renders
                // and, when accepted, queues an entry observation.
                if (stopped || !accepted) return;
                nonBlockingMatch = id;
                desktopSessionAwaitingEntry = true;
                // submittedAt gates the later minimize, and zeroing nextEntryPoll makes the queued
                // observation read right away.
                submittedAt = Stopwatch.GetTimestamp();
                match.Text = L.T("连接请求已发送，请在 Dota 2 中查看入局情况。");
                nextEntryPoll = 0;
            }
            catch (OperationCanceledException)
            {
                session.CompleteConnect(id, false);
                nonBlockingMatch = id;
                if (!stopped) match.Text = L.T("连接请求已取消。");
            }
            catch(Exception e)
            {
                MatcherRequestException requestFailure = e as MatcherRequestException;
                // The return value tells whether the session scheduled a retry. That depends on
                // whether the error is retryable and on any retry-after seconds the request
                // failure carried.
                bool retryScheduled = session.CompleteConnect(id, false, MatchConnectionDelivery.CanRetry(e),
                    requestFailure == null ? 0 : requestFailure.RetryAfterSeconds);
                connectionFailed = true;
                nonBlockingMatch = id;
                if (!stopped)
                {
                    if (retryScheduled) match.Text = L.T("入局请求暂未送出，将自动重试；也可手动返回对局。");
                    else if (e is MatchConnectionDeliveryException || e is MatchConnectionBusyException) match.Text = L.T(e.Message);
                    else match.Text = L.T(automatic ? "入局请求未发送，请刷新对局状态后手动重连。" : "返回请求未发送，请刷新对局状态后重试。");
                    Log.Error("lobby", "connect_failed", "Connection handoff failed.", e);
                }
            }
            finally { connecting = false; if (!stopped) { Render(); if (accepted) QueueEntryObservation(); } }
        }
    }
}

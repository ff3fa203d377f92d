/*
 * Renders the lobby from a shared session onto WPF controls. Render is the central pass: it reads
 * session.Snapshot and the session flags, then updates the connection, recovery, notice, room,
 * ready-check, chat and overlay controls in a fixed order. It returns early while there is no
 * snapshot or a zone change is under way. Chat rows are kept in a dictionary keyed by message id
 * and reconciled against each snapshot, and signature strings skip work when nothing relevant
 * changed. Overlays share matchLayer and are tracked by overlayKind ("sync" before data arrives,
 * "wait" while waiting for a match), and every callback checks the stopped flag that Dispose sets.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace SelreRa
{
    public sealed partial class FixedLobbySurface : UserControl, IDisposable
    {
        /// <summary>
        /// Runs on every session.Changed event and is also called directly by ReportLaunchProgress
        /// and the commerce close callback. Later steps read match.Text after earlier steps rewrite
        /// it, so the order of steps matters.
        /// </summary>
        private void Render()
        {
            // Once Dispose has set stopped, late events must not touch controls or the disposed
            // session.
            if (stopped) return;
            // In party-inbox-only mode only the party views are refreshed and the rest of the
            // lobby is left alone.
            if (PartyInboxOnly)
            {
                UpdatePartyPresentation();
                UpdatePartySocial();
                return;
            }
            UpdateMapVersionStatus();
            UpdateChatCompose();
            SyncPasswordDraft();
            SyncRatingDraft();
            // An open popover whose validity callback now returns false is closed before the lobby
            // redraws beneath it.
            if (upstreamPopoverValid != null && !upstreamPopoverValid()) CloseReplicaPopover();

            // A missing snapshot, a zone change or an uncertain session all count as recovering,
            // which selects the recovering label and the Brass brush instead of Radiant.
            var recovering = session.Snapshot == null || session.ChangingZone || session.Uncertain;
            connectionState.Text = L.T(recovering ? "正在重新连接大厅…" : "已连接");
            connectionState.Foreground = recovering ? FixedLobbyTheme.Brass : FixedLobbyTheme.Radiant;
            UpdatePartyPresentation();
            UpdatePartySocial();
            UpdateActiveList();
            inlineAnnouncement.Text = session.Snapshot == null ? "" : session.Snapshot.Remote.Announcement;
            inlineAnnouncement.Visibility = string.IsNullOrEmpty(inlineAnnouncement.Text)
                ? Visibility.Collapsed : Visibility.Visible;
            // The notice is collapsed first and re-shown only further down, so the early return
            // that follows always leaves it hidden.
            notice.Visibility = Visibility.Collapsed;
            // Everything after this point dereferences Snapshot.Remote, so without a snapshot or
            // during a zone change only the sync overlay is refreshed.
            if (session.Snapshot == null || session.ChangingZone)
            {
                UpdateSyncOverlay();
                return;
            }
            leaveCooldown.Text = session.LeaveCooldownText;
            leaveCooldown.Visibility = string.IsNullOrEmpty(leaveCooldown.Text) ? Visibility.Collapsed : Visibility.Visible;
            if (overlayKind == "sync")
            {
                // Data returned before this renderer is installed; transfer ownership of the transient page
                // to the normal connection overlay instead of requiring players to close and reopen the client.
                matchLayer.Visibility = Visibility.Collapsed;
                overlayKind = null;
            }

            var remote = session.Snapshot.Remote;
            refresh.IsEnabled = !session.Busy && !connecting;
            // ResetEntryMatch receives the match id only while an unfinished match exists, and
            // null otherwise.
            ResetEntryMatch(session.HasUnfinishedMatch ? remote.MatchId : null);
            // A non-blocking match left over from an earlier match is dropped together with its
            // failure flag and submit time, so the "request sent" state does not carry over into a
            // new match.
            if (!connecting && nonBlockingMatch != null && nonBlockingMatch != entryMatch)
            {
                nonBlockingMatch = null;
                connectionFailed = false;
                submittedAt = null;
            }
            quick.IsEnabled = !connecting && session.CanQuickMatch;
            recovery.Visibility = session.HasUnfinishedMatch ? Visibility.Visible : Visibility.Collapsed;
            bool entryEnabled = !connecting && !EntryClosed;
            var dotaUpdatePending = DotaUpdatePending != null && DotaUpdatePending();
            // The title picks the first case that applies: abandon pending, then the Connected
            // entry state, then a submitted connect request, and finally a copy key chosen by
            // ActiveMatch.
            recoveryTitle.Text = session.AbandonPending ? L.T("正在确认放弃对局…")
                : entryState == MatcherPlayerConnectionState.Connected ? L.T("已进入对局")
                : submittedAt.HasValue ? L.T("连接请求已发送")
                : FixedLobbyCopy.T(session.ActiveMatch ? "TEXT_HTTP_MATCH_100" : "TEXT_HTTP_MATCH_101");
            // The first matching condition wins. For example, while connecting with entry state
            // Loading the hint shows match.Text, because connecting is checked before any entry
            // state.
            if (session.AbandonPending) recoveryHint.Text = L.T("正在读取服务器状态，请勿重复提交。");
            else if (connecting || connectionFailed) recoveryHint.Text = match.Text;
            else if (entryState == MatcherPlayerConnectionState.Connected) recoveryHint.Text = L.T("Dota 2 已进入本场对局。");
            else if (entryState == MatcherPlayerConnectionState.Disconnected) recoveryHint.Text = L.T("对局连接已中断，可手动返回对局。");
            else if (entryState == MatcherPlayerConnectionState.Loading) recoveryHint.Text = L.T("已连接对战服，Dota 2 正在加载…");
            else if (entryState == MatcherPlayerConnectionState.Starting) recoveryHint.Text = L.T("比赛服正在启动。");
            else if (entryState == MatcherPlayerConnectionState.Ended) recoveryHint.Text = L.T("本场对局已结束。");
            else if (entryState == MatcherPlayerConnectionState.Abandoned) recoveryHint.Text = L.T("你已放弃本场对局。");
            else if (session.GameControlsMatch) recoveryHint.Text = L.T("游戏内大厅正在处理准备和入局，启动器仅同步状态。");
            else if (submittedAt.HasValue) recoveryHint.Text = entryState == MatcherPlayerConnectionState.NotJoined
                ? L.T("比赛服尚未收到本人的连接，可手动返回对局。")
                : L.T("等待比赛服确认入服，可手动返回对局。");
            else recoveryHint.Text = string.IsNullOrEmpty(match.Text) ? FixedLobbyCopy.T("TEXT_HTTP_MATCH_102") : match.Text;
            reconnect.Visibility = abandon.Visibility = entryEnabled ? Visibility.Visible : Visibility.Collapsed;
            abandon.IsEnabled = entryEnabled && session.CanAbandonMatch;
            // When the in-game lobby drives readiness and entry, match.Text is overwritten so the
            // launcher only shows the sync-only message.
            if (session.GameControlsMatch)
                match.Text = L.T("游戏内大厅正在处理准备和入局，启动器仅同步状态。");
            // A null ActivePlayers list shows an ellipsis rather than 0, which keeps "unknown"
            // apart from "none".
            activePlayers.Content = L.T("活跃玩家") + "  " + (session.ActivePlayers == null ? "…" : session.ActivePlayers.Length.ToString());
            announcementDot.Visibility = session.AnnouncementUnread ? Visibility.Visible : Visibility.Collapsed;

            // Progress text is cleared when there is no match id or the match is FINISHED or
            // FAILED, but never while a connect is in flight.
            if (!connecting && (string.IsNullOrEmpty(remote.MatchId) || remote.MatchState == "FINISHED" || remote.MatchState == "FAILED"))
                match.Text = "";
            // The standalone match line is hidden while the recovery panel is shown, because
            // recoveryHint can already echo match.Text there.
            match.Visibility = string.IsNullOrEmpty(match.Text) || session.HasUnfinishedMatch ? Visibility.Collapsed : Visibility.Visible;
            reconnect.IsEnabled = entryEnabled && session.CanReturnMatch;
            reconnect.Content = connecting ? L.T("正在进入游戏…") : FixedLobbyCopy.T("TEXT_HTTP_MATCH_103");

            // The notice uses this priority: maintenance, then another lobby, then a pending Dota
            // update. Otherwise a notice that equals the announcement is blanked.
            if (remote.Maintenance) notice.Text = L.T("平台维护中");
            else if (remote.OtherLobby) notice.Text = L.T("账号正在其他大厅或对局中");
            else if (dotaUpdatePending)
                notice.Text = L.T("检测到 Dota 2 有新版本待更新，请先关闭 Dota 2 并在 Steam 完成更新后再进入对局。");
            else if (notice.Text == remote.Announcement) notice.Text = "";
            notice.Visibility = remote.Maintenance || remote.OtherLobby || dotaUpdatePending ? Visibility.Visible : Visibility.Collapsed;
            // A visible notice hides the match line so only one status message appears at a time.
            if (notice.Visibility == Visibility.Visible) match.Visibility = Visibility.Collapsed;
            // When not connecting, any match state outside this list replaces match.Text with the
            // waiting-for-server message.
            if (!connecting && !string.IsNullOrEmpty(remote.MatchId) && new[] { "SERVER_READY", "CONNECTING", "IN_GAME", "FINISHED", "FAILED" }.Contains(remote.MatchState) == false)
                match.Text = L.T("正在等待服务器，房间状态自动同步。");

            UpdateDesktopLobby();
            RenderVisibleRooms();
            if (upstreamPopoverRefresh != null) upstreamPopoverRefresh();

            // The modal context starts with the room id followed by "|". The modal is closed when
            // the room is gone, when the room id differs, or when its own validity callback fails;
            // && binds tighter than ||, so either test alone closes it.
            if (modalContext != null && (session.Room == null || !modalContext.StartsWith(session.Room.Summary.Id + "|", StringComparison.Ordinal))
                || modalValid != null && !modalValid())
            {
                modal.Visibility = Visibility.Collapsed;
                modalContext = null;
                modalValid = null;
            }
            // The signature joins the room id, the current language, the check id, the deadline,
            // each player's id:ready:pending, and the accepted and total counts. It stays empty
            // when there is no active check or when the game controls the match.
            var readyId = session.GameControlsMatch || !session.HasActiveReadyCheck
                ? "" : session.Room.Summary.Id + "|" + L.Current + "|" + session.Room.ReadyCheckId + "|" +
                  session.Room.ReadyDeadlineUtc + "|" + string.Join(",", session.Room.ReadyPlayers.Select(m => m.Id + ":" + m.Ready + ":" + m.Pending).ToArray()) +
                  "|" + session.Room.ReadyAccepted + "|" + session.Room.ReadyTotal;
            // For example, when one player accepts, their Ready value changes the signature and
            // ShowReady runs again; when the check ends the signature becomes empty and
            // ClearReplicaReady runs once. A language switch also redraws the dialog.
            if (readyId != readySignature)
            {
                readySignature = readyId;
                if (readyId.Length > 0) ShowReady(session.Room);
                else ClearReplicaReady();
            }
            UpdateReplicaReadyClock();
            UpdateReplicaDialogActions();
            UpdateReplicaNotices();
            RenderChat(remote);
            ArrangeRooms();
            ArrangeReplicaDialogs();
            // The connection overlay is updated last so it sees the final match.Text and the final
            // connecting and failure flags.
            UpdateConnectionOverlay();
        }


        /// <summary>
        /// Sets the follow flag and, if the viewer is visible, defers ScrollToEnd to Loaded
        /// priority so the rows just added are laid out and already counted in ExtentHeight. When
        /// the viewer is hidden, the flag simply stays true.
        /// </summary>
        private void FollowDesktopChat()
        {
            chatFollowWhenVisible = true;
            if (!chatScroll.IsVisible) return;
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() =>
            {
                if (!stopped && chatFollowWhenVisible && chatScroll.IsVisible)
                {
                    // The flag is cleared before scrolling, so when several deferred calls are
                    // queued only the first one scrolls.
                    chatFollowWhenVisible = false;
                    chatScroll.ScrollToEnd();
                }
            }));
        }
        private bool ChatAtBottom()
        {
            // Anything within 32 pixels of the end counts as the bottom. For example, extent 1000,
            // offset 660 and viewport 320 leave 20, which returns true.
            return chatScroll.ExtentHeight - chatScroll.VerticalOffset - chatScroll.ViewportHeight <= 32;
        }
        private bool CanSubmitChat(string value)
        {
            var clean = FixedLobbySession.CleanChat(value);
            // The cleaned text must be non-empty and measure at most 100 by ChatLength, no connect
            // may be in progress, and the session must allow sending.
            return !connecting && session.CanSendChat && clean.Length > 0 && FixedLobbySession.ChatLength(clean) <= 100;
        }
        private void UpdateChatCompose()
        {
            if (stopped || chatSend == null) return;
            // A pending draft counts as delivered only once session.ChatSent has moved past the
            // count recorded when it was submitted.
            if (pendingChatDraft != null && session.ChatSent > pendingChatSent)
            {
                var submitted = pendingChatDraft;
                pendingChatDraft = null;
                // The box is cleared only if it still holds exactly the submitted draft, so
                // anything typed after pressing send is kept.
                if (compose.Text == submitted) compose.Clear();
            }
            compose.IsEnabled = !session.IsClosed;
            // The label counts down the larger of the retry and cooldown seconds; for example,
            // retry 3 and cooldown 7 gives 7.
            var seconds = Math.Max(session.RetrySeconds, session.ChatCooldown);
            var label = seconds > 0 ? FixedLobbyCopy.F("TEXT_HTTP_MATCH_097", new object[] {seconds}) : FixedLobbyCopy.T("TEXT_HTTP_MATCH_098");
            // The label, tooltip and automation name are reassigned only when the text changes,
            // not on every render.
            if (!Equals(chatSend.Content, label))
            {
                chatSend.Content = label;
                chatSend.ToolTip = label;
                System.Windows.Automation.AutomationProperties.SetName(chatSend, label);
            }
            chatSend.IsEnabled = CanSubmitChat(compose.Text);
        }

        /// <summary>
        /// Reconciles the transcript with data.Chat by message id: rows whose ids have disappeared
        /// are removed, new ids get new rows, and existing rows are left untouched. It then decides
        /// whether to follow the newest message or show the jump button.
        /// </summary>
        private void RenderChat(FixedLobbyData data)
        {
            // Only the zone and the message ids enter the signature, so an unchanged id list just
            // refreshes membership.
            var signature = data.Zone + "|" + string.Join("|", data.Chat.Select(m => m.Id));
            if (signature == chatSignature) { UpdateChatMembership(); return; }
            bool zoneChanged = chatZone != data.Zone;
            // This must be measured before any rows change, because adding rows changes
            // ExtentHeight. A zone change or an empty previous newest id also counts as being at
            // the end.
            bool wasAtEnd = zoneChanged || string.IsNullOrEmpty(chatLast) || ChatAtBottom();
            var newestId = data.Chat.Length == 0 ? "" : data.Chat[data.Chat.Length - 1].Id;
            // Switching zones discards the pending draft, the compose text and every row before
            // the new zone's messages are added.
            if (zoneChanged)
            {
                pendingChatDraft = null;
                compose.Clear();
                transcript.Children.Clear();
                chatRows.Clear();
            }
            var present = new HashSet<string>(data.Chat.Select(m => m.Id), StringComparer.Ordinal);
            // The keys are copied with ToArray because chatRows is modified inside the loop.
            foreach (var id in chatRows.Keys.Where(id => !present.Contains(id)).ToArray())
            {
                transcript.Children.Remove(chatRows[id]);
                chatRows.Remove(id);
            }
            // New rows are appended at the end of the transcript in the order of data.Chat.
            foreach (var message in data.Chat) if (!chatRows.ContainsKey(message.Id))
            {
                var row = new DockPanel { MinHeight = 26, Margin = new Thickness(0, 3, 0, 3) };
                var portrait = new System.Windows.Controls.Image { Width = 24, Height = 24, Stretch = Stretch.UniformToFill };
                var playerId = message.PlayerId;
                var avatar = new Border { Child = Portrait(portrait), Width = 24, Height = 24, Margin = new Thickness(0, 1, 8, 0), VerticalAlignment = VerticalAlignment.Top, IsHitTestVisible = false };
                DockPanel.SetDock(avatar, Dock.Left);
                row.Children.Add(avatar);
                BindAvatar(portrait, playerId);
                var line = Text("", 14);
                line.FontFamily = FmRoomStyle.BodyFont; line.Foreground = ModernControls.Brush("#D0DCE5"); line.LineHeight = 22; line.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
                var author = RoomText(message.Name, 14, ModernControls.Brush("#93B9B3"), true);
                author.Height = 22;
                author.MaxWidth = 180;
                // The tooltip is bound to the author's automation name, so it follows whatever
                // name BindName later assigns.
                author.SetBinding(ToolTipProperty, new System.Windows.Data.Binding { Source = author, Path = new PropertyPath("(0)", System.Windows.Automation.AutomationProperties.NameProperty) });
                line.Inlines.Add(new InlineUIContainer(author) { BaselineAlignment = System.Windows.BaselineAlignment.Center });
                BindName(author, playerId, "");
                if (!string.IsNullOrEmpty(message.Badge))
                {
                    // A badge colour is used only when it is "#" followed by exactly six hex
                    // digits; anything else, including null, falls back to the line's own brush.
                    var badgeForeground = Regex.IsMatch(message.BadgeColor ?? "", "\\A#[0-9a-fA-F]{6}\\z") ? ModernControls.Brush(message.BadgeColor) : line.Foreground;
                    ColorEmoji.Append(line, "[" + message.Badge + "] ", 14, badgeForeground);
                }
                ColorEmoji.Append(line, "： " + message.Text);
                System.Windows.Automation.AutomationProperties.SetName(line, message.Name + "： " + message.Text);
                row.Children.Add(line);
                transcript.Children.Add(row);
                chatRows[message.Id] = row;
                // The Tag keeps the author, the body and the Steam id so UpdateChatMembership can
                // bind membership later without rebuilding the row.
                row.Tag = new ChatMemberRow { Author = author, Body = line, SteamId = PublicSteamAvatars.FromDotaId(playerId) };
            }
            chatSignature = signature; chatZone = data.Zone; UpdateChatMembership();
            // If the view was at the end, it follows the new messages; otherwise the jump button
            // appears only when a newer message id has arrived.
            if (wasAtEnd)
            {
                chatJump.Visibility = Visibility.Collapsed;
                FollowDesktopChat();
            }
            else if (newestId != chatLast) chatJump.Visibility = Visibility.Visible;
            chatLast = newestId;
        }
        private void UpdateChatMembership()
        {
            // Nothing is bound while the chat is hidden. Rows that are already loading or have no
            // Steam id are skipped.
            if (stopped || !chatScroll.IsVisible) return;
            foreach (var row in chatRows.Values)
            {
                var member = row.Tag as ChatMemberRow;
                if (member != null && !member.Loading && member.SteamId != null) StartMemberIdentityLoadAsync(row, member);
            }
        }
        private StackPanel Overlay(string kind)
        {
            return ReplicaConnectingFrame(kind);
        }
        private void UpdateSyncOverlay()
        {
            // The sync panel and its retry button are built only when the current overlay kind is
            // not "sync", so repeated renders reuse them.
            if (overlayKind != "sync")
            {
                var panel = Overlay("sync");
                var back = ReplicaDialogButton(FixedLobbyCopy.T("TEXT_HTTP_MATCH_070"), () => Act(session.RetryAsync, true), "primary", true);
                back.MinWidth = 200;
                back.HorizontalAlignment = HorizontalAlignment.Right;
                back.Margin = new Thickness(0, 24, 0, 0);
                panel.Children.Add(back);
            }
            // The layer is shown only while this control is visible; the title and detail are
            // refreshed on every call.
            matchLayer.Visibility = IsVisible ? Visibility.Visible : Visibility.Collapsed;
            overlayTitle.Text = FixedLobbyCopy.T("TEXT_HTTP_MATCH_067");
            overlayDetail.Text = FixedLobbyCopy.T("TEXT_HTTP_MATCH_069");
            UpdateReplicaOverlayError(notice.Text);
        }
        /// <summary>
        /// Shows an elapsed-seconds wait overlay while the session waits for a match. Every exit
        /// path clears the stopwatch and removes a "wait" overlay, so the count starts from zero
        /// the next time.
        /// </summary>
        private void UpdateConnectionOverlay()
        {
            if (session.GameControlsMatch)
            {
                connectionWait = null;
                if (overlayKind == "wait")
                {
                    overlayKind = null;
                    matchLayer.Visibility = Visibility.Collapsed;
                }
                return;
            }
            UpdateUpstreamMetrics(); UpdateNetworkLabels();
            if (stopped || session.Snapshot == null) return;
            var match = session.Snapshot.Remote.MatchId;
            // If the player chose the non-blocking path for this match, or auto-connect is
            // suppressed for it, the blocking wait overlay is not shown.
            if (!connecting && !string.IsNullOrEmpty(match) && (nonBlockingMatch == match || session.AutoConnectSuppressed(match)))
            {
                connectionWait = null;
                if (overlayKind == "wait")
                {
                    overlayKind = null;
                    matchLayer.Visibility = Visibility.Collapsed;
                }
                return;
            }
            if (!session.WaitingForMatch)
            {
                connectionWait = null;
                if (overlayKind == "wait")
                {
                    overlayKind = null;
                    matchLayer.Visibility = Visibility.Collapsed;
                }
                return;
            }
            // The stopwatch starts on the first render that enters the waiting state.
            if (connectionWait == null) connectionWait = Stopwatch.StartNew();
            if (overlayKind != "wait")
            {
                var panel = Overlay("wait");
                waitHint = RoomText(FixedLobbyCopy.T("TEXT_MATCH_WAIT_RESTART"), 17, FmRoomStyle.Secondary, false);
                waitHint.TextWrapping = TextWrapping.Wrap; waitHint.TextAlignment = TextAlignment.Center;
                waitHint.Margin = new Thickness(0, 24, 0, 0);
                panel.Children.Add(waitHint);
                waitRestart = ReplicaDialogButton(FixedLobbyCopy.T("TEXT_LOBBY_RELOAD"), async () =>
                {
                    // Setting overlayKind to an empty string makes the next render rebuild the
                    // wait panel and restart the hints before the retry begins.
                    nonBlockingMatch = null; connectionFailed = false; submittedAt = null; overlayKind = ""; waitHint.Visibility = Visibility.Collapsed; waitRestart.Visibility = Visibility.Collapsed;
                    await Act(session.RetryAsync, true);
                }, "neutral", true);
                waitRestart.MinWidth = 220; waitRestart.HorizontalAlignment = HorizontalAlignment.Right; waitRestart.Margin = new Thickness(0, 24, 0, 0);
                panel.Children.Add(waitRestart);
            }
            var seconds = (int)connectionWait.Elapsed.TotalSeconds;
            overlayTitle.Text = FixedLobbyCopy.T("TEXT_HTTP_MATCH_064").Replace("{p0}", seconds.ToString());
            overlayDetail.Text = !connectionFailed && !string.IsNullOrEmpty(this.match.Text) ? this.match.Text : FixedLobbyCopy.T("TEXT_HTTP_MATCH_065");
            UpdateReplicaOverlayError(connectionFailed ? this.match.Text : "");
            // The restart hint and button stay hidden before 30 seconds; for example, they are
            // hidden at 29 and shown at 30.
            waitHint.Visibility = waitRestart.Visibility = seconds >= 30 ? Visibility.Visible : Visibility.Collapsed;
            waitRestart.IsEnabled = !session.Busy && !connecting;
        }
        private void UpdateNetworkLabels()
        {
            if (stopped || !IsVisible || session.Snapshot == null || !session.UdpProbeEnabled) return;
            foreach (var room in session.Snapshot.Remote.Rooms)
            foreach (var member in room.Members)
            {
                TextBlock label;
                // Only labels already registered in pingLabels under the key "roomId|memberId" are
                // updated.
                if (!pingLabels.TryGetValue(room.Summary.Id + "|" + member.Id, out label)) continue;
                UpdatePing(label, room, member);
            }
        }
        private void RenderVisibleRooms() { RenderDesktopRooms(); }

        /// <summary>
        /// With UDP probing on, latency comes from session.UdpLatency. With it off, the self row
        /// uses the target server's ping if it was measured within the last five minutes, and a
        /// failure is shown when that server has no PingMs.
        /// </summary>
        private void UpdatePing(TextBlock label, FixedLobbyRoom room, FixedRoomMember member)
        {
            var displayed = string.IsNullOrEmpty(room.TargetServerId) || session.UdpProbeEnabled ? null :
                member.Ping.HasValue ? member.Ping.Value : (int?)null;
            var ping = displayed.HasValue ? (double?)displayed.Value : null;
            var server = member.IsSelf ? session.Servers.FirstOrDefault(n => n.Id == room.TargetServerId && n.PingAt != default(DateTime) && DateTime.UtcNow - n.PingAt < TimeSpan.FromMinutes(5)) : null;
            if (!session.UdpProbeEnabled && server != null) ping = server.PingMs.HasValue ? (double?)server.PingMs.Value : null;
            var failed = !session.UdpProbeEnabled && server != null && !server.PingMs.HasValue;
            if (session.UdpProbeEnabled) ping = session.UdpLatency(room.TargetServerId, room, member, out failed);
            // Latency is formatted with one optional decimal in invariant culture; for example,
            // 42.36 becomes "42.4 ms".
            label.Text = failed ? L.T("失败") : ping.HasValue ? ping.Value.ToString("0.#", CultureInfo.InvariantCulture) + " ms" : "--";
            // Below 60 ms the label is green and 60 to 120 ms is amber; higher values and failures
            // are red, and no reading is grey. For example, 85 ms gives #E7C35B.
            label.Foreground = ModernControls.Brush(failed ? "#FF7777" : !ping.HasValue ? "#91A5B0" : ping < 60 ? "#79CF91" : ping <= 120 ? "#E7C35B" : "#EF7777");
            label.ToolTip = L.T("延迟") + " · " + (ping.HasValue ? ping.Value + " ms" : L.T("暂无测量结果"));
        }

        internal void ReportLaunchProgress(string message)
        {
            // match.Text is set and then a full render runs, but Render can still overwrite it,
            // for example when the game controls the match.
            if (stopped) return;
            match.Text = message;
            Render();
        }

        private void ArrangeRooms()
        {
            ArrangeDesktopLobby();
        }
        /// <summary>
        /// Once per second a Background-priority item is posted to the dispatcher, and the time
        /// until it runs is measured. probePending allows only one outstanding item at a time, so a
        /// stalled dispatcher does not pile up probes.
        /// </summary>
        private void StartResponseProbe()
        {
            if (responseProbe != null) return;
            responseProbe = new Timer(_ =>
            {
                if (Interlocked.CompareExchange(ref probePending, 1, 0) != 0) return;
                var sent = Stopwatch.GetTimestamp();
                // After dispatcher shutdown no item is posted, and the pending flag is released so
                // later ticks return quickly.
                if (Dispatcher.HasShutdownStarted) { Interlocked.Exchange(ref probePending, 0); return; }
                try
                {
                    Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
                {
                    Interlocked.Exchange(ref probePending, 0);
                    if (stopped || !IsVisible) return;
                    // Stopwatch ticks are converted to milliseconds with ticks * 1000 / Frequency.
                    var elapsed = (Stopwatch.GetTimestamp() - sent) * 1000 / Stopwatch.Frequency;
                    responseMaximum = Math.Max(responseMaximum, elapsed); responseSamples++;
                    if (elapsed >= 100) responseSlow++;
                    // A summary is logged and the counters reset after every 30 samples. Samples
                    // taken while hidden or stopped are not counted.
                    if (responseSamples >= 30)
                    {
                        Log.Info("lobby", "dispatcher_response", "samples=" + responseSamples + "; over100ms=" + responseSlow + "; maxMs=" + responseMaximum);
                        responseSamples = responseSlow = 0; responseMaximum = 0;
                    }
                }));
                }
                catch (InvalidOperationException) { Interlocked.Exchange(ref probePending, 0); }
            }, null, 1000, 1000);
        }

        /// <summary>
        /// The commerce page is added to layers only once, at Z-index 12. Its close callback hides
        /// it and re-renders the lobby.
        /// </summary>
        private Task OpenCommerce(string tab)
        {
            CloseReplicaPopover();
            var page = GetCommercePage(() => { commerce.Visibility = Visibility.Collapsed; Render(); });
            if (page.Parent == null) { layers.Children.Add(page); Panel.SetZIndex(page, 12); }
            return page.Open(tab);
        }

        public void Dispose()
        {
            // Repeated calls do nothing. The timers are stopped and the session events unhooked
            // before the session is disposed, so no callback reaches a disposed session through
            // these handlers.
            if (stopped) return;
            stopped = true;
            DetachDesktopSessionMotion();
            ClearMailboxWorkspace();
            criticalLayer.Visibility = Visibility.Collapsed;
            timer.Stop();
            if (responseProbe != null) responseProbe.Dispose();
            if (notificationTimer != null) notificationTimer.Stop();
            session.Changed -= Render;
            session.MapFreshnessChanged -= UpdateMapVersionStatus;
            if (commerce != null) commerce.Dispose();
            session.Dispose();
            UpdatePartySocial();
        }

        private void UpdateMapVersionStatus()
        {
            var freshness = session.IsClosed ? LobbyMapFreshness.Unknown : session.MapFreshness;
            // The outdated flag is sticky: after Outdated, later Checking or Unknown states keep
            // showing that the map needs an update until Current is seen.
            if (freshness == LobbyMapFreshness.Outdated) lobbyMapOutdated = true;
            else if (freshness == LobbyMapFreshness.Current) lobbyMapOutdated = false;
            var text = freshness == LobbyMapFreshness.Checking ? "正在检测地图版本"
                : freshness == LobbyMapFreshness.Current ? "地图已是最新版本"
                : freshness == LobbyMapFreshness.Outdated ? "地图需要更新" : "暂无法确认地图版本";
            if (lobbyMapUpdating) text = "正在更新地图";
            else if (lobbyMapOutdated) text = "地图需要更新";
            mapVersionStatus.Text = L.T(text);
            mapVersionBar.Visibility = Visibility.Visible;
            desktopPageTitle.ToolTip = mapVersionStatus.Text;
            mapVersionStatus.Foreground = freshness == LobbyMapFreshness.Current && !lobbyMapUpdating ? FixedLobbyTheme.Radiant : FixedLobbyTheme.Brass;
            // An automatic map update is queued only when the map is outdated, no update is
            // running, the control is live and visible, the update delegate exists and
            // nextLobbyMapAttempt has passed.
            if (freshness == LobbyMapFreshness.Outdated && !lobbyMapUpdating && !stopped && IsVisible
                && UpdateLobbyMapAsync != null && DateTime.UtcNow >= nextLobbyMapAttempt)
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() => TryUpdateLobbyMap(false)));
        }

        /// <summary>
        /// The message is wrapped in a 15-point text block and shown in a modal with no context, so
        /// room changes do not close it.
        /// </summary>
        private void ShowMessage(string title, string message) { ShowModal(title, Text(message, 15), null); }
    }
}

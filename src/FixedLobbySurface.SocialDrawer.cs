/*
 * Builds and drives a side drawer with a party tab and a friends tab. InitializePartySocial
 * creates the drawer once, and BuildPartyFriends adds the friends body. The toggle, close,
 * tab-select and friends-open methods switch visibility and the shared showingFriends flag.
 * UpdatePartySocial is the recurring entry point: it resets everything when the session is closed,
 * updates the unread dots, relabels controls when L.Current changes, and ends in
 * RenderPartyFriends. RenderPartyFriends filters partyFriends against session presence and merges
 * the result into friendEntries in place. UpdatePartySocial must not run before
 * InitializePartySocial, and rendering needs BuildPartyFriends to have run; the null checks on
 * socialToggle and friendStatus guard both orders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace SelreRa {
    public sealed partial class FixedLobbySurface : System.Windows.Controls.UserControl, System.IDisposable {
        /// <summary>
        /// Only fills and wires socialDrawer, partyPanel, partyScroll, friendsBody, friendSearch,
        /// friendInviteOnly and friendList, never creates them, so those fields must already be set
        /// or this throws.
        /// </summary>
        private void InitializePartySocial() {
            InitializePartyInviteNotice();
            // Any show or hide of the drawer or the friends body increments partyTargetGeneration,
            // so a value captured before the change no longer equals it afterwards.
            socialDrawer.IsVisibleChanged += delegate { partyTargetGeneration++; };
            friendsBody.IsVisibleChanged += delegate { partyTargetGeneration++; };
            // The deferral at Background priority lets UpdatePartyPresentation run after the click
            // has finished processing, and it is skipped once stopped is set.
            partyPanel.PreviewMouseLeftButtonUp += (sender, it) => this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new System.Action(delegate { if (!stopped) UpdatePartyPresentation(); }));
            ModernControls.ConfigureText(socialDrawer); ModernControls.InstallScrollStyles(socialDrawer.Resources);
            // Only a fixed automation id is set here; the tooltip, help text and automation name
            // are assigned later in UpdatePartySocial.
            socialToggle = SocialButton("好友与组队", TogglePartySocial); socialToggle.Width = 36; socialToggle.Padding = new System.Windows.Thickness(4); socialToggle.Height = 36; System.Windows.Automation.AutomationProperties.SetAutomationId(socialToggle, "PartySocialToggle");
            var toggleContent = new System.Windows.Controls.Grid(); toggleContent.Children.Add(PartyShellGlyph());
            // The dot shares the Grid cell with the glyph and is pinned to its top-right corner,
            // so it overlays the icon instead of widening the button.
            socialUnread = UnreadDot(); socialUnread.Margin = new System.Windows.Thickness(0,1,1,0); socialUnread.HorizontalAlignment = System.Windows.HorizontalAlignment.Right; socialUnread.VerticalAlignment = System.Windows.VerticalAlignment.Top;
            toggleContent.Children.Add(socialUnread); socialToggle.Content = toggleContent;
            // Children docked Top stack in the order added, and the content Grid added last takes
            // the remaining space.
            var shell = new System.Windows.Controls.DockPanel(); socialDrawer.Child = shell;
            var header = new System.Windows.Controls.DockPanel { MinHeight = 40 };
            var close = socialClose = SocialButton("关闭", ClosePartySocial); close.Content = ReplicaPath( "M2,2 L14,14 M14,2 L2,14", 18, 18, ElectronDesktopTheme.Ink); close.Width = 32;
            System.Windows.Controls.DockPanel.SetDock(close, System.Windows.Controls.Dock.Right); header.Children.Add(close);
            // Starts empty; its text is set by the relabel block in UpdatePartySocial when
            // socialLanguage differs from L.Current.
            socialTitle = PartyText("",16, ElectronDesktopTheme.Ink); socialTitle.FontWeight = System.Windows.FontWeights.SemiBold; header.Children.Add(socialTitle);
            var headerBorder = new System.Windows.Controls.Border { Child = header, BorderBrush = socialDrawer.BorderBrush, BorderThickness = new System.Windows.Thickness(0,0,0,1) };
            System.Windows.Controls.DockPanel.SetDock(headerBorder, System.Windows.Controls.Dock.Top); shell.Children.Add(headerBorder);
            var tabs = new System.Windows.Controls.Primitives.UniformGrid { Columns = 2, Margin = new System.Windows.Thickness(0,8,0,8) };
            // The party tab's content is a caption plus an unread dot, so its label is changed
            // through partyTabCaption, while the friends tab has its Content replaced by a plain
            // string.
            socialPartyTab = SocialButton("队伍", delegate { SelectSocialTab(false); });
            var partyTabContent = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            partyTabCaption = new System.Windows.Controls.TextBlock { VerticalAlignment = System.Windows.VerticalAlignment.Center }; partyTabContent.Children.Add(partyTabCaption);
            tabUnread = UnreadDot(); tabUnread.Margin = new System.Windows.Thickness(6,0,0,0); partyTabContent.Children.Add(tabUnread);
            socialPartyTab.Content = partyTabContent;
            socialFriendsTab = SocialButton("好友", delegate { ShowPartyFriends(false); });
            socialPartyTab.Margin = new System.Windows.Thickness(0,0,2,0); socialFriendsTab.Margin = new System.Windows.Thickness(2,0,0,0);
            tabs.Children.Add(socialPartyTab); tabs.Children.Add(socialFriendsTab); System.Windows.Controls.DockPanel.SetDock(tabs, System.Windows.Controls.Dock.Top); shell.Children.Add(tabs);
            // partyScroll and friendsBody share one Grid cell; SelectSocialTab collapses one of
            // them so only one is ever shown.
            partyScroll.Content = partyPanel; var content = new System.Windows.Controls.Grid(); content.Children.Add(partyScroll); content.Children.Add(friendsBody); shell.Children.Add(content);
            BuildPartyFriends(); SelectSocialTab(false);
            socialDrawer.KeyDown += (sender, e) => { if (e.Key == System.Windows.Input.Key.Escape && !e.Handled) { ClosePartySocial(); e.Handled = true; } };
            // With only two tabs, Left and Right both flip to the other tab and move focus there;
            // any other key falls through unhandled.
            tabs.KeyDown += (sender, e) => { if (e.Key != System.Windows.Input.Key.Left && e.Key != System.Windows.Input.Key.Right) return; if (showingFriends) { SelectSocialTab(false); socialPartyTab.Focus(); } else { ShowPartyFriends(false); socialFriendsTab.Focus(); } e.Handled = true; };
        }
        /// <summary>
        /// A pending incoming request forces the party tab on open. Party focus is deferred to
        /// Input priority, and the captured scope plus the visibility checks drop it if the tab,
        /// party scope or an overlay changed in between.
        /// </summary>
        private void TogglePartySocial() { if (socialDrawer.Visibility == System.Windows.Visibility.Visible) { ClosePartySocial(); return; } socialDrawer.Visibility = System.Windows.Visibility.Visible; if (HasPartyIncoming) SelectSocialTab(false); if (showingFriends) { friendSearch.Focus(); RefreshPartyFriends(false); } else { string openedScope = CurrentPartyScope; this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new System.Action(delegate { if (stopped || !socialDrawer.IsVisible || showingFriends || openedScope != CurrentPartyScope || partyModal.IsVisible || matchLayer.IsVisible || kickedLayer.IsVisible) return; if (HasPartyIncoming) FocusPartyInbox(); else socialPartyTab.Focus(); })); } }
        /// <summary>
        /// Focus returns to the toggle so keyboard focus is not left inside the collapsed drawer.
        /// </summary>
        private void ClosePartySocial() { ClosePartyModal(false); socialDrawer.Visibility = System.Windows.Visibility.Collapsed; socialToggle.Focus(); }
        /// <summary>
        /// Switches visibility and tab styling only, without loading data; ShowPartyFriends is the
        /// path that also refreshes.
        /// </summary>
        private void SelectSocialTab(bool friends) {
            showingFriends = friends; friendsBody.Visibility = friends ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed; partyScroll.Visibility = friends ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            // Parsed as (tab == socialFriendsTab) == friends. For example, with friends false and
            // tab socialPartyTab, false == false gives true, so the party tab gets
            // ActiveSocialTab.
            foreach (var tab in new[] { socialFriendsTab, socialPartyTab }) { bool active = tab == socialFriendsTab == friends; tab.Style = ElectronDesktopTheme.Style(active ? "ActiveSocialTab" : "SocialTab"); tab.MinHeight = 35; }
        }
        /// <summary>
        /// Opens the drawer even when it is closed. For invite-only mode the query is cleared so a
        /// stale search does not narrow the invitable list. Setting IsChecked in code does not
        /// raise the checkbox's Click handler.
        /// </summary>
        private void ShowPartyFriends(bool inviteOnly) { socialDrawer.Visibility = System.Windows.Visibility.Visible; SelectSocialTab(true); friendInviteOnly.IsChecked = inviteOnly; if (inviteOnly) friendSearch.Clear(); this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new System.Action(delegate { if (!stopped && socialDrawer.IsVisible && showingFriends && !partyModal.IsVisible) friendSearch.Focus(); })); RefreshPartyFriends(false); }
        /// <summary>
        /// Children docked Top are added in reading order: feedback, tools, checkbox, status.
        /// bodyContent comes last and fills the rest.
        /// </summary>
        private void BuildPartyFriends() {
            friendPartyFeedback = PartyText("", 13, ElectronDesktopTheme.Radiant); friendPartyFeedback.Margin = new System.Windows.Thickness(0,0,0,6); friendPartyFeedback.Visibility = System.Windows.Visibility.Collapsed; System.Windows.Controls.DockPanel.SetDock(friendPartyFeedback, System.Windows.Controls.Dock.Top); friendsBody.Children.Add(friendPartyFeedback);
            var tools = new System.Windows.Controls.DockPanel { Margin = new System.Windows.Thickness(0,0,0,8) };
            // Docked Right before friendCount, so refresh sits at the far right with the count to
            // its left, and the search layer fills the remaining width.
            friendRefresh = SocialButton("刷新", delegate { RefreshPartyFriends(true); }); friendRefresh.Content = ReplicaPath("M18,8 A7,7 0 1 0 18,13 M18,3 L18,8 13,8", 16, 16, ElectronDesktopTheme.Ink); System.Windows.Controls.DockPanel.SetDock(friendRefresh, System.Windows.Controls.Dock.Right); tools.Children.Add(friendRefresh);
            // The 26-pixel side padding keeps typed text clear of the search icon on the left and
            // the clear button on the right, which both overlay the same Grid cell.
            friendSearch.Height = 34; friendSearch.Padding = new System.Windows.Thickness(26,4,26,4);
            friendCount = PartyText("", 12, ElectronDesktopTheme.Muted); friendCount.Margin = new System.Windows.Thickness(6,0,4,0); System.Windows.Controls.DockPanel.SetDock(friendCount, System.Windows.Controls.Dock.Right); tools.Children.Add(friendCount);
            var searchLayer = new System.Windows.Controls.Grid(); searchLayer.Children.Add(friendSearch);
            var searchIcon = ReplicaPath("M14,8 A6,6 0 1 1 2,8 A6,6 0 1 1 14,8 M12.4,12.4 L18,18", 17, 17, ElectronDesktopTheme.Muted); searchIcon.Margin = new System.Windows.Thickness(7,0,0,0); searchIcon.HorizontalAlignment = System.Windows.HorizontalAlignment.Left; searchIcon.IsHitTestVisible = false; searchLayer.Children.Add(searchIcon);
            // Acts as a placeholder. It is not hit-testable, so clicks reach the text box, and the
            // TextChanged handler shows it only while the text is empty.
            friendSearchHint = PartyText("", 12, ElectronDesktopTheme.Muted); friendSearchHint.Margin = new System.Windows.Thickness(27,0,4,0); friendSearchHint.TextWrapping = System.Windows.TextWrapping.NoWrap; friendSearchHint.TextTrimming = System.Windows.TextTrimming.CharacterEllipsis; friendSearchHint.IsHitTestVisible = false; searchLayer.Children.Add(friendSearchHint);
            clearFriendSearch = SocialButton("清空搜索", delegate { friendSearch.Clear(); friendSearch.Focus(); }); clearFriendSearch.Content = ReplicaPath("M2,2 L12,12 M12,2 L2,12", 16, 16, ElectronDesktopTheme.Muted); clearFriendSearch.HorizontalAlignment = System.Windows.HorizontalAlignment.Right; clearFriendSearch.Visibility = System.Windows.Visibility.Collapsed;
            searchLayer.Children.Add(clearFriendSearch);
            // Each text change forces a render that bypasses the cache in RenderPartyFriends, and
            // it swaps the placeholder and the clear button.
            friendSearch.TextChanged += (sender, it) => { bool empty = friendSearch.Text.Length == 0; friendSearchHint.Visibility = empty ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed; clearFriendSearch.Visibility = empty ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible; RenderPartyFriends(true); };
            tools.Children.Add(searchLayer); System.Windows.Controls.DockPanel.SetDock(tools, System.Windows.Controls.Dock.Top); friendsBody.Children.Add(tools);
            // Click fires only for user toggles, so a state change made by ShowPartyFriends
            // through IsChecked does not reach this render.
            friendInviteOnly.Style = ElectronDesktopTheme.Style("Checkbox"); friendInviteOnly.Margin = new System.Windows.Thickness(0,1,0,8); friendInviteOnly.Click += (sender, it) => RenderPartyFriends(true); System.Windows.Controls.DockPanel.SetDock(friendInviteOnly, System.Windows.Controls.Dock.Top); friendsBody.Children.Add(friendInviteOnly);
            // A fixed height of 40 with a line height of 20 fits two lines; longer messages are
            // trimmed with an ellipsis, and the full text stays in the tooltip.
            friendStatus = PartyText("", 13, ElectronDesktopTheme.Muted); friendStatus.Height = 40; friendStatus.LineHeight = 20; friendStatus.TextTrimming = System.Windows.TextTrimming.CharacterEllipsis; friendStatus.Margin = new System.Windows.Thickness(0,4,0,8); System.Windows.Controls.DockPanel.SetDock(friendStatus, System.Windows.Controls.Dock.Top); friendsBody.Children.Add(friendStatus);
            ConfigureReplicaActiveList(friendList);
            // The template creates a bare PartyFriendTile with no bindings, so each tile receives
            // its FriendEntry as DataContext.
            var template = new System.Windows.DataTemplate { VisualTree = new System.Windows.FrameworkElementFactory(typeof(PartyFriendTile)) };
            // The list is bound to the friendEntries collection itself, so RenderPartyFriends
            // edits that collection with Insert, Move and RemoveAt rather than reassigning it.
            friendList.ItemTemplate = template; friendList.ItemsSource = friendEntries;
            // When a click in the list ends, a deferred non-forced render applies any reordering
            // that was held back while the mouse was captured.
            friendList.PreviewMouseLeftButtonUp += (sender, e) => this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new System.Action(delegate { if (!stopped) RenderPartyFriends(false); }));
            var bodyContent = new System.Windows.Controls.Grid(); bodyContent.Children.Add(friendList);
            var emptyIcon = ReplicaPath("M16,21 V19 C16,16 13,15 10,15 H7 C4,15 2,17 2,20 V21 M13,7 A4,4 0 1 1 5,7 A4,4 0 1 1 13,7 M22,21 V19 C22,17 21,16 19,15 M17,3 C21,4 21,10 17,11", 28, 28, ElectronDesktopTheme.Muted); emptyIcon.HorizontalAlignment = System.Windows.HorizontalAlignment.Left; friendEmpty.Children.Add(emptyIcon);
            friendEmptyCaption = PartyText("", 13, ElectronDesktopTheme.Muted); friendEmptyCaption.Margin = new System.Windows.Thickness(0,16,0,0); friendEmpty.Children.Add(friendEmptyCaption);
            // A second clear button inside the empty state; RenderPartyFriends shows it only while
            // a query is active.
            clearEmptyFriendSearch = SocialButton("清空搜索", delegate { friendSearch.Clear(); friendSearch.Focus(); }); clearEmptyFriendSearch.HorizontalAlignment = System.Windows.HorizontalAlignment.Left; clearEmptyFriendSearch.Margin = new System.Windows.Thickness(0,16,0,0); friendEmpty.Children.Add(clearEmptyFriendSearch);
            friendEmpty.Visibility = System.Windows.Visibility.Collapsed; bodyContent.Children.Add(friendEmpty); friendsBody.Children.Add(bodyContent);
        }
        /// <summary>
        /// Returns false for a null id instead of querying friendsById.
        /// </summary>
        private bool IsPartyFriend(string id) { return id != null && friendsById.ContainsKey(id); }
        private void UpdatePartySocial() {
            // Exits silently until InitializePartySocial has created socialToggle.
            if (socialToggle == null) return;
            UpdatePartyInviteNotice();
            // A closed session drops all friend data, closes the modal and the drawer and disables
            // the toggle, skipping relabeling and rendering.
            if (session.IsClosed) {
                CloseFriendDetails(false);
                partyFriends = null;
                friendsById.Clear();
                friendEntries.Clear();
                ClosePartyModal(false);
                socialDrawer.Visibility = System.Windows.Visibility.Collapsed;
                socialToggle.IsEnabled = false;
                return;
            }
            bool hasInvite = HasPartyIncoming;
            // One visibility value drives both the toggle dot and the party tab dot, so they
            // always agree.
            socialUnread.Visibility = tabUnread.Visibility = hasInvite ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            socialToggle.ToolTip = L.T(hasInvite ? "有待处理的组队请求" : "好友与组队");
            System.Windows.Automation.AutomationProperties.SetHelpText(socialToggle, (string)socialToggle.ToolTip);
            // Relabeling runs only when L.Current differs from the last value seen, so repeated
            // updates do not reassign every label; open friend details are closed first.
            if (socialLanguage != L.Current) {
                CloseFriendDetails(true);
                socialLanguage = L.Current;
                SetPartyButtonLabel(inviteNoticeView, "查看邀请"); inviteNoticeClose.ToolTip = L.T("关闭提示"); System.Windows.Automation.AutomationProperties.SetName(inviteNoticeClose, (string)inviteNoticeClose.ToolTip);
                socialTitle.Text = L.T("好友与组队"); partyTabCaption.Text = L.T("队伍"); socialFriendsTab.Content = L.T("好友");
                System.Windows.Automation.AutomationProperties.SetName(socialPartyTab, L.T("队伍")); System.Windows.Automation.AutomationProperties.SetName(socialFriendsTab, L.T("好友"));
                System.Windows.Automation.AutomationProperties.SetName(socialClose, L.T("关闭")); System.Windows.Automation.AutomationProperties.SetName(friendRefresh, L.T("刷新"));
                System.Windows.Automation.AutomationProperties.SetName(clearFriendSearch, L.T("清空搜索"));
                socialClose.ToolTip = L.T("关闭"); friendRefresh.ToolTip = L.T("刷新");
                // The placeholder reuses the search tooltip text, so the hint, tooltip and
                // automation name stay identical.
                friendInviteOnly.Content = L.T("只看可邀请好友"); friendSearch.ToolTip = L.T("搜索好友昵称或 ID"); friendSearchHint.Text = (string)friendSearch.ToolTip; clearFriendSearch.ToolTip = L.T("清空搜索"); SetPartyButtonLabel(clearEmptyFriendSearch, "清空搜索");
                System.Windows.Automation.AutomationProperties.SetName(friendSearch, (string)friendSearch.ToolTip); System.Windows.Automation.AutomationProperties.SetName(socialToggle, socialTitle.Text);
            }
            // An automatic refresh happens only when the friends list is visible and non-empty, no
            // read is running, and the session reports no fresh friend activity.
            if (showingFriends && friendsBody.IsVisible && partyFriends != null && partyFriends.Length > 0 && !readingFriends && !session.HasFreshFriendActivity)
                RefreshPartyFriends(false);
            // This render is non-forced, so the cache check in RenderPartyFriends makes it a no-op
            // when nothing changed.
            RenderPartyFriends(false);
        }
        private void RenderPartyFriends(bool force) {
            // Does nothing unless the friends tab is showing in a visible drawer and
            // BuildPartyFriends has created friendStatus.
            if (!showingFriends || !socialDrawer.IsVisible || friendStatus == null) return;
            var party = session.Party; var friendActivity = session.FriendPlayers;
            bool onlineOnly = friendInviteOnly.IsChecked == true;
            string query = friendSearch.Text.Trim();
            // The key covers every input besides presence and party: language, filter, query,
            // zone, party write access, matching state and verification status. A change to any of
            // them invalidates the cache.
            string rowsKey = L.Current + "|" + onlineOnly + "|" + query + "|" + (session.Snapshot == null ? "" : session.Snapshot.Remote.Zone) + "|" + CanWriteParty + "|" + session.PartyMatchingBusy + "|" + session.PartyVerificationStatus;
            // Presence and party are compared by reference, so only a newly assigned object counts
            // as a change.
            if (!force && friendRowsKey == rowsKey && lastFriendActivity == friendActivity && ReferenceEquals(lastFriendParty, party)) return;
            friendRowsKey = rowsKey; lastFriendActivity = friendActivity; lastFriendParty = party;
            // Grouping before ToDictionary keeps duplicate presence ids from throwing, and the
            // first entry wins; null presence becomes an empty map.
            var playerByFriend = (friendActivity ?? new FixedActivePlayer[0]).GroupBy(player => player.Id).ToDictionary(group => group.Key, group => group.First());
            var rows = new List<FriendEntry>();
            foreach (var friend in partyFriends ?? new PartyFriend[0]) {
                FixedActivePlayer active; playerByFriend.TryGetValue(friend.Id, out active);
                // A friend is actionable only when present in the lobby list, not playing, not the
                // local player and not already a member of the party.
                bool actionable = active != null && !active.Playing && friend.Id != PartySelf && (party == null || !System.Linq.Enumerable.Any(party.Members, member => member.Id == friend.Id));
                // Invite-only also hides everyone when the party has five or more members, and it
                // hides friends in READY_CHECK or STARTING or with a PartySize of 2 or more (null
                // counts as 0). The dereference of active is reached only after actionable proves
                // it non-null.
                if (onlineOnly && (!actionable || (party != null && party.Members.Length >= 5) || active.State == "READY_CHECK" || active.State == "STARTING" || (active.PartySize ?? 0) >= 2)) continue;
                // Name matching ignores case under the current culture, while Id and SteamId use a
                // case-sensitive substring test.
                if (query.Length > 0 && friend.Name.IndexOf(query, StringComparison.CurrentCultureIgnoreCase) < 0 && !friend.Id.Contains(query) && !friend.SteamId.Contains(query)) continue;
                rows.Add(new FriendEntry { Owner = this, Friend = friend, Player = active, PresenceKnown = friendActivity != null, Actionable = actionable });
            }
            // Sort order is actionable first, then online, then name ignoring case, with Id as the
            // final tiebreak. For example, an online busy friend "Ann" sorts after an invitable
            // "Zed".
            var ordered = rows.OrderByDescending(row => row.Actionable).ThenByDescending(row => row.Player != null)
                .ThenBy(row => row.Friend.Name, StringComparer.CurrentCultureIgnoreCase).ThenBy(row => row.Friend.Id).ToArray();
            // While the left button is held with capture inside the list, rows are updated but not
            // added, removed or moved, so a row under the pointer stays put during the click.
            bool listActive = System.Windows.Input.Mouse.LeftButton == System.Windows.Input.MouseButtonState.Pressed && friendList.IsMouseCaptureWithin;
            // Throws on duplicate Friend.Id values, so the ids in partyFriends must be unique.
            var replacement = ordered.ToDictionary(row => row.Friend.Id, StringComparer.Ordinal);
            var current = friendEntries.ToDictionary(row => row.Friend.Id, StringComparer.Ordinal);
            // Existing rows are updated in place so their tiles keep identity; rows that were
            // filtered out lose their player and actionable state until they are removed.
            foreach (var row in friendEntries) {
                FriendEntry updated;
                if (replacement.TryGetValue(row.Friend.Id, out updated)) { row.Friend = updated.Friend; row.Player = updated.Player; row.PresenceKnown = updated.PresenceKnown; row.Actionable = updated.Actionable; }
                else { row.Player = null; row.Actionable = false; }
                row.Refresh();
            }
            if (!listActive) {
                var wanted = new HashSet<string>(replacement.Keys, StringComparer.Ordinal);
                // Iterating backwards keeps the remaining indices valid while items are removed.
                for (int i = friendEntries.Count - 1; i >= 0; i--) if (!wanted.Contains(friendEntries[i].Friend.Id)) friendEntries.RemoveAt(i);
                // After the removals, each step puts ordered[i] at index i, inserting new ids and
                // moving existing ones, so the first i+1 entries always match the target order.
                for (int i = 0; i < ordered.Length; i++) {
                    var wanted_row = ordered[i]; FriendEntry existing_row;
                    if (!current.TryGetValue(wanted_row.Friend.Id, out existing_row)) friendEntries.Insert(i, wanted_row);
                    else if (friendEntries.IndexOf(existing_row) != i) friendEntries.Move(friendEntries.IndexOf(existing_row), i);
                }
            } else friendRowsKey = null;
            friendList.Tag = rowsKey;
            // Shows shown over total, for example "3 / 12", and stays blank until partyFriends is
            // loaded.
            friendCount.Text = partyFriends == null ? "" : ordered.Length + " / " + partyFriends.Length;
            friendRefresh.IsEnabled = !readingFriends;
            // The message is picked by priority: read failure, then invite-only with no party,
            // then loading, then presence unavailable, then matching busy, then a list caption or
            // one of the three empty reasons.
            string text = friendReadFailed ? "无法读取本机好友，请刷新重试。" : (onlineOnly && party == null) ? (session.PartyVerificationStatus ?? "正在连接队伍…") : readingFriends && (partyFriends == null || partyFriends.Length > 0 && friendActivity == null) ? "正在读取好友…" : friendActivity == null && partyFriends != null && partyFriends.Length > 0 ? "大厅在线名单暂不可用，请刷新重试。" : session.PartyMatchingBusy ? PartyMatchingHint : ordered.Length > 0 ? "本机 Steam 好友 · 在线状态来自大厅" : query.Length > 0 ? "没有找到匹配的好友。" : onlineOnly ? "当前没有可邀请的好友。" : "本机暂无好友记录。";
            // The empty panel replaces the list only once the state is settled: loaded without
            // failure, not waiting for a party, not busy, and with presence known unless there are
            // no friends at all.
            bool emptyState = ordered.Length == 0 && !readingFriends && partyFriends != null && !friendReadFailed && (!onlineOnly || party != null) && !session.PartyMatchingBusy && (partyFriends.Length == 0 || friendActivity != null);
            friendEmpty.Visibility = emptyState ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed; friendList.Visibility = emptyState ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible; friendStatus.Visibility = emptyState ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            // The empty caption and the status line share one message. Gold marks the read-failure
            // and presence-unavailable cases chosen above, and muted is used for everything else.
            friendEmptyCaption.Text = friendStatus.Text = L.T(text); friendStatus.ToolTip = friendStatus.Text; clearEmptyFriendSearch.Visibility = query.Length > 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed; friendStatus.Foreground = friendReadFailed || (friendActivity == null && !readingFriends && partyFriends != null && partyFriends.Length > 0) ? ElectronDesktopTheme.Gold : ElectronDesktopTheme.Muted;
        }
    }
}

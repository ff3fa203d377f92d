/*
 * Builds the friend rows of the party social drawer and the profile popup and context menu that
 * open from them. Each row returns an update delegate that re-reads its FriendEntry, so the same
 * controls can be refreshed in place instead of rebuilt. The popup, the context menu and every
 * copy/open command first pass through IsCurrentFriend, and openFriendMenu plus the friendProfile
 * popup are shared state that keeps at most one of them open. The remaining members decide how the
 * drawer is docked and whether a room can be entered, based on connection, session and map-update
 * state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace SelreRa {
    public sealed partial class FixedLobbySurface : UserControl, IDisposable {
        /// <summary>
        /// The row has a party action docked right, and the identity button fills the rest. The
        /// returned update refreshes both halves together.
        /// </summary>
        private FrameworkElement FriendRow(FriendEntry entry, out Action update) {
            Action identityUpdate;
            string id = entry.Friend.Id, name = string.IsNullOrEmpty(entry.Friend.Name) ? id : entry.Friend.Name;
            DockPanel row = new DockPanel { MinHeight = 46 };
            // The invite-only checkbox is read when the button is clicked, not when the row is
            // built, so later toggles take effect.
            Button action = DesktopButton((L.T("组队")), delegate { return OpenActivePartyTarget(id, entry.Friend.Name, friendInviteOnly.IsChecked == true); }, false);
            action.Margin = new Thickness(8, 0, 0, 0); action.VerticalAlignment = VerticalAlignment.Center; action.FontSize = 13;
            action.MinHeight = 32; action.Padding = new Thickness(8, 2, 8, 2);
            AutomationProperties.SetAutomationId(action, "PartyFriendAction-" + id);
            DockPanel.SetDock(action, Dock.Right); row.Children.Add(action);
            row.Children.Add(FriendIdentityButton(entry, name, out identityUpdate));
            // Runs on every refresh: the label is reset, and the action is hidden unless the entry
            // is actionable. It is disabled while the surface is stopped, the session is closed,
            // or party matching is busy.
            update = delegate { identityUpdate(); SetPartyButtonLabel(action, "组队"); action.Visibility = entry.Actionable ? Visibility.Visible : Visibility.Collapsed;
                action.IsEnabled = !stopped && !session.IsClosed && !session.PartyMatchingBusy;
                action.ToolTip = session.PartyMatchingBusy ? L.T(PartyMatchingHint) : null;
                // Without this, WPF would suppress the busy tooltip because the button is disabled
                // at exactly that moment.
                ToolTipService.SetShowOnDisabled(action, true); };
            // Run once here so a new row starts in the same state a later refresh would give it.
            update();
            return row;
        }
        private void CloseFriendDetails(bool restoreFocus) {
            ContextMenu openMenu = openFriendMenu;
            // The anchor comes from the profile popup if it is open, otherwise from the tracked
            // context menu. With neither open there is nothing to close and the method returns
            // early.
            Button anchor = friendProfile.IsOpen ? friendProfile.PlacementTarget as Button : openMenu == null ? null : openMenu.PlacementTarget as Button;
            if (anchor == null) return;
            if (openMenu != null) openMenu.IsOpen = false;
            friendProfile.IsOpen = false;
            // Focus is restored only while the friends drawer is still showing and the session is
            // live. Otherwise, closing the popups is enough.
            if (!restoreFocus || !showingFriends || !socialDrawer.IsVisible || session.IsClosed || stopped) return;
            // Falls back to the search box when the anchor row was hidden or disabled, so focus
            // does not land on an invisible element.
            if (anchor.IsVisible && anchor.IsEnabled) anchor.Focus(); else if (friendSearch.IsVisible) friendSearch.Focus();
        }
        private Button FriendIdentityButton(FriendEntry entry, string name, out Action update) {
            PartyFriend friend = entry.Friend;
            DockPanel panel = new DockPanel();
            FrameworkElement avatar = PartyAvatar(friend.Id, name, 34);
            avatar.Margin = new Thickness(0, 0, 8, 0);
            panel.Children.Add(avatar);
            FixedActivePlayer activePlayer = entry.Player;
            // The state text is picked in this order: no active player gives "not listed" or
            // "unknown" depending on PresenceKnown, then Playing, then READY_CHECK, then STARTING,
            // else "in lobby". Muted color is used only when there is no player.
            TextBlock state = PartyText(L.T(activePlayer == null ? (entry.PresenceKnown ? "未列入当前大厅名单" : "在线状态未知") : activePlayer.Playing ? "对局中" : activePlayer.State == "READY_CHECK" ? "准备确认" : activePlayer.State == "STARTING" ? "正在开始" : "在大厅"), 12, activePlayer == null ? ElectronDesktopTheme.Muted : ElectronDesktopTheme.Radiant);
            state.TextWrapping = TextWrapping.NoWrap; state.TextTrimming = TextTrimming.CharacterEllipsis; state.MaxWidth = 85;
            state.ToolTip = state.Text; state.Margin = new Thickness(8, 0, 0, 0);
            DockPanel.SetDock(state, Dock.Right); panel.Children.Add(state);
            TextBlock label = DesktopText(name, 14, ElectronDesktopTheme.Ink, false);
            label.FontWeight = FontWeights.Medium;
            label.VerticalAlignment = VerticalAlignment.Center;
            panel.Children.Add(label);
            Button button = null;
            // The button is declared first so the click delegate can capture the variable before
            // it is assigned.
            button = SocialButton("查看好友资料", delegate { ShowFriendProfile(button, friend, null, false); });
            FrameworkElement disclosure = FriendCommandIcon(false); disclosure.Margin = new Thickness(8, 0, 0, 0);
            // Hidden rather than Collapsed keeps the icon's space reserved, so the row does not
            // reflow on hover or focus.
            disclosure.Visibility = Visibility.Hidden;
            DockPanel.SetDock(disclosure, Dock.Right);
            // DockPanel lays children out in order. Inserting at index 1 docks the icon at the far
            // right ahead of the state text, and the name label stays last to fill the remaining
            // width.
            panel.Children.Insert(1, disclosure);
            Action showDisclosure = delegate { disclosure.Visibility = button.IsMouseOver || button.IsKeyboardFocusWithin ? Visibility.Visible : Visibility.Hidden; };
            button.MouseEnter += delegate { showDisclosure(); }; button.MouseLeave += delegate { showDisclosure(); };
            button.IsKeyboardFocusWithinChanged += delegate { showDisclosure(); };
            button.Content = panel; button.HorizontalContentAlignment = HorizontalAlignment.Stretch; button.ToolTip = name;
            button.Padding = new Thickness(6); button.MinHeight = 46;
            AutomationProperties.SetName(button, L.T("查看好友资料") + " · " + name);
            AutomationProperties.SetAutomationId(button, "PartyFriendProfile-" + friend.Id);
            ContextMenu menu = DesktopMenu(); menu.PlacementTarget = button; menu.Placement = PlacementMode.Bottom;
            MenuItem copy = new MenuItem { Header = L.T("复制账号 ID"), Icon = FriendCommandIcon(true) };
            MenuItem open = new MenuItem { Header = L.T("查看 Steam 资料"), Icon = FriendCommandIcon(false) };
            menu.Items.Add(copy); menu.Items.Add(open);
            // The menu can open after the friend has left the list or the drawer closed. It is
            // then shut immediately, the profile popup is closed so only one is open, and the menu
            // is recorded for CloseFriendDetails.
            menu.Opened += delegate {
                if (!IsCurrentFriend(button, friend)) { menu.IsOpen = false; return; }
                if (friendProfile.IsOpen) friendProfile.IsOpen = false;
                openFriendMenu = menu;
            };
            // The reference is cleared only if it still points at this menu, so a newer menu's
            // registration survives.
            menu.Closed += delegate { if (ReferenceEquals(openFriendMenu, menu)) openFriendMenu = null; };
            copy.Click += delegate { ActOnFriend(button, friend, true); };
            open.Click += delegate { ActOnFriend(button, friend, false); };
            button.ContextMenu = menu;
            // A row that disappears while its popup or menu is open would leave the overlay
            // floating over nothing, so both are closed and focus is moved.
            button.IsVisibleChanged += delegate {
                if (button.IsVisible) return;
                if ((friendProfile.IsOpen && ReferenceEquals(friendProfile.PlacementTarget, button)) || ReferenceEquals(openFriendMenu, menu)) CloseFriendDetails(true);
            };
            update = delegate {
                // The captured friend, name and activePlayer variables are reassigned, not
                // shadowed. The menu and profile delegates above capture these same variables, so
                // they act on the refreshed friend.
                friend = entry.Friend;
                // A null, empty or whitespace-only name falls back to the ID.
                name = string.IsNullOrWhiteSpace(friend.Name) ? friend.Id : friend.Name;
                activePlayer = entry.Player;
                state.Text = L.T(activePlayer == null ? (entry.PresenceKnown ? "未列入当前大厅名单" : "在线状态未知") : activePlayer.Playing ? "对局中" : activePlayer.State == "READY_CHECK" ? "准备确认" : activePlayer.State == "STARTING" ? "正在开始" : "在大厅");
                state.Foreground = activePlayer == null ? ElectronDesktopTheme.Muted : ElectronDesktopTheme.Radiant;
                state.ToolTip = state.Text;
                label.Text = name;
                button.ToolTip = name;
                AutomationProperties.SetName(button, L.T("查看好友资料") + " · " + name);
                copy.Header = L.T("复制账号 ID");
                open.Header = L.T("查看 Steam 资料");
            };
            return button;
        }
        /// <summary>
        /// Guards every friend command. The friend must still be in friendsById, the drawer and the
        /// anchor row must be visible, and the SteamId must be exactly 17 characters. Any failing
        /// condition makes the caller do nothing.
        /// </summary>
        private bool IsCurrentFriend(Button anchor, PartyFriend friend) {
            return !stopped && !session.IsClosed && !friendReadFailed && socialDrawer.IsVisible && showingFriends && anchor.IsVisible &&
                friendsById.ContainsKey(friend.Id) && friend.SteamId.Length == 17;
        }
        private FrameworkElement FriendCommandIcon(bool copy) {
            return ReplicaPath(copy ? "M5,5 L14,5 14,14 5,14 Z M2,11 L2,2 11,2" : "M3,13 L13,3 M5,3 L13,3 13,11", 15, 15, ElectronDesktopTheme.Ink);
        }
        /// <summary>
        /// A copy or open action runs only for a still-current friend. A successful copy is
        /// confirmed in the popup if it is open, otherwise in the status text. Any exception logs
        /// only its type name and reopens the profile with an error; for copy failures, manual=true
        /// adds a selectable ID field.
        /// </summary>
        private void ActOnFriend(Button anchor, PartyFriend friend, bool copy) {
            if (!IsCurrentFriend(anchor, friend)) return;
            try {
                if (copy) CopyToClipboard(friend.SteamId);
                else OpenPartyFriendProfile("https://steamcommunity.com/profiles/" + friend.SteamId);
                if (copy) { if (friendProfile.IsOpen) ShowFriendProfile(anchor, friend, L.T("已复制到剪贴板")); else friendStatus.Text = L.T("已复制到剪贴板"); }
            }
            catch (Exception exception) { Log.Info("lobby", "party_friend_command_failed", exception.GetType().Name); ShowFriendProfile(anchor, friend, L.T(copy ? "复制失败，请手动复制账号 ID。" : "无法打开 Steam 资料。"), copy); }
        }
        /// <summary>
        /// The button's click runs ActOnFriend with the popup's original anchor, so the
        /// current-friend check is repeated at click time.
        /// </summary>
        private Button FriendProfileCommand(string label, string id, bool copy, Button anchor, PartyFriend friend) {
            Button button = SocialButton(label, delegate { ActOnFriend(anchor, friend, copy); });
            StackPanel content = new StackPanel { Orientation = Orientation.Horizontal };
            content.Children.Add(FriendCommandIcon(copy));
            TextBlock text = PartyText(L.T(label), 13, ElectronDesktopTheme.Ink);
            text.Margin = new Thickness(6, 0, 0, 0);
            content.Children.Add(text);
            button.Content = content;
            AutomationProperties.SetAutomationId(button, id);
            return button;
        }
        /// <summary>
        /// Rebuilds the whole popup content on every call. This is how a copy confirmation or error
        /// message is shown: the popup is rebuilt with that message.
        /// </summary>
        private void ShowFriendProfile(Button anchor, PartyFriend friend, string message = null, bool manual = false) {
            if (!IsCurrentFriend(anchor, friend)) return;
            string name = string.IsNullOrWhiteSpace(friend.Name) ? friend.Id : friend.Name;
            StackPanel panel = new StackPanel();
            DockPanel header = new DockPanel();
            // Closing returns focus to the row that opened the popup.
            Button close = SocialButton("关闭", delegate { friendProfile.IsOpen = false; anchor.Focus(); });
            close.Content = ReplicaPath("M2,2 L13,13 M13,2 L2,13", 18, 18, ElectronDesktopTheme.Ink);
            AutomationProperties.SetAutomationId(close, "PartyFriendProfileClose");
            DockPanel.SetDock(close, Dock.Right);
            header.Children.Add(close);
            FrameworkElement avatar = PartyAvatar(friend.Id, name, 48);
            avatar.Margin = new Thickness(0, 0, 12, 0);
            header.Children.Add(avatar);
            StackPanel identity = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            TextBlock nameText = PartyText(name, 18, ElectronDesktopTheme.Ink);
            nameText.FontWeight = FontWeights.SemiBold;
            identity.Children.Add(nameText);
            identity.Children.Add(PartyText(L.T("Steam 好友缓存"), 12, ElectronDesktopTheme.Muted));
            header.Children.Add(identity);
            panel.Children.Add(header);
            TextBlock steamIdText = PartyText(friend.SteamId, 12, ElectronDesktopTheme.Muted);
            steamIdText.Margin = new Thickness(0, 16, 0, 16);
            panel.Children.Add(steamIdText);
            WrapPanel actions = new WrapPanel();
            actions.Children.Add(FriendProfileCommand("复制账号 ID", "PartyFriendCopy", true, anchor, friend));
            actions.Children.Add(FriendProfileCommand("查看 Steam 资料", "PartyFriendOpen", false, anchor, friend));
            panel.Children.Add(actions);
            if (message != null) { TextBlock text = PartyText(message, 13, ElectronDesktopTheme.Gold); text.Margin = new Thickness(0, 8, 0, 0); panel.Children.Add(text); }
            // Clamped between 200 and 420. ActualWidth 300 gives 268, 150 gives 200, and 800 gives
            // 420.
            double width = Math.Min(420, Math.Max(200, ActualWidth - 32));
            Border frame = DesktopOverlay.Surface(panel, width, true);
            ModernControls.ConfigureText(frame);
            // Cycle keeps Tab inside the popup instead of escaping to the lobby behind it.
            KeyboardNavigation.SetTabNavigation(frame, KeyboardNavigationMode.Cycle);
            AutomationProperties.SetName(frame, L.T("查看好友资料") + " · " + name);
            frame.PreviewKeyDown += delegate(object sender, KeyEventArgs e) {
                if (e.Key != Key.Escape) return;
                e.Handled = true; friendProfile.IsOpen = false; if (anchor.IsVisible) anchor.Focus();
            };
            FrameworkElement focusTarget = close;
            // In manual mode, the read-only field takes focus and keeps its text fully selected,
            // so the user can copy the ID by hand.
            if (manual) {
                TextBox field = DesktopInput(17);
                field.Text = friend.SteamId; field.IsReadOnly = true; field.Margin = new Thickness(0, 8, 0, 0);
                AutomationProperties.SetName(field, L.T("复制账号 ID"));
                field.SelectAll();
                field.GotKeyboardFocus += delegate { field.SelectAll(); };
                panel.Children.Add(field);
                focusTarget = field;
            }
            // Closes any open friend menu so the popup and a menu are never shown together.
            if (openFriendMenu != null) openFriendMenu.IsOpen = false;
            friendProfile.PlacementTarget = anchor; friendProfile.Child = frame; friendProfile.IsOpen = true;
            // Focus is deferred until the popup has rendered. It is skipped if the popup was
            // closed or replaced by a newer frame in the meantime.
            Dispatcher.BeginInvoke(DispatcherPriority.Input, (Action)delegate { if (friendProfile.IsOpen && ReferenceEquals(friendProfile.Child, frame)) focusTarget.Focus(); });
        }
        internal static FrameworkElement PartyShellGlyph() {
            return ReplicaPath("M16,21 V19 C16,16.8 14.2,15 12,15 H6 C3.8,15 2,16.8 2,19 V21 M13,7 A4,4 0 1 1 5,7 A4,4 0 1 1 13,7 M22,21 V19 C22,17 20.8,15.5 19,15 M16.5,3.3 C20.4,4.5 20.4,9.5 16.5,10.7", 18, 18, FixedLobbyTheme.Ink); }
        internal Border PartyDialog { get { return partyModal; } }
        /// <summary>
        /// Toggles only when the drawer is not visible, so repeated calls open it but never close
        /// it.
        /// </summary>
        internal void OpenShellParty() { if (!IsClosed && socialDrawer.Visibility != Visibility.Visible) TogglePartySocial(); }
        private void ArrangeStandaloneParty() {
            // The drawer docks as a side column only when it is hosted in layers, visible, and the
            // control is at least PartyDockBreakpoint wide. Otherwise, it overlays column 0 with
            // the backdrop shown.
            bool standalone = ReferenceEquals(socialDrawer.Parent, layers) && socialDrawer.IsVisible &&
                ActualWidth >= PartyDockBreakpoint;
            standalonePartyColumn.Width = new GridLength(standalone ? socialDrawer.Width : 0);
            if (ReferenceEquals(socialBackdrop.Parent, layers))
                socialBackdrop.Visibility = socialDrawer.IsVisible && !standalone ? Visibility.Visible : Visibility.Collapsed;
            if (ReferenceEquals(socialDrawer.Parent, layers)) Grid.SetColumn(socialDrawer, standalone ? 1 : 0);
            // Rooms are re-laid out last because the docked column changes the width left for
            // them.
            ArrangeRooms();
        }
        internal FrameworkElement ShellToolbar() {
            Panel parent = lobbyHeading.Parent as Panel;
            // A WPF element can have only one parent, so the heading is detached before the caller
            // places it elsewhere.
            if (parent != null) parent.Children.Remove(lobbyHeading);
            lobbyHeading.Margin = new Thickness(0);
            return lobbyHeading;
        }
        private bool EntryClosed { get {
            return entryState == MatcherPlayerConnectionState.Abandoned || entryState == MatcherPlayerConnectionState.Ended;
        } }
        /// <summary>
        /// Returns the unfinished match ID that joining a room may abandon. This happens only when
        /// not connecting, a submission exists, the connection is not Connected, and
        /// nonBlockingMatch equals the remote match. Otherwise it returns null.
        /// </summary>
        private string RoomEntryAbandonMatch { get {
            return !connecting && submittedAt != null && entryState != MatcherPlayerConnectionState.Connected &&
                session.HasUnfinishedMatch && nonBlockingMatch == session.Snapshot.Remote.MatchId ? nonBlockingMatch : null;
        } }
        private bool CanEnterRoom(FixedLobbyRoom room) {
            // Map updates and outdated maps block entry here, before the session's own room check
            // runs.
            return !connecting && !lobbyMapUpdating && !lobbyMapOutdated && session.CanJoinRoom(room, RoomEntryAbandonMatch);
        }
        private string LobbyMapJoinNotice() { return L.T(lobbyMapUpdating ? "地图正在更新，请完成后再入房。" : "地图需要更新，更新完成后才能入房。"); }
        /// <summary>
        /// Shows the blocking notice and then starts a map update.
        /// </summary>
        private void ShowOutdatedRoomFeedback() { ReportReplicaError(LobbyMapJoinNotice()); TryUpdateLobbyMap(true); }
        internal bool PartyInboxOnly { get { return session.PartyInboxOnly; } set { session.PartyInboxOnly = value; } }
        internal void EnterLobby() {
            session.EnterInteractiveLobby();
            // Completing the pending passive retry wait releases whatever is awaiting it.
            // TrySetResult does nothing if it was already completed.
            if (passiveRetryWait != null) passiveRetryWait.TrySetResult(true);
            session.StartMapFreshnessChecks();
            // The response probe starts only if syncing has already begun.
            if (syncStarted) StartResponseProbe();
        }
        /// <summary>
        /// Deferral never applies in inbox-only mode or after close. Otherwise, it follows an
        /// active connection attempt or the session's own deferral.
        /// </summary>
        internal bool DefersBackgroundMapCheck { get { return !PartyInboxOnly && !IsClosed && (connecting || session.DefersMapCheck); } }
    }
}

/*
 * Builds the lobby's party section: the player-id form with invite and join-request buttons, the
 * dialog for a player picked from an activity list, confirmation dialogs for leave, kick, transfer
 * and disband, and the floating invitation notice. Every dialog goes through OpenPartyModal, which
 * stores its validity check and update delegate in shared fields; ClosePartyModal clears those
 * fields and returns focus to the control that opened the dialog. partyTargetGeneration is bumped
 * on every open and close, so a slow authorization or refresh started for one dialog can tell it
 * has been superseded. Each form and dialog keeps an update delegate that recomputes button state
 * from session data, and the invite notice is recomputed whenever an overlay's visibility changes.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;

namespace SelreRa {
    public sealed partial class FixedLobbySurface : UserControl, IDisposable {
        #region Party controls

        /// <summary>
        /// Adds the id form only while the party has fewer than five members, and adds the
        /// leave/disband row only when there are at least two. With memberCount 1 you get the form
        /// with both buttons and no row. With 3 you get the form with only the invite button, plus
        /// the leave row. With 5 you get the full-party text plus the leave row.
        /// </summary>
        private void PartyTools(Panel panel, int memberCount) {
            PartyRule(panel);
            if (memberCount < 5) {
                var column = new WrapPanel();
                var search = new StackPanel { Width = 108, Margin = new Thickness(0, 0, 8, 0) };
                search.Children.Add(PartyText(L.T("Dota 玩家编号"), 12, ElectronDesktopTheme.Muted));
                var input = RememberPartyControl("party-player-id", DesktopInput(10));
                // Restores the saved draft so text typed before the panel was rebuilt survives.
                // SubmitPartyDraft saves it before sending and clears it only on success.
                input.Text = partyDraft;
                input.MinHeight = 32;
                input.Margin = new Thickness(0, 4, 0, 4);
                AutomationProperties.SetName(input, L.T("Dota 玩家编号"));
                search.Children.Add(input);
                column.Children.Add(search);
                var actions = new WrapPanel { VerticalAlignment = VerticalAlignment.Bottom,
                    Margin = new Thickness(0, 0, 0, 2) };
                var send = RememberPartyControl("party-id-invite",
                    PartyButton("邀请", () => SubmitPartyDraft("invite", input), false));
                actions.Children.Add(send);
                // The join-request button exists only for a solo player (memberCount below 2).
                // Otherwise it is null, and every later use checks for that.
                var request = memberCount < 2
                    ? RememberPartyControl("party-id-request", PartyButton("申请入队", () =>
                        SubmitPartyDraft("request", input), false)) : null;
                if (request != null) actions.Children.Add(request);
                column.Children.Add(actions);
                panel.Children.Add(column);
                // Starts empty; UpdatePartyCooldown collapses it whenever no wait remains.
                var wait = PartyText("", 12, ElectronDesktopTheme.Gold);
                panel.Children.Add(wait);
                Action update = null;
                update = () => {
                    input.IsEnabled = !partySending;
                    // For a solo player, invite needs an existing party id and request needs none,
                    // so at most one of the two is enabled here. With two or more members there is
                    // no request button and invite starts enabled before UpdatePartyButtonState
                    // adjusts it.
                    send.IsEnabled = request == null || (session.Party?.Id ?? "").Length > 0;
                    if (request != null) {
                        request.IsEnabled = (session.Party?.Id ?? "").Length == 0;
                        request.ToolTip = request.IsEnabled ? null : L.T("当前队伍不能向队伍申请入队。");
                        // Shows the tooltip even while the button is disabled, so the reason it is
                        // unavailable is still visible.
                        ToolTipService.SetShowOnDisabled(request, !request.IsEnabled);
                    }
                    UpdateFieldFeedback(input.Text);
                    // The cooldown is looked up for the trimmed id, so surrounding spaces give the
                    // same wait as the bare id.
                    UpdatePartyCooldown(wait, input.Text.Trim());
                    UpdatePartyButtonState(send);
                    if (request != null) UpdatePartyButtonState(request);
                };
                // Every edit reruns the whole update, so field feedback, cooldown text and button
                // states follow the typed id.
                input.TextChanged += (_, _) => update();
                // Enter always routes to the invite button, never the request button, and goes
                // through the same Click handler a mouse click would.
                input.KeyDown += (_, event_) => { if (event_.Key == Key.Enter) send.RaiseEvent(
                    new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent)); };
                // Kept in partyUpdates with the other panel updates, so it can be rerun when
                // session state changes and not only on typing.
                partyUpdates.Add(update);
            } else panel.Children.Add(PartyText(L.T("队伍已满。"), 12, ElectronDesktopTheme.Muted));
            // A solo player gets no management row; the disband button is added only for the
            // leader.
            if (memberCount < 2) return;
            var actionRow = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
            actionRow.Children.Add(PartyManagementButton("退出队伍", "leave", null));
            if (session.PartyLeader) actionRow.Children.Add(PartyManagementButton("解散", "disband", null));
            panel.Children.Add(actionRow);
        }
        /// <summary>
        /// Saves the draft before awaiting, so a rebuild during the send keeps the text. Only a
        /// successful send clears the box and the draft and closes any open party dialog. On
        /// failure the text stays for a retry.
        /// </summary>
        async Task SubmitPartyDraft(string action, TextBox input) {
            partyDraft = input.Text;
            if (await SubmitPartyCommandAsync(action, input.Text.Trim(), null, null)) {
                input.Clear();
                partyDraft = "";
                ClosePartyModal();
            }
        }
        /// <summary>
        /// A positive seconds value shows the wait message. Zero or less empties the label and
        /// collapses it so it takes no space.
        /// </summary>
        void UpdatePartyCooldown(TextBlock label, string id) {
            var seconds = session.PartyInviteSeconds(id);
            label.Text = seconds > 0 ? L.F("请在 {0} 秒后重新邀请。", seconds) : "";
            label.Visibility = seconds > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        /// <summary>
        /// Returns None when the player or party is missing, when the player is the local one, is
        /// playing, or is already a member. Invite is added while the party has under five members.
        /// Request is added only for a friend while the local party has no id. Example: a friend,
        /// with a one-member party that has no id, gives Invite|Request.
        /// </summary>
        PartyTargetAction TargetActions(FixedActivePlayer player, bool friend) {
            var party = session.Party;
            if (player == null || party == null || player.Id == PartySelf || player.Playing ||
                party.Members.Any(member => member.Id == player.Id)) return PartyTargetAction.None;
            var actions = PartyTargetAction.None;
            if (party.Members.Length < 5) actions |= PartyTargetAction.Invite;
            if (friend && string.IsNullOrEmpty(party.Id)) actions |= PartyTargetAction.Request;
            return actions;
        }

        /// <summary>
        /// Uses the friend list for friends and the active list for others, but only while that
        /// list is fresh. A stale list yields a null source, so TargetActions returns None and the
        /// dialog falls back to its refresh button.
        /// </summary>
        PartyTargetAction CurrentTargetActions(string id) {
            var friend = IsPartyFriend(id);
            var source = friend ? session.HasFreshFriendActivity ? session.FriendPlayers : null :
                session.HasFreshPartyActivity ? session.ActivePlayers : null;
            return TargetActions(source?.FirstOrDefault(player => player.Id == id), friend);
        }
        /// <summary>
        /// Returns null for the local player, a player in a game, or an id that PartyPlayerId
        /// reduces to empty, so callers must handle null. While matching is busy the button is
        /// shown but disabled, with its hint visible on hover.
        /// </summary>
        Button CreateActivePartyButton(FixedActivePlayer player, string name) {
            if (player.Id == PartySelf || player.Playing ||
                FixedLobbyProtocol.PartyPlayerId(player.Id).Length == 0) return null;
            var button = PartyButton("组队", () => OpenActivePartyTarget(player.Id, name), false);
            if (session.PartyMatchingBusy) {
                button.IsEnabled = false;
                button.ToolTip = L.T(PartyMatchingHint);
                ToolTipService.SetShowOnDisabled(button, true);
            }
            button.Margin = new Thickness(4, 0, 0, 0);
            return button;
        }
        /// <summary>
        /// Nothing awaits this async void wrapper, so any exception is caught here and passed to
        /// ReportBackgroundFailure.
        /// </summary>
        async void BeginPartyAuthorization() {
            try { await EnsurePartyAuthorizationAsync(); }
            catch (Exception error) { ReportBackgroundFailure(error); }
        }
        /// <summary>
        /// Party writes need the Steam-verified party session; the session starts (or reuses) its
        /// verification when one is due.
        /// </summary>
        async Task EnsurePartyAuthorizationAsync() {
            await session.AutoVerifyPartySteamAsync();
        }
        /// <summary>
        /// After authorization, stops if partyTargetGeneration moved on, meaning another dialog
        /// opened or this one closed. Otherwise it refreshes activity only when the relevant list
        /// is not fresh.
        /// </summary>
        async void PreparePartyTarget(int generation, Func<bool> fresh, Func<Task> refresh) {
            try {
                await EnsurePartyAuthorizationAsync();
                if (generation != partyTargetGeneration) return;
                if (!fresh()) await refresh();
            }
            catch (Exception error) { ReportBackgroundFailure(error); }
        }
        /// <summary>
        /// Always returns a completed false task; authorization and refresh continue in the
        /// background through PreparePartyTarget. Does nothing when the surface is stopped, the
        /// session is closed, the id is unusable or the target is the local player. If the social
        /// drawer is hidden, it is shown first.
        /// </summary>
        Task OpenActivePartyTarget(string target, string name, bool inviteOnly = false) {
            if (stopped || session.IsClosed || FixedLobbyProtocol.PartyPlayerId(target).Length == 0 ||
                target == PartySelf) return Task.FromResult(false);
            if (!socialDrawer.IsVisible) {
                socialDrawer.Visibility = Visibility.Visible;
                SelectSocialTab(false);
            }
            // Null when there is no party or its id is empty.
            var team = session.Party == null || string.IsNullOrEmpty(session.Party.Id) ? null : session.Party.Id;
            var status = PartyText("", 13, ElectronDesktopTheme.Muted);
            var cooldown = PartyText("", 13, ElectronDesktopTheme.Gold);
            var content = new StackPanel();
            var profile = new DockPanel();
            var avatar = PartyAvatar(target, name, 44);
            avatar.Margin = new Thickness(0, 0, 12, 0);
            profile.Children.Add(avatar);
            var label = PartyText(string.IsNullOrWhiteSpace(name) ? target : name, 16, ElectronDesktopTheme.Ink);
            label.FontWeight = FontWeights.SemiBold;
            if (string.IsNullOrWhiteSpace(name) || name == target) BindName(label, target, "");
            profile.Children.Add(label);
            content.Children.Add(profile);
            status.Margin = new Thickness(0, 8, 0, 0);
            content.Children.Add(status);
            content.Children.Add(cooldown);
            var actions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
            // True while reload is running; the status line and the focus choice in update both
            // depend on it.
            var checking = false;
            Button request = null, invite = null;
            Func<string, PartyTargetAction, Task> submit = null;
            Func<bool> fresh = null;
            // Clears checking before sending. A failed send refreshes the clicked button's state
            // and keeps the dialog open; success closes it. The second argument is not used.
            submit = async (action, _) => {
                checking = false;
                if (!await SubmitPartyCommandAsync(action, target, null, null))
                    UpdatePartyButtonState(action == "invite" ? invite : request);
                else ClosePartyModal();
            };
            // Friend status is checked on each call, so freshness follows the list the target
            // belongs to at that moment.
            fresh = () => IsPartyFriend(target) ? session.HasFreshFriendActivity : session.HasFreshPartyActivity;
            // Reruns the dialog update before and after the refresh, so the checking message
            // appears and then clears. The finally block resets checking even if the refresh
            // throws.
            Func<Task> reload = async () => {
                checking = true;
                partyDialogUpdate?.Invoke();
                try { await (IsPartyFriend(target) ? session.RefreshPartyFriendsAsync() : session.RefreshActiveAsync()); }
                finally {
                    checking = false;
                    partyDialogUpdate?.Invoke();
                }
            };
            var retry = PartyButton("刷新", reload, false);
            request = PartyButton("申请入队", () => submit("request", PartyTargetAction.Request), false);
            invite = PartyButton("邀请", () => submit("invite", PartyTargetAction.Invite), true);
            AutomationProperties.SetAutomationId(retry, "party-target-refresh");
            AutomationProperties.SetAutomationId(request, "party-target-request");
            AutomationProperties.SetAutomationId(invite, "party-target-invite");
            actions.Children.Add(retry);
            actions.Children.Add(request);
            actions.Children.Add(invite);
            Action update = null;
            // Recomputes the allowed actions from current activity on every call, then sets the
            // status line, the cooldown and both buttons from them.
            update = () => {
                var current = CurrentTargetActions(target);
                status.Text = checking ? L.T("正在检查对方差异。") : "";
                status.Visibility = checking ? Visibility.Visible : Visibility.Collapsed;
                UpdatePartyCooldown(cooldown, target);
                UpdatePartyButtonState(request, current);
                UpdatePartyButtonState(invite, current);
                if (!checking && current == PartyTargetAction.None && team == null && inviteOnly)
                    team = session.Party == null || session.Party.Id.Length == 0 ? null : session.Party.Id;
                // Once checking is over, focus moves to the button for the available action. With
                // no action it goes to refresh unless refresh already has focus, so repeated
                // updates do not keep refocusing it.
                if (!checking && current != PartyTargetAction.Invite && CanInviteSelectedTarget(current))
                    invite.Focus();
                else if (!checking && current == PartyTargetAction.Request) request.Focus();
                else if (!checking && current == PartyTargetAction.None &&
                         !(Keyboard.FocusedElement is FrameworkElement focused &&
                           AutomationProperties.GetAutomationId(focused) == "party-target-refresh"))
                    retry.Focus();
                UpdatePartyErrorAccessibility();
            };
            // The dialog counts as valid only while nothing is being sent and UpdateFieldFeedback
            // with an empty value returns true. No initial button is passed, so focus starts on
            // the close button.
            OpenPartyModal("组队", content, actions, () => !partySending &&
                UpdateFieldFeedback(""), update, () => {
                    SetPartyButtonLabel(retry, "刷新");
                    SetPartyButtonLabel(request, "申请入队");
                    SetPartyButtonLabel(invite, "邀请");
                }, null, true);
            // OpenPartyModal has already bumped the counter; this bumps it again and keeps the
            // value. PreparePartyTarget compares against it, so closing this dialog or opening
            // another cancels the pending refresh.
            var generation = partyTargetGeneration = partyTargetGeneration + 1;
            // Starts a friend-list read only if none is loaded and none is in progress.
            if (partyFriends == null && !readingFriends) RefreshPartyFriends(false);
            PreparePartyTarget(generation, fresh, reload);
            return Task.FromResult(false);
        }
        /// <summary>
        /// Returns without a dialog when the party can't be written to or the session rejects the
        /// action for this target. The party id is captured now so later checks can see whether it
        /// changed.
        /// </summary>
        void ConfirmPartyAction(string caption, string action, FixedPartyMember member) {
            var target = member == null ? null : member.Id;
            if (!CanWriteParty || !session.CanPartyAction(action, target)) return;
            var party = session.Party.Id;
            var name = member == null ? null : string.IsNullOrWhiteSpace(member.Name)
                ? member.Id : member.Name;
            // kick and transfer messages take the member name. disband has its own message, and
            // any other action, such as leave, gets the solo-matching message. Neither of those
            // two has a placeholder, so the null name is not shown.
            var messageKey = action == "kick" ? "{0} 将离开当前队伍。" : action == "transfer"
                ? "{0} 将获得队长权限。" : action == "disband" ? "解散后所有队员都会离开队伍。"
                : "离队后，后续匹配将按单人处理。";
            var description = DesktopOverlay.Body("");
            // Stays true only while the same party exists and the action is still allowed. A party
            // change while the dialog is open disables confirm and makes its handler return early.
            Func<bool> valid = () => session.Party != null && session.Party.Id == party &&
                session.CanPartyAction(action, target);
            var actions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
            Button cancel = null, confirm = null;
            cancel = PartyButton("取消", () => { ClosePartyModal(); return Task.FromResult(false); }, false);
            // Rechecks validity and enabled state before sending. Only a sent command closes the
            // dialog; a refused one leaves it open.
            confirm = PartyButton("确认", async () => {
                if (!valid() || !confirm.IsEnabled) return;
                if (await SubmitPartyCommandAsync(action, target, null, null)) ClosePartyModal();
            }, action == "transfer");
            // Every action except transfer gets the danger style; OpenPartyModal reads that style
            // when it lays out the buttons.
            if (action != "transfer") confirm.Style = ElectronDesktopTheme.Style("DangerButton");
            DesktopOverlay.ActionButton(cancel, false, false);
            DesktopOverlay.ActionButton(confirm, action == "transfer", action != "transfer");
            AutomationProperties.SetAutomationId(confirm, "party-confirm");
            AutomationProperties.SetAutomationId(cancel, "party-cancel");
            confirm.FocusVisualStyle = cancel.FocusVisualStyle =
                ElectronDesktopTheme.Style("DialogKeyboardFocus");
            confirm.MinWidth = 78;
            actions.Children.Add(cancel);
            actions.Children.Add(confirm);
            Action update = () => {
                description.Text = L.F(messageKey, name); description.Foreground = ElectronDesktopTheme.Muted;
                UpdatePartyButtonState(confirm);
            };
            // Cancel is passed as the initial button, so focus starts on cancel rather than on
            // confirm.
            OpenPartyModal(caption, description, actions, valid, update, () => {
                SetPartyButtonLabel(cancel, "取消");
                SetPartyButtonLabel(confirm, "确认");
            }, cancel);
        }
        /// <summary>
        /// Sets the visible content and the automation name to the same text, so they stay in step
        /// after a language change.
        /// </summary>
        static void SetPartyButtonLabel(Button button, string key) {
            var label = L.T(key);
            button.Content = label;
            AutomationProperties.SetName(button, label);
        }
        /// <summary>
        /// Bumps the generation first so any pending target preparation aborts. Also closes the
        /// popover and hides the general modal, clearing its state, so only one dialog shows. It
        /// records the focused element and its automation id so ClosePartyModal can return focus,
        /// even to a rebuilt control.
        /// </summary>
        void OpenPartyModal(string caption, UIElement content, UIElement actions, Func<bool> valid,
                Action update, Action localize, Button initial = null, bool allowVerification = false) {
            partyTargetGeneration++;
            CloseReplicaPopover();
            if (modal.IsVisible) {
                modal.Visibility = Visibility.Collapsed;
                modalValid = null;
                modalContext = null;
            }
            partyOpener = Keyboard.FocusedElement as FrameworkElement;
            partyOpenerKey = partyOpener == null ? null : AutomationProperties.GetAutomationId(partyOpener);
            partyFeedbackKey = null;
            var body = new StackPanel { };
            var heading = new DockPanel { Margin = new Thickness(0, 0, 0, 16) };
            // Clicks are ignored while a party message is being sent.
            var close = PartyButton("关闭", () => { if (!partySending) ClosePartyModal(); return Task.FromResult(false); }, false);
            close.Content = ReplicaPath("M1,1 L12,12 M12,1 L1,12", 12, 12, ElectronDesktopTheme.Muted);
            AutomationProperties.SetAutomationId(close, "party-dialog-close");
            close.ToolTip = L.T("关闭"); close.Width = 28; close.MinHeight = 28; close.Padding = new Thickness(4);
            DockPanel.SetDock(close, Dock.Right);
            heading.Children.Add(close);
            var title = DesktopOverlay.Title(L.T(caption));
            heading.Children.Add(title);
            // A plain TextBlock body gets a 480-wide surface; anything else gets 560.
            var largeMessage = content is TextBlock;
            body.Children.Add(content);
            partyDialogMessage = PartyText("", 13, ElectronDesktopTheme.Dire);
            partyDialogMessage.Margin = new Thickness(0, 8, 0, 0);
            var messageSlot = new Border { MinHeight = 24, Child = partyDialogMessage };
            body.Children.Add(messageSlot);
            // Restyles each button according to the danger or primary style it already carries and
            // gives it left spacing. Buttons with neither style are set as plain actions.
            if (actions is Panel actionRow)
                foreach (var button in actionRow.Children.OfType<Button>()) {
                    var danger = button.Style == ElectronDesktopTheme.Style("DangerButton") ||
                        button.Style == ElectronDesktopTheme.Style("DialogDangerButton");
                    var primary = button.Style == ElectronDesktopTheme.Style("PrimaryButton") ||
                        button.Style == ElectronDesktopTheme.Style("DialogPrimaryButton");
                    DesktopOverlay.ActionButton(button, primary, danger);
                    button.Margin = new Thickness(8, 0, 0, 0);
                }
            var footer = DesktopOverlay.Footer(actions);
            var shell = new DockPanel();
            DockPanel.SetDock(footer, Dock.Bottom);
            shell.Children.Add(footer);
            DockPanel.SetDock(heading, Dock.Top);
            shell.Children.Add(heading);
            shell.Children.Add(new ScrollViewer {
                Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Style = ElectronDesktopTheme.Style("DesktopScrollViewer")
            });
            var frame = DesktopOverlay.Surface(shell, largeMessage ? 480 : 560, false);
            frame.Margin = new Thickness(24);
            DesktopOverlay.Fit(frame, partyModal, 24);
            AutomationProperties.SetName(frame, L.T(caption));
            // Tab and Ctrl+Tab cycle inside the frame, so keyboard focus stays within the dialog.
            KeyboardNavigation.SetTabNavigation(frame, KeyboardNavigationMode.Cycle);
            KeyboardNavigation.SetControlTabNavigation(frame, KeyboardNavigationMode.Cycle);
            // Escape is always marked handled so it does not reach outer handlers, but it closes
            // the dialog only when nothing is being sent.
            frame.PreviewKeyDown += (_, event_) => {
                if (event_.Key == Key.Escape) {
                    event_.Handled = true;
                    if (!partySending) ClosePartyModal();
                }
            };
            partyModal.Child = frame;
            partyDialogValid = valid;
            partyDialogAllowsVerification = allowVerification;
            string language = null;
            // The language starts as null, so the first call always sets the title, the close
            // tooltip and names and runs localize. Later calls redo this only when L.Current has
            // changed. Every call then syncs the close button with partySending and runs the
            // dialog's own update.
            partyDialogUpdate = () => {
                if (language != L.Current) {
                    language = L.Current;
                    title.Text = L.T(caption);
                    AutomationProperties.SetName(frame, title.Text);
                    close.ToolTip = L.T("关闭"); AutomationProperties.SetName(close, (string)close.ToolTip);
                    localize();
                }
                close.IsEnabled = !partySending;
                update();
            };
            partyModal.Visibility = Visibility.Visible;
            UpdatePartyPresentation();
            // Focus is set at Input priority after the dialog is shown. It is skipped if another
            // dialog has replaced this frame or the layer has been hidden in the meantime.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(() => {
                if (!ReferenceEquals(partyModal.Child, frame) || !partyModal.IsVisible) return;
                (initial ?? close).Focus();
            }));
        }
        /// <summary>
        /// Bumps the generation even when no dialog is visible, so any pending target preparation
        /// is always cancelled.
        /// </summary>
        void ClosePartyModal(bool restoreFocus = true) {
            partyTargetGeneration++;
            if (partyModal.Visibility != Visibility.Visible) return;
            partyModal.Visibility = Visibility.Collapsed;
            partyModal.Child = null;
            partyDialogValid = null; partyDialogUpdate = null; partyDialogMessage = null;
            partyDialogAllowsVerification = false;
            var opener = partyOpener;
            partyOpener = null;
            if (restoreFocus) {
                // If the original opener is gone, hidden or disabled, for example after its panel
                // was rebuilt, the control registered under its automation id is tried. Failing
                // that, the friend search, the party heading and the social toggle are tried in
                // order.
                if (opener == null || !opener.IsVisible || !opener.IsEnabled) {
                    if (!string.IsNullOrEmpty(partyOpenerKey)) partyControls.TryGetValue(partyOpenerKey, out opener);
                }
                if (opener != null && opener.IsVisible && opener.IsEnabled) opener.Focus();
                else if (showingFriends && friendSearch.IsVisible) friendSearch.Focus();
                else if (partyHeading != null && partyHeading.IsVisible) partyHeading.Focus();
                else if (socialToggle != null && socialToggle.IsVisible) socialToggle.Focus();
            }
            // Cleared even when restoreFocus is false, so a stale key never carries over to the
            // next dialog.
            partyOpenerKey = null;
        }
        /// <summary>
        /// Starts collapsed and is not hit-testable, so clicks pass through to the control beneath.
        /// </summary>
        static Ellipse UnreadDot() => new Ellipse { Height = 6, Width = 6, Fill = ElectronDesktopTheme.Gold,
            IsHitTestVisible = false, Visibility = Visibility.Collapsed };
        /// <summary>
        /// Wraps a synchronous action in the Task-returning callback that DesktopButton takes, and
        /// uses a compact height and padding.
        /// </summary>
        Button SocialButton(string label, Action action) {
            var button = DesktopButton(L.T(label),
                () => { action(); return Task.FromResult(false); }, false);
            button.MinHeight = 32;
            button.Padding = new Thickness(7, 3, 7, 3);
            return button;
        }
        /// <summary>
        /// Builds the notice once: a sender line with a dismiss button, and a countdown line with a
        /// view button. It is inserted into layers immediately before upstreamPopoverLayer. Every
        /// overlay that blocks the notice triggers a recompute when its visibility changes.
        /// </summary>
        void InitializePartyInviteNotice() {
            ModernControls.ConfigureText(PartyInviteNotice);
            AutomationProperties.SetAutomationId(PartyInviteNotice, "PartyInviteNotice");
            var content = new StackPanel();
            var topLine = new DockPanel();
            inviteNoticeClose = SocialButton("关闭提示", () => HandleInviteNotice(false));
            inviteNoticeClose.Width = 32;
            inviteNoticeClose.Content = ReplicaPath("M3,3 L13,13 M13,3 L3,13", 12, 12,
                ElectronDesktopTheme.Muted);
            AutomationProperties.SetAutomationId(inviteNoticeClose, "PartyInviteNoticeDismiss");
            DockPanel.SetDock(inviteNoticeClose, Dock.Right);
            topLine.Children.Add(inviteNoticeClose);
            inviteNoticeSender = PartyText("", 14, ElectronDesktopTheme.Ink);
            inviteNoticeSender.FontWeight = FontWeights.SemiBold;
            inviteNoticeSender.TextTrimming = TextTrimming.CharacterEllipsis;
            inviteNoticeSender.MaxHeight = 54;
            inviteNoticeSender.Margin = new Thickness(0, 0, 8, 0);
            topLine.Children.Add(inviteNoticeSender);
            content.Children.Add(topLine);
            var actions = new DockPanel { Margin = new Thickness(0, 7, 0, 0) };
            inviteNoticeView = SocialButton("查看邀请", () => HandleInviteNotice(true));
            AutomationProperties.SetAutomationId(inviteNoticeView, "PartyInviteNoticeView");
            DockPanel.SetDock(inviteNoticeView, Dock.Right);
            actions.Children.Add(inviteNoticeView);
            inviteNoticeClock = PartyText("", 12, ElectronDesktopTheme.Gold);
            actions.Children.Add(inviteNoticeClock);
            content.Children.Add(actions);
            PartyInviteNotice.Child = content;
            layers.Children.Insert(layers.Children.IndexOf(upstreamPopoverLayer), PartyInviteNotice);
            foreach (var overlay in new[] { socialDrawer, partyModal, modal, matchLayer, kickedLayer })
                overlay.IsVisibleChanged += (_, _) => UpdatePartyInviteNotice();
        }
        /// <summary>
        /// Null when the surface is stopped, the session is closed, there is no invitation, or it
        /// has expired, meaning ExpiresUtc is not later than the session's current time.
        /// </summary>
        FixedPartyOffer CurrentPartyInvite() {
            var invite = stopped || session.IsClosed ? null : session.Party?.Invitation;
            return invite != null && invite.ExpiresUtc > session.PartyNowUtc ? invite : null;
        }
        /// <summary>
        /// Blocked while any overlay or the commerce dialog is visible, or when
        /// SuppressPartyInviteNotice returns true. A null delegate does not block.
        /// </summary>
        bool InviteNoticeBlocked() => socialDrawer.IsVisible || partyModal.IsVisible || modal.IsVisible ||
            matchLayer.IsVisible || kickedLayer.IsVisible || commerce != null && commerce.DialogVisible ||
            SuppressPartyInviteNotice?.Invoke() == true;
        /// <summary>
        /// Does nothing until InitializePartyInviteNotice has created the sender text. Each
        /// invitation id is logged once, the first time it is seen.
        /// </summary>
        internal void UpdatePartyInviteNotice() {
            if (inviteNoticeSender == null) return;
            var invite = CurrentPartyInvite();
            if (invite != null && invite.Id != lastObservedInviteId) {
                lastObservedInviteId = invite.Id;
                // The remaining time is rounded up, so 12.2 seconds logs as 13.
                Log.Info("lobby", "party_invitation_received", "map=" + session.Map +
                    "; zone=" + session.Snapshot.Remote.Zone + "; seconds=" +
                    Math.Ceiling((invite.ExpiresUtc - session.PartyNowUtc).TotalSeconds).ToString(
                        CultureInfo.InvariantCulture));
            }
            // An invite that arrives while the drawer is open and not showing friends is marked
            // hidden, so it does not pop up after the drawer closes.
            if (invite != null && socialDrawer.IsVisible && !showingFriends) hiddenInviteId = invite.Id;
            // When there is nothing to show, the notice is collapsed and its text cleared. The
            // hidden id is forgotten only once the surface stops or the session closes.
            if (invite == null || hiddenInviteId == invite.Id || InviteNoticeBlocked()) {
                PartyInviteNotice.Visibility = Visibility.Collapsed;
                displayedInviteId = null;
                // Clears the text only when some is set, avoiding a needless SetText.
                if (ColorEmoji.Original(inviteNoticeSender).Length != 0)
                    ColorEmoji.SetText(inviteNoticeSender, "", null);
                inviteNoticeClock.Text = "";
                inviteNoticeSender.ToolTip = null;
                if (stopped || session.IsClosed) hiddenInviteId = null;
                return;
            }
            displayedInviteId = invite.Id;
            // Falls back to the player id when the invitation has no usable name.
            var visibleName = string.IsNullOrWhiteSpace(invite.Name) ? invite.PlayerId : invite.Name;
            var subject = FixedLobbyCopy.F("TEXT_MATCH_PARTY_INVITATION_FROM", visibleName);
            // Sets the text only when the subject changed, since this runs on every visibility
            // change.
            if (ColorEmoji.Original(inviteNoticeSender) != subject)
                ColorEmoji.SetText(inviteNoticeSender, subject, null);
            inviteNoticeSender.ToolTip = subject;
            // The map label is one of two fixed strings, chosen by whether session.Map is "wtf",
            // followed by the countdown.
            inviteNoticeClock.Text = (session.Map == "wtf" ? "WTF" : "SelreRa") + " · " +
                PartyInviteCountdown(invite);
            PartyInviteNotice.Visibility = Visibility.Visible;
        }
        /// <summary>
        /// Acts only when the current invitation is the one displayed, the notice is visible and
        /// nothing blocks it. Dismiss and view both mark that id hidden, and view also opens the
        /// party shell. The final recompute then collapses the notice.
        /// </summary>
        void HandleInviteNotice(bool view) {
            var invite = CurrentPartyInvite();
            if (invite != null && invite.Id == displayedInviteId && PartyInviteNotice.IsVisible &&
                    !InviteNoticeBlocked()) {
                hiddenInviteId = invite.Id;
                if (view) OpenShellParty();
            }
            UpdatePartyInviteNotice();
        }
        #endregion
    }
}

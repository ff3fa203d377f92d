/*
 * Builds and refreshes the team panel of the lobby surface from the session's party state.
 * UpdatePartyPresentation is the single refresh entry point. It resets per-team UI state when the
 * scope changes, derives the live invitation, the unexpired applications and the displayed
 * members, and rebuilds the visual tree through RenderPartyPanel only when a text signature of
 * that data changes. The render helpers create fresh controls and register refresh delegates in
 * partyUpdates, which every refresh runs to sync text, visibility and enabled state without a
 * rebuild. They also record controls by automation id in partyControls so keyboard focus can be
 * restored after a rebuild. Feedback and dialog messages are applied last, after the tree and
 * delegates are current.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Color = System.Windows.Media.Color;
using FontFamily = System.Windows.Media.FontFamily;
using Path = System.Windows.Shapes.Path;

namespace SelreRa
{
    public sealed partial class FixedLobbySurface : UserControl, IDisposable
    {
        /// <summary>
        /// Safe to call repeatedly; it rebuilds only on a signature change, but always runs the
        /// partyUpdates delegates and refreshes the status texts.
        /// </summary>
        void UpdatePartyPresentation()
        {
            if (stopped) return;
            string nextScope = CurrentPartyScope;
            if (nextScope != partyScope)
            {
                // The open dialog may survive a scope change only when a party now exists and the
                // previous scope was PartyScope(false).
                bool keepModal = session.Party != null && partyScope == PartyScope(false);
                // Even a kept dialog is closed while it is visible unless
                // partyDialogAllowsVerification is set.
                if (!keepModal || (partyModal.IsVisible && !partyDialogAllowsVerification)) ClosePartyModal(false);
                partyScope = nextScope;
                // Draft text, tools toggle, selection and feedback belong to the old scope;
                // clearing partySignature forces the rebuild below.
                partyDraft = "";
                partyToolsOpen = false;
                partySelection = null;
                partyFeedbackKey = null;
                partySignature = null;
            }
            FixedParty view = session.Party;
            DateTime now = session.PartyNowUtc;
            // Expiry is judged against the session's party clock, so an invitation whose
            // ExpiresUtc equals now is already treated as gone.
            FixedPartyOffer invite = view == null || view.Invitation == null || view.Invitation.ExpiresUtc <= now ? null : view.Invitation;
            // Only the leader sees applications, and expired ones are filtered out with the same
            // clock.
            FixedPartyOffer[] applications = view == null || !session.PartyLeader ? new FixedPartyOffer[0] : view.Applications.Where(item => item.ExpiresUtc > now).ToArray();
            // With no party, or a party with no members, a single placeholder seat for the local
            // account is shown; it is marked online only when a party view exists.
            FixedPartyMember[] displayedMembers = view != null && view.Members.Length > 0 ? view.Members : new[]
            {
                new FixedPartyMember { Id = PartySelf, Name = session.Account.PersonaName, Online = view != null }
            };
            string partyId = view == null ? null : view.Id;
            // Selection survives only within the same party, for a leader, and while the selected
            // member is still listed; any other case drops it.
            if (previousPartyId != partyId || !session.PartyLeader || !displayedMembers.Any(item => item.Id == partySelection))
                partySelection = null;
            previousPartyId = partyId;
            FixedLobbyZone partyZone = session.Snapshot == null
                ? null
                : session.Snapshot.Remote.Zones.FirstOrDefault(z => z.Id == session.Snapshot.Remote.Zone);
            // Everything that changes the built tree goes into this key; state applied only by
            // partyUpdates delegates, such as matching busy, is left out so it never forces a
            // rebuild.
            string signature = string.Join("|", new[] {
                L.Current, view == null ? "" : view.Id, view == null ? "" : view.LeaderId,
                (view == null ? 0 : view.InviteBlockMinutes).ToString(),
                partyZone == null ? "" : partyZone.Name,
                partyToolsOpen.ToString(), partySelection ?? "",
                string.Join(",", displayedMembers.Select(m => m.Id + ":" + m.Name + ":" + m.Online)),
                OfferKey(invite), string.Join(",", applications.Select(OfferKey))
            });
            // While the left button is held with capture inside the panel, the rebuild is deferred
            // so the control under the pointer is not replaced mid-click; the signature is not
            // stored, so the next refresh rebuilds.
            if (!Equals(partySignature, signature) && !(Mouse.LeftButton == MouseButtonState.Pressed && partyPanel.IsMouseCaptureWithin))
            {
                partySignature = signature;
                RenderPartyPanel(view, displayedMembers, invite, applications, partyZone);
            }
            // Runs after any rebuild so freshly created controls get current state immediately.
            foreach (Action update in partyUpdates) update();
            UpdateDesktopPartyDock();
            // A dialog whose precondition no longer holds is closed with a message, but not while
            // its request is still being sent.
            if (partyDialogValid != null && !partySending && !partyDialogValid())
            {
                SetPartyFeedback("队伍状态已变化，请刷新后重试。", true);
                ClosePartyModal(true);
            }
            if (partyDialogUpdate != null) partyDialogUpdate();
            // Feedback expires when its display time passes, or as soon as a read was awaited and
            // the session is no longer uncertain.
            if ((partyAwaitingRead && !session.Uncertain) || DateTime.UtcNow >= partyFeedbackUntil) partyFeedbackKey = null;
            string feedback = FixedLobbyCopy.PartyFeedback(partyFeedbackKey);
            // Inline feedback is hidden while the modal is shown, because the dialog message below
            // displays it instead.
            if (friendPartyFeedback != null) SetPartyStatus(friendPartyFeedback, partyModal.IsVisible ? null : feedback, partyError);
            if (partyFeedbackText != null) SetPartyStatus(partyFeedbackText, partyModal.Visibility == Visibility.Visible ? null : feedback, partyError);
            if (partyDialogMessage != null)
            {
                // The dialog shows feedback first, falling back to the matching hint; the hint
                // alone gets the gold colour, overriding the colour SetPartyStatus chose.
                SetPartyStatus(partyDialogMessage, feedback ?? (session.PartyMatchingBusy ? L.T(PartyMatchingHint) : null), partyError);
                if (feedback == null && session.PartyMatchingBusy)
                    partyDialogMessage.Foreground = ElectronDesktopTheme.Gold;
            }
        }

        /// <summary>
        /// Expiry ticks are part of the key, so a renewed offer with the same id still changes the
        /// signature; null yields an empty key.
        /// </summary>
        static string OfferKey(FixedPartyOffer item) { return item == null ? "" : item.Id + ":" + item.PlayerId + ":" + item.Name + ":" + item.ExpiresUtc.Ticks; }

        /// <summary>
        /// A null or empty value collapses the text block, so it takes no layout space; the colour
        /// reflects only the error flag.
        /// </summary>
        static void SetPartyStatus(TextBlock text, string value, bool error)
        {
            text.Text = value ?? "";
            text.Foreground = error ? ElectronDesktopTheme.Dire : ElectronDesktopTheme.Radiant;
            text.Visibility = string.IsNullOrEmpty(value) ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Replaces the whole panel content, so the old refresh delegates and control registry are
        /// cleared first and rebuilt along with the new controls.
        /// </summary>
        void RenderPartyPanel(FixedParty view, FixedPartyMember[] members, FixedPartyOffer invite, FixedPartyOffer[] applications, FixedLobbyZone zone)
        {
            // Focus and text selection are captured before the old tree is discarded, since the
            // focused element will not survive the replacement.
            FrameworkElement focused = partyPanel.IsKeyboardFocusWithin ? Keyboard.FocusedElement as FrameworkElement : null;
            string focusId = focused == null ? null : AutomationProperties.GetAutomationId(focused);
            TextBox focusedText = focused as TextBox;
            int selectionStart = focusedText == null ? 0 : focusedText.SelectionStart;
            int selectionLength = focusedText == null ? 0 : focusedText.SelectionLength;
            partyUpdates.Clear();
            partyControls.Clear();
            StackPanel content = new StackPanel();
            DockPanel title = new DockPanel { MinHeight = 34, Margin = new Thickness(0, 0, 0, 10) };
            if (view != null)
            {
                // Toggling tools changes partyToolsOpen, which is part of the signature, so the
                // immediate refresh rebuilds with or without the tools section.
                Button manage = RememberPartyControl("party-manage", PartyButton("队伍管理", () => { partyToolsOpen = !partyToolsOpen; UpdatePartyPresentation(); return Task.FromResult(false); }, false));
                manage.Padding = new Thickness(6, 4, 6, 4);
                manage.ToolTip = L.T("队伍管理");
                DockPanel.SetDock(manage, Dock.Right);
                title.Children.Add(manage);
            }
            string area = session.Map == "wtf" ? "WTF" : "SelreRa";
            if (zone != null) area += " · " + L.T(zone.Name);
            partyHeading = PartyTitle(area);
            WrapPanel titleText = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
            titleText.Children.Add(partyHeading);
            if (view != null)
            {
                // Member count out of a fixed five seats, for example "3 / 5"; hidden when there
                // is no party.
                TextBlock count = PartyText(members.Length + " / 5", 12, ElectronDesktopTheme.Muted);
                count.Margin = new Thickness(8, 0, 0, 0);
                titleText.Children.Add(count);
            }
            title.Children.Add(titleText);
            content.Children.Add(title);
            // Always five seats: with two members, slots 2 to 4 become empty invite seats, and
            // members beyond the fifth are not shown.
            UniformGrid seats = new UniformGrid { Columns = 5, Rows = 1 };
            for (int slot = 0; slot < 5; slot++)
                seats.Children.Add(PartySeat(slot < members.Length ? members[slot] : null, view, slot));
            content.Children.Add(seats);
            TextBlock matching = PartyText(L.T(PartyMatchingHint), 13, ElectronDesktopTheme.Gold);
            AutomationProperties.SetAutomationId(matching, "party-matching-state");
            matching.Margin = new Thickness(0, 8, 0, 0);
            content.Children.Add(matching);
            // Matching visibility is left to the delegate, so a change in matching state needs no
            // rebuild.
            partyUpdates.Add(() => matching.Visibility = session.PartyMatchingBusy ? Visibility.Visible : Visibility.Collapsed);
            partyInboxHeading = null;
            // Without a party only the connection hints are shown; the home-zone route, offers,
            // selection and tools need a party view.
            if (view == null) PartyVerification(content);
            else
            {
                PartyHomeZone(content);
                if (invite != null || applications.Length > 0)
                {
                    PartyRule(content);
                    partyInboxHeading = PartyTitle(L.T("组队邀请与申请"));
                    content.Children.Add(PartyHeadingFocusFrame(partyInboxHeading));
                    if (invite != null)
                        PartyOfferRow(content, invite, view, true);
                    for (int index = 0; index < applications.Length; index++)
                    {
                        // Separators go between rows only, never above the first row.
                        if (index > 0 || invite != null)
                            content.Children.Add(new Border { Height = 1, Background = ElectronDesktopTheme.Line });
                        PartyOfferRow(content, applications[index], view, false);
                    }
                    // The closing rule is skipped when the tools section follows.
                    if (!partyToolsOpen) PartyRule(content);
                }
                FixedPartyMember selected = members.FirstOrDefault(m => m.Id == partySelection);
                if (selected != null)
                    PartySelectedMember(content, selected);
                if (partyToolsOpen)
                    PartyTools(content, members.Length);
            }
            // Created empty on every render; UpdatePartyPresentation fills it after the rebuild.
            partyFeedbackText = PartyText("", 13, ElectronDesktopTheme.Radiant);
            partyFeedbackText.Margin = new Thickness(0, 6, 0, 0);
            content.Children.Add(partyFeedbackText);
            partyPanel.Child = content;
            // Focus returns to the control with the same automation id when one was registered,
            // otherwise to the inbox heading if present, else the panel heading.
            if (focused != null)
            {
                FrameworkElement replacement;
                if (focusId == null || !partyControls.TryGetValue(focusId, out replacement))
                    replacement = partyInboxHeading ?? partyHeading;
                replacement.Focus();
                TextBox text = replacement as TextBox;
                // Caret and selection are restored only when both the old and the new focused
                // elements are text boxes.
                if (text != null && focusedText != null) text.Select(selectionStart, selectionLength);
            }
        }

        /// <summary>
        /// Shown when the session has no party view; the hint and buttons are driven entirely by
        /// the delegate registered below.
        /// </summary>
        void PartyVerification(Panel panel)
        {
            TextBlock hint = PartyText("", 12, ElectronDesktopTheme.Muted);
            hint.Margin = new Thickness(0, 10, 0, 3);
            panel.Children.Add(hint);
            Button retry = PartyButton("重试连接", session.VerifyPartySteamAsync, false);
            retry.HorizontalAlignment = HorizontalAlignment.Left;
            panel.Children.Add(retry);
            // The button caption depends on the client scheme resolved from the account's client
            // path.
            string caption = Steam.ClientScheme(session.Account.ClientPath) == "steamchina" ? "打开蒸汽平台" : "打开 Steam";
            Button steam = PartyButton(caption, () => Task.FromResult(false), false);
            steam.HorizontalAlignment = HorizontalAlignment.Left;
            panel.Children.Add(steam);
            partyUpdates.Add(delegate
            {
                // Checks run in priority order: missing game, verification in progress,
                // verification status, no snapshot yet, then the default no-permission hint.
                string verification = PartyDotaMissing
                    ? "所选客户端的游戏库未识别到 Dota 2。请安装游戏或添加已有库，再返回组队。"
                    : session.VerifyingPartySteam ? "正在连接队伍…"
                    : session.ShowPartySteamVerification ? session.PartyVerificationStatus ?? "正在连接队伍…"
                    : session.Snapshot == null ? "正在读取队伍…" : "启动器尚未取得组队权限。";
                hint.Text = L.T(verification);
                hint.Visibility = string.IsNullOrEmpty(verification) ? Visibility.Collapsed : Visibility.Visible;
                steam.Visibility = PartyDotaMissing ? Visibility.Visible : Visibility.Collapsed;
                // Retry appears only after a finished verification attempt that left a status
                // message, and is disabled while connecting.
                retry.Visibility = !PartyDotaMissing && session.ShowPartySteamVerification && !session.VerifyingPartySteam && !string.IsNullOrEmpty(session.PartyVerificationStatus) ? Visibility.Visible : Visibility.Collapsed;
                retry.IsEnabled = session.CanVerifyPartySteam && !connecting;
            });
        }

        /// <summary>
        /// Builds one seat: an empty invite slot, a selectable member for the leader, or a plain
        /// display tile.
        /// </summary>
        FrameworkElement PartySeat(FixedPartyMember member, FixedParty view, int index)
        {
            bool empty = member == null;
            bool leader = !empty && view != null && member.Id == view.LeaderId;
            // The leader may select any member other than themselves; everyone else sees static
            // seats.
            bool canRequest = !empty && session.PartyLeader && member.Id != PartySelf;
            Grid contents = new Grid();
            Rectangle edge = new Rectangle
            {
                RadiusX = 6, RadiusY = 6, StrokeThickness = 1,
                Stroke = ElectronDesktopTheme.Line, Fill = ModernControls.Brush("#08FFFFFF"), IsHitTestVisible = false
            };
            contents.Children.Add(edge);
            // A blank member name falls back to the member id.
            string name = empty ? L.T("邀请好友") : (string.IsNullOrWhiteSpace(member.Name) ? member.Id : member.Name);
            if (empty)
            {
                edge.StrokeDashArray = new DoubleCollection { 3, 2 };
                Path plus = ReplicaPath("M2,9 L16,9 M9,2 L9,16", 18, 18, ElectronDesktopTheme.Gold);
                Path person = ReplicaPath("M6,5 A3,3 0 1 0 12,5 A3,3 0 1 0 6,5 M3,16 C3,9 15,9 15,16", 17, 17, ElectronDesktopTheme.Muted);
                contents.Children.Add(plus);
                contents.Children.Add(person);
                // An empty seat shows the invite icon while the surface and session are open and
                // swaps to the placeholder icon once either closes.
                partyUpdates.Add(delegate { bool open = !stopped && !session.IsClosed; plus.Visibility = open ? Visibility.Visible : Visibility.Collapsed; person.Visibility = open ? Visibility.Collapsed : Visibility.Visible; });
            }
            else
            {
                Grid avatarFrame = new Grid { Width = 30, Height = 30, HorizontalAlignment = HorizontalAlignment.Center };
                FrameworkElement avatar = PartyAvatar(member.Id, name, 30);
                // Offline dimming and the online dot below apply only when the party view has a
                // non-empty id.
                if (view != null && view.Id.Length > 0 && !member.Online) avatar.Opacity = 0.65;
                avatarFrame.Children.Add(avatar);
                if (leader)
                {
                    Path crown = ReplicaPath("M1,3 L4,6 L7,1 L10,6 L13,3 L12,10 L2,10 Z M3,12 L11,12", 13, 12, ElectronDesktopTheme.Gold);
                    crown.Fill = ElectronDesktopTheme.Ground;
                    crown.HorizontalAlignment = HorizontalAlignment.Right;
                    crown.VerticalAlignment = VerticalAlignment.Top;
                    crown.Margin = new Thickness(0, -2, -5, 0);
                    avatarFrame.Children.Add(crown);
                }
                if (view != null && view.Id.Length > 0 && member.Online)
                    avatarFrame.Children.Add(new Ellipse
                    {
                        Width = 8, Height = 8, Fill = ElectronDesktopTheme.Radiant,
                        Stroke = ElectronDesktopTheme.Overlay, StrokeThickness = 1,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, -2, -1)
                    });
                StackPanel stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(3, 5, 3, 5) };
                stack.Children.Add(avatarFrame);
                TextBlock text = PartyText(name, 11, ElectronDesktopTheme.Ink);
                text.TextWrapping = TextWrapping.NoWrap;
                text.TextTrimming = TextTrimming.CharacterEllipsis;
                text.TextAlignment = TextAlignment.Center;
                text.Margin = new Thickness(0, 4, 0, 0);
                // With a blank name the label starts as the id and is passed to BindName with that
                // id.
                if (string.IsNullOrWhiteSpace(member.Name)) BindName(text, member.Id, "");
                stack.Children.Add(text);
                contents.Children.Add(stack);
                // The leader and online suffixes are added after the visible label is built, so
                // they reach only the tooltip and automation name.
                if (leader) name += " · " + L.T("队长");
                if (view != null && view.Id.Length > 0) name += " · " + L.T(member.Online ? "在线" : "离线");
            }
            contents.MinHeight = 62;
            FrameworkElement value;
            // Only empty seats and selectable members become buttons; the rest are returned as
            // plain content.
            if (empty || canRequest)
            {
                // Empty seats are keyed by slot and members by id, so focus restoration follows a
                // member even if their slot changes.
                string automationId = empty ? "party-empty-" + index : "party-seat-" + member.Id;
                Button button = RememberPartyControl(
                    automationId,
                    PartyButton(name, delegate
                    {
                        if (empty) ShowPartyFriends(true);
                        else
                        {
                            // Clicking the selected member again clears the selection; the refresh
                            // then rebuilds because selection is part of the signature.
                            partySelection = partySelection == member.Id ? null : member.Id;
                            UpdatePartyPresentation();
                        }
                        return Task.FromResult(false);
                    }, false));
                button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
                button.VerticalContentAlignment = VerticalAlignment.Stretch;
                button.Padding = new Thickness(0);
                button.Content = contents;
                button.Background = System.Windows.Media.Brushes.Transparent;
                bool selected = !empty && member.Id == partySelection;
                // One paint routine serves hover, enabled changes and the initial state; a
                // selected seat stays highlighted regardless of hover.
                Action paint = delegate
                {
                    bool active = selected || (button.IsEnabled && button.IsMouseOver);
                    edge.Stroke = active ? ElectronDesktopTheme.Gold : ElectronDesktopTheme.Line;
                    edge.Fill = ModernControls.Brush(active ? "#12FFFFFF" : "#08FFFFFF");
                    contents.Opacity = empty && !button.IsEnabled ? 0.55 : 1;
                };
                button.MouseEnter += delegate { paint(); };
                button.MouseLeave += delegate { paint(); };
                button.IsEnabledChanged += delegate { paint(); };
                paint();
                if (empty)
                    partyUpdates.Add(delegate
                    {
                        // Empty seats are disabled once the surface or session closes, and their
                        // accessible name switches to the matching hint while matching is busy.
                        button.IsEnabled = !stopped && !session.IsClosed;
                        string seatName = session.PartyMatchingBusy ? L.T(PartyMatchingHint) : L.T(button.IsEnabled ? "邀请好友" : "空位");
                        AutomationProperties.SetName(button, seatName);
                        button.ToolTip = seatName;
                    });
                value = button;
            }
            else value = contents;
            value.ToolTip = name;
            // Inner gaps only: the first seat has no left margin and the last no right margin.
            value.Margin = new Thickness(index == 0 ? 0 : 2, 0, index == 4 ? 0 : 2, 0);
            AutomationProperties.SetName(value, name);
            return value;
        }

        /// <summary>
        /// Adds a route button to the team's home zone; the captured destination is set by the
        /// refresh delegate and the click does nothing while it is empty.
        /// </summary>
        void PartyHomeZone(Panel panel)
        {
            string destination = null;
            Button go = PartyButton("", () => string.IsNullOrEmpty(destination) ? Task.FromResult(false) : Act(() => session.ChangeZoneAsync(destination), true, false), false);
            partyMessage = PartyText("", 12, ElectronDesktopTheme.Gold);
            go.HorizontalAlignment = HorizontalAlignment.Left;
            StackPanel homeContent = new StackPanel { Orientation = Orientation.Horizontal };
            Path homeIcon = ReplicaPath("M9,1 A8,8 0 1 0 9.1,1 M1,9 L17,9 M9,1 C3,6 3,12 9,17 C15,12 15,6 9,1", 15, 15, ElectronDesktopTheme.Gold);
            homeIcon.Margin = new Thickness(0, 0, 6, 0);
            homeContent.Children.Add(homeIcon);
            homeContent.Children.Add(partyMessage);
            go.Content = homeContent;
            panel.Children.Add(go);
            partyUpdates.Add(delegate
            {
                FixedLobbyData data = session.Snapshot.Remote;
                // A route exists only for a team whose current zone differs from the home zone,
                // and only if the home zone appears in the zone list.
                FixedLobbyZone route = session.HasTeam && data.Zone != session.PartyHomeZoneId
                    ? data.Zones.FirstOrDefault(z => z.Id == session.PartyHomeZoneId) : null;
                destination = route == null ? null : route.Id;
                go.Visibility = partyMessage.Visibility = route == null ? Visibility.Collapsed : Visibility.Visible;
                if (route == null) return;
                partyMessage.Text = L.T("前往队伍区服") + " · " + L.T(route.Name);
                AutomationProperties.SetName(go, partyMessage.Text);
                go.ToolTip = L.F("请切换到{0}后整队入房。", L.T(route.Name));
                // Disabled while writing is not allowed, connecting, sending, in an active match
                // or already changing zone.
                go.IsEnabled = session.CanWrite && !connecting && !partySending && !session.ActiveMatch && !session.ChangingZone;
            });
        }

        /// <summary>
        /// Seconds remaining are rounded up and clamped at zero: 12.3 seconds left shows 13, and a
        /// past expiry shows 0.
        /// </summary>
        string PartyInviteCountdown(FixedPartyOffer offer)
        {
            return FixedLobbyCopy.F("TEXT_MATCH_PARTY_INVITE_WAIT", Math.Max(0, Math.Ceiling((offer.ExpiresUtc - session.PartyNowUtc).TotalSeconds)));
        }

        /// <summary>
        /// Builds one inbox row for either the received invitation or a join application; the flag
        /// selects the commands and the countdown subtitle.
        /// </summary>
        void PartyOfferRow(Panel panel, FixedPartyOffer offer, FixedParty view, bool invite)
        {
            StackPanel row = new StackPanel { Margin = new Thickness(0, 9, 0, 9) };
            DockPanel header = new DockPanel();
            FrameworkElement avatar = PartyAvatar(offer.PlayerId, offer.Name, 32);
            avatar.Margin = new Thickness(0, 0, 9, 0);
            header.Children.Add(avatar);
            StackPanel details = new StackPanel();
            TextBlock name = PartyText(string.IsNullOrWhiteSpace(offer.Name) ? offer.PlayerId : offer.Name, 13, ElectronDesktopTheme.Ink);
            if (string.IsNullOrWhiteSpace(offer.Name)) BindName(name, offer.PlayerId, "");
            name.FontWeight = FontWeights.SemiBold;
            details.Children.Add(name);
            TextBlock subtitle = PartyText(L.T("入队申请"), 12, ElectronDesktopTheme.Muted);
            // Applications keep the fixed subtitle, while the invitation's subtitle is replaced by
            // the countdown on every refresh.
            if (invite) partyUpdates.Add(delegate { subtitle.Text = PartyInviteCountdown(offer); });
            details.Children.Add(subtitle);
            header.Children.Add(details);
            row.Children.Add(header);
            WrapPanel actions = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
            Action<string, string, bool> add = (label, command, primary) =>
            {
                // Invitation commands carry no target player; application commands target the
                // applicant.
                string targetId = invite ? null : offer.PlayerId;
                // Ids combine command and offer id, so each row's buttons stay distinct for focus
                // restoration.
                Button button = RememberPartyControl("party-" + command + "-" + offer.Id,
                    PartyButton(label, () => RunPartyAction(command, targetId, offer.Id, null), primary));
                if (command == "block") button.ToolTip = L.F("{0} 分钟内不再接收此人的邀请。", view.InviteBlockMinutes);
                // Enabled state is rechecked every refresh against write access and the session's
                // rule for this command and offer.
                partyUpdates.Add(delegate { button.IsEnabled = CanWriteParty && session.CanPartyAction(command, targetId, offer.Id); });
                actions.Children.Add(button);
            };
            // Accept is styled primary only for an invitation; approve for an application is not.
            add("同意", invite ? "accept" : "approve", invite);
            add("拒绝", invite ? "decline" : "reject", false);
            // Blocking is offered only on invitations and only when the party reports a positive
            // block duration.
            if (invite && view.InviteBlockMinutes > 0) add("屏蔽邀请", "block", false);
            row.Children.Add(actions);
            panel.Children.Add(row);
        }

        /// <summary>
        /// Management actions go through ConfirmPartyAction instead of running at once; no offer id
        /// is passed to the enabled check.
        /// </summary>
        Button PartyManagementButton(string caption, string action, FixedPartyMember member = null)
        {
            string target = member == null ? null : member.Id;
            Button button = RememberPartyControl(
                "party-" + action,
                PartyButton(caption, delegate
            {
                ConfirmPartyAction(caption, action, member);
                return Task.FromResult(false);
            }, false));
            partyUpdates.Add(delegate { button.IsEnabled = CanWriteParty && session.CanPartyAction(action, target, null); });
            return button;
        }

        /// <summary>
        /// Shown only for the leader's current selection, offering leadership transfer and removal
        /// for that member.
        /// </summary>
        void PartySelectedMember(Panel panel, FixedPartyMember member)
        {
            WrapPanel actions = new WrapPanel();
            actions.Children.Add(PartyManagementButton("移交队长", "transfer", member));
            actions.Children.Add(PartyManagementButton("移出队伍", "kick", member));
            WrapPanel wrapped = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
            TextBlock selected = PartyTitle(string.IsNullOrWhiteSpace(member.Name) ? member.Id : member.Name);
            // Width is capped so a long name wraps the action buttons to the next line rather than
            // stretching the box.
            selected.MaxWidth = 190;
            selected.Margin = new Thickness(0, 4, 12, 4);
            wrapped.Children.Add(selected);
            wrapped.Children.Add(actions);
            Border box = new Border
            {
                Child = wrapped, Background = ModernControls.Brush("#07FFFFFF"),
                BorderBrush = ElectronDesktopTheme.Line, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6), Margin = new Thickness(0, 9, 0, 0), Padding = new Thickness(9)
            };
            panel.Children.Add(box);
        }
    }
}

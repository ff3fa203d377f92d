/*
 * Builds and refreshes two parts of the desktop lobby: the dropdown menus on the room card, and
 * the lower dock that holds the bulletin, the five-seat party panel and the community column. A
 * card menu opens only when its field is offered and the room's rules can be changed. Each option
 * click saves through SaveCardField, using the room id captured when the menu opened.
 * BuildDesktopLowerDock must run before UpdateDesktopPartyDock does anything, because the update
 * returns early until desktopLower and desktopDockTitle exist. Click handlers recheck the shared
 * stopped and session.IsClosed state before acting.
 */
namespace SelreRa
{
    using System;


    using System.Linq;

    using System.Threading.Tasks;

    using System.Windows;

    using System.Windows.Automation;

    using System.Windows.Controls;

    using Button = System.Windows.Controls.Button;

    using MenuItem = System.Windows.Controls.MenuItem;

    using Border = System.Windows.Controls.Border;

    using UserControl = System.Windows.Controls.UserControl;

    using VerticalAlignment = System.Windows.VerticalAlignment;

    using DockPanel = System.Windows.Controls.DockPanel;

    using Dock = System.Windows.Controls.Dock;

	
    public sealed partial class FixedLobbySurface : UserControl, IDisposable {
	        /// <summary>
	        /// Finds the map choice whose Id equals room.MapChoiceId. When none matches, including
	        /// when MapChoices is empty, it shows an em dash instead of a localized name.
	        /// </summary>
	        string CardMapLabel(FixedLobbyRoom room) => room.MapChoices.FirstOrDefault(item => item.Id == room.MapChoiceId) is FixedMapChoice choice ? L.T(choice.Name) : "—";
        #region Desktop room card dropdowns and server list
        /// <summary>
        /// Picks the hint text for a card field. serverId uses the legacy tip when TargetServerId
        /// is null or empty. startMode gives an empty string when the room reports no mode.
        /// visibility only separates PRIVATE from every other value. Any other key yields an empty
        /// string.
        /// </summary>
        string CardFieldHint(FixedLobbyRoom room, string key) {
            if(key=="serverId") return FixedLobbyCopy.T(string.IsNullOrEmpty(room.TargetServerId)?"TEXT_HTTP_REGION_TIP_LEGACY":"TEXT_HTTP_REGION_TIP");
            if(key=="startMode") return string.IsNullOrEmpty(room.StartMode)?"":FixedLobbyCopy.T(room.StartMode=="FULL"?"TEXT_HTTP_START_FULL_TIP":"TEXT_HTTP_START_CONNECTED_TIP");
            // PartyShuffle wins, so Shuffle is ignored while it is set. Any Shuffle value other
            // than FORCE, including null, gets the NONE tip.
            if(key=="shuffle") return FixedLobbyCopy.T(room.PartyShuffle?"TEXT_HTTP_SHUFFLE_PARTY_TIP":(room.Shuffle=="FORCE"?"TEXT_HTTP_SHUFFLE_FORCE_TIP":"TEXT_HTTP_SHUFFLE_NONE_TIP"));
            return key=="visibility"?L.T(room.Visibility=="PRIVATE"?"密码须为4位数字。":"公开房间"):"";
        }
        /// <summary>
        /// Decides whether a field has a menu at all. Shuffle is hidden while party shuffle is on,
        /// and startMode needs a reported mode. The map needs at least one choice. serverId needs
        /// server support or at least one selectable region. visibility is always offered, and
        /// unknown keys never are.
        /// </summary>
        bool CardFieldOffered(FixedLobbyRoom room, string key)
            => key == "shuffle" ? !room.PartyShuffle : key == "startMode" ? !string.IsNullOrEmpty(room.StartMode)
                : key == "mapChoiceId" ? room.MapChoices.Length > 0
                : key == "serverId" ? session.ServersSupported || session.Regions.Any(item => item.Selectable)
                : key == "visibility";
        /// <summary>
        /// The null check must stay first, because CardFieldOffered dereferences the room. The rule
        /// check runs only for offered fields.
        /// </summary>
        bool CanEditCardField(FixedLobbyRoom room, string key) => room != null && CardFieldOffered(room, key) && CanChangeDesktopRule(room);
        /// <summary>
        /// Nothing opens when the anchor is null or the field is not editable, so only the five
        /// known keys can reach the menu building below.
        /// </summary>
        void OpenDesktopCardMenu(FixedLobbyRoom room, Button anchor, string key) {
            if(anchor == null || !CanEditCardField(room, key)) return;
            var menu = OpenCardMenu(anchor, System.Windows.Controls.Primitives.PlacementMode.Bottom);
            // The menu is at least 180 wide, or as wide as the anchor button if that is larger.
            menu.MinWidth = Math.Max(180, anchor.ActualWidth);
            // The id is read once so every click saves to the room shown when the menu opened.
            string id = room.Summary.Id;
            // An item is checked when the room's current value equals its value, with a null
            // option value compared as the empty string. A null current value therefore matches no
            // item, while an empty one checks the automatic entry.
            Action<string, string, bool, Func<Task>> add = (label, value, enabled, action) => {
                var item = new MenuItem { Header = L.T(label), IsEnabled = enabled, IsChecked = object.Equals(CardSelectedValue(room, key), value ?? "") };
                // Recheck at click time, since the popup can outlive the session or the control.
                item.Click += async delegate { if(!stopped && !session.IsClosed) await action(); };
                menu.Items.Add(item);
            };
            // The automatic entry always comes first and saves an empty id. With server support
            // the menu lists servers with their ping and disables those whose Status is OFFLINE.
            // Otherwise it lists regions and disables unselectable ones.
            if(key == "serverId" && session.ServersSupported) {
                add(FixedLobbyCopy.T("TEXT_HTTP_SERVER_AUTO"), "", true, delegate { return SaveCardField(id, "serverId", ""); });
                // serverId is copied into a local so each delegate saves the id of its own row.
                foreach(var server in session.Servers) { string serverId = server.Id; add(server.Name + " · " + ServerPing(server), serverId, server.Status != "OFFLINE", delegate { return SaveCardField(id, "serverId", serverId); }); }
            } else if(key == "serverId") {
                add(L.T("自动地区"), "", true, delegate { return SaveCardField(id, "serverId", ""); });
                foreach(var region in session.Regions) { string region_id = region.Id; add(region.Name, region_id, region.Selectable, delegate { return SaveCardField(id, "serverId", region_id); }); }
            } else {
                // Only startMode, shuffle, mapChoiceId and visibility can reach this branch, so
                // the last alternative is the PUBLIC/PRIVATE pair used for visibility. Map options
                // follow the order of room.MapChoices.
                var options = key == "startMode" ? new[] { RoomOption("CONNECTED", FixedLobbyCopy.T("TEXT_HTTP_START_CONNECTED")), RoomOption("FULL", FixedLobbyCopy.T("TEXT_HTTP_START_FULL")) }
                    : key == "shuffle" ? new[] { RoomOption("NONE", FixedLobbyCopy.T("TEXT_HTTP_SHUFFLE_NONE")), RoomOption("FORCE", FixedLobbyCopy.T("TEXT_HTTP_SHUFFLE_FORCE")) }
                    : key == "mapChoiceId" ? room.MapChoices.Select(item => RoomOption(item.Id, L.T(item.Name)))
                    : new[] { RoomOption("PUBLIC", L.T("公开房间")), RoomOption("PRIVATE", L.T("私密房间")) };
                // value is copied per option, while key stays the field name that SaveCardField
                // receives.
                foreach(var option in options) { string value = option.Key; add(option.Value, value, true, delegate { return SaveCardField(id, key, value); }); }
                // The password entry appears only for a room that is already private, after a
                // separator.
                if(key == "visibility" && room.Visibility == "PRIVATE") {
                    menu.Items.Add(new Separator());
                    var password = new MenuItem { Header = L.T("新房间密码") };
                    password.Click += async delegate {
                        // A null result from TextInput is taken as a cancel and nothing is saved.
                        // Any other string, including an empty one, is sent as the password field.
                        var input = TextInput(L.T("修改密码"), L.T("留空则保留原密码"));
                        if(input != null) await SaveCardField(id, "password", input);
                    };
                    menu.Items.Add(password);
                }
            }
            menu.IsOpen = true;
        }
        /// <summary>
        /// Returns the value a menu item is compared against. Every key other than the four named
        /// here is read as serverId: it uses ServerId or RegionId according to
        /// session.ServersSupported, matching which menu variant OpenDesktopCardMenu builds.
        /// </summary>
        string CardSelectedValue(FixedLobbyRoom room, string key) => key == "startMode" ? room.StartMode : key == "shuffle" ? room.Shuffle
            : key == "mapChoiceId" ? room.MapChoiceId : key == "visibility" ? room.Visibility : session.ServersSupported ? room.ServerId : room.RegionId;
        #endregion
        /// <summary>
        /// The lower dock is a fixed 264-high grid whose star columns split 0.24, 0.34 and 0.42 for
        /// bulletin, party and community. It is docked to the bottom of lobbyRoot.
        /// </summary>
        void BuildDesktopLowerDock() {
            desktopLower = new Grid { Margin = new Thickness(0, 12, 0, 10), Height = 264 };
            desktopLower.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.24, GridUnitType.Star) });
            desktopLower.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.34, GridUnitType.Star) });
            desktopLower.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.42, GridUnitType.Star) });
            // BuildDesktopBulletin has to create desktopBulletinDock before its margin is set. It
            // stays in column 0 because no column is assigned.
            BuildDesktopBulletin();
            desktopBulletinDock.Margin = new Thickness(0, 0, 12, 0);
            desktopLower.Children.Add(desktopBulletinDock);
            desktopPartyDock.Style = ElectronDesktopTheme.Style("LobbyDockSurface");
            desktopPartyDock.Margin = new Thickness(0, 0, 12, 0);
            AutomationProperties.SetAutomationId(desktopPartyDock, "LobbyPartyDock");
            Grid.SetColumn(desktopPartyDock, 1);
            desktopLower.Children.Add(desktopPartyDock);
            // The party dock is styled and placed first; BuildDesktopDockParty then sets its
            // Child.
            BuildDesktopDockParty();
            BuildDesktopCommunity(); Grid.SetColumn(desktopCommunity, 2); desktopLower.Children.Add(desktopCommunity); desktopCommunity.Visibility = Visibility.Visible;
            DockPanel.SetDock(desktopLower, Dock.Bottom);
            lobbyRoot.Children.Add(desktopLower);
            // The first refresh comes last, because its guard depends on desktopLower and on
            // desktopDockTitle, which is created inside BuildDesktopDockParty.
            UpdateDesktopPartyDock();
        }
        /// <summary>
        /// Returns an already completed task so it fits DesktopButton's Func&lt;Task&gt; callback
        /// and ActivateDesktopDockSeat's return value.
        /// </summary>
        Task OpenDesktopPartyFriends() {
            if(stopped || session.IsClosed) return Task.FromResult(false);
            ShowPartyFriends(true);
            BeginPartyAuthorization();
            return Task.FromResult(false);
        }
        /// <summary>
        /// Three rows: a header, the seat row that fills the middle, and a footer for status and
        /// offer buttons. In the header, the right-docked buttons are added before the title, so
        /// tools ends up rightmost, invite sits to its left, and the title fills the rest.
        /// </summary>
        void BuildDesktopDockParty() {
            var root = new Grid();
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition());
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var header = new DockPanel { MinHeight = 32, Margin = new Thickness(0, 0, 0, 10) };
            // The lambda reads desktopDockTools only when clicked, after the assignment has
            // finished. Its text label is replaced by a chevron glyph on the next line.
            desktopDockTools = DesktopButton(L.T("队伍管理"), () => { OpenDesktopPartyTools(desktopDockTools); return Task.FromResult(false); }, false);
            desktopDockTools.Content = LauncherGlyphs.Create("chevron", 14, ElectronDesktopTheme.Muted);
            desktopDockTools.Width = 26; desktopDockTools.MinHeight = 32; desktopDockTools.Padding = new Thickness(5); desktopDockTools.Margin = new Thickness(3, 0, 0, 0);
            AutomationProperties.SetAutomationId(desktopDockTools, "dock-party-tools");
            DockPanel.SetDock(desktopDockTools, Dock.Right); header.Children.Add(desktopDockTools);
            desktopDockInvite = DesktopButton(L.T("邀请"), OpenDesktopPartyFriends, true);
            desktopDockInvite.MinHeight = 32; desktopDockInvite.FontSize = 13; desktopDockInvite.Padding = new Thickness(10, 4, 10, 4); desktopDockInvite.Margin = new Thickness(4, 0, 0, 0);
            AutomationProperties.SetAutomationId(desktopDockInvite, "dock-party-invite");
            DockPanel.SetDock(desktopDockInvite, Dock.Right); header.Children.Add(desktopDockInvite);
            desktopDockTitle = RoomCaption("", 14, ElectronDesktopTheme.Ink, true);
            header.Children.Add(desktopDockTitle); Grid.SetRow(header, 0); root.Children.Add(header);
            var footer = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
            // The status text wraps, with 20-unit lines capped at 40, so at most two lines show.
            desktopDockStatus = RoomCaption("", 13, ElectronDesktopTheme.Muted, false); desktopDockStatus.TextWrapping = TextWrapping.Wrap; desktopDockStatus.LineHeight = 20; desktopDockStatus.MaxHeight = 40;
            footer.Children.Add(desktopDockStatus);
            desktopDockCommands = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
            footer.Children.Add(desktopDockCommands); desktopDockFooter = footer; Grid.SetRow(footer, 2); root.Children.Add(footer);
            var seats = new System.Windows.Controls.Primitives.UniformGrid { Columns = 5, Rows = 1, VerticalAlignment = VerticalAlignment.Center };
            // Exactly five seats are created, and they are added to desktopDockSeats in slot
            // order. UpdateDesktopPartyDock and ActivateDesktopDockSeat both index that list by
            // slot.
            for(int slot = 0; slot < 5; slot++) {
                // A C# for variable is shared across iterations. Without this copy every seat's
                // lambda would see slot as 5.
                int captured_slot = slot;
                var seat = new DesktopDockSeat(); var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                seat.Portrait = new Border { Width = 40, Height = 40, CornerRadius = new CornerRadius(7), Background = ElectronDesktopTheme.Navigation, BorderBrush = ElectronDesktopTheme.Line, BorderThickness = new Thickness(1), HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
                stack.Children.Add(seat.Portrait);
                seat.Name = RoomCaption("", 13, ElectronDesktopTheme.Ink, false); seat.Name.TextAlignment = TextAlignment.Center; seat.Name.Height = 20; seat.Name.Margin = new Thickness(0, 7, 0, 0); stack.Children.Add(seat.Name);
                seat.Role = RoomCaption("", 12, ElectronDesktopTheme.Muted, false); seat.Role.TextAlignment = TextAlignment.Center; seat.Role.Height = 18; stack.Children.Add(seat.Role);
                seat.Button = DesktopButton("", () => ActivateDesktopDockSeat(captured_slot), false);
                seat.Button.Style = ElectronDesktopTheme.Style("LobbyDockSeat"); seat.Button.Content = stack; seat.Button.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch;
                // The end seats get no outer margin, and inner sides get 3, leaving a gap of 6
                // between neighbouring seats.
                seat.Button.Margin = new Thickness(slot == 0 ? 0 : 3, 0, slot == 4 ? 0 : 3, 0);
                seats.Children.Add(seat.Button); desktopDockSeats.Add(seat);
            }
            Grid.SetRow(seats, 1); root.Children.Add(seats);
            desktopPartyDock.Child = root;
        }
        /// <summary>
        /// Maps a clicked slot to a member. With no party or an empty member list, slot 0 stands
        /// for yourself. Any slot past the member count, for example slot 3 with two members, is
        /// empty and opens the invite flow. Your own seat opens the party social tab. A leader gets
        /// a member menu anchored on the seat, and anyone else opens the member's profile.
        /// </summary>
        Task ActivateDesktopDockSeat(int slot) {
            if(stopped || session.IsClosed) return Task.FromResult(false);
            var party = session.Party; FixedPartyMember member = party != null && slot < party.Members.Length ? party.Members[slot] : slot == 0 && (party == null || party.Members.Length == 0) ? new FixedPartyMember { Id = PartySelf } : null;
            if(member == null) return OpenDesktopPartyFriends();
            if(member.Id == PartySelf) { OpenShellParty(); SelectSocialTab(false); return Task.FromResult(false); }
            if(session.PartyLeader) { OpenDesktopPartyMember(desktopDockSeats[slot].Button, member.Id); return Task.FromResult(false); }
            return OpenProfile(member.Id);
        }
        /// <summary>
        /// The tools popup opens above the anchor. Its first entry always opens the party tab and
        /// also focuses the inbox when there are incoming requests.
        /// </summary>
        void OpenDesktopPartyTools(Button anchor) {
            var menu = OpenCardMenu(anchor, System.Windows.Controls.Primitives.PlacementMode.Top);
            var apply = new MenuItem { Header = L.T("组队邀请与申请") }; apply.Click += delegate { OpenShellParty(); SelectSocialTab(false); if(HasPartyIncoming) FocusPartyInbox(); }; menu.Items.Add(apply);
            // The nested array flattens to one list: leaders get leave and disband, others only
            // leave. There are no entries without a team.
            if(session.HasTeam) foreach(var item in new[] { session.PartyLeader ? new[] { "leave", "disband" } : new[] { "leave" } }.SelectMany(x => x)) {
                // The enabled state is computed when the menu opens. The click checks again, since
                // party state can change while the menu is showing.
                string command = item, label = item == "leave" ? "退出队伍" : "解散队伍"; var entry = new MenuItem { Header = L.T(label), IsEnabled = CanWriteParty && session.CanPartyAction(command) };
                entry.Click += delegate { if(CanWriteParty && session.CanPartyAction(command)) ConfirmPartyAction(label, command, null); };
                menu.Items.Add(entry);
            }
            menu.IsOpen = true;
        }
        #region Desktop party dock
        void UpdateDesktopPartyDock() {
            if(desktopLower == null || stopped || desktopDockTitle == null) return;
            var party = session.Party;
            var members = (party == null || party.Members.Length == 0
                ? new[] { new FixedPartyMember { Id = PartySelf, Name = session.Account.PersonaName, Online = party != null } }
                : party.Members).ToArray();
            // For example, three members give the count "3 / 5" after the title text.
            desktopDockTitle.Text = L.T("我的队伍") + "  " + members.Length + " / 5";
            desktopDockTitle.ToolTip = desktopDockTitle.Text;
            desktopDockInvite.Content = L.T("邀请");
            desktopDockInvite.ToolTip = L.T("邀请好友");
            AutomationProperties.SetName(desktopDockInvite, L.T("邀请好友"));
            desktopDockInvite.IsEnabled = !session.IsClosed;
            desktopDockTools.ToolTip = L.T("队伍管理");
            AutomationProperties.SetName(desktopDockTools, L.T("队伍管理"));
            for(int slot = 0; slot < desktopDockSeats.Count; slot++) {
                var seat = desktopDockSeats[slot];
                var member = slot < members.Length ? members[slot] : null;
                bool leader = member != null && party != null && member.Id == party.LeaderId;
                // A blank name falls back to the member id.
                string display = member == null ? L.T("空位") : string.IsNullOrWhiteSpace(member.Name) ? member.Id : member.Name;
                // AvatarKey caches id and name, so the portrait is rebuilt only when the occupant
                // of this slot changes. Empty seats share the key "empty" and draw a plus-shaped
                // path.
                string avatar = member == null ? "empty" : member.Id + "|" + member.Name;
                if(seat.AvatarKey != avatar) {
                    seat.AvatarKey = avatar;
                    seat.Portrait.Child = member == null
                        ? ReplicaPath("M2,9 L16,9 M9,2 L9,16", 18, 18, ElectronDesktopTheme.Muted)
                        : PartyAvatar(member.Id, display, 38);
                }
                seat.Portrait.BorderBrush = leader ? ElectronDesktopTheme.Gold : ElectronDesktopTheme.Line;
                // Offline members are dimmed to 0.6, and empty seats stay fully opaque.
                seat.Portrait.Opacity = member == null || member.Online ? 1 : 0.6;
                seat.Name.Text = display;
                // Role text priority is leader first, then yourself, then online or offline. Empty
                // seats get no role.
                seat.Role.Text = leader ? L.T("队长") : member == null ? "" : member.Id == PartySelf ? L.T("你") : member.Online ? L.T("在大厅") : L.T("离线");
                seat.Role.Foreground = leader ? ElectronDesktopTheme.Gold : ElectronDesktopTheme.Muted;
                seat.Button.IsEnabled = !session.IsClosed;
                seat.Button.ToolTip = member == null ? L.T("邀请好友") : display;
                AutomationProperties.SetName(seat.Button, member == null ? L.T("邀请好友") : display);
                // Occupied seats are identified by member id and empty ones by slot index.
                AutomationProperties.SetAutomationId(seat.Button, member == null ? "dock-party-empty-" + slot : "dock-party-member-" + member.Id);
            }
            // An unexpired invitation to you takes precedence. Otherwise a leader sees the first
            // application that has not expired. Non-leaders and party-less states get no offer.
            DateTime now = session.PartyNowUtc;
            bool inbound = party != null && party.Invitation != null && party.Invitation.ExpiresUtc > now;
            FixedPartyOffer offer = inbound ? party.Invitation : party == null || !session.PartyLeader ? null : party.Applications.FirstOrDefault(item => item.ExpiresUtc > now);
            // The signature combines language, direction, offer and player, and block minutes.
            // Buttons are rebuilt only when it changes, so countdown refreshes keep the existing
            // buttons and their state.
            string commandSignature = L.Current + "|" + inbound + "|" + (offer == null ? "" : offer.Id + ":" + offer.PlayerId) + "|" + (party == null ? 0 : party.InviteBlockMinutes);
            if(commandSignature != desktopDockSignature) {
                desktopDockSignature = commandSignature;
                desktopDockUpdates.Clear();
                desktopDockCommands.Children.Clear();
                if(offer != null) {
                    // player is null for an invitation to you, and is the applicant's id for an
                    // application.
                    string player = inbound ? null : offer.PlayerId;
                    // An inbound invitation offers accept and decline, plus block only when
                    // InviteBlockMinutes is above zero. An application offers approve and reject.
                    foreach(var item in inbound && party.InviteBlockMinutes > 0 ? new[] { "accept", "decline", "block" } : inbound ? new[] { "accept", "decline" } : new[] { "approve", "reject" }) {
                        string command = item, label = item == "accept" || item == "approve" ? "同意" : item == "block" ? "屏蔽" : "拒绝";
                        var button = DesktopButton(L.T(label), () => RunPartyAction(command, player, offer.Id), command == "accept" || command == "approve"); button.MinHeight = 32; button.FontSize = 13; button.Padding = new Thickness(8, 4, 8, 4); button.Margin = new Thickness(0, 0, 6, 0); AutomationProperties.SetAutomationId(button, "dock-party-" + command);
                        if(command == "block") button.ToolTip = L.F("{0} 分钟内不再接收此人的邀请。", party.InviteBlockMinutes);
                        desktopDockCommands.Children.Add(button);
                        // The enable check is stored instead of run once, so every refresh
                        // re-evaluates it against the current session without recreating the
                        // button.
                        desktopDockUpdates.Add(() => button.IsEnabled = CanWriteParty && session.CanPartyAction(command, player, offer.Id));
                    }
                }
            }
            // Visibility is set on every refresh, even when the signature did not change.
            desktopDockCommands.Visibility = offer == null ? Visibility.Collapsed : Visibility.Visible;
            foreach(var update in desktopDockUpdates) update();
            // Non-null feedback from partyFeedbackKey replaces all the computed status text below.
            string feedback = FixedLobbyCopy.PartyFeedback(partyFeedbackKey);
            // The fallback order is the offer countdown, the matching hint, the connecting text
            // when there is no party, then the full-team notice at five or more members; otherwise
            // the text is empty. The countdown rounds remaining seconds up and clamps at zero, so
            // 12.2 seconds left shows 13.
            desktopDockStatus.Text = feedback ?? (offer != null
                ? (inbound ? L.F("{0} 邀请你加入队伍", string.IsNullOrWhiteSpace(offer.Name) ? offer.PlayerId : offer.Name) : L.T("入队申请") + " · " + (string.IsNullOrWhiteSpace(offer.Name) ? offer.PlayerId : offer.Name)) + " · " + Math.Max(0, (int)Math.Ceiling((offer.ExpiresUtc - now).TotalSeconds)) + " " + L.T("秒")
                : session.PartyMatchingBusy ? L.T(PartyMatchingHint) : party == null ? (session.VerifyingPartySteam ? L.T("正在连接队伍…") : L.T(session.PartyVerificationStatus ?? "正在连接队伍…")) : members.Length >= 5 ? L.T("队伍已满。") : "");
            desktopDockStatus.Visibility = string.IsNullOrEmpty(desktopDockStatus.Text) ? Visibility.Collapsed : Visibility.Visible;
            // The whole footer collapses only when there is no offer and no status text.
            desktopDockFooter.Visibility = offer == null && string.IsNullOrEmpty(desktopDockStatus.Text) ? Visibility.Collapsed : Visibility.Visible;
            desktopDockStatus.ToolTip = desktopDockStatus.Text;
            // The Dire brush applies only to feedback while partyError is set. Offers use Gold and
            // everything else is Muted.
            desktopDockStatus.Foreground = feedback != null && partyError ? ElectronDesktopTheme.Dire : offer != null ? ElectronDesktopTheme.Gold : ElectronDesktopTheme.Muted;
            // The bulletin is refreshed on every dock update as well.
            UpdateDesktopBulletin();
        }
        #endregion
    }
}

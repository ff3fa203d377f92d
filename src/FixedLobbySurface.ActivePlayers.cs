/*
 * Builds the lobby's active-player list and the dialogs and popups it leads to, as part of the
 * partial FixedLobbySurface control. ShowModal hosts any content in the shared modal overlay and
 * moves focus to its buttons once input is processed. ShowActiveList reuses it to show the list
 * that UpdateActiveList fills with ActiveEntry items, which ActiveContent turns into header,
 * heading or player rows. Player rows lead to profiles, identifier popups and the player's room on
 * the room board (OpenDesktopActiveRoom). Join and RoomJoinHint choose block or hint text from the
 * same session checks, and ServerPing formats latency from either UDP probes or the server's last
 * ping.
 */
using HandyControl.Controls;
using QRCoder;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Authentication;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Forms.Integration;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
namespace SelreRa {
 public sealed partial class FixedLobbySurface : UserControl, IDisposable {
  /// <summary>
  /// Only one modal exists at a time: the shared border's child is replaced, overlayKind is cleared
  /// and modalValid is overwritten. Without confirm it becomes a message with a single close
  /// button, and the Tag records which kind was shown. canConfirm is read once when the dialog
  /// opens, so the confirm button keeps that enabled state afterwards.
  /// </summary>
  void ShowModal(string title,UIElement content,Func<Task> confirm,Func<bool> canConfirm=null,Func<bool> validContext=null) {
   CaptureDesktopModalFocus();
   overlayKind=null;
   modal.Tag=confirm==null?"desktop-message":"desktop-confirm";
   modalValid=validContext;
   var actions=new System.Windows.Controls.WrapPanel{HorizontalAlignment=HorizontalAlignment.Right};
   // The cancel callback closes the modal and returns an already-completed task, so there is
   // nothing to await.
   var cancel=Button(confirm==null?"关闭":"取消",() => {CloseDesktopModal();return Task.FromResult(false);},false);
   DesktopOverlay.ActionButton(cancel,false,false);
   actions.Children.Add(cancel);
   if(confirm!=null) {
    TextChangedEventHandler changed=null;
    KeyEventHandler keyDown=null;
    var accept=Button("确认",confirm,true);
    DesktopOverlay.ActionButton(accept,true,false);
    accept.Margin=new Thickness(8,0,0,0);
    // A null canConfirm leaves the button enabled.
    accept.IsEnabled=canConfirm==null||canConfirm();
    actions.Children.Add(accept);
    if(content is System.Windows.Controls.TextBox inputBox) {
     inputBox.TextChanged+=changed;
     inputBox.KeyDown+=keyDown;
    }
   }
   var frame=DesktopOverlay.Dialog(title,content,actions,480);
   frame.Margin=new Thickness(24);
   DesktopOverlay.Fit(frame,modal,24);
   modal.Child=frame;
   modal.Visibility=Visibility.Visible;
   // Deferred to Input priority so the frame is in the tree before focus moves. The visibility and
   // validity checks run again because the modal may have been closed, or its context invalidated,
   // between showing and this callback; an invalid context closes the dialog instead of focusing
   // it.
   Dispatcher.BeginInvoke(DispatcherPriority.Input,new Action(() => {
    if(modal.Visibility!=Visibility.Visible) return;
    if(modalValid!=null&&!modalValid()) {
     CloseDesktopModal();
     return;
    }
    // Prefers the confirm button, then the close button, then the frame itself, so keyboard focus
    // is directed into the dialog.
    UIElement target=frame.FindName("DialogConfirm") as UIElement??frame.FindName("DialogClose") as UIElement;
    if(target!=null) {
     target.Focus();
    } else {
     frame.Focus();
    }
   }));
  }
  void ShowKick(FixedLobbyRoom room,FixedRoomMember member) {
   ShowReplicaKick(room,member);
  }
   /// <summary>
   /// Builds a plain list 420 high and fills it before the modal opens, so the dialog appears
   /// already populated.
   /// </summary>
   void ShowActiveList() {
    activeList = new System.Windows.Controls.ListBox { Height = 420, Foreground = Foreground };
    activeSignature = null;
    ConfigureReplicaActiveList(activeList);
    UpdateActiveList();
    ShowModal(L.T("活跃玩家"), activeList, null);
   }
   /// <summary>
   /// Fills the inline list and any open modal list with the same entries, but only when the
   /// signature changes, so repeated calls on unchanged data leave the bound items untouched. Does
   /// nothing while there is no snapshot.
   /// </summary>
   void UpdateActiveList() {
    if (session.Snapshot == null) return;
    // Maps each member id to the name from the first room that lists it, so a player seen in two
    // rooms keeps one name.
    var visibleNames = session.Snapshot.Remote.Rooms.SelectMany(r => r.Members).GroupBy(m => m.Id).ToDictionary(g => g.Key, g => g.First().Name);
    // Without a session active-player list, players are built from room members, one per id, with
    // state, room number and zone taken from the first room containing them; Playing is never set
    // on these, so they count as waiting.
    FixedActivePlayer[] active = session.ActivePlayers ?? session.Snapshot.Remote.Rooms.SelectMany(r => r.Members.Select(m => new FixedActivePlayer {
     Id = m.Id, State = r.State, RoomNumber = r.Number, Zone = r.Zone
    })).GroupBy(p => p.Id).Select(g => g.First()).ToArray();
    // Covers language, matching-busy state and each player's id, state, playing flag, room and
    // party size; names and zones are not part of it. Example: language X, not busy, one waiting
    // player 7 in READY_CHECK in room 3 with party size 1 gives "X|False|7:READY_CHECK:False:3:1".
    var signature = L.Current + "|" + session.PartyMatchingBusy + "|" + string.Join("|", active.Select(p => p.Id + ":" + p.State + ":" + p.Playing + ":" + p.RoomNumber + ":" + p.PartySize));
    if (signature == activeSignature) return;
    activeSignature = signature;
    var entries = new List<ActiveEntry> { new ActiveEntry { Owner = this, ColumnHeader = true } };
    // Waiting players come before playing ones. The playing section, heading included, is skipped
    // when players were built from rooms, since none of them can be playing.
    foreach (var playing in new[] { false, true }) {
     if (playing && session.ActivePlayers == null) continue;
     entries.Add(new ActiveEntry { Owner = this, Heading = FixedLobbyCopy.T(playing ? "TEXT_HTTP_ACTIVE_PLAYING" : "TEXT_HTTP_ACTIVE_WAITING") });
     foreach (var player in active.Where(p => p.Playing == playing)) {
      // Falls back to the raw id when no room lists the player.
      entries.Add(new ActiveEntry
      {
       Owner = this,
       Player = player,
       Name = visibleNames.TryGetValue(player.Id, out var visible) ? visible : player.Id
      });
     }
    }
    // With no players the list holds the column header and the section headings, then this
    // empty-state line.
    if (active.Length == 0) entries.Add(new ActiveEntry { Owner = this, Heading = L.T("暂无活跃玩家") });
    inlineActiveList.ItemsSource = entries;
    if (activeList != null) activeList.ItemsSource = entries;
   }
   /// <summary>
   /// Shared by the header and every player row so the columns line up. Player, status and zone
   /// split the free width 3 : 1.4 : 1.2. The action column is fixed at 236, dropping to 132
   /// whenever the row is narrower than 720. Header rows are 34 tall and player rows at least 64.
   /// </summary>
   static Grid ActivePlayerColumns(bool header = false) {
    var row = new Grid { Margin = new Thickness(8, 0, 8, 0), MinHeight = header ? 34 : 64 };
    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });
    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.4, GridUnitType.Star) });
    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.2, GridUnitType.Star) });
    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(236) });
    row.SizeChanged += (_, __) => row.ColumnDefinitions[3].Width = new GridLength(row.ActualWidth < 720 ? 132 : 236);
    return row;
   }
   /// <summary>
   /// Turns one ActiveEntry into its visual: the column header, a plain heading when no player is
   /// set, or a full player row.
   /// </summary>
   UIElement ActiveContent(ActiveEntry entry) {
    if (entry.ColumnHeader) {
     var headerRow = ActivePlayerColumns(true);
     foreach (var item in new[] {
      new[]{"玩家","0"},new[]{"状态","1"},new[]{"区服","2"},new[]{"操作","3"}
     }) {
      var title = RoomCaption(L.T(item[0]),13,ElectronDesktopTheme.Muted,false);
      title.Margin = new Thickness(0,0,12,0);
      // The column index is the second string of each pair, parsed with the invariant culture.
      Grid.SetColumn(title,int.Parse(item[1],CultureInfo.InvariantCulture));
      headerRow.Children.Add(title);
     }
     AutomationProperties.SetAutomationId(headerRow,"LobbyPlayersHeader");
     return headerRow;
    }
    if (entry.Player == null) {
     var heading = DesktopText(entry.Heading,13,ElectronDesktopTheme.Muted,true);
     heading.Margin=new Thickness(8,12,0,4);
     return heading;
    }
    var player = entry.Player;
    var row = ActivePlayerColumns();
    AutomationProperties.SetAutomationId(row, "LobbyPlayerRow-" + player.Id);
    var image = new Image { Width = 34, Height = 34, Stretch = Stretch.UniformToFill };
    var identity = new Grid { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 16, 0) };
    identity.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(44) });
    identity.ColumnDefinitions.Add(new ColumnDefinition());
    // The button's name label is replaced at once by the portrait. The name shows in the next
    // column, and a right click opens the player menu.
    var profile = DesktopButton(entry.Name, () => OpenProfile(player.Id), false);
    profile.Content = Portrait(image);
    profile.ContextMenu = PlayerMenu(player.Id);
    profile.Padding = new Thickness(0);
    profile.Margin = new Thickness(0,0,10,0);
    profile.HorizontalAlignment = HorizontalAlignment.Left;
    identity.Children.Add(profile);
    // Avatar and name load asynchronously and are applied only if the checks in BindAvatar and
    // BindName pass when the results arrive.
    BindAvatar(image, player.Id);
    var name = RoomText(entry.Name, 14, ElectronDesktopTheme.Ink, false);
    BindName(name, player.Id, "");
    name.VerticalAlignment = VerticalAlignment.Center;
    name.SetBinding(ToolTipProperty, new Binding { Source = name, Path = new PropertyPath(AutomationProperties.NameProperty) });
    Grid.SetColumn(name, 1);
    identity.Children.Add(name);
    row.Children.Add(identity);
      // Status precedence: playing players show in-game or preparing. Otherwise READY_CHECK, then
      // STARTING, then the room number when it is positive, else "in lobby". Example: a waiting
      // player in another state with room 12 shows the room text with 12.
      var status = player.Playing ? FixedLobbyCopy.T(player.State == "IN_GAME" ? "TEXT_HTTP_ACTIVE_IN_GAME" : "TEXT_HTTP_ACTIVE_PREPARING") : player.State == "READY_CHECK" ? L.T("准备确认") : player.State == "STARTING" ? L.T("正在开始") : player.RoomNumber > 0 ? L.F("房间 #{0}", player.RoomNumber) : L.T("在大厅");
      var statusText = RoomCaption(status,13,ElectronDesktopTheme.Muted,false);
      statusText.ToolTip=status;
      statusText.Margin = new Thickness(0,0,12,0);
      Grid.SetColumn(statusText,1);
      row.Children.Add(statusText);
      // The zone stays blank when there is no snapshot or the zone id is missing from the
      // snapshot's zone list.
      var zoneInfo = session.Snapshot == null ? null : session.Snapshot.Remote.Zones.FirstOrDefault(item => item.Id == player.Zone);
      var zone = RoomCaption(zoneInfo == null ? "" : L.T(zoneInfo.Name),13,ElectronDesktopTheme.Muted,false);
      zone.ToolTip=zone.Text;
      zone.Margin = new Thickness(0, 0, 12, 0);
      Grid.SetColumn(zone, 2);
      row.Children.Add(zone);
      // Two columns and two rows, so the buttons can sit side by side or stack.
      var actions = new Grid { VerticalAlignment = VerticalAlignment.Center };
      actions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.5, GridUnitType.Star) });
      actions.ColumnDefinitions.Add(new ColumnDefinition());
      actions.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
      actions.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
      System.Windows.Controls.Button room = null;
      // The view-room button appears only for waiting players who are in a room.
      if (!player.Playing && player.RoomNumber > 0)
      {
       room = DesktopButton(L.T("查看房间"),() => OpenDesktopActiveRoom(player),false);
       room.Style=ElectronDesktopTheme.Style("LobbyPlayerAction");
       room.ToolTip=L.T("查看房间");
       actions.Children.Add(room);
      }
      System.Windows.Controls.Button partyAction = CreateActivePartyButton(player,entry.Name);
      if (partyAction != null)
      {
       partyAction.Style=ElectronDesktopTheme.Style("LobbyPlayerAction");
       partyAction.ToolTip=L.T("组队");
       actions.Children.Add(partyAction);
      }
      // Below 720 wide the row grows to 80 and the buttons stack: the room button spans both
      // columns with a gap of 4 below it, and the party button moves to row 1 across both columns.
      // At 720 or wider they sit in columns 0 and 1 with a gap of 8. Runs now and on every resize.
      Action arrange = () => {
       bool narrow = row.ActualWidth < 720;
       row.MinHeight = narrow ? 80 : 64;
       if (room != null) {
        Grid.SetColumnSpan(room, narrow ? 2 : 1);
        room.Margin = new Thickness(0, 0, narrow ? 0 : 8, narrow ? 4 : 0);
       }
       if (partyAction != null) {
        Grid.SetColumn(partyAction, narrow ? 0 : 1);
        Grid.SetRow(partyAction, narrow ? 1 : 0);
        Grid.SetColumnSpan(partyAction, narrow ? 2 : 1);
        partyAction.Margin = new Thickness(0);
       }
      };
      row.SizeChanged += (_, __) => arrange();
      arrange();
      Grid.SetColumn(actions, 3);
      row.Children.Add(actions);
      // Only the signed-in account's row gets the tinted background; the id is compared against
      // the account id formatted with the invariant culture.
      return new Border { Child = row, BorderBrush = ElectronDesktopTheme.Line, BorderThickness = new Thickness(0,0,0,1), Background = player.Id == session.Account.AccountId.ToString(CultureInfo.InvariantCulture) ? ModernControls.Brush("#0ADFBF80") : Brushes.Transparent };
     }
   /// <summary>
   /// Checks in order: the connection guard blocking a room other than the current one, then a
   /// party entry issue, then party or solo entry combined with the password need. A solo player
   /// with no room gets the click hint, and one already in a room gets the switch hint.
   /// </summary>
   string RoomJoinHint(FixedLobbyRoom room) {
    if (session.ConnectionGuard != null && session.ConnectionGuard.BlocksRooms && (session.Room == null || session.Room.Summary.Id != room.Summary.Id)) return FixedLobbyCopy.T("TEXT_MATCH_CONNECTION_REQUIRED");
    string issue=session.PartyRoomEntryIssue(room);
    if (!string.IsNullOrEmpty(issue)) return issue;
    bool needsPassword=session.RoomJoinRequiresPassword(room);
    if (session.IsPartyRoomEntry(room)) return FixedLobbyCopy.T(needsPassword ? "TEXT_HTTP_JOIN_PARTY_PASSWORD" : "TEXT_HTTP_JOIN_PARTY_CLICK");
    return FixedLobbyCopy.T(needsPassword ? "TEXT_HTTP_JOIN_PASSWORD" : session.Room == null ? "TEXT_HTTP_JOIN_CLICK" : "TEXT_HTTP_JOIN_SWITCH");
   }
   /// <summary>
   /// Order: a stale or updating lobby map, then entry checks, then the password prompt, then the
   /// join. Every early exit returns a completed task.
   /// </summary>
   Task Join(FixedLobbyRoom room) {
    if (lobbyMapOutdated || lobbyMapUpdating) {
     ShowOutdatedRoomFeedback();
     return Task.FromResult(false);
    }
    if (!CanEnterRoom(room)) {
     // Already in this room with no party seats needed: returns quietly without an error.
     if (session.Room != null && session.Room.Summary.Id == room.Summary.Id && session.PartySeatsNeeded(room)==0) return Task.FromResult(false);
     var issue=session.PartyRoomEntryIssue(room);
     // The first matching reason wins: connection guard, full room (players at or over capacity),
     // a room not OPEN or with a match id, cooldown, party issue, then a generic retry message.
     // Example: 8 of 8 players gives the full message even while a cooldown is also running.
     var block=session.ConnectionGuard != null&&session.ConnectionGuard.BlocksRooms?FixedLobbyCopy.T("TEXT_MATCH_CONNECTION_REQUIRED"):room.Summary.Players>=room.Summary.Capacity?FixedLobbyCopy.T("TEXT_HTTP_JOIN_FULL"):room.State!="OPEN"||!string.IsNullOrEmpty(room.MatchId)?FixedLobbyCopy.T("TEXT_LOBBY_ROOM_JOIN_CLOSED"):session.JoinCooldown(room.Summary.Id)>0?L.T("请等待入房冷却结束后重试。"):!string.IsNullOrEmpty(issue)?issue:L.T("暂时无法加入此房间，请刷新后重试。");
     ReportReplicaError(block);
     return Task.FromResult(false);
    }
    // Rooms that need a password open the private join prompt instead of joining.
    if (session.RoomJoinRequiresPassword(room)) { ShowReplicaPrivateJoin(room); return Task.FromResult(false); }
    string matchToAbandon=RoomEntryAbandonMatch;
    return Act(() => session.JoinRoomAsync(room,new Dictionary<string,object>{{ "password","" }},matchToAbandon),true,false);
   }
   /// <summary>
   /// Layers the image over a dark tile with a bold "?" so the mark shows until an avatar loads.
   /// The font size is 72% of the image height but at least 18, so a height of 34 gives 24.48.
   /// </summary>
   static FrameworkElement Portrait(Image image)
   {
    var chrome = new Grid { Width = image.Width, Height = image.Height, Background = ModernControls.Brush("#282D32") };
    var initial = Text("?", Math.Max(18, double.IsNaN(image.Height) ? 18 : image.Height * .72));
    initial.FontWeight = FontWeights.Bold;
    initial.Margin = new Thickness(0);
    initial.HorizontalAlignment = HorizontalAlignment.Center;
    initial.VerticalAlignment = VerticalAlignment.Center;
    chrome.Children.Add(initial);
    chrome.Children.Add(image);
    return chrome;
   }
   /// <summary>
   /// Loads the player's public avatar into the image; ShowPlayerAvatarAsync passes it on to the
   /// optional callback once it is set.
   /// </summary>
   void BindAvatar(Image target, string player, Action<BitmapSource> loaded = null)
   {
    ShowPlayerAvatarAsync(target, player, loaded);
   }
   /// <summary>
   /// Shows the raw id plus the suffix at once; ShowPlayerProfileNameAsync swaps in the public
   /// profile name when one arrives.
   /// </summary>
   void BindName(TextBlock target, string player, string suffix) {
    target.Text=player+suffix;
    ShowPlayerProfileNameAsync(target, player, suffix);
   }
   /// <summary>
   /// The profile entry and its identifier item appear only when FromDotaId returns a value; the
   /// player id item is always added. Identifier popups anchor to the element the menu opened on,
   /// or else to this control.
   /// </summary>
   ContextMenu PlayerMenu(string player) {
    var menu = LauncherGlyphs.CreateMenu();
    var steam = PublicSteamAvatars.FromDotaId(player);
    if(steam!=null) {
     var openSteam = new MenuItem { Header = L.T("Steam 个人资料") };
     openSteam.Click += async (_,__) => await OpenProfile(player);
     menu.Items.Add(openSteam);
    }
    Action<string,string> addIdentifier = (label,value) => ModernControls.Add(menu,label,()=>ShowIdentifier(menu.PlacementTarget as FrameworkElement??this,label,value,"点击右侧按钮可复制；按 Esc 或点击关闭可直接关闭。"));
    if(steam!=null) addIdentifier("SteamID",steam);
    addIdentifier(L.T("玩家 ID"),player);
    return menu;
   }
   /// <summary>
   /// Shows a popup with a read-only, preselected field so the value can be copied. It closes on
   /// Esc, on a click outside (StaysOpen is false), from its close button, or when the anchor
   /// unloads. Closing removes the unload handler and returns focus to the anchor if it is visible
   /// and enabled.
   /// </summary>
   void ShowIdentifier(FrameworkElement anchor,string label,string value,string message) {
    var popup = new Popup { PlacementTarget=anchor,Placement=PlacementMode.Bottom,VerticalOffset=6,StaysOpen=false,AllowsTransparency=true };
    var content = new StackPanel();
    var header = new DockPanel();
    var close = DesktopButton(L.T("关闭"),() => { popup.IsOpen=false; return Task.FromResult(false); },false);
    close.Content=LauncherGlyphs.Create("close",14,ElectronDesktopTheme.Muted);
    DockPanel.SetDock(close,Dock.Right);
    header.Children.Add(close);
    header.Children.Add(DesktopText(label,15,ElectronDesktopTheme.Ink,true));
    content.Children.Add(header);
    var hint=DesktopText(message,13,ElectronDesktopTheme.Muted,false);
    hint.TextWrapping=TextWrapping.Wrap;
    hint.Margin=new Thickness(0,6,0,8);
    content.Children.Add(hint);
    var field=DesktopInput(0);
    field.Text=value;
    field.IsReadOnly=true;
    AutomationProperties.SetName(field,label);
    content.Children.Add(field);
    var frame = new Border { Child=content,Padding=new Thickness(14),Width=290,Background=ElectronDesktopTheme.Overlay,BorderBrush=ElectronDesktopTheme.Line,BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(8) };
    // Tab cycles inside the popup instead of leaving it.
    KeyboardNavigation.SetTabNavigation(frame,KeyboardNavigationMode.Cycle);
    ModernControls.ConfigureText(frame);
    frame.PreviewKeyDown+=(_,e) => { if(e.Key==Key.Escape) { e.Handled=true;popup.IsOpen=false; } };
    RoutedEventHandler unload = (_,__) => popup.IsOpen=false;
    anchor.Unloaded+=unload;
    popup.Closed+=(_,__) => { anchor.Unloaded-=unload;if(anchor.IsVisible&&anchor.IsEnabled) anchor.Focus(); };
    popup.Child = frame;
    popup.IsOpen=true;
    // Deferred so the field is on screen before it takes focus and selects its text.
    Dispatcher.BeginInvoke(DispatcherPriority.Input,new Action(() => { if(popup.IsOpen) {field.Focus();field.SelectAll();} }));
   }
   /// <summary>
   /// With UDP probing on, this shows failure, "--" when there is no sample, or the latency with at
   /// most one decimal, so 23.46 becomes "23.5 ms". Otherwise the server's stored ping is used only
   /// if taken within the last five minutes, and a null PingMs inside that window shows failure.
   /// </summary>
   string ServerPing(MatcherServer server) {
    if (session.UdpProbeEnabled) {
     bool failed;
     var latency = session.UdpLatency(server.Id, null, null, out failed);
     return failed ? L.T("失败") : latency == null ? "--" : latency.Value.ToString("0.#", CultureInfo.InvariantCulture) + " ms";
    }
    return server.PingAt != default && DateTime.UtcNow - server.PingAt < TimeSpan.FromMinutes(5) ? server.PingMs == null ? L.T("失败") : server.PingMs + " ms" : "--";
   }
   void ShowReady(FixedLobbyRoom room) {
    ShowReplicaReady(room);
   }
 }
}

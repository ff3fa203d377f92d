/*
 * Builds and drives the lobby's session status bar, keeps the lobby's zone picker, counters,
 * filter and tab styling in step with the session snapshot, sizes room columns from the window,
 * and renders room cards only near the scrolled viewport. BuildDesktopSession must run before
 * UpdateDesktopLobby, because it assigns desktopSessionBackdrop and the wave transforms that the
 * update path reads. UpdateDesktopLobby computes desktopSessionPending and then calls
 * UpdateDesktopSessionMotion, which starts or stops the animations from that flag, visibility,
 * window state and system preferences. RenderDesktopRooms reconciles the roomCards hosts with the
 * filtered rooms and calls ArrangeDesktopLobby for sizes before filling cards. ReleaseDesktopCard
 * drops the upstreamMetrics and pingLabels entries of any card it discards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using Application = System.Windows.Application;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using UserControl = System.Windows.Controls.UserControl;
using Binding = System.Windows.Data.Binding;
using Clipboard = System.Windows.Clipboard;
using Point = System.Windows.Point;
using Size = System.Windows.Size;
using TextDataFormat = System.Windows.TextDataFormat;

namespace SelreRa {
    public sealed partial class FixedLobbySurface : UserControl, IDisposable {
        /// <summary>
        /// The actions panel is docked right and added before the text panel, so the text, as the
        /// DockPanel's last child, fills whatever width the buttons leave.
        /// </summary>
        void BuildDesktopSession() {
            desktopSessionBar.Background=ElectronDesktopTheme.Navigation;desktopSessionBar.BorderBrush=ElectronDesktopTheme.Line;desktopSessionBar.BorderThickness=new Thickness(0,1,0,0);desktopSessionBar.Padding=new Thickness(0);
            var content=new DockPanel{MinHeight=48,Margin=new Thickness(0,12,0,12)};
            var actions=new StackPanel{Orientation=System.Windows.Controls.Orientation.Horizontal};
            // The callback hands back an already completed Task because the button helper takes a
            // Task-returning action; this one only scrolls to the session's room.
            desktopReturnRoom=DesktopButton(L.T("返回当前房间"),()=>{FocusDesktopRoom(session.Room);return Task.FromResult(false);},false);
            desktopConnectionTest=DesktopButton(FixedLobbyCopy.T("TEXT_MATCH_CONNECTION_TEST"),()=>Act(session.StartConnectionTestAsync,true),true);
            AutomationProperties.SetAutomationId(desktopConnectionTest,"lobby-connection-test");
            actions.Children.Add(desktopConnectionTest);
            actions.Children.Add(desktopReturnRoom);actions.Children.Add(reconnect);actions.Children.Add(abandon);DockPanel.SetDock(actions,Dock.Right);content.Children.Add(actions);
            var text=new StackPanel{VerticalAlignment=VerticalAlignment.Center};text.Margin=new Thickness(0,0,12,0);
            desktopSessionTitle.TextWrapping=TextWrapping.Wrap;desktopSessionHint.FontSize=13;desktopSessionHint.TextWrapping=TextWrapping.Wrap;desktopSessionHint.LineHeight=22;
            text.Children.Add(desktopSessionTitle);text.Children.Add(desktopSessionHint);content.Children.Add(text);
            // The highlight brush uses desktopSessionFlow as its RelativeTransform, so X is
            // measured in fractions of the bar width, and the later -0.45 to 0.45 animation slides
            // the glow almost half the width to each side.
            var dash=new LinearGradientBrush{StartPoint=new Point(0,0),EndPoint=new Point(1,0),RelativeTransform=desktopSessionFlow};
            Color gold=((SolidColorBrush)ElectronDesktopTheme.Gold).Color;
            // Alpha runs 8 at both edges and 38 at the centre, which gives a soft gold band in the
            // middle.
            dash.GradientStops.Add(new GradientStop(Color.FromArgb(8,gold.R,gold.G,gold.B),0));
            dash.GradientStops.Add(new GradientStop(Color.FromArgb(38,gold.R,gold.G,gold.B),.5));
            dash.GradientStops.Add(new GradientStop(Color.FromArgb(8,gold.R,gold.G,gold.B),1));
            // The layer sits under the content in the same Grid and is not hit-testable, so it
            // never takes clicks meant for the buttons; it starts collapsed and is shown only
            // while a session is pending.
            var layer=new Canvas{Background=dash,IsHitTestVisible=false,ClipToBounds=true,Visibility=Visibility.Collapsed};
            // The waves are drawn in a fixed 1200 by 72 design space and stretched by the Viewbox,
            // so their coordinates never depend on the real bar size.
            var template=new Canvas{Width=1200,Height=72};
            for(int index=0;index<2;index++){
                var transform=new TranslateTransform();desktopSessionWaves.Add(transform);
                // Wave 0 is the stronger one (alpha 24) and fades top to bottom at 90 degrees;
                // wave 1 (alpha 14) uses the upper geometry and fades the other way at 270
                // degrees. Each gets its own transform in desktopSessionWaves so they can move
                // independently.
                var wave=new LinearGradientBrush(Color.FromArgb(index==0?(byte)24:(byte)14,gold.R,gold.G,gold.B),Color.FromArgb(0,gold.R,gold.G,gold.B),index==0?90:270);
                template.Children.Add(new System.Windows.Shapes.Path{Data=DesktopSessionWaveGeometry(index==1),Fill=wave,RenderTransform=transform});
            }
            var scaled=new Viewbox{Stretch=System.Windows.Media.Stretch.Fill,Child=template};
            // A Canvas gives its children no size, so the Viewbox is bound to the layer's actual
            // width and height to make it fill the bar.
            scaled.SetBinding(WidthProperty,new Binding("ActualWidth"){Source=layer});scaled.SetBinding(HeightProperty,new Binding("ActualHeight"){Source=layer});layer.Children.Add(scaled);
            desktopSessionBackdrop=layer;
            var layered=new Grid();layered.Children.Add(layer);layered.Children.Add(content);desktopSessionBar.Child=layered;
            AutomationProperties.SetAutomationId(desktopSessionBar,"LobbyConnectionStatus");
            // Detaching first stops a repeated Loaded from subscribing twice. The static
            // SystemParameters event is needed to catch high-contrast changes, and it is undone on
            // Unloaded because a static event would otherwise keep this control alive.
            desktopSessionBar.Loaded+=(_,__)=>{DetachDesktopSessionMotion();desktopSessionWindow=Window.GetWindow(desktopSessionBar);if(desktopSessionWindow!=null)desktopSessionWindow.StateChanged+=DesktopSessionMotionChanged;SystemParameters.StaticPropertyChanged+=DesktopSessionPreferenceChanged;UpdateDesktopSessionMotion();};
            desktopSessionBar.Unloaded+=(_,__)=>DetachDesktopSessionMotion();
            desktopSessionBar.IsVisibleChanged+=(_,__)=>UpdateDesktopSessionMotion();
        }
        void DesktopSessionMotionChanged(object sender,EventArgs args){UpdateDesktopSessionMotion();}
        void DesktopSessionPreferenceChanged(object sender,System.ComponentModel.PropertyChangedEventArgs args){UpdateDesktopSessionMotion();}
        /// <summary>
        /// Starts at (-1200,36) and adds six 600-wide periods, copies -2 to 3, covering x from
        /// -1200 to 2400. Each period rises to y=10, returns to 36 at +300, dips to 62 and returns
        /// at +600. The figure then closes along y=0 for the upper wave or y=72 for the lower, so a
        /// shift of exactly 600 looks identical and the looping slide has no visible seam.
        /// </summary>
        static System.Windows.Media.Geometry DesktopSessionWaveGeometry(bool upper){
            var geometry=new StreamGeometry();
            using(StreamGeometryContext context=geometry.Open()){
                context.BeginFigure(new Point(-1200,36),true,true);
                for(int copy=-2;copy<4;copy++){
                    double offset=copy*600;
                    context.BezierTo(new Point(offset+100,10),new Point(offset+200,10),new Point(offset+300,36),true,false);
                    context.BezierTo(new Point(offset+400,62),new Point(offset+500,62),new Point(offset+600,36),true,false);
                }
                context.LineTo(new Point(2400,upper?0:72),true,false);context.LineTo(new Point(-1200,upper?0:72),true,false);
            }
            geometry.Freeze();return geometry;
        }
        void DetachDesktopSessionMotion(){if(desktopSessionWindow!=null)desktopSessionWindow.StateChanged-=DesktopSessionMotionChanged;desktopSessionWindow=null;SystemParameters.StaticPropertyChanged-=DesktopSessionPreferenceChanged;StopDesktopSessionMotion();}
        /// <summary>
        /// Passing null to BeginAnimation removes the running animation, and X is then reset so the
        /// waves and glow rest at their start. Clearing desktopSessionAnimating lets the next
        /// update start them again.
        /// </summary>
        void StopDesktopSessionMotion(){
            foreach(TranslateTransform transform in desktopSessionWaves){transform.BeginAnimation(TranslateTransform.XProperty,null);transform.X=0;}
            desktopSessionFlow.BeginAnimation(TranslateTransform.XProperty,null);desktopSessionFlow.X=0;desktopSessionAnimating=false;
        }
        void UpdateDesktopSessionMotion(){
            // Motion runs only while a session is pending, the surface is not stopped, the bar is
            // loaded and visible in a window that is not minimized, motion is allowed, and high
            // contrast is off.
            bool active=desktopSessionPending&&!stopped&&desktopSessionBar.IsLoaded&&desktopSessionBar.IsVisible&&desktopSessionWindow!=null&&desktopSessionWindow.WindowState!=WindowState.Minimized&&ModernControls.MotionAllowed&&!SystemParameters.HighContrast;
            // When already animating it returns without restarting, so frequent lobby updates do
            // not reset the waves mid-cycle.
            if(!active){if(desktopSessionAnimating)StopDesktopSessionMotion();return;}if(desktopSessionAnimating)return;desktopSessionAnimating=true;
            // Wave 0 slides 600 left over 4.8 s and wave 1 slides 600 right over 6.4 s. 600 is one
            // geometry period, so each forever loop wraps seamlessly, and the different speeds
            // keep the two waves out of phase.
            for(int index=0;index<desktopSessionWaves.Count;index++)desktopSessionWaves[index].BeginAnimation(TranslateTransform.XProperty,new System.Windows.Media.Animation.DoubleAnimation(0,index==0?-600:600,TimeSpan.FromSeconds(index==0?4.8:6.4)){RepeatBehavior=System.Windows.Media.Animation.RepeatBehavior.Forever});
            // AutoReverse with 3.6 s per direction makes the glow sweep across and back every 7.2
            // s, easing at both ends.
            desktopSessionFlow.BeginAnimation(TranslateTransform.XProperty,new System.Windows.Media.Animation.DoubleAnimation(-.45,.45,TimeSpan.FromSeconds(3.6)){AutoReverse=true,RepeatBehavior=System.Windows.Media.Animation.RepeatBehavior.Forever,EasingFunction=new System.Windows.Media.Animation.SineEase{EasingMode=System.Windows.Media.Animation.EasingMode.EaseInOut}});
        }
        void UpdateDesktopLobby(){
            if(desktopZone==null)return;
            var data=session.Snapshot==null?null:session.Snapshot.Remote;
            if(data!=null){
                // The zone list is reduced to one "id:name|id:name" string, so the ComboBox items
                // are rebuilt only when a zone id or name actually changes, not on every snapshot.
                string catalog=string.Join("|",data.Zones.Select(zone=>zone.Id+":"+zone.Name));
                if(!updatingDesktopZone&&(desktopCatalog!=catalog||!object.Equals(desktopZone.SelectedValue,data.Zone))){
                    // The flag stays set while items and selection are changed, and a call
                    // arriving while it is set skips this block; finally clears it even if adding
                    // items throws.
                    updatingDesktopZone=true;
                    try{
                        if(desktopCatalog!=catalog){desktopZone.Items.Clear();foreach(var zone in data.Zones)desktopZone.Items.Add(new ComboBoxItem{Tag=zone.Id,Content=L.T(zone.Name)});desktopCatalog=catalog;}
                        desktopZone.SelectedValue=data.Zone;
                    }finally{updatingDesktopZone=false;}
                }
                desktopZone.IsEnabled=session.CanWrite&&!session.ActiveMatch;
                // Shows filtered rooms against all rooms in the current zone, e.g. "3 / 12" when 3
                // of the zone's 12 rooms pass the filters.
                desktopRoomCount.Text=DesktopFilteredRooms().Length+" / "+data.Rooms.Count(entry=>entry.Zone==data.Zone);
            }
            foreach(var item in desktopModeButtons){bool active=item.Key==desktopMode;item.Value.Background=active?ModernControls.Brush("#12FFFFFF"):Brushes.Transparent;item.Value.Foreground=active?ElectronDesktopTheme.Gold:ElectronDesktopTheme.Muted;}
            // Reset is enabled whenever any filter differs from its default: a mode or region,
            // open-only, an order other than "number", or search text.
            desktopReset.IsEnabled=desktopMode.Length>0||desktopRegion.Length>0||desktopOnlyOpen||desktopOrder!=DesktopRoomOrder.Number||desktopSearch.Text.Length>0;
            quick.IsEnabled=!connecting&&session.CanQuickMatch;quick.ToolTip=session.ConnectionGuard!=null&&session.ConnectionGuard.BlocksRooms?FixedLobbyCopy.T("TEXT_MATCH_CONNECTION_REQUIRED"):L.T("快速匹配");ToolTipService.SetShowOnDisabled(quick,true);quick.Visibility=session.Room==null&&!session.HasUnfinishedMatch?Visibility.Visible:Visibility.Collapsed;
            // The connection-test view appears only when no unfinished match exists, so the
            // unfinished-match state always takes precedence in the shared bar.
            var room=session.Room;var guard=session.ConnectionGuard;bool connectionTestActive=guard!=null&&guard.Reached&&!session.HasUnfinishedMatch;
            // With no room, the title copies recoveryTitle. Otherwise it joins the map name, the
            // mode label, the room number and the seat count, e.g. "... #12   3 / 10".
            desktopSessionBar.Visibility=session.HasUnfinishedMatch||connectionTestActive?Visibility.Visible:Visibility.Collapsed;desktopSessionTitle.Text=room==null?recoveryTitle.Text:(session.Map=="wtf"?"WTF":"SelreRa")+" · "+(room.Mode=="RANK"?L.T("积分"):L.T("娱乐"))+" #"+room.Number+"   "+room.Summary.Players+" / "+room.Summary.Capacity;desktopSessionHint.Text=session.HasUnfinishedMatch?recoveryHint.Text:"";
            desktopReturnRoom.Visibility=session.HasUnfinishedMatch&&room!=null?Visibility.Visible:Visibility.Collapsed;
            desktopReturnRoom.Content=L.T("返回当前房间");
            desktopConnectionTest.Visibility=connectionTestActive?Visibility.Visible:Visibility.Collapsed;
            desktopConnectionTest.Content=FixedLobbyCopy.T("TEXT_MATCH_CONNECTION_TEST");
            AutomationProperties.SetName(desktopConnectionTest,FixedLobbyCopy.T("TEXT_MATCH_CONNECTION_TEST"));
            desktopConnectionTest.IsEnabled=connectionTestActive&&!connecting&&session.CanStartConnectionTest;
            if(connectionTestActive){
                // Overrides the default title and hint set above. The title key comes from
                // guard.Policy, and the hint moves through the four setup states, then testing,
                // then FAILED, then the generic help text.
                desktopSessionTitle.Text=FixedLobbyCopy.F(guard.Policy=="ALL_ROOMS"?"TEXT_MATCH_CONNECTION_ROOMS":guard.Policy=="MATCHMAKING"?"TEXT_MATCH_CONNECTION_QUEUE":"TEXT_MATCH_CONNECTION_WARN",guard.Missed);
                desktopSessionHint.Text=FixedLobbyCopy.T(guard.TestState=="CREATED"||guard.TestState=="PROVISIONING"||guard.TestState=="ALLOCATING"||guard.TestState=="SERVER_STARTING"?"TEXT_MATCH_CONNECTION_PREPARING":guard.Testing?"TEXT_MATCH_CONNECTION_TESTING":guard.TestState=="FAILED"?"TEXT_MATCH_CONNECTION_RETRY":"TEXT_MATCH_CONNECTION_HELP");
            }else if(session.HasUnfinishedMatch&&session.Snapshot.Remote.MatchConnectionTest){
                desktopSessionTitle.Text=FixedLobbyCopy.T("TEXT_MATCH_CONNECTION_TEST");desktopSessionHint.Text=FixedLobbyCopy.T(MatcherConnection.IsReadyState(session.Snapshot.Remote.MatchState)?"TEXT_MATCH_CONNECTION_TESTING":"TEXT_MATCH_CONNECTION_PREPARING");
                // After a failed connection, the hint shows the text of match instead of the
                // preparing or testing copy.
                if(connectionFailed)desktopSessionHint.Text=match.Text;
            }
            // Pending means a reconnect is still underway: either connecting, or waiting to enter
            // while the entry state is Unknown, Starting or Loading. It is never set once the
            // session is closed, an abandon is pending or the connection has failed.
            desktopSessionPending=!session.IsClosed&&session.HasUnfinishedMatch&&!session.AbandonPending&&!connectionFailed&&(connecting||(desktopSessionAwaitingEntry&&(entryState==MatcherPlayerConnectionState.Unknown||entryState==MatcherPlayerConnectionState.Starting||entryState==MatcherPlayerConnectionState.Loading)));
            desktopSessionBackdrop.Visibility=desktopSessionPending?Visibility.Visible:Visibility.Collapsed;UpdateDesktopSessionMotion();
            reconnect.Visibility=abandon.Visibility=session.HasUnfinishedMatch?Visibility.Visible:Visibility.Collapsed;
            // Clearing desktopCatalog on a language change forces the zone items to be rebuilt
            // with new labels on the next call, because the catalog check has already run in this
            // one.
            if(desktopLanguage!=L.Current){desktopLanguage=L.Current;desktopPageTitle.Text=L.T(session.Map=="wtf"?"WTF 大厅":"SelreRa 大厅");desktopRoomsTab.Content=L.T("房间");desktopPlayersTab.Content=L.T("在线玩家");quick.Content=L.T("快速匹配");foreach(var button in desktopModeButtons.Values)button.Content=L.T((string)button.Tag);desktopCatalog=null;}
            SelectDesktopTabStyle();
        }
        /// <summary>
        /// A tab is active when "is the players tab" equals desktopShowingPlayers; the active tab
        /// gets ink text and a 2-pixel bottom border.
        /// </summary>
        void SelectDesktopTabStyle(){foreach(var button in new[]{desktopRoomsTab,desktopPlayersTab}){bool active=(button==desktopPlayersTab)==desktopShowingPlayers;button.Foreground=active?ElectronDesktopTheme.Ink:ElectronDesktopTheme.Muted;button.BorderBrush=active?ElectronDesktopTheme.Ink:Brushes.Transparent;button.BorderThickness=new Thickness(0,0,0,active?2:0);}}
        void UpdateDesktopAutoReconnectCopy(){
            string label=L.T("自动重连"),help=L.T("服务器确认掉线后，自动尝试返回本局一次。");
            desktopAutoReconnect.Content=label;desktopAutoReconnect.ToolTip=help;AutomationProperties.SetName(desktopAutoReconnect,label);AutomationProperties.SetHelpText(desktopAutoReconnect,help);
        }
        void ArrangeDesktopLobby(){
            // upstreamScale is reset before the null check, so it is 1 even when no browser exists
            // yet.
            upstreamScale=1;if(roomBrowser==null)return;
            bool compactCommands=ActualWidth<1120;
            // Command labels are rebuilt only when the compact state flips, on the first call, or
            // when the language changes.
            if(desktopCompactCommands!=compactCommands||!desktopCompactCommands.HasValue||desktopCommandsLanguage!=L.Current){
                desktopCompactCommands=compactCommands;desktopCommandsLanguage=L.Current;
                desktopSearchField.Width=compactCommands?152:212;
                desktopFilters.Content=compactCommands?LauncherGlyphs.Create("sliders",16,ElectronDesktopTheme.Ink):(object)L.T("筛选");
                desktopFilters.ToolTip=L.T("筛选");UpdateDesktopAutoReconnectCopy();
                desktopSearchHint.Text=L.T("房号或名称");desktopSearch.ToolTip=L.T("搜索房号、房间名或房主");AutomationProperties.SetName(desktopSearch,(string)desktopSearch.ToolTip);
                AutomationProperties.SetName(desktopFilters,L.T("筛选"));
                desktopReset.Visibility=compactCommands?Visibility.Collapsed:Visibility.Visible;
            }
            double boardWidth=Math.Max(0,roomBrowser.ActualWidth-board.Padding.Left-board.Padding.Right-8);
            // The 56 is the four 14-pixel gaps between five columns. Example: boardWidth 1200
            // gives floor(1144/5) = 228; narrow boards never go below 216.
            desktopRoomWidth=Math.Max(216,Math.Floor((boardWidth-56)/5));
            // Columns are sized for the largest room capacity, never below 10; an empty room list
            // falls back to 10.
            int capacity=session.Snapshot==null?10:Math.Max(10,session.Snapshot.Remote.Rooms.Select(room=>room.Summary.Capacity).DefaultIfEmpty(10).Max());
            // A height of 0 during early layout counts as not compact.
            desktopCompactCards=roomBrowser.ActualHeight>0&&roomBrowser.ActualHeight<500;
            int headerHeight=desktopCompactCards?174:218;
            double boardHeight=Math.Max(0,roomBrowser.ActualHeight-board.Padding.Top-board.Padding.Bottom-8);
            // Seat height is floor((boardHeight-header)/capacity), clamped to 26..34, or 20..26
            // when compact. Example: boardHeight 600, header 218, capacity 10 gives 38, clamped to
            // 34, so the column height is 10*34+218 = 558.
            desktopSeatHeight=Math.Max(desktopCompactCards?20:26,Math.Min(desktopCompactCards?26:34,Math.Floor((boardHeight-headerHeight)/capacity)));
            desktopColumnHeight=capacity*desktopSeatHeight+headerHeight;
            // The lower panel takes 32% of the control height, clamped between 264 (280 for "ru")
            // and 292; e.g. 900 gives 288.
            if(desktopLower!=null)desktopLower.Height=Math.Max(L.Current=="ru"?280:264,Math.Min(292,Math.Floor(ActualHeight*0.32)));
        }
        void RenderDesktopRooms(){
            // renderingRooms blocks re-entry while a render is running, and the finally below
            // always clears it.
            if(renderingRooms||stopped||!IsVisible||desktopShowingPlayers||session.Snapshot==null)return;
            renderingRooms=true;
            try{
            var roomsToShow=DesktopFilteredRooms();
            HashSet<string> ids=new HashSet<string>(roomsToShow.Select(room=>room.Summary.Id),StringComparer.Ordinal);
            // The keys are copied with ToArray before any are removed from roomCards, so the
            // dictionary is not changed while being enumerated.
            foreach(string removed in roomCards.Keys.Where(id=>!ids.Contains(id)).ToArray()){rooms.Children.Remove(roomCards[removed]);roomCards.Remove(removed);ReleaseDesktopCard(removed);}
            if(desktopKeyboardRoomId==null||!ids.Contains(desktopKeyboardRoomId))desktopKeyboardRoomId=roomsToShow.Length==0?null:roomsToShow[0].Summary.Id;
            var current=roomsToShow.Select(room=>room.Summary.Id).ToArray();
            var existing=rooms.Children.OfType<Border>().Where(host=>host.Tag is FixedLobbyRoom).Select(host=>((FixedLobbyRoom)host.Tag).Summary.Id).ToArray();
            // Children are rebuilt only when the order of room ids changes. Existing Border hosts
            // are reused so their cards survive, and the empty-state panel is not a tagged Border,
            // so it is cleared once rooms return.
            if(!current.SequenceEqual(existing)){rooms.Children.Clear();foreach(var room in roomsToShow){Border host;if(!roomCards.TryGetValue(room.Summary.Id,out host)){host=new Border{Tag=room};roomCards[room.Summary.Id]=host;}rooms.Children.Add(host);}}
            ArrangeDesktopLobby();
            // Cards count as visible within the horizontal offset and at least 680 pixels of
            // viewport, plus one step on each side. Example: width 228 gives a step of 242; with
            // offset 0 and viewport 1000, indices 0 to 5 are built (x=1210 ≤ 1242) and index 6
            // (x=1452) is not.
            double x=0,leftEdge=board.HorizontalOffset,rightEdge=leftEdge+Math.Max(board.ViewportWidth,680),step=desktopRoomWidth+14;
            for(int index=0;index<roomsToShow.Length;index++){
                var room=roomsToShow[index];string id=room.Summary.Id;Border host=roomCards[id];
                // The session's own room and the keyboard room are always built, wherever they sit
                // in the scroll range.
                bool required=x+step>=leftEdge-step&&x<=rightEdge+step||id==session.Snapshot.Remote.RoomId||id==desktopKeyboardRoomId;
                x+=step;
                host.Tag=room;
                // Every host except the last includes a 14-pixel gap in its width, which the card
                // fills with a right margin.
                double gap=index==roomsToShow.Length-1?0:14;host.Width=desktopRoomWidth+gap;host.Height=desktopColumnHeight;
                host.VerticalAlignment=VerticalAlignment.Top;
                // Off-screen hosts keep their full size, so the scroll extent stays right, but
                // drop their card and cached metrics. On-screen hosts are refreshed in place, or
                // rebuilt when the refresh returns false.
                if(!required){if(host.Child!=null){host.Child=null;ReleaseDesktopCard(id);}}else{
                    if(!RefreshUpstreamRoom(host,room)){ReleaseDesktopCard(id);host.Child=CreateDesktopRoom(room);}
                    ((FrameworkElement)host.Child).Margin=new Thickness(0,0,gap,0);
                    // Only the keyboard room's card is a tab stop, so Tab enters the list once and
                    // arrow navigation moves within it.
                    KeyboardNavigation.SetIsTabStop(host.Child,id==desktopKeyboardRoomId);
                }
            }
            if(roomsToShow.Length==0&&rooms.Children.Count==0){StackPanel empty=new StackPanel{Margin=new Thickness(24)};empty.Children.Add(DesktopText(L.T("没有符合条件的房间。"),15,ElectronDesktopTheme.Muted));empty.Children.Add(DesktopButton(L.T("清空筛选"),()=>{ClearDesktopRoomFilters();return Task.FromResult(false);},false));rooms.Children.Add(empty);}
            string focus=session.Snapshot.Remote.RoomId;
            // The view scrolls to the session's room only when its id changes, and not within one
            // second of a manual scroll. renderedRoomId is updated regardless, so this happens
            // once per change.
            if(!string.IsNullOrEmpty(focus)&&focus!=renderedRoomId&&DateTime.UtcNow-desktopLastManualScroll>TimeSpan.FromSeconds(1))FocusDesktopRoom(session.Room);
            renderedRoomId=focus;
            }finally{renderingRooms=false;}
        }
        void ReleaseDesktopCard(string id){
            upstreamMetrics.Remove(id);
            // pingLabels keys end in a newline followed by the room id, so an ordinal suffix match
            // finds every label belonging to this card.
            foreach(string key in pingLabels.Keys.Where(key=>key.EndsWith("\n"+id,StringComparison.Ordinal)).ToArray())pingLabels.Remove(key);
        }
        /// <summary>
        /// Room keyboard navigation is allowed only while the room board is showing and no modal,
        /// layer or popup is open.
        /// </summary>
        bool CanNavigateDesktopRooms(){return !stopped&&!desktopShowingPlayers&&board.IsVisible&&!modal.IsVisible&&!partyModal.IsVisible&&!socialBackdrop.IsVisible&&!matchLayer.IsVisible&&!kickedLayer.IsVisible&&upstreamPopover==null&&desktopRoomSettingsPopup==null&&desktopRoomPasswordPopup==null&&desktopMemberPopup==null&&desktopCardMenu==null&&desktopBulletinPopup==null;}
    }
}

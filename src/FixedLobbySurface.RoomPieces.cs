/*
 * Builds pieces of the lobby surface. It makes a room's mode button with its tip text, and
 * left/right pager buttons that appear only when room cards are cut off inside the board's scroll
 * viewer. It also makes team seat rows and name labels that scroll on hover. Seat rows pass their
 * actions to session commands, profile opening and the kick dialog, and they register ping labels
 * in pingLabels so later ping updates can find them. Lower panels are collected in
 * sourceLowerPanels, and upstreamScale sizes the pagers and the wheel step.
 * UpdateReplicaRoomPaging does nothing until InstallReplicaRoomPaging has created the pager
 * buttons.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Brush=System.Windows.Media.Brush;
using FontFamily=System.Windows.Media.FontFamily;
using UserControl=System.Windows.Controls.UserControl;
using Panel=System.Windows.Controls.Panel;
using ToolTip=System.Windows.Controls.ToolTip;
using MessageBox=System.Windows.MessageBox;
using Point=System.Windows.Point;
using Image=System.Windows.Controls.Image;
using GroupBox=System.Windows.Controls.GroupBox;
using Thickness=System.Windows.Thickness;
using Size=System.Windows.Size;
using KeyEventArgs=System.Windows.Input.KeyEventArgs;
using Cursors=System.Windows.Input.Cursors;

namespace SelreRa
{
    public sealed partial class FixedLobbySurface:UserControl,IDisposable
    {
        /// <summary>
        /// Builds the mode tile: a button whose content is a dock row holding the mode icon, the
        /// label, and either an info mark for non-owners or an edit icon for the owner. The enabled
        /// flag `!owner||enabled` means non-owners always get an enabled button, while the owner's
        /// button follows enabled; for example owner=true and enabled=false gives a disabled
        /// button.
        /// </summary>
        private ReplicaRoomMode ReplicaMode(FixedLobbyRoom room,bool owner,bool enabled){
            var host=new ReplicaRoomMode();
            // The button's own callback only returns a finished false task; the actual click work
            // is attached through the Click handlers further down.
            var button=ReplicaButton(FixedLobbyCopy.T(room.Mode=="RANK"?"TEXT_HTTP_ROOM_MODE_RANK":"TEXT_HTTP_ROOM_MODE_FUN"),()=>Task.FromResult(false),room.Mode=="RANK"?"rank":"fun",!owner||enabled);
            button.Width=178;button.Height=36;host.Children.Add(button);
            var row=new DockPanel{Margin=new Thickness(5,0,5,0)};
            row.Children.Add(new Image{Source=FmRoomStyle.Asset(room.Mode=="RANK"?"ModeRanked":"ModeFun",64),Width=18,Height=20,Margin=new Thickness(0,0,4,0),VerticalAlignment=VerticalAlignment.Center});
            var info=new Border{Width=12,Height=12,CornerRadius=new CornerRadius(6),BorderThickness=new Thickness(1),BorderBrush=FmRoomStyle.Secondary,Margin=new Thickness(6,0,0,0),VerticalAlignment=VerticalAlignment.Center,Child=new TextBlock{Text="i",FontSize=10,FontStyle=FontStyles.Italic,Foreground=FmRoomStyle.Secondary,TextAlignment=TextAlignment.Center}};
            // Info is docked right before the label is added, so the label, as the last child,
            // fills the space left between the icon and the mark.
            DockPanel.SetDock(info,Dock.Right);row.Children.Add(info);
            var label=RoomText(FixedLobbyCopy.T(room.Mode=="RANK"?"TEXT_HTTP_ROOM_MODE_RANK":"TEXT_HTTP_ROOM_MODE_FUN"),18,FmRoomStyle.KindInk(room.Mode=="RANK"?"rank":"fun"),true);
            label.TextAlignment=TextAlignment.Center;label.Height=20;label.MinHeight=0;label.MaxHeight=20;label.LineHeight=20;label.LineStackingStrategy=LineStackingStrategy.BlockLineHeight;row.Children.Add(label);
            button.Content=row;
            var bounds=RoomText("",13,FmRoomStyle.RatingRangeInk,false);
            bounds.Height=14;bounds.MinHeight=0;bounds.MaxHeight=14;bounds.LineHeight=14;bounds.LineStackingStrategy=LineStackingStrategy.BlockLineHeight;bounds.VerticalAlignment=VerticalAlignment.Bottom;bounds.TextAlignment=TextAlignment.Center;bounds.IsHitTestVisible=false;bounds.Focusable=false;AutomationProperties.SetAutomationId(bounds,"RoomRatingRange-"+room.Summary.Id);host.Children.Add(bounds);
            // Refresh is kept on the host so it can be re-run with new room data; as assigned
            // here, it collapses the rating-range line whatever room it receives.
            host.Refresh=value=>bounds.Visibility=Visibility.Collapsed;
            host.Refresh(room);
            // Only the owner gets the tip, built without the rating-range line.
            button.ToolTip=owner?ReplicaModeTips(room,false):null;
            // Only outside the zh locale is the label passed to FitReplicaText with 122 and 12; in
            // zh it keeps its 18 size.
            if(L.Current!="zh")FitReplicaText(label,122,12);
            if(owner){
                // For the owner, the info mark is swapped for an edit icon inserted at index 1,
                // right after the mode image and docked right, so the label stays the last,
                // filling child.
                row.Children.Remove(info);
                var edit=ReplicaPath("M1,4 L14,4 M10,1 L14,4 L10,7 M16,12 L3,12 M7,9 L3,12 L7,15",18,18,FmRoomStyle.Ink);
                edit.Margin=new Thickness(4,0,0,0);DockPanel.SetDock(edit,Dock.Right);row.Children.Insert(1,edit);
                button.Click+=delegate{ShowModeRules(room);};
            }else button.Click+=delegate{ShowModeRules(room);};
            return host;
        }
        /// <summary>
        /// Rank rooms get five tip lines and fun rooms get two. The shuffle line is chosen in this
        /// order: PartyShuffle first, then for rank Shuffle "NONE" versus anything else, and for
        /// fun "FORCE" versus anything else. Example: RANK, no party shuffle, Shuffle "NONE" gives
        /// TEXT_HTTP_SHUFFLE_NONE_TIP as the third line.
        /// </summary>
        private static string ReplicaModeTips(FixedLobbyRoom room,bool includeRange){
            string shuffle=room.PartyShuffle?"TEXT_HTTP_SHUFFLE_PARTY_TIP":room.Mode=="RANK"?(room.Shuffle=="NONE"?"TEXT_HTTP_SHUFFLE_NONE_TIP":"TEXT_HTTP_ROOM_MODE_RANK_TIP_3"):(room.Shuffle=="FORCE"?"TEXT_HTTP_SHUFFLE_FORCE_TIP":"TEXT_HTTP_ROOM_MODE_FUN_TIP_3");
            var keys=room.Mode=="RANK"?new[]{"TEXT_HTTP_ROOM_MODE_RANK_TIP_1","TEXT_HTTP_ROOM_MODE_RANK_TIP_2",shuffle,"TEXT_HTTP_ROOM_MODE_RANK_TIP_4","TEXT_HTTP_ROOM_MODE_RANK_TIP_5"}:new[]{"TEXT_HTTP_ROOM_MODE_FUN_TIP_1",shuffle};
            var basic=string.Join("\n",keys.Select(FixedLobbyCopy.T));
            // The range line is put in front only for rank rooms when includeRange is set and at
            // least one bound is positive; a bound of zero or less shows the "any" text instead.
            // Example: Min 1500 and Max 0 format as 1500 and the any text.
            return includeRange&&room.Mode=="RANK"&&(room.MinRating>0||room.MaxRating>0)?FixedLobbyCopy.F("TEXT_HTTP_RATING_RANGE",room.MinRating>0?(object)room.MinRating:FixedLobbyCopy.T("TEXT_HTTP_RATING_ANY"),room.MaxRating>0?(object)room.MaxRating:FixedLobbyCopy.T("TEXT_HTTP_RATING_ANY"))+"\n"+basic:basic;
        }
        /// <summary>
        /// The pager buttons go into the strip grid and are pushed 18 units past its edges by
        /// negative margins.
        /// </summary>
        private void InstallReplicaRoomPaging(Grid strip){
            upstreamPrevious=ReplicaButton(L.T("前面的房间"),()=>{board.PageLeft();return Task.FromResult(false);},"pager",true);upstreamNext=ReplicaButton(L.T("后面的房间"),()=>{board.PageRight();return Task.FromResult(false);},"pager",true);
            for(int i=0;i<2;i++){var button=i==0?upstreamPrevious:upstreamNext;button.Content=ReplicaPath(i==0?"M12,1 L1,12 L12,23":"M1,1 L12,12 L1,23",16,22,ModernControls.Brush("#E4D6B4"));button.HorizontalAlignment=i==0?HorizontalAlignment.Left:HorizontalAlignment.Right;button.VerticalAlignment=VerticalAlignment.Center;button.Margin=i==0?new Thickness(-18,0,0,0):new Thickness(0,0,-18,0);strip.Children.Add(button);}
            // A wheel-up (positive delta) scrolls left and a wheel-down scrolls right, by 360
            // times upstreamScale. The wheel is ignored when the matching pager is hidden, so it
            // stops at the ends. Marking the event handled keeps the board from scrolling it any
            // other way.
            board.ScrollChanged+=(_,__)=>UpdateReplicaRoomPaging();board.PreviewMouseWheel+=(sender,e)=>{if(e.Delta==0)return;bool previous=e.Delta>0;if((previous?upstreamPrevious:upstreamNext).Visibility!=Visibility.Visible)return;board.ScrollToHorizontalOffset(board.HorizontalOffset+(previous?-1:1)*360*upstreamScale);e.Handled=true;};
        }
        /// <summary>
        /// Only cards tagged with a room count. The left pager shows when the first card's left
        /// edge lies more than 2 units left of the board. The right pager shows when the last
        /// card's right edge passes the board width by more than 2; the 2-unit slack absorbs
        /// rounding. With no cards, or before the board has a width, both stay hidden. Example:
        /// scale 1.5 sizes each pager 48 by 132.
        /// </summary>
        private void UpdateReplicaRoomPaging(){
            if(upstreamPrevious==null)return;var cards=rooms.Children.OfType<FrameworkElement>().Where(x=>x.Tag is FixedLobbyRoom).ToArray();bool leftHidden=false,rightHidden=false;
            if(cards.Length>0&&board.ActualWidth>0){leftHidden=cards[0].TranslatePoint(new Point(),board).X<-2;rightHidden=cards[cards.Length-1].TranslatePoint(new Point(cards[cards.Length-1].ActualWidth,0),board).X>board.ActualWidth+2;}
            upstreamPrevious.Visibility=leftHidden?Visibility.Visible:Visibility.Collapsed;upstreamNext.Visibility=rightHidden?Visibility.Visible:Visibility.Collapsed;upstreamPrevious.Width=upstreamNext.Width=32*upstreamScale;upstreamPrevious.Height=upstreamNext.Height=88*upstreamScale;
        }
        private Border ReplicaLowerPanel(UIElement content,Thickness padding,Thickness margin){
            // Tag keeps the unscaled padding and margin, so rescaling can start from the originals
            // instead of compounding earlier scaling.
            var panel=new Border{Child=content,Tag=Tuple.Create(padding,margin),Padding=padding,Margin=margin,Background=ModernControls.Brush("#F50C151E"),BorderBrush=ModernControls.Brush("#293E4D"),BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(6)};
            sourceLowerPanels.Add(panel);return panel;
        }
        /// <summary>
        /// Multiplies every side by scale; for example (10,4,10,4) at 1.5 gives (15,6,15,6).
        /// </summary>
        private static Thickness ReplicaThickness(Thickness t,double scale){return new Thickness(t.Left*scale,t.Top*scale,t.Right*scale,t.Bottom*scale);}
        private static void SetReplicaScale(FrameworkElement element,double scale){
            // Reuses an existing ScaleTransform and writes to it only when the change exceeds
            // 0.0001, which avoids needless layout passes; any other kind of LayoutTransform is
            // replaced.
            if(element.LayoutTransform is System.Windows.Media.ScaleTransform transform){if(Math.Abs(transform.ScaleX-scale)>.0001)transform.ScaleX=transform.ScaleY=scale;}
            else element.LayoutTransform=new System.Windows.Media.ScaleTransform(scale,scale);
        }
        /// <summary>
        /// Returns a title, body text and a join button that opens the community page through the
        /// shell, so the system's default handler takes the address.
        /// </summary>
        private FrameworkElement ReplicaCommunityAnnouncement(){
            var pane=new StackPanel{Margin=new Thickness(0,16,0,0)};
            var title=DesktopText(FixedLobbyCopy.T("TEXT_LOBBY_COMMUNITY_TITLE"),16,ElectronDesktopTheme.Gold,true);title.Margin=new Thickness(0,0,0,8);pane.Children.Add(title);
            pane.Children.Add(DesktopOverlay.Body(FixedLobbyCopy.T("TEXT_LOBBY_COMMUNITY_BODY")));
            var card=DesktopButton(FixedLobbyCopy.T("TEXT_LOBBY_COMMUNITY_JOIN"),()=>{Process.Start(new ProcessStartInfo("https://community.example/lobby-group"){UseShellExecute=true});return Task.FromResult(false);},false);
            DesktopOverlay.ActionButton(card,false,false);card.HorizontalAlignment=HorizontalAlignment.Left;card.Margin=new Thickness(0,12,0,0);pane.Children.Add(card);
            return pane;
        }
        /// <summary>
        /// Items render as ActivePlayerTile with recycling virtualization and item-based scrolling,
        /// and horizontal scrolling is off so tiles stretch to the list width. The container
        /// template is a bare ContentPresenter, which drops the default item chrome and padding.
        /// </summary>
        private static void ConfigureReplicaActiveList(ListBox list){
            list.Padding=new Thickness(0);list.BorderThickness=new Thickness(0);list.Background=Brushes.Transparent;list.HorizontalContentAlignment=HorizontalAlignment.Stretch;
            list.ItemTemplate=new DataTemplate{VisualTree=new FrameworkElementFactory(typeof(ActivePlayerTile))};
            list.SetValue(VirtualizingStackPanel.IsVirtualizingProperty,true);list.SetValue(VirtualizingStackPanel.VirtualizationModeProperty,VirtualizationMode.Recycling);list.SetValue(ScrollViewer.CanContentScrollProperty,true);list.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty,ScrollBarVisibility.Disabled);
            var style=new Style(typeof(ListBoxItem));style.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty,HorizontalAlignment.Stretch));style.Setters.Add(new Setter(Control.PaddingProperty,new Thickness(0)));var template=new ControlTemplate(typeof(ListBoxItem));template.VisualTree=new FrameworkElementFactory(typeof(ContentPresenter));template.VisualTree.SetValue(FrameworkElement.HorizontalAlignmentProperty,HorizontalAlignment.Stretch);style.Setters.Add(new Setter(Control.TemplateProperty,template));list.ItemContainerStyle=style;
        }
        private static void ReplicaCompactText(TextBlock text){
            // Outside zh, the text is measured unwrapped at size 16; it keeps 16 if that is no
            // wider than 104, otherwise it drops to 14. A 14 line height with MaxHeight 28 allows
            // at most two wrapped lines. Example: text 120 wide at 16 is set to 14 and wraps.
            if(L.Current=="zh")return;text.FontFamily=FmRoomStyle.BodyFont;var unwrapped=new FormattedText(text.Text,CultureInfo.CurrentUICulture,FlowDirection.LeftToRight,new Typeface(text.FontFamily,text.FontStyle,text.FontWeight,text.FontStretch),16,text.Foreground);text.FontSize=unwrapped.Width<=104?16:14;text.LineHeight=14;text.LineStackingStrategy=LineStackingStrategy.BlockLineHeight;text.TextWrapping=TextWrapping.Wrap;text.TextTrimming=TextTrimming.None;text.TextAlignment=TextAlignment.Center;text.MaxHeight=28;
        }
        private FrameworkElement ReplicaSeat(FixedLobbyRoom room,FixedRoomMember member,int team,int slot,bool merged,bool joined,bool owner,bool editable){
            // When teams are merged, numbering continues across them, and the second team starts
            // after (Capacity+1)/2. Example: Capacity 10, team 1, slot 0 shows 5+0+1=6; Capacity 9
            // also gives 6 because the division rounds down.
            var row=new Grid{Height=25};row.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(26)});int displaySlot=merged?(team==0?slot+1:(room.Summary.Capacity+1)/2+slot+1):slot+1;var number=RoomText(displaySlot.ToString(),12,ModernControls.Brush("#8B9AA8"),false);row.Children.Add(number);
            // An empty seat is plain text unless the viewer has joined. In that case it becomes a
            // button that sends "move" with RADIANT or DIRE and the slot, enabled only while
            // session.Editable.
            if(member==null){row.ColumnDefinitions.Add(new ColumnDefinition());var empty=RoomText(FixedLobbyCopy.T("TEXT_HTTP_MATCH_048"),16,ModernControls.Brush("#91A5B0"),false);Grid.SetColumn(empty,1);row.Children.Add(empty);if(!joined)return row;var choose=ReplicaButton(L.T("选择席位"),()=>Act(()=>session.CommandAsync(room,"move",new Dictionary<string,object>{{"team",team==0?"RADIANT":"DIRE"},{"slot",slot}}),true,false),"profile",joined&&session.Editable);choose.Content=row;return choose;}
            // Optional columns get zero width when their flag is off, so owner, ready, rating and
            // ping always keep column indices 3 to 6.
            row.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(28)});row.ColumnDefinitions.Add(new ColumnDefinition());row.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(member.Owner?14:0)});row.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(member.Ready?16:0)});row.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(room.Mode=="RANK"?38:0)});row.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(string.IsNullOrEmpty(room.TargetServerId)?0:68)});
            var player=member.Id;var avatar=new Image{Width=22,Height=22,Stretch=System.Windows.Media.Stretch.UniformToFill};
            var details=ReplicaButton(member.Name,()=>OpenProfile(player),"profile",true);details.Content=Portrait(avatar);details.Margin=new Thickness(0,0,6,0);
            details.ContextMenu=PlayerMenu(player);details.ToolTip=L.T("Steam 个人资料");Grid.SetColumn(details,1);row.Children.Add(details);BindAvatar(avatar,player,null);
            var name=RoomText(member.Name,16,ModernControls.Brush("#F3F6FA"),true);BindName(name,player,"");var nameHost=ReplicaName(name);Grid.SetColumn(nameHost,2);row.Children.Add(nameHost);
            if(member.Owner){var mark=RoomText("★",14,ModernControls.Brush("#F5C56F"),false);mark.ToolTip=L.T("房主");Grid.SetColumn(mark,3);row.Children.Add(mark);}
            if(member.Ready){var check=ReplicaPath("M1,6 L5,10 L12,1",12,13,FmRoomStyle.Radiant);check.ToolTip=L.T("已确认");Grid.SetColumn(check,4);row.Children.Add(check);}
            // The rating shows only in rank rooms with a value; the tooltip repeats the full
            // number because fitting may shrink the visible text.
            if(room.Mode=="RANK"&&member.Rating.HasValue){var rating=RoomText(member.Rating.Value.ToString(),12,FmRoomStyle.FooterInk,false);rating.TextAlignment=TextAlignment.Right;FitReplicaText(rating,32,9);rating.ToolTip=member.Rating.Value.ToString();rating.Margin=new Thickness(2,0,2,0);Grid.SetColumn(rating,5);row.Children.Add(rating);}
            // The ping label is stored under "roomId|playerId", replacing any earlier label with
            // the same key.
            if(!string.IsNullOrEmpty(room.TargetServerId)){var ping=RoomText("",12,ModernControls.Brush("#91A5B0"),false);ping.TextAlignment=TextAlignment.Left;UpdatePing(ping,room,member);pingLabels[room.Summary.Id+"|"+player]=ping;var border=new Border{Child=ping,Margin=new Thickness(8,0,0,0),Padding=new Thickness(8,0,0,0),BorderBrush=ModernControls.Brush("#66567280"),BorderThickness=new Thickness(1,0,0,0)};Grid.SetColumn(border,6);row.Children.Add(border);}
            // The owner sees a kick control on every player but themself. It spans all seven
            // columns and is aligned right so it overlays the row's end, and it is visible only
            // while the mouse is over the row.
            if(owner&&!member.IsSelf){var kick=ReplicaButton(L.T("移出玩家"),()=>{ShowKick(room,member);return Task.FromResult(false);},"profile",editable);kick.Content=ReplicaPath("M2,2 L11,11 M11,2 L2,11",13,13,ModernControls.Brush("#F27D7D"));kick.Width=22;kick.HorizontalAlignment=HorizontalAlignment.Right;kick.Visibility=Visibility.Collapsed;kick.ToolTip=L.T("移出玩家")+" · "+member.Name;Grid.SetColumnSpan(kick,7);row.Children.Add(kick);
                row.MouseEnter+=(_,__)=>kick.Visibility=Visibility.Visible;row.MouseLeave+=(_,__)=>kick.Visibility=Visibility.Collapsed;}
            return row;
        }
        private Border ReplicaName(TextBlock text,bool center=false,double height=22){
            // A transparent background, unlike a null one, takes hit tests, so hover works across
            // the empty part of the name area.
            var host=new Border{Background=Brushes.Transparent,Height=height,Focusable=false,VerticalAlignment=VerticalAlignment.Center};host.Child=ReplicaScrollingName(text,host,center,height);return host;
        }
        /// <summary>
        /// At rest the text is fixed to the viewport width and ends in an ellipsis. On hover it is
        /// measured at full width, and if it fits it is centered when asked. After 0.6 s, an
        /// overflow of 2 or more starts a loop: scroll at 32 units per second with a 1 s minimum,
        /// hold 1.2 s, scroll back, hold 1.2 s. Example: an overflow of 96 gives 3 s of travel and
        /// an 8.4 s cycle.
        /// </summary>
        private FrameworkElement ReplicaScrollingName(TextBlock text,FrameworkElement target,bool center=false,double height=22){
            var viewport=new Grid{ClipToBounds=true,Height=height};var surface=new Canvas{Height=height};viewport.Children.Add(surface);surface.Children.Add(text);text.Height=height;
            var transform=new System.Windows.Media.TranslateTransform();text.RenderTransform=transform;
            var delay=new DispatcherTimer{Interval=TimeSpan.FromSeconds(0.6)};bool hovered=false;
            // Skipped while hovered, so size changes don't re-trim text that is scrolling.
            Action fit=()=>{if(hovered)return;text.Width=viewport.ActualWidth>0?viewport.ActualWidth:double.NaN;text.TextTrimming=TextTrimming.CharacterEllipsis;text.TextAlignment=center?TextAlignment.Center:TextAlignment.Left;Canvas.SetLeft(text,0);};
            // Clearing the animation before zeroing X is needed, because an active animation would
            // override the local value.
            Action stop=()=>{delay.Stop();transform.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty,null);transform.X=0;fit();};
            // Hover and MotionAllowed are checked again here because either may have changed
            // during the delay.
            delay.Tick+=(_,__)=>{delay.Stop();if(!hovered||!ModernControls.MotionAllowed)return;text.Measure(new Size(double.PositiveInfinity,height));double overflow=Math.Max(0,text.DesiredSize.Width-viewport.ActualWidth);if(overflow<2)return;double travelSeconds=Math.Max(1,overflow/32.0);var animation=new DoubleAnimationUsingKeyFrames{Duration=TimeSpan.FromSeconds(travelSeconds*2+2.4),RepeatBehavior=RepeatBehavior.Forever};animation.KeyFrames.Add(new LinearDoubleKeyFrame(0,KeyTime.FromTimeSpan(TimeSpan.Zero)));animation.KeyFrames.Add(new LinearDoubleKeyFrame(-overflow,KeyTime.FromTimeSpan(TimeSpan.FromSeconds(travelSeconds))));animation.KeyFrames.Add(new LinearDoubleKeyFrame(-overflow,KeyTime.FromTimeSpan(TimeSpan.FromSeconds(travelSeconds+1.2))));animation.KeyFrames.Add(new LinearDoubleKeyFrame(0,KeyTime.FromTimeSpan(TimeSpan.FromSeconds(travelSeconds*2+1.2))));animation.KeyFrames.Add(new LinearDoubleKeyFrame(0,KeyTime.FromTimeSpan(TimeSpan.FromSeconds(travelSeconds*2+2.4))));
                                                              transform.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty,animation);};
            viewport.SizeChanged+=(_,__)=>fit();viewport.Loaded+=(_,__)=>fit();
            // Hovered is set before stop, so stop's fit call returns early and the untrimmed width
            // set next stays in place.
            target.MouseEnter+=(_,__)=>{if(!ModernControls.MotionAllowed)return;hovered=true;stop();text.Width=double.NaN;text.TextTrimming=TextTrimming.None;text.Measure(new Size(double.PositiveInfinity,height));Canvas.SetLeft(text,center?Math.Max(0,(viewport.ActualWidth-text.DesiredSize.Width)/2):0);delay.Start();};
            // Unloading stops the timer and animation just as leaving does, so nothing keeps
            // ticking for a detached row.
            target.MouseLeave+=(_,__)=>{hovered=false;stop();};target.Unloaded+=(_,__)=>{hovered=false;stop();};
            return viewport;
        }
    }
}

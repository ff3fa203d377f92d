/*
 * Builds and refreshes the season leaderboard view and a player's personal result panels.
 * BuildLadderDesign creates the podium scene, the column header, a virtualised row host, the
 * empty-state text and a footer. UpdateDesktopLadderRows then filters ladderData by the search
 * box, puts the top three on the podium and hands the rest to the row host. Popups opened from a
 * row are tied to that row by WatchLadderPopup, which closes them once the row, account, board or
 * season no longer match the ones captured at opening. PersonalTotals and PersonalTrendChart
 * render totals and a per-day stacked bar chart.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using VerticalAlignment=System.Windows.VerticalAlignment;
namespace SelreRa
{
    internal sealed partial class RecordsWorkspace:Grid
    {
        /// <summary>
        /// WatchLadderPopup adds one check per open popup here, so raising this event re-tests
        /// every open popup at once; each check is removed again when its popup closes.
        /// </summary>
        private event Action ladderIdentityChanged;
        /// <summary>
        /// Either popup may not have been created yet, hence the null tests; closing them fires
        /// their Closed handlers, which drop the watchers.
        /// </summary>
        internal void CloseLadderIdentityPopups()
        {
            if(ladderCopyPopup!=null)ladderCopyPopup.IsOpen=false;
            if(ladderIdentityPopup!=null)ladderIdentityPopup.IsOpen=false;
        }
        /// <summary>
        /// Snapshots the state the popup was opened for (epoch, account session, player, board,
        /// season) and closes the popup as soon as any of them changes or the anchor is hidden or
        /// unloaded.
        /// </summary>
        private void WatchLadderPopup(Popup popup,FrameworkElement anchor,Grid row)
        {
            int revision=epoch;
            string accountKey=identity==null?null:identity.SessionKey;
            // A hard cast: the row's Tag must hold a dictionary when the popup is opened.
            IDictionary<string,object> entry=(IDictionary<string,object>)row.Tag;
            string id=V(entry,"playerId"),steam=LadderSteamId(entry),board=ladderBoard,season=ladderSeasonCode;
            Action check=delegate
            {
                // Re-read with "as" because by now the Tag may hold another entry, or nothing, if
                // the row was reused for a different player.
                IDictionary<string,object> current=row.Tag as IDictionary<string,object>;
                if(!anchor.IsVisible||!LadderCurrent(revision)||current==null||V(current,"playerId")!=id
                    ||LadderSteamId(current)!=steam||accountKey!=(identity==null?null:identity.SessionKey)
                    ||board!=ladderBoard||season!=ladderSeasonCode)popup.IsOpen=false;
            };
            DependencyPropertyChangedEventHandler visibility=delegate{check();};
            RoutedEventHandler unload=delegate{popup.IsOpen=false;};
            // Three triggers share one check: the anchor's visibility, its unload and the identity
            // event.
            anchor.IsVisibleChanged+=visibility;anchor.Unloaded+=unload;ladderIdentityChanged+=check;
            // Unsubscribing on close keeps the anchor and the event from holding handlers for
            // popups that are already shut.
            popup.Closed+=delegate{anchor.IsVisibleChanged-=visibility;anchor.Unloaded-=unload;ladderIdentityChanged-=check;};
        }
        private FrameworkElement PersonalTotals(IDictionary<string,object> totals)
        {
            StackPanel panel=new StackPanel();
            DockPanel header=new DockPanel();
            TextBlock sync=PersonalSyncLabel(totals);
            // The sync label is docked right and added before the title, because DockPanel gives
            // the remaining space to its last child.
            if(sync!=null){DockPanel.SetDock(sync,Dock.Right);header.Children.Add(sync);}
            header.Children.Add(T(L.T("服务端战绩汇总"),16,ElectronDesktopTheme.Ink,true));
            panel.Children.Add(header);
            TextBlock note=T(L.T("汇总与近期战报分别同步。"), 12, LadderQuiet, false);
            note.Margin=new Thickness(0,4,0,14);
            panel.Children.Add(note);
            UniformGrid grid=new UniformGrid{Columns=5};
            // The keys and labels are parallel arrays matched by index; the win rate is formatted
            // as a percentage, every other key as a plain count.
            string[] values={"matches","wins","losses","unknown","winRate"};
            string[] labels={"已计入场次","胜场","负场","未知胜负","胜率"};
            for(int i=0;i<values.Length;i++)
            {
                StackPanel stat=new StackPanel();stat.Children.Add(T(L.T(labels[i]),13,LadderQuiet,false));
                object value=Get(totals,values[i]);
                TextBlock number=T(values[i]=="winRate"?Percent(value):UsageNumber(value),30,ElectronDesktopTheme.Ink,true);
                number.Margin=new Thickness(0,6,0,0);stat.Children.Add(number);
                // The first cell has no left divider or padding, so the row starts flush; the
                // other four get a one-pixel divider and 24 of padding.
                grid.Children.Add(new Border{Child=stat,BorderThickness=new Thickness(i==0?0:1,0,0,0),Padding=new Thickness(i==0?0:24,0,0,2),BorderBrush=B("#14FFFFFF")});
            }
            panel.Children.Add(grid);
            return new Border{Child=panel,Margin=new Thickness(0,16,0,0),Padding=new Thickness(0,14,0,0),BorderBrush=B("#14FFFFFF"),BorderThickness=new Thickness(0,1,0,0)};
        }
        private FrameworkElement PersonalTrendChart(IDictionary<string,object>[] rows)
        {
            // Keyed by local calendar day and sorted, so bars run left to right in date order, and
            // each day holds counts indexed as win, loss, unknown.
            SortedDictionary<DateTime,int[]> days=new SortedDictionary<DateTime,int[]>();
            foreach(IDictionary<string,object> row in rows)
            {
                DateTimeOffset played;
                // A row whose createdAt is missing, not a string or unparsable is skipped, so it
                // counts in no day.
                if(!DateTimeOffset.TryParse(Get(row,"createdAt") as string,CultureInfo.InvariantCulture,DateTimeStyles.None,out played))continue;
                // The time is converted to the machine's local zone before the time of day is
                // dropped, so one UTC instant can fall on different days on different machines.
                DateTime date=played.LocalDateTime.Date;int[] counts;
                if(!days.TryGetValue(date,out counts))days.Add(date,counts=new int[3]);
                // PersonalResult must return 0, 1 or 2, matching the colour and label order below;
                // any other value throws.
                counts[PersonalResult(row)]++;
            }
            // Reached only when no row had a usable date.
            if(days.Count==0){TextBlock empty=T(L.T("暂无带有效日期的比赛记录。"),13,LadderQuiet,false);empty.Margin=new Thickness(14,16,14,16);return empty;}
            Brush[] colours={B("#73D3AC"),B("#EF93A3"),B("#AEADB2")};
            string[] labels={"胜利","失败","未知胜负"};
            Grid chart=new Grid{Height=204};
            // Three rows: the legend at 44, the plot taking the rest, and date labels at 34.
            chart.RowDefinitions.Add(new RowDefinition{Height=new GridLength(44)});chart.RowDefinitions.Add(new RowDefinition());chart.RowDefinitions.Add(new RowDefinition{Height=new GridLength(34)});
            StackPanel legend=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center};
            for(int kind=0;kind<labels.Length;kind++)
            {
                StackPanel item=new StackPanel{Orientation=Orientation.Horizontal,Margin=new Thickness(4,0,4,0)};
                item.Children.Add(new Border{Background=colours[kind],Width=25,Height=14,CornerRadius=new CornerRadius(4),Margin=new Thickness(0,0,5,0)});
                item.Children.Add(T(L.T(labels[kind]),12,LadderQuiet,false));legend.Children.Add(item);
            }
            chart.Children.Add(legend);
            // Every day in the map holds at least one game, so highest is at least 1 and the
            // divisions by ceiling below never see zero.
            int highest=days.Values.Max(delegate(int[] counts){return counts.Sum();});
            // Aims for about five gridline steps and rounds the top up to a whole step: highest 7
            // gives step 2 and ceiling 8, so lines at 0, 2, 4, 6, 8; highest 3 gives step 1 and
            // ceiling 3.
            int step=Math.Max(1,(int)Math.Ceiling(highest/5.0));
            int ceiling=((highest+step-1)/step)*step;
            Grid axis=new Grid{Margin=new Thickness(6,0,18,0)};Grid.SetRow(axis,1);chart.Children.Add(axis);
            for(int level=0;level<=ceiling;level+=step)
            {
                Border line=new Border{Height=1,Background=B("#1AFFFFFF"),VerticalAlignment=VerticalAlignment.Top,Margin=new Thickness(34,0,0,0)};
                TextBlock number=T(level.ToString(L.Culture),11,LadderQuiet,false);
                number.Width=26;number.TextAlignment=TextAlignment.Right;number.HorizontalAlignment=HorizontalAlignment.Left;number.VerticalAlignment=VerticalAlignment.Top;
                // The loop variable is copied because the delegate runs later, on SizeChanged,
                // when ActualHeight is known. For ceiling 8, level 2 and height 160 the line sits
                // 120 down; its number is raised 8 to centre on it.
                int value=level;Action place=delegate{double offset=axis.ActualHeight*(ceiling-value)/ceiling;line.RenderTransform=new TranslateTransform(0,offset);number.RenderTransform=new TranslateTransform(0,offset-8);};
                axis.Children.Add(line);axis.Children.Add(number);axis.SizeChanged+=delegate{place();};
            }
            // Plot and date strip share the 40 left margin that clears the axis numbers, so each
            // label sits under its bar.
            UniformGrid plot=new UniformGrid{Rows=1,Columns=days.Count,Margin=new Thickness(40,0,18,0)};Grid.SetRow(plot,1);chart.Children.Add(plot);
            UniformGrid dates=new UniformGrid{Rows=1,Columns=days.Count,Margin=new Thickness(40,0,18,0)};Grid.SetRow(dates,2);chart.Children.Add(dates);
            foreach(KeyValuePair<DateTime,int[]> day in days)
            {
                int[] count=day.Value;
                // The tooltip lists the date and all three counts, zero counts included.
                Grid bar=new Grid{MaxWidth=28,ToolTip=day.Key.ToString("d",L.Culture)+"\n"+string.Join(" · ",System.Linq.Enumerable.Select(System.Linq.Enumerable.Range(0,3),delegate(int i){return L.T(labels[i])+" "+count[i];}))};
                // A spacer row weighted by the gap to the ceiling makes each bar's height
                // total/ceiling of the plot: with ceiling 8 and counts 3,1,0 the rows weigh 4, 0,
                // 1 and 3.
                bar.RowDefinitions.Add(new RowDefinition{Height=new GridLength(ceiling-count.Sum(),GridUnitType.Star)});
                // Counting down puts unknown in grid row 1 at the top, loss in row 2 and win in
                // row 3 at the bottom, so wins form the base of each stack.
                for(int kind=2;kind>=0;kind--)
                {
                    bar.RowDefinitions.Add(new RowDefinition{Height=new GridLength(count[kind],GridUnitType.Star)});
                    Border part=new Border{Background=colours[kind]};Grid.SetRow(part,3-kind);bar.Children.Add(part);
                }
                plot.Children.Add(bar);
                TextBlock text=T(day.Key.ToString("M/d",L.Culture),11,LadderQuiet,false);text.VerticalAlignment=VerticalAlignment.Top;text.Margin=new Thickness(0,4,0,0);text.TextAlignment=TextAlignment.Center;dates.Children.Add(text);
            }
            // Shows only every n-th date so that each visible label has about 43 pixels: 30 days
            // across 600 pixels gives n = 3. Hidden labels still keep their column, and the Max
            // guards the first layout pass, when the width is 0.
            dates.SizeChanged+=delegate{int every=Math.Max(1,(int)Math.Ceiling(43.0*days.Count/Math.Max(1,dates.ActualWidth)));for(int index=0;index<dates.Children.Count;index++)dates.Children[index].Visibility=index%every==0?Visibility.Visible:Visibility.Hidden;};
            return chart;
        }
        /// <summary>
        /// Wraps the shared Action button with the themed style and a fixed 36 height; an icon
        /// swaps in a glyph template.
        /// </summary>
        private Button CompetitiveAction(string label,Func<Task> action,string icon=null)
        {
            Button result=Action(label,action);
            result.Style=ElectronDesktopTheme.Style("Button");
            result.Height=36;result.MinHeight=36;result.Padding=new Thickness(10,4,10,4);
            if(icon!=null)result.Template=LauncherGlyphs.ActionTemplate(icon);
            return result;
        }
        private Button CompetitiveTab(string label,Func<Task> action,bool selectedTab)
        {
            Button result=CompetitiveAction(label,action);
            result.Height=result.MinHeight=42;result.Padding=new Thickness(13,3,13,3);
            result.Background=Brushes.Transparent;
            result.Foreground=selectedTab?ElectronDesktopTheme.Gold:ElectronDesktopTheme.Muted;
            result.BorderBrush=selectedTab?ElectronDesktopTheme.Gold:Brushes.Transparent;
            result.BorderThickness=new Thickness(0,0,0,selectedTab?2:0);
            // A local Template value would override the template from the tab style, so it is
            // cleared before the style is assigned.
            result.ClearValue(Control.TemplateProperty);
            result.Style=ElectronDesktopTheme.Style("CompetitiveTab");
            return result;
        }
        private void BuildLadderDesign()
        {
            // Footers from earlier builds are tagged and removed first so rebuilding never stacks
            // them; ToArray lets the removal happen outside the enumeration.
            foreach(FrameworkElement old in body.Children.OfType<FrameworkElement>().Where(delegate(FrameworkElement element){return Equals(element.Tag,"ladder-footer");}).ToArray())body.Children.Remove(old);
            // Cached row views point at the rows being discarded, so the cache starts empty.
            ladderViews.Clear();
            content.Children.Clear();dataHeader.Children.Clear();
            // At 1190 wide or less the side margins shrink to RailGap.
            body.Margin=new Thickness(ActualWidth<=1190?RailGap:24,0,ActualWidth<=1190?RailGap:24,12);
            dataHeader.Background=content.Background=Brushes.Transparent;
            content.HorizontalAlignment=HorizontalAlignment.Stretch;
            ladderPodium=new Grid{HorizontalAlignment=HorizontalAlignment.Stretch};
            Grid scene=new Grid();
            scene.Children.Add(new Border{Background=new ImageBrush(FixedLobbySurface.DesktopAsset("PodiumCitadel",1920)){Stretch=Stretch.UniformToFill,AlignmentY=AlignmentY.Center}});
            LinearGradientBrush fade=new LinearGradientBrush();fade.StartPoint=new Point(0,0);fade.EndPoint=new Point(0,1);
            fade.GradientStops.Add(new GradientStop(Color.FromArgb(136,23,24,28),0));
            fade.GradientStops.Add(new GradientStop(Color.FromArgb(184,23,24,28),.36));
            fade.GradientStops.Add(new GradientStop(Color.FromRgb(23,24,28),.98));
            scene.Children.Add(new Border{Background=fade});
            scene.Children.Add(ladderPodium);
            ladderPodiumScene=new Border{Child=scene};
            content.Children.Add(ladderPodiumScene);
            ladderColumnHeader=DataGrid(false);
            SizeLadderColumns(ladderColumnHeader);
            ladderColumnHeader.Height=34;
            DataCell(ladderColumnHeader,T(L.T("位置"),13,LadderQuiet,false),0,false);
            DataCell(ladderColumnHeader,T(L.T("玩家"),13,LadderQuiet,false),1,false);
            DataCell(ladderColumnHeader,T(ValueLabel,13,LadderQuiet,false),2,true);
            // The match-count column is left out on the score board.
            if(ladderBoard!="score")
            DataCell(ladderColumnHeader,T(L.T("有记录场次"),13,LadderQuiet,false),3,true);
            foreach(FrameworkElement cell in ladderColumnHeader.Children)cell.Margin=new Thickness(14,3,18,3);
            ((FrameworkElement)ladderColumnHeader.Children[0]).Margin=new Thickness(12,3,4,3);
            ladderTableFrame=new Border{Child=ladderColumnHeader,Background=B("#202126")};
            content.Children.Add(ladderTableFrame);
            ladderEntries=new ViewportRows(reportScroll,content,46);
            content.Children.Add(ladderEntries);
            // Rows get their rank from ladderData, not from the filtered list, so a search hit
            // keeps its real place.
            ladderEntries.CreateRow=delegate(object raw,int index){return CreateLadderRow((IDictionary<string,object>)raw,ladderData.IndexOf((IDictionary<string,object>)raw));};
            ladderEntries.ReleaseRow=delegate(FrameworkElement frame)
            {
                // Unwraps frame to inner border to row grid; this relies on the row layout made by
                // CreateLadderRow.
                Grid released=(Grid)((Border)((Border)frame).Child).Child;
                int id=Int(Get((IDictionary<string,object>)released.Tag,"playerId"));
                Grid published;
                // The cache entry is removed only if it still points at this exact grid, so a
                // newer view of the same player survives.
                if(ladderViews.TryGetValue(id,out published)&&object.ReferenceEquals(published,released))ladderViews.Remove(id);
            };
            ladderEmpty=T(L.T("数据结算中，等待公布"),14,LadderQuiet,false);
            ladderEmpty.Margin=new Thickness(16,70,16,40);ladderEmpty.TextAlignment=TextAlignment.Center;ladderEmpty.TextWrapping=TextWrapping.Wrap;
            content.Children.Add(ladderEmpty);
            DockPanel footer=new DockPanel{LastChildFill=true,MinHeight=48};
            ladderMore=LadderReadAction(true);
            ladderMore.Style=ElectronDesktopTheme.Style("Button");ladderMore.MinHeight=36;ladderMore.Height=36;ladderMore.Foreground=ElectronDesktopTheme.Gold;
            ladderMore.Margin=new Thickness(10,6,0,6);DockPanel.SetDock(ladderMore,Dock.Right);footer.Children.Add(ladderMore);
            ladderCount=T("",12,LadderQuiet,false);ladderCount.Margin=new Thickness(12,0,0,0);DockPanel.SetDock(ladderCount,Dock.Right);footer.Children.Add(ladderCount);
            StackPanel notices=new StackPanel{VerticalAlignment=VerticalAlignment.Center};
            ladderIdentityNote=T("",12,LadderQuiet,false);ladderIdentityNote.TextWrapping=TextWrapping.Wrap;notices.Children.Add(ladderIdentityNote);
            ladderAppendError=T("",12,Loss,false);ladderAppendError.TextWrapping=TextWrapping.Wrap;notices.Children.Add(ladderAppendError);
            footer.Children.Add(notices);
            ladderFooter=new Border{Child=footer,Tag="ladder-footer",BorderBrush=B("#17FFFFFF"),BorderThickness=new Thickness(0,1,0,0)};
            while(body.RowDefinitions.Count<3)body.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
            Grid.SetRow(ladderFooter,2);
            body.Children.Add(ladderFooter);
            ladderError=T("",12,Loss,false);ladderError.TextWrapping=TextWrapping.Wrap;
            BuildLadderSeasonChoices();
            dataHeader.Children.Add(ladderError);
            // The layout width never drops below 640.
            ArrangeLadderEntries(Math.Max(640,reportScroll.ViewportWidth));
        }
        private void UpdateDesktopLadderRows(bool clear)
        {
            // Whitespace-only input counts as no search.
            string term=ladderSearch==null?"":ladderSearch.Text.Trim();bool searching=term.Length>0;
            // Entering or leaving search changes which rows are on the podium, so cached views and
            // the podium are dropped.
            if(clear||searching!=ladderFiltering){ladderViews.Clear();ladderPodium.Children.Clear();}
            ladderFiltering=searching;
            ladderVisible.Clear();ladderVisible.AddRange(ladderData.Where(delegate(IDictionary<string,object> row)
            {return !searching||new[]{V(row,"nickname"),V(row,"playerId"),V(row,"steamId"),V(row,"dotaId")}.Any(delegate(string value){return L.Culture.CompareInfo.IndexOf(value,term,CompareOptions.IgnoreCase)>=0;});}));
            // The podium always comes from the unfiltered top three, and it is skipped entirely
            // while searching.
            if(!searching)for(int rank=0;rank<Math.Min(3,ladderData.Count);rank++)
            {
                IDictionary<string,object> row=ladderData[rank];int id=Int(Get(row,"playerId"));
                Grid item;
                if(!ladderViews.TryGetValue(id,out item))ladderPodium.Children.Add(CreateLadderRow(row,rank));
                else
                {
                    // A podium view already present is refreshed in place: the new row goes in its
                    // Tag, the column-2 value text is updated and the own-player mark is
                    // reapplied.
                    item.Tag=row;item.Children.OfType<TextBlock>().First(delegate(TextBlock text){return Grid.GetColumn(text)==2;}).Text=LadderValue(row);
                    MarkLadderPlayer(item,ownPlayerId.HasValue&&id==ownPlayerId.Value);
                }
            }
            // Outside search the first three are already on the podium, so the table skips them.
            ladderEntries.SetItems(ladderVisible.Skip(searching?0:3).Cast<object>());
            ladderPodiumScene.Visibility=!searching&&ladderData.Count>0?Visibility.Visible:Visibility.Collapsed;
            // The table header shows only when there are rows beyond the podium, or any hit while
            // searching.
            ladderTableFrame.Visibility=ladderVisible.Count>(searching?0:3)?Visibility.Visible:Visibility.Collapsed;
            // The empty text waits until data has loaded, so it never shows during the first
            // fetch.
            ladderEmpty.Visibility=ladderLoaded&&ladderVisible.Count==0?Visibility.Visible:Visibility.Collapsed;
            if(searching&&ladderVisible.Count==0)ladderEmpty.Text=L.T("没有匹配的玩家");
            if(ladderCount!=null)ladderCount.Text=searching?L.F("{0} / {1} 位玩家",ladderVisible.Count,ladderData.Count):L.F("已加载 {0} 位玩家",ladderData.Count);
            ArrangeLadderEntries(Math.Max(640,reportScroll.ViewportWidth));
        }
    }
}

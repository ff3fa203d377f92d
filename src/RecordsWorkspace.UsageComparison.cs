/*
 * Builds three parts of the records statistics views: a side-by-side comparison table of chosen
 * heroes or abilities, a top-ten horizontal bar chart for the current sort metric, and the
 * personal statistics summary with its recent-match rows. The comparison and the chart both read
 * the shared StatisticsMemory (Selected, Rows, Sort, Offset, ChartOpen, ComparisonOpen) and the
 * usageMatched array. Their buttons change that state and then rebuild through RenderUsageAtOffset
 * or UpdateUsageChart. A recent-match row of the personal statistics opens that match's report.
 */
using System; using System.Collections.Generic;
using System.Linq; using System.Threading.Tasks;
using System.Windows; using System.Windows.Automation; using System.Windows.Controls; using System.Windows.Input; using System.Windows.Media;
namespace SelreRa {
internal sealed partial class RecordsWorkspace : Grid {
  void BuildUsageComparison(bool abilities,StatisticsMemory state) {
    string collection=abilities?"abilities":"heroes",key=abilities?"ability":"hero";
    // Rows are resolved in selection order, and identifiers missing from state.Rows are dropped.
    // The table can therefore have fewer columns than Selected.Count, while the header counter
    // still shows Selected.Count.
    var rows=state.Selected.Select(identifier=>state.Rows.FirstOrDefault(row=>V(row,key)==identifier)).Where(row=>row!=null).ToArray();
    var panel=new StackPanel();
    var controls=new StackPanel{Margin=new Thickness(12,12,12,16)};
    var header=new DockPanel();
    // Closing the comparison keeps the selection, rebuilds the list at the saved offset and moves
    // focus back to the compare control; the task result is always false.
    var back=CompetitiveAction("返回统计列表",()=>{state.ComparisonOpen=false;RenderUsageAtOffset(abilities,state,false,state.Offset);usageCompare.Focus();return Task.FromResult(false);},"back");
    DockPanel.SetDock(back,Dock.Right);header.Children.Add(back);
    // Clearing empties the selection as well as closing the comparison, so the list rebuilds with
    // nothing selected.
    var clear=CompetitiveAction("清空选择",()=>{state.Selected.Clear();state.ComparisonOpen=false;RenderUsageAtOffset(abilities,state,false,state.Offset);usageCompare.Focus();return Task.FromResult(false);});
    DockPanel.SetDock(clear,Dock.Right);header.Children.Add(clear);
    var title=new StackPanel{Orientation=Orientation.Horizontal};title.Children.Add(T(L.T("所选项目对比"),20,ElectronDesktopTheme.Ink,true));var chosen=T(state.Selected.Count+" / 3",12,LadderQuiet,false);chosen.Margin=new Thickness(16,0,0,0);title.Children.Add(chosen);header.Children.Add(title);controls.Children.Add(header);var status=T(L.T("所选项目来自当前已应用日期范围，不受列表搜索和样本筛选影响。"),13,LadderQuiet,false);status.TextWrapping=TextWrapping.Wrap;status.Margin=new Thickness(0,10,0,0);controls.Children.Add(status);panel.Children.Add(new Border{Child=controls,Background=ElectronDesktopTheme.Room});
    var grid=new Grid();
    grid.ColumnDefinitions.Add(new ColumnDefinition());
    // One label column plus one column per resolved row; with no resolved rows only the label
    // column remains.
    for(int column=0;column<rows.Length;column++)grid.ColumnDefinitions.Add(new ColumnDefinition());
    // Five fixed row heights, one for each entry in labels below and in the same order: item
    // header, appearances, pick rate, wins over valid, win rate.
    foreach(double height in new[]{72d,52d,60d,52d,60d})grid.RowDefinitions.Add(new RowDefinition{Height=new GridLength(height)});
    var labels=new[]{"指标","出场次数","出场占比","胜利 / 有效人次","胜率"};
    // Only rows 2 and 4 get scale hints, because those are the two rows drawn with bars by
    // UsageComparisonRate.
    for(int row=0;row<5;row++){var label=new StackPanel{VerticalAlignment=VerticalAlignment.Center};label.Children.Add(T(L.T(labels[row]),13,ElectronDesktopTheme.Ink,true));if(row==2||row==4){var hint=T(L.T(row==2?"所选最高占比为满格":"固定刻度 0–100%"),11,LadderQuiet,false);hint.Margin=new Thickness(0,3,0,0);label.Children.Add(hint);}var cell=new Border{Child=label,Padding=new Thickness(12,6,12,6),BorderBrush=B("#0BFFFFFF"),BorderThickness=new Thickness(0,0,1,1),Background=row==0?ElectronDesktopTheme.Room:Brushes.Transparent};Grid.SetRow(cell,row);grid.Children.Add(cell);}
    // Pick-rate bars are scaled against the highest pick rate among the compared rows. For pick
    // rates 0.2 and 0.1, maxPick is 0.2, so the bars are full and half. With no rows the maximum
    // defaults to 0.
    decimal maxPick=rows.Select(row=>DecimalValue(Get(row,"pickRate"))).DefaultIfEmpty(0m).Max();
    // Removing an item rebuilds the whole view, which destroys the focused button, so the code
    // first records whether a button had focus. The focus move is queued at Loaded priority so it
    // runs after the new elements exist. It goes to the compare control if the last item was
    // removed, otherwise to the first focusable element in content.
    for(int item=0;item<rows.Length;item++){var row=rows[item];string identifier=V(row,key);var cellPanel=new DockPanel{LastChildFill=true};var actionButton=CompetitiveAction("移出对比",()=>{bool restoreFocus=Keyboard.FocusedElement is Button;state.Selected.Remove(identifier);if(state.Selected.Count==0)state.ComparisonOpen=false;RenderUsageAtOffset(abilities,state,false,state.Offset);if(restoreFocus)Dispatcher.BeginInvoke(new Action(()=>{if(!state.ComparisonOpen)usageCompare.Focus(); else content.MoveFocus(new TraversalRequest(FocusNavigationDirection.First));}),System.Windows.Threading.DispatcherPriority.Loaded);return Task.FromResult(false);});actionButton.Content=LauncherGlyphs.Create("close",14,LadderQuiet);actionButton.Width=28;actionButton.MinHeight=actionButton.Height=28;actionButton.Padding=new Thickness(4);DockPanel.SetDock(actionButton,Dock.Right);cellPanel.Children.Add(actionButton);var itemIcon=Picture(collection,identifier,abilities?36:54,abilities?36:31);itemIcon.Margin=new Thickness(0,0,10,0);DockPanel.SetDock(itemIcon,Dock.Left);cellPanel.Children.Add(itemIcon);var itemText=T(QueryGameCatalog.Name(collection,identifier),16,ElectronDesktopTheme.Ink,true);itemText.TextWrapping=TextWrapping.Wrap;cellPanel.Children.Add(itemText);
      // Win rate is passed a maximum of 1, so its bar is an absolute 0–100% scale, while pick rate
      // is relative to maxPick.
      var values=new FrameworkElement[]{cellPanel,T(UsageNumber(Get(row,"appearances")),18,ElectronDesktopTheme.Ink,false),UsageComparisonRate(Get(row,"pickRate"),maxPick,ElectronDesktopTheme.Gold),T(UsageNumber(Get(row,"wins"))+" / "+UsageNumber(Get(row,"valid")),18,ElectronDesktopTheme.Ink,false),UsageComparisonRate(Get(row,"winRate"),1,ElectronDesktopTheme.Radiant)};
      // The last column drops its right border. Row 0, the item header, gets the Room background
      // to match the label column.
      for(int metric=0;metric<values.Length;metric++){var cell=new Border{Child=values[metric],Padding=new Thickness(12,6,12,6),BorderBrush=B("#0BFFFFFF"),BorderThickness=new Thickness(0,0,item+1<rows.Length?1:0,1),Background=metric==0?ElectronDesktopTheme.Room:Brushes.Transparent};Grid.SetColumn(cell,item+1);Grid.SetRow(cell,metric);grid.Children.Add(cell);}
    }panel.Children.Add(grid);var note=T(L.T("胜率按有效人次计算；样本较少时不宜仅凭胜率判断强弱。"),13,LadderQuiet,false);note.TextWrapping=TextWrapping.Wrap;note.Margin=new Thickness(12,12,12,16);panel.Children.Add(note);content.Children.Add(panel);
  }
  /// <summary>
  /// The percentage text is always shown; the bar appears only when value is non-null. Fill is
  /// value/maximum clamped to 0–1 and split into two star columns: 0.1 against 0.2 gives 0.5 and
  /// 0.5, a half-filled bar. A maximum of zero or less gives an empty bar.
  /// </summary>
  static FrameworkElement UsageComparisonRate(object value,decimal maximum,Brush color){
    var panel=new StackPanel{VerticalAlignment=VerticalAlignment.Center};panel.Children.Add(T(Percent(value),18,ElectronDesktopTheme.Ink,false));
    if(value!=null){double width=maximum<=0?0:Math.Max(0,Math.Min(1,(double)(DecimalValue(value)/maximum)));var bar=new Grid{Height=3,Width=140,MaxWidth=140,HorizontalAlignment=HorizontalAlignment.Left,Margin=new Thickness(0,6,0,0),Background=B("#338093A4")};bar.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(width,GridUnitType.Star)});bar.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1-width,GridUnitType.Star)});bar.Children.Add(new Border{Background=color});panel.Children.Add(bar);}return panel;
  }
  /// <summary>
  /// The chart shows only while it is open, the comparison is closed and at least one row matches,
  /// which guarantees shown below is never empty. Sorts other than winRate, pickRate and valid are
  /// charted as appearances; the two rate metrics are labelled as percentages.
  /// </summary>
  void UpdateUsageChart(bool abilities,StatisticsMemory state){if(usageChart==null)return;usageChart.Visibility=state.ChartOpen&&!state.ComparisonOpen&&usageMatched.Length>0?Visibility.Visible:Visibility.Collapsed;if(usageChart.Visibility!=Visibility.Visible)return;string metric=state.Sort=="winRate"||state.Sort=="pickRate"||state.Sort=="valid"?state.Sort:"appearances";bool ratio=metric=="winRate"||metric=="pickRate";string label=L.T(metric=="winRate"?"胜率":metric=="pickRate"?"出场占比":metric=="valid"?"有效人次":"出场次数");
    // Closing sets ChartOpen false and calls this method again, which collapses the host before
    // focus returns to the toggle.
    var surface=new DockPanel();var header=new DockPanel{Margin=new Thickness(12,6,8,4)};var close=CompetitiveAction("关闭图表",()=>{state.ChartOpen=false;UpdateUsageChart(abilities,state);usageChartToggle.Focus();return Task.FromResult(false);});close.Content=LauncherGlyphs.Create("close",14,LadderQuiet);close.Width=28;close.MinHeight=close.Height=28;close.Padding=new Thickness(4);DockPanel.SetDock(close,Dock.Right);header.Children.Add(close);var titleBox=new StackPanel();titleBox.Children.Add(T(L.T("当前排序前 10 项")+" · "+label,13,ElectronDesktopTheme.Ink,true));var meta=T(L.T("表格保留全部筛选结果。"),12,LadderQuiet,false);meta.Margin=new Thickness(0,5,0,0);titleBox.Children.Add(meta);header.Children.Add(titleBox);var control=new Border{Child=header,BorderBrush=ElectronDesktopTheme.Line,BorderThickness=new Thickness(0,0,0,1)};DockPanel.SetDock(control,Dock.Top);surface.Children.Add(control);
    // Win rate uses a fixed axis of 1 with 0.25 steps. Other metrics take the top-ten maximum,
    // floored at 0.000001 so Log10 stays finite. The step is the first of 1, 2, 2.5, 5 or 10 times
    // a power of ten that reaches a quarter of the maximum, and the axis is then rounded up to
    // whole steps. Example: maximum 37, quarter 9.25, unit 1, step 10, axis 40.
    var plotGrid=new Grid{Margin=new Thickness(12,10,24,4)};plotGrid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(130)});plotGrid.ColumnDefinitions.Add(new ColumnDefinition());plotGrid.RowDefinitions.Add(new RowDefinition());plotGrid.RowDefinitions.Add(new RowDefinition{Height=new GridLength(24)});var shown=usageMatched.Take(10).ToArray();double rawMaximum=metric=="winRate"?1:(double)shown.Select(row=>DecimalValue(Get(row,metric))).DefaultIfEmpty(0m).Max();rawMaximum=Math.Max(0.000001,rawMaximum);double step;if(metric=="winRate"){step=.25;}else{double unit=Math.Pow(10,Math.Floor(Math.Log10(rawMaximum/4)));step=new[]{1d,2d,2.5d,5d,10d}.First(candidate=>candidate*unit>=rawMaximum/4)*unit;rawMaximum=Math.Ceiling(rawMaximum/step)*step;}
    // The interval count is at least 1, which keeps the tick divisions below from dividing by
    // zero; the 37 example gives 4, and win rate always gives 4.
    int intervals=Math.Max(1,(int)Math.Round(rawMaximum/step));var plot=new Grid();Grid.SetColumn(plot,1);plotGrid.Children.Add(plot);
    // The loop variable is copied into at because the SizeChanged handlers run later and must each
    // keep their own tick. Every gridline and label is repositioned whenever the plot resizes.
    // Each label is measured once to fix its width, centred on its tick and clamped so it never
    // spills past the plot's edges.
    for(int tick=0;tick<=intervals;tick++){double value=tick/(double)intervals;var line=new Border{Width=1,Background=ElectronDesktopTheme.Line,HorizontalAlignment=HorizontalAlignment.Left};Grid.SetRowSpan(line,shown.Length);plot.Children.Add(line);int at=tick;plot.SizeChanged+=(_,__)=>line.Margin=new Thickness(plot.ActualWidth*at/intervals,0,0,0);var text=T(ratio?(value*rawMaximum*100).ToString("0.##",L.Culture)+"%":(value*rawMaximum).ToString("N0",L.Culture),11,LadderQuiet,false);text.Measure(new Size(double.PositiveInfinity,double.PositiveInfinity));double labelWidth=text.DesiredSize.Width;text.Width=labelWidth;text.TextTrimming=TextTrimming.None;text.HorizontalAlignment=HorizontalAlignment.Left;Grid.SetColumn(text,1);Grid.SetRow(text,1);plotGrid.Children.Add(text);plotGrid.SizeChanged+=(_,__)=>text.Margin=new Thickness(Math.Max(0,Math.Min(plot.ActualWidth-labelWidth,plot.ActualWidth*at/intervals-labelWidth/2)),0,0,0);}
    // Each shown item gets one plot row, and the plot area is kept at least 9 units tall per item.
    for(int row=0;row<shown.Length;row++){plotGrid.RowDefinitions[0].MinHeight=shown.Length*9;plot.RowDefinitions.Add(new RowDefinition());}
    // The name column uses the same number of rows as the plot, so each name lines up with its
    // bar.
    var labels=new Grid();for(int row=0;row<shown.Length;row++)labels.RowDefinitions.Add(new RowDefinition());plotGrid.Children.Add(labels);
    // Bar fill is the value over the axis maximum, clamped to 0–1. Bar height comes from the host
    // height, (Height−90)/10−3, clamped between 4 and 18; a 300-high host gives 18. The tooltip
    // shows the name and the formatted value.
    for(int row=0;row<shown.Length;row++){var item=shown[row];string name=QueryGameCatalog.Name(abilities?"abilities":"heroes",V(item,abilities?"ability":"hero"));var nameLabel=T(name,10,ElectronDesktopTheme.Ink,false);nameLabel.TextAlignment=TextAlignment.Right;nameLabel.LineHeight=11;nameLabel.LineStackingStrategy=LineStackingStrategy.BlockLineHeight;nameLabel.Margin=new Thickness(0,0,8,0);Grid.SetRow(nameLabel,row);labels.Children.Add(nameLabel);double width=Math.Max(0,Math.Min(1,(double)DecimalValue(Get(item,metric))/rawMaximum));var bar=new Grid{Height=Math.Min(18,Math.Max(4,(usageChart.Height-90)/10-3)),MaxHeight=18,VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(0,1,0,1),ToolTip=name+" · "+(ratio?Percent(Get(item,metric)):UsageNumber(Get(item,metric)))};bar.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(width,GridUnitType.Star)});bar.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1-width,GridUnitType.Star)});bar.Children.Add(new Border{Background=metric=="winRate"?ElectronDesktopTheme.Radiant:ElectronDesktopTheme.Gold,CornerRadius=new CornerRadius(0,3,3,0)});Grid.SetRow(bar,row);plot.Children.Add(bar);}
    // The host's child is replaced on every call, so the previous surface and its SizeChanged
    // handlers are discarded.
    surface.Children.Add(plotGrid);usageChart.Child=surface;
  }
  static Border PersonalCard(UIElement child)=>new Border{Child=child,Background=B("#73191A1F"),CornerRadius=new CornerRadius(6),BorderBrush=B("#14FFFFFF"),BorderThickness=new Thickness(1)};
  /// <summary>
  /// Prefers freshness.lastSyncedAt and falls back to sync.sourceReadStartedAt. It returns null
  /// when no time formats, so callers must handle null. A stale sync changes both the wording and
  /// the colour.
  /// </summary>
  static TextBlock PersonalSyncLabel(IDictionary<string,object> source){var freshness=Get(source,"freshness") as IDictionary<string,object>;var sync=Get(source,"sync") as IDictionary<string,object>;string value=DisplayTime(Get(freshness,"lastSyncedAt")??Get(sync,"sourceReadStartedAt"),"yyyy/MM/dd HH:mm");if(string.IsNullOrWhiteSpace(value)||value=="—")return null;bool stale=Equals(Get(sync,"stale"),true);return T(L.T(stale?"数据更新延迟":"数据同步时间")+" "+value,12,stale?ElectronDesktopTheme.Gold:LadderQuiet,false);}
  /// <summary>
  /// Codes a result as 0 win, 1 loss or 2 unknown. A boolean isWinner takes priority; otherwise the
  /// outcome text "1" or "0" decides, and anything else is unknown.
  /// </summary>
  static int PersonalResult(IDictionary<string,object> row){object win=Get(row,"isWinner");if(win is bool)return Equals(win,true)?0:1;string value=V(row,"outcome");return value=="1"?0:value=="0"?1:2;}
  /// <summary>
  /// Clicking opens the match's report on the records page, with the same revision and request.
  /// The thumbnail shows the first
  /// hero, or a drawn placeholder shape if none. Only rows flagged as separators get a top border.
  /// The automation name joins hero, outcome, KDA and time so screen readers announce the whole
  /// row.
  /// </summary>
  Button PersonalMatchButton(IDictionary<string,object> row,bool separator,int revision,int request){var reportId=Int(Get(row,"reportId"));var button=CompetitiveAction("查看战报",()=>OpenPersonalReportAsync(reportId,revision,request));button.Height=78;button.Padding=new Thickness(0,8,0,8);button.HorizontalContentAlignment=HorizontalAlignment.Stretch;button.BorderThickness=new Thickness(0,separator?1:0,0,0);button.BorderBrush=B("#14FFFFFF");var panel=new DockPanel();var chevron=LauncherGlyphs.Create("back",15,ElectronDesktopTheme.Ink);chevron.RenderTransformOrigin=new Point(.5,.5);chevron.RenderTransform=new RotateTransform(180);DockPanel.SetDock(chevron,Dock.Right);panel.Children.Add(chevron);var heroIds=Strings(Get(row,"heroes"));var picture=heroIds.Length==0?null:Picture("heroes",heroIds[0],58,33);var thumb=new Border{Width=58,Height=33,CornerRadius=new CornerRadius(4),BorderBrush=B("#14FFFFFF"),BorderThickness=new Thickness(1),Margin=new Thickness(0,0,12,0),VerticalAlignment=VerticalAlignment.Center};if(picture!=null)thumb.Child=picture;else thumb.Child=new System.Windows.Shapes.Path{Width=13,Height=15,Stretch=Stretch.Uniform,Stroke=LadderQuiet,StrokeThickness=1.5,HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center,Data=Geometry.Parse("M 10 2 L 17 5 V 11 Q 17 16 10 20 Q 3 16 3 11 V 5 Z")};panel.Children.Add(thumb);string hero=heroIds.Length==0?L.T("尚未检测"):string.Join(" / ",heroIds.Select(id=>QueryGameCatalog.Name("heroes",id)));int result=PersonalResult(row);var stack=new StackPanel{VerticalAlignment=VerticalAlignment.Center};var top=new DockPanel{HorizontalAlignment=HorizontalAlignment.Left};top.Children.Add(T(hero,14,ElectronDesktopTheme.Ink,true));string symbol=result==2?"":"• ";string outcome=result==0?"胜利":result==1?"失败":"未知胜负";var outcomeText=T(symbol+L.T(outcome),12,result==1?ElectronDesktopTheme.Dire:result==0?ElectronDesktopTheme.Radiant:LadderQuiet,false);outcomeText.Margin=new Thickness(10,0,0,0);top.Children.Add(outcomeText);stack.Children.Add(top);var supplement=new WrapPanel{Margin=new Thickness(0,9,0,0)};string kda=V(row,"kills")+" / "+V(row,"deaths")+" / "+V(row,"assists");supplement.Children.Add(T(kda,13,ElectronDesktopTheme.Ink,true));var time=T(DisplayTime(Get(row,"createdAt"),"yyyy/MM/dd HH:mm"),13,LadderQuiet,false);time.Margin=new Thickness(12,0,0,0);supplement.Children.Add(time);stack.Children.Add(supplement);panel.Children.Add(stack);button.Content=panel;AutomationProperties.SetName(button,L.T("查看战报")+" · "+hero+" · "+outcomeText.Text+" · "+kda+" · "+time.Text);return button;}
}}

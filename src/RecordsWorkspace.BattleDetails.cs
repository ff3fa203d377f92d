/*
 * Builds a player-detail popup for one match row, sizes the ten-column match grid to the host's
 * width and height, and assembles the statistics headings. ShowBattlePlayerDetails reads the
 * player dictionary, lays out a header and a scrolling body, and keeps the open popup in
 * battlePlayerDetails so CloseBattleDetails can dismiss it. BattleDensity turns the report host's
 * height into a scale factor, and SizeBattleGrid uses it with BattleSize to set column widths,
 * font sizes and icon sizes. UsageMemory keeps one cached 30-day range per statistics page (key 2
 * for heroes, 3 for abilities), matching the page numbers that the heading tabs pass to
 * SelectPageAsync.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;

namespace SelreRa
{
sealed partial class RecordsWorkspace:Grid
{
 void ShowBattlePlayerDetails(Button anchor,IDictionary<string,object> player)
 {
  // Closing any earlier popup first means only one detail or asset popup is ever open.
  CloseBattleDetails();
  Popup popup=new Popup {PlacementTarget=anchor,Placement=PlacementMode.Custom,AllowsTransparency=true,StaysOpen=false};
  // Positions the popup inside this workspace with a 12px margin. It prefers 8px below the anchor,
  // then 8px above, and otherwise pins it as low as fits. The result is an offset from the
  // anchor's own origin. For example, with the anchor at (700,300), a 620-wide panel and a
  // workspace 1000 wide, left becomes 368 and the offset X is -332.
  popup.CustomPopupPlacementCallback=delegate(Size panel,Size trigger,Point offset)
  {
   Point relative=anchor.TranslatePoint(new Point(0,0),this);
   double left=Math.Max(12,Math.Min(relative.X,ActualWidth-panel.Width-12));
   double below=relative.Y+trigger.Height+8;
   double above=relative.Y-panel.Height-8;
   double top=below+panel.Height<=ActualHeight-12?below:(above>=12?above:Math.Max(12,ActualHeight-panel.Height-12));
   return new[]{new CustomPopupPlacement(new Point(left-relative.X,top-relative.Y),PopupPrimaryAxis.Vertical)};
  };
  string steamId=PublicSteamAvatars.ValidSteamId(Get(player,"steamId"));
  string[] heroIds=Strings(Get(player,"heroes")).Where(delegate(string id){return !string.IsNullOrWhiteSpace(id);}).ToArray();
  string heroes=string.Join(" / ",heroIds.Select(HeroNames.Resolve));
  string name=Convert.ToString(Get(player,"nickname"));
  // Without a nickname the title falls back to the joined hero names, then the SteamID, then a
  // generic label.
  if(string.IsNullOrWhiteSpace(name))name=heroIds.Length>0?heroes:(steamId??L.T("玩家"));
  // Any status other than the three known codes, including a missing one, shows the not-reported
  // label.
  string behavior=V(player,"behaviorStatus");behavior=L.T(behavior=="normal"?"正常":behavior=="earlyLeave"?"早退":behavior=="abnormal"?"异常":"未上报");
  int team=Int(Get(player,"team"));
  DockPanel root=new DockPanel {Margin=new Thickness(16,12,16,12)};
  Button closeButton=RecordButton("关闭","×",delegate{popup.IsOpen=false;});
  DockPanel.SetDock(closeButton,Dock.Right);root.Children.Add(closeButton);
  StackPanel heading=new StackPanel();
  heading.Children.Add(T(name+(Equals(Get(player,"isSelf"),true)?" · "+L.T("我"):""),20,Ink,true));
  heading.Children.Add(T("#"+displayedReportId+" · "+L.T(team==3?"夜魇":team==2?"天辉":"未上报")+" · "+behavior,13,Muted,false));
  root.Children.Add(heading);
  StackPanel body=new StackPanel {Margin=new Thickness(16,12,16,16)};
  DockPanel hero=new DockPanel();
  if(heroIds.Length>0)
  {
   FrameworkElement icon=BattleAsset("heroes",heroIds[0],64,38);
   icon.Margin=new Thickness(0,0,10,0);DockPanel.SetDock(icon,Dock.Left);
   hero.Children.Add(icon);
  }
  hero.Children.Add(T(heroIds.Length==0?L.T("未上报"):heroes,14,Ink,true));
  body.Children.Add(hero);
  UniformGrid facts=new UniformGrid {Columns=3,Margin=new Thickness(0,8,0,0)};
  // Parses with the invariant culture and formats with group separators and no decimals, so
  // "1234.6" shows as 1,235. Text that does not parse shows as a dash.
  Func<string,string> Count=delegate(string key)
  {
   decimal number;
   return decimal.TryParse(V(player,key),NumberStyles.Number,CultureInfo.InvariantCulture,out number)?number.ToString("N0",L.Culture):"—";
  };
  Action<string,string> Fact=delegate(string label,string value)
  {
   StackPanel cell=new StackPanel {Margin=new Thickness(0,6,12,4)};
   cell.Children.Add(T(L.T(label),12,Muted,false));
   cell.Children.Add(T(value,14,Ink,true));
   facts.Children.Add(cell);
  };
  Fact("KDA",Count("kills")+" / "+Count("deaths")+" / "+Count("assists"));
  Fact("剩余金币",Count("gold"));
  Fact("等级",Count("level"));
  Fact("英雄伤害",Count("heroDamage"));
  Fact("承受伤害",Count("damageTaken"));
  Fact("摧毁建筑",Count("buildingKills"));
  Fact("赛前积分",Count("eloPreviousScore"));
  Fact("赛后积分",Count("eloScore"));
  Fact("积分变化",Signed(Get(player,"eloDelta")));
  body.Children.Add(facts);
  Action<string,FrameworkElement> Section=delegate(string label,FrameworkElement content)
  {
   TextBlock title=T(label,14,Ink,true);title.Margin=new Thickness(0,12,0,4);
   body.Children.Add(title);body.Children.Add(content);
  };
  string[] itemSlots;
  // The slot warning is shown only when slot data cannot be read but a flat item list still has
  // entries.
  string equipmentMissing=!TryEquipmentSlots(Get(player,"itemSlots"),out itemSlots)&&Strings(Get(player,"items")).Length>0?" · "+L.T("槽位未上报"):"";
  Section(L.T("装备")+equipmentMissing,BuildEquipment(player));
  object[] abilities=Get(player,"abilities") as object[];
  Section(L.T("技能")+(abilities!=null?" · "+abilities.Length:""),abilities==null?T(L.T("未上报"),12,Muted,false):BuildIcons("abilities",abilities,36,36));
  object[] honors=Get(player,"designations") as object[];
  // A missing list and an empty list get different labels.
  Section(L.T("荣誉称号"),honors==null||honors.Length==0?T(L.T(honors==null?"未上报":"无"),12,Muted,false):BuildHonors(honors));
  if(steamId==null)Section("SteamID",T(L.T("未上报"),12,Muted,false));
  else
  {
   DockPanel identifier=new DockPanel();
   TextBlock feedback=T("",12,Loss,false);feedback.Visibility=Visibility.Collapsed;
   TextBox value=new TextBox {Text=steamId,IsReadOnly=true,Style=ElectronDesktopTheme.Style("Input"),VerticalContentAlignment=VerticalAlignment.Center};
   AutomationProperties.SetName(value,"SteamID");
   Button profile=RecordButton("查看 Steam 资料",null,delegate
   {
    // On failure only the exception type name is logged, and the message is shown under the ID
    // row.
    try{Steam.Open("https://steamcommunity.com/profiles/"+steamId);}
    catch(Exception exception){Log.Info("records","public_profile_unavailable",exception.GetType().Name);feedback.Text=L.T("无法打开 Steam 资料。");feedback.Visibility=Visibility.Visible;}
   });
   DockPanel.SetDock(profile,Dock.Right);identifier.Children.Add(profile);
   Button copy=RecordButton("复制","⧉",delegate
   {
    // If the clipboard throws ExternalException, the text is selected in the read-only box so it
    // can be copied by hand.
    try{Clipboard.SetText(steamId);}
    catch(ExternalException)
    {
     value.Focus();value.SelectAll();feedback.Text=L.T("复制失败，请手动复制账号 ID。");feedback.Visibility=Visibility.Visible;
    }
   });
   DockPanel.SetDock(copy,Dock.Right);identifier.Children.Add(copy);
   identifier.Children.Add(value);Section("SteamID",identifier);body.Children.Add(feedback);
  }
  DockPanel full=new DockPanel();
  Border header=new Border {Child=root,BorderBrush=ElectronDesktopTheme.Line,BorderThickness=new Thickness(0,0,0,1)};
  DockPanel.SetDock(header,Dock.Top);full.Children.Add(header);
  full.Children.Add(new ScrollViewer {Content=body,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled});
  // The width stays between 240 and 620, 32px less than the workspace. The height is limited to
  // between 180 and 680, 64px less than the workspace.
  Border surface=DesktopOverlay.Surface(full,Math.Min(620,Math.Max(240,ActualWidth-32)),true);
  surface.MaxHeight=Math.Min(680,Math.Max(180,ActualHeight-64));
  AutomationProperties.SetName(surface,L.T("玩家详情")+" · "+name);
  // Cycle navigation keeps Tab focus inside the popup while it is open.
  KeyboardNavigation.SetTabNavigation(surface,KeyboardNavigationMode.Cycle);ModernControls.ConfigureText(surface);
  surface.PreviewKeyDown+=delegate(object sender,KeyEventArgs e){if(e.Key==Key.Escape){e.Handled=true;popup.IsOpen=false;}};
  // Closes the popup if the anchor row leaves the visual tree, for example when the grid is
  // rebuilt.
  RoutedEventHandler unload=delegate{popup.IsOpen=false;};
  anchor.Unloaded+=unload;
  popup.Closed+=delegate
  {
   anchor.Unloaded-=unload;
   // This check stops a popup that closes late from clearing a newer popup that has replaced it.
   if(battlePlayerDetails==popup)battlePlayerDetails=null;
   // Focus goes back to the anchor only on page 0, and only if the anchor can still take it.
   if(page==0&&anchor.IsEnabled&&anchor.IsVisible)anchor.Focus();
  };
  // The field is set before opening, so the Closed handler's identity check matches this popup.
  battlePlayerDetails=popup;popup.Child=surface;popup.IsOpen=true;closeButton.Focus();
 }
 void CloseBattleDetails()
 {
  // Setting IsOpen to false raises Closed, and that handler clears the stored popup field.
  if(battlePlayerDetails!=null)battlePlayerDetails.IsOpen=false;
  if(battleAssetPopup!=null)battleAssetPopup.IsOpen=false;
 }
 double BattleDensity()
 {
  // Narrow or unmeasured hosts keep a scale of 1.
  if(reportHost==null||reportHost.ActualWidth<835||reportHost.ActualHeight<=0)return 1;
  double raw=(reportHost.ActualHeight-50)/649;
  // Rounds down to steps of 0.05 and clamps to 1–1.32. For example, a height of 800 gives 750/649
  // = 1.156, which becomes 1.15.
  return Math.Max(1,Math.Min(1.32,Math.Floor(raw*20)/20.0));
 }
 static int BattleSize(double value,double density){return (int)Math.Round(value*density);}
 void SizeBattleGrid(Grid grid,double width)
 {
  // Layouts narrower than 810 (never below 580) use the compact column set.
  width=Math.Max(580,width);
  bool compact=width<810;
  double density=BattleDensity();
  bool player=grid.Uid=="battle-player";
  grid.MinHeight=BattleSize(player?49:27,density);
  // In compact mode the player column is a fixed 158px. Otherwise it is the smaller of the scaled
  // 232 and 20.5% of the width, so at width 1000 it is 205.
  double playerColumn=compact?158:Math.Min(BattleSize(232,density),width*0.205);
  double kdaColumn=compact&&!battleCombat?0:BattleSize(94,density);
  double remainingWidth=width-playerColumn-kdaColumn;
  // In each layout the fractions add up to 1, so the columns fill the width exactly. At width 1000
  // and density 1, non-combat mode leaves 701 for the fractions: 247.5, 289.5 and 164.0. A
  // zero-width column hides its children.
  double[] columns=!battleCombat?new[]{playerColumn,kdaColumn,0,remainingWidth*(compact?.47:.353),remainingWidth*(compact?.33:.413),0,0,0,0,remainingWidth*(compact?.20:.234)}
   :new[]{playerColumn,kdaColumn,remainingWidth*.18,0,0,remainingWidth*.23,remainingWidth*.15,remainingWidth*.23,remainingWidth*.21,0};
  grid.Width=width;
  // The grid must already define at least ten columns.
  for(int index=0;index<columns.Length;index++)grid.ColumnDefinitions[index].Width=new GridLength(columns[index]);
  foreach(FrameworkElement element in grid.Children)
  {
   int column=Grid.GetColumn(element);
   element.Visibility=columns[column]>0?Visibility.Visible:Visibility.Collapsed;
   Border frame=element as Border;
   TextBlock text=(frame==null?element:frame.Child) as TextBlock;
   if(text!=null&&!player)text.FontSize=BattleSize(12,density);
   if(text!=null&&player&&(column==1||column==8))text.FontSize=BattleSize(column==1?15:13,density);
   if(column==0)
   {
    // Expects a Border holding a Grid whose Tag is the compact KDA, with a hero StackPanel and an
    // identity StackPanel as its first two children. The casts throw on any other layout.
    Border outcomeFrame=element as Border;
    Grid playerPanel=outcomeFrame==null?null:outcomeFrame.Child as Grid;
    TextBlock compactKda=playerPanel==null?null:playerPanel.Tag as TextBlock;
    if(compactKda!=null)
    {
     // The compact KDA appears only when the KDA column is hidden, that is, compact and
     // non-combat.
     compactKda.Visibility=compact&&!battleCombat?Visibility.Visible:Visibility.Collapsed;
     compactKda.FontSize=BattleSize(11,density);
     StackPanel hero=(StackPanel)playerPanel.Children[0];
     Grid icon=(Grid)hero.Children[0];
     int avatarWidth=BattleSize(64,density),avatarHeight=BattleSize(38,density);
     playerPanel.ColumnDefinitions[0].Width=new GridLength(BattleSize(69,density));
     icon.Width=avatarWidth;icon.Height=avatarHeight;
     SizeBuildPicture((FrameworkElement)icon.Children[0],avatarWidth,avatarHeight,true);
     StackPanel identityPanel=(StackPanel)playerPanel.Children[1];
     Button nameButton=(Button)identityPanel.Children[0];
     nameButton.Height=BattleSize(21,density);((TextBlock)nameButton.Content).FontSize=BattleSize(13,density);
     ((TextBlock)identityPanel.Children[1]).FontSize=BattleSize(11,density);
    }
   }
   else if(column==3)
    {
     int side=compact?29:33;
     Border itemFrame=element as Border;
     WrapPanel abilities=itemFrame==null?null:itemFrame.Child as WrapPanel;
     if(abilities!=null&&abilities.Children.Count>0)
     {
      double available=columns[3]-itemFrame.Margin.Left-itemFrame.Margin.Right-
       itemFrame.BorderThickness.Left-itemFrame.BorderThickness.Right;
      int maximum=BattleSize(side,density);
      // Icons grow past the base size only in wide mode and only when at least 29px fits per icon,
      // up to the scaled maximum. Six icons in 247.5px give 39, which is capped at 33 at density
      // 1.
      int fits=(int)(available/abilities.Children.Count)-2;
      int enlarged=!compact&&fits>=29?Math.Min(maximum,fits):side;
      SizeIconGroup(element,enlarged,enlarged);
     }
    }
    else if(column==4&&!battleCombat)
    {
     int wanted=width<900?39:44;
     // Fits one to six slots per row, allowing 12px padding and a 2px gap per slot. For example,
     // 289.5px fits 6 slots of 44.
     int perRow=Math.Max(1,Math.Min(6,(int)((columns[4]-12)/(wanted+2))));
     // The size may then grow toward its scaled value, but only as far as the chosen number of
     // slots per row still fits.
     wanted=Math.Max(wanted,Math.Min(BattleSize(wanted,density),(int)((columns[4]-12)/perRow)-2));
     StackPanel equipment=element as StackPanel;
     if(equipment!=null&&Equals(equipment.Tag,"equipment-legacy"))
      SizeIconGroup((FrameworkElement)equipment.Children[0],wanted,wanted*3/4);
     Border slotFrame=element as Border;
     Grid equipmentGrid=slotFrame==null?null:slotFrame.Child as Grid;
     if(equipmentGrid!=null&&Equals(equipmentGrid.Tag,"equipment-slots"))
     {
      // The grid is rebuilt only when its shape changes. The row count is the ceiling of 6/perRow,
      // so 4 per row gives 2 rows.
      if(equipmentGrid.ColumnDefinitions.Count!=perRow||
       equipmentGrid.RowDefinitions.Count!=(6+perRow-1)/perRow)
      {
       equipmentGrid.ColumnDefinitions.Clear();
       equipmentGrid.RowDefinitions.Clear();
       for(int item=0;item<perRow;item++)equipmentGrid.ColumnDefinitions.Add(new ColumnDefinition());
       for(int row=0;row<(6+perRow-1)/perRow;row++)equipmentGrid.RowDefinitions.Add(new RowDefinition());
      }
      foreach(ColumnDefinition item in equipmentGrid.ColumnDefinitions)item.Width=new GridLength(wanted+2);
      foreach(FrameworkElement image in equipmentGrid.Children)
      {
       SizeBuildPicture(image,wanted,wanted*3/4,true);
       image.Width=wanted;image.Height=wanted*3/4;
       // Each image's Tag must be an int slot index. Slot 5 with 4 per row goes to column 1, row
       // 1.
       Grid.SetColumn(image,(int)image.Tag%perRow);
       Grid.SetRow(image,(int)image.Tag/perRow);
      }
     }
    }
  }
 }
 StatisticsMemory UsageMemory(bool abilities)
 {
  StatisticsMemory memory;
  if(!statisticsCache.TryGetValue(abilities?3:2,out memory))
  {
   // The day boundary is UTC+8. The range runs from 29 days before that day through the day
   // itself, 30 days inclusive.
   DateTime day=DateTime.UtcNow.AddHours(8).Date;
   memory=new StatisticsMemory {StartDate=day.AddDays(-29).ToString("yyyy-MM-dd"),EndDate=day.ToString("yyyy-MM-dd")};
   // The range is cached once per page, so later calls keep any dates already stored in the memory
   // object.
   statisticsCache[abilities?3:2]=memory;
  }
  return memory;
 }
 void RenderDesktopStatistics(bool abilities,IDictionary<string,object>[] available)
 {
  StatisticsMemory memory=UsageMemory(abilities);
  // Rows are stored before building, because both the build and the row rendering read the same
  // memory object.
  memory.Rows=available;
  BuildDesktopStatistics(abilities,memory);
  RenderDesktopUsageRows(abilities,memory,false);
 }
 DockPanel StatisticsScopeHeading(bool abilities,bool personal)
 {
  DockPanel heading=new DockPanel {LastChildFill=true,Height=42};
  StackPanel scope=new StackPanel {Orientation=Orientation.Horizontal};
  scope.Children.Add(CompetitiveTab("全服统计",delegate{return SwitchStatisticsScopeAsync(false);},!personal));
  scope.Children.Add(CompetitiveTab("个人概览",delegate{return SwitchStatisticsScopeAsync(true);},personal));
  if(personal)
  {
   // With fill turned off, the right-docked actions keep their natural size and the scope tabs
   // dock left.
   heading.LastChildFill=false;
   // The current epoch is passed through when refresh is clicked.
   Button refresh=CompetitiveAction("刷新",delegate{return OpenPersonalStatisticsAsync(epoch);},"refresh");
   DockPanel.SetDock(refresh,Dock.Right);heading.Children.Add(refresh);
   // The action itself does no work. Its Click handler below shows the explanation in a menu with
   // one disabled item.
   Button about=CompetitiveAction("统计口径",delegate{return Task.FromResult(false);},null);
   about.Content=LauncherGlyphs.Create("info",16,LadderQuiet);
   about.Width=32;about.Padding=new Thickness(6);
   string explanation=L.T("汇总与近期战报分别同步。");
   about.ToolTip=explanation;
   about.Click+=delegate
   {
    ContextMenu menu=LauncherGlyphs.CreateMenu();
    menu.PlacementTarget=about;
    menu.Items.Add(new MenuItem {Header=explanation,IsEnabled=false});
    menu.IsOpen=true;
   };
   DockPanel.SetDock(about,Dock.Right);heading.Children.Add(about);
   DockPanel.SetDock(scope,Dock.Left);heading.Children.Add(scope);
   return heading;
  }
  // In the global view the scope tabs sit on the right, and the hero and ability tabs fill the
  // remaining space as the last child.
  DockPanel.SetDock(scope,Dock.Right);heading.Children.Add(scope);
  if(!personal)
  {
   StackPanel target=new StackPanel {Orientation=Orientation.Horizontal};
   heroStatistics=CompetitiveTab("英雄",delegate{return SelectPageAsync(2);},!abilities);
   abilityStatistics=CompetitiveTab("技能",delegate{return SelectPageAsync(3);},abilities);
   target.Children.Add(heroStatistics);target.Children.Add(abilityStatistics);
   heading.Children.Add(target);
  }
  return heading;
 }
}
}

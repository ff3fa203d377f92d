/*
 * Mounts a mailbox view, opens and closes a support panel over the workspace, toggles a compact
 * view, counts ladder input and moves between game pages. Opening the support panel saves the
 * origin element, its nearest ScrollViewer offset, the footer visibility and the enabled flags of
 * body, launcher surface and game host, then disables them. CloseSupport restores exactly those
 * saved values, so the two always run as a pair. Ladder pointer presses, wheel turns and
 * successful history selections all increment the shared ladderInputVersion counter.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Text;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Forms.Integration;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using Panel=System.Windows.Controls.Panel;
using MediaBrushes=System.Windows.Media.Brushes;
using MediaColor=System.Windows.Media.Color;
using MediaColorConverter=System.Windows.Media.ColorConverter;
using MessageBox=System.Windows.MessageBox;

namespace SelreRa {
 sealed partial class RecordsWorkspace : Grid {
  /// <summary>
  /// Where an expression is expected, the name Panel means this brush field rather than the control
  /// alias, so static calls on the control type use the full name, as in ShowSupportFrom.
  /// </summary>
  static readonly Brush Ground = ElectronDesktopTheme.Ground, Panel = ElectronDesktopTheme.Room, Line = ElectronDesktopTheme.Line,
   Ink = ElectronDesktopTheme.Ink, Muted = ElectronDesktopTheme.Muted, Gold = ElectronDesktopTheme.Gold,
   Win = ElectronDesktopTheme.Radiant, Loss = ElectronDesktopTheme.Dire;
  static readonly Brush RailInk = B("#B5B3B8"), RailSelection = B("#15FFFFFF");
  static readonly Brush LadderGold = B("#E5C485"), LadderCyan = B("#B9C8D0"), LadderAmber = B("#C8A28D"), LadderQuiet = B("#AFB6BF");
  /// <summary>
  /// BoardKeys and BoardLabels are parallel arrays: entry i of one pairs with entry i of the other,
  /// so both must keep the same length and order.
  /// </summary>
  static readonly string[] BoardKeys = { "score", "kills", "towers", "MVP", "SVP" };
  static readonly string[] BoardLabels = { "积分榜", "击杀", "推塔", "MVP", "SVP" };
  /// <summary>
  /// A delegate rather than a stored value, so every call reads WorkspaceDeviceQuery.HasWebSession
  /// afresh.
  /// </summary>
  static Func<bool> rememberedWebSelection=()=>WorkspaceDeviceQuery.HasWebSession;
  sealed class WalletOrderRow {
   internal int Id;
   internal decimal Amount;
   internal string[] Values;
  }
  sealed class StatisticsMemory {
   internal IDictionary<string, object>[] Rows;
   internal string Source;
   internal string Status;
   internal string StartDate;
   internal string EndDate;
   internal string AppliedStart;
   internal string AppliedEnd;
   internal object Participants;
   internal int MinimumValid;
   /// <summary>
   /// Defaults are an empty search, sorting by "appearances" in descending order.
   /// </summary>
   internal string Search = "";
   internal readonly System.Collections.Generic.List<string> Selected = new System.Collections.Generic.List<string>();
   internal string Sort = "appearances";
   internal bool Descending = true;
   internal bool ChartOpen;
   internal bool ComparisonOpen;
   internal int VisibleRows;
   internal double Offset;
   internal double[] RowHeights;
   internal double RowWidth;
   internal DateTime BusinessDate;
   internal DateTime CapturedAtUtc;
  }
  /// <summary>
  /// Supplies its own automation peer so UI automation reports each row as a DataItem.
  /// </summary>
  sealed class LadderPlayerRow:Border {
   internal Button Identity,CopyIdentity;
   internal Grid IdentityGroup;
   internal TextBlock ProfileError;
   internal FrameworkElement DetailAnchor;
   internal string IdentityKey;
   protected override AutomationPeer OnCreateAutomationPeer(){return new LadderPlayerRowPeer(this);}
  }
  sealed class LadderPlayerRowPeer:FrameworkElementAutomationPeer {
   internal LadderPlayerRowPeer(LadderPlayerRow owner):base(owner){}
   protected override string GetClassNameCore(){return "LadderPlayerRow";}
   protected override AutomationControlType GetAutomationControlTypeCore(){return AutomationControlType.DataItem;}
   /// <summary>
   /// Only the Identity and CopyIdentity buttons become children; null or hidden buttons, and any
   /// without a peer, are dropped, and nothing else in the row is exposed.
   /// </summary>
   protected override List<AutomationPeer> GetChildrenCore(){
    var owner=(LadderPlayerRow)Owner;
    return new[]{owner.Identity,owner.CopyIdentity}.Where(button=>button!=null&&button.IsVisible).Select(UIElementAutomationPeer.CreatePeerForElement).Where(peer=>peer!=null).ToList();
   }
  }
  sealed class AvatarBinding {
   internal CancellationTokenSource Request;
   internal RoutedEventHandler Loaded,Unloaded;
   /// <summary>
   /// Cancels, disposes and clears the pending request, so a second call does nothing.
   /// </summary>
   internal void Cancel(){if(Request!=null){Request.Cancel();Request.Dispose();Request=null;}}
  }
  static readonly DependencyProperty AvatarBindingProperty=DependencyProperty.RegisterAttached("AvatarBinding",typeof(object),typeof(RecordsWorkspace));

  void BuildPlatformMessages() {
   // Without a lobbySurface, an empty mailbox is used whose callbacks return false or null.
   var mailbox=lobbySurface==null
    ? new DesktopMailboxView(()=>new MailboxEntry[]{},(entry,active)=>Task.FromResult(false),
      ()=>Task.FromResult(false),()=>null)
    : lobbySurface.MailboxWorkspace();
   // A WPF element can have only one parent, so it is detached before being added to gamePageHost.
   if(mailbox.Parent is Panel parent)parent.Children.Remove(mailbox);
   // Widths of 1100 or less use RailGap for the side margins, otherwise 24; for example, 1280
   // gives 24 on each side.
   mailbox.Margin=new Thickness(ActualWidth<=1100?RailGap:24,72,ActualWidth<=1100?RailGap:24,18);
   // Added before the mailbox, so the ground border sits beneath it and covers whatever else the
   // host holds.
   gamePageHost.Children.Add(new Border{Background=ElectronDesktopTheme.Ground});
   gamePageHost.Children.Add(mailbox);
   mailbox.Refresh();
  }

  // The support panel over this workspace; behind the panel the page and the navigation are disabled.
  internal bool SupportVisible{get{return supportPanel!=null;}}
  /// <summary>
  /// If the focused element is not a FrameworkElement, origin is null and closing falls back to
  /// headerBrand.
  /// </summary>
  internal void ShowSupport(MainForm controller,string failure){ShowSupportFrom(controller,failure,Keyboard.FocusedElement as FrameworkElement);}
  internal void ShowSupportFrom(MainForm controller,string failure,FrameworkElement origin){
   if(stopped||launcherSurface==null)return;
   // A second request while the panel is open only moves focus to its first element and never
   // stacks another panel.
   if(supportPanel!=null){supportPanel.MoveFocus(new TraversalRequest(FocusNavigationDirection.First));return;}
   supportReturnFocus=origin;
   // Walks up the visual tree, starting at origin itself, to the nearest ScrollViewer.
   supportReturnScroll=null;for(DependencyObject current=origin;current!=null;current=VisualTreeHelper.GetParent(current)){supportReturnScroll=current as ScrollViewer;if(supportReturnScroll!=null)break;}
   supportReturnOffset=supportReturnScroll==null?0:supportReturnScroll.VerticalOffset;
   // These are saved before anything is disabled, so closing restores the earlier values instead
   // of forcing everything back on.
   supportFooter=queryFooter.Visibility;
   supportBodyEnabled=body.IsEnabled;
   supportLauncherEnabled=launcherSurface.IsEnabled;supportGameEnabled=gamePageHost.IsEnabled;
   supportPanel=new LauncherSupportPanel(controller,failure,()=>CloseSupport(true));
   Grid.SetRow(supportPanel,1);Grid.SetColumn(supportPanel,1);
   System.Windows.Controls.Panel.SetZIndex(supportPanel,18);
   Children.Add(supportPanel);
   // Tab stays cycling inside the panel while the page behind it is disabled.
   KeyboardNavigation.SetTabNavigation(supportPanel,KeyboardNavigationMode.Cycle);
   gamePageHost.IsEnabled=body.IsEnabled=launcherSurface.IsEnabled=false;
   queryFooter.Visibility=Visibility.Collapsed;SyncNavigationStyle();
   launcherSurface.Refresh();
  }
  void CloseSupport(bool restoreFocus){
   // Returns at once when no panel is open, so repeated closes are harmless.
   if(supportPanel==null)return;
   supportPanel.Dispose();
   Children.Remove(supportPanel);supportPanel=null;
   body.IsEnabled=supportBodyEnabled;gamePageHost.IsEnabled=supportGameEnabled;
   if(launcherSurface!=null)launcherSurface.IsEnabled=supportLauncherEnabled;
   queryFooter.Visibility=supportFooter;SyncNavigationStyle();
   if(launcherSurface!=null)launcherSurface.Refresh();
   FrameworkElement target=supportReturnFocus;ScrollViewer scroll=supportReturnScroll;double offset=supportReturnOffset;
   // The saved references are cleared before the focus decision, so they are released even when
   // restoreFocus is false.
   supportReturnFocus=null;supportReturnScroll=null;
   if(!restoreFocus)return;
   // Focus returns to the origin only if it is visible, enabled and accepts focus; otherwise
   // headerBrand receives it.
   if(target!=null&&target.IsVisible&&target.IsEnabled&&target.Focus()){
    // The scroll restore waits for Loaded priority, after layout has settled, and is skipped if
    // the workspace stopped, the panel reopened or focus moved away.
    if(scroll!=null)Dispatcher.BeginInvoke(DispatcherPriority.Loaded,new Action(()=>{
     if(stopped||SupportVisible||!target.IsKeyboardFocusWithin||!scroll.IsVisible)return;
     scroll.UpdateLayout();
     // Clamped to the current range: a saved offset of 800 with a ScrollableHeight of 500 scrolls
     // to 500.
     scroll.ScrollToVerticalOffset(Math.Min(offset,scroll.ScrollableHeight));
    }));
    return;
   }
   headerBrand.Focus();
  }
  Task<IDictionary<string,object>> Read(string path,System.Threading.CancellationToken token){
   return query.GetAsync(path,token);
  }

  Task<IDictionary<string,object>> Wallet(System.Threading.CancellationToken token){
   return query.GetAsync("/v1/player/balance",token);
  }

  /// <summary>
  /// When the view opens with a selection, the item is scrolled into view and its container is
  /// focused later at Input priority; the state is checked again because it may change before then.
  /// </summary>
  Task ToggleCompactAsync(){compactOpen=!compactOpen;Adapt();
   if(compactOpen&&matches.SelectedItem!=null){matches.ScrollIntoView(matches.SelectedItem);
    Dispatcher.BeginInvoke(new Action(()=>{if(compactOpen&&matches.IsVisible)Keyboard.Focus(matches.ItemContainerGenerator.ContainerFromItem(matches.SelectedItem)as IInputElement);}),DispatcherPriority.Input);}
   return Task.FromResult(false);}
  void LadderPointerDownCore(object sender,MouseButtonEventArgs e){ladderInputVersion++;}
  void LadderWheelCore(object sender,MouseWheelEventArgs e){ladderInputVersion++;}
  /// <summary>
  /// Acts only on page 0 with the battle heading visible and Alt as the sole modifier; Alt+Up calls
  /// MoveBattle(-1) and Alt+Down calls MoveBattle(1).
  /// </summary>
  void OnBattleStepKey(object sender,KeyEventArgs e){
   if(page!=0||!body.IsVisible||desktopBattleHeading==null||!desktopBattleHeading.IsVisible||Keyboard.Modifiers!=ModifierKeys.Alt)return;
   // While Alt is held, WPF reports Key.System and puts the actual key in SystemKey.
   Key key=e.Key==Key.System?e.SystemKey:e.Key;
   if(key!=Key.Up&&key!=Key.Down)return;
   e.Handled=true;
   MoveBattle(key==Key.Up?-1:1);
  }
  void OnWorkspaceSizeChanged(object sender,SizeChangedEventArgs e){CloseLadderTip();ArrangeShellParty();Adapt();}
  /// <summary>
  /// A history item that is not a string-keyed dictionary makes this cast throw.
  /// </summary>
  void PrepareHistoryItem(ListBoxItem container, object item){PrepareHistoryItem(container, (IDictionary<string, object>)item);}


  sealed class QueryNoticeVisibility : IValueConverter {
   public object Convert(object value,Type targetType,object parameter,CultureInfo culture){ string text=value as string;
    // Empty text, two fixed messages and texts starting with either timestamp prefix plus a space
    // are hidden; all other text is shown.
    if(String.IsNullOrEmpty(text)||text==L.T("查询完成")||text==L.T("离线演示 · 虚构玩家与对局，不代表当前Steam账户战绩")||text.StartsWith(L.T("查询时间")+" ",StringComparison.Ordinal)||text.StartsWith(L.T("数据同步时间")+" ",StringComparison.Ordinal))return Visibility.Collapsed;return Visibility.Visible;}
   /// <summary>
   /// The converter only works one way; values are never written back.
   /// </summary>
   public object ConvertBack(object value,Type targetType,object parameter,CultureInfo culture){return Binding.DoNothing;} }
  async void NavigateGamePage(GamePage target,string map){await NavigateGamePageAsync(target,map);}
  async Task NavigateGamePageAsync(GamePage target,string map){
   if(libraryController==null||stopped||!libraryMaps.Contains(map))return;
   if(!await CanLeaveSettingsAsync(false))return;
   // Asking for news of the map already open on Home or Details opens the news in place instead of
   // navigating.
   if(target==GamePage.News&&GamePageVisible&&(gamePage==GamePage.Home||gamePage==GamePage.Details)&&gameMap==map){OpenSceneNews(null);return;}
   newsLayer=null;newsOrigin=null;
   // Remembers whether Details was entered from Home or Catalog.
   if(target==GamePage.Details&&(gamePage==GamePage.Catalog||gamePage==GamePage.Home))gameReturnPage=gamePage==GamePage.Home?GamePage.Home:GamePage.Catalog;
   // Recorded only when entering News from another page, so going from News to News keeps the
   // first return page.
   if(target==GamePage.News&&gamePage!=GamePage.News)newsReturnPage=gamePage;
   ShowLauncherFrame(false);
   gamePage=target;
   if(target==GamePage.Home||target==GamePage.Details){
    // Moves the map to the front of the recent list, so [a,b,c] with b becomes [b,a,c]; this is
    // skipped in library preview.
    if(target==GamePage.Home&&!libraryController.LibraryPreview){recentGames.Remove(map);recentGames.Insert(0,map);SaveShelf();RefreshGameShortcuts();}
    gameMap=map; libraryController.SelectedLobbyMap=map;
   }
   launcherSurface.IsEnabled=false;gamePageHost.Visibility=Visibility.Visible;DrawGamePage();SyncNavigationStyle();launcherSurface.Refresh();
  }
 }
}

/*
 * Builds and maintains the records workspace: match-history rail, battle report, ladder and
 * statistics pages, and the shell header and navigation styling that depends on which surface is
 * visible. ResetBody tears down the previous body and builds either a single scroll area under a
 * shared data header or a split layout with a history rail beside a report pane. Adapt and
 * ApplyFrozenColumns then size the content to the window. UpdateFrozenOffsets keeps pinned columns
 * and battle headers in place by moving them with render transforms as the report scroll viewer
 * moves. SaveRecordPosition and RestoreRecords capture and later reapply scroll offsets and status
 * text across rebuilds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using System.Threading;
using System.Threading.Tasks;
using Windows = System.Windows;

namespace SelreRa {
internal sealed partial class RecordsWorkspace : Grid {
  internal Task CheckSelectedClientAsync() {
    return WatchAccountAsync();
  }

  internal void ReportClientSelectionFailure() {
    status.Text = L.T("无法保存客户端选择，请检查目录权限后重试。");
  }

  /// <summary>
  /// The null test comes first so Trim never runs on null, and File.Exists runs last; empty or
  /// whitespace paths, relative paths and paths that Steam.IsClientExecutable rejects all fail.
  /// </summary>
  private static bool CanOpenSelectedClient(string path) {
    return !(path == null || path.Trim().Length == 0
      || !Path.IsPathRooted(path) || !Steam.IsClientExecutable(path) || !File.Exists(path));
  }

  private static void OpenSelectedClient(string path) {
    // Every rejection surfaces as FileNotFoundException, not only a missing file.
    if (!CanOpenSelectedClient(path)) throw new FileNotFoundException();
    var startInfo = Steam.ClientStartInfo(path, false);
    // The returned object is disposed right away; nothing here waits for the launched client.
    using (ProcessLaunchPolicy.Start<Process>(startInfo, true, Process.Start, null, false)) { }
  }

  private void SyncNavigationStyle() {
    SyncLauncherNavigationStyle();
    // While the connection is not Ready the navigation reflects the page the user asked for rather
    // than the one last shown.
    int effectivePage = connectionStage == ConnectionStage.Ready? page: requestedPage;
    bool playArea = !LobbyVisible && !SupportVisible && !LauncherVisible;
    if (queryLobbyEntry != null) {
      queryLobbyEntry.Visibility = playArea && (effectivePage == 1 || effectivePage == 2 || effectivePage == 3)
        ? Windows.Visibility.Visible: Windows.Visibility.Collapsed;
      queryLobbyEntry.Content = L.T("进入大厅");
    }
    for (int i = 0; i < navigation.Length; i++) {
      // Pages 2 and 3 both light the third rail entry through Math.Min, for example page 3 gives
      // index 2; page 4 lights none of these and selects playerNavigation instead.
      SetRailSelection(navigation[i], playArea
        && i == Math.Min(effectivePage, 2) && effectivePage != 4);
    }
    SetRailSelection(playerNavigation, playArea && effectivePage == 4);
    bool news = GamePageVisible && gamePage == GamePage.News && !SupportVisible;
    bool messages = GamePageVisible && gamePage == GamePage.Messages && !SupportVisible;
    bool launcher = LauncherVisible && !SupportVisible && !launcherSurface.SettingsVisible
      && !news && !messages;
    // Precedence runs support, news, messages, launcher settings, then page 4, 1, 2 or more, and
    // finally the history page for page 0.
    string view = SupportVisible? "日志与诊断":
      news? "公告与更新": messages? "平台消息": LauncherVisible? "设置": effectivePage == 4? "玩家中心":
      effectivePage == 1? "天梯": effectivePage >= 2? "统计": "战绩";
    // A visible store page overrides every other caption.
    brandCaption.Text = L.T(storePage?.Visibility == Windows.Visibility.Visible? "商店": view);
    brandCaption.Visibility = launcher? Windows.Visibility.Collapsed: Windows.Visibility.Visible;
    workspaceHeading.Visibility = LobbyVisible || launcher? Windows.Visibility.Collapsed: Windows.Visibility.Visible;
    // && binds tighter than ||, so this reads as news or (play area and not page 4).
    gameContext.Visibility = news || playArea && effectivePage != 4 ? Windows.Visibility.Visible: Windows.Visibility.Collapsed;
    ((FrameworkElement)gameContext.Children[0]).Visibility = news && gameMap == "wtf"
      ? Windows.Visibility.Collapsed: Windows.Visibility.Visible;
    ((FrameworkElement)gameContext.Children[1]).Visibility = news && gameMap == "wtf"
      ? Windows.Visibility.Visible: Windows.Visibility.Collapsed;
    ((TextBlock)gameContext.Children[2]).Text = news? GameName(gameMap): "SelreRa";
    header.Background = GamePageVisible || LobbyVisible ? Brushes.Transparent : ElectronDesktopTheme.Ground;
    accountName.Visibility = accountChevron.Visibility = launcher
      ? Windows.Visibility.Collapsed: Windows.Visibility.Visible;
    // In the launcher view the account entry shrinks to a 36-pixel portrait-only button with no
    // padding or background.
    accountEntry.Width = launcher? 36: 132;
    accountEntry.Padding = launcher? new Thickness(0): new Thickness(7, 0, 7, 0);
    accountEntry.Background = launcher? Brushes.Transparent: ElectronDesktopTheme.Room;
    accountPortrait.Margin = launcher? new Thickness(0): new Thickness(0, 0, 7, 0);
    AdaptLanguageEntry(launcher);
  }

  private void ResetBody(bool split) {
    usageRevision++; usageBusy = false;
    if (usagePopup != null) usagePopup.IsOpen = false;
    CloseLadderTip(); restoringRecordHost = null;
    // content and matches are reused on every rebuild, and a WPF element can have only one parent,
    // so both are detached from their old hosts before being added again.
    if (content.Parent is ScrollViewer detachedScroll) detachedScroll.Content = null;
    if (matches.Parent is Panel detachedHistory) detachedHistory.Children.Remove(matches);
    ClearReportNotice(); reportHost = null; reportNotice = null;
    CloseBattleDetails(); desktopBattleHeading = null; selfBattleRow = null;
    teamAnchors.Clear(); matchPosition = null; previousBattle = null; nextBattle = null; historyFilterState = null;
    // Split builds a three-column layout: history rail, gap, report pane; the non-split form is a
    // single column under the data header.
    body.Margin = split ? new Thickness(12, 0, 12, 8) : new Thickness(20, 18, 20, 0);
    matchRail = null;
    body.Children.Clear(); body.RowDefinitions.Clear(); body.ColumnDefinitions.Clear(); content.Children.Clear();
    ReportPlayers = 0; frozenCells.Clear(); battleHeaders.Clear(); reportContext = null;
    displayedReportId = 0; content.MaxWidth = double.PositiveInfinity; content.Width = double.NaN;
    // Ladder, statistics and player pages (1 to 4) center their content; other pages stretch it.
    content.HorizontalAlignment = page >= 1 && page <= 4 ? HorizontalAlignment.Center : HorizontalAlignment.Stretch;
    profile.Visibility = Windows.Visibility.Collapsed; dataHeader.Children.Clear(); dataHeader.Width = double.NaN;
    statisticsGrids.Clear(); statisticsColumnHeader = null;
    dataHeader.Background = page >= 1 && page <= 4 ? Panel : Brushes.Transparent;
    content.Background = Brushes.Transparent;
    // dataHeader outlives each rebuild, so the SizeChanged handler is attached only once; without
    // the flag each call would add another handler.
    if (!headerMaterialHooked) {
      dataHeader.SizeChanged += delegate { UpdateDataHeaderMaterial(); };
      headerMaterialHooked = true;
    }
    UpdateDataHeaderMaterial();
    // The split layout's first row starts at 74 pixels; Adapt later collapses it to 0 for the
    // history page.
    body.RowDefinitions.Add(new RowDefinition { Height = split ? new GridLength(74) : GridLength.Auto });
    body.RowDefinitions.Add(new RowDefinition());
    if (!split) body.Children.Add(dataHeader);
    if (split) {
      body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(RailWidth) });
      body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(RailGap) });
      body.ColumnDefinitions.Add(new ColumnDefinition());
      var list = new DockPanel { Background = B("#151619"), Margin = new Thickness(0, 6, 0, 0) };
      BuildHistoryTools(list);
      var footer = new StackPanel();
      // The error text and load-more button are recreated on each split rebuild, so
      // UpdateHistoryActions below must run after historyMore is assigned.
      historyError = T("", 12, Loss); historyError.TextWrapping = TextWrapping.Wrap;
      historyError.Visibility = Windows.Visibility.Collapsed; footer.Children.Add(historyError);
      historyMore = Action("加载更多", LoadMoreHistoryAsync);
      historyMore.HorizontalAlignment = HorizontalAlignment.Stretch; historyMore.BorderBrush = Line;
      footer.Children.Add(historyMore); DockPanel.SetDock(footer, Dock.Bottom); list.Children.Add(footer);
      UpdateHistoryActions();
      // matches is added after the docked footer so, as the DockPanel's last child, it fills the
      // remaining height.
      list.Children.Add(matches); Grid.SetRowSpan(list, 2); body.Children.Add(list);
      matchRail = list;
    }
    // CanContentScroll is false so offsets are in pixels, which UpdateFrozenOffsets uses directly
    // as translation distances.
    ScrollViewer scroll = new ScrollViewer { Content = content, Style = ElectronDesktopTheme.Style("DesktopScrollViewer"),
                                             HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                                             VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                                             CanContentScroll = false };
    FrameworkElement target = scroll;
    if (split) {
      reportHost = new DockPanel { Background = B("#1C1D22") };
      var noticeContent = new Grid(); noticeContent.ColumnDefinitions.Add(new ColumnDefinition());
      noticeContent.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0, GridUnitType.Auto) });
      var noticeText = new StackPanel();
      reportNoticeText = T("", 14, Ink); reportNoticeText.TextWrapping = TextWrapping.Wrap;
      reportNoticeTarget = T("", 12, Muted); reportNoticeTarget.TextWrapping = TextWrapping.Wrap;
      reportNoticeTarget.Margin = new Thickness(0, 4, 0, 0);
      noticeText.Children.Add(reportNoticeText); noticeText.Children.Add(reportNoticeTarget);
      noticeContent.Children.Add(noticeText);
      // The retry hides itself and the notice before reading the pending report again.
      reportRetry = Action("重试", async () => {
        reportRetry.Visibility = Windows.Visibility.Collapsed;
        reportNotice.Visibility = Windows.Visibility.Collapsed;
        await SelectReportAsync(pendingReportId);
      });
      reportRetry.MinHeight = 32; reportRetry.Margin = new Thickness(16, 0, 0, 0);
      reportRetry.VerticalAlignment = VerticalAlignment.Center;
      Grid.SetColumn(reportRetry, 1); noticeContent.Children.Add(reportRetry);
      reportNotice = new Border { Background = Panel, BorderBrush = Line, BorderThickness = new Thickness(0, 0, 0, 1),
                                   Padding = new Thickness(12), Margin = new Thickness(0, 0, 0, 8),
                                   Child = noticeContent, Visibility = Windows.Visibility.Collapsed };
      DockPanel.SetDock(reportNotice, Dock.Top); reportHost.Children.Add(reportNotice);
      desktopBattleHeading = new StackPanel(); DockPanel.SetDock(desktopBattleHeading, Dock.Top);
      reportHost.Children.Add(desktopBattleHeading);
      reportHost.Children.Add(scroll);
      target = reportHost;
    }
    // In the split layout the report pane spans both rows of the third column; otherwise the
    // scroll area sits in row 1 under dataHeader.
    Grid.SetRow(target, split ? 0 : 1);
    if (split) { Grid.SetColumn(target, 2); Grid.SetRowSpan(target, 2); }
    body.Children.Add(target);
    // reportScroll must be set before Adapt, which returns early while it is null.
    reportScroll = scroll; Adapt();
    scroll.ScrollChanged += delegate(object sender, ScrollChangedEventArgs e) {
      // Bubbled ScrollChanged events from nested scroll viewers are ignored.
      if (!ReferenceEquals(e.OriginalSource, scroll)) return;
      // A viewport width change, or a height change on page 0, needs a full relayout; plain
      // scrolling only moves the pinned elements.
      if (e.ViewportWidthChange != 0 || (page == 0 && e.ViewportHeightChange != 0)) ApplyFrozenColumns();
      else UpdateFrozenOffsets();
      if (e.VerticalChange != 0 || e.HorizontalChange != 0 || e.ViewportWidthChange != 0 || e.ViewportHeightChange != 0) CloseLadderTip();
    };
  }

  private void Adapt() {
    AdaptLauncherNavigation();
    // Header height is 58 at widths up to 1190 and 64 above.
    double height = ActualWidth <= 1190 ? 58 : 64;
    header.Height = height; RowDefinitions[0].Height = new GridLength(height);
    if (lobbySurface != null) lobbySurface.InsetShellHeading(height);
    // The inset is 2% of the width clamped to 16–28, for example 20 at width 1000 and 28 at 1600.
    double inset = Math.Max(16, Math.Min(28, ActualWidth * 0.02));
    workspaceHeading.Margin = lobbyHeader.Margin = new Thickness(inset, 0, 8, 0);
    bool compactDestination = ActualHeight <= 740;
    destinationList.Margin = new Thickness(10, compactDestination ? 8 : 12,
                                           10, 0);
    foreach (Button item in destinationList.Children) item.Height = compactDestination ? 40 : 44;
    recentToggle.Visibility = Windows.Visibility.Collapsed;
    // The rest only applies to the split history layout on page 0.
    if (page != 0 || matchRail == null || body.ColumnDefinitions.Count != 3 || reportScroll == null) return;
    bool fallback = ViewportWidth < 1050;
    // The battle heading is rebuilt only when the narrow fallback differs from the compactness it
    // was last built with, and only while a cached report is displayed.
    if (desktopBattleHeading != null && cachedReport != null && displayedReportId > 0 && desktopBattleCompact != fallback) {
      BuildBattleHeading(cachedReport, Objects(Get(cachedReport, "players")).ToArray());
    }
    body.RowDefinitions[0].Height = new GridLength(0);
    body.ColumnDefinitions[0].Width = new GridLength(fallback ? 182 : RailWidth);
    body.ColumnDefinitions[1].Width = new GridLength(fallback ? 10 : 14);
    ApplyFrozenColumns();
  }

  private void ApplyFrozenColumns() {
    if (reportScroll == null) return;
    if (page >= 1 && page <= 4) {
      // Content is never narrower than 640 pixels, so narrower viewports scroll horizontally.
      content.Width = Math.Max(640, reportScroll.ViewportWidth);
      double width = content.Width; dataHeader.Width = width;
      // The right margin equals the vertical scrollbar width, for example ActualWidth 1000 with
      // viewport 983 gives 17, keeping the header aligned with the content beside the scrollbar.
      dataHeader.Margin = new Thickness(0, 0, Math.Max(0, reportScroll.ActualWidth - reportScroll.ViewportWidth), 0);
      if (page == 2 || page == 3) {
        foreach (Grid grid in statisticsGrids) SizeStatisticsGrid(grid, width);
        if (statisticsColumnHeader != null) SizeStatisticsGrid(statisticsColumnHeader, width);
      }
      if (page == 1) ArrangeLadderEntries(width);
    }
    // Battle grids use the scroll viewer's full width less 8, floored, with 580 as the minimum.
    double battleWidth = Math.Max(580, Math.Floor(reportScroll.ActualWidth - 8));
    foreach (UIElement item in content.Children) {
      // Battle grids are found by Tag "battle", either directly or as the child of a Border.
      var host = item as Border; var child = (host == null? item: host.Child) as Grid;
      if (child != null && Equals(child.Tag, "battle")) SizeBattleGrid(child, battleWidth);
    }
    double battleDensity = 1; bool battlePage = page == 0;
    if (battlePage) {
      battleDensity = BattleDensity();
      // On the history page the team anchor rows and the battle heading scale with the current
      // density.
      foreach (FrameworkElement row in teamAnchors.Values) row.Height = BattleSize(23, battleDensity);
      if (desktopBattleHeading != null && desktopBattleHeading.Children.Count > 0)
        ((FrameworkElement)desktopBattleHeading.Children[0]).Height = BattleSize(desktopBattleCompact ? 68 : 76, battleDensity);
    }
    if (reportContext != null) reportContext.Width = Math.Max(360, reportScroll.ViewportWidth);
    UpdateFrozenOffsets();
  }

  private static void TranslateFrozen(UIElement element, double x, double y) {
    var transform = element.RenderTransform as TranslateTransform;
    // A frozen transform cannot be changed, so it is replaced; otherwise the existing one is
    // updated in place.
    if (transform == null || transform.IsFrozen) {
      element.RenderTransform = new TranslateTransform(x, y);
      return;
    }
    // Only changed values are assigned, which avoids extra invalidation on every scroll tick.
    if (transform.X != x) transform.X = x;
    if (transform.Y != y) transform.Y = y;
  }

  private void UpdateFrozenOffsets() {
    if (reportScroll == null) return;
    double x = reportScroll.HorizontalOffset;
    // Shifting pinned cells right by the horizontal offset keeps them fixed at the left edge while
    // the rest scrolls.
    foreach (FrameworkElement cell in frozenCells) TranslateFrozen(cell, x, 0);
    if (reportContext != null) TranslateFrozen(reportContext, x, 0);

    foreach (var pair in battleHeaders) {
      Grid header = pair.Key; var transform = header.RenderTransform as TranslateTransform;
      // The header's current translation is subtracted to recover its untranslated top within
      // content.
      double rest = header.TranslatePoint(default(Point), content).Y - (transform == null? 0: transform.Y);
      double end = pair.Value.TranslatePoint(default(Point), content).Y + pair.Value.ActualHeight;
      double max = end - rest - header.ActualHeight;
      // y keeps the header at the top of the viewport but not past its section's end; with top
      // 100, height 30 and section end 400, max is 270, so offset 250 gives 150, 500 gives 270 and
      // 50 gives 0.
      double y = Math.Max(0, Math.Min(reportScroll.VerticalOffset - rest, max));
      TranslateFrozen(header, 0, y);
    }
  }

  private void AddHistoryItem(IDictionary<string, object> item) {
    matches.Items.Add(item);
  }

  private void PrepareHistoryItem(ListBoxItem container, IDictionary<string, object> item) {
    PrepareDesktopHistoryRow(container, item);
  }

  private ControlTemplate RecentRowTemplate() {
    // The template is parsed once and cached for later rows.
    if (recentRowTemplate == null) {
      recentRowTemplate = (ControlTemplate)XamlReader.Parse(
        "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='ListBoxItem'>"
        + "<Border Background='Transparent' Padding='1,1'>"
        + "<ContentPresenter HorizontalAlignment='Stretch'/>"
        + "</Border></ControlTemplate>");
    }
    return recentRowTemplate;
  }

  private Task<IDictionary<string, object>> ReadRecordDataAsync(string path, CancellationToken token) {
    if (!demo) return query.GetAsync(path, token);
    token.ThrowIfCancellationRequested();
    // The fifth slash-separated segment of the path is read as the report id.
    if (path.EndsWith("/battle")) return Task.FromResult<IDictionary<string, object>>(DemoReport(Int(path.Split('/')[4])));
    if (path.EndsWith("/win-rate")) return Task.FromResult<IDictionary<string, object>>(D("matches", 24, "wins", 16, "winRate", 24d / 36d));
    int index = path.IndexOf("&beforeId=", StringComparison.Ordinal);
    // 10 is the length of "&beforeId=", so the id is read from just after it; without the marker
    // paging starts at 0.
    int beforeId = index < 0 ? 0 : Int(path.Substring(index + 10));
    // Pages hold up to 12 items of 24; beforeId 0 yields ids 1–12 with next 12, beforeId 12 yields
    // 13–24 with next null, and beforeId 24 yields none.
    return Task.FromResult<IDictionary<string, object>>(D("items", Enumerable.Range(beforeId + 1, Math.Min(12, Math.Max(0, 24 - beforeId))).Select(id => (object)DemoHistory(id)).ToArray(), "nextBeforeId", beforeId + 12 < 24 ? (object)(beforeId + 12) : null));
  }

  private ScrollViewer RecentScroll() {
    return FindScroll(matches);
  }

  /// <summary>
  /// Depth-first search that includes the root itself; it returns null when no scroll viewer exists
  /// yet, such as before a template is applied.
  /// </summary>
  private static ScrollViewer FindScroll(DependencyObject root) {
    var found = root as ScrollViewer;
    if (found != null) return found;
    for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++) {
      ScrollViewer child = FindScroll(VisualTreeHelper.GetChild(root, i));
      if (child != null) return child;
    }
    return null;
  }

  private void SaveRecordPosition() {
    // Offsets are saved only from a visible, laid-out viewer, and not while a restore into that
    // same viewer is pending, which would capture pre-restore offsets.
    if (reportScroll != null && !ReferenceEquals(reportScroll, restoringRecordHost) && reportScroll.IsVisible && reportScroll.ViewportHeight > 0) {
      savedReportX = reportScroll.HorizontalOffset; savedReportY = reportScroll.VerticalOffset;
      ScrollViewer recent = RecentScroll();
      if (recent != null && recent.IsVisible && recent.ViewportHeight > 0) savedRecentOffset = recent.VerticalOffset;
    }
    // A transient loading message is not saved; the last committed status is kept in its place, or
    // an empty string.
    savedRecordStatus = status.Text == L.T("正在读取最新对局…") || status.Text == L.T("正在读取战报…")
      ? committedRecordStatus ?? "": status.Text;
    savedRecordSource = source.Text;
  }

  private void RestoreRecords() {
    // choosing stays true while items and the selection are repopulated and is cleared afterwards.
    choosing = true;
    matches.Items.Clear();
    foreach (IDictionary<string, object> item in history) AddHistoryItem(item);
    if (cachedReport != null) {
      displayedReportId = Int(Get(cachedReport, "reportId"));
      RenderBattle(cachedReport);
      // The selection is matched by reportId; if the report is no longer in history nothing is
      // selected.
      matches.SelectedItem = history.FirstOrDefault(item => Int(Get(item, "reportId")) == displayedReportId);
    }
    else if (history.Count == 0) content.Children.Add(T(L.T("暂无对局记录"), 24, Muted));
    else content.Children.Add(T(L.T("请选择一场对局"), 22, Muted));
    choosing = false; UpdateHistoryActions();
    status.Text = savedRecordStatus ?? "";
    if (savedRecordSource != null) source.Text = savedRecordSource;
    ScrollViewer host = restoringRecordHost = reportScroll;
    // The epochs are captured so the deferred restore can tell whether newer requests have started
    // since.
    int request = epoch; int reportRequest = reportEpoch;
    double x = savedReportX, y = savedReportY, recentY = savedRecentOffset;
    Action restore = null;
    DependencyPropertyChangedEventHandler visibility = null;
    // The handler is detached before dispatching so it fires once per attempt; the restore runs at
    // Loaded priority, after layout.
    restore = delegate {
      if (!host.IsVisible) return;
      host.IsVisibleChanged -= visibility;
      Dispatcher.BeginInvoke(new Action(() => {
        // A later restore replacing restoringRecordHost cancels this one; a stop, a new epoch or a
        // latest-matches load abandons it and clears the marker.
        if (!ReferenceEquals(host, restoringRecordHost)) return;
        if (stopped || request != epoch || reportRequest != reportEpoch || latestBusy)
          { restoringRecordHost = null; return; }
        // If the viewer was hidden again before the dispatch ran, the restore waits for its next
        // visibility change.
        if (!host.IsVisible) { host.IsVisibleChanged += visibility; return; }
        host.UpdateLayout();
        // The template is applied first so the history scroll viewer exists before its offset is
        // set.
        matches.ApplyTemplate(); matches.UpdateLayout();
        ScrollViewer recent = RecentScroll();
        if (recent != null) recent.ScrollToVerticalOffset(recentY);
        host.ScrollToHorizontalOffset(x); host.ScrollToVerticalOffset(y); host.UpdateLayout();
        restoringRecordHost = null;
      }), DispatcherPriority.Loaded);
    };
    visibility = delegate { restore(); };
    host.IsVisibleChanged += visibility;
    restore();
  }

  private void UpdateLatestAction() {
    if (latestBusy) latestMatches.Content = "…";
    else if (!(latestMatches.Content is FrameworkElement)) {
      latestMatches.Content = LauncherGlyphs.Create("refresh", 15, ElectronDesktopTheme.Muted);
    }
    AutomationProperties.SetName(latestMatches, L.T(latestBusy? "正在读取最新对局…": "最新对局"));
    // The button is enabled only after records have loaded and while neither the latest nor the
    // history load is running.
    latestMatches.IsEnabled = recordsLoaded && !latestBusy && !historyBusy;
  }

  private void UpdateHistoryActions() {
    UpdateLatestAction();
    UpdateRecordBrowseControls();
    if (historyMore == null) return;
    // Load more is shown only while nextHistory holds a further page.
    historyMore.Visibility = nextHistory == null
      ? Windows.Visibility.Collapsed: Windows.Visibility.Visible;
    historyMore.IsEnabled = !latestBusy && !historyBusy;
  }
} // RecordsWorkspace
} // SelreRa

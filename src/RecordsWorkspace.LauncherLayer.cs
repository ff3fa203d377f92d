/*
 * Builds and drives the launcher layer that sits over the records grid. AttachLauncher inserts the
 * lobby and party buttons, the launcher surface and its task bar, the rail items and the key
 * handlers, then opens the library page; RelocalizeLauncher disposes that layer and runs
 * AttachLauncher again. The Show and Hide methods switch which surface is visible (launcher,
 * lobby, body, footer), saving the query scroll position before a switch and restoring it later.
 * Closing settings first awaits CanLeaveSettingsAsync, then uses flags captured when settings
 * opened to choose where to return. The account card and account menu both describe
 * localLaunchIdentity when the web sign-in is selected, and identity otherwise.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;

namespace SelreRa {
  internal sealed partial class RecordsWorkspace : Grid {
    /// <summary>
    /// Body and footer are brought back only if the lobby was showing; the lobby header is
    /// collapsed in every case.
    /// </summary>
    void HideLobby() {
      if(LobbyVisible) { lobbySurface.Visibility = Visibility.Collapsed; body.Visibility = Visibility.Visible; queryFooter.Visibility = Visibility.Visible; }
      lobbyHeader.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// False before AttachLauncher creates the surface and after RelocalizeLauncher nulls it, which
    /// is why callers test it before touching launcherSurface.
    /// </summary>
    bool LauncherVisible { get { return launcherSurface != null && launcherSurface.Visibility == Visibility.Visible; } }
    internal string LauncherDraft { get { return launcherSurface == null ? "" : launcherSurface.DraftPath; } }
    internal bool LauncherMinimize { get { return launcherSurface != null && launcherSurface.DraftMinimize; } }
    /// <summary>
    /// Reads accountEntry.Parent, queryFooter, resumeCover, destinationRail and destinationList, so
    /// the base chrome must already exist; RelocalizeLauncher relies on this by rebuilding the
    /// chrome before calling it again.
    /// </summary>
    internal void AttachLauncher(MainForm controller) {
      AttachLanguage(controller);
      // In library preview CreatePartyInbox is left unassigned here and keeps whatever value it
      // already had.
      if(!controller.LibraryPreview) CreatePartyInbox = controller.CreatePartyInboxAsync;
      queryLobbyEntry = Action("进入大厅", async delegate { await controller.OpenFixedLobby("dota"); });
      queryLobbyEntry.Style = ElectronDesktopTheme.Style("Button"); queryLobbyEntry.Template = LauncherGlyphs.ActionTemplate("users");
      queryLobbyEntry.Height = queryLobbyEntry.MinHeight = 34; queryLobbyEntry.Padding = new Thickness(12,4,12,4);
      queryLobbyEntry.Margin = new Thickness(0,0,12,0); queryLobbyEntry.Background = ElectronDesktopTheme.Raised;
      ((StackPanel)accountEntry.Parent).Children.Insert(0, queryLobbyEntry);
      openPartySession = Action("好友与组队", delegate { return controller.OpenPartySocialAsync(); });
      openPartySession.Template = LauncherGlyphs.QuietTemplate();
      openPartySession.Width = openPartySession.Height = 36; openPartySession.Background = Brushes.Transparent;
      openPartySession.BorderBrush = Brushes.Transparent; openPartySession.Padding = new Thickness(7);
      openPartySession.Content = FixedLobbySurface.PartyShellGlyph();
      openPartySession.ToolTip = L.T("好友与组队"); partyCommandHost.Content = openPartySession;
      // Row 1, column 1 is the body's cell, and z-index 5 draws the surface over it.
      launcherSurface = new LauncherSurface(controller);
      launcherSurface.CloseSettingsRequested += CloseLauncherSettings;
      Grid.SetRow(launcherSurface, 1); Grid.SetColumn(launcherSurface, 1); System.Windows.Controls.Panel.SetZIndex(launcherSurface, 5);
      Children.Add(launcherSurface);
      // Inserting at index 2 pushes the old row 2 down to index 3, so the footer is moved to row 3
      // (made Auto), and the new row 2 holds the task bar.
      RowDefinitions.Insert(2, new RowDefinition { Height = GridLength.Auto });
      Grid.SetRow(queryFooter, 3); RowDefinitions[3].Height = GridLength.Auto;
      Grid.SetRow(launcherSurface.TaskBar, 2); Grid.SetColumn(launcherSurface.TaskBar, 1); Children.Add(launcherSurface.TaskBar);
      // Keeps the resume cover above the launcher surface, which has z-index 5.
      System.Windows.Controls.Panel.SetZIndex(resumeCover, 10);
      // Returns an already completed task because RailAction expects a Task-returning delegate.
      homeNavigation = RailAction("主页", "home", delegate { OpenGamePage(GamePage.Home, "dota"); return Task.FromResult(false); });
      homeNavigation.Content = LodArt(36); homeNavigation.Template = LauncherGlyphs.QuietTemplate();
      homeNavigation.Height = 48; homeNavigation.Margin = new Thickness(10,0,10,20); homeNavigation.ToolTip = "SelreRa";
      // In a DockPanel, children are docked in order, so inserting first with Dock.Bottom lets
      // this button claim the bottom edge before the other rail children.
      DockPanel.SetDock(homeNavigation, Dock.Bottom); destinationRail.Children.Insert(0, homeNavigation);
      lobbyNavigation = RailAction("游戏大厅", "users", async delegate { await controller.OpenFixedLobby("dota"); });
      destinationList.Children.Insert(0, lobbyNavigation);
      // Clicking again while settings are open closes them through CloseLauncherSettings, which
      // can still be vetoed by unsaved settings.
      settingsNavigation = RailAction("设置", "settings", delegate {
        if(LauncherVisible && launcherSurface.SettingsVisible) CloseLauncherSettings();
        else ShowLauncher(true);
        return Task.FromResult(false);
      });
      destinationList.Children.Add(settingsNavigation);
      KeyDown += delegate(object sender, KeyEventArgs e) {
        // F1 is ignored while the account menu, support or lobby is open.
        if(e.Key == Key.F1 && accountMenuHost == null && !SupportVisible && !LobbyVisible) {
          e.Handled = true;
          // Help topic by context: game page 1, launcher 4, page 1 gives 2, pages 2 or 3 give 3,
          // anything else 0; for example page 3 with no game page or launcher showing gives topic
          // 3.
          int topic = GamePageVisible ? 1 : LauncherVisible ? 4 : page == 1 ? 2 : page == 2 || page == 3 ? 3 : 0;
          ShowLauncher(true); launcherSurface.ShowTaskHelp(topic); return;
        }
        // Escape is left unhandled unless launcher settings are open, so other handlers still
        // receive it.
        if(e.Key == Key.Escape && LauncherVisible && launcherSurface.SettingsVisible) { e.Handled = true; CloseLauncherSettings(); } };
      if(headerBrand is Button) { headerBrand.ToolTip = L.T("游戏主页"); AutomationProperties.SetName(headerBrand, L.T("游戏主页")); }
      BuildGameNavigation(controller);
      // The library is the starting page; the calls after it refresh the account entry, navigation
      // enablement and layout for the new chrome.
      OpenGamePage(GamePage.Library, "dota");
      UpdateAccountEntry(); UpdateNavigationAvailability(); Adapt();
    }
    void UpdateHomeIdentity() {
      if(launcherSurface == null) return;
      // The card always describes the game client account, so a selected web sign-in does not
      // change whose account is shown here.
      LauncherSteamAccount account = webQuerySelected ? localLaunchIdentity : identity;
      string heading, state = "", id = "", actionText = null;
      Func<Task> action = null; bool fixedClientReady = account != null && account.Active;
      string clientPath = account == null ? "" : account.ClientPath;
      // Branch order matters: an account that is still unknown reads as being checked unless the
      // stage is Failed. An unknown account with a Failed stage falls through to the last branch
      // and gets a re-detect action.
      if(resuming || (!demo && account == null && connectionStage != ConnectionStage.Failed)) heading = L.T("正在确认当前账号…");
      else if(demo) { heading = L.T("演示玩家"); state = L.T("离线演示"); }
      else if(fixedClientReady) {

        // Falls back to the SteamID when the persona name is empty; the id text stacks heading,
        // SteamID and client path on three lines.
        heading = L.F("当前账号：{0}", string.IsNullOrEmpty(account.PersonaName) ? account.SteamId : account.PersonaName);
        id = heading + "\nSteamID " + account.SteamId + "\n" + clientPath;
        if(connectionStage == ConnectionStage.Authorizing) state = L.T("正在连接战绩服务…");
        else if(connectionStage == ConnectionStage.Failed) {
          WorkspaceQueryException failure = connectionError as WorkspaceQueryException;
          // Only a 401 or 403 WorkspaceQueryException shows its own error text; any other failure
          // shows the generic message. Both labels run RetryAccountAsync, and 401 only changes the
          // wording.
          state = failure != null && (failure.Status == 401 || failure.Status == 403) ? ErrorText(failure) : L.T("账号已识别，战绩服务暂不可用。");
          actionText = failure != null && failure.Status == 401 ? "重新连接" : "重试查询";
          action = RetryAccountAsync;
        }
      } else if(account != null && account.State == "not_installed") {
        heading = L.T("未找到所选客户端"); state = L.T("请先选择本机安装的 Steam 或蒸汽平台。");
        // configureClient runs synchronously, and a completed task is returned to fit Func<Task>.
        actionText = "选择客户端"; action = () => { configureClient(); return Task.FromResult(false); };
      } else if(account != null && (account.State == "client_not_running" || account.State == "signed_out")) {
        heading = L.T(account.State == "client_not_running" ? "所选客户端尚未运行" : "所选客户端尚未登录");
        state = L.T(webQuerySelected ? "请在所选客户端登录后启动游戏。" : "登录后将自动读取当前账户的战绩");
        // The client name picks only the label; both labels open the same clientPath.
        actionText = Steam.ClientName(clientPath) == "Steam" ? "打开 Steam" : "打开蒸汽平台";
        action = () => OpenAccountClientAsync(clientPath, launcherSurface.SetAccountNotice);
      } else {
        heading = L.T("暂时无法确认当前账号"); state = L.T("不会使用上次登录的账号进行查询。");
        actionText = "重新检测账号"; action = RetryAccountAsync;
      }
      // The action text goes through translation only when one was set; otherwise null is passed
      // together with a null action.
      launcherSurface.SetAccount(heading, state, id, actionText == null ? null : L.T(actionText), action);
    }
    /// <summary>
    /// The launcher home is redirected to the library page whenever a library controller exists;
    /// only settings always use the launcher frame.
    /// </summary>
    internal void ShowLauncher(bool settings) {
      if(!settings && libraryController != null) { OpenGamePage(GamePage.Library, gameMap); return; }
      ShowLauncherFrame(settings);
    }
    void ShowLauncherFrame(bool settings) {
      RememberQueryReadingPosition();
      // Origin flags are captured only when settings are newly entered, and before the Hide calls
      // below change LobbyVisible and GamePageVisible; re-showing open settings keeps the first
      // origin.
      if(settings && (!LauncherVisible || !launcherSurface.SettingsVisible)) {
        settingsFromLobby = LobbyVisible;
        settingsFromGame = GamePageVisible;
      }
      CloseSupport(false); CloseStorePage(); HideGamePage(); HideLobby();
      // Without a surface the other views are already hidden, and nothing is shown in their place.
      if(launcherSurface == null) return;
      // Records whether the launcher home was on screen when settings opened, which
      // CloseLauncherSettings checks first.
      if(settings && (!LauncherVisible || !launcherSurface.SettingsVisible)) settingsReturnToLauncher = LauncherVisible;
      // Counts every switch into the launcher frame.
      shellNavigation++;
      launcherSurface.Visibility = Visibility.Visible; launcherSurface.ShowPage(settings, false);
      // Hidden, unlike Collapsed, keeps the body laid out in its cell while the launcher covers
      // it.
      queryFooter.Visibility = Visibility.Collapsed; body.Visibility = Visibility.Hidden; resumeCover.Visibility = Visibility.Collapsed; SyncNavigationStyle(); UpdateNavigationAvailability();
    }
    void RememberQueryReadingPosition() {
      // A viewer that is hidden or not laid out reports a zero viewport, and saving then would
      // overwrite the stored offset with a wrong one.
      if(reportScroll == null || !reportScroll.IsVisible || reportScroll.ViewportHeight <= 0) return;
      if(page == 1 && ladderLoaded) ladderOffset = reportScroll.VerticalOffset;
      if((page == 2 || page == 3) && statisticsSearch != null) {
        StatisticsMemory memory;
        if(statisticsCache.TryGetValue(page, out memory)) {
          memory.Search = statisticsSearch.Text; memory.VisibleRows = statisticsRows;
          // While a comparison is open the stored offset is left as it was, so it keeps the
          // position from before the comparison.
          if(!memory.ComparisonOpen) memory.Offset = reportScroll.VerticalOffset;
        }
      }
    }
    /// <summary>
    /// Applies the offset immediately if the viewer is visible and attached to a presentation
    /// source; otherwise waits for the rows to load or become visible. Each attempt rechecks
    /// stopped, current() and that reportScroll is still the same viewer, both before and after
    /// UpdateLayout, since layout can change them.
    /// </summary>
    void RestoreQueryReadingPosition(FrameworkElement rows, double offset, Func<bool> current) {
      ScrollViewer scroll = reportScroll;
      Action apply = delegate {
        if(stopped || !current() || reportScroll != scroll) return;
        scroll.UpdateLayout();
        if(stopped || !current() || reportScroll != scroll) return;
        scroll.ScrollToVerticalOffset(offset); scroll.UpdateLayout();
      };
      if(scroll.IsVisible && PresentationSource.FromVisual(scroll) != null) { apply(); return; }
      RoutedEventHandler loaded = null;
      DependencyPropertyChangedEventHandler visible = null;
      // Merges several Loaded or IsVisibleChanged events into a single dispatcher post.
      bool scheduled = false;
      Action restore = delegate {
        if(scheduled || !rows.IsLoaded || !rows.IsVisible) return;
        scheduled = true;
        Dispatcher.BeginInvoke((Action)delegate {
          scheduled = false;
          // If the rows became hidden or unloaded before the post ran, both handlers stay attached
          // so a later event can retry.
          if(!rows.IsVisible || !rows.IsLoaded) return;
          rows.Loaded -= loaded;
          rows.IsVisibleChanged -= visible;
          if(stopped || !current() || reportScroll != scroll) return;
          apply();
        }, System.Windows.Threading.DispatcherPriority.Loaded);
      };
      loaded = delegate { restore(); };
      visible = delegate { restore(); };
      rows.Loaded += loaded;
      rows.IsVisibleChanged += visible;
      // Covers rows that are already loaded and visible when this is called, since no event would
      // then fire.
      restore();
    }
    internal void SelectClientSettings() { if(launcherSurface != null) launcherSurface.SelectSettingsCategory("client"); }
    internal Task<bool> CanLeaveSettingsAsync(bool closeWindow = false) {
      // Resolves true when settings are not on screen, so callers such as window closing go ahead
      // without a prompt.
      return LauncherVisible && launcherSurface.SettingsVisible ? launcherSurface.CanLeaveSettingsAsync(closeWindow) : Task.FromResult(true);
    }
    void AdaptLauncherNavigation() {
      if(destinationRail == null) return;
      // Spans every row but the last, so the rail stops above the bottom row.
      Grid.SetRowSpan(destinationRail, RowDefinitions.Count - 1);
    }
    void SyncLauncherNavigationStyle() {
      if(homeNavigation == null) return;
      // The library item counts as selected for both the Library and Catalog game pages.
      bool library = GamePageVisible && (gamePage == GamePage.Library || gamePage == GamePage.Catalog);
      if(libraryNavigation != null) {
        SetRailSelection(libraryNavigation, library);
        // The wtf item lights for a wtf game page other than library or messages, or for a lobby
        // showing the wtf map.
        SetRailSelection(wtfNavigation, GamePageVisible && !library && gamePage != GamePage.Messages && gameMap == "wtf"
          || LobbyVisible && lobbySurface.Map == "wtf");
      }
      Button[] buttons = new Button[] { homeNavigation, settingsNavigation, lobbyNavigation };
      for(int i = 0; i < buttons.Length; i++) {
        Button button = buttons[i];
        // Home and settings compare with SettingsVisible, so exactly one of them is selected while
        // the launcher shows and no lobby or support is open.
        bool selected = button == lobbyNavigation ? LobbyVisible
          : !LobbyVisible && !SupportVisible && LauncherVisible && launcherSurface.SettingsVisible == (button == settingsNavigation);
        // Once a library item exists, home instead follows the dota game page or dota lobby,
        // mirroring the wtf rule.
        if(button == homeNavigation && libraryNavigation != null) selected = GamePageVisible && !library && gamePage != GamePage.Messages && gameMap == "dota"
          || LobbyVisible && lobbySurface.Map == "dota";
        SetRailSelection(button, selected);
        if(button == homeNavigation) {
          // Home keeps a transparent background whatever SetRailSelection set, and shows selection
          // only through a gold border.
          button.Background = Brushes.Transparent;
          button.BorderBrush = selected ? ElectronDesktopTheme.Gold : Brushes.Transparent;
        }
      }
    }
    void HideLauncher() {
      // The game page is hidden even when no launcher surface exists.
      HideGamePage();
      if(launcherSurface != null) {
      launcherSurface.Visibility = Visibility.Collapsed; queryFooter.Visibility = Visibility.Visible; body.Visibility = Visibility.Visible;
      SyncNavigationStyle(); } }
    internal void FocusCurrentNavigation() {
      // Nested choice: lobby, then settings or home inside the launcher, then the player item for
      // page 4, else navigation indexed by page clamped to 0..2; for example page 3 gives
      // navigation[2].
      Button target = LobbyVisible ? lobbyNavigation : LauncherVisible ? launcherSurface.SettingsVisible ? settingsNavigation : homeNavigation : page == 4 ? playerNavigation : navigation[Math.Max(0, Math.Min(page, 2))];
      if(target != null && target.IsVisible && target.IsEnabled) target.Focus();
    }
    internal void RestoreLauncherDraft(string path, bool minimize) { if(launcherSurface != null) launcherSurface.RestoreDraft(path, minimize); }
    /// <summary>
    /// Unsubscribing ShellChanged stops the library controller from calling UpdateGameState on a
    /// workspace whose surface has been disposed.
    /// </summary>
    internal void DetachLauncher() { if(libraryController != null) libraryController.ShellChanged -= UpdateGameState; CloseSupport(false); DetachLobbySurface(true); if(launcherSurface != null) launcherSurface.Dispose(); }
    internal void ShowNotes(NotesResult notes) { if(launcherSurface != null && LauncherVisible) launcherSurface.ShowNotes(notes); }

    /// <summary>
    /// A read-only field with a copy button. If the clipboard throws ExternalException, which
    /// happens when another process holds it, the text is selected instead for a manual copy; the
    /// tooltip stays at its copied text after success.
    /// </summary>
    static DockPanel AccountCopyField(string label, string value) {
      DockPanel row = new DockPanel { Margin = new Thickness(0, 4, 0, 4) };
      TextBox field = new TextBox { Text = value, IsReadOnly = true, Style = ElectronDesktopTheme.Style("Input"),
        BorderThickness = new Thickness(0), Background = Brushes.Transparent, Foreground = ElectronDesktopTheme.Muted,
        Padding = new Thickness(2, 4, 4, 4), MinHeight = 28, FontSize = 13 };
      AutomationProperties.SetName(field, label);
      Button copy = new Button { Content = LauncherGlyphs.Create("copy", 14, ElectronDesktopTheme.Muted), Style = ElectronDesktopTheme.Style("Button"),
        Padding = new Thickness(4), Width = 28, MinHeight = 28, ToolTip = L.T("复制") + " " + label };
      AutomationProperties.SetName(copy, copy.ToolTip.ToString());
      copy.Click += delegate { try { System.Windows.Clipboard.SetText(value); copy.ToolTip = L.T("已复制到剪贴板"); }
        catch(ExternalException) { field.Focus(); field.SelectAll(); } };
      DockPanel.SetDock(copy, Dock.Right); row.Children.Add(copy); row.Children.Add(field);
      return row;
    }
    static void AccountParagraph(Panel panel, string text) {
      TextBlock block = T(text, 13, ElectronDesktopTheme.Muted, false); block.TextWrapping = TextWrapping.Wrap;
      block.Margin = new Thickness(0, 6, 0, 10); panel.Children.Add(block);
    }
    static void AccountSection(Panel panel, string icon, string title, string state, bool ready) {
      DockPanel header = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
      // The pill appears only for a non-empty state and is docked right before the glyph and title
      // are added, because DockPanel docks children in order and lets the last one fill.
      if(!string.IsNullOrEmpty(state)) {
        Border pill = new Border { Background = ready ? B("#204D856C") : ElectronDesktopTheme.Raised, CornerRadius = new CornerRadius(4), Padding = new Thickness(7, 3, 7, 3),
          Child = T(L.T(state), 12, ready ? ElectronDesktopTheme.Radiant : ElectronDesktopTheme.Muted, false) };
        DockPanel.SetDock(pill, Dock.Right); header.Children.Add(pill);
      }
      FrameworkElement glyph = LauncherGlyphs.Create(icon, 18, ElectronDesktopTheme.Gold);
      glyph.Margin = new Thickness(0, 0, 8, 0); header.Children.Add(glyph);
      header.Children.Add(T(L.T(title), 17, ElectronDesktopTheme.Ink, true));
      panel.Children.Add(header);
    }
    void BuildAccountManagement(string clientPath, string client, bool active) {
      // active means the query account is connected. connected additionally needs an open lobby
      // that is not inbox-only and matches the local account.
      LauncherSteamAccount local = webQuerySelected ? localLaunchIdentity : identity;
      bool fixedClientReady = local != null && local.Active;
      bool connected = fixedClientReady && lobbySurface != null && !lobbySurface.IsClosed && !lobbySurface.PartyInboxOnly
        && lobbySurface.MatchesAccount(local);
      AccountSection(accountMenuActions, "swords", "查询账号", active ? webQuerySelected ? "战绩账号已登录" : "已使用本机 Steam" : "未连接", active);
      AccountParagraph(accountMenuActions, L.T("用于查看战绩与个人统计。本机模式跟随所选 Steam 客户端。"));
      WrapPanel primary = new WrapPanel(); accountMenuActions.Children.Add(primary);
      // The web login action is marked as primary only when neither the query account nor the
      // local account is ready.
      AddAccountMenuAction("steam", webQuerySelected ? L.T("切换 Steam 网页账号") : L.T("通过 Steam 网页登录"), LoginSteamWebAsync, !demo && !connecting, primary, !active && !fixedClientReady);
      if(webQuerySelected) AddAccountMenuAction("switch", L.T("退出网页登录，使用本机账号"), UseLocalQueryAccountAsync, !demo && !connecting, primary, false);
      AccountMenuRule();
      AccountSection(accountMenuActions, "gamepad", "本机游戏账号", fixedClientReady ? connected ? "大厅已连接" : "本机身份已确认" : null, connected);
      // Name and SteamID are shown only when they would differ from the query account; identity is
      // read only when active is true.
      if(fixedClientReady && (!active || local.SteamId != identity.SteamId)) {
        accountMenuActions.Children.Add(T(local.PersonaName ?? "", 15, ElectronDesktopTheme.Ink, true));
        accountMenuActions.Children.Add(AccountCopyField("SteamID", local.SteamId));
      } else if(!fixedClientReady) accountMenuActions.Children.Add(T(L.T("尚未确认本机游戏账号"), 14, ElectronDesktopTheme.Ink, false));
      AccountParagraph(accountMenuActions, L.T(fixedClientReady ? "游戏大厅和启动使用设置中选定的客户端；切换战绩账号不会切换游戏账号。" : "在所选 Steam／蒸汽平台登录后，重新检测账号。"));
      WrapPanel lobbyActions = new WrapPanel(); accountMenuActions.Children.Add(lobbyActions);
      string label = client == "Steam" ? "打开 Steam" : "打开蒸汽平台";
      Func<Task> official = () => OpenAccountClientAsync(clientPath, launcherSurface.SetAccountNotice);
      // Only the first matching lobby action is added: enter the connected lobby, connect the
      // local account (enabled only outside demo, preview and when the shell can launch), open the
      // client, or manage the path.
      if(connected) AddAccountMenuAction("gamepad", L.T("进入游戏大厅"), delegate { CloseAccountMenu(); ShowLobby(lobbySurface); return Task.FromResult(false); }, true, lobbyActions, true);
      else if(fixedClientReady && libraryController != null) AddAccountMenuAction("gamepad", L.T("连接本机账号的游戏大厅"), delegate { return libraryController.OpenFixedLobby(gameMap); }, !demo && !libraryController.LibraryPreview && libraryController.ShellSnapshot().CanLaunch, lobbyActions, true);
      else if(!string.IsNullOrWhiteSpace(clientPath)) AddAccountMenuAction("steam", L.T(label), official, !demo && CanOpenSelectedClient(clientPath), lobbyActions, true);
      else if(launcherSurface != null) AddAccountMenuAction("folder", L.T("管理客户端路径"), delegate { return OpenSettingsCategory("client"); }, true, lobbyActions, true);
      if(fixedClientReady) {
        // Disabled under web login, with a tooltip saying why.
        Button storeButton = AddAccountMenuAction("wallet", L.T("查看本机账号资产"), delegate { return SelectPageAsync(4); }, !webQuerySelected, lobbyActions, false);
        if(webQuerySelected) storeButton.ToolTip = L.T("网页登录仅用于公开战绩查询，暂不支持贝币。");
      }
      AddAccountMenuAction("refresh", L.T(webQuerySelected ? "重新连接查询账号" : "重新检测账号"), async delegate {
        await CheckAccountAsync(true); launcherSurface.SetAccountNotice(L.T("已重新检测账号。"));
      }, !demo && !connecting, lobbyActions, false);
      // Without a confirmed local account or a client path, the management section is omitted.
      if(!fixedClientReady && string.IsNullOrWhiteSpace(clientPath)) return;
      AccountMenuRule();
      Button manage = new Button { Style = ElectronDesktopTheme.Style("Button"), HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch,
        Padding = new Thickness(10, 8, 10, 8), MinHeight = 36 };
      DockPanel contents = new DockPanel();
      TextBlock arrow = T("", 12, ElectronDesktopTheme.Muted, false); DockPanel.SetDock(arrow, Dock.Right); contents.Children.Add(arrow);
      FrameworkElement folder = LauncherGlyphs.Create("folder", 16, ElectronDesktopTheme.Muted);
      folder.Margin = new Thickness(0, 0, 8, 0); contents.Children.Add(folder);
      string managementLabel = L.T("客户端与连接管理") + " · " + L.T(client);
      contents.Children.Add(T(managementLabel, 14, ElectronDesktopTheme.Ink, true));
      manage.Content = contents; AutomationProperties.SetName(manage, managementLabel); accountMenuActions.Children.Add(manage);
      StackPanel tools = new StackPanel { Margin = new Thickness(10, 10, 10, 0) }; accountMenuActions.Children.Add(tools);
      tools.Children.Add(T(L.T("游戏客户端"), 12, ElectronDesktopTheme.Muted, false));
      // With no path the field shows the auto-detect text, and that text is what the copy button
      // copies.
      tools.Children.Add(AccountCopyField(L.T("客户端路径"), string.IsNullOrWhiteSpace(clientPath) ? L.T("自动检测") : clientPath));
      WrapPanel toolActions = new WrapPanel(); tools.Children.Add(toolActions);
      if(launcherSurface != null) AddAccountMenuAction("folder", L.T("管理客户端路径"), delegate { return OpenSettingsCategory("client"); }, true, toolActions, false);
      if(fixedClientReady) {
        AddAccountMenuAction("switch", L.F("在 {0} 中切换账号", L.T(client)), delegate {
          // Runs on the thread pool so the client switch does not block the UI thread.
          return Task.Run(() => Steam.SwitchFixedClientAccount(local, clientPath));
        }, !demo && CanOpenSelectedClient(clientPath), toolActions, false);
      }
      if(connected) {
        // Captured so the action disconnects this lobby even if lobbySurface is later replaced.
        var connectedLobby = lobbySurface;
        AddAccountMenuAction("close", L.T("断开大厅连接"), new LobbyDisconnectScope { scope = new AccountEntryScope { workspace = this, local = local }, connected = connectedLobby }.DisconnectAsync, connectedLobby.CanDisconnectFromAccount, toolActions, false);
      }
      if(fixedClientReady) AddAccountMenuAction("external", L.T("本机账号 Steam 资料"), delegate { Steam.Open("https://steamcommunity.com/profiles/" + local.SteamId); return Task.FromResult(false); }, !demo, toolActions, false);
      Action<bool> expand = delegate(bool open) {
        tools.Visibility = open ? Visibility.Visible : Visibility.Collapsed; arrow.Text = open ? "⌄" : "›";
        AutomationProperties.SetHelpText(manage, L.T(active ? "展开账号管理" : "查看账号状态")); AutomationProperties.SetItemStatus(manage, L.F("{0}，{1}", managementLabel, L.T(open ? "已展开" : "已收起")));
      }; expand(!fixedClientReady);
      manage.Click += delegate { expand(tools.Visibility == Visibility.Collapsed); };
    }

    /// <summary>
    /// Returns a completed task to fit the Task-returning action signature.
    /// </summary>
    Task OpenPlatformMessages() { OpenGamePage(GamePage.Messages, gameMap); return Task.FromResult(false); }
    void RefreshMailboxBinding() {
      // Redraws only while the messages page is showing and the workspace is not stopped.
      if(stopped || gamePage != GamePage.Messages || gamePageHost == null) return;
      DrawGamePage();
    }
  }
}

/*
 * Builds the library page of map cards with search, filter, sort and pin controls, and loads
 * cached workshop news for the "wtf" map in the background. DrawGameCatalog adds the controls to
 * Panel, and a shared filter closure rebuilds the cards from libraryMaps using the catalogSearch,
 * catalogFilter and catalogSort fields. Search and sort rerun only the closure, while filter and
 * pin buttons redraw the whole page through DrawGamePage. A one-second timer keeps the button
 * states current until Panel unloads. LoadWtfNews lets callers join one shared read task and
 * stores its result in wtfNews.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace SelreRa
{
    internal sealed partial class RecordsWorkspace : Grid
    {
        private void DrawGameCatalog()
        {
            // The refresh button starts disabled; the timer enables it from CanRefresh on its
            // first tick.
            var refreshCatalogButton = Action(L.T("刷新"), RefreshLibrary, false);
            refreshCatalogButton.Content = ElectronGlyph(ElectronGlyphs.Check);
            refreshCatalogButton.ToolTip = AutomationProperties.GetName(refreshCatalogButton);
            Panel.Children.Add(ElectronToolbar(904, refreshCatalogButton));
            Panel.Children.Add(ElectronLine(14, 262, 930));
            var catalogCards = new UniformGrid { Columns = 3, Margin = new Thickness(14, 14, 0, 0) };
            // Holds only the lobby buttons of the cards currently shown, so the timer never
            // updates buttons that filter has already removed.
            var gameLobbyButtons = new List<Button>();
            // Clears and rebuilds every card from the current search, filter and sort fields; each
            // call replaces both catalogCards and gameLobbyButtons.
            Action filter = delegate
            {
                catalogCards.Children.Clear();
                gameLobbyButtons.Clear();
                // The search text is matched case-insensitively against the map name with a suffix
                // appended, and an empty search keeps every map.
                var games = libraryMaps.Where(map => (GameName(map) + " 3013669896").IndexOf(catalogSearch, StringComparison.CurrentCultureIgnoreCase) >= 0);
                if (catalogFilter == "已固定") games = games.Where(pinnedGames.Contains);
                if (catalogFilter == "最近游玩") games = games.Where(recentGames.Contains);
                // Every map is kept or none is, depending on the controller's single
                // LibraryMapInstalled flag; the timer reruns filter whenever that flag changes.
                if (catalogFilter == "已安装") games = games.Where(map => libraryController.LibraryMapInstalled);
                // Recent order sorts by position in recentGames and puts maps that are not recent
                // last; for example, with recentGames [B, A] and maps A, B, C the keys are 1, 0
                // and MaxValue, giving B, A, C.
                games = catalogSort == "最近游玩" ? games.OrderBy(map => recentGames.Contains(map) ? recentGames.IndexOf(map) : int.MaxValue) : games.OrderBy(GameName);
                foreach (var value in games)
                {
                    var map = value;
                    var row = new Grid { MinHeight = 122, Margin = new Thickness(0, 0, 12, 12), Background = ElectronDesktopTheme.Room };
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(46, GridUnitType.Star) });
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(54, GridUnitType.Star) });
                    var cover = GameButton(GameName(map) + " · " + L.T("游戏详情"), () => OpenGamePage(GamePage.Details, map));
                    cover.HorizontalContentAlignment = HorizontalAlignment.Stretch;
                    cover.VerticalContentAlignment = VerticalAlignment.Stretch;
                    cover.Background = GameImage(map, "Cover", 640);
                    cover.Content = new Border { Background = GameImage(map, "Cover", 640) };
                    cover.Template = LauncherGlyphs.QuietTemplate();
                    cover.Padding = cover.Margin = new Thickness(0);
                    cover.BorderBrush = Brushes.Transparent;
                    row.Children.Add(cover);
                    var details = new StackPanel { Margin = new Thickness(10), VerticalAlignment = VerticalAlignment.Center };
                    Grid.SetColumn(details, 1);
                    row.Children.Add(details);
                    var fullName = GameButton(GameName(map), () => OpenGamePage(GamePage.Home, map));
                    fullName.FontSize = 20; fullName.FontWeight = FontWeights.SemiBold;
                    fullName.Padding = new Thickness(0, 2, 4, 2);
                    fullName.HorizontalAlignment = HorizontalAlignment.Left;
                    details.Children.Add(fullName);
                    details.Children.Add(T(GameDescription(map), 13, ElectronDesktopTheme.Muted, false));
                    var actions = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
                    var open = GameButton(L.T("进入游戏大厅"), () => OpenGameLobby(map), true);
                    // The button gets its state when the card is built, and the timer then keeps
                    // it in step with CanLaunch and preview mode.
                    open.IsEnabled = libraryController.ShellSnapshot().CanLaunch && !libraryController.LibraryPreview;
                    actions.Children.Add(open);
                    gameLobbyButtons.Add(open);
                    // The pin label is fixed when the card is built, so a toggle redraws the whole
                    // page to show the new label and the new pin order.
                    var pin = GameButton(L.T(pinnedGames.Contains(map) ? "取消固定" : "固定到快捷栏"), delegate
                    {
                        ToggleGamePin(map);
                        DrawGamePage();
                    });
                    pin.Content = LauncherGlyphs.Create("pin", 16, ElectronDesktopTheme.Muted);
                    pin.ToolTip = AutomationProperties.GetName(pin);
                    actions.Children.Add(pin);
                    details.Children.Add(actions);
                    catalogCards.Children.Add(row);
                }
                // Shows a message in place of an empty grid when no map matches.
                if (catalogCards.Children.Count == 0)
                    catalogCards.Children.Add(T(L.T("没有符合条件的游戏"), 18, ElectronDesktopTheme.Muted, false));
            };
            var search = new TextBox { Text = catalogSearch, Style = ElectronControls.ElectronControl };
            AutomationProperties.SetName(search, L.T("搜索"));
            // Rerunning only the closure leaves the text box in place, so typing doesn't lose
            // focus as a full redraw would.
            search.TextChanged += (sender, e) => { catalogSearch = search.Text; filter(); };
            Panel.Children.Add(ElectronField(14, 282, 150, L.T("搜索"), search));
            var filterBar = new WrapPanel();
            foreach (var item in new[] { "全部", "已固定", "最近游玩", "已安装" })
            {
                filterBar.Children.Add(Action(L.T(item), delegate
                {
                    // The filter field is set before the redraw, so the rebuilt bar highlights the
                    // chosen button and the cards use the new filter.
                    catalogFilter = item;
                    DrawGamePage();
                }, item == catalogFilter));
            }
            Panel.Children.Add(Canvas(182, 282, 300, 40, filterBar));
            var sortBox = new ComboBox();
            sortBox.Items.Add(new ComboBoxItem { Content = L.T("名称"), Tag = "名称" });
            sortBox.Items.Add(new ComboBoxItem { Content = L.T("最近游玩"), Tag = "最近游玩" });
            // The index is set before SelectionChanged is attached, so setting up the page doesn't
            // rebuild the cards.
            sortBox.SelectedIndex = catalogSort == "最近游玩" ? 1 : 0;
            sortBox.SelectionChanged += (sender, e) => { catalogSort = (string)((ComboBoxItem)sortBox.SelectedItem).Tag; filter(); };
            Panel.Children.Add(ElectronField(494, 282, 92, L.T("排序"), sortBox));
            // The count covers all libraryMaps, is taken once when the page is drawn, and doesn't
            // follow the search or filter.
            Panel.Children.Add(T(L.T("已找到 {0} 张本地地图").Replace("{0}", libraryMaps.Count.ToString()), 14, ElectronDesktopTheme.Muted, false, new Thickness(604, 292, 0, 0)));
            Panel.Children.Add(ElectronLine(14, 330, 930));
            var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = catalogCards };
            Panel.Children.Add(Canvas(14, 344, 930, 416, scroll));
            var refreshTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            // This starts false, so if the controller already reports installed, the first tick
            // runs filter once more.
            var installed = false;
            refreshTimer.Tick += (sender, e) =>
            {
                var state = libraryController.ShellSnapshot();
                refreshCatalogButton.IsEnabled = state.CanRefresh && !libraryController.LibraryPreview;
                if (installed != libraryController.LibraryMapInstalled) { installed = libraryController.LibraryMapInstalled; filter(); }
                foreach (var button in gameLobbyButtons) button.IsEnabled = state.CanLaunch && !libraryController.LibraryPreview;
            };
            // Stops the timer when the page unloads, so it no longer updates controls that are
            // gone.
            Panel.Unloaded += delegate { refreshTimer.Stop(); };
            refreshTimer.Start();
            // Runs only after the search box, sort box and grid are all in place, because the
            // closure fills catalogCards.
            filter();
            SelectLauncherTab(1);
        }
        private async void OpenFixedLobby(string map)
        {
            // Preview mode skips opening the lobby.
            if (!libraryController.LibraryPreview) await libraryController.OpenFixedLobby(map);
        }
        private async void SearchGame()
        {
            await SelectPageAsync(0);
        }
        private async void OpenLibraryMap()
        {
            await SelectPageAsync(1);
        }
        private async void ShowPlatformMessages()
        {
            await OpenPlatformMessages();
        }
        /// <summary>
        /// When force is false, the result is put into the news panel only if the wtf news page is
        /// still showing; cancellation is ignored and other failures are logged.
        /// </summary>
        private async void ReadWtfNews(bool force)
        {
            try
            {
                var result = await LoadWtfNews(force);
                if (!force && !stopped && gameMap == "wtf" && gamePage == GamePage.News && newsLayer != null)
                {
                    var panel = newsLayer.Child as LauncherNotesPanel;
                    if (panel != null) panel.MountInitialContent(result);
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                Log.Error("library", "wtf_news_unavailable", "WTF news could not be read.", ex);
            }
        }
        private async void UpdateLocalGameMap()
        {
            await libraryController.UpdateLocalGameMap();
        }
        private async void EnsureLibraryNews()
        {
            // This calls ReadWtfNews without awaiting and passes force, so the check at
            // ReadWtfNews' mount step skips the panel and the refreshed news arrives through
            // UpdateGameState.
            if (gameMap == "wtf") ReadWtfNews(true);
            else await libraryController.RefreshLibraryNews();
        }
        private async Task<NotesResult> LoadWtfNews(bool force)
        {
            // In preview mode or after stop, no read is started and the cached wtfNews is
            // returned, which may be null.
            if (libraryController.LibraryPreview || stopped) return wtfNews;
            // A caller joins a read already in flight; an unforced caller takes its result, while
            // a forced caller starts a new read unless another one began during the wait.
            if (wtfNewsRead != null && !wtfNewsRead.IsCompleted)
            {
                var pending = await wtfNewsRead;
                if (!force || stopped) return pending;
                if (wtfNewsRead != null && !wtfNewsRead.IsCompleted) return await wtfNewsRead;
            }
            var token = lifetime.Token;
            var service = new NotesService(new SteamNotesSource("3836640244"),
                new NotesCache(Path.Combine(Preferences.DataDirectory, "workshop-notes-3836640244.json"), "3836640244"),
                () => WorkshopNotes.Now);
            // The lifetime token goes to both Task.Run and Refresh, so cancelling it can fault
            // this await with OperationCanceledException, which ReadWtfNews catches.
            wtfNewsRead = Task.Run(() => service.Refresh(force, token), token);
            var result = await wtfNewsRead;
            // A result that arrives after stop or cancellation is still returned, but it doesn't
            // replace wtfNews or update the game state.
            if (!stopped && !token.IsCancellationRequested)
            {
                wtfNews = result;
                UpdateGameState();
            }
            return result;
        }
    }
}

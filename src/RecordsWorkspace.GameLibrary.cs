/*
 * Builds and switches the pages of the game area: the poster page, the catalog with its filters,
 * search and sort, a game's home or details scene, and the news overlay. Every full page change
 * goes through a launch claim from libraryController, redraws gamePageHost from the gamePage field
 * and releases the claim in a finally block. News opened from a scene is layered over the hidden
 * scene instead of replacing it, so closing it can restore the scene and give focus back to the
 * opening button. The callback fields that DrawGamePage clears are set again only by the page
 * builder that owns them.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace SelreRa {
    internal sealed partial class RecordsWorkspace : Grid {
        /// <summary>
        /// Hides only the game page host and re-enables the launcher surface under it; the page
        /// content stays in place.
        /// </summary>
        private void HideGamePage() {
            gamePageHost.Visibility = Visibility.Collapsed;
            if (launcherSurface != null) {
                launcherSurface.IsEnabled = true;
            }
        }
        /// <summary>
        /// True only while the home scene is showing, support is not, and any launch result game is
        /// the map on screen.
        /// </summary>
        internal bool ResultHomeVisible {
            get { return GamePageVisible && gamePage == GamePage.Home && !SupportVisible &&
                    (libraryController.LaunchResultGame == null || libraryController.LaunchResultGame == gameMap); }
        }
        /// <summary>
        /// Shows the home scene for the launch result game. gameMap is set before the claim is
        /// requested, so it keeps the new value even when the claim fails and the method returns
        /// early.
        /// </summary>
        internal async Task OpenResultHomeAsync() {
            if (SupportVisible) {
                CloseSupport(false);
            }
            gameMap = libraryController.LaunchResultGame ?? gameMap;
            if (!await libraryController.TryClaimGameLaunchAsync()) {
                return;
            }
            // Resets news return state so a later news close cannot target a layer or button from
            // the page being replaced.
            newsReturnPage = GamePage.Home;
            newsOrigin = null;
            newsLayer = null;
            try {
                HideGamePage();
                gamePage = GamePage.Home;
                CloseSupport(false);
                SyncNavigationStyle();
                DrawGamePage();
                if (!GamePageVisible) {
                    gamePageHost.Visibility = Visibility.Visible;
                }
            } finally {
                // Releases the claim even if drawing throws; the Refresh below runs only after a
                // normal exit.
                libraryController.ReleaseGameLaunchClaim();
            }
            launcherSurface.Refresh();
        }
        /// <summary>
        /// Sets gamePage before navigating, so NavigateGamePageAsync sees the target as the current
        /// page. Being async void, its exceptions are not returned to the caller.
        /// </summary>
        private async void OpenGamePage(GamePage target, string map) {
            gamePage = target;
            await NavigateGamePageAsync(target, map);
        }
        /// <summary>
        /// Clears the callbacks of the previous page first, so a stale preview, state, news or
        /// catalog callback cannot act on controls that were just removed. Only the builder for the
        /// new page sets them again.
        /// </summary>
        private void DrawGamePage() {
            gameNewsPreview = null;
            gameLocalState = null;
            newsRefresh = null;
            updateCatalog = null;
            gamePageHost.Children.Clear();
            if (gamePage == GamePage.Library) { BuildLibraryPosters(); }
            else if (gamePage == GamePage.Catalog) { BuildLibraryCatalog(); }
            else if (gamePage == GamePage.News) { MountGameNews(); }
            else if (gamePage == GamePage.Messages) { BuildPlatformMessages(); }
            else { BuildGameScene(); }
            // The shelf error is added after the page content, so it sits above it in the host's
            // z-order on every page type.
            if (!string.IsNullOrEmpty(libraryShelfError)) {
                TextBlock shelfError = T(libraryShelfError, 13, ElectronDesktopTheme.Gold, false);
                shelfError.Margin = new Thickness(20, 72, 20, 0);
                shelfError.VerticalAlignment = VerticalAlignment.Top;
                shelfError.HorizontalAlignment = HorizontalAlignment.Right;
                gamePageHost.Children.Add(shelfError);
            }
        }
        private Button SceneNewsButton() {
            // b is declared before the lambda so the click handler captures the variable and
            // passes the finished button as the news origin.
            Button b = null;
            b = GameButton(L.T("公告"), () => OpenSceneNews(b), false);
            return b;
        }
        /// <summary>
        /// Only the home and details scenes can open news as an overlay. The scene's children are
        /// collapsed, not removed, so CloseGameNews can show them again.
        /// </summary>
        private void OpenSceneNews(Button origin) {
            if (stopped || !GamePageVisible || (gamePage != GamePage.Home && gamePage != GamePage.Details)) {
                return;
            }
            newsReturnPage = gamePage;
            newsOrigin = origin;
            foreach (UIElement child in gamePageHost.Children) {
                child.Visibility = Visibility.Collapsed;
            }
            gamePage = GamePage.News;
            MountGameNews();
            SyncNavigationStyle();
            launcherSurface.Refresh();
        }
        /// <summary>
        /// The map picks the news data, the refresh function and the last constructor argument.
        /// gameMap "wtf" uses wtfNews and LoadWtfNews(true); every other map uses the library
        /// controller's news.
        /// </summary>
        private void MountGameNews() {
            NotesResult currentNews = gameMap == "wtf" ? wtfNews : libraryController.LibraryLodNews;
            Border layer = new Border { Background = ElectronDesktopTheme.Ground };
            LauncherNotesPanel panel = new LauncherNotesPanel(currentNews,
                    () => CloseGameNews(layer), null, null,
                    gameMap == "wtf" ? (Func<Task<NotesResult>>)(() => LoadWtfNews(true))
                        : libraryController.RefreshLibraryNews,
                    gameMap == "wtf" ? "3836640244" : "3013669896");
            panel.Margin = new Thickness(20, 62, 20, 20);
            layer.Child = panel;
            // newsLayer records which layer is current, and CloseGameNews ignores close requests
            // from any other layer.
            newsLayer = layer;
            gamePageHost.Children.Add(layer);
        }
        private void CloseGameNews(Border layer) {
            // Ignores a close that arrives after the page has changed or after this layer has been
            // replaced.
            if (stopped || !GamePageVisible || gamePage != GamePage.News || !ReferenceEquals(newsLayer, layer)) {
                return;
            }
            Button origin = newsOrigin;
            newsLayer = null;
            newsOrigin = null;
            gamePageHost.Children.Remove(layer);
            // With no children left, news was drawn as a whole page by DrawGamePage. Without an
            // origin button there is nothing to return focus to. In both cases the scene is
            // rebuilt: Details if news came from there, Home otherwise.
            if (gamePageHost.Children.Count == 0 || origin == null) {
                OpenGamePage(newsReturnPage == GamePage.Details ? GamePage.Details : GamePage.Home, gameMap);
                return;
            }
            gamePage = newsReturnPage;
            foreach (UIElement child in gamePageHost.Children) {
                child.Visibility = Visibility.Visible;
            }
            SyncNavigationStyle();
            UpdateGameState();
            launcherSurface.Refresh();
            // Focus goes back only if the origin button is still shown, enabled and inside the
            // host.
            if (origin.IsVisible && origin.IsEnabled && gamePageHost.IsAncestorOf(origin)) {
                origin.Focus();
            }
        }
        /// <summary>
        /// The automation name is the label text and is not updated when a caller replaces Content
        /// later, as the poster entries do.
        /// </summary>
        private static Button GameButton(string label, Action action, bool primary = false) {
            Button b = new Button { Content = label,
                Style = ElectronDesktopTheme.Style(primary ? "PrimaryButton" : "Button"),
                Padding = new Thickness(12, 5, 12, 5),
                Margin = new Thickness(0, 0, 8, 0) };
            AutomationProperties.SetName(b, label);
            b.Click += (o, e) => action();
            return b;
        }
        /// <summary>
        /// Vertical shade from top to bottom in one color: alpha 30 at the top, 12 at 40% of the
        /// height and 214 at the bottom. It darkens the lower area where the description and cover
        /// choices sit.
        /// </summary>
        private static LinearGradientBrush SceneShade() {
            LinearGradientBrush b = new LinearGradientBrush { StartPoint = new System.Windows.Point(0, 0),
                    EndPoint = new System.Windows.Point(0, 1) };
            b.GradientStops.Add(new GradientStop(Color.FromArgb(30, 8, 12, 16), 0));
            b.GradientStops.Add(new GradientStop(Color.FromArgb(12, 8, 12, 16), 0.4));
            b.GradientStops.Add(new GradientStop(Color.FromArgb(214, 8, 12, 16), 1));
            return b;
        }
        private void BuildLibraryPosters() {
            Grid stage = new Grid();
            gamePageHost.Children.Add(stage);
            stage.Children.Add(new Border { Background = SceneShade() });
            StackPanel word = new StackPanel { Margin = new Thickness(52, 60, 0, 0),
                    VerticalAlignment = VerticalAlignment.Top,
                    HorizontalAlignment = HorizontalAlignment.Left };
            TextBlock zenrilia = T("O M G", 16, ElectronDesktopTheme.Ink, true);
            word.Children.Add(zenrilia);
            TextBlock big = T("", 72, ElectronDesktopTheme.Ink, true);
            big.FontFamily = new System.Windows.Media.FontFamily("Georgia");
            big.FontStyle = System.Windows.FontStyles.Italic;
            word.Children.Add(big);
            stage.Children.Add(word);
            TextBlock text = T("", 16, ElectronDesktopTheme.Ink, false);
            text.Margin = new Thickness(60, 0, 20, 220);
            text.VerticalAlignment = VerticalAlignment.Bottom;
            stage.Children.Add(text);
            StackPanel choices = new StackPanel { Orientation = Orientation.Horizontal,
                    Margin = new Thickness(56, 0, 0, 26), HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Bottom };
            stage.Children.Add(choices);
            Dictionary<string, Border> covers = new Dictionary<string, Border>();
            // Previews a map without opening it. It stores posterMap, swaps the background, title
            // and description, and enlarges the chosen cover from 176x99 to 208x117 with a gold
            // 2-pixel border and full opacity.
            Action<string> select = map => {
                posterMap = map;
                stage.Background = GameImage(map, "Scene", 1440);
                big.Text = map == "wtf" ? "WTF" : "LoD";
                zenrilia.Visibility = map == "dota" ? Visibility.Visible : Visibility.Hidden;
                text.Text = GameDescription(map);
                foreach (KeyValuePair<string, Border> pair in covers) {
                    bool selected = pair.Key == map;
                    pair.Value.Width = selected ? 208 : 176;
                    pair.Value.Height = selected ? 117 : 99;
                    pair.Value.BorderBrush = selected ? ElectronDesktopTheme.Gold : B("#55FFFFFF");
                    pair.Value.BorderThickness = new Thickness(selected ? 2 : 1);
                    pair.Value.Opacity = selected ? 1 : 0.78;
                }
            };
            foreach (string mapChoice in libraryMaps) {
                string map = mapChoice;
                Button entry = GameButton(GameName(map), () => OpenGamePage(GamePage.Home, map), false);
                entry.Template = LauncherGlyphs.QuietTemplate();
                entry.Padding = new Thickness(3);
                entry.Margin = new Thickness(0, 0, 12, 0);
                entry.VerticalAlignment = VerticalAlignment.Bottom;
                entry.Background = entry.BorderBrush = Brushes.Transparent;
                StackPanel item = new StackPanel();
                Border cover = new Border { Background = GameImage(map, "Cover", 420), CornerRadius = new CornerRadius(10) };
                covers.Add(map, cover);
                item.Children.Add(cover);
                TextBlock caption = T(GameName(map), 12, ElectronDesktopTheme.Ink, true);
                caption.HorizontalAlignment = HorizontalAlignment.Center;
                caption.Margin = new Thickness(0, 8, 0, 0);
                item.Children.Add(caption);
                entry.Content = item;
                choices.Children.Add(entry);
                // Hover and keyboard focus only preview a map. A click opens that map's home
                // scene.
                entry.MouseEnter += (o, e) => select(map);
                entry.GotKeyboardFocus += (o, e) => select(map);
                entry.PreviewKeyDown += (sender, e) => {
                    if (e.Key != Key.Left && e.Key != Key.Right && e.Key != Key.Home && e.Key != Key.End) {
                        return;
                    }
                    // Home goes to index 0 and End to index 1. Left and Right both go to 1 minus
                    // the current index: 0 gives 1 and 1 gives 0. This arithmetic assumes exactly
                    // two entries.
                    int other = e.Key == Key.Home ? 0 : e.Key == Key.End ? 1 : 1 - choices.Children.IndexOf(entry);
                    ((Button)choices.Children[other]).Focus();
                    e.Handled = true;
                };
            }
            // Restores the poster chosen the last time this page was drawn, because posterMap
            // outlives the rebuild.
            select(posterMap);
            Button catalogButton = GameButton(L.T("全部游戏") + "   2   ↓", () => OpenGamePage(GamePage.Catalog, gameMap), false);
            catalogButton.VerticalAlignment = VerticalAlignment.Bottom;
            catalogButton.HorizontalAlignment = HorizontalAlignment.Right;
            catalogButton.Margin = new Thickness(0, 0, 28, 26);
            stage.Children.Add(catalogButton);
            // Only a downward wheel turn (negative Delta) opens the catalog and is marked handled.
            // Upward turns pass through.
            stage.MouseWheel += (sender, e) => {
                if (e.Delta < 0) {
                    e.Handled = true;
                    OpenGamePage(GamePage.Catalog, gameMap);
                }
            };
        }
        private void BuildLibraryCatalog() {
            // LastChildFill lets the scroll viewer, added last, take the space left under the
            // header and toolbar.
            DockPanel root = new DockPanel { Background = ElectronDesktopTheme.Ground, LastChildFill = true };
            gamePageHost.Children.Add(root);
            DockPanel header = new DockPanel { Margin = new Thickness(28, 74, 20, 12) };
            DockPanel.SetDock(header, Dock.Top);
            root.Children.Add(header);
            Button featuredButton = GameButton(L.T("精选游戏") + " ↑", () => OpenGamePage(GamePage.Library, gameMap), false);
            // The right-docked buttons are added before the title, so the title fills the
            // remaining width on the left.
            DockPanel.SetDock(featuredButton, Dock.Right);
            header.Children.Add(featuredButton);
            var refreshInstallationsButton = GameButton(L.T("检测本机游戏"),
                    () => libraryController.ShellCommand("refresh"), false);
            DockPanel.SetDock(refreshInstallationsButton, Dock.Right);
            header.Children.Add(refreshInstallationsButton);
            header.Children.Add(T(L.T("全部游戏"), 24, ElectronDesktopTheme.Ink, true));
            WrapPanel toolbar = new WrapPanel { Margin = new Thickness(28, 0, 20, 15) };
            DockPanel.SetDock(toolbar, Dock.Top);
            root.Children.Add(toolbar);
            UniformGrid cards = new UniformGrid { Columns = 2, VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(28, 0, 16, 20) };
            root.Children.Add(new ScrollViewer { Content = cards,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            TextBox search = new TextBox { Width = 168, Text = catalogSearch, Style = ElectronDesktopTheme.Style("Input"),
                Margin = new Thickness(0, 0, 8, 0), ToolTip = L.T("搜索游戏") };
            AutomationProperties.SetName(search, L.T("搜索游戏"));
            bool installed = libraryController.LibraryMapInstalled;
            List<Button> lobbyButtons = new List<Button>();
            // Enables the refresh button only when ActionsUsable equals true. It runs once, right
            // after the toolbar is built.
            Action filter = () => {
                foreach (Button lobbyButton in lobbyButtons) {
                    lobbyButton.IsEnabled = launcherSurface.ActionsUsable == true;
                }
                refreshInstallationsButton.IsEnabled = launcherSurface.ActionsUsable == true;
            };
            foreach (string filterChoice in new[] { "全部游戏", "已安装", "最近游玩", "已固定" }) {
                string item = filterChoice;
                // Selecting a filter stores it, then updates the shelf, the game state and the
                // catalog. The highlight below is set only when the page is built.
                Button filterButton = GameButton(L.T(item), () => {
                    catalogFilter = item; RefreshGameShortcuts(); UpdateGameState(); updateCatalog();
                }, false);
                filterButton.Background = item == catalogFilter ? ElectronDesktopTheme.Raised : Brushes.Transparent;
                toolbar.Children.Add(filterButton);
            }
            AutomationProperties.SetHelpText(search, L.T("搜索游戏"));
            // catalogSearch keeps the text, so it reappears when the catalog is rebuilt.
            search.TextChanged += (sender, e) => { catalogSearch = search.Text; updateCatalog(); };
            toolbar.Children.Add(search);
            ComboBox sort = new ComboBox { Width = 118, Style = ElectronDesktopTheme.Style("Select"), ToolTip = L.T("排序") };
            AutomationProperties.SetName(sort, L.T("排序"));
            foreach (string option in new[] { "名称", "最近游玩" }) {
                // Tag holds the untranslated option, and catalogSort and the sort comparison use
                // it, so sorting does not depend on the display language.
                sort.Items.Add(new ComboBoxItem { Content = L.T(option), Tag = option });
            }
            // The index is set before the handler is attached, so building the page does not
            // trigger an extra refresh.
            sort.SelectedIndex = catalogSort == "名称" ? 0 : 1;
            sort.SelectionChanged += (sender, e) => { catalogSort = (string)((ComboBoxItem)sort.SelectedItem).Tag; updateCatalog(); };
            toolbar.Children.Add(sort);
            filter();
            // One card per map that passes the search and the filter: the cover opens the
            // details, the name the game home, and the lobby button follows the launcher state.
            void Add(string map, bool mapInstalled, bool usable) {
                if ((GameName(map) + " 3013669896").IndexOf(catalogSearch ?? "", StringComparison.CurrentCultureIgnoreCase) < 0) return;
                if (catalogFilter == "已固定" && !pinnedGames.Contains(map) || catalogFilter == "最近游玩" && !recentGames.Contains(map)
                    || catalogFilter == "已安装" && !mapInstalled) return;
                Grid row = new Grid { MinHeight = 122, Margin = new Thickness(0, 0, 12, 12), Background = ElectronDesktopTheme.Room };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(46, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(54, GridUnitType.Star) });
                Button cover = GameButton(GameName(map) + " · " + L.T("游戏详情"), () => OpenGamePage(GamePage.Details, map));
                cover.HorizontalContentAlignment = HorizontalAlignment.Stretch;
                cover.VerticalContentAlignment = VerticalAlignment.Stretch;
                cover.Content = new Border { Background = GameImage(map, "Cover", 640) };
                cover.Template = LauncherGlyphs.QuietTemplate();
                cover.Padding = cover.Margin = new Thickness(0);
                cover.BorderBrush = Brushes.Transparent;
                row.Children.Add(cover);
                StackPanel details = new StackPanel { Margin = new Thickness(10), VerticalAlignment = VerticalAlignment.Center };
                Grid.SetColumn(details, 1);
                row.Children.Add(details);
                Button fullName = GameButton(GameName(map), () => OpenGamePage(GamePage.Home, map));
                fullName.FontSize = 20; fullName.FontWeight = FontWeights.SemiBold;
                fullName.Padding = new Thickness(0, 2, 4, 2);
                fullName.HorizontalAlignment = HorizontalAlignment.Left;
                details.Children.Add(fullName);
                details.Children.Add(T(GameDescription(map), 13, ElectronDesktopTheme.Muted, false));
                Button open = GameButton(L.T("进入游戏大厅"), () => OpenFixedLobby(map), true);
                open.IsEnabled = usable && !libraryController.LibraryPreview;
                open.Margin = new Thickness(0, 8, 0, 0);
                open.HorizontalAlignment = HorizontalAlignment.Left;
                lobbyButtons.Add(open);
                details.Children.Add(open);
                cards.Children.Add(row);
            }
            updateCatalog = () => {
                cards.Children.Clear();
                List<string> list = new List<string>(libraryMaps);
                string sortBy = catalogSort;
                // The name sort compares display names. The other sort orders by position in
                // recentGames, highest first: with recent ["wtf","lod"], "lod" (index 1)
                // comes before "wtf" (index 0). Maps that are not recent get -1 and go
                // last.
                list.Sort((left, right) => sortBy == "名称" ? GameName(left).CompareTo(GameName(right)) :
                    recentGames.IndexOf(right).CompareTo(recentGames.IndexOf(left)));
                foreach (string map in list) {
                    bool usable = launcherSurface.ActionsUsable == true;
                    // One installed flag covers every map.
                    Add(map, installed, usable);
                }
            };
            updateCatalog();
        }
        private void ToggleGamePin(string map) {
            // Remove returns false when the map was not pinned, so one call either unpins or pins.
            // The shelf is saved and the shortcuts are refreshed either way.
            if (!pinnedGames.Remove(map)) {
                pinnedGames.Add(map);
            }
            SaveShelf();
            RefreshGameShortcuts();
        }
    }
}

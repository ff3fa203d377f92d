/*
 * Builds the game page for the selected map and refreshes its changing parts. BuildGameScene lays
 * out the art, title, shortcut column, news card and play area, and stores the controls it must
 * update later in fields. UpdateGameState fills those fields from a launcher snapshot and must run
 * after the scene is built. The local menu, the news loader and the async shortcuts all re-check
 * stopped and GamePageVisible before touching the page. The wallet history view can also host a
 * mini-program binding panel, whose QR state a BindingPanel keeps and an ElectronBindingFlow drives.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows;
using System.Media;
using System.Security.Cryptography;
using System.IO;
using System.Windows.Threading;

namespace SelreRa {
internal sealed partial class RecordsWorkspace {
        /// <summary>
        /// Rebuilds the whole scene into gamePageHost, in either the detail layout or the overview
        /// layout. Children are added back to front, so each later child draws over the earlier
        /// ones.
        /// </summary>
        private void BuildGameScene() {
            bool detail = gamePage == GamePage.Details; Grid stage = new Grid { Background = ElectronDesktopTheme.Ground, ClipToBounds = true };
            // In detail mode the art keeps its full aspect and sits at the top. Otherwise it fills
            // and crops to cover the stage.
            Image scene = new Image { Source = FixedLobbySurface.DesktopAsset(GameAsset(gameMap, "Scene"), 1440), Stretch = detail ? System.Windows.Media.Stretch.Uniform : System.Windows.Media.Stretch.UniformToFill, VerticalAlignment = detail ? System.Windows.VerticalAlignment.Top : System.Windows.VerticalAlignment.Stretch, IsHitTestVisible = false };
            // The mask keeps the art fully opaque down to 75% of its height and then fades it to
            // transparent at the bottom edge, blending it into the ground colour.
            if (detail) scene.OpacityMask = new LinearGradientBrush(new GradientStopCollection { new GradientStop(System.Windows.Media.Colors.Black, .75), new GradientStop(System.Windows.Media.Colors.Transparent, 1) }, new System.Windows.Point(0, 0), new System.Windows.Point(0, 1));
            stage.Children.Add(scene); stage.Children.Add(new Border { Background = SceneShade() }); gamePageHost.Children.Add(stage);
            if (detail) {
                DockPanel top = new DockPanel { Margin = new Thickness(28, 74, 20, 0), VerticalAlignment = System.Windows.VerticalAlignment.Top };
                // The label reflects the pin state at build time. DrawGamePage redraws the page
                // after a toggle so the label flips.
                Button pin = GameButton(L.T(pinnedGames.Contains(gameMap) ? "取消固定" : "固定到快捷栏"), delegate {
                    ToggleGamePin(gameMap); DrawGamePage();
                }, false); DockPanel.SetDock(pin, Dock.Right); top.Children.Add(pin);
                // Returns to whichever page opened the details and labels itself as either the
                // home page or the library.
                Button back = GameButton("←  " + L.T(gameReturnPage == GamePage.Home ? "主页" : "游戏库"), delegate { OpenGamePage(gameReturnPage, gameMap); }, false);
                back.HorizontalAlignment = System.Windows.HorizontalAlignment.Left; top.Children.Add(back); stage.Children.Add(top);
            }
            StackPanel brand = new StackPanel { MaxWidth = 500, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, VerticalAlignment = System.Windows.VerticalAlignment.Top, Margin = new Thickness(44, detail ? 160 : 95, 0, 0) };
            // The font size is the workspace width times 0.055, held between 46 and 78. For
            // example, 1000 gives 55, 800 gives 44 which becomes 46, and 1600 gives 88 which
            // becomes 78.
            TextBlock wordmark = T(GameName(gameMap), Math.Max(46, Math.Min(78, ActualWidth * .055)), ElectronDesktopTheme.Ink, true);
            // On every stage resize, the title block width becomes 44% of the stage, capped at 500
            // (a 1000-wide stage gives 440), and the font size is recomputed.
            brand.Children.Add(wordmark); stage.SizeChanged += delegate { brand.MaxWidth = Math.Min(500, stage.ActualWidth * .44); wordmark.FontSize = Math.Max(46, Math.Min(78, ActualWidth * .055)); };
            TextBlock description = T(GameDescription(gameMap), 17, ElectronDesktopTheme.Ink, false); description.TextWrapping = TextWrapping.Wrap; description.Margin = new Thickness(0, 12, 0, 0); brand.Children.Add(description);
            stage.Children.Add(brand);
            StackPanel entries = new StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Right, VerticalAlignment = System.Windows.VerticalAlignment.Top, Margin = new Thickness(0, detail ? 150 : 150, 20, 0) };
            if (detail) {
                Button about = SceneShortcut("游戏介绍", "info", delegate { });
                // The Click handler is attached after creation because the popup needs the button
                // itself as its placement target. The single disabled item shows read-only text,
                // chosen by whether the map is wtf.
                about.Click += delegate { ContextMenu gameInfo=LauncherGlyphs.CreateMenu(); MenuItem info=new MenuItem { IsEnabled=false, Header=new TextBlock { Text=L.T(gameMap=="wtf"?"自由选择六个技能组成搭配，以极短冷却连续施放。WTF 又称无限火力，使用独立大厅和房间。":"在 Dota 2 中自由选择六个技能组成搭配，与队友完成对局。本机 Steam 或蒸汽平台账号用于游戏，公开战绩和天梯可独立查询。"), MaxWidth=310, TextWrapping=TextWrapping.Wrap } }; gameInfo.Items.Add(info); gameInfo.PlacementTarget=about; gameInfo.Placement=System.Windows.Controls.Primitives.PlacementMode.Left; gameInfo.IsOpen=true; };
                entries.Children.Add(about);
                if (gameMap == "dota") {
                    // The records and ladder shortcuts open those pages of the workspace.
                    entries.Children.Add(SceneShortcut("战绩", "swords", OpenRecordsPage));
                    entries.Children.Add(SceneShortcut("天梯", "ladder", OpenLadderPage));
                }
            } else entries.Children.Add(GameButton(L.T("游戏详情"), delegate { OpenGamePage(GamePage.Details, gameMap); }, false));
            // In this shortcut both link flags are false. The overview button further down passes
            // true as the second flag for wtf.
            entries.Children.Add(SceneShortcut("工坊原文", "external", delegate { libraryController.OpenGameLink(false, false); }));
            stage.Children.Add(entries);
            Grid lower = new Grid { VerticalAlignment = System.Windows.VerticalAlignment.Bottom, Margin = new Thickness(36, 0, 28, 28) };
            lower.ColumnDefinitions.Add(new ColumnDefinition()); lower.ColumnDefinitions.Add(new ColumnDefinition());
            // The card width is fixed at build time: 296 when the workspace is at most 1100 wide,
            // otherwise 336.
            StackPanel news = new StackPanel { Width = ActualWidth <= 1100 ? 296 : 336, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, VerticalAlignment = System.Windows.VerticalAlignment.Bottom };
            // The wtf map reuses its Scene art for news; other maps use their News art.
            ImageBrush image = GameImage(gameMap, gameMap == "wtf" ? "Scene" : "News", 720);
            // Detail mode shows the news image as a full-width banner button, 116 or 142 high
            // depending on the same 1100 width break.
            if (detail) { Button share = SceneNewsButton(); share.Content = new Border { Background = image, Height = ActualWidth <= 1100 ? 116 : 142 }; share.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch; share.Margin = share.Padding = new Thickness(0); news.Children.Add(share); }
            // newsRefresh is kept in a field so UpdateGameState can disable it while a read is
            // pending. Its click forces a wtf news read.
            StackPanel newsText = new StackPanel { Orientation = Orientation.Horizontal }; newsText.Children.Add(SceneNewsButton()); newsRefresh = GameButton(L.T("刷新"), delegate { ReadWtfNews(true); }, false);
            newsRefresh.Content = LauncherGlyphs.Create("refresh", 16, ElectronDesktopTheme.Ink); newsRefresh.ToolTip = L.T("刷新"); newsText.Children.Add(newsRefresh);
            if (!detail) newsText.Children.Add(GameButton(L.T("工坊原文"), delegate { libraryController.OpenGameLink(false, gameMap == "wtf"); }, false));
            news.Children.Add(newsText);
            // The preview starts empty and is filled by UpdateGameState. MaxHeight 56 clips long
            // summaries.
            gameNewsPreview = T("", 13, ElectronDesktopTheme.Ink, false); gameNewsPreview.MaxHeight = 56; gameNewsPreview.TextWrapping = TextWrapping.Wrap;
            // Detail mode puts the preview under the banner; the overview places it beside a 94×60
            // thumbnail.
            if (detail) news.Children.Add(gameNewsPreview);
            else { DockPanel preview = new DockPanel { Margin = new Thickness(0, 8, 0, 8) }; Button thumb = SceneNewsButton(); thumb.Content = new Border { Background = image, Width = 94, Height = 60 }; thumb.Padding = new Thickness(0); DockPanel.SetDock(thumb, Dock.Left); preview.Children.Add(thumb); preview.Children.Add(gameNewsPreview); news.Children.Add(preview); }
            // The community button appears only for dota, and platform messages only when the
            // lobby surface reports a mailbox.
            if (!detail) { WrapPanel buttons = new WrapPanel();
                if (gameMap=="dota") buttons.Children.Add(GameButton(L.T("游戏社区"), delegate { libraryController.OpenGameLink(true,false); }, false));
                if (lobbySurface!=null && lobbySurface.HasPlatformMailbox) buttons.Children.Add(GameButton(L.T("平台消息"), delegate { OpenPlatformMessages(); }, false));
                news.Children.Add(buttons); }
            Border essential = new Border { Background = B("#DC191B22"), CornerRadius = new CornerRadius(10), Padding = new Thickness(16), Child = news, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, VerticalAlignment = System.Windows.VerticalAlignment.Bottom }; lower.Children.Add(essential);
            StackPanel play = new StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Right, VerticalAlignment = System.Windows.VerticalAlignment.Bottom };
            gameLocalState = T("", 12, ElectronDesktopTheme.Muted, false); gameLocalState.TextWrapping = TextWrapping.Wrap; play.Children.Add(gameLocalState);
            // The recovery button starts blank and hidden-state-agnostic; UpdateGameState sets its
            // text, visibility and enabled state. Clicking it sends the recover shell command.
            gameRecoveryEntry = GameButton("", delegate { libraryController.ShellCommand("recover"); }, false); gameRecoveryEntry.HorizontalAlignment = System.Windows.HorizontalAlignment.Left; play.Children.Add(gameRecoveryEntry);
            TextBlock hint = T(L.T("进入大厅，选择房间开始对局"), 13, ElectronDesktopTheme.Ink, false); hint.Margin = new Thickness(0, 0, 0, 8); play.Children.Add(hint);
            StackPanel actions = new StackPanel { Orientation = Orientation.Horizontal };
            // The hint text doubles as the lobby button's accessibility help text. The minimum
            // width follows the 1100 break: 232 or 280.
            gameLobbyEntry = GameButton(L.T("进入游戏大厅"), delegate { OpenFixedLobby(gameMap); }, true); System.Windows.Automation.AutomationProperties.SetHelpText(gameLobbyEntry, hint.Text); gameLobbyEntry.MinWidth = ActualWidth <= 1100 ? 232 : 280; gameLobbyEntry.MinHeight = 58; gameLobbyEntry.FontSize = 20; actions.Children.Add(gameLobbyEntry);
            // The constructor gets an empty action and the real handler is added afterwards,
            // because it needs the button as the menu anchor.
            Button local=gameLocalEntry= GameButton("☰", delegate { }, false); local.ToolTip=L.T("本机状态"); System.Windows.Automation.AutomationProperties.SetName(local,L.T("本机状态")); local.Content=LauncherGlyphs.Create("sliders",20,ElectronDesktopTheme.Ink); local.Width=local.Height=58; local.Click+=delegate { OpenLocalGameMenu(local); }; actions.Children.Add(local); play.Children.Add(actions);
            Grid.SetColumn(play, 1); lower.Children.Add(play);
            // This must come after the recovery and lobby buttons are assigned, since
            // UpdateGameState uses them without null checks.
            stage.Children.Add(lower); UpdateGameState();
            // Only the first wtf visit triggers a non-forced read; once wtfNews is cached, later
            // redraws reuse it.
            if (gameMap=="wtf" && wtfNews==null) ReadWtfNews(false);
        }
        /// <summary>
        /// Makes a 42×42 icon button. The label is localized here, so callers pass the untranslated
        /// key, and after the glyph replaces the content the label survives only as the tooltip.
        /// </summary>
        private static Button SceneShortcut(string label, string icon, Action action) { Button b=GameButton(L.T(label), action, false); b.ToolTip=L.T(label); b.Content=LauncherGlyphs.Create(icon,21,ElectronDesktopTheme.Ink); b.Width=b.Height=42; b.Padding=new Thickness(0); b.Margin=new Thickness(0,0,0,10); b.Background=B("#751B1D24"); b.BorderBrush=B("#33FFFFFF"); b.BorderThickness=new Thickness(1); return b; }
        /// <summary>
        /// Opens a popup above the anchor. It starts with disabled info lines, then map actions
        /// gated by the snapshot's capability flags.
        /// </summary>
        private void OpenLocalGameMenu(Button anchor) {
            LauncherSnapshot state=libraryController.ShellSnapshot();
            System.Windows.Controls.ContextMenu menu=LauncherGlyphs.CreateMenu();
            menu.PlacementTarget=anchor; menu.Placement=System.Windows.Controls.Primitives.PlacementMode.Top;
            // The info lines are the client, the Dota version, the current map state and a fixed
            // number string.
            string[] lines=new[]{state.Client,"Dota 2 · "+state.Dota,GameName(gameMap)+" · "+state.Map,"3013669896"};
            foreach (string value in lines) menu.Items.Add(new System.Windows.Controls.MenuItem { Header=value, IsEnabled=false });
            // localMap freezes the game the menu was opened for, so a later click still enables
            // that game even if gameMap has changed.
            menu.Items.Add(new System.Windows.Controls.Separator()); string localMap=gameMap;
            MenuItem currentMap=new MenuItem { Header=L.T("本机开图"), IsEnabled=state.CanConfigure && !libraryController.LibraryPreview };
            // The page is redrawn only when EnableMap reports success.
            currentMap.Click+=delegate { if (libraryController.EnableMap(localMap)) DrawGamePage(); }; menu.Items.Add(currentMap);
            MenuItem mapUpdate=new MenuItem { Header=L.T("更新本机地图"), IsEnabled=state.CanConfigure && !libraryController.LibraryPreview };
            // Preparing all maps is awaited, and the page may have closed or changed meanwhile, so
            // the redraw is guarded.
            mapUpdate.Click+=async delegate { await libraryController.PrepareAllMaps("全部游戏文件已就绪"); if (!stopped && GamePageVisible) DrawGamePage(); }; menu.Items.Add(mapUpdate);
            // Each item passes its own command name to ShellCommand. Refresh is gated by
            // CanRefresh; folder and settings are gated by CanConfigure.
            foreach (string value in new[]{"folder","refresh","settings"}) { string cmd=value;
                MenuItem item=new MenuItem { Header=L.T(cmd=="folder"?"打开地图目录":cmd=="settings"?"设置":"重新检测"), IsEnabled=cmd=="refresh"?state.CanRefresh:state.CanConfigure}; item.Click+=delegate { libraryController.ShellCommand(cmd); DrawGamePage(); }; menu.Items.Add(item); }
            menu.IsOpen=true;
        }
        /// <summary>
        /// Applies the latest launcher snapshot to the controls that BuildGameScene stored.
        /// </summary>
        private void UpdateGameState() {
                if (!GamePageVisible || stopped) return;
                // When updateCatalog is set, it replaces this scene update entirely.
                if (updateCatalog != null) { updateCatalog(); return; }
                // A null preview means the scene has not been built, so there is nothing to
                // update.
                if (gameNewsPreview==null) return; LauncherSnapshot state=libraryController.ShellSnapshot();
                // While an operation is active or has failed, the status message replaces the
                // version line.
                if (gameLocalState!=null) gameLocalState.Text=state.Active||state.Failed?state.Status:"Dota 2 · "+state.Dota+"     "+GameName(gameMap)+" · "+state.Map;
                // Refresh is off in library preview. For wtf it also stays off while an earlier
                // read task is unfinished.
                if (newsRefresh!=null) newsRefresh.IsEnabled=!libraryController.LibraryPreview && (gameMap!="wtf" || wtfNewsRead==null || wtfNewsRead.IsCompleted);
                // Recovery is offered only after a failed, recoverable result that either names no
                // game or names this one.
                bool recovery=state.HasResult && state.ResultFailed && state.Recover && (libraryController.LaunchResultGame==null || libraryController.LaunchResultGame==gameMap);
                gameRecoveryEntry.Visibility=recovery?Visibility.Visible:Visibility.Collapsed; gameRecoveryEntry.Content=state.Recovery; System.Windows.Automation.AutomationProperties.SetName(gameRecoveryEntry,state.Recovery); gameRecoveryEntry.IsEnabled=state.CanConfigure; gameLobbyEntry.IsEnabled=state.CanLaunch && !libraryController.LibraryPreview;
                NotesResult result = gameMap=="wtf" ? wtfNews : libraryController.LibraryLodNews;
                // Falls back to the "no public notice" text when there are no notes. The summary
                // flag is true only if the notes are current and changes are available.
                gameNewsPreview.Text = result==null||result.Notes==null ? L.T("暂无公开公告") : NotesText.CardSummary(result.Notes, result.Notes.ChangesCurrent && !result.ChangesUnavailable);
        }
        /// <summary>
        /// Adds the history to content on its own, or in a grid beside or below the binding panel
        /// when one is built.
        /// </summary>
        private void MountWalletHistory(StackPanel history) {
            FrameworkElement binding = BuildBindingPanel();
            if (binding == null) { content.Children.Add(history); return; }
            Grid rows = new Grid();
            ColumnDefinition first = new ColumnDefinition(), rail = new ColumnDefinition();
            rows.ColumnDefinitions.Add(first); rows.ColumnDefinitions.Add(rail);
            rows.RowDefinitions.Add(new RowDefinition { Height = System.Windows.GridLength.Auto });
            rows.RowDefinitions.Add(new RowDefinition { Height = System.Windows.GridLength.Auto });
            rows.Children.Add(history);
            rows.Children.Add(binding); binding.VerticalAlignment = VerticalAlignment.Top;
            // From a grid width of 900, the binding sits in a 240-wide right rail in row 0. Below
            // that the rail collapses to 0 and the binding moves under the history in row 1. For
            // example, 1000 gives the side layout and 800 stacks.
            Action arrange = delegate {
                bool side=rows.ActualWidth>=900; rail.Width=new System.Windows.GridLength(side?240:0);
                Grid.SetColumn(binding,side?1:0); Grid.SetRow(binding,side?0:1);
                binding.Margin=side?new Thickness(12,0,0,0):new Thickness(0,12,0,0); };
            // Arranges once right away and again on every resize, so the first layout is correct
            // before any size event.
            rows.SizeChanged+=delegate { arrange(); }; content.Children.Add(rows); arrange();
        }
        private FrameworkElement BuildBindingPanel() {
            // No panel is built in demo or web-query mode, or without an active identity and a
            // query.
            if (demo || webQuerySelected || query==null || identity==null || !identity.Active) return null;
            var session=query; // exact reference: a later query is not this identity epoch
            // The account check turns false once the workspace stops or query is replaced by
            // another object.
            return CreateBindingPanel(session, delegate { return !stopped && query==session; });
        }
        internal static FrameworkElement CreateBindingPanel(IElectronBindingSession session, Func<bool> currentAccount) {
            StackPanel root=new StackPanel { Margin=new Thickness(12,10,12,10) };
            Border frame=new Border { Background=ElectronDesktopTheme.Room, CornerRadius=new CornerRadius(8), Child=root, Margin=new Thickness(0,0,0,10) };
            root.Children.Add(T(L.T("小程序绑定"),16,ElectronDesktopTheme.Ink,true));
            TextBlock caption=T("",13,ElectronDesktopTheme.Muted,false); caption.TextWrapping=TextWrapping.Wrap; caption.Margin=new Thickness(0,6,0,6); root.Children.Add(caption);
            Image code=new Image { Width=164,Height=164,HorizontalAlignment=System.Windows.HorizontalAlignment.Left,Margin=new Thickness(0,4,0,8) }; RenderOptions.SetBitmapScalingMode(code,BitmapScalingMode.NearestNeighbor); System.Windows.Automation.AutomationProperties.SetName(code,L.T("当前本机 Steam 账号的小程序绑定二维码")); root.Children.Add(code);
            Button button=new Button { Style=ElectronDesktopTheme.Style("Button"),HorizontalAlignment=System.Windows.HorizontalAlignment.Left }; root.Children.Add(button);
            // The panel object keeps the running flow, the last rendered state and the last QR
            // image, so each returned panel works on its own.
            BindingPanel panel=new BindingPanel { session=session, currentAccount=currentAccount, frame=frame, caption=caption, code=code, button=button };
            button.Click+=panel.Button_Click; frame.IsVisibleChanged+=panel.Frame_VisibleChanged;
            panel.Render(new ElectronBindingSnapshot(ElectronBindingState.Hidden,null,0));
            return frame;
        }
        private sealed partial class BindingPanel {
            internal IElectronBindingSession session;
            internal Func<bool> currentAccount;
            internal Border frame;
            internal TextBlock caption;
            internal Image code;
            internal Button button;
            ElectronBindingFlow flow;
            ElectronBindingState current;
            byte[] previousImage;
        }
    }
}

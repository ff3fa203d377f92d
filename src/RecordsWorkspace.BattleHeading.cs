/*
 * Builds the match-report header for the records view and opens the popups that describe a single
 * hero, ability, item or honor. BuildBattleHeading reads the report, its player rows and the
 * matching history entry, then rebuilds the banner (result, hero, team kill scores, duration and
 * actions) and the toolbar below it (tabs, browsing between matches, identifier copy, match info
 * and locating the player). Tab state lives in the battleCombat field, and StyleBattleTabs and
 * SelectBattleTab keep the two tab buttons in step with it. BattleAsset wraps an icon in a button
 * whose click calls OpenBattleAsset, which keeps at most one asset popup open through the
 * battleAssetPopup field.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Web.Script.Serialization;
using Forms = System.Windows.Forms;
using WpfApp = System.Windows.Application;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfButton = System.Windows.Controls.Button;
using WpfCanvas = System.Windows.Controls.Canvas;
using WpfColor = System.Windows.Media.Color;
using WpfColorConverter = System.Windows.Media.ColorConverter;
using WpfContextMenu = System.Windows.Controls.ContextMenu;
using WpfContent = System.Windows.Controls.ContentControl;
using WpfEasing = System.Windows.Media.Animation.IEasingFunction;
using WpfGrid = System.Windows.Controls.Grid;
using WpfImage = System.Windows.Controls.Image;
using WpfKey = System.Windows.Input.Key;
using WpfMenuItem = System.Windows.Controls.MenuItem;
using WpfMouse = System.Windows.Input.Mouse;
using WpfOrientation = System.Windows.Controls.Orientation;
using WpfPanel = System.Windows.Controls.Panel;
using WpfPopup = System.Windows.Controls.Primitives.Popup;
using WpfPoint = System.Windows.Point;
using WpfScrollViewer = System.Windows.Controls.ScrollViewer;
using WpfStackPanel = System.Windows.Controls.StackPanel;
using WpfTextBlock = System.Windows.Controls.TextBlock;
using WpfToggle = System.Windows.Controls.Primitives.ToggleButton;
using WpfTextBox = System.Windows.Controls.TextBox;
using WpfTooltip = System.Windows.Controls.ToolTip;
using WpfWindow = System.Windows.Window;
using Wf = System.Windows.Forms;
using HC = HandyControl.Controls;
using QR = QRCoder;

namespace SelreRa
{
    sealed partial class RecordsWorkspace : Grid
    {
        /// <summary>
        /// Rebuilds the whole header on each call, so the previous banner and toolbar are dropped
        /// and the tab, browse and position fields are replaced with fresh controls.
        /// </summary>
        void BuildBattleHeading(IDictionary<string, object> report, IDictionary<string, object>[] players)
        {
            if (desktopBattleHeading == null) return;
            desktopBattleHeading.Children.Clear();
            // The compact flag is also stored in desktopBattleCompact; below a viewport width of
            // 1050 the icons, margins and fonts shrink and the match position text is left out.
            bool compact = desktopBattleCompact = ViewportWidth < 1050;
            int winner = Int(Get(report, "winner"));
            var self = players.Where(p => object.Equals(Get(p, "isSelf"), true)).ToArray();
            // The team is known only when exactly one player row is flagged as self; zero or
            // several such rows leave team at 0, which later gives an unknown result.
            int team = self.Length == 1 ? Int(Get(self[0], "team")) : 0;
            var selectedHistory = history.FirstOrDefault(p => Int(Get(p, "reportId")) == displayedReportId);
            // The hero comes first from the history entry for the displayed report and only then
            // from the single self row.
            string hero = Strings(Get(selectedHistory, "heroes")).FirstOrDefault() ?? (self.Length == 1 ? Strings(Get(self[0], "heroes")).FirstOrDefault() : null);
            // A result is set only when both the winner and the player's team are 2 or 3. For
            // example, winner 2 and team 3 gives "0" (loss), while winner 2 and team 0 gives null
            // (unknown).
            string selfResult = winner == 2 || winner == 3 ? team == 2 || team == 3 ? team == winner ? "1" : "0" : null : null;
            var banner = new Grid { Height = ViewportWidth < 1050 ? 68 : 76, ClipToBounds = true, Background = B("#262629") };
            var duel = FixedLobbySurface.DesktopAsset("BattleDuel", 1920);
            if (duel != null)
                banner.Children.Add(new Border { Background = new ImageBrush(duel) { Stretch = Stretch.UniformToFill, AlignmentY = AlignmentY.Center } });
            // A semi-transparent dark gradient is drawn over the optional duel image, so the
            // banner looks the same whether or not the image exists.
            banner.Children.Add(new Border { Background = new LinearGradientBrush(WpfColor.FromArgb(165, 16, 19, 21), WpfColor.FromArgb(160, 22, 19, 23), 0) });
            // Three columns: identity on the left, the auto-sized score block in the middle, and
            // actions on the right; the star columns split the leftover width evenly.
            var headerGrid = new Grid { Margin = new Thickness(10, 0, 10, 0) };
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition());
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition());
            var identity = new DockPanel { VerticalAlignment = VerticalAlignment.Center };
            if (hero != null)
            {
                var heroAsset = BattleAsset("heroes", hero, compact ? 56 : 78, compact ? 36 : 46);
                heroAsset.Margin = new Thickness(0, 0, 8, 0);
                identity.Children.Add(heroAsset);
            }
            var identityText = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            // The result colour follows the same three-way choice as the text: Win, Loss or Muted.
            var result = T(L.T(selfResult == "1" ? "胜利" : selfResult == "0" ? "失败" : "结果未知"), 23, selfResult == "1" ? Win : selfResult == "0" ? Loss : Muted, true);
            result.Tag = "battle-outcome";
            if (hero != null)
                result.Inlines.Add(new Run("  ·  " + HeroNames.Resolve(hero)) { FontSize = 15, Foreground = Ink });
            identityText.Children.Add(result);
            identityText.Children.Add(T(L.T("收录时间") + " " + DisplayTime(Get(selectedHistory, "createdAt"), "yyyy/MM/dd HH:mm"), 12, Muted, false));
            identity.Children.Add(identityText);
            headerGrid.Children.Add(identity);
            var center = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // The order 2, 0, 3 puts team 2's score on the left, the winner and duration summary
            // in the middle (the 0 entry) and team 3's score on the right.
            foreach (int mapTeam in new[] { 2, 0, 3 })
            {
                if (mapTeam == 0)
                {
                    var spacer = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(compact ? 8 : 24, 0, compact ? 8 : 24, 0) };
                    var winnerText = T(L.T(winner == 2 ? "天辉胜利" : winner == 3 ? "夜魇胜利" : "比赛结果待补齐"), 12, winner == 2 ? Win : winner == 3 ? Loss : Muted, true); winnerText.Tag = "battle-winner";
                    spacer.Children.Add(winnerText);
                    var duration = T(Duration(Get(report, "durationSeconds")), 12, Muted, false); duration.TextAlignment = TextAlignment.Center;
                    spacer.Children.Add(duration);
                    center.Children.Add(spacer);
                }
                else
                {
                    // The loop variable is copied into target so the lambda scrolls to the anchor
                    // registered for that team; a team with no anchor does nothing.
                    int target = mapTeam;
                    string label = mapTeam == 2 ? "天辉" : "夜魇";
                    var teamButton = RecordButton(label, null, () => { FrameworkElement anchor; if (teamAnchors.TryGetValue(target, out anchor)) anchor.BringIntoView(); });
                    teamButton.Height = compact ? 54 : 60; teamButton.MinWidth = compact ? 38 : 56; teamButton.Background = WpfBrushes.Transparent; teamButton.BorderThickness = new Thickness(0);
                    var score = new StackPanel();
                    // Team 2 shows the radiantKills field and team 3 direKills, each in its team
                    // colour.
                    var kills = T(V(report, mapTeam == 2 ? "radiantKills" : "direKills"), compact ? 24 : 28, mapTeam == 2 ? Win : Loss, true); kills.TextAlignment = TextAlignment.Center;
                    score.Children.Add(kills);
                    var teamLabel = T(L.T(label), 11, Muted, false); teamLabel.TextAlignment = TextAlignment.Center;
                    score.Children.Add(teamLabel);
                    teamButton.Content = score;
                    center.Children.Add(teamButton);
                }
            }
            Grid.SetColumn(center, 1); headerGrid.Children.Add(center);
            var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
            actions.Children.Add(RecordButton("刷新战报", "↻", ReloadDisplayedReport));
            // The lobby button forwards a Click event to lobbyNavigation. Its enabled state is
            // fixed when the header is built, so the handler checks availability again at click
            // time.
            var lobby = RecordButton("进入游戏大厅", null, () => { if (lobbyNavigation != null && lobbyNavigation.IsEnabled) lobbyNavigation.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent)); });
            lobby.IsEnabled = lobbyNavigation != null && lobbyNavigation.IsEnabled;
            actions.Children.Add(lobby);
            Grid.SetColumn(actions, 2); headerGrid.Children.Add(actions);
            banner.Children.Add(headerGrid); desktopBattleHeading.Children.Add(banner);
            var toolbar = new DockPanel { Height = 38, Background = B("#1B1C20") };
            var leading = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // These fields are reassigned here and placed in the toolbar further down; MoveBattle
            // moves by -1 or +1 relative to the current match.
            previousBattle = RecordButton("上一场", "‹", () => MoveBattle(-1));
            nextBattle = RecordButton("下一场", "›", () => MoveBattle(1));
            var focus = RecordButton("定位本人", "◎", () => { if (selfBattleRow != null) selfBattleRow.BringIntoView(); });
            // Locating the player needs the single self row; the handler still does nothing if
            // selfBattleRow was never set.
            focus.IsEnabled = self.Length == 1;
            // The identifier falls back from the report's matchId to the history entry's matchId,
            // and then to the reportId. "—" marks a missing value, and the label switches to the
            // report-number wording when no match ID exists.
            string battleRecordId = V(report, "matchId"); if (battleRecordId == "—") battleRecordId = V(selectedHistory, "matchId");
            bool matchIdKnown = battleRecordId != "—"; if (!matchIdKnown) battleRecordId = V(report, "reportId");
            string identifierLabel = matchIdKnown ? "比赛ID" : "战报编号";
            // A clipboard failure raises ExternalException, which shows a failure status instead
            // of propagating.
            var copyMatch = RecordButton("复制比赛ID", "⧉", () => { try { Clipboard.SetText(battleRecordId); status.Text = L.T("比赛ID已复制"); } catch (ExternalException) { status.Text = L.T("复制失败"); } });
            copyMatch.Tag = "battle-match-id"; copyMatch.ToolTip = L.T(identifierLabel) + "  " + battleRecordId;
            // The copy button stays disabled only when even the reportId fallback is "—".
            AutomationProperties.SetName(copyMatch, L.T(identifierLabel) + " " + battleRecordId); copyMatch.IsEnabled = battleRecordId != "—"; leading.Children.Add(copyMatch);
            // The action passed here is empty; the menu is opened by the Click handler attached
            // below instead.
            var information = RecordButton("比赛信息", "ⓘ", () => { });
            {
                var menu = LauncherGlyphs.CreateMenu(); menu.PlacementTarget = information;
                // Every menu entry is disabled, so the menu is a read-only list of match ID, end
                // time, mode and a note about missing fields.
                foreach (string item in new[] { L.T("比赛ID") + "  " + battleRecordId, L.T("结束时间") + "  " + Time(Get(report, "endedAt")), L.T("模式") + "  " + V(report, "mode"), L.T("缺失字段显示 —；旧装备列表不代表原始槽位") })
                    menu.Items.Add(new MenuItem { Header = item, IsEnabled = false });
                information.ContextMenu = menu;
                information.Click += (_, __) => menu.IsOpen = true;
                // When the report is marked partial, the icon button becomes a text button with a
                // warning label, and a NaN width lets it size to that text.
                if (V(report, "completeness") == "partial") { information.Content = L.T("部分数据未上报"); information.Width = Double.NaN; information.FontSize = 12; }
            }
            leading.Children.Add(information);
            leading.Children.Add(focus);
            // The actions are docked right before the tabs are added, so the tabs fill the
            // remaining left area of the toolbar.
            DockPanel.SetDock(leading, Dock.Right); toolbar.Children.Add(leading);
            var tabs = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            loadoutTab = RecordButton("阵容配装", null, () => SelectBattleTab(false));
            combatTab = RecordButton("战斗数据", null, () => SelectBattleTab(true));
            tabs.Children.Add(loadoutTab); tabs.Children.Add(combatTab); tabs.Children.Add(previousBattle);
            matchPosition = T("", 12, Muted, false); matchPosition.Margin = new Thickness(3, 0, 3, 0);
            AutomationProperties.SetName(matchPosition, L.T("最近对局"));
            // The position text is always created and named for screen readers, but it is shown
            // only in the wide layout.
            if (!compact) tabs.Children.Add(matchPosition);
            tabs.Children.Add(nextBattle); toolbar.Children.Add(tabs);
            desktopBattleHeading.Children.Add(toolbar);
            // StyleBattleTabs must run after loadoutTab and combatTab were reassigned above,
            // otherwise it would style the controls from the previous build.
            UpdateRecordBrowseControls(); StyleBattleTabs();
        }

        void StyleBattleTabs()
        {
            // Exactly one of the two tabs carries the active style, chosen by battleCombat.
            loadoutTab.Style = ElectronDesktopTheme.Style(battleCombat ? "SocialTab" : "ActiveSocialTab");
            combatTab.Style = ElectronDesktopTheme.Style(battleCombat ? "ActiveSocialTab" : "SocialTab");
        }

        void SelectBattleTab(bool combat)
        {
            // Open detail popups are closed first, so none stays attached to a tab layout that is
            // about to change; the frozen columns are then reapplied for the newly chosen tab.
            CloseBattleDetails(); battleCombat = combat; StyleBattleTabs(); ApplyFrozenColumns();
        }

        /// <summary>
        /// A blank or whitespace id returns the bare picture, with no button, tooltip or popup.
        /// </summary>
        FrameworkElement BattleAsset(string kind, string id, int width, int height, int? knownSlot = null)
        {
            FrameworkElement visual = Picture(kind, id, width, height);
            if (String.IsNullOrWhiteSpace(id)) return visual;
            string name = QueryGameCatalog.Name(kind, id);
            var trigger = new WpfButton { Content = visual, Style = ElectronDesktopTheme.Style("Button"), Background = WpfBrushes.Transparent,
                BorderThickness = new Thickness(0), Padding = new Thickness(0), MinWidth = 0, MinHeight = 0,
                VerticalAlignment = VerticalAlignment.Center, HorizontalContentAlignment = HorizontalAlignment.Center,
                ToolTip = knownSlot.HasValue ? L.F("第 {0} 格 · {1}", knownSlot.Value, name) : name };
            AutomationProperties.SetName(trigger, (string)trigger.ToolTip);
            AutomationProperties.SetAutomationId(trigger, "battle-asset-" + kind + "-" + id);
            trigger.Click += (_, __) => OpenBattleAsset(trigger, kind, id, knownSlot);
            return trigger;
        }

        /// <summary>
        /// Turns a panel of buttons into one Tab stop, inside which the arrow keys, Home and End
        /// move focus among the visible, enabled buttons.
        /// </summary>
        static void ConfigureLoadoutKeys(WpfPanel group)
        {
            KeyboardNavigation.SetTabNavigation(group, KeyboardNavigationMode.Once);
            group.PreviewKeyDown += (sender, e) =>
            {
                // Any held modifier or another key leaves the event to normal handling.
                if (Keyboard.Modifiers != ModifierKeys.None || (e.Key != Key.Left && e.Key != Key.Right && e.Key != Key.Home && e.Key != Key.End)) return;
                WpfButton[] buttons = group.Children.OfType<WpfButton>().Where(b => b.IsVisible && b.IsEnabled).ToArray();
                int current = Array.IndexOf(buttons, Keyboard.FocusedElement as WpfButton);
                // Nothing happens unless focus is on one of the collected buttons.
                if (current < 0) return;
                // Left and Right wrap around. With 3 buttons and focus on index 0, Left gives (0 -
                // 1 + 3) % 3 = 2, and Right from index 2 gives (2 + 1 + 3) % 3 = 0.
                int next = e.Key == Key.Home ? 0 : e.Key == Key.End ? buttons.Length - 1 : (current + (e.Key == Key.Left ? -1 : 1) + buttons.Length) % buttons.Length;
                buttons[next].Focus();
                e.Handled = true;
            };
        }

        void OpenBattleAsset(WpfButton trigger, string kind, string id, int? knownSlot)
        {
            // Only one asset popup is open at a time; the previous one closes before the new one
            // is built.
            if (battleAssetPopup != null) battleAssetPopup.IsOpen = false;
            // The player-details popup stays open when the clicked icon lies inside it, and closes
            // otherwise.
            if (battlePlayerDetails != null && !((FrameworkElement)battlePlayerDetails.Child).IsAncestorOf(trigger))
                battlePlayerDetails.IsOpen = false;
            var popup = new WpfPopup { PlacementTarget = trigger, Placement = PlacementMode.Top, VerticalOffset = -8, StaysOpen = false, AllowsTransparency = true };
            var body = new StackPanel();
            var header = new DockPanel();
            var close = RecordButton("关闭", "×", () => popup.IsOpen = false);
            DockPanel.SetDock(close, Dock.Right); header.Children.Add(close);
            // Picture size depends on kind: abilities are 42 wide, other kinds 58, and honors are
            // 28 tall against 42 for the rest.
            var visual = Picture(kind, id, kind == "abilities" ? 42 : 58, kind == "honors" ? 28 : 42);
            visual.Margin = new Thickness(0, 0, 10, 0); DockPanel.SetDock(visual, Dock.Left); header.Children.Add(visual);
            var title = new StackPanel();
            // Any kind other than heroes, abilities or honors is labelled as an item.
            string kindName = kind == "heroes" ? "英雄" : kind == "abilities" ? "技能" : kind == "honors" ? "荣誉称号" : "装备";
            title.Children.Add(T(knownSlot.HasValue ? L.F("第 {0} 格 · {1}", knownSlot.Value, L.T(kindName)) : L.T(kindName), 12, Muted, false));
            var titleText = T(QueryGameCatalog.Name(kind, id), 17, Ink, true); titleText.TextWrapping = TextWrapping.Wrap;
            title.Children.Add(titleText);
            header.Children.Add(title); body.Children.Add(header);
            if (kind == "honors")
            {
                string description = QueryGameCatalog.HonorDescription(id);
                // An honor's description is added only when it differs from the displayed name,
                // which avoids printing the same text twice.
                if (description != titleText.Text)
                {
                    var descriptionText = T(description, 13, Muted, false);
                    descriptionText.TextWrapping = TextWrapping.Wrap; descriptionText.Margin = new Thickness(0, 12, 0, 0);
                    body.Children.Add(descriptionText);
                }
            }
            var value = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
            // The raw id sits in a read-only box, so it can be selected as well as copied with the
            // button.
            var valueBox = new WpfTextBox { Text = id, IsReadOnly = true, Style = ElectronDesktopTheme.Style("Input"),
                FontSize = 12, VerticalContentAlignment = VerticalAlignment.Center, ToolTip = L.T("资源标识") };
            AutomationProperties.SetName(valueBox, L.T("资源标识"));
            var copy = RecordButton("复制", "⧉", () => { try { Clipboard.SetText(id); status.Text = L.T("已复制所选项目的资源标识"); } catch (ExternalException) { status.Text = L.T("复制失败"); } });
            DockPanel.SetDock(copy, Dock.Right); value.Children.Add(copy);
            value.Children.Add(valueBox); body.Children.Add(value);
            const int nativeIdentifierLimit = 128;
            WpfButton statistics = null;
            // The statistics action appears only for heroes and abilities whose id has at most 128
            // characters.
            if ((kind == "heroes" || kind == "abilities") && id.Length <= nativeIdentifierLimit)
            {
                // The popup closes and the hero or ability statistics page opens searching for this id.
                statistics = RecordButton("查看出场统计", null, new BattleAssetPopupContext { workspace = this, popup = popup, kind = kind, id = id }.OpenStatistics);
                statistics.HorizontalAlignment = HorizontalAlignment.Left; statistics.Margin = new Thickness(0, 10, 0, 0);
                body.Children.Add(statistics);
            }
            var advisory = T(L.T("具体属性以游戏内当前版本为准。"), 12, Muted, false);
            advisory.TextWrapping = TextWrapping.Wrap; advisory.Margin = new Thickness(0, 10, 0, 0);
            body.Children.Add(advisory);
            var surface = DesktopOverlay.Surface(body, 320, true); ModernControls.ConfigureText(surface);
            KeyboardNavigation.SetTabNavigation(surface, KeyboardNavigationMode.Cycle);
            // Escape closes the popup and returns focus to the icon that opened it.
            surface.PreviewKeyDown += (_, e) =>
            {
                if (e.Key == Key.Escape) { popup.IsOpen = false; trigger.Focus(); e.Handled = true; return; }
                if (e.Key != Key.Tab) return;
                // Tab wraps only among the close, copy and statistics buttons that are present,
                // visible and enabled; other focus moves are left to the Cycle navigation set on
                // the surface.
                WpfButton[] controls = new[] { close, copy, statistics }.Where(b => b != null && b.IsVisible && b.IsEnabled).ToArray();
                if (controls.Length == 0) return;
                bool backwards = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
                if (backwards && Keyboard.FocusedElement == controls[0])
                { controls[controls.Length - 1].Focus(); e.Handled = true; }
                else if (!backwards && Keyboard.FocusedElement == controls[controls.Length - 1])
                { controls[0].Focus(); e.Handled = true; }
            };
            // If the icon leaves the visual tree, for example when the header is rebuilt, its
            // popup closes with it.
            RoutedEventHandler unloaded = (_, __) => popup.IsOpen = false;
            trigger.Unloaded += unloaded;
            // On close, the Unloaded handler is removed, and the field is cleared only if it still
            // refers to this popup, so a newer popup stored there is kept.
            popup.Closed += (_, __) => { trigger.Unloaded -= unloaded; if (battleAssetPopup == popup) battleAssetPopup = null; };
            battleAssetPopup = popup;
            // Focus starts on the close button so keyboard users land inside the popup.
            popup.Child = surface; popup.IsOpen = true; close.Focus();
        }
    }
}

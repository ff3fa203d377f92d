/*
 * Builds the lobby command bar and the chat dock, and works out which rooms the lobby lists.
 * BuildDesktopCommands lays out a three-column bar: the two tabs, then the search box with mode
 * and filter buttons, then the room tools. Filter state is kept in desktopMode, desktopRegion,
 * desktopOrder, desktopOnlyOpen and the search text. Every control that changes one of these calls
 * RefreshDesktopRoomFilter, which redraws the rooms and the lobby. SelectDesktopLobbyTab switches
 * between the player page and the room browser. BuildDesktopCommunity puts together the chat title
 * row, the transcript with its empty-state overlay and jump button, and a compose row that sends
 * on Enter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Web.Script.Serialization;

namespace SelreRa
{
    public sealed partial class FixedLobbySurface : UserControl, IDisposable
    {
        /// <summary>
        /// desktopSearch, desktopRoomTools, desktopRoomCount, quick, desktopModeButtons and session
        /// must already exist, because this method only configures and adds them. The bar's columns
        /// are auto for the tabs, star for the search area and auto for the room tools in column 2.
        /// </summary>
        private void BuildDesktopCommands()
        {
            desktopCommands = new Grid { MinHeight = 38, Margin = new Thickness(0, 0, 0, 6) };
            desktopCommands.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            desktopCommands.ColumnDefinitions.Add(new ColumnDefinition());
            desktopCommands.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var tabs = new StackPanel { Orientation = Orientation.Horizontal };
            desktopRoomsTab = DesktopTab("房间", delegate { SelectDesktopLobbyTab(false); });
            desktopPlayersTab = DesktopTab("在线玩家", delegate { SelectDesktopLobbyTab(true); });
            tabs.Children.Add(desktopRoomsTab);
            tabs.Children.Add(desktopPlayersTab);
            desktopCommands.Children.Add(tabs);
            // The search grid gives the text field a star column and the mode buttons an auto
            // column. Left alignment keeps the grid at its content width instead of stretching
            // across column 1.
            var search = desktopFilterTools = new Grid { Margin = new Thickness(10, 0, 8, 0), HorizontalAlignment = HorizontalAlignment.Left };
            search.ColumnDefinitions.Add(new ColumnDefinition());
            search.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            desktopSearch.MinWidth = 120;
            desktopSearch.MaxWidth = 280;
            desktopSearch.HorizontalAlignment = HorizontalAlignment.Stretch;
            desktopSearch.Height = 34;
            desktopSearch.ToolTip = L.T("搜索房号、房间名或房主");
            AutomationProperties.SetName(desktopSearch, L.T("搜索房号、房间名或房主"));
            // Each keystroke re-runs the room filter, so results follow the typed text with no
            // submit step.
            desktopSearch.TextChanged += delegate { RefreshDesktopRoomFilter(); };
            // The field grid stacks the text box, magnifier glyph and hint in one cell. The left
            // padding of 28 leaves room for the glyph, which sits at margin 8 and is 14 wide and
            // so ends at 22. The hint's margin of 28 lines it up with where typed text begins.
            var field = desktopSearchField = new Grid { Margin = new Thickness(0, 0, 6, 0), Width = 212, HorizontalAlignment = HorizontalAlignment.Left };
            desktopSearch.Padding = new Thickness(28, 4, 8, 4);
            desktopSearch.VerticalContentAlignment = VerticalAlignment.Center;
            desktopSearch.Background = ModernControls.Brush("#A61A1C20");
            desktopSearch.BorderBrush = ModernControls.Brush("#32FFFFFF");
            desktopSearch.BorderThickness = new Thickness(1);
            field.Children.Add(desktopSearch);
            var glass = LauncherGlyphs.Create("search", 14, ElectronDesktopTheme.Muted);
            glass.Margin = new Thickness(8, 0, 0, 0);
            glass.HorizontalAlignment = HorizontalAlignment.Left;
            glass.VerticalAlignment = VerticalAlignment.Center;
            // Hit testing is off for the glyph and the hint, so clicks on them fall through to the
            // text box underneath.
            glass.IsHitTestVisible = false;
            field.Children.Add(glass);
            var hint = desktopSearchHint = DesktopText(L.T("房号或名称"), 12, ElectronDesktopTheme.Muted);
            hint.Margin = new Thickness(28, 0, 0, 0);
            hint.VerticalAlignment = VerticalAlignment.Center;
            hint.IsHitTestVisible = false;
            field.Children.Add(hint);
            // This second handler shows the placeholder only while the box is truly empty; a
            // single space has length 1 and hides it.
            desktopSearch.TextChanged += delegate { hint.Visibility = desktopSearch.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed; };
            search.Children.Add(field);
            var modes = new StackPanel { Orientation = Orientation.Horizontal };
            // Each pair holds a mode code and its untranslated caption, and the empty code means
            // all modes. The loop-local mode gives each button's closure its own value. The
            // buttons are stored in desktopModeButtons under their code, with "" for the all-modes
            // button.
            string[][] modeItems = { new[] { "", "全部" }, new[] { "FUN", "娱乐" }, new[] { "RANK", "积分" } };
            foreach (var item in modeItems)
            {
                string mode = item[0];
                // The callback returns a completed task because DesktopButton takes a
                // task-returning delegate; all the work runs synchronously.
                Button button = DesktopButton(L.T(item[1]), delegate { desktopMode = mode; RefreshDesktopRoomFilter(); return Task.FromResult(false); }, false);
                button.Tag = item[1];
                button.Padding = new Thickness(8, 4, 8, 4);
                desktopModeButtons[mode] = button;
                modes.Children.Add(button);
            }
            desktopFilters = DesktopButton(L.T("筛选"), delegate { OpenDesktopFilters(); return Task.FromResult(false); }, false);
            desktopFilters.Padding = new Thickness(8, 4, 8, 4);
            modes.Children.Add(desktopFilters);
            desktopReset = DesktopButton(L.T("清空筛选"), delegate { ClearDesktopRoomFilters(); return Task.FromResult(false); }, false);
            // The reset button's text caption is replaced by a drawn cross, so it shows only the
            // icon at a fixed width of 28.
            desktopReset.Content = ReplicaPath("M2,2 L12,12 M12,2 L2,12", 12, 12, ElectronDesktopTheme.Muted);
            desktopReset.Width = 28;
            desktopReset.Padding = new Thickness(4);
            modes.Children.Add(desktopReset);
            Grid.SetColumn(modes, 1);
            search.Children.Add(modes);
            Grid.SetColumn(search, 1);
            desktopCommands.Children.Add(search);
            desktopRoomTools.Children.Add(desktopRoomCount);
            desktopRoomCount.Margin = new Thickness(0, 0, 10, 0);
            desktopRoomCount.VerticalAlignment = VerticalAlignment.Center;
            // The checkbox starts from the session's current auto-reconnect setting.
            desktopAutoReconnect = new CheckBox { Style = ElectronDesktopTheme.Style("Checkbox"), IsChecked = session.AutoReconnect, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) };
            AutomationProperties.SetAutomationId(desktopAutoReconnect, "lobby-auto-reconnect");
            desktopAutoReconnect.Click += delegate
            {
                // When Click fires, IsChecked already holds the toggled value. A null
                // saveAutoReconnect counts as a successful save. If the save returns false, the
                // box goes back to the session value and a notice appears, so the session changes
                // only after a successful save.
                bool requested = desktopAutoReconnect.IsChecked == true;
                bool changed = saveAutoReconnect == null || saveAutoReconnect(requested);
                if (!changed)
                {
                    desktopAutoReconnect.IsChecked = session.AutoReconnect;
                    notice.Text = L.T("无法保存自动重连设置。");
                    return;
                }
                session.AutoReconnect = requested;
            };
            UpdateDesktopAutoReconnectCopy();
            desktopRoomTools.Children.Add(desktopAutoReconnect);
            desktopRoomTools.Children.Add(quick);
            Grid.SetColumn(desktopRoomTools, 2);
            desktopCommands.Children.Add(desktopRoomTools);
        }
        /// <summary>
        /// The untranslated caption goes into Tag, while the button shows the translated text. The
        /// Action is wrapped in a delegate that returns a completed task, and the right margin of
        /// 14 spaces the tabs apart.
        /// </summary>
        private Button DesktopTab(string caption, Action action)
        {
            Button button = DesktopButton(L.T(caption), delegate { action(); return Task.FromResult(false); }, false);
            button.Tag = caption;
            button.Padding = new Thickness(0, 7, 0, 7);
            button.Margin = new Thickness(0, 0, 14, 0);
            return button;
        }
        /// <summary>
        /// The players flag chooses which page is shown. Filter tools and room tools are hidden on
        /// the players tab because they only apply to rooms.
        /// </summary>
        private void SelectDesktopLobbyTab(bool players)
        {
            desktopShowingPlayers = players;
            desktopPlayersPage.Visibility = players ? Visibility.Visible : Visibility.Collapsed;
            roomBrowser.Visibility = players ? Visibility.Collapsed : Visibility.Visible;
            desktopFilterTools.Visibility = desktopRoomTools.Visibility = players ? Visibility.Collapsed : Visibility.Visible;
            foreach (Button item in new[] { desktopRoomsTab, desktopPlayersTab })
            {
                // A tab counts as selected when its identity matches the flag. For example, with
                // players false the rooms tab gives false == false, which is selected, and it gets
                // Ink text and a 2-pixel bottom underline.
                bool selected = ReferenceEquals(item, desktopPlayersTab) == players;
                item.Foreground = selected ? ElectronDesktopTheme.Ink : ElectronDesktopTheme.Muted;
                item.BorderBrush = selected ? ElectronDesktopTheme.Ink : Brushes.Transparent;
                item.BorderThickness = new Thickness(0, 0, 0, selected ? 2 : 0);
            }
            if (players)
            {
                // The active-player refresh runs asynchronously, and its continuation may run off
                // the UI thread, so the update goes through the Dispatcher. The stopped check
                // skips the update if the surface was stopped in the meantime.
                _ = session.RefreshActiveAsync().ContinueWith(delegate
                {
                    return Dispatcher.BeginInvoke(new Action(delegate
                    {
                        if (!stopped) UpdateActiveList();
                    }));
                });
            }
            else
            {
                // The rooms tab redraws right away from the current filter state.
                RenderDesktopRooms();
            }
            UpdateDesktopBulletin();
        }
        /// <summary>
        /// A new menu is built each time it opens, seeded from the current filter fields. Each
        /// control writes its field and refreshes at once, so filters apply live while the menu
        /// stays open.
        /// </summary>
        private void OpenDesktopFilters()
        {
            ContextMenu menu = DesktopMenu();
            var content = new StackPanel { Width = 288, Margin = new Thickness(12) };
            content.Children.Add(DesktopText(L.T("筛选"), 16, ElectronDesktopTheme.Ink, true));
            // The empty-id entry comes first and stands for all regions, matching the empty
            // desktopRegion that turns the region test off.
            var regions = new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>("", L.T("全部地区")) };
            regions.AddRange(session.Regions.Select(item => new KeyValuePair<string, string>(item.Id, item.Name)));
            ComboBox region = DesktopSelect(L.T("地区"), regions, desktopRegion, value => { desktopRegion = value; RefreshDesktopRoomFilter(); return Task.FromResult(false); });
            region.Margin = new Thickness(0, 12, 0, 8);
            content.Children.Add(region);
            // The keys "number", "players" and "seats" must match the values DesktopFilteredRooms
            // checks; any other value falls back to number order.
            ComboBox order = DesktopSelect(L.T("排序"), new[] { new KeyValuePair<string, string>(DesktopRoomOrder.Number, L.T("房间编号")), new KeyValuePair<string, string>(DesktopRoomOrder.Participants, L.T("在线人数")), new KeyValuePair<string, string>(DesktopRoomOrder.Seats, L.T("空余席位")) }, desktopOrder, value => { desktopOrder = value; RefreshDesktopRoomFilter(); return Task.FromResult(false); });
            content.Children.Add(order);
            var only = new CheckBox { Content = L.T("仅显示有空位的房间"), IsChecked = desktopOnlyOpen, Foreground = ElectronDesktopTheme.Ink, Margin = new Thickness(0, 12, 0, 8) };
            only.Click += delegate { desktopOnlyOpen = only.IsChecked == true; RefreshDesktopRoomFilter(); };
            content.Children.Add(only);
            content.Children.Add(DesktopButton(L.T("清空筛选"), delegate { ClearDesktopRoomFilters(); menu.IsOpen = false; return Task.FromResult(false); }, false));
            // StaysOpenOnClick keeps the popup open while the user works its controls; only the
            // clear button closes it on purpose.
            menu.Items.Add(new MenuItem { Header = content, StaysOpenOnClick = true });
            menu.PlacementTarget = desktopFilters;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            menu.IsOpen = true;
        }
        private void RefreshDesktopRoomFilter()
        {
            RenderDesktopRooms();
            UpdateDesktopLobby();
        }
        /// <summary>
        /// This restores the default filters: all modes, all regions, number order and every room.
        /// Clearing the search box also raises its TextChanged handlers, which show the hint again.
        /// </summary>
        private void ClearDesktopRoomFilters()
        {
            desktopMode = desktopRegion = "";
            desktopOrder = DesktopRoomOrder.Number;
            desktopOnlyOpen = false;
            desktopSearch.Clear();
            RefreshDesktopRoomFilter();
        }
        /// <summary>
        /// Returns an empty array when there is no snapshot. The search term drops surrounding
        /// spaces and leading '#', so "#4" matches rooms 4, 14 and 40 by substring. An empty
        /// data.Zone turns off the zone test. The only-open test keeps a room at 3 of 4 and drops
        /// one at 4 of 4. Name, owner and member matches ignore case under the current culture and
        /// treat null as empty.
        /// </summary>
        private FixedLobbyRoom[] DesktopFilteredRooms()
        {
            if (session.Snapshot == null) return new FixedLobbyRoom[0];
            FixedLobbyData data = session.Snapshot.Remote;
            string term = desktopSearch.Text.Trim().TrimStart('#');
            var rooms = data.Rooms.Where(room => String.IsNullOrEmpty(data.Zone) || room.Zone == data.Zone)
                .Where(room => (desktopMode.Length == 0 || room.Mode == desktopMode)
                    && (desktopRegion.Length == 0 || room.RegionId == desktopRegion)
                    && (!desktopOnlyOpen || room.Summary.Players < room.Summary.Capacity)
                    && (term.Length == 0 || room.Number.ToString(System.Globalization.CultureInfo.InvariantCulture).Contains(term)
                        || (room.Summary.Name ?? "").IndexOf(term, StringComparison.CurrentCultureIgnoreCase) >= 0
                        || (room.Summary.OwnerName ?? "").IndexOf(term, StringComparison.CurrentCultureIgnoreCase) >= 0
                        || room.Members.Any(member => (member.Name ?? "").IndexOf(term, StringComparison.CurrentCultureIgnoreCase) >= 0)));
            // Seats order sorts by free seats, largest first: capacity 8 with 3 players gives 5
            // and comes before 4 with 1, which gives 3. The ThenBy on number breaks ties, such as
            // two rooms with 5 free seats, and adds nothing in plain number order.
            var ordered = desktopOrder == DesktopRoomOrder.Participants ? rooms.OrderByDescending(room => room.Summary.Players)
                : desktopOrder == DesktopRoomOrder.Seats ? rooms.OrderByDescending(room => room.Summary.Capacity - room.Summary.Players)
                : rooms.OrderBy(room => room.Number);
            var result = ordered.ThenBy(room => room.Number).ToList();
            // The user's own room is matched by Summary.Id and always listed. If the filters
            // removed it, it is put back at the top; otherwise it keeps its sorted place.
            FixedLobbyRoom current = session.Room;
            if (current != null && !result.Any(room => room.Summary.Id == current.Summary.Id)) result.Insert(0, current);
            return result.ToArray();
        }
        /// <summary>
        /// Children are added in DockPanel order: the title goes on top, the input row at the
        /// bottom, and the message Border last so it fills the space left. In the title row the
        /// zone caption docks right before the glyph docks left, and the title fills the middle.
        /// </summary>
        private void BuildDesktopCommunity()
        {
            desktopCommunity.Style = ElectronDesktopTheme.Style("LobbyDockSurface");
            AutomationProperties.SetAutomationId(desktopCommunity, "LobbyChatDock");
            var surface = new DockPanel();
            var titleRow = new DockPanel { MinHeight = 28, Margin = new Thickness(0, 0, 0, 6) };
            desktopChatZone = RoomCaption("", 12, ElectronDesktopTheme.Muted);
            desktopChatZone.MaxWidth = 104;
            desktopChatZone.Margin = new Thickness(8, 0, 0, 0);
            DockPanel.SetDock(desktopChatZone, Dock.Right);
            titleRow.Children.Add(desktopChatZone);
            FrameworkElement bubble = LauncherGlyphs.Create("chat", 16, ElectronDesktopTheme.Gold);
            bubble.Margin = new Thickness(0, 0, 8, 0);
            DockPanel.SetDock(bubble, Dock.Left);
            titleRow.Children.Add(bubble);
            desktopChatTitle = RoomCaption(L.T("大厅聊天"), 14, ElectronDesktopTheme.Ink, true);
            titleRow.Children.Add(desktopChatTitle);
            DockPanel.SetDock(titleRow, Dock.Top);
            surface.Children.Add(titleRow);
            var inputRow = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
            chatSend.MinWidth = 52;
            chatSend.MinHeight = 34;
            chatSend.FontSize = 13;
            chatSend.Padding = new Thickness(8, 4, 8, 4);
            DockPanel.SetDock(chatSend, Dock.Right);
            inputRow.Children.Add(chatSend);
            compose.MinWidth = 40;
            compose.Height = 34;
            compose.Margin = new Thickness(0, 0, 6, 0);
            compose.Background = ElectronDesktopTheme.Navigation;
            compose.Padding = new Thickness(10, 6, 10, 6);
            AutomationProperties.SetHelpText(compose, L.T("输入消息，Enter 发送"));
            compose.TextChanged += delegate { UpdateChatCompose(); };
            // Enter alone or Shift+Enter sends when the send button is enabled. Marking the key
            // handled stops the text box from processing it further. Other modifier combinations
            // are left to the text box.
            compose.KeyDown += async delegate (object sender, KeyEventArgs e)
            {
                if (e.Key == Key.Enter && (Keyboard.Modifiers == ModifierKeys.None || Keyboard.Modifiers == ModifierKeys.Shift) && chatSend.IsEnabled)
                {
                    e.Handled = true;
                    await SendDesktopChat();
                }
            };
            inputRow.Children.Add(new System.Windows.Documents.AdornerDecorator { Child = compose });
            ColorEmojiInput.Attach(compose);
            DockPanel.SetDock(inputRow, Dock.Bottom);
            surface.Children.Add(inputRow);
            // The host grid layers the scroller, the empty-state overlay and the jump button in
            // one cell. The overlay has hit testing off so the transcript beneath still scrolls
            // and takes clicks.
            var messageHost = new Grid();
            chatScroll.Content = transcript;
            chatScroll.Background = Brushes.Transparent;
            chatScroll.Style = ElectronDesktopTheme.Style("DesktopScrollViewer");
            messageHost.Children.Add(chatScroll);
            var empty = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8) };
            FrameworkElement bubbleGlyph = LauncherGlyphs.Create("chat", 22, ElectronDesktopTheme.Muted);
            bubbleGlyph.HorizontalAlignment = HorizontalAlignment.Left;
            bubbleGlyph.Margin = new Thickness(0, 0, 0, 10);
            empty.Children.Add(bubbleGlyph);
            desktopChatEmptyText = DesktopOverlay.Body(L.T("还没有消息，打个招呼吧。"));
            empty.Children.Add(desktopChatEmptyText);
            desktopChatEmpty = empty;
            empty.IsHitTestVisible = false;
            messageHost.Children.Add(empty);
            chatJump.HorizontalAlignment = HorizontalAlignment.Right;
            chatJump.VerticalAlignment = VerticalAlignment.Bottom;
            messageHost.Children.Add(chatJump);
            // Hiding the scroller does nothing. When it becomes visible, membership is updated,
            // and the view follows the newest message only if chatFollowWhenVisible is set.
            chatScroll.IsVisibleChanged += delegate
            {
                if (!chatScroll.IsVisible) return;
                UpdateChatMembership();
                if (chatFollowWhenVisible) FollowDesktopChat();
            };
            // The jump button is hidden once the user reaches the bottom. This handler never shows
            // it.
            chatScroll.ScrollChanged += delegate
            {
                if (ChatAtBottom()) chatJump.Visibility = System.Windows.Visibility.Collapsed;
            };
            surface.Children.Add(new Border
            {
                Child = messageHost,
                Background = ElectronDesktopTheme.Navigation,
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(8, 4, 8, 4)
            });
            desktopCommunity.Child = surface;
        }
    }
}

/*
 * Builds and runs the desktop lobby view of a partial user control. InitializeDesktopLobby stacks
 * a cached panorama, a gradient wash, the docked lobby content and the overlay layers, then wires
 * a room board that scrolls horizontally. Pointer handlers on that board tell a click on a room
 * column, which joins the room, apart from a drag or wheel scroll, which pans it. Text fields for
 * room settings keep their typed values in the shared drafts dictionary under "roomId|field". The
 * two Sync methods clear those entries when the owner-visible state of the room changes. Setting
 * edits pass through Act to session.CommandAsync together with the room version.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Effects;

namespace SelreRa
{
    public sealed partial class FixedLobbySurface : UserControl, IDisposable
    {
        /// <summary>
        /// Only the owner of a room gets a non-empty context, made of room id, owner id, visibility
        /// and password; for example room "r1", owner "u1", "private" and a null password give
        /// "r1|u1|private|". When this differs from the previous context, every "|password" draft
        /// is removed, so the field starts again from the current server value.
        /// </summary>
        private void SyncPasswordDraft()
        {
            FixedLobbyRoom room = session.Owner ? session.Room : null;
            FixedRoomMember owner = room == null ? null : room.Members.FirstOrDefault(m => m.Owner);
            string context = room == null ? "" : string.Join("|", new string[] { room.Summary.Id, owner == null ? "" : owner.Id, room.Visibility, room.Password ?? "" });
            // This check runs before the early return, so the popup also closes when only
            // RoomSettingsAvailable has turned false while the context stays the same.
            if (desktopRoomPasswordPopup != null && (passwordDraftContext != context || !session.RoomSettingsAvailable)) desktopRoomPasswordPopup.IsOpen = false;
            if (passwordDraftContext == context) return;
            foreach (string key in drafts.Keys.Where(key => key.EndsWith("|password", StringComparison.Ordinal)).ToArray()) drafts.Remove(key);
            passwordDraftContext = context;
        }

        /// <summary>
        /// Uses the same context pattern as the password sync, but only for the owner of a RANK
        /// room, built from room id, owner id, minimum and maximum rating.
        /// </summary>
        private void SyncRatingDraft()
        {
            FixedLobbyRoom room = session.Owner && session.Room.Mode == "RANK" ? session.Room : null;
            FixedRoomMember owner = room == null ? null : room.Members.FirstOrDefault(m => m.Owner);
            string context = room == null ? "" : string.Join("|", new string[] { room.Summary.Id, owner == null ? "" : owner.Id, room.MinRating.ToString(), room.MaxRating.ToString() });
            if (ratingDraftContext == context) return;
            // Contains matches rating drafts of every room, not just the current one, so a context
            // change clears all of them.
            foreach (string key in drafts.Keys.Where(key => key.Contains("|minRating") || key.Contains("|maxRating")).ToArray()) drafts.Remove(key);
            // The new drafts use the "ownerId|value" Original format that Draft compares against,
            // so Draft keeps them instead of replacing them.
            if (room != null) foreach (string field in new[] { "minRating", "maxRating" }) {
                int rating = field == "minRating" ? room.MinRating : room.MaxRating;
                // A rating of zero is shown as an empty field, and TryRating reads empty text back
                // as 0, so the round trip holds. For example, 1500 becomes "1500" and 0 becomes
                // "".
                string value = rating == 0 ? "" : rating.ToString(CultureInfo.InvariantCulture);
                string key = room.Summary.Id + "|" + field;
                DraftState state;
                if (!drafts.TryGetValue(key, out state)) drafts[key] = state = new DraftState();
                state.Original = (owner == null ? "" : owner.Id) + "|" + value; state.Value = value;
            }
            ratingDraftContext = context;
        }

        /// <summary>
        /// Returns a text box for the draft stored under room id plus field. The stored Original
        /// carries the owner id as a prefix. A new owner or a changed server value therefore makes
        /// the stored draft stale, and it is reset to original; otherwise the user's unsaved text
        /// is restored.
        /// </summary>
        private TextBox Draft(FixedLobbyRoom room, string field, string original, int length, bool enabled)
        {
            string key = room.Summary.Id + "|" + field;
            FixedRoomMember owner = room.Members.FirstOrDefault(m => m.Owner);
            string contextualOriginal = (owner == null ? "" : owner.Id) + "|" + original;
            DraftState state;
            if (!drafts.TryGetValue(key, out state) || state.Original != contextualOriginal)
                drafts[key] = state = new DraftState { Original = contextualOriginal, Value = original };
            TextBox input = DesktopInput(length);
            input.MinHeight = 28; input.Padding = new Thickness(6, 3, 6, 3); input.FontSize = 13; input.Text = state.Value; input.IsEnabled = enabled;
            // The handler writes into the captured state object, so text typed here survives a
            // re-render that builds a new box for the same key.
            input.TextChanged += (_, __) => state.Value = input.Text;
            return input;
        }
        /// <summary>
        /// Gives the button the same 28-pixel minimum height, padding and 13-point font as the
        /// Draft inputs, so both line up on one row.
        /// </summary>
        private Button CompactButton(string label, Func<Task> action)
        {
            Button button = Button(label, action, false);
            button.MinHeight = 28; button.Padding = new Thickness(6, 3, 6, 3); button.Margin = new Thickness(0); button.FontSize = 13;
            return button;
        }

        /// <summary>
        /// Empty or whitespace-only text is valid and yields 0. Any other text must be one to six
        /// ASCII digits with a value of at most 100000, so "  2500 " passes with 2500 while "-5"
        /// and "1e3" fail. Use value only on true: for "100001" it holds 100001 although the method
        /// returns false.
        /// </summary>
        private static bool TryRating(string text, out int value)
        {
            value = 0; text = (text ?? "").Trim();
            return text.Length == 0 || Regex.IsMatch(text, "\\A[0-9]{1,6}\\z") && int.TryParse(text, out value) && value <= 100000;
        }
        /// <summary>
        /// Rejects some edits before any command is sent. A startMode edit is rejected when the
        /// current room has no start mode. A serverId edit is rejected when servers are unsupported
        /// or the id is non-empty and not in the list. A regionId edit is rejected when servers are
        /// supported or the region is not selectable. Accepted edits send one key together with the
        /// room Version as expectedVersion.
        /// </summary>
        private Task Settings(FixedLobbyRoom room, string key, string value)
        {
            return Act(() => { if (key == "startMode" && (session.Room == null || string.IsNullOrEmpty(session.Room.StartMode)) || key == "serverId" && (!session.ServersSupported || value != "" && !session.Servers.Any(n => n.Id == value)) || key == "regionId" && (session.ServersSupported || !session.Regions.Any(r => r.Id == value && r.Selectable)))return Task.FromResult(false); return session.CommandAsync(room, "settings", new Dictionary<string, object> { { "expectedVersion", room.Version }, { key, value } }); }, true);
        }


        /// <summary>
        /// Loads the embedded PNG "SelreRa.Desktop.&lt;name&gt;.png", decoded to the given pixel
        /// width, and caches it per name and width. A missing resource returns null without being
        /// cached, so later calls look it up again.
        /// </summary>
        internal static BitmapSource DesktopAsset(string name, int width = 1920)
        {
            string key = name + "|" + width.ToString(CultureInfo.InvariantCulture);
            BitmapSource cached;
            if (desktopAssets.TryGetValue(key, out cached)) return cached;
            using (Stream stream = typeof(FixedLobbySurface).Assembly.GetManifestResourceStream("SelreRa.Desktop." + name + ".png"))
            {
                if (stream == null) return null;
                BitmapImage image = new BitmapImage();
                image.BeginInit();
                // OnLoad reads the whole stream during EndInit, so the image stays valid after the
                // using block disposes the stream. Freeze then lets the cached instance be shared.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.DecodePixelWidth = width;
                image.StreamSource = stream;
                image.EndInit();
                image.Freeze();
                desktopAssets[key] = image;
                return image;
            }
        }

        private void InitializeDesktopLobby()
        {
            // The order of children in layers sets the z-order from the backdrop up to the party
            // modal. The backdrop and the wash ignore hit testing, so clicks reach the lobby
            // content.
            Background = ElectronDesktopTheme.Ground;
            Image backdrop = new Image { Source = DesktopAsset("LobbyPanorama", 1920), Stretch = Stretch.UniformToFill, VerticalAlignment = VerticalAlignment.Top, IsHitTestVisible = false };
            layers.Children.Add(backdrop);
            LinearGradientBrush wash = new LinearGradientBrush();
            wash.StartPoint = new Point(0, 0); wash.EndPoint = new Point(0, 1);
            // The same dark colour gets more opaque toward the bottom, with alpha 105 at the top,
            // 187 at 30% and 240 at 85%.
            wash.GradientStops.Add(new GradientStop(Color.FromArgb(105, 21, 22, 25), 0)); wash.GradientStops.Add(new GradientStop(Color.FromArgb(187, 21, 22, 25), .3)); wash.GradientStops.Add(new GradientStop(Color.FromArgb(240, 21, 22, 25), .85));
            layers.Children.Add(new Border { Background = wash, IsHitTestVisible = false });
            layers.ClipToBounds = true;
            lobbyRoot = new DockPanel { Margin = new Thickness(28, 8, 16, 0) };
            layers.Children.Add(lobbyRoot);
            layers.Children.Add(upstreamPopoverLayer);
            layers.Children.Add(modal);
            InitializePartySocial();
            socialBackdrop.MouseLeftButtonDown += (_, __) => ClosePartySocial();
            layers.Children.Add(socialBackdrop); layers.Children.Add(socialDrawer); layers.Children.Add(partyModal);
            Grid.SetColumnSpan(partyModal, 2);
            InstallReplicaNotifications();
            Grid.SetColumnSpan(criticalLayer, 2);
            socialDrawer.IsVisibleChanged += (_, __) => { if (socialDrawer.Parent == layers) ArrangeStandaloneParty(); };
            // A press anywhere outside both the open popover and its anchor closes the popover.
            // Because the handler is on the preview event, it runs before the clicked child
            // handles the press.
            PreviewMouseDown += (_, __) => { if (upstreamPopover != null && !upstreamPopover.IsMouseOver && (upstreamPopoverAnchor == null || !upstreamPopoverAnchor.IsMouseOver)) CloseReplicaPopover(); };
            PreviewKeyDown += (sender, e) => {
                if (e.Key != Key.Escape || upstreamPopover == null) return;
                // The anchor is read before closing so focus can still go back to it afterwards.
                FrameworkElement anchor = upstreamPopoverAnchor;
                CloseReplicaPopover();
                if (anchor != null && anchor.IsVisible) anchor.Focus();
                e.Handled = true;
            };
            refresh = DesktopButton(L.T("刷新"), () => Act(session.RetryAsync, true), false);
            refresh.Content = ReplicaPath("M17,7 A7,7 0 1 0 17,13 M17,2 L17,7 12,7", 18, 18, ElectronDesktopTheme.Ink); refresh.Width = 36; refresh.Padding = new Thickness(6); refresh.ToolTip = L.T("刷新");
            // Returning to the match is the manual connect.
            reconnect = DesktopButton(L.T("返回对局"), () => OnConnect(false), true);
            abandon = DesktopButton(FixedLobbyCopy.T("TEXT_LOBBY_ABANDON_RETURN"), AbandonCurrentMatch, false);
            // While the local map is outdated or updating, quick match is blocked and the user
            // gets feedback instead.
            quick = DesktopButton(L.T("快速匹配"), () => { if (lobbyMapOutdated || lobbyMapUpdating) { ShowOutdatedRoomFeedback(); return Task.FromResult(false); } return Act(session.QuickMatchAsync, true); }, true);
            activePlayers = DesktopButton(L.T("在线玩家"), () => { SelectDesktopLobbyTab(true); return Task.FromResult(false); }, false);
            chatSend = DesktopButton(FixedLobbyCopy.T("TEXT_HTTP_MATCH_098"), SendDesktopChat, true);
            chatJump = DesktopButton(L.T("新消息"), () => { chatScroll.ScrollToEnd(); chatJump.Visibility = Visibility.Collapsed; return Task.FromResult(false); }, false);
            chatJump.Visibility = Visibility.Collapsed;
            BuildDesktopHeading(); DockPanel.SetDock(lobbyHeading, Dock.Top); lobbyRoot.Children.Add(lobbyHeading);
            BuildDesktopVersionNotice(); DockPanel.SetDock(mapVersionBar, Dock.Top); lobbyRoot.Children.Add(mapVersionBar);
            // match and notice overlap in one 22-pixel cell and are trimmed to one line, so each
            // tooltip is bound to its own Text to show the full message.
            Grid statusBar = new Grid { Height = 22, ClipToBounds = true };
            statusBar.Children.Add(match); statusBar.Children.Add(notice);
            notice.FontSize = match.FontSize = 13; notice.TextWrapping = match.TextWrapping = TextWrapping.NoWrap; notice.TextTrimming = match.TextTrimming = TextTrimming.CharacterEllipsis;
            foreach (TextBlock item in new[] { notice, match }) item.SetBinding(ToolTipProperty, new Binding("Text") { Source = item });
            DockPanel.SetDock(statusBar, Dock.Top); lobbyRoot.Children.Add(statusBar);
            BuildDesktopCommands();
            DockPanel.SetDock(desktopCommands, Dock.Top); lobbyRoot.Children.Add(desktopCommands);
            BuildDesktopSession();
            DockPanel.SetDock(desktopSessionBar, Dock.Bottom); lobbyRoot.Children.Add(desktopSessionBar);
            BuildDesktopLowerDock();
            desktopMain = new Grid();
            desktopMain.ColumnDefinitions.Add(new ColumnDefinition());
            lobbyRoot.Children.Add(desktopMain);
            rooms.Orientation = Orientation.Horizontal; board.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto; board.VerticalScrollBarVisibility = ScrollBarVisibility.Auto; board.Content = rooms;
            board.Style = ElectronDesktopTheme.Style("DesktopScrollViewer"); board.Padding = new Thickness(0, 0, 4, 0); board.Background = Brushes.Transparent; board.BorderThickness = new Thickness(0);
            // The rooms are rendered again on resize, on horizontal scrolling and on viewport
            // changes; vertical scrolling alone does not trigger this.
            board.SizeChanged += (_, __) => RenderDesktopRooms();
            board.ScrollChanged += (_, e) => {
                if (e.HorizontalChange != 0 || e.ViewportWidthChange != 0 || e.ViewportHeightChange != 0) RenderDesktopRooms();
            };
            // Bring-into-view requests that cover a whole room column, or carry an empty rect, go
            // to RevealDesktopRoomHorizontally. Requests for a smaller part of a column keep the
            // default scrolling.
            board.RequestBringIntoView += (sender, e) => {
                FixedLobbySurface.UpstreamRoomColumn target = e.TargetObject as FixedLobbySurface.UpstreamRoomColumn;
                if (target == null || (!e.TargetRect.IsEmpty && (e.TargetRect.Width < target.ActualWidth || e.TargetRect.Height < target.ActualHeight))) return;
                e.Handled = true;
                RevealDesktopRoomHorizontally(target);
            };
            board.PreviewMouseWheel += (sender, e) => {
                // This timestamp lets a mouse-up within one second after a wheel scroll be marked
                // handled.
                desktopLastManualScroll = DateTime.UtcNow;
                // The wheel scrolls sideways when the board can only scroll horizontally or Shift
                // is held; for example, a Delta of 120 moves the offset 120 to the left.
                if (board.ScrollableWidth > 0 && (board.ScrollableHeight <= 0 || Keyboard.Modifiers == ModifierKeys.Shift))
                {
                    // WPF 的正向 offset 与 Windows 负 delta 的方向不同，不能写成 Offset + Delta；
                    // 否则向左滚动会被 Clamp 成 0，看起来就是“无法触发横向滚动”。
                    board.ScrollToHorizontalOffset(board.HorizontalOffset - e.Delta);
                    e.Handled = true;
                }
            };
            BindDesktopRoomPointer();
            roomBrowser = new Border { Child = board, Background = Brushes.Transparent };
            desktopMain.Children.Add(roomBrowser);
            ConfigureReplicaActiveList(inlineActiveList);
            desktopPlayersPage.Child = inlineActiveList;
            desktopMain.Children.Add(desktopPlayersPage);
            UpdateDesktopLobby();
        }
        /// <summary>
        /// A DesktopRoomDrag holds the press state shared by the board's pointer handlers: a
        /// sideways drag pans the board, and a click that lands on the pressed room joins it.
        /// </summary>
        private void BindDesktopRoomPointer()
        {
            DesktopRoomDrag drag = new DesktopRoomDrag { lobby = this };
            drag.reset = drag.Reset;
            board.PreviewMouseLeftButtonDown += drag.BoardMouseDown;
            board.PreviewMouseMove += drag.BoardMouseMove;
            board.PreviewMouseLeftButtonUp += drag.BoardMouseUp;
            board.LostMouseCapture += drag.BoardLostCapture;
            board.MouseLeave += drag.BoardMouseLeave;
            board.IsVisibleChanged += drag.BoardVisibilityChanged;
        }
        /// <summary>
        /// Walks up the visual parents, or the logical parents for non-visual content, to find a
        /// room column. It returns null when a button, text box, selector or scroll bar comes
        /// first, so presses on those controls never start a room click or drag.
        /// </summary>
        private static FixedLobbySurface.UpstreamRoomColumn DesktopRoomAt(DependencyObject element)
        {
            while (element != null) {
                if (element is ButtonBase || element is TextBoxBase || element is Selector || element is ScrollBar) return null;
                FixedLobbySurface.UpstreamRoomColumn column = element as FixedLobbySurface.UpstreamRoomColumn;
                if (column != null) return column;
                element = element is Visual ? VisualTreeHelper.GetParent(element) : LogicalTreeHelper.GetParent(element);
            }
            return null;
        }
        /// <summary>
        /// The heading height is added to the 8-pixel top margin set at startup and the other sides
        /// are kept; a height of 40 gives a top margin of 48.
        /// </summary>
        internal void InsetShellHeading(double height)
        {
            Thickness margin = lobbyRoot.Margin;
            lobbyRoot.Margin = new Thickness(margin.Left, height + 8, margin.Right, margin.Bottom);
        }
        private void BuildDesktopHeading()
        {
            // The actions are docked right before the title panel is added, so the title, as the
            // last child, fills the remaining width.
            lobbyHeading = new DockPanel { MinHeight = 44, LastChildFill = true };
            StackPanel actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // The zone list starts empty, and its last argument returns false while
            // updatingDesktopZone is set.
            desktopZone = DesktopSelect(L.T("区服"), new KeyValuePair<string, string>[0], "", id => Act(() => session.ChangeZoneAsync(id), true), () => !updatingDesktopZone);
            desktopZone.Width = 112; desktopZone.Margin = new Thickness(0, 0, 8, 0);
            actions.Children.Add(desktopZone);
            actions.Children.Add(refresh); actions.Children.Add(socialToggle);
            DockPanel.SetDock(actions, Dock.Right); lobbyHeading.Children.Add(actions);
            desktopPageTitle.Text = L.T(session.Map == "wtf" ? "WTF 大厅" : "SelreRa 大厅");
            desktopPageTitle.Margin = new Thickness(0, 0, 12, 0);
            StackPanel titleRow = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // The icon is decoded at 48 pixels for a 24-pixel image.
            titleRow.Children.Add(new Image { Width = 24, Height = 24, Margin = new Thickness(0, 0, 8, 0), Stretch = Stretch.UniformToFill, Source = DesktopAsset(session.Map == "wtf" ? "WtfIcon" : "LodIcon", 48) });
            titleRow.Children.Add(desktopPageTitle);
            lobbyHeading.Children.Add(titleRow);
        }
        private void BuildDesktopVersionNotice()
        {
            mapVersionStatus = DesktopText("", 13, ElectronDesktopTheme.Gold, false);
            mapVersionBar = new Border { Background = Brushes.Transparent, Height = 22, Margin = new Thickness(0, 0, 0, 4), Padding = new Thickness(0), Child = mapVersionStatus };
            mapVersionStatus.TextWrapping = TextWrapping.NoWrap; mapVersionStatus.TextTrimming = TextTrimming.CharacterEllipsis;
            // The handler is also called once right away, so the bar shows the current freshness
            // before the first event arrives.
            session.MapFreshnessChanged += UpdateMapVersionStatus; UpdateMapVersionStatus();
        }
    }
}

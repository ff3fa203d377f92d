/*
 * Builds the room cards of a horizontally scrolling lobby board and moves keyboard focus and
 * scrolling between them. CreateDesktopRoom puts together a card: a header, seat rows split into
 * two teams, and a row of actions. It also collects update delegates that one shared paint routine
 * runs again on hover, focus, metrics updates and every Refresh. Refresh stores the new room snapshot in
 * card.Tag, rebuilds each seat row through BuildDesktopSeat and repaints. Handlers read the room
 * through that Tag, so they always act on the latest snapshot. Arrow, Home and End keys on a card
 * go to MoveDesktopRoomFocus, which re-renders, refocuses the target card and scrolls it into view
 * through RevealDesktopRoomHorizontally. Edit rights depend on the card's room id and version
 * matching the session's current room.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace SelreRa {
    public sealed partial class FixedLobbySurface : UserControl, IDisposable {
        /// <summary>
        /// Returns true whenever the key is a navigation key and the source room is still listed,
        /// even if no card exists for the target, so the caller marks the key handled. Moves clamp
        /// at the ends: with 5 rooms, Right at index 4 gives min(4, 5) = 4, and Left at index 0
        /// gives max(0, -1) = 0.
        /// </summary>
        private bool MoveDesktopRoomFocus(string sourceId, Key key) {
            if (key != Key.Up && key != Key.Down && key != Key.Left && key != Key.Right && key != Key.Home && key != Key.End) {
                return false;
            }
            // The index comes from the filtered list, so navigation skips rooms the filter hides;
            // if the source room has dropped out of it, the key is left unhandled.
            FixedLobbyRoom[] items = DesktopFilteredRooms();
            int index = Array.FindIndex(items, delegate(FixedLobbyRoom room) { return room.Summary.Id == sourceId; });
            if (index < 0) {
                return false;
            }
            if (key == Key.Home) {
                index = 0;
            } else if (key == Key.End) {
                // Can't go negative, because an empty list has already returned false at the index
                // check.
                index = items.Length - 1;
            } else {
                index = Math.Max(0, Math.Min(items.Length - 1, index + (key == Key.Down || key == Key.Right ? 1 : -1)));
            }
            string roomId = items[index].Summary.Id;
            // FocusDesktopRoom snapshots this stamp and drops its queued scroll if the stamp
            // changes, so a keyboard move cancels any reveal queued before it.
            desktopLastManualScroll = DateTime.UtcNow;
            // Recorded before rendering so the deferred callback below can tell whether a later
            // key press has chosen another room since.
            desktopKeyboardRoomId = roomId;
            // Captured before re-rendering, so the deferred step only takes focus back if nothing
            // else has moved it in the meantime.
            IInputElement origin = Keyboard.FocusedElement;
            RenderDesktopRooms();
            Border host;
            // The roomCards lookup runs after RenderDesktopRooms, so it sees whatever card that
            // rendering left registered for the id; with none, the key still counts as consumed.
            if (!roomCards.TryGetValue(roomId, out host)) {
                return true;
            }
            {
                UpstreamRoomColumn card = host.Child as UpstreamRoomColumn;
                if (card != null) {
                    card.Focus();
                    RevealDesktopRoomHorizontally(host);
                    // A second focus and reveal run at Loaded priority, after layout, when
                    // ActualWidth and TranslatePoint reflect the rebuilt board. The callback gives
                    // up if another room has been chosen, navigation is no longer allowed, or the
                    // card is hidden.
                    this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, (Action)delegate {
                        if (desktopKeyboardRoomId != roomId || !CanNavigateDesktopRooms() || !card.IsVisible) {
                            return;
                        }
                        if (Keyboard.FocusedElement == origin) {
                            card.Focus();
                        }
                        if (card.IsKeyboardFocused) {
                            RevealDesktopRoomHorizontally(host);
                        }
                    });
                }
            }
            return true;
        }

        /// <summary>
        /// Switches from the players tab back to rooms if needed, then queues a reveal of the
        /// room's card once layout has run.
        /// </summary>
        private void FocusDesktopRoom(FixedLobbyRoom room) {
            if (room == null) {
                return;
            }
            if (desktopShowingPlayers) {
                SelectDesktopLobbyTab(false);
            }
            Border host;
            if (!roomCards.TryGetValue(room.Summary.Id, out host)) {
                return;
            }
            string roomId = room.Summary.Id;
            // If keyboard navigation stamps desktopLastManualScroll before the callback runs, the
            // stale reveal is skipped instead of scrolling away from the user's choice.
            DateTime scrollRequest = desktopLastManualScroll;
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, (Action)delegate {
                if (stopped || desktopShowingPlayers || scrollRequest != desktopLastManualScroll) {
                    return;
                }
                Border registered;
                // The card must still be the same Border: if the room's card was rebuilt, the
                // captured host is detached and its position is meaningless.
                if (!roomCards.TryGetValue(roomId, out registered) || registered != host || !host.IsVisible) {
                    return;
                }
                RevealDesktopRoomHorizontally(host);
            });
        }

        /// <summary>
        /// Scrolls only as far as needed. With offset 100 and viewport width 600 (visible 100–700),
        /// a card at 650 with width 200 ends at 850, so the offset becomes 850 − 600 = 250. A card
        /// starting at 50 scrolls to 50. A card wider than the viewport aligns its left edge.
        /// </summary>
        private void RevealDesktopRoomHorizontally(FrameworkElement host) {
            // Before first layout or while collapsed the viewport width is zero, and the
            // comparisons below would be meaningless.
            if (!board.IsVisible || board.ViewportWidth <= 0) {
                return;
            }
            // X is compared directly with the board's HorizontalOffset, so the origin of rooms'
            // coordinates must match the start of the scrolled content.
            Point offset = host.TranslatePoint(new Point(0, 0), rooms);
            double left = offset.X;
            double right = left + host.ActualWidth;
            double viewportLeft = board.HorizontalOffset;
            double viewportRight = viewportLeft + board.ViewportWidth;
            if (left < viewportLeft) {
                board.ScrollToHorizontalOffset(left);
                return;
            }
            if (right > viewportRight) {
                board.ScrollToHorizontalOffset(host.ActualWidth > board.ViewportWidth
                    ? left
                    : right - board.ViewportWidth);
            }
        }

        /// <summary>
        /// Centred vertically so captions line up inside the fixed-height grid rows and seat rows
        /// they are placed in.
        /// </summary>
        private static TextBlock RoomCaption(string value, double size, Brush ink, bool strong = false) {
            TextBlock text = DesktopText(value, size, ink, strong);
            text.VerticalAlignment = VerticalAlignment.Center;
            return text;
        }

        /// <summary>
        /// The image fills and crops around its vertical centre and ignores hit tests, so clicks
        /// pass through to the controls beneath it.
        /// </summary>
        private static Border RoomArtwork(string asset, double opacity) {
            Border image = new Border {
                Background = new ImageBrush(DesktopAsset(asset, 1440)) {
                    Stretch = Stretch.UniformToFill,
                    AlignmentY = AlignmentY.Center
                },
                Opacity = opacity,
                IsHitTestVisible = false
            };
            return image;
        }

        /// <summary>
        /// joined and owner are computed once here and captured by every closure; Refresh doesn't
        /// recompute them, so a change of membership or ownership needs a new card to show
        /// different controls.
        /// </summary>
        private UpstreamRoomColumn CreateDesktopRoom(FixedLobbyRoom initial) {
            bool joined = session.Room != null && session.Room.Summary.Id == initial.Summary.Id;
            bool owner = joined && session.Owner;
            UpstreamRoomColumn card = new UpstreamRoomColumn {
                Chrome = UpstreamChrome(initial),
                Tag = initial,
                Focusable = true,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Background = Brushes.Transparent
            };
            AutomationProperties.SetAutomationId(card, "RoomCard-" + initial.Summary.Id);
            Grid stack = new Grid();
            stack.RowDefinitions.Add(new RowDefinition());
            bool desktopCompact = desktopCompactCards;
            stack.RowDefinitions.Add(new RowDefinition { Height = new GridLength(desktopCompact ? 36 : 44) });
            card.Child = stack;

            Border surface = new Border {
                Background = ElectronDesktopTheme.Room,
                BorderBrush = joined ? ElectronDesktopTheme.Gold : ElectronDesktopTheme.Line,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                ClipToBounds = true
            };
            stack.Children.Add(surface);
            DockPanel roomPanel = new DockPanel();
            surface.Child = roomPanel;
            // Each entry recomputes one control's enabled state or tooltip from current(); paint
            // runs them all, so state stays in step with the latest snapshot.
            List<Action> updates = new List<Action>();
            // Refresh replaces card.Tag, so every handler built here reads the newest room; if the
            // Tag isn't a room, the creation snapshot is used instead.
            Func<FixedLobbyRoom> current = delegate { return card.Tag as FixedLobbyRoom ?? initial; };

            Grid header = new Grid { MinHeight = desktopCompact ? 44 : 60, Margin = new Thickness(10, desktopCompact ? 3 : 5, 10, desktopCompact ? 3 : 5) };
            header.RowDefinitions.Add(new RowDefinition { Height = new GridLength(desktopCompact ? 26 : 30) });
            header.RowDefinitions.Add(new RowDefinition { Height = new GridLength(desktopCompact ? 18 : 22) });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Button number = null;
            // The copy action reads current() at click time, while the caption shows the number
            // from the creation snapshot.
            number = DesktopButton(L.T("复制房间 ID"), delegate { return CopyRoomAsync(current()); }, false);
            number.Content = RoomCaption("#" + initial.Number, 14, ElectronDesktopTheme.Gold, true);
            number.Padding = new Thickness(2, 0, 4, 0);
            number.Margin = new Thickness(0);
            number.MinHeight = 26;
            number.ToolTip = L.T("复制房间 ID") + " · " + initial.Summary.Id;
            header.Children.Add(number);

            DockPanel cardMode = new DockPanel { LastChildFill = true };
            if (owner) {
                Button settings = null;
                settings = DesktopButton(L.T("房间设置"), delegate {
                    FixedLobbyRoom target = current();
                    // The same checks as CanEditDesktopRoom are repeated at click time because the
                    // enabled state only changes on paint; a card whose version lags the session's
                    // room does nothing. Both paths return false.
                    if (connecting || !session.RoomSettingsAvailable || !session.Owner || session.Room.Summary.Id != target.Summary.Id || session.Room.Version != target.Version) {
                        return Task.FromResult(false);
                    }
                    OpenDesktopRoomSettings(target, settings);
                    return Task.FromResult(false);
                }, false);
                settings.Content = LauncherGlyphs.Create("sliders", 14, ElectronDesktopTheme.Muted);
                settings.Width = 26;
                settings.MinHeight = 26;
                settings.Padding = new Thickness(4, 0, 4, 0);
                settings.Margin = new Thickness(0);
                settings.ToolTip = L.T("房间设置");
                DockPanel.SetDock(settings, Dock.Right);
                cardMode.Children.Add(settings);
                // CanChangeDesktopRule also disables the button while the settings popup, password
                // popup or a popover is open, so only one editor can be open at a time.
                updates.Add(delegate { settings.IsEnabled = CanChangeDesktopRule(current()); });
            }
            cardMode.Children.Add(BuildDesktopCardMode(current, owner, updates));
            Grid.SetColumn(cardMode, 1);
            header.Children.Add(cardMode);

            TextBlock population = RoomCaption("", 14, ElectronDesktopTheme.Ink);
            population.TextAlignment = TextAlignment.Right;
            Grid.SetColumn(population, 2);
            header.Children.Add(population);
            TextBlock detail = RoomCaption("", 12, ElectronDesktopTheme.Muted);
            TextBlock range = RoomCaption("", 12, ElectronDesktopTheme.Gold);
            range.IsHitTestVisible = false;
            AutomationProperties.SetAutomationId(range, "RoomRatingRange-" + initial.Summary.Id);
            DockPanel ratingRow = new DockPanel { Margin = new Thickness(2, 0, 0, 0) };
            range.Margin = new Thickness(0, 0, 7, 0);
            // Whether the limits button exists is decided from the creation snapshot's mode;
            // otherwise the range caption sits plainly in the rating row.
            if (owner && initial.Mode == "RANK") {
                Button limits = null;
                limits = DesktopButton(FixedLobbyCopy.T("TEXT_HTTP_RATING_LIMITS"), delegate {
                    FixedLobbyRoom target = current();
                    if (connecting || !session.Editable || !session.Owner || session.Room.Summary.Id != target.Summary.Id || session.Room.Version != target.Version) {
                        return Task.FromResult(false);
                    }
                    ShowReplicaRating(target, limits);
                    return Task.FromResult(false);
                }, false);
                limits.Padding = new Thickness(2, 0, 3, 0);
                limits.Margin = new Thickness(0, 0, 6, 0);
                limits.MinHeight = desktopCompact ? 18 : 22;
                limits.ToolTip = FixedLobbyCopy.T("TEXT_HTTP_RATING_LIMITS");
                limits.Content = range;
                DockPanel.SetDock(limits, Dock.Left);
                ratingRow.Children.Add(limits);
                // Enabled only while the room is editable.
                updates.Add(delegate {
                    FixedLobbyRoom target = current();
                    if (limits != null) {
                        limits.IsEnabled = CanEditDesktopRoom(target);
                    }
                });
            } else {
                DockPanel.SetDock(range, Dock.Left);
                ratingRow.Children.Add(range);
            }
            ratingRow.Children.Add(detail);
            Grid.SetRow(ratingRow, 1);
            Grid.SetColumnSpan(ratingRow, 3);
            header.Children.Add(ratingRow);
            DockPanel.SetDock(header, Dock.Top);
            roomPanel.Children.Add(header);

            // The footer is docked before seatPanel is added, so the seat panel, as the
            // DockPanel's last child, fills the space left between header and footer.
            FrameworkElement footer = BuildDesktopCardFooter(current, owner, updates);
            DockPanel.SetDock(footer, Dock.Bottom);
            roomPanel.Children.Add(footer);

            StackPanel seatPanel = new StackPanel { Margin = new Thickness(10, 0, 10, 4) };
            roomPanel.Children.Add(seatPanel);
            List<DesktopSeat> seats = new List<DesktopSeat>();
            // The first half of the seats is team 0, and odd capacities give team 0 the extra
            // seat. With capacity 5, split = 3: indexes 0–2 become team 0 slots 0–2, indexes 3–4
            // become team 1 slots 0–1, and Numbers run 1–5. The seat count stays fixed at the
            // creation capacity.
            int split = (initial.Summary.Capacity + 1) / 2;
            for (int index = 0; index < initial.Summary.Capacity; index++) {
                Border host = new Border {
                    Height = desktopSeatHeight,
                    BorderBrush = ElectronDesktopTheme.Line,
                    BorderThickness = new Thickness(0, 0, 0, 1)
                };
                DesktopSeat seat = new DesktopSeat {
                    Host = host,
                    Team = index < split ? 0 : 1,
                    Slot = index < split ? index : index - split,
                    Number = index + 1
                };
                seats.Add(seat);
                seatPanel.Children.Add(host);
            }

            Grid action = new Grid { Margin = new Thickness(1, desktopCompact ? 4 : 7, 1, 0) };
            Grid.SetRow(action, 1);
            stack.Children.Add(action);
            // Leave exists for every joined card; the start or cancel button is added only for the
            // owner when the room is queued or isn't RANK, judged once at creation.
            if (joined) {
                action.ColumnDefinitions.Add(new ColumnDefinition());
                Button leave = DesktopButton(FixedLobbyCopy.T("TEXT_HTTP_MATCH_051"), delegate { return Act(delegate { return session.CommandAsync(current(), "leave", new Dictionary<string, object>()); }, true, true); }, false);
                leave.Background = ElectronDesktopTheme.Raised;
                leave.HorizontalAlignment = HorizontalAlignment.Stretch;
                leave.MinHeight = desktopCompact ? 30 : 34;
                leave.Padding = new Thickness(6, 3, 6, 3);
                AutomationProperties.SetAutomationId(leave, "RoomLeave-" + initial.Summary.Id);
                action.Children.Add(leave);
                updates.Add(delegate {
                    leave.ToolTip = current().State == "READY_CHECK"
                        ? L.T("退出房间")
                        : null;
                });
                if (owner && (current().Queued || current().Mode != "RANK")) {
                    action.ColumnDefinitions.Add(new ColumnDefinition());
                    Button start = DesktopButton(current().Queued ? L.T("取消排队") : FixedLobbyCopy.T("TEXT_HTTP_MATCH_087"),
                        delegate { return Act(delegate { return session.CommandAsync(current(), current().Queued ? "cancel-queue" : "start", new Dictionary<string, object>()); }, true, false); }, !current().Queued);
                    Grid.SetColumn(start, 1);
                    start.Margin = new Thickness(8, 0, 0, 0);
                    start.HorizontalAlignment = HorizontalAlignment.Stretch;
                    start.MinHeight = desktopCompact ? 30 : 34;
                    start.Padding = new Thickness(6, 3, 6, 3);
                    AutomationProperties.SetAutomationId(start, "RoomStart-" + initial.Summary.Id);
                    action.Children.Add(start);
                    updates.Add(delegate {
                        start.IsEnabled = CanEditDesktopRoom(current());
                        start.ToolTip = start.IsEnabled && !current().Queued ? FixedLobbyCopy.T("TEXT_HTTP_MATCH_092") : null;
                    });
                }
            }

            // The background follows the room state: READY_CHECK uses Accent, COUNTING uses Gold,
            // and anything else uses Room. The update delegates run before
            // ApplyDesktopCardModeVisual, which also receives the list.
            Action paint = delegate {
                FixedLobbyRoom room = current();
                surface.Background = room.State == "READY_CHECK"
                    ? ElectronDesktopTheme.Accent
                    : room.State == "COUNTING"
                        ? ElectronDesktopTheme.Gold
                        : ElectronDesktopTheme.Room;
                surface.BorderBrush = joined ? ElectronDesktopTheme.Gold : ElectronDesktopTheme.Line;
                for (int index = 0; index < updates.Count; index++) {
                    updates[index]();
                }
                ApplyDesktopCardModeVisual(card, room, updates);
            };
            // Repainting on hover and focus also re-runs every update delegate, so enabled states
            // refresh at these moments too.
            card.MouseEnter += delegate { paint(); };
            card.MouseLeave += delegate { paint(); };
            card.IsKeyboardFocusedChanged += delegate {
                paint();
            };
            // Every seat row is rebuilt from the new snapshot by matching team and slot, and the
            // first matching member wins. Members whose slot lies beyond this card's seats aren't
            // shown.
            card.Refresh = delegate(FixedLobbyRoom value) {
                card.Tag = value;
                for (int index = 0; index < seats.Count; index++) {
                    DesktopSeat seat = seats[index];
                    FixedRoomMember member = value.Members.FirstOrDefault(delegate (FixedRoomMember item) {
                        return item.Team == seat.Team && item.Slot == seat.Slot;
                    });
                    seat.Host.Child = BuildDesktopSeat(current, seat, member, joined, owner);
                }
                // DesktopTransitionLocked is a single field shared by all cards, so the most
                // recently refreshed card decides its value.
                DesktopTransitionLocked = CountdownLocked(value);
                paint();
            };
            // Keys aimed at text boxes, password boxes or buttons are left alone, so typing and
            // button activation keep Space and Return. The handler only acts while focus is on or
            // inside this card.
            card.PreviewKeyDown += delegate(object sender, KeyEventArgs eventArgs) {
                if (eventArgs.Handled || eventArgs.OriginalSource is TextBox || eventArgs.OriginalSource is PasswordBox || eventArgs.OriginalSource is System.Windows.Controls.Primitives.ButtonBase
                    || !(card.IsKeyboardFocused || card.IsKeyboardFocusWithin)) {
                    return;
                }
                bool plain = Keyboard.Modifiers == ModifierKeys.None;
                // Navigation keys are handled whatever the modifiers; Return and Space act only
                // when no modifier is held.
                if (MoveDesktopRoomFocus(initial.Summary.Id, eventArgs.Key)) {
                    eventArgs.Handled = true;
                } else if (!eventArgs.Handled && plain && (eventArgs.Key == Key.Return || eventArgs.Key == Key.Space)) {
                    // For a joined card the command is "cancel-queue" during READY_CHECK, otherwise
                    // "start" for the owner and "leave" for others. So an owner pressing Return in
                    // READY_CHECK cancels. Neither task is awaited.
                    if (joined) {
                        Act(delegate {
                            return session.CommandAsync(current(), current().State == "READY_CHECK" ? "cancel-queue" : owner ? "start" : "leave", new Dictionary<string, object>());
                        }, true, owner);
                    } else {
                        Join(current());
                    }
                    eventArgs.Handled = true;
                }
            };

            // Keyed by room id, so a rebuilt card for the same room replaces the older card's
            // metrics handler.
            upstreamMetrics[initial.Summary.Id] = delegate {
                paint();
            };
            // Called last, after every update delegate is registered, so the first paint covers
            // all of them and the seats exist before the card is returned.
            card.Refresh(initial);
            return card;
        }

        /// <summary>
        /// Returns one of three things: a plain row for an empty seat the viewer can't take, a move
        /// button wrapping that row, or an occupied row. The columns are number, name, rating,
        /// ping, and a kick column that is zero-width unless the viewer owns the room.
        /// </summary>
        private FrameworkElement BuildDesktopSeat(Func<FixedLobbyRoom> current, DesktopSeat seat, FixedRoomMember member, bool joined, bool owner) {
            FixedLobbyRoom room = current();
            bool compact = desktopCompactCards;
            Grid row = new Grid { Margin = new Thickness(1, 0, 1, 0) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(22) });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(50) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(owner ? 19 : 0) });
            TextBlock slotNumber = RoomCaption(seat.Number.ToString("00"), 12, ElectronDesktopTheme.Muted);
            row.Children.Add(slotNumber);
            if (member == null) {
                // When the room reports members it hasn't listed, an empty-looking seat may really
                // be taken, so it shows a dot and can't be chosen.
                bool unknown = room.UnreportedMembers > 0;
                TextBlock plus = RoomCaption(unknown ? "·" : "+", 13, ElectronDesktopTheme.Muted);
                row.SetValue(AutomationProperties.NameProperty, L.T(unknown ? "席位待确认" : "空位"));
                Grid.SetColumn(plus, 1);
                Grid.SetColumnSpan(plus, 3);
                row.Children.Add(plus);
                if (!joined || unknown) {
                    return row;
                }
                Button move = DesktopButton(L.T("选择席位"), delegate {
                    FixedLobbyRoom target = current();
                    // Re-checks the latest snapshot at click time, since the seat may have been
                    // filled after this row was built. Team 0 is sent as "RADIANT" and team 1 as
                    // "DIRE".
                    if (connecting || !session.Editable || target.UnreportedMembers > 0
                        || target.Members.Any(delegate (FixedRoomMember item) { return item.Team == seat.Team && item.Slot == seat.Slot; })) {
                        return Task.FromResult(false);
                    }
                    return Act(delegate {
                        return session.CommandAsync(target, "move", new Dictionary<string, object> {
                            { "team", seat.Team == 0 ? "RADIANT" : "DIRE" },
                            { "slot", seat.Slot }
                        });
                    }, true, false);
                }, false);
                move.Padding = new Thickness(0);
                move.MinHeight = compact ? 18 : 22;
                move.Content = row;
                move.HorizontalContentAlignment = HorizontalAlignment.Stretch;
                // Read once when the row is built; the click guard checks session.Editable
                // separately.
                move.IsEnabled = session.RoomSettingsAvailable;
                move.ToolTip = null;
                AutomationProperties.SetName(move, L.T("选择席位") + " " + seat.Number);
                // The hover hint only appears on an enabled button; leaving restores the same
                // symbol the row was built with.
                move.MouseEnter += delegate { if (move.IsEnabled) { plus.Text = FixedLobbyCopy.T("TEXT_HTTP_SEAT_SWAP"); } };
                move.MouseLeave += delegate { plus.Text = unknown ? "·" : "+"; };
                return move;
            }

            DockPanel identity = new DockPanel();
            double identityAvatarSize = compact ? 18 : 24;
            Grid identityAvatarWrap = new Grid {
                Width = identityAvatarSize,
                Height = identityAvatarSize,
                Margin = new Thickness(0, 0, 6, 0)
            };
            // Marks are layered as badges over the avatar's corners: the owner mark top-left, the
            // ready mark top-right.
            identityAvatarWrap.Children.Add(PartyAvatar(member.Id, member.Name, identityAvatarSize));
            if (member.Owner) {
                AttachSeatMark(identityAvatarWrap, "M1,3 L4,6 7,1 10,6 13,3 12,10 2,10 Z", HorizontalAlignment.Left, VerticalAlignment.Top, ElectronDesktopTheme.Gold);
            }
            if (member.Ready) {
                AttachSeatMark(identityAvatarWrap, "M1,6 L5,10 13,1", HorizontalAlignment.Right, VerticalAlignment.Top, ElectronDesktopTheme.Radiant);
            }
            identity.Children.Add(identityAvatarWrap);
            TextBlock nameText = RoomCaption(member.Name, compact ? 12 : 13, member.IsSelf ? ElectronDesktopTheme.Gold : ElectronDesktopTheme.Ink, member.IsSelf);
            ColorEmoji.SetText(nameText, member.Name, null);
            BindName(nameText, member.Id, "");
            identity.Children.Add(nameText);
            Button profile = null;
            profile = DesktopButton(member.Name, delegate {
                ShowDesktopMember(profile, member, current());
                return Task.FromResult(false);
            }, false);
            profile.Content = identity;
            profile.Padding = new Thickness(0);
            profile.Margin = new Thickness(0);
            profile.MinHeight = compact ? 18 : 22;
            profile.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            profile.ToolTip = L.T("玩家资料") + " · " + member.Name;
            // The player menu is bound to the member's id rather than to this snapshot.
            profile.ContextMenu = PlayerMenu(member.Id);
            AutomationProperties.SetAutomationId(profile, "room-member-" + room.Summary.Id + "-" + member.Id);
            Grid.SetColumn(profile, 1);
            row.Children.Add(profile);
            // Ratings are shown only in RANK rooms and only when the member has one; otherwise the
            // Auto column collapses to nothing.
            if (room.Mode == "RANK" && member.Rating.HasValue) {
                TextBlock rating = RoomCaption(member.Rating.Value.ToString(), 12, member.IsSelf ? ElectronDesktopTheme.Gold : ElectronDesktopTheme.Muted);
                rating.Margin = new Thickness(4, 0, 3, 0);
                AutomationProperties.SetAutomationId(rating, "RoomPlayerRating-" + room.Summary.Id + "-" + member.Id);
                rating.ToolTip = L.T("积分") + " · " + member.Rating.Value;
                Grid.SetColumn(rating, 2);
                row.Children.Add(rating);
            }
            // Placed in the same top-right corner as the ready mark, so if a member has both they
            // overlap.
            if (member.ReadyPending && room.State == "READY_CHECK") {
                AttachSeatMark(identityAvatarWrap, "M7,1 A5,5 0 1 0 7,11 A5,5 0 1 0 7,1 M7,3 L7,6 9,7", HorizontalAlignment.Right, VerticalAlignment.Top, ElectronDesktopTheme.Gold);
            }
            // The ping column is filled only when the room has a target server. The label is
            // registered under "roomId|memberId" so it can be updated later.
            if (!string.IsNullOrEmpty(room.TargetServerId)) {
                TextBlock ping = RoomCaption("", 12, ElectronDesktopTheme.Muted);
                ping.TextAlignment = TextAlignment.Right;
                Grid.SetColumn(ping, 3);
                row.Children.Add(ping);
                string key = room.Summary.Id + "|" + member.Id;
                pingLabels[key] = ping;
                UpdatePing(ping, room, member);
                // Unloaded removes the entry only if it still points at this label, because a
                // rebuilt row for the same member may already have registered a newer one. Loaded
                // re-registers the label when it is attached again.
                ping.Unloaded += delegate { TextBlock value; if (pingLabels.TryGetValue(key, out value) && value == ping) { pingLabels.Remove(key); } };
                ping.Loaded += delegate { pingLabels[key] = ping; };
            }
            if (owner && !member.IsSelf) {
                // The click looks the member up by id in the latest snapshot, so nothing opens if
                // they have left or ownership or editability was lost.
                Button kick = DesktopButton(L.T("移出玩家"), delegate {
                    FixedLobbyRoom value = current();
                    FixedRoomMember target = value.Members.FirstOrDefault(delegate (FixedRoomMember item) { return item.Id == member.Id; });
                    if (target != null && session.Owner && session.Editable) {
                        ShowKick(value, target);
                    }
                    return Task.FromResult(false);
                }, false);
                kick.Content = "×";
                kick.Padding = new Thickness(0);
                kick.Margin = new Thickness(1, 0, 0, 0);
                kick.MinWidth = 0;
                kick.MinHeight = compact ? 18 : 20;
                kick.ToolTip = L.T("移出玩家") + " · " + member.Name;
                Grid.SetColumn(kick, 4);
                row.Children.Add(kick);
                // Hidden rather than Collapsed keeps the layout steady. Visibility is only
                // recomputed on hover, focus or rebuild, so a change in Editable shows up at the
                // next of these.
                Action show = delegate { kick.Visibility = session.Editable && (row.IsMouseOver || row.IsKeyboardFocusWithin) ? Visibility.Visible : Visibility.Hidden; };
                row.MouseEnter += delegate { show(); };
                row.MouseLeave += delegate { show(); };
                row.IsKeyboardFocusWithinChanged += delegate { show(); };
                show();
            }
            return row;
        }

        /// <summary>
        /// The badge sits on a Ground-coloured rounded background and ignores hit tests, so clicks
        /// still reach the profile button under the avatar.
        /// </summary>
        private static void AttachSeatMark(Grid panel, string symbol, HorizontalAlignment horizontal, VerticalAlignment vertical, Brush color) {
            Path mark = ReplicaPath(symbol, 12, 10, color);
            panel.Children.Add(new Border {
                Child = mark,
                Background = ElectronDesktopTheme.Ground,
                CornerRadius = new CornerRadius(5),
                Padding = new Thickness(2, 0, 2, 0),
                HorizontalAlignment = horizontal,
                VerticalAlignment = vertical,
                IsHitTestVisible = false
            });
        }

        /// <summary>
        /// Requires matching id and version: if the session's room is at version 7 and the card
        /// shows version 6, editing is refused until the card refreshes.
        /// </summary>
        private bool CanEditDesktopRoom(FixedLobbyRoom room) {
            return !stopped
                && !connecting
                && room != null
                && session.Editable
                && session.Owner
                && session.Room.Summary.Id == room.Summary.Id
                && session.Room.Version == room.Version;
        }

        /// <summary>
        /// Adds to the edit check that no settings popup, password popup or popover is already
        /// open.
        /// </summary>
        private bool CanChangeDesktopRule(FixedLobbyRoom room) {
            return CanEditDesktopRoom(room)
                && (desktopRoomSettingsPopup == null || !desktopRoomSettingsPopup.IsOpen)
                && (desktopRoomPasswordPopup == null || !desktopRoomPasswordPopup.IsOpen)
                && upstreamPopover == null;
        }
    }
}

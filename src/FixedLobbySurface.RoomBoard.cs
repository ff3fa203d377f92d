/*
 * Gives the lobby's desktop room board its mouse and keyboard behavior, keeps room cards in step
 * with live data, and drives chat sending and member popups. A press on a room card is tracked by
 * DesktopRoomDrag: sideways movement past the system drag threshold captures the mouse and pans
 * the board, while a near-still release on the same card joins that room. Each DesktopRoomCard
 * holds the latest room snapshot in live and in card.Tag. Its Update rewrites the texts, rebuilds
 * only the seats whose signature changed, then runs the button refresh delegates and repaints. The
 * small action classes each pair a card with one button so that their Open and Refresh methods can
 * be handed out as delegates. DesktopMemberPopup closes when its anchor goes away and unhooks its
 * anchor handlers once closed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Forms=System.Windows.Forms;

namespace SelreRa
{
    public sealed partial class FixedLobbySurface : UserControl, IDisposable
    {
        /// <summary>
        /// Holds the state of one press on the board; the handlers abandon a press through the
        /// reset delegate, so whatever it is bound to decides how that cleanup happens.
        /// </summary>
        private sealed class DesktopRoomDrag
        {
            /// <summary>
            /// start and offset are the pointer position and the board's horizontal offset at press
            /// time, so every move scrolls relative to the press rather than adding up deltas;
            /// roomId keeps a release over another card from joining.
            /// </summary>
            public Point start; public double offset; public string roomId; public bool pressed;
            public bool dragging;
            public Action reset;
            public FixedLobbySurface lobby;

            /// <summary>
            /// Releases capture only when the board holds it, so capture owned by another element
            /// is left alone, and clears the cursor values a drag set so the board falls back to
            /// its normal cursor; start is kept.
            /// </summary>
            public void Reset()
            {
                pressed = dragging = false;
                roomId = null;
                if (Mouse.Captured == lobby.board)
                {
                    lobby.board.ReleaseMouseCapture();
                }
                lobby.board.ClearValue(ForceCursorProperty);
                lobby.board.ClearValue(CursorProperty);
            }

            /// <summary>
            /// Skips events already handled by inner controls and presses outside any room column,
            /// and only records the press. Capture waits until a drag is confirmed, so clicks on
            /// buttons inside a card still work.
            /// </summary>
            public void BoardMouseDown(object sender, MouseButtonEventArgs e)
            {
                if (e.Handled || !lobby.CanNavigateDesktopRooms())
                {
                    return;
                }
                UpstreamRoomColumn column = DesktopRoomAt(e.OriginalSource as DependencyObject);
                if (column == null)
                {
                    return;
                }
                start = e.GetPosition(lobby.board);
                offset = lobby.board.HorizontalOffset;
                // Assumes the column's Tag is a FixedLobbyRoom; any other Tag makes this cast
                // throw.
                roomId = ((FixedLobbyRoom)column.Tag).Summary.Id;
                pressed = true;
            }

            public void BoardMouseMove(object sender, MouseEventArgs e)
            {
                if (!pressed)
                {
                    return;
                }
                if (e.LeftButton != MouseButtonState.Pressed)
                {
                    reset();
                    return;
                }
                Point position = e.GetPosition(lobby.board);
                double deltaX = position.X - start.X;
                double deltaY = position.Y - start.Y;
                // Before a drag starts, a mostly vertical gesture is given up: with dx 3, dy 8 and
                // a vertical threshold of 4, 8 > max(3, 4), so the press resets. Sideways movement
                // under the threshold just waits.
                if (!dragging)
                {
                    if (Math.Abs(deltaY) > Math.Max(Math.Abs(deltaX), SystemParameters.MinimumVerticalDragDistance))
                    {
                        reset();
                        return;
                    }
                    if (Math.Abs(deltaX) < SystemParameters.MinimumHorizontalDragDistance)
                    {
                        return;
                    }
                    // Nothing to scroll, or a refused capture, ends the press instead of leaving a
                    // half-started drag.
                    if (lobby.board.ScrollableWidth <= 0 || !lobby.board.CaptureMouse())
                    {
                        reset();
                        return;
                    }
                    dragging = true;
                    lobby.board.Cursor = Cursors.SizeWE;
                    lobby.board.ForceCursor = true;
                }
                lobby.desktopLastManualScroll = DateTime.UtcNow;
                // The target offset is the press offset minus dx, clamped to 0..ScrollableWidth;
                // dragging 120 px right from offset 300 gives 180. The manual scroll time is
                // stamped first.
                lobby.board.ScrollToHorizontalOffset(Math.Max(0, Math.Min(lobby.board.ScrollableWidth, offset - deltaX)));
                e.Handled = true;
            }

            /// <summary>
            /// The drag flag and room id are copied before reset clears them. Hit testing is
            /// skipped after a drag because a drag release only ends the gesture.
            /// </summary>
            public async void BoardMouseUp(object sender, MouseButtonEventArgs e)
            {
                if (pressed)
                {
                    bool wasDragging = dragging;
                    string pressedId = roomId;
                    UpstreamRoomColumn column = wasDragging ? null : DesktopRoomAt(e.OriginalSource as DependencyObject);
                    reset();
                    if (wasDragging)
                    {
                        e.Handled = true;
                        return;
                    }
                    FixedLobbyRoom room = column?.Tag as FixedLobbyRoom;
                    // Joins only when the release lands on the same room that was pressed and
                    // navigation is still allowed.
                    if (room == null || room.Summary.Id != pressedId || !lobby.CanNavigateDesktopRooms())
                    {
                        return;
                    }
                    // start survives Reset, so the release can still be measured against the press
                    // point; any movement at or over either threshold is not treated as a click.
                    Point release = e.GetPosition(lobby.board);
                    if (Math.Abs(release.X - start.X) >= SystemParameters.MinimumHorizontalDragDistance ||
                        Math.Abs(release.Y - start.Y) >= SystemParameters.MinimumVerticalDragDistance)
                    {
                        return;
                    }
                    e.Handled = true;
                    // Focus moves to the card before the join so keyboard focus follows the chosen
                    // room.
                    column.Focus();
                    await lobby.RunDesktopAction(() => lobby.Join(room));
                }
            }

            /// <summary>
            /// Losing capture ends a drag; a press that never began dragging holds no capture and
            /// is kept.
            /// </summary>
            public void BoardLostCapture(object sender, MouseEventArgs e)
            {
                if (dragging)
                {
                    reset();
                }
            }

            /// <summary>
            /// During a drag the capture keeps delivering events, so only a plain press is dropped
            /// when the pointer leaves.
            /// </summary>
            public void BoardMouseLeave(object sender, MouseEventArgs e)
            {
                if (pressed && !dragging)
                {
                    reset();
                }
            }

            /// <summary>
            /// A hidden board cannot finish a gesture, so any press is cleared.
            /// </summary>
            public void BoardVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
            {
                if (!lobby.board.IsVisible)
                {
                    reset();
                }
            }
        }

        /// <summary>
        /// The key is marked handled before the await so Return does not reach other handlers while
        /// the send runs.
        /// </summary>
        private async void DesktopChatKey(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                e.Handled = true;
                await SendDesktopChat();
            }
        }

        private async Task SendDesktopChat()
        {
            string text = compose.Text;
            if (!CanSubmitChat(text))
            {
                return;
            }
            // The draft text and the session's ChatSent value are saved in fields before the send
            // is issued, so other code can compare against them once it completes.
            pendingChatDraft = text;
            pendingChatSent = session.ChatSent;
            await Act(() => session.SendChatAsync(text), true, false);
        }

        /// <summary>
        /// Matches keys that begin with the room id plus "|"; the separator keeps id "12" from
        /// matching "123|…", and ordinal comparison ignores culture.
        /// </summary>
        private sealed class RoomKeyPrefix
        {
            public string id;

            public bool Matches(string key)
            {
                return key.StartsWith(id + "|", StringComparison.Ordinal);
            }
        }

        /// <summary>
        /// One room card. current is handed to the seat builders so they read the latest room,
        /// updates holds the button refresh delegates, and paint redraws the border and background.
        /// </summary>
        private sealed class DesktopRoomCard
        {
            public FixedLobbyRoom live;
            public bool joined;
            public bool owner;
            public UpstreamRoomColumn card;
            public Border surface;
            public List<Action> updates;
            public Func<FixedLobbyRoom> current;
            public Button number;
            public TextBlock population;
            public TextBlock detail;
            public TextBlock range;
            public List<DesktopSeat> seats;
            public Action paint;
            public FixedLobbySurface lobby;

            public FixedLobbyRoom CurrentRoom()
            {
                return live;
            }

            /// <summary>
            /// A failed clipboard write throws ExternalException; the id is then shown with a
            /// localized message so it can be copied by hand. A finished task is returned to fit
            /// the Task-returning button delegate.
            /// </summary>
            public Task CopyRoomId()
            {
                try
                {
                    lobby.CopyToClipboard(live.Summary.Id);
                }
                catch (ExternalException)
                {
                    lobby.ShowIdentifier(number, "#" + live.Number, live.Summary.Id, L.T("复制失败，请手动复制房间 ID。"));
                }
                return Task.FromResult(false);
            }

            public Task Leave()
            {
                return lobby.Act(LeaveCommand, true, false);
            }

            public Task StartOrCancel()
            {
                return lobby.Act(StartCommand, true, false);
            }

            /// <summary>
            /// The border color follows this priority: keyboard focus, then joined, then hover over
            /// an enterable room, else the default line. The hover background, hand cursor and join
            /// hint apply only to enterable rooms.
            /// </summary>
            public void Paint()
            {
                bool enterable = lobby.CanEnterRoom(live);
                bool interactive = enterable && card.IsMouseOver;
                surface.BorderBrush = card.IsKeyboardFocused
                    ? ElectronDesktopTheme.Focus
                    : joined ? ElectronDesktopTheme.Gold
                    : interactive ? global::SelreRa.ModernControls.Brush("#8CDFBF80") : ElectronDesktopTheme.Line;
                surface.Background = interactive ? global::SelreRa.ModernControls.Brush("#25262B") : ElectronDesktopTheme.Room;
                card.Cursor = enterable ? Cursors.Hand : Cursors.Arrow;
                card.ToolTip = enterable ? lobby.RoomJoinHint(live) : null;
            }

            public void CardMouseEnter(object sender, MouseEventArgs e)
            {
                paint();
            }

            public void CardMouseLeave(object sender, MouseEventArgs e)
            {
                paint();
            }

            public void CardFocusChanged(object sender, DependencyPropertyChangedEventArgs e)
            {
                paint();
            }

            public void Update(FixedLobbyRoom next)
            {
                live = next;
                card.Tag = next;
                population.Text = next.Summary.Players + " / " + next.Summary.Capacity;
                // The header shows the queue position, or a dash when it is unknown, for queued
                // rooms; the accepted and total counts during a ready check; otherwise the replica
                // status.
                string headerStatus = next.Queued
                    ? FixedLobbyCopy.F("TEXT_HTTP_QUEUE_STATUS", next.QueuePosition is int queued ? (object)queued : "—")
                    : next.State == "READY_CHECK"
                        ? FixedLobbyCopy.F("TEXT_HTTP_MATCH_054", next.ReadyAccepted, next.ReadyTotal)
                        : ReplicaStatus(next, joined);
                // Limits show only in RANK mode with at least one bound set. A zero bound prints
                // the "any" text, so Min 1200 and Max 0 give "1200–any". A ranked owner with no
                // limits sees a prompt instead, and in every other case the line collapses.
                bool hasLimits = next.Mode == "RANK" && (next.MinRating > 0 || next.MaxRating > 0);
                range.Text = hasLimits
                    ? (next.MinRating > 0 ? next.MinRating.ToString() : FixedLobbyCopy.T("TEXT_HTTP_RATING_ANY")) + "–" +
                      (next.MaxRating > 0 ? next.MaxRating.ToString() : FixedLobbyCopy.T("TEXT_HTTP_RATING_ANY"))
                    : owner && next.Mode == "RANK" ? FixedLobbyCopy.T("TEXT_HTTP_RATING_LIMITS") : "";
                range.Visibility = hasLimits || (owner && next.Mode == "RANK") ? Visibility.Visible : Visibility.Collapsed;
                detail.Text = headerStatus;
                detail.ToolTip = headerStatus;
                // The accessible name combines number, mode label and the "players / capacity"
                // text set above.
                AutomationProperties.SetName(card, "#" + next.Number + " · " + lobby.DesktopCardModeLabel(next) + " · " + population.Text);
                foreach (DesktopSeat seat in seats)
                {
                    seat.Host.Height = lobby.desktopSeatHeight;
                    // Seats are matched to members by team and slot. The signature covers every
                    // member field the seat shows plus settings availability, and empty seats also
                    // include the unreported count.
                    FixedRoomMember member = next.Members.FirstOrDefault(item =>
                        item.Team == seat.Team && item.Slot == seat.Slot);
                    string signature = member == null
                        ? "empty|" + next.UnreportedMembers + "|" + lobby.session.RoomSettingsAvailable
                        : string.Join("|", member.Id, member.Name, member.Owner, member.IsSelf,
                            member.Ready, member.ReadyPending, member.Rating, lobby.session.RoomSettingsAvailable);
                    // Only changed seats are rebuilt, so unchanged seat elements and any focus
                    // inside them survive an update. Seat heights are still reapplied every time.
                    if (signature != seat.Signature)
                    {
                        seat.Signature = signature;
                        seat.Host.Child = lobby.BuildDesktopSeat(current, seat, member, joined, owner);
                    }
                }
                // The button refreshes and paint run last so that they read the new snapshot.
                foreach (Action update in updates)
                {
                    update();
                }
                paint();
            }

            public async void CardKeyDown(object sender, KeyEventArgs e)
            {
                // Acts only on unmodified keys aimed at the card itself, not at a child control.
                if (e.Handled || Keyboard.Modifiers != ModifierKeys.None || !lobby.CanNavigateDesktopRooms() ||
                    e.OriginalSource != card)
                {
                    return;
                }
                // Navigation keys move focus between rooms and go no further.
                if (lobby.MoveDesktopRoomFocus(live.Summary.Id, e.Key))
                {
                    e.Handled = true;
                    return;
                }
                if (e.Key != Key.Return && e.Key != Key.Space)
                {
                    return;
                }
                e.Handled = true;
                // Repeats are still marked handled, so holding Return or Space cannot fire a
                // string of joins.
                if (e.IsRepeat)
                {
                    return;
                }
                await lobby.RunDesktopAction(JoinCommand);
            }

            /// <summary>
            /// Reruns the tail of Update, the button refreshes and paint, without a new snapshot.
            /// </summary>
            public void Refresh()
            {
                foreach (Action update in updates)
                {
                    update();
                }
                paint();
            }

            public Task LeaveCommand()
            {
                return lobby.session.CommandAsync(live, "leave", null);
            }

            public Task StartCommand()
            {
                // A queued room sends cancel-queue and any other room sends start.
                return lobby.session.CommandAsync(live, live.Queued ? "cancel-queue" : "start", null);
            }

            public Task JoinCommand()
            {
                return lobby.Join(live);
            }
        }

        private sealed class DesktopRoomSettingsAction
        {
            public DesktopRoomCard card;
            public Button settings;

            /// <summary>
            /// Returns a finished task to fit the button's delegate type.
            /// </summary>
            public Task Open()
            {
                card.lobby.OpenDesktopRoomSettings(card.live, settings);
                return Task.FromResult(false);
            }

            public void Refresh()
            {
                settings.IsEnabled = card.lobby.CanEditDesktopRoom(card.live);
            }
        }
        private sealed class DesktopRoomLimitsAction
        {
            public DesktopRoomCard card;
            public Button limits;

            public Task Open()
            {
                // The limits popover also opens when it is already anchored on this button, even
                // if the rule can no longer be changed.
                if (card.lobby.CanChangeDesktopRule(card.live) || card.lobby.upstreamPopoverAnchor == limits) card.lobby.ShowReplicaRating(card.live, limits);
                return Task.FromResult(false);
            }

            public void Refresh()
            {
                limits.IsEnabled = card.lobby.session.Editable && !card.lobby.connecting;
            }
        }
        private sealed class DesktopRoomLeaveAction
        {
            public DesktopRoomCard card;
            public Button leave;

            public void Refresh()
            {
                // Leave works only while not connecting, with a writable lobby, no match id, and a
                // state of OPEN, READY_CHECK or STARTING.
                leave.IsEnabled = !card.lobby.connecting && card.lobby.session.LobbyWritable &&
                    string.IsNullOrEmpty(card.live.MatchId) && new[] { "OPEN", "READY_CHECK", "STARTING" }.Contains(card.live.State);
            }
        }
        private sealed class DesktopRoomStartAction
        {
            public DesktopRoomLeaveAction leaveAction;
            public DesktopRoomCard card;
            public Button start;

            public void Refresh()
            {
                // For a queued room the button only cancels the queue, which needs an owner, a
                // writable lobby and state OPEN; otherwise it follows settings availability.
                start.IsEnabled = !card.lobby.connecting && (card.live.Queued
                    ? card.lobby.session.LobbyWritable && card.lobby.session.Owner && card.live.State == "OPEN"
                    : card.lobby.session.RoomSettingsAvailable);
            }
        }
        private static IEnumerable<KeyValuePair<string, string>> DesktopRoomModes(FixedLobbyRoom room)
        {
            // FUN is always offered; RANK appears when ranked play is available or the room is
            // already ranked, so a ranked room still lists its own mode.
            yield return RoomOption("FUN", FixedLobbyCopy.T("TEXT_HTTP_ROOM_MODE_FUN"));
            if (room.RankedAvailable || room.Mode == "RANK")
            {
                yield return RoomOption("RANK", FixedLobbyCopy.T("TEXT_HTTP_ROOM_MODE_RANK"));
            }
        }
        private sealed partial class DesktopMemberPopup
        {
            public Popup popup;
            public TextBlock feedback;
            public StackPanel values;
            public Border frame;
            public RoutedEventHandler unloaded;
            public DependencyPropertyChangedEventHandler hidden;
            public FixedLobbySurface lobby;
            public Button anchor;
            public FixedRoomMember member;

            /// <summary>
            /// Closes the popup and returns focus to the anchor only if the anchor is still
            /// visible.
            /// </summary>
            public Task Close()
            {
                popup.IsOpen = false;
                if (anchor.IsVisible)
                {
                    anchor.Focus();
                }
                return Task.FromResult(false);
            }

            /// <summary>
            /// Adds a read-only field with a copy button. The button is docked right and added
            /// first, so the field fills the rest of the row.
            /// </summary>
            public void AddValueRow(string caption, string value)
            {
                var row = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
                TextBox field = DesktopInput(0);
                field.IsReadOnly = true;
                field.Text = value;
                field.ToolTip = caption;
                AutomationProperties.SetName(field, caption);
                Button copy = lobby.DesktopButton(L.T("复制") + " " + caption, () =>
                {
                    try
                    {
                        lobby.CopyToClipboard(value);
                        feedback.Text = L.T("已复制到剪贴板");
                    }
                    catch (ExternalException)
                    {
                        // On a clipboard failure the text is selected so it can be copied by hand;
                        // feedback is shown in both outcomes.
                        field.Focus();
                        field.SelectAll();
                        feedback.Text = L.T("复制失败，请手动复制账号 ID。");
                    }
                    feedback.Visibility = Visibility.Visible;
                    return Task.FromResult(false);
                }, false);
                copy.Content = LauncherGlyphs.Create("copy", 14, ElectronDesktopTheme.Muted);
                DockPanel.SetDock(copy, Dock.Right);
                row.Children.Add(copy);
                row.Children.Add(field);
                values.Children.Add(row);
            }

            public Task ToggleValues()
            {
                // Flips between collapsed and visible based on current visibility.
                values.Visibility = values.IsVisible ? Visibility.Collapsed : Visibility.Visible;
                return Task.FromResult(false);
            }

            public void PopupKeyDown(object sender, KeyEventArgs key)
            {
                if (key.Key == Key.Escape) { key.Handled = true; popup.IsOpen = false; if (anchor.IsVisible) anchor.Focus(); }
            }

            public void AnchorUnloaded(object sender, RoutedEventArgs e)
            {
                popup.IsOpen = false;
            }

            public void AnchorVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
            {
                if (!anchor.IsVisible)
                {
                    popup.IsOpen = false;
                }
            }

            /// <summary>
            /// Detaches the exact handler instances stored in the fields. The lobby's popup
            /// reference is cleared only if it still points here, so a newer popup is not dropped.
            /// Focus returns to the anchor only when it was inside the frame.
            /// </summary>
            public void PopupClosed(object sender, EventArgs e)
            {
                anchor.Unloaded -= unloaded;
                anchor.IsVisibleChanged -= hidden;
                if (lobby.desktopMemberPopup == popup)
                {
                    lobby.desktopMemberPopup = null;
                }
                if (anchor.IsVisible && anchor.IsEnabled && frame.IsKeyboardFocusWithin)
                {
                    anchor.Focus();
                }
            }
        }
    }
}

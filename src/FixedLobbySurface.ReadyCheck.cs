/*
 * Builds and refreshes the match ready-check dialog, the remove-player confirmation and the
 * connecting/error overlay, and reports whether switching or disconnecting is allowed.
 * ShowReplicaReady rebuilds the whole ready dialog only when its epoch key changes, and otherwise
 * reconciles cached portrait tiles keyed by member id on every call. UpdateReplicaReadyClock then
 * repaints the countdown, the accept label and the button state through fields that the build step
 * stored. ClearReplicaReady drops those fields. The kick modal captures a context predicate, and
 * UpdateReplicaDialogActions re-evaluates it on each refresh, closing the modal once it fails.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;

namespace SelreRa
{
    /// <summary>
    /// Native lobby and both game-mode surfaces.
    /// </summary>
    public sealed partial class FixedLobbySurface : UserControl, IDisposable
    {
        /// <summary>
        /// Meant to be called repeatedly with the latest room; the dialog is built at most once per
        /// epoch, while tiles, counts and the clock update on every call.
        /// </summary>
        private void ShowReplicaReady(FixedLobbyRoom room)
        {
            // Tile order follows ReadyPlayers, because the reconciliation loop below places each
            // member's tile at its index in this array.
            var members = room.ReadyPlayers.Select(player => FindMember(room, player.Id)).ToArray();
            // Any change in language, room id, ready-check round or deadline forces a full
            // rebuild, so a new deadline for the same round also rebuilds.
            string key = L.Current + "|" + room.Summary.Id + "|" + room.ReadyCheckId + "|" + room.ReadyDeadlineUtc;
            // A rebuild also happens when another overlay has taken matchLayer and its Tag is no
            // longer "replica-ready".
            if (replicaReadyKey != key || !object.Equals(matchLayer.Tag, "replica-ready")) {
                replicaReadyKey = key;
                // Cached tiles and buttons belong to the old dialog tree, so they must be cleared
                // before building; otherwise the loop below would reuse elements that are no
                // longer displayed.
                replicaReadyPortraits.Clear();
                readyButtons.Clear();
                overlayKind = null;
                modalValid = null;
                matchLayer.Tag = "replica-ready";
                matchLayer.Background = ElectronDesktopTheme.DialogScrim;
                var detail = new StackPanel();
                if (session.HasUnfinishedMatch) {
                    var hold = RoomText(FixedLobbyCopy.T("TEXT_HTTP_MATCH_061"), 17, FmRoomStyle.Secondary, false);
                    hold.TextAlignment = TextAlignment.Center;
                    hold.TextWrapping = TextWrapping.Wrap;
                    detail.Children.Add(hold);
                }
                // Sizes the layout by the larger of the expected total and the known members. For
                // example, 1 gives one column, 76 px of roster and a 600 px dialog; 3 gives five
                // columns, 104 px and 656 px; 8 gives 214 px and 716 px.
                int count = Math.Max(room.ReadyTotal, members.Length);
                var hero = new Grid { Height = 86, ClipToBounds = true };
                // Only "wtf" selects the Wtf assets; every other map value falls back to Lod,
                // giving asset names such as "WtfScene" or "LodIcon".
                string map = session.Map == "wtf" ? "Wtf" : "Lod";
                hero.Children.Add(RoomArtwork(map + "Scene", 0.95));
                // Drawn over the artwork, the horizontal gradient is most opaque behind the map
                // text at the left (alpha 231), lightest in the middle (100) and darker again
                // behind the countdown (185).
                hero.Children.Add(new Border { Background = new LinearGradientBrush {
                    StartPoint = new Point(0, 0), EndPoint = new Point(1, 0),
                    GradientStops = {
                        new GradientStop(Color.FromArgb(231, 16, 21, 29), 0),
                        new GradientStop(Color.FromArgb(100, 16, 21, 29), .54),
                        new GradientStop(Color.FromArgb(185, 16, 21, 29), 1)
                    }
                } });
                var heroText = new DockPanel { Margin = new Thickness(22, 12, 22, 12) };
                var heroTime = new StackPanel {
                    VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right
                };
                var heroLabel = DesktopText(L.T("确认剩余时间"), 13, ElectronDesktopTheme.Muted);
                heroLabel.TextAlignment = TextAlignment.Right;
                heroTime.Children.Add(heroLabel);
                var heroClock = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
                var countdown = ModernControls.Brush("#FFB386");
                // Kept in a field so UpdateReplicaReadyClock can change the seconds without a
                // rebuild; the text stays empty until that call at the end of this method.
                readyClock = DesktopText("", 36, countdown, true);
                heroClock.Children.Add(readyClock);
                var heroSecond = DesktopText(L.T("秒"), 15, countdown);
                heroSecond.Margin = new Thickness(4, 0, 0, 3);
                heroSecond.VerticalAlignment = VerticalAlignment.Bottom;
                heroClock.Children.Add(heroSecond);
                heroTime.Children.Add(heroClock);
                // Docked children must be added before the last child, because a DockPanel lets
                // its last child (mapText here) fill the remaining space.
                DockPanel.SetDock(heroTime, Dock.Right);
                heroText.Children.Add(heroTime);
                var icon = new Image {
                    Source = DesktopAsset(map + "Icon", 80), Width = 40, Height = 40,
                    Stretch = Stretch.UniformToFill, Margin = new Thickness(0, 0, 12, 0)
                };
                DockPanel.SetDock(icon, Dock.Left);
                heroText.Children.Add(icon);
                var mapText = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                mapText.Children.Add(DesktopText(map == "Wtf" ? "WTF" : "SelreRa", 13, ElectronDesktopTheme.Muted));
                mapText.Children.Add(DesktopText(L.T(room.Mode == "RANK" ? "积分房" : "娱乐房") + " #" + room.Number, 22, ElectronDesktopTheme.Ink, true));
                heroText.Children.Add(mapText);
                hero.Children.Add(heroText);
                detail.Children.Add(hero);
                var roster = new StackPanel { Margin = new Thickness(0, 16, 0, 0) };
                var rosterHeader = new DockPanel { MinHeight = 24, Margin = new Thickness(0, 0, 0, 6) };
                // Filled with the accepted/total count at the end of every call, not at build
                // time.
                replicaReadyCount = DesktopText("", 13, ElectronDesktopTheme.Muted);
                DockPanel.SetDock(replicaReadyCount, Dock.Right);
                rosterHeader.Children.Add(replicaReadyCount);
                rosterHeader.Children.Add(DesktopText(L.T("参与玩家"), 14, ElectronDesktopTheme.Ink, true));
                roster.Children.Add(rosterHeader);
                var players = new UniformGrid { Columns = count == 1 ? 1 : 5 };
                // Stored so the reconciliation loop can add, move and remove tiles in this grid on
                // later calls without a rebuild.
                replicaReadyPlayers = players;
                var rosterScroll = new ScrollViewer {
                    Content = players, Height = count == 1 ? 76 : count <= 5 ? 104 : 214,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
                };
                roster.Children.Add(rosterScroll);
                detail.Children.Add(roster);
                var footer = new Grid {
                    MinHeight = 42, Background = Brushes.Transparent, Tag = "desktop-dialog-actions"
                };
                replicaReadyActions = new Grid {
                    Height = 42, HorizontalAlignment = HorizontalAlignment.Right
                };
                // The first star column takes the spare width; decline goes in column 1 and accept
                // in column 2, so accept ends up rightmost.
                replicaReadyActions.ColumnDefinitions.Add(new ColumnDefinition());
                replicaReadyActions.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                replicaReadyActions.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                // The round id is captured at build time, so both buttons answer the round this
                // dialog was built for even if the session later moves on.
                string round = room.ReadyCheckId;
                Func<bool, Task> respond = ready => RespondReady(round, ready);
                var accept = ReplicaDialogButton(FixedLobbyCopy.T("TEXT_HTTP_MATCH_058"), () => respond(true), "ready-accept", true);
                accept.Width = 162;
                accept.Height = 42;
                accept.FontSize = 15;
                accept.Margin = new Thickness(0);
                accept.HorizontalAlignment = HorizontalAlignment.Center;
                var decline = ReplicaDialogButton(FixedLobbyCopy.T("TEXT_HTTP_MATCH_059"), () => respond(false), "ready-decline", true);
                decline.Width = 94;
                decline.Height = 42;
                decline.Margin = new Thickness(0);
                decline.HorizontalAlignment = HorizontalAlignment.Right;
                decline.VerticalAlignment = VerticalAlignment.Center;
                // Accept is added first, so readyButtons[0] is always accept; the deferred focus
                // and the busy label in UpdateReplicaReadyClock rely on that index.
                readyButtons.Add(accept);
                readyButtons.Add(decline);
                Grid.SetColumn(decline, 1);
                Grid.SetColumn(accept, 2);
                // Replaces the zero margin set earlier, leaving a 10 px gap between decline and
                // accept.
                accept.Margin = new Thickness(10, 0, 0, 0);
                replicaReadyActions.Children.Add(accept);
                replicaReadyActions.Children.Add(decline);
                footer.Children.Add(replicaReadyActions);
                var accepted = new StackPanel { Orientation = Orientation.Horizontal };
                accepted.Children.Add(LauncherGlyphs.Create("check", 14, ModernControls.Brush("#81DCB2")));
                var acceptedText = DesktopText(FixedLobbyCopy.T("TEXT_HTTP_MATCH_057"), 13, ElectronDesktopTheme.Ink);
                acceptedText.TextTrimming = TextTrimming.None;
                acceptedText.Margin = new Thickness(8, 0, 0, 0);
                acceptedText.VerticalAlignment = VerticalAlignment.Center;
                accepted.Children.Add(acceptedText);
                // Shares the footer cell with the action grid; UpdateReplicaReadyClock shows
                // exactly one of the two, depending on whether the local player has accepted.
                replicaReadyAccepted = new Border {
                    Child = accepted, MinHeight = 42, Padding = new Thickness(12, 0, 12, 0), CornerRadius = new CornerRadius(6),
                    Background = ElectronDesktopTheme.Raised, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center
                };
                footer.Children.Add(replicaReadyAccepted);
                detail.Children.Add(footer);
                accept.Padding = decline.Padding = new Thickness(0);
                matchLayer.Child = ReplicaDialogFrame(
                    FixedLobbyCopy.T("TEXT_HTTP_MATCH_060"), "Swords", detail,
                    count == 1 ? 600 : count <= 5 ? 656 : 716, true);
                matchLayer.Visibility = Visibility.Visible;
                // Focus is deferred to Input priority so it runs after the new tree is in place.
                // It is skipped if the control has stopped, a modal such as the kick dialog is
                // open, or the layer is hidden.
                Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() => {
                    if (!stopped && modal.Visibility != Visibility.Visible && matchLayer.IsVisible && readyButtons.Count > 0) {
                        readyButtons[0].Focus();
                    }
                }));
            }
            // Removes tiles for ids that are no longer in the roster; ToArray snapshots the keys
            // because the dictionary is modified inside the loop.
            foreach (string id in replicaReadyPortraits.Keys.Where(id => members.All(member => member.Id != id)).ToArray()) {
                replicaReadyPlayers.Children.Remove(replicaReadyPortraits[id].Tile);
                replicaReadyPortraits.Remove(id);
            }
            // Each id keeps its tile across calls and is moved only when its index differs, so the
            // grid order matches members without recreating tiles.
            for (int index = 0; index < members.Length; index++) {
                var member = members[index];
                ReadyPortrait item;
                if (!replicaReadyPortraits.TryGetValue(member.Id, out item)) {
                    // Uses the same single-player test as count at build time, so new tiles match
                    // the grid's one-column or five-column layout.
                    item = CreateReplicaReadyPortrait(member, Math.Max(room.ReadyTotal, members.Length) == 1);
                    replicaReadyPortraits.Add(member.Id, item);
                }
                if (replicaReadyPlayers.Children.IndexOf(item.Tile) != index) {
                    replicaReadyPlayers.Children.Remove(item.Tile);
                    replicaReadyPlayers.Children.Insert(index, item.Tile);
                }
                // Set before Apply so the portrait is redrawn with the member's current answer
                // state.
                item.Unknown = !member.Ready && !member.ReadyPending;
                item.Apply();
                // Three states: accepted, pending and no answer. MarkState caches the last one, so
                // the brush and the parsed geometry change only when the state changes.
                string state = member.Ready ? "check" : member.ReadyPending ? "clock" : "unavailable";
                if (item.MarkState != state) {
                    Brush brush = ModernControls.Brush(member.Ready ? "#81DCB2"
                        : member.ReadyPending ? "#FFB386" : "#AEB0BA");
                    item.MarkState = state;
                    item.Mark.BorderBrush = brush;
                    item.MarkIcon.Stroke = brush;
                    // The "unavailable" state uses a plain horizontal dash path; the other two
                    // take their geometry from LauncherGlyphs.
                    item.MarkIcon.Data = Geometry.Parse(state == "unavailable" ? "M4,12 H20" : LauncherGlyphs.GeometryFor(state));
                }
                item.Frame.BorderBrush = member.Ready ? FmRoomStyle.ReadyAccepted
                    : member.ReadyPending ? FmRoomStyle.ReadyWaiting : FmRoomStyle.ReadyUnavailable;
                item.Frame.ToolTip = FixedLobbyCopy.T(member.Ready ? "TEXT_LOBBY_READY_ACCEPTED"
                    : member.ReadyPending ? "TEXT_LOBBY_READY_WAITING" : "TEXT_LOBBY_READY_UNAVAILABLE");
                // Joins only the non-empty parts. The local player rated 1500 gets the localized
                // self label, " · " and 1500; another player without a rating gets an empty line.
                item.Rating.Text = string.Join(" · ", new[] {
                    member.IsSelf ? L.T("我") : "", member.Rating.HasValue ? member.Rating.Value.ToString() : ""
                }.Where(text => !string.IsNullOrEmpty(text)));
            }
            replicaReadyCount.Text = FixedLobbyCopy.F("TEXT_HTTP_MATCH_054",
                room.ReadyAccepted, room.ReadyTotal);
            // The clock and buttons are refreshed on every call, including calls that reuse the
            // existing dialog, before the ready-check sound notification.
            UpdateReplicaReadyClock();
            PlayReadyCheckSound();
        }

        /// <summary>
        /// In single mode, a 72 px avatar column sits beside the text column; otherwise the text is
        /// pushed 52 px down under the top-aligned 48 px avatar.
        /// </summary>
        private ReadyPortrait CreateReplicaReadyPortrait(FixedRoomMember member, bool single)
        {
            // The local player's tile gets a faint translucent tint; other tiles are transparent.
            var tile = new Grid {
                MinHeight = single ? 68 : 90, Margin = new Thickness(3),
                Background = member.IsSelf ? ModernControls.Brush("#0ADFBF80") : Brushes.Transparent
            };
            if (single) {
                tile.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(72) });
                tile.ColumnDefinitions.Add(new ColumnDefinition());
            }
            var portraitContent = new Grid { Width = 48, Height = 48 };
            // The fallback shows the first text element of the name, or of the id when the name is
            // blank, or "?" when both are empty. GetNextTextElement keeps surrogate pairs and
            // combining marks together.
            string name = string.IsNullOrWhiteSpace(member.Name) ? member.Id : member.Name;
            var fallback = DesktopText(string.IsNullOrEmpty(name) ? "?" : StringInfo.GetNextTextElement(name),
                15, ElectronDesktopTheme.Muted);
            fallback.VerticalAlignment = VerticalAlignment.Center;
            fallback.HorizontalAlignment = HorizontalAlignment.Center;
            portraitContent.Children.Add(fallback);
            // Added after the fallback text, so a loaded image covers the initial letter in the
            // same 48 px cell.
            var portrait = new Image { Width = 48, Height = 48, Stretch = Stretch.Uniform };
            portraitContent.Children.Add(portrait);
            var mask = new Border { Child = portraitContent, Width = 48, Height = 48, CornerRadius = new CornerRadius(7), Background = ModernControls.Brush("#2B2D34") };
            var avatar = new Grid { Width = 48, Height = 48, VerticalAlignment = single ? VerticalAlignment.Center : VerticalAlignment.Top };
            avatar.Children.Add(mask);
            // The mark starts as the muted dash; ShowReplicaReady recolors it and swaps its
            // geometry once the member's state is known.
            var markIcon = ReplicaPath("M4,12 H20", 11, 11, ElectronDesktopTheme.Muted);
            // The negative right and bottom margins let the round status badge overhang the
            // avatar's lower-right corner.
            var mark = new Border {
                Width = 20, Height = 20, CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1),
                Child = markIcon, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, -4, -2), Background = ModernControls.Brush("#222328")
            };
            avatar.Children.Add(mark);
            tile.Children.Add(avatar);
            var label = DesktopText(member.Name, 13, ElectronDesktopTheme.Ink, true);
            var rosterText = new StackPanel {
                VerticalAlignment = single ? VerticalAlignment.Center : VerticalAlignment.Top,
                Margin = new Thickness(0, single ? 0 : 52, 0, 0)
            };
            if (single) {
                Grid.SetColumn(rosterText, 1);
            }
            label.TextAlignment = single ? TextAlignment.Left : TextAlignment.Center;
            label.Margin = new Thickness(0, 2, 0, 0);
            label.TextWrapping = TextWrapping.Wrap;
            label.TextTrimming = TextTrimming.None;
            label.LineHeight = 15;
            // With LineHeight 15, a MaxHeight of 30 limits the name to two wrapped lines.
            label.MaxHeight = 30;
            label.ToolTip = member.Name;
            BindName(label, member.Id, "");
            rosterText.Children.Add(label);
            var rating = DesktopText("", 11, ElectronDesktopTheme.Muted);
            rating.TextAlignment = single ? TextAlignment.Left : TextAlignment.Center;
            rating.Height = 16;
            rosterText.Children.Add(rating);
            tile.Children.Add(rosterText);
            var item = new ReadyPortrait { Frame = mask, Mark = mark, MarkIcon = markIcon, Rating = rating, Avatar = portrait, Tile = tile };
            // The callback may run after this method returns. It records the source, clears
            // Unavailable and re-applies the portrait through the same item that ShowReplicaReady
            // updates.
            BindAvatar(portrait, member.Id, source => { item.Color = source; item.Unavailable = null; item.Apply(); });
            return item;
        }

        /// <summary>
        /// Returns immediately when no ready dialog has been built, because readyClock is null
        /// before ShowReplicaReady runs and after ClearReplicaReady.
        /// </summary>
        private void UpdateReplicaReadyClock()
        {
            if (readyClock == null) {
                return;
            }
            // Negative seconds show an em dash instead of a number.
            readyClock.Text = session.ReadySeconds < 0 ? "—" : session.ReadySeconds.ToString();
            var room = session.Room;
            // Reads session.Room rather than a passed-in room, so acceptance reflects the latest
            // session state whenever the clock ticks.
            bool accepted = room != null && room.ReadyPlayers.Any(member => member.IsSelf && member.Ready);
            if (readyButtons.Count > 0) {
                // While a response is being submitted and the player has not yet accepted, the
                // accept button shows the submitting text instead of its normal label.
                readyButtons[0].Content = !accepted && session.Busy ? L.T("正在提交…")
                    : FixedLobbyCopy.T("TEXT_HTTP_MATCH_058");
            }
            if (replicaReadyActions != null) {
                // Once the player has accepted, the buttons collapse and the accepted badge takes
                // their place.
                replicaReadyActions.Visibility = accepted ? Visibility.Collapsed : Visibility.Visible;
                replicaReadyAccepted.Visibility = accepted ? Visibility.Visible : Visibility.Collapsed;
            }
            foreach (var button in readyButtons) {
                button.IsEnabled = session.CanRespondReady && !connecting;
                // The busy highlight applies only while time remains. Otherwise ClearValue removes
                // the local values, so the button's style values apply again.
                if (!accepted && session.Busy && session.ReadySeconds > 0) {
                    button.Background = ElectronDesktopTheme.Raised;
                    button.BorderBrush = ElectronDesktopTheme.Focus;
                    button.Foreground = ElectronDesktopTheme.Ink;
                } else {
                    button.ClearValue(Control.BackgroundProperty);
                    button.ClearValue(Control.BorderBrushProperty);
                    button.ClearValue(Control.ForegroundProperty);
                }
            }
        }

        /// <summary>
        /// Drops every cached reference so the next ShowReplicaReady builds from scratch. The layer
        /// is hidden only if it still holds the ready dialog, which leaves an overlay that
        /// ReplicaConnectingFrame tagged with its own kind untouched.
        /// </summary>
        private void ClearReplicaReady()
        {
            readyClock = null;
            readyButtons.Clear();
            replicaReadyKey = null;
            replicaReadyPortraits.Clear();
            replicaReadyPlayers = null;
            replicaReadyActions = null;
            replicaReadyAccepted = null;
            replicaReadyCount = null;
            if (object.Equals(matchLayer.Tag, "replica-ready")) {
                matchLayer.Visibility = Visibility.Collapsed;
                matchLayer.Tag = null;
            }
        }

        private void ShowReplicaKick(FixedLobbyRoom room, FixedRoomMember member)
        {
            CaptureDesktopModalFocus();
            string id = room.Summary.Id;
            string player = member.Id;
            // True only while the same room is current and the session says self is owner. It is
            // checked on opening, before the kick, inside KickScope.ConfirmAsync and on every refresh.
            Func<bool> context = () => session.Room != null && session.Room.Summary.Id == id
                && session.Owner;
            // Without ownership of this room or edit rights, no modal is shown.
            if (!context() || !session.Editable) {
                return;
            }
            var detail = new DockPanel { Height = 76 };
            var avatar = new Image { Width = 56, Height = 56, Stretch = Stretch.UniformToFill };
            var frame = Portrait(avatar);
            frame.Margin = new Thickness(0, 10, 18, 10);
            detail.Children.Add(frame);
            BindAvatar(avatar, player);
            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            var name = RoomText(member.Name, 20, FmRoomStyle.Ink);
            BindName(name, player, "");
            text.Children.Add(name);
            text.Children.Add(RoomText(FixedLobbyCopy.F("TEXT_LOBBY_FRIEND_ID", player), 16, FmRoomStyle.Secondary));
            detail.Children.Add(text);
            // Cancel closes the modal and completes with false without contacting the session.
            var cancel = ReplicaDialogButton(FixedLobbyCopy.T("TEXT_HTTP_MATCH_093"), () => {
                CloseDesktopModal();
                return Task.FromResult(false);
            }, "neutral");
            // Rechecks the context before the kick; KickScope.ConfirmAsync checks it again, closes
            // the modal and sends the kick.
            var confirm = ReplicaDialogButton(FixedLobbyCopy.T("TEXT_LOBBY_REMOVE_PLAYER"), async () => {
                if (!context()) {
                    return;
                }
                await new KickScope { id = id, player = player, context = context, owner = this }.ConfirmAsync();
            }, "danger", session.Editable);
            var content = new StackPanel();
            content.Children.Add(detail);
            content.Children.Add(ReplicaDialogActions(cancel, confirm));
            modal.Child = ReplicaDialogFrame(FixedLobbyCopy.T("TEXT_HTTP_KICK_CONFIRM"), "Alert", content, 640, false, true);
            modal.Tag = "replica-confirm";
            // The modal context combines the room id with the room version seen when the dialog
            // opened.
            modalContext = id + "|" + room.Version;
            modalValid = context;
            // Run by UpdateReplicaDialogActions. It closes the modal once the context fails;
            // otherwise it recomputes enabled state, cursor and styling. Confirm stays red but is
            // dimmed to 0.58 and loses its red border when editing is not allowed.
            replicaDialogRefresh = () => {
                if (!context()) {
                    CloseDesktopModal();
                    return;
                }
                bool editable = session.Editable;
                cancel.IsEnabled = !connecting && !session.Busy;
                confirm.IsEnabled = editable && !connecting && !session.Busy;
                confirm.Background = ElectronDesktopTheme.Dire;
                confirm.BorderBrush = editable ? ElectronDesktopTheme.DireBorder : ElectronDesktopTheme.Frame;
                confirm.Foreground = ElectronDesktopTheme.Ink;
                confirm.Opacity = editable ? 1 : 0.58;
                confirm.Cursor = editable && !connecting && !session.Busy ? System.Windows.Input.Cursors.Hand : System.Windows.Input.Cursors.Arrow;
            };
            overlayKind = null;
            modal.Visibility = Visibility.Visible;
            // Initial focus goes to cancel, not to the remove button.
            cancel.Focus();
        }

        /// <summary>
        /// Refreshes only while a private or confirm dialog is visible; in any other state the
        /// delegate is dropped so an old closure never runs for a later dialog.
        /// </summary>
        private void UpdateReplicaDialogActions()
        {
            if (modal.Visibility == Visibility.Visible && (object.Equals(modal.Tag, "replica-private") || object.Equals(modal.Tag, "replica-confirm"))) {
                if (replicaDialogRefresh != null) {
                    replicaDialogRefresh();
                }
            } else {
                replicaDialogRefresh = null;
            }
        }

        /// <summary>
        /// Sets overlayKind and matchLayer.Tag to the kind, so ClearReplicaReady and the deferred
        /// focus can tell this overlay from the ready dialog. It returns the body so the caller can
        /// add more content.
        /// </summary>
        private StackPanel ReplicaConnectingFrame(string kind)
        {
            overlayKind = kind;
            matchLayer.Tag = kind;
            matchLayer.Background = ElectronDesktopTheme.DialogScrim;
            var content = new StackPanel();
            overlayDetail = DesktopOverlay.Body("");
            content.Children.Add(overlayDetail);
            overlayError = DesktopOverlay.Body("");
            overlayError.Foreground = ElectronDesktopTheme.Dire;
            // Starts collapsed; UpdateReplicaOverlayError shows it only when there is error text,
            // which scrolls beyond 128 px.
            overlayErrorFrame = new Border {
                Child = new ScrollViewer { Content = overlayError, MaxHeight = 128,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled },
                Padding = new Thickness(12), Margin = new Thickness(0, 16, 0, 0),
                Background = ElectronDesktopTheme.Room, CornerRadius = new CornerRadius(8), Visibility = Visibility.Collapsed
            };
            content.Children.Add(overlayErrorFrame);
            // "wait" uses the Return icon and every other kind uses Alert; the title is empty
            // here, and the heading is kept in overlayTitle.
            var frame = ReplicaDialogFrame("", kind == "wait" ? "Return" : "Alert", content, 720);
            overlayTitle = DesktopOverlay.Heading(frame);
            matchLayer.Child = frame;
            // A "sync" overlay raised while the control is not visible stays collapsed instead of
            // showing.
            bool hiddenSwitch = kind == "sync" && !IsVisible;
            matchLayer.Visibility = hiddenSwitch ? Visibility.Collapsed : Visibility.Visible;
            ArrangeReplicaDialogs();
            // Focus moves to criticalLayer only if the layer still shows this same kind by the
            // time the deferred call runs.
            Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() => {
                if (!stopped && matchLayer.IsVisible && object.Equals(matchLayer.Tag, kind)) {
                    criticalLayer.Focus();
                }
            }));
            return content;
        }

        /// <summary>
        /// Completes with false, without acting, while connecting, after the entry is closed or
        /// when the session disallows abandoning.
        /// </summary>
        private Task AbandonCurrentMatch()
        {
            if (connecting || EntryClosed || !session.CanAbandonMatch) {
                return Task.FromResult(false);
            }
            // Captures the match id from the current snapshot, so the abandon targets the match
            // that was current when it was requested.
            string expected = session.Snapshot.Remote.MatchId;
            return Act(() => session.AbandonAsync(expected), true);
        }

        /// <summary>
        /// Null or empty messages are ignored; otherwise the message becomes both the stored server
        /// error and a pending error toast before notifications are presented.
        /// </summary>
        private void ReportReplicaError(string message)
        {
            if (string.IsNullOrEmpty(message)) {
                return;
            }
            serverErrorText = message;
            pendingToastText = message;
            pendingToastError = true;
            PresentReplicaNotifications();
        }

        /// <summary>
        /// Does nothing before ReplicaConnectingFrame has built the error box; null counts as
        /// empty, and empty text collapses the frame.
        /// </summary>
        private void UpdateReplicaOverlayError(string message)
        {
            if (overlayError == null) {
                return;
            }
            overlayError.Text = message ?? "";
            overlayErrorFrame.Visibility = string.IsNullOrEmpty(overlayError.Text) ? Visibility.Collapsed : Visibility.Visible;
        }

        internal string Map { get { return session.Map; } }

        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, Uncertain counts only when PartyInboxOnly is
        /// false; connecting, Busy or pending commerce work each count on their own.
        /// </summary>
        internal bool SwitchInProgress {
            get {
                return connecting || session.Busy || !PartyInboxOnly && session.Uncertain
                    || commerce != null && commerce.HasCommerceWork;
            }
        }

        /// <summary>
        /// Accounts match only when id, session key and client path (as compared by
        /// InstallationPath.Same) all agree.
        /// </summary>
        internal bool MatchesAccount(LauncherSteamAccount other)
        {
            return session.Account.AccountId == other.AccountId
                && session.Account.SessionKey == other.SessionKey
                && InstallationPath.Same(session.Account.ClientPath, other.ClientPath);
        }

        /// <summary>
        /// commerceReturn is replaced on every call, while the page is created once. Its close
        /// callback reads the field when invoked, so it always uses the latest onClose.
        /// </summary>
        internal NativeCommerceSurface GetCommercePage(Action onClose)
        {
            commerceReturn = onClose;
            if (commerce == null) {
                commerce = new NativeCommerceSurface(session, () => commerceReturn());
                // The visibility handler and the receipt layer are attached only when the page is
                // first created, so repeated calls do not add duplicate handlers.
                commerce.DialogVisibilityChanged += (sender, e) => UpdatePartyInviteNotice();
                commerce.AttachReceiptLayer(criticalLayer);
            }
            return commerce;
        }

        internal bool CanDisconnectFromAccount {
            // Disconnecting is allowed only when the control is open, nothing is switching, no
            // match is unfinished and the session is in no room.
            get { return !IsClosed && !SwitchInProgress && !session.HasUnfinishedMatch && session.Room == null; }
        }

        /// <summary>
        /// False after the control has stopped, even if a mailbox scope still exists.
        /// </summary>
        internal bool HasPlatformMailbox { get { return !stopped && session.MailboxScope != null; } }
    }
}

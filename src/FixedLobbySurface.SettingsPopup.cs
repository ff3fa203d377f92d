/*
 * Opens a member's profile and copies a friend ID, and shows a feedback message either way. It
 * also runs the room-settings popup, which gathers pending edits in a changes dictionary and sends
 * them as one settings command, plus the mode menu and the card menus, where each item saves a
 * single field. The editor calls its helpers through the delegate fields valid, row, update,
 * record and refreshServers. Every save or menu click reads the session room again and checks that
 * it is still the same room and still editable before it sends anything, because the room can
 * change while a popup or menu is open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace SelreRa {
    public sealed partial class FixedLobbySurface : UserControl, IDisposable {
        private sealed partial class MemberProfileCommand {
            public async Task OpenProfile() {
                // Any exception is logged by its type name only and shown as a visible feedback
                // message, so a failure never leaves this method.
                try { await lobby.OpenProfile(member.Id); }
                catch (Exception exc) {
                    Log.Info("lobby", "public_profile_unavailable", exc.GetType().Name);
                    feedback.Text = L.T("无法打开 Steam 资料。");
                    feedback.Visibility = Visibility.Visible;
                }
            }
            internal sealed partial class FriendIdCopy {
                /// <summary>
                /// Only ExternalException is caught. Other exceptions still propagate. The
                /// completed task lets this method serve as an async handler.
                /// </summary>
                public Task CopyFriendId() {
                    try { profile.lobby.CopyToClipboard(value); profile.feedback.Text = L.T("已复制到剪贴板"); }
                    catch (System.Runtime.InteropServices.ExternalException) {
                        // When the copy fails, focusing the field and selecting its text lets the
                        // user copy the ID by hand.
                        field.Focus(); field.SelectAll();
                        profile.feedback.Text = L.T("复制失败，请手动复制账号 ID。");
                    }
                    profile.feedback.Visibility = Visibility.Visible;
                    return Task.FromResult(false);
                }
            }
        }
        /// <summary>
        /// Holds the state of one open settings popup. changes keeps only the keys whose new value
        /// differs from the room, and baseline is the room's settings identity captured when the
        /// popup was built.
        /// </summary>
        private sealed class RoomSettingsEditor {
            public Popup popup;
            public StackPanel body;
            public string baseline;
            public Func<bool> valid;
            public Action<string, FrameworkElement> row;
            public Dictionary<string, object> changes;
            public Button save;
            public Action update;
            public string regionId;
            public string serverId;
            public Border serverHost;
            public Action<string, string, string> record;
            public Action refreshServers;
            public RoutedEventHandler detached;
            public FixedLobbySurface owner;
            public FixedLobbyRoom room;
            public Button anchor;
            /// <summary>
            /// The popup is right-aligned to the anchor and kept at least 16 px inside the window.
            /// For example, with a 100-wide target, a 300-wide popup, the anchor at X=50 and a
            /// 1000-wide window, x starts at -200, the lower bound is -34 and the upper bound is
            /// 634, so x becomes -34. The first placement is 8 px below the anchor and the fallback
            /// is 8 px above it.
            /// </summary>
            public CustomPopupPlacement[] Place(Size popupSize, Size targetSize, Point offset) {
                double x = targetSize.Width - popupSize.Width; var w = Window.GetWindow(anchor);
                if (w != null) {
                    double current = anchor.TranslatePoint(new Point(), w).X;
                    x = Math.Max(16 - current, Math.Min(x, w.ActualWidth - 16 - popupSize.Width - current));
                }
                return new[] { new CustomPopupPlacement(new Point(x, targetSize.Height + 8), PopupPrimaryAxis.Vertical),
                    new CustomPopupPlacement(new Point(x, -popupSize.Height - 8), PopupPrimaryAxis.Vertical) };
            }
            public Task Close() {
                popup.IsOpen = false;
                return Task.FromResult(false);
            }
            /// <summary>
            /// Saving is allowed only while the surface is neither stopped nor connecting, the
            /// session still holds this room, the user owns it, the room is editable, and its
            /// settings identity still equals baseline. Any outside edit to the room disables Save.
            /// </summary>
            public bool IsValid() => !owner.stopped && !owner.connecting && owner.session.Room != null && owner.session.Room.Summary.Id == room.Summary.Id && owner.session.Owner && owner.session.Editable && FixedLobbySurface.RoomSettingsIdentity(owner.session.Room) == baseline;
            /// <summary>
            /// The caption and the editor share the row in a 2:3 width ratio. The caption repeats
            /// its label as a tooltip.
            /// </summary>
            public void AddRow(string label, FrameworkElement editor) {
                var rowGrid = new Grid { MinHeight = 38, Margin = new Thickness(0,2,0,2) };
                rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
                rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });
                var caption = FixedLobbySurface.RoomCaption(label, 13, ElectronDesktopTheme.Muted, false);
                caption.ToolTip = label;
                rowGrid.Children.Add(caption);
                Grid.SetColumn(editor, 1); rowGrid.Children.Add(editor);
                body.Children.Add(rowGrid);
            }
            /// <summary>
            /// Save is enabled only when the state is valid and at least one change is pending.
            /// </summary>
            public void UpdateSave() { if (save != null) save.IsEnabled = valid() && changes.Count > 0; }
            public void Select(string label, string key, string selected, IEnumerable<KeyValuePair<string, string>> values) {
                row(label, owner.DesktopSelect(label, values, selected, value => {
                    // Picking the original value again removes the key. For example, if selected
                    // is "A", choosing "B" stores "B" and choosing "A" afterwards drops the entry,
                    // which can disable Save.
                    if (value == selected) changes.Remove(key); else changes[key] = value;
                    update();
                    return Task.FromResult(false);
                }, null));
            }
            /// <summary>
            /// Non-selectable regions are hidden, except the current one, so the select can still
            /// show it.
            /// </summary>
            public bool RegionVisible(MatcherRegion r) => r.Selectable || r.Id == regionId;
            public bool IsSelectedRegion(KeyValuePair<string, string> o) => o.Key == regionId;
            public void Record(string key, string value, string original) {
                // A null original counts as an empty string, so clearing a field that was null is
                // not recorded as a change.
                if (value == (original ?? "")) { changes.Remove(key); return; }
                changes[key] = value;
            }
            public void RefreshServers() {
                var servers = owner.session.Servers.Where(ServerVisible).Select(ServerOption).ToList();
                // While the room's own region is selected, the room's server is added with its id
                // as its label if the session list lacks it, so the current value can still be
                // displayed.
                if (regionId == (room.RegionId ?? "") && !string.IsNullOrEmpty(room.ServerId) && !servers.Any(IsRoomServer)) servers.Add(FixedLobbySurface.RoomOption(room.ServerId, room.ServerId));
                // The empty-id automatic option always comes first.
                servers.Insert(0, FixedLobbySurface.RoomOption("", FixedLobbyCopy.T("TEXT_HTTP_SERVER_AUTO")));
                serverHost.Child = owner.DesktopSelect(L.T("对局服务器"), servers, serverId, ChangeServer, null);
            }
            public Task ChangeRegion(string value) {
                if (value == regionId) return Task.FromResult(false);
                regionId = value; record("regionId", value, room.RegionId);
                // Changing the region resets the server to automatic, because the server list is
                // filtered by region.
                if (owner.session.ServersSupported) { serverId = ""; record("serverId", "", room.ServerId); refreshServers(); }
                update();
                return Task.FromResult(false);
            }
            public Task Cancel() {
                popup.IsOpen = false;
                return Task.FromResult(false);
            }
            public async Task Save() {
                if (!valid() || changes.Count == 0) return;
                var target = owner.session.Room;
                // The copy keeps expectedVersion out of changes. The payload carries the room
                // version that the edit was based on.
                var payload = new Dictionary<string, object>(changes);
                payload.Add("expectedVersion", target.Version);
                bool regionChanged = payload.ContainsKey("regionId");
                bool serverChanged = payload.ContainsKey("serverId");
                // The pending values are checked against the current room and session again. The
                // checks reject ranked mode when ranked play is unavailable, shuffle while
                // PartyShuffle is on, a map that is no longer offered, and a non-selectable region
                // (an empty region passes). They also reject a server change when servers are
                // unsupported, and a chosen server that is missing, in another region or offline.
                if ((payload.ContainsKey("mode") && (string)payload["mode"] == "RANK" && !target.RankedAvailable)
                    || (payload.ContainsKey("shuffle") && target.PartyShuffle)
                    || (payload.ContainsKey("mapChoiceId") && !target.MapChoices.Any(map => map.Id == (string)payload["mapChoiceId"]))
                    || (regionChanged && regionId.Length > 0 && !owner.session.Regions.Any(r => r.Id == regionId && r.Selectable))
                    || (serverChanged && !owner.session.ServersSupported)
                    || ((serverChanged || regionChanged) && serverId.Length > 0 && owner.session.ServersSupported && !owner.session.Servers.Any(n => n.Id == serverId && n.RegionId == regionId && n.Status != "OFFLINE"))) {
                    // On rejection the popup stays open with the notice and nothing is sent.
                    owner.notice.Text = L.T("房间状态已变化，请刷新后重试。");
                    return;
                }
                // The popup closes before the command is awaited.
                popup.IsOpen = false;
                await owner.Act(() => owner.session.CommandAsync(target, "settings", payload), true, false);
            }
            public void OnKeyDown(object sender, KeyEventArgs e) {
                if (e.Key == Key.Escape) { e.Handled = true; popup.IsOpen = false; }
            }
            public void OnAnchorUnloaded(object sender, RoutedEventArgs e) { popup.IsOpen = false; }
            /// <summary>
            /// Unhooks the unload handler and clears the owner's popup reference only if it still
            /// points to this popup, so a newer popup is not affected. Focus then returns to the
            /// anchor if it can take focus.
            /// </summary>
            public void OnClosed(object sender, EventArgs e) {
                anchor.Unloaded -= detached;
                if (owner.desktopRoomSettingsPopup == popup) owner.desktopRoomSettingsPopup = null;
                if (anchor.IsVisible && anchor.IsEnabled) anchor.Focus();
            }
            /// <summary>
            /// Only servers in the selected region are listed. Offline servers are hidden, except
            /// the room's current one.
            /// </summary>
            public bool ServerVisible(MatcherServer n) => n.RegionId == regionId && (n.Status != "OFFLINE" || n.Id == room.ServerId);
            /// <summary>
            /// Each option is labelled with the server name and owner.ServerPing, separated by a
            /// dot.
            /// </summary>
            private KeyValuePair<string, string> ServerOption(MatcherServer n) => FixedLobbySurface.RoomOption(n.Id, n.Name + " · " + owner.ServerPing(n));
            public bool IsRoomServer(KeyValuePair<string, string> o) => o.Key == room.ServerId;
            public Task ChangeServer(string value) {
                serverId = value;
                record("serverId", value, room.ServerId);
                update();
                return Task.FromResult(false);
            }
        }
        private sealed class ModeCard {
            public TextBlock caption;
            public Button mode;
            public FixedLobbySurface owner;
            /// <summary>
            /// current returns the room at call time, so the tooltip and editability reflect the
            /// latest state.
            /// </summary>
            public Func<FixedLobbyRoom> current;
            public void RefreshRuleText() { caption.ToolTip = FixedLobbySurface.ReplicaModeTips(current(), true); }
            public Task OpenMenu() {
                var room = current();
                if (!owner.CanChangeDesktopRule(room)) return Task.FromResult(false);
                var menu = owner.OpenCardMenu(mode, PlacementMode.Bottom);
                foreach (var option in FixedLobbySurface.DesktopRoomModes(room)) {
                    var value = option.Key;
                    // The active mode is shown checked and disabled, so it cannot be picked again.
                    var item = new MenuItem { Header = option.Value, IsCheckable = true, IsChecked = room.Mode == value, IsEnabled = room.Mode != value };
                    // The tooltip is built from a temporary room carrying the candidate mode and
                    // the real shuffle flags.
                    item.ToolTip = FixedLobbySurface.ReplicaModeTips(new FixedLobbyRoom { Mode = value, Shuffle = room.Shuffle, PartyShuffle = room.PartyShuffle }, false);
                    // The click re-reads the session room. It sends only FUN, or RANK when ranked
                    // play is available, and only if the mode actually changes in the same
                    // editable room.
                    item.Click += async (___, ____) => { var latest = owner.session.Room; if (latest != null && latest.Summary.Id == room.Summary.Id && owner.CanChangeDesktopRule(latest) && latest.Mode != value && (value == "FUN" || (value == "RANK" && latest.RankedAvailable))) await owner.Settings(latest, "mode", value); };
                    menu.Items.Add(item);
                }
                menu.IsOpen = true;
                return Task.FromResult(false);
            }
            public void RefreshEditability() { mode.IsEnabled = owner.CanEditDesktopRoom(current()); }
        }
        private sealed class CardMenu {
            public ContextMenu menu;
            public string id;
            public FixedLobbySurface owner;
            public FixedLobbyRoom room;
            public Button anchor;
            public string key;
            public void ReplicaOption(string label, string value, bool enabled, Func<Task> action) {
                // The item is checked when its value matches the card's current value for key.
                var item = new MenuItem { Header = label, IsEnabled = enabled, IsCheckable = true, IsChecked = value == owner.CardSelectedValue(room, key) };
                // Disabled items ignore clicks, and the action runs only if the live room has the
                // same id and key is still editable.
                item.Click += async (_, __) => { if (!item.IsEnabled) return; var latest = owner.session.Room; if (latest != null && latest.Summary.Id == id && owner.CanEditCardField(latest, key)) await action(); };
                menu.Items.Add(item);
            }
            /// <summary>
            /// Clearing saves an empty string for the card's key.
            /// </summary>
            public Task ClearCardField() => owner.SaveCardField(id, key, "");
            /// <summary>
            /// Always writes the regionId field, whatever key the card edits.
            /// </summary>
            public Task ClearReplicaNode() => owner.SaveCardField(id, "regionId", "");
            public void ReplicaPassword(object sender, RoutedEventArgs e) {
                var latest = owner.session.Room;
                // The password dialog opens on the live room, not the room captured when the menu
                // was built.
                if (latest != null && latest.Summary.Id == id && owner.CanEditCardField(latest, key)) owner.OpenDesktopRoomPassword(latest, anchor);
            }
        }
        /// <summary>
        /// NodeChoice, RegionChoice and ValueChoice each capture one value so that a menu item's
        /// Save call writes it through the card.
        /// </summary>
        private sealed class NodeChoice {
            public CardMenu card;
            public string nodeId;
            public Task Save() => card.owner.SaveCardField(card.id, card.key, nodeId);
        }
        private sealed class RegionChoice {
            public CardMenu card;
            public string regionId;
            public Task Save() => card.owner.SaveCardField(card.id, "regionId", regionId);
        }
        private sealed class ValueChoice {
            public CardMenu card;
            public string value;
            public Task Save() => card.owner.SaveCardField(card.id, card.key, value);
        }
        /// <summary>
        /// Its predicates compare candidate maps, regions and servers against value. Send issues
        /// the payload as a settings command on the captured room.
        /// </summary>
        private sealed class SettingsChange {
            public FixedLobbyRoom room;
            public Dictionary<string, object> payload;
            public FixedLobbySurface owner;
            public string value;
            public bool IsMap(FixedMapChoice item) => item.Id == value;
            public bool IsRegion(MatcherRegion item) => item.Id == value && item.Selectable;
            public bool IsServer(MatcherServer item) => item.Id == value && item.Status != "OFFLINE";
            public Task Send() => owner.session.CommandAsync(room, "settings", payload);
        }
        private sealed class ServerRegion {
            public SettingsChange change;
            public MatcherServer node;
            /// <summary>
            /// Checks that the node's region is still selectable.
            /// </summary>
            public bool IsRegion(MatcherRegion item) => item.Id == node.RegionId && item.Selectable;
        }
    }
}

/*
 * Wires lobby room-card controls to asynchronous room commands and renders the card pieces they
 * act on. Buttons, combo boxes and option menus all route their work through RunDesktopAction,
 * which turns failures into a player notice and re-renders afterwards unless the surface is
 * stopped. ReplicaSetting checks a single setting change against the current session room before
 * sending it. ReplicaModeRow builds the mode
 * row with its rating-range label and tip popover, and passes a refresh delegate so the row can be
 * updated from later room states.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Media;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using WinForms = System.Windows.Forms;

namespace SelreRa
{
    public sealed partial class FixedLobbySurface : UserControl, IDisposable
    {
        private void ReplicaAction(Button button, Func<Task> action)
        {
            // Each wired button gets its own flag, so a second click is ignored while that
            // button's action is still awaiting; the finally clears it even if the action throws.
            bool running = false;
            button.Click += async delegate
            {
                if (!button.IsEnabled || running) return;
                running = true;
                try { await RunDesktopAction(action); } finally { running = false; }
            };
        }
        /// <summary>
        /// Lazy iterator: each enumeration reads session.Servers or session.Regions as they are at
        /// that moment. With nodes true it yields the automatic entry and then one entry per
        /// server, labelled with its ping; otherwise it yields regions, and non-selectable ones get
        /// an extra suffix text.
        /// </summary>
        private IEnumerable<KeyValuePair<string, string>> ReplicaServerOptions(bool nodes)
        {
            if (nodes)
            {
                yield return new KeyValuePair<string, string>("", FixedLobbyCopy.T("TEXT_HTTP_SERVER_AUTO"));
                foreach (MatcherServer node in session.Servers)
                    yield return new KeyValuePair<string, string>(node.Id, node.Name + " · " + ServerPing(node));
                yield break;
            }
            foreach (MatcherRegion region in session.Regions)
                yield return new KeyValuePair<string, string>(region.Id, region.Name + (region.Selectable ? "" : FixedLobbyCopy.T("TEXT_HTTP_MATCH_084")));
        }
        private void ReplicaSelect(ComboBox select, Func<string, Task> onSelected, Func<bool> canSubmit = null)
        {
            // Unlike ReplicaAction, this has no in-flight flag. It skips null selections, disabled
            // boxes and cases where canSubmit returns false.
            select.SelectionChanged += async delegate
            {
                string key = select.SelectedValue as string;
                if (key == null || !select.IsEnabled || (canSubmit != null && !canSubmit())) return;
                await RunDesktopAction(() => onSelected(key));
            };
        }
        private async Task RunDesktopAction(Func<Task> action)
        {
            // Once the surface is stopped, actions never run, and no notice or render follows.
            if (stopped) return;
            try
            {
                await action();
            }
            catch (OperationCanceledException)
            {
                // A cancellation shows a fixed localized notice and is neither reported nor
                // logged, unlike other exceptions.
                if (!stopped) notice.Text = L.T("操作已取消或账号已变化，请重新打开大厅。");
            }
            catch (Exception ex)
            {
                if (!stopped)
                {
                    notice.Text = ex.Message;
                    ReportReplicaError(notice.Text);
                    Log.Error("lobby", "action_failed", "Lobby action stopped.", ex);
                }
            }
            finally
            {
                // Render runs after success and after either failure, so the card shows the latest
                // state whatever happened.
                if (!stopped) Render();
            }
        }
        private System.Windows.Controls.Border ReplicaModeRow(FixedLobbyRoom room, bool owner)
        {
            Button info = ReplicaButton("", FmRoomIcon.Info, FixedLobbyCopy.F("TEXT_HTTP_MATCH_109", new object[] { FixedLobbySurface.Mode(room.Mode) }), null, 20);
            TextBlock bounds = new TextBlock { Foreground = Ink(MetroTheme.MutedText), FontSize = 18, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, HorizontalAlignment = HorizontalAlignment.Center };
            // The bottom margin here uses the same rule as the refresh delegate, so the row is
            // laid out correctly before the first refresh.
            DockPanel row = new DockPanel { Margin = new Thickness(5, 0, 5, room.Mode == "RANK" && (room.MinRating > 0 || room.MaxRating > 0) ? 13 : 0), LastChildFill = false };
            Action<FixedLobbyRoom> refresh = delegate (FixedLobbyRoom current)
            {
                // The rating range shows only for RANK rooms with at least one bound above zero. A
                // zero bound shows the "any" text, e.g. MinRating 1200 and MaxRating 0 gives
                // "1200–" followed by that text.
                bool show = current.Mode == "RANK" && (current.MinRating > 0 || current.MaxRating > 0);
                info.Visibility = owner || current.Summary.Players > 0 ? Visibility.Visible : Visibility.Collapsed;
                bounds.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
                bounds.Text = show ? (current.MinRating > 0 ? current.MinRating.ToString() : FixedLobbyCopy.T("TEXT_HTTP_RATING_ANY")) + "–" + (current.MaxRating > 0 ? current.MaxRating.ToString() : FixedLobbyCopy.T("TEXT_HTTP_RATING_ANY")) : "";
                AutomationProperties.SetName(bounds, show ? FixedLobbyCopy.F("TEXT_HTTP_RATING_RANGE", new object[] { current.MinRating > 0 ? (object)current.MinRating : FixedLobbyCopy.T("TEXT_HTTP_RATING_ANY"), current.MaxRating > 0 ? (object)current.MaxRating : FixedLobbyCopy.T("TEXT_HTTP_RATING_ANY") }) : "");
                row.Margin = new Thickness(5, 0, 5, show ? 13 : 0);
            };
            // Clicking again while the popover is anchored on this button closes it instead of
            // reopening it.
            info.Click += delegate
            {
                if (upstreamPopoverAnchor == info) { CloseReplicaPopover(); return; }
                string[] tipLines = FixedLobbySurface.ReplicaModeTips(room, true).Split('\n');
                StackPanel tipPanel = new StackPanel { VerticalAlignment = VerticalAlignment.Top };
                bool hasRatingLimits = room.Mode == "RANK" && (room.MinRating > 0 || room.MaxRating > 0);
                for (int line = 0; line < tipLines.Length; line++)
                {
                    // When a rating bound applies, the first tip line gets no bullet prefix; all
                    // other lines do.
                    TextBlock tip = FixedLobbySurface.RoomText((hasRatingLimits && line == 0 ? "" : "· ") + tipLines[line], 14, FmRoomStyle.ModeTipInk, false);
                    tip.TextWrapping = TextWrapping.Wrap;
                    tip.VerticalAlignment = VerticalAlignment.Top;
                    tip.Margin = new Thickness(0, 2, 0, 2);
                    tipPanel.Children.Add(tip);
                }
                Border tipMeasure = new Border { Padding = new Thickness(12), Child = tipPanel };
                ModernControls.ConfigureText(tipMeasure);
                // Measuring at width 316 with unbounded height gives the wrapped tip height. The
                // popover is 318 wide and that height rounded up plus 2, e.g. 83.4 becomes 86.
                tipMeasure.Measure(new Size(316, double.PositiveInfinity));
                ShowReplicaPopover(room, info, tipMeasure, 318, Math.Ceiling(tipMeasure.DesiredSize.Height) + 2, false);
            };
            DockPanel.SetDock(info, Dock.Right);
            DockPanel.SetDock(bounds, Dock.Left);
            row.Children.Add(info);
            row.Children.Add(bounds);
            refresh(room);
            // The refresh delegate is kept in the border's Tag.
            return new Border { CornerRadius = new CornerRadius(8), Margin = new Thickness(0, 4, 0, 0), VerticalAlignment = VerticalAlignment.Top, Child = row, Tag = refresh };
        }
        private async Task ReplicaSetting(string roomId, string key, string value)
        {
            FixedLobbyRoom currentRoom = session.Room;
            // A region change is checked for editability and current value under the serverId
            // field, because region and server share one card field.
            string serverKey = key == "regionId" ? "serverId" : key;
            if (currentRoom == null || currentRoom.Summary.Id != roomId || !CanEditCardField(currentRoom, serverKey)) return;
            if (key == "mapChoiceId" && !currentRoom.MapChoices.Any(choice => choice.Id == value)) return;
            if (key == "shuffle" && (currentRoom.PartyShuffle || (value != "NONE" && value != "FORCE"))) return;
            if (key == "startMode" && (string.IsNullOrEmpty(currentRoom.StartMode) || (value != "FULL" && value != "CONNECTED"))) return;
            if (key == "visibility" && value != "PUBLIC" && value != "PRIVATE") return;
            // Choosing the value the card already shows sends nothing.
            if (CardSelectedValue(currentRoom, serverKey) == value) return;
            if (key == "regionId")
            {
                // A region may be set directly only when servers are not supported; a non-empty id
                // must name a known region.
                if (session.ServersSupported || (value.Length > 0 && !session.Regions.Any(region => region.Id == value))) return;
            }
            if (key == "visibility")
            {
                // Visibility never goes into a settings payload; it is handled by the privacy
                // toggle instead.
                await ToggleRoomVisibilityAsync(currentRoom);
                return;
            }
            Dictionary<string, object> payload = new Dictionary<string, object>
            {
                { "expectedVersion", currentRoom.Version },
                { key, value }
            };
            if (key == "serverId")
            {
                if (!session.ServersSupported) return;
                // An empty server id skips the lookup and is sent as is. A non-empty id must match
                // a listed server whose region is the room's or a known one.
                if (value.Length > 0)
                {
                    MatcherServer node = session.Servers.FirstOrDefault(candidate => candidate.Id == value);
                    if (node == null || (node.RegionId != currentRoom.RegionId && !session.Regions.Any(region => region.Id == node.RegionId))) return;
                    // A server in another region also moves the room, e.g. room region a with a
                    // server in region b adds regionId b to the payload.
                    if (node.RegionId != currentRoom.RegionId) payload["regionId"] = node.RegionId;
                }
            }
            await Act(() => session.CommandAsync(currentRoom, "settings", payload), true, false);
        }
        private void ReplicaOptions(Button button, IEnumerable<KeyValuePair<string, string>> options, Func<string, Task> select, string selected, Func<string, bool> optionEnabled)
        {
            ContextMenu menu = new ContextMenu();
            button.Click += delegate
            {
                // The menu is rebuilt from the options sequence on every click, so lazy sources
                // reflect current data. The selected id stays the one captured when the button was
                // wired.
                if (!session.Editable) return;
                // Scaling the menu by upstreamScale matches it to the surface's current zoom.
                menu.LayoutTransform = new ScaleTransform(upstreamScale, upstreamScale);
                menu.Items.Clear();
                foreach (KeyValuePair<string, string> option in options)
                {
                    string id = option.Key;
                    MenuItem item = new MenuItem { Header = L.T(option.Value), IsCheckable = true, IsChecked = id == selected, IsEnabled = optionEnabled == null || optionEnabled(id), FontSize = 14, MinHeight = 36 };
                    item.Click += async delegate
                    {
                        // Enablement is checked again at click time, since it may have changed
                        // after the menu was built.
                        if (optionEnabled != null && !optionEnabled(id)) return;
                        await select(id);
                    };
                    menu.Items.Add(item);
                }
                menu.PlacementTarget = button;
                menu.IsOpen = true;
            };
            // Closing on Unloaded keeps the menu from staying open after its button leaves the
            // tree.
            button.Unloaded += delegate { menu.IsOpen = false; };
        }
    }
}

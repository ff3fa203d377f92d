/*
 * Lays out one leaderboard entry and switches between boards and seasons. StyleLadderEntry
 * rebuilds an existing row grid in place, as either a centered podium card or a flat list row. It
 * reuses controls cached on the LadderPlayerRow frame, so styling the same row again neither
 * duplicates buttons nor leaves a popup pointing at a detached element. ReadSeason and SeasonCode
 * check one season of the season list, throwing on any malformed field. ClearLadderSeasonRows
 * resets all per-season state before a new first page is added.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;

namespace SelreRa
{
    internal sealed partial class RecordsWorkspace : Grid
    {
        /// <summary>
        /// Expects row.Parent to be a Border and row.Tag to be the entry dictionary, and expects
        /// columns 0, 1 and 2 to each hold a TextBlock (rank, name, value); First throws if any is
        /// missing. For the medal brush, ordinal 1 picks gold, 2 picks cyan and any other value
        /// picks amber. The method can run repeatedly on the same row because it strips earlier
        /// decorations and definitions first.
        /// </summary>
        private void StyleLadderEntry(Grid row, int ordinal, bool mine)
        {
            if (beforeEntryRestyle != null)
            {
                beforeEntryRestyle();
            }

            // The frame is cast to LadderPlayerRow further down, so LadderFrame must return one or
            // styling throws there.
            var frame = LadderFrame(row);
            var border = (Border)row.Parent;
            var item = (IDictionary<string, object>)row.Tag;
            var rank = row.Children.OfType<TextBlock>()
                .First(t => Grid.GetColumn(t) == 0);
            var nameCell = row.Children.OfType<TextBlock>()
                .First(t => Grid.GetColumn(t) == 1);
            var values = row.Children.OfType<TextBlock>()
                .First(t => Grid.GetColumn(t) == 2);
            // Elements added by an earlier pass carry the ladder-decoration tag. ToArray takes a
            // snapshot so removing them does not change the collection while it is being
            // enumerated.
            foreach (var added in row.Children.OfType<FrameworkElement>()
                         .Where(element => Equals(element.Tag, "ladder-decoration")).ToArray())
            {
                row.Children.Remove(added);
            }

            // Both definition sets are cleared because the podium uses four rows and three
            // columns, while list rows get whatever SizeLadderColumns sets.
            row.RowDefinitions.Clear();
            row.ColumnDefinitions.Clear();
            // Returns the three base cells to a neutral single-cell state. Otherwise a previous
            // podium pass could leak hidden visibility, centered text or row 2 into list mode, and
            // list settings could leak the other way.
            foreach (var cell in new[] { rank, nameCell, values })
            {
                cell.Margin = new Thickness(0);
                cell.VerticalAlignment = VerticalAlignment.Center;
                cell.HorizontalAlignment = HorizontalAlignment.Stretch;
                cell.TextAlignment = TextAlignment.Left;
                cell.Visibility = Visibility.Visible;
                cell.TextWrapping = TextWrapping.NoWrap;
                cell.TextTrimming = TextTrimming.CharacterEllipsis;
                Grid.SetRow(cell, 0);
                Grid.SetRowSpan(cell, 1);
                Grid.SetColumnSpan(cell, 1);
            }

            // An entry becomes a podium card only when its frame is inside ladderPodium and
            // filtering is off. While filtering, even top entries use the list look.
            var podium = !ladderFiltering && ladderPodium.Children.Contains(frame);
            // Smaller podium sizes are used when the workspace is at most 1120 wide or at most 760
            // high. For example, at 1100 by 900 the first-place avatar is 56 instead of 78.
            var adaptive = ActualWidth <= 1120 || ActualHeight <= 760;
            var brush = ordinal == 1 ? LadderGold : ordinal == 2 ? LadderCyan : LadderAmber;
            border.BorderThickness = new Thickness(0);
            frame.BorderThickness = new Thickness(0);
            frame.CornerRadius = new CornerRadius(0);
            frame.Margin = new Thickness(0);
            frame.Padding = podium
                ? new Thickness(8, 0, 8, 0)
                : new Thickness(14, 3, 18, 3);
            frame.MinHeight = podium ? 0 : 46;
            // Podium frames get NaN height so they size to their content and sit at the bottom of
            // the podium panel. List rows are fixed at 46.
            frame.Height = podium ? double.NaN : 46;
            frame.VerticalAlignment = podium ? VerticalAlignment.Bottom : VerticalAlignment.Stretch;
            row.MinHeight = 0;
            row.Background = Brushes.Transparent;
            var steamId = LadderSteamId(item);
            // In the list, avatars are 38 only on the score board and only when the workspace is
            // wider than 1200; otherwise they are 36. The podium branch overrides this value.
            var avatarSize = ActualWidth > 1200 && ladderBoard == "score" ? 38.0 : 36.0;
            // Podium grid: a 24-high medal row, an avatar row as tall as the avatar, then a name
            // row and a metric row of 30 or 36 each. Columns 0 and 2 have zero width, so content
            // lives in column 1.
            if (podium)
            {
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0) });
                row.ColumnDefinitions.Add(new ColumnDefinition());
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0) });
                var podiumAvatar = adaptive
                    ? ordinal == 1 ? 56.0 : 46.0
                    : ordinal == 1 ? 78.0 : 64.0;
                row.RowDefinitions.Add(new RowDefinition { Height = new GridLength(24) });
                row.RowDefinitions.Add(new RowDefinition { Height = new GridLength(podiumAvatar) });
                row.RowDefinitions.Add(new RowDefinition { Height = new GridLength(adaptive ? 30 : 36) });
                row.RowDefinitions.Add(new RowDefinition { Height = new GridLength(adaptive ? 30 : 36) });
                // Rank and value cells are hidden rather than collapsed; their content is shown
                // again as the medal and metric decorations.
                rank.Visibility = values.Visibility = Visibility.Hidden;
                var medal = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                medal.Children.Add(LauncherGlyphs.Create(
                    ordinal == 1 ? "crown" : "award", 16, brush));
                medal.Children.Add(T(ordinal.ToString(
                    CultureInfo.InvariantCulture), 20, brush, true));
                AddLadderDecoration(row, medal, 1, 0);
                // The avatar takes exactly the height of the avatar row defined above.
                avatarSize = podiumAvatar;
                nameCell.FontSize = adaptive ? ordinal == 1 ? 16 : 14
                    : ordinal == 1 ? 19 : 17;
                nameCell.FontWeight = FontWeights.SemiBold;
                nameCell.TextAlignment = TextAlignment.Center;
                nameCell.Foreground = mine ? LadderGold : ElectronDesktopTheme.Ink;
                Grid.SetRow(nameCell, 2);
                var metric = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                metric.Children.Add(T(ValueLabel, 12, LadderQuiet, false));
                // The big value text is copied from the hidden values cell, so that cell must
                // already hold the formatted value before this method runs.
                var value = T(values.Text, adaptive
                    ? ordinal == 1 ? 26.0 : 22.0
                    : ordinal == 1 ? 30.0 : 25.0, brush, true);
                value.Margin = new Thickness(6, 0, 10, 0);
                metric.Children.Add(value);
                // On boards other than score, a labelled second figure from LadderSecondary
                // follows the main value on the same line.
                if (ladderBoard != "score")
                {
                    metric.Children.Add(T(L.T("有记录场次"), 12, LadderQuiet, false));
                    var supplement = T(
                        LadderSecondary(item), 14, ElectronDesktopTheme.Ink, false);
                    supplement.Margin = new Thickness(6, 0, 0, 0);
                    metric.Children.Add(supplement);
                }

                AddLadderDecoration(row, metric, 1, 3);
            }
            else
            {
                // List mode: SizeLadderColumns sets the columns, the name cell gets a 48 left
                // margin to leave room for the avatar, and the value is right-aligned.
                SizeLadderColumns(row);
                rank.FontSize = 17;
                rank.Foreground = LadderQuiet;
                nameCell.FontSize = 16;
                nameCell.FontWeight = FontWeights.SemiBold;
                nameCell.Margin = new Thickness(48, 0, 12, 0);
                nameCell.Foreground = mine ? LadderGold : ElectronDesktopTheme.Ink;
                values.FontSize = 20;
                values.FontWeight = FontWeights.SemiBold;
                values.TextAlignment = TextAlignment.Right;
                values.Margin = new Thickness(0, 0, 18, 0);
                values.Foreground = mine ? LadderGold : ElectronDesktopTheme.Ink;
                if (ladderBoard != "score")
                {
                    // Boards other than score place LadderSecondary in column 3, as a removable
                    // decoration.
                    var seasonSecondary = T(
                        LadderSecondary(item), 16, ElectronDesktopTheme.Ink, false);
                    seasonSecondary.TextAlignment = TextAlignment.Right;
                    AddLadderDecoration(row, seasonSecondary, 3, 0);
                }

                // Only list rows get a one-pixel bottom divider; podium borders stay at the zero
                // thickness set earlier.
                border.BorderBrush = B("#07FFFFFF");
                border.BorderThickness = new Thickness(0, 0, 0, 1);
            }

            // LadderPlayerRow keeps Identity, IdentityGroup, ProfileError, CopyIdentity,
            // DetailAnchor and IdentityKey between passes, so these controls are created once per
            // frame.
            var player = (LadderPlayerRow)frame;
            if (player.Identity == null)
            {
                // The identity button is built only on first styling. The task delegate given to
                // CompetitiveAction returns false at once; clicks go through the Click handler to
                // ShowLadderPlayer with this row.
                var identityOpen = player.Identity = CompetitiveAction(
                    "玩家标识与详情", () => Task.FromResult(false), null);
                identityOpen.Click += delegate { ShowLadderPlayer(identityOpen, row); };
                identityOpen.HorizontalContentAlignment = HorizontalAlignment.Stretch;
                identityOpen.VerticalContentAlignment = VerticalAlignment.Center;
                identityOpen.MinHeight = 0;
                identityOpen.Height = double.NaN;
                identityOpen.Padding = new Thickness(0);
                identityOpen.Background = Brushes.Transparent;
                identityOpen.BorderThickness = new Thickness(0);
                // IdentityGroup has a star column for the identity button and an auto column,
                // where the copy button may be appended later.
                var group = player.IdentityGroup = new Grid();
                group.ColumnDefinitions.Add(new ColumnDefinition());
                group.ColumnDefinitions.Add(
                    new ColumnDefinition { Width = GridLength.Auto });
                group.Children.Add(identityOpen);
                Grid.SetColumn(group, 1);
                row.Children.Add(group);
                // ProfileError starts empty and collapsed. It sits at z-index 2, above the group
                // at 1, and is cleared whenever the identity key changes.
                var profileError = player.ProfileError = T(
                    "", 12, Loss, false);
                profileError.TextTrimming = TextTrimming.CharacterEllipsis;
                profileError.Visibility = Visibility.Collapsed;
                profileError.Background = ElectronDesktopTheme.Overlay;
                profileError.VerticalAlignment = VerticalAlignment.Bottom;
                Grid.SetColumn(profileError, 1);
                System.Windows.Controls.Panel.SetZIndex(profileError, 2);
                row.Children.Add(profileError);
            }

            var open = player.Identity;
            var name = LadderPlayerName(item);
            // The automation name and id are set on every pass because the same frame may now show
            // a different player.
            AutomationProperties.SetName(open, L.T("玩家标识与详情") + " · " + name);
            AutomationProperties.SetAutomationId(
                open, "ladder-player-" + V(item, "playerId"));
            // The button content is rebuilt on every pass. The avatar docks to the top (podium) or
            // to the left (list), followed by a dock panel with the chevron and optional self
            // badge on the right and the name filling the rest.
            var buttonContent = new DockPanel { LastChildFill = true };
            var avatar = LadderAvatar(
                avatarSize, podium ? brush : Brushes.Transparent,
                steamId, name, podium);
            DockPanel.SetDock(avatar, podium ? Dock.Top : Dock.Left);
            avatar.HorizontalAlignment = podium ? HorizontalAlignment.Center : HorizontalAlignment.Left;
            if (!podium)
            {
                avatar.Margin = new Thickness(0, 0, 10, 0);
            }
            buttonContent.Children.Add(avatar);
            var identityContent = new DockPanel
            {
                HorizontalAlignment = podium
                    ? HorizontalAlignment.Center : HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center
            };
            // The old chevron is kept so that an identity popup anchored to it can be moved to the
            // new chevron.
            var detailOld = player.DetailAnchor;
            var detailAnchor = player.DetailAnchor = LauncherGlyphs.Create(
                "chevron-right", 14, LadderQuiet);
            detailAnchor.Margin = new Thickness(4, 0, 0, 0);
            DockPanel.SetDock(detailAnchor, Dock.Right);
            identityContent.Children.Add(detailAnchor);
            // Entries for the current player get a badge, whose text differs in demo mode.
            if (mine)
            {
                var self = new Border
                {
                    Background = B("#24DFBF80"),
                    CornerRadius = new CornerRadius(4),
                    Padding = new Thickness(4, 0, 4, 0),
                    Margin = new Thickness(5, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = T(L.T(demo ? "演示玩家" : "本人"), 11,
                        LadderGold, false)
                };
                DockPanel.SetDock(self, Dock.Right);
                identityContent.Children.Add(self);
            }

            // The name uses the font size and colour already chosen for the identity cell in this
            // mode. The cell itself is then hidden, so only the button shows the name.
            var identityText = T(name, nameCell.FontSize, nameCell.Foreground, podium);
            identityText.FontWeight = podium ? FontWeights.SemiBold : FontWeights.Medium;
            identityText.TextTrimming = TextTrimming.CharacterEllipsis;
            identityContent.Children.Add(identityText);
            if (podium)
            {
                identityContent.Height = adaptive ? 30 : 36;
            }

            buttonContent.Children.Add(identityContent);
            open.Content = buttonContent;
            nameCell.Visibility = Visibility.Hidden;
            var identityGroup = player.IdentityGroup;
            if (ladderIdentityPopup != null && ladderIdentityPopup.PlacementTarget == detailOld)
            {
                ladderIdentityPopup.PlacementTarget = detailAnchor;
            }
            open.ToolTip = name;
            identityGroup.HorizontalAlignment = podium
                ? HorizontalAlignment.Stretch : HorizontalAlignment.Left;
            // On the podium the group spans rows 1 and 2, the avatar row and the name row.
            // ProfileError goes to row 3, over the metric; in the list both use row 0.
            Grid.SetRow(identityGroup, podium ? 1 : 0);
            Grid.SetRowSpan(identityGroup, podium ? 2 : 1);
            System.Windows.Controls.Panel.SetZIndex(identityGroup, 1);
            Grid.SetRow(player.ProfileError, podium ? 3 : 0);
            // The copy button is created once, and only if the entry has an id at that moment.
            // Later passes only move it and show or hide it.
            if (steamId != null && player.CopyIdentity == null)
            {
                var copy = player.CopyIdentity = CompetitiveAction(
                    "复制 SteamID", () => Task.FromResult(false), null);
                // Click reads the id from row.Tag again instead of using the captured steamId, so
                // it copies the player the row shows at click time. A null id makes the click do
                // nothing.
                copy.Click += delegate
                {
                    var id = LadderSteamId((IDictionary<string, object>)row.Tag);
                    if (id == null)
                    {
                        return;
                    }

                    // After copying, the status bar and tooltip show the copied message and the
                    // icon turns into a check mark. It stays that way until the identity key
                    // changes.
                    CopyLadderValue(copy, row, id, delegate
                        {
                            status.Text = L.T("已复制到剪贴板");
                            copy.ToolTip = status.Text;
                            copy.Content = LauncherGlyphs.Create(
                                "check", 14, LadderQuiet);
                        }, null);
                };
                copy.Content = LauncherGlyphs.Create("copy", 14, LadderQuiet);
                copy.Width = copy.Height = 26;
                copy.MinHeight = 26;
                copy.Padding = new Thickness(4);
                copy.HorizontalAlignment = HorizontalAlignment.Right;
                copy.Background = Brushes.Transparent;
                copy.BorderThickness = new Thickness(0);
                // By default the copy button is invisible and ignores hits. DataTriggers bound to
                // the identity group's IsMouseOver and IsKeyboardFocusWithin show it only while
                // that group is hovered or holds focus.
                var copyStyle = new Style(typeof(Button))
                {
                    BasedOn = ElectronDesktopTheme.Style("Button")
                };
                copyStyle.Setters.Add(new Setter(UIElement.OpacityProperty, 0.0));
                copyStyle.Setters.Add(
                    new Setter(UIElement.IsHitTestVisibleProperty, false));
                foreach (var path in new[] { "IsMouseOver", "IsKeyboardFocusWithin" })
                {
                    var trigger = new DataTrigger
                    {
                        Binding = new Binding(path) { Source = identityGroup },
                        Value = true
                    };
                    trigger.Setters.Add(new Setter(
                        UIElement.OpacityProperty, 1.0));
                    trigger.Setters.Add(
                        new Setter(UIElement.IsHitTestVisibleProperty, true));
                    copyStyle.Triggers.Add(trigger);
                }

                copy.Style = copyStyle;
                identityGroup.Children.Add(copy);
            }

            // The key combines board, season, the entry's playerId and the LadderSteamId value.
            // When any of these changes, the error text is cleared and the copy icon and tooltip
            // are reset. Styling the same player again keeps a check mark or an error in place.
            var identityStateKey = ladderBoard + ":" + ladderSeasonCode +
                ":" + V(item, "playerId") + ":" + steamId;
            if (identityStateKey != player.IdentityKey)
            {
                player.IdentityKey = identityStateKey;
                player.ProfileError.Text = "";
                player.ProfileError.Visibility = Visibility.Collapsed;
                if (player.CopyIdentity != null)
                {
                    player.CopyIdentity.Content = LauncherGlyphs.Create(
                        "copy", 14, LadderQuiet);
                    player.CopyIdentity.ToolTip = steamId;
                }
            }

            if (player.CopyIdentity != null)
            {
                var copy = player.CopyIdentity;
                // On the podium the button sits in the zero-width column 0 and is shifted right by
                // half the avatar size plus 21. For example, a 78 avatar gives a shift of 60.
                Grid.SetColumn(copy, podium ? 0 : 1);
                copy.HorizontalAlignment = podium
                    ? HorizontalAlignment.Center : HorizontalAlignment.Left;
                copy.VerticalAlignment = podium
                    ? VerticalAlignment.Top : VerticalAlignment.Center;
                copy.RenderTransform = podium
                    ? new TranslateTransform(avatarSize / 2 + 21, 0)
                    : Transform.Identity;
                copy.Margin = podium
                    ? new Thickness(0) : new Thickness(2, 0, 0, 0);
                // The button exists from an earlier player but is collapsed whenever the current
                // entry has no id.
                copy.Visibility = steamId == null
                    ? Visibility.Collapsed : Visibility.Visible;
            }

            // The local background is cleared because a local value would override both the
            // style's base setter and its hover triggers.
            frame.ClearValue(Border.BackgroundProperty);
            // A fresh style is built on every pass. Rows of the current player get a tinted base
            // and other rows a transparent one; mouse-over or keyboard focus switches to the hover
            // tint.
            var hitStyle = new Style(typeof(LadderPlayerRow));
            hitStyle.Setters.Add(
                new Setter(Border.BackgroundProperty, mine
                    ? B("#10DFBF80") : Brushes.Transparent));
            foreach (var property in new[]
                         { UIElement.IsMouseOverProperty,
                           UIElement.IsKeyboardFocusedProperty })
            {
                var trigger = new Trigger { Property = property, Value = true };
                trigger.Setters.Add(new Setter(
                    Border.BackgroundProperty, B("#09D5E1EB")));
                hitStyle.Triggers.Add(trigger);
            }

            frame.Style = hitStyle;
        }

        /// <summary>
        /// StyleLadderEntry looks for this tag to remove the element on its next pass.
        /// </summary>
        private static void AddLadderDecoration(
            Grid row, FrameworkElement element, int column, int line)
        {
            element.Tag = "ladder-decoration";
            Grid.SetColumn(element, column);
            Grid.SetRow(element, line);
            row.Children.Add(element);
        }

        private bool SeasonStat => ladderBoard == "kills" || ladderBoard == "towers";

        private bool DesignationStat => ladderBoard == "MVP" || ladderBoard == "SVP";

        /// <summary>
        /// The score board has its own label. Other boards use the BoardLabels entry at the same
        /// index as the board in BoardKeys, so the two arrays must stay parallel; a board not in
        /// BoardKeys gives index -1 and throws.
        /// </summary>
        private string ValueLabel => L.T(ladderBoard == "score"
            ? "积分" : BoardLabels[Array.IndexOf(BoardKeys, ladderBoard)]);

        /// <summary>
        /// The score board shows seasonScore and every other board shows total, both formatted by
        /// FormatLadderCount.
        /// </summary>
        private string LadderValue(IDictionary<string, object> row)
        {
            return FormatLadderCount(
                Get(row, ladderBoard == "score" ? "seasonScore" : "total"));
        }

        /// <summary>
        /// Accepts only a non-empty string of at most 32 ASCII letters, digits, underscores or
        /// hyphens. S2_a-1 passes; a code with a space, an empty string or a non-string value
        /// throws.
        /// </summary>
        private static string SeasonCode(object value)
        {
            var code = value as string;
            if (string.IsNullOrEmpty(code) || code.Length > 32 ||
                code.Any(c => (c < 'A' || c > 'Z') &&
                    (c < 'a' || c > 'z') && (c < '0' || c > '9') &&
                    c != '_' && c != '-'))
            {
                throw new InvalidOperationException("INVALID_QUERY_RESPONSE");
            }

            return code;
        }

        /// <summary>
        /// Checks one season: it must be a dictionary with a valid code, a string name of at most
        /// 256 characters, and a status of exactly ONGOING, SETTLING or FINAL. The dictionary is
        /// returned unchanged, and the local status here shadows the status field.
        /// </summary>
        private static
            IDictionary<string, object> ReadSeason(object raw)
        {
            var season = raw as IDictionary<string, object>;
            if (season == null)
            {
                throw new InvalidOperationException("INVALID_QUERY_RESPONSE");
            }

            SeasonCode(Get(season, "code"));
            var status = Get(season, "status") as string;
            var name = Get(season, "name") as string;
            if (name == null || name.Length > 256 || (status != "ONGOING" &&
                status != "SETTLING" && status != "FINAL"))
            {
                throw new InvalidOperationException("INVALID_QUERY_RESPONSE");
            }

            return season;
        }


        /// <summary>
        /// Closes any open tip, then resets every per-season collection, cursor, flag and counter
        /// and empties the list and podium views. Callers add the new first page afterwards.
        /// </summary>
        private void ClearLadderSeasonRows()
        {
            CloseLadderTip();
            ladderData.Clear();
            ladderPlayers.Clear();
            ladderViews.Clear();
            if (ladderEntries != null)
            {
                ladderEntries.SetItems(new object[0]);
            }

            if (ladderPodium != null)
            {
                ladderPodium.Children.Clear();
            }

            ladderCursor = ladderFreshness = null;
            ladderFailure = null;
            ladderLoaded = ladderFailedAppend = false;
            ladderRows = 0;
            ladderOffset = 0;
        }
    }
}

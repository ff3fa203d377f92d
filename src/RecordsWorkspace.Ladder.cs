/*
 * Builds the ladder's interactive pieces: a player detail popup with rank, board value and match
 * counts, a collapsible set of identity copy buttons, and a manual-copy popup shown when the
 * clipboard write throws. ShowLadderPlayer reads the row's Tag dictionary and the row's column-0
 * rank text. It opens its popup through ShowUsagePopup and keeps it in ladderIdentityPopup. Each
 * copy button goes through CopyLadderValue, which keeps that parent popup open while its own
 * popup, kept in ladderCopyPopup, is showing. ArrangeLadderEntries places podium frames by rank
 * and sizes table rows through SizeLadderColumns, whose widths depend on ladderBoard.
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
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace SelreRa {
internal sealed partial class RecordsWorkspace : Grid {
    /// <summary>
    /// Tries the copy first; on success it runs copied and returns without building any UI, so the
    /// fallback popup with a read-only TextBox holding value appears only when copyLadderIdentity
    /// throws.
    /// </summary>
    private void CopyLadderValue(Button anchor, Grid row, string value, Action copied, Popup parent) {
        try { copyLadderIdentity(value); copied(); return; } catch (Exception) { }
        // Only one fallback popup is shown at a time, so any earlier one is closed before the new
        // one replaces it in the field.
        if (ladderCopyPopup != null) ladderCopyPopup.IsOpen = false;
        // Keeps the parent open while focus moves into this child popup; the Closed handler below
        // sets it back to false.
        if (parent != null) parent.StaysOpen = true;
        var body = new StackPanel();
        var title = new DockPanel();
        // The action delegate does nothing; the real close behaviour is attached through Click
        // further down.
        var close = CompetitiveAction("关闭", delegate { return Task.FromResult(false); });
        close.Content = LauncherGlyphs.Create("close", 14, LadderQuiet);
        close.Width = close.Height = close.MinHeight = 28;
        close.Padding = new Thickness(4);
        DockPanel.SetDock(close, Dock.Right);
        title.Children.Add(close);
        title.Children.Add(T(L.T("复制失败"), 14, ElectronDesktopTheme.Ink, true));
        body.Children.Add(title);
        var message = T(L.T("复制失败，请手动复制账号 ID。"), 13, LadderQuiet, false);
        message.TextWrapping = TextWrapping.Wrap;
        message.Margin = new Thickness(0, 8, 0, 6);
        body.Children.Add(message);
        var manual = new TextBox { Text = value, IsReadOnly = true, Style = ElectronDesktopTheme.Style("Input") };
        // Reuses the anchor's automation name, so assistive tools announce the text box like the
        // button it stands in for.
        AutomationProperties.SetName(manual, AutomationProperties.GetName(anchor));
        body.Children.Add(manual);
        var retry = CompetitiveAction("重试", delegate { return Task.FromResult(false); }, "copy");
        retry.HorizontalAlignment = HorizontalAlignment.Left;
        retry.Margin = new Thickness(0, 12, 0, 0);
        body.Children.Add(retry);
        var surface = DesktopOverlay.Surface(body, 340, true);
        ModernControls.ConfigureText(surface);
        KeyboardNavigation.SetTabNavigation(surface, KeyboardNavigationMode.Cycle);
        var popup = ladderCopyPopup = new Popup { Child = surface, PlacementTarget = anchor, Placement = PlacementMode.Bottom, VerticalOffset = 8, AllowsTransparency = true, StaysOpen = false };
        // Set only by an explicit dismissal (close button, Escape, successful retry), so focus
        // returns to the anchor then, but not when the popup closes from an outside click or with
        // its parent.
        var returnFocus = false;
        Action dismiss = delegate { returnFocus = true; popup.IsOpen = false; };
        close.Click += delegate { dismiss(); };
        retry.Click += delegate {
            // On a failed retry the text is selected again so the user can still copy it by hand.
            try { copyLadderIdentity(value); copied(); dismiss(); } catch (Exception) { manual.Focus(); manual.SelectAll(); }
        };
        surface.PreviewKeyDown += delegate(object sender, KeyEventArgs e) {
            if (e.Key != Key.Escape) return;
            e.Handled = true;
            dismiss();
        };
        // Closing the parent also closes this popup; the handler is removed in Closed so repeated
        // failures don't pile handlers onto the parent.
        EventHandler closeWithParent = delegate { popup.IsOpen = false; };
        if (parent != null) parent.Closed += closeWithParent;
        popup.Closed += delegate {
            if (parent != null) { parent.Closed -= closeWithParent; parent.StaysOpen = false; }
            // Clears the field only if it still points at this popup, because a newer fallback
            // popup may already have replaced it.
            if (ladderCopyPopup == popup) ladderCopyPopup = null;
            if (returnFocus && anchor.IsVisible) anchor.Focus();
        };
        WatchLadderPopup(popup, anchor, row);
        popup.IsOpen = true;
        // Focus is deferred to Input priority so it runs after the popup has opened; the IsOpen
        // check skips it if the popup closed in the meantime.
        Dispatcher.BeginInvoke(new Action(delegate { if (popup.IsOpen) { manual.Focus(); manual.SelectAll(); } }), System.Windows.Threading.DispatcherPriority.Input);
    }
    /// <summary>
    /// Uses the trimmed nickname when it is not blank, else the SteamID, else the localized unknown
    /// label; for example "  Ann " becomes "Ann".
    /// </summary>
    private string LadderPlayerName(IDictionary<string, object> item) {
        string nickname = Get(item, "nickname") as string;
        return !String.IsNullOrWhiteSpace(nickname) ? nickname.Trim() : LadderSteamId(item) ?? L.T("未知");
    }
    /// <summary>
    /// The frame holds the name's initial, or a user glyph when the name is empty, and is then
    /// passed with steamId to AttachPublicAvatar.
    /// </summary>
    private FrameworkElement LadderAvatar(double size, Brush accent, string steamId, string name, bool podium) {
        var frame = new Border { Width = size, Height = size, CornerRadius = new CornerRadius(podium ? 8 : 5), Background = B("#242527"), BorderBrush = accent, BorderThickness = new Thickness(1), ToolTip = L.T("暂无公开头像") };
        var label = (name ?? "").Trim();
        if (label.Length > 0) {
            // A first character made of a surrogate pair takes two UTF-16 units so it isn't split;
            // the initial is upper-cased with L.Culture.
            var initial = T(label.Substring(0, char.IsSurrogatePair(label, 0) ? 2 : 1).ToUpper(L.Culture), podium ? 29 : 19, podium ? accent : B("#D9D2C6"), false);
            initial.FontWeight = FontWeights.Medium; initial.TextAlignment = TextAlignment.Center; initial.VerticalAlignment = VerticalAlignment.Center;
            frame.Child = initial;
        } else frame.Child = LauncherGlyphs.Create("user", 24, LadderQuiet);
        AttachPublicAvatar(frame, steamId, true);
        return frame;
    }
    private void ShowLadderPlayer(Button anchor, Grid row) {
        CloseLadderTip();
        // row.Tag must hold the item dictionary; the cast throws otherwise.
        var item = (IDictionary<string, object>)row.Tag;
        var name = LadderPlayerName(item);
        var steamId = LadderSteamId(item);
        var frame = (LadderPlayerRow)LadderFrame(row);
        // The row's stored profile error is hidden while the popup is open; the Closed handler
        // decides whether to show it again.
        frame.ProfileError.Visibility = Visibility.Collapsed;
        var body = new StackPanel();
        var title = new DockPanel { Margin = new Thickness(0, 0, 30, 0) };
        // Passing a null name makes the avatar show the glyph rather than an initial.
        var avatar = LadderAvatar(52, Brushes.Transparent, steamId, null, false); avatar.Margin = new Thickness(0, 0, 12, 0);
        DockPanel.SetDock(avatar, Dock.Left); title.Children.Add(avatar);
        var titleText = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var nameLabel = T(name, 18, ElectronDesktopTheme.Ink, true); nameLabel.TextWrapping = TextWrapping.Wrap; titleText.Children.Add(nameLabel);
        // Cumulative stats get a fixed label; otherwise the season name is used, and an empty
        // label is left out.
        var scopeLabel = DesignationStat ? L.T("历史累计") : ladderSeason == null ? "" : V(ladderSeason, "name");
        if (scopeLabel.Length > 0) titleText.Children.Add(T(scopeLabel, 12, LadderQuiet, false));
        title.Children.Add(titleText); body.Children.Add(title);
        var facts = new UniformGrid { Columns = 2 };
        Action<string, string> add = delegate(string label, string value) {
            var cell = new StackPanel { Margin = new Thickness(0, 0, 8, 6) };
            var factLabel = T(label, 12, LadderQuiet, false); factLabel.TextWrapping = TextWrapping.Wrap; cell.Children.Add(factLabel);
            var factValue = T(value, 21, ElectronDesktopTheme.Ink, false); factValue.TextWrapping = TextWrapping.Wrap; cell.Children.Add(factValue);
            facts.Children.Add(cell);
        };
        // The rank is the text already shown in column 0, so the popup always matches the row;
        // First throws if no such TextBlock exists.
        var rank = row.Children.OfType<TextBlock>().First(t => Grid.GetColumn(t) == 0).Text;
        // Only a score board in a FINAL season calls this a season rank; every other case calls it
        // a list position, matching the wording in ShowLadderExplanation.
        add(L.T(ladderBoard == "score" && ladderSeason != null && V(ladderSeason, "status") == "FINAL" ? "赛季名次" : "列表位置"), rank);
        add(ValueLabel, LadderValue(item));
        // Match counts appear only on non-score boards, which is also where SizeLadderColumns
        // gives column 3 a width.
        if (ladderBoard != "score") {
            add(L.T("有记录场次"), FormatLadderCount(Get(item, "recordedMatches")));
            add(L.T("比赛场次"), FormatLadderCount(Get(item, "matches")));
        }
        body.Children.Add(new Border { Child = facts, BorderBrush = ElectronDesktopTheme.Line, BorderThickness = new Thickness(0, 1, 0, 0), Margin = new Thickness(0, 14, 0, 0), Padding = new Thickness(0, 12, 0, 0) });
        var feedback = T("", 12, LadderQuiet, false);
        feedback.Visibility = Visibility.Collapsed;
        feedback.TextWrapping = TextWrapping.Wrap;
        // Carries an earlier profile-open failure stored on the row into the new popup.
        if (frame.ProfileError.Text.Length > 0) { feedback.Text = frame.ProfileError.Text; feedback.Visibility = Visibility.Visible; }
        if (steamId != null) {
            Func<Task> op = delegate {
                // Success clears both the popup feedback and the row's stored error; failure
                // writes the same message to both, so it outlives this popup.
                try { openLadderProfile("https://steamcommunity.com/profiles/" + steamId); feedback.Visibility = Visibility.Collapsed; frame.ProfileError.Text = ""; }
                catch (Exception) { frame.ProfileError.Text = feedback.Text = L.T("无法打开 Steam 资料。"); feedback.Visibility = Visibility.Visible; }
                return Task.FromResult(false);
            };
            var profile = CompetitiveAction("查看 Steam 公开资料", op, "external");
            profile.HorizontalContentAlignment = HorizontalAlignment.Left;
            profile.Background = Brushes.Transparent; profile.BorderThickness = new Thickness(0);
            body.Children.Add(profile);
        }
        // Collapsed at first; the toggle below flips its visibility and turns the chevron 90
        // degrees while it is shown.
        var tools = new StackPanel { Visibility = Visibility.Collapsed };
        var affordance = new StackPanel { Orientation = Orientation.Horizontal };
        var arrow = LauncherGlyphs.Create("chevron-right", 14, LadderQuiet);
        arrow.Margin = new Thickness(0, 0, 6, 0);
        arrow.RenderTransformOrigin = new Point(.5,.5);
        affordance.Children.Add(arrow); affordance.Children.Add(T(L.T("标识与复制"), 12, LadderQuiet, false));
        var copyToggle = CompetitiveAction("标识与复制", delegate {
            bool reveal = tools.Visibility == Visibility.Collapsed;
            tools.Visibility = reveal ? Visibility.Visible : Visibility.Collapsed;
            arrow.RenderTransform = new RotateTransform(reveal ? 90 : 0);
            return Task.FromResult(false);
        });
        copyToggle.Content = affordance; copyToggle.HorizontalContentAlignment = HorizontalAlignment.Left;
        copyToggle.Padding = new Thickness(0, 6, 0, 2); copyToggle.BorderThickness = new Thickness(0);
        copyToggle.Background = Brushes.Transparent;
        body.Children.Add(new Border { Child = copyToggle, BorderBrush = ElectronDesktopTheme.Line, BorderThickness = new Thickness(0, 1, 0, 0) });
        body.Children.Add(tools);
        Action<string, string> addIdentifier = delegate(string label, string value) {
            // Null or empty values get no button, so missing identifiers simply don't appear.
            if (String.IsNullOrEmpty(value)) return;
            var copy = CompetitiveAction(label, delegate { return Task.FromResult(false); });
            copy.Click += delegate {
                CopyLadderValue(copy, row, value, delegate { feedback.Text = L.T("已复制到剪贴板"); feedback.Visibility = Visibility.Visible; }, ladderIdentityPopup);
            };
            copy.Content = L.T(label) + "   " + value;
            copy.HorizontalContentAlignment = HorizontalAlignment.Left;
            copy.Padding = new Thickness(4, 2, 4, 2);
            copy.MinHeight = copy.Height = 30;
            copy.BorderThickness = new Thickness(0);
            copy.Background = Brushes.Transparent;
            // The automation name puts the copy verb before the visible label and value.
            AutomationProperties.SetName(copy, L.T("复制") + " " + copy.Content);
            tools.Children.Add(copy);
        };
        addIdentifier("SteamID", steamId);
        var dotaId = System.Convert.ToString(Get(item, "dotaId"), CultureInfo.InvariantCulture);
        // On non-score boards with a SteamID, the Dota ID is the SteamID minus the fixed constant,
        // replacing the item's own value; for example a SteamID equal to the constant plus 42
        // gives "42". ulong.Parse throws if steamId isn't a non-negative integer.
        if (ladderBoard != "score" && steamId != null)
            dotaId = (ulong.Parse(steamId, CultureInfo.InvariantCulture) - 76561197960265728UL).ToString(CultureInfo.InvariantCulture);
        addIdentifier("Dota ID", dotaId);
        addIdentifier("平台玩家编号", V(item, "playerId"));
        body.Children.Add(feedback);
        ShowUsagePopup(anchor, body, 380, frame.DetailAnchor, 16);
        // Must come after ShowUsagePopup, because usagePopup is read from the field it sets.
        var popup = ladderIdentityPopup = usagePopup;
        AutomationProperties.SetName(popup.Child, L.T("玩家标识与详情") + " · " + name);
        WatchLadderPopup(popup, anchor, row);
        popup.Closed += delegate {
            if (ladderIdentityPopup == popup) ladderIdentityPopup = null;
            // The row shows the error again only if it still holds the same item and SteamID and
            // the board is score.
            bool persists = row.Tag == item && LadderSteamId(item) == steamId && ladderBoard == "score";
            frame.ProfileError.Visibility = persists && frame.ProfileError.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        };
    }
    private void ArrangeLadderEntries(double width) {
        if (ladderEntries == null || ladderPodium == null) return;
        // Compact mode uses the control's actual size, not the width argument, to choose the
        // podium height and margins.
        bool compact = ActualWidth <= 1120 || ActualHeight <= 760;
        ladderPodiumScene.Height = compact ? 180 : 218;
        ladderPodium.Margin = compact ? new Thickness(12,18,12,14) : new Thickness(28,22,28,18);
        ladderPodium.ColumnDefinitions.Clear();
        // The three equal star columns are rebuilt on every call, so repeated calls don't add
        // columns.
        for (int i = 0; i < 3; i++) ladderPodium.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        foreach (var entry in ladderViews.ToArray()) {
            var row = entry.Value;
            int rank;
            // A failed parse leaves rank at 0, which places the frame in column 2.
            int.TryParse(row.Children.OfType<TextBlock>().First(t => Grid.GetColumn(t) == 0).Text, out rank);
            // While filtering, even podium frames are sized as ordinary table rows.
            if (!ladderFiltering && ladderPodium.Children.Contains(LadderFrame(row))) {
                var frame = LadderFrame(row);
                // Rank 2 goes left, rank 1 in the centre, and every other rank right.
                Grid.SetColumn(frame, rank == 2 ? 0 : rank == 1 ? 1 : 2);
                StyleLadderEntry(row, rank, ownPlayerId.HasValue && entry.Key == ownPlayerId.Value);
            }
            else SizeLadderColumns(row, width);
        }
        // The header is sized with the same width so its columns line up with the rows.
        SizeLadderColumns(ladderColumnHeader, width);
    }
    /// <summary>
    /// Defaults to 1280, which is always the non-compact layout.
    /// </summary>
    private void SizeLadderColumns(Grid row) { SizeLadderColumns(row, 1280); }
    private void SizeLadderColumns(Grid row, double width) {
        while (row.ColumnDefinitions.Count < 4) row.ColumnDefinitions.Add(new ColumnDefinition());
        // For example width 1100 is compact: 48, star, then 130 and 0 on the score board, or 150
        // and 188 otherwise.
        bool compact = width < 1130;
        row.ColumnDefinitions[0].Width = new GridLength(compact ? 48 : 56);
        row.ColumnDefinitions[1].Width = new GridLength(1, GridUnitType.Star);
        row.ColumnDefinitions[2].Width = new GridLength(ladderBoard == "score" ? (compact ? 130 : 180) : (compact ? 150 : 190));
        // A zero width hides the match-count column on the score board.
        row.ColumnDefinitions[3].Width = new GridLength(ladderBoard == "score" ? 0 : (compact ? 188 : 230));
    }
    private void ShowLadderExplanation(Button anchor) {
        var panel = new StackPanel();
        panel.Children.Add(T(L.T("榜单说明"), 16, ElectronDesktopTheme.Ink, true));
        var status = ladderSeason == null ? null : V(ladderSeason, "status");
        // Any status other than ONGOING or FINAL, including null, gets the settling label.
        var label = ladderSeason == null ? L.T("公开积分榜") : V(ladderSeason, "name") + " · " + L.T(status == "ONGOING" ? "进行中" : status == "FINAL" ? "最终排名" : "结算中");
        foreach (var copy in new[] { label, L.T(status == "FINAL" ? "按赛季最终名次排序" : "当前积分排序 · 列表位置不代表实时绝对名次"), L.T("搜索仅作用于已读取的榜单，可继续读取更多玩家。") }) {
            var text = T(copy, 13, LadderQuiet, false); text.TextWrapping = TextWrapping.Wrap; text.Margin = new Thickness(0, 12, 0, 0); panel.Children.Add(text);
        }
        ShowUsagePopup(anchor, panel, 360, null, 0);
    }
    private static string FormatLadderCount(object value) {
        string number; decimal parsed;
        // Null gives a dash; text that parses as a number is shown with group separators and no
        // decimals in L.Culture, so 12345 becomes "12,345" in an English-style culture; anything
        // else is returned unchanged.
        return value == null ? "—" : decimal.TryParse(number = System.Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Number, CultureInfo.InvariantCulture, out parsed) ? parsed.ToString("N0", L.Culture) : number;
    }
    /// <summary>
    /// Shows recorded matches over total matches, each formatted like a count, for example "12 /
    /// 30".
    /// </summary>
    private static string LadderSecondary(IDictionary<string, object> item) { return FormatLadderCount(Get(item, "recordedMatches")) + " / " + FormatLadderCount(Get(item, "matches")); }
}
}

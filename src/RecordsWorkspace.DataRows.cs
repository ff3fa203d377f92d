/*
 * Builds and updates the rows of the ranking ladder, hero and ability statistics, and the wallet
 * balance and recharge history. All of it lives in one shared view state. Each async read carries
 * a request number, and results are applied only while that number still equals epoch and the
 * workspace is not stopped, so a stale response cannot overwrite newer data. Ladder rows are
 * nested grids inside borders, and ladderViews maps each player id to its grid. That map lets the
 * locate, focus and own-player marking steps find a row again. Wallet reads run the balance and
 * recharge reads in parallel, and each read records its own failure code.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.Win32;

namespace SelreRa
{
sealed partial class RecordsWorkspace : Grid
{
    /// <summary>
    /// Builds one ladder row: a three-column grid (rank, name, value) inside a bottom-ruled Border
    /// inside a focusable LadderPlayerRow frame. LadderFrame depends on this exact nesting. The row
    /// dictionary is stored in data.Tag so MarkLadderPlayer can rebuild the name and tooltip later.
    /// A repeated playerId overwrites the earlier entry in ladderViews.
    /// </summary>
    FrameworkElement CreateLadderRow(IDictionary<string, object> row, int index)
    {
        int id = Int(Get(row, "playerId"));
        Grid data = DataGrid(false);
        data.MinHeight = 64;
        DataCell(data, T("", 14, Muted, false), 0);
        DataCell(data, T("", 16, Ink, false), 1);
        DataCell(data, T("", 18, Ink, true), 2, true);
        var frame = new LadderPlayerRow { BorderThickness = new Thickness(1), BorderBrush = Brushes.Transparent, Padding = new Thickness(27, 0, 27, 0), Child = new Border { Child = data, BorderBrush = B("#252B32"), BorderThickness = new Thickness(0, 0, 0, 1) } };
        AccessibleInfo(frame, "");
        ((ToolTip)frame.ToolTip).Placement = PlacementMode.Bottom;
        var rowTip = (ToolTip)frame.ToolTip;
        // Show the row tooltip without a popup animation.
        rowTip.Resources[SystemParameters.ToolTipPopupAnimationKey] = PopupAnimation.None;
        // Tracks the tooltip that is currently open so CloseLadderTip can close it before another
        // row's tip opens. The Closed handler clears the field only when it still points at this
        // tip.
        rowTip.Opened += (_, __) => ladderOpenTip = rowTip;
        rowTip.Closed += (_, __) => { if (ReferenceEquals(ladderOpenTip, rowTip)) ladderOpenTip = null; };
        frame.Unloaded += (_, __) => { if (frame.ToolTip is ToolTip tip) tip.IsOpen = false; };
        ladderViews[id] = data;
        data.Tag = row;
        // A final score season shows the server rank, and every other case shows the list
        // position. For example, index 0 gives "1" no matter what rank the row reports.
        data.Children.OfType<TextBlock>().First(t => Grid.GetColumn(t) == 0).Text = (ladderBoard == "score" && ladderSeason != null && V(ladderSeason, "status") == "FINAL" ? Int(Get(row, "rank")) : index + 1).ToString(CultureInfo.InvariantCulture);
        data.Children.OfType<TextBlock>().First(t => Grid.GetColumn(t) == 2).Text = LadderValue(row);
        MarkLadderPlayer(data, ownPlayerId.HasValue && id == ownPlayerId.Value);
        if (index >= 3) SizeLadderColumns(data, content.Width);
        return frame;
    }
    /// <summary>
    /// Does nothing for an index outside ladderData, which includes the -1 that FindIndex returns
    /// when the player is absent. The search filter is cleared first so the target row is not
    /// hidden.
    /// </summary>
    void FocusLadderIndex(int index)
    {
        if (index < 0 || index >= ladderData.Count) return;
        if (ladderSearch != null && ladderSearch.Text.Length > 0) ladderSearch.Clear();
        // Rows from index 3 on are brought into view at index - 3, matching the index >= 3
        // threshold in CreateLadderRow.
        if (index >= 3) ladderEntries.BringIndexIntoView(index - 3);
        if (ladderViews.TryGetValue(Int(Get(ladderData[index], "playerId")), out Grid row)) FocusLadderRow(row);
    }
    /// <summary>
    /// Walks up from the data grid through the inner ruled Border to the outer frame built in
    /// CreateLadderRow.
    /// </summary>
    static Border LadderFrame(Grid row) { return (Border)((Border)row.Parent).Parent; }
    /// <summary>
    /// b is declared before it is assigned so the click handler can capture it. The button is
    /// re-enabled and refocused only if its own request is still the current epoch, so a newer read
    /// keeps control.
    /// </summary>
    Button LadderReadAction(bool append) { Button b = null; b = new Button { Content = L.T(append ? "继续读取榜单" : "刷新"), Template = LauncherGlyphs.ActionTemplate(append ? "more" : "refresh") }; b.Click += async (_, __) => { int request = ++epoch; b.IsEnabled = false; await (append ? ReadLadderAsync(true, request) : ReadSeasonLadderAsync(false, request, true)); if (!stopped && request == epoch) { b.IsEnabled = true; b.Focus(); } }; return b; }
    /// <summary>
    /// Scrolls the row's frame to the top of reportScroll, then focuses it and opens its tooltip.
    /// </summary>
    void FocusLadderRow(Grid row)
    {
        CloseLadderTip();
        var frame = LadderFrame(row);
        // Layout is flushed before TranslatePoint so the measured offset is current. It is flushed
        // again after scrolling so the frame is in place before it takes focus and the tip is
        // placed on it.
        reportScroll.UpdateLayout();
        double top = frame.TranslatePoint(new Point(), content).Y;
        reportScroll.ScrollToVerticalOffset(top);
        reportScroll.UpdateLayout();
        frame.Focus();
        var tip = (ToolTip)frame.ToolTip;
        tip.PlacementTarget = frame;
        tip.IsOpen = true;
    }
    void CloseLadderTip()
    {
        if (ladderOpenTip != null) ladderOpenTip.IsOpen = false;
    }
    void LocateLadderPlayer()
    {
        // Runs only for the current request and only when the player's own id is known.
        if (!LadderCurrent(epoch) || !ownPlayerId.HasValue) return;
        FocusLadderIndex(ladderData.FindIndex(row => Int(Get(row, "playerId")) == ownPlayerId.Value));
    }
    void UpdateLadderActions()
    {
        // Returns early until both buttons exist, since this can run before the toolbar is built.
        if (ladderRefresh == null || ladderMore == null) return;
        ladderRefresh.IsEnabled = ladderMore.IsEnabled = !ladderBusy;
        bool canLocate = ownPlayerId.HasValue && ladderPlayers.Contains(ownPlayerId.Value);
        // Locate is allowed when the player's own row is already loaded. It is also allowed when
        // more pages remain (ladderCursor) and further data can still be read, either in demo mode
        // or with a ready identity.
        ladderLocate.IsEnabled = !ladderBusy && (canLocate || (ladderCursor != null && (demo || (identity != null && identity.QueryReady))));
        ladderCount.Text = ladderFiltering ? L.F("{0} / {1} 位玩家", ladderVisible.Count, ladderData.Count) : L.F("已加载 {0} 位玩家", ladderData.Count);
        // The note picks the first match: marked in the list, identity still pending, id known but
        // not loaded yet, or no id at all.
        ladderIdentityNote.Text = L.T(canLocate ? "本人已在列表中标记。" : ladderIdentityPending ? "正在确认本人位置…" : ownPlayerId.HasValue ? "本人暂未出现在已加载列表中。" : "本人标记暂不可用，仍可浏览榜单。");
        ladderIdentityNote.Visibility = ladderLoaded ? Visibility.Visible : Visibility.Collapsed;
        ladderLocate.ToolTip = canLocate ? L.T("在当前列表中查看本人。") : ladderIdentityNote.Text;
        ladderRefresh.Content = L.T(ladderBusy ? "正在读取天梯…" : "刷新");
        AutomationProperties.SetName(ladderRefresh, Convert.ToString(ladderRefresh.Content));
        ladderMore.Content = L.T(ladderFailure != null && ladderFailedAppend ? "重试加载" : "继续读取榜单");
        AutomationProperties.SetName(ladderMore, Convert.ToString(ladderMore.Content));
        ladderMore.Visibility = ladderLoaded && ladderCursor != null ? Visibility.Visible : Visibility.Collapsed;
        // A failed first load or refresh shows ladderError, and a failed append shows
        // ladderAppendError. Only one of the two is ever visible.
        ladderError.Visibility = ladderFailure != null && !ladderFailedAppend ? Visibility.Visible : Visibility.Collapsed;
        ladderAppendError.Visibility = ladderFailure != null && ladderFailedAppend ? Visibility.Visible : Visibility.Collapsed;
        if (ladderFailure != null) (ladderFailedAppend ? ladderAppendError : ladderError).Text = L.T(ladderFailedAppend ? "后续天梯暂不可用，已保留当前列表。" : ladderLoaded ? "天梯未能刷新，仍显示上次读取结果。" : "暂时无法读取天梯，请重试刷新。") + " " + ErrorText(ladderFailure);
        UpdateLadderSeasonStatus();
    }
    /// <summary>
    /// Marks or unmarks a row as the player's own. Names and values turn Gold and the demo or
    /// own-player suffix is added. The automation name and tooltip text are rebuilt from the row
    /// dictionary in Tag.
    /// </summary>
    void MarkLadderPlayer(Grid row, bool mine)
    {
        // If the rank text does not parse, rank stays 0, and StyleLadderEntry receives that value.
        int rank; int.TryParse(row.Children.OfType<TextBlock>().First(t => Grid.GetColumn(t) == 0).Text, out rank);
        // Cells tagged ladder-score-label sit in the same columns, so they are excluded to pick
        // the name and value text blocks.
        TextBlock name = row.Children.OfType<TextBlock>().First(t => !Equals(t.Tag, "ladder-score-label") && Grid.GetColumn(t) == 1);
        name.Text = LadderPlayerName((IDictionary<string, object>)row.Tag) + (mine ? " · " + L.T(demo ? "演示玩家" : "本人") : "");
        name.Foreground = mine ? Gold : Ink;
        foreach (TextBlock value in row.Children.OfType<TextBlock>().Where(t => !Equals(t.Tag, "ladder-score-label") && Grid.GetColumn(t) == 2)) value.Foreground = mine ? Gold : Ink;
        string rankText = row.Children.OfType<TextBlock>().First(t => Grid.GetColumn(t) == 0).Text;
        // The score board announces seasonScore, using a different label when webQuerySelected is
        // set. Other boards announce ValueLabel with the formatted LadderValue.
        string metric = ladderBoard != "score"
            ? L.F("列表序号 {0} · {1} · {2} {3}", rankText, name.Text, ValueLabel, LadderValue((IDictionary<string, object>)row.Tag))
            : L.F(webQuerySelected ? "列表序号 {0} · {1} · 积分 {2}" : "列表序号 {0} · {1} · 赛季积分 {2}", rankText, name.Text, V((IDictionary<string, object>)row.Tag, "seasonScore"));
        Border frame = LadderFrame(row);
        AutomationProperties.SetName(frame, metric);
        ((TextBlock)((ToolTip)frame.ToolTip).Content).Text = metric;
        StyleLadderEntry(row, rank, mine);
    }
    /// <summary>
    /// Shows the percent text and, for a value in [0, 1], a 4-pixel bar below it. A null or
    /// out-of-range value shows text only.
    /// </summary>
    static FrameworkElement StatisticRate(object value, Brush color)
    {
        var stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Stretch };
        var text = T(Percent(value), 24, Ink, true);
        text.TextAlignment = TextAlignment.Left;
        text.TextTrimming = TextTrimming.None;
        text.TextWrapping = TextWrapping.Wrap;
        stack.Children.Add(text);
        if (value == null) return stack;
        decimal n = Convert.ToDecimal(value, CultureInfo.InvariantCulture);
        if (n < 0 || n > 1) return stack;
        var bar = new Grid { Height = 4, Margin = new Thickness(0, 10, 0, 0), Background = B("#303841"), Tag = "statistics-rate-bar" };
        // The two star columns split the bar in proportion. For example, 0.35 gives a filled width
        // of 0.35* and an empty width of 0.65*, so 35% is filled.
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength((double)n, GridUnitType.Star) });
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength((double)(1 - n), GridUnitType.Star) });
        bar.Children.Add(new Border { Background = color });
        stack.Children.Add(bar);
        return stack;
    }
    static FrameworkElement StatisticsComparison(string title, object value)
    {
        var stack = new StackPanel { Margin = new Thickness(0, 0, 12, 0) };
        stack.ToolTip = L.T(title);
        // The title "选择率" gets a Gold bar, and every other title gets Win.
        stack.Children.Add(StatisticRate(value, title == "选择率" ? Gold : Win));
        return stack;
    }
    /// <summary>
    /// A statistics grid gets six sized columns, is sized to content.Width - 56 (584 while the
    /// width is NaN) and is kept in statisticsGrids. A ladder grid is fixed at 70 | star | 180.
    /// </summary>
    Grid DataGrid(bool statistics)
    {
        var grid = new Grid();
        if (statistics)
        {
            for (int i = 0; i < 3; i++) grid.ColumnDefinitions.Add(new ColumnDefinition());
            SizeStatisticsGrid(grid, double.IsNaN(content.Width) ? 584 : content.Width - 56);
            statisticsGrids.Add(grid);
        }
        else
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70) });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(180) });
        }
        return grid;
    }
    /// <summary>
    /// Adds missing columns up to six, then sets them for the width, using a floor of 820.
    /// </summary>
    static void SizeStatisticsGrid(Grid grid, double width)
    {
        while (grid.ColumnDefinitions.Count < 6) grid.ColumnDefinitions.Add(new ColumnDefinition());
        width = Math.Max(820, width);
        bool phone = width < 1130;
        // Below 1130 five columns are fixed and the first takes the rest. For width 900 that gives
        // 280, 112, 160, 192, 120, 36, which sums to 900. At 1130 or more the fractions sum to 1,
        // so 1200 gives 336, 144, 240, 264, 168, 48.
        double[] columns = phone ? new[] { width - 620, 112, 160, 192, 120, 36 } : new[] { width * .28, width * .12, width * .20, width * .22, width * .14, width * .04 };
        for (int i = 0; i < 6; i++) grid.ColumnDefinitions[i].Width = new GridLength(columns[i]);
    }
    void UpdateDataHeaderMaterial()
    {
        // Page 4 is the wallet page checked in WalletCurrent, and only that page gets the Panel
        // header background.
        dataHeader.Background = page == 4 ? Panel : Brushes.Transparent;
    }
    static void DataCell(Grid row, FrameworkElement child, int column, bool numeric = false)
    {
        child.Margin = new Thickness(12, 8, 12, 8); child.VerticalAlignment = VerticalAlignment.Center;
        // Right alignment applies only to text blocks marked numeric, and other elements keep
        // their own alignment.
        if (child is TextBlock value && numeric) value.TextAlignment = TextAlignment.Right;
        Grid.SetColumn(child, column); row.Children.Add(child);
    }
    void ShowFreshness(IDictionary<string, object> data)
    {
        var freshness = Get(data, "freshness") as IDictionary<string, object>;
        var sync = Get(data, "sync") as IDictionary<string, object>;
        string origin = V(freshness, "source");
        // documentedIntegration overrides the source label. Otherwise "query" and "primary" map to
        // their own labels and any other source gets the generic one.
        source.Text = L.T(documentedIntegration ? "联调快照 · HTTP" : (origin == "query" ? "查询快照" : origin == "primary" ? "主库查询" : "服务数据"));
        // Without sync data the query time is shown. With sync data the label switches to the
        // delay wording only when stale is a true bool.
        status.Text = sync == null ? L.T("查询时间") + " " + Time(Get(freshness, "queriedAt")) : L.T(Get(sync, "stale") is bool && (bool)Get(sync, "stale") ? "统计更新延迟" : "数据同步时间") + " " + Time(Get(sync, "sourceReadStartedAt"));
    }

    void RenderStatistics(bool abilities, IDictionary<string, object>[] available)
    {
        RenderDesktopStatistics(abilities, available);
    }
    /// <summary>
    /// Null values always sort last, in either direction, because the first key orders rows with a
    /// value first. The key column then breaks ties by ordinal comparison, so equal values keep a
    /// fixed order. For example, the descending values 0.5, null, 0.7 become 0.7, 0.5, null.
    /// </summary>
    static IEnumerable<IDictionary<string, object>> SortStatistics(IEnumerable<IDictionary<string, object>> rows, string column, bool descending, string key)
    {
        Func<IDictionary<string, object>, decimal?> value = row => Get(row, column) == null ? (decimal?)null : Convert.ToDecimal(Get(row, column), CultureInfo.InvariantCulture);
        var ordered = rows.OrderBy(row => !value(row).HasValue);
        return (descending ? ordered.ThenByDescending(value) : ordered.ThenBy(value)).ThenBy(row => V(row, key), StringComparer.Ordinal);
    }
    bool WalletCurrent(int request)
    {
        return !stopped && page == 4 && request == epoch;
    }
    static Grid WalletGrid()
    {
        var grid = new Grid { MinHeight = 62 };
        foreach (int width in new[] { 190, 130, 130 }) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(width) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        return grid;
    }
    Task<IDictionary<string, object>> ReadWalletDataAsync(string path, CancellationToken token)
    {
        // Live mode goes to the query service. Demo mode honors cancellation and then returns
        // fixed data: a balance of 12800, shown as 128.00, or six recharges a week apart with no
        // next page.
        if (!demo) return query.GetAsync(path, token);
        token.ThrowIfCancellationRequested();
        return Task.FromResult<IDictionary<string, object>>(path == "/v1/player/balance"
            ? D("balance", 12800)
            : D("items", Enumerable.Range(0, 6).Select(i => D(
                "id", 100 - i, "rechargeTime", new DateTimeOffset(2026, 10, 22, 18, 0, 0, TimeSpan.FromHours(8)).AddDays(-(i * 7)).ToString("o"), "amount", 3000,
                "shellCoinNumber", 3000, "orderId", "DEMO-ORDER-1000" + (1 + i))).ToArray(),
                "nextBeforeId", null));
    }
    /// <summary>
    /// Returns false for anything but a 401 or 403 WorkspaceQueryException. Otherwise it returns
    /// true even for a stale request, so callers stop handling that error. Only the current request
    /// resets the connection and shows the failure.
    /// </summary>
    bool AuthorizationFailed(int request, Exception error)
    {
        var failure = error as WorkspaceQueryException;
        if (failure == null || (failure.Status != 401 && failure.Status != 403)) return false;
        if (!stopped && request == epoch)
        {
            // ResetConnection would clear the identity and the account text, so both are saved and
            // restored around it.
            var kept = identity; var account = this.account.Text;
            ResetConnection(); identity = kept; this.account.Text = account;
            PageFailure = failure.Status; ShowConnection(error); SyncNavigationStyle();
        }
        return true;
    }
    static string WalletError(Exception error)
    {
        var failure = error as WorkspaceQueryException;
        return failure != null && failure.Status == 404 ? L.T("尚未找到当前账号的玩家资料") : ErrorText(error);
    }
    /// <summary>
    /// Demo mode gets a fixed label. Sync data is preferred over the plain query time, and the
    /// stale flag counts only when it is a true bool.
    /// </summary>
    string WalletFreshness(IDictionary<string, object> data)
    {
        if (demo) return L.T("演示数据");
        var freshness = Get(data, "freshness") as IDictionary<string, object>;
        var sync = Get(data, "sync") as IDictionary<string, object>;
        if (sync != null)
        {
            bool stale = sync != null && Get(sync, "stale") is bool && (bool)Get(sync, "stale");
            return L.T(stale ? "数据更新延迟" : "数据同步时间") + " " + DisplayTime(Get(sync, "sourceReadStartedAt"), "yyyy-MM-dd HH:mm:ss");
        }
        return L.T("查询时间") + " " + DisplayTime(Get(freshness, "queriedAt"), "yyyy-MM-dd HH:mm:ss");
    }
    /// <summary>
    /// A balance failure takes precedence over a recharge failure for PageFailure. Demo text is
    /// shown only when neither read has failed.
    /// </summary>
    void UpdateWalletStatus()
    {
        PageFailure = walletBalanceFailure ?? rechargeFailure;
        if (PageFailure != null) status.Text = L.T("部分数据暂不可用，请在对应区域重试");
        else if (demo) status.Text = L.T("离线演示 · 虚构玩家与对局，不代表当前Steam账户战绩");
    }
    FrameworkElement RechargeRow(IDictionary<string, object> data)
    {
        var grid = WalletGrid();
        // Amount is divided by 100 with two decimals, so 3000 becomes 30.00. Shell coins are shown
        // whole with up to two decimals.
        string[] values = new[] { DisplayTime(Get(data, "rechargeTime"), "yyyy-MM-dd HH:mm"), WalletNumber(Get(data, "amount"), 100, "N2"), WalletNumber(Get(data, "shellCoinNumber"), 1, "#,0.##"), V(data, "orderId") };
        for (int column = 0; column < values.Length; column++) { var t = T(values[column], column == 1 || column == 2 ? 16 : 13, column == 1 || column == 2 ? Ink : Muted, column == 2); if (column == 3) { t.TextWrapping = TextWrapping.Wrap; t.TextTrimming = TextTrimming.None; } AccessibleInfo(t, values[column]); DataCell(grid, t, column, column == 1 || column == 2); }
        // Tag keeps the raw, undivided amount, the id and the displayed strings for selection and
        // detail views.
        return new Border { Child = grid, Tag = new WalletOrderRow { Id = Int(Get(data, "id")), Amount = Convert.ToDecimal(Get(data, "amount"), CultureInfo.InvariantCulture), Values = values }, BorderBrush = ElectronDesktopTheme.Line, BorderThickness = new Thickness(0, 0, 0, 1), Background = ElectronDesktopTheme.Room };
    }
    static string WalletNumber(object value, decimal divisor, string format)
    {
        // Null shows "—". A value that does not parse throws InvalidDataException instead of
        // displaying. Parsing is invariant and output uses L.Culture.
        if(value==null)return"—";decimal raw;if(!decimal.TryParse(Convert.ToString(value,CultureInfo.InvariantCulture),NumberStyles.Float,CultureInfo.InvariantCulture,out raw))throw new InvalidDataException("Wallet amount is invalid");return(raw/divisor).ToString(format,L.Culture);
    }
    void AddCell(Grid row, FrameworkElement child, int column)
    {
        // battle-player rows use a 1-pixel vertical margin, and other rows use 4.
        child.Margin = new Thickness(8, row.Uid == "battle-player" ? 1 : 4, 4, row.Uid == "battle-player" ? 1 : 4);
        child.VerticalAlignment = VerticalAlignment.Center;
        // The first cell of a battle row is wrapped in a Border with the row's background, or
        // Ground when the row has none. It is raised to ZIndex 10 and added to frozenCells.
        if (column == 0 && Equals(row.Tag, "battle"))
        {
            var cell = new Border { Background = row.Background ?? Ground, Child = child };
            Grid.SetColumn(cell, 0);
            System.Windows.Controls.Panel.SetZIndex(cell, 10);
            row.Children.Add(cell); frozenCells.Add(cell); return;
        }
        Grid.SetColumn(child, column); row.Children.Add(child);
    }
    static void AccessibleInfo(FrameworkElement element, string name)
    {
        element.Focusable = true;
        AutomationProperties.SetName(element, name);
        var tip = new ToolTip { Content = new TextBlock { Text = name, TextWrapping = TextWrapping.Wrap, MaxWidth = 440 } };
        ModernControls.ConfigureText(tip);
        element.ToolTip = tip;
        element.GotKeyboardFocus += (_, __) =>
        {
            // GotKeyboardFocus also fires when a child gains focus. A ladder row therefore opens
            // its tip only when the frame itself has focus.
            if (element is LadderPlayerRow && !element.IsKeyboardFocused) return;
            tip.PlacementTarget = element;
            tip.IsOpen = true;
            // Border elements get a Gold focus outline, which is cleared when focus leaves.
            if (element is Border border) border.BorderBrush = Gold;
        };
        element.LostKeyboardFocus += (_, __) => { tip.IsOpen = false; if (element is Border border) border.BorderBrush = Brushes.Transparent; };
    }
}
}

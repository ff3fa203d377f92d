/*
 * Builds and drives the match-history rail. BuildHistoryTools creates the search box, the win/loss
 * filter menu and the clear and empty-state controls. Each search or filter change runs
 * ApplyHistoryFilter, which sets the ListBox view filter, re-selects the displayed report and then
 * calls UpdateRecordBrowseControls to refresh the counts and the previous/next buttons. MoveBattle
 * steps through the filtered list and awaits a read of the new selection. PrepareDesktopHistoryRow
 * draws each row. The static helpers turn loosely typed dictionary values into display text,
 * Capture saves the grid as a PNG, and Stop tears down shared state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Xml.Linq;

namespace SelreRa {
internal sealed partial class RecordsWorkspace : Grid {
    /// <summary>
    /// For non-honors pictures the image is 2px smaller than its frame so it fits inside the 1px
    /// border. Honors pictures get no border, a transparent background and Uniform stretch. Loading
    /// waits for Loaded and gets a fresh token each time. The callback checks both the token and
    /// IsLoaded, so a bitmap that arrives after unloading is dropped.
    /// </summary>
    private FrameworkElement Picture(string kind, string value, int width, int height) {
        Image image = new Image { Width = kind == "honors" ? width : width - 2, Height = kind == "honors" ? height : height - 2, Stretch = kind == "honors" ? Stretch.Uniform : Stretch.UniformToFill };
        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
        Border frame = new Border { Width = width, Height = height, Child = image, Background = kind == "honors" ? Brushes.Transparent : Ground, BorderBrush = B("#47515A"), BorderThickness = new Thickness(kind == "honors" ? 0 : 1) };
        CancellationTokenSource read = null;
        frame.Loaded += async delegate {
            read = new CancellationTokenSource();
            CancellationToken token = read.Token;
            try {
                BitmapSource source = await images.LoadAsync(QueryGameCatalog.Icon(kind, value), WorkspaceImages.Pixels(frame, width), token);
                if (!token.IsCancellationRequested && frame.IsLoaded) image.Source = source;
            } catch (OperationCanceledException) { }
        };
        // Unloading cancels the pending read and releases the bitmap. A later Loaded starts a new
        // read with a new token.
        frame.Unloaded += delegate {
            if (read != null) read.Cancel();
            image.Source = null;
        };
        return frame;
    }

    /// <summary>
    /// UpdateLayout runs first so ActualWidth and ActualHeight are current. Pixel size and DPI are
    /// scaled by the device matrix. For example, an 800x600 grid at 150% scaling (M11 = M22 = 1.5)
    /// becomes a 1200x900 bitmap at 144 DPI. With no presentation source the identity matrix gives
    /// 96 DPI. File.Create overwrites an existing file.
    /// </summary>
    public void Capture(string path) {
        UpdateLayout();
        Rect visualBounds = LayoutTransform.TransformBounds(new Rect(0, 0, ActualWidth, ActualHeight));
        PresentationSource presentation = PresentationSource.FromVisual(this);
        System.Windows.Media.Matrix device = presentation == null || presentation.CompositionTarget == null ? System.Windows.Media.Matrix.Identity : presentation.CompositionTarget.TransformToDevice;
        RenderTargetBitmap bitmap = new RenderTargetBitmap((int)Math.Ceiling(visualBounds.Width * device.M11), (int)Math.Ceiling(visualBounds.Height * device.M22), 96 * device.M11, 96 * device.M22, PixelFormats.Pbgra32);
        bitmap.Render(this);
        PngBitmapEncoder encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using (FileStream stream = File.Create(path)) encoder.Save(stream);
    }
    /// <summary>
    /// Sets stopped, closes menus, detaches and cancels every outstanding read. The summary read is
    /// cancelled only while optionalSummary is still running. Query and images are disposed after
    /// the cancellations.
    /// </summary>
    public void Stop() { stopped = true; DisposeBrowserReturn(); CloseAccountMenu(false); if (windowMenu != null) windowMenu.IsOpen = false; DetachLauncher(); epoch++; accountWatch.Stop(); lifetime.Cancel(); selection.Cancel(); reportRead.Cancel(); latestRead.Cancel(); if (!optionalSummary.IsCompleted) summaryRead.Cancel(); if (query != null) query.Dispose(); images.Dispose(); }

    /// <summary>
    /// Freezing makes the brush immutable, so it can be shared between rows and used from any
    /// thread. An invalid colour string throws from ColorConverter.
    /// </summary>
    private static Brush B(string value) { SolidColorBrush brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(value)); brush.Freeze(); return brush; }
    /// <summary>
    /// An angle of 90 makes the gradient vertical, running from first at the top to last at the
    /// bottom.
    /// </summary>
    private static Brush Shade(string first, string last) { LinearGradientBrush brush = new LinearGradientBrush((Color)ColorConverter.ConvertFromString(first), (Color)ColorConverter.ConvertFromString(last), 90); brush.Freeze(); return brush; }
    private static TextBlock T(string value, double size, Brush color, bool bold = false) { return new TextBlock { Text = value, FontSize = size, Foreground = color, FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center }; }
    /// <summary>
    /// Returns null both for a missing key and for a null dictionary, so callers cannot tell
    /// absence from a stored null.
    /// </summary>
    private static object Get(IDictionary<string, object> data, string key) { object value; return data != null && data.TryGetValue(key, out value) ? value : null; }
    /// <summary>
    /// Missing values display as "—". The invariant culture keeps numbers and dates in a fixed
    /// form, which the filter's string comparisons rely on.
    /// </summary>
    private static string V(IDictionary<string, object> data, string key) { object value = Get(data, key); return value == null ? "—" : Convert.ToString(value, CultureInfo.InvariantCulture); }
    /// <summary>
    /// Parses the invariant string form. "3.5", overflowing numbers and unparsable text all give 0,
    /// the same as a missing value.
    /// </summary>
    private static int Int(object value) { int number; return value != null && int.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), out number) ? number : 0; }
    /// <summary>
    /// Accepts only object[]. Any other collection type yields an empty array, and null elements
    /// stay null.
    /// </summary>
    private static string[] Strings(object value) { object[] items = value as object[]; return items == null ? new string[0] : items.Select(v => v == null ? null : Convert.ToString(v, CultureInfo.InvariantCulture)).ToArray(); }
    /// <summary>
    /// Elements that are not string-keyed dictionaries are skipped silently.
    /// </summary>
    private static IEnumerable<IDictionary<string, object>> Objects(object value) { object[] items = value as object[]; return items == null ? Enumerable.Empty<IDictionary<string, object>>() : items.OfType<IDictionary<string, object>>(); }
    /// <summary>
    /// Treats the value as a fraction: 0.5234 becomes 52.34, shown as "52.3%" using L.Culture's
    /// separator. Non-numeric values throw.
    /// </summary>
    private static string Percent(object value) { return value == null ? "—" : (Convert.ToDecimal(value, CultureInfo.InvariantCulture) * 100).ToString("0.0", L.Culture) + "%"; }
    /// <summary>
    /// The threshold is 10000 with the "w" suffix when L.Current is "zh", otherwise 1000 with "k".
    /// Outside "zh", 12345 becomes 12.345, which rounds to "12.3k". In "zh" it becomes 1.2345,
    /// shown as "1.2w". 999 stays "999". Negative numbers are always below the threshold and are
    /// never shortened.
    /// </summary>
    private static string Compact(object value) {
        if (value == null) return "—";
        decimal number = Convert.ToDecimal(value, CultureInfo.InvariantCulture);
        decimal threshold = L.Current == "zh" ? 10000 : 1000;
        return number < threshold ? number.ToString("0", L.Culture) : Math.Round(number / threshold, 1, MidpointRounding.AwayFromZero).ToString("0.#", L.Culture) + (L.Current == "zh" ? "w" : "k");
    }
    /// <summary>
    /// Adds "+" when Int is zero or more and then appends the raw value, so 12 gives "+12" and -5
    /// gives "-5". Unparsable text also gets "+", because Int returns 0 for it.
    /// </summary>
    private static string Signed(object value) { return value == null ? "—" : (Int(value) >= 0 ? "+" : "") + value; }
    private static string Time(object value) { return DisplayTime(value, "MM-dd HH:mm"); }
    /// <summary>
    /// Strings in one of the three exact zone-less formats are read as UTC+8. All other text goes
    /// through DateTimeOffset.TryParse. The result is converted to the machine's local time, so an
    /// exact-format 12:00:00 shows as 04:00 on a machine at UTC. Text that parses in neither way
    /// shows "—".
    /// </summary>
    private static string DisplayTime(object value, string format) {
        if (value == null) return "—";
        string text = Convert.ToString(value, CultureInfo.InvariantCulture);
        DateTime naive; DateTimeOffset time;
        if (DateTime.TryParseExact(text, new[] { "yyyy-MM-dd HH:mm:ss.FFFFFFF", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-ddTHH:mm:ss.FFFFFFF" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out naive)) time = new DateTimeOffset(DateTime.SpecifyKind(naive, DateTimeKind.Unspecified), TimeSpan.FromHours(8));
        else if (!DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out time)) return "—";
        return time.ToLocalTime().ToString(format, L.Culture);
    }
    /// <summary>
    /// Minutes are not wrapped into hours: 125 gives "02:05" and 3725 gives "62:05". The null check
    /// comes after Int, but Int already returns 0 for null.
    /// </summary>
    private static string Duration(object value) { int seconds = Int(value); return value == null ? "—" : (seconds / 60).ToString("00") + ":" + (seconds % 60).ToString("00"); }
    /// <summary>
    /// Query failures map by HTTP-style status. 403 splits on DeviceAuthorization into a
    /// service-refused message and a no-permission message. Other exceptions map only
    /// TimeoutException and the exact message "STEAM_LOGIN_REQUIRED". Everything else gets the
    /// generic retry text, so raw exception messages are never shown.
    /// </summary>
    private static string ErrorText(Exception error) { var query = error as WorkspaceQueryException; return query != null ? L.T(query.Status == 401 ? "查询连接已失效，请重新连接。" : query.Status == 403 ? (query.DeviceAuthorization ? "战绩服务未允许建立连接，请稍后重试。" : "当前账号尚未开通查询权限") : query.Status == 404 ? "查询接口或记录暂不可用" : query.Status == 429 ? "请求较频繁，请稍后重试" : "查询暂不可用，请重试") : L.T(error is TimeoutException ? "查询超时，请重试" : error.Message == "STEAM_LOGIN_REQUIRED" ? "请先登录所选Steam" : "查询暂不可用，请重试"); }

    /// <summary>
    /// Takes alternating key/value pairs. An odd count throws when reading the missing value, a
    /// duplicate key throws from Add, and a non-string key throws on the cast.
    /// </summary>
    private static IDictionary<string, object> D(params object[] values) { var result = new Dictionary<string, object>(); for (int i = 0; i < values.Length; i += 2) result.Add((string)values[i], values[i + 1]); return result; }
    /// <summary>
    /// Player 0 stands for the user. Outcome is 1 when Winner is 2, matching the "1" = win / "0" =
    /// loss encoding that the filter and rows read. The keys mirror those read by
    /// ApplyHistoryFilter and PrepareDesktopHistoryRow.
    /// </summary>
    private static IDictionary<string, object> DemoHistory(int id) {
        DemoBattle battle = LauncherDemoData.Battle(id, false);
        DemoBattlePlayer self = battle.Players[0];
        return D("reportId", id, "matchId", battle.MatchId, "heroes", new object[] { self.Hero }, "outcome", battle.Winner == 2 ? 1 : 0, "kills", self.Kills, "deaths", self.Deaths, "assists", self.Assists, "createdAt", battle.EndedAt.ToString("o"));
    }
    /// <summary>
    /// Team 2 kills fill radiantKills and team 3 kills fill direKills. A null hero or null items
    /// stay null. Abilities and Honors are cast directly, so they must be non-null. behaviorStatus
    /// is always "normal".
    /// </summary>
    private static IDictionary<string, object> DemoReport(int id) {
        DemoBattle battle = LauncherDemoData.Battle(id, false);
        return D("reportId", id, "endedAt", battle.EndedAt.ToString("o"), "winner", battle.Winner, "radiantKills", battle.TeamKills(2), "direKills", battle.TeamKills(3), "durationSeconds", battle.DurationSeconds, "mode", battle.Mode, "matchId", battle.MatchId, "players", battle.Players.Select(p => (object)D("team", p.Team, "isSelf", p.Self, "nickname", p.Name, "heroes", p.Hero == null ? null : new object[] { p.Hero }, "level", p.Level, "kills", p.Kills, "deaths", p.Deaths, "assists", p.Assists, "gold", p.Gold, "eloScore", p.Elo, "eloDelta", p.Delta, "abilities", p.Abilities.Cast<object>().ToArray(), "items", p.Items == null ? null : p.Items.Cast<object>().ToArray(), "heroDamage", p.HeroDamage, "buildingKills", p.BuildingKills, "damageTaken", p.DamageTaken, "behaviorStatus", "normal", "designations", p.Honors.Cast<object>().ToArray())).ToArray());
    }
    /// <summary>
    /// Known glyphs map to icon names and unknown ones fall back to "info". A null glyph gives a
    /// text button. The label is used for both the tooltip and the automation name, so icon-only
    /// buttons still have an accessible name.
    /// </summary>
    private static Button RecordButton(string label, string glyph, Action click) {
        string icon = glyph == "≡" ? "sliders" : glyph == "×" ? "close" : glyph == "↻" ? "refresh" : glyph == "‹" ? "chevron-left" : glyph == "›" ? "chevron-right" : glyph == "◎" ? "locate" : glyph == "⧉" ? "copy" : glyph == "ⓘ" ? "info" : null;
        Button button = new Button { Content = glyph == null ? (object)L.T(label) : LauncherGlyphs.Create(icon ?? "info", 15, ElectronDesktopTheme.Muted), Style = ElectronDesktopTheme.Style("Button"), FontSize = glyph == null ? 12 : 16, MinHeight = 28, Height = 28, Padding = new Thickness(glyph == null ? 8 : 3, 0, glyph == null ? 8 : 3, 0), ToolTip = L.T(label), Margin = new Thickness(2, 0, 0, 0) };
        if (glyph != null) button.Width = 30;
        AutomationProperties.SetName(button, L.T(label));
        button.Click += delegate { click(); };
        return button;
    }
    private void BuildHistoryTools(DockPanel rail) {
        StackPanel tools = new StackPanel { Margin = new Thickness(0, 0, 0, 4) };
        DockPanel queryTopBar = new DockPanel();
        // The button is created with an empty action because the real handler needs the button
        // itself as the menu's placement target.
        Button filter = RecordButton("筛选", "≡", delegate { });
        filter.Width = filter.Height = 32;
        // The menu is rebuilt on every click, so the check marks always reflect the current
        // historyResult. "" means all, "1" win, "0" loss and "?" unknown.
        filter.Click += delegate {
            ContextMenu menu = LauncherGlyphs.CreateMenu(); menu.PlacementTarget = filter;
            foreach (string result in new[] { "", "1", "0", "?" }) {
                string value = result;
                MenuItem item = new MenuItem { Header = L.T(value == "" ? "全部" : value == "1" ? "胜利" : value == "0" ? "失败" : "未知"), IsCheckable = true, IsChecked = value == historyResult };
                item.Click += delegate { historyResult = value; ApplyHistoryFilter(); };
                menu.Items.Add(item);
            }
            // Summary text is added as a disabled, non-clickable line, only once a summary exists.
            if (summary.Text != "—") menu.Items.Add(new MenuItem { Header = summary.Text, IsEnabled = false });
            menu.IsOpen = true;
        };
        // A WPF element may have only one logical parent, so latestMatches is removed from its old
        // panel before Add. Clearing its template lets the theme style's template take effect.
        if (latestMatches.Parent is System.Windows.Controls.Panel owner) owner.Children.Remove(latestMatches);
        latestMatches.ClearValue(Control.TemplateProperty);
        latestMatches.Style = ElectronDesktopTheme.Style("Button"); latestMatches.Width = latestMatches.Height = 32; latestMatches.Padding = new Thickness(2); latestMatches.Margin = new Thickness(3, 0, 0, 0); latestMatches.FontSize = 16;
        latestMatches.Content = LauncherGlyphs.Create("refresh", 15, ElectronDesktopTheme.Muted);
        // Right-docked buttons are added before the search host. This lets the search host, as the
        // last child, fill the remaining width, with refresh outermost.
        DockPanel.SetDock(latestMatches, Dock.Right); queryTopBar.Children.Add(latestMatches);
        DockPanel.SetDock(filter, Dock.Right); queryTopBar.Children.Add(filter);
        Grid searchHost = new Grid();
        TextBox search = new TextBox { Text = historySearch, MaxLength = 120, Style = ElectronDesktopTheme.Style("Input"), FontSize = 12, Height = 32, MinHeight = 32, Padding = new Thickness(5, 2, 5, 2), VerticalContentAlignment = VerticalAlignment.Center };
        AutomationProperties.SetName(search, L.T("英雄 / ID"));
        // The hint is overlaid on the TextBox and ignores hit testing, so clicks reach the box.
        // ApplyHistoryFilter shows the hint only while the search is empty.
        historySearchHint = T(L.T("英雄 / ID"), 12, Muted); historySearchHint.Margin = new Thickness(8, 0, 0, 0); historySearchHint.IsHitTestVisible = false;
        searchHost.Children.Add(search); searchHost.Children.Add(historySearchHint); queryTopBar.Children.Add(searchHost);
        tools.Children.Add(queryTopBar);
        DockPanel state = new DockPanel();
        historyFilterState = T("", 12, Muted);
        // Both clear buttons share this action. Clearing the text raises TextChanged and filters
        // once. The explicit call still matters when the text was already empty but a result
        // filter was set.
        Action clearFilter = delegate { historyResult = ""; search.Text = ""; ApplyHistoryFilter(); search.Focus(); };
        clearHistoryFilter = RecordButton("清除筛选", "×", clearFilter);
        DockPanel.SetDock(clearHistoryFilter, Dock.Right); state.Children.Add(clearHistoryFilter); state.Children.Add(historyFilterState);
        tools.Children.Add(state);
        historyEmpty = new StackPanel { Margin = new Thickness(8, 18, 8, 8), Visibility = Visibility.Collapsed };
        historyEmptyText = T("", 13, Muted); historyEmptyText.TextWrapping = TextWrapping.Wrap; historyEmpty.Children.Add(historyEmptyText);
        historyClearEmpty = RecordButton("清除筛选", null, clearFilter); historyClearEmpty.HorizontalAlignment = HorizontalAlignment.Left; historyClearEmpty.Margin = new Thickness(0, 8, 0, 0);
        historyEmpty.Children.Add(historyClearEmpty);
        tools.Children.Add(historyEmpty);
        // Subscribing after the box is initialised with historySearch means the initial text does
        // not trigger a filter. The call below sets the starting state instead.
        search.TextChanged += delegate { historySearch = search.Text; ApplyHistoryFilter(); };
        DockPanel.SetDock(tools, Dock.Top); rail.Children.Add(tools);
        ApplyHistoryFilter();
    }
    /// <summary>
    /// Saves choosing, holds it true while the filter and selection change, then restores the saved
    /// value rather than false. A call made while it is already set therefore leaves it set.
    /// </summary>
    private void ApplyHistoryFilter() {
        string needle = historySearch.Trim();
        bool active = needle.Length > 0 || historyResult.Length > 0;
        bool suppress = choosing; choosing = true;
        matches.Items.Filter = active ? (Predicate<object>)delegate(object value) {
            IDictionary<string, object> row = (IDictionary<string, object>)value;
            string outcome = V(row, "outcome");
            // "?" matches any outcome other than "1" or "0", including a missing value ("—").
            bool result = historyResult == "" || (historyResult == "?" ? outcome != "1" && outcome != "0" : outcome == historyResult);
            if (!result) return false;
            // Search is a case-insensitive substring match against the report ID, the match ID or
            // any resolved hero name. Clearing both the search and the result filter sets Filter
            // to null, which shows every item.
            return needle.Length == 0 || new[] { V(row, "reportId"), V(row, "matchId") }.Concat(Strings(Get(row, "heroes")).Select(h => HeroNames.Resolve(h))).Any(s => s != null && s.IndexOf(needle, StringComparison.CurrentCultureIgnoreCase) >= 0);
        } : null;
        // Re-selects the displayed report within the new view. If the filter hides it,
        // FirstOrDefault returns null and the selection is cleared.
        if (displayedReportId > 0) matches.SelectedItem = matches.Items.Cast<IDictionary<string, object>>().FirstOrDefault(r => Int(Get(r, "reportId")) == displayedReportId);
        choosing = suppress;
        historySearchHint.Visibility = historySearch.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        historyFilterState.Visibility = clearHistoryFilter.Visibility = active ? Visibility.Visible : Visibility.Collapsed; UpdateRecordBrowseControls();
    }
    private void UpdateRecordBrowseControls() {
        // Shows the visible count over the total, for example "3 / 10", plus the active result
        // filter.
        if (historyFilterState != null) historyFilterState.Text = L.F("已显示 {0} / {1}", matches.Items.Count, history.Count) + (historyResult == "" ? "" : " · " + L.T(historyResult == "1" ? "胜利" : historyResult == "0" ? "失败" : "未知"));
        if (historyFilterState != null && historyEmpty != null) {
            // The empty panel appears only after a load or once history exists, so it does not
            // flash before the first load. The top clear button is hidden while the empty panel
            // shows its own.
            bool empty = matches.Items.Count == 0 && (recordsLoaded || history.Count > 0);
            historyEmpty.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
            historyEmptyText.Text = L.T(history.Count > 0 ? "没有匹配的记录，请调整筛选。" : "暂无对局记录");
            historyClearEmpty.Visibility = history.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            clearHistoryFilter.Visibility = !empty && (historySearch.Trim().Length > 0 || historyResult.Length > 0) ? Visibility.Visible : Visibility.Collapsed;
        }
        int current = VisibleReportIndex();
        // The position is 1-based within the filtered view, or "—" when the displayed report is
        // hidden. Both step buttons stay disabled while latestBusy is set.
        if (matchPosition != null) matchPosition.Text = (current < 0 ? "—" : (current + 1).ToString()) + " / " + matches.Items.Count;
        if (previousBattle != null) previousBattle.IsEnabled = current > 0 && !latestBusy;
        if (nextBattle != null) nextBattle.IsEnabled = current >= 0 && current + 1 < matches.Items.Count && !latestBusy;
    }
    /// <summary>
    /// Scans the filtered Items in order. It returns -1 when nothing is displayed or when the
    /// displayed report is filtered out.
    /// </summary>
    private int VisibleReportIndex() {
        if (displayedReportId <= 0) return -1;
        for (int i = 0; i < matches.Items.Count; i++) if (Int(Get((IDictionary<string, object>)matches.Items[i], "reportId")) == displayedReportId) return i;
        return -1;
    }
    /// <summary>
    /// The row width is measured against ViewportWidth. Below 1050 the thumbnail is 44 wide in a
    /// 52px column, and the KDA/time line moves to a second 22px row spanning both columns.
    /// Otherwise the thumbnail is 52 wide and the line sits under the title.
    /// </summary>
    private void PrepareDesktopHistoryRow(ListBoxItem container, IDictionary<string, object> item) {
        string date = DisplayTime(Get(item, "createdAt"), "yyyy-MM-dd");
        string heroName = Strings(Get(item, "heroes")).FirstOrDefault();
        string hero = HeroNames.Resolve(heroName ?? "—");
        string outcome = V(item, "outcome");
        StackPanel group = new StackPanel { Margin = new Thickness(2, 0, 3, 0) };
        int index = matches.Items.IndexOf(item);
        // A date header appears for the first item, or when the previous item in the filtered view
        // falls on a different local date. This relies on the current order of matches.Items.
        if (index == 0 || (index > 0 && DisplayTime(Get((IDictionary<string, object>)matches.Items[index - 1], "createdAt"), "yyyy-MM-dd") != date)) {
            TextBlock dateLabel = T(date.Replace("-", "/"), 12, Muted, false); dateLabel.Margin = new Thickness(0, 4, 0, 3); group.Children.Add(dateLabel);
        }
        Grid row = new Grid { Height = 62, Margin = new Thickness(5, 0, 5, 0) };
        int heroWidth = ViewportWidth < 1050 ? 44 : 52;
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(heroWidth + 8) });
        row.ColumnDefinitions.Add(new ColumnDefinition());
        FrameworkElement thumb = Picture("heroes", heroName, heroWidth, 32); thumb.VerticalAlignment = VerticalAlignment.Center; row.Children.Add(thumb);
        StackPanel body = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(body, 1);
        DockPanel titleLine = new DockPanel();
        TextBlock result = T(L.T(outcome == "1" ? "胜利" : outcome == "0" ? "失败" : "未知"), 12, outcome == "1" ? Win : outcome == "0" ? Loss : Muted, true);
        DockPanel.SetDock(result, Dock.Right); titleLine.Children.Add(result); titleLine.Children.Add(T(hero, 13, Ink, true)); body.Children.Add(titleLine);
        DockPanel meta = new DockPanel { Margin = new Thickness(0, 4, 0, 0) };
        TextBlock endedTime = T(DisplayTime(Get(item, "createdAt"), "HH:mm"), 11, Muted, false); DockPanel.SetDock(endedTime, Dock.Right); meta.Children.Add(endedTime);
        TextBlock kda = T(V(item, "kills") + " / " + V(item, "deaths") + " / " + V(item, "assists"), 12, Ink, true); kda.TextTrimming = TextTrimming.None; meta.Children.Add(kda);
        row.Children.Add(body);
        if (ViewportWidth < 1050) {
            row.RowDefinitions.Add(new RowDefinition());
            row.RowDefinitions.Add(new RowDefinition { Height = new GridLength(22) });
            Grid.SetRow(meta, 1); Grid.SetColumnSpan(meta, 2); row.Children.Add(meta);
        } else body.Children.Add(meta);
        Border rowCard = new Border { CornerRadius = new CornerRadius(6), BorderThickness = new Thickness(1), Child = row };
        // Each trigger binds to the ancestor ListBoxItem's state. When triggers conflict the later
        // one wins, so keyboard focus overrides selection, which in turn overrides hover.
        Style cardStyle = new Style(typeof(Border));
        cardStyle.Setters.Add(new Setter(Border.BackgroundProperty, B("#1C1D22")));
        cardStyle.Setters.Add(new Setter(Border.BorderBrushProperty, Brushes.Transparent));
        foreach (var state in new[] { new { Prop = "IsMouseOver", Fill = "#292A30", Stroke = "#383940" }, new { Prop = "IsSelected", Fill = "#302D29", Stroke = "#A48750" }, new { Prop = "IsKeyboardFocusWithin", Fill = "#302D29", Stroke = "#E7CA92" } }) {
            DataTrigger trigger = new DataTrigger { Binding = new Binding(state.Prop) { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(ListBoxItem), 1) }, Value = true };
            trigger.Setters.Add(new Setter(Border.BackgroundProperty, B(state.Fill)));
            trigger.Setters.Add(new Setter(Border.BorderBrushProperty, B(state.Stroke)));
            cardStyle.Triggers.Add(trigger);
        }
        rowCard.Style = cardStyle;
        group.Children.Add(rowCard);
        container.Content = group;
        container.Template = RecentRowTemplate();
        container.MinHeight = 0;
        // The tag holds reportId as an int, or 0 when it is missing or unparsable.
        container.Tag = Int(Get(item, "reportId"));
        container.ToolTip = hero + " · " + L.T("收录时间") + " " + DisplayTime(Get(item, "createdAt"), "yyyy-MM-dd HH:mm") + " · " + V(item, "matchId");
    }
}
}

/*
 * Renders one match report into the content panel and feeds the season ladder. RenderBattle resets
 * the per-report state, adds a header row, then for teams 2 and 3 adds a side banner and one row
 * per player; RenderPlayer fills each row from the combat-stat, ability, equipment and honour
 * builders. Every row comes from BattleGrid, so all share the same ten columns sized to the report
 * scroller's viewport. ShowReportNotice and ClearReportNotice drive a banner tied to
 * pendingReportId for a report that is still loading or has failed. The ladder half reads season
 * rows, from the query service or a fixed demo set, and RenderLadder refreshes the rows, the empty
 * state, the status text and the failure code.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SelreRa
{
    internal sealed partial class RecordsWorkspace : Grid
    {
        /// <summary>
        /// Setting pendingReportId to 0 marks that no other report is awaited; this happens even
        /// when the notice element has not been built.
        /// </summary>
        private void ClearReportNotice() { pendingReportId = 0; if (reportNotice != null) reportNotice.Visibility = System.Windows.Visibility.Collapsed; }
        /// <summary>
        /// The scroll offset is captured first and restored after layout, so showing the notice
        /// does not push the visible report down. A null error means the report is still loading,
        /// so retry stays hidden; with an error, ErrorText is appended and retry is shown. The
        /// target line is found in history by reportId; if no entry or hero matches, a generic
        /// label replaces the hero name.
        /// </summary>
        private void ShowReportNotice(int id, Exception error) { if (reportNotice == null) return; double offset = reportScroll == null ? 0 : reportScroll.VerticalOffset; pendingReportId = id; reportNoticeText.Text = L.T(error == null ? "正在读取所选对局，当前仍显示原对局。" : "所选对局未加载，当前仍显示原对局。") + (error == null ? "" : " " + ErrorText(error)); IDictionary<string, object> report = history.FirstOrDefault(item => Int(Get(item, "reportId")) == id); string hero = report == null ? null : Strings(Get(report, "heroes")).FirstOrDefault(); reportNoticeTarget.Text = (string.IsNullOrEmpty(hero) ? L.T("所选对局") : HeroNames.Resolve(hero)) + " · " + L.T("收录时间") + " " + DisplayTime(Get(report, "createdAt"), "MM-dd HH:mm"); reportRetry.Visibility = error == null ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible; reportNotice.Visibility = System.Windows.Visibility.Visible; if (reportScroll != null) { reportScroll.UpdateLayout(); reportScroll.ScrollToVerticalOffset(offset); reportScroll.UpdateLayout(); } }
        /// <summary>
        /// State from the previous report (headers, self row, team anchors, open details) is
        /// cleared before anything is built, so no stale element references survive. If any player
        /// lacks itemSlots, the equipment header gets a suffix because that player falls back to
        /// the legacy list. Column 1 (KDA) and column 8 (behaviour) are centred, and the numeric
        /// columns 2 and 5–7 are right-aligned. The raised z-index keeps the header drawn above the
        /// rows added after it.
        /// </summary>
        private void RenderBattle(IDictionary<string, object> report) { battleHeaders.Clear(); IDictionary<string, object>[] players = Objects(Get(report, "players")).ToArray(); ReportPlayers = players.Length; CloseBattleDetails(); selfBattleRow = null; teamAnchors.Clear(); BuildBattleHeading(report, players); string[] labels = new[] { "玩家 / 积分", "KDA", "金币", "技能", "装备", "英雄伤害", "摧毁建筑", "承受伤害", "行为表现", "称号" }; bool unknownSlots = players.Any(p => Get(p, "itemSlots") == null); Grid columns = BattleGrid(); columns.MinHeight = 27; columns.Background = B("#202125"); for (int i = 0; i < labels.Length; i++) { TextBlock text = T(L.T(labels[i]) + (i == 4 && unknownSlots ? "  " + L.T("槽位未上报") : ""), 12, Muted, false); text.ToolTip = text.Text; if (i == 1 || i == 8) text.TextAlignment = TextAlignment.Center; else if (i == 2 || (i >= 5 && i <= 7)) text.TextAlignment = TextAlignment.Right; AddCell(columns, text, i); } System.Windows.Controls.Panel.SetZIndex(columns, 10); content.Children.Add(columns);
            // Only teams 2 and 3 are rendered; players with any other team value are skipped. The
            // banner shows the count out of five, for example "4/5", and an empty team gets a dash
            // placeholder.
            foreach (int team in new[] { 2, 3 }) { IDictionary<string, object>[] sidePlayers = players.Where(p => Int(Get(p, "team")) == team).ToArray(); Border side = new Border { Height = 23, Padding = new Thickness(8, 0, 8, 0), Background = B(team == 2 ? "#202E29" : "#302327") }; side.Child = T(L.T(team == 2 ? "天辉" : "夜魇") + "  " + sidePlayers.Length + "/5", 13, team == 2 ? Win : Loss, true); teamAnchors.Add(team, side); content.Children.Add(side); foreach (IDictionary<string, object> player in sidePlayers) RenderPlayer(player); if (sidePlayers.Length == 0) content.Children.Add(T("—", 22, Muted, false)); }
            // The header is paired with the last element added (the last player row, or team 3's
            // dash). ApplyFrozenColumns runs now and again at Loaded priority, once layout has
            // produced real widths.
            battleHeaders.Add(new KeyValuePair<Grid, FrameworkElement>(columns, (FrameworkElement)content.Children[content.Children.Count - 1])); ApplyFrozenColumns(); Dispatcher.BeginInvoke((Action)ApplyFrozenColumns, DispatcherPriority.Loaded);
        }
        /// <summary>
        /// All battle rows use ten equal columns and a 580 minimum width, then are sized to the
        /// viewport width, or to 0 when there is no scroller.
        /// </summary>
        private Grid BattleGrid() { Grid grid = new Grid { MinWidth = 580, Tag = "battle" }; for (int i = 0; i < 10; i++) grid.ColumnDefinitions.Add(new ColumnDefinition()); SizeBattleGrid(grid, reportScroll == null ? 0 : reportScroll.ViewportWidth); return grid; }
        /// <summary>
        /// Acts only on a Border wrapping a WrapPanel, the shape BuildIcons returns; any other
        /// element is left unchanged.
        /// </summary>
        private static void SizeIconGroup(FrameworkElement element, int width, int height) { Border shell = element as Border; WrapPanel panel = shell == null ? null : shell.Child as WrapPanel; if (panel == null) return; foreach (FrameworkElement icon in panel.Children) SizeBuildPicture(icon, width, height, false); }
        /// <summary>
        /// The icon may be a bare Border or a Button whose content is that Border. Pictures are set
        /// 2 smaller than their shell, so a 48×36 shell holds a 46×34 image. Text-only shells are
        /// resized only when fixedSlot is true.
        /// </summary>
        private static void SizeBuildPicture(FrameworkElement element, int width, int height, bool fixedSlot) { Button button = element as Button; Border shell = (button == null ? element : button.Content) as Border; if (shell == null) return; Image picture = shell.Child as Image; if (picture != null) { shell.Width = width; shell.Height = height; picture.Width = width - 2; picture.Height = height - 2; } else if (fixedSlot) { shell.Width = width; shell.Height = height; } }
        /// <summary>
        /// isSelf must be a real boolean true; any other value counts as not self. If several
        /// players are flagged, the last one becomes selfBattleRow.
        /// </summary>
        private void RenderPlayer(IDictionary<string, object> p) { bool self = Get(p, "isSelf") is bool && (bool)Get(p, "isSelf"); Grid row = BattleGrid(); row.Uid = "battle-player"; row.MinHeight = 49; row.Background = self ? B("#242B28") : B("#1D1E23"); if (self) selfBattleRow = row;
            Grid playerPanel = new Grid(); playerPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(69) }); playerPanel.ColumnDefinitions.Add(new ColumnDefinition());
            string hero = Strings(Get(p, "heroes")).FirstOrDefault();
            // The level badge is laid over the bottom-right corner of the 64×38 avatar.
            Grid avatarPanel = new Grid { Width = 64, Height = 38 }; avatarPanel.Children.Add(BattleAsset("heroes", hero, 64, 38)); TextBlock level = T(V(p, "level"), 11, Ink, true); level.Tag = "battle-level"; avatarPanel.Children.Add(new Border { Child = level, Background = Ground, BorderBrush = Gold, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(3, 0, 3, 0), HorizontalAlignment = System.Windows.HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom });
            StackPanel avatar = new StackPanel { VerticalAlignment = VerticalAlignment.Center }; avatar.Children.Add(avatarPanel); playerPanel.Children.Add(avatar);
            // The button is created with an empty action, and the real handler is attached through
            // Click with this player's dictionary. The self player's name gets a suffix in gold,
            // while other players get a chevron.
            StackPanel identityPanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center }; Grid.SetColumn(identityPanel, 1); string nickname = V(p, "nickname"); Button inspect = RecordButton("玩家详情", null, () => { }); inspect.Height = 21; inspect.MinHeight = 0; inspect.Margin = new Thickness(0); inspect.Padding = new Thickness(0); inspect.BorderThickness = new Thickness(0); inspect.Background = System.Windows.Media.Brushes.Transparent; inspect.HorizontalAlignment = System.Windows.HorizontalAlignment.Left; inspect.Content = T(nickname + (self ? " " + L.T("我") : "  ›"), 13, self ? Gold : Ink, true); AutomationProperties.SetName(inspect, L.T("玩家详情") + " " + nickname); inspect.Click += delegate { ShowBattlePlayerDetails(inspect, p); }; identityPanel.Children.Add(inspect); identityPanel.Children.Add(T("ELO " + V(p, "eloScore") + " (" + Signed(Get(p, "eloDelta")) + ")", 11, Muted, false));
            // A compact KDA without the stats column's bold style sits under the avatar and is
            // also stored in the player panel's Tag.
            TextBlock kda = T(V(p, "kills") + " / " + V(p, "deaths") + " / " + V(p, "assists"), 11, Ink, false); kda.TextAlignment = TextAlignment.Center; avatar.Children.Add(kda); playerPanel.Tag = kda; playerPanel.Children.Add(identityPanel);
            AddCell(row, playerPanel, 0); AccessibleInfo(playerPanel, V(p, "nickname") + " · " + HeroNames.Resolve(hero ?? "—") + " · Lv " + V(p, "level") + " · " + V(p, "eloScore") + " (" + Signed(Get(p, "eloDelta")) + ")");
            FrameworkElement[] combat = BuildCombatStats(p);
            // BuildCombatStats returns KDA, gold, hero damage, building kills, damage taken and
            // behaviour in that order; this map places them in columns 1, 2, 5, 6, 7 and 8.
            // Changing that order requires changing this map.
            int[] columns = new[] { 1, 2, 5, 6, 7, 8 };
            for (int i = 0; i < combat.Length; i++) AddCell(row, combat[i], columns[i]);
            AddCell(row, BuildIcons("abilities", Get(p, "abilities"), 36, 36), 3);
            AddCell(row, BuildEquipment(p), 4);
            AddCell(row, BuildHonors(Get(p, "designations")), 9); SizeBattleGrid(row, row.Width);
            content.Children.Add(new Border { BorderBrush = B("#252C34"), BorderThickness = new Thickness(0, 0, 0, 1), Child = row });
        }
        /// <summary>
        /// Each honour becomes an icon tagged with its key and given a description tooltip; an
        /// empty or missing list leaves only a dash.
        /// </summary>
        private FrameworkElement BuildHonors(object value) { WrapPanel panel = new WrapPanel { Tag = "battle-honors" }; foreach (string honor in Strings(value)) { FrameworkElement icon = BattleAsset("honors", honor, 40, 20); icon.Tag = honor; icon.Margin = new Thickness(0, 1, 6, 1); icon.ToolTip = QueryGameCatalog.HonorDescription(honor); panel.Children.Add(icon); } ConfigureLoadoutKeys(panel); if (panel.Children.Count == 0) panel.Children.Add(T("—", 12, Muted, false)); return panel; }
        /// <summary>
        /// The KDA never wraps or trims, so the three numbers always stay whole.
        /// </summary>
        private FrameworkElement[] BuildCombatStats(IDictionary<string, object> player) { List<FrameworkElement> elements = new List<FrameworkElement>(); TextBlock kda = T(V(player, "kills") + "/" + V(player, "deaths") + "/" + V(player, "assists"), 14, Ink, true); kda.TextAlignment = TextAlignment.Center; kda.TextWrapping = TextWrapping.NoWrap; kda.TextTrimming = TextTrimming.None; kda.Tag = "battle-kda"; AccessibleInfo(kda, "K / D / A: " + kda.Text); elements.Add(kda);
            string[] labels = new[] { "剩余金币", "英雄伤害", "摧毁建筑", "承受伤害" };
            object[] values = new[] { Get(player, "gold"), Get(player, "heroDamage"), Get(player, "buildingKills"), Get(player, "damageTaken") };
            // Gold and building kills come from V, while both damage figures go through Compact.
            // The accessible detail below instead formats the raw value with N0 digit grouping, so
            // screen readers get the full number.
            string[] texts = new[] { V(player, "gold"), Compact(Get(player, "heroDamage")), V(player, "buildingKills"), Compact(Get(player, "damageTaken")) };
            // The raw metric values must be null or numeric for Convert.ToDecimal. Behaviour shows
            // a dash when absent and maps normal, earlyLeave and abnormal to fixed labels, with
            // any other code shown as unknown. Normal uses the Win brush, the two problem states
            // use Loss, and everything else uses Muted.
            for (int i = 0; i < texts.Length; i++) { Grid cell = new Grid { MinHeight = 22, Tag = "battle-metric" }; TextBlock metric = T(texts[i], 15, i == 0 ? Gold : Ink, false); metric.TextTrimming = TextTrimming.None; metric.TextWrapping = TextWrapping.Wrap; metric.TextAlignment = TextAlignment.Right; string detail = values[i] == null ? "—" : Convert.ToDecimal(values[i], CultureInfo.InvariantCulture).ToString("N0", L.Culture); cell.Children.Add(metric); AccessibleInfo(cell, L.T(labels[i]) + ": " + detail); elements.Add(cell); } string status = V(player, "behaviorStatus"); string detailText = status == "—" ? "—" : L.T(status == "normal" ? "正常" : status == "earlyLeave" ? "早退" : status == "abnormal" ? "异常" : "未知"); TextBlock state = T("", 13, Muted, false); state.TextWrapping = TextWrapping.Wrap; state.TextTrimming = TextTrimming.None; state.TextAlignment = TextAlignment.Center; state.Inlines.Add(new Run(detailText) { Foreground = status == "normal" ? Win : (status == "earlyLeave" || status == "abnormal" ? Loss : Muted) }); AccessibleInfo(state, L.T("行为表现") + ": " + detailText); elements.Add(state); return elements.ToArray(); }
        private FrameworkElement BuildIcons(string kind, object values, int width, int height) {
            // Anything other than an object array, including null, shows a dash. An empty array
            // instead reaches the no-record message below, so "unreported" and "none" stay
            // distinct.
            if (!(values is object[])) return T("—", 14, Muted, false);
            string[] items = Strings(values);
            if (items.Length == 0) return EmptyBuild(kind == "abilities" ? "无技能记录" : "无装备记录");
            WrapPanel panel = new WrapPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Tag = "build-" + kind };
            // Icons that fell back to a text label have their width capped (156 for items,
            // otherwise 200, since panel MaxWidth is unset). Their height is freed so the text
            // wraps while keeping the icon's minimum height. A null entry gets an unknown tooltip.
            foreach (string item in items) { FrameworkElement icon = BattleAsset(kind, item, width, height); icon.Tag = item; icon.Margin = new Thickness(0, 1, 2, 1); icon.ToolTip = item == null ? L.T("未知") : QueryGameCatalog.Name(kind, item); Border shell = icon as Border; TextBlock label = shell == null ? null : shell.Child as TextBlock; if (label != null) { shell.Width = Math.Min(shell.Width, kind == "items" ? 156 : Math.Min(200, panel.MaxWidth)); shell.Height = double.NaN; shell.MinHeight = height; label.FontSize = 12; label.TextWrapping = TextWrapping.Wrap; label.TextTrimming = TextTrimming.None; } panel.Children.Add(icon); }
            ConfigureLoadoutKeys(panel);
            // The accessible name lists every ability or item name, joined by commas.
            Border shellControl = new Border { Child = panel, BorderThickness = new Thickness(1), BorderBrush = System.Windows.Media.Brushes.Transparent }; AccessibleInfo(shellControl, L.T(kind == "abilities" ? "技能" : "装备") + ": " + string.Join(", ", items.Select(v => v == null ? L.T("未知") : QueryGameCatalog.Name(kind, v)))); return shellControl;
        }
        private FrameworkElement BuildEquipment(IDictionary<string, object> player) {
            string[] slots;
            // The grid layout is used only when every one of the six slot entries passes
            // validation; otherwise the flat items list is tried.
            if (TryEquipmentSlots(Get(player, "itemSlots"), out slots)) {
                Grid grid = new Grid { HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Tag = "equipment-slots" };
                for (int i = 0; i < 3; i++) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(52) });
                for (int i = 0; i < 2; i++) grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(38) });
                // Slot i goes to column i % 3 and row i / 3, so slot 4 lands in column 1, row 1.
                // An empty slot gets a plain bordered box, and its Tag holds the slot index.
                for (int i = 0; i < slots.Length; i++) { FrameworkElement cell = slots[i] == null ? new Border { Width = 48, Height = 36, BorderBrush = Line, BorderThickness = new Thickness(1), Background = Ground } : BattleAsset("items", slots[i], 48, 36, i + 1); cell.Width = 48; cell.Height = 36; cell.HorizontalAlignment = System.Windows.HorizontalAlignment.Left; cell.VerticalAlignment = VerticalAlignment.Center; cell.Tag = i; Border shell = cell as Border; TextBlock label = shell == null ? null : shell.Child as TextBlock; if (label != null) { label.FontSize = 12; label.TextWrapping = TextWrapping.Wrap; } string itemName = L.F("第 {0} 格 · {1}", i + 1, slots[i] == null ? L.T("空槽") : QueryGameCatalog.Name("items", slots[i])); AutomationProperties.SetName(cell, itemName); cell.ToolTip = itemName; Grid.SetColumn(cell, i % 3); Grid.SetRow(cell, i / 3); grid.Children.Add(cell); }
                ConfigureLoadoutKeys(grid);
                Border gridControl = new Border { Child = grid, BorderBrush = System.Windows.Media.Brushes.Transparent, BorderThickness = new Thickness(1) }; AccessibleInfo(gridControl, L.T("装备槽位") + ": " + string.Join(", ", slots.Select((item, i) => L.F("第 {0} 格 · {1}", i + 1, item == null ? L.T("空槽") : QueryGameCatalog.Name("items", item))))); return gridControl;
            }
            object[] itemsValue = Get(player, "items") as object[];
            // The flat list is accepted only as an array of at most six non-blank strings; any
            // other shape shows a dash.
            if (itemsValue == null || itemsValue.Length > 6 || itemsValue.Any(v => !(v is string) || String.IsNullOrWhiteSpace((string)v))) return T("—", 14, Muted, false);
            if (itemsValue.Length == 0) return EmptyBuild("无装备记录");
            StackPanel legacy = new StackPanel { Tag = "equipment-legacy" }; legacy.Children.Add(BuildIcons("items", itemsValue, 48, 36));
            return legacy;
        }
        private static TextBlock EmptyBuild(string label) { TextBlock text = T(L.T(label), 13, Muted, false); text.TextWrapping = TextWrapping.Wrap; text.TextTrimming = TextTrimming.None; return text; }
        /// <summary>
        /// Requires exactly six dictionaries, each with slot and item keys. Each slot must be a
        /// boxed int, long, decimal or double holding a whole number from 0 to 5, used once. Each
        /// item must be null (an empty slot) or a non-blank string. Six entries on six distinct
        /// slots fill every position: slot 2.0 is accepted as 2, while 2.5, 6 or a repeated 1
        /// returns false.
        /// </summary>
        private static bool TryEquipmentSlots(object value, out string[] items) {
            items = null; object[] entries = value as object[];
            if (entries == null || entries.Length != 6) return false;
            string[] slots = new string[6]; bool[] seen = new bool[6];
            foreach (object value2 in entries) {
                IDictionary<string, object> entry = value2 as IDictionary<string, object>;
                if (entry == null || !entry.ContainsKey("slot") || !entry.ContainsKey("item")) return false;
                object slotValue = entry["slot"];
                if (!(slotValue is int) && !(slotValue is long) && !(slotValue is decimal) && !(slotValue is double)) return false;
                decimal numeric;
                // Going through an invariant string lets all four numeric types be compared as
                // decimal. Exponent forms such as 1E-05 fail the Number parse, and the truncate
                // check rejects fractions.
                if (!decimal.TryParse(Convert.ToString(slotValue, CultureInfo.InvariantCulture), NumberStyles.Number, CultureInfo.InvariantCulture, out numeric) || numeric < 0 || numeric > 5 || numeric != decimal.Truncate(numeric)) return false;
                int slot = (int)numeric;
                object label = entry["item"];
                if (seen[slot] || (label != null && (!(label is string) || String.IsNullOrWhiteSpace((string)label)))) return false;
                seen[slot] = true;
                slots[slot] = label as string;
            }
            // items is assigned only after every entry passes, so any rejection leaves it null.
            items = slots;
            return true;
        }
        /// <summary>
        /// A ladder result applies only while loading is not stopped, page 1 is shown and the
        /// request number still equals epoch; any other number marks the result as stale.
        /// </summary>
        private bool LadderCurrent(int request) { return !stopped && page == 1 && request == epoch; }
        /// <summary>
        /// Demo mode skips the query but still honours cancellation, and fixes the own player at id
        /// 8. It makes 24 rows whose names cycle through ten demo names and whose score drops by 19
        /// each row (3820 down to 3383). A null nextCursor means there is no further page.
        /// </summary>
        private Task<IDictionary<string, object>> ReadLadderDataAsync(string path, CancellationToken token) {
            if (!demo) return query.GetAsync(path, token);
            token.ThrowIfCancellationRequested();
            ownPlayerId = 8;
            return Task.FromResult<IDictionary<string, object>>(D("items", Enumerable.Range(0, 24).Select(i => (object)D("playerId", i + 1, "nickname", LauncherDemoData.Names[i % 10], "seasonScore", 3820 - i * 19)).ToArray(), "nextCursor", null));
        }
        /// <summary>
        /// Always passes true as the final argument of ReadSeasonLadderAsync.
        /// </summary>
        private Task ReadLadderAsync(bool append, int request) { return ReadSeasonLadderAsync(append, request, true); }
        /// <summary>
        /// Accepts the same four boxed numeric types, requiring a whole value from minimum up to
        /// int.MaxValue. With a minimum of 1, 3.0 passes while 0 and 2.5 fail.
        /// </summary>
        private static bool LadderInteger(object value, int minimum) {
            if (!(value is int) && !(value is long) && !(value is decimal) && !(value is double)) return false;
            decimal number;
            return decimal.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Number, CultureInfo.InvariantCulture, out number) && number >= minimum && number <= int.MaxValue && number == decimal.Truncate(number);
        }
        /// <summary>
        /// The design is rebuilt when the podium is missing or its scene has been detached from
        /// content. Outside demo, the own player id is found by identity match only once identity
        /// is query-ready, and then it is kept. The empty message appears only after a load has
        /// finished with zero rows. A failure that is not a WorkspaceQueryException sets
        /// PageFailure to -1, and otherwise sets it to that exception's Status.
        /// </summary>
        private void RenderLadder() { if (ladderPodium == null || !content.Children.Contains(ladderPodiumScene)) BuildLadderDesign(); if (!ownPlayerId.HasValue && !demo && identity != null && identity.QueryReady) { IDictionary<string, object> own = ladderData.FirstOrDefault(row => LadderSteamId(row) == identity.SteamId); if (own != null) ownPlayerId = Int(Get(own, "playerId")); } UpdateDesktopLadderRows(false); ladderRows = ladderData.Count; ladderEmpty.Visibility = ladderLoaded && ladderRows == 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed; if (ladderFreshness != null && !demo) ShowFreshness(ladderFreshness); else status.Text = L.T(demo ? "离线演示 · 虚构玩家与对局，不代表当前Steam账户战绩" : "正在查询…"); if (ladderFailure != null) { WorkspaceQueryException error = ladderFailure as WorkspaceQueryException; PageFailure = error == null ? -1 : error.Status; } UpdateLadderActions(); ApplyFrozenColumns(); }
    }
}

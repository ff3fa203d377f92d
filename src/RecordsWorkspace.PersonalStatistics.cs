/*
 * Builds the player's records views. A calendar popup writes a chosen day into a date box, and the
 * usage reload reads those boxes before fetching. The personal page fetches a summary and recent
 * history, or builds demo data, then lays out recent matches, a per-day chart and totals. Each
 * async step records the epoch and a revision counter before awaiting and drops its result if
 * either has moved on, so a slow reply never draws over a newer page. The ladder pager loads more
 * rows until the player's own row is present, then jumps to it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using WinControls = System.Windows.Controls;

namespace SelreRa
{
    internal sealed partial class RecordsWorkspace : Grid
    {
        private sealed partial class UsageFilterContext
        {
        public async Task ReloadDesktopUsageAsync()
        {
            // The date text boxes are held in the Tag of the start and end controls, and their
            // current text becomes the query range.
            state.StartDate = ((TextBox)start.Tag).Text;
            state.EndDate = ((TextBox)end.Tag).Text;
            await workspace.ReadDesktopUsageAsync(abilities, state, workspace.epoch, false);
            // Only a non-empty usage error is copied into the dates note, so a successful reload
            // leaves the note as it was.
            if (workspace.usageError.Text.Length > 0) datesNote.Text = workspace.usageError.Text;
        }
        }

        private void OpenCalendar(TextBox input)
        {
            // Today is the date after adding eight hours to UTC, and the popup opens on the first
            // of that month.
            DateTime today = DateTime.UtcNow.AddHours(8).Date;
            DateTime month = new DateTime(today.Year, today.Month, 1);
            Popup popup = new Popup{PlacementTarget = input, StaysOpen = false, AllowsTransparency = true};
            StackPanel host = new StackPanel();
            // The draw delegate is declared as null first so that the month buttons inside it can
            // call draw again to rebuild the popup after changing the captured month.
            Action draw = null;
            // The field is cleared only when it still points to this popup, so closing an older
            // popup cannot clear a newer one.
            popup.Closed += delegate { if (usageCalendar == popup) usageCalendar = null; };
            draw = () =>
            {
                host.Children.Clear();
                DockPanel header = new DockPanel();
                Button previous = CompetitiveAction("上个月", () => { month = month.AddMonths(-1); draw(); return Task.FromResult(false); });
                previous.Content = LauncherGlyphs.Create("back", 14, LadderQuiet);
                previous.Width = 30;
                DockPanel.SetDock(previous, Dock.Left);
                header.Children.Add(previous);
                Button next = CompetitiveAction("下个月", () => { month = month.AddMonths(1); draw(); return Task.FromResult(false); });
                next.Content = LauncherGlyphs.Create("chevron-right", 14, LadderQuiet);
                next.Width = 30;
                DockPanel.SetDock(next, Dock.Right);
                header.Children.Add(next);
                TextBlock title = T(month.ToString("Y", L.Culture), 14, ElectronDesktopTheme.Ink, true);
                title.TextAlignment = TextAlignment.Center;
                header.Children.Add(title);
                host.Children.Add(header);
                UniformGrid grid = new WinControls.Primitives.UniformGrid{Columns = 7};
                foreach (string name in L.Culture.DateTimeFormat.AbbreviatedDayNames)
                {
                    TextBlock label = T(name, 11, LadderQuiet);
                    label.TextAlignment = TextAlignment.Center;
                    label.Height = 28;
                    grid.Children.Add(label);
                }
                // The grid starts on the Sunday on or before the first of the month, matching a
                // header that begins with the first abbreviated day name; if the first is a
                // Wednesday (DayOfWeek 3), the grid starts three days earlier.
                DateTime first = month.AddDays(-(int)month.DayOfWeek);
                // 42 cells give six full weeks, which covers any month however its first day
                // falls; days outside the month are shown in the quiet colour.
                for (int index = 0; index < 42; index++)
                {
                    DateTime day = first.AddDays(index);
                    Button cell = CompetitiveAction(day.ToString("yyyy-MM-dd"), () => { input.Text = day.ToString("yyyy-MM-dd"); popup.IsOpen = false; input.Focus(); return Task.FromResult(false); });
                    cell.Content = day.Day.ToString(CultureInfo.InvariantCulture);
                    cell.MinHeight = cell.Height = 30;
                    cell.Width = 34;
                    cell.Padding = new Thickness(2);
                    cell.Foreground = day.Month == month.Month ? ElectronDesktopTheme.Ink : LadderQuiet;
                    // The day that matches the box's current text is highlighted, so reopening the
                    // popup shows the chosen date.
                    cell.Background = input.Text == day.ToString("yyyy-MM-dd") ? B("#32DFBF80") : Brushes.Transparent;
                    // Days after today are disabled.
                    cell.IsEnabled = day <= DateTime.UtcNow.AddHours(8).Date;
                    grid.Children.Add(cell);
                }
                host.Children.Add(grid);
            };
            draw();
            popup.Child = host;
            popup.PreviewKeyDown += delegate(object sender, KeyEventArgs e) { if (e.Key == Key.Escape) { popup.IsOpen = false; if (input.IsVisible) input.Focus(); e.Handled = true; } };
            usageCalendar = popup;
            popup.IsOpen = true;
        }

        private async Task OpenPersonalStatisticsAsync(int request)
        {
            // Each load takes a new revision, and any older load still in flight will fail the
            // revision check and draw nothing.
            int revision = ++personalRevision;
            content.Children.Clear();
            dataHeader.Children.Clear();
            statisticsGrids.Clear(); statisticsSearch = null;
            // Windows up to 1190 wide use the rail gap for side padding, and wider ones use 24.
            double pad = ActualWidth <= 1190 ? RailGap : 24;
            body.Margin = new Thickness(pad, 0, pad, 12);
            dataHeader.Background = content.Background = Brushes.Transparent;
            dataHeader.Children.Add(StatisticsScopeHeading(page == 3, true)); TextBlock pending = T(L.T("正在查询…"), 14, LadderQuiet, false);
            pending.Margin = new Thickness(16, 24, 16, 24); content.Children.Add(pending);
            try
            {
                IDictionary<string, object> summary;
                IDictionary<string, object> history;
                if (demo)
                {
                    // Demo totals are consistent: 16 wins out of 24 matches gives the 0.666… win
                    // rate.
                    summary = D("matches", 24, "wins", 16, "losses", 8, "unknown", 0, "winRate", 0.6666666666666666666666666667m);
                    // Demo rows get report ids 201 upward and a played time of 21:00 on each of
                    // the previous days. Only the first row is Sentinel.
                    history = D("items", Enumerable.Range(1, 20).Select(index => D("reportId", 200L + index, "map", "DOTA Allstars 7 36 Beta", "team", index == 1 ? "Sentinel" : "Scourge", "played", DateTime.UtcNow.AddHours(8).Date.AddDays(-index).AddHours(21), "time", -1L, "visible", false, "ALL", D("rowKind", "date", "value", "07:20", "count", 5), "SS", D("rowKind", "placement"), "SC", D("rowKind", "placement"), "QS", D("rowKind", "placement"), "QC", D("rowKind", "placement"), "SSP", D("rowKind", "team"), "T73", D("rowKind", "none"), "T83", D("rowKind", "duration"), "T93", D("rowKind", "duration"), "T123", D("rowKind", "duration"), "C3WR", 0m, "C3M", 0, "C3W", 0, "C3L", 0, "CDWR", .5m, "CDM", 2, "CDW", 1, "CDL", 1, "CTWR", .74194m, "CTM", 31, "CTW", 23, "CTL", 8, "AWR", .70833m, "AWM", 24, "AWS", 17, "AWL", 7, "FAWR", .5m, "FAWM", 2, "FAWS", 1, "FAWL", 1, "GOLD", 1_234_567, "Rep", D("rowKind", "report"), "AKRE", 12L)).ToArray());
                }
                else
                {
                    Task<IDictionary<string, object>> summaryTask = recordsRead("/v1/player/summary", selection.Token);
                    Task<IDictionary<string, object>> historyTask = recordsRead("/v1/player/history?limit=20", selection.Token);
                    // Both requests run at once; if either fails, the exception from WhenAll goes
                    // to the error branch, and the two awaits that follow only unwrap results that
                    // are already complete.
                    await Task.WhenAll(summaryTask, historyTask);
                    summary = await summaryTask;
                    history = await historyTask;
                    // Validation applies only to live data; demo data skips it.
                    WorkspaceDeviceQuery.ValidateStatisticsSummary(summary);
                }
                // Results are dropped if the workspace stopped, the epoch or revision moved on,
                // the personal view was left, or the page is no longer 2 or 3.
                if (stopped || request != epoch || revision != personalRevision || !statisticsPersonal || page != 2 && page != 3) return;
                content.Children.Clear();
                // History is capped at 20 rows. The recent list shows at most three of
                // them, but the trend chart gets them all.
                IDictionary<string, object>[] items = Objects(Get(history, "items")).Take(20).ToArray();
                Grid columns = new Grid{Margin = new Thickness(0, 10, 0, 0)};
                // The gap column is fixed at 16, and the rest is split 0.9 to 1.1. From 1016 wide,
                // the remaining 1000 gives 450 to history and 550 to the trend.
                columns.ColumnDefinitions.Add(new ColumnDefinition{Width = new GridLength(.9, GridUnitType.Star)});
                columns.ColumnDefinitions.Add(new ColumnDefinition{Width = new GridLength(16)});
                columns.ColumnDefinitions.Add(new ColumnDefinition{Width = new GridLength(1.1, GridUnitType.Star)});
                StackPanel history_panel = new StackPanel{Margin = new Thickness(14, 12, 14, 0)};
                history_panel.Children.Add(T(L.T("最近对局"), 16, ElectronDesktopTheme.Ink, true));
                TextBlock syncLabel = RecordsWorkspace.PersonalSyncLabel(history);
                if (syncLabel != null) { syncLabel.Margin = new Thickness(0, 4, 0, 0); history_panel.Children.Add(syncLabel); }
                for (int index = 0; index < Math.Min(items.Length, 3); index++) history_panel.Children.Add(PersonalMatchButton(items[index], index > 0, revision, request));
                if (items.Length == 0) history_panel.Children.Add(T(L.T("暂无对局记录"), 14, LadderQuiet, false));
                columns.Children.Add(PersonalCard(history_panel));
                StackPanel trend_panel = new StackPanel();
                StackPanel trend_header = new StackPanel{Margin = new Thickness(14, 12, 14, 0)};
                trend_header.Children.Add(T(L.T("赛果按日"), 16, ElectronDesktopTheme.Ink, true));
                TextBlock trend_note = T(L.T("最多统计最近 20 场对局，按本机日期分组。缺少日期的记录不计入图表。"), 12, LadderQuiet, false);
                trend_note.TextWrapping = TextWrapping.Wrap; trend_note.Margin = new Thickness(0, 4, 0, 0);
                trend_header.Children.Add(trend_note);
                trend_panel.Children.Add(trend_header);
                trend_panel.Children.Add(PersonalTrendChart(items));
                Border trend = PersonalCard(trend_panel);
                Grid.SetColumn(trend, 2);
                columns.Children.Add(trend);
                content.Children.Add(columns);
                content.Children.Add(PersonalTotals(summary));
                ApplyFrozenColumns();
            }
            catch (OperationCanceledException) { }
            catch (Exception error)
            {
                // A failure from a stale load is not shown, so it cannot replace newer content.
                if (stopped || request != epoch || revision != personalRevision || !statisticsPersonal || page != 2 && page != 3) return;
                content.Children.Clear();
                TextBlock message = T(ErrorText(error), 14, Loss, false);
                message.TextWrapping = TextWrapping.Wrap;
                message.Margin = new Thickness(0, 24, 0, 16);
                content.Children.Add(message);
                // Retry passes the epoch current when clicked, so it passes the check even if the
                // epoch changed after the failure.
                content.Children.Add(CompetitiveAction("重试", () => OpenPersonalStatisticsAsync(epoch), "refresh"));
            }
        }

        private async Task OpenPersonalReportAsync(int reportId, int revision, int request)
        {
            // The report opens only if the personal view that built the button is still current.
            if (stopped || request != epoch || revision != personalRevision || !statisticsPersonal) return;
            await SelectPageAsync(0);
            // After the page switch, the report is selected only if page 0 is showing and the
            // epoch has advanced by exactly one from the captured request, so any other change in
            // the meantime cancels the open.
            if (stopped || page != 0 || request + 1 != epoch) return;
            await SelectReportAsync(reportId);
        }

        private async Task FindOwnLadderRowAsync()
        {
            if (ladderBusy || stopped || page != 1)
            {
                return;
            }
            // If the player's own row is already loaded, it jumps to that row without fetching
            // another page.
            if (ownPlayerId.HasValue && ladderPlayers.Contains(ownPlayerId.Value))
            {
                LocateLadderPlayer();
                return;
            }
            // Paging stops when there is no cursor. Outside demo mode, it also stops until the
            // identity exists and is ready to query.
            if (ladderCursor == null || !demo
                && (identity == null || !identity.QueryReady))
            {
                return;
            }
            int request = epoch;
            // The epoch and the ladder input version are captured before the read. A change to
            // either during the await means the loaded page belongs to an older query, so the
            // method does not jump to the player.
            int requestVersion = ladderInputVersion;
            await ReadLadderAsync(true, request);
            if (!LadderCurrent(request) || requestVersion != ladderInputVersion) return;
            if (ownPlayerId.HasValue && ladderPlayers.Contains(ownPlayerId.Value))
            {
                LocateLadderPlayer();
            }
        }

        private bool IsOwnPerson(IDictionary<string,object> row)
        {
            // With no known player id this is always false; otherwise the row's playerId is
            // converted by Int and compared.
            return ownPlayerId.HasValue && RecordsWorkspace.Int(RecordsWorkspace.Get(row, "playerId")) == ownPlayerId.Value;
        }
    }
}

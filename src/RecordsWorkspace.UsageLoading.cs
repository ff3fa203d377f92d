/*
 * Loads, checks and displays hero and ability usage statistics for one date range. The toolbar,
 * range-preset, filter and popup helper classes feed their event handlers into a shared
 * `StatisticsMemory`, then call back into the workspace to re-render or re-read. `StatisticsAsync`
 * renders cached rows right away and reads again only when the cache is missing or not fresh.
 * `ReadDesktopUsageAsync` validates the dates, fetches service or demo data, and checks the
 * response before it replaces the rows. A busy flag, a revision counter and the request epoch make
 * sure that only the newest, still-relevant read may change state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace SelreRa
{
    internal sealed partial class RecordsWorkspace : Grid
    {
        private sealed partial class BattleAssetPopupContext
        {
            public RecordsWorkspace workspace;
            public Popup popup;
            public FrameworkElement trigger;
            public TextBox value;
            public RoutedEventHandler unloaded;
            public string kind, id;

            /// <summary>
            /// Closing here lets `PopupClosed` run, which unhooks handlers and may return focus to
            /// the trigger.
            /// </summary>
            public void ClosePopup()
            {
                popup.IsOpen = false;
            }

            /// <summary>
            /// Copies `id`; if the clipboard cannot be opened, the value text is focused and
            /// selected instead, so the user can still copy it by hand.
            /// </summary>
            public void CopyIdentifier()
            {
                try
                {
                    System.Windows.Clipboard.SetText(id);
                }
                catch (System.Runtime.InteropServices.ExternalException)
                {
                    value.Focus();
                    value.SelectAll();
                }
            }

            /// <summary>
            /// Opens the hero statistics page (2) when `kind` is "heroes" and the ability page (3)
            /// otherwise. Before navigating, it seeds that page's memory with `id` as the search
            /// text, scrolled to the top with comparison closed.
            /// </summary>
            public async void OpenStatistics()
            {
                popup.IsOpen = false;
                int target = kind == "heroes" ? 2 : 3;
                RecordsWorkspace.StatisticsMemory memory = workspace.UsageMemory(target == 3);
                memory.Search = id;
                memory.Offset = 0d;
                memory.ComparisonOpen = false;
                // Switches to the global scope so that `StatisticsAsync` does not hand the request
                // to the personal view.
                workspace.statisticsPersonal = false;
                await workspace.SelectPageAsync(target);
            }

            public void PopupKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
            {
                if (e.Key == System.Windows.Input.Key.Escape)
                {
                    e.Handled = true;
                    popup.IsOpen = false;
                }
            }

            public void CloseRequested(object sender, System.Windows.RoutedEventArgs e)
            {
                popup.IsOpen = false;
            }

            /// <summary>
            /// Clears the shared popup reference only if it still points at this popup, so a newer
            /// popup is left alone. Focus returns to the trigger only when the trigger is visible,
            /// enabled and on page 0.
            /// </summary>
            public void PopupClosed(object sender, System.EventArgs e)
            {
                trigger.Unloaded -= unloaded;
                if (workspace.battleAssetPopup == popup)
                {
                    workspace.battleAssetPopup = null;
                }

                if (trigger.IsVisible && trigger.IsEnabled && workspace.page == 0)
                {
                    trigger.Focus();
                }
            }
        }

        /// <summary>
        /// In personal scope, the request is handed to the personal view. Otherwise cached rows are
        /// shown at the saved scroll offset first, and a network or demo read runs only when there
        /// are no rows or `StatisticsFresh` rejects them.
        /// </summary>
        private async Task StatisticsAsync(bool abilities, int request)
        {
            if (statisticsPersonal)
            {
                await OpenPersonalStatisticsAsync(request);
                return;
            }

            RecordsWorkspace.StatisticsMemory memory = UsageMemory(abilities);
            BuildDesktopStatistics(abilities, memory);
            if (memory.Rows != null)
            {
                RenderUsageAtOffset(abilities, memory, false, memory.Offset);
            }

            if (memory.Rows != null && RecordsWorkspace.StatisticsFresh(memory))
            {
                return;
            }

            await ReadDesktopUsageAsync(abilities, memory, request, false);
        }

        /// <summary>
        /// With `applied` true, the range last loaded successfully is re-read, falling back to the
        /// edited dates when nothing was applied yet. With false, the dates being edited are used.
        /// A call made while another read is in progress is dropped, not queued.
        /// </summary>
        private async Task ReadDesktopUsageAsync(bool abilities, RecordsWorkspace.StatisticsMemory state, int request, bool applied)
        {
            if (usageBusy)
            {
                return;
            }

            string startDate = !applied ? state.StartDate : state.AppliedStart ?? state.StartDate;
            string endDate = !applied ? state.EndDate : state.AppliedEnd ?? state.EndDate;
            DateTime start;
            DateTime end;
            // Dates must be exact yyyy-MM-dd with start not after end. The gap may be at most 365
            // days, which is 366 calendar days counted inclusively, and the end may not pass today
            // in the UTC+8 day used throughout this class. A failure shows a message without
            // touching the busy flag or rows.
            if (!DateTime.TryParseExact(
                startDate,
                "yyyy-MM-dd",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out start
            ) || !DateTime.TryParseExact(
                endDate,
                "yyyy-MM-dd",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out end
            ) || start.Year < 1 || start > end || (end - start).TotalDays > 365d || end > DateTime.UtcNow.AddHours(8d).Date)
            {
                usageError.Text = L.T("请选择有效日期，开始日期不能晚于结束日期，范围最多 366 天。");
                usageError.Visibility = Visibility.Visible;
                return;
            }

            // The revision is taken before any await so that later checks can tell whether a newer
            // read or a scope switch has superseded this one.
            int revision = ++usageRevision;
            usageBusy = true;
            usageRefresh.IsEnabled = false;
            usageError.Text = "";
            usageError.Visibility = Visibility.Collapsed;
            try
            {
                try
                {
                    IDictionary<string, object> response;
                    // Demo rows are built to match the service shape: the first 10 heroes, or up
                    // to 20 distinct non-blank ability identifiers from the builds.
                    if (demo)
                    {
                        IEnumerable<string> identifiers;
                        if (!abilities)
                        {
                            identifiers = LauncherDemoData.Heroes.Take(10);
                        }
                        else
                        {
                            identifiers = LauncherDemoData.Builds
                                .SelectMany(build => build)
                                .Where(value => !string.IsNullOrWhiteSpace(value))
                                .Distinct(StringComparer.Ordinal)
                                .Take(20);
                        }

                        // Each demo row i drops by fixed steps. Row 0 has 1462 appearances, 780
                        // wins and 1390 valid, giving a win rate of 780/1390 ≈ 0.561 and a pick
                        // rate of 1462/10000 = 0.1462. Row 1 has 1415, 757 and 1348.
                        response = RecordsWorkspace.D(new object[]
                        {
                            "startDate",
                            startDate,
                            "endDate",
                            endDate,
                            "participants",
                            10000,
                            "items",
                            identifiers.Select<string, object>((identifier, i) => RecordsWorkspace.D(new object[]
                            {
                                abilities ? "ability" : "hero",
                                identifier,
                                "appearances",
                                1462 - i * 47,
                                "wins",
                                780 - i * 23,
                                "valid",
                                1390 - i * 42,
                                "winRate",
                                (780m - i * 23) / (1390m - i * 42),
                                "pickRate",
                                (1462m - i * 47) / 10000m
                            })).ToArray()
                        });
                    }
                    else
                    {
                        response = await statisticsRead("/v1/zenrilia/" + (abilities ? "abilities" : "heroes") + "?startDate=" + startDate + "&endDate=" + endDate, selection.Token);
                    }

                    // The read is abandoned silently if the workspace stopped, the epoch or
                    // revision moved on, the user left the matching page (2 heroes, 3 abilities),
                    // or switched to personal scope while it ran.
                    if (stopped || request != epoch || revision != usageRevision || page != (abilities ? 3 : 2) || statisticsPersonal)
                    {
                        return;
                    }

                    // Echoed dates are optional, but when present they must equal the requested
                    // ones, so rows for another range are never stored under this range.
                    if (RecordsWorkspace.Get(response, "startDate") != null && RecordsWorkspace.V(response, "startDate") != startDate || RecordsWorkspace.Get(response, "endDate") != null && RecordsWorkspace.V(response, "endDate") != endDate)
                    {
                        throw new InvalidOperationException("INVALID_QUERY_RESPONSE");
                    }

                    object[] items = RecordsWorkspace.Get(response, "items") as object[];
                    // Every item must be a dictionary. Each row then needs a non-blank string
                    // identifier, and identifiers must be unique under ordinal comparison, because
                    // selection and comparison match rows by that identifier.
                    if (items == null || items.Any(item => !(item is IDictionary<string, object>)))
                    {
                        throw new InvalidOperationException("INVALID_QUERY_RESPONSE");
                    }

                    IDictionary<string, object>[] rows = items.Cast<IDictionary<string, object>>().ToArray();
                    string key = abilities ? "ability" : "hero";
                    if (rows.Any(row => string.IsNullOrWhiteSpace(RecordsWorkspace.Get(row, key) as string)) || rows.Select(row => RecordsWorkspace.V(row, key)).Distinct(StringComparer.Ordinal).Count() != rows.Length)
                    {
                        throw new InvalidOperationException("INVALID_QUERY_RESPONSE");
                    }

                    // This is computed before `AppliedStart`/`AppliedEnd` are overwritten, so it
                    // compares against the previously loaded range.
                    bool sameRange = state.AppliedStart == startDate && state.AppliedEnd == endDate;
                    state.Rows = rows;
                    state.Participants = RecordsWorkspace.Get(response, "participants");
                    state.AppliedStart = startDate;
                    state.AppliedEnd = endDate;
                    state.BusinessDate = DateTime.UtcNow.AddHours(8d).Date;
                    state.CapturedAtUtc = DateTime.UtcNow;
                    // A new range resets selection, comparison and scroll, since the old ids may
                    // not exist there. The same range keeps selections but drops ids missing from
                    // the new rows.
                    if (!sameRange)
                    {
                        state.Selected.Clear();
                        state.ComparisonOpen = false;
                        state.Offset = 0d;
                        reportScroll.ScrollToTop();
                    }
                    else
                    {
                        state.Selected.RemoveAll(id => !rows.Any(row => RecordsWorkspace.V(row, key) == id));
                    }

                    // Comparison cannot stay open with nothing selected, for example after every
                    // selected id was pruned.
                    if (state.Selected.Count == 0)
                    {
                        state.ComparisonOpen = false;
                    }

                    PageFailure = null;
                    if (!demo)
                    {
                        ShowFreshness(response);
                    }

                    // Source and status texts are saved with the rows so that re-rendering from
                    // the cache can restore them.
                    state.Source = source.Text;
                    state.Status = status.Text;
                    usageError.Text = "";
                    usageError.Visibility = Visibility.Collapsed;
                    RenderDesktopUsageRows(abilities, state, false);
                    if (usagePopup != null)
                    {
                        usagePopup.IsOpen = false;
                    }
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception error)
                {
                    // A failure from a superseded read must not overwrite the state or message of
                    // the current one.
                    if (stopped || request != epoch || revision != usageRevision)
                    {
                        return;
                    }

                    if (AuthorizationFailed(request, error))
                    {
                        return;
                    }

                    // When earlier rows exist, they stay on screen and the message notes this.
                    // Only with no rows is the body replaced by a retry button.
                    usageError.Text = RecordsWorkspace.ErrorText(error) + (state.Rows == null ? "" : " · " + L.T("仍显示上次读取结果。"));
                    usageError.Visibility = Visibility.Visible;
                    if (state.Rows == null)
                    {
                        content.Children.Clear();
                        // `epoch` is read when the button is clicked, not captured now, so a retry
                        // always counts as the current request.
                        content.Children.Add(CompetitiveAction("重试", () => ReadDesktopUsageAsync(abilities, state, epoch, false), "refresh"));
                    }

                    WorkspaceQueryException failure = error as WorkspaceQueryException;
                    // Query failures record their status, and any other exception records -1.
                    PageFailure = failure == null ? -1 : failure.Status;
                }
            }
            finally
            {
                // Only the read that is still current releases the busy flag. A superseded read
                // leaves it to the newer read or to `SwitchStatisticsScopeAsync`, which clears it
                // itself.
                if (!stopped && request == epoch && revision == usageRevision)
                {
                    usageBusy = false;
                    usageRefresh.IsEnabled = true;
                }
            }
        }

        private async Task SwitchStatisticsScopeAsync(bool personal)
        {
            if (statisticsPersonal == personal)
            {
                return;
            }

            statisticsPersonal = personal;
            // Bumping both revisions invalidates any read in progress in either scope. Clearing
            // `usageBusy` lets the new scope start its read immediately instead of being dropped
            // as busy.
            personalRevision++;
            usageRevision++;
            usageBusy = false;
            if (usagePopup != null)
            {
                usagePopup.IsOpen = false;
            }

            ResetBody(false);
            await StatisticsAsync(page == 3, epoch);
        }

        /// <summary>
        /// Holds what the toolbar handlers need, so each button and text box can act on one page's
        /// memory without reaching into the page itself.
        /// </summary>
        private sealed class UsageToolbarContext
        {
            public System.Windows.Controls.TextBlock placeholder;
            public System.Windows.Controls.Button filters;
            public System.Windows.Controls.Button info;
            public RecordsWorkspace workspace;
            public bool abilities;
            public RecordsWorkspace.StatisticsMemory state;
            public UsageToolbarContext()
            {
            }

            public void OpenFilters(object sender, System.Windows.RoutedEventArgs e)
            {
                workspace.OpenUsageFilters(filters, abilities, state);
            }

            public System.Threading.Tasks.Task RefreshAsync()
            {
                // Refresh passes `applied` true, so it re-reads the range that is displayed, not
                // half-edited filter dates.
                return workspace.ReadDesktopUsageAsync(abilities, state, workspace.epoch, true);
            }

            public System.Threading.Tasks.Task ToggleChartAsync()
            {
                state.ChartOpen = !state.ChartOpen;
                workspace.UpdateUsageChart(abilities, state);
                // The work is synchronous; the completed task only lets this fit handlers that
                // expect a Task.
                return System.Threading.Tasks.Task.FromResult<bool>(false);
            }

            public System.Threading.Tasks.Task ToggleComparisonAsync()
            {
                // The scroll position is saved only when opening. Closing then re-renders at that
                // saved offset and returns the user to where they were in the list.
                if (!state.ComparisonOpen)
                {
                    state.Offset = workspace.reportScroll.VerticalOffset;
                }

                state.ComparisonOpen = !state.ComparisonOpen;
                workspace.RenderUsageAtOffset(abilities, state, false, state.Offset);
                return System.Threading.Tasks.Task.FromResult<bool>(false);
            }

            public void OpenInformation(object sender, System.Windows.RoutedEventArgs e)
            {
                workspace.OpenUsageInformation(info, state);
            }

            public void SearchChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
            {
                // Any search change restarts at the top, because earlier offsets refer to a
                // different filtered list.
                state.Search = workspace.statisticsSearch.Text;
                placeholder.Visibility = state.Search.Length == 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                state.Offset = 0d;
                workspace.RenderDesktopUsageRows(abilities, state, true);
            }
        }

        private sealed class UsageRangeContext
        {
            public RecordsWorkspace.UsageToolbarContext toolbar;
            public int days;
            public UsageRangeContext()
            {
            }

            /// <summary>
            /// Sets an inclusive range of `days` days ending today (UTC+8). With days 7 the start
            /// is six days earlier, and days 1 gives today alone. It then reads at once, using the
            /// edited dates rather than the applied ones.
            /// </summary>
            public async Task ApplyAsync()
            {
                DateTime today = DateTime.UtcNow.AddHours(8d).Date;
                toolbar.state.StartDate = today.AddDays(1 - days).ToString("yyyy-MM-dd");
                toolbar.state.EndDate = today.ToString("yyyy-MM-dd");
                await toolbar.workspace.ReadDesktopUsageAsync(toolbar.abilities, toolbar.state, toolbar.workspace.epoch, false);
            }
        }

        private sealed partial class UsageFilterContext
        {
            public System.Windows.Controls.StackPanel start;
            public System.Windows.Controls.StackPanel end;
            public System.Windows.Controls.TextBlock datesNote;
            public System.Windows.Controls.ComboBox choices;
            public RecordsWorkspace workspace;
            public bool abilities;
            public RecordsWorkspace.StatisticsMemory state;
            public UsageFilterContext()
            {
            }

            /// <summary>
            /// Each date TextBox is stored in its StackPanel's Tag. Edits only update the memory
            /// and footer; nothing is fetched until a read is requested.
            /// </summary>
            public void StartDateChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
            {
                state.StartDate = ((System.Windows.Controls.TextBox)start.Tag).Text;
                workspace.UpdateUsageFooter(state);
            }

            public void EndDateChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
            {
                state.EndDate = ((System.Windows.Controls.TextBox)end.Tag).Text;
                workspace.UpdateUsageFooter(state);
            }

            public void MinimumValidChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
            {
                // Ignores selections whose value is not an int, such as a cleared selection, so
                // `MinimumValid` keeps its last number.
                if (choices.SelectedValue is int)
                {
                    state.MinimumValid = (int)choices.SelectedValue;
                    workspace.RenderDesktopUsageRows(abilities, state, true);
                }
            }
        }
    }
}

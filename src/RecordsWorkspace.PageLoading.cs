/*
 * Switches the records workspace between its pages and loads match history in pages. LoadPageAsync
 * cancels reads still in flight, raises the shared epoch counter and resets the body, then either
 * restores a page already loaded or fetches it. Each awaited step compares its captured request
 * with epoch, so results from a superseded switch are dropped. ReadHistoryAsync fetches 20 matches
 * per call using a beforeId cursor: a first load replaces the list and opens the newest report,
 * while LoadMoreHistoryAsync appends under the historyBusy guard and shows failures inline.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace SelreRa
{
    internal sealed partial class RecordsWorkspace
    {
        /// <summary>
        /// Page values are 0 records, 1 ladder, 2 and 3 statistics, and anything else wallet. The
        /// first checks return early when the target page already shows current data, or when a
        /// statistics cache entry is fresh and no failure is set.
        /// </summary>
        async Task LoadPageAsync(int value)
        {
            if (stopped || value == 0 && page == 0 && recordsLoaded && matchRail != null) return;
            if (value == 1 && page == 1 && ladderLoaded) return;
            StatisticsMemory cached;
            if (value == page && (page == 2 || page == 3)
                && statisticsCache.TryGetValue(page, out cached) && StatisticsFresh(cached) && !PageFailure.HasValue) return;
            // Reading positions are saved here because page is overwritten further down.
            if (page == 0 && recordsLoaded) SaveRecordPosition();
            RememberQueryReadingPosition();
            StatisticsMemory memory;
            if ((page == 2 || page == 3) && statisticsCache.TryGetValue(page, out memory) && statisticsSearch != null)
            {
                var rows = content.Children.OfType<ViewportRows>().FirstOrDefault();
                if (rows != null)
                {
                    // Row heights and width go into the cached entry so a later return to this
                    // statistics page can rebuild its layout.
                    memory.RowHeights = rows.RememberHeights();
                    memory.RowWidth = rows.MeasuredWidth;
                }
            }
            latestRead.Cancel();
            summaryRead.Cancel();
            // With epoch 4, request becomes 5; if another switch raises epoch to 6, every check
            // against request in this call then stops its work.
            var request = epoch = epoch + 1;
            page = value;
            PageFailure = null;
            latestBusy = historyBusy = false;
            selection.Cancel();
            selection.Dispose();
            // The new source is linked to lifetime, so cancelling lifetime also cancels this
            // page's reads. The old source is cancelled before disposal so its pending reads end
            // as cancelled.
            selection = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            UpdateLatestAction();
            ladderBusy = ladderIdentityPending = false;
            if (page == 2 || page == 3) lastStatisticsPage = page;
            SyncNavigationStyle();
            ResetBody(page == 0);
            // Outside demo mode no request is made without a query; the connection view is shown
            // instead.
            if (!demo && query == null)
            {
                ShowConnection(new InvalidOperationException("STEAM_LOGIN_REQUIRED"));
                return;
            }
            status.Text = L.T(demo ? "离线演示 · 虚构玩家与对局，不代表当前Steam账户战绩" : "正在查询…");
            try
            {
                if (page == 0)
                {
                    // A loaded history is restored without a new request.
                    if (recordsLoaded)
                    {
                        RestoreRecords();
                        return;
                    }
                    history.Clear();
                    nextHistory = null;
                    summary.Text = "—";
                    var progress = ProgressPanel("正在读取最近对局…", "将直接显示最近一局的完整战报。");
                    content.Children.Add(progress);
                    try
                    {
                        await ReadHistoryAsync(false, request);
                    }
                    finally
                    {
                        // The progress panel is removed in finally, so it also goes away when the
                        // read throws.
                        content.Children.Remove(progress);
                    }
                    // The summary read starts only if this switch is still current and no
                    // latest-report read is busy.
                    if (request != epoch || stopped || latestBusy) return;
                    optionalSummary = ObserveSummaryAsync(request);
                }
                else if (page == 1)
                {
                    RenderLadder();
                    if (ladderLoaded)
                    {
                        var entries = ladderEntries;
                        // The guard lambda lets the restore go ahead only while this request is
                        // current and the same ladder list is still shown.
                        RestoreQueryReadingPosition(entries, ladderOffset, () => request == epoch && ladderEntries == entries);
                        if (!demo && !webQuerySelected && !ownPlayerId.HasValue && !ladderIdentityPending)
                            ladderIdentityTask = ResolveLadderIdentityInBackgroundAsync(request);
                    }
                    else
                    {
                        await ReadLadderAsync(false, request);
                    }
                }
                else if (page == 2 || page == 3)
                {
                    await StatisticsAsync(page == 3, request);
                }
                else
                {
                    await BuildWalletSectionAsync(request);
                }
                // The status changes only while it still shows the placeholder, so messages set by
                // the loaders stay.
                if (!stopped && request == epoch && !demo && status.Text == L.T("正在查询…"))
                    status.Text = L.T("查询完成");
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                if (stopped || request != epoch) return;
                if (AuthorizationFailed(request, ex)) return;
                var failure = ex as WorkspaceQueryException;
                // Errors that are not WorkspaceQueryException record -1 as the failure status.
                PageFailure = failure == null ? -1 : failure.Status;
                status.Text = ErrorText(ex);
                content.Children.Add(Action("重试", async () => { if (value == 0 && recordsLoaded) await SelectReportAsync(pendingReportId); else await LoadPageAsync(value); }));
            }
        }

        async Task ReadHistoryAsync(bool append, int request)
        {
            var before = nextHistory;
            // Appends pass the saved cursor as beforeId; a first load omits it.
            var response = await recordsRead("/v1/player/history?limit=20" + (append ? "&beforeId=" + before : ""), selection.Token);
            if (request != epoch || stopped) return;
            // A missing nextBeforeId leaves next null, which marks the end of the history.
            var next = Get(response, "nextBeforeId") == null ? null : V(response, "nextBeforeId");
            // A cursor equal to the one just sent would return the same page again and again, so
            // it is rejected.
            if (append && next != null && next == before)
                throw new InvalidDataException("History cursor did not advance");
            // Items without a positive reportId are skipped.
            var items = Objects(Get(response, "items")).Where(item => Int(Get(item, "reportId")) > 0).ToArray();
            if (!append)
            {
                history.Clear();
                choosing = true;
                matches.Items.Clear();
                choosing = false;
            }
            foreach (var item in items)
            {
                // Matches already listed are skipped by reportId, so overlapping pages add no
                // duplicates.
                if (!history.Any(h => V(h, "reportId") == V(item, "reportId")))
                {
                    history.Add(item);
                    AddHistoryItem(item);
                }
            }
            nextHistory = next;
            recordsLoaded = true;
            UpdateHistoryActions();
            if (!append && history.Count > 0)
            {
                choosing = true;
                matches.SelectedItem = history[0];
                choosing = false;
                // A first load selects the newest match and opens its report.
                await SelectReportAsync(Int(Get(history[0], "reportId")));
            }
            else if (history.Count == 0)
            {
                content.Children.Add(T(L.T("暂无对局记录"), 24, Muted, false));
                if (!demo) ShowFreshness(response);
            }
        }

        async Task LoadMoreHistoryAsync()
        {
            // Ignored unless the records page is shown, a cursor remains and no history or latest
            // read is running.
            if (stopped || page != 0 || nextHistory == null || latestBusy || historyBusy) return;
            summaryRead.Cancel();
            // epoch is not raised here, so a page switch during the load makes this request stale.
            var request = epoch;
            historyBusy = true;
            historyError.Visibility = Visibility.Collapsed;
            historyMore.Content = L.T("正在加载…");
            UpdateHistoryActions();
            try
            {
                await ReadHistoryAsync(true, request);
                if (!stopped && request == epoch) PageFailure = null;
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                if (!stopped && request == epoch)
                {
                    if (AuthorizationFailed(request, ex)) return;
                    historyError.Text = ErrorText(ex);
                    historyError.Visibility = Visibility.Visible;
                }
            }
            finally
            {
                // UI state is touched only while still current; a newer switch has already reset
                // historyBusy itself.
                if (!stopped && request == epoch)
                {
                    historyBusy = false;
                    historyMore.Content = L.T(historyError.Visibility == Visibility.Visible ? "重试加载" : "加载更多");
                    UpdateHistoryActions();
                }
            }
        }
    }
}

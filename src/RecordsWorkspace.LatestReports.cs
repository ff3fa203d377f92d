/*
 * Loads the signed-in player's match list, latest battle report and win-rate summary from the
 * records service, and swaps the result into the workspace only if no newer request has started in
 * the meantime. Each read stamps itself with the current epoch, which belongs to the session, and
 * with a reportEpoch or summaryEpoch counter. When the reply arrives, these stamps are checked
 * before anything is drawn. LatestMatchesAsync rebuilds the list and report together and then starts the
 * summary read. SelectReportAsync replaces only the report and keeps the old battle on screen
 * until the new one is verified.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace SelreRa
{
    internal sealed partial class RecordsWorkspace : Grid
    {
        async Task LatestMatchesAsync()
        {
            // LatestMatchesAsync runs only on the first page, after the first load, and when no other list or
            // latest read is running, so two full rebuilds never overlap.
            if (stopped || SupportVisible || resuming || page != 0 || latestBusy || historyBusy || !recordsLoaded) return;
            ClearReportNotice();
            latestBusy = true;
            UpdateHistoryActions();
            summaryRead.Cancel(); reportRead.Cancel();
            // Raising reportEpoch makes any SelectReportAsync still running see a mismatch and
            // drop its result, so this refresh wins.
            var request = this.epoch; var context = reportEpoch = ++reportEpoch;
            // While loading, the selection moves to the current top entry, meaning the first
            // history item whose reportId equals history[0]'s. The choosing flag is raised around
            // this code-driven selection change.
            choosing = true; matches.SelectedItem = history.FirstOrDefault(item => Int(Get(item, "reportId")) == Int(Get(history.Count > 0 ? history[0] : null, "reportId"))); choosing = false;
            // The linked source means cancelling selection also cancels this read, and
            // latestRead.Cancel() from SelectReportAsync can stop it.
            latestRead.Cancel(); latestRead.Dispose(); latestRead = CancellationTokenSource.CreateLinkedTokenSource(selection.Token);
            var token = latestRead.Token;
            bool committed = false;
            status.Text = L.T("正在读取最新对局…");
            try
            {
                var response = await recordsRead("/v1/player/history?limit=20", token);
                token.ThrowIfCancellationRequested();
                // Each reportId appears once in the result. For example, rows for report 7 with
                // dotaPlayerId 12 and 5 collapse to the row with 5. Rows are ordered numerically,
                // then by text, and the first is kept. Rows whose reportId is not positive are
                // dropped.
                var batches = Objects(Get(response, "items")).Where(item => Int(Get(item, "reportId")) > 0).GroupBy(item => Int(Get(item, "reportId"))).Select(group => group.OrderBy(item => Int(Get(item, "dotaPlayerId"), int.MaxValue)).ThenBy(item => Text(Get(item, "dotaPlayerId"))).First()).ToArray();
                // The newest entry's battle is fetched, and a reply for a different report counts
                // as a failure, so the old report stays on screen.
                IDictionary<string, object> latest = null; if (batches.Length > 0) { var id = Int(Get(batches[0], "reportId")); latest = await recordsRead("/v1/player/history/" + id + "/battle", token); if (Int(Get(latest, "reportId")) != id) throw new System.IO.InvalidDataException("Report identity mismatch"); }
                // A stop, a newer refresh or selection, a session change or a cancellation throws
                // away both replies without touching the screen.
                if (stopped || context != reportEpoch || request != this.epoch || token.IsCancellationRequested) return;
                this.history.Clear(); this.history.AddRange(batches); nextHistory = Get(response, "nextBeforeId") == null ? null : V(response, "nextBeforeId"); cachedReport = latest; PageFailure = null;
                content.Children.Clear(); this.frozenCells.Clear(); battleHeaders.Clear();
                // Reset to 0 so that the old battle is not kept by SelectReportAsync's preserve
                // check if this refresh later fails to render.
                displayedReportId = 0; // This read intentionally replaces the current record.
                ReportPlayers = 0;
                reportContext = null; choosing = true; matches.Items.Clear();
                foreach (var item in this.history) AddHistoryItem(item);
                if (desktopBattleHeading != null) desktopBattleHeading.Children.Clear();
                CloseBattleDetails();
                teamAnchors.Clear(); selfBattleRow = null;
                // If there is no latest report, the list is empty and an empty-state message is
                // shown in place of a battle.
                if (latest != null) { displayedReportId = Int(Get(latest, "reportId")); RenderBattle(latest); matches.SelectedItem = this.history[0]; }
                else content.Children.Add(T(L.T("暂无对局记录"), 24, Muted, false));
                choosing = false; compactOpen = false; Adapt();
                // A full reconciliation must never inherit a stale retry
                // or leftover horizontal scrolling.
                historyError.Visibility = Visibility.Collapsed;
                // Saved scroll offsets are cleared so that a later restore does not jump back into
                // the old content.
                savedRecentOffset = savedReportX = savedReportY = 0;
                RecentScroll()?.ScrollToTop(); reportScroll.ScrollToTop(); reportScroll.ScrollToLeftEnd();
                if (demo) status.Text = L.T("离线演示 · 虚构玩家与对局，不代表当前Steam账户战绩"); else ShowFreshness(latest ?? response);
                // The commit is done here, and committed marks that the new list and report are
                // now on screen.
                committedRecordStatus = status.Text;
                committed = true;
                // The summary is not awaited, so it cannot hold latestBusy. It gets the session
                // epoch, not reportEpoch, so a later report selection does not throw its result
                // away.
                optionalSummary = ObserveSummaryAsync(request);
            }
            catch (OperationCanceledException) { }
            catch (Exception failure)
            {
                if (stopped || request != this.epoch || context != reportEpoch) return;
                if (AuthorizationFailed(request, failure)) return;
                // Before the commit, the message says whether the previous report is still shown.
                // After the commit, only the error text and the failure status are shown.
                if (committed) { PageFailure = (failure as WorkspaceQueryException)?.Status ?? -1; status.Text = ErrorText(failure); } else status.Text = L.T(cachedReport == null ? "读取最新对局失败" : "读取最新对局失败，仍显示原对局") + " · " + ErrorText(failure);
            }
            finally { if (!stopped && request == this.epoch) { latestBusy = false; UpdateHistoryActions(); } }
        }
        /// <summary>
        /// Wraps ReadSummaryAsync so that failures it rethrows become a status message or a sign-in
        /// failure, not an unobserved task fault.
        /// </summary>
        async Task ObserveSummaryAsync(int context)
        {
            try
            {
                await ReadSummaryAsync(context);
            }
            catch (Exception failure)
            {
                if (stopped || context != epoch) return;
                if (AuthorizationFailed(context, failure)) return;
                PageFailure = (failure as WorkspaceQueryException)?.Status ?? -1;
                status.Text = ErrorText(failure);
            }
        }

        /// <summary>
        /// Each call bumps summaryEpoch and cancels the previous summary read, so only the newest
        /// call may write the summary text.
        /// </summary>
        async Task ReadSummaryAsync(int context)
        {
            // Summary is optional.
            var revision = ++this.summaryEpoch; summaryRead.Cancel(); summaryRead.Dispose(); summaryRead = CancellationTokenSource.CreateLinkedTokenSource(selection.Token);
            var token = summaryRead.Token; summary.Text = "—"; summary.ToolTip = null;
            try
            {
                var value = await recordsRead("/v1/player/win-rate", token);
                // The text is written only if it is not stopped, not cancelled, the session is the
                // same and no newer summary read has started.
                if (!stopped && !token.IsCancellationRequested && context == epoch && revision == this.summaryEpoch) summary.Text = V(value, "matches") + " " + L.T("场对局") + "   ·   " + V(value, "wins") + " " + L.T("胜场") + "   ·   " + Percent(Get(value, "winRate"));
            }
            catch (OperationCanceledException) { }
            catch (Exception failure)
            {
                if (stopped || token.IsCancellationRequested || context != epoch || revision != this.summaryEpoch) return;
                // Only 401 and 403 escape to ObserveSummaryAsync for sign-in handling. Other
                // errors just show a dash with a tooltip.
                if (failure is WorkspaceQueryException apiFailure && (apiFailure.Status == 401 || apiFailure.Status == 403)) throw;
                if (!stopped && context == epoch && revision == this.summaryEpoch) { summary.Text = "—"; summary.ToolTip = L.T("汇总暂不可用"); }
            }
        }

        private async Task SelectReportAsync(int id)
        {
            // In demo mode the query and connection checks are skipped, and ids of zero or less
            // are ignored.
            if (id <= 0 || stopped || page != 0 || !demo && (query == null || connectionStage != ConnectionStage.Ready)) return;
            // Cancelling latestRead aborts a Refresh in flight, and the new reportEpoch makes its
            // reply stale even if it has already returned.
            var request = this.epoch; var context = reportEpoch = ++reportEpoch; latestRead.Cancel(); summaryRead.Cancel(); reportRead.Cancel(); reportRead.Dispose(); reportRead = CancellationTokenSource.CreateLinkedTokenSource(selection.Token);
            var token = reportRead.Token; compactOpen = false; Adapt(); status.Text = L.T("正在读取战报…");
            // A replacement request must not wipe out the battle the user is
            // currently reading. Retain the already-displayed content and
            // replace it only after this exact identity returns a valid report.
            var preserveDisplayed = displayedReportId > 0 && content.Children.Count > 0;
            // The list selection stays on the battle that is actually shown, while a notice
            // reports the pending id.
            if (preserveDisplayed) { choosing = true; matches.SelectedItem = history.FirstOrDefault(item => Int(Get(item, "reportId")) == displayedReportId); choosing = false; ShowReportNotice(id, null); }
            else ClearReportNotice();
            if (!preserveDisplayed) { content.Children.Clear(); content.Children.Add(T(L.T("正在读取战报…"), 17, Muted, false)); ReportPlayers = 0; }
            try
            {
                var report = await recordsRead("/v1/player/history/" + id + "/battle", token);
                // Staleness is checked before the identity check, so a late mismatching reply
                // never shows a notice.
                if (stopped || context != reportEpoch || request != this.epoch) return;
                if (Int(Get(report, "reportId")) != id) throw new System.IO.InvalidDataException("Report identity mismatch");
                ClearReportNotice();
                content.Children.Clear(); this.frozenCells.Clear(); displayedReportId = id; cachedReport = report; RenderBattle(report); if (reportScroll != null) { reportScroll.ScrollToTop(); reportScroll.ScrollToLeftEnd(); } choosing = true; matches.SelectedItem = history.FirstOrDefault(item => Int(Get(item, "reportId")) == id); choosing = false;
                if (demo) status.Text = L.T("离线演示 · 虚构玩家与对局，不代表当前Steam账户战绩"); if (!demo) ShowFreshness(report); committedRecordStatus = status.Text;
            }
            catch (OperationCanceledException) { }
            catch (Exception failure)
            {
                if (context != reportEpoch || request != this.epoch || stopped) return;
                if (AuthorizationFailed(request, failure)) return;
                // With nothing left to keep, a placeholder and a retry action are shown that call
                // this method again for the same id.
                if (!preserveDisplayed) { content.Children.Clear(); content.Children.Add(T(L.T("战报暂不可用"), 22, Muted, false)); content.Children.Add(T("—", 32, Muted, false)); content.Children.Add(Action("重试", async () => await SelectReportAsync(id))); }
                else { choosing = true; matches.SelectedItem = history.FirstOrDefault(item => Int(Get(item, "reportId")) == displayedReportId); choosing = false; ShowReportNotice(id, failure); }
                status.Text = L.T("战报未更新") + " · " + ErrorText(failure);
            }
        }
    }
}

/*
 * Builds the wallet section of the records page and loads its balance and recharge history, and
 * also holds the catalog-icon loader and the report stepping helpers. BuildWalletSectionAsync
 * resets the paging state, lays out the balance card, the recharge header and the list, then
 * starts the balance read and the first recharge page side by side. Every async step carries the
 * request number it was started with and checks WalletCurrent after each await, so a reply to a
 * replaced section is dropped. The busy flags stop a second balance or recharge read from starting
 * while one is still running. Cursor, seen ids and row count persist between pages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;

namespace SelreRa
{
    internal sealed partial class RecordsWorkspace : Grid
    {
        async Task BuildWalletSectionAsync(int request)
        {
            // Web-login mode has no wallet, so it returns before any paging state is touched or
            // any request is sent.
            if (webQuerySelected)
            {
                content.Children.Add(T(L.T("网页登录仅用于公开战绩查询，暂不支持贝币。"), 18, Muted));
                status.Text = L.T("网页登录仅用于公开战绩查询，暂不支持贝币。");
                return;
            }
            // Clears the cursor, seen ids and row count so the first ReadRechargesAsync call
            // starts from the newest page. Both busy flags are cleared here because a stale read
            // never clears them in its finally block.
            rechargeRows = 0; nextRecharges = null; rechargeIds.Clear();
            walletBalanceBusy = rechargeBusy = false; walletBalanceFailure = rechargeFailure = null;
            DockPanel balance = BuildWalletSummary(request);
            // The retry handler keeps this request number, so after the section is rebuilt a click
            // on an old button only reaches the WalletCurrent check and returns.
            walletBalanceRetry = Action("重试余额", delegate { return ReadWalletBalanceAsync(request); });
            walletBalanceRetry.Visibility = Visibility.Collapsed;
            walletBalanceRetry.HorizontalAlignment = HorizontalAlignment.Right;
            walletBalanceRetry.VerticalAlignment = VerticalAlignment.Center;
            DockPanel.SetDock(walletBalanceRetry, Dock.Right);
            balance.Children.Add(walletBalanceRetry);
            StackPanel balanceText = new StackPanel();
            balanceText.Children.Add(T(L.T("当前余额"), 13, ElectronDesktopTheme.Muted));
            walletBalance = T("—", 36, ElectronDesktopTheme.Gold, true);
            balanceText.Children.Add(walletBalance);
            walletBalanceStatus = T(L.T("正在查询余额…"), 12, Muted);
            walletBalanceStatus.TextWrapping = TextWrapping.Wrap;
            balanceText.Children.Add(walletBalanceStatus);
            balance.Children.Add(balanceText);
            TextBlock rechargeTitle = T(L.T("充值记录"), 18, Ink, true);
            rechargeTitle.Margin = new Thickness(16, 0, 16, 0);
            dataHeader.Children.Add(rechargeTitle);
            rechargeStatus = T(L.T("正在读取充值记录…"), 12, Muted);
            rechargeStatus.Margin = new Thickness(16, 8, 16, 16);
            rechargeStatus.TextWrapping = TextWrapping.Wrap;
            dataHeader.Children.Add(rechargeStatus);
            BuildWalletSearch();
            Grid header = WalletGrid(); header.MinHeight = 40; header.Background = ElectronDesktopTheme.Room;
            string[] titles = { "充值时间", "人民币（元）", "获得贝币", "订单号" };
            for (int i = 0; i < titles.Length; i++) { TextBlock text = T(L.T(titles[i]), 12, Muted); text.TextWrapping = TextWrapping.Wrap; DataCell(header, text, i, i == 1 || i == 2); }
            dataHeader.Children.Add(header);
            rechargeList = new StackPanel(); MountWalletHistory(rechargeList);
            rechargeMore = Action("加载更多", async delegate { await ReadRechargesAsync(request, false); });
            rechargeMore.MinHeight = 40; rechargeMore.HorizontalAlignment = HorizontalAlignment.Stretch; rechargeMore.Visibility = Visibility.Collapsed;
            content.Children.Add(rechargeMore);
            ApplyFrozenColumns();
            // Both reads run at the same time. Each one catches its own failures and shows them in
            // its own status line, so one failing does not hide the other's result.
            await Task.WhenAll(ReadWalletBalanceAsync(request), ReadRechargesAsync(request, false));
        }

        async Task ReadWalletBalanceAsync(int request)
        {
            // Skipping while busy makes repeated retry clicks during a read do nothing, and it
            // also resets the display to the placeholder before the request.
            if (!WalletCurrent(request) || walletBalanceBusy) return;
            walletBalanceBusy = true; walletBalance.Text = "—"; walletBalanceStatus.Text = L.T("正在查询余额…"); walletBalanceStatus.Foreground = Muted; walletBalanceRetry.Visibility = Visibility.Collapsed;
            try
            {
                IDictionary<string, object> balance = await walletRead("/v1/player/balance", selection.Token).ConfigureAwait(true);
                if (!WalletCurrent(request)) return;
                walletBalance.Text = WalletNumber(Get(balance, "balance"), 1, "#,0.##") + " " + L.T("贝币");
                walletBalanceStatus.Text = WalletFreshness(balance); walletBalanceFailure = null;
                if (!demo) ShowFreshness(balance);
            }
            catch (OperationCanceledException) { }
            catch (Exception error)
            {
                if (AuthorizationFailed(request, error) || !WalletCurrent(request)) return;
                WorkspaceQueryException failure = error as WorkspaceQueryException;
                // -1 marks a failure that carried no query status, such as a parse error, so the
                // stored failure is never null after an error.
                walletBalanceFailure = failure == null ? (int?)-1 : failure.Status;
                walletBalanceStatus.Text = L.T("余额暂不可用") + " · " + WalletError(error); walletBalanceStatus.Foreground = Loss; walletBalanceRetry.Visibility = Visibility.Visible;
            }
            finally { if (WalletCurrent(request)) { walletBalanceBusy = false; UpdateWalletStatus(); } }
        }

        async Task ReadRechargesAsync(int request, bool restart = false)
        {
            if (!WalletCurrent(request) || rechargeBusy) return; rechargeBusy = true; rechargeMore.IsEnabled = false;
            rechargeStatus.Text = L.T("正在读取充值记录…"); rechargeStatus.Foreground = Muted;
            // A restart ignores the saved cursor and asks for the first page, 20 rows with no
            // beforeId.
            string cursor = restart ? null : nextRecharges;
            try
            {
                IDictionary<string, object> result = await walletRead("/v1/player/recharges?limit=20" + (cursor == null ? "" : "&beforeId=" + cursor), selection.Token).ConfigureAwait(true);
                if (!WalletCurrent(request)) return;
                string next = Get(result, "nextBeforeId") == null ? null : V(result, "nextBeforeId");
                // The cursor must be positive and strictly smaller than the one just used. With
                // cursor 120, a next value of 100 is accepted, while 120 or 130 throws, which
                // stops paging from repeating or looping.
                if (next != null && (Int(next) <= 0 || cursor != null && Int(next) >= Int(cursor))) throw new InvalidDataException("Recharge cursor did not advance");
                var rendered = new List<KeyValuePair<int, FrameworkElement>>();
                // When appending, the ids already shown are copied in, so a row returned again on
                // a later page is skipped. A restart checks duplicates only within the new page.
                HashSet<int> seen = restart ? new HashSet<int>() : new HashSet<int>(rechargeIds);
                object[] rows = Get(result, "items") as object[];
                if (rows == null) throw new InvalidDataException("Recharge items missing");
                foreach (object item in rows)
                {
                    IDictionary<string, object> row = item as IDictionary<string, object>;
                    if (row == null || Int(Get(row, "id")) <= 0) throw new InvalidDataException("Recharge identity missing");
                    int id = Int(Get(row, "id"));
                    if (seen.Add(id)) rendered.Add(new KeyValuePair<int, FrameworkElement>(id, RechargeRow(row)));
                }
                // The list is cleared only after the whole page has been checked and built, so a
                // malformed reply that threw above leaves the rows already shown in place.
                if (restart) { rechargeIds.Clear(); rechargeList.Children.Clear(); rechargeRows = 0; }
                foreach (var row in rendered) { rechargeIds.Add(row.Key); rechargeList.Children.Add(row.Value); rechargeRows++; }
                FilterRechargeRows();
                nextRecharges = next; rechargeFailure = null;
                // With zero rows and no cursor the status shows the empty message. With no cursor
                // it says all records are shown. Otherwise it reports that a page was loaded and
                // more remain.
                rechargeStatus.Text = L.T(rechargeRows == 0 && next == null ? "暂无充值记录" : next == null ? "已显示全部充值记录" : "充值记录已加载") + " · " + WalletFreshness(result);
                rechargeMore.Content = L.T("加载更多"); AutomationProperties.SetName(rechargeMore, L.T("加载更多"));
                rechargeMore.Visibility = next == null ? Visibility.Collapsed : Visibility.Visible;
                if (!demo) ShowFreshness(result);
            }
            catch (OperationCanceledException) { }
            catch (Exception error)
            {
                if (AuthorizationFailed(request, error) || !WalletCurrent(request)) return;
                WorkspaceQueryException failure = error as WorkspaceQueryException;
                rechargeFailure = failure == null ? (int?)-1 : failure.Status;
                rechargeStatus.Text = L.T("充值记录暂不可用") + " · " + WalletError(error); rechargeStatus.Foreground = Loss;
                // The load-more button also serves as the retry button. Because nextRecharges was
                // not advanced, a click asks again for the same page, and a success sets the label
                // back.
                rechargeMore.Content = L.T("重试加载记录"); AutomationProperties.SetName(rechargeMore, L.T("重试加载记录"));
                rechargeMore.Visibility = Visibility.Visible;
            }
            finally { if (WalletCurrent(request)) { rechargeBusy = false; rechargeMore.IsEnabled = true; UpdateWalletStatus(); } }
        }

        /// <summary>
        /// Loads one catalog icon into a frame when the frame is loaded and cancels the read when
        /// it unloads. If no image comes back, it puts a text label in the frame instead.
        /// </summary>
        sealed class CatalogIconLoad
        {
            public Image image; public Border frame; public CancellationTokenSource read; public RecordsWorkspace owner; public string kind; public string value; public int width;

            public async void OnLoaded(object sender, RoutedEventArgs e)
            {
                // The token is linked to the workspace lifetime, so stopping the workspace also
                // cancels the read. read stays set after a load completes, so a later Loaded event
                // does not fetch again until Unloaded clears it.
                if (read != null || owner.stopped) return; CancellationTokenSource current = CancellationTokenSource.CreateLinkedTokenSource(owner.lifetime.Token); read = current;
                // An auto-sized frame, where Width is NaN, uses the configured width to choose the
                // pixel size. The ReferenceEquals check drops a result from an earlier
                // Loaded/Unloaded cycle.
                try { BitmapSource source = await owner.images.LoadAsync(QueryGameCatalog.Icon(kind, value), WorkspaceImages.Pixels(frame, double.IsNaN(frame.Width) ? width : frame.Width), current.Token).ConfigureAwait(true); if (owner.stopped || current.IsCancellationRequested || !ReferenceEquals(read, current) || !frame.IsLoaded) return;
                    // For kinds other than honors and heroes, the frame width grows to fit the
                    // label plus 14, bounded between the given width and 180. With a width of 48,
                    // a label measuring 80.3 gives 95, and one measuring 200 gives 180. Honors
                    // labels instead size freely up to 140 wide.
                    if (source != null) image.Source = source; else { string label = QueryGameCatalog.Name(kind, value); TextBlock fallback = T(label, kind == "honors" ? 12.0 : 11.0, kind == "honors" ? Gold : Muted); fallback.TextAlignment = TextAlignment.Center; fallback.TextWrapping = TextWrapping.Wrap; fallback.TextTrimming = TextTrimming.None; if (frame.ToolTip == null) frame.ToolTip = label; frame.BorderThickness = new Thickness(0); frame.Child = fallback; if (kind == "honors") { frame.Width = double.NaN; frame.MaxWidth = 140; frame.Height = double.NaN; fallback.LineHeight = 18; } else if (value != null && kind != "heroes") { fallback.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity)); frame.Width = Math.Min(180, Math.Max(width, Math.Ceiling(fallback.DesiredSize.Width) + 14)); } }
                }
                catch (OperationCanceledException) { }
                catch (Exception error) { Log.Info("images", "catalog_image_unavailable", error.GetType().Name); }
            }

            /// <summary>
            /// Cancelling and clearing read lets the next Loaded event start a new fetch.
            /// </summary>
            public void OnUnloaded(object sender, RoutedEventArgs e)
            {
                if (read != null) { read.Cancel(); read.Dispose(); read = null; }
            }
        }

        async void MoveBattle(int offset)
        {
            int index = VisibleReportIndex();
            // Stepping past either end, or stepping when no report is visible, does nothing. For
            // example, an offset of -1 at index 0 returns at once.
            if (index < 0 || index + offset < 0 || index + offset >= matches.Items.Count) return;
            IDictionary<string, object> report = (IDictionary<string, object>)matches.Items[index + offset];
            // Selection goes by reportId, not by list position. The list is scrolled only after
            // the selection has finished.
            await SelectReportAsync(Int(Get(report, "reportId")));
            if (matches.SelectedItem != null) matches.ScrollIntoView(matches.SelectedItem);
        }

        async void ReloadDisplayedReport()
        {
            // Selecting the same id again reloads the report that is currently shown.
            await SelectReportAsync(displayedReportId);
        }
    }
}

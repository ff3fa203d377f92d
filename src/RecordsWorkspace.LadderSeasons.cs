/*
 * Members of the records workspace that drive the ranking page (page 1): a popup with the current
 * season's score and match count, loading and checking the season catalog, switching season or
 * board, drawing public avatars, and refreshing the home account. Season and board switches
 * increment the shared epoch and replace the selection token source, then reload. Each async
 * continuation compares its captured epoch (through LadderCurrent) or account before it touches
 * the UI, so results from a superseded request are dropped. ConfigureAwait(true) keeps every
 * continuation on the UI thread, where the controls are changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using MessageBox = HandyControl.Controls.MessageBox;

namespace SelreRa
{
    sealed partial class RecordsWorkspace : Grid
    {
        async Task OpenLadderPanelAsync(Button anchor)
        {
            // Does nothing once stopped or away from the ranking page.
            if (stopped || page != 1) return;
            // The epoch and account are captured now, so a later refresh can tell that the page
            // has switched away and must not write into this popup.
            var request = epoch; var selectedAccount = identity;
            var panel = new StackPanel();
            panel.Children.Add(T(L.T("当前赛季概览"), 16, ElectronDesktopTheme.Ink, true));
            // Index 0 holds the score and index 1 the match count; both show "—" until the first
            // load succeeds.
            var values = new TextBlock[2]; var items = new UniformGrid { Columns = 2, Margin = new Thickness(0, 16, 0, 12) };
            foreach (var pair in new[] { new { T = "积分", I = 0 }, new { T = "场对局", I = 1 } })
            {
                var cell = new StackPanel(); cell.Children.Add(T(L.T(pair.T), 12, LadderQuiet, false));
                values[pair.I] = T("—", 21, ElectronDesktopTheme.Gold, false); values[pair.I].Margin = new Thickness(0, 4, 0, 0);
                cell.Children.Add(values[pair.I]); items.Children.Add(cell);
            }
            panel.Children.Add(items); var error = T("", 12, Loss, false); error.TextWrapping = TextWrapping.Wrap; panel.Children.Add(error);
            // Counts load runs, so that only the newest of overlapping runs writes its result.
            var latest = 0;
            Func<Task> load = async () =>
            {
                // Example: the initial load takes 1 and a quick Refresh click takes 2; when the
                // first returns, 1 differs from 2 and its result is discarded.
                var mine = ++latest;
                if (!LadderCurrent(request) || !ReferenceEquals(identity, selectedAccount)) return;
                error.Foreground = LadderQuiet;
                error.Text = L.T("正在查询…");
                try
                {
                    IDictionary<string, object> data;
                    // Demo mode takes the score of season S1 from ladderData and a fixed match
                    // count of 24 instead of calling the service.
                    if (demo)
                        data = D("seasonScore", Get(ladderData.FirstOrDefault(s => V(s, "code") == "S1"), "seasonScore"),
                            "matches", 24, "winRate", 0.6666666666666666666666666667m);
                    else
                    {
                        data = await recordsRead("/v1/player/summary", selection.Token).ConfigureAwait(true);
                        WorkspaceDeviceQuery.ValidateLadderSummary(data);
                    }
                    // Checked again after the await, because the request, account, popup
                    // visibility or a newer run may have changed in the meantime.
                    if (mine != latest || !LadderCurrent(request) || !ReferenceEquals(identity, selectedAccount) || !panel.IsVisible) return;
                    values[0].Text = FormatLadderCount(Get(data, "seasonScore")); values[1].Text = FormatLadderCount(Get(data, "matches")); error.Text = "";
                }
                catch (OperationCanceledException) { }
                catch (Exception e) { if (mine == latest && panel.IsVisible && LadderCurrent(request) && ReferenceEquals(identity, selectedAccount)) { error.Foreground = Loss; error.Text = ErrorText(e); } }
            };
            // The Refresh button runs the same load closure, so it goes through the same guards.
            var refresh = CompetitiveAction("刷新", load, "refresh"); refresh.HorizontalAlignment = HorizontalAlignment.Left;
            panel.Children.Add(refresh); ShowUsagePopup(anchor, panel, 360, null);
            // The first load starts only after the popup is shown, so the placeholders are visible
            // while it runs.
            await load().ConfigureAwait(true);
        }
        /// <summary>
        /// Returns true only when a season is selected and the caller may load its rows. Returns
        /// false when the request is superseded or the catalog has no season to show.
        /// </summary>
        async Task<bool> ReadLadderSeasonsAsync(int request)
        {
            // In demo mode the existing season state is left untouched.
            if (demo) return true;
            var response = await ladderRead("/v1/player/seasons", selection.Token).ConfigureAwait(true);
            if (!LadderCurrent(request)) return false;
            var rawSeasons = Get(response, "items") as object[];
            // Rejects a missing list, more than 32 seasons, or a response without a "current" key.
            // A null current value is allowed.
            if (rawSeasons == null || rawSeasons.Length > 32 || !response.ContainsKey("current"))
                throw new InvalidOperationException("INVALID_QUERY_RESPONSE");
            WorkspaceDeviceQuery.ValidateQueryFreshness(response);
            var seasons = rawSeasons.Select(ReadSeason).ToList();
            // Season codes must be unique under ordinal comparison.
            if (seasons.Select(s => V(s, "code")).Distinct(StringComparer.Ordinal).Count() != seasons.Count)
                throw new InvalidOperationException("INVALID_QUERY_RESPONSE");
            var current = Get(response, "current") == null ? null : SeasonCode(Get(response, "current"));
            // A non-null current season must be listed with status ONGOING.
            if (current != null && !seasons.Any(s => V(s, "code") == current && V(s, "status") == "ONGOING"))
                throw new InvalidOperationException("INVALID_QUERY_RESPONSE");
            var selected = ladderSeasonCode;
            // Example: the previous choice S2 is no longer listed and current is null, so with
            // seasons [S5, S4] the selection becomes S5.
            if (ladderFollowCurrent || !seasons.Any(s => V(s, "code") == selected))
                selected = current ?? (seasons.Count == 0 ? null : V(seasons[0], "code"));
            var selectedSeason = seasons.FirstOrDefault(s => V(s, "code") == selected);
            // Rows are cleared when the code changes, or when the same season's status has
            // changed, since && binds tighter than ||.
            if (selected != ladderSeasonCode || ladderSeason != null && selectedSeason != null
                && V(ladderSeason, "status") != V(selectedSeason, "status")) ClearLadderSeasonRows();
            ladderSeasons.Clear();
            ladderSeasons.AddRange(seasons);
            ladderCurrentSeason = current;
            ladderSeasonCode = selected;
            ladderSeasonsLoaded = true;
            ladderSeason = selectedSeason;
            UpdateLadderSeasonChoices();
            // With no season to select, an empty ladder is rendered and false tells the caller to
            // stop.
            if (ladderSeason == null)
            {
                ClearLadderSeasonRows();
                ladderLoaded = true;
                ladderFreshness = response;
                RenderLadder();
                return false;
            }
            return true;
        }
        async Task SelectLadderSeasonAsync(string code)
        {
            // A repeated or unlisted code is ignored.
            if (stopped || page != 1 || code == ladderSeasonCode || !ladderSeasons.Any(s => V(s, "code") == code)) return;
            var epochAtStart = ++epoch;
            selection.Cancel();
            selection.Dispose();
            // The new source is linked to lifetime, so shutting down the workspace still cancels
            // the season load.
            selection = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            ladderBusy = ladderIdentityPending = false;
            PageFailure = null;
            ClearLadderSeasonRows();
            ladderSeasonCode = code;
            // Picking the current season makes later catalog reads follow the current season
            // again.
            ladderFollowCurrent = code == ladderCurrentSeason;
            ladderSeason = ladderSeasons.First(s => V(s, "code") == code);
            UpdateLadderSeasonChoices();
            RenderLadder();
            reportScroll.ScrollToTop();
            await ReadSeasonLadderAsync(false, epochAtStart, false).ConfigureAwait(true);
        }

        async Task SelectLadderBoardAsync(string board)
        {
            // Choosing the board already shown is ignored.
            if (stopped || page != 1 || board == ladderBoard) return;
            var epochAtStart = ++epoch;
            selection.Cancel();
            selection.Dispose();
            selection = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            ladderBoard = board;
            ladderBusy = ladderIdentityPending = false;
            PageFailure = null;
            ClearLadderSeasonRows();
            // The layout is rebuilt for the new board before it is rendered.
            BuildLadderDesign();
            RenderLadder();
            reportScroll.ScrollToTop();
            await ReadLadderAsync(false, epochAtStart).ConfigureAwait(true);
        }

        async Task LoadPublicAvatarAsync(Border target, string steamId, string client, int revision, bool pageScoped, object binding, CancellationToken token)
        {
            try
            {
                // An auto width (NaN) falls back to the rendered width, with a minimum of 32.
                var width = double.IsNaN(target.Width) ? Math.Max(32, target.ActualWidth) : target.Width;
                var image = await publicAvatars.LoadAsync(steamId, client, WorkspaceImages.Pixels(target, width), token).ConfigureAwait(true);
                // The image is applied only if the border is still loaded and still bound to the
                // same row, the page revision still matches for page-scoped avatars, and the same
                // client is still selected.
                if (image != null && target.IsLoaded && !stopped && !token.IsCancellationRequested && ReferenceEquals(target.GetValue(AvatarBindingProperty), binding) && (!pageScoped || revision == epoch) && InstallationPath.Same(client, selected()))
                {
                    target.Child = null;
                    target.Background = new ImageBrush(image) { Stretch = Stretch.UniformToFill };
                    target.ToolTip = null;
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { Log.Info("avatar", "public_avatar_unavailable", ex.GetType().Name); }
            finally { CancellationToken pending; if (pendingAvatars.TryGetValue(target, out pending) && pending == token) pendingAvatars.Remove(target); }
        }

        async Task RefreshHomeIdentityAsync()
        {
            // The busy flag makes a second call return at once while a read is in flight.
            if (localAccountReadBusy || stopped) return;
            localAccountReadBusy = true;
            try
            {
                var value = await accountRead(false).ConfigureAwait(true);
                if (!stopped && webQuerySelected)
                {
                    localLaunchIdentity = value;
                    UpdateHomeIdentity();
                }
            }
            catch (Exception)
            {
                // After a failed read the account is cleared, so the home view does not keep
                // showing a stale identity.
                if (!stopped && webQuerySelected)
                {
                    localLaunchIdentity = null;
                    UpdateHomeIdentity();
                }
            }
            finally { localAccountReadBusy = false; }
        }
    }
}

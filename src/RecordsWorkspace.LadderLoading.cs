/*
 * Loads the leaderboard page by page for the selected board and season. It rejects any reply whose
 * metric, season, cursor or rows do not match the request, then rebuilds or extends the rows while
 * keeping the scroll offset. Every async step carries a request number and drops its results once
 * LadderCurrent reports it stale, and ladderBusy lets only one load run at a time. Button handlers
 * wrap the load and give keyboard focus back afterward. After a successful load, a background
 * lookup limited to four seconds marks the signed-in player's row without turning its failures
 * into a page error.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SelreRa
{
	internal sealed partial class RecordsWorkspace : Grid
	{
		/// <summary>
		/// When append is set, the next page after ladderCursor is added to the list; otherwise the
		/// list is replaced from the first page. refreshSeasons reloads the season list first, and
		/// only on a fresh load of a non-designation board.
		/// </summary>
		private async Task ReadSeasonLadderAsync(bool append, int request, bool refreshSeasons = false)
		{
			// Outside demo mode, nothing loads until the connection is Ready, a query exists and
			// no resume is underway.
			if (!demo && (resuming || connectionStage != ConnectionStage.Ready || query == null)) return;
			// A stale request, a load already running, or an append without a loaded page and
			// cursor is ignored, so repeated clicks cannot start overlapping reads.
			if (!LadderCurrent(request) || ladderBusy || append && (!ladderLoaded || ladderCursor == null)) return;
			bool seasonUnavailable = false;
			ladderBusy = true;
			UpdateLadderActions();
			try
			{
				// If the season list cannot be read, the load stops here; finally still clears
				// ladderBusy.
				if (!DesignationStat && !append && refreshSeasons && !await ReadLadderSeasonsAsync(request)) return;
				string path = "/v1/player/leaderboard?limit=50";
				if (SeasonStat) path = "/v1/player/season-stat-leaderboard?limit=50&metric=" + ladderBoard;
				if (DesignationStat) path = "/v1/player/stat-leaderboard?limit=50&metric=designations&designation=" + ladderBoard;
				// Designation boards never send a season, and demo mode leaves it out.
				if (!demo && !DesignationStat && ladderSeasonCode != null) path += "&season=" + Uri.EscapeDataString(ladderSeasonCode);
				// Non-score boards page with an opaque cursor string; the score board pages by
				// afterRank when the cursor has it, and otherwise by beforeScore plus beforeId.
				if (append && ladderBoard != "score") path += "&cursor=" + Uri.EscapeDataString(V(ladderCursor, "cursor"));
				else if (append) path += ladderCursor.ContainsKey("afterRank") ? "&afterRank=" + V(ladderCursor, "afterRank") : "&beforeScore=" + V(ladderCursor, "beforeScore") + "&beforeId=" + V(ladderCursor, "beforeId");
				IDictionary<string, object> response = await ladderRead(path, selection.Token);
				// Checked again after the await, because the selection may have changed while the
				// reply was in flight.
				if (!LadderCurrent(request)) return;
				// The reply must echo the requested metric, and for designation boards the
				// requested designation too.
				if ((SeasonStat && V(response, "metric") != ladderBoard) || (DesignationStat && (V(response, "metric") != "designations" || V(response, "designation") != ladderBoard))) throw new InvalidOperationException("INVALID_QUERY_RESPONSE");
				var responseSeason = demo || DesignationStat ? null : ReadSeason(Get(response, "season"));
				if (responseSeason != null && V(responseSeason, "code") != ladderSeasonCode) throw new InvalidOperationException("INVALID_QUERY_RESPONSE");
				// An appended page is rejected if the season status differs from the one recorded
				// with the previous page.
				if (append && responseSeason != null && ladderSeason != null && V(responseSeason, "status") != V(ladderSeason, "status")) throw new InvalidOperationException("INVALID_QUERY_RESPONSE");
				// Rank paging applies only to the score board of a FINAL season; it decides the
				// cursor form and whether each row must carry a rank.
				bool rank = ladderBoard == "score" && responseSeason != null && V(responseSeason, "status") == "FINAL";
				object[] items = Get(response, "items") as object[];
				IDictionary<string, object> nextCursor = Get(response, "nextCursor") as IDictionary<string, object>;
				if (items == null) throw new InvalidOperationException("INVALID_QUERY_RESPONSE");
				// For the score board, a rank cursor must carry afterRank passing LadderInteger
				// with bound 1 and no beforeScore or beforeId; any other cursor needs beforeScore
				// (bound 0) and beforeId (bound 1) and no afterRank.
				if (ladderBoard != "score")
				{
					object rawCursor = Get(response, "nextCursor");
					string text = rawCursor as string;
					// A cursor, when present, must be a non-empty string of at most 4096
					// characters. On append it must differ from the one just sent, so paging
					// cannot repeat the same page.
					if (rawCursor != null && (string.IsNullOrEmpty(text) || text.Length > 4096 || append && text == V(ladderCursor, "cursor"))) throw new InvalidOperationException("INVALID_QUERY_RESPONSE");
					nextCursor = text == null ? null : D("cursor", text);
				}
				else if (Get(response, "nextCursor") != null && (nextCursor == null || (rank
					? !LadderInteger(Get(nextCursor, "afterRank"), 1) || nextCursor.ContainsKey("beforeScore") || nextCursor.ContainsKey("beforeId")
					: !LadderInteger(Get(nextCursor, "beforeScore"), 0) || !LadderInteger(Get(nextCursor, "beforeId"), 1) || nextCursor.ContainsKey("afterRank")))) throw new InvalidOperationException("INVALID_QUERY_RESPONSE");
				// A SETTLING season must come back with no items and no cursor.
				if (responseSeason != null && V(responseSeason, "status") == "SETTLING" && (items.Length != 0 || nextCursor != null)) throw new InvalidOperationException("INVALID_QUERY_RESPONSE");
				var nextRows = new List<IDictionary<string, object>>();
				foreach (object item in items)
				{
					var row = item as IDictionary<string, object>;
					// One bad row rejects the whole page before anything on screen changes.
					if (row == null || !LadderInteger(Get(row, "playerId"), 1) || (rank && !LadderInteger(Get(row, "rank"), 1))) throw new InvalidOperationException("INVALID_QUERY_RESPONSE");
					ulong value;
					// Totals must be plain digits, since NumberStyles.None rejects signs, spaces
					// and separators; the parsed value itself is not kept.
					if (ladderBoard != "score" && !ulong.TryParse(Get(row, "total") as string, NumberStyles.None, CultureInfo.InvariantCulture, out value)) throw new InvalidOperationException("INVALID_QUERY_RESPONSE");
					nextRows.Add(row);
				}
				// On append the score cursor must move forward. With rank paging, having sent
				// afterRank 50, a reply of 100 passes and 50 fails. Otherwise the reply fails when
				// both beforeScore and beforeId equal the values sent.
				if (append && ladderBoard == "score" && nextCursor != null && (rank ? !ladderCursor.ContainsKey("afterRank") || Int(Get(nextCursor, "afterRank")) <= Int(Get(ladderCursor, "afterRank")) : V(nextCursor, "beforeScore") == V(ladderCursor, "beforeScore") && V(nextCursor, "beforeId") == V(ladderCursor, "beforeId"))) throw new InvalidOperationException("INVALID_QUERY_RESPONSE");
				// A fresh load starts at the top, while an append keeps the current offset.
				double scroll = append ? reportScroll.VerticalOffset : 0;
				if (!append)
				{
					// Validation is finished, so old rows are cleared only now; a rejected reply
					// leaves the previous page on screen.
					ladderEntries.SetItems(new object[0]);
					ladderPodium.Children.Clear();
					ladderViews.Clear();
					ladderData.Clear();
					ladderPlayers.Clear();
				}
				// ladderPlayers skips rows whose playerId is already listed, so a player repeated
				// across pages appears once.
				foreach (IDictionary<string, object> row in nextRows) if (ladderPlayers.Add(Int(Get(row, "playerId")))) ladderData.Add(row);
				if (responseSeason != null)
				{
					ladderSeason = responseSeason;
					int index = ladderSeasons.FindIndex(candidate => V(candidate, "code") == V(responseSeason, "code"));
					// Updates the cached season entry so the season choices show the status this
					// reply reported.
					if (index >= 0) ladderSeasons[index] = responseSeason;
					UpdateLadderSeasonChoices();
				}
				ladderCursor = nextCursor;
				ladderFreshness = response;
				ladderLoaded = true;
				ladderFailure = null;
				PageFailure = null;
				ladderOffset = scroll;
				IDictionary<string, object> ownRow = null;
				// The own row is matched by username among the loaded rows; no match clears
				// ownPlayerId.
				if (webQuerySelected && identity != null)
				{
					ownRow = ladderData.FirstOrDefault(row => LadderInteger(Get(row, "playerId"), 1) && V(row, "username") == identity.SteamId);
					ownPlayerId = ownRow == null ? (int?)null : Int(Get(ownRow, "playerId"));
				}
				RenderLadder();
				// Layout is updated first so the restored offset applies to the newly rendered
				// rows.
				reportScroll.UpdateLayout();
				reportScroll.ScrollToVerticalOffset(scroll);
				// The pending flag keeps a second identity lookup from starting while one is
				// running.
				if (!demo && !webQuerySelected && !ownPlayerId.HasValue && !ladderIdentityPending) ladderIdentityTask = ResolveLadderIdentityInBackgroundAsync(request);
			}
			catch (OperationCanceledException) { }
			catch (Exception exception)
			{
				if (!LadderCurrent(request)) return;
				if (AuthorizationFailed(request, exception)) return;
				var queryFailure = exception as WorkspaceQueryException;
				// A 409 while appending a non-score board clears the season rows and triggers a
				// fresh reload after finally, instead of recording a failure.
				if (append && ladderBoard != "score" && queryFailure != null && queryFailure.Status == 409)
				{
					ClearLadderSeasonRows();
					seasonUnavailable = true;
				}
				else
				{
					ladderFailure = exception;
					ladderFailedAppend = append;
					// -1 marks a failure that carried no status code.
					PageFailure = queryFailure == null ? -1 : queryFailure.Status;
				}
				UpdateLadderActions();
			}
			finally
			{
				// Only the current request releases ladderBusy; a stale one leaves that state to
				// the newer load.
				if (LadderCurrent(request)) { ladderBusy = false; UpdateLadderActions(); }
			}
			// The reload runs after finally, so ladderBusy is already false and the guard at the
			// top lets it through.
			if (seasonUnavailable && LadderCurrent(request)) await ReadLadderAsync(false, request);
		}
		/// <summary>
		/// Builds a click handler that runs a load, then restores keyboard focus only if the user
		/// has not moved on.
		/// </summary>
		private RoutedEventHandler LadderActionHandler(Button button, bool append)
		{
			return async (sender, e) =>
			{
				if (ladderBusy || !button.IsEnabled) return;
				bool focused = button.IsKeyboardFocusWithin;
				int focusEpoch = epoch, inputVersion = ladderInputVersion, knownCount = ladderData.Count;
				double beforeScroll = reportScroll.VerticalOffset;
				// Focus is parked on the scroll viewer during the load, and beforeFocus records
				// this so any later focus change by the user is detected.
				if (focused) reportScroll.Focus();
				IInputElement beforeFocus = Keyboard.FocusedElement;
				await ReadLadderAsync(append, focusEpoch);
				if (!ReferenceEquals(Keyboard.FocusedElement, beforeFocus)) return;
				Window window = Window.GetWindow(this);
				// Focus is returned only if the button had it, the epoch and input version are
				// unchanged, no launcher is visible, the window is active and the offset stayed
				// within one pixel of the expected value.
				if (!focused || !LadderCurrent(focusEpoch) || LauncherVisible || inputVersion != ladderInputVersion || window == null
					|| !window.IsActive || Math.Abs(reportScroll.VerticalOffset - (append ? beforeScroll : 0)) > 1) return;
				// After an append that added rows, focus goes to the first new row at index
				// knownCount.
				if (append && ladderData.Count > knownCount) FocusLadderIndex(knownCount);
				else if (button.IsVisible) button.Focus();
			};
		}
		/// <summary>
		/// Reads the player's own ID and updates the own-row mark on every rendered row view.
		/// </summary>
		private async Task ResolveLadderIdentityAsync(int request, Func<Task<IDictionary<string, object>>> read)
		{
			try
			{
				IDictionary<string, object> response = await read();
				if (stopped || request != epoch) return;
				int playerId = Int(Get(response, "playerId"));
				if (playerId <= 0) return;
				ownPlayerId = playerId;
				foreach (KeyValuePair<int, Grid> pair in ladderViews) MarkLadderPlayer(pair.Value, pair.Key == playerId);
				UpdateLadderActions();
			}
			catch (WorkspaceQueryException exception)
			{
				// Authorization failures are rethrown to the background caller; other network
				// failures only set a status message.
				if (exception.Status == 401 || exception.Status == 403) throw;
				if (!stopped && request == epoch) status.Text = L.T("天梯已加载，本人标记暂不可用");
			}
			catch (WebException) { if (!stopped && request == epoch) status.Text = L.T("天梯已加载，本人标记暂不可用"); }
			catch (TimeoutException) { if (!stopped && request == epoch) status.Text = L.T("天梯已加载，本人标记暂不可用"); }
		}
		private async Task ResolveLadderIdentityInBackgroundAsync(int request)
		{
			ladderIdentityPending = true;
			UpdateLadderActions();
			using (var lookup = CancellationTokenSource.CreateLinkedTokenSource(selection.Token))
			{
				// The lookup ends after 4000 ms or when the selection token is cancelled.
				lookup.CancelAfter(4000);
				try { await ResolveLadderIdentityAsync(request, () => ladderIdentityRead(lookup.Token)); }
				catch (OperationCanceledException) { }
				catch (WorkspaceQueryException exception)
				{
					if (!LadderCurrent(request)) return;
					AuthorizationFailed(request, exception);
				}
				catch (Exception)
				{
					// Identity enrichment is secondary; it must never turn the already-loaded ladder rows back into a page error.
					if (LadderCurrent(request)) status.Text = L.T("天梯已加载，本人标记暂不可用");
				}
				finally { if (LadderCurrent(request)) { ladderIdentityPending = false; UpdateLadderActions(); } }
			}
		}
		private async Task RefreshWalletInBackgroundAsync(int request)
		{
			// Every failure is swallowed, so a background wallet refresh never reaches the caller.
			try { await ReadWalletBalanceAsync(request); }
			catch (Exception)
			{
			}
		}
	}
}

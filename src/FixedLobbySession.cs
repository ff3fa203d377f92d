/*
 * Keeps one player's lobby session. After signing in to the matcher (plain or with a verified
 * Steam party session), it applies each server snapshot to decide room ownership, ready-check
 * rounds, whether the launcher or the running game drives the match, and when friend activity must
 * be reset. Most timers are seconds on one stopwatch started at construction, not wall-clock
 * times. Background work such as authentication, friend reads and map-freshness probes is shared
 * by keeping the in-flight task and handing it to repeat callers. Friend reads carry an epoch so
 * that results from a superseded request are dropped, and all loops end when the lifetime token is
 * cancelled.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Windows.Media;
using HandyControl.Controls;
using MessageBox = HandyControl.Controls.MessageBox;
using HandyControl.Data;
using HandyControl.Properties.Langs;
using HandyControl.Themes;
using HandyControl.Tools.Extension;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using RichTextBox = System.Windows.Controls.RichTextBox;

namespace SelreRa
{
	public sealed partial class FixedLobbySession : IDisposable
	{
		/// <summary>
		/// Cancelled to end the session; its token is copied into cancellation by the constructor,
		/// and IsClosed reports it.
		/// </summary>
		readonly CancellationTokenSource lifetime = new CancellationTokenSource();
		readonly CancellationToken cancellation;
		readonly MatcherClient client;
		readonly ILauncherSteamAccounts identities;
		readonly MatchConnectionSchedule connections = new MatchConnectionSchedule();
		readonly MatchConnectionObservation connectionObservations = new MatchConnectionObservation();
		/// <summary>
		/// Match id of a requested connection test; when the snapshot reports that test,
		/// ApplySnapshot hands control back to the launcher, and the id is cleared once the guard
		/// is unreached, failed or finished.
		/// </summary>
		string requestedConnectionTest;
		readonly Dictionary<string, ZoneFeed> zoneFeeds = new Dictionary<string, ZoneFeed>(StringComparer.Ordinal);
		readonly string player;
		readonly Func<int> readRevision;
		readonly Func<bool> detectGame;
		readonly object authenticationGate = new object();
		/// <summary>
		/// Read by ApplySnapshot to decide whether the running game owns the flow; the constructor
		/// parameter of the same name goes to detectGame, not here.
		/// </summary>
		bool gameRunning;
		bool ownQuick;
		/// <summary>
		/// Room the launcher treats as its own; adopted in ApplySnapshot and cleared when there is
		/// neither room nor match, or the match has finished or failed.
		/// </summary>
		string ownRoomId;
		string requestedRoomId;
		string startingRoomId;
		Task authentication;
		/// <summary>
		/// Map revision of the last successful authentication; a repeat of the same non-zero
		/// revision lets AuthenticateCore skip the Steam start step, and a knownRevision of -1
		/// reuses it.
		/// </summary>
		int authenticatedRevision;
		int observedMapRevision;
		Task mapFreshnessLoop;
		Task mapFreshnessTask;
		public LobbyMapFreshness MapFreshness { get; private set; }
		public bool ChangingZone { get; private set; }
		public bool IsClosed { get { return disposed || lifetime.IsCancellationRequested; } }
		public bool UdpProbeEnabled { get; private set; }
		readonly NativeNetworkProbe networkProbe;
		Task networkProbeTask;
		/// <summary>
		/// Gives null when probing is off, there is no snapshot, or the server is unknown or has no
		/// route. Otherwise it takes the most recently completed node for that server and route,
		/// treats it as expired against estimated server time, and returns Rtt only for an OK,
		/// checked node that is not failed. failed is also set for the listed error statuses or for
		/// an OK check that received nothing.
		/// </summary>
		public double? UdpLatency(string serverId, FixedLobbyRoom room, FixedRoomMember member, out bool failed) {
			failed = false;
			if (!UdpProbeEnabled || Snapshot == null || string.IsNullOrEmpty(serverId)) return null;
			var server = Servers.FirstOrDefault(n => n.Id == serverId);
			if (server == null || string.IsNullOrEmpty(server.Route)) return null;
			// For another member only that member's nodes count; for null or self it uses this
			// player's own nodes.
			IEnumerable<FixedNetworkNode> nodes = member != null && !member.IsSelf ? Enumerable.Empty<FixedNetworkNode>() : Snapshot.Network;
			// A member's nodes are added only when the room is the current room and targets this
			// server.
			if (room != null && Room != null && room.Summary.Id == Room.Summary.Id && room.TargetServerId == serverId && member != null) nodes = nodes.Concat(member.Network);
			var self = nodes.Where(n => n.ServerId == serverId && n.Route == server.Route).OrderByDescending(n => n.Completed).FirstOrDefault();
			// Estimates server time as the last reported server time plus the time since receipt,
			// clamped at zero. Example: 12:00:00 reported at receivedAt 100 and a clock at 103
			// gives 12:00:03, so a node expiring at 12:00:02 yields null.
			var current = Snapshot.Remote.ServerTimeUtc.HasValue ? Snapshot.Remote.ServerTimeUtc.Value.AddSeconds(Math.Max(0, clock.Elapsed.TotalSeconds - receivedAt)) : DateTime.UtcNow;
			if (self == null || (self.Expires != default(DateTime) && self.Expires <= current)) return null;
			if ((Enumerable.Contains(new[] { "CONNECT_TIMEOUT", "SIGNALING_ERROR", "TRANSPORT_MISMATCH", "NODE_UNAVAILABLE" }, self.Status)) || (self.Status == "OK" && self.Checked && self.Received == 0)) failed = true;
			return self.Status == "OK" && self.Checked && !failed ? self.Rtt : null;
		}
		Task zoneFeedTask;
		int zoneFeedEpoch;
		double nextZoneFeed;
		DateTime nextActive;
		/// <summary>
		/// Stopwatch second until which ActivePlayers counts as fresh for HasFreshPartyActivity.
		/// </summary>
		double activePlayersValidUntil;
		int activeZoneEpoch;
		public FixedActivePlayer[] ActivePlayers;
		internal bool HasFreshPartyActivity {
			get { return ActivePlayers != null && clock.Elapsed.TotalSeconds < activePlayersValidUntil; }
		}
		// While the favourites endpoint is missing, fresh party samples stand in for
		// the favourites until the favourite request's own backoff expires.
		FixedActivePlayer[] friendPlayers;
		/// <summary>
		/// ActivePlayers array that fallbackFriends was filtered from.
		/// </summary>
		FixedActivePlayer[] fallbackPlayersSource;
		FixedActivePlayer[] fallbackFriends;
		/// <summary>
		/// Null when closed, changing zone, without a snapshot, or when the client zone differs
		/// from the snapshot. While the endpoint is missing and its backoff is pending, it serves
		/// fresh party rows filtered to friendIds; otherwise it returns friendPlayers only inside
		/// the validity window set by a successful read.
		/// </summary>
		public FixedActivePlayer[] FriendPlayers {
			get {
				if (IsClosed || ChangingZone || Snapshot == null || client.Zone != Snapshot.Remote.Zone) return null;
				if (friendEndpointMissing && clock.Elapsed.TotalSeconds < nextFriendActivity) {
					if (!HasFreshPartyActivity) return null;
					// A reference comparison, so the filter is rebuilt only when ActivePlayers is
					// replaced by a new array.
					if (fallbackPlayersSource != ActivePlayers) {
						var requested = new HashSet<string>(friendIds, StringComparer.Ordinal);
						fallbackPlayersSource = ActivePlayers;
						fallbackFriends = ActivePlayers.Where(row => requested.Contains(row.Id)).ToArray();
					}
					return fallbackFriends;
				}
				return clock.Elapsed.TotalSeconds < friendActivityValidUntil ? friendPlayers : null;
			}
		}
		Task friendActivityTask;
		int friendActivityEpoch;
		bool friendEndpointMissing;
		/// <summary>
		/// While true, ApplySnapshot stops after storing the snapshot and zone, skipping all room
		/// and match control; EnterInteractiveLobby clears it.
		/// </summary>
		internal bool PartyInboxOnly { get; set; }
		double nextFriendActivity;
		double friendActivityValidUntil;
		/// <summary>
		/// ResetFriendActivity does not touch this, so a rate limit outlasts a change of friend
		/// list.
		/// </summary>
		double friendRateLimitedUntil;
		string[] friendIds = new string[0];
		public bool HasFreshFriendActivity { get { return FriendPlayers != null; } }
		/// <summary>
		/// Normalises ids, drops empty ids and the player's own id, and then de-duplicates and
		/// sorts them ordinally so that the same set in any order compares equal. For example
		/// ["b","a","a"] becomes ["a","b"], which matches the stored list and causes no reset.
		/// </summary>
		public void SetPartyFriends(IEnumerable<string> ids) {
			var next = (ids ?? Enumerable.Empty<string>()).Select(FixedLobbyProtocol.PartyPlayerId)
				.Where(id => id.Length != 0 && id != player)
				.Distinct(StringComparer.Ordinal)
				.OrderBy(id => id, StringComparer.Ordinal)
				.ToArray();
			if (friendIds.SequenceEqual(next)) return;
			friendIds = next;
			ResetFriendActivity();
		}
		/// <summary>
		/// Bumping the epoch makes any read already in flight fail its final check and skip its
		/// backoff updates. Dropping the task lets a new read start at once, and zeroing the timers
		/// makes the next refresh eligible immediately.
		/// </summary>
		void ResetFriendActivity() {
			friendActivityEpoch++;
			friendActivityTask = null;
			friendPlayers = fallbackPlayersSource = fallbackFriends = null;
			friendEndpointMissing = false;
			friendActivityValidUntil = nextFriendActivity = 0;
		}
		/// <summary>
		/// Returns a completed false task whenever a read is not allowed: the session is closed or
		/// unauthenticated, a zone is changing or mismatched, there are no friends, or a rate limit
		/// is active.
		/// </summary>
		public Task RefreshPartyFriendsAsync() {
			if (IsClosed || !authenticated || ChangingZone || Snapshot == null || client.Zone != Snapshot.Remote.Zone || friendIds.Length == 0 || clock.Elapsed.TotalSeconds < friendRateLimitedUntil) return Task.FromResult(false);
			// Never replace a task while it is still in flight.
			if (friendActivityTask != null && !friendActivityTask.IsCompleted) return friendActivityTask;
			if (clock.Elapsed.TotalSeconds < nextFriendActivity) {
				// During the backoff, an inbox-only session without the endpoint refreshes party
				// activity instead, which feeds the fallback in FriendPlayers.
				if (PartyInboxOnly && friendEndpointMissing && DateTime.UtcNow >= nextActive) return RefreshActiveAsync();
				return Task.FromResult(false);
			}
			// Epoch, ids, zone and matchmaking flag are captured now so the read can tell whether
			// any of them changed before it stores results.
			return friendActivityTask = ReadFriendActivityAsync(friendActivityEpoch, friendIds, client.Zone, Snapshot.Remote.MatchmakingEnabled);
		}
		public bool ServersSupported { get; private set; }
		public FixedLobbySnapshot Snapshot { get; private set; }
		public bool Busy { get; private set; }
		public bool Refreshing { get { return refreshTask != null && !refreshTask.IsCompleted; } }
		public bool Uncertain { get; private set; }
		public CancellationToken Cancellation { get { return cancellation; } }
		bool authenticated;
		bool activeFlow;
		bool disposed;
		Task refreshTask;
		Task watchTask;
		CancellationTokenSource refreshCancellation;
		CancellationTokenSource watchCancellation;
		Task catalogTask;
		Task activeTask;
		Task pingTask;
		/// <summary>
		/// Origin for receivedAt, the validity and backoff values, and the ready window, all in
		/// seconds since construction.
		/// </summary>
		readonly Stopwatch clock = Stopwatch.StartNew();
		readonly Queue<double> chatTimes = new Queue<double>();
		readonly Dictionary<string, int> seenAnnouncements = new Dictionary<string, int>();
		readonly Dictionary<string, DateTime> blockedInvites = new Dictionary<string, DateTime>(StringComparer.Ordinal);
		public MatcherRegion[] Regions = new MatcherRegion[0];
		public MatcherServer[] Servers = new MatcherServer[0];
		internal Func<string, uint, ulong, Func<byte[], CancellationToken, Task<MatcherReply>>, CancellationToken, Task<MatcherReply>> ExchangeSteamPartyTicket = SteamPartyTicketWorker.WithTicketAsync;
		DateTime nextCatalog;
		double receivedAt;
		double retryUntil;
		double chatUntil;
		double joinUntil;
		double readyUntil;
		string joinLockedRoom;
		string readyRound;
		string answeredReadyRound;
		string startedReadyRound;
		string fullStartAttempt;
		bool fullStartPending;
		string pendingAbandon;
		string leaveCooldownMessage;
		/// <summary>
		/// Found by matching the snapshot's RoomId in its room list; null without a snapshot or
		/// when no listed room matches.
		/// </summary>
		public FixedLobbyRoom Room {
			get { return Snapshot == null ? null : Snapshot.Remote.Rooms.FirstOrDefault(r => r.Summary.Id == Snapshot.Remote.RoomId); }
		}
		public string Map { get { return client.Map; } }
		/// <summary>
		/// Chooses one of two ids depending on whether the launcher endpoint, ignoring trailing
		/// slashes and case, equals the fixed test endpoint.
		/// </summary>
		internal static string LauncherWorkshopId {
			get { return string.Equals(MatcherClient.LauncherEndpoint.TrimEnd('/'), "https://matcher-test.lobby.example:8444", StringComparison.OrdinalIgnoreCase) ? "3750201223" : Game.WorkshopId; }
		}
		public readonly LauncherSteamAccount Account;
		internal volatile bool AutoReconnect;
		Task<MatcherPlayerConnectionStatus> entryRead;
		string entryReadMatch;
		bool steamPartySessionVerified;
		double nextPartyVerification;
		Task partyVerificationTask;
		int partyVerificationFailures;
		public event Action Changed;
		internal event Action MapFreshnessChanged;
		internal Func<CancellationToken, LobbyMapFreshness> MapFreshnessProbe { get; set; }
		/// <summary>
		/// Refuses an inactive or null account and keeps a copy of it. When no delegates are
		/// supplied, it defaults the revision reader to a fixed value and game detection to a Steam
		/// helper; player is the invariant account id used to exclude self from friend lists.
		/// </summary>
		public FixedLobbySession(MatcherClient client, ILauncherSteamAccounts identities, LauncherSteamAccount account, Func<int> revision = null, Func<bool> gameRunning = null) {
			if (account == null || !account.Active) throw new InvalidOperationException(L.T("请先登录所选 Steam 客户端。"));
			this.client = client;
			this.identities = identities;
			Account = LaunchAccountGuard.Copy(account);
			cancellation = lifetime.Token;
			readRevision = revision ?? (() => FixedLobbyProtocol.ClientVersion);
			this.detectGame = gameRunning ?? Steam.DotaRunning;
			player = Account.AccountId.ToString(CultureInfo.InvariantCulture);
			networkProbe = new NativeNetworkProbe(client, lifetime.Token);
		}
		/// <summary>
		/// The lock makes concurrent callers share one in-flight AuthenticateCore; a completed or
		/// faulted task is replaced on the next call.
		/// </summary>
		Task Authenticate(int? knownRevision = null) {
			lock (authenticationGate) {
				if (authentication != null && !authentication.IsCompleted) return authentication;
				return authentication = AuthenticateCore(knownRevision);
			}
		}
		/// <summary>
		/// IO, access and data errors are logged and become 0, which forces the full Steam start
		/// path because the short path needs a non-zero revision.
		/// </summary>
		int ReadInstalledRevision() {
			try { return readRevision(); } catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is InvalidDataException) { Log.Info("lobby", "map_revision_unreadable", e.GetType().Name); return 0; }
		}
		/// <summary>
		/// Waits for any authentication but swallows its failure through the continuation, then
		/// throws identity-changed unless the session is cancelled.
		/// </summary>
		async Task CheckIdentity() {
			if (authentication != null) {
				try { await authentication; } catch { await authentication.ContinueWith(_ => { }); }
			}
			RequireIdentity();
		}
		/// <summary>
		/// The identity check without the wait, for the authentication itself.
		/// </summary>
		void RequireIdentity() {
			if (!cancellation.IsCancellationRequested && !IdentityMatches()) throw new MatcherException("STEAM_IDENTITY_CHANGED", null);
		}
		/// <summary>
		/// Matches only when the account read for the same client path is active and has the same
		/// session key, account id and client path.
		/// </summary>
		bool IdentityMatches() {
			var current = identities.Read(Account.ClientPath, false);
			return current != null && current.Active && current.SessionKey == Account.SessionKey && current.AccountId == Account.AccountId && InstallationPath.Same(current.ClientPath, Account.ClientPath);
		}
		/// <summary>
		/// Starts the polling loop at most once, and only when the session is open and a probe is
		/// set.
		/// </summary>
		internal void StartMapFreshnessChecks() {
			if (IsClosed || MapFreshnessProbe == null || mapFreshnessLoop != null) return;
			mapFreshnessLoop = PollMapFreshnessAsync(lifetime.Token);
		}
		/// <summary>
		/// The first check comes 30 seconds after start; cancelling the token throws out of the
		/// delay and ends the loop.
		/// </summary>
		async Task PollMapFreshnessAsync(CancellationToken token) {
			while (!token.IsCancellationRequested) {
				await Task.Delay(TimeSpan.FromSeconds(30), token);
				await CheckMapFreshnessAsync();
			}
		}
		/// <summary>
		/// Repeat callers share the probe in flight.
		/// </summary>
		internal Task CheckMapFreshnessAsync() {
			var probe = MapFreshnessProbe;
			if (IsClosed || probe == null) return Task.FromResult(false);
			if (mapFreshnessTask != null && !mapFreshnessTask.IsCompleted) return mapFreshnessTask;
			return mapFreshnessTask = CheckMapFreshnessCoreAsync(probe, lifetime.Token);
		}
		/// <summary>
		/// The probe runs on the thread pool. A cancellation raised by the probe while the token is
		/// live becomes Unknown, a lifetime cancellation publishes nothing, and other exceptions
		/// are logged as Unknown.
		/// </summary>
		async Task CheckMapFreshnessCoreAsync(Func<CancellationToken, LobbyMapFreshness> probe, CancellationToken token) {
			LobbyMapFreshness next;
			try { next = await Task.Run(() => probe(token), token); }
			catch (OperationCanceledException) { if (!token.IsCancellationRequested) next = LobbyMapFreshness.Unknown; else return; }
			catch (Exception e) { Log.Error("lobby", "map_freshness_probe", e.GetType().Name, e); next = LobbyMapFreshness.Unknown; }
			if (token.IsCancellationRequested) return;
			PublishMapFreshness(next);
		}
		/// <summary>
		/// The event fires only on an actual change of status.
		/// </summary>
		void PublishMapFreshness(LobbyMapFreshness status) {
			if (MapFreshness == status) return;
			MapFreshness = status;
			if (MapFreshnessChanged != null) MapFreshnessChanged();
		}
		public bool GameControlsMatch { get; private set; }
		Task Read() { return Read(null, lifetime.Token); }
		/// <summary>
		/// Skipped while a zone is changing; a null result or a cancelled token leaves the current
		/// snapshot untouched. Whether the game runs is checked on a worker thread before each apply.
		/// </summary>
		async Task Read(FixedLobbySnapshot previous, CancellationToken token) {
			if (ChangingZone) return;
			var reply = await client.SyncAsync(previous == null ? null : previous.Cursor, previous == null ? 0 : 20, token);
			gameRunning = await Task.Run(detectGame, token);
			var final = FixedLobbyProtocol.ParseSnapshot(reply, player, previous, client.WorkshopId, client.Map);
			var now = clock.Elapsed.TotalSeconds;
			if (final == null || token.IsCancellationRequested) return;
			ApplySnapshot(final, now);
		}
		/// <summary>
		/// Runs once per inbox-only phase. Passing firstInteractive makes the previous room null,
		/// so no old room state starts the flow; an unfinished match then has its connection
		/// suppressed instead.
		/// </summary>
		internal void EnterInteractiveLobby() {
			if (!PartyInboxOnly) return;
			PartyInboxOnly = false;
			if (Snapshot == null) return;
			// Reapply the current snapshot without a previous room.
			ApplySnapshot(Snapshot, receivedAt, firstInteractive: true);
			if (HasUnfinishedMatch) { activeFlow = false; connections.Suppress(Snapshot.Remote.MatchId); }
		}
		/// <summary>
		/// Replaces the snapshot, then recomputes ownership, the game-versus-launcher controller,
		/// the ready-check round and activeFlow from the previous and new rooms, in this order.
		/// </summary>
		void ApplySnapshot(FixedLobbySnapshot next, double received, bool firstInteractive = false) {
			// firstInteractive is supplied only by EnterInteractiveLobby.
			var previousRoom = firstInteractive ? null : Room;
			// The cooldown message clears when the server reports the cooldown clear, when a
			// previous cooldown disappears, or when the player is in a room.
			if (next.Remote.CooldownKnownClear || (Snapshot != null && Snapshot.Remote.CooldownUntilUtc.HasValue && !next.Remote.CooldownUntilUtc.HasValue) || !string.IsNullOrEmpty(next.Remote.RoomId)) leaveCooldownMessage = null;
			// Runs before the snapshot is replaced because it compares against the old zone and
			// matchmaking flag.
			if (Snapshot == null || Snapshot.Remote.Zone != next.Remote.Zone || Snapshot.Remote.MatchmakingEnabled != next.Remote.MatchmakingEnabled) ResetFriendActivity();
			Snapshot = next;
			client.Zone = next.Remote.Zone;
			ObservePartyAuthorization();
			receivedAt = received;
			if (PartyInboxOnly) { return; }
			// Leaving a room that was queued, starting, in ready check or provisioning keeps the
			// launcher flow active unless the game controls it.
			if (!GameControlsMatch && previousRoom != null && (previousRoom.Queued || previousRoom.State == "STARTING" || previousRoom.State == "READY_CHECK" || previousRoom.State == "PROVISIONING")) activeFlow = true;
			// Example: a room holding 9 of 10 players clears any recorded full-start attempt.
			if (Room == null || Room.Summary.Players < Room.Summary.Capacity) fullStartAttempt = null;
			// The room becomes the launcher's own when it was requested, came from a quick join,
			// or arrived with a team while no own room was set and the game had no control.
			if (Room != null && (requestedRoomId == Room.Summary.Id || ownQuick || (HasTeam && !GameControlsMatch && string.IsNullOrEmpty(ownRoomId)))) {
				ownRoomId = Room.Summary.Id;
				requestedRoomId = null;
				ownQuick = false;
				GameControlsMatch = false;
			}
			if (ownQuick && Room == null && !string.IsNullOrEmpty(next.Remote.MatchId)) {
				// Quick Join can allocate and dissolve its synthetic room before this
				// poll. Keep the original queue's owner and preserve its observed state.
				ownQuick = false;
				GameControlsMatch = false;
				activeFlow = true;
			}
			if (!GameControlsMatch && Room != null && ownRoomId == Room.Summary.Id && (Room.Queued || Room.State == "STARTING" || Room.State == "READY_CHECK" || Room.State == "PROVISIONING")) activeFlow = true;
			var wasOwnTeam = HasTeam;
			var previousSelf = previousRoom == null ? null : previousRoom.Members.FirstOrDefault(m => m.IsSelf);
			var sameRoom = previousRoom != null && Room != null && previousRoom.Summary.Id == Room.Summary.Id;
			var previousOwnSelf = sameRoom ? Room.Members.FirstOrDefault(m => m.IsSelf) : null;
			// True when the previous room was in a ready check with a round id, the player was not
			// ready, and the launcher had neither answered nor started that round nor was starting
			// that room.
			var readyAutomationPending = previousSelf != null && previousRoom.State == "READY_CHECK" && !previousSelf.Ready && !string.IsNullOrEmpty(previousRoom.ReadyCheckId) && answeredReadyRound != ReadyRoundKey(previousRoom) && startedReadyRound != ReadyRoundKey(previousRoom) && startingRoomId != previousRoom.Summary.Id;
			var selfAdvanced = (previousOwnSelf != null && previousOwnSelf.Ready) || (!sameRoom && !string.IsNullOrEmpty(next.Remote.MatchId)) || (sameRoom && previousOwnSelf == null && (Room.State == "STARTING" || Room.State == "PROVISIONING"));
			// Server allocation, not local ownership, decides whether a live client
			// still follows the ordinary auto-ready/auto-connect policy.
			var authorityStillSelfManaged = gameRunning && ((!wasOwnTeam && Room != null && ownRoomId != Room.Summary.Id) || (readyAutomationPending && selfAdvanced));
			if (authorityStillSelfManaged) {
				if (!GameControlsMatch) Log.Info("lobby", "game_match_controller", "The running game owns this observed room/ready flow; launcher auto-ready and auto-connect are suppressed.");
				GameControlsMatch = true;
				activeFlow = false;
			}
			if (GameControlsMatch && !gameRunning && Room != null && string.IsNullOrEmpty(next.Remote.MatchId) && string.IsNullOrEmpty(Room.MatchId)) {
				if (Room.State == "OPEN" || Room.State == "READY_CHECK" || Room.State == "STARTING") {
					// Pregame game state makes no external connection claim. Restore one
					// launcher owner so its own readiness and preparation restart instead
					// of stalling. Once an allocation exists, the game remains authority.
					GameControlsMatch = false;
					ownRoomId = Room.Summary.Id;
					activeFlow = Room.Queued || Room.State == "STARTING" || Room.State == "READY_CHECK";
					Log.Info("lobby", "pregame_controller_recovered", "The game exited before match allocation; launcher preparation is available again.");
				}
			}
			if (next.Remote.MatchConnectionTest && next.Remote.MatchId == requestedConnectionTest && !string.IsNullOrEmpty(requestedConnectionTest)) { GameControlsMatch = false; activeFlow = true; }
			var guard = next.Remote.ConnectionGuard; if (guard == null || !guard.Reached || guard.TestState == "FAILED" || guard.TestState == "FINISHED") requestedConnectionTest = null;
			if (GameControlsMatch && !string.IsNullOrEmpty(next.Remote.MatchId)) connections.Suppress(next.Remote.MatchId);
			// && binds tighter than ||: ownership is dropped when there is neither room nor match,
			// or the match has finished or failed.
			if (Room == null && string.IsNullOrEmpty(next.Remote.MatchId) || next.Remote.MatchState == "FINISHED" || next.Remote.MatchState == "FAILED") { GameControlsMatch = false; ownRoomId = null; }
			// A pending abandon lasts only while the same match is still unfinished.
			if (next.Remote.MatchId != pendingAbandon || next.Remote.MatchState == "FINISHED" || next.Remote.MatchState == "FAILED") pendingAbandon = null;
			if (HasActiveReadyCheck) {
				var round = ReadyRoundKey(Room);
				// A new round key opens a 30-second window from receipt and forgets the previous
				// answer; leaving the ready check clears all four round markers.
				if (readyRound != round) { readyRound = round; readyUntil = receivedAt + 30; answeredReadyRound = null; }
			}
			else if (readyRound != null || readyUntil != 0 || answeredReadyRound != null || startedReadyRound != null) { readyRound = null; readyUntil = 0; answeredReadyRound = null; startedReadyRound = null; }
			if (next.Remote.MatchState == "FAILED" || next.Remote.MatchState == "FINISHED" || (string.IsNullOrEmpty(next.Remote.MatchId) && (Room == null || (Room.State != "STARTING" && Room.State != "READY_CHECK" && !Room.Queued)))) activeFlow = false;
			// Runs for every interactive snapshot, after all control state is settled.
			TickNetworkProbe();
		}
	}
}

/*
 * Keeps the lobby session in step with the matchmaking server and sends room, party and match
 * commands. Background reads come from RefreshAsync, a full read with no cursor, and WatchAsync,
 * an incremental read from the snapshot cursor. Both run SyncCoreAsync, which signs in when
 * needed, reloads the catalog when due and applies the parsed snapshot. Writes go through
 * CommandCoreAsync: BeginWrite pauses background sync, the request is sent, and the result is
 * confirmed from the reply or from repeated refreshes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SelreRa;

public sealed partial class FixedLobbySession : IDisposable {
    /// <summary>
    /// Starts at most one network probe at a time and returns while the previous probe task is
    /// still running. It does nothing for a party-inbox-only, disposed or cancelled session, or
    /// before the first snapshot. The match flag is true only for an unfinished match whose remote
    /// state is SERVER_READY, CONNECTING or IN_GAME.
    /// </summary>
    private void TickNetworkProbe() {
        if (PartyInboxOnly || disposed || lifetime.IsCancellationRequested || Snapshot == null ||
            networkProbeTask != null && !networkProbeTask.IsCompleted)
            return;
        bool match = HasUnfinishedMatch &&
                     new[] { "SERVER_READY", "CONNECTING", "IN_GAME" }.Contains(Snapshot.Remote.MatchState);
        networkProbeTask = networkProbe.TickAsync(Snapshot, Servers, Room, UdpProbeEnabled, match);
    }

    /// <summary>
    /// Starts a full read by passing null as the previous snapshot, which makes SyncCoreAsync
    /// non-silent and sends no since cursor. While busy or closed it returns a completed false
    /// task. A refresh already in flight is returned as is, so callers share one request and never
    /// start a second.
    /// </summary>
    public Task RefreshAsync() {
        if (Busy || IsClosed) return Task.FromResult(false);
        if (refreshTask != null && !refreshTask.IsCompleted)
            return refreshTask;
        // A full read replaces whatever an incremental watch would have delivered, so any running
        // watch is cancelled first.
        if (watchCancellation != null) watchCancellation.Cancel();
        // Linking to the session lifetime means disposing the session also cancels this request.
        var request = CancellationTokenSource.CreateLinkedTokenSource(
            lifetime.Token);
        refreshCancellation = request;
        return refreshTask = SyncCoreAsync(null, request);
    }

    /// <summary>
    /// Deltas are requested only when the snapshot came from the client's current zone and carries
    /// a cursor. Otherwise a delta would be applied on top of another zone's state.
    /// </summary>
    internal bool HasSyncCursor => Snapshot != null &&
        Snapshot.Remote.Zone == client.Zone && !string.IsNullOrEmpty(Snapshot.Cursor);

    /// <summary>
    /// Incremental read. While a full refresh runs, that refresh's task is returned instead. A
    /// running watch is reused. The call falls back to a full RefreshAsync when there is no usable
    /// cursor, the state is uncertain, the session is unauthenticated or the map session needs
    /// renewal.
    /// </summary>
    public Task WatchAsync() {
        if (Busy || ChangingZone || IsClosed) return Task.FromResult(false);
        if (Refreshing) return refreshTask;
        if (watchTask != null && !watchTask.IsCompleted) return watchTask;
        if (!HasSyncCursor || Uncertain || !authenticated ||
            NeedsMapSessionRenewal)
            return RefreshAsync();
        var request = CancellationTokenSource.CreateLinkedTokenSource(
            lifetime.Token);
        watchCancellation = request;
        return watchTask = SyncCoreAsync(Snapshot, request);
    }

    /// <summary>
    /// Cancels both background tokens and forgets both tasks, so the next RefreshAsync or
    /// WatchAsync starts a new request instead of returning a cancelled task.
    /// </summary>
    private void StopBackgroundSync() {
        if (watchCancellation != null) watchCancellation.Cancel();
        if (refreshCancellation != null) refreshCancellation.Cancel();
        refreshTask = null;
        watchTask = null;
    }

    /// <summary>
    /// Setting Busy makes RefreshAsync and WatchAsync return at once until the command clears it.
    /// With preserveRefresh a running full refresh is left to finish and only the watch is
    /// cancelled.
    /// </summary>
    private void BeginWrite(bool preserveRefresh = false) {
        Busy = true;
        if (!preserveRefresh) StopBackgroundSync();
        else if (watchCancellation != null)
            watchCancellation.Cancel();
    }

    public Task RetryAsync() => RefreshAsync();

    /// <summary>
    /// Clears the client session and the authenticated flag and marks the state Uncertain, so the
    /// retry below and any later WatchAsync perform a full read.
    /// </summary>
    public Task RestartLobbyAsync() {
        if (Busy || IsClosed) return Task.FromResult(false);
        StopBackgroundSync();
        Uncertain = true;
        authenticated = false;
        client.ClearSession();
        return RetryAsync();
    }

    /// <summary>
    /// Map-revision renewal is postponed while a match is unfinished, a ready check is active or a
    /// match is being set up, so that renewal cannot interrupt any of these.
    /// </summary>
    internal bool DefersMapCheck =>
        HasUnfinishedMatch || HasActiveReadyCheck ||
        WaitingForMatch;

    /// <summary>
    /// True when the own room is STARTING or PROVISIONING. It is also true when this session drove
    /// the flow (activeFlow) and the remote match is in a pre-game state. IN_GAME is not in this
    /// list, unlike OngoingMatchState.
    /// </summary>
    public bool WaitingForMatch {
        get {
            var remote = Snapshot == null ? null : Snapshot.Remote;
            return Room != null && (Room.State == "STARTING" || Room.State == "PROVISIONING") ||
                activeFlow && remote != null && new[] {
                    "CREATED", "PROVISIONING", "ALLOCATING", "SERVER_STARTING", "SERVER_READY", "CONNECTING"
                }.Contains(remote.MatchState);
        }
    }

    /// <summary>
    /// Example: observed revision 7 and authenticated revision 6 give true unless DefersMapCheck
    /// holds. An observed revision of 0 never asks for renewal.
    /// </summary>
    private bool NeedsMapSessionRenewal =>
        observedMapRevision > 0 &&
        observedMapRevision != authenticatedRevision && !DefersMapCheck;

    /// <summary>
    /// Reads the lobby state once: signs in when needed, reloads the region and server catalog
    /// when it is due and starts measuring its pings (one round at a time), then reads the sync
    /// snapshot (a full read for a null previous, else an incremental read from its cursor),
    /// applies it, and starts auto-ready or the full-room start when the snapshot allows them.
    /// Changed is raised on every exit.
    /// </summary>
    private async Task SyncCoreAsync(FixedLobbySnapshot previous,
                                     CancellationTokenSource request) {
        try {
            if (!authenticated) await Authenticate();
            if (DateTime.UtcNow >= nextCatalog) { await ReadCatalogAsync(); if (pingTask == null || pingTask.IsCompleted) pingTask = MeasurePingsAsync(); }
            await Read(previous, request.Token);
            Uncertain = false;
            if (CanAutoReady) _ = AutoReadyAsync();
            if (CanAutoStartFullRoom) _ = AutoStartFullRoomAsync();
        } catch (MatcherRequestException error) {
            NoteFailure(error, null, false);
            throw;
        } finally {
            if (Changed != null) Changed();
        }
    }


    /// <summary>
    /// The counter and the cleared collection change under the same lock that guards zoneFeeds, so
    /// other code taking that lock sees both together.
    /// </summary>
    private void InvalidateZoneFeeds() {
        lock (zoneFeeds) {
            zoneFeedEpoch++;
            zoneFeeds.Clear();
        }
    }

    /// <summary>
    /// Reads the region catalog, then the server list, and reads them again five minutes later.
    /// A missing server list (404) leaves ServersSupported false. Neither runs its update once
    /// the session is closed.
    /// </summary>
    private async Task ReadCatalogAsync() {
        var regions = await client.RegionsAsync(lifetime.Token);
        if (!IsClosed) Regions = FixedLobbyProtocol.ParseRegions(regions.Data, client.Map);
        try {
            var servers = await client.ServersAsync(lifetime.Token);
            if (!IsClosed) { Servers = FixedLobbyProtocol.ParseServers(servers.Data); ServersSupported = true; }
        } catch (MatcherRequestException error) when (error.Status == 404) { ServersSupported = false; }
        nextCatalog = DateTime.UtcNow.AddMinutes(5);
    }


    /// <summary>
    /// Rounded up so a fraction still shows a full second. Example: retryUntil 10.2 at clock 8
    /// gives 3. The value never goes below 0.
    /// </summary>
    public int RetrySeconds => Math.Max(0, (int)Math.Ceiling(retryUntil - clock.Elapsed.TotalSeconds));
    public int ChatCooldown => Math.Max(0, (int)Math.Ceiling(chatUntil - clock.Elapsed.TotalSeconds));
    public long ChatSent {
        get;
        private set;
    } = 0;

    /// <summary>
    /// Extrapolates server time as the last server time plus clock seconds since receipt, and
    /// rounds the remaining minutes up. Example: 90 seconds left shows 2. Without a server cooldown
    /// or server time it falls back to the stored local message.
    /// </summary>
    public string LeaveCooldownText {
        get {
            if (Snapshot == null || !Snapshot.Remote.CooldownUntilUtc.HasValue ||
                !Snapshot.Remote.ServerTimeUtc.HasValue)
                return leaveCooldownMessage ?? "";
            var now = Snapshot.Remote.ServerTimeUtc.Value.AddSeconds(Math.Max(0,
                clock.Elapsed.TotalSeconds - receivedAt));
            double minutes = Math.Ceiling((Snapshot.Remote.CooldownUntilUtc.Value - now).TotalMinutes);
            return minutes <= 0 ? "" : FixedLobbyCopy.T("TEXT_HTTP_LEAVE_COOLDOWN")
                .Replace("{p0}", minutes.ToString("0", System.Globalization.CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// The lobby accepts writes only with an open session, no zone change, certain state, no retry
    /// wait, a snapshot, no maintenance and no foreign lobby.
    /// </summary>
    internal bool LobbyWritable => !IsClosed && !ChangingZone && !Uncertain &&
        RetrySeconds == 0 && Snapshot != null && !Snapshot.Remote.Maintenance &&
        !Snapshot.Remote.OtherLobby;

    public bool CanWrite => !Busy && LobbyWritable;

    /// <summary>
    /// A change to the room, the check id or the deadline produces a new key and so counts as a new
    /// ready round.
    /// </summary>
    private static string ReadyRoundKey(FixedLobbyRoom room) =>
        room.Summary.Id + "|" + room.ReadyCheckId + "|" + room.ReadyDeadlineUtc;

    public bool HasActiveReadyCheck =>
        Room != null && Room.State == "READY_CHECK" && !string.IsNullOrEmpty(Room.ReadyCheckId);

    /// <summary>
    /// Returns -1 when no ready check is active or the tracked round does not match the room's
    /// current round. Otherwise it returns the whole seconds left, rounded up.
    /// </summary>
    public int ReadySeconds {
        get {
            return HasActiveReadyCheck && readyRound == ReadyRoundKey(Room)
                ? Math.Max(0, (int)Math.Ceiling(readyUntil - clock.Elapsed.TotalSeconds)) : -1;
        }
    }

    private bool ReadyResponseContext =>
        !ActiveMatch && HasActiveReadyCheck && ReadySeconds > 0 &&
        Room.ReadyPlayers.Any(m => m.IsSelf && m.Pending);

    internal string PendingReadySoundRound => !IsClosed && !PartyInboxOnly &&
        !GameControlsMatch && ReadyResponseContext ? readyRound : null;

    public bool CanRespondReady => CanWrite && ReadyResponseContext;

    /// <summary>
    /// Auto-ready fires at most once per round, and only in the last 20 seconds.
    /// </summary>
    public bool CanAutoReady => !PartyInboxOnly && !GameControlsMatch && CanRespondReady &&
        ReadySeconds <= 20 && answeredReadyRound != readyRound;

    /// <summary>
    /// Owner is false when Room is null and is checked before any Room member, so the later Room
    /// reads only run with a room. The room must be open, unqueued, free of a ready check and
    /// match, and seated to capacity.
    /// </summary>
    private bool FullStartContext => !GameControlsMatch && !HasUnfinishedMatch && !ActiveMatch && Owner && Room.State == "OPEN" && !Room.Queued &&
        string.IsNullOrEmpty(Room.ReadyCheckId) && string.IsNullOrEmpty(Room.MatchId) &&
        Room.Summary.Capacity > 0 && Room.Summary.Players == Room.Summary.Capacity &&
        Room.Members.Length == Room.Summary.Capacity;

    /// <summary>
    /// Member ids are sorted ordinally, so the same roster always gives the same key whatever its
    /// order. Example: room "r1" with members b and a gives "r1|a,b".
    /// </summary>
    private string FullStartKey => Room.Summary.Id + "|" +
        string.Join(",", Room.Members.Select(m => m.Id).OrderBy(id => id, StringComparer.Ordinal));

    public bool CanAutoStartFullRoom => !PartyInboxOnly && !fullStartPending && CanWrite && FullStartContext &&
        fullStartAttempt != FullStartKey;



    /// <summary>
    /// Room settings are editable only in an open room that is unqueued, has no ready check or
    /// match, and has no active match flow.
    /// </summary>
    public bool Editable => !Busy && RoomSettingsAvailable;
    internal bool RoomSettingsAvailable => LobbyWritable && !ActiveMatch && Room != null &&
        Room.State == "OPEN" && !Room.Queued && string.IsNullOrEmpty(Room.ReadyCheckId) &&
        string.IsNullOrEmpty(Room.MatchId);

    /// <summary>
    /// Chat needs the 3-second cooldown set by SendChatAsync to have run out, at least 1 second
    /// since the last message, and fewer than 5 messages in the last 10 seconds. Example: sends at
    /// 0, 1, 2, 3 and 4 block the next one until second 10.
    /// </summary>
    public bool CanSendChat {
        get {
            double now = clock.Elapsed.TotalSeconds;
            return CanWrite && ChatCooldown == 0 && (chatTimes.Count == 0 || now - chatTimes.Last() >= 1) &&
                chatTimes.Count(t => now - t < 10) < 5;
        }
    }

    /// <summary>
    /// Queue time is the server-time gap plus the clock seconds since receipt. It returns -1 when
    /// either time is unknown.
    /// </summary>
    public int QueueSeconds(FixedLobbyRoom room) => room.QueueSinceUtc == null || Snapshot.Remote.ServerTimeUtc == null
        ? -1 : Math.Max(0, (int)((Snapshot.Remote.ServerTimeUtc.Value - room.QueueSinceUtc.Value).TotalSeconds +
            clock.Elapsed.TotalSeconds - receivedAt));

    /// <summary>
    /// Only the locked room has a cooldown; every other room returns 0.
    /// </summary>
    public int JoinCooldown(string room) => room == joinLockedRoom
        ? Math.Max(0, (int)Math.Ceiling(joinUntil - clock.Elapsed.TotalSeconds)) : 0;

    public bool Owner => Room != null && Room.Members.Any(m => m.IsSelf && m.Owner);
    /// <summary>
    /// Requires this session to drive the flow and the snapshot match to exist and be neither
    /// FAILED nor FINISHED.
    /// </summary>
    public bool ActiveMatch => activeFlow && Snapshot != null && !string.IsNullOrEmpty(Snapshot.Remote.MatchId) &&
        Snapshot.Remote.MatchState != "FAILED" && Snapshot.Remote.MatchState != "FINISHED";
    public bool HasUnfinishedMatch => Snapshot != null && !string.IsNullOrEmpty(Snapshot.Remote.MatchId) &&
        OngoingMatchState(Snapshot.Remote.MatchState);
    public bool AbandonPending => HasUnfinishedMatch && pendingAbandon == Snapshot.Remote.MatchId;
    public bool CanAbandonMatch => !IsClosed && !Busy && !Uncertain && RetrySeconds == 0 && Snapshot != null &&
        !Snapshot.Remote.Maintenance && HasUnfinishedMatch && !AbandonPending;
    public bool CanReturnMatch => CanAbandonMatch && MatcherConnection.IsReadyState(Snapshot.Remote.MatchState);

    private static bool OngoingMatchState(string state) => new[] {
        "CREATED", "PROVISIONING", "ALLOCATING", "SERVER_STARTING", "SERVER_READY", "CONNECTING", "IN_GAME"
    }.Contains(state);
    public bool CanJoinRoom(FixedLobbyRoom room) => CanJoinRoom(room, null);
    internal bool CanJoinRoom(FixedLobbyRoom room, string matchToAbandon) =>
        CanWrite && JoinEligibility(room, matchToAbandon);

    /// <summary>
    /// Join rules. The connection guard may block other rooms, but never the current one. No party
    /// work or pending abandon is allowed, and the room must still need party seats, be open
    /// without a match and have space. The current room, if any, must be open and idle, and no
    /// cooldown or entry issue may apply. Abandoning the current unfinished match makes a join
    /// allowed during an active match.
    /// </summary>
    private bool JoinEligibility(FixedLobbyRoom room, string matchToAbandon = null) {
        bool replacing = !string.IsNullOrEmpty(matchToAbandon) && HasUnfinishedMatch &&
            !AbandonPending && Snapshot.Remote.MatchId == matchToAbandon;
        return room != null && Snapshot != null &&
            (ConnectionGuard?.BlocksRooms != true ||
             Room != null && Room.Summary.Id == room.Summary.Id) &&
            !PartyMatchingBusy && !AbandonPending &&
            (!ActiveMatch || replacing) && PartySeatsNeeded(room) > 0 &&
            room.State == "OPEN" && string.IsNullOrEmpty(room.MatchId) &&
            room.Summary.Players < room.Summary.Capacity &&
            (Room == null || (Room.State == "OPEN" && string.IsNullOrEmpty(Room.MatchId)) ||
                (replacing && Room.MatchId == matchToAbandon)) &&
            JoinCooldown(room.Summary.Id) == 0 &&
            PartyRoomEntryIssue(room).Length == 0;
    }


    public async Task CommandAsync(FixedLobbyRoom room, string command,
        Dictionary<string, object> body = null) {
        await CommandCoreAsync(room, command, body, false);
    }

    internal async Task JoinRoomAsync(FixedLobbyRoom room,
        Dictionary<string, object> body, string matchToAbandon) {
        await CommandCoreAsync(room, "join", body, false, matchToAbandon);
    }


    /// <summary>
    /// Counts the join as done if the original roster is seated. Otherwise, without a room reply
    /// and in a party-shuffle room, it counts as done when the party has no id, or when the same
    /// party's members all came from the original list and are seated.
    /// </summary>
    private bool JoinedPartyConfirmed(FixedLobbyRoom room,
        string[] original, string originalParty, bool usedRoomReply) {
        if (PartyRosterSeated(room, original)) return true;
        if (usedRoomReply || Party == null || !room.PartyShuffle) return false;
        if (string.IsNullOrEmpty(Party.Id)) return true;
        return Party.Id == originalParty && Party.Members.All(
            member => original.Contains(member.Id) &&
                room.Members.Any(seated => seated.Id == member.Id));
    }

    /// <summary>
    /// Null ids count as seated. Otherwise the room must be a party-shuffle room with every listed
    /// id among its members.
    /// </summary>
    private static bool PartyRosterSeated(FixedLobbyRoom room, string[] memberIds) =>
        memberIds == null || room.PartyShuffle && memberIds.All(id =>
            room.Members.Any(member => member.Id == id));

    /// <summary>
    /// Tries the reply first. Otherwise it re-reads the lobby up to three times, with waits of 0,
    /// 200 and 400 ms (200 shifted left by attempt-1), and succeeds once Room matches the target's
    /// id and number. Read is used because RefreshAsync does nothing while the command holds Busy.
    /// </summary>
    private async Task<bool> ConfirmRoomReplyAsync(FixedLobbyRoom target,
        string command, IDictionary<string, object> body, MatcherReply reply,
        string[] partyMembers = null) {
        if (ApplyOpenRoomReply(target, command, body, reply, partyMembers)) return true;
        for (int attempt = 0; attempt < 3; attempt++) {
            if (attempt > 0) await Task.Delay(200 << (attempt - 1));
            await Read();
            if (Room != null && Room.Summary.Id == target.Summary.Id &&
                Room.Number == target.Number) return true;
        }
        return false;
    }

    /// <summary>
    /// Accepts the room from the reply only if it parses and matches the target's id, number and
    /// zone, which must equal both the client's and the snapshot's zone. Its version must be no
    /// older than the stored one, and the room must be open, unqueued and free of a match and ready
    /// check. Each command then adds its own check on the player's seat.
    /// </summary>
    private bool ApplyOpenRoomReply(FixedLobbyRoom target, string command,
        IDictionary<string, object> body, MatcherReply reply, string[] partyMembers) {
        if (!reply.Data.TryGetValue("room", out var data) || Snapshot == null || HasUnfinishedMatch)
            return false;
        FixedLobbyRoom remote;
        try {
            remote = FixedLobbyProtocol.ParseRoom(data as IDictionary<string, object>,
                player, client.WorkshopId, client.Map);
        } catch (MatcherRequestException) {
            return false;
        }
        var current = Snapshot.Remote;
        int ownIndex = Array.FindIndex(current.Rooms,
            candidate => candidate.Summary.Id == target.Summary.Id);
        if (ownIndex < 0 || remote.Summary.Id != target.Summary.Id ||
            remote.Number != target.Number || remote.Zone != target.Zone ||
            remote.Zone != client.Zone || remote.Zone != current.Zone ||
            remote.Version < current.Rooms[ownIndex].Version ||
            remote.State != "OPEN" || remote.Queued ||
            !string.IsNullOrEmpty(remote.MatchId) ||
            !string.IsNullOrEmpty(remote.ReadyCheckId)) return false;
        var self = remote.Members.FirstOrDefault(member => member.IsSelf);
        // A leave is confirmed only when the player is gone from a room that was the own room and
        // was idle.
        if (command == "leave") {
            if (self != null || current.RoomId != target.Summary.Id ||
                target.State != "OPEN" || !string.IsNullOrEmpty(target.ReadyCheckId) ||
                !string.IsNullOrEmpty(target.MatchId)) return false;
            current.RoomId = ""; ownRoomId = null; requestedRoomId = null;
            GameControlsMatch = false;
            activeFlow = false;
            fullStartAttempt = null;
        } else if (command == "move") {
            // Team 0 is compared as "RADIANT" and any other team as "DIRE". The slot must equal
            // the requested one through boxed Equals.
            if (self == null || current.RoomId != target.Summary.Id ||
                body == null || !body.TryGetValue("team", out var team) ||
                !body.TryGetValue("slot", out var slot) ||
                !Equals(team, self.Team == 0 ? "RADIANT" : "DIRE") ||
                !Equals(slot, self.Slot)) return false;
        } else if (command == "join") {
            // A join needs the player and any required party roster seated, and no other own room.
            if (self == null || !PartyRosterSeated(remote, partyMembers) ||
                !string.IsNullOrEmpty(current.RoomId) &&
                current.RoomId != target.Summary.Id)
                return false;
            current.RoomId = remote.Summary.Id; ownRoomId = remote.Summary.Id;
            requestedRoomId = null; GameControlsMatch = false;
            leaveCooldownMessage = null; ownQuick = false;
        } else {
            if (self == null || current.RoomId != target.Summary.Id || !self.Owner)
                return false;
            // Other commands require the player to own the room. A kick additionally requires the
            // named player to be gone from the reply.
            if (command == "kick") {
                if (body == null || !body.TryGetValue("playerId", out var kicked) ||
                    !(kicked is string) ||
                    remote.Members.Any(member => member.Id == (string)kicked)) return false;
            }
        }
        // The room and its summary are replaced at the same index, so Rooms and Snapshot.Rooms
        // stay aligned.
        current.Rooms[ownIndex] = remote;
        Snapshot.Rooms[ownIndex] = remote.Summary;
        return true;
    }




    /// <summary>
    /// Returns the match id to connect to, at most once per Begin. Either this session drives the
    /// flow or a pending auto-reconnect applies, and the connection tracker must accept the start.
    /// </summary>
    public string TakeAutoConnect() {
        var remote = Snapshot == null ? null : Snapshot.Remote;
        if (PartyInboxOnly || GameControlsMatch || !CanReturnMatch ||
            remote == null || string.IsNullOrEmpty(remote.MatchId))
            return null;
        bool reconnect = AutoReconnect && !remote.MatchConnectionTest &&
            connections.HasPendingReconnect(remote.MatchId);
        if (!activeFlow && !reconnect ||
            !connections.Begin(remote.MatchId, true,
                clock.Elapsed.TotalSeconds, reconnect))
            return null;
        return remote.MatchId;
    }

    internal LobbyConnectionGuard ConnectionGuard => Snapshot == null
        ? null : Snapshot.Remote.ConnectionGuard;

    /// <summary>
    /// A test needs write access, no match or party work, no earlier request, and a guard that is
    /// reached but not already testing.
    /// </summary>
    internal bool CanStartConnectionTest =>
        !PartyInboxOnly && CanWrite && !HasUnfinishedMatch && !PartyMatchingBusy &&
        requestedConnectionTest == null && ConnectionGuard != null &&
        ConnectionGuard.Reached && !ConnectionGuard.Testing;


    /// <summary>
    /// Reports connection observations only for a ready, unfinished match that is not itself a
    /// connection test. Under game control a match is skipped until it has an attempt. Begin
    /// decides whether to report and whether the report is positive.
    /// </summary>
    internal void TickConnectionObservation() {
        var remote = Snapshot == null ? null : Snapshot.Remote;
        if (IsClosed || PartyInboxOnly || remote == null || remote.ConnectionGuard == null ||
            remote.MatchConnectionTest || !HasUnfinishedMatch ||
            !MatcherConnection.IsReadyState(remote.MatchState) ||
            GameControlsMatch && !connectionObservations.HasAttempted(remote.MatchId)) return;
        bool positive;
        if (!connectionObservations.Begin(remote.MatchId,
                clock.Elapsed.TotalSeconds, out positive)) return;
        SendConnectionObservationAsync(remote.MatchId, positive);
    }


    /// <summary>
    /// A read already pending for the same match is shared instead of starting a second one.
    /// </summary>
    internal Task<MatcherPlayerConnectionStatus> ReadMatchEntryAsync(string id) {
        if (entryRead != null && !entryRead.IsCompleted && entryReadMatch == id)
            return entryRead;
        entryReadMatch = id;
        return entryRead = ReadMatchEntryCoreAsync(id);
    }


    /// <summary>
    /// These members pass straight through to the connection tracker.
    /// </summary>
    internal void SuppressAutoConnect(string id) { connections.Suppress(id); }
    internal bool AutoConnectSuppressed(string id) { return connections.HasSent(id); }
    internal void ObserveMatchConnection(string id,
        MatcherPlayerConnectionState state) {
        connections.ObserveConnection(id, state);
    }

    internal bool IsReconnecting(string id) => connections.IsReconnecting(id);
}
